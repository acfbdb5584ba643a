using System;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torrara
{
    // In-game text entry: collects typed and pasted text for one owner at a time and
    // holds back the game's own controls while it is open.
    [HarmonyPatch]
    internal static class Typing
    {
        public static object Owner { get; private set; }
        public static bool Active => Owner != null;

        private static int max;
        private static Action<string> onSend;
        private static bool hooked;
        private static int startFrame;
        private static readonly StringBuilder typed = new StringBuilder();
        private static bool gameInputOff;

        public static int EndedFrame { get; private set; } = -1;

        public static string Text { get; private set; } = "";

        /// <summary>
        /// Takes over from any earlier owner without calling that owner's callback. Leftover typed
        /// characters are dropped. The text handler is attached only once, guarded by hooked.
        /// </summary>
        public static void Begin(object owner, int maxLength, Action<string> send, string start = "")
        {
            Owner = owner;
            max = maxLength;
            onSend = send;
            Text = start ?? "";
            typed.Clear();
            startFrame = Time.frameCount;
            GameInput(true);
            Keyboard device = Keyboard.current;
            if (device != null && !hooked)
            {
                device.onTextInput += OnChar;
                hooked = true;
            }
        }

        public static void End()
        {
            EndedFrame = Time.frameCount;                   // ahead of the null checks below: an exception
            Owner = null;                                   // anywhere in here (sent callbacks reach into
            onSend = null;                                  // the console) must not leave typing believed
            Text = "";                                      // open and the input locks stuck.
            GameInput(false);
            Keyboard device = Keyboard.current;
            if (device != null && hooked)
            {
                // hooked is cleared even with no keyboard, so the next Begin attaches afresh.
                device.onTextInput -= OnChar;
            }
            hooked = false;
        }

        private static void GameInput(bool off)
        {
            // The new state is recorded before the try, so a failure is not retried by later calls
            // with the same value.
            if (off == gameInputOff)
            {
                return;
            }
            gameInputOff = off;
            try
            {
                // With no InputManager instance or no input source, nothing is switched.
                if (MonoSingleton.GetInstance(typeof(InputManager)) is InputManager im && im != null && im.InputSource != null)
                {
                    if (off)
                    {
                        im.InputSource.Disable();
                    }
                    else
                    {
                        im.InputSource.Enable();
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("chat: couldn't " + (off ? "hold" : "give back") + " ULTRAKILL's controls (" + e.Message + ")");
            }
        }

        // The game's cheat binds stay quiet while typing, and on the frame it ends.
        [HarmonyPatch(typeof(CheatsManager), "HandleCheatBind")]
        [HarmonyPrefix]
        private static bool CheatKey()
        {
            // Returning false makes Harmony skip the game's method. The ending frame is also
            // covered, so the Enter or Escape that closed the box is not read as a bind.
            return !Active && EndedFrame != Time.frameCount;
        }

        private static void OnChar(char c)
        {
            // Characters from Begin's frame are dropped so the key that opened the box does not
            // show up as text. Control characters are left to Frame.
            if (Active && Time.frameCount != startFrame && !char.IsControl(c))
            {
                typed.Append(c);
            }
        }

        // Called from the chat's Update: reads the frame's keyboard state rather
        // than polling, because the platform provides text and keys separately.
        public static void Frame()
        {
            if (Owner == null)
            {
                GameInput(false);
                return;
            }
            // Every frame, not just at Begin: the game flips the map both ways itself,
            // and it knows nothing of typing - a panel closing used to switch the keys
            // back on underneath an open box.
            GameInput(true);
            Keyboard kb = Keyboard.current;
            if (kb == null)
            {
                End();
                return;
            }
            if (typed.Length > 0)
            {
                string next = Text + typed;
                typed.Clear();
                // The join is cut to max: with max 10, 8 characters held and 4 typed, the last 2
                // typed are lost.
                Text = next.Length > max ? next.Substring(0, max) : next;
            }
            if (kb.backspaceKey.wasPressedThisFrame && Text.Length > 0)
            {
                Text = Text.Substring(0, Text.Length - 1);
            }
            if (kb.ctrlKey.isPressed && kb.vKey.wasPressedThisFrame)
            {
                // Line breaks become spaces and carriage returns are dropped, so "a\r\nb" pastes
                // as "a b". The result is cut to max like typing.
                string pasted = (GUIUtility.systemCopyBuffer ?? "").Replace("\n", " ").Replace("\r", "");
                Text = (Text + pasted).Length > max ? (Text + pasted).Substring(0, max) : Text + pasted;
            }
            // Whatever stays behind from the frame the box opened on is finished with.
            if (Time.frameCount == startFrame)
            {
                return;
            }
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                // The callback and text are copied before End clears them and called after, so the
                // callback sees typing closed and may Begin again.
                Action<string> callback = onSend;
                string text = Text;
                End();
                callback?.Invoke(text);
            }
            else if (kb.escapeKey.wasPressedThisFrame)
            {
                End();
            }
        }

        public static string Escape(string s)
        {
            return (s ?? "").Replace("<", "<\u200B");   // a zero-width space, so the game's formatter cannot be tricked
        }

        // The typed text with its caret, cut from the front with "..." so that the end
        // fits in the box.
        public static string ShownIn(TMP_Text box, string prefix, string placeholder)
        {
            // With no box or no text this falls back to Shown, so the placeholder blinks there.
            if (box == null || Text.Length == 0)
            {
                return prefix + Shown(placeholder);
            }
            box.enableWordWrapping = false;
            box.overflowMode = TextOverflowModes.Overflow;
            float room = box.rectTransform.rect.width - 12f;
            // The cut point is recomputed only when the text changes or the room moves by more
            // than 0.5. Each pass drops about a sixteenth of the rest, at least one character:
            // with 160 left it moves 10 at a time. Below 20 units of room nothing is cut, and the
            // last character always stays.
            if (Text != fitFor || Mathf.Abs(room - fitRoom) > 0.5f)
            {
                fitFor = Text;
                fitRoom = room;
                fitFrom = 0;
                if (room > 20f)
                {
                    while (fitFrom < Text.Length - 1 && box.GetPreferredValues(prefix + (fitFrom > 0 ? "..." : "") + Escape(Text.Substring(fitFrom)) + "_").x > room)
                    {
                        fitFrom += Mathf.Max(1, (Text.Length - fitFrom) / 16);
                    }
                }
            }
            // The caret is on for half a second and off for the next: at 1.3 s (2, even) it is on,
            // at 1.6 s (3) it is off.
            bool caret = (int)(Time.unscaledTime * 2f) % 2 == 0;
            int start = Mathf.Clamp(fitFrom, 0, Text.Length);
            return prefix + (start > 0 ? "..." : "") + Escape(Text.Substring(start)) + (caret ? "_" : " ");
        }

        private static string fitFor;
        private static float fitRoom;
        private static int fitFrom;

        public static string Shown(string placeholder)
        {
            bool caret = (int)(Time.unscaledTime * 2f) % 2 == 0;
            // With empty text, a "_" and the placeholder take turns on the caret's blink.
            if (Text.Length != 0 || caret)
            {
                return Escape(Text) + (caret ? "_" : " ");
            }
            return "<color=#777777>" + placeholder + "</color>";
        }
    }
}
