/*
 * Exercises the multiplayer layer inside one running game. Network messages are written byte by
 * byte in the layouts their senders use, then handed to Started.HearThenFrame as if heard from a
 * given player id. The tests then read the resulting profiles, bodies, shot lines, hp and drawn
 * numbers. Small helpers build each message kind. Because every test shares the one game and its
 * static state, tests that load a level or change the room or settings put back Main Menu, the old
 * room and the old values in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Torrara.Tests
{
    public class PlayerTests
    {
        // A remote state's flags, as RemotePlayers writes them: 1 ULTRAKILL mode, 2 on the ground, 8 dead.
        internal const byte Playing = 1 | 2, Dead = 1 | 2 | 8;

        /// <summary>
        /// Vectors go on the wire as three floats in x, y, z order, and every helper below uses
        /// this so the layouts match the readers.
        /// </summary>
        private static void Write(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }

        /// <summary>A player state (type 2) as RemotePlayers.Send writes it.</summary>
        internal static void State(int from, Vector3 feet, byte flags, byte weapon = RemotePlayers.WeaponNone)
            => Started.HearThenFrame(from, KillNet.PlayerState, KillNet.ToRoom, w =>
            {
                // Field order is fixed by the reader: feet, a zero vector, a float, the flags, a
                // forward vector, then the fields below. Changing one shifts every later field.
                Write(w, feet); Write(w, Vector3.zero); w.Write(0f); w.Write(flags); Write(w, Vector3.forward);
                // The last float is this frame's unscaled time, so the state is stamped as just
                // sent.
                w.Write(weapon); w.Write(false); w.Write(""); w.Write((sbyte)-1); w.Write(Time.unscaledTime);
            });

        /// <summary>The owner's room message (type 100): who I am, who else is here, and the host's PvP and collision.</summary>
        private static void Room(int me, int authority, bool pvp, float damage, bool mc, bool bump, params int[] others)
            => Started.HearThenFrame(-1, KillNet.Room, KillNet.ToRoom, w =>
            {
                // me is the id the receiver takes as its own, and authority is the room's
                // authority id.
                w.Write(me); w.Write(authority);
                // My own id always comes first in the member list, then the others. For example,
                // me 1111 with others {4321} writes count 2, then 1111, then 4321.
                var all = others.Prepend(me).ToArray();
                w.Write(all.Length);
                // Each member is written as an int id, the same id widened to long, and a constant
                // 7 as long.
                foreach (int id in all) { w.Write(id); w.Write((long)id); w.Write(7L); }
                // Booleans travel as bytes 0 or 1, and the damage float sits between the PvP byte
                // and the mc byte.
                w.Write((byte)(pvp ? 1 : 0)); w.Write(damage); w.Write((byte)(mc ? 1 : 0)); w.Write((byte)(bump ? 1 : 0));
            });

        /// <summary>Shares a room with the given player; the returned action puts the room back as it was.</summary>
        private static Action SharedWith(int other, bool pvp = false, float damage = 1f)
        {
            // The current room values are captured before the change, so the returned action can
            // replay them as a new room message.
            int me = Torrara.Room.MyId, authority = Torrara.Room.AuthorityId;
            bool wasPvp = Torrara.Room.Pvp, mc = Torrara.Room.HostMinecraft, bump = Torrara.Room.Collision;
            float wasDamage = Torrara.Room.PvpDamage;
            // 1111 is used as both my id and the authority, with mc and bump on, and the other
            // player as the single extra member.
            Room(1111, 1111, pvp, damage, true, true, other);
            // The restoring message lists no others, so the other player drops out of the room
            // when it runs.
            return () => Room(me, authority, wasPvp, wasDamage, mc, bump);
        }

        /// <summary>
        /// Exact name match over EngineLoop.AllObjects; the list is empty when nothing matches.
        /// </summary>
        private static List<GameObject> Named(string name) => EngineLoop.AllObjects.Where(g => g.name == name).ToList();

        /// <summary>A pointer click on the active button showing that label, as the host's `click` does.</summary>
        private static void Click(string label)
        {
            // A null result fails here with the label in the message, instead of as a null
            // reference later.
            var go = Example.Program.Clickable(label);
            Assert.True(go != null, "nothing labelled " + label);
            Assert.True(EventSystem.HostClick(go));
            // One frame lets the click take effect before the caller asserts.
            Started.Frames(1);
        }

        // -- profiles, status, ping, colours --

        internal static Action<BinaryWriter> Profile(ulong steam, string name, sbyte colour, string code, byte? hat)
            => w =>
            {
                // Profile layout: Steam id, name and colour index, then 12 bytes and 10 bools left
                // at stock.
                w.Write(steam); w.Write(name); w.Write(colour);
                for (int i = 0; i < 12; i++) w.Write((byte)0);      // body, lights, wings: stock
                for (int i = 0; i < 10; i++) w.Write(false);        // no gun painted
                // Passing null for code or hat leaves those fields off the end, giving the shorter
                // layout the reader must still accept.
                if (code != null) w.Write(code);
                if (hat.HasValue) w.Write(hat.Value);
            };

        [Fact]
        public void Another_players_profile_gives_their_name_colour_code_and_hat()
        {
            _ = Started.Plugin;
            try
            {
                // The reader keys the profile by the sender id 5001, not by the Steam id in the
                // body.
                Started.HearThenFrame(5001, Profiles.ProfileMessage, KillNet.ToEveryone, Profile(76561190000000099, "Zed", 3, "ABCD1234", 6));
                Assert.Equal("Zed", Profiles.NameOf(5001));
                var zed = Profiles.Of(5001);
                // Colour 3 selects entry 3 of Colors, whose second item is the colour itself.
                Assert.Equal(Profiles.Colors[3].Item2, zed.Color);
                Assert.Equal("ABCD1234", zed.Code);
                Assert.Equal(6, zed.Hat);
                Assert.Contains("Zed", Profiles.Colored(5001));
            }
            finally { Profiles.Forget(); }
        }

        [Fact]
        public void A_profile_is_held_to_its_limits_and_an_older_shorter_one_still_reads()
        {
            _ = Started.Plugin;
            try
            {
                // Sends a 60-character name, colour 42 and a 17-character code, each past what the
                // reader keeps.
                Started.HearThenFrame(5002, Profiles.ProfileMessage, KillNet.ToEveryone, Profile(10, new string('n', 60), 42, new string('c', 17), 2));
                var p = Profiles.Of(5002);
                // The overlong name is cut to 40 characters rather than rejected.
                Assert.Equal(40, p.SteamName.Length);
                // The overlong code becomes empty rather than being cut.
                Assert.Equal("", p.Code);
                Assert.Equal(Profiles.Colors[10 % Profiles.Colors.Length].Item2, p.Color);   // no such swatch: from the Steam id
                // Sent again without code or hat, the profile fetched above as p is updated in
                // place and now shows the new name.
                Started.HearThenFrame(5002, Profiles.ProfileMessage, KillNet.ToEveryone, Profile(10, "Old", -1, null, null));
                Assert.Equal("Old", p.SteamName);
                // A missing hat field reads as hat 0.
                Assert.Equal(0, p.Hat);
            }
            finally { Profiles.Forget(); }
        }

        [Fact]
        public void Another_players_status_gives_their_state_hp_level_time_rank_and_difficulty()
        {
            _ = Started.Plugin;
            try
            {
                // Status layout: state, hp as a short, flags, scene name, seconds, rank, then
                // difficulty as an sbyte.
                Started.HearThenFrame(5003, Profiles.StatusMessage, KillNet.ToEveryone, w =>
                {
                    w.Write(Profiles.StateDone); w.Write((short)57); w.Write(Profiles.FlagRedSkull); w.Write("Level 1-1");
                    w.Write(83.5f); w.Write("S"); w.Write((sbyte)3);
                });
                var s = Profiles.Of(5003);
                // A status just heard marks the profile as Fresh.
                Assert.True(s.Fresh);
                // Comparing one tuple shows every field at once when it fails.
                Assert.Equal((Profiles.StateDone, 57, Profiles.FlagRedSkull, "Level 1-1", 83.5f, "S", 3),
                    (s.State, s.Hp, s.Flags, s.Scene, s.Seconds, s.Rank, s.Difficulty));
            }
            finally { Profiles.Forget(); }
        }

        [Fact]
        public void My_status_follows_my_hp_my_death_and_the_finish()
        {
            // My own status is rebuilt each frame from NewMovement and StatsManager, so each
            // change below needs one frame before its check.
            Started.Load("Level 1-1");
            try
            {
                var nm = NewMovement.Instance;
                nm.hp = 63;
                Started.Frames(1);
                Assert.Equal((Profiles.StatePlaying, 63, "Level 1-1"), (Profiles.Mine.State, Profiles.Mine.Hp, Profiles.Mine.Scene));
                // Setting dead moves my state to StateDead after one frame.
                nm.dead = true;
                Started.Frames(1);
                Assert.Equal(Profiles.StateDead, Profiles.Mine.State);
                nm.dead = false;
                // With dead cleared again, infoSent on StatsManager counts as finishing the level.
                StatsManager.Instance.infoSent = true;
                Started.Frames(1);
                Assert.Equal(Profiles.StateDone, Profiles.Mine.State);
            }
            finally { Started.Load("Main Menu"); }
            // This is checked after the finally block, so the menu has already loaded.
            Assert.Equal(Profiles.StateMenu, Profiles.Mine.State);
        }

        [Fact]
        public void A_pong_gives_the_round_trip_in_ms_smoothed_and_odd_ones_are_dropped()
        {
            _ = Started.Plugin;
            try
            {
                // The body is the send time: now plus 1/60 s minus ago. After the frame
                // HearThenFrame runs, the measured round trip is about ago, so 0.04 s reads as 40
                // ms.
                void Pong(float ago) => Started.HearThenFrame(5004, Profiles.PongMessage, KillNet.ToPlayer,
                    w => w.Write(Time.unscaledTime + 1f / 60f - ago), Torrara.Room.MyId);
                Pong(0.04f);
                Assert.InRange(Profiles.Of(5004).Ping, 39f, 41f);
                Pong(0.08f);
                // An 80 ms sample after 40 ms gives 60, so the ping is smoothed rather than
                // replaced.
                Assert.InRange(Profiles.Of(5004).Ping, 59f, 61f);
                Pong(-1f);      // from the future
                Pong(12f);      // far too late
                // Neither odd pong moved the 60 ms average.
                Assert.InRange(Profiles.Of(5004).Ping, 59f, 61f);
            }
            finally { Profiles.Forget(); }
        }

        [Fact]
        public void A_player_who_joins_is_heard_with_their_name_status_and_ping()
        {
            _ = Started.Plugin;
            // A real party lets a second game process join by its code.
            ServerList.CreateParty();
            Assert.True(Started.Until(() => ServerList.InParty && ServerList.Code.Length > 0, 10f), "no party made");
            const string steam = "76561190000000013";
            var carol = Started.Other("Carol", steam, "frames 60", "click PARTY", "click JOIN BY CODE", "type " + ServerList.Code,
                "press Enter", "wait 5", "quit");
            // SteamNet derives from the Steam id the player id that the profile is stored under.
            int id = SteamNet.IdOf(ulong.Parse(steam));
            try
            {
                // Waits until a profile exists for that id and its ping is 0 or more.
                Assert.True(Started.Until(() => Profiles.Has(id) && Profiles.Of(id).Ping >= 0f, 40f), "no pong from Carol");
                var p = Profiles.Of(id);
                Assert.Equal("Carol", Profiles.NameOf(id));
                Assert.Equal(ulong.Parse(steam), p.SteamId);
                Assert.True(p.Fresh);
                // The joiner is still on the menu while it waits.
                Assert.Equal(Profiles.StateMenu, p.State);
                // Only a range is checked, since real round trips vary.
                Assert.InRange(p.Ping, 0f, 5000f);
            }
            finally
            {
                // she leaves as she quits, so the party's code finds no one left in it
                if (!Started.Until(() => carol.HasExited, 20f)) carol.Kill(true);
                ServerList.LeaveParty();
                Profiles.Forget();
            }
        }

        [Fact]
        public void My_colour_is_chosen_on_the_party_screen_and_is_my_profiles_colour()
        {
            _ = Started.Plugin;
            // The setting is saved here and put back in finally, so the player's choice survives
            // the test.
            int was = Plugin.MyColor.Value;
            // -1 is the automatic colour, which the button labels AUTO.
            Plugin.MyColor.Value = -1;
            Started.Frames(1);
            try
            {
                Click("PARTY");
                // Each click steps the colour on: AUTO (-1) becomes 0, and the RED click then
                // gives 1.
                Click("MY COLOR: AUTO");
                Started.Frames(15);     // the screen's next refresh
                Assert.Equal(0, Plugin.MyColor.Value);
                // My profile's colour index and colour follow the setting without any message
                // being sent.
                Assert.Equal(0, Profiles.Mine.ColorIndex);
                Assert.Equal(Profiles.Colors[0].Item2, Profiles.Mine.Color);
                Click("MY COLOR: RED");
                Assert.Equal(1, Plugin.MyColor.Value);
            }
            finally
            {
                Plugin.MyColor.Value = was;
                // The party screen is closed only if the test left it open.
                if (PartyMenu.Open) Click("BACK");
            }
        }

        // -- remote players' bodies and guns --

        [Fact]
        public void Another_player_is_drawn_where_they_stand_and_goes_when_silent()
        {
            Started.Load("Level 1-1");
            try
            {
                // The body is drawn 1.5 above the feet, while Positions reports feet plus 1. For
                // example, feet at (4,0,6) give a body at (4,1.5,6) and a position of (4,1,6).
                var feet = new Vector3(4f, 0f, 6f);
                State(6001, feet, Playing);
                Started.Frames(1);
                var body = Assert.Single(Named("Torrara other player"));
                Assert.True((body.transform.position - (feet + Vector3.up * 1.5f)).magnitude < 0.01f);
                Assert.Contains(feet + Vector3.up, RemotePlayers.Positions());
                // A living remote player also gets a target.
                Assert.NotNull(RemotePlayers.TargetOf(6001));
                // At 60 frames a second, 190 frames is about 3.2 s, past the silence limit.
                Started.Frames(190);        // over 3 s without a word
                // Unity's == reports a destroyed object as null, so this checks that the body was
                // destroyed.
                Assert.True(body == null);
                Assert.Empty(RemotePlayers.Positions());
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_dead_player_has_no_body_and_no_enemy_comes_for_them()
        {
            Started.Load("Level 1-1");
            try
            {
                // Dead sets bit 8 on top of the playing bits.
                State(6002, new Vector3(1f, 0f, 1f), Dead);
                Started.Frames(1);
                Assert.Empty(Named("Torrara other player"));
                Assert.Empty(RemotePlayers.Positions());
                // A dead player has no body, no position and no target, so nothing can aim at
                // them.
                Assert.Empty(RemotePlayers.Targets());
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void Another_players_body_holds_the_gun_they_hold()
        {
            Started.Load("Level 1-1");
            try
            {
                State(6003, new Vector3(0f, 0f, 5f), Playing, RemotePlayers.WeaponShotgun);
                Started.Frames(1);
                // Inactive children are searched too, since guns that are not held stay hidden
                // under the hand.
                var hand = Assert.Single(Named("Torrara other player")).GetComponentsInChildren<Transform>(true)
                    .First(t => t.name == "RightHand");
                // Lists the names of the hand's active direct children; only the held gun should
                // be among them.
                string Held() => string.Join(",", hand.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name));
                Assert.Equal("Shotgun", Held());
                State(6003, new Vector3(0f, 0f, 5f), Playing, RemotePlayers.WeaponRailcannon);
                Started.Frames(15);     // played a little behind what is heard
                Assert.Equal("Railcannon", Held());
            }
            finally { Started.Load("Main Menu"); }
        }

        // -- shots --

        private static List<LineRenderer> ShotLines()
            => UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "Torrara other player's shot").ToList();

        /// <summary>
        /// A shots message is a count followed by that many records, each starting with a kind
        /// byte.
        /// </summary>
        private static void Shots(int from, params Action<BinaryWriter>[] records)
            => Started.HearThenFrame(from, Torrara.Shots.Fired, KillNet.ToRoom, w => { w.Write(records.Length); foreach (var r in records) r(w); });

        /// <summary>
        /// Kind 1 spawns a shot: id, name, position, the four floats 0, 0, 0, 1, then velocity.
        /// </summary>
        private static Action<BinaryWriter> Spawn(uint id, string name, Vector3 at, Vector3 v) => w =>
        {
            w.Write((byte)1); w.Write(id); w.Write(name); Write(w, at);
            w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); Write(w, v);
        };

        /// <summary>
        /// Kind 3 removes the shot with that id.
        /// </summary>
        private static Action<BinaryWriter> Gone(uint id) => w => { w.Write((byte)3); w.Write(id); };

        [Fact]
        public void Another_players_beam_and_rocket_are_drawn_and_go_when_done()
        {
            _ = Started.Plugin;
            // The first record is kind 0: a beam given by name, a byte and two end points. The
            // second spawns a rocket at height 5, moving at 100 along z.
            Shots(7001,
                w => { w.Write((byte)0); w.Write("Revolver Beam"); w.Write((byte)0); Write(w, Vector3.zero); Write(w, new Vector3(0f, 0f, 30f)); },
                Spawn(1, "Rocket", new Vector3(0f, 5f, 0f), new Vector3(0f, 0f, 100f)));
            var lines = ShotLines();
            // Each shot becomes its own line renderer.
            Assert.Equal(2, lines.Count);
            Assert.Contains(lines, l => l.GetPosition(0) == Vector3.zero && l.GetPosition(1) == new Vector3(0f, 0f, 30f));
            Started.Frames(6);
            // The rocket's line is the one whose second point stays at height 5.
            var rocket = lines.First(l => l.GetPosition(1).y == 5f);
            // Six frames at 100 per second is 10 along z; the wide range allows for smoothing.
            Assert.InRange(rocket.GetPosition(1).z, 1f, 25f);     // flying on towards where it is headed
            // Removing the rocket, then waiting for the beam to fade, leaves no shot lines.
            Shots(7001, Gone(1));
            Started.Frames(10);     // and the beam has faded out
            Assert.Empty(ShotLines());
        }

        [Fact]
        public void A_shots_message_reads_past_an_unknown_shot_and_stops_at_an_unknown_kind()
        {
            _ = Started.Plugin;
            try
            {
                // Kind 2 moves shot 99, which was never spawned, so it is skipped and reading goes
                // on.
                Shots(7002,
                    w => { w.Write((byte)2); w.Write(99u); Write(w, Vector3.one); Write(w, Vector3.one); },   // a move for a shot never seen
                    Spawn(2, "Nail", Vector3.zero, Vector3.forward),
                    w => w.Write((byte)9),
                    Spawn(3, "Nail", Vector3.one, Vector3.forward));
                // Only the first nail is drawn, because the unknown kind 9 stops reading before
                // the second spawn.
                Assert.Single(ShotLines());
            }
            finally
            {
                // Both ids are removed so no line outlives the test.
                Shots(7002, Gone(2), Gone(3));
                Started.Frames(1);
            }
        }

        // -- PvP and damage numbers --

        private static void Hit(int from, float hp, byte kind = 2)
            => Started.HearThenFrame(from, Pvp.HitMessage, KillNet.ToPlayer, w =>
            {
                // Hit layout: the hp to take, a kind byte, then two vectors, sent to my own id.
                w.Write(hp); w.Write(kind); Write(w, new Vector3(0f, 1f, -50f)); Write(w, Vector3.zero);
            }, Torrara.Room.MyId);

        [Fact]
        public void Another_players_hit_costs_my_hp_scaled_by_the_rooms_pvp_damage()
        {
            Started.Load("Level 1-1");
            // PvP is on with damage 2, and the attacker is in my room; restore replays the old
            // room.
            var restore = SharedWith(4321, pvp: true, damage: 2f);
            try
            {
                var nm = NewMovement.Instance;
                Hit(4321, 10f);
                // 10 hp times 2 costs 20, so 100 becomes 80.
                Assert.Equal(80, nm.hp);
            }
            finally { restore(); Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_hit_is_ignored_with_pvp_off_and_costs_at_least_1_and_at_most_3_times()
        {
            Started.Load("Level 1-1");
            var restore = SharedWith(4322);
            try
            {
                var nm = NewMovement.Instance;
                Hit(4322, 10f);
                // PvP is off in the shared room, so hp stays at 100.
                Assert.Equal(100, nm.hp);
                // A new room message turns PvP on with damage 5.
                Room(1111, 1111, true, 5f, true, true, 4322);
                Hit(4322, 10f);
                // 10 times 5 would be 50, but the cost is capped at 3 times the hit, 30, leaving
                // 70.
                Assert.Equal(70, nm.hp);
                Hit(4322, 0.1f);
                // 0.1 scaled stays under 1, so the minimum cost of 1 applies and 69 is left.
                Assert.Equal(69, nm.hp);
            }
            finally { restore(); Started.Load("Main Menu"); }
        }

        [Fact]
        public void Another_player_in_a_pvp_room_is_a_target_my_guns_hit_with_a_number_shown()
        {
            Started.Load("Level 1-1");
            var restore = SharedWith(4323, pvp: true, damage: 1.5f);
            try
            {
                // A playing player in a PvP room gets an enemy object named with their id, with a
                // Head child.
                State(4323, new Vector3(0f, 0f, 10f), Playing);
                var target = Assert.Single(Named("Torrara player 4323 (PvP target)"));
                var eid = target.GetComponent<EnemyIdentifier>();
                var head = target.transform.Find("Head").gameObject;
                eid.hitter = "revolver";
                // A revolver hit on the head with multiplier 1 and crit 1.
                eid.DeliverDamage(head, Vector3.forward, head.transform.position, 1f, false, 1f);
                Started.Frames(1);
                Assert.Equal(999f, eid.health);         // it's theirs to lose, not this copy's
                Assert.Contains("30", GUI.Drawn);       // 1 x (1 + crit 1) x 10, shown x 1.5
            }
            finally { restore(); Started.Load("Main Menu"); }
        }

        private static EnemyIdentifier Enemy()
        {
            // A bare object with an EnemyIdentifier at 10 health; one frame lets it start.
            var go = new GameObject("Filth");
            go.transform.position = new Vector3(0f, 1f, 10f);
            var eid = go.AddComponent<EnemyIdentifier>();
            eid.health = 10f;
            Started.Frames(1);
            return eid;
        }

        [Fact]
        public void A_hit_on_an_enemy_shows_what_it_took_as_a_number()
        {
            Started.Load("Level 1-1");
            try
            {
                var eid = Enemy();
                eid.hitter = "revolver";
                // 2.5 damage is shown times 10, as 25.
                eid.DeliverDamage(eid.gameObject, Vector3.forward, Vector3.zero, 2.5f, false);
                Started.Frames(1);
                Assert.Contains("25", GUI.Drawn);
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void Hits_close_together_make_one_number_that_fades_and_an_enemys_own_make_none()
        {
            Started.Load("Level 1-1");
            try
            {
                var eid = Enemy();
                eid.hitter = "revolver";
                // Two hits in the same frame, 1 and 1.5, merge into one 25, so neither 10 nor 15
                // is drawn.
                eid.DeliverDamage(eid.gameObject, Vector3.forward, Vector3.zero, 1f, false);
                eid.DeliverDamage(eid.gameObject, Vector3.forward, Vector3.zero, 1.5f, false);
                Started.Frames(1);
                Assert.Equal(new[] { "25" }, GUI.Drawn.Where(d => d == "25" || d == "10" || d == "15").Distinct());
                // After 60 frames the merged number has faded.
                Started.Frames(60);
                Assert.DoesNotContain("25", GUI.Drawn);
                // A hit credited to an enemy shows no number, even though 0.5 would show as 5.
                eid.hitter = "enemy";
                eid.DeliverDamage(eid.gameObject, Vector3.forward, Vector3.zero, 0.5f, false);
                Started.Frames(1);
                Assert.DoesNotContain("5", GUI.Drawn);
            }
            finally { Started.Load("Main Menu"); }
        }

        // -- out-of-map rescue, player collision --

        [Fact]
        public void Falling_out_of_the_map_puts_me_back_at_my_checkpoint_after_4_seconds()
        {
            // The rescue runs only in a lobby, so a party is made first and given two frames to
            // open.
            Started.Load("Level 1-1");
            ServerList.CreateParty();
            Started.Frames(2);
            try
            {
                Assert.True(SteamNet.InLobby);
                var cp = new GameObject("Checkpoint").AddComponent<CheckPoint>();
                cp.transform.position = new Vector3(0f, 20f, 5f);
                StatsManager.Instance.currentCheckPoint = cp;
                var nm = NewMovement.Instance;
                nm.transform.position = new Vector3(0f, -300f, 0f);
                // Far below the map and falling fast.
                nm.rb.velocity = new Vector3(0f, -40f, 0f);
                Started.Frames(180);
                Assert.Equal(-300f, nm.transform.position.y);
                Started.Frames(150);
                Assert.Equal(cp.transform.position, nm.transform.position);
                // A party chat line tells me what happened.
                Assert.Contains(PartyChat.Lines, l => l.Text.Contains("You fell out of the map: back to your checkpoint."));
            }
            finally { ServerList.LeaveParty(); Started.Load("Main Menu"); }
        }

        [Fact]
        public void Standing_in_another_player_pushes_me_out_and_stops_my_run_into_them()
        {
            Started.Load("Level 1-1");
            // The other player shares my room and collision is on; both the room and the setting
            // are restored.
            var restore = SharedWith(4324);
            bool was = Plugin.PlayerCollision.Value;
            Plugin.PlayerCollision.Value = true;
            try
            {
                var nm = NewMovement.Instance;
                nm.rb.velocity = new Vector3(5f, 0f, 0f);
                // Their feet at (0.5,-1.5,0) overlap me at the origin, and one state stops my x
                // velocity.
                State(4324, new Vector3(0.5f, -1.5f, 0f), Playing);
                Assert.Equal(0f, nm.rb.velocity.x);
                // Sixty more states push me out until 1.25 separates us: 0.5 - 1.25 = -0.75.
                for (int i = 0; i < 60; i++) State(4324, new Vector3(0.5f, -1.5f, 0f), Playing);
                Assert.InRange(nm.transform.position.x, -0.76f, -0.7f);      // 1.25 apart
            }
            finally { Plugin.PlayerCollision.Value = was; restore(); Started.Load("Main Menu"); }
        }

        [Fact]
        public void With_collision_off_or_a_floor_between_us_nobody_is_pushed()
        {
            Started.Load("Level 1-1");
            var restore = SharedWith(4325);
            bool was = Plugin.PlayerCollision.Value;
            try
            {
                var nm = NewMovement.Instance;
                Plugin.PlayerCollision.Value = true;
                // Heard with collision on, but 4.5 above my feet, so there is no push.
                State(4325, new Vector3(0.5f, 3f, 0f), Playing);        // 4.5 above my feet
                Plugin.PlayerCollision.Value = false;
                // Overlapping me, but collision is now off.
                State(4325, new Vector3(0.5f, -1.5f, 0f), Playing);
                // Neither state moved me from the origin.
                Assert.Equal(Vector3.zero, nm.transform.position);
            }
            finally { Plugin.PlayerCollision.Value = was; restore(); Started.Load("Main Menu"); }
        }
    }
}
