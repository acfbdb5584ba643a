// Stand-in for TextMeshPro (the host is not on this machine): only what the plugin uses. Text is data; sizes are estimates.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Fakes just enough of TextMeshPro to lay text out as a fixed-width grid: every visible
    /// character is half the font size wide and gets one quad of four vertices, and each line is
    /// 1.2 font sizes tall plus lineSpacing percent. TextMeshPro instead measures each glyph from
    /// the font asset.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject { }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public int vertexCount;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string value = "";
        private bool meshDirty = true;
        private TMP_TextInfo info = new TMP_TextInfo();

        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public bool richText = true;
        public Vector4 margin;
        public float lineSpacing;
        public int maxVisibleCharacters = 99999;
        public float outlineWidth;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);

        public event Action<TMP_TextInfo> OnPreRenderText;

        public string text
        {
            get => value;
            set { var v = value ?? ""; if (v == this.value) return; this.value = v; SetVerticesDirty(); }
        }

        public override void SetVerticesDirty() { base.SetVerticesDirty(); meshDirty = true; }

        public TMP_TextInfo textInfo { get { if (meshDirty) ForceMeshUpdate(); return info; } }

        public float preferredWidth => GetPreferredValues(value, 0f, 0f).x;
        public float preferredHeight => GetPreferredValues(value, enableWordWrapping ? Width() : 0f, 0f).y;

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = Lines(Visible(text), enableWordWrapping ? width - margin.x - margin.z : 0f);
            var longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * CharWidth() + margin.x + margin.z, lines.Count * LineHeight() + margin.y + margin.w);
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            meshDirty = false;
            var lines = Lines(Visible(value), enableWordWrapping ? Width() - margin.x - margin.z : 0f);
            var shown = 0;
            foreach (var l in lines) shown += l.Length;
            shown = Math.Min(shown, Math.Max(0, maxVisibleCharacters));
            var verts = new Vector3[shown * 4];
            float w = CharWidth(), h = LineHeight();
            var n = 0;
            for (var row = 0; row < lines.Count && n < shown; row++)
            {
                for (var i = 0; i < lines[row].Length && n < shown; i++, n++)
                {
                    float x = margin.x + i * w, y = -margin.y - (row + 1) * h;
                    verts[n * 4] = new Vector3(x, y, 0f);
                    verts[n * 4 + 1] = new Vector3(x, y + fontSize, 0f);
                    verts[n * 4 + 2] = new Vector3(x + w, y + fontSize, 0f);
                    verts[n * 4 + 3] = new Vector3(x + w, y, 0f);
                }
            }
            info = new TMP_TextInfo { characterCount = shown };
            info.meshInfo[0] = new TMP_MeshInfo { vertices = verts, vertexCount = verts.Length };
            OnPreRenderText?.Invoke(info);
        }

        private float CharWidth() => 0.5f * fontSize;
        private float LineHeight() => fontSize * (1.2f + lineSpacing / 100f);
        private float Width() => rectTransform != null ? rectTransform.rect.width : 0f;

        private string Visible(string s)
        {
            s ??= "";
            // Any text from a '<' to the next '>' is dropped as a tag here, even a tag TextMeshPro
            // does not know; TextMeshPro leaves unknown tags on screen as plain text.
            if (!richText || s.IndexOf('<') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '<')
                {
                    var end = s.IndexOf('>', i + 1);
                    if (end > i) { i = end; continue; }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        private List<string> Lines(string s, float width)
        {
            var result = new List<string>();
            var max = width > 0f ? Math.Max(1, (int)(width / CharWidth())) : int.MaxValue;
            foreach (var raw in s.Replace("\r", "").Split('\n'))
            {
                if (raw.Length <= max) { result.Add(raw); continue; }
                var line = new StringBuilder();
                foreach (var word in raw.Split(' '))
                {
                    var w = word;
                    while (w.Length > max)
                    {
                        if (line.Length > 0) { result.Add(line.ToString()); line.Clear(); }
                        result.Add(w.Substring(0, max));
                        w = w.Substring(max);
                    }
                    if (line.Length > 0 && line.Length + 1 + w.Length > max) { result.Add(line.ToString()); line.Clear(); }
                    if (line.Length > 0) line.Append(' ');
                    line.Append(w);
                }
                result.Add(line.ToString());
            }
            return result;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        private int current;
        public TMP_Text captionText;
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();

        public int value { get => current; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool notify)
        {
            var v = Mathf.Clamp(input, 0, Math.Max(0, options.Count - 1));
            if (v == current) return;
            current = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = current < options.Count ? options[current].text ?? "" : "";
        }
    }
}
