/*
 * Drives the party game modes through whole frames with a made-up second player. Helpers write the
 * wire messages an owner or another player would send, in the field order each reader expects.
 * Each test hands these messages to Started.Hear, runs frames and then asserts on what the plugin
 * shows on its canvases, in chat and in the GUI. InParty and Versus_ save the settings and party
 * members they change and restore them in finally blocks, so tests sharing the plugin's static
 * state stay independent.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Torrara.Tests
{
    public class ModeTests
    {
        /// <summary>The owner's roster and room (SteamNet.SendParty/SendRooms) naming this player and another,
        /// heard before each frame: the owner's own roster, sent every 2 s, would otherwise leave the other out.</summary>
        private static void With(int other, int frames, Action each = null, bool otherHosts = false)
        {
            // Runs at least the requested number of frames, then keeps going until Party.Members
            // holds two entries, so even a one-frame call waits for the other player to be listed.
            for (int i = 0; i < frames || Party.Members.Count < 2; i++)
            {
                // Both entries carry the current scene name, or an empty string when none is
                // loaded, which places the other player in the same level.
                string scene = SceneHelper.CurrentScene ?? "";
                Started.Hear(-1, Party.PartyMessage, KillNet.ToRoom, w =>
                {
                    // Entry count, matching the two tuples below; each entry is written as id, two
                    // zero longs, name, scene and a flag byte.
                    w.Write(2);
                    // otherHosts swaps which side carries the larger flags: by default this player
                    // gets 3 and the other 0, otherwise this player gets 0 and the other 2.
                    foreach (var (id, name, flags) in new[] { (Room.MyId, "Tester", otherHosts ? 0 : 3), (other, "Bob", otherHosts ? 2 : 0) })
                    { w.Write(id); w.Write(0L); w.Write(0L); w.Write(name); w.Write(scene); w.Write((byte)flags); }
                });
                Rooms(Room.MyId, other);
                // Runs after the roster and room are queued and before the frame, so each of the
                // caller's messages is paired with exactly one frame.
                each?.Invoke();
                Started.Frames(1);
            }
        }

        /// <summary>The owner's room list for this player (SteamNet.SendRooms): who is in the level with it.</summary>
        private static void Rooms(params int[] here) => Started.Hear(-1, KillNet.Room, KillNet.ToRoom, w =>
        {
            // Writes this player's id twice, then the count and each id with two zero longs, then
            // the PvP flag and the damage clamped to 0.1..3 (a setting of 5 is sent as 3), a zero
            // byte and the collision flag, all taken from the current settings.
            w.Write(Room.MyId); w.Write(Room.MyId); w.Write(here.Length);
            foreach (int id in here) { w.Write(id); w.Write(0L); w.Write(0L); }
            w.Write((byte)(Plugin.PvP.Value ? 1 : 0)); w.Write(Mathf.Clamp(Plugin.PvpDamage.Value, .1f, 3f));
            w.Write((byte)0); w.Write((byte)(Plugin.PlayerCollision.Value ? 1 : 0));
        });

        /// <summary>Runs the body as the owner of a party just made, then leaves it as it was.</summary>
        private static void InParty(Action body)
        {
            _ = Started.Plugin;
            // ToList copies the member list, so later edits to Party.Members cannot change the
            // saved copy.
            var (last, open, members) = (Plugin.LastParty.Value, Plugin.PartyOpen.Value, Party.Members.ToList());
            ServerList.CreateParty();
            // Three frames follow CreateParty, then a lobby and a nonzero room id are required, so
            // a party that did not form stops the test before the body runs.
            Started.Frames(3);
            Assert.True(SteamNet.InLobby && Room.MyId != 0);
            try { body(); }
            finally
            {
                // Cleanup returns to the menu, hears a room naming only this player and runs one
                // frame before leaving, so the room the test built is emptied first.
                if (SceneHelper.CurrentScene != "Main Menu") Started.Load("Main Menu");
                Rooms(Room.MyId);
                Started.Frames(1);
                ServerList.LeaveParty();
                // Clears and refills the list instead of assigning a new one, so Party.Members
                // stays the same list object.
                Party.Members.Clear();
                Party.Members.AddRange(members);
                (Plugin.LastParty.Value, Plugin.PartyOpen.Value) = (last, open);
            }
        }

        /// <summary>The texts shown on one of the plugin's canvases.</summary>
        private static string Shown(string canvas)
        {
            // Gives an empty string when no object has that name, which is how tests check that a
            // panel is gone. Inactive children are skipped by GetComponentsInChildren's default,
            // and disabled texts by the filter; texts A and B join as "A | B".
            var root = EngineLoop.AllObjects.FirstOrDefault(g => g.name == canvas);
            return root == null ? "" : string.Join(" | ", root.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled).Select(t => t.text));
        }

        /// <summary>
        /// Versus progress is written as scene, its layer, a done byte and seconds, then an sbyte
        /// of 9 when done and -1 otherwise, followed by fixed values the tests never vary. The
        /// target is the literal 4, where the other helpers pass a KillNet constant.
        /// </summary>
        private static void Run(int from, string scene, bool done, float seconds) => Started.Hear(from, Versus.Message, 4, w =>
        {
            w.Write(scene); w.Write(Versus.LayerOf(scene)); w.Write((byte)(done ? 1 : 0)); w.Write(seconds);
            w.Write((sbyte)(done ? 9 : -1)); w.Write(1000); w.Write((short)5); w.Write((byte)0); w.Write(0f); w.Write((short)0); w.Write(0);
        });

        /// <summary>
        /// Fields are state, health as a short, flags, scene, seconds and rank, then an sbyte 2.
        /// For example, hp 55 goes out as the short 55, which the card shows as +55.
        /// </summary>
        private static void Status(int from, byte state, int hp, byte flags, string scene, float seconds = 0f, string rank = "")
            => Started.Hear(from, Profiles.StatusMessage, KillNet.ToEveryone, w =>
            { w.Write(state); w.Write((short)hp); w.Write(flags); w.Write(scene); w.Write(seconds); w.Write(rank); w.Write((sbyte)2); });

        private static void Versus_(bool on, Action body)
        {
            // Saves mode, score and layer, turns score and layer off for the body, and restores
            // all three even if the body throws.
            var (mode, score, layer) = (Plugin.PartyMode.Value, Plugin.VersusScore.Value, Plugin.VersusLayer.Value);
            Plugin.PartyMode.Value = on ? PartyRules.ModeVersus : PartyRules.ModeCoop;
            Plugin.VersusScore.Value = false;
            Plugin.VersusLayer.Value = false;
            try { InParty(body); }
            finally { (Plugin.PartyMode.Value, Plugin.VersusScore.Value, Plugin.VersusLayer.Value) = (mode, score, layer); }
        }

        [Fact]
        public void In_a_versus_race_the_first_to_finish_wins_and_the_host_waits_for_the_others_before_moving_on()
        {
            const int bob = 5101;
            Versus_(true, () =>
            {
                Started.Load("Level 1-1");
                // Five frames of unfinished progress from the other player must be enough for
                // versus mode to be on.
                With(bob, 5, () => Run(bob, "Level 1-1", false, 10f));
                Assert.True(Versus.On);
                // This call is treated as this player finishing the level first, since the win
                // line is expected in chat after the following frames.
                MonoSingleton<StatsManager>.Instance.SendInfo();
                With(bob, 20, () => Run(bob, "Level 1-1", false, 10f));
                Assert.Contains(PartyChat.Lines, l => l.Text.Contains("You win the level!"));
                // A throwaway FinalRank whose LevelChange stands for moving on from the results
                // screen. The card must then show a wait for the unfinished player instead of the
                // next level.
                var next = new GameObject("FinalRank").AddComponent<FinalRank>();
                next.LevelChange();
                UnityEngine.Object.DestroyImmediate(next.gameObject);
                With(bob, 20, () => Run(bob, "Level 1-1", false, 10f));
                string card = Shown("Torrara versus");
                Assert.Contains("YOU WIN", card);
                Assert.Contains("WAITING FOR BOB", card);
                // Once the other player reports done at 70 seconds, the card must place them
                // second.
                With(bob, 2, () => Run(bob, "Level 1-1", true, 70f));
                Assert.Contains("FINISHED 2ND", Shown("Torrara versus"));
            });
        }

        [Fact]
        public void In_a_versus_cyber_grind_the_last_one_standing_wins_once_another_is_out()
        {
            const int bob = 5102;
            Versus_(true, () =>
            {
                Started.Load("Endless");
                // A playing status with 100 health every frame keeps the other player in, so no
                // winner may be announced yet.
                With(bob, 5, () => { Run(bob, "Endless", false, 10f); Status(bob, Profiles.StatePlaying, 100, 0, "Endless"); });
                Assert.DoesNotContain(PartyChat.Lines, l => l.Text.Contains("the last one standing!"));
                // A score message for Endless whose last short is 4, which the chat line below
                // must report as the wave.
                Started.Hear(bob, Score.Message, KillNet.ToEveryone, w => { w.Write("Endless"); w.Write((short)3); w.Write((byte)1); w.Write((byte)0); w.Write(900); w.Write((sbyte)2); w.Write((sbyte)1); w.Write((byte)0); w.Write((short)4); });
                // Switching the other player's status to dead leaves this player as the only one
                // standing.
                With(bob, 20, () => { Run(bob, "Endless", false, 10f); Status(bob, Profiles.StateDead, 0, 0, "Endless"); });
                Assert.Contains(PartyChat.Lines, l => l.Text.Contains("is out, on wave 4."));
                Assert.Contains(PartyChat.Lines, l => l.Text.Contains("You win - the last one standing!"));
                Assert.Contains("YOU WIN", Shown("Torrara versus"));
            });
        }

        [Fact]
        public void Holding_the_scoreboard_key_shows_whoever_is_in_the_level_until_they_go_quiet()
        {
            const int bob = 5103;
            Started.Load("Level 1-1");
            try
            {
                // A score of 3456 from an id with no profile. The board must label the sender
                // "player 5103" and format the score with a thousands separator as 3,456.
                Started.Hear(bob, Score.Message, KillNet.ToEveryone, w => { w.Write("Level 1-1"); w.Write((short)12); w.Write((byte)1); w.Write((byte)0); w.Write(3456); w.Write((sbyte)4); w.Write((sbyte)2); w.Write((byte)128); w.Write((short)0); });
                InputSystem.HostHold(Key.Tab, true);
                Started.Frames(2);
                string board = Shown("Torrara scoreboard");
                Assert.Contains("player " + bob, board);
                Assert.Contains("3,456", board);
                // 250 frames with nothing more heard let the entry go quiet, after which the board
                // is gone or has no enabled text; both give an empty string.
                Started.Frames(250);
                Assert.Equal("", Shown("Torrara scoreboard"));
            }
            finally { InputSystem.HostHold(Key.Tab, false); Started.Load("Main Menu"); }
        }

        [Fact]
        public void Another_players_card_shows_their_health_checkpoint_and_style_rank()
        {
            const int bob = 5104;
            InParty(() =>
            {
                Started.Load("Level 1-1");
                var ranks = MonoSingleton<StyleHUD>.Instance.ranks;
                // Eight placeholder rank sprites, so the final assertion can expect the sprite at
                // index 2 to appear among the card's images.
                for (int i = 0; i < 8; i++) ranks.Add(new StyleRank { sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero) });
                Started.Hear(bob, Score.Message, KillNet.ToEveryone, w => { w.Write("Level 1-1"); w.Write((short)1); w.Write((byte)0); w.Write((byte)0); w.Write(500); w.Write((sbyte)2); w.Write((sbyte)2); w.Write((byte)128); w.Write((short)0); });
                With(bob, 3, () => Status(bob, Profiles.StatePlaying, 55, Profiles.FlagCheckpoint, "Level 1-1"));
                string hud = Shown("Torrara party HUD");
                Assert.Contains("Bob", hud);
                Assert.Contains("+55", hud);
                Assert.Contains("CHECKPOINT", hud);
                var shown = EngineLoop.AllObjects.First(g => g.name == "Torrara party HUD").GetComponentsInChildren<UnityEngine.UI.Image>();
                Assert.Contains(shown, i => i.sprite == ranks[2].sprite);
            });
        }

        [Fact]
        public void A_card_says_when_its_player_is_dead_done_or_in_another_level()
        {
            const int bob = 5105;
            InParty(() =>
            {
                Started.Load("Level 1-1");
                With(bob, 2, () => Status(bob, Profiles.StateDead, 0, 0, "Level 1-1"));
                Assert.Contains("DEAD", Shown("Torrara party HUD"));
                // 83.25 seconds must show as 1:23.250, one minute and 23.25 seconds, with the rank
                // S in front.
                With(bob, 2, () => Status(bob, Profiles.StateDone, 100, 0, "Level 1-1", 83.25f, "S"));
                Assert.Contains("S · 1:23.250", Shown("Torrara party HUD"));
                Assert.Contains("LEVEL COMPLETE", Shown("Torrara party HUD"));
                // A playing status from a different scene turns the card into IN plus that level's
                // display name in capitals.
                With(bob, 2, () => Status(bob, Profiles.StatePlaying, 100, 0, "Level 1-2"));
                Assert.Contains("IN " + Party.LevelName("Level 1-2").ToUpperInvariant(), Shown("Torrara party HUD"));
            });
        }

        [Fact]
        public void Another_players_style_points_fill_the_party_meter_and_list_under_it()
        {
            const int bob = 5106;
            Started.Load("Level 1-1");
            try
            {
                // No party is made here, yet the meter must already be active in a level.
                Assert.True(PartyStyle.Active);
                // 3000 points labelled "+ BIG KILL" must start a combo of at least rank 1 and be
                // listed under the sender's id.
                Started.Hear(bob, PartyStyle.PointsMessage, KillNet.ToRoom, w => { w.Write(3000); w.Write("+ BIG KILL"); });
                Started.Frames(1);
                Assert.True(PartyStyle.Combo);
                Assert.True(PartyStyle.Rank >= 1);
                Assert.Contains(PartyStyle.Items, i => i.Id == bob && i.Text == "+ BIG KILL");
                // Reads StyleHUD's private item queue by reflection to see that the remote item
                // also reached the game's own style feed, ending in a color tag.
                var queue = AccessTools.FieldRefAccess<StyleHUD, System.Collections.Generic.Queue<string>>("hudItemsQueue")(MonoSingleton<StyleHUD>.Instance);
                Assert.Contains(queue, q => q.Contains("BIG KILL</color>"));
                var hud = MonoSingleton<StyleHUD>.Instance;
                // Points earned locally through StyleHUD must be listed under this player's id as
                // "+" plus the registered name.
                hud.RegisterStyleItem("ultrakill.kill", "KILL");
                hud.AddPoints(100, "ultrakill.kill");
                Assert.Contains(PartyStyle.Items, i => i.Id == Room.MyId && i.Text == "+ KILL");
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void The_party_meter_stops_at_its_top_rank_drops_a_rank_when_drained_and_ignores_others_meters()
        {
            Started.Load("Level 1-1");
            try
            {
                // Ten million points must stop at the last rank with a full meter (1 to two
                // decimals) instead of running past the rank table.
                Started.Hear(5107, PartyStyle.PointsMessage, KillNet.ToRoom, w => { w.Write(10000000); w.Write(""); });
                Started.Frames(1);
                Assert.Equal(PartyStyle.Ranks.Length - 1, PartyStyle.Rank);
                Assert.Equal(1f, PartyStyle.Fill, 2);
                // A meter state message from another player; the combo must still be on
                // afterwards, so other players' meters are ignored.
                Started.Hear(5107, PartyStyle.StateMessage, KillNet.ToRoom, w => { w.Write("Level 1-1"); w.Write((byte)0); w.Write(0f); w.Write(false); });
                Started.Frames(1);
                Assert.True(PartyStyle.Combo);
                // A drain of a hundred million drops exactly one rank, to the second-to-last, and
                // leaves the fill between 0.7 and 0.75 instead of emptying it.
                Started.Hear(5107, PartyStyle.PointsMessage, KillNet.ToRoom, w => { w.Write(-100000000); w.Write(""); });
                Started.Frames(2);
                Assert.Equal(PartyStyle.Ranks.Length - 2, PartyStyle.Rank);
                Assert.InRange(PartyStyle.Fill, 0.7f, 0.75f);
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void Another_players_ping_is_marked_with_their_name_and_distance()
        {
            Started.Load("Level 1-1");
            try
            {
                // A ping at (0, 1, 30). The label must be the sender's fallback name and a newline
                // inside a size tag, then the distance 30M.
                Started.Hear(5108, Pings.Message, KillNet.ToRoom, w => { w.Write(0f); w.Write(1f); w.Write(30f); w.Write(0u); });
                Started.Frames(1);
                Assert.Equal("<size=15>player 5108\n</size>30M", Shown("Torrara pings"));
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void The_ping_key_marks_where_you_look_once_per_player_and_pings_off_hears_none()
        {
            bool was = Plugin.Pings.Value;
            Started.Load("Level 1-1");
            try
            {
                // Three presses, a frame apart and then 30 frames apart, must leave a single
                // marker for this player, with no name and a distance of 60M.
                InputSystem.HostPressMouse(2);
                Started.Frames(1);
                InputSystem.HostPressMouse(2);
                Started.Frames(30);
                InputSystem.HostPressMouse(2);
                Started.Frames(1);
                Assert.Equal("<size=15></size>60M", Shown("Torrara pings"));
                // With pings turned off, a remote ping must not be shown.
                Plugin.Pings.Value = false;
                Started.Hear(5109, Pings.Message, KillNet.ToRoom, w => { w.Write(0f); w.Write(1f); w.Write(30f); w.Write(0u); });
                Started.Frames(1);
                Assert.DoesNotContain("player 5109", Shown("Torrara pings"));
            }
            finally { Plugin.Pings.Value = was; Started.Load("Main Menu"); }
        }

        private static void Voice_(int from) => Started.Hear(from, Voice.VoiceMessage, KillNet.ToEveryone, w =>
        {
            var pcm = new byte[1920];
            for (int i = 1; i < pcm.Length; i += 2) pcm[i] = 0x40;   // samples of 0.5
            w.Write((ushort)pcm.Length); w.Write(pcm);
        });

        [Fact]
        public void Another_players_voice_plays_and_shows_them_speaking()
        {
            _ = Started.Plugin;
            Voice_(5110);
            Started.Frames(1);
            // Looked up by its "Torrara voice" plus id name, and destroyed in finally so the
            // speaker does not carry into other tests.
            var speaker = EngineLoop.AllObjects.FirstOrDefault(g => g.name == "Torrara voice 5110");
            try
            {
                Assert.True(Voice.IsSpeaking(5110));
                Assert.NotNull(speaker);
                Assert.True(speaker.GetComponent<AudioSource>().isPlaying);
                // The speaking marker is read from the lines the immediate-mode GUI drew this
                // frame.
                Assert.Contains(GUI.Drawn, l => l.Contains("♪ player 5110"));
            }
            finally { if (speaker != null) UnityEngine.Object.DestroyImmediate(speaker); }
        }

        [Fact]
        public void Muted_and_deafened_voices_are_not_heard()
        {
            _ = Started.Plugin;
            Profiles.Of(5111).Muted = true;
            Voice_(5111);
            Started.Frames(1);
            Assert.False(Voice.IsSpeaking(5111));
            // Mute is cleared before deafening, so the second check covers deafening alone.
            Profiles.Of(5111).Muted = false;
            Voice.Deafened = true;
            try
            {
                Voice_(5111);
                Started.Frames(1);
                Assert.False(Voice.IsSpeaking(5111));
            }
            finally { Voice.Deafened = false; }
        }

        [Fact]
        public void Holding_the_talk_key_sends_the_microphone_and_the_mic_shows_until_let_go()
        {
            InParty(() =>
            {
                var pcm = new byte[1920];
                for (int i = 1; i < pcm.Length; i += 2) pcm[i] = 0x40;
                // With the talk key held, a frame, fed microphone data and another frame must turn
                // Talking on and draw the mic marker.
                InputSystem.HostHold(Key.V, true);
                try
                {
                    Started.Frames(1);
                    Steamworks.SteamUser.HostFeedVoice(pcm);
                    Started.Frames(1);
                    Assert.True(Voice.Talking);
                    Assert.Contains(GUI.Drawn, l => l.Contains("● MIC"));
                }
                finally { InputSystem.HostHold(Key.V, false); }
                // 30 frames after the key is let go, the microphone must be closed and the marker
                // gone.
                Started.Frames(30);
                Assert.False(Voice.MicOpen);
                Assert.DoesNotContain(GUI.Drawn, l => l.Contains("● MIC"));
            });
        }

        /// <summary>
        /// Writes each field by its runtime type, so callers must pass exact byte, int, bool or
        /// string values, such as (byte)0 rather than 0. Values of any other type are skipped
        /// without writing.
        /// </summary>
        private static void Round(int from, params object[] fields) => Started.Hear(from, MinosMode.RoundMessage, KillNet.ToEveryone, w =>
        {
            foreach (var f in fields)
                switch (f) { case byte b: w.Write(b); break; case int i: w.Write(i); break; case bool x: w.Write(x); break; case string t: w.Write(t); break; }
        });

        [Fact]
        public void A_minos_round_from_the_host_makes_this_player_a_v1_whom_minos_judges_until_he_wins()
        {
            const int bob = 5112, other = 5113;
            InParty(() =>
            {
                // Each round is sent inside a one-frame With using otherHosts, so the other party
                // member holds the larger flags while it arrives.
                void From(int who, params object[] round) => With(bob, 1, () => Round(who, round), otherHosts: true);
                try
                {
                    // A round sent from an id outside the roster must not start the mode, while
                    // the same round from the listed member must start it with this player among
                    // the V1s.
                    From(other, (byte)0, other, (byte)1, (byte)3, 1, Room.MyId);
                    Assert.False(MinosMode.Active);
                    From(bob, (byte)0, bob, (byte)1, (byte)3, 1, Room.MyId);
                    Assert.True(MinosMode.Active && !MinosMode.IAmMinos && MinosMode.V1s.Contains(Room.MyId));
                    Assert.Contains(PartyChat.Log, l => l.Contains("BOB IS MINOS PRIME") && l.Contains("(3 LIVES)"));
                    // The message starting with byte 5 and naming this player with true and 2
                    // leaves two lives and a running respawn timer; the same with false puts this
                    // player out.
                    From(bob, (byte)5, Room.MyId, true, 2);
                    Assert.True(MinosMode.LivesLeft == 2 && MinosMode.RespawnIn > 0f && !MinosMode.Out);
                    From(bob, (byte)5, Room.MyId, false, 2);
                    Assert.True(MinosMode.Out);
                    // An end message from the outside id is ignored, while the same from the
                    // listed member ends the round with Minos the winner.
                    From(other, (byte)6, (byte)1);
                    Assert.False(MinosMode.Over);
                    From(bob, (byte)6, (byte)1);
                    Assert.True(MinosMode.Over && !MinosMode.V1sWon);
                    Assert.Contains(PartyChat.Log, l => l.Contains("MINOS PRIME WINS"));
                }
                finally
                {
                    Started.Frames(500);   // out of the arena's level, a round that never came up there ends by itself
                    Assert.False(MinosMode.Active);
                }
            });
        }

        [Fact]
        public void A_round_in_p1_sets_up_his_arena_with_minos_asleep_in_it_and_puts_me_on_my_spawn()
        {
            const int bob = 5114;
            InParty(() =>
            {
                With(bob, 1, () => Round(bob, (byte)0, bob, (byte)0, (byte)1, 1, Room.MyId), otherHosts: true);
                Started.Load(MinosMode.Scene);
                With(bob, 90, otherHosts: true);
                // After the round, loading the mode's scene and 90 frames must put this player
                // exactly on the first spawn point and create a Minos Prime body.
                Assert.Equal(MinosArena.SpawnPoint(0), NewMovement.Instance.transform.position);
                Assert.True(MinosControl.Body != null && MinosControl.Body.GetComponent<EnemyIdentifier>().enemyType == EnemyType.MinosPrime);
                Assert.Contains(PartyChat.Log, l => l.Contains("BOB IS MINOS PRIME"));
            });
            // After InParty's cleanup has gone back to the menu, the mode must be off.
            Assert.False(MinosMode.Active);
        }

        [Fact]
        public void Turned_into_minos_by_the_host_i_am_made_him_where_i_stand_and_the_move_keys_walk_him()
        {
            const int bob = 5115;
            InParty(() =>
            {
                Started.Load("Level 1-1");
                // Two frames first, so the other player is listed before the round arrives.
                With(bob, 2, otherHosts: true);
                // The message starting with byte 7 must make this player Minos where they stand,
                // with the body at this player's own x position.
                With(bob, 1, () => Round(bob, (byte)7, Room.MyId, "Level 1-1", 1), otherHosts: true);
                Assert.True(MinosMode.IAmMinos && MinosMode.Free && MinosControl.Body != null);
                var at = MinosControl.Body.transform.position;
                Assert.Equal(NewMovement.Instance.transform.position.x, at.x);
                InputSystem.HostHold(Key.W, true);
                // 60 frames of held W must walk the body between 20 and 25 units from where it
                // started.
                With(bob, 60, otherHosts: true);
                InputSystem.HostHold(Key.W, false);
                Assert.InRange(Vector3.Distance(at, MinosControl.Body.transform.position), 20f, 25f);
                // The message starting with byte 8 must end the mode.
                With(bob, 1, () => Round(bob, (byte)8, Room.MyId), otherHosts: true);
                Assert.False(MinosMode.Active);
            });
        }
    }
}
