/*
 * Builds uGUI overlays that follow the game's look: a screen-space canvas, rects placed from a
 * top-left origin, and widgets (buttons, switches, check boxes, dropdowns, sliders, scroll lists)
 * made of Images and TextMeshPro labels. Art comes from two sources. The game's own frame sprites
 * and font are searched for by name among loaded assets, on a timer. The other source is textures
 * drawn here in code (octagons, chamfered or rounded squares, circles, a pill, pixel icons), each
 * built on first use and cached in a static field, which also stand in for the frame sprites while
 * those are missing. Each widget builder first makes the visuals, then attaches its component and
 * fills in its references before calling Set or Refresh.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Torrara
{
    /// <summary>Small uGUI helpers so the overlays match the game's own UI.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Image colour multiplies the sprite, so tinting with White leaves each sprite as drawn:
        /// white for the generated shapes, gold for the crown.
        /// </summary>
        public static readonly Color White = color(1f, 1f, 1f);

        /// <summary>
        /// Time of the last font search. Starting at -100 makes the first read of Font search at
        /// once, because the gap is already over two seconds.
        /// </summary>
        private static float fontLookedAt = -100f;

        // The closest thing to VCR OSD Mono available to a plugin: the real
        // font if it is loaded as an asset, otherwise the other VCR face the
        // game uses, otherwise its normal UI face. Looked for once every
        // couple of seconds rather than per text element.
        private static TMP_FontAsset font;

        /// <summary>
        /// Scans every loaded TMP_FontAsset at most once per two real-time seconds, and only while
        /// the exact preferred face is not held. It keeps the asset with the highest Rank. A font
        /// that Unity has destroyed compares equal to null, so it is searched for again. Example:
        /// holding "VCR_OSD_MONO_UI" (rank 3), later scans replace it only with an asset of rank 4.
        /// </summary>
        public static TMP_FontAsset Font
        {
            get
            {
                if ((font == null || font.name != "VCR_OSD_MONO_1")
                    && Time.realtimeSinceStartup - fontLookedAt > 2f)
                {
                    fontLookedAt = Time.realtimeSinceStartup;
                    // The baseline is the held font's own rank, so a scan never swaps it for a
                    // face of equal or lower rank. With no font, the baseline is 0, so a rank-0
                    // face is never picked.
                    var best = font == null ? 0 : Rank(font.name);
                    foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    {
                        if (asset == null)
                        {
                            continue;
                        }
                        var rank = Rank(asset.name);
                        if (rank > best)
                        {
                            font = asset;
                            best = rank;
                        }
                    }
                }
                return font;
            }
        }

        /// <summary>
        /// Scores a font name: the exact face is 4, the UI face is 3, any name containing
        /// VCR_OSD_MONO (case-insensitive) is 2, other faces are 1, and names containing "replayed"
        /// are 0. Because the search needs a rank above the baseline, a rank-0 face can never be
        /// chosen.
        /// </summary>
        private static int Rank(string name)
        {
            if (name == "VCR_OSD_MONO_1")
            {
                return 4;
            }
            if (name == "VCR_OSD_MONO_UI")
            {
                return 3;
            }
            if (name.IndexOf("VCR_OSD_MONO", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 2;
            }
            return name.IndexOf("replayed", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1;
        }

        // The game's own frame sprites, found by name among the loaded assets
        // at most every three seconds; the shapes drawn here stand in until
        // they turn up.
        private static readonly Dictionary<string, Sprite> uk = new Dictionary<string, Sprite>();
        /// <summary>
        /// One timestamp is shared by all six frame sprite names, so a search for any name also
        /// holds back searches for the others for three seconds.
        /// </summary>
        private static float ukLookedAt = -100f;

        /// <summary>
        /// Returns the cached game sprite while it is still alive. Otherwise, at most every three
        /// unscaled seconds, it scans all loaded sprites and fills in every name in UkNames at
        /// once. A null return makes the public getters fall back to their drawn shapes.
        /// </summary>
        private static Sprite Uk(string name)
        {
            Sprite cached;
            if (uk.TryGetValue(name, out cached) && cached != null)
            {
                return cached;
            }
            if (Time.unscaledTime - ukLookedAt > 3f)
            {
                ukLookedAt = Time.unscaledTime;
                try
                {
                    foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                    {
                        // Only listed names with a live texture are stored, and a live cached
                        // entry is never overwritten, so the first match found for a name sticks.
                        if (sprite != null && Array.IndexOf(UkNames, sprite.name) >= 0
                            && sprite.texture != null && (!uk.TryGetValue(sprite.name, out var had) || had == null))
                        {
                            uk[sprite.name] = sprite;
                        }
                    }
                }
                catch
                {
                }
                // This checks again after the scan so that a sprite found just now is used on this
                // same call instead of on the next one.
                if (uk.TryGetValue(name, out cached) && cached != null)
                {
                    return cached;
                }
            }
            return null;
        }

        /// <summary>
        /// These are the exact names searched for. Each one is paired with a getter below and its
        /// drawn fallback.
        /// </summary>
        private static readonly string[] UkNames = { "Round_BorderLarge", "Round_BorderLargeBlack", "Round_FillLarge", "Round_BorderSmall", "Round_FillSmall", "Round_HorizHandle_Invert" };

        /// <summary>
        /// Each getter prefers the game's sprite and otherwise builds its octagon once. An Image
        /// that already got the fallback keeps it unless its sprite is set again.
        /// </summary>
        public static Sprite BoxLineBlack => Uk("Round_BorderLargeBlack") ?? (fbLineBlack != null ? fbLineBlack : (fbLineBlack = Octagon(83, 35f, 12f, 41, 2)));
        public static Sprite BoxLine => Uk("Round_BorderLarge") ?? (fbLine != null ? fbLine : (fbLine = Octagon(83, 35f, 12f, 41, 0)));
        public static Sprite BoxFill => Uk("Round_FillLarge") ?? (fbFill != null ? fbFill : (fbFill = Octagon(83, 35f, 12f, 37, 1)));
        public static Sprite SmallLine => Uk("Round_BorderSmall") ?? (fbLineSmall != null ? fbLineSmall : (fbLineSmall = Octagon(59, 23f, 12f, 29, 0)));
        public static Sprite SmallFill => Uk("Round_FillSmall") ?? (fbFillSmall != null ? fbFillSmall : (fbFillSmall = Octagon(50, 23f, 12f, 25, 1)));
        public static Sprite Handle => Uk("Round_HorizHandle_Invert") ?? (fbHandle != null ? fbHandle : (fbHandle = HandleShape()));

        /// <summary>
        /// Fallback octagons and the handle shape, each drawn once when the game's sprite is first
        /// missing.
        /// </summary>
        private static Sprite fbLine, fbLineBlack, fbFill, fbLineSmall, fbFillSmall, fbHandle;

        private static Sprite chamLine, chamFill, bigChamLine, bigChamFill, bandLine, frameLine, circleLine, circleFill;
        private static Sprite crown, skull, speaker, pingMark, eye, triangle;
        private static Sprite roundedLine, roundedFill, moreLine, moreFill, logo, netLogo;

        /// <summary>
        /// These are aliases of the small frame sprites, so they switch to the game's art in the
        /// same way.
        /// </summary>
        public static Sprite RoundLine => SmallLine;
        public static Sprite RoundFill => SmallFill;

        /// <summary>Soft rounded-rectangle sprite for panels and list rows,
        /// sliced so its corners keep their size.</summary>
        private static Sprite roundBox;
        /// <summary>
        /// A 32 px white rounded square with corner radius 14, built once. Alpha comes from a
        /// signed distance to the rounded rectangle, giving about a one-pixel soft edge.
        /// </summary>
        public static Sprite RoundBox
        {
            get
            {
                if (roundBox != null)
                {
                    return roundBox;
                }
                const int size = 32;
                const float r = 14f;
                var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                var pixels = new Color32[size * size];
                var c = size / 2f;
                for (var y = 0; y < size; y++)
                {
                    for (var x = 0; x < size; x++)
                    {
                        // dx and dy are how far the pixel lies beyond the straight inner square,
                        // which spans c minus r = 2 px each side of the centre.
                        var dx = Mathf.Abs(x + 0.5f - c) - (c - r);
                        var dy = Mathf.Abs(y + 0.5f - c) - (c - r);
                        // Rounded-box distance: the length of the outside part, plus the inside
                        // part, minus r. The centre pixel (15, 15) gives 0 + (-1.5) - 14 = -15.5,
                        // which is opaque. The corner pixel (0, 0) gives about 19.09 - 14 = 5.09,
                        // which is clear.
                        var distance = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f)) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                        pixels[y * size + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(0.5f - distance)));
                    }
                }
                texture.SetPixels32(pixels);
                texture.Apply();
                // A 15 px slice border on every side covers the radius plus the soft edge. Only
                // the middle 2 px stretch, so the corners keep their size at any rect size.
                roundBox = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(r + 1f, r + 1f, r + 1f, r + 1f));
                roundBox.name = "Torrara Round Box";
                return roundBox;
            }
        }

        /// <summary>Antialiased stadium shape, sliced at its round ends.</summary>
        private static Sprite pill;
        /// <summary>
        /// A 32×16 white capsule with radius 8, built once on first read.
        /// </summary>
        public static Sprite Pill
        {
            get
            {
                if (pill != null)
                {
                    return pill;
                }
                const int w = 32, h = 16;
                const float r = 8f;
                var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                var pixels = new Color32[w * h];
                for (var y = 0; y < h; y++)
                {
                    for (var x = 0; x < w; x++)
                    {
                        // Clamping x to [8, 24] turns the distance into the distance from the
                        // middle segment. This gives straight sides in the middle and half-discs
                        // at the ends.
                        var cx = Mathf.Clamp(x + 0.5f, r, w - r);
                        var cy = r;
                        var distance = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                        pixels[y * w + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(r - distance + 0.5f)));
                    }
                }
                texture.SetPixels32(pixels);
                texture.Apply();
                // Slice borders are left 8 and right 8, with top and bottom 0. The round ends keep
                // their width, while the middle and the height stretch.
                pill = Sprite.Create(texture, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(r, 0f, r, 0f));
                pill.name = "Torrara Pill";
                return pill;
            }
        }

        /// <summary>
        /// Square sprites with 45° cut corners. Shape(size, corner, border width, round, fill) is
        /// built once per getter. The Line variants are a ring of the given width; the Fill
        /// variants are solid.
        /// </summary>
        public static Sprite ChamLine => chamLine != null ? chamLine : (chamLine = Shape(40, 8f, 2f, false, false));
        public static Sprite ChamFill => chamFill != null ? chamFill : (chamFill = Shape(40, 8f, 0f, false, true));

        public static Sprite BigChamLine => bigChamLine != null ? bigChamLine : (bigChamLine = Shape(80, 24f, 2.5f, false, false));
        public static Sprite BigChamFill => bigChamFill != null ? bigChamFill : (bigChamFill = Shape(80, 24f, 0f, false, true));

        /// <summary>
        /// The same cut square with thick 8 px and 7 px outlines, at 80 px.
        /// </summary>
        public static Sprite BandLine => bandLine != null ? bandLine : (bandLine = Shape(80, 24f, 8f, false, false));

        public static Sprite FrameLine => frameLine != null ? frameLine : (frameLine = Shape(80, 22f, 7f, false, false));

        /// <summary>
        /// The ring has a border of 3, which draws a band about 5.4 px wide (3 × 1.8).
        /// </summary>
        public static Sprite CircleLine => circleLine != null ? circleLine : (circleLine = Circle(3f));
        public static Sprite CircleFill => circleFill != null ? circleFill : (circleFill = Circle(0f));

        /// <summary>Soft-edged disc, or a ring when given a border.</summary>
        private static Sprite Circle(float border)
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // The distance is how far the pixel lies inside the 32 px radius: positive
                    // inside, 0 on the rim.
                    var distance = (size / 2f) - Mathf.Sqrt((x + 0.5f - size / 2f) * (x + 0.5f - size / 2f) + (y + 0.5f - size / 2f) * (y + 0.5f - size / 2f));
                    var alpha = Mathf.Clamp01(distance + 0.5f);
                    if (border > 0f)
                    {
                        // The second factor fades out pixels deeper than border × 1.8. With border
                        // 3, a pixel 10 px inside gets clamp01(5.4 - 10 + 0.5) = 0, which leaves a
                        // ring.
                        alpha *= Mathf.Clamp01(border * 1.8f - distance + 0.5f);
                    }
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            // The sprite has no slice border, so Picture draws it as a Simple image that scales as
            // a whole.
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>A 9-sliced image whose border scales with the given
        /// thickness.</summary>
        public static Image Sliced(Image img, float thick)
        {
            // The Image is set to Sliced even when the sprite has no border. The multiplier falls
            // as thickness rises, so thicker is drawn with larger borders. For example, thick 3
            // gives 4 and thick 6 gives 2. Thickness is floored at 0.5, so the multiplier is
            // capped at 24.
            img.type = UnityEngine.UI.Image.Type.Sliced;
            // Keep the art's pixels on screen pixels at any canvas scale:
            img.pixelsPerUnitMultiplier = 12f / Mathf.Max(0.5f, thick);
            return img;
        }

        /// <summary>Antialiased octagonal frame: an outline, a fill, or an
        /// outline over a dark inside.</summary>
        private static Sprite Octagon(int s, float c, float b, int border, int inside)
        {
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[s * s];
            for (var y = 0; y < s; y++)
            {
                for (var x = 0; x < s; x++)
                {
                    // inOct is the signed distance inside the octagon. frame fades across its
                    // outer edge, and hole fades where the depth passes b, which sets the border
                    // width.
                    var inOct = Inside(x + 0.5f, y + 0.5f, s, c, false);
                    var frame = Mathf.Clamp01(inOct + 0.5f); // outer edge AA
                    var hole = Mathf.Clamp01(b - inOct + 0.5f); // inner edge AA
                    // Mode 0 keeps only the band between the two edges, giving an outline. Mode 1
                    // keeps everything inside the outer edge, giving a fill.
                    if (inside == 0)
                    {
                        px[y * s + x] = new Color32(255, 255, 255, (byte)(frame * hole * 255f));
                    }
                    else if (inside == 1)
                    {
                        px[y * s + x] = new Color32(255, 255, 255, (byte)(frame * 255f));
                    }
                    else
                    {
                        // Any other mode gives an opaque octagon that is white near the edge and
                        // goes black deeper than b. This is the outline drawn over a dark inside.
                        var fade = (byte)(hole * 255f);
                        px[y * s + x] = new Color32(fade, fade, fade, (byte)(frame * 255f));
                    }
                }
            }
            t.SetPixels32(px);
            t.Apply();
            // The slice border equals the border argument. At 83 px with 41 each side, only the
            // centre pixel stretches, so the cut corners and the band keep their size.
            var sprite = Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            sprite.name = "Round_Torrara";
            return sprite;
        }

        /// <summary>
        /// A 143×108 hard-edged handle shape. Texture row 0 is the bottom, so ty measures into the
        /// lowest 23 rows and by into the highest 23.
        /// </summary>
        private static Sprite HandleShape()
        {
            const int w = 143, h = 108;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[w * h];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var cut = false;
                    // rx is the depth into the rightmost 23 columns. A pixel there stays in the
                    // body only while rx + ty and rx + by stay within 23, which cuts a 45° bevel
                    // off both right corners.
                    var rx = Mathf.Max(0f, (x + 0.5f) - (w - 23f));
                    var ty = Mathf.Max(0f, 23f - (y + 0.5f));
                    var by = Mathf.Max(0f, (y + 0.5f) - (h - 23f));
                    // The body, with its two right corners bevelled:
                    if (x >= 6 && rx + ty <= 23f && rx + by <= 23f)
                    {
                        cut = true;
                    }
                    // And two diagonal slits through it:
                    var d = x + (h - y);
                    // d is constant along each diagonal. Pixels with d in (30, 47) or (64, 81) are
                    // cleared, which opens two 16 px slanted slits. Columns from w - 26 onward are
                    // left solid.
                    if (x < w - 26 && ((d > 30 && d < 47) || (d > 64 && d < 81)))
                    {
                        cut = false;
                    }
                    px[y * w + x] = new Color32(255, 255, 255, cut ? (byte)255 : (byte)0);
                }
            }
            t.SetPixels32(px);
            t.Apply();
            // The left border is 117 and the right border is 25, so a single column stretches in
            // width and the slits and bevels keep their shape. Top and bottom are 0, so the height
            // scales freely.
            var sprite = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(w - 26f, 0, 25f, 0));
            sprite.name = "Round_TorraraHandle";
            return sprite;
        }

        /// <summary>
        /// Draws an s-pixel square with corner r. The corners are cut at 45° when round is false
        /// and are arcs when it is true. With fill set the shape is solid; otherwise it is an
        /// outline b pixels wide, antialiased on both edges.
        /// </summary>
        private static Sprite Shape(int s, float r, float b, bool round, bool fill)
        {
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[s * s];
            for (var y = 0; y < s; y++)
            {
                for (var x = 0; x < s; x++)
                {
                    var outer = Inside(x + 0.5f, y + 0.5f, s, r, round);
                    var a = Mathf.Clamp01(outer + 0.5f);
                    if (!fill)
                    {
                        // Pixels deeper than b fade out, leaving the ring.
                        a *= Mathf.Clamp01(b - outer + 0.5f);
                    }
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            t.SetPixels32(px);
            t.Apply();
            // The slice border is ceil(r + b + 1), which covers the corner, the band and the soft
            // edge. For example, ChamLine (8, 2) gives 11, BandLine (24, 8) gives 33, and ChamFill
            // gives 9.
            var m = Mathf.Ceil(r + b + 1f);
            return Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(m, m, m, m));
        }

        /// <summary>How far a pixel is inside a square with round or flat
        /// corners, in pixels.</summary>
        private static float Inside(float x, float y, float s, float r, bool round)
        {
            // edge is the distance to the nearest side. For round corners, a pixel inside a corner
            // square returns r minus its distance to that corner's arc centre.
            var edge = Mathf.Min(Mathf.Min(x, s - x), Mathf.Min(y, s - y));
            if (round)
            {
                var cx = Mathf.Clamp(x, r, s - r);
                var cy = Mathf.Clamp(y, r, s - r);
                if (x < r || x > s - r)
                {
                    if (y < r || y > s - r)
                    {
                        return r - Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    }
                }
                return edge;
            }
            // For cut corners, each of the four terms is the distance from a 45° line cutting r px
            // off a corner (0.7071 is 1/√2). Taking the minimum with edge trims the corners. For s
            // = 40 and r = 8, the pixel (4.5, 4.5) gives (9 - 8) × 0.7071 ≈ 0.71, just inside the
            // cut.
            var d = 0.70710677f;
            var a = (x + y - r) * d;
            var b = (s - x + y - r) * d;
            var e = (x + s - y - r) * d;
            var f = (s - x + s - y - r) * d;
            return Mathf.Min(edge, Mathf.Min(Mathf.Min(a, b), Mathf.Min(e, f)));
        }

        /// <summary>A point-filtered sprite drawn from rows of text, # for an
        /// opaque pixel.</summary>
        private static Sprite Pixels(params string[] rows)
        {
            // The width comes from the first row. Each row must be at least that long. Characters
            // other than '#' are transparent.
            var w = rows[0].Length;
            var h = rows.Length;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    // Rows are written top-down while texture row 0 is at the bottom, so row y
                    // goes to h - 1 - y.
                    t.SetPixel(x, h - 1 - y, rows[y][x] == '#' ? Color.white : new Color(1f, 1f, 1f, 0f));
                }
            }
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }

        // 64 pixels across and 48 up, anti-aliased from 4x4 samples per
        // pixel. Corners square, valleys straight.
        public static Sprite Crown => crown != null ? crown : (crown = CrownShape());

        /// <summary>
        /// The crown is drawn in gold on the texture itself, so a white tint shows it gold, unlike
        /// the white shapes.
        /// </summary>
        private static Sprite CrownShape()
        {
            const int w = 64, h = 48;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var gold = new Color(1f, 0.78f, 0.1f);
            var pixels = new Color[w * h];
            // u and v are 0 to 1 across the width and up from the bottom. There is a solid band
            // from v 0.08 to 0.34 within u 0.06 to 0.94. Above it, a zigzag ceiling reaches 0.94
            // at u 0.06, 0.5 and 0.94, and dips to 0.5 at u 0.28 and 0.72.
            bool InCrown(float u, float v)
            {
                if (u < 0.06f || u > 0.94f || v < 0.08f)
                {
                    return false;
                }
                if (v < 0.34f)
                {
                    return true;
                }
                // Straight edges between the band and three peaks.
                var ceiling = u < 0.28f ? Mathf.Lerp(0.94f, 0.5f, (u - 0.06f) / 0.22f)
                    : u < 0.50f ? Mathf.Lerp(0.5f, 0.94f, (u - 0.28f) / 0.22f)
                    : u < 0.72f ? Mathf.Lerp(0.94f, 0.5f, (u - 0.50f) / 0.22f)
                    : Mathf.Lerp(0.5f, 0.94f, (u - 0.72f) / 0.22f);
                return v <= ceiling;
            }
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var cover = 0;
                    for (var sy = 0; sy < 4; sy++)
                    {
                        for (var sx = 0; sx < 4; sx++)
                        {
                            // Sixteen sample points per pixel sit at the centres of a 4×4 grid.
                            if (InCrown((x + (sx + 0.5f) / 4f) / w, (y + (sy + 0.5f) / 4f) / h))
                            {
                                cover++;
                            }
                        }
                    }
                    // Coverage becomes alpha. A pixel with 6 of 16 samples inside gets 0.375, and
                    // a pixel wholly inside gets 1.
                    pixels[y * w + x] = new Color(gold.r, gold.g, gold.b, cover / 16f);
                }
            }
            t.SetPixels(pixels);
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>A texture from top-down RGBA rows, flipped into Unity's
        /// bottom-up order.</summary>
        public static Texture2D Texture(int w, int h, byte[] rgba)
        {
            // rgba is read as h rows of w × 4 bytes each, starting from the top row. The texture
            // has no mipmaps.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var fixedRows = new byte[rgba.Length];
            var stride = w * 4;
            for (var y = 0; y < h; y++)
            {
                // Each row is copied whole into the mirrored row position, so the top row of the
                // input becomes the last row in the buffer.
                Buffer.BlockCopy(rgba, y * stride, fixedRows, (h - 1 - y) * stride, stride);
            }
            t.LoadRawTextureData(fixedRows);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Pixel icons are built from the rows below at one texel per character and cached after
        /// the first read. They have no slice border, so Picture keeps them Simple.
        /// </summary>
        public static Sprite Skull => skull != null ? skull : (skull = Pixels(
            "..######..", ".########.", "##########", "##..##..##", "##..##..##",
            "##########", ".###..###.", "..######..", "..#.##.#.."));

        public static Sprite Speaker => speaker != null ? speaker : (speaker = Pixels(
            ".....#......", "....##...#..", "...###....#.", "######.#..#.", "######..#.#.",
            "######..#.#.", "######.#..#.", "...###....#.", "....##...#..", ".....#......"));

        public static Sprite PingMark => pingMark != null ? pingMark : (pingMark = Pixels(
            "......#......", ".....###.....", "....#####....", "...###.###...", "..###...###..", ".###.....###.",
            "###.......###", ".###.....###.", "..###...###..", "...###.###...", "....#####....", ".....###.....", "......#......"));

        public static Sprite Eye => eye != null ? eye : (eye = Pixels(
            "....#####....", "..##.....##..", ".#...###...#.", "#...#####...#", ".#...###...#.",
            "..##.....##..", "....#####...."));

        /// <summary>A full-screen empty layer.</summary>
        public static Canvas Canvas(string name, int order, bool keep)
        {
            // With keep set, the canvas object survives scene loads.
            var go = new GameObject(name, typeof(RectTransform));
            if (keep)
            {
                UnityEngine.Object.DontDestroyOnLoad(go);
            }
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var scaler = go.AddComponent<CanvasScaler>();
            // Coordinates given to these helpers are in a 1920×1080 reference space. Matching 0.5
            // blends the width and height ratios, so a 3840×2160 screen scales everything by 2.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            // The GraphicRaycaster lets the Images marked as raycast targets on this canvas
            // receive pointer events.
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>A rect at x, y from the parent's top left; a width or
        /// height of zero or less stretches it along that axis.</summary>
        public static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
        {
            // The new object is parented with worldPositionStays false so that only the offsets
            // set by Place decide where it sits.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            Place(rt, x, y, w, h);
            return rt;
        }

        public static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // The pivot is the top-left corner and y counts downward. For a fixed size both
            // anchors sit at the parent's top-left. For example, x 10, y 20, w 100, h 30 gives
            // offsetMin (10, -50) and offsetMax (110, -20).
            var wide = w <= 0f;
            var tall = h <= 0f;
            rt.pivot = new Vector2(0, 1);
            rt.anchorMin = new Vector2(0, tall ? 0 : 1);
            rt.anchorMax = new Vector2(wide ? 1 : 0, 1);
            // When stretching, w or h is ignored and x or y becomes an equal inset on both sides
            // of that axis. For example, w 0 with x 10 spans from 10 to the parent's width minus
            // 10.
            rt.offsetMin = new Vector2(x, tall ? y : -y - h);
            rt.offsetMax = new Vector2(wide ? -x : x + w, -y);
        }

        /// <summary>An invisible rect that fills its parent, for containers.</summary>
        public static RectTransform Fill(Transform parent, string name, float inset = 0f)
        {
            // The inset is applied equally on all four sides.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        /// <summary>Point every text element under root at the game's own
        /// monospaced face.</summary>
        public static void Refont(Transform root)
        {
            // Does nothing until some font has been found. Reading Font here may itself start a
            // throttled search.
            var want = Font;
            if (want == null || root == null)
            {
                return;
            }
            // Passing true includes inactive children, so hidden parts of a panel also get the
            // face.
            foreach (var text in root.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (text.font != want)
                {
                    text.font = want;
                }
            }
        }

        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, TextAlignmentOptions align, float x, float y, float w, float h)
        {
            // The text gets its own rect placed like Rect. A width or height of zero or less
            // stretches it.
            var rt = Rect(parent, "Text", x, y, w, h);
            return Label(rt, text, size, color, align);
        }

        /// <summary>A text component dropped into any rect.</summary>
        public static TextMeshProUGUI Label(RectTransform rt, string text, float size, Color color, TextAlignmentOptions align)
        {
            // The font is only set when one has been found. Otherwise TextMeshPro keeps its
            // default, and Refont can fix the face later.
            var tm = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null)
            {
                tm.font = Font;
            }
            tm.text = text;
            tm.fontSize = size;
            tm.color = color;
            tm.alignment = align;
            // Text stays on one line and is cut with an ellipsis. Raycasts are off so the label
            // never takes clicks from the image behind it.
            tm.enableWordWrapping = false;
            tm.overflowMode = TextOverflowModes.Ellipsis;
            tm.richText = true;
            tm.raycastTarget = false;
            return tm;
        }

        /// <summary>
        /// Gives the image its own rect placed like Rect, then styles it through Picture.
        /// </summary>
        public static Image Image(Transform parent, Sprite sprite, Color color, float x, float y, float w, float h)
        {
            var rt = Rect(parent, "Image", x, y, w, h);
            return Picture(rt, sprite, color);
        }

        public static Image Picture(RectTransform rt, Sprite sprite, Color color)
        {
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // Only sprites with a border are sliced. The icons, circles and crown keep their
            // proportions as Simple images.
            img.type = sprite != null && sprite.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
            // The frame art is large, so its corners need a higher
            // multiplier to stay near the window's edge.
            if (sprite != null && sprite.name.StartsWith("Round_", StringComparison.Ordinal))
            {
                // Applies to every sprite whose name starts with "Round_": the game's frame art,
                // the drawn octagons and the handle. Sliced, when called afterwards, replaces this
                // multiplier.
                img.pixelsPerUnitMultiplier = 4f;
            }
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>The thin divider the game uses between sections.</summary>
        public static Image Line(Transform parent, Color color, float x, float y, float w, float h = 2f)
        {
            // A null sprite makes the Image a plain rectangle of the given colour, 2 units tall by
            // default.
            return Image(parent, null, color, x, y, w, h);
        }

        /// <summary>
        /// The thickness comes from the size class and the height. Small buttons get 3 from a
        /// height of 40, otherwise 2.5. Large buttons get 5 from a height of 56, 3.5 from 36,
        /// otherwise 2.8. For example, a large 48-high button gets 3.5, which makes a multiplier of
        /// about 3.43.
        /// </summary>
        public static UiButton Button(Transform parent, string label, float size, Action click, float x, float y, float w, float h, TextAlignmentOptions align = TextAlignmentOptions.Center, bool small = false, float thick = 0f)
        {
            var rt = Rect(parent, "Button " + label, x, y, w, h);
            if (thick <= 0f)
            {
                thick = small ? (h >= 40f ? 3f : 2.5f) : h >= 56f ? 5f : h >= 36f ? 3.5f : 2.8f;
            }
            var sprite = small ? SmallLine : BoxLineBlack;
            var back = Picture(rt, sprite, White);
            Sliced(back, thick);
            // The back image is the button's only raycast target, since the label has raycasts
            // off.
            back.raycastTarget = true;
            var textRt = Fill(rt, "Label", 0f);
            var left = align == TextAlignmentOptions.Left || align == TextAlignmentOptions.MidlineLeft;
            // Left-aligned labels are padded by 42% of the height with at least 14, so a 40-high
            // button gets 16.8. Other alignments get 6 on each side.
            textRt.offsetMin = new Vector2(left ? Mathf.Max(14f, h * 0.42f) : 6f, 0f);
            textRt.offsetMax = new Vector2(-6f, 0f);
            var text = Label(textRt, label, size, White, align);
            var button = rt.gameObject.AddComponent<UiButton>();
            button.Back = back;
            button.Text = text;
            button.Click = click;
            button.Line = sprite;
            // The UiButton is given both the outline and the filled variants of the frame before
            // Refresh runs.
            button.Filled = small ? SmallFill : BoxFill;
            button.Refresh();
            return button;
        }

        /// <summary>A pill switch: outlined pill, filled knob.</summary>
        public static UiSwitch Switch(Transform parent, float x, float y, bool on, Action<bool> changed)
        {
            // The switch is a fixed 46×24 pill with a 16 px knob placed 4 px in from the top-left.
            var rt = Rect(parent, "Switch", x, y, 46f, 24f);
            var back = Picture(rt, SmallLine, White);
            Sliced(back, 2.2f);
            back.raycastTarget = true;
            var knobRt = Rect(rt, "Knob", 4f, 4f, 16f, 16f);
            var knob = Picture(knobRt, CircleFill, White);
            // The knob stays an unsliced disc with raycasts off, so clicks land on the pill.
            knob.type = UnityEngine.UI.Image.Type.Simple;
            knob.raycastTarget = false;
            var sw = rt.gameObject.AddComponent<UiSwitch>();
            sw.Pill = back; sw.Knob = knobRt; sw.KnobImage = knob; sw.Changed = changed;
            // Set is called only after all the references on the component are assigned.
            sw.Set(on);
            return sw;
        }

        /// <summary>
        /// The box is a square of the given size. The mark is a filled frame inset by 24% of the
        /// size, rounded, so a size of 30 gives an inset of 7 and a 16 px mark.
        /// </summary>
        public static UiCheck Check(Transform parent, float x, float y, bool on, Action<bool> changed, float size = 30f)
        {
            var rt = Rect(parent, "Check", x, y, size, size);
            var box = Picture(rt, SmallLine, White);
            Sliced(box, 2.5f);
            box.raycastTarget = true;
            var inset = Mathf.Round(size * 0.24f);
            var mark = Picture(Fill(rt, "Mark", inset), SmallFill, White);
            Sliced(mark, 2f);
            var check = rt.gameObject.AddComponent<UiCheck>();
            check.Box = box; check.Mark = mark; check.Changed = changed;
            check.Set(on);
            return check;
        }

        /// <summary>The little down-pointer by the game's combo boxes.</summary>
        public static Sprite Triangle => triangle != null ? triangle : (triangle = Pixels(
            "#########", " ####### ", "  #####  ", "   ###   ", "    #    "));

        /// <summary>A combo box like the game's own: a small outlined button
        /// showing the current value, with a down-arrow; clicking it toggles
        /// the list of choices.</summary>
        public static UiButton Dropdown(Transform parent, float size, float x, float y, float w, float h, string[] choices, Func<int> get, Action<int> set)
        {
            // dd is declared before the button so the click lambda can capture it. The lambda
            // reads dd only when clicked, and by then it has been assigned.
            UiButton b = null;
            UiDropdown dd = null;
            b = Button(parent, "", size, () => dd.Toggle(), x, y, w, h, TextAlignmentOptions.MidlineLeft, small: true, thick: 2.5f);
            dd = b.gameObject.AddComponent<UiDropdown>();
            dd.Button = b; dd.Choices = choices; dd.Get = get; dd.SetChoice = set; dd.Size = size;

            // The 9×5 arrow is anchored to the button's left-middle. preserveAspect keeps the
            // triangle's proportions.
            var arrow = Rect(b.transform, "Triangle", 0, 0, 9, 5);
            arrow.anchorMin = arrow.anchorMax = new Vector2(0f, 0.5f);
            arrow.pivot = new Vector2(0f, 0.5f);
            Picture(arrow, Triangle, White).preserveAspect = true;
            dd.Arrow = arrow;
            // Show is called only after Button, Choices, Get, SetChoice, Size and Arrow are all
            // assigned.
            dd.Show();
            return b;
        }

        /// <summary>Play the opening effect on a panel, adding the effect
        /// the first time.</summary>
        public static void Open(RectTransform rt)
        {
            // Adds the effect component once and then reuses it on later calls. A null rect is
            // ignored.
            if (rt == null)
            {
                return;
            }
            var open = rt.GetComponent<UiOpenEffect>();
            if (open == null)
            {
                open = rt.gameObject.AddComponent<UiOpenEffect>();
            }
            open.Play();
        }

        /// <summary>
        /// Round-cornered and 45°-cut squares at 40 px with a 2.2 outline. Slice borders come from
        /// Shape: 12 for the Line variants and 10 for the Fill variants.
        /// </summary>
        public static Sprite RoundedLine => roundedLine != null ? roundedLine : (roundedLine = Shape(40, 9f, 2.2f, true, false));
        public static Sprite RoundedFill => roundedFill != null ? roundedFill : (roundedFill = Shape(40, 9f, 0f, true, true));

        public static Sprite MoreLine => moreLine != null ? moreLine : (moreLine = Shape(40, 8f, 2.2f, false, false));
        public static Sprite MoreFill => moreFill != null ? moreFill : (moreFill = Shape(40, 8f, 0f, false, true));

        /// <summary>A small flat-cornered button showing three dots instead
        /// of a label.</summary>
        public static UiButton MoreButton(Transform parent, Action click, float x, float y, float w, float h)
        {
            // The button's sprites are swapped for the cut-corner frame. A multiplier of 1
            // replaces the 12 / 2.2 set inside Button, so the 12 px slice border of MoreLine draws
            // at 12 units.
            var b = Button(parent, "", 10f, click, x, y, w, h, TextAlignmentOptions.Center, small: true, thick: 2.2f);
            b.Line = MoreLine; b.Filled = MoreFill; b.Back.sprite = MoreLine; b.Back.pixelsPerUnitMultiplier = 1f;
            // The dot size is 15% of the height with at least 4, and the gap is 80% of the dot
            // with at least 3. For h = 40 this gives a dot of 6, a gap of 5 and a span of 28.
            var dot = Mathf.Max(4f, Mathf.Round(h * 0.15f));
            var gap = Mathf.Max(3f, Mathf.Round(dot * 0.8f));
            var span = 3f * dot + 2f * gap;
            b.Dots = new Image[3];
            for (var i = 0; i < 3; i++)
            {
                var dotRt = Rect(b.transform, "Dot", 0f, 0f, dot, dot);
                dotRt.anchorMin = dotRt.anchorMax = new Vector2(0.5f, 0.5f);
                dotRt.pivot = new Vector2(0.5f, 0.5f);
                // The dots are centred on the button. In the h = 40 example they sit at -11, 0 and
                // 11.
                dotRt.anchoredPosition = new Vector2(-span / 2f + dot / 2f + i * (dot + gap), 0f);
                b.Dots[i] = Picture(dotRt, CircleFill, White);
            }
            b.Refresh();
            return b;
        }

        /// <summary>An input field: a rounded border with left-aligned
        /// text.</summary>
        public static UiButton Field(Transform parent, float size, Action click, float x, float y, float w, float h)
        {
            // The same frame swap as MoreButton, but with the round-cornered shapes.
            var b = Button(parent, "", size, click, x, y, w, h, TextAlignmentOptions.MidlineLeft, small: true, thick: 2.2f);
            b.Line = RoundedLine; b.Filled = RoundedFill; b.Back.sprite = RoundedLine; b.Back.pixelsPerUnitMultiplier = 1f;
            var tr = (RectTransform)b.Text.transform;
            // The left text padding is a fixed 14, whatever the height.
            tr.offsetMin = new Vector2(14f, 0f);
            b.Refresh();
            return b;
        }

        /// <summary>
        /// Drawn from the rows below at one texel per character, and cached after the first read.
        /// </summary>
        public static Sprite Logo => logo != null ? logo : (logo = Pixels(
            "                  ###                  ",
            "                #######                ",
            "              ###########              ",
            "            ##############             ",
            "          ###############   #          ",
            "        ################   ####        ",
            "      #################   ####         ",
            "    ##################   ####   ###    ",
            "  ###################   ####   ######  ",
            "####################   ####   ####   ##",
            "###################   ####   ####   ###",
            "## ###############   ####   ####   # ##",
            "# # #############   ####   ####    # ##",
            "## # # #########    ###   ####   # # ##",
            "# # # # #######   ####   ####    # # ##",
            "## # # # # ###   ####   ####   # # # ##",
            "# # # # # # #   ####   ###     # # # ##",
            "## # # # # #   ####   ## #   # # # # ##",
            "# # # # # #   # ##   # #     # # # # ##",
            "## # # # #   # #     # #     # # # # ##",
            "# # # # #   # #    # #     # # # # # ##",
            "## # # #   # #     # #   # # # # # # ##",
            "# # # #   # #     ##     # # # # # # ##",
            "## # #   # #     # #   # # # # # # # ##",
            "# # #   # #     # #    # # # # # # # ##",
            "## #   # #     # #   # # # # # # # # ##",
            "# #   # #     # #    # # # # # # # # ##",
            "## # # #     # #   # # # # # # # # # ##",
            "# # # #     # #   ## # # # # # # # # ##",
            " ### #     # #   # # # # # # # # # ### ",
            "   ## # # # #   # ## # # # # # # ###   ",
            "     ### # #   # # # # # # # # ###     ",
            "       ## #   # # ## # # # # ###       ",
            "         ### # # # # # # # ###         ",
            "           ## # # ## # # ###           ",
            "             ### # # # ###             ",
            "               ## ## ###               ",
            "                 #####                 ",
            "                   #                   "));

        /// <summary>
        /// Built the same way as Logo, from its own rows.
        /// </summary>
        public static Sprite NetLogo => netLogo != null ? netLogo : (netLogo = Pixels(
            "                  ###                  ",
            "             #############             ",
            "           #################           ",
            "         ##### ##  #  ## #####         ",
            "        #####  #   #   #  #####        ",
            "       ####   ##   #   ##   ####       ",
            "      ####    #    #    #    ####      ",
            "     #####   ##    #    ##   #####     ",
            "    ###############################    ",
            "   #################################   ",
            "   ## ##    ##     #     ##    ## ##   ",
            "  ### #     ##     #     ##     # ###  ",
            "  ## ##     ##     #     ##     ## ##  ",
            " ### ##     #      #      #     ## ### ",
            " ##  ##     #      #      #     ##  ## ",
            " ##  #      #      #      #      #  ## ",
            " ## ##      #      #      #      ## ## ",
            " ## ##     ##      #      ##     ## ## ",
            "### ##     ##      ##     ##     ## ###",
            "#######################################",
            "### ##     ##     ###     ##     ## ###",
            " ## ##     ##      #      ##     ## ## ",
            " ## ##      #      #      #      ## ## ",
            " ##  #      #      #      #      #  ## ",
            " ##  ##     #      #      #     ##  ## ",
            " ### ##     #      #      #     ## ### ",
            "  ## ##     ##     #     ##     ## ##  ",
            "  ### #     ##     #     ##     # ###  ",
            "   ## ##    ##     #     ##    ## ##   ",
            "   #################################   ",
            "    ###############################    ",
            "     #####   ##    #    ##   #####     ",
            "      ####    #    #    #    ####      ",
            "       ####   ##   #   ##   ####       ",
            "        #####  #   #   #  #####        ",
            "         ##### ##  #  ## #####         ",
            "           #################           ",
            "             #############             ",
            "                  ###                  "));

        /// <summary>Play the reveal on a panel's containers, adding the
        /// effect to the root the first time.</summary>
        public static void Reveal(RectTransform root, params Transform[] containers)
        {
            // The same get-or-add pattern as Open. The containers are passed straight to Play.
            if (root == null)
            {
                return;
            }
            var reveal = root.GetComponent<UiReveal>();
            if (reveal == null)
            {
                reveal = root.gameObject.AddComponent<UiReveal>();
            }
            reveal.Play(containers);
        }

        public static UiSlider Slider(Transform parent, float x, float y, float w, float h, float value, Action<float> changed)
        {
            var rt = Rect(parent, "Slider", x, y, w, h);
            // A fully transparent Image over the whole slider makes every point of it a raycast
            // target.
            var hitArea = rt.gameObject.AddComponent<Image>();
            hitArea.color = new Color(0, 0, 0, 0);
            hitArea.raycastTarget = true;
            // The track is the large outlined frame.
            var track = Picture(Fill(rt, "Back"), BoxLine, White);
            Sliced(track, 3f);
            var inset = 6f;
            // The fill and the handle live in an area inset 6 units, so they stay inside the
            // track's border.
            var area = Fill(rt, "Area", inset);
            // The fill starts 10 wide and stretches to the area's full height, because a height of
            // 0 means stretch.
            var fillRt = Rect(area, "Fill", 0, 0, 10, 0);
            Sliced(Picture(fillRt, SmallFill, new Color(1f, 1f, 1f, 0.28f)), 3f);
            // The handle is as tall as the inner area, with at least 4, and about 1.7 times as
            // wide. For h = 30 it is 18 tall and 31 wide.
            var handleH = Mathf.Max(4f, h - 2f * inset);
            var handleRt = Rect(area, "Handle", 0, 0, Mathf.Round(handleH * 1.7f), 0);
            var hnd = Picture(handleRt, Handle, White);
            hnd.type = UnityEngine.UI.Image.Type.Sliced;
            // With the sprite and the canvas both at 100 pixels per unit, 108 / handleH maps the
            // 108 px handle art onto the handle's height. For h = 30 the multiplier is 6, so the
            // 117 px left border draws at 19.5.
            hnd.pixelsPerUnitMultiplier = 108f / handleH;
            var slider = rt.gameObject.AddComponent<UiSlider>();
            slider.Area = area; slider.FillRect = fillRt; slider.HandleRect = handleRt; slider.Changed = changed;
            // Set runs only after the area, fill, handle and callback are assigned.
            slider.Set(value);
            return slider;
        }

        /// <summary>A scroll view with a vertical layout content.</summary>
        public static RectTransform Scroll(Transform parent, float x, float y, float w, float h, float spacing, out ScrollRect scroll)
        {
            // RectMask2D clips the rows to the viewport. The transparent Image lets the wheel and
            // drags register anywhere inside it.
            var viewport = Rect(parent, "Scroll", x, y, w, h);
            viewport.gameObject.AddComponent<RectMask2D>();
            var bg = viewport.gameObject.AddComponent<Image>();
            bg.color = new Color(0, 0, 0, 0);
            // The content spans the viewport's full width, is pinned to its top edge and has its
            // pivot at the top. When the fitter resizes it, it grows downward.
            var content = Rect(viewport, "Content", 0, 0, 0, 10);
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.offsetMin = new Vector2(0, content.offsetMin.y);
            content.offsetMax = new Vector2(0, content.offsetMax.y);
            // The layout sets each row's width but not its height, so each row's own height is
            // used.
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.childControlHeight = false;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            // The content's height follows the summed preferred heights of its rows plus the
            // spacing. This is what gives the ScrollRect something to scroll.
            var fit = content.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Scrolling stops hard at the ends, and each wheel notch moves 40 units.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            scroll.inertia = false;
            return content;
        }

        /// <summary>A fixed-height row inside a scroll content.</summary>
        public static RectTransform Row(Transform content, float h)
        {
            // The row is added as a child of the content.
            var go = new GameObject("Row", typeof(RectTransform));
            go.transform.SetParent(content, false);
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(0, h);
            // sizeDelta gives the row its real height, because the layout does not control
            // heights. The LayoutElement reports the same height to the ContentSizeFitter.
            var le = go.AddComponent<LayoutElement>();
            le.preferredHeight = h;
            le.minHeight = h;
            return rt;
        }

        public static void Clear(Transform t)
        {
            // The children are listed first because detaching them while walking the transform
            // would change the collection being walked.
            var kids = new List<GameObject>();
            foreach (Transform child in t)
            {
                kids.Add(child.gameObject);
            }
            foreach (var go in kids)
            {
                // Destroy takes effect at the end of the frame. Detaching first takes the rows out
                // of the parent at once, so a rebuild in the same frame does not count them.
                go.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>Tint string for rich text.</summary>
        public static string Hex(Color c)
        {
            // Returns six hex digits for RGB with no '#', and drops alpha.
            return ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// Every colour built here is fully opaque. Panel is the only translucent one.
        /// </summary>
        private static Color color(float r, float g, float b)
        {
            return new Color(r, g, b, 1f);
        }

        public static readonly Color Black = color(0f, 0f, 0f);
        public static readonly Color Red = color(0.86f, 0.33f, 0.28f);
        public static readonly Color Orange = color(0.92f, 0.34f, 0.22f);
        public static readonly Color Grey = color(0.55f, 0.55f, 0.55f);
        public static readonly Color DarkGrey = color(0.25f, 0.25f, 0.25f);
        public static readonly Color Yellow = color(1f, 0.82f, 0.18f);
        public static readonly Color Cyan = color(0.30f, 0.90f, 1f);
        public static readonly Color Green = color(0.30f, 0.95f, 0.40f);
        /// <summary>
        /// A near-black panel background at 94% opacity.
        /// </summary>
        public static readonly Color Panel = new Color(0.03f, 0.03f, 0.035f, 0.94f);

        /// <summary>The game's own menu click, looked up once by name and
        /// played at the game's master volume.</summary>
        private static AudioClip click;
        /// <summary>
        /// Set before the first search, so the clip is searched for once per session. If no clip is
        /// found, every later call returns at once.
        /// </summary>
        private static bool clickLooked;
        private static AudioSource clickSource;

        public static void ClickSound()
        {
            try
            {
                // The first loaded clip matching any of the three names wins.
                if (!clickLooked)
                {
                    clickLooked = true;
                    foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                    {
                        if (clip != null && (clip.name == "Click1" || clip.name == "click" || clip.name == "UI_Click"))
                        {
                            click = clip;
                            break;
                        }
                    }
                }
                if (click == null)
                {
                    return;
                }
                // The player object is created on first use, survives scene loads, and keeps
                // playing while the AudioListener is paused.
                if (clickSource == null)
                {
                    var go = new GameObject("Torrara click");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    clickSource = go.AddComponent<AudioSource>();
                    clickSource.ignoreListenerPause = true;
                }
                // The volume is half the "allVolume" preference (1 is passed as its fallback),
                // read again on each click. PlayOneShot lets clicks in quick succession overlap.
                // Any exception is swallowed, so a failed sound never interrupts the caller.
                clickSource.volume = 0.5f * MonoSingleton<PrefsManager>.Instance.GetFloat("allVolume", 1f);
                clickSource.PlayOneShot(click);
            }
            catch
            {
            }
        }
    }
}
