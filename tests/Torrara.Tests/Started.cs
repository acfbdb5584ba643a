using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrara.Tests
{
    /// <summary>The plugin started once for all tests, as BepInEx starts it: a GameObject and its
    /// component, with its folders in a fresh temporary place.</summary>
    internal static class Started
    {
        private static Plugin plugin;

        /// <summary>The folder the Steam stand-in shares with other instances.</summary>
        public static string SteamFolder { get; private set; }

        public static Plugin Plugin
        {
            get
            {
                if (plugin != null) return plugin;
                string root = Path.Combine(Path.GetTempPath(), "torrara-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                Environment.SetEnvironmentVariable("BEPINEX_ROOT", root);
                Environment.SetEnvironmentVariable("UNITY_DATA_DIR", Path.Combine(root, "Game_Data"));
                SteamFolder = Path.Combine(root, "steam");
                Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", SteamFolder);
                Environment.SetEnvironmentVariable("STEAM_ID", "76561190000000011");
                Environment.SetEnvironmentVariable("STEAM_NAME", "Tester");
                Steamworks.SteamClient.Init(1229490);
                UnityEngine.SceneManagement.SceneManager.Populate = Example.Scenes.Populate;
                UnityEngine.SceneManagement.SceneManager.LoadScene("Main Menu");
                var go = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(go);
                plugin = go.AddComponent<Plugin>();
                return plugin;
            }
        }

        /// <summary>Steps the frame loop, as the host does: Steam's callbacks, then Unity's frame.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) { Steamworks.SteamClient.RunCallbacks(); EngineLoop.Step(1f / 60f); }
        }

        /// <summary>Runs this instance's frames in real time until the condition holds.</summary>
        public static bool Until(Func<bool> done, float seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Frames(1);
                if (done()) return true;
                Thread.Sleep(15);
            }
            return false;
        }

        /// <summary>Another player: a second instance of the example program taking the given host actions.</summary>
        public static Process Other(string name, string id, params string[] actions)
        {
            string dir = Path.Combine(Path.GetDirectoryName(SteamFolder), name);
            Directory.CreateDirectory(dir);
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardInput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string a in actions) start.ArgumentList.Add(a);
            start.Environment["STEAM_ID"] = id;
            start.Environment["STEAM_NAME"] = name;
            start.Environment["STEAM_STANDIN_DIR"] = SteamFolder;
            start.Environment["BEPINEX_ROOT"] = Path.Combine(dir, "game");
            start.Environment["UNITY_DATA_DIR"] = Path.Combine(dir, "game", "Game_Data");
            var p = Process.Start(start);
            p.StandardInput.Close();
            return p;
        }

        /// <summary>Another player's message as SteamNet hands it on: the sender's id, type, route (sent to one
        /// player, that player's id), then the data; delivered to KillNet for its router to hand on.</summary>
        public static void Hear(int from, byte type, byte route, Action<BinaryWriter> write, int to = 0)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(from); w.Write(type); w.Write(route);
            if (route == KillNet.ToPlayer) w.Write(to);
            write?.Invoke(w);
            w.Flush();
            KillNet.Deliver(ms.ToArray());
        }

        /// <summary>Another player's message heard as <see cref="Hear"/> does, then one frame of the plugin, which routes it.</summary>
        public static void HearThenFrame(int from, byte type, byte route, Action<BinaryWriter> write, int to = 0)
        {
            Hear(from, type, route, write, to);
            Frames(1);
        }

        /// <summary>Loads a scene through the game, as the host's `load` does, and runs it a little.</summary>
        public static void Load(string scene)
        {
            _ = Plugin;
            SceneHelper.LoadScene(scene);
            Frames(30);
        }
    }
}
