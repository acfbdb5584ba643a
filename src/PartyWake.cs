/*
 * Runs a synchronized three-second "wake" countdown before a party loads a level. The host calls
 * Begin, which broadcasts a start message carrying the level and starts locally. Members receive
 * it in Handle, reply ready, and start too, unless they are not following the host or already
 * stand in a level. Frame must run every frame: it clears ForParty, animates the panel, and once
 * Length has passed it ends the wake and loads the level. All state is static and shared by these
 * paths, and the UI is built once and then reused.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Torrara
{
    // "Wake Up And Die!" for the party: a big digit that snaps you awake, the
    // level's name, where you are, who's in it. It holds for three seconds,
    // then the level loads. Over the top by design.
    internal static class PartyWake
    {
        /// <summary>
        /// Network message id for every wake packet; its first byte is a kind: KindStart followed
        /// by the level string, KindReady, or KindAbort.
        /// </summary>
        public const byte WakeMessage = 51;
        /// <summary>
        /// Frame loads once this many seconds have elapsed; Animate counts its digit down from a
        /// fixed 3, not from this value.
        /// </summary>
        private const float Length = 3f;

        /// <summary>
        /// Level of the current wake, read by Fill, Frame and the load step.
        /// </summary>
        private static string scene = "";
        /// <summary>
        /// Whether this client started the wake as host; it decides what Abort broadcasts and
        /// whether Frame sends the go message.
        /// </summary>
        private static bool mine;
        private static float startedAt;
        /// <summary>
        /// Ids that reported ready; Start clears it and adds our own id, Handle adds senders, End
        /// clears it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> ready = new System.Collections.Generic.HashSet<int>();
        private static RectTransform panel, info;
        private static CanvasGroup infoGroup;
        private static Image dim;
        private static TextMeshProUGUI digit, number, levelName, details;
        private static Image picture, pictureFrame, line;
        private static string detailsText = "";
        /// <summary>
        /// -1 makes Animate's first comparison differ, so maxVisibleCharacters is always written on
        /// a new wake.
        /// </summary>
        private static int detailsLetters = -1;
        private static readonly Color Pale = new Color(0.99f, 0.78f, 0.73f);
        // The level the last wake loaded, and when it did.
        private static string loaded = "";
        /// <summary>
        /// -100 keeps JustLoaded false at startup, since the elapsed time is then at least 100 s,
        /// well over the 15 s window.
        /// </summary>
        private static float loadedAt = -100f;

        public static bool Ready(int id) => ready.Contains(id);
        public static bool Active { get; private set; }

        // Set while the host picks a level for the party from the main menu;
        // cleared once the scene changes or the menu's top shows again.
        public static bool ForParty { get; private set; }
        /// <summary>
        /// Time PickingForParty was called; Frame waits 0.6 s after it before the menu top can
        /// clear ForParty.
        /// </summary>
        static float forPartyAt;
        public static void PickingForParty() { ForParty = true; forPartyAt = Time.unscaledTime; }

        // True for a while after a wake loaded this level.
        public static bool JustLoaded(string level) => level == loaded && Time.unscaledTime - loadedAt < 15f;

        /// <summary>
        /// Host entry point: broadcasts the start message first, then starts the same countdown
        /// locally with host set.
        /// </summary>
        public static void Begin(string level)
        {
            ForParty = false;
            Plugin.Log.LogInfo($"wake: taking the party to {level} in {Length:0} s");
            KillNet.Send(WakeMessage, Ch.Party, w => { w.Write(KindStart); w.Write(level); });
            Start(level, true);
        }

        const byte KindStart = 0, KindReady = 1, KindAbort = 2;

        /// <summary>
        /// Resets all per-wake state; host is true only when called from Begin.
        /// </summary>
        static void Start(string level, bool host)
        {
            scene = level;
            mine = host;
            startedAt = Time.unscaledTime;
            ready.Clear();
            ready.Add(Room.MyId);
            Active = true;
            detailsLetters = -1;
            // Active is set before the UI is built, so a failure in Build or Fill still lets Frame
            // count down and load.
            LoadingScreen.StartFilming();
            PartyChat.Event("<color=#DB5447>WAKE INITIATED</color>");
            PartyMenu.OpenForWake();
            // If building fails, panel may stay null; Frame tries Build and Fill again on later
            // frames.
            try { Build(); Fill(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("wake: couldn't show it (" + e + "); loading as it ends"); }
        }

        public static void Handle(int from, System.IO.BinaryReader r)
        {
            byte kind = r.ReadByte();
            // Ready replies are taken from any sender, before the host check and whether or not a
            // wake is active.
            if (kind == KindReady) { ready.Add(from); return; }
            // Start and abort messages count only when they come from the host.
            if (!Party.FromHost(from)) return;
            if (kind == KindAbort)
            {
                if (Active) { Plugin.Log.LogInfo("wake: the host stopped it"); PartyChat.Event("WAKE ABORTED BY THE HOST"); End(); }
                return;
            }
            string level = r.ReadString();
            string who = Party.NameOf(from);
            // Names that Party.IsLevel rejects are dropped silently.
            if (!Party.IsLevel(level)) return;
            if (!Plugin.FollowHost.Value)
                { ChatLines.Add(who + " is taking the party to " + Party.LevelName(level) + " (you're not following: the party screen)"); }
            // A player already standing in a level of their own keeps it: the
            // wake is theirs to join or leave, never theirs to have torn out
            // from under them, so the invite waits in the chat instead.
            else if (Party.IsLevel(SceneHelper.CurrentScene ?? ""))
                { ChatLines.Add(who + " is starting " + Party.LevelName(level) + " (you're in a level of your own: SPECTATE them from the party menu)"); }
            else
            {
                // The ready reply goes out before starting, so the host learns of this member even
                // if Start's UI fails.
                KillNet.Send(WakeMessage, Ch.Party, x => x.Write(KindReady));
                Start(level, false);
            }
        }

        /// <summary>
        /// Wired to the ABORT WAKE button in Build; does nothing once the wake has ended.
        /// </summary>
        static void Abort()
        {
            if (!Active) return;
            // The host calling it off takes it off for everyone (nothing is
            // loading yet, and a wake that died under one player but not the
            // others would leave them waiting forever); a member walking
            // away stays behind, alone and initiated.
            if (mine)
            {
                KillNet.Send(WakeMessage, Ch.Party, w => w.Write(KindAbort));
                PartyChat.Event("WAKE ABORTED");
            }
            else
            {
                PartyChat.Event("STAYING BEHIND");
                ChatLines.Add("You stayed behind: the party goes without you.");
            }
            Plugin.Log.LogInfo(mine ? "wake: stopped for everyone" : "wake: staying behind");
            End();
        }

        /// <summary>
        /// loading is true only from Frame's load step, which then hands off to PartyMenu.WakeDone
        /// instead of closing the menu.
        /// </summary>
        static void End(bool loading = false)
        {
            Active = false;
            ready.Clear();
            PartyMenu.TintFrame(Color.white);
            if (panel) panel.gameObject.SetActive(false);
            if (dim) dim.gameObject.SetActive(false);
            PartyMenu.ShowFall(false);
            // Whatever the wake hides for must come back: good if the wake
            // carries on into a level, and certainly if it was called off.
            if (loading) { PartyMenu.WakeDone(); return; }
            PartyMenu.CloseAfterWake();
        }

        public static void Frame()
        {
            if (ForParty)
            {
                // ForParty drops as soon as the scene leaves the main menu, or once the menu top
                // shows again more than 0.6 s after picking began.
                if (SceneHelper.CurrentScene != "Main Menu"
                    || (Time.unscaledTime - forPartyAt > 0.6f && PartyMenu.MenuTopShown)) ForParty = false;
            }
            if (!Active) return;
            float t = Time.unscaledTime - startedAt;
            if (t >= Length)
            {
                string level = scene;
                bool host = mine;
                End(loading: true);
                Plugin.Log.LogInfo("wake: loading " + level);
                // Recorded so JustLoaded answers true for this level for 15 s after the load.
                loaded = level;
                loadedAt = Time.unscaledTime;
                // Only the host sends the go message; members load on their own timer.
                if (host) Party.SendGo(level);
                // Show the loading screen and load the level.
                LoadingScreen.Show();
                Party.LoadQuiet(level);
                return;
            }
            // Reopens the party menu if it was closed and rebuilds the panel if it is missing.
            if (!panel || !PartyMenu.Open)
            {
                PartyMenu.OpenForWake();
                if (!panel)
                {
                    try { Build(); Fill(); }
                    catch (System.Exception e) { Plugin.Log.LogWarning("wake: couldn't show it (" + e.Message + ")"); }
                    // Still no panel: skip drawing this frame, but the countdown keeps running.
                    if (!panel) return;
                }
            }
            if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
            // Moving the panel to the last sibling each frame keeps it drawn above the other menu
            // elements.
            panel.SetAsLastSibling();
            PartyMenu.ShowFall(true);
            LoadingScreen.Film();
            if (dim)
            {
                if (!dim.gameObject.activeSelf) dim.gameObject.SetActive(true);
                dim.transform.SetSiblingIndex(1);
                // Dim alpha falls from 1 to 0.45 over the first 0.4 s; at t = 0.2 it is 0.725.
                dim.color = new Color(0, 0, 0, Mathf.Lerp(1f, 0.45f, Mathf.Clamp01(t / 0.4f)));
            }
            PartyMenu.TintFrame(Color.Lerp(Color.white, Pale, Mathf.Clamp01(t / 0.25f)));
            Animate(t);
        }

        /// <summary>
        /// Cubic ease-in-out on a clamped input: 0.25 gives 0.0625 and 0.75 gives 0.9375.
        /// </summary>
        static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x < 0.5f ? 4 * x * x * x : 1 - Mathf.Pow(-2 * x + 2, 3) / 2f;
        }

        // One strike per second; the level's name and details come in after
        // the first.
        static void Animate(float t)
        {
            // Shows 3 for t below 1, 2 for t from 1 up to 2, then 1, clamped so it never shows 0.
            int n = Mathf.Clamp(3 - Mathf.FloorToInt(t), 1, 3);
            digit.text = n.ToString();
            // settle is 0 until t = 1 and reaches 1 at t = 1.5. Until then the digit stays large
            // near the lower left, and then it moves up and shrinks to 120.
            float settle = Ease(((t - 1f) / 0.5f));
            RectTransform dr = digit.rectTransform;
            dr.anchoredPosition = Vector2.Lerp(new Vector2(315, -560), new Vector2(530, -205), settle);
            digit.fontSize = Mathf.Lerp(420, 120, settle);
            float local = t - Mathf.Floor(t);
            // Restarts at each whole second: scale eases from 1.45 down to 0.88 over the first 0.6
            // s of every second.
            float punch = 1f - Mathf.Pow(1 - Mathf.Clamp01(local / 0.6f), 3f);
            float s = Mathf.Lerp(1.45f, 0.88f, punch);
            dr.localScale = new Vector3(s, s, 1f);

            infoGroup.alpha = settle;
            number.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-30, 30, settle), -150);
            levelName.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-10, 33, settle), -266);
            float pop = Mathf.Lerp(0.86f, 1f, settle);
            pictureFrame.rectTransform.localScale = new Vector3(pop, pop, 1f);
            // Divider grows from 0 to 570 wide between t = 1.25 and 1.65.
            line.rectTransform.sizeDelta = new Vector2(570 * Ease((t - 1.25f) / 0.4f), 3);
            // Typewriter at 95 characters a second from t = 1.6; at t = 2.0 that is 38. It writes
            // to the text only when the count changes.
            int letters = Mathf.Max(0, (int)((t - 1.6f) * 95f));
            if (letters != detailsLetters)
            {
                detailsLetters = letters;
                details.maxVisibleCharacters = letters;
            }
        }

        /// <summary>
        /// Builds the panel once; returns early if it already exists or the menu canvas is missing,
        /// leaving panel null for callers to check.
        /// </summary>
        static void Build()
        {
            if (panel != null) return;
            var canvas = PartyMenu.MenuCanvas;
            if (canvas == null) return;
            panel = Ui.Rect(canvas.transform, "Wake", 12, 12, 628, 1056);
            panel.gameObject.AddComponent<UiRevealSkip>();
            // A full black backdrop set as a raycast target, so clicks cannot reach what lies
            // behind the panel.
            Ui.Picture(Ui.Fill(panel, "Black", 0), null, Color.black).raycastTarget = true;
            var inner = Ui.Rect(panel, "Inner", -12, -12, 1920, 1080);

            var head = Ui.Text(inner, "--WAKE--", 84, Color.white, TextAlignmentOptions.Center, 30, 18, 570, 110);
            head.overflowMode = TextOverflowModes.Overflow;

            info = Ui.Rect(inner, "Level", 0, 0, 1920, 1080);
            infoGroup = info.gameObject.AddComponent<CanvasGroup>();
            number = Ui.Text(info, "", 118, Ui.Red, TextAlignmentOptions.TopLeft, 30, 150, 420, 120);
            number.overflowMode = TextOverflowModes.Overflow;
            levelName = Ui.Text(info, "", 32, Color.white, TextAlignmentOptions.MidlineLeft, 33, 266, 570, 40);
            pictureFrame = Ui.Image(info, Ui.BigChamFill, Color.black, 30, 327, 570, 430);
            pictureFrame.pixelsPerUnitMultiplier = 1.15f;
            // The pivot is centred and the frame moved by half its 570 by 430 size, so Animate's
            // pop scales it about its middle.
            pictureFrame.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            pictureFrame.rectTransform.anchoredPosition += new Vector2(285, -215);
            picture = Ui.Picture(Ui.Fill(pictureFrame.rectTransform, "Picture", 10), null, Color.white);
            picture.preserveAspect = false;
            Ui.Picture(Ui.Fill(pictureFrame.rectTransform, "Line", 0), Ui.FrameLine, Color.white).pixelsPerUnitMultiplier = 1.15f;
            line = Ui.Image(info, null, Color.white, 30, 772, 570, 3);
            details = Ui.Text(info, "", 25, Color.white, TextAlignmentOptions.TopLeft, 33, 786, 570, 180);
            details.enableWordWrapping = false;
            details.overflowMode = TextOverflowModes.Overflow;
            details.lineSpacing = 22;

            digit = Ui.Text(inner, "3", 420, Color.white, TextAlignmentOptions.Center, 0, 0, 600, 460);
            digit.overflowMode = TextOverflowModes.Overflow;
            digit.rectTransform.pivot = new Vector2(0.5f, 0.5f);

            // The dim is parented to the canvas, not the panel, at sibling index 1; Frame restores
            // that index each frame.
            dim = Ui.Picture(Ui.Fill(canvas.transform, "Wake dim", 0), null, Color.black);
            dim.gameObject.AddComponent<UiRevealSkip>();
            dim.transform.SetSiblingIndex(1);

            Ui.Button(inner, "<color=#" + Ui.Hex(Ui.Red) + ">ABORT WAKE</color>", 32, Abort, 30, 978, 570, 72,
                TextAlignmentOptions.MidlineLeft, false, 0);
            Ui.Refont(panel);
        }

        // Where the level sits and what it holds, and who'll be there.
        static void Fill()
        {
            // Nothing to fill if Build could not create the panel.
            if (panel == null) return;
            panel.gameObject.SetActive(true);
            // Defaults before the mission lookup: "Endless" gives CG, "uk_construct" gives SB, and
            // otherwise a "Level " prefix is dropped, so "Level 4-2" gives "4-2" with an empty
            // title.
            string num = scene == "Endless" ? "CG" : scene == "uk_construct" ? "SB" : scene.Replace("Level ", "");
            string title = scene == "Endless" ? "THE CYBER GRIND" : scene == "uk_construct" ? "SANDBOX" : "";
            Sprite thumb = null;
            try
            {
                // The first mission whose scene name matches overrides the number and title and
                // supplies a thumbnail; any exception keeps the defaults.
                foreach (int mission in GetMissionName.EnumerateMissionNumbers())
                {
                    if (GetMissionName.GetSceneName(mission) != scene) continue;
                    num = GetMissionName.GetMissionNumberOnly(mission);
                    title = GetMissionName.GetMissionNameOnly(mission);
                    thumb = Thumbnail(mission);
                    break;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("wake: couldn't name " + scene + " (" + e.Message + ")"); }
            number.text = num;
            levelName.text = (title ?? "").ToUpperInvariant();
            picture.sprite = thumb;
            // Without a thumbnail, the picture shows as a near-black panel.
            picture.color = thumb != null ? Color.white : new Color(0.08f, 0.08f, 0.08f);

            int diff = 2;
            // Difficulty defaults to 2 if the preference lookup throws.
            try { diff = MonoSingleton<PrefsManager>.Instance.GetInt("difficulty", 2); } catch { }
            string[] ds = { "HARMLESS", "LENIENT", "STANDARD", "VIOLENT", "BRUTAL", "UKMD" };
            string layerDigit = num.Length > 0 ? num.Substring(0, 1) : "";
            string[] layers = { "PRELUDE", "LIMBO", "LUST", "GLUTTONY", "GREED", "WRATH", "HERESY", "VIOLENCE", "FRAUD", "TREACHERY" };
            // Layer comes from the number's first character: "4-2" gives "4 GREED", "P" gives
            // PRIME, and anything else, such as "CG", gives "-".
            string layer = int.TryParse(layerDigit, out int li) && li >= 0 && li < 10 ? $"{li} {layers[li]}" : layerDigit == "P" ? "PRIME" : "-";
            // Digit 0 maps to PRELUDE, 1 to 3 to I, 4 to 6 to II, and 7 to 9 to III; a non-digit
            // gives "-".
            string act = !int.TryParse(layerDigit, out int actL) ? "-"
                : actL == 0 ? "PRELUDE" : actL <= 3 ? "I" : actL <= 6 ? "II" : "III";
            int count = Mathf.Max(1, Party.Members.Count);
            // The difficulty index is clamped to the table's six entries, and the party count is
            // at least 1.
            detailsText = Row("DIFFICULTY", ds[Mathf.Clamp(diff, 0, 5)]) + "\n"
                + Row("LAYER", layer) + "\n" + Row("ACT", act) + "\n"
                + Row("PARTY", $"{count} {(count == 1 ? "PLAYER" : "PLAYERS")}");
            details.text = detailsText;
            // Hides all details until the typewriter starts; Animate(0) then sets the opening
            // pose.
            details.maxVisibleCharacters = 0;
            Animate(0f);
        }

        /// <summary>
        /// Uses max(3, 12 minus the label length) dots, spaced and trimmed: "ACT" gets nine, while
        /// "DIFFICULTY" gets the minimum three.
        /// </summary>
        static string Row(string label, string value)
        {
            return "<color=#9A9A9A>" + label + " <color=#5A5A5A>" + new string('.', Mathf.Max(3, 12 - label.Length))
                .Replace(".", ". ").TrimEnd() + "</color></color>  " + value;
        }

        /// <summary>
        /// Harmony field accessor for LevelSelectPanel's non-public "origSprite" field.
        /// </summary>
        static readonly AccessTools.FieldRef<LevelSelectPanel, Sprite> origSprite = AccessTools.FieldRefAccess<LevelSelectPanel, Sprite>("origSprite");

        /// <summary>
        /// Scans every loaded LevelSelectPanel, including inactive ones, for this mission number
        /// and returns the first sprite found; it returns null if none has one.
        /// </summary>
        static Sprite Thumbnail(int mission)
        {
            foreach (LevelSelectPanel panel in Resources.FindObjectsOfTypeAll<LevelSelectPanel>())
            {
                if (panel == null || panel.levelNumber != mission) continue;
                // The panel's original sprite, else the picture its Image shows.
                Sprite orig = origSprite(panel);
                // Falls back to the sprite on the panel's child named "Image" when the stored
                // original is null.
                if (orig == null)
                {
                    var imageTransform = panel.transform.Find("Image");
                    var img = imageTransform != null ? imageTransform.GetComponent<Image>() : null;
                    orig = img != null ? img.sprite : null;
                }
                if (orig != null) return orig;
            }
            return null;
        }
    }
}
