/*
 * Keeps each player's kills, deaths, revives, style points, style rank and endless wave for the
 * current level, and draws them as an on-screen scoreboard. Frame runs every frame. It fills the
 * local Stats from the game's singletons, broadcasts them at most twice a second as a packed
 * message, and drives the board. Handle unpacks the same message from other players into a
 * dictionary keyed by player id. The board is built once and then shown or hidden as needed. It
 * refills its rows at most every 0.25 s, and only when a string of every displayed value has
 * changed since the last redraw.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Torrara;

/// <summary>Who has killed what, died how often and earned which style.</summary>
internal static class Score
{
    /// <summary>
    /// One player's numbers for the level named in Scene.
    /// </summary>
    public sealed class Stats
    {
        public int Kills, Deaths, Revives, Style, Wave;
        public float Meter; // 0..1 of the bar
        /// <summary>
        /// True while the stats were stamped within the last 4 seconds of unscaled time. At starts
        /// at -100, so a new entry is not fresh until its first update.
        /// </summary>
        public bool Fresh => Time.unscaledTime - At < 4f;
        public string Scene = "";
        /// <summary>
        /// -1 means no rank is known yet, and RankLetter shows it as "-".
        /// </summary>
        public int Best = -1, Rank = -1;
        public float At = -100f;
    }

    /// <summary>
    /// Message id used by Frame to send the packet and expected by Handle's layout.
    /// </summary>
    public const byte Message = 62;

    /// <summary>
    /// Indexed by style rank, so rank 4 gives "S". Any index outside 0..7 falls back to "-".
    /// </summary>
    private static readonly string[] Letters = { "D", "C", "B", "A", "S", "SS", "SSS", "U" };
    public static readonly Stats Mine = new();
    /// <summary>
    /// Remote players only. Entries are created by Of on first lookup and stay until Forget clears
    /// them.
    /// </summary>
    private static readonly Dictionary<int, Stats> others = new();
    private static float sentAt = -100f;

    private static readonly AccessTools.FieldRef<StyleHUD, float> meterOf =
        AccessTools.FieldRefAccess<StyleHUD, float>("currentMeter");

    /// <summary>
    /// The local id maps to Mine. Any other unknown id gets a blank Stats inserted, so a mere
    /// lookup adds an entry.
    /// </summary>
    public static Stats Of(int id) =>
        id == Room.MyId ? Mine : others.TryGetValue(id, out Stats s) ? s : (others[id] = new Stats());

    public static void Killed() => Mine.Kills++;
    public static void Revived() => Mine.Revives++;

    public static void Frame(NewMovement nm, bool inLevel)
    {
        // Clearing Scene here means that entering any level afterwards, even the same one again,
        // resets the counters.
        if (!inLevel)
        {
            Mine.Scene = "";
            Board.Frame(false);
            return;
        }
        string scene = SceneHelper.CurrentScene ?? "";
        // A new scene resets every local counter and clears the board's key, so the next Fill
        // redraws.
        if (scene != Mine.Scene)
        {
            Mine.Scene = scene;
            Mine.Kills = Mine.Deaths = Mine.Revives = Mine.Style = Mine.Wave = 0;
            Mine.Best = Mine.Rank = -1;
            Mine.Meter = 0f;
            wasDead = false;
            Board.Forget();
        }
        // With no player or during a replay, nothing is read or sent and the board stays hidden.
        if (nm == null || ReplayPlayer.Active)
        {
            Board.Frame(false);
            return;
        }
        // Counts only the change from alive to dead, so one death lasting many frames adds 1.
        if (nm.dead && !wasDead) Mine.Deaths++;
        wasDead = nm.dead;
        try
        {
            StatsManager sm = MonoSingleton<StatsManager>.Instance;
            if (sm != null) Mine.Style = sm.stylePoints;
            StyleHUD hud = MonoSingleton<StyleHUD>.Instance;
            if (hud != null && hud.ranks != null && hud.ranks.Count > 0)
            {
                float meter = meterOf(hud);
                int rank = hud.rankIndex;
                // The rank stays -1 until the meter has moved or the rank is above the first one,
                // so an untouched bar shows no rank.
                Mine.Rank = meter > 0f || rank > 0 ? rank : -1;
                // A meter of 45 against a maxMeter of 100 gives 0.45. Max(1) keeps the divisor at
                // 1 or more.
                Mine.Meter = Mathf.Clamp01(meter / Mathf.Max(1f, hud.currentRank.maxMeter));
                if (Mine.Rank > Mine.Best) Mine.Best = Mine.Rank;
            }
            EndlessGrid grid = MonoSingleton<EndlessGrid>.Instance;
            Mine.Wave = grid != null ? grid.currentWave : 0;
        }
        catch { }
        // Stamped after the reads so that Mine counts as fresh while in a level. If a read throws,
        // fields already set keep their new values and the rest keep last frame's.
        Mine.At = Time.unscaledTime;
        // Sends at most once every 0.5 s.
        if (KillNet.Connected && Time.unscaledTime - sentAt > 0.5f)
        {
            sentAt = Time.unscaledTime;
            Stats m = Mine;
            KillNet.Send(Message, KillNet.ToEveryone, w =>
            {
                w.Write(m.Scene);
                // Each value is clamped to its packed width, so 300 deaths is sent as 255. Style
                // goes out as a full int. Best and Rank are cast to sbyte, which keeps -1 intact.
                // A meter of 0.45 is sent as byte 114.
                w.Write((short)Mathf.Clamp(m.Kills, 0, short.MaxValue));
                w.Write((byte)Mathf.Clamp(m.Deaths, 0, 255));
                w.Write((byte)Mathf.Clamp(m.Revives, 0, 255));
                w.Write(m.Style);
                w.Write((sbyte)m.Best);
                w.Write((sbyte)m.Rank);
                w.Write((byte)(m.Meter * 255f));
                w.Write((short)Mathf.Clamp(m.Wave, 0, short.MaxValue));
            });
        }
        Board.Frame(true);
    }

    /// <summary>
    /// Reads fields in exactly the order Frame writes them, so any change to one side must be made
    /// to both. Byte 114 becomes a meter of about 0.447.
    /// </summary>
    public static void Handle(int from, BinaryReader r)
    {
        Stats s = Of(from);
        s.Scene = r.ReadString();
        s.Kills = r.ReadInt16();
        s.Deaths = r.ReadByte();
        s.Revives = r.ReadByte();
        s.Style = r.ReadInt32();
        s.Best = r.ReadSByte();
        s.Rank = r.ReadSByte();
        s.Meter = r.ReadByte() / 255f;
        s.Wave = r.ReadInt16();
        // The receipt time makes this player fresh for 4 s after each message.
        s.At = Time.unscaledTime;
    }

    /// <summary>Their style rank and how far through it they are, if we know.</summary>
    public static bool MeterOf(int id, out int rank, out float meter)
    {
        // Returns true only when the stats are fresh, from the same scene as ours, and hold a
        // known rank. The out values are filled either way.
        Stats s = Of(id);
        rank = s.Rank;
        meter = s.Meter;
        return s.Fresh && s.Scene == (SceneHelper.CurrentScene ?? "") && rank >= 0;
    }

    /// <summary>The game's own sigil for a rank, if any.</summary>
    public static Sprite RankSprite(int rank)
    {
        // Any failure, or a rank outside the HUD's list, gives null, and the callers then fall
        // back to the letter.
        try
        {
            StyleHUD hud = MonoSingleton<StyleHUD>.Instance;
            if (hud != null && hud.ranks != null && rank >= 0 && rank < hud.ranks.Count)
                return hud.ranks[rank].sprite;
        }
        catch { }
        return null;
    }

    public static string RankLetter(int rank) =>
        rank < 0 || rank >= Letters.Length ? "-" : Letters[rank];

    /// <summary>
    /// Clears remote stats only; Mine is kept.
    /// </summary>
    public static void Forget() => others.Clear();

    /// <summary>
    /// 12 gives "12TH" through the 11..13 check, 22 gives "22ND", and 111 gives "111TH".
    /// </summary>
    public static string Ordinal(int n)
    {
        int t = n % 100;
        string s = t is >= 11 and <= 13 ? "TH" : n % 10 == 1 ? "ST" : n % 10 == 2 ? "ND" : n % 10 == 3 ? "RD" : "TH";
        return n + s;
    }

    /// <summary>
    /// The previous frame's dead flag, used to count each death once.
    /// </summary>
    private static bool wasDead;

    /// <summary>The board: the key held in a level, or shown by itself at the end of the race.</summary>
    private static class Board
    {
        private static Canvas canvas;
        private static RectTransform panel, rowsArea;
        private static TextMeshProUGUI title, header;
        /// <summary>
        /// Time of the last Fill. Setting it to -100 forces a refill on the next frame.
        /// </summary>
        private static float builtAt = -100f;
        /// <summary>
        /// Content key of the last drawn board. Fill skips the redraw while the key is unchanged.
        /// </summary>
        private static string shownKey = "";
        /// <summary>
        /// Left x of the five columns after the player name.
        /// </summary>
        private static readonly float[] ColX = { 300f, 400f, 530f, 620f, 720f };
        private const float W = 820f, RowH = 46f, Top = 104f;
        /// <summary>
        /// Whether the panel is currently placed at the right edge, so placement changes only when
        /// this flips.
        /// </summary>
        private static bool atEnd;

        /// <summary>
        /// An empty key makes the next Fill redraw even if the values are the same.
        /// </summary>
        public static void Forget() => shownKey = "";

        public static void Frame(bool inLevel)
        {
            // The final view comes from our own profile being done or the versus match having
            // finished.
            bool final = Profiles.Mine.State == Profiles.StateDone || Versus.Finished;
            bool showKey = inLevel && InputKeys.Held(Plugin.ScoreboardKey.Value)
                && !Typing.Active && !PartyMenu.Open && !TorraraPanel.Open;
            // The board shows only with the option on, in a level, and either the key held or the
            // final view with more than one party member, and only with at least one other player
            // counted.
            if (!((Plugin.Scoreboard.Value && inLevel && (showKey || final && Torrara.Party.Members.Count > 1)) &&
                  OthersHere() > 0))
            {
                // The board is hidden rather than destroyed, so later shows reuse it.
                if (canvas != null && canvas.gameObject.activeSelf) canvas.gameObject.SetActive(false);
                return;
            }
            if (canvas == null) Build();
            if (!canvas.gameObject.activeSelf)
            {
                canvas.gameObject.SetActive(true);
                // Reopening forces an immediate refill.
                builtAt = -100f;
            }
            // Held, it sits in the middle; shown by itself at the end, it takes the right edge.
            bool end = !showKey;
            if (end != atEnd)
            {
                atEnd = end;
                panel.anchorMin = panel.anchorMax = panel.pivot = end ? new Vector2(1f, 0.5f) : new Vector2(0.5f, 0.5f);
                panel.anchoredPosition = end ? new Vector2(-24f, 0f) : Vector2.zero;
                panel.localScale = end ? Vector3.one * 0.85f : Vector3.one;
            }
            // Refills at most four times a second.
            if (Time.unscaledTime - builtAt > 0.25f)
            {
                builtAt = Time.unscaledTime;
                Fill();
            }
        }

        private static int OthersHere()
        {
            // In whole-layer versus, everyone in the layer except ourselves counts.
            if (Versus.On && Versus.WholeLayer) return Versus.InLayer().Count - 1;
            int n = 0;
            string scene = SceneHelper.CurrentScene ?? "";
            foreach (KeyValuePair<int, Stats> q in others)
                if (q.Key != Room.MyId && q.Value.Fresh && q.Value.Scene == scene) n++;
            return n;
        }

        /// <summary>
        /// Built hidden; Frame activates it and then calls Fill.
        /// </summary>
        private static void Build()
        {
            canvas = Ui.Canvas("Torrara scoreboard", 30, true);

            panel = Ui.Rect(canvas.transform, "Scoreboard", 0f, 0f, W, 200f);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            atEnd = false;

            Ui.Picture(Ui.Fill(panel, "Back", 0f), null, new Color(0f, 0f, 0f, 0.86f));
            Ui.Sliced(Ui.Picture(Ui.Fill(panel, "Frame", 0f), Ui.BoxLine, Color.white), 3f);

            title = Ui.Text(panel, "", 34f, Color.white, TextAlignmentOptions.Center, 0f, 14f, W, 44f);
            header = Ui.Text(panel, "", 18f, Ui.Grey, TextAlignmentOptions.Left, 0f, 64f, W, 28f);
            header.overflowMode = TextOverflowModes.Overflow;
            Ui.Line(panel, Color.white, 24f, 96f, W - 48f, 2f);

            // Zero height. Rows are placed inside it by their y offset, and the panel is resized
            // in Fill.
            rowsArea = Ui.Rect(panel, "Rows", 0f, Top, W, 0f);
            canvas.gameObject.SetActive(false);
        }

        private struct Line
        {
            public int Id;
            public Stats S;
            public Profiles.Info P;
            public int Place;
        }

        /// <summary>
        /// Gathers the rows, builds a key from every shown value, and redraws the title, header and
        /// rows only when that key has changed.
        /// </summary>
        private static void Fill()
        {
            string scene = SceneHelper.CurrentScene ?? "";
            bool versus = Versus.On;
            bool endless = scene == "Endless";
            bool race = versus && !endless;
            bool byScore = race && Versus.ByScore;
            bool whole = race && Versus.WholeLayer;
            List<Line> rows = new();
            // A race is ranked by its standings, not by who has the kills.
            if (race)
            {
                // In a race the rows and their order come from the versus standings, not from the
                // fresh-stats filter.
                foreach (Versus.Run v in Versus.Standings())
                    rows.Add(new Line { Id = v.Id, S = Score.Of(v.Id), P = v.Id == Room.MyId ? Profiles.Mine : Profiles.Of(v.Id), Place = Versus.PlaceOf(v.Id) });
            }
            else
            {
                // Outside a race the rows are ourselves plus every fresh player in the same scene.
                rows.Add(new Line { Id = Room.MyId, S = Mine, P = Profiles.Mine });
                foreach (KeyValuePair<int, Stats> q in others)
                    if (q.Key != Room.MyId && q.Value.Fresh && q.Value.Scene == scene)
                        rows.Add(new Line { Id = q.Key, S = q.Value, P = Profiles.Of(q.Key) });
                for (int i = 0; i < rows.Count; i++)
                {
                    Line l = rows[i];
                    l.Place = versus ? Versus.PlaceOf(l.Id) : 0;
                    rows[i] = l;
                }
                // In versus with different places, rows sort by place ascending, and unplaced rows
                // (0 or less) count as 99 so they go last. Otherwise they sort by style descending
                // with ties broken by kills, so styles 5000 and 5000 with kills 12 and 9 put 12
                // first.
                rows.Sort((a, b) => versus && a.Place != b.Place ? (a.Place <= 0 ? 99 : a.Place).CompareTo(b.Place <= 0 ? 99 : b.Place)
                    : b.S.Style == a.S.Style ? b.S.Kills.CompareTo(a.S.Kills) : b.S.Style.CompareTo(a.S.Style));
            }

            StringBuilder key = new StringBuilder();
            foreach (Line l in rows)
            {
                Versus.Run rr = Versus.Of(l.Id);
                key.Append(rr.Done).Append(rr.Points).Append(rr.Levels).Append((int)rr.LayerSeconds).Append(rr.Scene);
                key.Append(l.Id).Append(':').Append(l.S.Kills).Append(',').Append(l.S.Style).Append(',').Append(l.S.Deaths).Append(',').Append(l.S.Revives).Append(',').Append(l.S.Best).Append(',').Append(l.S.Wave).Append(',').Append(l.Place).Append(',').Append(l.P.State).Append(',').Append((int)l.P.Seconds).Append(';');
            }
            // Mode and placement are part of the key, so toggling either forces a redraw.
            key.Append(versus).Append(atEnd);
            if (key.ToString() == shownKey) return;
            shownKey = key.ToString();

            title.text = !versus ? "-- " + Typing.Escape(Torrara.Party.LevelName(scene).ToUpperInvariant()) + " --"
                : endless ? "-- VERSUS: LAST ONE STANDING --"
                : whole ? "-- VERSUS: " + Versus.LayerName(Versus.Mine.Layer) + " --"
                : "-- VERSUS: " + (byScore ? "SCORE" : "RACE") + " --";
            // Column titles change with the mode: plain levels, race, score race, whole layer or
            // endless.
            string c2 = whole ? "LEVEL" : "KILLS";
            string c3 = versus ? (endless ? "WAVE" : "TIME") : "DEATHS";
            string c4 = race && Versus.ByScore ? "RANK" : versus ? "DEATHS" : "REVIVES";
            header.text = Col("PLAYER", 30f) + Col(c2, ColX[0]) + Col("STYLE", ColX[1]) + Col(c3, ColX[2]) + Col(c4, ColX[3]) + Col("BEST", ColX[4]);

            // Old rows are removed and every row is recreated from scratch.
            Ui.Clear(rowsArea);
            float y = 0f;
            foreach (Line l in rows)
            {
                RectTransform r = Ui.Rect(rowsArea, "Row", 0f, y, W, RowH);
                bool me = l.Id == Room.MyId;
                if (me) Ui.Image(r, null, new Color(1f, 1f, 1f, 0.07f), 12f, 2f, W - 24f, RowH - 4f);
                Ui.Image(r, null, l.P.Color, 18f, 8f, 5f, 30f);

                string who = Typing.Escape(me ? Profiles.Mine.SteamName : Profiles.NameOf(l.Id));
                string place = versus && l.Place > 0 ? "<color=#FFD02E>" + Score.Ordinal(l.Place) + "</color>  " : "";
                string gone = versus & endless && l.P.State == Profiles.StateDead ? " <color=#E05040>OUT</color>" : "";
                Ui.Text(r, place + who + gone, 24f, Color.white, TextAlignmentOptions.Left, 34f, 0f, ColX[0] - 44f, RowH);

                Versus.Run vr = Versus.Of(l.Id);
                string a = whole ? Typing.Escape(LevelShort(vr.Scene)) : l.S.Kills.ToString();
                // Over a whole layer, the current level's style is added until that level is done.
                // The time below follows the same rule.
                int style = whole ? vr.LayerStyle + (vr.Done ? 0 : vr.Style) : race ? vr.Style : l.S.Style;
                Ui.Text(r, a, 24f, Color.white, TextAlignmentOptions.Left, ColX[0], 0f, 90f, RowH);
                Ui.Text(r, style.ToString("N0"), 24f, Ui.Yellow, TextAlignmentOptions.Left, ColX[1], 0f, 120f, RowH);
                float sec = whole ? vr.LayerSeconds + (vr.Done ? 0f : vr.Seconds) : race ? vr.Seconds : l.P.Seconds;
                bool gotThere = (whole ? vr.LayerDone : vr.Done);
                string b = !versus ? l.S.Deaths.ToString()
                    : endless ? l.S.Wave.ToString()
                    : gotThere ? PartyHud.Clock(sec) : "<color=#888888>" + PartyHud.Clock(sec) + "</color>";
                Ui.Text(r, b, 22f, Color.white, TextAlignmentOptions.Left, ColX[2], 0f, 100f, RowH).overflowMode = TextOverflowModes.Overflow;
                string c;
                if (race && Versus.ByScore)
                {
                    // The whole-layer rank comes from the average points per level: 900 points
                    // over 3 levels gives RankOf(300). With no levels it shows "-".
                    string rr = whole ? vr.Levels > 0 ? Versus.RankOf(Mathf.RoundToInt((float)vr.LayerPoints / vr.Levels)) : "-" : vr.Rank;
                    c = "<color=#" + Ui.Hex(Versus.RankColor(rr)) + ">" + rr + "</color>";
                }
                else c = versus ? l.S.Deaths.ToString() : l.S.Revives.ToString();
                Ui.Text(r, c, 24f, Color.white, TextAlignmentOptions.Left, ColX[3], 0f, 90f, RowH);

                // The game's own rank sprite is used when one exists; otherwise the red letter is
                // shown.
                Sprite sprite = Score.RankSprite(l.S.Best);
                if (sprite != null) Ui.Image(r, sprite, Color.white, ColX[4] - 2f, 3f, 40f, 40f).preserveAspect = true;
                else Ui.Text(r, Score.RankLetter(l.S.Best), 24f, Ui.Red, TextAlignmentOptions.Left, ColX[4], 0f, 80f, RowH);
                y += RowH;
            }

            // Height is Top plus the rows plus a margin, so 3 rows give 104 + 138 + 18 = 260.
            panel.sizeDelta = new Vector2(W, Top + y + 18f);
            Ui.Refont(panel);
        }

        /// <summary>
        /// Uses the TextMeshPro pos tag, so Col("STYLE", 400) gives "&lt;pos=400&gt;STYLE" and
        /// places the text at x 400.
        /// </summary>
        private static string Col(string text, float x) => string.Format("<pos={0:0}>{1}", x, text);

        /// <summary>
        /// "Level 1-2" gives "1-2". Any other scene name, or an empty one, gives "-".
        /// </summary>
        private static string LevelShort(string scene) =>
            string.IsNullOrEmpty(scene) || !scene.StartsWith("Level ", System.StringComparison.Ordinal) ? "-" : scene.Substring(6);
    }
}
