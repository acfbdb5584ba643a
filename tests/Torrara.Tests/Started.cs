using System;
using System.IO;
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

        /// <summary>Loads a scene through the game, as the host's `load` does, and runs it a little.</summary>
        public static void Load(string scene)
        {
            _ = Plugin;
            SceneHelper.LoadScene(scene);
            Frames(30);
        }
    }
}
