// Stand-in for Unity's IMGUI (the host is not on this machine): only what the plugin uses. Nothing is drawn; texts are recorded and clicks come from the host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public class Event
    {
        /// <summary>
        /// Always holds an event, Repaint until GUI.BeginFrame sets another type, unlike Unity,
        /// where Event.current is null outside OnGUI.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        public EventType type;
    }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    [Serializable]
    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>
        /// Unity measures with the style's font; here width is half the size per character plus 8,
        /// so "OK" at the default 13 gives 21 by 24.2.
        /// </summary>
        internal Vector2 Measure(string text)
        {
            var size = fontSize > 0 ? fontSize : 13;
            return new Vector2(0.5f * size * (text ?? "").Length + 8f, size * 1.4f + 6f);
        }
    }

    [Serializable]
    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, normal = { textColor = Color.white } };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        public GUIStyle toggle = new GUIStyle { normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        private static GUISkin current;
        private static readonly List<string> clicks = new List<string>();

        public static readonly List<string> Drawn = new List<string>();
        public static Color color = Color.white;
        public static bool enabled = true;

        public static GUISkin skin => current != null ? current : (current = new GUISkin());

        public static void BeginFrame(EventType type = EventType.Repaint)
        {
            Drawn.Clear();
            Event.current = new Event { type = type };
            color = Color.white;
            enabled = true;
            GUILayout.Reset();
        }

        public static void Click(string label) { clicks.Add(label ?? ""); }
        public static int PendingClicks => clicks.Count;

        /// <summary>
        /// Replaces Unity's mouse handling: a control counts as clicked only when a queued host
        /// click matches its trimmed text, whatever its position or the event type; while
        /// GUI.enabled is false the click stays queued.
        /// </summary>
        internal static bool Clicked(string text)
        {
            Drawn.Add(text ?? "");
            if (!enabled) return false;
            var t = (text ?? "").Trim();
            var i = clicks.FindIndex(c => c.Trim() == t);
            if (i < 0) return false;
            clicks.RemoveAt(i);
            return true;
        }

        public static void Label(Rect position, string text) => Drawn.Add(text ?? "");
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text ?? "");

        public static bool Button(Rect position, string text) => Clicked(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(text);

        public static bool Toggle(Rect position, bool value, string text) => Clicked(text) ? !value : value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Clicked(text) ? !value : value;

        /// <summary>
        /// Only clamps value into the range, so the slider never moves, unlike Unity, where
        /// dragging changes it.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            return Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }

        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string, not the system clipboard Unity reads and writes.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        private sealed class Group
        {
            public Rect area;
            public bool horizontal;
            public float used;
            public float across;
        }

        private static readonly Stack<Group> groups = new Stack<Group>();

        internal static void Reset() { groups.Clear(); }

        private static Group Top => groups.Count > 0 ? groups.Peek() : null;

        /// <summary>
        /// Rects are placed at once in a single pass, so Layout and Repaint events give the same
        /// result, unlike Unity, which measures during Layout and places during Repaint.
        /// </summary>
        internal static Rect Next(Vector2 size, GUILayoutOption[] options)
        {
            var g = Top ?? new Group { area = new Rect(0f, 0f, Screen.width, Screen.height) };
            float w = size.x, h = size.y;
            foreach (var o in options ?? Array.Empty<GUILayoutOption>())
            {
                if (o.kind == GUILayoutOption.Kind.Width) w = o.value;
                else if (o.kind == GUILayoutOption.Kind.Height) h = o.value;
                else if (o.kind == GUILayoutOption.Kind.ExpandWidth && o.value > 0f) w = g.horizontal ? Mathf.Max(w, g.area.width - g.used) : g.area.width;
                else if (o.kind == GUILayoutOption.Kind.ExpandHeight && o.value > 0f) h = g.horizontal ? g.area.height : Mathf.Max(h, g.area.height - g.used);
            }
            if (!g.horizontal && w < g.area.width && !Has(options, GUILayoutOption.Kind.Width)) w = g.area.width;
            var r = g.horizontal ? new Rect(g.area.x + g.used, g.area.y, w, h) : new Rect(g.area.x, g.area.y + g.used, w, h);
            g.used += g.horizontal ? w : h;
            g.across = Mathf.Max(g.across, g.horizontal ? h : w);
            return r;
        }

        private static bool Has(GUILayoutOption[] options, GUILayoutOption.Kind kind)
        {
            if (options != null) foreach (var o in options) if (o.kind == kind) return true;
            return false;
        }

        private static void Push(bool horizontal, GUILayoutOption[] options)
        {
            var parent = Top;
            Rect area;
            if (parent == null) area = new Rect(0f, 0f, Screen.width, Screen.height);
            else if (parent.horizontal) area = new Rect(parent.area.x + parent.used, parent.area.y, parent.area.width - parent.used, parent.area.height);
            else area = new Rect(parent.area.x, parent.area.y + parent.used, parent.area.width, parent.area.height - parent.used);
            foreach (var o in options ?? Array.Empty<GUILayoutOption>())
            {
                if (o.kind == GUILayoutOption.Kind.Width) area.width = o.value;
                if (o.kind == GUILayoutOption.Kind.Height) area.height = o.value;
            }
            groups.Push(new Group { area = area, horizontal = horizontal });
        }

        private static void Pop()
        {
            if (groups.Count == 0) return;
            var g = groups.Pop();
            var parent = Top;
            if (parent == null) return;
            var extent = g.horizontal ? g.across : g.used;
            var along = g.horizontal ? g.used : g.across;
            if (parent.horizontal) { parent.used += Mathf.Max(along, 0f); parent.across = Mathf.Max(parent.across, extent); }
            else { parent.used += extent; parent.across = Mathf.Max(parent.across, along); }
        }

        public static void BeginArea(Rect screenRect) { groups.Push(new Group { area = screenRect }); }
        public static void EndArea() { if (groups.Count > 0) groups.Pop(); }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Push(true, options);
        public static void EndHorizontal() => Pop();

        /// <summary>
        /// Returns scrollPosition unchanged, so content never scrolls, unlike Unity, which returns
        /// the position the user scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Push(false, options);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            var g = Top;
            if (g != null && !g.horizontal) g.used = Mathf.Min(g.used, g.area.height);
            Pop();
        }

        public static void Space(float pixels)
        {
            var g = Top;
            if (g != null) g.used += pixels;
        }

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Next(style.Measure(text), options);
            GUI.Drawn.Add(text ?? "");
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Next(style.Measure(text), options);
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Next(style.Measure(text), options);
            return GUI.Clicked(text) ? !value : value;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Next(new Vector2(width, height), options);
    }
}
