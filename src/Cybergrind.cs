/*
 * Keeps a Cybergrind run the same on every copy in a party, and draws a number above an enemy for
 * each hit. Harmony prefixes and finalizers wrap EndlessGrid's wave, shuffle and enemy picks so
 * that Unity's Random is seeded from the wave and a call counter, then given back its earlier
 * state. When the player steps onto the grid, the pattern pool is sorted and shuffled with a fixed
 * seed. A run started in a party is remembered by its scene handle, so its bests go to a text file
 * instead of the save and its score skips the leaderboard. DamageNumbers compares an enemy's
 * health before and after DeliverDamage, merges close hits and draws fading labels during repaint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Torrara
{
    // Cybergrind is shared, too.
    [HarmonyPatch]
    internal static class Cybergrind
    {
        // This game picks the enemies with Random, and every copy of the mod was making its own answer.
        // In a party each pick is seeded the same way on every copy, and the previous state is put back
        // the moment the pick is made.
        private static int calls;
        /// <summary>
        /// True while a seeded pick runs; it is only set in a party, and Unseed clears it once
        /// depth falls back to 0.
        /// </summary>
        private static bool seeded;
        /// <summary>
        /// Unity's Random state from just before the outermost seeded pick.
        /// </summary>
        private static UnityEngine.Random.State saved;
        // How many seeded picks are running, nested ones included; the state goes back when it reaches 0.
        private static int depth;

        private static bool Shared { get { return Room.Shared; } }

        /// <summary>
        /// Inside a seeded pick this only counts the nesting, so a pick made from inside NextWave
        /// keeps drawing from NextWave's stream. Outside a party it changes nothing.
        /// </summary>
        private static void Seed(EndlessGrid grid, int which)
        {
            if (seeded) depth++;
            if (!Shared || seeded) return;
            saved = UnityEngine.Random.state;
            seeded = true;
            depth = 1;
            // With no grid, wave 0 is used.
            int wave = grid != null ? grid.currentWave : 0;
            // For wave 3 and which 2, the seed is 1469598103 ^ 23757 ^ 209458 ^ (calls * 31337).
            // The counter goes up after use, so each copy makes the same seeds if it makes its
            // picks in the same order.
            UnityEngine.Random.InitState(1469598103 ^ (wave * 7919) ^ (which * 104729) ^ (calls++ * 31337));
        }

        // A party's run isn't a solo one, so it's not put on Steam's boards, and it has its own bests.
        // The solo ones are left alone. A run counts as a party's because it was started in one, and
        // it's that same run the whole way through.
        public static bool PartyRun { get { return Shared || partyRunScene == SceneManager.GetActiveScene().handle; } }
        /// <summary>
        /// -1 means no party run yet. Keeping the handle keeps PartyRun true in that scene even
        /// after the party ends.
        /// </summary>
        private static int partyRunScene = -1;

        private static string PartyBestFile { get { return Path.Combine(Paths.ConfigPath, "torrara-party-cybergrind.txt"); } }

        /// <summary>
        /// Up to six lines, one for each difficulty 0 to 5. Each line holds waves, kills, style and
        /// time, split by spaces and in the invariant culture. A line with fewer than four fields
        /// is skipped, and a bad number ends the read while keeping the lines parsed before it.
        /// </summary>
        private static CyberRankData ReadPartyBest()
        {
            CyberRankData data = new CyberRankData();
            try
            {
                if (File.Exists(PartyBestFile))
                {
                    string[] lines = File.ReadAllLines(PartyBestFile);
                    for (int i = 0; i < lines.Length && i < 6; i++)
                    {
                        string[] f = lines[i].Split(' ');
                        if (f.Length >= 4)
                        {
                            CultureInfo inv = CultureInfo.InvariantCulture;
                            data.preciseWavesByDifficulty[i] = float.Parse(f[0], inv);
                            data.kills[i] = int.Parse(f[1], inv);
                            data.style[i] = int.Parse(f[2], inv);
                            data.time[i] = float.Parse(f[3], inv);
                        }
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("cybergrind: couldn't read the party's best (" + ex.Message + ")"); }
            return data;
        }

        /// <summary>
        /// Returning false skips the game's method, so the result set here is the one the caller
        /// gets.
        /// </summary>
        [HarmonyPatch(typeof(GameProgressSaver), nameof(GameProgressSaver.GetBestCyber))]
        [HarmonyPrefix]
        private static bool GetBest(ref CyberRankData __result)
        {
            if (!PartyRun) return true;
            __result = ReadPartyBest();
            return false;
        }

        /// <summary>
        /// The entry for the current difficulty is replaced by this run's numbers, and the other
        /// five are written back as they were read.
        /// </summary>
        [HarmonyPatch(typeof(GameProgressSaver), nameof(GameProgressSaver.SetBestCyber))]
        [HarmonyPrefix]
        private static bool SetBest(FinalCyberRank fcr)
        {
            if (!PartyRun) return true;
            try
            {
                CyberRankData data = ReadPartyBest();
                // The clamp keeps the index within the six lines of the file.
                int diff = Mathf.Clamp(MonoSingleton<PrefsManager>.Instance.GetInt("difficulty", 0), 0, 5);
                data.preciseWavesByDifficulty[diff] = fcr.savedWaves;
                data.kills[diff] = fcr.savedKills;
                data.style[diff] = fcr.savedStyle;
                data.time[diff] = fcr.savedTime;
                CultureInfo inv = CultureInfo.InvariantCulture;
                string[] lines = new string[6];
                // A line looks like "12.5 340 15000 612.3", with no commas from the local culture.
                for (int i = 0; i < 6; i++) lines[i] = string.Format(inv, "{0} {1} {2} {3}", data.preciseWavesByDifficulty[i], data.kills[i], data.style[i], data.time[i]);
                File.WriteAllLines(PartyBestFile, lines);
                Plugin.Log.LogInfo(string.Format("cybergrind: new party best ({0:0.##} waves); the solo best is kept as it was", fcr.savedWaves));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("cybergrind: couldn't save the party's best (" + ex.Message + ")"); }
            // This is false even if the write failed, so a party run never reaches the solo save.
            return false;
        }

        [HarmonyPatch(typeof(LeaderboardController), nameof(LeaderboardController.SubmitCyberGrindScore))]
        [HarmonyPrefix]
        private static bool Submit()
        {
            if (!PartyRun) return true;
            Plugin.Log.LogInfo("cybergrind: a party's run, not sent to Steam's leaderboard");
            return false;
        }

        [HarmonyPatch(typeof(FinalCyberRank), nameof(FinalCyberRank.GameOver))]
        [HarmonyPostfix]
        private static void Results(FinalCyberRank __instance)
        {
            // The tag is added to whatever the game has already put in the best-wave text.
            try { if (PartyRun && __instance.bestWaveText != null) __instance.bestWaveText.text += "\n<color=#DB5447><size=16>PARTY BEST</size></color>"; }
            catch { }
        }

        /// <summary>
        /// Only the outermost Unseed puts the state back. An inner one just lowers the depth.
        /// </summary>
        private static void Unseed()
        {
            if (seeded)
            {
                if (--depth > 0) return;
                seeded = false;
                UnityEngine.Random.state = saved;
            }
        }

        /// <summary>
        /// Only the player's collider counts, and only in a party. It resets the counter and marks
        /// this scene as a party run.
        /// </summary>
        [HarmonyPatch(typeof(EndlessGrid), nameof(EndlessGrid.OnTriggerEnter))]
        [HarmonyPrefix]
        private static void Starting(EndlessGrid __instance, Collider other)
        {
            try
            {
                if (!Shared || other == null || !other.CompareTag("Player")) return;
                calls = 0;
                partyRunScene = SceneManager.GetActiveScene().handle;
                // CurrentPatternPool is read by reflection, and the returned array is sorted and
                // shuffled in place.
                ArenaPattern[] pool = Traverse.Create(__instance).Property("CurrentPatternPool").GetValue<ArenaPattern[]>();
                if (pool == null || pool.Length < 2) return;
                // Ordering by name with ordinal comparison gives every copy the same starting
                // order, whatever order the patterns loaded in. A null entry sorts as an empty
                // name.
                Array.Sort(pool, (a, b) => string.CompareOrdinal(a != null ? a.name : "", b != null ? b.name : ""));
                // A fixed seed on the same sorted pool gives the same permutation on every copy.
                System.Random rng = new System.Random(20260108);
                for (int i = 0; i < pool.Length; i++)
                {
                    // j can equal i, so an element may stay where it is. This is a Fisher–Yates
                    // shuffle.
                    int j = rng.Next(i, pool.Length);
                    ArenaPattern swap = pool[i];
                    pool[i] = pool[j];
                    pool[j] = swap;
                }
                Plugin.Log.LogInfo(string.Format("cybergrind: the patterns in the party's order ({0})", pool.Length));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("cybergrind: couldn't order the patterns (" + ex.Message + ")"); }
        }

        /// <summary>
        /// The counter is reset before seeding, so the first pick of every wave uses calls 0. The
        /// wave number is currentWave as it stands before NextWave runs.
        /// </summary>
        [HarmonyPatch(typeof(EndlessGrid), nameof(EndlessGrid.NextWave))]
        [HarmonyPrefix]
        private static void NextWaveBefore(EndlessGrid __instance) { calls = 0; if (Shared) EnemySync.NewWave(); Seed(__instance, 1); }
        /// <summary>
        /// A finalizer runs even when NextWave throws, so Random's state is still restored.
        /// Returning __exception passes the error on unchanged.
        /// </summary>
        [HarmonyPatch(typeof(EndlessGrid), nameof(EndlessGrid.NextWave))]
        [HarmonyFinalizer]
        private static Exception NextWaveAfter(Exception __exception) { Unseed(); Spectate.WaveCleared(); return __exception; }

        /// <summary>
        /// Each method has its own number (1 to 4), which keeps their seeds apart when they are
        /// called on their own.
        /// </summary>
        [HarmonyPatch(typeof(EndlessGrid), nameof(EndlessGrid.ShuffleDecks))]
        [HarmonyPrefix]
        private static void ShuffleBefore(EndlessGrid __instance) { Seed(__instance, 2); }
        [HarmonyPatch(typeof(EndlessGrid), nameof(EndlessGrid.ShuffleDecks))]
        [HarmonyFinalizer]
        private static Exception ShuffleAfter(Exception __exception) { Unseed(); return __exception; }

        [HarmonyPatch(typeof(EndlessGrid), nameof(EndlessGrid.GetEnemies))]
        [HarmonyPrefix]
        private static void EnemiesBefore(EndlessGrid __instance) { Seed(__instance, 3); }
        [HarmonyPatch(typeof(EndlessGrid), nameof(EndlessGrid.GetEnemies))]
        [HarmonyFinalizer]
        private static Exception EnemiesAfter(Exception __exception) { Unseed(); return __exception; }

        [HarmonyPatch(typeof(EndlessGrid), nameof(EndlessGrid.GetNextEnemy))]
        [HarmonyPrefix]
        private static void NextEnemyBefore(EndlessGrid __instance) { Seed(__instance, 4); }
        [HarmonyPatch(typeof(EndlessGrid), nameof(EndlessGrid.GetNextEnemy))]
        [HarmonyFinalizer]
        private static Exception NextEnemyAfter(Exception __exception) { Unseed(); return __exception; }

        // The results screen is held back while spectating waits on the run; GameOver below lets it through.
        public static bool AllowGameOver;

        /// <summary>
        /// Returning false holds back the results screen while spectating is still waiting.
        /// </summary>
        [HarmonyPatch(typeof(FinalCyberRank), nameof(FinalCyberRank.GameOver))]
        [HarmonyPrefix]
        private static bool GameOverBefore() { return AllowGameOver || !Spectate.CyberWaiting(); }

        /// <summary>
        /// Looks for the FinalCyberRank under the player, inactive ones included, and otherwise
        /// searches the scene. AllowGameOver is raised only for this call and is lowered in
        /// finally, even if the call throws.
        /// </summary>
        public static void GameOver()
        {
            try
            {
                NewMovement newMovement = MonoSingleton<NewMovement>.Instance;
                FinalCyberRank rank = newMovement != null ? newMovement.GetComponentInChildren<FinalCyberRank>(true) : null;
                if (rank == null) rank = UnityEngine.Object.FindObjectOfType<FinalCyberRank>(true);
                AllowGameOver = true;
                if (rank != null) rank.GameOver();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("cybergrind: couldn't end the run (" + ex.Message + ")"); }
            finally { AllowGameOver = false; }
        }
    }

    // Numbers above the enemies, one for each hit.
    [HarmonyPatch]
    internal static class DamageNumbers
    {
        /// <summary>
        /// Born is the first hit and Last is the latest merged hit. The number's age and fade count
        /// from Last, and its rise counts from Born.
        /// </summary>
        private sealed class Number
        {
            public object Target;
            public Vector3 At;
            public float Amount;
            public float Born;
            public float Last;
            public bool Head;
            public bool Kill;
        }
        /// <summary>
        /// Holds at most 41 entries, because the oldest is dropped once there are more than 40
        /// before a new one is added.
        /// </summary>
        private static readonly List<Number> numbers = new List<Number>();
        /// <summary>
        /// Seconds a number lasts after its last merged hit.
        /// </summary>
        private const float Life = 0.9f;
        // hits close together add to the number already shown rather than stacking up a row of numbers.
        private const float Merge = 0.2f;
        // the game keeps damage at a tenth of what's shown.
        private const float ToShown = 10f;

        /// <summary>
        /// Damage 2.5 is shown as 25.
        /// </summary>
        public static void Enemy(object target, Vector3 at, float damage, bool head, bool kill)
        {
            Add(target, at, damage * ToShown, head, kill);
        }

        /// <summary>
        /// A hit is merged into the first number for the same target whose last hit was under 0.2 s
        /// ago. Two hits of 5 at 0.1 s apart show 10. The number stays at the first hit's position,
        /// and head or kill sticks once set. Amounts of 0.05 or less are dropped.
        /// </summary>
        public static void Add(object target, Vector3 at, float amount, bool head, bool kill)
        {
            if (!show || amount <= 0.05f) return;
            float now = Time.unscaledTime;
            foreach (Number n in numbers)
            {
                if (n.Target == null || !Equals(n.Target, target) || now - n.Last >= Merge) continue;
                n.Amount += amount;
                n.Last = now;
                n.Head |= head;
                n.Kill |= kill;
                return;
            }
            if (numbers.Count > 40) numbers.RemoveAt(0);
            numbers.Add(new Number { Target = target, At = at, Amount = amount, Born = now, Last = now, Head = head, Kill = kill });
        }

        private static GUIStyle style;
        private static bool show;

        /// <summary>
        /// Turning the numbers off also throws away any being shown.
        /// </summary>
        public static void Frame(bool on)
        {
            show = on;
            if (!on) numbers.Clear();
        }

        /// <summary>
        /// Draws only on the repaint event. The loop runs backwards so that RemoveAt doesn't skip
        /// the next entry.
        /// </summary>
        public static void Gui()
        {
            if (!show || numbers.Count == 0 || Event.current.type != EventType.Repaint) return;
            CameraController co = MonoSingleton.GetInstance(typeof(CameraController)) as CameraController;
            Camera cam = co != null ? co.cam : Camera.main;
            if (cam == null) return;
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            }
            float now = Time.unscaledTime;
            for (int i = numbers.Count - 1; i >= 0; i--)
            {
                Number n = numbers[i];
                float age = now - n.Last;
                if (age > Life) { numbers.RemoveAt(i); continue; }
                Vector3 sp = cam.WorldToScreenPoint(n.At);
                // Numbers behind the camera are skipped but kept, since they may come back into
                // view.
                if (sp.z <= 0f) continue;
                float s = now - n.Born;
                // Full until 0.45 s after the last hit, then linear down to 0 at 0.9 s; an age of
                // 0.675 gives 0.5.
                float fade = 1f - Mathf.Clamp01((age - 0.45f) / 0.45f);
                // A fresh hit is drawn 1.36 times larger, easing back to 1 by 0.12 s.
                float pulse = 1f + Mathf.Max(0f, 0.12f - age) * 3f;
                // At 1080 px and amount 30: 1080 × (0.022 + 0.5 × 0.014) ≈ 31.3, or about 40.7 for
                // a kill. Amounts of 60 or more get the largest size.
                float size = Screen.height * (0.022f + Mathf.Clamp01(n.Amount / 60f) * 0.014f) * (n.Kill ? 1.3f : 1f) * pulse;
                style.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
                float x = sp.x;
                // GUI y runs downward, so the screen y is flipped. The number rises by 6% of the
                // screen height for each second since Born.
                float y = Screen.height - sp.y - s * Screen.height * 0.06f;
                string text = Mathf.Max(1, Mathf.RoundToInt(n.Amount)).ToString();
                Rect box = new Rect(x - 120f, y - 30f, 240f, 60f);
                // A dark copy is drawn 2 px down and to the right as a shadow.
                style.normal.textColor = new Color(0f, 0f, 0f, 0.85f * fade);
                GUI.Label(new Rect(box.x + 2f, box.y + 2f, box.width, box.height), text, style);
                // A kill shows red, then a headshot yellow, then white.
                Color c = n.Kill ? new Color(1f, 0.2f, 0.15f) : (n.Head ? new Color(1f, 0.85f, 0.2f) : Color.white);
                c.a = fade;
                style.normal.textColor = c;
                GUI.Label(box, text, style);
            }
        }

        private struct Before { public float Health; public bool Dead; }

        [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.DeliverDamage))]
        [HarmonyPrefix]
        private static void DamageBefore(EnemyIdentifier __instance, out Before __state)
        {
            __state = new Before { Health = __instance != null ? __instance.health : 0f, Dead = __instance == null || __instance.dead };
        }

        [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.DeliverDamage))]
        [HarmonyPostfix]
        private static void DamageAfter(EnemyIdentifier __instance, GameObject target, Vector3 hitPoint, GameObject sourceWeapon, Before __state)
        {
            // Skips enemies already dead, hits from other players, PvP targets and hits not made
            // by a player.
            if (!show || __instance == null || __state.Dead || EnemySync.OthersHit || Pvp.Is(__instance) || !ByPlayer(__instance.hitter, sourceWeapon)) return;
            // Refreshes health before the difference is taken. A failure is ignored and the stored
            // value is used.
            try { __instance.ForceGetHealth(); } catch { }
            float taken = __state.Health - __instance.health;
            if (taken <= 0.001f) return;
            Enemy(__instance, Where(__instance, target, hitPoint), taken, target != null && target.CompareTag("Head"), __instance.dead || __instance.health <= 0f);
        }

        /// <summary>
        /// Shows an estimate from the hit's multiplier rather than a health change. On a head hit
        /// the crit is added, so multiplier 2 with crit 0.5 gives 3 before
        /// totalDamageTakenMultiplier and the ×10. It never marks a kill.
        /// </summary>
        public static void Sent(EnemyIdentifier eid, GameObject target, Vector3 hitPoint, float multiplier, float crit)
        {
            if (!show || eid == null || !ByPlayer(eid.hitter, null)) return;
            bool head = target != null && target.CompareTag("Head");
            Enemy(eid, Where(eid, target, hitPoint), multiplier * (1f + (head ? Mathf.Max(crit, 0f) : 0f)) * eid.totalDamageTakenMultiplier, head, false);
        }

        // this goes for any hit from a player's gun, but not for the enemy's own fire, or another enemy's.
        private static bool ByPlayer(string hitter, GameObject sourceWeapon)
        {
            // A null hitter is checked as an empty name.
            return Pvp.IsWeapon(hitter ?? "") || (sourceWeapon != null && hitter != "enemy");
        }

        private static Vector3 Where(EnemyIdentifier eid, GameObject target, Vector3 hitPoint)
        {
            // A zero hit point is taken as no point, so the number goes on the part hit, or on the
            // enemy when there is no part.
            if (hitPoint != Vector3.zero) return hitPoint;
            return target != null ? target.transform.position : eid.transform.position;
        }
    }
}
