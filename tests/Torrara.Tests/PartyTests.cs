using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Torrara.Tests
{
    public class PartyTests
    {
        /// <summary>Runs this instance's frames in real time until the condition holds.</summary>
        private static bool Until(Func<bool> done, float seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                EngineLoop.Step(1f / 60f);
                if (done()) return true;
                Thread.Sleep(15);
            }
            return false;
        }

        /// <summary>A second instance: the example program as another player, taking the given host actions.</summary>
        private static Process Other(string name, string id, params string[] actions)
        {
            string dir = Path.Combine(Path.GetDirectoryName(Started.SteamFolder), name);
            Directory.CreateDirectory(dir);
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardInput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string a in actions) start.ArgumentList.Add(a);
            start.Environment["STEAM_ID"] = id;
            start.Environment["STEAM_NAME"] = name;
            start.Environment["STEAM_STANDIN_DIR"] = Started.SteamFolder;
            start.Environment["BEPINEX_ROOT"] = Path.Combine(dir, "game");
            start.Environment["UNITY_DATA_DIR"] = Path.Combine(dir, "game", "Game_Data");
            var p = Process.Start(start);
            p.StandardInput.Close();
            return p;
        }

        [Fact]
        public async System.Threading.Tasks.Task A_party_made_here_is_found_by_its_code_and_joined_by_another_player()
        {
            _ = Started.Plugin;
            ServerList.CreateParty();
            Assert.True(Until(() => ServerList.InParty && ServerList.Code.Length > 0, 10f), "no party made");
            string code = ServerList.Code;
            var other = Other("Bob", "76561190000000012", "frames 60", "click PARTY", "click JOIN BY CODE",
                "type " + code, "press Enter", "wait 6", "ui", "quit");
            try
            {
                Assert.True(Until(() => Party.Members.Exists(m => m.Name == "Bob"), 40f), "Bob never joined");
                Assert.Equal(2, Party.Members.Count);
                Assert.True(SteamNet.IAmOwner);
                var shown = other.StandardOutput.ReadToEndAsync();
                Assert.True(Until(() => other.HasExited, 30f), "Bob never finished");
                string text = await shown;
                Assert.Contains("In Tester's party", text);
                Assert.Contains("-- SQUAD 2/", text);
            }
            finally
            {
                if (!other.HasExited) other.Kill(true);
                ServerList.LeaveParty();
            }
        }
    }
}
