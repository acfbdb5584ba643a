using UnityEngine;
using UnityEngine.InputSystem;

namespace Torrara
{
    /// <summary>
    /// Reading keys and mouse buttons from the config — straight off the new Input System.
    /// Keys go by their Input System name; "Mouse3", "Mouse4" and "Mouse5" are the middle,
    /// back and forward mouse buttons.
    /// </summary>
    internal static class InputKeys
    {
        public static bool Held(string name) => Read(name, false);
        /// <summary>
        /// Pressed is true only on the frame the button goes down; Held stays true every frame it
        /// is down.
        /// </summary>
        public static bool Pressed(string name) => Read(name, true);

        private static bool Read(string name, bool down)
        {
            // Null, empty and blank names never read as pressed.
            name = (name ?? "").Trim();
            if (name.Length == 0) return false;
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            // Every name starting with "Mouse" takes this path, so names other than Mouse3 to
            // Mouse5 always read false.
            bool isMouse = name.StartsWith("Mouse", System.StringComparison.OrdinalIgnoreCase);
            if (isMouse)
            {
                if (mouse == null) return false;
                var button = name.Equals("Mouse3", System.StringComparison.OrdinalIgnoreCase) ? mouse.middleButton
                    : name.Equals("Mouse4", System.StringComparison.OrdinalIgnoreCase) ? mouse.backButton
                    : name.Equals("Mouse5", System.StringComparison.OrdinalIgnoreCase) ? mouse.forwardButton : null;
                return button != null && (down ? button.wasPressedThisFrame : button.isPressed);
            }
            // The name is matched ignoring case; Key.None counts as no key.
            if (keyboard == null || !System.Enum.TryParse<Key>(name, true, out Key key) || key == Key.None) return false;
            // Any throw from the key lookup reads as not pressed.
            try { var button = keyboard[key]; return down ? button.wasPressedThisFrame : button.isPressed; }
            catch { return false; }
        }
    }
}
