/*
 * Runs the versus mode, where each party member plays the same level on their own and the results
 * are compared. Frame is the per-frame entry point. When the scene changes it calls LevelChanged,
 * which resets the per-level state. Count then copies the local StatsManager figures into the
 * local Run, Send broadcasts that Run to everyone, and RaceFrame or GrindFrame decides and
 * announces the winners. Handle fills the other players' Runs from incoming messages, and Fresh
 * and the scene or layer checks decide whose runs take part. The GoingOn prefix can hold back
 * FinalRank.LevelChange in a plain level race until the host moves everyone on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Torrara
{
    // Versus.
    //
    // Everyone plays the same level on their own.  Two kinds:
    //
    //   RACE      won by time (first to finish) or by score (rank, then style,
    //             then time), for one level or summed over the whole layer.
    //
    //   ENDLESS   everyone plays their own Cyber Grind; the last one standing
    //             takes it, or the furthest wave when everyone is out.

    [HarmonyPatch]
    internal static class Versus
    {
        /// <summary>
        /// Message type given to KillNet.Send. Handle reads the payload back in exactly the field
        /// order that Send writes it.
        /// </summary>
        public const byte Message = 64;

        /// <summary>
        /// Whether the previous Frame call was in a level. Leaving a level clears it, so
        /// re-entering runs LevelChanged even under the same scene name.
        /// </summary>
        private static bool wasIn;

        /// <summary>
        /// One player's run: the current level's figures plus running totals for the layer. Points
        /// of -1 means no rank yet, which RankOf shows as "-".
        /// </summary>
        public sealed class Run
        {
            public int Id;
            public bool Done;
            public bool LayerDone;
            public float Seconds;
            public int Points = -1;
            public int Style;
            public int Kills;
            public int Levels;
            public float LayerSeconds;
            public int LayerPoints;
            public int LayerStyle;
            public string Scene = "";
            public string Layer = "";
            /// <summary>
            /// Time of the last message from this player. It starts at -100 so a new entry counts
            /// as stale until it is heard from.
            /// </summary>
            public float At = -100f;

            /// <summary>
            /// The local run always counts as fresh. Another player's run counts for 4 seconds
            /// after their last message, about eight missed sends at the 0.5 s rate.
            /// </summary>
            public bool Fresh => Id == Room.MyId || Time.unscaledTime - At < 4f;
            public string Rank => RankOf(Points);
        }

        /// <summary>
        /// The local run. Others are keyed by player id, created on demand by Of and emptied only
        /// by Forget.
        /// </summary>
        private static readonly Run mine = new Run();
        private static readonly Dictionary<int, Run> others = new Dictionary<int, Run>();
        private static string scene = "";
        private static bool menuSeen = true;    // so Quit to Menu and straight back in is a new level

        /// <summary>
        /// sentAt throttles Send, and pressedAt debounces presses that reach GoingOn.
        /// </summary>
        private static float sentAt = -100f;
        private static float pressedAt = -100f;

        public static bool On { get; private set; }
        public static bool ByScore { get; private set; }
        public static bool WholeLayer { get; private set; }
        public static bool Grind => scene == "Endless";

        public static Run Mine
        {
            // The id is set from Room.MyId on every read, so callers get the current one.
            get { mine.Id = Room.MyId; return mine; }
        }

        /// <summary>
        /// Never returns null. A lookup of an unknown id adds a blank Run for it, and the local id
        /// is routed to mine.
        /// </summary>
        public static Run Of(int id)
        {
            if (id == Room.MyId) { mine.Id = id; return mine; }
            if (!others.TryGetValue(id, out Run r)) others[id] = r = new Run { Id = id };
            return r;
        }

        /// <summary>
        /// Ids already announced this level, as finished in a race or out in the Grind. finishOrder
        /// keeps race finishers in the order they were first seen done.
        /// </summary>
        private static readonly HashSet<int> told = new HashSet<int>();
        private static readonly List<int> finishOrder = new List<int>();

        // GRIND.
        private static readonly List<int> alive = new List<int>();
        /// <summary>
        /// Each player who went out in the Grind, with their wave and their profile seconds at that
        /// moment.
        /// </summary>
        private static readonly List<(int id, int wave, float at)> outs = new List<(int, int, float)>();

        // ------------------------------------------------------------------
        // What is being played.

        private static void LevelChanged(string s)
        {
            // The menu flag is cleared even when nothing changed, so only the first level after
            // the menu counts as a fresh start.
            s = s ?? "";
            bool changed = s != scene || menuSeen;
            bool backFromMenu = menuSeen;
            menuSeen = false;
            scene = s;
            if (!changed) return;

            bool was = On;
            // Versus needs a lobby, the versus party rule, and a real level other than
            // uk_construct, and is off while MinosMode is active.
            On = SteamNet.InLobby && PartyRules.Mode == PartyRules.ModeVersus && Party.IsLevel(scene)
                 && scene != "uk_construct" && !MinosMode.Active;
            ByScore = PartyRules.VersusScore;
            // The Grind is always judged by itself, never as part of a layer.
            WholeLayer = PartyRules.VersusLayer && !Grind;

            // Per-level state is reset on every change, whether or not versus is on.
            told.Clear(); finishOrder.Clear();
            outs.Clear(); alive.Clear(); startedWith = 0;
            levelWinner = grindWinner = 0;
            levelDecided = grindDecided = false;
            countedHere = false;
            VersusHud.LevelStarted();

            string layer = LayerOf(scene);
            // The layer totals carry over only between levels of the same layer. Level 1-1 to
            // Level 1-2 keeps them, while Level 1-4 to Level 2-1, a return from the menu, or a
            // scene with no layer starts again from zero.
            if (!On || backFromMenu || layer != mine.Layer || layer.Length == 0)
            {
                mine.Levels = 0; mine.LayerSeconds = 0f;
                mine.LayerPoints = mine.LayerStyle = 0; mine.LayerDone = false;
                layerWinner = 0;
                layerDecided = false;
            }

            mine.Layer = layer;
            mine.Scene = scene;
            mine.Done = false;
            mine.Points = -1;
            mine.Seconds = 0f;
            mine.Style = mine.Kills = 0;

            if (On)
            {
                Plugin.Log.LogInfo("versus: " + scene + " is played on your own ("
                    + (Grind ? "the last one standing wins"
                              : (WholeLayer ? "won by " + (ByScore ? "score" : "time") + ", the whole layer " + layer
                                            : "won by " + (ByScore ? "score" : "time") + ", this level"))
                    + ")");
                PartyChat.System(Grind
                    ? "VERSUS: everyone plays their own Cyber Grind. The last one standing wins."
                    : (WholeLayer
                        ? "VERSUS: a race through the whole layer, won by " + (ByScore ? "score" : "time")
                          + ". Nobody waits between levels."
                        : "VERSUS: everyone plays the level on their own, won by "
                          + (ByScore ? "score (rank, then style, then time)" : "time: the first to finish") + "."));
            }
            else if (was) Plugin.Log.LogInfo("versus: off for this level");
        }

        /// <summary>
        /// Takes the text between "Level " and the first dash after it, so "Level 4-2" gives "4"
        /// and "Level P-1" gives "P". Anything else, including an empty part before the dash, gives
        /// "".
        /// </summary>
        public static string LayerOf(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.StartsWith("Level ", StringComparison.Ordinal)) return "";
            int dash = s.IndexOf('-', 6);
            return dash > 6 ? s.Substring(6, dash - 6) : "";
        }

        /// <summary>
        /// Unknown layer codes fall back to "LAYER " plus the code.
        /// </summary>
        public static string LayerName(string layer)
        {
            switch (layer)
            {
                case "0": return "PRELUDE";
                case "1": return "LIMBO";
                case "2": return "LUST";
                case "3": return "GLUTTONY";
                case "4": return "GREED";
                case "5": return "WRATH";
                case "6": return "HERESY";
                case "7": return "VIOLENCE";
                case "8": return "FRAUD";
                case "P": return "PRIME";
                default: return "LAYER " + layer;
            }
        }

        // ------------------------------------------------------------------
        // Finished.

        public static bool GhostType(byte type) => type == KillNet.PlayerState || type == V1Body.Moves || type == RemotePlayers.HeldMessage;   // state, moves, held item

        /// <summary>
        /// In the Grind, dying or having been declared winner both count as finished. In a race,
        /// only the profile's done state does.
        /// </summary>
        public static bool Finished
        {
            get
            {
                if (!On) return false;
                return Grind ? (Profiles.Mine.State == Profiles.StateDead || grindWinner == Room.MyId)
                             : Profiles.Mine.State == Profiles.StateDone;
            }
        }

        // ------------------------------------------------------------------
        // The common frame.

        public static void Frame(bool inLevel)
        {
            // Kept current even outside levels, since Mine, Of and Compare callers rely on it.
            mine.Id = Room.MyId;
            if (!inLevel)
            {
                wasIn = false;
                // Only the main menu marks menuSeen, so the next level resets the layer totals.
                if (SceneHelper.CurrentScene == "Main Menu") { menuSeen = true; On = false; }
                VersusHud.Hide();
                return;
            }

            string s = SceneHelper.CurrentScene ?? "";
            // Runs on re-entering a level or on any scene change.
            if (!wasIn || s != scene) { wasIn = true; LevelChanged(s); }
            if (!On || !SteamNet.InLobby) { VersusHud.Hide(); return; }

            // Count runs before Send so the broadcast carries this frame's figures, and before the
            // decisions so the local run is current when ranked.
            Count();
            Send();
            VersusHud.Frame();

            if (Grind) GrindFrame(); else RaceFrame();
        }

        /// <summary>
        /// Makes sure a level's result is added to the layer totals once. LevelChanged clears it.
        /// </summary>
        private static bool countedHere;

        /// <summary>
        /// Copies live time, style and kills until the run is done. Once StatsManager.infoSent is
        /// set outside endless mode, Done is set and later calls return at the first check,
        /// freezing the figures.
        /// </summary>
        private static void Count()
        {
            StatsManager sm = MonoSingleton<StatsManager>.Instance;
            if (sm == null || mine.Done) return;

            mine.Seconds = sm.seconds;
            mine.Style = sm.stylePoints;
            mine.Kills = sm.kills;

            if (!sm.infoSent || sm.endlessMode) return;

            mine.Done = true;
            mine.Points = Points(sm);

            if (!countedHere)
            {
                countedHere = true;
                mine.Levels++;
                mine.LayerSeconds += mine.Seconds;
                mine.LayerPoints += mine.Points;
                mine.LayerStyle += mine.Style;

                string next = "";
                // The next level comes from FinalRank's target. A missing instance or a thrown
                // exception leaves it empty.
                try { FinalRank fr = MonoSingleton<FinalRank>.Instance; next = fr != null ? (fr.targetLevelName ?? "") : ""; } catch { }
                // The layer ends when the next level is in another layer or is not a level. For
                // example, finishing Level 1-4 with a target of Level 2-1 gives "2", which differs
                // from "1", so LayerDone is true.
                mine.LayerDone = mine.Layer.Length > 0 && LayerOf(next) != mine.Layer;
            }

            Plugin.Log.LogInfo(string.Format("versus: finished {0} in {1:0.000} s, rank {2} ({3}), style {4}",
                scene, mine.Seconds, mine.Rank, mine.Points, mine.Style)
                + (WholeLayer ? string.Format("; layer {0}: {1} levels, {2:0.000} s{3}",
                                              mine.Layer, mine.Levels, mine.LayerSeconds, mine.LayerDone ? ", done" : "") : ""));
        }

        /// <summary>
        /// Counts thresholds passed in order, stopping at the first one missed, capped at 4. With
        /// time ranks {60, 45, 30, 15} and 40 s, the value passes 60 and 45 and misses 30, giving
        /// 2. Null ranks give 0.
        /// </summary>
        private static int Grade(int[] ranks, float value, bool lowerIsBetter)
        {
            int n = 0;
            while (ranks != null && n < ranks.Length
                   && (lowerIsBetter ? value <= ranks[n] : value >= ranks[n])) n++;
            return Mathf.Min(n, 4);
        }

        /// <summary>
        /// Sums the time, kill and style grades, each 0 to 4, so 0 to 12. Restarts are subtracted
        /// with a floor of 0, so 12 with 2 restarts gives 10. Any exception gives 0.
        /// </summary>
        private static int Points(StatsManager sm)
        {
            try
            {
                int p = Grade(sm.timeRanks, sm.seconds, true) + Grade(sm.killRanks, sm.kills, false)
                      + Grade(sm.styleRanks, sm.stylePoints, false);
                p = Mathf.Max(0, p - sm.restarts);
                // A major assist knocks a P down whatever you scored.
                if (sm.majorUsed && p == 12) p = 11;
                return p;
            }
            catch { return 0; }
        }

        // D..S and P, the FinalRank badges.
        public static string RankOf(int points)
        {
            // Points divided by 3 and rounded pick the badge: 7 gives 2.33, so "B"; 10 gives "A";
            // 11 gives 3.67, so "S". 12 and above is "P".
            if (points < 0) return "-";
            if (points >= 12) return "P";
            return new[] { "D", "C", "B", "A", "S" }[Mathf.Clamp(Mathf.RoundToInt(points / 3f), 0, 4)];
        }

        /// <summary>
        /// Any other string, including "-", gets Ui.Grey.
        /// </summary>
        public static Color RankColor(string rank)
        {
            switch (rank)
            {
                case "D": return new Color(0f, 0.58f, 1f);
                case "C": return new Color(0.3f, 1f, 0f);
                case "B": return new Color(1f, 0.85f, 0f);
                case "A": return new Color(1f, 0.42f, 0f);
                case "S": return new Color(1f, 0f, 0f);
                case "P": return new Color(1f, 0.69f, 0f);
                default: return Ui.Grey;
            }
        }

        private static void Send()
        {
            // At most two messages per second.
            if (Time.unscaledTime - sentAt < 0.5f) return;
            sentAt = Time.unscaledTime;
            Run m = mine;
            // The flags byte carries Done in bit 0 and LayerDone in bit 1. Points are clamped to
            // -1..12 to fit an sbyte, kills and layer points to 0..short.MaxValue, and levels to
            // 0..255.
            KillNet.Send(Message, KillNet.ToEveryone, w =>
            {
                w.Write(m.Scene ?? "");
                w.Write(m.Layer ?? "");
                w.Write((byte)((m.Done ? 1 : 0) | (m.LayerDone ? 2 : 0)));
                w.Write(m.Seconds);
                w.Write((sbyte)Mathf.Clamp(m.Points, -1, 12));
                w.Write(m.Style);
                w.Write((short)Mathf.Clamp(m.Kills, 0, short.MaxValue));
                w.Write((byte)Mathf.Clamp(m.Levels, 0, 255));
                w.Write(m.LayerSeconds);
                w.Write((short)Mathf.Clamp(m.LayerPoints, 0, short.MaxValue));
                w.Write(m.LayerStyle);
            }, 0);
        }

        /// <summary>
        /// Must read fields in the same order and sizes that Send writes. A change to one needs the
        /// same change in the other.
        /// </summary>
        public static void Handle(int from, BinaryReader r)
        {
            // An unknown sender gets a new entry here.
            Run o = Of(from);
            o.Scene = r.ReadString();
            o.Layer = r.ReadString();
            byte f = r.ReadByte();
            o.Done = (f & 1) != 0;
            o.LayerDone = (f & 2) != 0;
            o.Seconds = r.ReadSingle();
            o.Points = r.ReadSByte();
            o.Style = r.ReadInt32();
            o.Kills = r.ReadInt16();
            o.Levels = r.ReadByte();
            o.LayerSeconds = r.ReadSingle();
            o.LayerPoints = r.ReadInt16();
            o.LayerStyle = r.ReadInt32();
            // Stamping the time is what makes this run Fresh for the next 4 seconds.
            o.At = Time.unscaledTime;
        }

        // Who is in the level we are in (Fresh drops anyone not heard from lately).
        public static List<Run> InLevel()
        {
            // The local run is always first and always included. Others are party members with a
            // fresh run that reports this same scene.
            var all = new List<Run> { mine };
            foreach (var m in Party.Members)
                if (m.Id != Room.MyId) { Run r = Of(m.Id); if (r.Fresh && r.Scene == scene) all.Add(r); }
            return all;
        }

        public static List<Run> InLayer()
        {
            var all = new List<Run> { mine };
            foreach (var m in Party.Members)
                if (m.Id != Room.MyId) { Run r = Of(m.Id); if (r.Fresh && r.Layer.Length > 0 && r.Layer == mine.Layer) all.Add(r); }
            return all;
        }

        // The order the standings are drawn in - who is ahead.
        private static int Compare(Run a, Run b, bool layer)
        {
            // Finished runs come before unfinished ones, and in layer mode more levels played
            // comes next. By score, higher points then higher style win. Lower time decides last.
            // For example, two finished runs both on 10 points with style 5000 and 4000 put the
            // 5000 run first, whatever their times.
            bool ad = layer ? a.LayerDone : a.Done;
            bool bd = layer ? b.LayerDone : b.Done;
            if (ad != bd) return ad ? -1 : 1;
            if (layer && a.Levels != b.Levels) return b.Levels.CompareTo(a.Levels);

            if (ByScore)
            {
                int ap = layer ? a.LayerPoints : a.Points, bp = layer ? b.LayerPoints : b.Points;
                if (ap != bp) return bp.CompareTo(ap);
                int ast = layer ? a.LayerStyle : a.Style, bst = layer ? b.LayerStyle : b.Style;
                if (ast != bst) return bst.CompareTo(ast);
            }
            float at = layer ? a.LayerSeconds : a.Seconds, bt = layer ? b.LayerSeconds : b.Seconds;
            return at.CompareTo(bt);
        }

        // Everyone still in it, first place first.
        public static List<Run> Standings()
        {
            // Uses the layer or the level list to match the kind of race being played.
            List<Run> all = WholeLayer ? InLayer() : InLevel();
            all.Sort((a, b) => Compare(a, b, WholeLayer));
            return all;
        }

        // ------------------------------------------------------------------
        // Endless.
        //
        // The last one standing takes the level.

        private static int grindWinner;
        private static bool grindDecided;
        /// <summary>
        /// The largest number of players seen in this Grind level. It keeps its maximum, so players
        /// dropping out of InLevel later do not lower it.
        /// </summary>
        private static int startedWith;

        private static void RaceFrame()
        {
            var here = InLevel();

            foreach (var r in here)
            {
                // HashSet.Add is true only the first time, so each finish is announced once per
                // level.
                if (r.Done && told.Add(r.Id))
                {
                    finishOrder.Add(r.Id);
                    string who = r.Id == Room.MyId ? "You" : Profiles.Colored(r.Id);
                    string style = ByScore ? string.Format(" - rank {0}, {1:N0} style", r.Rank, r.Style) : "";
                    PartyChat.System(who + " finished " + PartyHud.Clock(r.Seconds) + style + ".");
                    Plugin.Log.LogInfo(string.Format("versus: {0} finished {1} ({2:0.000} s, rank {3}, style {4})",
                        Profiles.NameOf(r.Id), scene, r.Seconds, r.Rank, r.Style));
                    // The HUD place is the order of arrival in a time race and 0 in a score race.
                    if (r.Id != Room.MyId) VersusHud.Finished(r.Id, ByScore ? 0 : finishOrder.Count, r.Seconds);
                }
            }

            // The level decision.  One announcement per level: by time the first
            // finisher takes it, by score everyone has to be done first.
            if (!levelDecided && finishOrder.Count > 0 && here.Count > 1)
            {
                // A score race waits until every fresh player in the level is done, and a player
                // who goes stale drops out of the list. A time race goes to the first finisher
                // seen, who may be the local player. A lone player never triggers a decision
                // because the list must hold more than one run.
                bool all = here.TrueForAll(r => r.Done);
                if (!ByScore || all)
                {
                    levelDecided = true;
                    var order = new List<Run>(here);
                    order.Sort((a, b) => Compare(a, b, false));
                    levelWinner = ByScore ? order[0].Id : finishOrder[0];
                    Announce(levelWinner, false);
                }
            }

            // The layer is decided only once the local player has finished it, at least one other
            // player shares the layer, and every one of them has finished it too.
            if (!WholeLayer || layerDecided || !mine.LayerDone) return;
            var layer = InLayer();
            if (layer.Count <= 1) return;
            if (!layer.TrueForAll(r => r.LayerDone)) return;

            layerDecided = true;
            layer.Sort((a, b) => Compare(a, b, true));
            layerWinner = layer[0].Id;
            Announce(layerWinner, true);
        }

        private static int levelWinner, layerWinner;
        private static bool levelDecided, layerDecided;

        private static void Announce(int id, bool layer)
        {
            // In a whole-layer race a level win is only written to chat and the log. The HUD
            // result is kept for the layer.
            string what = layer ? "the " + LayerName(mine.Layer).ToLowerInvariant() + " layer" : "the level";
            PartyChat.System((id == Room.MyId ? "You win" : Profiles.Colored(id) + " wins") + " " + what + "!");
            Plugin.Log.LogInfo("versus: " + Profiles.NameOf(id) + " wins " + what);
            if (layer || !WholeLayer) VersusHud.Result(id, layer);
        }

        // ------------------------------------------------------------------
        // Ending the level - the host's decision.

        public static bool LevelRace => On && !Grind && !WholeLayer;

        // Everyone else in this level who has not finished it.
        public static List<int> StillPlaying()
        {
            // The local player is never counted, whether done or not.
            var playing = new List<int>();
            foreach (var r in InLevel()) if (r.Id != Room.MyId && !r.Done) playing.Add(r.Id);
            return playing;
        }

        [HarmonyPatch(typeof(FinalRank), "LevelChange")]
        [HarmonyPrefix]
        static bool GoingOn(bool force)
        {
            // Returning false from this Harmony prefix skips FinalRank.LevelChange. Any exception
            // lets the change go ahead.
            try
            {
                // A forced change is not ours to argue with.
                if (force || !LevelRace || !SteamNet.InLobby || !mine.Done) return true;
                var waiting = StillPlaying();

                // Is the host in this level with us?
                bool hostHere = false;
                // True only if the host is another fresh player reporting this scene.
                foreach (var r in InLevel()) hostHere |= r.Id != Room.MyId && Party.HostId() == r.Id;

                // Ignore a second press that comes right after the first.
                float now = Time.unscaledTime;
                // pressedAt is updated only when a press gets through, so the 0.3 s window is
                // counted from the last accepted press.
                if (now - pressedAt < 0.3f) return false;
                pressedAt = now;

                if (Party.IAmHost)
                {
                    // The host moves on once nobody else in the level is still playing.
                    if (waiting.Count == 0) return true;
                    VersusHud.Note("WAITING FOR " + Names(waiting));
                    return false;
                }

                // Without the host in this level, a non-host moves on alone.
                if (!hostHere) return true;

                VersusHud.Note(waiting.Count > 0 ? "WAITING FOR " + Names(waiting) : "THE HOST TAKES EVERYONE ON");
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("versus: " + e.Message); return true; }
        }

        private static string Names(List<int> ids)
        {
            var names = new List<string>();
            // Names are upper-cased and the joined text is passed through Typing.Escape.
            foreach (var id in ids) names.Add(Profiles.NameOf(id).ToUpperInvariant());
            return Typing.Escape(string.Join(", ", names));
        }

        // The whole-layer race rides every level's own NEXT LEVEL.
        public static bool KeepsPlaying(string here)
        {
            // Whole-layer races keep going on every level of the current scene, while a
            // single-level race does so only until the local run is done.
            return On && !Grind && here == scene && Party.IsLevel(here) && (WholeLayer || !mine.Done);
        }

        private static void GrindFrame()
        {
            // alive is rebuilt each frame, while outs grows through the level, guarded by told.
            alive.Clear();
            var all = InLevel();
            foreach (var r in all)
            {
                int id = r.Id;
                Profiles.Info p = id == Room.MyId ? Profiles.Mine : Profiles.Of(id);
                Score.Stats s = Score.Of(id);

                if (p.State == Profiles.StateDead)
                {
                    // The wave comes from Score and the seconds from the profile as they stand
                    // when the death is first seen.
                    if (told.Add(id)) { outs.Add((id, s.Wave, p.Seconds));
                        var who = id == Room.MyId ? "You're" : Profiles.Colored(id) + " is";
                        PartyChat.System(who + " out, on wave " + s.Wave + ".");
                        Plugin.Log.LogInfo("versus: " + Profiles.NameOf(id) + " is out on wave " + s.Wave); }
                }
                else if (p.State == Profiles.StatePlaying) alive.Add(id);
            }

            // Count before deciding, so a room of one never wins itself.
            startedWith = Mathf.Max(startedWith, all.Count);
            // After a winner is declared, or while fewer than two players have been seen, no
            // decision is made.
            if (grindDecided || startedWith < 2) return;

            // Three players start, two die, and the third wins. With one alive and nobody recorded
            // out, there is no decision.
            if (alive.Count == 1 && outs.Count > 0)
            {
                GrindWon(alive[0], "the last one standing");
            }
            else if (alive.Count == 0 && outs.Count > 0)
            {
                // Everyone went down: the furthest wave wins, the latest out breaks a tie.
                outs.Sort((a, b) => a.wave != b.wave ? b.wave.CompareTo(a.wave) : b.at.CompareTo(a.at));
                // Higher wave first, then the later time first. Wave 12 at 300 s beats wave 12 at
                // 280 s.
                GrindWon(outs[0].id, "the furthest, wave " + outs[0].wave);
            }
        }

        private static void GrindWon(int id, string how)
        {
            // grindDecided stops further decisions this level, and grindWinner also makes Finished
            // true for the winner.
            grindDecided = true;
            grindWinner = id;
            PartyChat.System((id == Room.MyId ? "You win" : Profiles.Colored(id) + " wins") + " - " + how + "!");
            Plugin.Log.LogInfo("versus: " + Profiles.NameOf(id) + " wins (" + how + ")");
            VersusHud.GrindResult(id, how);
        }

        // Place in the standings, 0 when not placed yet.  In the Grind those
        // who are out come after the living, by whose wave was furthest.
        public static int PlaceOf(int id)
        {
            if (!On) return 0;
            if (!Grind)
            {
                // A run's place in the race is its position in Standings, but 0 until it has
                // finished the level, or the layer in a whole-layer race.
                var order = Standings();
                for (int i = 0; i < order.Count; i++)
                    if (order[i].Id == id) return (WholeLayer ? order[i].LayerDone : order[i].Done) ? i + 1 : 0;
                return 0;
            }

            // Outs are ordered as in GrindFrame and placed after the winner, or after everyone
            // still alive. With nobody declared, 2 alive and outs at wave 10 then wave 8, the
            // wave-10 player is 3rd and the wave-8 player 4th. Living players and unknown ids get
            // 0.
            if (grindWinner == id) return 1;
            var rest = new List<(int id, int wave, float at)>(outs);
            rest.Sort((a, b) => a.wave != b.wave ? b.wave.CompareTo(a.wave) : b.at.CompareTo(a.at));
            int back = grindWinner != 0 ? 1 : alive.Count;
            int n = 0;
            foreach (var o in rest) if (o.id != grindWinner) { n++; if (o.id == id) return back + n; }
            return 0;
        }

        /// <summary>
        /// Only the other players' runs are dropped. The local run is kept.
        /// </summary>
        public static void Forget() { others.Clear(); }
    }
}
