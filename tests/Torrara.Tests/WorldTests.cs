/*
 * Tests how the plugin keeps a party's world in step: enemy snapshots, deaths and hits; glass,
 * lifts, waves, trams, switches, cutscene votes and bosses; sandbox pieces; party Cyber Grind
 * runs; and spectating, checkpoints and revives. Most tests act as another player (502) by handing
 * hand-written message bytes to Started.HearThenFrame, which also runs a frame, then check objects
 * the test made itself. InRoom sets this player's id, the enemy authority and who is present, and
 * puts the earlier values back on dispose. Mate sends a teammate's status. Each test ends by
 * loading the main menu.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Torrara.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Me is this player's id and Other the sender most messages claim to come from. A third
        /// id, 503, stands for a player who is present but not the authority.
        /// </summary>
        const int Me = 501, Other = 502;

        /// <summary>The party owner's room message: who this player is, who runs the enemies, who is here.
        /// Disposing it puts the room back as it was, with nobody else in it.</summary>
        private sealed class InRoom : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so these hold the room's values
            /// from before Tell sends the new room, and Dispose can send them back.
            /// </summary>
            readonly int me = Room.MyId, authority = Room.AuthorityId;
            readonly bool pvp = Room.Pvp, mc = Room.HostMinecraft, bump = Room.Collision;
            readonly float damage = Room.PvpDamage;

            public InRoom(int me, int authority, params int[] here) => Tell(me, authority, here);

            /// <summary>
            /// Sent from id −1 to the room. It holds this player's id, the authority id, the count
            /// of players present, and for each one its id, the id again as a long and 1L. Then
            /// come the pvp flag, the damage and two more flags, all taken from the saved values.
            /// </summary>
            void Tell(int me, int authority, int[] here) => Started.HearThenFrame(-1, KillNet.Room, KillNet.ToRoom, w =>
            {
                w.Write(me); w.Write(authority); w.Write(here.Length);
                foreach (int id in here) { w.Write(id); w.Write((long)id); w.Write(1L); }
                w.Write((byte)(pvp ? 1 : 0)); w.Write(damage); w.Write((byte)(mc ? 1 : 0)); w.Write((byte)(bump ? 1 : 0));
            });

            /// <summary>
            /// Restores the earlier ids and settings, but with no one present.
            /// </summary>
            public void Dispose() => Tell(me, authority, new int[0]);
        }

        /// <summary>A mate's status: playing (or down, revivable unless told) in the scene shown here.</summary>
        private static void Mate(int id, byte state = Profiles.StatePlaying, string scene = null, bool revivable = true) => Started.HearThenFrame(id, Profiles.StatusMessage, KillNet.ToEveryone, w =>
        {
            // The revivable flag is set only when the state is dead and revivable is true. The
            // scene defaults to the current one, so the mate counts as in the same level.
            w.Write(state); w.Write((short)100); w.Write(state == Profiles.StateDead && revivable ? Profiles.FlagRevivable : (byte)0);
            w.Write(scene ?? SceneHelper.CurrentScene); w.Write(0f); w.Write(""); w.Write((sbyte)2);
        });

        /// <summary>The texts of the active objects, as the host's `ui` prints them.</summary>
        private static string Shown() => string.Join(" / ", EngineLoop.AllObjects
            .SelectMany(go => go.GetComponents<TMP_Text>()).Where(t => t.enabled).Select(t => t.text));

        /// <summary>A pointer click on the active button with that label, as the host's `click` does.</summary>
        private static void Click(string label)
        {
            // Unlike Hands.Click, the label must equal a child text exactly, and First throws when
            // no button has it. HostClick must report that the click landed.
            var go = EngineLoop.AllObjects.First(g => g.GetComponent<Button>() != null
                && g.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label));
            Assert.True(EventSystem.HostClick(go));
            Started.Frames(1);
        }

        private static void Escape()
        {
            InputSystem.HostPress(Key.Escape);
            Started.Frames(1);
        }

        private static EnemyIdentifier Enemy(string name, EnemyType type, Vector3 at)
        {
            var eid = new GameObject(name).AddComponent<EnemyIdentifier>();
            eid.enemyType = type;
            eid.transform.position = at;
            return eid;
        }

        /// <summary>The authority's snapshot of one enemy, as EnemySync writes it (count claimed given).</summary>
        private static void Snapshot(BinaryWriter w, uint id, Vector3 at, float health, int count = 1)
        {
            // The claimed count comes first, then one entry: id, position, the identity rotation
            // (0,0,0,1), three zero floats, health and a zero byte. Passing count 2 with only one
            // entry makes a snapshot that ends early.
            w.Write(count); w.Write(id);
            w.Write(at.x); w.Write(at.y); w.Write(at.z);
            w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f);
            w.Write(0f); w.Write(0f); w.Write(0f);
            w.Write(health); w.Write((byte)0);
        }

        [Fact]
        public void Enemies_here_go_where_the_authority_says_and_die_when_it_says()
        {
            _ = Started.Plugin;
            Started.Load("Level 1-1");
            var eid = Enemy("V2", EnemyType.V2, Vector3.zero);
            uint id = EnemySync.IdOf(eid);
            try
            {
                using (new InRoom(Me, Other, Me, Other))
                {
                    // Here Other holds authority, so this side must follow its snapshot to (5,0,5)
                    // with health 3. A Died message, carrying the id and the killer, then marks
                    // the enemy dead.
                    Started.HearThenFrame(Other, EnemySync.Snapshot, KillNet.ToRoom, w => Snapshot(w, id, new Vector3(5, 0, 5), 3f));
                    Assert.Equal(new Vector3(5, 0, 5), eid.transform.position);
                    Assert.Equal(3f, eid.health);
                    Started.HearThenFrame(Other, EnemySync.Died, KillNet.ToRoom, w => { w.Write(id); w.Write(Other); });
                    Assert.True(eid.dead);
                }
            }
            finally { Started.Load("Main Menu"); }
        }

        /// <summary>Another player's hit as EnemySync sends it to the authority: the enemy's id, the part,
        /// force, point, multiplier, crit, flags, then its kind, where the hitter had it, and the hitter.</summary>
        private static void Hit(uint id, EnemyType kind, Vector3 at, float multiplier) => Started.HearThenFrame(Other, EnemySync.Damage, KillNet.ToAuthority, w =>
        {
            // After the id and an empty part name come six zero floats, then the multiplier, crit
            // and flags. The kind and the hitter's position let the authority pick another enemy
            // when the id is unknown here.
            w.Write(id); w.Write("");
            for (int i = 0; i < 6; i++) w.Write(0f);
            w.Write(multiplier); w.Write(0f); w.Write((byte)0);
            w.Write((int)kind); w.Write(at.x); w.Write(at.y); w.Write(at.z); w.Write("revolver");
        });

        [Fact]
        public void The_authority_runs_another_players_hit_on_the_enemy_named_or_else_the_nearest_of_its_kind()
        {
            _ = Started.Plugin;
            Started.Load("Level 1-1");
            new GameObject("EnemyTracker").AddComponent<EnemyTracker>();
            var named = Enemy("V2", EnemyType.V2, Vector3.zero);
            var near = Enemy("Virtue", EnemyType.Virtue, new Vector3(20, 0, 0));
            var far = Enemy("Virtue", EnemyType.Virtue, new Vector3(40, 0, 0));
            try
            {
                using (new InRoom(Me, Me, Me, Other))
                {
                    // This side is the authority. The named V2 is hit at multiplier 2 and must
                    // drop to 8.
                    Hit(EnemySync.IdOf(named), EnemyType.V2, Vector3.zero, 2f);
                    Assert.Equal(8f, named.health);
                    Hit(12345u, EnemyType.Virtue, new Vector3(22, 0, 0), 3f);   // not here: the Virtue 2 m away
                    Hit(12345u, EnemyType.Virtue, new Vector3(60, 0, 0), 3f);   // nothing of its kind within 8 m
                    // The unknown id aimed at (22,0,0) lands on the Virtue at x 20, leaving it at
                    // 7. The one at (60,0,0) is 20 m from the farther Virtue, so that one stays at
                    // 10.
                    Assert.Equal(new[] { 8f, 7f, 10f }, new[] { named.health, near.health, far.health });
                }
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_puppets_own_hits_are_not_run_here_and_a_snapshot_short_of_its_count_or_not_from_the_authority_is_dropped()
        {
            _ = Started.Plugin;
            Started.Load("Level 1-1");
            var eid = Enemy("V2", EnemyType.V2, Vector3.zero);
            uint id = EnemySync.IdOf(eid);
            try
            {
                using (new InRoom(Me, Other, Me, Other))
                {
                    Started.HearThenFrame(Other, EnemySync.Snapshot, KillNet.ToRoom, w => Snapshot(w, id, new Vector3(5, 0, 5), 6f));
                    // Other is the authority, so this local hit is sent on rather than run here,
                    // and health stays at the snapshot's 6.
                    eid.DeliverDamage(eid.gameObject, Vector3.zero, Vector3.zero, 2f, false);
                    Assert.Equal(6f, eid.health);   // sent to the authority, who runs it
                    // This snapshot claims two entries but holds one, and the next comes from 503.
                    // Both must be dropped, leaving position and health as the first snapshot set
                    // them.
                    Started.HearThenFrame(Other, EnemySync.Snapshot, KillNet.ToRoom, w => Snapshot(w, id, new Vector3(9, 0, 9), 1f, count: 2));
                    Started.HearThenFrame(503, EnemySync.Snapshot, KillNet.ToRoom, w => Snapshot(w, id, new Vector3(9, 0, 9), 1f));   // not the authority
                    Assert.Equal(new Vector3(5, 0, 5), eid.transform.position);
                    Assert.Equal(6f, eid.health);
                }
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void Glass_another_player_broke_breaks_here_too()
        {
            _ = Started.Plugin;
            Started.Load("Level 1-1");
            var glass = new GameObject("Window").AddComponent<Glass>();
            try
            {
                Started.Frames(300);   // the level's breakables are looked for again at most every five seconds
                // The window is named by EnemySync.PathId of its transform, the same id the sender
                // writes.
                Started.HearThenFrame(Other, WorldSync.Broke, KillNet.ToRoom, w => { w.Write((byte)0); w.Write(EnemySync.PathId(glass.transform)); });   // 0: glass
                Assert.True(glass.broken);
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_lift_goes_only_to_a_floor_it_has_and_a_wave_cleared_by_another_player_clears_here()
        {
            _ = Started.Plugin;
            Started.Load("Level 1-1");
            var lift = new GameObject("Lift").AddComponent<Elevator>();
            lift.stops = new[] { new GameObject("Floor 0").transform, new GameObject("Floor 1").transform };
            var wave = new GameObject("Wave").AddComponent<ActivateNextWave>();
            // Four of six enemies are still alive, so the wave would not clear on its own count.
            wave.enemyCount = 6; wave.deadEnemies = 2;
            try
            {
                Started.Frames(300);   // the level's lifts are looked for again at most every five seconds
                uint id = EnemySync.PathId(lift.transform);
                // The lift has only stops 0 and 1, so floor 5 must leave targetStop at 0, while
                // floor 1 is taken.
                Started.HearThenFrame(Other, WorldSync.Broke, KillNet.ToRoom, w => { w.Write((byte)6); w.Write(id); w.Write(5); });   // 6: a lift, to floor 5
                Assert.Equal(0, lift.targetStop);
                Started.HearThenFrame(Other, WorldSync.Broke, KillNet.ToRoom, w => { w.Write((byte)6); w.Write(id); w.Write(1); });
                Assert.Equal(1, lift.targetStop);
                Started.HearThenFrame(Other, WorldSync.Broke, KillNet.ToRoom, w => { w.Write((byte)4); w.Write(EnemySync.PathId(wave.transform)); w.Write((byte)0); });   // 4: a wave
                Started.Frames(2);
                Assert.True(wave.activated);
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_tram_speed_and_a_switch_another_player_set_are_set_here_too()
        {
            _ = Started.Plugin;
            Started.Load("Level 1-1");
            var tram = new GameObject("Tram").AddComponent<TramControl>();
            var button = new GameObject("Switch").AddComponent<LimboSwitch>();
            try
            {
                // The tram message carries speed step 2, which the tram must take. The switch
                // message has no payload beyond the id and must press the switch.
                Started.HearThenFrame(Other, LevelEvents.Message, KillNet.ToRoom, w => { w.Write((byte)0); w.Write(EnemySync.PathId(tram.transform)); w.Write(2); });   // 0: tram
                Started.HearThenFrame(Other, LevelEvents.Message, KillNet.ToRoom, w => { w.Write((byte)1); w.Write(EnemySync.PathId(button.transform)); });   // 1: switch
                Assert.Equal(2, tram.currentSpeedStep);
                Assert.True(button.beenPressed);
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_cutscene_is_skipped_once_more_than_half_the_party_voted_each_counted_once()
        {
            _ = Started.Plugin;
            Started.Load("Level 1-1");
            var cutscene = new GameObject("Cutscene").AddComponent<CutsceneSkip>();
            bool skipped = false;
            cutscene.onSkip.AddListener(_ => skipped = true);
            uint id = EnemySync.PathId(cutscene.transform);
            try
            {
                // Three players are present. Other's second vote must not count again, and one
                // vote of three is not more than half. 503's vote makes two of three, and the skip
                // fires.
                using (new InRoom(Me, Me, Me, Other, 503))
                {
                    Started.HearThenFrame(Other, LevelEvents.Message, KillNet.ToRoom, w => { w.Write((byte)5); w.Write(id); });   // 5: a skip vote
                    Started.HearThenFrame(Other, LevelEvents.Message, KillNet.ToRoom, w => { w.Write((byte)5); w.Write(id); });
                    Assert.False(skipped);
                    Started.HearThenFrame(503, LevelEvents.Message, KillNet.ToRoom, w => { w.Write((byte)5); w.Write(id); });
                    Assert.True(skipped);
                }
            }
            finally { Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_boss_another_player_starts_starts_here_only_near_it()
        {
            _ = Started.Plugin;
            Started.Load("Level 1-1");
            var boss = new GameObject("Boss Arena");
            boss.SetActive(false);
            var start = new GameObject("Start Boss").AddComponent<ObjectActivator>();
            start.events.toActivateObjects = new[] { boss };
            uint id = EnemySync.PathId(start.transform);
            var here = NewMovement.Instance.transform.position;
            try
            {
                // Start messages carry the sender's position. One 60 units from V1 must not start
                // the boss. One 10 units away must start it and activate the arena listed in its
                // events.
                Started.HearThenFrame(Other, LevelEvents.Message, KillNet.ToRoom, w => { w.Write((byte)6); w.Write(id); w.Write(here.x + 60f); w.Write(here.y); w.Write(here.z); });   // 6: a boss
                Assert.False(start.activated);
                Started.HearThenFrame(Other, LevelEvents.Message, KillNet.ToRoom, w => { w.Write((byte)6); w.Write(id); w.Write(here.x + 10f); w.Write(here.y); w.Write(here.z); });
                Assert.True(start.activated);
                Assert.True(boss.activeSelf);
            }
            finally { Started.Load("Main Menu"); }
        }

        private static SpawnableObject Spawnable(string identifier)
        {
            var so = ScriptableObject.CreateInstance<SpawnableObject>();
            so.identifier = identifier;
            // The prefab carries a SandboxProp, so the placed copy is a sandbox prop.
            so.gameObject = new GameObject("Crate", typeof(SandboxProp));
            return so;
        }

        /// <summary>
        /// net is the piece's network id, which Moved and Removed use later to name it.
        /// </summary>
        private static void Placed(uint net, string identifier, Vector3 at) => Started.HearThenFrame(Other, SandboxSync.Placed, KillNet.ToRoom, w =>
        {
            w.Write(net); w.Write(0); w.Write(0); w.Write((byte)2);   // nobody's Place answered; 2: a prop
            w.Write(JsonConvert.SerializeObject(new SavedProp { ObjectIdentifier = identifier, Position = new SavedVector3(at),
                Rotation = new SavedQuaternion(Quaternion.identity), Scale = new SavedVector3(Vector3.one) }));
        });

        /// <summary>
        /// Finds the live instances made from this spawnable, matched by their source object.
        /// </summary>
        private static SpawnableInstance[] Made(SpawnableObject so)
            => UnityEngine.Object.FindObjectsOfType<SpawnableInstance>().Where(s => s.sourceObject == so).ToArray();

        [Fact]
        public void A_sandbox_piece_another_player_spawns_appears_moves_and_goes_here()
        {
            _ = Started.Plugin;
            Started.Load("uk_construct");
            var so = Spawnable("torrara.test.crate");
            try
            {
                using (new InRoom(Me, Other, Me, Other))
                {
                    Placed(77u, so.identifier, new Vector3(1, 2, 3));
                    var piece = Assert.Single(Made(so));
                    Assert.Equal(new Vector3(1, 2, 3), piece.transform.position);
                    Started.HearThenFrame(Other, SandboxSync.Moved, KillNet.ToRoom, w =>
                    {
                        // The Moved message holds the id, position (4,5,6), the identity rotation,
                        // scale one, a true bool and three zero floats. Afterwards the piece must
                        // be at the new position and frozen.
                        w.Write(77u); w.Write(4f); w.Write(5f); w.Write(6f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f);
                        w.Write(1f); w.Write(1f); w.Write(1f); w.Write(true); w.Write(0f); w.Write(0f); w.Write(0f);
                    });
                    Assert.Equal(new Vector3(4, 5, 6), piece.transform.position);
                    Assert.True(piece.frozen);
                    Started.HearThenFrame(Other, SandboxSync.Removed, KillNet.ToRoom, w => w.Write(77u));
                    Assert.Empty(Made(so));
                }
            }
            finally { UnityEngine.Object.DestroyImmediate(so); Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_sandbox_piece_told_twice_is_made_once_and_one_this_game_lacks_is_not_made()
        {
            _ = Started.Plugin;
            Started.Load("uk_construct");
            var so = Spawnable("torrara.test.barrel");
            try
            {
                using (new InRoom(Me, Other, Me, Other))
                {
                    Placed(78u, so.identifier, Vector3.zero);
                    // The same net id placed twice must yield one piece. An identifier this game
                    // lacks is logged and not made, and Removed then takes away piece 78.
                    Placed(78u, so.identifier, Vector3.zero);
                    Assert.Single(Made(so));
                    Placed(79u, "torrara.test.nothing", Vector3.zero);
                    Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("spawned torrara.test.nothing, which this ULTRAKILL hasn't got"));
                    Started.HearThenFrame(Other, SandboxSync.Removed, KillNet.ToRoom, w => w.Write(78u));
                }
            }
            finally { UnityEngine.Object.DestroyImmediate(so); Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_party_cyber_grind_run_keeps_its_best_apart_and_off_the_leaderboard()
        {
            _ = Started.Plugin;
            Started.Load("Endless");
            float soloBest = GameProgressSaver.GetBestCyber().preciseWavesByDifficulty[0];
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "torrara-party-cybergrind.txt");
            var rank = new GameObject("FinalCyberRank").AddComponent<FinalCyberRank>();
            rank.transform.SetParent(NewMovement.Instance.transform, false);
            rank.bestWaveText = new GameObject("Best").AddComponent<TextMeshProUGUI>();
            new GameObject("Leaderboard").AddComponent<LeaderboardController>();
            // Setting the wave count 7 above the solo best means a solo save would raise it. The
            // check after the room closes proves the solo best is unchanged. The party best goes
            // to a file in the config path whose first line starts with the wave count and a
            // space. The finally block deletes that file.
            int waves = (int)soloBest + 7;
            try
            {
                using (new InRoom(Me, Me, Me, Other))
                {
                    EndlessGrid.Instance.currentWave = waves;
                    rank.GameOver();
                    Assert.Contains("PARTY BEST", rank.bestWaveText.text);
                    Assert.StartsWith(waves + " ", File.ReadAllLines(file)[0]);
                    Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("a party's run, not sent to Steam's leaderboard"));
                }
                Assert.Equal(soloBest, GameProgressSaver.GetBestCyber().preciseWavesByDifficulty[0]);
            }
            finally { File.Delete(file); Started.Load("Main Menu"); }
        }

        [Fact]
        public void Every_copy_of_a_party_cyber_grind_run_orders_the_same_patterns_and_enemies_and_leaves_random_as_it_was()
        {
            _ = Started.Plugin;
            Started.Load("Endless");
            try
            {
                using (new InRoom(Me, Me, Me, Other))
                {
                    // Each run builds a grid whose patterns come in a different order and uses a
                    // different seed. After the trigger, Random's state must be exactly as before.
                    // Both runs must end with the same enemy deck and the same pattern-pool names.
                    EndlessGrid Run(int seed, params string[] patterns)
                    {
                        var grid = new GameObject("Everything").AddComponent<EndlessGrid>();
                        grid.patterns = patterns.Select(n => { var a = ScriptableObject.CreateInstance<ArenaPattern>(); a.name = n; return a; }).ToArray();
                        grid.enemyDeck = new() { EnemyType.Stray, EnemyType.Virtue, EnemyType.V2, EnemyType.Stalker, EnemyType.Power };
                        Started.Frames(1);
                        UnityEngine.Random.InitState(seed);
                        var before = UnityEngine.Random.state;
                        grid.OnTriggerEnter(NewMovement.Instance.playerCollider);
                        Assert.Equal(before, UnityEngine.Random.state);
                        return grid;
                    }
                    var one = Run(1, "A", "B", "C", "D");
                    var two = Run(2, "C", "D", "B", "A");
                    Assert.Equal(one.enemyDeck, two.enemyDeck);
                    Assert.Equal(one.CurrentPatternPool.Select(a => a.name), two.CurrentPatternPool.Select(a => a.name));
                }
            }
            finally { Started.Load("Main Menu"); }
        }

        /// <summary>In Level 1-1 with a mate alive there, V1 is killed: the spectate starts.</summary>
        private static NewMovement Down()
        {
            // The mate is alive in this level before 500 damage kills V1, and one frame lets the
            // death be handled.
            Started.Load("Level 1-1");
            Mate(Other);
            var nm = NewMovement.Instance;
            nm.GetHurt(500, false);
            Started.Frames(1);
            return nm;
        }

        [Fact]
        public void Dying_beside_a_living_mate_spectates_them_with_the_guns_away()
        {
            _ = Started.Plugin;
            try
            {
                using (new InRoom(Me, Me, Me, Other))
                {
                    Down();
                    Assert.True(Spectate.Active);
                    Assert.Contains("SPECTATING", Shown());
                    Assert.False(GunControl.Instance.activated);
                }
            }
            finally { Profiles.Forget(); Started.Load("Main Menu"); }
        }

        [Fact]
        public void Dying_with_no_mate_alive_is_not_spectated_and_a_spectate_ends_once_nobody_is_left()
        {
            _ = Started.Plugin;
            try
            {
                using (new InRoom(Me, Me, Me, Other))
                {
                    Started.Load("Level 1-1");
                    // With the only mate dead, the death must not start spectating.
                    Mate(Other, Profiles.StateDead);
                    NewMovement.Instance.GetHurt(500, false);
                    Assert.False(Spectate.Active);
                    var nm = Down();
                    Assert.True(Spectate.Active);
                    // Once the watched mate reports dead, spectating must end within 100 frames,
                    // and V1 stays dead.
                    Mate(Other, Profiles.StateDead);
                    Started.Frames(100);
                    Assert.False(Spectate.Active);
                    Assert.True(nm.dead);
                }
            }
            finally { Profiles.Forget(); Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_mate_reaching_a_checkpoint_brings_a_spectator_back_there_with_it_as_his()
        {
            _ = Started.Plugin;
            try
            {
                using (new InRoom(Me, Me, Me, Other))
                {
                    var nm = Down();
                    var checkpoint = new GameObject("Checkpoint").AddComponent<CheckPoint>();
                    checkpoint.transform.position = new Vector3(0, 0, 30);
                    var at = new Vector3(0, 1.25f, 30);   // where Reached says it is: 1.25 up from it
                    // The checkpoint message names the level and position and ends with a float,
                    // 90. It must revive V1 at that spot with the guns back and make the new
                    // checkpoint current.
                    Started.HearThenFrame(Other, Spectate.CheckpointMessage, KillNet.ToEveryone, w => { w.Write("Level 1-1"); w.Write(at.x); w.Write(at.y); w.Write(at.z); w.Write(90f); });
                    Assert.False(Spectate.Active);
                    Assert.False(nm.dead);
                    Assert.True(GunControl.Instance.activated);
                    Assert.Equal(at, nm.transform.position);
                    Assert.Same(checkpoint, StatsManager.Instance.currentCheckPoint);
                }
            }
            finally { Profiles.Forget(); Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_mate_standing_beside_a_downed_player_revives_him_there_with_his_guns()
        {
            _ = Started.Plugin;
            ServerList.CreateParty();
            // This test starts a second client that runs a script of host commands: it joins the
            // party by its code and loads Level 1-1. It is waited for in real time through
            // Started.Until.
            Assert.True(Started.Until(() => ServerList.InParty && ServerList.Code.Length > 0, 10f), "no party made");
            // Alice joins and stands at the start of Level 1-1, where this V1 goes down.
            var alice = Started.Other("Alice", "76561190000000031", "frames 60", "click PARTY", "click JOIN BY CODE",
                "type " + ServerList.Code, "press Enter", "wait 3", "load Level 1-1", "wait 10", "quit");
            int id = SteamNet.IdOf(76561190000000031UL);
            try
            {
                Started.Load("Level 1-1");
                // Waits up to 40 s until the room is shared and the second player's profile is
                // fresh, playing, and in Level 1-1.
                Assert.True(Started.Until(() => Room.Shared && Profiles.Of(id).Fresh && Profiles.Of(id).State == Profiles.StatePlaying
                    && Profiles.Of(id).Scene == "Level 1-1", 40f), "Alice never came");
                var nm = NewMovement.Instance;
                var downAt = nm.transform.position;
                nm.GetHurt(500, false);
                Started.Frames(1);
                Assert.True(Spectate.Active);
                Assert.False(GunControl.Instance.activated);
                // The revive comes from the other client, so it is awaited for up to 15 s. It must
                // be announced in party chat, leave V1 within 1 unit of where he fell, and bring
                // the guns back.
                Assert.True(Started.Until(() => !nm.dead, 15f), "never revived");
                Assert.Contains(PartyChat.Lines, l => l.Text.Contains("Alice revived you."));
                Assert.True((nm.transform.position - downAt).magnitude < 1f);    // beside her: bumping into her moves him a little
                Assert.True(GunControl.Instance.activated);
            }
            finally
            {
                // she leaves as she quits, so the party's code finds no one left in it
                if (!Started.Until(() => alice.HasExited, 20f)) alice.Kill(true);
                ServerList.LeaveParty();
                Profiles.Forget(); Started.Load("Main Menu");
            }
        }

        [Fact]
        public void A_mate_heard_down_beside_me_is_revived_only_once_he_can_be()
        {
            _ = Started.Plugin;
            try
            {
                using (new InRoom(Me, Me, Me, Other))
                {
                    Started.Load("Level 1-1");
                    var feet = NewMovement.Instance.transform.position + new Vector3(2f, -1.5f, 0f);
                    // While the mate is down with revives off, 90 frames beside him must not show
                    // REVIVING. Once his status is revivable, the same wait must show it.
                    Mate(Other, Profiles.StateDead, revivable: false);   // his revives are off
                    PlayerTests.State(Other, feet, PlayerTests.Dead);
                    Started.Frames(90);
                    Assert.DoesNotContain("REVIVING", Shown());
                    Mate(Other, Profiles.StateDead);
                    PlayerTests.State(Other, feet, PlayerTests.Dead);
                    Started.Frames(90);
                    Assert.Contains("REVIVING", Shown());
                }
            }
            finally { Profiles.Forget(); Started.Load("Main Menu"); }
        }

        [Fact]
        public void A_spectator_respawns_only_from_the_pause_menus_checkpoint_which_leaves_its_rooms_as_the_party_left_them()
        {
            _ = Started.Plugin;
            try
            {
                using (new InRoom(Me, Me, Me, Other))
                {
                    var nm = Down();
                    var checkpoint = new GameObject("Checkpoint").AddComponent<CheckPoint>();
                    var room = new GameObject("Arena");
                    var kept = new GameObject("Arena (default)");
                    kept.SetActive(false);
                    checkpoint.newRooms.Add(room);
                    checkpoint.defaultRooms.Add(kept);
                    StatsManager.Instance.currentCheckPoint = checkpoint;
                    // A restart that does not come from the pause menu must leave V1 dead.
                    StatsManager.Instance.Restart();   // any restart but the menu's is held back
                    Assert.True(nm.dead);
                    Escape();
                    // The menu's CHECKPOINT must end spectating and revive V1. The checkpoint's
                    // new room must be active and still its only new room, and no extra copy of
                    // the default room may appear.
                    Click("CHECKPOINT");
                    Assert.False(Spectate.Active);
                    Assert.False(nm.dead);
                    Assert.True(room != null && room.activeSelf);
                    Assert.Equal(new[] { room }, checkpoint.newRooms);
                    Assert.DoesNotContain(EngineLoop.AllObjects, g => g.name.StartsWith("Arena (default)") && g != kept);
                }
            }
            finally { Profiles.Forget(); Started.Load("Main Menu"); }
        }

        [Fact]
        public void Watching_a_mate_the_pause_menu_offers_join_and_stop_spectating_which_goes_back_to_the_menu()
        {
            _ = Started.Plugin;
            try
            {
                using (new InRoom(Me, Me, Me, Other))
                {
                    Mate(Other, scene: "Level 1-1");
                    // Watching from the menu must clear this player's revivable flag. The pause
                    // menu then offers only RESUME, JOIN, OPTIONS and STOP SPECTATING. Stopping
                    // must return to the main menu within 30 frames.
                    Spectate.WatchFromMenu(Other, "Level 1-1");   // the party menu's SPECTATE
                    Started.Frames(60);
                    Assert.True(Spectate.IsWatching);
                    Assert.Equal(0, Profiles.Mine.Flags & Profiles.FlagRevivable);    // nobody revives a watcher
                    Escape();
                    var pause = OptionsManager.Instance.pauseMenu;
                    var buttons = pause.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<TMP_Text>().text).ToList();
                    Assert.Subset(buttons.ToHashSet(), new[] { "RESUME", "JOIN", "OPTIONS", "STOP SPECTATING" }.ToHashSet());
                    Assert.DoesNotContain(buttons, t => t is "CHECKPOINT" or "RESTART MISSION" or "QUIT MISSION");
                    Click("STOP SPECTATING");
                    Started.Frames(30);
                    Assert.Equal("Main Menu", SceneHelper.CurrentScene);
                    Assert.False(Spectate.Active);
                }
            }
            finally { Profiles.Forget(); Started.Load("Main Menu"); }
        }
    }
}
