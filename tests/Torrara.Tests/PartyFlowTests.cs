/*
 * Runs party scenarios end to end: hosting, joining, kicking, handing over host, leaving and
 * rejoining, invites, rosters and rooms, following the host, the wake countdown, chat, party
 * rules, enemy health scaling and the level vote. Each test runs inside a `Session`, which saves
 * the party settings and roster and, unless told not to, hosts a party through the party screen.
 * When disposed it leaves the party, closes menus, returns to the main menu and restores what it
 * saved. Messages from other players are faked with `Started.HearThenFrame`, which hands bytes to
 * the router and steps a frame. A few tests start real second game processes through
 * `Started.Other`. Clicks go through the example program's label lookup, and every click steps one
 * frame so its effect can be checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace Torrara.Tests
{
    public class PartyFlowTests
    {
        // -- the host's actions, as the example takes them --

        private static string Plain(string text) => Example.Program.Plain(text);

        /// <summary>
        /// Finds a clickable object by its visible label, using the same lookup as the example
        /// program.
        /// </summary>
        private static GameObject Clickable(string label) => Example.Program.Clickable(label);

        private static void Click(string label) => Click(Clickable(label), label);

        /// <summary>
        /// Fails with the missing label when nothing was found or the click did not land. Stepping
        /// one frame lets the click's handlers run before the caller checks.
        /// </summary>
        private static void Click(GameObject go, string what)
        {
            Assert.True(go != null && EventSystem.HostClick(go), "nothing labelled " + what);
            Started.Frames(1);
        }

        /// <summary>
        /// Only enabled text on active objects counts, and markup is stripped with `Plain` before
        /// matching, so hidden or styled copies don't give false results.
        /// </summary>
        private static bool Shows(string text) => EngineLoop.AllObjects.Any(go => go.activeInHierarchy
            && go.GetComponents<TMP_Text>().Any(t => t.enabled && Plain(t.text).Contains(text)));

        /// <summary>
        /// Checks the party chat history, with markup stripped, for a line containing the text.
        /// </summary>
        private static bool Said(string text) => PartyChat.Lines.Any(l => Plain(l.Text).Contains(text));

        /// <summary>The squad row showing that name has its crown shown.</summary>
        private static bool Crowned(string name) => EngineLoop.AllObjects.First(go => go.activeInHierarchy
            && go.GetComponents<TMP_Text>().Any(t => t.enabled && Plain(t.text).Trim() == name)).transform.parent
            .GetComponentsInChildren<UnityEngine.UI.Image>().Any(i => i.sprite == Ui.Crown);

        /// <summary>The ... menu in the row showing that label (a player's name).</summary>
        private static void More(string label)
        {
            // The row is the parent of the text whose trimmed, stripped content equals the label
            // exactly.
            var row = EngineLoop.AllObjects.First(go => go.activeInHierarchy
                && go.GetComponents<TMP_Text>().Any(t => t.enabled && Plain(t.text).Trim() == label)).transform.parent;
            // The ... button is the row's button whose label is blank; `First` throws if the row
            // has none.
            var more = row.GetComponentsInChildren<UiButton>().First(b => Plain(b.Text.text).Trim().Length == 0);
            Assert.True(EventSystem.HostClick(more.gameObject));
            Started.Frames(1);
        }

        /// <summary>The roster as the party's owner sends it: id, uuid, name, scene, flags (3 the host).</summary>
        private static void Roster(params (int Id, string Name, bool Host)[] who) => Started.HearThenFrame(-1, Party.PartyMessage, 0, w =>
        {
            // The member count comes first. Each member is then written as id, two zero longs for
            // the uuid, name, an empty scene and a flags byte of 3 for the host or 0 otherwise.
            w.Write(who.Length);
            foreach (var m in who) { w.Write(m.Id); w.Write(0L); w.Write(0L); w.Write(m.Name); w.Write(""); w.Write((byte)(m.Host ? 3 : 0)); }
        });

        /// <summary>The room as the party's owner sends it: me, the authority, everyone in it, PvP, damage, Minecraft, collision.</summary>
        private static void Rooms(int me, int authority, IEnumerable<int> here, bool pvp, float damage, bool mc, bool bump)
            => Started.HearThenFrame(-1, KillNet.Room, 0, w =>
            {
                // The fields are written as own id, authority id, member count and, for each
                // member, id plus two zero longs. The room's flags and PvP damage follow.
                w.Write(me); w.Write(authority); w.Write(here.Count());
                foreach (int id in here) { w.Write(id); w.Write(0L); w.Write(0L); }
                w.Write((byte)(pvp ? 1 : 0)); w.Write(damage); w.Write((byte)(mc ? 1 : 0)); w.Write((byte)(bump ? 1 : 0));
            });

        /// <summary>On the main menu, in a party hosted here through the party screen or in none; put
        /// back as it was when disposed (the party left, menus closed, the main menu, the settings and roster).</summary>
        private sealed class Session : IDisposable
        {
            /// <summary>
            /// These fields keep the values from construction, so `Dispose` can put them back.
            /// </summary>
            private readonly string last;
            private readonly bool open, follow, vote;
            private readonly float enemy, boss;
            private readonly int mode;
            private readonly List<Party.Member> members;

            /// <summary>
            /// Reads `Started.Plugin` and steps two frames so the plugin is running before its
            /// settings are read.
            /// </summary>
            public Session(bool hosting)
            {
                _ = Started.Plugin;
                Started.Frames(2);
                last = Plugin.LastParty.Value; open = Plugin.PartyOpen.Value; follow = Plugin.FollowHost.Value;
                vote = Plugin.LevelVote.Value; enemy = Plugin.EnemyHealthPerPlayer.Value; boss = Plugin.BossHealthPerPlayer.Value;
                mode = Plugin.PartyMode.Value;
                // A copy is kept because tests replace `Party.Members` through faked rosters.
                members = new List<Party.Member>(Party.Members);
                // With `hosting: false` the session only saves state, and the test runs outside
                // any party.
                if (!hosting) return;
                // Hosts through the party screen's own buttons, then gives 20 frames for the lobby
                // to be created and owned here.
                Click("PARTY"); Click("HOST PARTY"); Click("CREATE");
                Started.Frames(20);
                Assert.True(ServerList.InParty && SteamNet.IAmOwner);
            }

            public void Dispose()
            {
                // The party is left first so the later steps run with no party traffic.
                ServerList.LeaveParty();
                if (TorraraPanel.Open) TorraraPanel.Hide();
                if (PartyMenu.Open) Click("BACK");
                // Loads the main menu only if a test left it, then steps two frames so the load
                // settles before the settings are written back.
                if (SceneHelper.CurrentScene != "Main Menu") Started.Load("Main Menu");
                Started.Frames(2);
                // The settings are restored last, after the party is left and the menus are
                // closed, so the saved values are the ones that remain.
                Plugin.LastParty.Value = last; Plugin.PartyOpen.Value = open; Plugin.FollowHost.Value = follow;
                Plugin.LevelVote.Value = vote; Plugin.EnemyHealthPerPlayer.Value = enemy; Plugin.BossHealthPerPlayer.Value = boss;
                Plugin.PartyMode.Value = mode;
                // The roster list is refilled in place, so code holding the same list sees the
                // restored members.
                Party.Members.Clear();
                Party.Members.AddRange(members);
            }
        }

        // -- with two other players: kick, make host, leave, rejoin --

        [Fact]
        public void The_host_kicks_one_member_and_makes_another_host_who_keeps_the_rules_then_leaves_and_rejoins()
        {
            using (new Session(hosting: true))
            {
                // The lobby id is kept to check later that the rejoin comes back to this same
                // lobby.
                ulong lobby = ServerList.Party.Value.Id.Value;
                // The script for each second player: wait, open the party screen, join by this
                // party's code and press Enter; each adds a different final wait.
                string[] join = { "frames 60", "click PARTY", "click JOIN BY CODE", "type " + ServerList.Code, "press Enter" };
                var bea = Started.Other("Bea", "76561190000000021", join.Append("wait 15").ToArray());
                var cal = Started.Other("Cal", "76561190000000022", join.Append("wait 30").ToArray());
                try
                {
                    // Waits up to 40 s for both processes to join, making three members.
                    Assert.True(Started.Until(() => Party.Members.Count == 3, 40f), "they never joined");
                    Started.Frames(20);                             // the squad shows them
                    Assert.True(Crowned("Tester") && !Crowned("Bea"));
                    // Setting a rule while hosting sends it to the party at once, so the value 1
                    // is what the party keeps.
                    Plugin.EnemyHealthPerPlayer.Value = 1f;         // a rule changed: the party hears it at once
                    More("Cal");
                    Click("KICK");
                    // The kick is complete only when the lobby and the roster both drop to two.
                    Assert.True(Started.Until(() => ServerList.Party.Value.MemberCount == 2 && Party.Members.Count == 2, 10f), "Cal is still in");
                    More("Bea");
                    Click("MAKE HOST");
                    // Handing over host makes the chosen member the owner, so this player is no
                    // longer owner and the party's host id is theirs.
                    Assert.True(Started.Until(() => !SteamNet.IAmOwner && Party.HostId() == SteamNet.IdOf(76561190000000021UL), 10f), "Bea isn't host");
                    Assert.True(Said("Bea is the party host now."));
                    Assert.True(Started.Until(() => Crowned("Bea") && !Crowned("Tester"), 5f), "the crown didn't move");
                    // This local change must not reach the party: after handover the rules stay at
                    // 1, the value set while hosting.
                    Plugin.EnemyHealthPerPlayer.Value = 0.5f;      // mine no more: the party's is the old host's
                    Assert.True(Started.Until(() => !PartyRules.Mine && PartyRules.EnemyHealth == 1f, 10f), "the rules weren't kept");
                    Assert.True(Started.Until(() => Clickable("LEAVE PARTY") != null, 5f));
                    Click("LEAVE PARTY");
                    Assert.False(ServerList.InParty);
                    // After leaving, only the new host is still in the lobby.
                    Assert.Equal(1, new Steamworks.Data.Lobby(lobby).MemberCount);
                    Assert.True(Started.Until(() => Clickable("REJOIN: TESTER'S LOBBY") != null, 5f));
                    Click("REJOIN: TESTER'S LOBBY");
                    // The time is taken before rejoining, so only an owner message heard after it
                    // proves this player is back.
                    float back = Time.unscaledTime;
                    Assert.True(Started.Until(() => ServerList.Party?.Id.Value == lobby && SteamNet.OwnerHeardAt > back, 10f), "not back in");
                }
                finally
                {
                    ServerList.LeaveParty();
                    // One process is killed outright. The new host gets up to 20 s to exit by
                    // itself before it too is killed.
                    if (!cal.HasExited) cal.Kill(true);
                    if (!Started.Until(() => bea.HasExited, 20f)) bea.Kill(true);     // her party (with its code) closes as she quits
                }
            }
        }

        // -- invite, rejoin, auto-rejoin --

        [Fact]
        public void Invite_friends_on_the_party_screen_opens_Steams_invite_window_for_the_party()
        {
            using (new Session(hosting: true))
            {
                Click("INVITE FRIENDS");
                // The harness records the last overlay requested, so this confirms an invite
                // overlay was opened for this party's lobby.
                Assert.Equal("invite to lobby " + ServerList.Party.Value.Id.Value, Steamworks.SteamFriends.HostLastOverlay);
            }
        }

        [Fact]
        public void Inviting_with_no_party_opens_one_first_then_Steams_invite_window_for_it()
        {
            using (new Session(hosting: false))
            {
                Click("PARTY");
                Click("SETTINGS");
                // The PARTY tab's label includes the member count out of 10, so it is matched by
                // pattern instead of exact text.
                Click(Example.Program.Clickable(t => Regex.IsMatch(t.Trim(), @"^PARTY \d+/10$")), "the PARTY tab");
                Click("OPEN + INVITE");
                // Two frames let the new party be created before its overlay is checked.
                Started.Frames(2);
                Assert.True(ServerList.InParty);
                Assert.Equal("invite to lobby " + ServerList.Party.Value.Id.Value, Steamworks.SteamFriends.HostLastOverlay);
            }
        }

        [Fact]
        public void Rejoining_a_party_nobody_is_left_in_says_it_is_gone_and_forgets_it()
        {
            using (new Session(hosting: true))
            {
                // Leaving as the only member empties the lobby, which the rejoin button then finds
                // gone.
                ServerList.LeaveParty();
                Started.Frames(20);
                Click("REJOIN: TESTER'S LOBBY");
                Started.Frames(20);
                Assert.False(ServerList.InParty);
                Assert.True(Shows("THAT PARTY IS GONE: NOBODY'S IN IT ANY MORE"));
                // The remembered party is cleared, so the rejoin button is not offered again.
                Assert.Equal("", Plugin.LastParty.Value);
                Assert.Null(Clickable("REJOIN: TESTER'S LOBBY"));
            }
        }

        [Fact]
        public void A_party_Steam_drops_me_from_is_rejoined_by_itself_and_given_up_once_it_is_gone()
        {
            using (new Session(hosting: true))
            {
                // Log lines from before this point are skipped, so only this test's rejoin lines
                // are checked.
                int from = BepInEx.Logging.Logger.Lines.Count;
                // Leaving the lobby object directly keeps the plugin from knowing it was left on
                // purpose.
                ServerList.Party.Value.Leave();     // Steam drops this player from its lobby
                // Eight seconds at 60 fps give the automatic rejoin time to try, find the lobby
                // empty and give up.
                Started.Frames(60 * 8);
                var logged = BepInEx.Logging.Logger.Lines.Skip(from).ToList();
                Assert.Contains(logged, l => l.Contains("rejoin: lost the party (Steam dropped you from the lobby)"));
                Assert.Contains(logged, l => l.Contains("rejoin: try 1 of 4"));
                Assert.True(Said("Tester's Lobby is gone - nobody's in it any more."));
                // After giving up, no party is joined, no rejoin is still running and the
                // open-party setting is off.
                Assert.False(ServerList.InParty || Rejoin.Busy || Plugin.PartyOpen.Value);
            }
        }

        // -- roster, rooms --

        [Fact]
        public void A_roster_from_the_party_names_its_host_and_a_change_of_host_is_told()
        {
            using (new Session(hosting: true))
            {
                int me = Room.MyId;
                // Flags of 3 on another member make that member host, so this player is not host
                // even though they own the lobby.
                Roster((me, "Tester", false), (4101, "Ines", true), (4102, "Otto", false));
                Assert.Equal(new[] { "Tester", "Ines", "Otto" }, Party.Members.Select(m => m.Name));
                Assert.False(Party.IAmHost);
                // When the host is missing from the next roster and another member carries the
                // host flags, chat gives both facts in one line.
                Roster((me, "Tester", false), (4102, "Otto", true));
                Assert.True(Said("Ines left: Otto is the party host now."));
                // When the old host comes back flagged as host, only the change of host is
                // announced.
                Roster((me, "Tester", false), (4101, "Ines", true), (4102, "Otto", false));
                Assert.True(Said("Ines is the party host now."));
            }
        }

        [Fact]
        public void In_a_party_a_level_puts_me_in_its_room_and_the_roster_shows_where_I_am()
        {
            using (new Session(hosting: true))
            {
                Started.Load("Level 1-1");
                // Loading a level puts its scene into this player's roster entry. With no one else
                // in the room, this player is its authority.
                Assert.Equal("Level 1-1", Party.Me.Scene);
                Assert.Equal(SteamNet.MyId, Room.MyId);
                Assert.Equal(Room.MyId, Room.AuthorityId);
                Started.Load("Main Menu");
                // Back on the main menu the scene is cleared to empty.
                Assert.Equal("", Party.Me.Scene);
            }
        }

        // -- following the host, the wake --

        [Fact]
        public void A_member_follows_the_host_into_the_level_it_starts()
        {
            using (new Session(hosting: false))
            {
                // Makes member 4301 the host, so a going message from 4301 is followed.
                Roster((Room.MyId, "Tester", false), (4301, "Alma", true));
                // A going message carries only the scene name.
                Started.HearThenFrame(4301, Party.GoingMessage, 0, w => w.Write("Level 2-1"));
                Started.Frames(30);
                Assert.Equal("Level 2-1", SceneHelper.CurrentScene);
                Assert.True(Said("Alma took the party to 2-1: MISSION 2-1"));
            }
        }

        [Fact]
        public void Only_the_hosts_word_is_followed_and_never_by_one_not_following_or_in_a_level_of_their_own()
        {
            using (new Session(hosting: false))
            {
                Roster((Room.MyId, "Tester", false), (4311, "Bram", true), (4312, "Cleo", false));
                // The going message comes from a member who is not host, so it is ignored and the
                // scene stays the main menu.
                Started.HearThenFrame(4312, Party.GoingMessage, 0, w => w.Write("Level 2-2"));
                Started.Frames(30);
                Assert.Equal("Main Menu", SceneHelper.CurrentScene);
                // With following off, the host's message is only announced in chat, with the
                // reason.
                Plugin.FollowHost.Value = false;
                Started.HearThenFrame(4311, Party.GoingMessage, 0, w => w.Write("Level 2-2"));
                Started.Frames(30);
                Assert.Equal("Main Menu", SceneHelper.CurrentScene);
                Assert.True(Said("Bram took the party to 2-2: MISSION 2-2 (you're not following"));
                Plugin.FollowHost.Value = true;
                // While in a level of one's own, the host's start is announced but not followed,
                // even with following on.
                Started.Load("Level 0-1");
                Started.HearThenFrame(4311, Party.GoingMessage, 0, w => w.Write("Level 2-2"));
                Started.Frames(30);
                Assert.Equal("Level 0-1", SceneHelper.CurrentScene);
                Assert.True(Said("Bram started 2-2: MISSION 2-2 (you're in a level of your own"));
            }
        }

        [Fact]
        public void The_host_picking_a_level_for_the_party_counts_everyone_down_then_goes()
        {
            using (new Session(hosting: true))
            {
                Click("SELECT LEVEL");      // the example's level select is its PLAY: Level 1-1
                Assert.True(PartyWake.Active);
                Assert.True(Shows("--WAKE--"));
                // The countdown has not finished at 170 frames but has loaded the level by 210.
                Started.Frames(170);
                Assert.Equal("Main Menu", SceneHelper.CurrentScene);
                Started.Frames(40);
                Assert.Equal("Level 1-1", SceneHelper.CurrentScene);
                Assert.False(PartyWake.Active);
            }
        }

        [Fact]
        public void A_wake_from_the_host_counts_a_member_down_and_only_the_host_can_stop_it()
        {
            using (new Session(hosting: false))
            {
                Roster((Room.MyId, "Tester", false), (4401, "Dora", true), (4402, "Emil", false));
                // A wake is a byte 0 followed by the scene; a byte 2 alone stops it.
                Started.HearThenFrame(4401, PartyWake.WakeMessage, Ch.Party, w => { w.Write((byte)0); w.Write("Level 1-2"); });
                Assert.True(PartyWake.Active);
                // A stop from a member who is not host leaves the countdown running.
                Started.HearThenFrame(4402, PartyWake.WakeMessage, Ch.Party, w => w.Write((byte)2));
                Assert.True(PartyWake.Active);
                // The host's stop ends it.
                Started.HearThenFrame(4401, PartyWake.WakeMessage, Ch.Party, w => w.Write((byte)2));
                Assert.False(PartyWake.Active);
                Started.HearThenFrame(4401, PartyWake.WakeMessage, Ch.Party, w => { w.Write((byte)0); w.Write("Level 1-2"); });
                // A going message that arrives during this player's own countdown does not load
                // the level early or a second time.
                Started.HearThenFrame(4401, Party.GoingMessage, 0, w => w.Write("Level 1-2"));     // the host's countdown ended first
                Started.Frames(170);
                Assert.Equal("Main Menu", SceneHelper.CurrentScene);        // loaded by my own countdown, once
                Started.Frames(40);
                Assert.Equal("Level 1-2", SceneHelper.CurrentScene);
            }
        }

        // -- chat and notices --

        [Fact]
        public void A_line_typed_into_the_party_screens_chat_is_said_to_the_party()
        {
            using (new Session(hosting: true))
            {
                // Clicking the placeholder focuses the chat box. The typed line is sent on Enter,
                // one frame later.
                Click("TYPE HERE...");
                InputSystem.HostType("see you in 1-1");
                Started.Frames(1);
                InputSystem.HostPress(Key.Enter);
                Started.Frames(1);
                Assert.True(Said("Tester: see you in 1-1"));
                // Sending ends typing, so keys go back to the game.
                Assert.False(Typing.Active);
            }
        }

        [Fact]
        public void Someone_joining_or_leaving_the_party_is_announced_in_its_chat()
        {
            using (new Session(hosting: true))
            {
                // A roster with a new member announces the join.
                Roster((Room.MyId, "Tester", true), (4501, "Fern", false));
                Assert.True(Said("Fern has joined this party"));
                Started.Frames(150);        // the owner's next roster: nobody else is in its lobby
                Assert.True(Said("Fern has left this party"));
            }
        }

        // -- rules and HP scaling --

        [Fact]
        public void The_host_sets_the_party_rules_from_the_game_mode_menu()
        {
            using (new Session(hosting: true))
            {
                // With the setting at 0.5, clicking the button labelled +50% raises it one step to
                // 0.75, and the party rules follow at once.
                Plugin.EnemyHealthPerPlayer.Value = 0.5f;
                Click("GAME MODE: NORMAL");
                Click("ENEMY HEALTH PER PLAYER:  +50%");
                // Clicking the vote button switches it from off to on.
                Click("LEVEL VOTE:  OFF");
                Assert.Equal(0.75f, PartyRules.EnemyHealth);
                Assert.True(PartyRules.Vote);
                Click("VERSUS");                                // the first line of its row
                Assert.Equal(PartyRules.ModeVersus, PartyRules.Mode);
            }
        }

        [Fact]
        public void Enemies_get_tougher_for_each_player_sharing_the_room_and_bosses_by_their_own_rate()
        {
            using (new Session(hosting: false))
            {
                // The room's current values are saved so the finally block can send a room that
                // puts them back.
                int me = Room.MyId, auth = Room.AuthorityId;
                bool pvp = Room.Pvp, mc = Room.HostMinecraft, bump = Room.Collision;
                float damage = Room.PvpDamage;
                var go = new GameObject("enemies");
                try
                {
                    Plugin.EnemyHealthPerPlayer.Value = 0.25f;
                    Plugin.BossHealthPerPlayer.Value = 1f;
                    var grunt = go.AddComponent<EnemyIdentifier>();
                    var boss = go.AddComponent<EnemyIdentifier>();
                    boss.isBoss = true;
                    // Alone, the modifier stays at 1.
                    grunt.UpdateModifiers();
                    Assert.Equal(1f, grunt.totalHealthModifier);       // alone
                    // A room of three makes two extra players for the scaling.
                    Rooms(me, me, new[] { me, 4702, 4703 }, pvp, damage, mc, bump);
                    grunt.UpdateModifiers();
                    boss.UpdateModifiers();
                    // Grunt: 1 + 0.25 × 2 = 1.5. Boss, at its own rate: 1 + 1 × 2 = 3.
                    Assert.Equal(1.5f, grunt.totalHealthModifier);
                    Assert.Equal(3f, boss.totalHealthModifier);
                }
                finally
                {
                    // An empty room with the old authority undoes the scaling for later tests.
                    Rooms(me, auth, new int[0], pvp, damage, mc, bump);
                    UnityEngine.Object.DestroyImmediate(go);
                }
            }
        }

        // -- the level vote --

        [Fact]
        public void A_level_voted_for_on_the_party_screen_is_started_for_the_party_by_the_host()
        {
            using (new Session(hosting: true))
            {
                // Turning the vote on and stepping 20 frames lets the party screen show the vote
                // row.
                Plugin.LevelVote.Value = true;
                Started.Frames(20);
                Click("LEVEL VOTE: NO VOTES YET");
                Click("3-2: MISSION 3-2");
                Assert.Equal("Level 3-2", LevelVote.Mine);
                // The start button's label gives the leading level and its vote count.
                Click("START 3-2 (1 VOTE)");
                Assert.True(PartyWake.Active);
                // Two hundred frames cover the wake countdown, after which the voted level is
                // loaded.
                Started.Frames(200);
                Assert.Equal("Level 3-2", SceneHelper.CurrentScene);
            }
        }

        [Fact]
        public void Only_members_votes_for_levels_count_a_tie_goes_to_the_earlier_level_and_an_overlong_vote_is_dropped()
        {
            using (new Session(hosting: true))
            {
                Plugin.LevelVote.Value = true;
                Roster((Room.MyId, "Tester", true), (4601, "Gus", false), (4602, "Hana", false));
                // Votes come in on channel 4. Only members 4601 and 4602 are in the roster, so
                // 4603's vote is not counted.
                Started.HearThenFrame(4601, LevelVote.Message, 4, w => w.Write("Level 2-1"));
                Started.HearThenFrame(4602, LevelVote.Message, 4, w => w.Write("Level 1-3"));
                Started.HearThenFrame(4603, LevelVote.Message, 4, w => w.Write("Level 2-1"));     // not in the party
                // Levels 1-3 and 2-1 tie at one vote each, and the tie goes to 1-3, the earlier
                // level.
                Assert.Equal("Level 1-3", LevelVote.Winner(out int count));
                Assert.Equal(1, count);
                // A vote for a scene that is not a level removes that member's earlier vote.
                Started.HearThenFrame(4602, LevelVote.Message, 4, w => w.Write("Main Menu"));     // not a level: Hana's vote is gone
                // A 65-character vote is over the 64 limit and dropped, so this member's earlier
                // vote for 2-1 stands and wins.
                Started.HearThenFrame(4601, LevelVote.Message, 4, w => w.Write(new string('L', 65)));   // past 64: dropped, Gus's stands
                Assert.Equal("Level 2-1", LevelVote.Winner(out _));
                // A counted vote is announced in chat.
                Assert.True(Said("Gus votes for 2-1: MISSION 2-1."));
            }
        }
    }
}
