// Stand-in for Unity's textures, sprites and image conversion (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RGHalf = 13, RFloat = 14 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum RenderTextureSubElement { Color = 0, Depth = 1, Stencil = 2, Default = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        internal int w, h;

        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int nw, int nh)
        {
            nw = Math.Max(0, nw); nh = Math.Max(0, nh);
            if (nw == w && nh == h && pixels.Length == nw * nh) return;
            w = nw; h = nh;
            pixels = new Color32[nw * nh];
        }

        internal Color32 Sample(float u, float v)
        {
            (this as RenderTexture)?.Ensure();     // a render texture is created on first use
            if (w == 0 || h == 0) return new Color32(0, 0, 0, 0);
            int x = Wrap((int)Math.Floor(u * w), w), y = Wrap((int)Math.Floor(v * h), h);
            return pixels[y * w + x];
        }

        internal int Wrap(int i, int n)
        {
            // Mirror and MirrorOnce fall through to the modulo below and behave like Repeat here,
            // whereas Unity mirrors the coordinate for those modes.
            if (wrapMode == TextureWrapMode.Clamp) return Math.Clamp(i, 0, n - 1);
            i %= n;
            return i < 0 ? i + n : i;
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white, black;

        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        /// <summary>
        /// Every Texture2D reports readable here; in Unity a texture imported without read/write
        /// enabled reports false.
        /// </summary>
        public bool isReadable => true;

        public Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public static Texture2D whiteTexture => white != null ? white : white = Filled("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => black != null ? black : black = Filled("UnityBlack", new Color32(0, 0, 0, 255));

        static Texture2D Filled(string name, Color32 c)
        {
            var t = new Texture2D(4, 4) { name = name };
            Array.Fill(t.pixels, c);
            return t;
        }

        public Color GetPixel(int x, int y) => pixels.Length == 0 ? new Color(0, 0, 0, 0) : (Color)pixels[Wrap(y, h) * w + Wrap(x, w)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color;
        }

        public Color GetPixelBilinear(float u, float v)
        {
            if (w == 0 || h == 0) return new Color(0, 0, 0, 0);
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = GetPixel(x0, y0), b = GetPixel(x0 + 1, y0), c = GetPixel(x0, y0 + 1), d = GetPixel(x0 + 1, y0 + 1);
            return Color.Lerp(Color.Lerp(a, b, tx), Color.Lerp(c, d, tx), ty);
        }

        public Color[] GetPixels()
        {
            var r = new Color[pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = pixels[i];
            return r;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void LoadRawTextureData(byte[] data)
        {
            int bpp = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            if (data == null || data.Length < pixels.Length * bpp) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++)
            {
                int o = i * bpp;
                pixels[i] = format switch
                {
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, data[o]),
                    TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                    _ => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3])
                };
            }
        }

        /// <summary>
        /// Apply does nothing here because SetPixel and the other writes go straight into the same
        /// pixel array that GetPixel and sampling read; in Unity, Apply uploads the CPU-side
        /// changes to the GPU, and without it rendering does not see them.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int width, int height) { Resize(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            Resize(width, height);
            return true;
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // When RenderTexture.active is null, or a source pixel lies outside it, this stub
            // writes opaque black, whereas Unity reads from the screen when no render texture is
            // active; recalculateMipMaps has no effect because no mip levels are kept.
            var from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    int fx = sx + x, fy = sy + y;
                    Color32 c = new Color32(0, 0, 0, 255);
                    if (from != null && fx >= 0 && fy >= 0 && fx < from.w && fy < from.h && from.pixels.Length == from.w * from.h)
                        c = from.pixels[fy * from.w + fx];
                    pixels[ty * w + tx] = c;
                }
        }

        internal void Load(int width, int height, Color32[] data)
        {
            format = TextureFormat.RGBA32;
            w = width; h = height;
            pixels = data;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        bool created;

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height;
            this.depth = depth;
            this.format = format;
        }

        public bool Create()
        {
            if (!created) { pixels = new Color32[w * h]; created = true; }
            return true;
        }

        public bool IsCreated() => created;

        public void Release()
        {
            created = false;
            pixels = new Color32[0];
        }

        internal void Ensure()
        {
            if (!created || pixels.Length != w * h) { pixels = new Color32[w * h]; created = true; }
        }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        /// <summary>
        /// readWrite is ignored and a pooled texture is matched only on size, depth and format;
        /// released temporaries stay in the pool until reused, whereas Unity destroys temporaries
        /// left unused for a few frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var t = pool[i];
                if (t == null) { pool.RemoveAt(i--); continue; }
                if (t.w == width && t.h == height && t.depth == depthBuffer && t.format == format)
                {
                    pool.RemoveAt(i);
                    return t;
                }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border
            };
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool rgb = tex.format == TextureFormat.RGB24;
            return Png.Encode(tex.w, tex.h, tex.pixels, rgb);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only 8-bit, non-interlaced PNG is decoded here; anything else, including JPG, which
        /// Unity also accepts, returns false and leaves the texture unchanged. markNonReadable is
        /// ignored.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            if (!Png.TryDecode(data, out int w, out int h, out Color32[] px)) return false;
            tex.Load(w, h, px);
            return true;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Returns a screen-sized texture filled with opaque black instead of the rendered frame
        /// that Unity captures.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            Array.Fill(t.pixels, new Color32(0, 0, 0, 255));
            return t;
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));
        /// <summary>
        /// The material and pass are ignored, so the source is only copied by nearest-pixel
        /// sampling, whereas Unity draws the source through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Copy(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Copy(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Copy(source, dest, scale, offset);

        internal static void Copy(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) return;
            dest.Ensure();
            if (source == null) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                {
                    float u = (x + 0.5f) / dest.w * scale.x + offset.x, v = (y + 0.5f) / dest.h * scale.y + offset.y;
                    dest.pixels[y * dest.w + x] = source.Sample(u, v);
                }
            RenderTexture.active = dest;
        }
    }

    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] crcTable;

        static uint Crc(byte[] type, byte[] data)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    crcTable[n] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in type) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            WriteBE(s, Crc(t, data));
        }

        public static byte[] Encode(int w, int h, Color32[] px, bool rgb)
        {
            int bpp = rgb ? 3 : 4;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + w * bpp];
                for (int y = h - 1; y >= 0; y--)
                {
                    int o = 1;
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[y * w + x];
                        row[o++] = c.r; row[o++] = c.g; row[o++] = c.b;
                        if (!rgb) row[o++] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w); WriteBE(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, (byte)(rgb ? 2 : 6), 0, 0, 0 }, 0, 5);
            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static int BE(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];

        public static bool TryDecode(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            try
            {
                if (d.Length < 8) return false;
                for (int i = 0; i < 8; i++) if (d[i] != Signature[i]) return false;
                int depth = 0, type = 0, interlace = 0;
                byte[] palette = null, trns = null;
                var idat = new MemoryStream();
                int p = 8;
                while (p + 8 <= d.Length)
                {
                    int len = BE(d, p);
                    string t = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                    int at = p + 8;
                    if (len < 0 || at + len > d.Length) return false;
                    if (t == "IHDR")
                    {
                        w = BE(d, at); h = BE(d, at + 4);
                        depth = d[at + 8]; type = d[at + 9]; interlace = d[at + 12];
                    }
                    else if (t == "PLTE") { palette = new byte[len]; Array.Copy(d, at, palette, 0, len); }
                    else if (t == "tRNS") { trns = new byte[len]; Array.Copy(d, at, trns, 0, len); }
                    else if (t == "IDAT") idat.Write(d, at, len);
                    else if (t == "IEND") break;
                    p = at + len + 4;
                }
                if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return false;
                int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (channels == 0 || (type == 3 && palette == null)) return false;
                int stride = w * channels;
                var data = new byte[(stride + 1) * h];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0;
                    while (read < data.Length)
                    {
                        int n = z.Read(data, read, data.Length - read);
                        if (n <= 0) return false;
                        read += n;
                    }
                }
                var cur = new byte[stride];
                var prev = new byte[stride];
                px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int f = data[y * (stride + 1)];
                    Array.Copy(data, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int add = f switch
                        {
                            0 => 0,
                            1 => a,
                            2 => b,
                            3 => (a + b) / 2,
                            4 => Paeth(a, b, c),
                            _ => -1
                        };
                        if (add < 0) return false;
                        cur[i] = (byte)(cur[i] + add);
                    }
                    int row = (h - 1 - y) * w;
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * channels;
                        Color32 col;
                        switch (type)
                        {
                            case 0: col = new Color32(cur[o], cur[o], cur[o], 255); break;
                            case 2: col = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                            case 3:
                                int k = cur[o];
                                if (k * 3 + 2 >= palette.Length) return false;
                                col = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255);
                                break;
                            case 4: col = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                            default: col = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        }
                        px[row + x] = col;
                    }
                    (prev, cur) = (cur, prev);
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
