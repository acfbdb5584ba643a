/*
 * Drives the versus-mode overlay: a single fading toast and a result card listing every run.
 * Finished, Note and Toast put text on the toast. Result, GrindResult, Note and LevelStarted only
 * record state and clear shownKey, so the next refresh redraws. Frame runs every frame: it builds
 * the canvas lazily through Make, fades the toast, and shows the card when CardWanted says so.
 * While the card is up, Frame calls Fill at most four times a second, and Fill compares a key
 * built from the standings so it skips rebuilding rows when nothing visible changed.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Torrara;

// Versus mode's overlay: a toast when someone finishes, and a result card with the standings once your own run is done.
internal static class VersusHud
{
    private const float CardW = 900f;
    private const float ToastW = 760f;
    private const float RowH = 44f;

    // Every value in a row sits under its heading.
    private const float ColX = 420f;
    /// <summary>
    /// Spacing between value columns, so the three columns start at x 420, 580 and 740 in both the
    /// heading line and every row.
    /// </summary>
    private const float ColStep = 160f;

    private static Canvas canvas;

    private static RectTransform toast, card, rows;

    private static CanvasGroup toastGroup;
    private static Image toastStrip;
    private static TextMeshProUGUI toastText, cardMode, cardPlace, cardTitle, cardSub, cardHead;

    /// <summary>
    /// Starts far in the past, so Frame's fade value comes out negative and clamps to 0, keeping
    /// the toast hidden until one is posted.
    /// </summary>
    private static float toastUntil = -100f;

    /// <summary>
    /// 0 means no result yet, and Fill never treats the card as decided while it is 0.
    /// </summary>
    private static int resultFor;           // the winner of the last result
    private static string note = "";        // a line shown on the card for a few seconds
    private static float noteUntil = -100f;
    private static bool resultLayer;        // it was a whole-layer win that put the card up
    private static bool wasDone;            // last frame's

    /// <summary>
    /// Time of the last Fill call, used by Frame to throttle refreshes to one per 0.25 s.
    /// </summary>
    private static float builtAt = -100f;
    /// <summary>
    /// The change key Fill last drew from; setting it to "" forces the next Fill to rebuild even if
    /// the standings match.
    /// </summary>
    private static string shownKey = "";
    private static int grindWinner;         // a grind win is known at a given moment, not in the standings
    private static string grindHow = "";

    // A toast for anyone finishing, with their place and time.
    public static void Finished(int id, int place, float seconds)
    {
        // A place of 0 or below adds no ordinal, leaving just the name, "FINISHED" and the time.
        string ord = place > 0 ? " " + Score.Ordinal(place) : "";
        Toast(Profiles.Of(id).Color, "<color=#" + Ui.Hex(Profiles.Of(id).Color) + ">" +
                                     Typing.Escape(Profiles.NameOf(id).ToUpperInvariant()) + "</color>" + "  FINISHED" + ord +
                                     "  ·  " + PartyHud.Clock(seconds));
    }

    /// <summary>
    /// Storing layer lets Fill accept the result only when it matches the current mode (whole-layer
    /// or per-level), so a stale result from the other scope never shows as a win.
    /// </summary>
    public static void Result(int id, bool layer)
    {
        resultFor = id;
        resultLayer = layer;
        shownKey = "";
        Ui.ClickSound();
    }

    public static void GrindResult(int id, string how)
    {
        grindWinner = id;
        // A null description is stored as "", so the later ToUpperInvariant call cannot fail.
        grindHow = how ?? "";
        shownKey = "";
        Ui.ClickSound();
    }

    /// <summary>
    /// The note lives on the card for 3.5 s; when the card isn't wanted it is also sent as a white
    /// toast, so the line is seen either way.
    /// </summary>
    public static void Note(string line)
    {
        note = line;
        noteUntil = Time.unscaledTime + 3.5f;
        shownKey = "";
        if (!CardWanted()) Toast(Color.white, line);
        Ui.ClickSound();
    }

    // One toast at a time: a new one replaces the last.
    public static void Toast(Color strip, string line)
    {
        Make();
        toastStrip.color = strip;
        toastText.text = line;
        // The toast stays fully visible for 3.6 s, then Frame fades it out over the final 0.4 s.
        toastUntil = Time.unscaledTime + 4f;
        Ui.Refont(toast);
    }

    /// <summary>
    /// Grind shows the card once a winner is known or our own player is dead; other modes wait for
    /// our level to be done, or the whole layer in whole-layer mode.
    /// </summary>
    private static bool CardWanted()
    {
        if (!Versus.On) return false;
        if (Versus.Grind) return grindWinner != 0 || Profiles.Mine.State == Profiles.StateDead;
        return Versus.WholeLayer ? Versus.Mine.LayerDone : Versus.Mine.Done;
    }

    public static void Frame()
    {
        if (!Versus.On) { Hide(); return; }

        bool done = Versus.Mine.Done;
        // Fires only on the frame Done turns true, and only mid-layer in whole-layer mode;
        // finishing a single level there doesn't bring up the card, so this toast stands in for
        // it.
        if (done && !wasDone && Versus.WholeLayer && !Versus.Mine.LayerDone)
            Toast(Profiles.Mine.Color, "YOU FINISHED " + Typing.Escape(Party.LevelName(Versus.Mine.Scene).ToUpperInvariant()) +
                                       "  ·  LAYER " + PartyHud.Clock(Versus.Mine.LayerSeconds));
        wasDone = done;

        Make();

        float now = Time.unscaledTime;
        // Remaining toast time scaled to the 0.4 s fade, e.g. 0.2 s left gives alpha 0.5, and an
        // expired toast gives 0, which also deactivates it.
        float k = Mathf.Clamp01((toastUntil - now) / 0.4f);
        toast.gameObject.SetActive(k > 0);
        toastGroup.alpha = k;

        bool want = CardWanted();
        // Turning the card on or off clears the key, so a newly shown card is filled at once
        // instead of keeping old rows.
        if (card.gameObject.activeSelf != want) { card.gameObject.SetActive(want); shownKey = ""; }
        // Re-read the live numbers about four times a second: points are added as you kill, and a finisher's row should come alive without waiting for the next event.
        if (want && now - builtAt > 0.25f) { builtAt = now; Fill(); }
    }

    /// <summary>
    /// Resets every result, note and edge flag so nothing from the previous level carries over.
    /// </summary>
    public static void LevelStarted()
    {
        resultFor = grindWinner = 0;
        grindHow = note = "";
        noteUntil = -100f;
        wasDone = false;
        shownKey = "";
    }

    // Hidden outside the mode.
    public static void Hide()
    {
        if (canvas != null && canvas.gameObject.activeSelf) canvas.gameObject.SetActive(false);
    }

    // Built once, then only shown or hidden.
    private static void Make()
    {
        if (canvas == null) Build();
        if (!canvas.gameObject.activeSelf) canvas.gameObject.SetActive(true);
    }

    private static void Build()
    {
        canvas = Ui.Canvas("Torrara versus", 31, true);

        toast = Ui.Rect(canvas.transform, "Finished", 0f, 0f, ToastW, 56f);
        // Anchored and pivoted at the top centre, so the negative y offsets measure down from the
        // top edge of the screen.
        toast.anchorMin = toast.anchorMax = toast.pivot = new Vector2(0.5f, 1f);
        toast.anchoredPosition = new Vector2(0f, -110f);
        toastGroup = toast.gameObject.AddComponent<CanvasGroup>();
        Ui.Picture(Ui.Fill(toast, "Back", 0f), Ui.ChamFill, new Color(0f, 0f, 0f, 0.66f));
        toastStrip = Ui.Image(toast, null, Color.white, 16f, 14f, 6f, 28f); // this finisher's identity
        toastText = Ui.Text(toast, "", 28f, Color.white, TextAlignmentOptions.MidlineLeft, 34f, 0f, ToastW - 50f, 56f);
        toast.gameObject.SetActive(false);

        card = Ui.Rect(canvas.transform, "Result", 0f, 0f, CardW, 200f);
        card.anchorMin = card.anchorMax = card.pivot = new Vector2(0.5f, 1f);
        card.anchoredPosition = new Vector2(0f, -90f);
        Ui.Picture(Ui.Fill(card, "Back", 0f), null, new Color(0f, 0f, 0f, 0.8f));
        Ui.Sliced(Ui.Picture(Ui.Fill(card, "Frame", 0f), Ui.BoxLine, Color.white), 3f);

        Ui.Text(card, "VERSUS", 22f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 28f, 16f, 300f, 28f);
        cardMode = Ui.Text(card, "", 22f, Ui.Grey, TextAlignmentOptions.MidlineRight, CardW - 428f, 16f, 400f, 28f);
        cardPlace = Ui.Text(card, "", 88f, Color.white, TextAlignmentOptions.TopLeft, 28f, 40f, 260f, 100f);
        cardPlace.overflowMode = TextOverflowModes.Overflow;
        cardTitle = Ui.Text(card, "", 40f, Color.white, TextAlignmentOptions.MidlineLeft, 250f, 56f, CardW - 280f, 48f);
        cardSub = Ui.Text(card, "", 18f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 250f, 104f, CardW - 280f, 26f);
        cardHead = Ui.Text(card, "", 18f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 0f, 150f, CardW, 26f);
        cardHead.overflowMode = TextOverflowModes.Overflow;
        Ui.Line(card, Color.white, 24f, 180f, CardW - 48f, 2f);

        // The row container starts just under the divider drawn at y 180; rows are stacked into it
        // from y 0 downward.
        rows = Ui.Rect(card, "Rows", 0f, 188f, CardW, 0f);

        // Hidden only once everything's built.
        card.gameObject.SetActive(false);
        Ui.Refont(canvas.transform);
    }

    /// <summary>
    /// Places text with a TextMeshPro pos tag, e.g. Col("WAVE", 420) gives "&lt;pos=420&gt;WAVE",
    /// so headings line up with row columns.
    /// </summary>
    private static string Col(string text, float x) => string.Format("<pos={0:0}>{1}", x, text);

    // Rebuilt from the standings; in grind the rows are ordered by place.
    private static void Fill()
    {
        bool grind = Versus.Grind;
        bool whole = Versus.WholeLayer && !grind;
        bool byScore = Versus.ByScore;
        List<Versus.Run> runs = grind ? Versus.InLevel() : Versus.Standings();
        // Runs without a place (0 or below) are sorted as 99, so they fall after every placed run.
        if (grind) runs.Sort((a, b) =>
        {
            int pa = Versus.PlaceOf(a.Id), pb = Versus.PlaceOf(b.Id);
            return (pa <= 0 ? 99 : pa).CompareTo(pb <= 0 ? 99 : pb);
        });

        int win = grind ? grindWinner : resultFor;
        bool ready = win != 0 && (grind || resultLayer == whole);
        // This local shadows the field and goes empty once the note's 3.5 s have passed.
        string note = Time.unscaledTime < noteUntil ? VersusHud.note : "";

        // Only rebuild when what's displayed has changed.
        var key = new System.Text.StringBuilder();
        foreach (var r in runs)
        {
            // Style is divided by 10 and seconds kept to tenths before comparing, e.g. 12.34 s
            // becomes 123, so tiny changes don't trigger a rebuild.
            key.Append(r.Id).Append(r.Done).Append(r.LayerDone).Append(r.Points).Append(r.Style / 10)
                .Append((int)(r.Seconds * 10f)).Append(r.Levels).Append(Score.Of(r.Id).Wave).Append(';');
        }
        key.Append(win).Append(ready).Append(note);
        if (key.ToString() == shownKey) return;
        shownKey = key.ToString();

        cardMode.text = grind ? "LAST ONE STANDING"
                              : (byScore ? "SCORE" : "TIME") + "  ·  " + (whole ? "WHOLE LAYER" : "EACH LEVEL");

        int mine = 0;
        // Our place is the grind place, or our 1-based position in the list as returned; it stays
        // 0 if we aren't in the list.
        for (int i = 0; i < runs.Count; i++)
            if (runs[i].Id == Room.MyId) mine = grind ? Versus.PlaceOf(Room.MyId) : i + 1;

        var me = Versus.Mine;
        var waiting = new List<int>();
        foreach (var r in runs)
            if (r.Id != Room.MyId && !(grind ? Profiles.Of(r.Id).State == Profiles.StateDead : whole ? r.LayerDone : r.Done)) waiting.Add(r.Id);

        string unit = Versus.LayerName(me.Layer);

        if (ready)
        {
            bool mineWin = win == Room.MyId;
            // A non-winner is shown at least 2nd, e.g. mine 0 or 1 while someone else won both
            // display "2ND".
            cardPlace.text = Score.Ordinal(mineWin ? 1 : Mathf.Max(mine, 2));
            cardPlace.color = mineWin ? Ui.Yellow : Color.white;
            Color wc = Profiles.Of(win).Color;
            string after = whole ? " " + unit : "";
            cardTitle.text = mineWin ? "YOU WIN" + after
                                       : "<color=#" + Ui.Hex(wc) + ">" + Typing.Escape(Profiles.NameOf(win).ToUpperInvariant()) + "</color>" + " WINS" + after;
            cardTitle.color = mineWin ? Ui.Yellow : Color.white;
            if (grind)
                cardSub.text = grindHow.ToUpperInvariant();
            else if (whole)
                cardSub.text = unit + ", " + me.Levels + " LEVELS  ·  YOUR TOTAL " + PartyHud.Clock(me.LayerSeconds);
            else if (byScore)
                cardSub.text = "BEST RANK, THEN STYLE, THEN TIME";
            else
            {
                Versus.Run w = Versus.Of(win);
                // The gap appears only when both runs are done and never goes below zero, e.g.
                // 61.2 s against 59.95 s reads "1.250 S BEHIND".
                cardSub.text = mineWin ? "FIRST TO FINISH"
                             : me.Done && w.Done ? string.Format("{0:0.000} S BEHIND", Mathf.Max(0f, me.Seconds - w.Seconds))
                             : "FIRST TO FINISH";
            }
        }
        else
        {
            cardPlace.text = grind ? "OUT" : mine > 0 ? Score.Ordinal(mine) : "...";
            cardPlace.color = Color.white;
            cardTitle.text = grind ? "YOU'RE OUT"
                           : whole ? "YOU FINISHED THE LAYER" : "YOU FINISHED";
            cardTitle.color = Color.white;
            cardSub.text = waiting.Count > 0 ? "WAITING FOR " + Names(waiting) + " TO FINISH" : "";
        }
        // An active note replaces whatever subtitle the branches above chose.
        if (note.Length > 0) cardSub.text = note;

        // "RANK" for versus, "WAVE" for grind, "LEVELS" for whole-layer: the headings follow the mode.
        string[] heads = grind ? new[] { "WAVE", "STYLE", "TIME" }
                       : whole ? new[] { "LEVELS", "STYLE", "TOTAL TIME" }
                                : new[] { "RANK", "STYLE", "TIME" };
        cardHead.text = Col(heads[0], ColX) + Col(heads[1], ColX + ColStep) + Col(heads[2], ColX + 2 * ColStep);

        // Rows are destroyed and recreated on every rebuild, with y growing by RowH for each.
        Ui.Clear(rows);
        float y = 0f;
        for (int i = 0; i < runs.Count; i++)
        {
            Versus.Run r = runs[i];
            bool mineRow = r.Id == Room.MyId;
            // In grind the winner counts as finished even though their state never reaches StateDead.
            bool rdone = grind ? Profiles.Of(r.Id).State == Profiles.StateDead || r.Id == grindWinner
                       : whole ? r.LayerDone : r.Done;
            // Outside grind only finished runs get a place, from their list position; unfinished
            // runs show "..." instead.
            int place = grind ? Versus.PlaceOf(r.Id) : rdone ? i + 1 : 0;

            RectTransform row = Ui.Rect(rows, "Row", 0f, y, CardW, RowH);
            // A faint band behind our own row marks it.
            if (mineRow) Ui.Image(row, null, new Color(1f, 1f, 1f, 0.07f), 16f, 2f, CardW - 32f, RowH - 4f);
            Ui.Image(row, null, Profiles.Of(r.Id).Color, 24f, 9f, 5f, RowH - 18f);
            Ui.Text(row, place > 0 ? Score.Ordinal(place) : "...", 24f, place == 1 ? Ui.Yellow : Color.white,
                    TextAlignmentOptions.MidlineLeft, 40f, 0f, RowH + 26f, RowH);

            string rn = mineRow ? Profiles.Mine.SteamName : Profiles.NameOf(r.Id);
            Ui.Text(row, Typing.Escape(rn), 24f, Color.white, TextAlignmentOptions.MidlineLeft, 110f, 0f, 300f, RowH);

            string rank, style, time; Color rc = Color.white;
            if (grind)
            {
                rank = Score.Of(r.Id).Wave.ToString();
                style = Score.Of(r.Id).Style.ToString("N0");
                time = PartyHud.Clock(mineRow ? Profiles.Mine.Seconds : Profiles.Of(r.Id).Seconds);
            }
            else if (whole)
            {
                rank = r.Levels.ToString();
                // Adds the current level's style and time to the layer totals only while that
                // level isn't done; once it is done, only the layer totals are shown.
                style = (r.LayerStyle + (r.Done ? 0 : r.Style)).ToString("N0");
                time = PartyHud.Clock(r.LayerSeconds + (r.Done ? 0f : r.Seconds));
            }
            else
            {
                rank = r.Done ? r.Rank : "-";
                rc = r.Done ? Versus.RankColor(r.Rank) : Ui.Grey;
                style = r.Style.ToString("N0");
                time = PartyHud.Clock(r.Seconds);
            }
            Ui.Text(row, rank, 24f, rc, TextAlignmentOptions.MidlineLeft, ColX, 0f, 150f, RowH);
            Ui.Text(row, style, 24f, Ui.Yellow, TextAlignmentOptions.MidlineLeft, ColX + ColStep, 0f, 150f, RowH);
            Ui.Text(row, time, 24f, rdone ? Color.white : Ui.Grey, TextAlignmentOptions.MidlineLeft, ColX + 2 * ColStep, 0f, 200f, RowH);
            y += RowH;
        }

        // Height is 188 for the header plus the rows plus 16 of padding, e.g. three rows give 188
        // + 132 + 16 = 336.
        card.sizeDelta = new Vector2(CardW, 188f + y + 16f);
        Ui.Refont(card);
    }

    private static string Names(List<int> ids)
    {
        var n = new List<string>();
        foreach (int id in ids) n.Add(Profiles.NameOf(id).ToUpperInvariant());
        // Names are joined first and the whole list is escaped in a single call.
        return Typing.Escape(string.Join(", ", n));
    }
}
