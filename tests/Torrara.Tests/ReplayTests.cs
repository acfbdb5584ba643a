/*
 * Runs the replay feature end to end inside the host's simulated game. Tests record runs in Level
 * 1-1 and save them, then work the library and the pause-menu panel by clicking labels, pressing
 * keys and typing, as a player would. Hands wraps those inputs and runs a frame after each, so the
 * UI has reacted before the next assertion. Each test instance first moves the replays already on
 * disk into a temporary folder, and its finally block calls Clean, which returns to the main menu,
 * waits for unfinished writes, deletes what the test made and moves the old files back. Party
 * tests feed hand-built network messages through Started.Hear.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace Torrara.Tests
{
    /// <summary>The host's hands, as the example program has them: clicks on what is shown, keys, typing.</summary>
    internal static class Hands
    {
        /// <summary>The first active, reachable clickable showing that label, as the host's `click` finds it.</summary>
        public static GameObject Find(string label) => Example.Program.Clickable(label);

        /// <summary>
        /// Fails with the missing label in the message instead of clicking null. The frame after
        /// the click lets its handler run before the caller asserts.
        /// </summary>
        public static void Click(string label)
        {
            var go = Find(label);
            Assert.True(go != null, "nothing labelled " + label);
            EventSystem.HostClick(go);
            Started.Frames(1);
        }

        /// <summary>
        /// Each key or text input is followed by one frame, so the frame loop has taken it before
        /// the next step.
        /// </summary>
        public static void Press(Key key) { InputSystem.HostPress(key); Started.Frames(1); }
        public static void Type(string text) { InputSystem.HostType(text); Started.Frames(1); }

        /// <summary>Whether an active label shows the text.</summary>
        public static bool Shows(string text) => EngineLoop.AllObjects.Any(go => go.activeInHierarchy
            && go.GetComponent<TMP_Text>() is { enabled: true } t && Example.Program.Plain(t.text).Trim().Contains(text));

        /// <summary>Waits in real time, without frames, for work the plugin does off the frame loop (its file writes).</summary>
        public static bool Until(Func<bool> done, float seconds)
        {
            // Polls every 10 ms against wall-clock time. It returns true as soon as done holds,
            // even on the first check with no sleep, and false once more than the given seconds
            // pass without it. No frames run while it waits, so it only suits conditions that
            // change off the frame loop.
            var clock = Stopwatch.StartNew();
            while (!done()) { if (clock.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(10); }
            return true;
        }
    }

    /// <summary>
    /// xUnit makes a new instance for every test, so the aside field's initializer moves the
    /// existing replays out once per test, before the test body runs.
    /// </summary>
    public class ReplayTests
    {
        /// <summary>Back on the main menu with no pause, no playback, and every file the run wrote finished.</summary>
        internal static void Leave()
        {
            // Every step is guarded, so Leave works from any state: in a paused level, during
            // playback, with the library open, or already on the menu.
            var om = MonoSingleton<OptionsManager>.Instance;
            if (om != null && om.paused) om.UnPause();
            // Stop(false) also covers a playback that is queued (Pending) but not yet running.
            if (ReplayPlayer.Active || ReplayPlayer.Pending) ReplayPlayer.Stop(false);
            if (Replays.Open) Replays.CloseQuietly();
            Started.Load("Main Menu");
            // Finished means the folder is gone, or none of its files has a name starting with
            // .recording or ending with .part. If that does not happen within five seconds, the
            // test fails here.
            Assert.True(Hands.Until(() => !Directory.Exists(Replay.Folder)
                || !Directory.EnumerateFiles(Replay.Folder).Any(f => Path.GetFileName(f).StartsWith(".recording") || f.EndsWith(".part")), 5f));
        }

        /// <summary>The replays there before the test (other tests' runs), put aside until it ends.</summary>
        private readonly string aside = PutAside();

        /// <summary>
        /// When there is no replays folder it returns null, which Clean reads as nothing to
        /// restore. Otherwise every file moves into a new temporary folder whose name carries a
        /// fresh GUID, so two runs never share one.
        /// </summary>
        private static string PutAside()
        {
            _ = Started.Plugin;
            if (!Directory.Exists(Replay.Folder)) return null;
            // The "N" format writes the GUID as 32 hex digits without hyphens.
            string dir = Path.Combine(Path.GetTempPath(), "torrara-replays-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(Replay.Folder)) File.Move(f, Path.Combine(dir, Path.GetFileName(f)));
            return dir;
        }

        /// <summary>Leaves, takes away every replay file the test made and puts back the others.</summary>
        private void Clean()
        {
            // The whole replays folder is deleted, including everything this test wrote, before
            // the set-aside files move back. With nothing set aside, the folder stays deleted.
            Leave();
            if (Directory.Exists(Replay.Folder)) Directory.Delete(Replay.Folder, true);
            if (aside == null) return;
            Directory.CreateDirectory(Replay.Folder);
            foreach (string f in Directory.GetFiles(aside)) File.Move(f, Path.Combine(Replay.Folder, Path.GetFileName(f)));
            Directory.Delete(aside);
        }

        /// <summary>Two seconds of Level 1-1 with V1 standing at a spot, saved by hand; back on the main menu.</summary>
        private static Replay.Info Recorded(Vector3 at)
        {
            // Runs 120 frames (two seconds, per the summary) with V1 moved to the spot, then
            // saves. Leave waits for the write to finish. Exactly one replay is expected because
            // PutAside emptied the folder.
            Started.Load("Level 1-1");
            MonoSingleton<NewMovement>.Instance.transform.position = at;
            Started.Frames(120);
            Replay.SaveNow();
            Leave();
            Assert.True(Hands.Until(() => Replay.List().Count == 1, 5f));
            return Replay.List()[0];
        }

        private static void OpenLibrary()
        {
            // The click already runs one frame. The two extra frames give the library time to fill
            // its list before callers look for its labels.
            Hands.Click("REPLAYS");
            Started.Frames(2);
        }

        /// <summary>In Level 1-1 after that many frames, the pause menu's panel of the plugin opened on its REPLAY tab.</summary>
        private static void ReplayTab(int frames)
        {
            // Escape opens the pause menu. Then the plugin's button, labelled with Brand.Name, and
            // its REPLAY tab are clicked in turn, each click running its own frame.
            Started.Load("Level 1-1");
            Started.Frames(frames);
            Hands.Press(Key.Escape);
            Hands.Click(Brand.Name);
            Hands.Click("REPLAY");
        }

        /// <summary>The library's search box, showing what it shows, set to other words.</summary>
        private static void Search(string shown, string words)
        {
            // Focuses the box by clicking the text it currently shows, then presses Backspace once
            // per character of that text to empty it. An empty words string leaves the box
            // cleared, and Enter commits. Example: with "zzz" shown and words "solo", that is
            // three Backspaces, typing "solo", then Enter.
            Hands.Click(shown);
            for (int i = 0; i < shown.Length; i++) { Hands.Press(Key.Backspace); Started.Frames(1); }
            if (words.Length > 0) Hands.Type(words);
            Hands.Press(Key.Enter);
        }

        [Fact]
        public void A_run_is_recorded_marked_and_saved_from_the_panel()
        {
            _ = Started.Plugin;
            try
            {
                ReplayTab(60);
                Hands.Click("MARK THIS MOMENT");
                Hands.Click("SAVE NOW");
                Started.Frames(20);
                Assert.True(Hands.Shows("MARK 1"));
                Assert.False(Hands.Shows("NO REPLAY SAVED YET"));
                // The file is written off the frame loop, so the list is polled in real time
                // rather than over frames.
                Assert.True(Hands.Until(() => Replay.List().Count == 1, 5f));
                var saved = Replay.List()[0];
                Assert.Equal("Level 1-1", saved.Scene);
                Assert.Single(saved.Bookmarks);
                Assert.True(Replay.Load(saved, out var header, out var recs));
                Assert.Equal("Level 1-1", header.Scene);
                Assert.Contains(recs, r => r.Type == Replay.MarkEvent);
                Assert.Contains(recs, r => r.Type == KillNet.PlayerState);
            }
            finally { Clean(); }
        }

        [Fact]
        public void A_mark_made_at_six_seconds_shows_on_the_run_pulse_and_in_the_case_file()
        {
            _ = Started.Plugin;
            try
            {
                // 345 frames, plus the frames of the Escape press and the two clicks, put the mark
                // at about 348 frames, roughly 5.8 s at the 60 frames per second these tests
                // assume. The case file is expected to show that as 6S.
                ReplayTab(345);
                Hands.Click("MARK THIS MOMENT");
                Hands.Click("X");
                Hands.Click("RESUME");
                Started.Frames(240);
                Replay.SaveNow();
                Leave();
                Assert.True(Hands.Until(() => Replay.List().Count == 1, 5f));
                var saved = Replay.List()[0];
                OpenLibrary();
                Hands.Click("CASE FILE  ▼");
                Assert.True(Hands.Shows("MARK 1 6S"));
                var pulse = (Texture2D)EngineLoop.AllObjects.First(go => go.name == "Pulse" && go.activeInHierarchy).GetComponent<UnityEngine.UI.RawImage>().texture;
                // The mark's column is its share of the run's length times the texture width.
                // Example: a mark at 5.8 s in a 10 s run on a 200-pixel pulse gives column 116.
                int x = (int)(saved.Bookmarks[0] / saved.Length * pulse.width);
                // GetPixels32 returns the pixels row by row, so index row × width + column reads
                // row 30 at the mark's column.
                Assert.Equal(new Color32(255, 200, 60, 255), pulse.GetPixels32()[30 * pulse.width + x]);   // a bright mark, under the health line
                Hands.Click("CLOSE  ▲");
            }
            finally { Clean(); }
        }

        [Fact]
        public void A_run_left_in_the_tail_after_the_levels_end_keeps_its_stats_ranks_and_difficulty()
        {
            _ = Started.Plugin;
            try
            {
                // Sets difficulty 3 and writes the stats by hand. SendInfo then ends the level,
                // and 60 more frames run before quitting. The saved info must still carry those
                // stats, with the rank and difficulty names the test expects. The finally block
                // puts difficulty back to 0.
                Started.Load("Level 1-1");
                MonoSingleton<PrefsManager>.Instance.SetInt("difficulty", 3);
                var stats = MonoSingleton<StatsManager>.Instance;
                stats.kills = 7;
                stats.tookDamage = true;
                stats.killRanks = new[] { 2, 4, 6, 8 };
                Started.Frames(60);
                stats.SendInfo();   // the level's end: saved 8 s on
                Started.Frames(60);
                Hands.Press(Key.Escape);
                Hands.Click("QUIT MISSION");
                Assert.True(Hands.Until(() => Replay.List().Count == 1, 5f));
                var saved = Replay.List()[0];
                // Seconds is compared with the stats manager's own timer, not with a fixed number.
                Assert.Equal((7, true, stats.seconds, "A", "VIOLENT"), (saved.Kills, saved.TookDamage, saved.Seconds, saved.KillsRank, saved.Difficulty));
            }
            finally { MonoSingleton<PrefsManager>.Instance.SetInt("difficulty", 0); Clean(); }
        }

        [Fact]
        public void A_recorded_hit_by_a_long_named_hitter_plays_back_with_its_damage()
        {
            _ = Started.Plugin;
            try
            {
                Started.Load("Level 1-1");
                var eid = new GameObject("Cerberus").AddComponent<EnemyIdentifier>();
                Started.Frames(1);
                // The long hitter name is set before the hit, so the recording must keep the whole
                // name.
                eid.hitter = "railcannon-electric";
                eid.DeliverDamage(eid.gameObject, Vector3.forward, Vector3.zero, 2.5f, false);
                Assert.Equal(7.5f, eid.health);
                Started.Frames(60);
                Replay.SaveNow();
                Leave();
                Assert.True(Hands.Until(() => Replay.List().Count == 1, 5f));
                OpenLibrary();
                Hands.Click("PLAY");
                // Waits at most 120 frames for playback to start, stopping early once it is
                // Active.
                for (int i = 0; i < 120 && !ReplayPlayer.Active; i++) Started.Frames(1);
                var again = new GameObject("Cerberus").AddComponent<EnemyIdentifier>();   // the level's own enemy, there again
                Started.Frames(90);
                // After 90 frames of playback, the enemy made after the reload must carry the
                // recorded hit: health 7.5 and the full hitter name.
                Assert.Equal((7.5f, "railcannon-electric"), (again.health, again.hitter));
            }
            finally { Clean(); }
        }

        [Fact]
        public void The_library_lists_a_saved_run_and_searches_what_it_holds()
        {
            _ = Started.Plugin;
            try
            {
                var saved = Recorded(new Vector3(3f, 2f, 1f));
                OpenLibrary();
                // Replay.Clock of the run's length is the duration text its row must show.
                Assert.True(Hands.Shows(Replay.Clock(saved.Length)));
                // "zzz" must match nothing. "solo" must match the saved run, whose PLAY button
                // then shows.
                Search("SEARCH...", "zzz");
                Assert.True(Hands.Shows("NOTHING MATCHES"));
                Search("zzz", "solo");
                Assert.False(Hands.Shows("NOTHING MATCHES"));
                Assert.True(Hands.Find("PLAY") != null);
            }
            finally
            {
                // Clears whichever search word is still in the box, so the next test's library
                // opens unfiltered.
                foreach (string typed in new[] { "zzz", "solo" }) if (Hands.Find(typed) != null) Search(typed, "");
                Clean();
            }
        }

        [Fact]
        public void A_tag_typed_in_the_case_file_is_kept_with_the_replay()
        {
            _ = Started.Plugin;
            try
            {
                var saved = Recorded(new Vector3(3f, 2f, 1f));
                OpenLibrary();
                Hands.Click("CASE FILE  ▼");
                // The tag is committed with Enter. It must then be stored on the replay found by
                // its key, and shown upper-cased in the case file.
                Hands.Click("+ TAGS");
                Hands.Type("best run");
                Hands.Press(Key.Enter);
                Assert.Equal("best run", Replay.Find(saved.Key).UserTags);
                Assert.True(Hands.Shows("TAGS: BEST RUN"));
                Hands.Click("CLOSE  ▲");
            }
            finally { Clean(); }
        }

        [Fact]
        public void A_replay_is_deleted_on_the_second_click_of_its_x()
        {
            _ = Started.Plugin;
            try
            {
                var saved = Recorded(new Vector3(3f, 2f, 1f));
                OpenLibrary();
                // The first click on X only arms the delete, so the file is still there. The
                // second removes the replay file, its metadata and its picture.
                Hands.Click("X");
                Assert.True(File.Exists(saved.File));
                Hands.Click("X");
                Assert.False(File.Exists(saved.File) || File.Exists(saved.Meta) || File.Exists(saved.Picture));
                // Two frames let the library rebuild, after which it shows its empty-list text.
                Started.Frames(2);
                Assert.True(Hands.Shows("NO REPLAYS YET"));
            }
            finally { Clean(); }
        }

        [Fact]
        public void Play_loads_the_level_and_v1_follows_the_recorded_player()
        {
            _ = Started.Plugin;
            try
            {
                var at = new Vector3(12f, 4f, -7f);
                Recorded(at);
                OpenLibrary();
                Hands.Click("PLAY");
                // Waits at most 120 frames for playback to start, then checks the level and that
                // V1 sits within 0.01 of the recorded spot. It also checks that nothing is
                // recorded during playback, and that quitting the mission ends playback on the
                // main menu.
                for (int i = 0; i < 120 && !ReplayPlayer.Active; i++) Started.Frames(1);
                Assert.True(ReplayPlayer.Active);
                Started.Frames(60);
                Assert.Equal("Level 1-1", SceneHelper.CurrentScene);
                Assert.True(Vector3.Distance(at, MonoSingleton<NewMovement>.Instance.transform.position) < 0.01f);
                Assert.False(Replay.Recording);
                Hands.Press(Key.Escape);
                Hands.Click("QUIT MISSION");
                Started.Frames(5);
                Assert.False(ReplayPlayer.Active);
                Assert.Equal("Main Menu", SceneHelper.CurrentScene);
            }
            finally { Clean(); }
        }

        /// <summary>The party's status as its host, the first member, sends it (none: no party).</summary>
        internal static void PartyOf(params (int id, string name)[] members) => Started.Hear(members.Length > 0 ? members[0].id : 0,
            Party.PartyMessage, KillNet.ToEveryone, w =>
            {
                // Writes the member count, then for each member its id, two zero longs, its name,
                // the scene "Main Menu", and a byte that is 2 for the first member and 0 for the
                // others. The message seems to come from the first member, or from 0 when the list
                // is empty. PartyOf() with no members leaves this player in no party.
                w.Write(members.Length);
                for (int i = 0; i < members.Length; i++)
                {
                    w.Write(members[i].id); w.Write(0L); w.Write(0L); w.Write(members[i].name); w.Write("Main Menu");
                    w.Write((byte)(i == 0 ? 2 : 0));
                }
            });

        /// <summary>
        /// An offer from the given sender: the replay key, a title, then the claimed byte sizes of
        /// its meta, kcr and png parts.
        /// </summary>
        private static void Offer(int from, string key, int meta, int kcr, int png) => Started.Hear(from, ReplayPlayer.OfferMessage, KillNet.ToEveryone, w =>
            { w.Write(key); w.Write("1-1: INTO THE FIRE"); w.Write(meta); w.Write(kcr); w.Write(png); });

        [Fact]
        public void A_replay_a_party_member_shares_is_fetched_and_watched_with_them_leading()
        {
            _ = Started.Plugin;
            const int alice = 4242;
            try
            {
                var theirs = Recorded(new Vector3(3f, 2f, 1f));
                // Keeps the bytes of a real recording, then deletes it, so the replay can only
                // come back through the fetch.
                byte[] meta = File.ReadAllBytes(theirs.Meta), kcr = File.ReadAllBytes(theirs.File);
                Replay.Delete(theirs);
                PartyOf((alice, "Alice"), (Room.MyId, "Tester"));
                // The png size is 0, so the offer claims no picture.
                Offer(alice, "Alices run", meta.Length, kcr.Length, 0);
                Started.Frames(1);
                Assert.Contains(PartyChat.Log, l => l.Contains("GETTING ALICE'S REPLAY"));
                // A single chunk at offset 0 carries the meta bytes followed by the kcr bytes. Its
                // length is written as a ushort, so the two together must fit in 65535 bytes.
                Started.Hear(alice, ReplayPlayer.ChunkMessage, KillNet.ToPlayer, w =>
                    { w.Write("Alices run"); w.Write(0); w.Write((ushort)(meta.Length + kcr.Length)); w.Write(meta); w.Write(kcr); }, Room.MyId);
                Started.Frames(1);
                // The fetched recording is stored as the offered key plus .kcr, byte for byte.
                Assert.Equal(kcr, File.ReadAllBytes(Path.Combine(Replay.Folder, "Alices run.kcr")));
                for (int i = 0; i < 120 && !ReplayPlayer.Active; i++) Started.Frames(1);
                Assert.True(ReplayPlayer.Active);
                Hands.Click("▲");
                Assert.True(Hands.Shows("WATCHING TOGETHER  ·  ALICE LEADS"));
                // Control messages carry the key, a float, a byte and two bools. With the last
                // bool false, the leader's message must pause time (timeScale 0). With it true,
                // this player is told the replay is now theirs.
                Started.Hear(alice, ReplayPlayer.ControlMessage, KillNet.ToEveryone, w => { w.Write("Alices run"); w.Write(0.5f); w.Write((byte)2); w.Write(true); w.Write(false); });
                Started.Frames(2);
                Assert.Equal(0f, Time.timeScale);
                Started.Hear(alice, ReplayPlayer.ControlMessage, KillNet.ToEveryone, w => { w.Write("Alices run"); w.Write(0.5f); w.Write((byte)2); w.Write(true); w.Write(true); });
                Started.Frames(1);
                Assert.Contains(PartyChat.Lines, l => l.Text.Contains("Alice stopped watching: the replay's yours now."));
            }
            finally
            {
                // ▼ shows while the panel is expanded. It is collapsed before the party is cleared
                // and the files are cleaned.
                if (Hands.Find("▼") != null) Hands.Click("▼");
                PartyOf();
                Clean();
            }
        }

        [Fact]
        public void An_offer_that_cannot_name_a_replay_file_or_comes_from_outside_the_party_is_not_taken()
        {
            _ = Started.Plugin;
            const int alice = 4242;
            // Counts the matching warnings already logged, so only those from this test are
            // compared.
            int warned = BepInEx.Logging.Logger.Lines.Count(l => l.Contains("offered a replay that can't be one"));
            try
            {
                PartyOf((alice, "Alice"), (Room.MyId, "Tester"));
                // Eight bad offers from a party member: a key with ../, a leading dot, 121
                // characters, a leading space, a zero meta size, a zero kcr size, a negative png
                // size, and sizes of int.MaxValue. Each must log exactly one warning.
                foreach (var (key, meta, kcr, png) in new[] { ("../run", 10, 10, 0), (".run", 10, 10, 0), (new string('a', 121), 10, 10, 0),
                    (" run", 10, 10, 0), ("run", 0, 10, 0), ("run", 10, 0, 0), ("run", 10, 10, -1), ("run", int.MaxValue, int.MaxValue, 10) })
                    Offer(alice, key, meta, kcr, png);
                // Sender 777 is outside the party. Its well-formed offer is expected to raise no
                // warning, so the count rises by 8, not 9, and nothing starts a fetch.
                Offer(777, "run", 10, 10, 0);
                Started.Frames(1);
                Assert.Equal(warned + 8, BepInEx.Logging.Logger.Lines.Count(l => l.Contains("offered a replay that can't be one")));
                Assert.DoesNotContain(PartyChat.Log, l => l.Contains("GETTING"));
            }
            finally { PartyOf(); }
        }

        [Fact]
        public void The_folder_button_opens_the_replays_folder()
        {
            _ = Started.Plugin;
            var was = Console.Out;
            var shown = new StringWriter();
            try
            {
                ReplayTab(0);
                Console.SetOut(shown);
                Hands.Click("FOLDER");
                Assert.Contains("OpenURL file:///" + Replay.Folder.Replace('\\', '/'), shown.ToString());
                Assert.True(Directory.Exists(Replay.Folder));
            }
            finally { Console.SetOut(was); Clean(); }
        }
    }
}
