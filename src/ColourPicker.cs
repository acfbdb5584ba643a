using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Torrara
{
    /// <summary>
    /// A colour wheel: a disc of hues round the middle, saturation growing outwards, and its
    /// mapping both ways. The disc is one sprite, drawn on first use rather than shipped as a file.
    /// </summary>
    internal static class ColourPicker
    {
        private static Sprite wheel;

        public static Sprite Wheel
        {
            get
            {
                if (wheel != null) return wheel;
                const int n = 256;
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color32[n * n];
                float c = n / 2f;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Sampling pixel centres keeps the disc symmetric about the middle at 128.
                        float dx = x + 0.5f - c, dy = y + 0.5f - c;
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);
                        // Alpha is full inside radius 127 and falls to nothing across the last
                        // pixel.
                        float alpha = Mathf.Clamp01(c - dist); // one pixel of soft edge
                        // Same mapping as At: hue 0 along +x, turning anticlockwise with y up.
                        // Saturation runs from 0 in the middle to 1 at the rim. Value is always 1.
                        var rgb = Color.HSVToRGB(Mathf.Repeat(Mathf.Atan2(dy, dx) / (2f * Mathf.PI), 1f), Mathf.Clamp01(dist / c), 1f);
                        pixels[y * n + x] = new Color32((byte)(rgb.r * 255f), (byte)(rgb.g * 255f), (byte)(rgb.b * 255f), (byte)(alpha * 255f));
                    }
                tex.SetPixels32(pixels);
                tex.Apply();
                // Pivot in the middle, 100 pixels per unit.
                return wheel = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            }
        }

        /// <summary>
        /// Where on the wheel a hue at a saturation lies: the hue's angle, scaled by how far out
        /// from the middle, the middle at 0 and the rim at 1.
        /// </summary>
        public static Vector2 At(float hue, float sat) =>
            new Vector2(Mathf.Cos(hue * 2f * Mathf.PI), Mathf.Sin(hue * 2f * Mathf.PI)) * sat;

        /// <summary>
        /// Which hue and saturation a point on the wheel is - the inverse of At.
        /// </summary>
        public static void From(Vector2 p, out float hue, out float sat)
        {
            hue = Mathf.Repeat(Mathf.Atan2(p.y, p.x) / (2f * Mathf.PI), 1f);
            // Points beyond the rim count as full saturation at their angle.
            sat = Mathf.Clamp01(p.magnitude);
        }
    }

    /// <summary>
    /// A listener the colour pickers carry one of: a press or drag reports where it is, as a
    /// fraction of the area, and release ends it.
    /// </summary>
    internal sealed class UiPickArea : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public Action<Vector2> Moved;
        public Action Released;
        private bool held;

        public void OnPointerDown(PointerEventData e) { held = true; Move(e); }
        public void OnDrag(PointerEventData e) => Move(e);
        // A disabled picker would never see its release, so the release is sent here.
        private void OnDisable() { if (held) OnPointerUp(null); }
        public void OnPointerUp(PointerEventData e)
        {
            // A release counts only after a press, so a disable and a pointer-up never both report
            // it. The null from OnDisable is never read.
            if (!held) return;
            held = false;
            // A failing listener is logged here instead of throwing into the event system.
            try { Released?.Invoke(); }
            catch (Exception x) { Plugin.Log.LogWarning("menu: the colour wheel failed (" + x.Message + ")"); }
        }

        private void Move(PointerEventData e)
        {
            var rt = (RectTransform)transform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out var local)) return;
            var r = rt.rect;
            // 0 to 1 from the rect's lower-left corner. A drag past the edge gives values outside
            // that range, and the Max keeps a collapsed rect from dividing by zero.
            var p = new Vector2((local.x - r.xMin) / Mathf.Max(1f, r.width), (local.y - r.yMin) / Mathf.Max(1f, r.height));
            try { Moved?.Invoke(p); }
            catch (Exception x) { Plugin.Log.LogWarning("menu: the colour wheel failed (" + x.Message + ")"); }
        }
    }
}
