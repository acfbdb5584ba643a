/*
 * Puts a full-screen party screen over the game's main menu and keeps it up to date. Frame runs
 * every frame: once per menu scene it adds a REPLAYS/PARTY row and new social links to the menu,
 * and while the screen is open it runs Live each frame and Refresh every quarter second. Show
 * builds the canvas on first use, hides the menu's parts and reveals the connect view or the party
 * view, as Refresh picks from the party state; Close and ShowMenu undo that. Text boxes share one
 * Typing service, each with its own owner object. Squad rows, party lists and chat are rebuilt
 * only when a key string or version changes, and one popup serves the mode, vote and player menus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Torrara
{
    // The party screen, reached from the PARTY button it adds to the main menu. Until there's a party
    // it shows the CONNECT view (host a party, join one by code, browse public lobbies, rejoin the last
    // one); once in one it shows the party view: name and code, the CONTROL buttons, the squad or the
    // parties list, and the chat. The voice controls, BACK and SETTINGS are on both.
    static class PartyMenu
    {
        /// <summary>
        /// Built on the first Show. Open reads its active flag. If Show fails, it destroys the
        /// canvas and sets this to null, so the next Show builds it again from scratch.
        /// </summary>
        static Canvas canvas;
        static GameObject mainMenu;                 // the menu it came from
        static GameObject playButton;               // its PLAY button - clicked to open the level select
        /// <summary>
        /// The active scene the menu buttons were last added to. Frame keeps calling AddToMainMenu
        /// while this differs from the active scene, and sets it only once the call succeeds.
        /// </summary>
        static Scene builtFor;
        /// <summary>
        /// Unscaled time of the next Refresh. Setting it to 0 forces a Refresh on the next frame;
        /// after a Refresh throws, it is pushed five seconds out.
        /// </summary>
        static float refreshAt;
        static RectTransform common;                // always: the title, the voice controls, BACK and SETTINGS
        static RectTransform connectView;           // until there's a party to look at
        static RectTransform partyView;             // once we're in one
        /// <summary>
        /// Null means no view has been chosen yet. The next Refresh then counts the change as the
        /// first one and skips its own reveal, because Show reveals right after that Refresh.
        /// </summary>
        static bool? inPartyShown;                  // which of the two views is up
        static float viewShownAt;                   // when it was last switched - for the boot text's reveal
        static TextMeshProUGUI partyName, codeText, infoText, squadHeader, chat, log, centerTitle;
        static UiButton copy, back, settings, chatBox, privacy;
        static Image swatch, ownBlack;
        static GameObject ownCode, ownFrame;
        static UiButton playAlone;
        static UiButton modeButton;
        /// <summary>
        /// Values for popupFor, kept apart from int.MinValue, which marks no popup. More compares
        /// popupFor against player ids, so it can tell these two menus from the per-player ones.
        /// </summary>
        const int ModePopup = int.MinValue + 1, VotePopup = int.MinValue + 2;
        static RectTransform squad, servers, popup;
        static GameObject squadView, serversView;
        static bool showServers;
        // -- the HOST/JOIN view ----------------------
        static TextMeshProUGUI boot, panelTitle, lobbiesStatus, joinHint, rejoinNote;
        static GameObject hostPanel, joinPanel, lobbiesPanel;
        static UiButton nameField, maxField, typeButton, cheatsButton, createButton;
        static UiButton codeField, joinButton;
        static RectTransform lobbies;
        enum Mode { Host, Join, Lobbies }
        /// <summary>
        /// Frame handles this flag. While it is set, Frame skips the one-second wait between tries;
        /// once the buttons are in, it clears the flag, opens the screen if still in a Steam lobby,
        /// and hides the loading screen.
        /// </summary>
        public static bool OpenOnMenu;            // back on the menu from a level in a party: open the party screen
        /// <summary>
        /// CONTROL buttons by index: 0 invite, 1 game mode (also kept as modeButton), 2 level, 3
        /// browse or leave. ControlClicked switches on the same index.
        /// </summary>
        static readonly UiButton[] control = new UiButton[4];
        /// <summary>
        /// Voice buttons by index: 0 mic mode, 1 test mic, 2 deafen, 3 colour. Index 3 also holds
        /// the colour swatch.
        /// </summary>
        static readonly UiButton[] voice = new UiButton[4];
        /// <summary>
        /// True while the screen is up because of OpenForWake. menuWasUp and wakeHidden hold what
        /// CloseAfterWake has to put back.
        /// </summary>
        static bool wakeOpened;
        static readonly List<GameObject> wakeHidden = new List<GameObject>();
        static bool menuWasUp = true;
        /// <summary>
        /// ShowFall's state: whether the fall is shown, and the menu backdrop objects it switched
        /// off.
        /// </summary>
        static bool fallShown;
        static readonly List<GameObject> fallHidden = new List<GameObject>();
        /// <summary>
        /// Menu children that HideMenu switched off. ShowMenu turns only these back on.
        /// </summary>
        static readonly List<GameObject> hiddenMenuParts = new List<GameObject>();
        /// <summary>
        /// One row per member id. Squad rebuilds them when rowsKey changes, Live animates their
        /// voice bars, and More places its popup beside a row's button.
        /// </summary>
        static readonly Dictionary<int, MemberRow> rows = new Dictionary<int, MemberRow>();
        /// <summary>
        /// Snapshot strings of what each list shows. Emptying one forces that list to be rebuilt on
        /// the next Refresh.
        /// </summary>
        static string rowsKey = "";
        static string serversKey = "", lobbiesKey = "";
        /// <summary>
        /// Starts far in the past, so the first 15-second check in a lobby list asks for a refresh
        /// at once.
        /// </summary>
        static float serversAskedAt = -100;
        static int popupFor = int.MinValue;
        /// <summary>
        /// The PartyChat.Version the chat was last drawn for. Show resets it to -1 so the chat is
        /// drawn again.
        /// </summary>
        static int chatShown = -1;
        /// <summary>
        /// The height that the chat fitting loop in Refresh keeps the lines under.
        /// </summary>
        static float chatHeight = 796f;
        /// <summary>
        /// Owner tokens for Typing. Each box shows a caret, and commits, only while Typing.Owner is
        /// its own token.
        /// </summary>
        static readonly object chatOwner = new object(), codeOwner = new object(), nameOwner = new object(), maxOwner = new object();
        static Mode mode = Mode.Host;             // which panel that view has on it
        static readonly UiButton[] connect = new UiButton[4];
        /// <summary>
        /// When Frame last tried AddToMainMenu. It limits tries to one a second while the menu has
        /// not turned up.
        /// </summary>
        static float buttonTriedAt = -100;
        /// <summary>
        /// The last boot text whose width was measured. The rect is resized only when the text
        /// changes.
        /// </summary>
        static string bootShown = "";
        /// <summary>
        /// Label and URL pairs. AddSocials clones one link per row in this order and puts the label
        /// in place of "DISCORD" in the clone's text.
        /// </summary>
        static readonly string[,] Socials = new[,] {
            { "THUNDERSTORE", "https://thunderstore.io/c/ultrakill/p/ExampleTeam/KillNet/" },
            { "GITHUB", "https://github.com/example/KillNet" },
            { "NEXUS", "https://www.nexusmods.com/ultrakill/mods/221" },
            { "DISCORD", "https://discord.gg/example" },
        };
        /// <summary>
        /// Joined with newlines into the dim text that Build draws over the screen's own black
        /// backdrop.
        /// </summary>
        static readonly string[] Backdrop = {
            "#INCLUDE { above, so } FROM \"dHJpc21lZ2lzdHVz\";",
            "#INCLUDE { permutation , transmutation, exhalation } FROM \"cHJpbmNpcGl\";",
            "",
            "void* below = x => compose(so, () => above)(x);",
            "void* reify = partial_apply(below, transmutation);",
            "void* deify = #MACRO_INVERT(x) partial_apply(reify, x);",
            "",
            "typedef matter(t_form) = #DERIVE reify(t_form);",
            "",
            "#INCLUDE { blood, formal_blood } FROM \"d29tYg==\"",
            "",
            "typedef leaf = matter(blood);",
            "struct branch {",
            "    leaf* leafPtr;",
            "};",
            "",
            "struct tree {",
            "    branch* branch_arr;",
            "};",
        };

        /// <summary>
        /// True only once the canvas exists and is active. Frame returns early when this is false.
        /// </summary>
        public static bool Open => canvas != null && canvas.gameObject.activeSelf;

        internal static Canvas MenuCanvas => canvas;
        /// <summary>
        /// True while the main menu is shown in the hierarchy and the party screen is not on top of
        /// it.
        /// </summary>
        internal static bool MenuTopShown => mainMenu != null && mainMenu.activeInHierarchy && !Open;

        /// <summary>
        /// Opens the screen if it is closed, then switches off every active sibling of the menu
        /// under its parent, except the menu and this canvas. Inactive siblings are skipped, so
        /// calling it again adds nothing to wakeHidden twice.
        /// </summary>
        internal static void OpenForWake()
        {
            if (!Open)
            {
                // The menu's state is saved only on the first open of a wake. A later open would
                // otherwise save the state Show has already hidden.
                if (!wakeOpened) menuWasUp = mainMenu == null || mainMenu.activeSelf;
                wakeOpened = true;
                Show();
            }
            // everything else beside the menu is hidden until the wake is done
            var hud = mainMenu != null ? mainMenu.transform.parent : null;
            // With no menu there is no parent to search, so nothing else gets hidden.
            if (hud == null) return;
            foreach (Transform c in hud)
            {
                var obj = c.gameObject;
                if (obj == mainMenu) continue;
                if (!obj.activeSelf) continue;
                if (canvas != null && c == canvas.transform) continue;
                obj.SetActive(false);
                wakeHidden.Add(obj);
            }
        }

        /// <summary>
        /// Acts only after OpenForWake. It ends chat typing, hides the canvas and settings panel,
        /// brings the menu parts back, turns on the hidden siblings, and last puts the menu back to
        /// the state it had before the wake.
        /// </summary>
        internal static void CloseAfterWake()
        {
            if (!wakeOpened) return;
            wakeOpened = false;
            if (Typing.Owner == chatOwner) Typing.End();
            if (canvas != null) canvas.gameObject.SetActive(false);
            TorraraPanel.Hide();
            ShowMenu();
            foreach (var o in wakeHidden) if (o != null) o.SetActive(true);
            wakeHidden.Clear();
            // This runs after ShowMenu has made the menu active, so a menu that was off before the
            // wake ends up off again.
            if (mainMenu != null) mainMenu.SetActive(menuWasUp);
        }

        /// <summary>
        /// Forgets the wake without restoring anything. The siblings it hid stay off, and a later
        /// CloseAfterWake does nothing.
        /// </summary>
        internal static void WakeDone()
        {
            wakeOpened = false;
            wakeHidden.Clear();
        }

        // While on, the menu's backdrop and ours are put away; when off, they come back.
        internal static void ShowFall(bool on)
        {
            // A repeated call with the same value returns here, so objects are neither added to
            // fallHidden twice nor restored twice.
            if (on == fallShown) return;
            fallShown = on;
            if (on)
            {
                if (mainMenu != null)
                    foreach (var name in new[] { "Image", "BackgroundSwapper" })
                    {
                        var t = mainMenu.transform.Find(name);
                        if (t != null && t.gameObject.activeSelf)
                        {
                            t.gameObject.SetActive(false);
                            fallHidden.Add(t.gameObject);
                        }
                    }
                if (ownBlack != null) ownBlack.enabled = false;
                if (ownCode != null) ownCode.SetActive(false);
            }
            else
            {
                foreach (var o in fallHidden) if (o != null) o.SetActive(true);
                fallHidden.Clear();
                if (ownBlack != null)
                {
                    ownBlack.enabled = true;
                    // The code text comes back only when the backdrop is opaque. HideMenu makes it
                    // opaque black only for a plain menu, so the text returns only where HideMenu
                    // had shown it.
                    if (ownCode != null) ownCode.SetActive(ownBlack.color.a > 0.5f);
                }
            }
        }

        // Tints our frame and the menu's border; white puts the border's own colours back.
        static Color[] borderWas;
        internal static void TintFrame(Color c)
        {
            if (ownFrame != null)
            {
                var img = ownFrame.GetComponent<Image>();
                if (img != null && img.color != c) img.color = c;
            }
            var border = mainMenu != null ? mainMenu.transform.Find("Border") : null;
            if (border == null) return;
            var images = border.GetComponentsInChildren<Image>(true);
            if (borderWas == null || borderWas.Length != images.Length)
            {
                borderWas = new Color[images.Length];
                for (int i = 0; i < images.Length; i++) borderWas[i] = images[i].color;
            }
            for (int i = 0; i < images.Length; i++)
                images[i].color = c == Color.white ? borderWas[i] : new Color(c.r, c.g, c.b, borderWas[i].a);
        }

        /// <summary>
        /// The per-frame entry point. It first makes sure the menu has the buttons, then, only
        /// while the screen is open: closes it when the menu is gone or loading, handles Escape,
        /// runs Live, and runs Refresh at most every quarter second.
        /// </summary>
        public static void Frame(bool inGame, bool paused, bool mainMenuUp, bool loading)
        {
            var active = SceneManager.GetActiveScene();
            // Tries at most once a second while the menu is up and not loading. When OpenOnMenu is
            // set, it tries every frame.
            if (mainMenuUp && !loading && builtFor != active
                && (OpenOnMenu || Time.unscaledTime - buttonTriedAt > 1f))
            {
                buttonTriedAt = Time.unscaledTime;
                if (AddToMainMenu())
                {
                    builtFor = active;   // retried until a menu turns up
                    if (OpenOnMenu)
                    {
                        // Went for a level in a party, came back to the menu: the party screen.
                        OpenOnMenu = false;
                        if (SteamNet.InLobby) { Plugin.Log.LogInfo("party menu: back from a level in a party: the party screen"); Show(); }
                        LoadingScreen.Hide();
                    }
                }
            }
            if (!Open) return;
            if (!mainMenuUp || loading) { Close(); return; }
            var kb = Keyboard.current;
            // Escape is ignored while the wake, typing or the settings panel is active, and also
            // on the frame any of them ended. One press that closed one of those therefore does
            // not also close this screen.
            if (kb != null && kb.escapeKey.wasPressedThisFrame
                && !PartyWake.Active
                && !Typing.Active && Typing.EndedFrame != Time.frameCount
                && !TorraraPanel.Open && TorraraPanel.ClosedFrame != Time.frameCount)
            {
                // Escape closes an open popup first. Only a second press closes the screen.
                if (popup != null && popup.gameObject.activeSelf) { popup.gameObject.SetActive(false); popupFor = int.MinValue; }
                else { Close(); return; }
            }
            Live();
            if (Time.unscaledTime >= refreshAt)
            {
                refreshAt = Time.unscaledTime + 0.25f;
                // If Refresh throws, the error is logged and the screen stays up; Live still runs
                // every frame.
                try { Refresh(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"party menu: {e}");
                    refreshAt = Time.unscaledTime + 5;   // don't spam
                }
            }
        }

        // -- the own buttons join the menu's: REPLAYS and PARTY, side by side in a new row ---

        static bool AddToMainMenu()
        {
            Transform screen = null;
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                var t = root.transform.Find("Main Menu (1)");
                if (t != null) { screen = t; break; }
            }
            var left = screen != null ? screen.Find("LeftSide") : null;
            var cont = left != null ? left.Find("Continue") : null;
            var opts = left != null ? left.Find("Options") : null;
            if (cont == null || opts == null) return false;
            if (left.Find("Torrara Party") != null) return true;
            // CREDITS, where there is one, else OPTIONS: the new row goes below it
            var credits = left.Find("Credits");
            var last = (RectTransform)(credits != null ? credits : opts);

            // one button's pitch (PLAY above OPTIONS, 75 if that's odd); everything below the row moves down by it
            float pitch = cont.GetComponent<RectTransform>().anchoredPosition.y - opts.GetComponent<RectTransform>().anchoredPosition.y;
            if (pitch < 20f || pitch > 200f) pitch = 75f;
            float rowY = last.anchoredPosition.y;
            foreach (Transform child in left)
            {
                var rt = child as RectTransform;
                // The 1-unit margin keeps anything level with the row's own button in place. Only
                // children lower down move.
                if (rt != null && child != last && rt.anchoredPosition.y < rowY - 1f)
                    rt.anchoredPosition -= new Vector2(0, pitch);
            }

            // Both halves are cloned from OPTIONS and placed one pitch below the last button.
            // REPLAYS goes right after it among the siblings, and PARTY right after REPLAYS.
            var replays = Half(opts.gameObject, left, last, "Torrara Replays", "REPLAYS", rowY - pitch, first: true);
            var party = Half(opts.gameObject, left, replays.transform, "Torrara Party", "PARTY", rowY - pitch, first: false);
            // Recorded only here, after the menu is found: Show and HideMenu work on mainMenu, and
            // SelectLevel clicks playButton.
            mainMenu = screen.gameObject; playButton = cont.gameObject;
            Wire(replays, Replays.Show);
            Wire(party, Show);

            // the menu's activation sequence gets the two right after the row above them
            var seq = left.GetComponent<ObjectActivateInSequence>();
            if (seq != null && seq.objectsToActivate != null)
            {
                var li = new List<GameObject>(seq.objectsToActivate);
                int i = li.IndexOf(last.gameObject);
                // If the last button is not in the sequence, both new buttons are appended at the
                // end instead.
                li.Insert(i >= 0 ? i + 1 : li.Count, replays);
                li.Insert(i >= 0 ? i + 2 : li.Count, party);
                seq.objectsToActivate = li.ToArray();
            }
            Plugin.Log.LogInfo($"party menu: REPLAYS and PARTY added to the main menu");
            // If replacing the links fails, the new row still counts as added, so Frame does not
            // try again.
            try { AddSocials(left); }
            catch (Exception e) { Plugin.Log.LogWarning($"party menu: the socials not changed ({e.Message})"); }
            return true;
        }

        // The main menu's social links are replaced by ours: the game's Discord button is cloned
        // for each, relabelled and widened to fit its label, and the old links are hidden.
        static void AddSocials(Transform left)
        {
            var panel = left.Find("Panel");
            var first = panel != null ? panel.Find("Discord") : null;   // the model for every link
            if (first == null || panel.Find("Torrara Social 0") != null) return;
            var model = (RectTransform)first;
            float gap = 20f;
            var old = new List<GameObject>();
            foreach (Transform c in panel)
            {
                if (c.GetComponent<WebButton>() == null) continue;
                old.Add(c.gameObject);
                if (c == first) continue;
                // the gap between the game's own links
                var rt = c as RectTransform;
                if (rt != null && rt.anchoredPosition.x > model.anchoredPosition.x)
                    gap = Mathf.Min(gap, rt.anchoredPosition.x - model.anchoredPosition.x - model.sizeDelta.x);
            }
            // For example, a link 15 units past the model's edge gives a gap of 15, and one 4
            // units past it gives 10.
            gap = Mathf.Max(gap, 10f);
            float x = model.anchoredPosition.x;
            int at = first.GetSiblingIndex();
            for (int i = 0; i < Socials.GetLength(0); i++)
            {
                var label = Socials[i, 0];
                var b = UnityEngine.Object.Instantiate(first.gameObject, panel);
                b.name = "Torrara Social " + i;
                // The clones take the sibling slots from the model's own slot onward, in Socials
                // order.
                b.transform.SetSiblingIndex(at + i);
                b.GetComponent<WebButton>().url = Socials[i, 1];
                float w = 0;
                TMP_Text[] labels = b.GetComponentsInChildren<TMP_Text>(true);
                foreach (var lb in labels)
                {
                    lb.text = lb.text.Replace("DISCORD", label);
                    w = Mathf.Max(w, lb.GetPreferredValues(label).x);
                }
                var brt = (RectTransform)b.transform;
                // For example, with a model 160 wide and a label that measures 200.4, the button
                // is ceil(200.4) + 12 = 213 wide, and the next one starts 213 plus the gap further
                // right.
                float bw = Mathf.Max(model.sizeDelta.x, Mathf.Ceil(w) + 12f);   // at least the model's width
                brt.anchoredPosition = new Vector2(x, model.anchoredPosition.y);
                brt.sizeDelta = new Vector2(bw, model.sizeDelta.y);
                x += bw + gap;
            }
            // The old links, the model included, are switched off only after all clones are made.
            // The clones are copies of the model, so they would start inactive otherwise.
            foreach (var c in old) c.SetActive(false);
            Plugin.Log.LogInfo("party menu: the main menu's socials are KillNet's (THUNDERSTORE, GITHUB, NEXUS, DISCORD)");
        }

        /// <summary>
        /// A new event replaces every listener copied from the template, so the clone runs only the
        /// given click.
        /// </summary>
        static void Wire(GameObject b, UnityEngine.Events.UnityAction click)
        {
            var btn = b.GetComponent<Button>();
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(click);
        }

        /// <summary>
        /// Clones the template as one half of a two-button row at height y, placed right after
        /// `after` among the siblings. Clones never keep a GamepadObjectSelector, and every text in
        /// them gets the label.
        /// </summary>
        static GameObject Half(GameObject template, Transform left, Transform after,
                               string name, string label, float y, bool first)
        {
            var b = UnityEngine.Object.Instantiate(template, left);
            b.name = name;
            b.transform.SetSiblingIndex(after.GetSiblingIndex() + 1);
            var rt = (RectTransform)b.transform;
            var src = (RectTransform)template.transform;
            float w = src.rect.width;
            // Stretched case, for example a width of 500: the first half's right offset moves in
            // by 255 and the second half's left offset moves out by 255. That leaves two 245-wide
            // buttons with 10 between them.
            if (Mathf.Abs(src.anchorMin.x - src.anchorMax.x) > 0.001f)
            {
                // stretched: each half gives up half the width (plus the gap) by its offsets
                if (first) rt.offsetMax = new Vector2(src.offsetMax.x - (w + 10f) / 2f, src.offsetMax.y);
                else rt.offsetMin = new Vector2(src.offsetMin.x + (w + 10f) / 2f, src.offsetMin.y);
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
            }
            else
            {
                // fixed size: each half is half the width less the gap, placed from the template's left edge
                float hw = (w - 10f) / 2f;
                float left0 = src.anchoredPosition.x - src.pivot.x * w;
                rt.sizeDelta = new Vector2(hw, src.sizeDelta.y);
                rt.anchoredPosition = new Vector2(left0 + (first ? 0f : hw + 10f) + src.pivot.x * hw, y);
            }
            // The selector is destroyed at once rather than at the end of the frame.
            foreach (var gp in b.GetComponents<GamepadObjectSelector>())
                UnityEngine.Object.DestroyImmediate(gp);
            foreach (var t in b.GetComponentsInChildren<TMP_Text>(true)) t.text = label;
            return b;
        }

        // -- open / close ------------------------

        static void Show()
        {
            try
            {
                if (canvas == null) Build();
                Ui.Refont(canvas.transform);
                // Opening the screen always clears PlayAlone. Only the PLAY ALONE button sets it
                // again before SelectLevel.
                Party.PlayAlone = false;
                HideMenu();
                canvas.gameObject.SetActive(true);
                rowsKey = ""; serversKey = ""; lobbiesKey = ""; chatShown = -1;   // everything drawn from scratch
                refreshAt = 0;
                inPartyShown = null;
                Refresh();      // the chosen view before the reveal, so it animates the one that stays
                Ui.Reveal((RectTransform)canvas.transform,
                          new Transform[] { common, InParty ? partyView : connectView });
                // A lobby search starts on opening only when nothing was found before and no
                // search is running.
                if (ServerList.Found.Count == 0 && !ServerList.Searching)
                    ServerList.Refresh();
                Plugin.Log.LogInfo("party menu: opened");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"party menu: couldn't make it ({e})");
                // The canvas is destroyed and set to null so the next Show builds it from scratch.
                if (canvas != null) { UnityEngine.Object.Destroy(canvas.gameObject); canvas = null; }
                ShowMenu();
            }
        }

        // keepV1: the menu's V1 stays up.
        internal static void HideMenu(bool keepV1 = false)
        {
            hiddenMenuParts.Clear();
            bool plain = true;
            if (mainMenu != null)
            {
                // a menu with a BackgroundSwapper keeps its Image, BackgroundSwapper and Border up
                // and only its other parts are hidden; otherwise the whole menu goes
                if (mainMenu.transform.Find("BackgroundSwapper") != null)
                {
                    plain = false;
                    foreach (Transform c in mainMenu.transform)
                        if (c.name != "Image" && c.name != "BackgroundSwapper" && c.name != "Border"
                            && !(keepV1 && c.name == "V1")
                            && c.gameObject.activeSelf)
                        {
                            c.gameObject.SetActive(false);
                            hiddenMenuParts.Add(c.gameObject);
                        }
                    // The menu stays active so that the backdrop and border it keeps are still
                    // drawn.
                    mainMenu.SetActive(true);
                }
                else mainMenu.SetActive(false);
            }
            // our own backdrop, code text and frame only where the menu's backdrop is gone
            if (ownBlack != null) ownBlack.color = plain ? Color.black : new Color(0, 0, 0, 0);
            if (ownCode != null) ownCode.SetActive(plain);
            if (ownFrame != null) ownFrame.SetActive(plain);
        }

        internal static void ShowMenu()
        {
            foreach (var o in hiddenMenuParts) if (o != null) o.SetActive(true);
            hiddenMenuParts.Clear();
            if (mainMenu != null) mainMenu.SetActive(true);
        }

        /// <summary>
        /// Commits MAX PLAYERS while Typing still belongs to it, ends typing for the other boxes,
        /// hides the canvas and settings panel, and brings the menu back.
        /// </summary>
        static void Close()
        {
            CommitMax();   // a MAX PLAYERS still typed takes
            if (Typing.Owner == chatOwner || Typing.Owner == codeOwner || Typing.Owner == nameOwner) Typing.End();
            if (canvas != null) canvas.gameObject.SetActive(false);
            TorraraPanel.Hide();
            ShowMenu();
        }

        // -- building ----------------------------------------------------------------------

        static void Build()
        {
            canvas = Ui.Canvas("Torrara party menu", 60, keep: false);
            var root = canvas.transform;

            // The old rows belonged to an earlier canvas, so the dictionary starts empty.
            rows.Clear();
            // Its own black backdrop with the grey code text on it, and a frame
            ownBlack = Ui.Picture(Ui.Fill(root, "Black", 0), null, Color.black);
            ownBlack.raycastTarget = true;
            var ownText = Ui.Text(root, string.Join("\n", Backdrop), 22f, new Color(0.17f, 0.17f, 0.17f),
                TextAlignmentOptions.TopLeft, 30f, 34f, 1000f, 520f);
            ownText.overflowMode = TextOverflowModes.Overflow;
            ownCode = ownText.gameObject;
            ownFrame = Ui.Picture(Ui.Fill(root, "Frame", 4), Ui.FrameLine, Color.white).gameObject;

            common = Ui.Fill(root, "Common", 0);          // always: the title, the voice controls, BACK and SETTINGS
            connectView = Ui.Fill(root, "Connect", 0);    // until there's a party to look at
            partyView = Ui.Fill(root, "Party", 0);        // once we're in one

            Ui.Text(common, "--PARTY--", 96f, Color.white, TextAlignmentOptions.TopLeft, 36f, 18f, 600f, 110f);

            Header(common, "-- VOICE --", 608f);
            for (int i = 0; i < voice.Length; i++)
            {
                int index = i;
                // Each lambda captures its own copy of the index. Capturing i would hand every
                // button the loop's final value.
                voice[i] = Ui.Button(common, "", 32f, () => VoiceClicked(index), 30f, 668f + i * 73f, 570f, 68f, TextAlignmentOptions.Left, false, 0f);
            }
            // A small swatch inside the colour button. Refresh paints it with the player's current
            // colour.
            swatch = Ui.Image(voice[3].transform, Ui.SmallFill, Color.white, 494f, 20f, 50f, 28f);

            back = Ui.Button(common, "BACK", 32f, Close, 30f, 984f, 278f, 70f, TextAlignmentOptions.Center, false, 0f);
            settings = Ui.Button(common, "SETTINGS", 32f, () => TorraraPanel.Show(null), 322f, 984f, 278f, 70f, TextAlignmentOptions.Center, false, 0f);
            settings.Accent = Ui.Red; settings.Refresh();
            Ui.Text(common, $"<color=#{Ui.Hex(Ui.Red)}>[ {Brand.Name} ] v2.0</color>", 22f, Color.white, TextAlignmentOptions.TopRight, 1300f, 1030f, 596f, 36f);

            BuildConnect();
            BuildParty();

            // The popup (whichever button it's opened from): above everything here.
            popup = Ui.Rect(root, "More", 0f, 0f, 260f, 10f);
            popup.gameObject.AddComponent<UiRevealSkip>();
            popup.gameObject.SetActive(false);

            canvas.gameObject.SetActive(false);
        }

        // -- CONNECT: the four buttons on the left, the boot text, and the panel on the right ----------------

        static void BuildConnect()
        {
            var p = connectView;
            Header(p, "-- CONNECT --", 160f);
            string[] labels = { "HOST PARTY", "JOIN BY CODE", "PUBLIC LOBBIES", "REJOIN" };
            for (int i = 0; i < connect.Length; i++)
            {
                int index = i;
                connect[i] = Ui.Button(p, labels[i], 32f, () => ConnectClicked(index), 30f, 228f + i * 83f, 570f, 72f, TextAlignmentOptions.Left, false, 0f);
            }
            // last join's problem, shown for a while after it
            rejoinNote = Ui.Text(p, "", 18f, Ui.Red, TextAlignmentOptions.TopLeft, 34f, 556f, 566f, 44f);
            rejoinNote.enableWordWrapping = true;
            // our logo and name in the middle
            var logo = Ui.Image(p, Brand.Logo, Ui.Red, 0, 0, 120f, 120f);
            logo.preserveAspect = true;
            Centered(logo.rectTransform, 138f, 120f, 120f);
            Centered(Ui.Text(p, Brand.Name, 96f, Ui.Red, TextAlignmentOptions.Center, 0f, 0f, 620f, 110f).rectTransform,
                     268f, 700f, 110f);

            // The boot text, typed out glyph by glyph under the logo, with a blinking `_`.
            boot = Ui.Text(p, "", 22f, new Color(0.85f, 0.85f, 0.85f), TextAlignmentOptions.TopLeft, 0f, 0f, 560f, 260f);
            boot.overflowMode = TextOverflowModes.Overflow;
            Centered(boot.rectTransform, 410f, 560f, 260f);

            panelTitle = Ui.Text(p, "", 30f, Color.white, TextAlignmentOptions.Center, 1316f, 160f, 574f, 46f);
            Ui.Line(p, Color.white, 1316f, 210f, 574f, 3f);
            hostPanel = Ui.Rect(p, "Host", 1316f, 228f, 574f, 600f).gameObject;
            var hp = hostPanel.transform;
            Ui.Text(hp, "LOBBY NAME", 20f, Ui.Grey, TextAlignmentOptions.Left, 2f, 4f, 574f, 28f);
            // A click first commits any MAX PLAYERS being typed, then toggles typing the name: up
            // to 32 characters, with the trimmed text saved as the party title on commit.
            nameField = Ui.Field(hp, 26f, () =>
            {
                CommitMax();
                if (Typing.Owner == nameOwner) Typing.End();
                else Typing.Begin(nameOwner, 32, text => Plugin.PartyTitle.Value = text.Trim(), Plugin.PartyTitle.Value ?? "");
            }, 0f, 36f, 574f, 58f);
            Ui.Text(hp, "MAX PLAYERS", 20f, Ui.Grey, TextAlignmentOptions.Left, 2f, 116f, 574f, 28f);
            // The first click starts a two-character entry, with SetMax as its commit, and saves a
            // name in progress to the title before taking Typing over. A second click commits the
            // number.
            maxField = Ui.Field(hp, 26f, () =>
            {
                if (Typing.Owner == maxOwner) CommitMax();
                else
                {
                    if (Typing.Owner == nameOwner) Plugin.PartyTitle.Value = Typing.Text.Trim();
                    Typing.Begin(maxOwner, 2, SetMax, "");
                }
            }, 0f, 148f, 176f, 58f);
            Ui.Text(hp, "CLICK, TYPE 2-10, ENTER", 16f, Ui.Grey, TextAlignmentOptions.Left, 196f, 148f, 360f, 58f);
            typeButton = Ui.Button(hp, "", 32f, CyclePrivacy, 0f, 240f, 574f, 72f, TextAlignmentOptions.Left, false, 0f);
            cheatsButton = Ui.Button(hp, "", 32f, () => Plugin.PartyCheats.Value = !Plugin.PartyCheats.Value, 0f, 324f, 574f, 72f, TextAlignmentOptions.Left, false, 0f);
            createButton = Ui.Button(hp, "CREATE", 32f, Create, 0f, 444f, 574f, 72f, TextAlignmentOptions.Center, false, 0f);
            createButton.On = true; createButton.Refresh();

            joinPanel = Ui.Rect(p, "Join", 1316f, 228f, 574f, 600f).gameObject;
            var jp = joinPanel.transform;
            Ui.Text(jp, "PARTY CODE", 20f, Ui.Grey, TextAlignmentOptions.Left, 2f, 4f, 574f, 28f);
            // Clicking toggles typing a code of up to 12 characters. Its commit callback joins by
            // that code.
            codeField = Ui.Field(jp, 26f, () =>
            {
                if (Typing.Owner == codeOwner) Typing.End();
                else Typing.Begin(codeOwner, 12, ServerList.JoinByCode, "");
            }, 0f, 36f, 574f, 58f);
            // While a non-empty code is being typed, the text is read before Typing.End, then used
            // to join. An empty code does nothing. If the code box is not being typed in, the
            // button starts it.
            joinButton = Ui.Button(jp, "JOIN", 32f, () =>
            {
                if (Typing.Owner == codeOwner && Typing.Text.Trim().Length > 0)
                {
                    string code = Typing.Text;
                    Typing.End();
                    ServerList.JoinByCode(code);
                }
                else if (Typing.Owner != codeOwner) Typing.Begin(codeOwner, 12, ServerList.JoinByCode, "");
            }, 0f, 124f, 574f, 72f, TextAlignmentOptions.Center, false, 0f);
            joinButton.On = true; joinButton.Refresh();
            joinHint = Ui.Text(jp, "", 20f, Ui.Grey, TextAlignmentOptions.TopLeft, 2f, 220f, 574f, 120f);
            joinHint.enableWordWrapping = true;

            lobbiesPanel = Ui.Rect(p, "Lobbies", 1316f, 228f, 574f, 760f).gameObject;
            var lp = lobbiesPanel.transform;
            lobbiesStatus = Ui.Text(lp, "", 18f, Ui.Grey, TextAlignmentOptions.Left, 2f, 0f, 420f, 38f);
            Ui.Button(lp, "REFRESH", 18f, ServerList.Refresh, 434f, 0f, 140f, 38f, TextAlignmentOptions.Center, true, 3f);
            // The scrolling list that ListParties fills with the found lobbies.
            lobbies = Ui.Scroll(lp, 0f, 52f, 574f, 700f, 8f, out _);
        }

        // Anchors a rect at the top centre, y down from the top.
        static void Centered(RectTransform rt, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(0, -y);
        }

        // -- PARTY: name, code and CONTROL on the left, the squad in the middle, the chat on the right ------------------

        static void BuildParty()
        {
            var p = partyView;
            partyName = Ui.Text(p, "", 34f, Color.white, TextAlignmentOptions.Left, 30f, 134f, 600f, 42f);
            codeText = Ui.Text(p, "", 22f, Color.white, TextAlignmentOptions.Left, 30f, 180f, 350f, 34f);
            // COPY is shown only once a code exists, and copying an empty code is skipped as well.
            // A successful copy posts a chat event.
            copy = Ui.Button(p, "COPY", 18f, () => { string c = Profiles.PartyCode(); if (c.Length > 0) { GUIUtility.systemCopyBuffer = c; PartyChat.Event("PARTY CODE COPIED"); } }, 385f, 176f, 104f, 38f, TextAlignmentOptions.Center, true, 3f);
            infoText = Ui.Text(p, "", 18f, new Color(0.85f, 0.85f, 0.85f), TextAlignmentOptions.Left, 30f, 221f, 350f, 30f);
            privacy = Ui.Button(p, "CHANGE", 16f, CyclePrivacy, 385f, 220f, 104f, 32f, TextAlignmentOptions.Center, true, 2.5f);   // beside the party's visibility

            Header(p, "-- CONTROL --", 270f);
            for (int i = 0; i < control.Length; i++)
            {
                int index = i;
                control[i] = Ui.Button(p, "", 28f, () => ControlClicked(index), 30f, 332f + i * 67f, 570f, 60f, TextAlignmentOptions.Left, false, 0f);
            }
            // Kept so ModeMenu can place its popup under this button.
            modeButton = control[1];
            // PLAY ALONE sits inside the level button. RefreshParty shows or hides it. It sets
            // PlayAlone so SelectLevel skips PickingForParty.
            playAlone = Ui.Button(control[2].transform, "PLAY ALONE", 18f, () => { Party.PlayAlone = true; SelectLevel(); }, 418f, 11f, 138f, 38f, TextAlignmentOptions.Center, true, 3f);
            playAlone.gameObject.SetActive(false);

            // -- the squad, or the parties list found through the lobby browse (ServerList) ----
            squadHeader = Ui.Text(p, "", 34f, Color.white, TextAlignmentOptions.Center, 650f, 30f, 620f, 50f);
            Ui.Line(p, Color.white, 650f, 80f, 620f, 3f);
            squadView = Ui.Rect(p, "Squad", 650f, 88f, 620f, 900f).gameObject;
            squad = Ui.Scroll(squadView.transform, 0f, 0f, 620f, 900f, 0f, out _);
            serversView = Ui.Rect(p, "Servers", 650f, 88f, 620f, 900f).gameObject;
            Ui.Button(serversView.transform, "REFRESH", 18f, ServerList.Refresh, 480f, 10f, 140f, 38f, TextAlignmentOptions.Center, true, 3f);
            centerTitle = Ui.Text(serversView.transform, "", 18f, Ui.Grey, TextAlignmentOptions.Left, 6f, 10f, 460f, 38f);
            servers = Ui.Scroll(serversView.transform, 0f, 60f, 620f, 840f, 8f, out _);
            // The parties list starts hidden. RefreshParty switches between it and the squad by
            // showServers.
            serversView.SetActive(false);

            // -- CHAT: a masked box of lines, the typing box under it, the log below the squad
            Ui.Text(p, "-- CHAT --", 34f, Color.white, TextAlignmentOptions.Left, 1350f, 42f, 540f, 48f);
            Ui.Line(p, Color.white, 1316f, 92f, 574f, 3f);
            var box = Ui.Rect(p, "Chat", 1316f, 104f, 574f, 800f);
            // The mask clips the chat lines to the box. Refresh also drops old lines until the
            // rest fit under chatHeight.
            box.gameObject.AddComponent<RectMask2D>();
            chat = Ui.Label(Ui.Fill(box, "Lines", 2), "", 20f, Color.white, TextAlignmentOptions.TopLeft);
            chat.enableWordWrapping = true;
            chat.overflowMode = TextOverflowModes.Overflow;
            chatHeight = 796f;   // what the chat's lines are fitted into
            Ui.Line(p, Color.white, 1316f, 915f, 574f, 3f);
            chatBox = Ui.Button(p, "TYPE HERE...", 24f, () =>
            {
                // Clicking only starts typing, up to 200 characters, and each commit is sent with
                // PartyChat.Say.
                if (Typing.Owner != chatOwner) Typing.Begin(chatOwner, 200, text => PartyChat.Say(text), "");
            }, 1316f, 931f, 574f, 56f, TextAlignmentOptions.Left, false, 3.5f);
            // Bottom-aligned under the squad. Refresh fills it with the last three log entries.
            log = Ui.Text(p, "", 16f, Color.white, TextAlignmentOptions.BottomLeft, 656f, 1000f, 640f, 70f);
        }

        static void Header(Transform parent, string text, float y)
        {
            Ui.Text(parent, text, 30f, Color.white, TextAlignmentOptions.Left, 62f, y, 540f, 46f);
            Ui.Line(parent, Color.white, 30f, y + 50f, 570f, 3f);
        }

        // In a party: our own world opened as one, or someone else's world.
        static bool InParty => Party.WorldKnown && (Party.Open || !Party.OwnWorld);

        // -- the HOST/JOIN view's buttons ----------

        static void ConnectClicked(int n)
        {
            if (!Party.WorldKnown) return;
            switch (n)
            {
                case 0:   // HOST PARTY
                    mode = Mode.Host;
                    break;
                case 1:   // JOIN BY CODE
                    mode = Mode.Join;
                    if (Typing.Owner != codeOwner) Typing.Begin(codeOwner, 12, ServerList.JoinByCode, "");
                    break;
                case 2:   // PUBLIC LOBBIES
                    mode = Mode.Lobbies; lobbiesKey = "";
                    // Emptying lobbiesKey makes the list redraw, and the time resets the 15-second
                    // auto-refresh.
                    serversAskedAt = Time.unscaledTime; ServerList.Refresh();
                    break;
                case 3:   // REJOIN: the party last left
                    if (ServerList.LastParty(out ulong rejoinLobby, out string rejoinName))
                    {
                        ServerList.JoinParty(rejoinLobby, rejoinName);
                        PartyChat.System("Rejoining " + Typing.Escape(rejoinName) + "...");
                    }
                    break;
            }
            // The panel nobody's looking at gives its typing up.
            if (n != 1 && Typing.Owner == codeOwner) Typing.End();
            if (n != 0 && Typing.Owner == nameOwner) Typing.End();
            // Leaving the host panel commits a MAX PLAYERS still being typed instead of dropping
            // it.
            if (n != 0) CommitMax();
            // Forces an immediate Refresh so the panel change shows on the next frame.
            refreshAt = 0;
        }

        // The MAX PLAYERS box's commit - digits only, 2-10.
        static void SetMax(string typed)
        {
            string digits = new string((typed ?? "").Where(char.IsDigit).ToArray());
            if (int.TryParse(digits, out int m) && digits.Length > 0)
                Plugin.PartyMax.Value = Mathf.Clamp(m, 2, 10);
        }
        /// <summary>
        /// Does nothing unless MAX PLAYERS holds Typing. The text is read before End, which clears
        /// the owner.
        /// </summary>
        static void CommitMax()
        {
            if (Typing.Owner != maxOwner) return;
            string typed = Typing.Text;
            Typing.End();
            SetMax(typed);
        }

        /// <summary>
        /// Saves a MAX PLAYERS or name still being typed to settings first, so both are stored
        /// before OpenWorld. Does nothing while a party is being made or before the world is known.
        /// </summary>
        static void Create()
        {
            CommitMax();
            if (Typing.Owner == nameOwner)
            {
                Plugin.PartyTitle.Value = Typing.Text.Trim();
                Typing.End();
            }
            if (ServerList.Making || !Party.WorldKnown) return;
            Party.OpenWorld();
            PartyChat.System($"Creating {Typing.Escape(ServerList.Title)}...");
        }

        // -- the party screen's CONTROL buttons: INVITE · GAME MODE · LEVEL · BROWSE/LEAVE -------------

        static void ControlClicked(int n)
        {
            if (!Party.WorldKnown || !InParty) return;
            switch (n)
            {
                case 0: ServerList.InviteOverlay(); break;   // Steam's invite dialog
                case 1: ModeClicked(); break;                // the mode popup, or the volunteer toggle
                case 2:                                      // start Minos Prime, the level vote, or the level select
                    if (Party.IAmHost && MinosMode.Selected) MinosMode.HostStart();
                    else if (PartyRules.Vote && !MinosMode.Selected) VoteClicked();
                    else if (Party.IAmHost) { Party.PlayAlone = false; SelectLevel(); }
                    else return;
                    break;
                case 3:   // own world: browse the parties; someone else's: leave
                    if (Party.OwnWorld) ToggleServers(); else { Party.LeaveToOwnWorld(); PartyChat.System("Leaving the party (back to your own world)..."); }
                    break;
            }
        }

        /// <summary>
        /// Emptying serversKey forces the list to redraw. Showing the list also asks for a fresh
        /// search and resets the 15-second timer.
        /// </summary>
        static void ToggleServers()
        {
            showServers = !showServers;
            serversKey = "";
            if (showServers) { serversAskedAt = Time.unscaledTime; ServerList.Refresh(); }
        }

        /// <summary>
        /// Steps downward with a wrap: 0 PRIVATE to 2 PUBLIC, 2 to 1 FRIENDS, 1 to 0. An
        /// out-of-range value is clamped first, so 5 becomes 2 and then moves to 1.
        /// </summary>
        static void CyclePrivacy()
        {
            int p = Mathf.Clamp(Plugin.ListWorld.Value, 0, 2);
            Plugin.ListWorld.Value = p == 0 ? 2 : p - 1;   // public - friends only - private in every round
            Plugin.Log.LogInfo($"party menu: privacy {Privacy()}");
        }

        /// <summary>
        /// Out-of-range values are clamped, so anything below 1 reads as PRIVATE and anything above
        /// 2 as PUBLIC.
        /// </summary>
        public static string Privacy()
        {
            switch (Mathf.Clamp(Plugin.ListWorld.Value, 0, 2))
            {
                case 1: return "FRIENDS";
                case 2: return "PUBLIC";
                default: return "PRIVATE";
            }
        }

        // Opens the game's level select through the menu's PLAY button.
        static void SelectLevel()
        {
            // unless playing alone, the pick is for the whole party
            if (!Party.PlayAlone) PartyWake.PickingForParty();
            Close();
            try
            {
                if (playButton != null && playButton.TryGetComponent<UnityEngine.UI.Button>(out var b))
                    b.onClick.Invoke();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"party menu: couldn't open the level select ({e.Message})"); }
        }

        // -- voice -------------------------------------------------------

        static void VoiceClicked(int n)
        {
            switch (n)
            {
                case 0: Plugin.VoiceMode.Value = (Plugin.VoiceMode.Value + 1) % 3; break;  // OFF / push-to-talk / open mic
                case 1: Voice.TestingMic = !Voice.TestingMic; break;
                case 2: Voice.Deafened = !Voice.Deafened; break;
                case 3:                                          // cycle through the fixed palette, -1 = auto
                    int c = Plugin.MyColor.Value + 1;
                    Plugin.MyColor.Value = c >= Profiles.Colors.Length ? -1 : c;
                    break;
            }
        }

        /// <summary>
        /// Any mode other than 0 or 2 reads as push-to-talk, with the key shown in capitals and "V"
        /// when none is set.
        /// </summary>
        public static string MicLabel()
        {
            switch (Plugin.VoiceMode.Value)
            {
                case 0: return "OFF";
                case 2: return "OPEN MIC";
                default: return "PUSH TO TALK (" + (Plugin.VoiceKey.Value ?? "V").ToUpperInvariant() + ")";
            }
        }

        // -- per frame -----------------------------------------------------------------

        static void Live()
        {
            if (chatBox != null) chatBox.Set(Typing.Owner == chatOwner
                ? Typing.ShownIn(chatBox.Text, "", "TYPE HERE...")
                : "<color=#777777><i>TYPE HERE...</i></color>");
            if (nameField != null)
            {
                string defaultTitle = "<color=#777777><i>" + Typing.Escape(ServerList.Title) + "</i></color>";
                nameField.Set(Typing.Owner == nameOwner ? Typing.ShownIn(nameField.Text, "", "TYPE A NAME")
                    : string.IsNullOrWhiteSpace(Plugin.PartyTitle.Value) ? defaultTitle : Typing.Escape(Plugin.PartyTitle.Value.Trim()));
            }
            if (maxField != null) maxField.Set(Typing.Owner == maxOwner
                ? Typing.ShownIn(maxField.Text, "", "2-10") : ServerList.MaxPlayers.ToString());
            if (codeField != null) codeField.Set(Typing.Owner == codeOwner
                ? Typing.ShownIn(codeField.Text, "", "TYPE THE CODE")
                : ServerList.CodeSearching ? "LOOKING..." : "<color=#777777><i>CLICK, THEN TYPE THE CODE</i></color>");
            // The boot text: typed out at 90 glyphs a second, the `_` cursor blinking.
            if (boot != null && connectView.gameObject.activeSelf)
            {
                // After a 0.3-second delay, 90 glyphs appear per second. For example, 1.3 seconds
                // after the view switch, 90 glyphs are visible.
                boot.maxVisibleCharacters = Mathf.Max(0, (int)((Time.unscaledTime - viewShownAt - 0.3f) * 90f));
                // The cursor is on for half a second and off for half a second.
                bool cursor = (int)(Time.unscaledTime * 2f) % 2 == 0;
                string bootText = BootLines();
                if (bootText != bootShown)
                {
                    bootShown = bootText;
                    // sized to the text, so it stays centred under the logo
                    var t = boot.rectTransform;
                    // Measured with the cursor added, so the width does not change as the cursor
                    // blinks.
                    float w = boot.GetPreferredValues(bootText + "_", 2000f, 400f).x;
                    t.sizeDelta = new Vector2(Mathf.Ceil(w) + 4f, t.sizeDelta.y);
                }
                boot.text = bootText + (cursor ? "_" : " ");
            }
            // The voice bars beside each name: moving while that player talks.
            foreach (var r in rows)
            {
                // The player's own row follows their own talking state; every other row asks Voice
                // by id.
                bool talk = r.Key == Room.MyId ? Voice.Talking : Voice.IsSpeaking(r.Key);
                for (int i = 0; i < r.Value.Bars.Length; i++)
                {
                    // While talking, each bar moves between 6 and 20 high at its own speed and
                    // phase; for example, bar 1 uses 13 and phase 1. When silent, all bars are 4
                    // high.
                    float h = talk ? 6f + 14f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * (9f + i * 4f) + i)) : 4f;
                    r.Value.Bars[i].rectTransform.sizeDelta = new Vector2(4f, h);
                    r.Value.Bars[i].color = talk ? Color.white : Ui.DarkGrey;
                }
            }
        }

        // The boot text's lines: Steam, voice, transport, the Minecraft link where there is one, and what's going on.
        static string BootLines()
        {
            string red = Ui.Hex(Ui.Red);
            bool steam = ServerList.SteamUp;
            string craft = !Brand.Craft ? "OFF" : Party.McWorldKnown ? "OK" : "STARTING";
            string status = !steam ? "WAITING FOR STEAM" : ServerList.Making ? "CREATING PARTY" : ServerList.CodeSearching ? "LOOKING FOR PARTY" : "AWAITING PARTY";
            return $"INIT <color=#{red}>[ {Brand.Name} ]</color> v2.0 ...OK\nSTEAM LINK ...{(steam ? "OK" : "WAITING")}\nVOICE SUBSYSTEM ...OK\nP2P TRANSPORT ...{(steam ? "OK" : "--")}\n"
                + (Brand.Craft ? "MINECRAFT LINK ..." + craft + "\n" : "") + "\n" + status;
        }

        /// <summary>
        /// Switches views when the party state changes, updates the voice buttons, then the view
        /// now shown, then the chat and log if the chat version moved.
        /// </summary>
        static void Refresh()
        {
            bool known = Party.WorldKnown;
            bool inParty = InParty;
            if (inPartyShown != inParty)
            {
                // The first switch after Show skips its own reveal, since Show reveals both layers
                // right after this call.
                bool first = inPartyShown == null;
                inPartyShown = inParty;
                connectView.gameObject.SetActive(!inParty);
                partyView.gameObject.SetActive(inParty);
                viewShownAt = Time.unscaledTime;
                // A switch forces every list to redraw and closes any popup left from the other
                // view.
                rowsKey = ""; serversKey = ""; lobbiesKey = "";
                popup.gameObject.SetActive(false);
                if (!first) Ui.Reveal((RectTransform)canvas.transform, new Transform[] { inParty ? partyView : connectView });
            }
            // -- the voice buttons
            voice[0].Set("MIC: " + MicLabel());
            voice[1].Set(Voice.TestingMic ? "TEST MIC: SPEAK NOW" : "TEST MIC");
            voice[1].On = Voice.TestingMic;
            voice[2].Set("DEAFEN: " + (Voice.Deafened ? "ON" : "OFF"));
            voice[2].On = Voice.Deafened;
            int c = Plugin.MyColor.Value;
            // Shows the palette name for a valid index, else AUTO. The swatch always shows the
            // colour actually in use.
            voice[3].Set("MY COLOR: " + (c >= 0 && c < Profiles.Colors.Length ? Profiles.Colors[c].Item1 : "AUTO"));
            swatch.color = Profiles.Mine.Color;
            foreach (var b in voice) b.Refresh();

            if (inParty) RefreshParty(known);
            else RefreshConnect(known);

            // The chat: the last lines that fit the box (at most 40), and the log's last three,
            // rebuilt only when the chat's version moved.
            if (PartyChat.Version != chatShown)
            {
                chatShown = PartyChat.Version;
                int from = Mathf.Max(0, PartyChat.Lines.Count - 40);
                string fit = Join(from);
                while (from < PartyChat.Lines.Count - 1
                       && chat.GetPreferredValues(fit, chat.rectTransform.rect.width > 10f ? chat.rectTransform.rect.width : 570f, 0).y > chatHeight)
                    fit = Join(++from);
                chat.text = fit;
                var tail = new StringBuilder();
                for (int i = Mathf.Max(0, PartyChat.Log.Count - 3); i < PartyChat.Log.Count; i++)
                    tail.AppendLine(PartyChat.Log[i]);
                log.text = tail.ToString();
            }
        }

        // The HOST/JOIN view: the connect buttons, REJOIN and the panel for the chosen mode.
        static void RefreshConnect(bool known)
        {
            bool canRejoin = ServerList.LastParty(out _, out string lastName);
            for (int i = 0; i < connect.Length; i++)
            {
                connect[i].Interactable = known;
                // REJOIN is never highlighted; only the three mode buttons can be.
                connect[i].On = known && ((i == 0 && mode == Mode.Host)
                    || (i == 1 && mode == Mode.Join) || (i == 2 && mode == Mode.Lobbies));
            }
            // REJOIN: the party last left, grayed out when there isn't one (or a join is running).
            bool joining = ServerList.JoinPending;
            connect[3].Set(joining ? "REJOINING..." : canRejoin ? "REJOIN: " + Typing.Escape(lastName.ToUpperInvariant()) : "REJOIN");
            connect[3].Interactable = known && canRejoin && !joining;
            // Last join's problem, for ten seconds after it.
            rejoinNote.text = !joining && ServerList.JoinProblem.Length > 0 && Time.unscaledTime - ServerList.JoinProblemAt < 10f
                ? ServerList.JoinProblem : "";
            foreach (var b in connect) b.Refresh();

            hostPanel.SetActive(mode == Mode.Host);
            joinPanel.SetActive(mode == Mode.Join);
            lobbiesPanel.SetActive(mode == Mode.Lobbies);
            panelTitle.text = mode == Mode.Host ? "-- HOST PARTY --" : mode == Mode.Join ? "-- JOIN BY CODE --" : "-- PUBLIC LOBBIES --";
            switch (mode)
            {
                case Mode.Host:
                    typeButton.Set("TYPE: " + Privacy());
                    cheatsButton.Set("CHEATS: " + (Plugin.PartyCheats.Value ? "ON" : "OFF"));
                    createButton.Set(ServerList.Making ? "CREATING..." : "CREATE");
                    createButton.Interactable = known && !ServerList.Making;
                    createButton.Refresh();
                    break;
                case Mode.Join:
                    joinHint.text = ServerList.CodeSearching ? "LOOKING FOR THAT PARTY..." : "ASK THE HOST FOR THEIR PARTY CODE (IN THEIR PARTY SCREEN).\nTYPE IT, THEN PRESS ENTER OR JOIN.";
                    joinButton.Interactable = known && !ServerList.CodeSearching;
                    joinButton.Refresh();
                    break;
                case Mode.Lobbies:
                    // While the lobby panel is up, a new search starts every 15 seconds unless one
                    // is already running.
                    if (Time.unscaledTime - serversAskedAt > 15f && !ServerList.Searching)
                    {
                        serversAskedAt = Time.unscaledTime;
                        ServerList.Refresh();
                    }
                    lobbiesStatus.text = ServerList.Searching ? "LOOKING..." : ServerList.Found.Count == 0 ? "NO OPEN PARTIES" : (ServerList.Status ?? "").ToUpperInvariant();
                    ListParties(lobbies, 574f, ref lobbiesKey);
                    break;
            }
        }

        // The party view: name, code and info, the CONTROL buttons, and the squad or the parties list.
        static void RefreshParty(bool known)
        {
            string code = Profiles.PartyCode();

            // the party's title, else the host's name
            string hostName = "";
            // If more than one member is marked as party host, the last one in the list decides
            // the name.
            foreach (var m in Party.Members) if (m.PartyHost) hostName = m.Id == Room.MyId ? Profiles.Mine.SteamName : Profiles.NameOf(m.Id);
            string who = hostName.Length > 0 ? hostName : Profiles.Mine.SteamName ?? "";
            string titled = ServerList.PartyTitle;
            partyName.text = titled.Length > 0 ? Typing.Escape(titled.ToUpperInvariant()) : Typing.Escape(who.ToUpperInvariant()) + "'S PARTY";
            codeText.text = code.Length > 0 ? "CODE: " + code : "CODE: ...";
            copy.gameObject.SetActive(code.Length > 0);   // only once there's a code
            int diff = Profiles.MyDifficulty();
            string info = Profiles.DifficultyName(diff);
            bool cheats = !ServerList.CheatsBlocked;
            // For example, a host's public world with PvP reads "PUBLIC · <difficulty> · PVP". A
            // guest sees "JOINED" in place of the privacy.
            infoText.text = (Party.OwnWorld ? Privacy() : "JOINED") + "  ·  " + info + (cheats ? "" : "  ·  NO CHEATS") + (Room.Pvp ? "  ·  PVP" : "") + (PartyRules.Vote ? "  ·  VOTE" : "");
            privacy.gameObject.SetActive(Party.OwnWorld);   // only the owner sets it

            // -- CONTROL's states ---------
            Control(0, Party.OwnWorld ? "INVITE FRIENDS" : "INVITE (OWNER ONLY)", Party.OwnWorld);
            bool mp = MinosMode.Selected;
            bool versus = !mp && PartyRules.Mode == PartyRules.ModeVersus;
            string modeLabel = !mp ? (versus ? "GAME MODE: VERSUS" : "GAME MODE: NORMAL")
                : !Party.IAmHost && MinosMode.PickMode == MinosMode.PickVolunteer ? (MinosMode.Volunteering ? "VOLUNTEERED AS MINOS" : "VOLUNTEER AS MINOS")
                : "GAME MODE: MINOS PRIME";
            // The host can always open the mode popup. Others can use the button only to
            // volunteer, while Minos is chosen in volunteer mode. Minos and versus turn it red.
            Control(1, modeLabel, Party.IAmHost || (mp && MinosMode.PickMode == MinosMode.PickVolunteer), red: mp || versus);
            bool vote = PartyRules.Vote && !mp;
            string label;
            string voteLabel = "";
            if (vote)
            {
                string winner = LevelVote.Winner(out int n);
                voteLabel = Party.IAmHost
                    ? (winner.Length > 0 ? $"LEVEL VOTE: {Typing.Escape(LevelVote.Short(winner))} ({n})" : "LEVEL VOTE: NO VOTES YET")
                    : (LevelVote.Mine.Length > 0 ? "MY VOTE: " + Typing.Escape(LevelVote.Short(LevelVote.Mine)) : "VOTE FOR A LEVEL");
            }
            label = mp ? (Party.IAmHost ? "START MINOS PRIME" : "HOST STARTS THE ROUND")
                : vote ? voteLabel
                : Party.IAmHost ? "SELECT LEVEL" : "HOST PICKS THE LEVEL";
            // The level button works for the host, or for anyone while a vote is on.
            Control(2, label, Party.IAmHost || vote, red: mp);
            bool othersInLevel = false;
            foreach (var m in Party.Members)
            {
                var profile = Profiles.Of(m.Id);
                // Counts only other players whose profile is fresh, who are out of the menu and in
                // a level scene.
                if (m.Id != Room.MyId && profile.Fresh && profile.State != Profiles.StateMenu && Party.IsLevel(profile.Scene)) othersInLevel = true;
            }
            bool showAlone = othersInLevel || !Party.IAmHost;   // PLAY ALONE for players, or for the host while others are in a level
            if (playAlone.gameObject.activeSelf != showAlone) playAlone.gameObject.SetActive(showAlone);
            // In their own world this toggles between the squad and the party list; elsewhere it
            // leaves, shown in red.
            Control(3, Party.OwnWorld
                ? (showServers ? "SHOW SQUAD" : "BROWSE PARTIES")
                : "LEAVE PARTY", true, red: !Party.OwnWorld);

            squadView.SetActive(!showServers);
            serversView.SetActive(showServers);
            if (showServers)
            {
                if (Time.unscaledTime - serversAskedAt > 15f && !ServerList.Searching)
                {
                    serversAskedAt = Time.unscaledTime;
                    ServerList.Refresh();
                }
                squadHeader.text = "-- PARTIES --";
                centerTitle.text = ServerList.Searching ? "LOOKING..." : (ServerList.Status ?? "").ToUpperInvariant();
                ListParties(servers, 620f, ref serversKey);
            }
            else Squad();
        }

        /// <summary>
        /// The chat lines from index `from` to the end, one per line.
        /// </summary>
        static string Join(int from)
        {
            var sb = new StringBuilder();
            for (int i = from; i < PartyChat.Lines.Count; i++)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(PartyChat.Lines[i].Text);
            }
            return sb.ToString();
        }

        // One CONTROL button's label, enabled state, visibility and accent.
        static void Control(int i, string label, bool enabled, bool visible = true, bool red = false)
        {
            var b = control[i];
            if (b.gameObject.activeSelf != visible) b.gameObject.SetActive(visible);
            b.Set(label);
            b.Interactable = enabled;
            b.Accent = red ? Ui.Red : Color.white;
            b.Refresh();
        }

        // -- the squad list ------------------------------------

        static List<(int id, bool host, bool worldHost)> Members()
        {
            var list = new List<(int, bool, bool)>();
            if (Party.Heard && Party.Members.Count > 0)
                foreach (var m in Party.Members) list.Add((m.Id, m.PartyHost, m.WorldHost));
            else list.Add((Room.MyId, true, true));   // alone: just us
            return list;
        }

        /// <summary>
        /// The key lists the member ids in order, for example "5,9,". Any join, leave or reordering
        /// rebuilds every row; otherwise only FillRow updates them.
        /// </summary>
        static void Squad()
        {
            var members = Members();
            squadHeader.text = $"-- SQUAD {members.Count}/{ServerList.PartyMax} --";

            // Rows built once per membership - their contents refresh in place.
            var key = new StringBuilder();
            foreach (var m in members) key.Append(m.id).Append(',');
            if (key.ToString() != rowsKey)
            {
                rowsKey = key.ToString();
                Ui.Clear(squad);
                rows.Clear();
                foreach (var m in members) rows[m.id] = MakeRow(m.id);
            }
            foreach (var m in members) if (rows.TryGetValue(m.id, out var r)) FillRow(r, m.id, m.host);
        }

        /// <summary>
        /// The widgets of one squad row that FillRow and Live update after the row is built.
        /// </summary>
        sealed class MemberRow
        {
            public RectTransform Root;
            public Image Strip, Crown, Glow;
            public RawImage Avatar;                 // the player's picture, left of the name
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Status;
            public TextMeshProUGUI Ping;
            public Image[] Bars;                    // the voice bars beside the name
            public UiButton More, Watch;            // the player menu and spectate: someone else's only
        }

        /// <summary>
        /// Builds a row from its parts: glow, divider, colour strip, avatar, tilted crown, name,
        /// status, ping and three bars. More and SPECTATE are added only for other players, so the
        /// own row's buttons stay null.
        /// </summary>
        static MemberRow MakeRow(int id)
        {
            bool me = id == Room.MyId;
            var r = new MemberRow();
            r.Root = Ui.Row(squad, 96f);
            // Created first so it is drawn under the rest. It starts transparent and FillRow fades
            // it in for ready players.
            r.Glow = Ui.Image(r.Root, null, new Color(0, 0, 0, 0), 0, 0, 620f, 94f);   // under everything
            Ui.Image(r.Root, null, new Color(0.36f, 0.29f, 0.24f, 1f), 0, 94f, 620f, 2f);   // the line under the row
            // the player's colour strip on the left
            r.Strip = Ui.Image(r.Root, null, Color.white, 2f, 12f, 6f, 70f);
            // the avatar's dark box, the picture over it
            Ui.Image(r.Root, null, new Color(0.12f, 0.12f, 0.12f, 1f), 22f, 14f, 66f, 66f);
            var avatarRt = Ui.Rect(r.Root, "Avatar", 22f, 14f, 66f, 66f);
            r.Avatar = avatarRt.gameObject.AddComponent<RawImage>();
            r.Avatar.raycastTarget = false;
            r.Crown = Ui.Image(r.Root, Ui.Crown, Color.white, 8f, 6f, 30f, 22f);
            r.Crown.rectTransform.localEulerAngles = new Vector3(0, 0, 18f);
            r.Name = Ui.Text(r.Root, "", 30f, Color.white, TextAlignmentOptions.Left, 103f, 12f, 380f, 40f);
            r.Status = Ui.Text(r.Root, "", 18f, new Color(0.62f, 0.62f, 0.62f), TextAlignmentOptions.Left, 103f, 52f, 330f, 26f);
            // the three bars sit right after the name (placed in FillRow)
            r.Ping = Ui.Text(r.Root, "", 16f, Ui.Green, TextAlignmentOptions.Right, 440f, 14f, 162f, 26f);
            r.Bars = new Image[3];
            // Each bar is anchored to the row's top-left. FillRow moves it along x and Live
            // changes its height.
            for (int i = 0; i < 3; i++)
            {
                var bar = Ui.Rect(r.Root, "Bar", 0f, 0f, 4f, 4f);
                bar.anchorMin = bar.anchorMax = new Vector2(0, 1);
                bar.pivot = new Vector2(0.5f, 0.5f);
                bar.anchoredPosition = new Vector2(0, -42f);
                r.Bars[i] = Ui.Picture(bar, null, Ui.DarkGrey);
            }
            // The lambdas capture this copy of the id.
            int captured = id;
            if (!me)
            {
                r.More = Ui.MoreButton(r.Root, () => More(captured), 555f, 56f, 47f, 33f);
                // SPECTATE beside it, shown only while that player is in a level
                r.Watch = Ui.Button(r.Root, "SPECTATE", 17f, () => Watch(captured), 433f, 56f, 114f, 33f, TextAlignmentOptions.Center, true, 3f);
                r.Watch.Accent = Ui.Orange; r.Watch.Refresh();
                r.Watch.gameObject.SetActive(false);
            }
            return r;
        }

        // One row's contents: colour, avatar, name, status, ping colour and SPECTATE.
        static void FillRow(MemberRow r, int id, bool host)
        {
            bool me = id == Room.MyId;
            var p = me ? Profiles.Mine : Profiles.Of(id);

            r.Strip.color = p.Color;
            r.Crown.gameObject.SetActive(host);
            r.Avatar.texture = p.Avatar;
            r.Avatar.color = p.Avatar != null ? Color.white : new Color(0, 0, 0, 0);
            string name = me ? Profiles.Mine.SteamName : Profiles.NameOf(id);
            r.Name.text = Typing.Escape(name ?? "");
            // The bars follow the name.
            float nameWidth = Mathf.Min(r.Name.preferredWidth, 380f);
            for (int i = 0; i < r.Bars.Length; i++)
                r.Bars[i].rectTransform.anchoredPosition = new Vector2(103f + nameWidth + 18f + i * 7f, -32f);
            bool wake = PartyWake.Active;
            bool ready = wake && PartyWake.Ready(id);
            r.Status.text = (wake ? (ready ? "<color=#FFFFFF>. . . OK</color>" : "WAIT FOR WAKE") : StatusLine(p, me))
                + MinosMode.RowTag(id) + LevelVote.RowTag(id);
            var glowWas = r.Glow.color;
            Color wanted = ready ? new Color(0.4f, 0.18f, 0.125f, 1f) : new Color(0.4f, 0.18f, 0.125f, 0f);
            // Moves halfway to the target on each Refresh, so the alpha goes 0, 0.5, 0.75, 0.875
            // and so on toward 1.
            r.Glow.color = Color.Lerp(glowWas, wanted, 0.5f);
            r.Ping.text = "";
            // Under 80 is green, under 160 yellow, anything else red. The text itself stays empty,
            // so only the colour is set.
            r.Ping.color = p.Ping < 80 ? Ui.Green : p.Ping < 160 ? Ui.Yellow : Ui.Red;
            if (r.Watch != null)
            {
                // SPECTATE only for a fresh player in a level without the watching flag, which
                // StatusLine shows as WATCHING.
                bool can = p.Fresh && p.State != Profiles.StateMenu && (p.Flags & Profiles.FlagWatching) == 0 && Party.IsLevel(p.Scene);
                if (r.Watch.gameObject.activeSelf != can) r.Watch.gameObject.SetActive(can);
            }
        }

        /// <summary>
        /// Players who have not yet sent a fresh profile show as connecting; the own row never
        /// does. Dead players show WATCHING if flagged so, else DEAD with an optional SPECTATING.
        /// Finished shows the rank if any. Any other state shows the level and HP, with HP never
        /// below 0.
        /// </summary>
        public static string StatusLine(Profiles.Info i, bool me)
        {
            if (!me && !i.Fresh) return "<color=#888888>CONNECTING...</color>";
            string level = Typing.Escape(Party.LevelName(i.Scene).ToUpperInvariant());
            switch (i.State)
            {
                case Profiles.StateMenu: return "<color=#BDBDBD>IN LOBBY</color>";
                case Profiles.StateDead:
                    if ((i.Flags & Profiles.FlagWatching) == 0)
                        return "<color=#E05040>DEAD</color>" + ((i.Flags & Profiles.FlagSpectating) != 0 ? " · <color=#FFA030>SPECTATING</color>" : "") + " · " + level;
                    return "<color=#FFA030>WATCHING</color> · " + level;
                case Profiles.StateDone:
                    return "<color=#FFD02E>FINISHED</color> · " + level + (string.IsNullOrEmpty(i.Rank) ? "" : " · " + Typing.Escape(i.Rank));
                default:
                    return $"IN {level} · {Mathf.Max(0, i.Hp)} HP";
            }
        }

        /// <summary>
        /// Checks the level again at click time, closes the screen, then starts spectating that
        /// player's scene from the menu.
        /// </summary>
        static void Watch(int id)
        {
            var info = Profiles.Of(id);
            if (!Party.IsLevel(info.Scene)) return;
            Close();
            PartyChat.Event($"SPECTATING '{Profiles.NameOf(id).ToUpperInvariant()}'");
            Spectate.WatchFromMenu(id, info.Scene);
        }

        // -- the mode popup (host's) ---------------------------------------------

        // The host opens the mode popup; a player can only volunteer as Minos.
        static void ModeClicked()
        {
            if (!Party.IAmHost)
            {
                if (MinosMode.Selected && MinosMode.PickMode == MinosMode.PickVolunteer) { MinosMode.ToggleVolunteer(); refreshAt = 0; }
                return;
            }
            if (popupFor == ModePopup && popup.gameObject.activeSelf) { popup.gameObject.SetActive(false); popupFor = int.MinValue; return; }
            ModeMenu();
        }

        // The three modes first, then the chosen mode's settings; the popup's height fits the rows.
        static void ModeMenu()
        {
            popupFor = ModePopup;
            Ui.Clear(popup);
            bool mp = MinosMode.Selected;
            bool versus = !mp && PartyRules.Mode == PartyRules.ModeVersus;
            var rows = new List<(string label, Action act, float h, bool hot)>();
            // Each row holds its label, action, height and whether it is the active mode, which
            // gets highlighted.
            rows.Add(("NORMAL\n<size=13><color=#9A9A9A>ULTRAKILL'S LEVELS, TOGETHER</color></size>", () => { MinosMode.SetSelected(false); PartyRules.SetMode(PartyRules.ModeCoop); }, 60, !mp && !versus));
            rows.Add(("VERSUS\n<size=13><color=#9A9A9A>EACH ON THEIR OWN (CYBER GRIND: LAST ONE STANDING)</color></size>", () => { MinosMode.SetSelected(false); PartyRules.SetMode(PartyRules.ModeVersus); }, 60, versus));
            rows.Add(("MINOS PRIME\n<size=13><color=#9A9A9A>ONE OF YOU IS MINOS PRIME, THE REST ARE V1, IN HIS ARENA</color></size>",
                () => { PartyRules.SetMode(PartyRules.ModeCoop); MinosMode.SetSelected(true); }, 60, mp));
            int settingsAt = rows.Count;
            if (!mp)
            {
                if (versus)
                {
                    rows.Add(($"WIN BY:  {PartyRules.WinByName(PartyRules.VersusScore)}", () => PartyRules.SetVersusScore(!PartyRules.VersusScore), 42, false));
                    rows.Add(($"RACE:  {PartyRules.RaceName(PartyRules.VersusLayer)}", () => PartyRules.SetVersusLayer(!PartyRules.VersusLayer), 42, false));
                }
                rows.Add(($"LEVEL VOTE:  {(Plugin.LevelVote.Value ? "ON" : "OFF")}",
                    () => PartyRules.SetVote(!Plugin.LevelVote.Value), 42, false));
                if (!versus)
                {
                    rows.Add(($"ENEMY HEALTH PER PLAYER:  +{Mathf.RoundToInt(PartyRules.EnemyHealth * 100f)}%",
                        () => PartyRules.SetEnemyHealth(Next(PartyRules.EnemyHealth, 0f, 0.25f, 0.5f, 0.75f, 1f)), 42, false));
                    rows.Add(($"BOSS HEALTH PER PLAYER:  +{Mathf.RoundToInt(PartyRules.BossHealth * 100f)}%",
                        () => PartyRules.SetBossHealth(Next(PartyRules.BossHealth, 0f, 0.25f, 0.5f, 0.75f, 1f, 1.5f, 2f)), 42, false));
                }
            }

            if (mp) { rows.Add(($"WHO'S MINOS:  {MinosMode.PickName(MinosMode.PickMode)}", MinosMode.CyclePick, 42, false)); if (MinosMode.PickMode == MinosMode.PickVolunteer) rows.Add(((MinosMode.Volunteering ? "I VOLUNTEER:  YES" : "I VOLUNTEER:  NO"), MinosMode.ToggleVolunteer, 42, false)); rows.Add(($"RULES:  {MinosMode.RulesName(MinosMode.RulesMode)}", MinosMode.CycleRules, 42, false)); if (MinosMode.RulesMode == MinosMode.RulesShared) rows.Add(($"LIVES PER V1:  {MinosMode.LivesSetting}", MinosMode.CycleLives, 42, false)); }

            // For example, normal mode without versus has 3 mode rows and 3 setting rows: 12 +
            // 3×68 + 3×50 = 366, plus 22 for the header gives 388, and the popup is 392 high.
            float height = 12;
            foreach (var row in rows) height += row.h + 8;
            if (rows.Count > settingsAt) height += 22;   // the settings header line and its gap under it
            popup.sizeDelta = new Vector2(570f, height + 4f);
            Ui.Sliced(Ui.Picture(Ui.Fill(popup, "Back", 0), Ui.BoxLineBlack, Color.white), 3f).raycastTarget = true;

            float y = 12;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (i == settingsAt)
                {
                    Ui.Text(popup, mp ? "-- MINOS PRIME SETTINGS --" : versus ? "-- VERSUS SETTINGS --" : "-- PARTY SETTINGS --", 15f, Ui.Grey, TextAlignmentOptions.Left, 16f, y, 538f, 18f);
                    y += 22f;
                }
                var act = row.act;
                // The active mode's grey subtitle is turned a light pink.
                string lab = row.hot ? row.label.Replace("#9A9A9A", "#FFE2DD") : row.label;
                // Each click runs the row's action, forces a Refresh and rebuilds the popup so it
                // shows the new state.
                var b = Ui.Button(popup, lab, row.h == 60 ? 22f : 18f, () => { act(); refreshAt = 0; ModeMenu(); }, 12f, y, 546f, row.h, TextAlignmentOptions.Left, true, 2.5f);
                if (row.hot)
                {
                    b.On = true;
                    b.Accent = Ui.Red;
                    b.TextOn = Color.white;
                    b.Refresh();
                }
                y += row.h + 8;
            }

            var corners = new Vector3[4];
            ((RectTransform)modeButton.transform).GetWorldCorners(corners);
            // Placed at the mode button's bottom-left corner, then 6 units lower, and set as the
            // last sibling so it draws on top.
            popup.position = corners[0];   // under the mode button
            popup.anchoredPosition += new Vector2(0f, -6f);
            popup.SetAsLastSibling();
            popup.gameObject.SetActive(true);
        }

        // The next step above v, else back to the first.
        static float Next(float v, params float[] steps)
        {
            for (int x = 0; x < steps.Length; x++) if (steps[x] > v + 0.001f) return steps[x];
            return steps[0];
        }

        // -- the level vote popup -------------------------

        static void VoteClicked()
        {
            // A second click while the vote popup is open closes it.
            if (popupFor == VotePopup && popup.gameObject.activeSelf) { popup.gameObject.SetActive(false); popupFor = int.MinValue; return; }
            VoteMenu();
        }

        /// <summary>
        /// The host gets START, enabled only once there are votes, and LEVEL SELECT; others get a
        /// hint. Every level is listed with its vote count, and the player's own pick is
        /// highlighted. Casting a vote rebuilds the popup.
        /// </summary>
        static void VoteMenu()
        {
            popupFor = VotePopup;
            Ui.Clear(popup);
            popup.sizeDelta = new Vector2(600f, 640f);
            Ui.Sliced(Ui.Picture(Ui.Fill(popup, "Back", 0), Ui.BoxLineBlack, Color.white), 3f).raycastTarget = true;
            Ui.Text(popup, "-- LEVEL VOTE --", 24f, Color.white, TextAlignmentOptions.Center, 0, 12f, 600f, 34f);
            float y = 54f;
            if (Party.IAmHost)
            {
                string winner = LevelVote.Winner(out int n);
                var start = Ui.Button(popup, winner.Length > 0 ? $"START {Typing.Escape(LevelVote.Short(winner))} ({n} VOTE{(n == 1 ? "" : "S")})" : "START (NO VOTES YET)", 20f, () =>
                {
                    // Checks the winner again at click time, since the popup may have been drawn
                    // before the votes changed.
                    if (LevelVote.Winner(out _).Length == 0) return;
                    popup.gameObject.SetActive(false); popupFor = int.MinValue;
                    Close();
                    LevelVote.StartWinner();
                }, 14f, y, 281f, 46f, TextAlignmentOptions.Center, true, 3f);
                start.Interactable = winner.Length > 0;
                start.Accent = Ui.Red;
                start.Refresh();
                Ui.Button(popup, "LEVEL SELECT", 20f, () => { popup.gameObject.SetActive(false); popupFor = int.MinValue; Party.PlayAlone = false; SelectLevel(); }, 305f, y, 281f, 46f, TextAlignmentOptions.Center, true, 3f);
                y += 58f;
            }
            else
            {
                Ui.Text(popup, "PICK THE LEVEL YOU'D PLAY NEXT. THE HOST STARTS IT.", 15f, Ui.Grey, TextAlignmentOptions.Center, 0, y, 600f, 24f);
                y += 30f;
            }
            var tally = LevelVote.Tally();
            // The list fills the rest of the 640-high popup. For example, for the host y is 112,
            // so the list is 640 - 112 - 14 = 514 high.
            RectTransform col = Ui.Scroll(popup, 12f, y, 576f, 640f - y - 14f, 4f, out _);
            foreach (var (scene, name) in Party.Levels())
            {
                tally.TryGetValue(scene, out int votes);
                var row = Ui.Row(col, 40f);
                string sc = scene;
                var b = Ui.Button(row, Typing.Escape(name.ToUpperInvariant()) + (votes > 0 ? $"  <color=#FFD02E>{votes}</color>" : ""), 17f, () => { LevelVote.Cast(sc); refreshAt = 0; VoteMenu(); }, 0f, 0f, 556f, 36f, TextAlignmentOptions.Left, true, 2.5f);
                if (LevelVote.Mine == scene)
                {
                    b.On = true;
                    b.Accent = Ui.Red;
                    b.TextOn = Color.white;
                    b.Refresh();
                }
            }
            var corners = new Vector3[4];
            ((RectTransform)control[0].transform).GetWorldCorners(corners);
            // Placed from the first CONTROL button's top-left corner, then 584 to the right.
            popup.position = corners[1];
            popup.anchoredPosition += new Vector2(584f, 0f);
            popup.SetAsLastSibling();
            popup.gameObject.SetActive(true);
            // The popup's text is made after Show's Refont, so it is given the font here.
            Ui.Refont(popup);
        }

        // -- the per-player menu ---------------------------------------------

        static void More(int id)
        {
            if (popupFor == id && popup.gameObject.activeSelf) { popup.gameObject.SetActive(false); popupFor = int.MinValue; return; }
            popupFor = id;
            Ui.Clear(popup);
            bool me = id == Room.MyId;
            Party.Member member = null;
            foreach (var m in Party.Members) if (m.Id == id) member = m;

            var items = new List<(string label, Action act)>();
            if (!me && member != null && Party.IAmHost && !member.PartyHost)
                items.Add(("MAKE HOST", () => Party.MakeHost(member)));
            if (!me && member != null && Party.IAmHost && !member.WorldHost)
                items.Add(("KICK", () => Party.KickOut(member)));
            if (Party.IAmHost && MinosMode.Selected && MinosMode.PickMode == MinosMode.PickHost)
                items.Insert(0, (MinosMode.HostChoice == id ? "NOT MINOS" : "MAKE MINOS", () => MinosMode.HostPick(id)));
            if (!me) { var target = Profiles.Of(id); items.Add((target.Muted ? "UNMUTE" : "MUTE", () => target.Muted = !target.Muted)); }
            items.Add(("STEAM PROFILE", () => Profiles.OpenSteamProfile(id)));

            // 50 per item plus padding. For example, a host looking at a plain member has four
            // items: MAKE HOST, KICK, MUTE and STEAM PROFILE, giving 218.
            float height = 18f + items.Count * 50f;
            popup.sizeDelta = new Vector2(260f, height);
            Ui.Sliced(Ui.Picture(Ui.Fill(popup, "Back", 0), Ui.BoxLineBlack, Color.white), 3f).raycastTarget = true;
            for (int i = 0; i < items.Count; i++)
            {
                var act = items[i].act;
                string label = items[i].label;
                var b = Ui.Button(popup, label, 20f, () =>
                {
                    act();
                    popup.gameObject.SetActive(false);
                    popupFor = int.MinValue;
                }, 10f, 10f + i * 50f, 240f, 42f, TextAlignmentOptions.Center, true, 2.5f);
                if (label == "KICK") { b.Accent = Ui.Red; b.Refresh(); }
            }
            // Next to their own row's button
            if (rows.TryGetValue(id, out var row))
            {
                var corners = new Vector3[4];
                ((RectTransform)row.More.transform).GetWorldCorners(corners);
                popup.position = corners[0];
                popup.anchoredPosition += new Vector2(-213f, -6f);
            }
            popup.SetAsLastSibling();
            popup.gameObject.SetActive(true);
        }

        // -- the parties list (ServerList's lobby browse) ------

        // Rebuilt only when the found parties change.
        static void ListParties(RectTransform list, float Wide, ref string shownKey)
        {
            var sb = new StringBuilder();
            foreach (var e in ServerList.Found) sb.Append(e.Lobby).Append(e.Players).Append(e.Level).Append(e.Title).Append(',');
            string key = sb.ToString();
            if (key == shownKey) return;
            shownKey = key;

            Ui.Clear(list);
            foreach (var e in ServerList.Found)
            {
                var row = Ui.Row(list, 84f);
                Ui.Sliced(Ui.Picture(Ui.Fill(row, "Line", 0), Ui.SmallLine, Color.white), 2.5f);
                string label = e.Title.Length > 0 ? e.Title : e.Name + "'s Lobby";   // the host's own name when there's no title
                Ui.Text(row, Typing.Escape(label.ToUpperInvariant()) + (e.Friend ? " <size=16><color=#4FE6FF>FRIEND</color></size>" : ""), 26f, Color.white, TextAlignmentOptions.Left, 18f, 8f, Wide - 200f, 36f);
                Ui.Text(row, $"{Typing.Escape(e.Level.ToUpperInvariant())} · {e.Players}/{e.Max}" + (e.Pvp ? " · <color=#E05040>PVP</color>" : "") + (e.Minecraft ? " · <color=#7FCF5A>MINECRAFT</color>" : ""), 17f, new Color(0.8f, 0.8f, 0.8f), TextAlignmentOptions.Left, 18f, 46f, Wide - 200f, 28f);
                ulong lobby = e.Lobby;
                string name = e.Name;
                // A lobby at or over its maximum shows FULL and its button is disabled.
                bool full = e.Players >= e.Max;
                var join = Ui.Button(row, full ? "FULL" : "JOIN", 22f, () =>
                {
                    ServerList.JoinParty(lobby, name);
                    PartyChat.System($"Joining {Typing.Escape(name)}'s party...");
                    // Joining switches the centre back from the party list to the squad.
                    showServers = false;
                }, Wide - 150f, 18f, 130f, 48f, TextAlignmentOptions.Center, false, 3.2f);
                join.Interactable = !full;
                join.Refresh();
            }
        }
    }
}
