/*
 * Shows a main-menu page listing saved replays that a search text can narrow, each row showing a
 * screenshot, ranks and stats, with buttons to play, delete, or expand a detailed case file. Show
 * builds the canvas on first use and marks the list for a rebuild. Frame runs every frame while
 * the main menu is up: it copies search typing into the filter, re-reads Replay.List every three
 * seconds and calls Refresh, which rebuilds the rows only when the filter, the open row or the
 * matching files change. All state is static and shared: expanded and grow pick the open case file
 * and its grow animation, pictures caches screenshots per file, and armedFile and armedAt track a
 * pending two-click delete.
 */
namespace Torrara
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using TMPro;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UI;

    // The replay library on the main menu: a searchable list of saved replays, each row opening into its case file.
    internal static class Replays
    {
        /// <summary>
        /// Layout sizes in canvas units. RowW is the width of the search box and the empty-list
        /// text, and HeadH is the height of a closed row. A row with its case file open is HeadH +
        /// CaseH = 417 tall.
        /// </summary>
        private const float RowW = 1200f;
        private const float HeadH = 112f;
        private const float CaseH = 305f;
        /// <summary>
        /// Detail columns stack lines LineStep apart, starting FirstLine below their heading, so
        /// line n sits at y + 22 + n * 18.
        /// </summary>
        private const float LineStep = 18f;
        private const float FirstLine = 22f;

        /// <summary>
        /// Owner tokens handed to Typing.Begin. Comparing Typing.Owner with them tells whether the
        /// search box or the tag box holds the keyboard.
        /// </summary>
        private static readonly object searchOwner = new object();
        private static readonly object tagOwner = new object();
        private static Canvas canvas;
        private static RectTransform page;
        private static RectTransform list;
        private static TextMeshProUGUI empty;
        private static string filter = "";
        /// <summary>
        /// shownKey records the filter, open file and listed files of the last rebuild, and
        /// clearing it forces Refresh to rebuild. expanded is the file whose case file is open, or
        /// empty. grow names the file whose case file should animate open at the next rebuild.
        /// </summary>
        private static string shownKey = "";
        private static string expanded = "";
        private static string grow = "";
        private static UiButton search;
        /// <summary>
        /// A horizontal black gradient built once in Build and laid over the right half of every
        /// row picture.
        /// </summary>
        private static Texture2D fade;
        private static List<Replay.Info> infos = new List<Replay.Info>();
        /// <summary>
        /// Screenshots loaded per replay file, kept across rebuilds. A missing or unreadable
        /// picture is stored as null, so the disk is not tried again for that file.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Pulse textures made for open case files. Refresh destroys them before each rebuild
        /// because the rows showing them are cleared.
        /// </summary>
        private static readonly List<Texture2D> pulses = new List<Texture2D>();
        /// <summary>
        /// Labels collected during a rebuild so their outline can be set after the list has been
        /// refonted.
        /// </summary>
        private static readonly List<TextMeshProUGUI> outlined = new List<TextMeshProUGUI>();
        /// <summary>
        /// The tag button of the currently open case file and the replay it edits. Frame refreshes
        /// the button's text through TagButtonText.
        /// </summary>
        private static UiButton tagButton;
        private static Replay.Info tagFor;
        /// <summary>
        /// Time of the last Replay.List call. The value -100 makes the next Frame list at once,
        /// since the gap is then over three seconds.
        /// </summary>
        private static float listedAt = -100f;
        /// <summary>
        /// Set by Show so the next rebuild plays the entrance ease, then cleared.
        /// </summary>
        private static bool revealNext;
        /// <summary>
        /// File whose delete X was clicked once, and the unscaled time of that click. A second
        /// click on the same file within three seconds deletes it.
        /// </summary>
        internal static string armedFile = "";
        internal static float armedAt = -100f;

        /// <summary>
        /// Weapon-time bar colours, indexed by a replay's WeaponColors entry after clamping it to
        /// 0..3.
        /// </summary>
        private static readonly Color[] VariantColors =
        {
            new Color(0.25f, 0.65f, 1f),
            new Color(0.3f, 0.95f, 0.3f),
            new Color(1f, 0.25f, 0.2f),
            new Color(1f, 0.8f, 0.2f),
        };

        public static bool Open => canvas != null && canvas.gameObject.activeSelf;

        /// <summary>
        /// Builds the page on first use, hides the party menu and shows the library. Clearing
        /// shownKey and setting listedAt to -100 make the next Frame list again and rebuild, and
        /// revealNext plays the entrance on that rebuild.
        /// </summary>
        public static void Show()
        {
            try
            {
                if (canvas == null)
                {
                    Build();
                }

                Ui.Refont(canvas.transform);
                PartyMenu.HideMenu(true);
                canvas.gameObject.SetActive(true);
                revealNext = true;
                shownKey = "";
                listedAt = -100f;
                Plugin.Log.LogInfo("replays: opened");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("replays: couldn't open (" + e + ")");
                // On any failure the page is hidden again, and Close also brings the party menu
                // back.
                Close();
            }
        }

        /// <summary>
        /// Close is the user-facing exit: it hides the page and restores the party menu.
        /// CloseQuietly only hides and releases typing.
        /// </summary>
        public static void Close()
        {
            CloseQuietly();
            PartyMenu.ShowMenu();
        }

        public static void CloseQuietly()
        {
            // Only typing owned by the search or tag box is ended, so typing that belongs to
            // anything else is left running.
            if (Typing.Owner == searchOwner || Typing.Owner == tagOwner)
            {
                Typing.End();
            }

            if (canvas != null)
            {
                canvas.gameObject.SetActive(false);
            }
        }

        public static void Frame(bool mainMenu)
        {
            if (!Open)
            {
                return;
            }

            // Leaving the main menu - a level loaded - closes the library too: whatever was behind it is gone.
            if (!mainMenu)
            {
                CloseQuietly();
                return;
            }

            Keyboard keyboard = Keyboard.current;
            // Escape is ignored while typing is active and on the frame typing ended, so a press
            // that finishes typing does not also close the library.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame && !Typing.Active && Typing.EndedFrame != Time.frameCount)
            {
                Close();
                return;
            }

            // Cursor visibility and lock are forced every frame while the library is open.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            // While the search box holds the keyboard, the filter follows the typed text live.
            // Otherwise the box shows the escaped filter, or a grey placeholder when the filter is
            // empty.
            if (Typing.Owner == searchOwner)
            {
                filter = Typing.Text;
                search.Set(Typing.ShownIn(search.Text, "", "SEARCH..."));
            }
            else
            {
                search.Set(filter.Length > 0 ? Typing.Escape(filter) : "<color=#666666><i>SEARCH...</i></color>");
            }

            TagButtonText();

            // The library is listed again every few seconds, and the list rebuilds only when something changed.
            if (Time.unscaledTime - listedAt > 3f)
            {
                listedAt = Time.unscaledTime;
                infos = Replay.List();
            }

            // Refresh runs every frame but is cheap when nothing changed, because it returns early
            // once its key matches shownKey.
            Refresh();
        }

        // ---- building ----

        private static void Build()
        {
            // Creates the canvas, the back button, title, search button, scroll list and
            // empty-state text, plus the shared fade texture. The canvas is left hidden for Show
            // to switch on.
            canvas = Ui.Canvas("Torrara replays", 60, false);

            page = Ui.Fill(canvas.transform, "Page", 0f);
            Ui.Button(page, "<  BACK", 18f, Close, 390f, 110f, 120f, 34f, TextAlignmentOptions.MidlineLeft, true, 2.2f);

            // The title, in red like the menu's own headings.
            Ui.Text(page, "REPLAYS", 30f, Ui.Red, TextAlignmentOptions.Center, 760f, 108f, 400f, 36f);

            // Search sits above the entries, between the back button and the list.
            search = Ui.Button(page, "", 16f, () =>
            {
                if (Typing.Owner != searchOwner)
                {
                    // Typing starts from the current filter, with 40 passed as the length
                    // argument. Its callback writes the text back into filter.
                    Typing.Begin(searchOwner, 40, text => filter = text, filter);
                }
            }, 360f, 164f, RowW, 30f, TextAlignmentOptions.MidlineLeft, true, 2.2f);

            list = Ui.Scroll(page, 360f, 206f, 1214f, 770f, 10f, out _);
            empty = Ui.Text(page, "", 20f, Ui.Grey, TextAlignmentOptions.Center, 360f, 520f, RowW, 80f);

            // A left-to-right fade, melting out the pictures' right edge.
            fade = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            // Clamp keeps the edge pixels from wrapping onto the opposite side when the texture is
            // stretched.
            fade.wrapMode = TextureWrapMode.Clamp;
            for (int x = 0; x < 64; x++)
            {
                // Alpha rises smoothly from 0 at x = 0 to 1 at x = 63, so the black covers the
                // picture more and more toward its right edge.
                fade.SetPixel(x, 0, new Color(0f, 0f, 0f, Mathf.SmoothStep(0f, 1f, x / 63f)));
            }

            fade.Apply();

            canvas.gameObject.SetActive(false);
        }

        // Everything a replay can be searched by: its level and players, its difficulty, its rank, the facts of the run,
        // its marks' labels and the tags the player typed themselves.
        private static string Tags(Replay.Info i)
        {
            // Builds one string per replay for Refresh to search with a plain substring test.
            StringBuilder s = new StringBuilder();
            s.Append(i.Level).Append(' ').Append(string.Join(" ", i.Players)).Append(' ').Append(i.Difficulty);
            if (!string.IsNullOrEmpty(i.Rank))
            {
                // A rank of S adds " S RANK S-RANK", so searching for S, S RANK or S-RANK all find
                // the run.
                s.Append(' ').Append(i.Rank).Append(" RANK ").Append(i.Rank).Append("-RANK");
            }

            s.Append(i.TookDamage ? " DAMAGE TAKEN" : " NO DAMAGE");
            s.Append(i.MajorUsed ? " MAJOR ASSISTS" : " NO MAJOR ASSISTS");
            s.Append(i.Finished ? " FINISHED" : " UNFINISHED");
            s.Append(i.Players.Length > 1 ? " MULTIPLAYER CO-OP" : " SOLO");
            if (i.Restarts == 0)
            {
                s.Append(" NO RESTARTS");
            }

            if (i.SecretsTotal > 0 && i.SecretsFound >= i.SecretsTotal)
            {
                s.Append(" ALL SECRETS");
            }

            foreach (string label in i.MarkLabels)
            {
                s.Append(' ').Append(label);
            }

            s.Append(' ').Append(i.UserTags ?? "");
            // Uppercased so the comparison with the uppercased filter ignores case.
            return s.ToString().ToUpperInvariant();
        }

        private static void Refresh()
        {
            List<Replay.Info> shown = new List<Replay.Info>();
            // The whole trimmed filter is matched as one substring, not as separate words. For
            // example, "NO DAMAGE" matches, but "DAMAGE SOLO" matches only if those words happen
            // to sit side by side in Tags.
            string words = filter.Trim().ToUpperInvariant();
            foreach (Replay.Info i in infos)
            {
                if (words.Length == 0 || Tags(i).Contains(words))
                {
                    shown.Add(i);
                }
            }

            // The key joins the filter, the open file and each shown file in order, for example
            // "S|a|a|b". A change in any of these rebuilds the list. A change inside a replay's
            // info alone leaves the key unchanged, which is why SaveTags clears shownKey itself.
            StringBuilder key = new StringBuilder(words).Append('|').Append(expanded);
            foreach (Replay.Info i in shown)
            {
                key.Append('|').Append(i.File);
            }

            if (key.ToString() == shownKey)
            {
                return;
            }

            shownKey = key.ToString();

            // Old rows are cleared and their pulse textures destroyed before new ones are made, so
            // textures do not pile up across rebuilds.
            Ui.Clear(list);
            foreach (Texture2D t in pulses)
            {
                UnityEngine.Object.Destroy(t);
            }

            pulses.Clear();
            outlined.Clear();
            // Three cases: no text when rows exist, NOTHING MATCHES when replays exist but the
            // filter hides them all, and a how-to hint when there are no replays at all.
            empty.text = shown.Count > 0
                ? ""
                : infos.Count > 0
                    ? "NOTHING MATCHES"
                    : "NO REPLAYS YET\n<size=14><color=#777777>A REPLAY IS SAVED AT A LEVEL'S END, OR FROM ESC > " + Brand.Name + " > REPLAY</color></size>";

            foreach (Replay.Info i in shown)
            {
                // A row that throws is logged and skipped, so one bad replay does not stop the
                // others from being listed.
                try
                {
                    Row(i);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("replays: couldn't show " + Path.GetFileName(i.File) + " (" + e.Message + ")");
                }
            }

            Ui.Refont(list);

            // Entrance: a newly opened library eases in - held back until the built rows are laid out,
            // so the eases know where the page and the list rest.
            if (revealNext)
            {
                revealNext = false;
                Canvas.ForceUpdateCanvases();
                Ui.Reveal((RectTransform)canvas.transform, page, list);
            }

            // The outlined labels get their dark halo.
            foreach (TextMeshProUGUI t in outlined)
            {
                // The outline is set only after the Ui.Refont(list) step above, and a failure on
                // one label is ignored.
                try
                {
                    t.outlineWidth = 0.18f;
                    t.outlineColor = new Color32(24, 24, 24, 255);
                }
                catch
                {
                }
            }
        }

        // One replay: its picture filling the top band, a rim around the row (red when open), the campaign and
        // difficulty and then the level, players, length, date and ranks, then PLAY / the delete X / CASE FILE at its
        // right - and, open, the case file below.
        private static void Row(Replay.Info i)
        {
            // Only the row whose file equals expanded is open. Its height becomes HeadH + CaseH =
            // 417 instead of 112.
            bool open = expanded == i.File;
            RectTransform r = Ui.Row(list, open ? HeadH + CaseH : HeadH);

            // The row's dark backing, a touch in from the row's edges.
            Ui.Picture(Ui.Fill(r, "Black", 3f), null, new Color(0.02f, 0.02f, 0.02f, 0.95f));

            // The picture, left, fading out toward its right edge.
            Texture2D picture = Picture(i);
            if (picture != null)
            {
                RectTransform p = Ui.Rect(r, "Picture", 4f, 4f, 820f, 104f);
                RawImage raw = p.gameObject.AddComponent<RawImage>();
                raw.texture = picture;
                raw.raycastTarget = false;
                // Fill the picture frame - cut down the middle, keeping the screenshot's width.
                float uvH = Mathf.Clamp01(picture.width / (float)picture.height / (820f / 104f));
                raw.uvRect = new Rect(0f, (1f - uvH) / 2f, 1f, uvH);

                // The fade covers the picture's right half, from x = 420 to 820.
                RawImage melt = Ui.Rect(p, "Fade", 420f, 0f, 400f, 104f).gameObject.AddComponent<RawImage>();
                melt.texture = fade;
                melt.raycastTarget = false;
            }

            // The rim: red when the case file is open.
            Image line = Ui.Picture(
                Ui.Fill(r, "Line", 0f),
                Ui.SmallLine,
                open ? TorraraPanel.KillRed : Color.white);
            Ui.Sliced(line, 2.5f);

            // The campaign and the difficulty above the level.
            string title = (i.Level ?? "").ToUpperInvariant();
            // A title such as "CAMPAIGN: LEVEL" splits at its first colon. When there is no colon,
            // or the colon is at index 0, the whole title is the level and no campaign is shown.
            int colon = title.IndexOf(':');
            string campaign = colon > 0 ? title.Substring(0, colon).Trim() : "";
            string level = colon > 0 ? title.Substring(colon + 1).Trim() : title;

            float left = 22f;
            if (campaign.Length > 0)
            {
                TextMeshProUGUI camp = Ui.Text(
                    r,
                    Typing.Escape(campaign),
                    19f,
                    TorraraPanel.KillRed,
                    TextAlignmentOptions.MidlineLeft,
                    left,
                    10f,
                    80f,
                    26f);
                outlined.Add(camp);
                // Width is estimated at 12 units per character plus a 12-unit gap. A 6-letter
                // campaign moves the difficulty chip from 22 to 106.
                left += campaign.Length * 12f + 12f;
            }

            if (!string.IsNullOrEmpty(i.Difficulty))
            {
                // The chip's width is estimated at 8.4 units per character plus 22 of padding.
                RectTransform diff = Ui.Rect(r, "Difficulty", left, 13f, i.Difficulty.Length * 8.4f + 22f, 20f);
                Ui.Picture(diff, Ui.SmallFill, new Color(0.33f, 0.33f, 0.37f, 1f));
                Ui.Label(Ui.Fill(diff, "Text", 0f), Typing.Escape(i.Difficulty), 12f, Color.white, TextAlignmentOptions.Midline);
            }

            TextMeshProUGUI lvl = Ui.Text(r, Typing.Escape(level), 33f, Color.white, TextAlignmentOptions.MidlineLeft, 22f, 40f, 560f, 50f);
            outlined.Add(lvl);

            // PLAYERS - and under it the players in a column: the host first, in red, then the rest.
            Ui.Text(r, "PLAYERS:", 13f, Color.white, TextAlignmentOptions.TopLeft, 592f, 26f, 120f, LineStep);
            List<string> lines = new List<string>();
            // At most three players are listed. The first is tinted red only when there are
            // others.
            for (int p = 0; p < i.Players.Length && p < 3; p++)
            {
                string who = Typing.Escape(i.Players[p]);
                lines.Add(p == 0 && i.Players.Length > 1 ? "<color=#" + Ui.Hex(TorraraPanel.KillRed) + ">" + who + "</color>" : who);
            }

            TextMeshProUGUI players = Ui.Text(r, string.Join("\n", lines), 15f, Color.white, TextAlignmentOptions.TopLeft, 592f, 46f, 140f, 62f);
            players.enableWordWrapping = false;
            players.overflowMode = TextOverflowModes.Truncate;  // a long name is cut off at the column's edge

            // Replay length - the clock under its label.
            Ui.Text(r, "REPLAY LENGTH", 13f, Color.white, TextAlignmentOptions.MidlineRight, 690f, 16f, 160f, LineStep);
            Ui.Text(r, Replay.Clock(i.Length), 29f, Color.white, TextAlignmentOptions.MidlineRight, 690f, 32f, 160f, 32f);

            // The save date - month then day.
            Ui.Text(r, "REPLAY DATE", 13f, Color.white, TextAlignmentOptions.MidlineRight, 690f, 64f, 160f, LineStep);
            Ui.Text(
                r,
                i.When.ToString("MMM d", CultureInfo.InvariantCulture).ToUpperInvariant(),
                25f,
                Color.white,
                TextAlignmentOptions.MidlineRight,
                690f,
                80f,
                160f,
                28f);

            // The overall rank.
            string rank = string.IsNullOrEmpty(i.Rank) ? "-" : i.Rank.ToUpperInvariant();

            RectTransform badge = Ui.Rect(r, "Rank", 868f, 22f, 68f, 68f);
            Ui.Picture(badge, Ui.SmallFill, RankColor(rank));
            Ui.Label(Ui.Fill(badge, "Text", 0f), Typing.Escape(rank), 52f, Color.white, TextAlignmentOptions.Midline);

            // The run's ladder ranks on three rows at the right.
            if (i.Finished || i.TimeRank.Length > 0)
            {
                Ranked(r, 952f, 22f, i.TimeRank, "TIME", PartyHud.Clock(i.Seconds));
                Ranked(r, 952f, 48f, i.KillsRank, "KILLS", i.Kills.ToString());
                Ranked(r, 952f, 74f, i.StyleRank, "STYLE", i.Style.ToString("N0"));
            }

            // The buttons - in the kill red.
            UiButton play = Ui.Button(r, "PLAY", 18f, () => ReplayPlayer.Play(i, true), 1060f, 26f, 88f, 36f, TextAlignmentOptions.Center, true, 2.5f);
            play.On = true;
            play.Accent = TorraraPanel.KillRed;
            play.TextOn = Color.white;
            play.Refresh();

            // The delete X takes two clicks: the first arms it.
            UiButton x = null;
            x = Ui.Button(r, "X", 18f, () =>
            {
                // A click within three seconds of arming this same file deletes it. A first click,
                // an expired arm, or an arm on another file makes this file the armed one, which
                // replaces any earlier arm.
                if (armedFile == i.File && Time.unscaledTime - armedAt < 3f)
                {
                    armedFile = "";
                    Replay.Delete(i);
                    listedAt = -100f; // a deletion earns a fresh list now
                }
                else
                {
                    armedFile = i.File;
                    armedAt = Time.unscaledTime;
                    x.On = true;
                    x.Refresh();
                }
            }, 1154f, 26f, 40f, 36f, TextAlignmentOptions.Center, true, 2.5f);
            x.Accent = TorraraPanel.KillRed;
            x.TextOn = Color.white;
            // A rebuild keeps the armed look while the three-second window is still open.
            x.On = armedFile == i.File && Time.unscaledTime - armedAt < 3f;
            x.Refresh();
            r.gameObject.AddComponent<UiDisarm>().Watch(x, i.File);

            // CASE FILE toggles the case file - one open at a time - and a newly opened one grows into view.
            UiButton openCase = Ui.Button(r, open ? "CLOSE  <size=9>▲</size>" : "CASE FILE  <size=9>▼</size>", 12f, () =>
            {
                // expanded holds a single file, so opening one row closes any other. The changed
                // expanded alters the Refresh key, which rebuilds the list, and grow marks the
                // newly opened row for its animation.
                expanded = expanded == i.File ? "" : i.File;
                grow = expanded;
            }, 1060f, 70f, 134f, 24f, TextAlignmentOptions.Center, true, 0.01f);
            openCase.Bare = true;   // text only
            openCase.Refresh();

            if (open)
            {
                // RectMask2D clips the case file to the row's rect, so it stays hidden while the
                // row is shorter than its full height during the grow.
                r.gameObject.AddComponent<RectMask2D>();
                RectTransform panel = Ui.Fill(r, "Case File", 0f);
                CanvasGroup faded = panel.gameObject.AddComponent<CanvasGroup>();
                CaseFile(panel, i);
                if (grow == i.File)
                {
                    // grow is cleared after one use, so later rebuilds of the same open row, such
                    // as while typing a search, do not replay the animation.
                    grow = "";
                    // UiGrow animates the row from 112 to 417 and is given the panel's
                    // CanvasGroup.
                    r.gameObject.AddComponent<UiGrow>().Play(HeadH, HeadH + CaseH, faded);
                }
            }
        }

        // One ladder rank: the small badge and "TIME: 4:31" beside it.
        private static void Ranked(RectTransform row, float x, float y, string rank, string what, string value)
        {
            // A 20-unit square chip with a dark fill, a light rim and the rank letter in its rank
            // colour. The label is placed 28 units to its right.
            RectTransform badge = Ui.Rect(row, "Chip", x, y, 20f, 20f);
            Ui.Picture(Ui.Fill(badge, "Fill", 1f), Ui.SmallFill, new Color(0.16f, 0.04f, 0.03f, 1f));
            Ui.Sliced(Ui.Picture(Ui.Fill(badge, "Line", 0f), Ui.SmallLine, new Color(0.82f, 0.82f, 0.82f, 1f)), 1.6f);
            Ui.Label(Ui.Fill(badge, "Text", 0f), Typing.Escape((rank ?? "").ToUpperInvariant()), 14f, RankColor(rank), TextAlignmentOptions.Midline);

            TextMeshProUGUI label = Ui.Text(row, what + ": " + Typing.Escape(value), 15f, Color.white, TextAlignmentOptions.MidlineLeft, x + 28f, y - 4f, 100f, 28f);
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        // A rank's accent: S red, A orange, B yellow, C green, D blue, P gold - gray for an unranked one.
        public static Color RankColor(string rank)
        {
            // The rank is uppercased before matching, so "s" and "S" give the same red. A null or
            // unknown rank gives grey.
            switch ((rank ?? "").ToUpperInvariant())
            {
                case "S": return new Color(1f, 0f, 0f);
                case "A": return new Color(1f, 0.416f, 0f);
                case "B": return new Color(1f, 0.847f, 0f);
                case "C": return new Color(0.3f, 1f, 0f);
                case "D": return new Color(0f, 0.58f, 1f);
                case "P": return new Color(1f, 0.686f, 0f);
                default: return new Color(0.35f, 0.35f, 0.35f);
            }
        }

        private static Texture2D Picture(Replay.Info i)
        {
            // Returns the cached texture, including a cached null, so each file's picture is read
            // from disk at most once.
            if (pictures.TryGetValue(i.File, out Texture2D cached))
            {
                return cached;
            }

            Texture2D picture = null;
            try
            {
                if (File.Exists(i.Picture))
                {
                    // Created as a 2x2 texture. LoadImage replaces its size and pixels on success,
                    // and on failure the texture is destroyed and null is cached.
                    picture = new Texture2D(2, 2, TextureFormat.RGB24, false);
                    if (!picture.LoadImage(File.ReadAllBytes(i.Picture)))
                    {
                        UnityEngine.Object.Destroy(picture);
                        picture = null;
                    }
                }
            }
            catch
            {
                picture = null;
            }

            pictures[i.File] = picture;
            return picture;
        }

        // The run's marks in order - an arena mark within three seconds of the previous mark is left out.
        public static List<KeyValuePair<float, string>> Marks(Replay.Info i)
        {
            List<KeyValuePair<float, string>> marks = new List<KeyValuePair<float, string>>();
            // Times and labels are paired up to the length of the shorter array.
            for (int m = 0; m < i.MarkTimes.Length && m < i.MarkLabels.Length; m++)
            {
                // An ARENA mark is dropped when it falls under 3 s after the last mark kept. For
                // example, with marks at 10, then ARENA at 11.5 and ARENA at 14, the 11.5 mark is
                // dropped and the 14 mark is kept, since it is 4 s after 10.
                if (marks.Count > 0 && i.MarkTimes[m] - marks[marks.Count - 1].Key < 3f && i.MarkLabels[m] == "ARENA")
                {
                    continue;
                }

                marks.Add(new KeyValuePair<float, string>(i.MarkTimes[m], i.MarkLabels[m]));
            }

            // The marks made by hand (MARK THIS MOMENT), numbered as the pause menu's panel lists them.
            for (int b = 0; b < i.Bookmarks.Length; b++) marks.Add(new KeyValuePair<float, string>(i.Bookmarks[b], "MARK " + (b + 1)));
            // Hand-made bookmarks are merged in, and the whole list is sorted by time.
            marks.Sort((a, b) => a.Key.CompareTo(b.Key));
            return marks;
        }

        // The expanded case file: tags, the run pulse with its marks, then weapons, kills, style and ladders.
        private static void CaseFile(RectTransform row, Replay.Info i)
        {
            // The case file is drawn inside the row below its 112-tall head band, so every y here
            // is measured from base_.
            float base_ = HeadH;
            // A divider where the card's band meets the case file's.
            Ui.Line(row, new Color(0.45f, 0.45f, 0.45f), 18f, base_, 1164f, 1f);

            // Tags, at the top left: how the run was played and how it went.
            float tagX = 20f;
            foreach (string tag in new[]
                     {
                         i.TookDamage ? "DAMAGE TAKEN" : "NO DAMAGE",
                         "RESTARTS " + i.Restarts,
                         "SECRETS " + i.SecretsFound + " / " + i.SecretsTotal,
                         i.MajorUsed ? "MAJOR ASSISTS" : "NO MAJOR ASSISTS",
                         string.IsNullOrEmpty(i.Difficulty) ? "-" : i.Difficulty
                     })
            {
                // The chip's width is estimated at 8.4 units per character plus 22, and chips are
                // spaced 7 apart.
                float w = 22f + tag.Length * 8.4f;
                RectTransform t = Ui.Rect(row, "Tag", tagX, base_ + 12f, w, 23f);
                Ui.Sliced(Ui.Picture(t, Ui.SmallLine, Color.white), 2f);
                Ui.Label(Ui.Fill(t, "Text", 0f), tag, 12f, Color.white, TextAlignmentOptions.Midline);
                tagX += w + 7f;
            }

            // The player's own tags beside the generated ones: click to type them - Enter saves them.
            tagFor = i;

            tagButton = Ui.Button(row, "", 12f, () =>
            {
                if (Typing.Owner != tagOwner)
                {
                    // Typing starts from the existing user tags, with 80 passed as the length
                    // argument. SaveTags stores the text when typing finishes.
                    Typing.Begin(tagOwner, 80, text => SaveTags(i, text), i.UserTags ?? "");
                }
            }, tagX, base_ + 12f, Mathf.Max(140f, 1180f - tagX), 23f, TextAlignmentOptions.MidlineLeft, true, 2f);
            TagButtonText();

            // Run pulse: HP across the replay's length, the marks labelled over it and the clock beneath.
            Header(row, 20f, base_ + 44f, "RUN PULSE", "HP");
            Ui.Text(row, "LOWEST HP " + i.LowestHp, 13f, Color.white, TextAlignmentOptions.MidlineRight, 880f, base_ + 44f, 300f, LineStep);
            float bandY = base_ + 66f;
            Texture2D pulse = ReplayPlayer.Pulse(i, 1160, 75, 19);
            // Kept in pulses so the next rebuild destroys it along with the row.
            pulses.Add(pulse);
            RectTransform band = Ui.Rect(row, "Pulse", 20f, bandY, 1160f, 75f);
            RawImage raw = band.gameObject.AddComponent<RawImage>();
            raw.texture = pulse;
            raw.raycastTarget = false;

            // The length is at least 1 second, so label placement never divides by zero.
            float length = Mathf.Max(1f, i.Length);
            List<KeyValuePair<float, string>> marks = Marks(i);
            marks.Insert(0, new KeyValuePair<float, string>(0f, "START"));
            for (int m = 0; m < marks.Count; m++)
            {
                // from is the mark's x on the 1160-wide band, and to is the room left before the
                // next mark minus 7. With a length of 300 and marks at 60 and 75, from = 232 and
                // to = 290 - 232 - 7 = 51. A START label at 0 is always placed first.
                float from = marks[m].Key / length * 1160f;
                float to = (m + 1 < marks.Count ? marks[m + 1].Key / length * 1160f : 1160f) - from - 7f;
                if (to < 18f)
                {
                    continue;   // marks too close together for another label
                }

                string text = m == 0 ? "START" : marks[m].Value + " " + Short(marks[m].Key);
                TextMeshProUGUI label = Ui.Text(band, text, 11f, Color.white, TextAlignmentOptions.MidlineLeft, from + 5f, 0f, to, 19f);
                label.overflowMode = TextOverflowModes.Ellipsis;
            }

            // Start, middle and end times are shown under the band at bandY + 78.
            Ui.Text(row, "0:00", 11f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 20f, bandY + 19f + 56f + 3f, 60f, 15f);
            Ui.Text(row, Replay.Clock(length / 2f), 11f, Ui.Grey, TextAlignmentOptions.Midline, 570f, bandY + 19f + 56f + 3f, 60f, 15f);
            Ui.Text(row, Replay.Clock(length), 11f, Ui.Grey, TextAlignmentOptions.MidlineRight, 1120f, bandY + 19f + 56f + 3f, 60f, 15f);

            // The four detail columns start at bandY + 101, which is 279 from the row's top, at x
            // = 20, 418, 682 and 946.
            float detailsY = bandY + 19f + 56f + 26f;
            Weapons(row, i, 20f, detailsY);
            Kills(row, i, 418f, detailsY);
            Style(row, i, 682f, detailsY);
            Ladders(row, i, 946f, detailsY);
        }

        private static string Short(float t)
        {
            // Times under a minute show as whole seconds with S, such as "45S". Longer times use
            // Replay.Clock.
            return t < 60f ? (int)t + "S" : Replay.Clock(t);
        }

        private static void TagButtonText()
        {
            if (tagButton == null || tagFor == null)
            {
                return;
            }

            string tags = tagFor.UserTags ?? "";
            // While the tag box holds the keyboard, the button shows live typing. Otherwise it
            // shows the saved tags uppercased, or a grey "+ TAGS" when there are none.
            tagButton.Set(Typing.Owner == tagOwner
                ? "TAGS: " + Typing.Shown("TYPE, THEN ENTER")
                : tags.Length > 0 ? "TAGS: " + Typing.Escape(tags.ToUpperInvariant()) : "<color=#777777>+ TAGS</color>");
        }

        private static void SaveTags(Replay.Info i, string text)
        {
            // Trimmed tags are stored on the info, and the whole info is written as JSON to its
            // Meta file. A write failure is only logged, and the tags stay on the info in memory.
            i.UserTags = (text ?? "").Trim();
            try
            {
                File.WriteAllText(i.Meta, UnityEngine.JsonUtility.ToJson(i, true));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("replays: couldn't save the tags (" + e.Message + ")");
            }

            // Clearing shownKey forces a rebuild even though the listed files are unchanged.
            listedAt = -100f; // a new tag makes the replay turn up under it
            shownKey = "";
        }

        // A column's heading: its two names in the kill red.
        private static void Header(RectTransform row, float x, float y, string name, string name2)
        {
            // Both names use the kill red. The base colour passed in is overridden by the
            // rich-text tags.
            Ui.Text(
                row,
                "<color=#" + Ui.Hex(TorraraPanel.KillRed) + ">" + name + "</color>   <color=#" + Ui.Hex(TorraraPanel.KillRed) + ">" + name2 + "</color>",
                13f,
                Color.white,
                TextAlignmentOptions.MidlineLeft,
                x,
                y,
                300f,
                LineStep);
        }

        private static void Weapons(RectTransform row, Replay.Info i, float x, float y)
        {
            Header(row, x, y, "WEAPON TIME", "IN HAND");

            // The bars scale to the first weapon's share; the seconds and percentages beside them are the measure.
            float total = 0f;
            foreach (float w in i.WeaponSeconds)
            {
                total += w;
            }

            // At most six weapons are listed. WeaponSeconds is expected to have an entry for each
            // one listed.
            for (int w = 0; w < i.Weapons.Length && w < 6; w++)
            {
                float wy = y + FirstLine + w * LineStep;
                float secs = i.WeaponSeconds[w];
                float frac = total > 0f ? secs / total : 0f;
                TextMeshProUGUI wn = Ui.Text(row, Typing.Escape(i.Weapons[w]), 12f, Color.white, TextAlignmentOptions.MidlineLeft, x, wy, 186f, 16f);
                wn.overflowMode = TextOverflowModes.Ellipsis;
                Ui.Image(row, null, new Color(0.15f, 0.15f, 0.15f, 1f), x + 190f, wy + 4f, 100f, 8f);
                int variant = w < i.WeaponColors.Length ? Mathf.Clamp(i.WeaponColors[w], 0, VariantColors.Length - 1) : 0;
                // The bar width reduces to 100 * secs / WeaponSeconds[0]. With a first weapon at
                // 120 s and a second at 60 s, the bars are 100 and 50 wide. Bars are never under
                // 2, and the 0.01 floor avoids dividing by zero.
                Ui.Image(row, null, VariantColors[variant], x + 190f, wy + 4f, Mathf.Max(2f, 100f * frac / Mathf.Max(0.01f, i.WeaponSeconds[0] / total)), 8f);
                Ui.Text(row, secs >= 60f ? Replay.Clock(secs) : (int)secs + "S", 12f, Color.white, TextAlignmentOptions.MidlineRight, x + 294f, wy, 46f, 16f);
                // The percentage is each weapon's share of all weapon time. With 120 s and 60 s,
                // the shares are 67% and 33%.
                Ui.Text(row, Mathf.RoundToInt(frac * 100f) + "%", 12f, Ui.Grey, TextAlignmentOptions.MidlineRight, x + 340f, wy, 40f, 16f);
            }
        }

        private static void Kills(RectTransform row, Replay.Info i, float x, float y)
        {
            // The heading count is the larger of the kill total and the number of kill-type
            // entries.
            Header(row, x, y, "KILLS", Mathf.Max(i.Kills, i.KillTypes.Length).ToString());

            Dictionary<string, int> types = new Dictionary<string, int>();
            foreach (string type in i.KillTypes)
            {
                types.TryGetValue(type, out int count);
                types[type] = count + 1;
            }

            // The most-killed first, four across.
            List<KeyValuePair<string, int>> ranked = new List<KeyValuePair<string, int>>(types);
            // Types are sorted by count, highest first. Up to 24 are shown, four across in rows 18
            // apart: entry k = 5 lands in column 1 of row 1.
            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
            for (int k = 0; k < ranked.Count && k < 24; k++)
            {
                float cx = x + k % 4 * 62f;
                float cy = y + FirstLine + k / 4 * LineStep;
                Sprite icon = Icons.For(ranked[k].Key);
                if (icon != null)
                {
                    Ui.Image(row, icon, Color.white, cx, cy - 1f, LineStep, LineStep).preserveAspect = true;
                }
                else
                {
                    // With no icon for a type, its first two letters are shown uppercased, or "?"
                    // for an empty type.
                    Ui.Text(row, Abbrev(ranked[k].Key), 10f, Color.white, TextAlignmentOptions.Midline, cx, cy, LineStep, 16f);
                }

                Ui.Text(row, "<color=#777777>·</color>" + ranked[k].Value, 12f, Color.white, TextAlignmentOptions.MidlineLeft, cx + 21f, cy, 40f, 16f);
            }
        }

        private static string Abbrev(string type)
        {
            return string.IsNullOrEmpty(type) ? "?" : type.Substring(0, Math.Min(2, type.Length)).ToUpperInvariant();
        }

        private static void Style(RectTransform row, Replay.Info i, float x, float y)
        {
            Header(row, x, y, "STYLE", "TOP BONUSES");
            // Up to six bonuses are listed. A missing count or points entry shows as 0.
            for (int s = 0; s < i.StyleNames.Length && s < 6; s++)
            {
                float sy = y + FirstLine + s * LineStep;

                // The bonus's name, how often it was earned, and its points.
                TextMeshProUGUI styleName = Ui.Text(row, Typing.Escape(i.StyleNames[s]), 12f, Color.white, TextAlignmentOptions.MidlineLeft, x, sy, 150f, 16f);
                styleName.overflowMode = TextOverflowModes.Ellipsis;
                Ui.Text(row, "·" + (s < i.StyleCounts.Length ? i.StyleCounts[s] : 0), 12f, Ui.Grey, TextAlignmentOptions.MidlineRight, x + 150f, sy, 40f, 16f);
                Ui.Text(row, (s < i.StylePoints.Length ? i.StylePoints[s] : 0).ToString("N0"), 12f, Color.white, TextAlignmentOptions.MidlineRight, x + 190f, sy, 62f, 16f);
            }
        }

        private static void Ladders(RectTransform row, Replay.Info i, float x, float y)
        {
            Header(row, x, y, "RANK LADDERS", "");

            // Each ladder's rungs and where the run lands on it.
            Ladder(row, x, y + FirstLine + 2f, "TIME", i.TimeRanks, i.Seconds, true, PartyHud.Clock(i.Seconds), i.TimeRank);
            Ladder(row, x, y + FirstLine + 26f, "KILLS", i.KillRanks, i.Kills, false, i.Kills.ToString(), i.KillsRank);
            Ladder(row, x, y + FirstLine + 50f, "STYLE", i.StyleRanks, i.Style, false, i.Style.ToString("N0"), i.StyleRank);
        }

        private static void Ladder(RectTransform row, float x, float y, string name, int[] ranks, float value, bool reverse, string shown, string rank)
        {
            Ui.Text(row, name, 12f, Color.white, TextAlignmentOptions.MidlineLeft, x, y, 52f, 16f);
            float barX = x + 54f;
            Ui.Image(row, null, new Color(0.14f, 0.14f, 0.14f, 1f), barX, y + 3f, 106f, 10f);
            if (ranks != null && ranks.Length >= 4)
            {
                // The bar's scale end is 1.25 times the top rung: the last entry for kills and
                // style, or entry 0 for time, where lower is better and the scale runs in reverse.
                // With time rungs {300, 240, 180, 120}, top is 375, and a 150 s run sits at (1 -
                // 0.4) * 106 = 63.6.
                float top = Mathf.Max(1f, (reverse ? ranks[0] : ranks[ranks.Length - 1]) * 1.25f);
                Func<float, float> place = v => Mathf.Clamp01(reverse ? 1f - v / top : v / top) * 106f;
                string[] grades = { "C", "B", "A", "S" };
                // Rungs 0 to 3 are labelled C, B, A and S, each with a tick and a small letter
                // just left of it. Ladders with fewer than four rungs show only their text.
                for (int r = 0; r < 4; r++)
                {
                    float at = place(ranks[r]);
                    Ui.Image(row, null, new Color(0.45f, 0.45f, 0.45f, 1f), barX + at, y + 2f, 1f, 12f);
                    Ui.Text(row, grades[r], 8f, new Color(0.6f, 0.6f, 0.6f, 1f), TextAlignmentOptions.Midline, barX + at - 10f, y + 2f, 10f, 12f);
                }

                // The run's own marker, 3 wide and centred on its place on the bar.
                Ui.Image(row, null, Color.white, barX + place(value) - 1f, y, 3f, 16f);
            }

            // The run's value and its rank letter sit to the right of the 106-wide bar.
            Ui.Text(row, Typing.Escape(shown), 12f, Color.white, TextAlignmentOptions.MidlineRight, barX + 106f + 2f, y, 70f, 16f);
            Ui.Text(row, Typing.Escape(rank ?? ""), 13f, RankColor(rank), TextAlignmentOptions.MidlineRight, barX + 106f + 74f, y, 14f, 16f);
        }
    }
}
