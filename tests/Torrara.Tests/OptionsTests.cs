/*
 * Drives the running game through the test harness (`Started`, `Hands`, `GUI`, `EventSystem`) to
 * check the plugin's option pages, pause-menu panels, hotkeys, party wake, perf log and network
 * simulation. Each test first reads `Started.Plugin` and then loads a scene. It acts through
 * clicks, key taps or injected network messages, steps frames, and asserts on plugin state, drawn
 * GUI labels or log lines. Any setting a test changes is saved at the start and put back in a
 * finally block. Most tests end with `ReplayTests.Leave()`, so the next test starts from the same
 * place. Log-based checks count matching lines before acting and compare afterwards, because the
 * log keeps lines from earlier tests.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace Torrara.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Counts every log line so far that contains the text, so callers take a count before
        /// acting and expect it to grow by an exact amount.
        /// </summary>
        private static int Logged(string text) => BepInEx.Logging.Logger.Lines.Count(l => l.Contains(text));

        /// <summary>Another player's position, written as RemotePlayers sends it, handed to the router.</summary>
        private static void StateFrom(int from) => Started.Hear(from, KillNet.PlayerState, KillNet.ToRoom, w =>
        {
            // The order and types of these writes must match what the router reads for a player
            // state; if either side's layout changes, this message stops being read as a position.
            foreach (float f in new[] { 1f, 0f, 2f, 0f, 0f, 0f, 90f }) w.Write(f);
            w.Write((byte)0);
            foreach (float f in new[] { 0f, 0f, 1f }) w.Write(f);
            w.Write((byte)0); w.Write(false); w.Write("");
        });

        /// <summary>A key pressed, with the frame after it so the same key can be pressed again.</summary>
        private static void Tap(Key key) { Hands.Press(key); Started.Frames(1); }

        [Fact]
        public void The_games_options_get_a_page_whose_switches_change_the_settings()
        {
            // Reading the property first makes sure the plugin is up before any scene is loaded.
            _ = Started.Plugin;
            // The saved value lets the finally block restore the setting, so later tests see it as
            // it was.
            bool was = Plugin.ReplaysOn.Value;
            try
            {
                Started.Load("Main Menu");
                Started.Frames(60);
                Hands.Click("OPTIONS");
                // Matching the parent's name as well as the button's own name picks the button on
                // the navigation rail and not some other object with the same name.
                var rail = EngineLoop.AllObjects.First(g => g.name == "Torrara Button" && g.transform.parent.name == "Navigation Rail");
                EventSystem.HostClick(rail);
                Started.Frames(1);
                // Only an active object counts, so the toggle that is checked is the one on the
                // page the rail just opened.
                var toggle = EngineLoop.AllObjects.First(g => g.name == "Record replays" && g.activeInHierarchy)
                    .GetComponentInChildren<UnityEngine.UI.Toggle>();
                // The toggle has to start out showing the stored setting; only then can one click
                // be expected to flip the setting to `!was`.
                Assert.Equal(was, toggle.isOn);
                EventSystem.HostClick(toggle.gameObject);
                Started.Frames(1);
                Assert.Equal(!was, Plugin.ReplaysOn.Value);
            }
            finally { Plugin.ReplaysOn.Value = was; Started.Load("Main Menu"); }
        }

        [Fact]
        public void The_plugins_window_opens_from_the_pause_menu_and_holds_the_pause_until_it_closes()
        {
            _ = Started.Plugin;
            try
            {
                Started.Load("Level 1-1");
                Hands.Press(Key.Escape);
                var om = MonoSingleton<OptionsManager>.Instance;
                // The pause menu opened by Escape offers a button under the brand name, and
                // clicking it opens the plugin's window.
                Hands.Click(Brand.Name);
                Assert.True(TorraraPanel.Open);
                // While the window is open the options manager is held paused, and the usual pause
                // buttons such as RESUME are not shown.
                Assert.True(om.dontUnpause);
                Assert.Null(Hands.Find("RESUME"));
                Hands.Click("GAME");
                Assert.True(Hands.Shows("RECORD REPLAYS"));
                // Escape closes the window first. The three frames let the close and the pause
                // menu's return take effect before the checks.
                Hands.Press(Key.Escape);
                Started.Frames(3);
                Assert.False(TorraraPanel.Open);
                // The game stays paused after the window closes, but the hold is released and
                // RESUME is back.
                Assert.True(om.paused);
                Assert.False(om.dontUnpause);
                Assert.NotNull(Hands.Find("RESUME"));
            }
            finally { ReplayTests.Leave(); }
        }

        [Fact]
        public void The_tweaks_panel_shows_while_paused_and_its_switches_change_the_settings()
        {
            _ = Started.Plugin;
            bool was = Plugin.BossesPierceArmour.Value;
            // The leading space is part of the label as it is drawn, and `GUI.Drawn` is matched
            // exactly.
            const string Label = " Bosses' hits go through armour";
            // The log line names the new value: if the setting was off, one click logs "on".
            string said = "options: BossesPierceArmour " + (was ? "off" : "on");
            int logged = Logged(said);
            try
            {
                Started.Load("Level 1-1");
                // The panel is drawn only while paused, so nothing matches before Escape.
                Assert.DoesNotContain(Label, GUI.Drawn);
                Hands.Press(Key.Escape);
                Started.Frames(1);
                Assert.Contains(Label, GUI.Drawn);
                GUI.Click(Label);
                Started.Frames(1);
                Assert.Equal(!was, Plugin.BossesPierceArmour.Value);
                // Exactly one new log line shows that a single click logged the change once.
                Assert.Equal(logged + 1, Logged(said));
            }
            finally { Plugin.BossesPierceArmour.Value = was; ReplayTests.Leave(); }
        }

        [Fact]
        public void The_shader_key_puts_the_pass_on_the_games_picture_and_takes_it_off()
        {
            _ = Started.Plugin;
            // This count is taken before the key is pressed, so only an attach caused by this test
            // is counted.
            int attached = Logged("shaders: on ULTRAKILL's picture (1920x1080");
            try
            {
                Started.Load("Level 1-1");
                // K turns the pass on, and the shown config value follows it.
                Tap(Key.K);
                Assert.True(ShaderPack.On);
                Assert.True(ShaderPack.Enabled.Value);
                Assert.Equal(attached + 1, Logged("shaders: on ULTRAKILL's picture (1920x1080"));
                // A second tap turns the pass off and clears the config value too.
                Tap(Key.K);
                Assert.False(ShaderPack.On);
                Assert.False(ShaderPack.Enabled.Value);
            }
            finally { ShaderPack.On = false; ShaderPack.SaveNow(); ReplayTests.Leave(); }
        }

        [Fact]
        public void A_quality_picked_in_the_shader_panel_brings_its_look_and_is_saved_on_resuming()
        {
            _ = Started.Plugin;
            // The tier and every setting value are saved so the finally block can bring the
            // earlier look back and save it.
            int tier = ShaderPack.TierIndex;
            float[] look = Enumerable.Range(0, ShaderPack.SettingCount).Select(ShaderPack.GetSetting).ToArray();
            try
            {
                Started.Load("Level 1-1");
                Hands.Press(Key.Escape);
                Started.Frames(1);
                Assert.Contains("Torrara shaders", GUI.Drawn);
                GUI.Click("Low");
                Started.Frames(1);
                // Picking "Low" selects tier 1 and loads that tier's values into the live settings
                // at once.
                Assert.Equal(1, ShaderPack.TierIndex);
                Assert.Equal(0.7f, ShaderPack.GetSetting(0), 3);
                // The quality config is not written yet: the choice is only saved when the pause
                // menu is resumed.
                Assert.NotEqual("Low", ShaderPack.Quality.Value);
                Hands.Click("RESUME");
                Assert.Equal("Low", ShaderPack.Quality.Value);
                // After RESUME, setting 0's value also shows up in the saved `Occlusion` entry.
                Assert.Equal(0.7f, ShaderPack.Occlusion.Value, 3);
            }
            finally
            {
                // The tier and settings are written back before `SaveNow`, so the saved config
                // matches the look from before the test.
                ShaderPack.TierIndex = tier;
                for (int i = 0; i < look.Length; i++) ShaderPack.SetSetting(i, look[i]);
                ShaderPack.SaveNow();
                ReplayTests.Leave();
            }
        }

        [Fact]
        public void The_third_person_key_puts_the_camera_behind_then_in_front_then_back_in_v1()
        {
            _ = Started.Plugin;
            try
            {
                Started.Load("Level 1-1");
                var cc = MonoSingleton<CameraController>.Instance;
                // The first-person eye and the facing direction of the camera's parent are the
                // points that every later position is checked against.
                Vector3 eye = cc.transform.position, forward = cc.transform.parent.forward;
                // Both third-person views are measured from a point 0.5 units above the eye.
                Vector3 raised = eye + Vector3.up * 0.5f;
                Tap(Key.F5);
                Assert.True(UkThirdPerson.On);
                // The first F5 puts the camera behind: `raised - forward * 5.833333`, within 0.01.
                Assert.True(Vector3.Distance(raised - forward * 5.833333f, cc.transform.position) < 0.01f);
                Tap(Key.F5);
                // The second F5 moves it the same distance in front.
                Assert.True(Vector3.Distance(raised + forward * 5.833333f, cc.transform.position) < 0.01f);
                Tap(Key.F5);
                Assert.False(UkThirdPerson.On);
                // The third F5 turns third person off and returns the camera to the eye.
                Assert.True(Vector3.Distance(eye, cc.transform.position) < 0.01f);
            }
            finally
            {
                while (UkThirdPerson.On) Tap(Key.F5);
                // This runs after the loop that taps F5 until third person is off, so the next
                // test does not start with the camera moved.
                ReplayTests.Leave();
            }
        }

        [Fact]
        public void A_wake_from_the_party_host_covers_the_level_load_and_lifts_once_it_is_in()
        {
            _ = Started.Plugin;
            try
            {
                Started.Load("Main Menu");
                // Makes a party of one other member, id 4242, plus the local player, so a wake
                // from 4242 counts as coming from the party.
                ReplayTests.PartyOf((4242, "Alice"), (Room.MyId, "Tester"));
                // A wake message is a byte 0 followed by the level's scene name, sent here on the
                // everyone channel.
                Started.Hear(4242, PartyWake.WakeMessage, KillNet.ToEveryone, w => { w.Write((byte)0); w.Write("Level 1-1"); });
                Started.Frames(1);
                Assert.True(PartyWake.Active);
                // Steps up to 240 frames waiting for the loading screen; the assert below fails if
                // it never came up.
                for (int i = 0; i < 240 && !LoadingScreen.Up; i++) Started.Frames(1);
                Assert.True(LoadingScreen.Up);
                Assert.True(Hands.Shows("LOADING"));
                // Steps up to 120 more frames for the screen to lift once the level is loaded.
                for (int i = 0; i < 120 && LoadingScreen.Up; i++) Started.Frames(1);
                Assert.False(LoadingScreen.Up);
                Assert.Equal("Level 1-1", SceneHelper.CurrentScene);
                Assert.False(Hands.Shows("LOADING"));
            }
            finally
            {
                // Clearing the party and leaving the level come before the wait below, so the
                // wake's just-loaded window ends with no party left.
                ReplayTests.PartyOf();
                ReplayTests.Leave();
                // The wake's level counts as just loaded (a host's Go for it is ignored) for 15 s.
                for (int i = 0; i < 1000 && PartyWake.JustLoaded("Level 1-1"); i++) Started.Frames(1);
                // The party menu must not have been left open by the wake.
                Assert.False(PartyMenu.Open);
            }
        }

        [Fact]
        public void The_perf_log_reports_the_frame_rate_and_the_slowest_parts_in_a_level()
        {
            _ = Started.Plugin;
            // Only perf lines logged after this count are examined.
            int before = Logged("perf: ");
            try
            {
                Started.Load("Level 1-1");
                // Steps up to 4000 frames until the first new perf line appears.
                for (int i = 0; i < 4000 && Logged("perf: ") == before; i++) Started.Frames(1);
                var lines = BepInEx.Logging.Logger.Lines.Where(l => l.Contains("perf: ")).Skip(before).ToList();
                // A report is two lines: the frame rate with slow-frame count, then the slowest
                // parts.
                Assert.Equal(2, lines.Count);
                // The harness runs at 60 fps with no frame over 33 ms, so the first line is fixed.
                Assert.Contains("perf: 60 fps; 0 frames over 33 ms", lines[0]);
                Assert.Contains("Torrara's slowest parts (a frame, at most):", lines[1]);
                Assert.Contains(" longest once:", lines[1]);
            }
            finally { ReplayTests.Leave(); }
        }

        [Fact]
        public void Simulated_lag_holds_another_players_position_back_and_simulated_loss_drops_it()
        {
            _ = Started.Plugin;
            // Latency and loss are saved and restored in the finally block, because both affect
            // every message after them.
            int lag = Plugin.SimLatencyMs.Value;
            float loss = Plugin.SimLossPercent.Value;
            try
            {
                Started.Load("Level 1-1");
                // With 200 ms of simulated latency, an incoming state is held in `NetSim` rather
                // than handled at once.
                Plugin.SimLatencyMs.Value = 200;
                StateFrom(4243);
                Started.Frames(1);
                // One frame later the message is waiting and has not reached the router, so the
                // player is not yet logged as in the level.
                Assert.Equal(1, NetSim.Waiting);
                Assert.Equal(0, Logged("KillNet: player 4243 is in this level"));
                // Fifteen more frames make 16, about 267 ms at 60 fps, which is past the 200 ms
                // delay, so the message is released and handled once.
                Started.Frames(15);
                Assert.Equal(0, NetSim.Waiting);
                Assert.Equal(1, Logged("KillNet: player 4243 is in this level"));
                // At 100% loss every incoming message is dropped.
                Plugin.SimLossPercent.Value = 100f;
                StateFrom(4244);
                // Twenty frames later nothing is waiting and the player was never logged, so the
                // message was dropped rather than queued.
                Started.Frames(20);
                Assert.Equal(0, NetSim.Waiting);
                Assert.Equal(0, Logged("KillNet: player 4244 is in this level"));
            }
            finally { Plugin.SimLatencyMs.Value = lag; Plugin.SimLossPercent.Value = loss; ReplayTests.Leave(); }
        }

        [Fact]
        public void With_diagnostics_on_f8_shows_the_remote_players_view()
        {
            _ = Started.Plugin;
            bool was = Plugin.Diagnostics.Value;
            // The view counts as shown only if a drawn line starts with its title and lists player
            // 4245, whose state was sent just before.
            Func<bool> shown = () => GUI.Drawn.Any(l => l.StartsWith("remote players (F8)") && l.Contains("#4245"));
            try
            {
                Started.Load("Level 1-1");
                StateFrom(4245);
                // With diagnostics off, F8 draws nothing.
                Tap(Key.F8);
                Assert.False(shown());
                Plugin.Diagnostics.Value = true;
                // With diagnostics on, F8 toggles the view: the first tap shows it and the next
                // hides it.
                Tap(Key.F8);
                Assert.True(shown());
                Tap(Key.F8);
                Assert.False(shown());
            }
            finally
            {
                // Closes the view if an assert failed while it was open, before diagnostics goes
                // back to its old value.
                if (shown()) Tap(Key.F8);
                Plugin.Diagnostics.Value = was;
                ReplayTests.Leave();
            }
        }
    }
}
