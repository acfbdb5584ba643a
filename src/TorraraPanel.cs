/*
 * Builds and drives a settings window for the party mod, opened from a button the code adds to a
 * level's pause menu. Frame is the per-frame driver: it re-adds and places that button, gives back
 * the held pause after a close, closes the window when the game leaves the right state, animates
 * the live rows every frame, and every 0.25 s runs Refresh. Build makes the whole window once, on
 * the first Show. Each page builder wires its controls to getters and setters and adds an action
 * to that tab's refresher list, so the controls follow values changed elsewhere. Show hides the
 * menu underneath through a CanvasGroup and sets OptionsManager.dontUnpause; Hide puts the
 * CanvasGroup back, and Frame later restores dontUnpause. Player and voice rows are rebuilt only
 * when the string of member ids changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using InputControls = UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Color = UnityEngine.Color;
using Image = UnityEngine.UI.Image;

namespace Torrara {
    /// <summary>
    /// TORRARA's own window, opened from a TORRARA button under OPTIONS on the pause menu,
    /// with party, rules, game, voice, look and replay tabs. The menu it was opened from is
    /// hidden while it is up and the game is kept paused.
    /// </summary>
    internal static class TorraraPanel {
        /// <summary>
        /// Null until the first Show builds the window, and set back to null if building throws;
        /// its active state is what Open reports.
        /// </summary>
        private static Canvas canvas;
        private static RectTransform panel;
        /// <summary>
        /// The "more" menu beside a player row: one object under the panel, cleared and refilled by
        /// each More call and hidden by Escape, a tab switch or a chosen item.
        /// </summary>
        private static RectTransform popup;
        /// <summary>
        /// These indexes run 0 to 5 into pages, tabs, refreshers and TabNames, which all hold six
        /// entries, so a new tab must grow every one of them.
        /// </summary>
        private const int TabParty = 0;
        private const int TabRules = 1;
        private const int TabGame = 2;
        private const int TabVoice = 3;
        private const int TabLook = 4;
        private const int TabReplay = 5;
        /// <summary>
        /// W and H are the panel's size in canvas units, In is the margin on each side (940 + 2 ×
        /// 30 = 1000), and PageY is where the page area starts below the tab strip. Foot serves as
        /// both the pitch of the hat lines and the width of a row's volume text.
        /// </summary>
        private const float W = 1000f;
        private const float H = 700f;
        private const float In = 30f;
        private const float PageY = 138f;
        private const float Foot = 50f;
        /// <summary>
        /// The order here has to match the Tab constants, because Build gives page i the name
        /// TabNames[i] and ShowTab lights tab i.
        /// </summary>
        private static readonly string[] TabNames = { "PARTY", "RULES", "GAME", "VOICE", "LOOK", "REPLAY" };
        /// <summary>
        /// These are stored setting values, not labels: Upper makes the shown labels, KeyIndex
        /// finds the stored value's index, and the chosen index maps back to this array, so each
        /// list's order is what the dropdown shows.
        /// </summary>
        private static readonly string[] BoardKeys = { "Tab", "CapsLock", "LeftAlt", "Backquote", "I", "O" };
        private static readonly string[] PingKeys = { "Mouse3", "Mouse4", "Mouse5", "G", "X", "Z", "C", "LeftAlt" };
        private static readonly string[] Keys = { "V", "B", "T", "G", "X", "Z", "CapsLock", "LeftAlt", "Mouse4", "Mouse5" };
        /// <summary>
        /// The tab last shown. It is kept across a close, so the window reopens on the same tab; it
        /// starts at 0, the party tab.
        /// </summary>
        private static int tab;
        private static readonly GameObject[] pages = new GameObject[6];
        private static readonly UiButton[] tabs = new UiButton[6];
        /// <summary>
        /// One list of update actions per tab. The page builders fill them, Build clears them
        /// before refilling, and Refresh runs only the current tab's list.
        /// </summary>
        private static readonly List<Action>[] refreshers = { new List<Action>(), new List<Action>(), new List<Action>(), new List<Action>(), new List<Action>(), new List<Action>() };

        /// <summary>Whether the window is up.</summary>
        public static bool Open {
            // False before the first Show, after a Show that failed and destroyed the canvas, and
            // while the canvas is switched off.
            get { return canvas != null && canvas.gameObject.activeSelf; }
        }

        /// <summary>The frame the window was last closed on, so the press that closed it doesn't
        /// open it again on the same frame.</summary>
        public static int ClosedFrame {
            // Read by the caller that opens the window, so the same key press can't both close it
            // and open it again on one frame.
            get { return closedFrame; }
        }

        /// <summary>Each frame, with where the game is: the button goes on the pause menu and is
        /// kept in place, Escape closes the popup or the window, and so does resuming the level
        /// or leaving the menu.</summary>
        public static void Frame(bool inGame, bool paused, bool mainMenu, bool loading) {
            // Time.unscaledTime still advances while the pause menu has stopped game time, so this
            // try runs at most once a second even when paused. buttonAt starts at -100, so the
            // first in-level frame tries at once. AddToPauseMenu returns early when its button is
            // already under the current menu.
            if (inGame && Time.unscaledTime - buttonAt > 1.0f) {
                buttonAt = Time.unscaledTime;
                AddToPauseMenu();
            }
            // Placement runs on every paused frame rather than once, because it yields as soon as
            // the menu's own layout has placed the button.
            if (inGame && paused) PlaceButton();

            // Whichever way the window went away (the menu resumed, Escape), let the held-open
            // pause go - but only once a frame has passed since it closed.
            if (heldPause && !Open && Time.frameCount > closedFrame + 1) {
                heldPause = false;
                var opts = MonoSingleton<OptionsManager>.Instance;
                if (opts != null) opts.dontUnpause = wasDontUnpause;
            }
            if (!Open) return;

            // The window closes when a scene is loading, when the level is playing unpaused, or
            // when the game is neither in a level nor on the main menu.
            if (loading || (inGame && !paused) || (!inGame && !mainMenu)) { Close(); return; }

            // The game's own handling takes the cursor back each frame.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            var keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard is connected; escape then stays false.
            bool escape = keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
            // While something is being typed, Escape ends the typing - it must not also close
            // the whole window.
            if (escape && !Typing.Active && Typing.EndedFrame != Time.frameCount) {
                // With the popup up, one Escape hides only the popup; a second Escape closes the
                // window.
                if (popup != null && popup.gameObject.activeSelf) popup.gameObject.SetActive(false);
                else { Close(); return; }
            }
            // LiveRows is outside the 0.25 s throttle so the meters and talking dots move every
            // frame; the rest of the page changes only when Refresh runs.
            LiveRows();
            // Show, ShowTab, Choice and the shader reset set refreshAt to 0, which makes the next
            // frame refresh at once instead of waiting out the interval.
            if (Time.unscaledTime < refreshAt) return;
            refreshAt = Time.unscaledTime + 0.25f;
            try { Refresh(); }
            catch (Exception ex) {
                // Only once, then quiet for a while: a refresh that throws four times a second
                // would turn the log into spam.
                Plugin.Log.LogWarning("TORRARA panel: " + ex);
                // Setting refreshAt 5 s ahead replaces the usual 0.25 s step, so a Refresh that
                // keeps throwing logs once every five seconds.
                refreshAt = Time.unscaledTime + 5.0f;
            }
        }

        /// <summary>
        /// Starts far in the past so the check in Frame passes on the first in-level frame.
        /// </summary>
        private static float buttonAt = -100f;

        /// <summary>
        /// The TORRARA button, in the game's pause menu, under OPTIONS: a copy of the game's
        /// "Options" button with the game's own behaviours taken off, its click pointed here and
        /// its look redone. If the copy fails, a plain button of our own goes in its place.
        /// </summary>
        private static void AddToPauseMenu() {
            var opts = MonoSingleton<OptionsManager>.Instance;
            var pause = opts != null ? opts.pauseMenu : null;
            // A new button is made only when the current pause menu has no button of ours as a
            // direct child. When pauseButton is null or sits under another menu object, the code
            // goes on and adds one.
            if (pause == null || (pauseButton != null && pauseButton.transform.parent == pause.transform)) return;
            var quit = pause.transform.Find("Quit Mission");
            var options = pause.transform.Find("Options");
            if (quit == null || options == null) return;   // not a level's pause menu (the main menu's is different)

            // The Options button's rect supplies the x position for both paths; its size is only
            // used by the drawn fallback.
            var src = (RectTransform)options;
            var size = src.sizeDelta;

            // The pause menu's own buttons tell where the next one goes.
            float pitch, bottom, x;
            // Only bottom is used here. The copy keeps the Options button's own x, while
            // PlaceButton later uses the x that Step gives.
            PauseButtons.Step(pause, out pitch, out bottom, out x);
            float y = bottom;   // under the last of its buttons
            GameObject button = null;
            try {
                // The copy is parented straight under the pause menu, so the parent check at the
                // top finds it on later frames.
                button = UnityEngine.Object.Instantiate(options.gameObject, pause.transform);
                button.name = "Torrara Button";
                // Remove everything but Unity's own and TextMeshPro's behaviours.
                foreach (var mb in button.GetComponentsInChildren<MonoBehaviour>(true)) {
                    string ns = (mb.GetType().Namespace ?? "");
                    if (ns.StartsWith("UnityEngine", StringComparison.Ordinal)
                        || ns.StartsWith("TMPro", StringComparison.Ordinal)) continue;
                    UnityEngine.Object.DestroyImmediate(mb);
                }
                var clicker = button.GetComponent<Button>();
                // Throwing sends a copy without a Button into the catch, which draws a plain
                // button instead.
                if (clicker == null) throw new Exception("no Button on OPTIONS");
                // A fresh ButtonClickedEvent replaces the whole event, so the copy keeps none of
                // the listeners the Options button had. Its only click is the sound and Show.
                clicker.onClick = new Button.ButtonClickedEvent();
                clicker.onClick.AddListener(() => { Ui.ClickSound(); Show(pause); });
                // With navigation off, keyboard or pad navigation among the menu's buttons never
                // moves onto this copy.
                clicker.navigation = new Navigation { mode = Navigation.Mode.None };
                // The texts are set on both the TextMeshPro and the legacy components, but
                // RedOutline then switches all of them off and draws its own label.
                foreach (var t in button.GetComponentsInChildren<TMP_Text>(true)) { t.text = Brand.Name; t.color = KillRed; }
                foreach (var t in button.GetComponentsInChildren<Text>(true)) { t.text = Brand.Name; t.color = KillRed; }
                RedOutline(button, clicker);
                ((RectTransform)button.transform).anchoredPosition = new Vector2(src.anchoredPosition.x, y);
                button.SetActive(true);
            } catch (Exception e) {
                // A copy that breaks must not leave the pause menu without the button:
                // put a plain one of our own in its place.
                Plugin.Log.LogWarning("TORRARA panel: couldn't copy OPTIONS (" + e.Message + "); drawing it instead");
                // Destroy is deferred to the end of the frame, which is enough here because the
                // half-made copy is no longer referenced.
                if (button != null) UnityEngine.Object.Destroy(button);
                // 20 is the fallback size, used when the Options button has no TextMeshPro label
                // to copy one from.
                float fontSize = 20;
                var label = options.GetComponentInChildren<TMP_Text>(true);
                if (label != null) fontSize = label.fontSize;
                var b = Ui.Button(pause.transform, Brand.Name, fontSize, () => Show(pause),
                                  0, 0, size.x, size.y, TextAlignmentOptions.Center, false, 2.2f);
                var rt = (RectTransform)b.transform;
                // Centre anchors and pivot make anchoredPosition mean the button's centre,
                // matching how the copied path sets x and y.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(src.anchoredPosition.x, y);
                b.Accent = KillRed; b.Refresh();
                button = b.gameObject;
                button.name = "Torrara Button";
            }
            // Both paths end here, so pauseButton always points at whichever button was made.
            pauseButton = button;
            Plugin.Log.LogInfo("TORRARA panel: TORRARA added under the pause menu");
        }

        /// <summary>
        /// The copied button's own look: the game's labels and pictures are switched off (what
        /// they were is logged), and a dark fill, a KILL red outline and a KILL red label in the
        /// first label's font go on top. The outline is what the button tints.
        /// </summary>
        private static void RedOutline(GameObject copy, Button button) {
            // The names, sprites and colours of every image and canvas group are collected into
            // one log line, for reference only; nothing below reads this string.
            var drawn = new StringBuilder();
            foreach (var img in copy.GetComponentsInChildren<Image>(true)) {
                drawn.Append(string.Format(" {0}:{1} {2}", img.name, img.sprite != null ? img.sprite.name : "none", img.color));
            }
            foreach (var group in copy.GetComponentsInChildren<CanvasGroup>(true)) {
                drawn.Append(string.Format(" canvas group {0} {1:0.00}", group.name, group.alpha));
                // Forcing each canvas group to full alpha keeps a faded group on the copy from
                // fading the new fill, outline and label as well.
                group.alpha = 1f;
            }
            Plugin.Log.LogInfo("TORRARA panel: OPTIONS is drawn with" + drawn);
            TMP_FontAsset font = null;
            float fontSize = 0f;
            // The first TextMeshPro text met supplies the font and size for the new label; every
            // text, the first included, is switched off.
            foreach (var t in copy.GetComponentsInChildren<TMP_Text>(true)) {
                if (font == null) {
                    font = t.font;
                    fontSize = t.fontSize;
                }
                t.enabled = false;
            }
            foreach (var t in copy.GetComponentsInChildren<Text>(true)) t.enabled = false;
            // The root's own Image stays enabled, made fully see-through, while every child image
            // is switched off; an Image with zero alpha still takes raycasts by default, so clicks
            // on the button still reach it.
            var own = copy.GetComponent<Image>();
            foreach (var img in copy.GetComponentsInChildren<Image>(true)) {
                if (img != own) img.enabled = false;
            }
            if (own != null) own.color = new Color(0f, 0f, 0f, 0f);
            // The fill and the outline sit under the root with raycasts off, so they never stand
            // between the pointer and the root Image.
            var fill = Ui.Picture(Ui.Fill(copy.transform, "Torrara Fill", 0f), Ui.BoxFill, new Color(0f, 0f, 0f, 0.6f));
            fill.raycastTarget = false;
            var outline = Ui.Picture(Ui.Fill(copy.transform, "Torrara Outline", 0f), Ui.BoxLine, KillRed);
            outline.raycastTarget = false;
            // When the original root image is sliced, its pixels-per-unit multiplier is copied so
            // the new borders come out the same thickness.
            if (own != null && own.type == Image.Type.Sliced) {
                outline.pixelsPerUnitMultiplier = own.pixelsPerUnitMultiplier;
                fill.pixelsPerUnitMultiplier = own.pixelsPerUnitMultiplier;
            }
            // Falls back to size 24 when no TextMeshPro text was found (fontSize stays 0).
            var label = Ui.Label(Ui.Fill(copy.transform, "Torrara Label", 0f), Brand.Name, fontSize > 0f ? fontSize : 24f, KillRed, TextAlignmentOptions.Center);
            if (font != null) label.font = font;
            if (button != null) {
                // A colour tint on the red outline means hover and press change the outline, not
                // the see-through root.
                button.transition = Selectable.Transition.ColorTint;
                button.targetGraphic = outline;
            }
        }

        /// <summary>Keeps the button where the pause menu's buttons say the next one goes, while
        /// the menu's own layout hasn't placed it.</summary>
        private static void PlaceButton() {
            // Step returns false when it can't work out the menu's layout, and LaidOut means the
            // menu is placing the button itself; in either case this leaves the button alone.
            if (pauseButton == null) return;
            var opts = MonoSingleton<OptionsManager>.Instance;
            var pause = opts != null ? opts.pauseMenu : null;
            float pitch, y, x;
            if (pause == null || PauseButtons.LaidOut || !PauseButtons.Step(pause, out pitch, out y, out x)) return;
            var rt = (RectTransform)pauseButton.transform;
            var at = new Vector2(x, y);
            // The position is written only when it is off by more than 0.1 units (0.01 squared),
            // so a button already in place isn't touched each frame.
            if ((rt.anchoredPosition - at).sqrMagnitude > 0.01f) rt.anchoredPosition = at;
        }

        /// <summary>Opens the window over the menu it was opened from, which is hidden meanwhile,
        /// and holds the pause while it is up.</summary>
        public static void Show(GameObject from) {
            try {
                // The window is built only on the first Show, but Refont runs on every open.
                if (canvas == null) Build();
                Ui.Refont(canvas.transform);
                returnTo = from;
                if (from != null) HideUnder(from);
                var opts = MonoSingleton<OptionsManager>.Instance;
                // The !heldPause check keeps a second Show before the pause is given back from
                // saving true over the value that was there first.
                if (opts != null && !heldPause) {
                    wasDontUnpause = opts.dontUnpause;
                    opts.dontUnpause = true;
                    heldPause = true;
                }
                canvas.gameObject.SetActive(true);
                Ui.Open(panel);
                ShowTab(tab);
                // Clearing rowsKey makes the next Players call rebuild every row, and refreshAt 0
                // makes that refresh happen on the next frame.
                rowsKey = "";
                refreshAt = 0f;
                Plugin.Log.LogInfo("TORRARA panel: opened");
            } catch (Exception e) {
                // On failure the canvas is destroyed, so the next Show builds from scratch, and
                // the menu underneath is shown again. If the pause was already held, Frame gives
                // it back because Open is now false.
                Plugin.Log.LogWarning("TORRARA panel: couldn't make it (" + e + ")");
                if (canvas != null) {
                    UnityEngine.Object.Destroy(canvas.gameObject);
                    canvas = null;
                }
                ShowUnder();
            }
        }

        private static void HideUnder(GameObject from) {
            // A CanvasGroup is added to the menu when it has none. Its alpha, interactable and
            // blocksRaycasts values are saved first, because ShowUnder writes exactly these three
            // back.
            hiddenGroup = from.GetComponent<CanvasGroup>();
            if (hiddenGroup == null) hiddenGroup = from.AddComponent<CanvasGroup>();
            hiddenAlpha = hiddenGroup.alpha;
            hiddenInteractable = hiddenGroup.interactable;
            hiddenBlocks = hiddenGroup.blocksRaycasts;
            hiddenGroup.alpha = 0f;
            hiddenGroup.interactable = false;
            hiddenGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Clearing hiddenGroup makes a second call do nothing. A CanvasGroup added by HideUnder
        /// stays on the menu with its old values restored.
        /// </summary>
        private static void ShowUnder() {
            if (hiddenGroup != null) {
                hiddenGroup.alpha = hiddenAlpha;
                hiddenGroup.interactable = hiddenInteractable;
                hiddenGroup.blocksRaycasts = hiddenBlocks;
            }
            hiddenGroup = null;
        }

        private static void Close() {
            Hide();
        }

        /// <summary>
        /// The menu underneath is restored even when the window was not up. The closed frame is
        /// stamped, and ShaderPack.SaveNow runs, only when the canvas was really active.
        /// </summary>
        public static void Hide() {
            ShowUnder();
            returnTo = null;
            if (canvas != null && canvas.gameObject.activeSelf) {
                canvas.gameObject.SetActive(false);
                closedFrame = Time.frameCount;
                ShaderPack.SaveNow();
            }
        }

        private static void Build() {
            canvas = Ui.Canvas("Torrara panel", 80, true);
            panel = Ui.Rect(canvas.transform, "Panel", 0f, 0f, W, H);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            // A see-through image that takes raycasts and covers the whole panel, so clicks on the
            // panel's empty parts stop there instead of reaching whatever is behind it.
            Ui.Picture(Ui.Fill(panel, "Catch", 0f), null, new Color(0f, 0f, 0f, 0f)).raycastTarget = true;
            Ui.Picture(Ui.Fill(panel, "Back", 12f), Ui.BigChamFill, new Color(0.02f, 0.02f, 0.02f, 0.86f));
            Ui.Picture(Ui.Fill(panel, "Band", 0f), Ui.BandLine, new Color(0f, 0f, 0f, 0.5f));
            Ui.Picture(Ui.Fill(panel, "Outer", 0f), Ui.BigChamLine, Ui.Orange);
            Ui.Picture(Ui.Fill(panel, "Inner", 11f), Ui.BigChamLine, Ui.Orange);
            Ui.Text(panel, Brand.Name, 34f, Ui.Orange, TextAlignmentOptions.MidlineLeft, In, 26f, 220f, 40f);
            Ui.Text(panel, "v2.0", 14f, Ui.Grey, TextAlignmentOptions.BottomLeft, 224f, 26f, 60f, 34f);
            // Empty until Refresh writes the level and difficulty into it.
            level = Ui.Text(panel, "", 16f, Color.white, TextAlignmentOptions.MidlineRight, 300f, 28f, 618f, 36f);
            var close = Ui.Button(panel, "X", 18f, Close, 932f, 26f, 36f, 36f, TextAlignmentOptions.Center, true, 3f);
            close.Line = Ui.CircleLine;
            close.Filled = Ui.CircleFill;
            close.Back.type = Image.Type.Simple;
            close.Refresh();
            Ui.Line(panel, Color.white, In, 72f, PageW, 2f);
            // Six tabs share the page width with five gaps of 10: (940 − 50) / 6 ≈ 148.3 each, so
            // tab i starts at 30 + i × 158.3.
            float tabW = (PageW - (TabNames.Length - 1) * 10f) / TabNames.Length;
            for (int i = 0; i < TabNames.Length; i++) {
                // n is a fresh copy on each pass, so each tab's click lambda captures its own
                // index rather than the loop counter shared across passes.
                int n = i;
                float x = In + i * (tabW + 10f);
                Ui.Picture(Ui.Rect(panel, "Tab back", x, 86f, tabW, 36f), Ui.SmallFill, new Color(0.07f, 0.07f, 0.07f, 0.95f));
                tabs[i] = Ui.Button(panel, TabNames[i], 19f, () => ShowTab(n), x, 86f, tabW, 36f, TextAlignmentOptions.Center, true, 3f);
                tabs[i].TextOn = Color.white;
            }
            for (int i = 0; i < pages.Length; i++) {
                // Pages run from y 138 for 482 units, down to 620, clear of the footer row at 630.
                pages[i] = Ui.Rect(panel, TabNames[i], In, PageY, PageW, 482f).gameObject;
                pages[i].SetActive(false);
                // Clearing first keeps a rebuild from stacking a second set of update actions on
                // the old ones.
                refreshers[i].Clear();
            }
            PartyPage(pages[TabParty].transform);
            RulesPage(pages[TabRules].transform);
            GamePage(pages[TabGame].transform);
            VoicePage(pages[TabVoice].transform);
            HudPage(pages[TabLook].transform);
            ReplayPage(pages[TabReplay].transform);
            footRun = Ui.Text(panel, "", 16f, Ui.Grey, TextAlignmentOptions.MidlineLeft, In, 630f, 400f, 36f);
            Ui.Button(panel, "SAVE REPLAY", 17f, Replay.SaveNow, 790f, 630f, 180f, 36f, TextAlignmentOptions.Center, true, 3f);
            // The popup starts 230 by 10 and hidden; More sets its real size, contents and place
            // each time.
            popup = Ui.Rect(panel, "More", 0f, 0f, 230f, 10f);
            popup.gameObject.SetActive(false);
            // The window is built switched off; Show turns it on after Build returns.
            canvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// 940 is the panel width less the margin on both sides: 1000 − 2 × 30.
        /// </summary>
        private static float PageW {
            get { return 940f; }
        }

        /// <summary>
        /// Besides switching pages, this hides the popup and sets refreshAt to 0, so the new page
        /// is filled on the next frame.
        /// </summary>
        private static void ShowTab(int n) {
            tab = n;
            for (int i = 0; i < pages.Length; i++) {
                pages[i].SetActive(i == n);
                tabs[i].On = i == n;
                tabs[i].Accent = i == n ? Ui.Orange : new Color(0.62f, 0.62f, 0.62f);
                tabs[i].Refresh();
            }
            if (popup != null) popup.gameObject.SetActive(false);
            refreshAt = 0f;
        }

        private static void Refresh() {
            // A null scene name is treated as empty before the level test.
            string scene = SceneHelper.CurrentScene ?? "";
            string difficulty = Profiles.DifficultyName(Profiles.MyDifficulty());
            if (Party.IsLevel(scene)) {
                string name = Party.LevelName(scene).ToUpperInvariant();
                // The upper-cased level name is split at its first colon: "AB-1: THE HALL" gives
                // the code "AB-1" in orange and the title "THE HALL". A colon at index 0, or none
                // at all, leaves the whole name as the title.
                int colon = name.IndexOf(':');
                string code = colon > 0 ? name.Substring(0, colon) : "";
                string title = colon > 0 ? name.Substring(colon + 1).Trim() : name;
                // Typing.Escape is applied to the name's parts before they are wrapped in
                // rich-text colour tags.
                level.text = (code.Length > 0 ? "<color=#" + Ui.Hex(Ui.Orange) + ">" + Typing.Escape(code) + "</color>  " : "")
                             + Typing.Escape(title) + "  <color=#999999>·  " + difficulty + "</color>";
            } else {
                level.text = "<color=#999999>" + difficulty + "</color>";
            }
            // At least 1, so a player who is not in a party yet still counts as one of ten.
            int count = Mathf.Max(1, Party.Members.Count);
            tabs[TabParty].Set(string.Format("PARTY <size=13>{0}/10</size>", count));
            // Only the tab being shown is updated; the party tab's player rows are handled by
            // Players, outside the refresher list.
            foreach (var r in refreshers[tab]) r();
            if (tab == TabParty) Players();
        }

        private static void PartyPage(Transform p) {
            squadLine = Ui.Text(p, "", 20f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, 0f, 400f, 28f);
            squadInfo = Ui.Text(p, "", 16f, Ui.Grey, TextAlignmentOptions.MidlineRight, 400f, 0f, PageW - 400f, 28f);
            Ui.Sliced(Ui.Picture(Ui.Rect(p, "Code", 0f, 36f, 170f, 32f), Ui.SmallLine, Color.white), 2.5f);
            codeText = Ui.Text(p, "", 18f, Color.white, TextAlignmentOptions.Center, 6f, 36f, 158f, 32f);
            copyCode = Ui.Button(p, "COPY", 17f, () => {
                string code = Profiles.PartyCode();
                // With no party code, COPY does nothing; the refresher also greys it out in that
                // case.
                if (code.Length > 0) {
                    GUIUtility.systemCopyBuffer = code;
                    PartyChat.Event("PARTY CODE COPIED");
                }
            }, 180f, 36f, 74f, 32f, TextAlignmentOptions.Center, true, 3f);
            invite = Ui.Button(p, "INVITE FRIENDS", 17f, ServerList.InviteOverlay, 264f, 36f, 170f, 32f, TextAlignmentOptions.Center, true, 3f);
            // Hold is 1.2, so leaving takes a held press rather than a single click.
            leave = Ui.Button(p, "HOLD TO LEAVE", 17f, () => {
                Party.LeaveToOwnWorld();
                PartyChat.System("Leaving the party (back to your own world)...");
            }, PageW - 170f, 36f, 170f, 32f, TextAlignmentOptions.Center, true, 3f);
            leave.Accent = KillRed;
            leave.Hold = 1.2f;
            leave.Refresh();
            ScrollRect scroll;
            players = Ui.Scroll(p, 0f, 80f, PageW, 402f, 8f, out scroll);
            refreshers[TabParty].Add(() => {
                int count = Mathf.Max(1, Party.Members.Count);
                squadLine.text = string.Format("-- SQUAD  {0}/10 --", count);
                bool cheats = false;
                try {
                    // Any exception while reading the cheats state leaves cheats shown as OFF.
                    cheats = MonoSingleton<CheatsController>.Instance != null && MonoSingleton<CheatsController>.Instance.cheatsEnabled;
                } catch {
                }
                string role = Party.IAmHost ? "HOST" : "MEMBER";
                string world = Party.OwnWorld ? PartyMenu.Privacy() : "JOINED";
                squadInfo.text = role + "  ·  " + world + "  ·  CHEATS " + (cheats ? "ON" : "OFF") + (Room.Pvp ? "  ·  PVP" : "");
                string code = Profiles.PartyCode();
                // The box shows the code when there is one. Otherwise it shows "..." while the
                // party is open or the player is in someone else's world, and NOT OPEN only in
                // one's own closed world.
                codeText.text = code.Length > 0 ? code : Party.Open || !Party.OwnWorld ? "..." : "NOT OPEN";
                copyCode.Interactable = code.Length > 0;
                copyCode.Refresh();
                // Inviting works only in one's own known world; while that world is not yet open,
                // the label reads OPEN + INVITE.
                invite.Interactable = Party.WorldKnown && Party.OwnWorld;
                invite.Set(Party.WorldKnown && Party.OwnWorld && !Party.Open ? "OPEN + INVITE" : "INVITE FRIENDS");
                invite.Refresh();
                // Leaving applies only in someone else's known world, so the button is hidden
                // otherwise.
                leave.gameObject.SetActive(Party.WorldKnown && !Party.OwnWorld);
            });
        }

        /// <summary>The party tab's player rows: rebuilt when who is in the party changes,
        /// filled in on every refresh.</summary>
        private static void Players() {
            var list = new List<(int id, bool partyHost, bool worldHost)>();
            // Until the party has been heard from, or when it lists nobody, the page shows a
            // single row for this player as both party host and world host.
            if (Party.Heard && Party.Members.Count > 0) {
                foreach (var m in Party.Members) list.Add((m.Id, m.PartyHost, m.WorldHost));
            } else {
                list.Add((Room.MyId, true, true));
            }
            var key = new StringBuilder();
            // The key is every id followed by a comma, for example "5,9,". A member joining or
            // leaving, or the same members in another order, changes it and rebuilds the rows.
            foreach (var e in list) key.Append(e.id).Append(',');
            if (key.ToString() != rowsKey) {
                rowsKey = key.ToString();
                Ui.Clear(players);
                rows.Clear();
                foreach (var e in list) rows[e.id] = MakePlayer(e.id);
            }
            foreach (var e in list) {
                PlayerRow row;
                // Rows are only updated here; an id with no row in the dictionary is skipped.
                if (rows.TryGetValue(e.id, out row)) FillPlayer(row, e.id, e.partyHost);
            }
        }

        private static PlayerRow MakePlayer(int id) {
            // The local player's row gets a mic meter; every other row gets ping, talking dots,
            // mute and a volume slider instead. The PlayerRow fields for the other kind stay null,
            // which FillPlayer and LiveRows check.
            bool me = id == Room.MyId;
            var r = new PlayerRow();
            float w = PageW;
            r.Root = Ui.Row(players, 62f);
            Ui.Sliced(Ui.Picture(Ui.Fill(r.Root, "Line", 0f), Ui.SmallLine, Color.white), 2.5f);
            r.Strip = Ui.Image(r.Root, null, Color.white, 10f, 11f, 4f, 40f);
            Ui.Image(r.Root, null, new Color(0.12f, 0.12f, 0.12f, 1f), 22f, 11f, 40f, 40f);
            var avatar = Ui.Rect(r.Root, "Avatar", 22f, 11f, 40f, 40f);
            r.Avatar = avatar.gameObject.AddComponent<RawImage>();
            r.Avatar.raycastTarget = false;
            r.Crown = Ui.Image(r.Root, Ui.Crown, Color.white, 72f, 8f, 20f, 15f);
            // The crown is tilted 18 degrees.
            r.Crown.rectTransform.localEulerAngles = new Vector3(0f, 0f, 18f);
            r.Name = Ui.Text(r.Root, "", 19f, Color.white, TextAlignmentOptions.MidlineLeft, 74f, 5f, 240f, 26f);
            // The YOU tag's x is set later by FillPlayer, once the name's width is known.
            r.You = Ui.Rect(r.Root, "You", 0f, 9f, 34f, 18f);
            Ui.Sliced(Ui.Picture(r.You, Ui.SmallLine, new Color(0.6f, 0.6f, 0.6f)), 1.6f);
            Ui.Label(Ui.Fill(r.You, "Text", 0f), "YOU", 11f, new Color(0.7f, 0.7f, 0.7f), TextAlignmentOptions.Center);
            r.You.gameObject.SetActive(me);
            r.Status = Ui.Text(r.Root, "", 13f, new Color(0.8f, 0.8f, 0.8f), TextAlignmentOptions.MidlineLeft, 74f, 33f, 300f, 22f);
            if (me) {
                var meter = Ui.Picture(Ui.Rect(r.Root, "Meter", 360f, 26f, 220f, 10f), Ui.SmallLine, new Color(0.45f, 0.45f, 0.45f));
                Ui.Sliced(meter, 1.6f);
                // The fill starts at width 0; LiveRows sizes it up to 216, the 220-wide meter less
                // 2 on each side.
                var fill = Ui.Rect(meter.transform, "Fill", 2f, 2f, 0f, 6f);
                r.MeterFill = Ui.Picture(fill, null, Color.white);
            } else {
                r.Ping = Ui.Text(r.Root, "", 14f, Ui.Green, TextAlignmentOptions.MidlineRight, 360f, 17f, 80f, 28f);
                r.Talk = Ui.Text(r.Root, "", 16f, Ui.Orange, TextAlignmentOptions.MidlineLeft, 448f, 17f, 46f, 28f);
                r.Mute = Ui.Button(r.Root, "MUTE", 13f, () => {
                    var info = Profiles.Of(id);
                    info.Muted = !info.Muted;
                }, Control, 17f, 62f, 28f, TextAlignmentOptions.Center, true, 2.2f);
                Ui.Text(r.Root, "VOL", 13f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 572f, 17f, 36f, 28f);
                // The slider runs 0 to 1 over volume 0 to 2: slider 0.5 is volume 1.0, which
                // FillPlayer shows as 100%, and the top end shows 200%.
                r.Slider = Ui.Slider(r.Root, 608f, 18f, 150f, 26f, Profiles.Of(id).Volume / 2f, v => Profiles.Of(id).Volume = v * 2f);
                r.Volume = Ui.Text(r.Root, "", 14f, Color.white, TextAlignmentOptions.MidlineRight, 760f, 17f, Foot, 28f);
            }
            // The "more" button sits 46 in from the row's right edge; More gets the row so it can
            // place the popup beside it.
            Ui.MoreButton(r.Root, () => More(id, r.Root), w - 46f, 17f, 36f, 28f);
            return r;
        }

        private static void FillPlayer(PlayerRow r, int id, bool host) {
            bool me = id == Room.MyId;
            // The local player's details come from Profiles.Mine, everyone else's from
            // Profiles.Of.
            var info = me ? Profiles.Mine : Profiles.Of(id);
            r.Strip.color = info.Color;
            r.Avatar.texture = info.Avatar;
            // With no avatar texture, the image is made fully transparent so an empty white box
            // doesn't show.
            r.Avatar.color = info.Avatar != null ? Color.white : new Color(0f, 0f, 0f, 0f);
            r.Crown.gameObject.SetActive(host);
            // A host's name moves right from 74 to 96 to make room for the crown.
            float x = host ? 96f : 74f;
            r.Name.rectTransform.anchoredPosition = new Vector2(x, -5f);
            string name = me ? Profiles.Mine.SteamName : Profiles.NameOf(id);
            r.Name.text = "<color=#" + Ui.Hex(info.Color) + ">" + Typing.Escape((name ?? "").ToUpperInvariant()) + "</color>";
            if (r.You != null) {
                // The tag goes 8 after the name, with the name's width capped at its 240-wide box:
                // a host with a 100-wide name puts it at 96 + 100 + 8 = 204.
                r.You.anchoredPosition = new Vector2(x + Mathf.Min(r.Name.preferredWidth, 240f) + 8f, -9f);
            }
            r.Status.text = Status(info, me);
            if (r.Ping != null) {
                // A negative ping shows as blank. Below 80 ms the text is green, below 160 yellow,
                // and red from 160 on: 120 gives "120 MS" in yellow.
                r.Ping.text = info.Ping < 0f ? "" : string.Format("{0} MS", Mathf.RoundToInt(info.Ping));
                r.Ping.color = info.Ping < 80f ? Ui.Green : info.Ping < 160f ? Ui.Yellow : KillRed;
            }
            if (r.Mute != null) {
                r.Mute.Set(info.Muted ? "MUTED" : "MUTE");
                r.Mute.On = info.Muted;
                r.Mute.Accent = info.Muted ? KillRed : Color.white;
                r.Mute.TextOn = Color.white;
                r.Mute.Refresh();
                r.Volume.text = string.Format("{0}%", Mathf.RoundToInt(info.Volume * 100f));
            }
        }

        /// <summary>Every frame: the run's clock, the mic meters and who is talking.</summary>
        private static void LiveRows() {
            // The footer clock is rewritten every frame, not on the 0.25 s refresh.
            if (footRun != null) footRun.text = "THIS RUN  " + Replay.RunClock;
            if (micMeter != null && tab == TabVoice) {
                var bar = micMeter.transform.parent as RectTransform;
                if (bar != null) {
                    // The meter is driven by time, not by sound level. While Voice.Talking is
                    // true, amount = 0.35 + 0.6 × |sin 13t| × |sin(5.3t + 1)| stays between 0.35
                    // and 0.95; when it is false, amount is 0.
                    float amount = Voice.Talking
                        ? 0.35f + 0.6f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 13f)) * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5.3f + 1f))
                        : 0f;
                    // The fill spans the bar's width less 4 (2 each side) times amount, and it is
                    // switched off when amount is at or under 0.01, that is when not talking.
                    micMeter.rectTransform.sizeDelta = new Vector2(Mathf.Max(0f, bar.rect.width - 4f) * amount, 10f);
                    micMeter.enabled = amount > 0.01f;
                }
            }
            foreach (var pair in rows) {
                var r = pair.Value;
                if (r.MeterFill != null) {
                    float amount = Voice.Talking
                        ? 0.35f + 0.6f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 13f)) * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5.3f + 1f))
                        : 0f;
                    // 216 is the inner width of the 220-wide row meter, so amount 0.5 gives a
                    // 108-wide fill.
                    r.MeterFill.rectTransform.sizeDelta = new Vector2(216f * amount, 6f);
                    r.MeterFill.enabled = amount > 0.01f;
                }
                if (r.Talk != null) {
                    bool speaking = Voice.IsSpeaking(pair.Key);
                    // Dots cycle 1, 2, 3 six steps a second: at t = 0.5, (int)3 % 3 = 0, so one
                    // dot.
                    int dots = speaking ? 1 + (int)(Time.unscaledTime * 6f) % 3 : 0;
                    r.Talk.text = speaking ? new string('·', dots) : "";
                }
            }
        }

        private static string Status(Profiles.Info i, bool me) {
            // Other players whose details aren't fresh show CONNECTING... whatever their state;
            // the local player never does.
            if (!me && !i.Fresh) return "<color=#888888>CONNECTING...</color>";
            // The level name is added only when that player is in a different scene from ours.
            string where = i.Scene == SceneHelper.CurrentScene ? "" : " · " + Typing.Escape(Party.LevelName(i.Scene).ToUpperInvariant());
            switch (i.State) {
                case Profiles.StateMenu:
                    return "<color=#BDBDBD>IN LOBBY</color>";
                case Profiles.StateDead:
                    // A dead player without the watching flag shows DEAD, with SPECTATING added
                    // when that flag is set; the watching flag shows WATCHING instead.
                    if ((i.Flags & Profiles.FlagWatching) == 0) {
                        return "<color=#E05040>DEAD</color>" + ((i.Flags & Profiles.FlagSpectating) != 0 ? " · <color=#FFA030>SPECTATING</color>" : "") + where;
                    }
                    return "<color=#FFA030>WATCHING</color>" + where;
                case Profiles.StateDone:
                    return "<color=#FFD02E>LEVEL COMPLETE</color> · " + Typing.Escape(i.Rank) + " " + PartyHud.Clock(i.Seconds) + where;
                default:
                    // Any other state counts as alive, with HP shown no lower than 0.
                    return string.Format("ALIVE · {0} HP", Mathf.Max(0, i.Hp)) + where;
            }
        }

        /// <summary>The "more" popup beside a player's row; a second press on the same row shuts it.</summary>
        private static void More(int id, RectTransform row) {
            // A second press on the same row while its popup is up only hides it and clears
            // popupFor.
            if (popupFor == id && popup.gameObject.activeSelf) {
                popup.gameObject.SetActive(false);
                popupFor = int.MinValue;
                return;
            }
            popupFor = id;
            Ui.Clear(popup);
            bool me = id == Room.MyId;
            Party.Member member = null;
            // Party members are scanned for this id; member stays null when the id isn't among
            // them.
            foreach (var m in Party.Members) {
                if (m.Id == id) member = m;
            }
            var items = new List<(string label, Action act)>();
            // MAKE HOST appears only to the party host, for another member who isn't party host
            // already.
            if (!me && member != null && Party.IAmHost && !member.PartyHost) {
                items.Add(("MAKE HOST", () => Party.MakeHost(member)));
            }
            // The Minos item reads BACK TO V1 only when Minos is free and this id is the current
            // Minos; otherwise it reads TURN INTO MINOS.
            if (MinosMode.CanFree && (member != null || me)) {
                items.Add((MinosMode.Free && MinosMode.MinosId == id ? "BACK TO V1" : "TURN INTO MINOS", () => MinosMode.HostFree(id)));
            }
            // KICK appears only to the party host, for another member who isn't the world host.
            if (!me && member != null && Party.IAmHost && !member.WorldHost) {
                items.Add(("KICK", () => Party.KickOut(member)));
            }
            if (!me) {
                var info = Profiles.Of(id);
                items.Add((info.Muted ? "UNMUTE" : "MUTE", () => info.Muted = !info.Muted));
            }
            items.Add(("STEAM PROFILE", () => Profiles.OpenSteamProfile(id)));
            // The height is 8 of padding above and below plus 38 a button, less the last gap of 6:
            // three items give 16 + 114 − 6 = 124, and the last button ends at 8 + 76 + 32 = 116.
            float h = 16f + items.Count * 38f - 6f;
            // The width is 196: a 180-wide button with 8 on each side.
            popup.sizeDelta = new Vector2(196f, h);
            var back = Ui.Picture(Ui.Fill(popup, "Back", 0f), Ui.BoxLineBlack, Color.white);
            Ui.Sliced(back, 2.5f);
            back.raycastTarget = true;
            for (int i = 0; i < items.Count; i++) {
                // act is copied out of the tuple on each pass, so each button's lambda keeps its
                // own action. Each click also hides the popup afterwards.
                var act = items[i].act;
                var b = Ui.Button(popup, items[i].label, 16f, () => {
                    act();
                    popup.gameObject.SetActive(false);
                    popupFor = int.MinValue;
                }, 8f, 8f + i * 38f, 180f, 32f, TextAlignmentOptions.Center, true, 2.2f);
                // KICK is found by its label and drawn in red.
                if (items[i].label == "KICK") {
                    b.Accent = KillRed;
                    b.Refresh();
                }
            }
            var corners = new Vector3[4];
            // corners[2] is the row's top-right corner in world space; the popup is put there
            // first, so its anchored position can be read in the panel's terms.
            row.GetWorldCorners(corners);
            popup.position = corners[2];
            var at = popup.anchoredPosition;
            // From the row's corner the popup moves 206 left (its 196 width and a gap of 10) and
            // 49 down.
            var beside = new Vector2(at.x - 10f - 196f, at.y - 49f);
            // When −y + h would pass 684, the popup opens upward instead: a row corner at y −600
            // with h 124 gives beside.y −649, and 649 + 124 = 773 > 684, so y becomes −600 − 13 +
            // 124 = −489.
            popup.anchoredPosition = -beside.y + h > 684f ? new Vector2(beside.x, at.y - 13f + h) : beside;
            // The popup is moved last among its siblings so it draws over the page and its rows.
            popup.SetAsLastSibling();
            popup.gameObject.SetActive(true);
        }

        private static void VoicePage(Transform p) {
            var refresh = refreshers[TabVoice];
            // Each column is half the page less 24: 470 − 24 = 446, with a divider line at 470.
            float colW = PageW * 0.5f - 24f;
            float pageH = 482f;
            Ui.Text(p, "-- MICROPHONE --", 20f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, 0f, colW, In);
            // The mic button switches between 0 (off) and the last mode that wasn't off.
            // lastMicMode starts at 1, and Max(1, …) never lets it turn the mic back on as 0.
            UiButton mic = Ui.Button(p, "", 19f, () => {
                if (Plugin.VoiceMode.Value == 0) {
                    Plugin.VoiceMode.Value = Mathf.Max(1, lastMicMode);
                    return;
                }
                lastMicMode = Plugin.VoiceMode.Value;
                Plugin.VoiceMode.Value = 0;
            }, 0f, 38f, 160f, 34f, TextAlignmentOptions.Center, true, 3f);
            // Index 0 is push to talk (mode 1) and index 1 is voice activation (mode 2). While the
            // mic is off, the dropdown shows the remembered mode, and a choice is only remembered
            // until the mic goes back on.
            UiButton mode = Ui.Dropdown(p, 19f, 0f, 80f, colW, 34f, new[] { "PUSH TO TALK", "VOICE ACTIVATION" },
                () => (Plugin.VoiceMode.Value == 0 ? lastMicMode : Plugin.VoiceMode.Value) == 2 ? 1 : 0,
                i => {
                    int m = i == 1 ? 2 : 1;
                    lastMicMode = m;
                    if (Plugin.VoiceMode.Value != 0) Plugin.VoiceMode.Value = m;
                });
            // The meter leaves 92 at the right of the column for the TEST button.
            var meter = Ui.Rect(p, "Meter", 0f, 129f, colW - 92f, 12f);
            Ui.Picture(meter, null, new Color(0.08f, 0.08f, 0.08f, 1f));
            Ui.Sliced(Ui.Picture(Ui.Fill(meter, "Line", 0f), Ui.SmallLine, new Color(0.45f, 0.45f, 0.45f)), 1.6f);
            // This fill is animated by LiveRows, and only while the voice tab is the one shown.
            micMeter = Ui.Picture(Ui.Rect(meter, "Fill", 2f, 2f, 0f, 8f), null, Color.white);
            UiButton test = Ui.Button(p, "TEST", 18f, () => Voice.TestingMic = !Voice.TestingMic,
                colW - 82f, 121f, 82f, In, TextAlignmentOptions.Center, true, 3f);
            test.TextOn = Color.black;
            micCaption = Ui.Text(p, "", 15f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 0f, 158f, colW, 26f);
            Ui.Text(p, "-- LISTENING --", 20f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, 196f, colW, In);
            SwitchRow(p, refresh, 234f, colW, "HEAR PLAYERS", () => !Voice.Deafened, v => Voice.Deafened = !v);
            Ui.Text(p, "VOLUME", 19f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, 270f, 150f, 32f);
            var volText = Ui.Text(p, "", 18f, Color.white, TextAlignmentOptions.MidlineRight, colW - 70f, 270f, 70f, 32f);
            // The slider's 0 to 1 covers voice volume 0 to 3: slider 0.5 sets 1.5, shown as 150%.
            UiSlider vol = Ui.Slider(p, 160f, 273f, colW - 240f, 26f, Mathf.InverseLerp(0f, 3f, Plugin.VoiceVolume.Value), v => {
                Plugin.VoiceVolume.Value = Mathf.Lerp(0f, 3f, v);
                volText.text = string.Format("{0}%", Mathf.RoundToInt(Plugin.VoiceVolume.Value * 100f));
            });
            SwitchRow(p, refresh, 306f, colW, "ENVIRONMENT FX", () => Plugin.VoiceEffects.Value, v => Plugin.VoiceEffects.Value = v);
            Ui.Text(p, "Quality, device and activation level are Steam's (its voice settings). The push-to-talk key is in OPTIONS > " + Brand.Name + " > VOICE CHAT.",
                14f, new Color(0.45f, 0.45f, 0.45f), TextAlignmentOptions.TopLeft, 0f, 348f, colW, 52f).enableWordWrapping = true;
            Ui.Line(p, new Color(0.35f, 0.35f, 0.35f), PageW * 0.5f, 0f, 2f, pageH);
            float right = PageW * 0.5f + 24f;
            Ui.Text(p, "-- PLAYERS --", 20f, Color.white, TextAlignmentOptions.MidlineLeft, right, 0f, 300f, In);
            talkingCount = Ui.Text(p, "", 16f, Ui.Grey, TextAlignmentOptions.MidlineRight, right, 0f, colW, In);
            // −1 never equals a real count, so the first VoiceRows call always writes the talking
            // count.
            talkingShown = -1;
            ScrollRect scroll;
            voicePlayers = Ui.Scroll(p, right, 38f, colW, pageH - 38f, 6f, out scroll);
            // An empty key makes the first VoiceRows after a build rebuild the list.
            voiceRowsKey = "";
            refresh.Add(() => {
                int m = Plugin.VoiceMode.Value;
                mic.Set(m != 0 ? "·  MIC ON" : "<color=#888888>MIC OFF</color>");
                // The mic button is never drawn as switched on; its label carries the state.
                mic.On = false;
                mic.Refresh();
                mode.Refresh();
                test.On = Voice.TestingMic;
                test.Refresh();
                // Mode 2 reads ALWAYS LISTENING, 0 reads MIC OFF, and any other mode names the
                // push-to-talk key, with V used when none is stored.
                micCaption.text = m == 2 ? "ALWAYS LISTENING"
                    : m == 0 ? "MIC OFF"
                    : "HOLD " + (Plugin.VoiceKey.Value ?? "V").ToUpperInvariant() + " TO TALK";
                vol.Set(Mathf.InverseLerp(0f, 3f, Plugin.VoiceVolume.Value));
                volText.text = string.Format("{0}%", Mathf.RoundToInt(Plugin.VoiceVolume.Value * 100f));
                VoiceRows(colW);
            });
        }

        /// <summary>
        /// A label with a switch at the column's right edge; the refresher sets the switch from get
        /// each time the page refreshes.
        /// </summary>
        private static void SwitchRow(Transform p, List<Action> refresh, float y, float w, string label, Func<bool> get, Action<bool> set) {
            Ui.Text(p, label, 19f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, y, w - 60f, 32f);
            var sw = Ui.Check(p, w - 34f, y + 2f, get(), set, 28f);
            refresh.Add(() => sw.Set(get()));
        }

        /// <summary>The voice tab's list of the others: rebuilt when who is in the party changes.</summary>
        private static void VoiceRows(float w) {
            // The local player is left out of the list; the others who are speaking are counted
            // along the way.
            var ids = new List<int>();
            int talking = 0;
            foreach (var m in Party.Members) {
                if (m.Id == Room.MyId) continue;
                ids.Add(m.Id);
                if (Voice.IsSpeaking(m.Id)) talking++;
            }
            // The count text is rewritten only when the number changes.
            if (talking != talkingShown) {
                talkingShown = talking;
                talkingCount.text = string.Format("{0} TALKING", talking);
            }
            // The key is the ids joined by commas, for example "5,9", so joins, leaves and order
            // changes rebuild the list.
            string key = string.Join(",", ids);
            if (key != voiceRowsKey) {
                voiceRowsKey = key;
                Ui.Clear(voicePlayers);
                voiceRowRefresh.Clear();
                // An empty party gets one grey row saying nobody else is there instead of an empty
                // list.
                if (ids.Count == 0) {
                    Ui.Text(Ui.Row(voicePlayers, 40f), "NOBODY ELSE IN THE PARTY", 14f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 0f, 0f, w, 40f);
                }
                foreach (int id in ids) {
                    var row = Ui.Row(voicePlayers, 80f);
                    var name = Ui.Text(row, "", 20f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, 0f, w - 180f, In);
                    var talk = Ui.Text(row, "", 16f, KillRed, TextAlignmentOptions.MidlineRight, w - 180f, 0f, 70f, In);
                    var mute = Ui.Button(row, "MUTE", 15f, () => {
                        var info = Profiles.Of(id);
                        info.Muted = !info.Muted;
                    }, w - 90f, 1f, 90f, 28f, TextAlignmentOptions.Center, true, 2.2f);
                    Ui.Text(row, "VOLUME", 13f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 0f, 38f, 70f, 28f);
                    var pct = Ui.Text(row, "", 17f, Color.white, TextAlignmentOptions.MidlineRight, w - 60f, 38f, 60f, 28f);
                    // The slider starts at the stored volume halved and clamped to 0–1. While
                    // dragging, the percent is v × 200, the same as the refresher's volume × 100
                    // within that range.
                    Ui.Slider(row, 80f, 40f, w - 150f, 26f, Mathf.Clamp01(Profiles.Of(id).Volume / 2f), v => {
                        Profiles.Of(id).Volume = v * 2f;
                        pct.text = string.Format("{0}%", Mathf.RoundToInt(v * 200f));
                    });
                    Ui.Line(row, new Color(0.3f, 0.3f, 0.3f), 0f, 76f, w, 1f);
                    // Each row's update action is kept in voiceRowRefresh, which is cleared on
                    // every rebuild so only the current rows are updated.
                    voiceRowRefresh.Add(() => {
                        var info = Profiles.Of(id);
                        name.text = "<color=#" + Ui.Hex(info.Color) + ">" + Typing.Escape(Profiles.NameOf(id).ToUpperInvariant()) + "</color>";
                        talk.text = Voice.IsSpeaking(id) ? "---" : "<color=#555555>---</color>";
                        mute.Set(info.Muted ? "MUTED" : "MUTE");
                        mute.On = info.Muted;
                        mute.Accent = info.Muted ? KillRed : Color.white;
                        mute.TextOn = Color.white;
                        mute.Refresh();
                        pct.text = string.Format("{0}%", Mathf.RoundToInt(info.Volume * 100f));
                    });
                }
            }
            // The per-row updates run on every call, rebuild or not.
            foreach (var r in voiceRowRefresh) r();
        }

        private static void ReplayPage(Transform p) {
            float colW = PageW * 0.5f - 24f;
            float pageH = 482f;
            Ui.Text(p, "-- REPLAY --", 20f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, 0f, colW, 28f);
            Ui.Text(p, "The run is kept from level start. A replay is saved at the end, or when you press SAVE.",
                15f, Ui.Grey, TextAlignmentOptions.TopLeft, 0f, In, colW, 52f).enableWordWrapping = true;
            Ui.Button(p, "SAVE NOW", 19f, Replay.SaveNow, 0f, 84f, colW, 40f, TextAlignmentOptions.Center, false, 3f);
            Ui.Text(p, "-- LAST SAVED --", 20f, Color.white, TextAlignmentOptions.MidlineLeft, 0f, 160f, colW, 28f);
            lastSaved = Ui.Text(p, "", 17f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 10f, 196f, colW - 100f, In);
            Ui.Button(p, "FOLDER", 15f, Replay.OpenFolder, colW - 80f, 198f, 80f, 26f, TextAlignmentOptions.Center, true, 2.2f);
            Ui.Line(p, new Color(0.3f, 0.3f, 0.3f), 0f, 232f, colW, 1f);
            Ui.Text(p, "Replays can be turned off in the GAME tab.", 15f, Ui.Grey, TextAlignmentOptions.TopLeft, 0f, 242f, colW, 40f).enableWordWrapping = true;
            Ui.Line(p, new Color(0.35f, 0.35f, 0.35f), PageW * 0.5f, 0f, 2f, pageH);
            float right = PageW * 0.5f + 24f;
            Ui.Text(p, "-- MARKS --", 20f, Color.white, TextAlignmentOptions.MidlineLeft, right, 0f, colW, 28f);
            Ui.Button(p, "MARK THIS MOMENT", 19f, Replay.Mark, right, 36f, colW, 40f, TextAlignmentOptions.Center, false, 3f);
            Ui.Text(p, "Saved with the file. Shows on the playback timeline as a bookmark.",
                15f, Ui.Grey, TextAlignmentOptions.TopLeft, right, 84f, colW, 44f).enableWordWrapping = true;
            marksText = Ui.Text(p, "", 16f, Ui.Grey, TextAlignmentOptions.TopLeft, right, 132f, colW, pageH - 140f);
            marksText.enableWordWrapping = true;
            // The replay tab's two labels are simply re-read from Replay on each refresh.
            refreshers[TabReplay].Add(() => {
                lastSaved.text = Replay.LastSavedLabel;
                marksText.text = Replay.MarksLabel;
            });
        }

        private static void HudPage(Transform p) {
            ScrollRect scroll;
            var list = Ui.Scroll(p, 0f, 0f, PageW, 482f, 4f, out scroll);
            var refresh = refreshers[TabLook];
            Section(list, "PARTY HUD", "In a level.");
            Toggle(list, refresh, "Party style meter (co-op)", () => Plugin.PartyStyleOn.Value, v => Plugin.PartyStyleOn.Value = v);
            Toggle(list, refresh, "The others' cards (top left)", () => Plugin.PartyHudOn.Value, v => Plugin.PartyHudOn.Value = v);
            Slider(list, refresh, "Cards' size", 0.5f, 2f, () => Plugin.HudScale.Value, v => Plugin.HudScale.Value = v,
                v => string.Format("{0}%", Mathf.RoundToInt(v * 100f)));
            Toggle(list, refresh, "Names over their V1s", () => Plugin.NameTags.Value, v => Plugin.NameTags.Value = v);
            Toggle(list, refresh, "Chat (bottom left; Enter to type)", () => Plugin.ShowChat.Value, v => Plugin.ShowChat.Value = v);
            Section(list, "SPECTATING", "Through their eyes; with this on, F switches to behind them.");
            Toggle(list, refresh, "Third person (F)", () => Plugin.SpectateThirdPerson.Value, v => Plugin.SpectateThirdPerson.Value = v);
            Section(list, "YOUR LOOK", "How the others see your V1.");
            LookPicker(list, refresh);
            // The colour cycles AUTO (−1), 0, 1 … up to the last colour and back to −1: with 8
            // colours, 7 + 1 ≥ 8 gives −1. A stored value outside the range also shows AUTO.
            Cycle(list, refresh, "Your colour (name, card)",
                () => Plugin.MyColor.Value >= 0 && Plugin.MyColor.Value < Profiles.Colors.Length ? Profiles.Colors[Plugin.MyColor.Value].Item1 : "AUTO",
                () => Plugin.MyColor.Value = Plugin.MyColor.Value + 1 >= Profiles.Colors.Length ? -1 : Plugin.MyColor.Value + 1);
            Section(list, "YOUR HAT", "On your V1 for the others; for you in third person (F5).");
            HatPicker(list, refresh);
        }

        /// <summary>The hats, four to a line; the one worn is lit.</summary>
        private static void HatPicker(Transform list, List<Action> refresh) {
            // Each hat button is (940 − 24 − 30) / 4 = 221.5 wide. The number of lines is the hat
            // count divided by four, rounded up, and each line takes 50.
            float w = (PageW - 24f - In) / 4f;
            int lines = (Hats.Names.Length + 4 - 1) / 4;
            var row = Ui.Row(list, lines * Foot);
            var buttons = new UiButton[Hats.Names.Length];
            Action show = () => {
                // The stored hat is clamped into range, so a bad value lights the first or last
                // hat.
                int on = Mathf.Clamp(Plugin.Hat.Value, 0, Hats.Names.Length - 1);
                for (int i = 0; i < buttons.Length; i++) {
                    buttons[i].On = i == on;
                    buttons[i].Accent = i == on ? Ui.Red : Color.white;
                    buttons[i].TextOn = Color.white;
                    buttons[i].Refresh();
                }
            };
            for (int i = 0; i < Hats.Names.Length; i++) {
                int hat = i;
                buttons[i] = Ui.Button(row, Hats.Names[i], 17f, () => {
                    Plugin.Hat.Value = hat;
                    Plugin.Log.LogInfo("panel: hat " + Hats.Names[hat]);
                    show();
                }, 12f + i % 4 * (w + 10f), i / 4 * Foot, w, 40f, TextAlignmentOptions.Center, true, 3f);
            }
            show();
            refresh.Add(show);
        }

        private static void Section(Transform list, string title, string note = null) {
            // A section with a note is 62 high, and one without is 44.
            var row = Ui.Row(list, note != null ? 62f : 44f);
            Ui.Text(row, "-- " + title + " --", 20f, Color.white, TextAlignmentOptions.MidlineLeft, 4f, 8f, 600f, In);
            if (note != null) {
                Ui.Text(row, note, 15f, Ui.Grey, TextAlignmentOptions.MidlineLeft, 4f, 38f, PageW - 8f, 20f);
            }
        }

        /// <summary>
        /// Every labelled setting row is 40 high, with its label upper-cased; the control is placed
        /// at x 500 in the returned row.
        /// </summary>
        private static RectTransform Labeled(Transform list, string label) {
            var row = Ui.Row(list, 40f);
            Ui.Text(row, label.ToUpperInvariant(), 18f, Color.white, TextAlignmentOptions.MidlineLeft, 12f, 4f, 480f, 32f);
            return row;
        }

        private const float Control = 500;   // column of the controls

        /// <summary>A labelled switch for one setting.</summary>
        private static void Toggle(Transform list, List<Action> refresh, string label, Func<bool> get, Action<bool> set) {
            var row = Labeled(list, label);
            var sw = Ui.Check(row, Control, 5, get(), set, In);
            refresh.Add(() => sw.Set(get()));
        }

        /// <summary>A labelled dropdown for one setting.</summary>
        private static void Choice(Transform list, List<Action> refresh, string label, string[] choices,
                                   Func<int> get, Action<int> set) {
            // The dropdown fills 940 − 60 − 500 = 380. The shown index is clamped into the list,
            // and a choice also sets refreshAt to 0 so the rest of the page follows on the next
            // frame.
            Ui.Dropdown(Labeled(list, label), 17, Control, 5, PageW - 60 - Control, In, choices,
                () => Math.Min(Math.Max(get(), 0), choices.Length - 1),
                v => { set(v); refreshAt = 0f; });
        }

        private static int KeyIndex(string[] keys, string key) {
            // A stored key that isn't in the list, or is null, gives −1 from FindIndex, which
            // becomes 0, the first key. Case is ignored.
            return Math.Max(0, Array.FindIndex(keys, k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)));
        }

        private static void RulesPage(Transform p) {
            ScrollRect scroll;
            var list = Ui.Scroll(p, 0f, 0f, PageW, 482f, 4f, out scroll);
            var refresh = refreshers[TabRules];
            Section(list, "GAME MODE", "The party host's: everyone plays by them. Only the host can change them.");
            // MINOS PRIME is a third entry but isn't a party rules mode: choosing it sets the
            // rules to co-op and selects Minos, and the dropdown shows 2 whenever Minos is
            // selected.
            Choice(list, refresh, "Game mode", new[] { "CO-OP", "VERSUS", "MINOS PRIME" },
                () => MinosMode.Selected ? 2 : PartyRules.Mode,
                v => {
                    if (v == 2) {
                        PartyRules.SetMode(PartyRules.ModeCoop);
                        MinosMode.SetSelected(true);
                        return;
                    }
                    MinosMode.SetSelected(false);
                    PartyRules.SetMode(v);
                });
            Choice(list, refresh, "Versus: win by", new[] { PartyRules.WinByName(true), PartyRules.WinByName(false) },
                () => PartyRules.VersusScore ? 0 : 1,
                v => PartyRules.SetVersusScore(v == 0));
            Choice(list, refresh, "Versus: race", new[] { PartyRules.RaceName(false), PartyRules.RaceName(true) },
                () => PartyRules.VersusLayer ? 1 : 0,
                v => PartyRules.SetVersusLayer(v == 1));
            Toggle(list, refresh, "Level vote on the party screen",
                () => PartyRules.Mine ? Plugin.LevelVote.Value : PartyRules.Vote, PartyRules.SetVote);
            Section(list, "THE PARTY");
            Toggle(list, refresh, "PvP", () => PvpSetting.On, PvpSetting.Set);
            Slider(list, refresh, "PvP damage", 0.1f, 3f, () => PvpSetting.Damage, PvpSetting.SetDamage,
                v => string.Format("{0}%", Mathf.RoundToInt(v * 100f)));
            Toggle(list, refresh, "Players bump into each other", () => PlayerCollision.On, PlayerCollision.Set);
            Slider(list, refresh, "Enemy health per extra player", 0f, 2f, () => PartyRules.EnemyHealth, PartyRules.SetEnemyHealth,
                v => string.Format("+{0}%", Mathf.RoundToInt(v * 100f)));
            Slider(list, refresh, "Boss health per extra player", 0f, 2f, () => PartyRules.BossHealth, PartyRules.SetBossHealth,
                v => string.Format("+{0}%", Mathf.RoundToInt(v * 100f)));
            Choice(list, refresh, "Server list", new[] { "INVITE ONLY", "STEAM FRIENDS", "EVERYONE" },
                () => Plugin.ListWorld.Value, v => Plugin.ListWorld.Value = v);
        }

        private static void GamePage(Transform p) {
            ScrollRect scroll;
            var list = Ui.Scroll(p, 0f, 0f, PageW, 482f, 4f, out scroll);
            var refresh = refreshers[TabGame];
            Section(list, "IN A PARTY");
            Toggle(list, refresh, "Go where the party host goes", () => Plugin.FollowHost.Value, v => Plugin.FollowHost.Value = v);
            Toggle(list, refresh, "Rejoin by itself after a drop or a crash", () => Plugin.AutoRejoin.Value, v => Plugin.AutoRejoin.Value = v);
            Toggle(list, refresh, "Back on solid ground if you fall out", () => Plugin.OutOfMapRescue.Value, v => Plugin.OutOfMapRescue.Value = v);
            Toggle(list, refresh, "Voices from their V1", () => Plugin.VoiceProximity.Value, v => Plugin.VoiceProximity.Value = v);
            Section(list, "DYING IN A PARTY", "While someone else in the party is still alive in the level.");
            Toggle(list, refresh, "Spectate them until a checkpoint", () => Plugin.SpectateOnDeath.Value, v => Plugin.SpectateOnDeath.Value = v);
            Toggle(list, refresh, "Teammates can revive you", () => Plugin.Revive.Value, v => Plugin.Revive.Value = v);
            Slider(list, refresh, "Time to revive", 1f, 10f, () => Plugin.ReviveSeconds.Value, v => Plugin.ReviveSeconds.Value = v,
                v => string.Format("{0:0.0} S", v));
            Section(list, "SCOREBOARD AND PINGS");
            Toggle(list, refresh, "Scoreboard (level's end, key held)", () => Plugin.Scoreboard.Value, v => Plugin.Scoreboard.Value = v);
            // The dropdown shows the upper-cased names, but the setting stores the entry from
            // BoardKeys as written.
            Choice(list, refresh, "Scoreboard key", Upper(BoardKeys),
                () => KeyIndex(BoardKeys, Plugin.ScoreboardKey.Value), v => Plugin.ScoreboardKey.Value = BoardKeys[v]);
            Toggle(list, refresh, "Pings (mark an enemy or a spot)", () => Plugin.Pings.Value, v => Plugin.Pings.Value = v);
            Choice(list, refresh, "Ping key", Upper(PingKeys),
                () => KeyIndex(PingKeys, Plugin.PingKey.Value), v => Plugin.PingKey.Value = PingKeys[v]);
            Toggle(list, refresh, "A speaker over whoever's talking", () => Plugin.TalkIcons.Value, v => Plugin.TalkIcons.Value = v);
            Section(list, "REPLAYS");
            Toggle(list, refresh, "Record replays", () => Plugin.ReplaysOn.Value, v => Plugin.ReplaysOn.Value = v);
            Section(list, "SHADERS", "K turns them on and off in a level.");
            Toggle(list, refresh, "Shaders", () => ShaderPack.On, v => ShaderPack.On = v);
            Choice(list, refresh, "Quality", Upper(ShaderPack.TierNames), () => ShaderPack.TierIndex, v => ShaderPack.TierIndex = v);
            // One slider per shader setting, each with its own range; n is copied so each closure
            // keeps its own setting index.
            for (int i = 0; i < ShaderPack.SettingCount; i++) {
                int n = i;
                Slider(list, refresh, ShaderPack.SettingName(n), ShaderPack.SettingMin(n), ShaderPack.SettingMax(n),
                    () => ShaderPack.GetSetting(n), v => ShaderPack.SetSetting(n, v),
                    v => string.Format("{0}%", Mathf.RoundToInt(v * 100f)));
            }
            // After the reset, refreshAt is set to 0 so the shader controls on this page show the
            // preset's values on the next frame.
            Button(list, "The preset's own look", "RESET", () => {
                ShaderPack.ResetLook();
                refreshAt = 0f;
            });
        }

        /// <summary>
        /// Null entries come out as empty strings.
        /// </summary>
        private static string[] Upper(string[] a) {
            var r = new string[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = (a[i] ?? "").ToUpperInvariant();
            return r;
        }

        /// <summary>A labelled button that steps through the values, showing the current one.</summary>
        private static void Cycle(Transform list, List<Action> refresh, string label, Func<string> shown, Action next) {
            var row = Labeled(list, label);
            UiButton b = null;
            // b is declared before it is assigned, so the click lambda can relabel its own button.
            b = Ui.Button(row, "", 17f, () => {
                next();
                b.Set("<  " + shown() + "  >");
            }, Control, 5f, 330f, In, TextAlignmentOptions.Center, true, 3f);
            refresh.Add(() => b.Set("<  " + shown() + "  >"));
            b.Set("<  " + shown() + "  >");
        }

        /// <summary>A labelled slider from min to max, with its value written beside it.</summary>
        private static void Slider(Transform list, List<Action> refresh, string label, float min, float max,
                                   Func<float> get, Action<float> set, Func<float, string> shown) {
            var row = Labeled(list, label);
            // The value text sits at x 750 with width 940 − 500 − 258 = 182, to the right of the
            // 240-wide slider.
            var value = Ui.Text(row, "", 15f, Color.white, TextAlignmentOptions.MidlineRight, 750f, 4f, PageW - Control - 258f, 32f);
            // The slider works in 0–1 and maps to min–max. For min 0.5 and max 2, a stored 1.25
            // puts it at 0.5. The text is written from get() after set, so it shows the value as
            // stored.
            var s = Ui.Slider(row, Control, 7f, 240f, 26f, Mathf.InverseLerp(min, max, get()), v => {
                set(Mathf.Lerp(min, max, v));
                value.text = shown(get());
            });
            refresh.Add(() => {
                s.Set(Mathf.InverseLerp(min, max, get()));
                value.text = shown(get());
            });
            value.text = shown(get());
        }

        private static void Button(Transform list, string label, string button, Action click) {
            Ui.Button(Labeled(list, label), button, 15f, click, Control, 5f, 120f, In, TextAlignmentOptions.Center, true, 3f);
        }

        /// <summary>The stored colour for one part of the V1, as bare upper-case hex ("" is the V1's own).</summary>
        private static string LookGet(int part) {
            // Part 0 is the body, 1 the lights, and anything else the wings.
            string hex = part == 0 ? Plugin.BodyColour.Value
                       : part == 1 ? Plugin.LightsColour.Value
                       : Plugin.WingsColour.Value;
            // Spaces and any leading '#' are trimmed and the rest upper-cased, so " #ff8800" comes
            // back as "FF8800".
            return (hex ?? "").Trim().TrimStart('#').ToUpperInvariant();
        }

        private static void LookSet(int part, string hex) {
            if (part == 0) {
                Plugin.BodyColour.Value = hex;
                return;
            }
            if (part == 1) {
                Plugin.LightsColour.Value = hex;
                return;
            }
            Plugin.WingsColour.Value = hex;
        }

        private static Color LookColour(int part) {
            string hex = LookGet(part);
            Color c;
            // Anything that isn't six characters of valid hex falls back to that part's default in
            // LookOwn.
            if (hex.Length != 6 || !ColorUtility.TryParseHtmlString("#" + hex, out c)) return LookOwn[part];
            return c;
        }

        /// <summary>
        /// The colour picker for the three parts of the V1: a part's button, a colour wheel, a
        /// brightness bar and a preview. The colour is stored when the drag is let go.
        /// </summary>
        private static void LookPicker(Transform list, List<Action> refresh) {
            var row = Ui.Row(list, 254f);
            var parts = new UiButton[3];
            var chips = new Image[3];
            UiButton own = null;
            TextMeshProUGUI hexText = null;
            Image preview = null;
            RectTransform marker = null;
            RectTransform handle = null;
            Image markerFill = null;
            float wheelSize = 236f;
            float barH = 236f;
            // Redraws the picker from pickH, pickS and pickV: preview, wheel marker and bar
            // handle. It also repaints the 64-pixel brightness gradient for the current hue and
            // saturation each time.
            Action visual = () => {
                Color colour = Color.HSVToRGB(pickH, pickS, pickV);
                preview.color = colour;
                markerFill.color = colour;
                marker.anchoredPosition = ColourPicker.At(pickH, pickS) * (wheelSize * 0.5f);
                // The handle is kept 3 inside each end of the bar: V 0 sits at 3 and V 1 at 233.
                handle.anchoredPosition = new Vector2(0f, pickV * (barH - 6f) + 3f);
                if (brightTex == null) {
                    brightTex = new Texture2D(1, 64, TextureFormat.RGBA32, false);
                    brightTex.wrapMode = TextureWrapMode.Clamp;
                }
                // Pixel y gets brightness y / 63, so the bottom pixel is black and the top one
                // full brightness.
                for (int y = 0; y < 64; y++) brightTex.SetPixel(0, y, Color.HSVToRGB(pickH, pickS, y / 63f));
                brightTex.Apply();
                string hex = LookGet(lookPart);
                // While dragging, the hex shows the live colour. Otherwise it shows the stored
                // hex, or V1'S OWN when nothing valid is stored.
                hexText.text = picking ? "#" + ColorUtility.ToHtmlStringRGB(colour) : hex.Length == 6 ? "#" + hex : "V1'S OWN";
            };
            Action show = () => {
                for (int i = 0; i < 3; i++) {
                    parts[i].On = i == lookPart;
                    parts[i].Refresh();
                    chips[i].color = LookColour(i);
                }
                own.On = LookGet(lookPart).Length == 0;
                own.Refresh();
                // The HSV values are reloaded from the stored colour only when no drag is going
                // on, so the refresh every 0.25 s doesn't snap a drag back.
                if (!picking) Color.RGBToHSV(LookColour(lookPart), out pickH, out pickS, out pickV);
                visual();
            };
            Action release = () => {
                picking = false;
                // ToHtmlStringRGB gives six hex digits without '#', the same form LookGet returns.
                LookSet(lookPart, ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(pickH, pickS, pickV)));
                show();
            };
            for (int i = 0; i < 3; i++) {
                int part = i;
                parts[i] = Ui.Button(row, LookParts[i], 16f, () => {
                    lookPart = part;
                    picking = false;
                    show();
                }, 12f, 8f + i * 54f, 276f, 44f, TextAlignmentOptions.Center, true, 3f);
                parts[i].TextOn = Color.black;
                Ui.Image(parts[i].transform, Ui.SmallFill, Color.black, 238f, 8f, In, 28f);
                chips[i] = Ui.Image(parts[i].transform, Ui.SmallFill, Color.white, 241f, 11f, 24f, 22f);
            }
            Ui.Text(row, "Drag round the wheel for the colour, the bar for how bright. It goes on when you let go.",
                14f, Ui.Grey, TextAlignmentOptions.TopLeft, 12f, 172f, 276f, 72f).enableWordWrapping = true;
            Ui.Picture(Ui.Rect(row, "Wheel Shadow", 306f, 4f, wheelSize + 8f, wheelSize + 8f), Ui.CircleFill, new Color(0f, 0f, 0f, 0.85f));
            var wheel = Ui.Rect(row, "Wheel", 310f, 8f, wheelSize, wheelSize);
            Ui.Picture(wheel, ColourPicker.Wheel, Color.white).raycastTarget = true;
            var wheelArea = wheel.gameObject.AddComponent<UiPickArea>();
            wheelArea.Moved = uv => {
                // The area's 0–1 coordinates are moved to −1 to 1 around the wheel's centre before
                // ColourPicker turns them into hue and saturation.
                ColourPicker.From((uv - new Vector2(0.5f, 0.5f)) * 2f, out pickH, out pickS);
                // When a wheel drag starts with brightness under 0.15, brightness jumps to full,
                // so the hue being picked can be seen.
                if (!picking && pickV < 0.15f) pickV = 1f;
                picking = true;
                visual();
            };
            wheelArea.Released = release;
            marker = Ui.Rect(wheel, "Marker", 0f, 0f, 22f, 22f);
            marker.pivot = new Vector2(0.5f, 0.5f);
            marker.anchorMin = marker.anchorMax = new Vector2(0.5f, 0.5f);
            marker.sizeDelta = new Vector2(22f, 22f);
            Ui.Picture(marker, Ui.CircleFill, Color.black);
            Ui.Picture(Ui.Fill(marker, "Ring", 3f), Ui.CircleFill, Color.white);
            markerFill = Ui.Picture(Ui.Fill(marker, "Colour", 6f), Ui.CircleFill, Color.white);
            var bar = Ui.Rect(row, "Brightness", 566f, 8f, In, barH);
            var barBack = bar.gameObject.AddComponent<Image>();
            barBack.color = Color.black;
            barBack.raycastTarget = true;
            var gradient = Ui.Fill(bar, "Gradient", 3f).gameObject.AddComponent<RawImage>();
            gradient.raycastTarget = false;
            if (brightTex == null) {
                brightTex = new Texture2D(1, 64, TextureFormat.RGBA32, false);
                brightTex.wrapMode = TextureWrapMode.Clamp;
            }
            gradient.texture = brightTex;
            Ui.Sliced(Ui.Picture(Ui.Fill(bar, "Edge", 0f), Ui.SmallLine, Color.white), 2.5f);
            handle = Ui.Rect(bar, "Handle", 0f, 0f, 0f, 0f);
            handle.anchorMin = new Vector2(0f, 0f);
            handle.anchorMax = new Vector2(1f, 0f);
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.sizeDelta = new Vector2(10f, 8f);
            Ui.Picture(handle, null, Color.black);
            Ui.Picture(Ui.Fill(handle, "Line", 2f), null, Color.white);
            var barArea = bar.gameObject.AddComponent<UiPickArea>();
            barArea.Moved = uv => {
                // The bar's vertical position is brightness directly, clamped to 0–1.
                pickV = Mathf.Clamp01(uv.y);
                picking = true;
                visual();
            };
            barArea.Released = release;
            var box = Ui.Rect(row, "Preview", 618f, 8f, 220f, 108f);
            Ui.Picture(box, Ui.SmallFill, Color.black);
            preview = Ui.Picture(Ui.Fill(box, "Colour", 4f), Ui.SmallFill, Color.white);
            Ui.Sliced(Ui.Picture(Ui.Fill(box, "Edge", 0f), Ui.SmallLine, Color.white), 3f);
            hexText = Ui.Text(row, "", 20f, Color.white, TextAlignmentOptions.Center, 618f, 122f, 220f, 32f);
            own = Ui.Button(row, "V1'S OWN", 16f, () => {
                picking = false;
                // An empty string means the V1's own colour; LookColour then returns that part's
                // default.
                LookSet(lookPart, "");
                show();
            }, 618f, 164f, 220f, 40f, TextAlignmentOptions.Center, true, 3f);
            own.TextOn = Color.black;
            refresh.Add(show);
            show();
        }

        /// <summary>
        /// The red used for the pause button, the leave and kick buttons, muted states and high
        /// pings.
        /// </summary>
        public static readonly Color KillRed = Ui.Red;

        /// <summary>
        /// One row on the party tab. The local player's row fills MeterFill; other rows fill Ping,
        /// Talk, Mute, Volume and Slider. The unused fields stay null.
        /// </summary>
        private sealed class PlayerRow {
            public RectTransform Root;
            public Image Strip;
            public Image Crown;
            public Image MeterFill;
            public RawImage Avatar;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Status;
            public TextMeshProUGUI Ping;
            public TextMeshProUGUI Volume;
            public TextMeshProUGUI Talk;
            public RectTransform You;
            public UiButton Mute;
            public UiSlider Slider;
        }

        /// <summary>
        /// Player rows by player id; cleared and refilled together with the party page's list
        /// whenever rowsKey changes.
        /// </summary>
        private static readonly Dictionary<int, PlayerRow> rows = new Dictionary<int, PlayerRow>();
        private static string rowsKey = "";   // whose rows the page holds

        private static GameObject pauseButton;
        private static GameObject returnTo;
        private static int closedFrame = -10;   // always old enough to pass the same-frame check below
        private static CanvasGroup hiddenGroup;
        private static float hiddenAlpha = 1;
        /// <summary>
        /// heldPause is set by Show and cleared by Frame; wasDontUnpause is OptionsManager's
        /// dontUnpause as it was before Show set it.
        /// </summary>
        private static bool hiddenInteractable = true, hiddenBlocks = true, heldPause, wasDontUnpause;
        private static TextMeshProUGUI level, squadLine, squadInfo, codeText, footRun;
        private static UiButton leave, invite, copyCode;
        private static RectTransform players;
        private static float refreshAt;
        /// <summary>
        /// int.MinValue marks that no row's popup is open.
        /// </summary>
        private static int popupFor = int.MinValue;

        // VOICE: the mic controls and who can be heard.
        private static Image micMeter;
        private static TextMeshProUGUI micCaption, talkingCount, lastSaved, marksText;
        private static RectTransform voicePlayers;
        private static string voiceRowsKey = "";
        /// <summary>
        /// The last mic mode that wasn't off (1 or 2), which the mic button goes back to.
        /// </summary>
        private static int lastMicMode = 1;
        private static readonly List<Action> voiceRowRefresh = new List<Action>();
        private static int talkingShown = -1;

        // LOOK: three colours for three parts of the V1.
        private static readonly string[] LookParts = new string[] { "V1'S COLOUR", "LIGHTS", "WINGS' GLOW" };
        /// <summary>
        /// Each part's default colour, in the same order as LookParts, used when no valid hex is
        /// stored.
        /// </summary>
        private static readonly Color[] LookOwn = { new Color(0.24f, 0.42f, 1f), new Color(1f, 0.8f, 0.2f), new Color(1f, 0.5f, 0.15f) };
        private static int lookPart;
        /// <summary>
        /// Brightness starts at full so the first drag on the wheel shows a visible colour.
        /// </summary>
        private static float pickH, pickS, pickV = 1f;
        private static bool picking;
        private static Texture2D brightTex;
    }
}
