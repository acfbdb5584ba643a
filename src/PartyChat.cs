/*
 * Collects the party's chat, system, tip and Minecraft lines and a timestamped event log, and
 * draws the recent lines over a level. PartyChat.Add and Event bump Version on each change, which
 * ChatBox.Fit folds into its cache key, so text is measured again only when the lines, typing
 * state or box size change. PartyChat.Frame compares Party.Members with its own record each frame
 * to post join, leave and host lines. ChatBox.Frame needs calling every frame: it builds the
 * canvas on first use, starts typing on Enter, holds V1 still through a registered game state
 * while typing, and releases it once the box hides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Torrara
{
    // The party's chat and its event lines, drawn over the game: what the party chats, what it
    // does, and what it finds out.
    internal static class PartyChat
    {
        public sealed class Line
        {
            public string Text; // rich text: the player's name in their color
            public float At;
            public Kind Kind;
        }

        public enum Kind
        {
            Chat,
            System,
            Tip,
            Minecraft
        }

        public const byte ChatMessage = 33;
        public static readonly List<Line> Lines = new List<Line>();
        public static readonly List<string> Log = new List<string>(); // the party's events, with the time
        /// <summary>
        /// Bumped by every added line and event; ChatBox uses it to tell when its cached fit is
        /// stale.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// Member ids already seen in this room, with the name to report if they leave.
        /// </summary>
        private static readonly Dictionary<int, string> known = new Dictionary<int, string>();
        /// <summary>
        /// At -1 no host has been seen, so the first host found is recorded without a message.
        /// </summary>
        private static int lastHost = -1;
        /// <summary>
        /// The room id the known set belongs to; int.MinValue never matches a real id, so the first
        /// Frame resets it.
        /// </summary>
        private static int knownFor = int.MinValue;
        private static float lastSaidAt = -100f;

        public static void Say(string text)
        {
            // Null becomes empty, and text that trims to nothing is not sent.
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            if (text.Length > 200) text = text.Substring(0, 200);
            // A message rejected by this 0.3 second gap is dropped, not queued.
            if (Time.unscaledTime - lastSaidAt < 0.3f) return; // a key held down doesn't become a flood
            lastSaidAt = Time.unscaledTime;
            // The text goes out raw and is escaped only where it is shown.
            KillNet.Send(ChatMessage, KillNet.ToEveryone, delegate (BinaryWriter w) { w.Write(text); }, 0);
            int myId = Room.MyId;
            // Before a room id exists there's no colored name to look up, so the line is built
            // from my own profile's color and escaped Steam name.
            Add((myId != 0 ? Profiles.Colored(myId) : "<color=#" + Ui.Hex(Profiles.Mine.Color) + ">" + Typing.Escape(Profiles.Mine.SteamName) + "</color>") + ": " + Typing.Escape(text), Kind.Chat);
            Plugin.Log.LogInfo("chat: " + text);
        }

        public static void Handle(int from, BinaryReader r)
        {
            string text = r.ReadString();
            // The same 200 character cap as Say applies to what peers send.
            if (text.Length > 200) text = text.Substring(0, 200);
            Add(Profiles.Colored(from) + ": " + Typing.Escape(text), Kind.Chat);
            Plugin.Log.LogInfo("chat: " + Profiles.NameOf(from) + ": " + text);
        }

        private static bool tipped;
        /// <summary>
        /// System and Tip put their text in as rich text unescaped, so callers escape any player
        /// name first, as Frame does.
        /// </summary>
        public static void System(string text) { Add("<color=#FFD02E>[SYSTEM]: " + text + "</color>", Kind.System); }
        public static void Tip(string text) { Add("<color=#4FE6FF>[TIP]: " + text + "</color>", Kind.Tip); }
        /// <summary>
        /// Minecraft text is escaped, so its tags can't change how the chat is drawn.
        /// </summary>
        public static void FromMinecraft(string text) { Add("<color=#BBBBBB>" + Typing.Escape(text) + "</color>", Kind.Minecraft); }

        // What the party has done: its chat lines scroll off, this keeps the last 30 events
        public static void Event(string text)
        {
            Log.Add(string.Format("<color=#888888>{0:HH:mm:ss}</color>  {1}", DateTime.Now, text));
            // Once past 30 entries the oldest goes, one per new event.
            if (Log.Count > 30) Log.RemoveAt(0);
            Version++;
        }

        private static void Add(string text, Kind kind)
        {
            Lines.Add(new Line { Text = text, At = Time.unscaledTime, Kind = kind });
            // At most 80 lines are kept; the oldest is dropped first.
            if (Lines.Count > 80) Lines.RemoveAt(0);
            Version++;
        }

        // Watch the party: who joins, leaves, or takes it over
        public static void Frame()
        {
            // The banner and tip go out once, on the first Frame, whether or not a party status
            // has been heard.
            if (!tipped)
            {
                tipped = true;
                Event("<color=#DB5447>[ " + Brand.Name + " ]</color> LINK ESTABLISHED");
                Tip("Voice chat and every " + Brand.Name + " setting are in the pause menu > " + Brand.Name + ". Enter to chat in a level.");
            }
            if (!Party.Heard) return;
            HashSet<int> here = new HashSet<int>();
            int host = -1;
            // A new room id empties the record, so the next roster is taken in silently as the
            // starting point.
            if (Room.MyId != knownFor) { knownFor = Room.MyId; known.Clear(); } // a different room
            // With an empty record, the whole roster is stored without join messages, so joining a
            // party doesn't announce everyone already in it; an empty roster later makes this true
            // again.
            bool first = known.Count == 0;
            foreach (Party.Member m in Party.Members)
            {
                here.Add(m.Id);
                if (m.PartyHost) host = m.Id;
                if (!known.ContainsKey(m.Id))
                {
                    known[m.Id] = m.Name;
                    if (m.Id != Room.MyId && Room.MyId != 0 && !first)
                    {
                        System(Typing.Escape(m.Name) + " has joined this party");
                        Event("NODE '" + Typing.Escape(m.Name).ToUpperInvariant() + "' CONNECTED");
                    }
                }
            }
            // Ids that left are gathered first, because removing from the dictionary while looping
            // over it would throw.
            List<int> left = new List<int>();
            foreach (KeyValuePair<int, string> kv in known)
                if (!here.Contains(kv.Key)) left.Add(kv.Key);
            foreach (int id in left)
            {
                string name = known[id];
                known.Remove(id);
                if (id != Room.MyId && !first)
                {
                    System(Typing.Escape(name) + " has left this party");
                    Event("NODE '" + Typing.Escape(name).ToUpperInvariant() + "' DISCONNECTED");
                }
            }
            if (host != lastHost && host != -1)
            {
                // A roster without a host leaves lastHost alone, so the message fires only when a
                // different member takes the role.
                if (lastHost != -1) System(Profiles.Colored(host) + " is the party host now");
                lastHost = host;
            }
        }
    }

    // The party's chat box: bottom left, fading out after a few seconds; Minecraft's lines only show
    // while Minecraft is off
    internal static class ChatBox
    {
        /// <summary>
        /// Lines shown when not typing; typing shows 4 more.
        /// </summary>
        private const int Shown = 8;
        /// <summary>
        /// A line stays fully opaque for 10 seconds, then fades to nothing over the next 1.5.
        /// </summary>
        private const float Stay = 10f; // before fading, when not typing
        private const float Fade = 1.5f;
        private static Canvas canvas;
        private static RectTransform box;
        private static UnityEngine.UI.Image back;
        private static UnityEngine.UI.Image inputBack;
        private static TMPro.TextMeshProUGUI lines;
        private static TMPro.TextMeshProUGUI input;
        // this box's own typing owner
        private static readonly object owner = new object();
        /// <summary>
        /// True only while the shared typing state is held by this box, not by some other input.
        /// </summary>
        public static bool Typing { get { return Torrara.Typing.Owner == owner; } }
        /// <summary>
        /// Set once the lock is registered, or once registering failed, so the game state is only
        /// pushed and popped once per typing spell.
        /// </summary>
        private static bool locked;
        private const string StateKey = "torrara-chat";

        // The party's chat over the top while you're in a level (and not paused), with Enter opening the
        // input box: V1 and the camera hold still while you're typing
        public static void Frame(bool inLevel, bool paused, bool minecraftOff)
        {
            // Out of a level, paused or with chat turned off, typing ends, the lock is released
            // and the canvas hides.
            if (!(inLevel && !paused && Plugin.ShowChat.Value))
            {
                if (Typing) Torrara.Typing.End();
                Unlock();
                if (canvas != null && canvas.gameObject.activeSelf) canvas.gameObject.SetActive(false);
                return;
            }
            if (canvas == null) Build();
            // Reshown after being hidden, shownVersion is reset to -1.
            if (!canvas.gameObject.activeSelf) { canvas.gameObject.SetActive(true); shownVersion = -1; }
            UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
            // Typing can't begin while other typing is active, on the same frame a typing session
            // ended (so the Enter that ended it can't start another), or while a Minecraft screen
            // or command is open.
            if (!Torrara.Typing.Active && Torrara.Typing.EndedFrame != Time.frameCount && kb != null && !Patches.McScreenOpen && !McCommand.Busy)
            {
                // T also opens the chat, but only while Minecraft is off.
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || (minecraftOff && kb.tKey.wasPressedThisFrame))
                    Torrara.Typing.Begin(owner, 200, PartyChat.Say, "");
            }
            // Lock and Unlock return early when already in that state, so calling them every frame
            // is harmless.
            if (Typing) Lock(); else Unlock();
            Draw(minecraftOff);
        }

        // The party's lines in the lower left corner, new lines at the bottom, with the input box below them
        private static void Build()
        {
            canvas = Ui.Canvas("Torrara chat", 20, true);
            // The box is anchored bottom-left, 760 by 330, and placed 24 units in and 300 up.
            box = Ui.Rect(canvas.transform, "Chat", 24f, 0f, 760f, 330f);
            box.anchorMin = box.anchorMax = new Vector2(0f, 0f);
            box.pivot = new Vector2(0f, 0f);
            box.anchoredPosition = new Vector2(24f, 300f);
            back = Ui.Picture(Ui.Fill(box, "Back", 0f), null, new Color(0f, 0f, 0f, 0.5f));
            RectTransform lineArea = Ui.Fill(box, "Lines", 10f);
            // 46 units at the bottom are left for the 40-high input row plus a gap.
            lineArea.offsetMin = new Vector2(10f, 46f); // the input box under it
            lines = Ui.Label(lineArea, "", 22f, Color.white, TMPro.TextAlignmentOptions.BottomLeft);
            lines.enableWordWrapping = true;
            // Text past the area is cut off; Fit picks how many lines to put in so the newest ones
            // stay visible.
            lines.overflowMode = TMPro.TextOverflowModes.Truncate;
            lines.outlineWidth = 0.18f;
            lines.outlineColor = new Color32(0, 0, 0, 255);
            RectTransform inputRow = Ui.Rect(box, "Input", 0f, 0f, 760f, 40f);
            inputRow.anchorMin = inputRow.anchorMax = new Vector2(0f, 0f);
            inputRow.pivot = new Vector2(0f, 0f);
            inputRow.anchoredPosition = Vector2.zero;
            inputBack = Ui.Picture(inputRow, Ui.RoundLine, Color.white);
            RectTransform inputText = Ui.Fill(inputRow, "Text", 0f);
            inputText.offsetMin = new Vector2(14f, 0f);
            inputText.offsetMax = new Vector2(-14f, 0f);
            input = Ui.Label(inputText, "", 22f, Color.white, TMPro.TextAlignmentOptions.MidlineLeft);
        }

        private static int shownVersion = -1;
        private static string fitKey = "";
        private static int fitKept;

        // The lines that fit, counted from the end: if there are too many, the oldest go
        private static int Fit(List<string> shown, bool typing)
        {
            if (shown.Count == 0) return 0;
            RectTransform rect = lines.rectTransform;
            // Alpha isn't part of the key, so lines fading don't trigger a new measurement, while
            // a new line, a change of typing state or a resize does.
            string key = PartyChat.Version + "|" + shown.Count + "|" + typing + "|" + rect.rect.width.ToString("0") + "|" + rect.rect.height.ToString("0");
            // The cached count is capped to the current list, which can be shorter than when it
            // was measured.
            if (key == fitKey) return Mathf.Min(fitKept, shown.Count);
            fitKey = key;
            fitKept = shown.Count;
            float width = rect.rect.width, height = rect.rect.height;
            // With a box under 10 units in either direction, layout isn't ready, so every line is
            // kept.
            if (width < 10f || height < 10f) return fitKept;
            System.Text.StringBuilder candidate = new System.Text.StringBuilder();
            // Tries the newest N lines, then N-1, and so on; e.g. with 8 lines where only the
            // newest 5 fit the height, it stops at 5. A single line is always kept even if it
            // overflows.
            for (int drop = shown.Count; drop >= 1; drop--)
            {
                candidate.Length = 0;
                for (int i = shown.Count - drop; i < shown.Count; i++) candidate.AppendLine(shown[i]);
                if (drop == 1 || lines.GetPreferredValues(candidate.ToString(), width, 0f).y <= height)
                {
                    fitKept = drop;
                    break;
                }
            }
            return fitKept;
        }

        // V1 and the camera hold still while the party's chat is being typed
        private static void Lock()
        {
            if (locked) return;
            try
            {
                // Priority 100 with both player and camera locks set keeps V1 and the camera still
                // while this state is on the stack.
                GameStateManager.Instance.RegisterState(new GameState(StateKey) { playerInputLock = LockMode.Lock, cameraInputLock = LockMode.Lock, priority = 100 });
                locked = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("chat: couldn't hold V1 still while typing (" + ex.Message + ")");
                locked = true; // don't retry every frame
            }
        }

        private static void Unlock()
        {
            if (!locked) return;
            locked = false;
            // Errors from popping are ignored; the flag is already cleared, so the next Lock
            // registers again.
            try { GameStateManager.Instance.PopState(StateKey); }
            catch { }
        }

        private static void Draw(bool minecraftOff)
        {
            bool typing = Typing;
            // The dark backing shows only while typing.
            back.enabled = typing;
            inputBack.gameObject.SetActive(typing);
            if (typing) input.text = Torrara.Typing.ShownIn(input, "> ", "TYPE HERE...");
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            int n = 0;
            float t = Time.unscaledTime;
            List<string> shown = new List<string>();
            // Walks from the newest line back, taking at most 8 lines, or 12 while typing.
            for (int i = PartyChat.Lines.Count - 1; i >= 0 && n < (typing ? Shown + 4 : Shown); i--)
            {
                PartyChat.Line line = PartyChat.Lines[i];
                if (line.Kind == PartyChat.Kind.Minecraft && !minecraftOff) continue; // their world has its own chat
                float age = t - line.At;
                // Lines are in time order, so the first one past 11.5 seconds means all older ones
                // are gone too; while typing, nothing fades.
                if (!typing && age > Stay + Fade) break; // older lines have faded out too
                // E.g. a line aged 10.75 seconds gets 1 - 0.75 / 1.5 = 0.5, written as alpha 7F.
                float alpha = typing || age < Stay ? 1f : 1f - (age - Stay) / Fade;
                // Inserting at the front keeps the oldest line on top and the newest at the
                // bottom.
                shown.Insert(0, "<alpha=#" + ((int)(alpha * 255)).ToString("X2") + ">" + line.Text);
                n++;
            }
            // whatever doesn't fit goes from the oldest
            int visible = Fit(shown, typing);
            // Keeps the newest 'visible' lines from the end of the list.
            for (int i = shown.Count - visible; i < shown.Count; i++) text.AppendLine(shown[i]);
            lines.text = text.ToString();
        }
    }
}
