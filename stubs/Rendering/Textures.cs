// Stand-in for UnityEngine (texture, sprite and graphics modules): plain replacement so the game's scripts run without Unity.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, RG16 = 25 }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        internal void SetSize(int width, int height) { w = width; h = height; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;
        public virtual bool isReadable => true;
    }

    public sealed class Texture2D : Texture
    {
        Color[] px;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        Texture2D() : this(4, 4) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        { name = ""; Reinitialize(width, height, textureFormat, mipChain); }

        static Texture2D white, black;
        static Texture2D Solid(ref Texture2D t, Color c, string n)
        {
            if (t == null) { t = new Texture2D(4, 4) { name = n }; var a = new Color[16]; for (int i = 0; i < 16; i++) a[i] = c; t.SetPixels(a); }
            return t;
        }
        public static Texture2D whiteTexture => Solid(ref white, Color.white, "UnityWhite");
        public static Texture2D blackTexture => Solid(ref black, Color.black, "UnityBlack");

        // The size follows the pixels; only Reinitialize/LoadImage change it.
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        public override GraphicsFormat graphicsFormat => format == TextureFormat.RGB24 ? GraphicsFormat.R8G8B8_UNorm : format == TextureFormat.ARGB32 ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.R8G8B8A8_UNorm;
        public bool Reinitialize(int w, int h) => Reinitialize(w, h, format, false);
        public bool Reinitialize(int w, int h, TextureFormat f, bool mip)
        {
            SetSize(Math.Max(1, w), Math.Max(1, h)); format = f; px = new Color[width * height];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0.804f, 0.804f, 0.804f, 1f);
            return true;
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return y * width + x;
        }
        public Color GetPixel(int x, int y) => px[Index(x, y)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) px[y * width + x] = c; }
        public Color[] GetPixels() => (Color[])px.Clone();
        /// <summary>
        /// Mip levels are never stored, so every miplevel returns the full-size base pixels,
        /// whereas Unity returns the smaller array for that level.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels();
        /// <summary>
        /// An array of the wrong size is copied as far as both reach, and a short one leaves the
        /// remaining pixels unchanged, where Unity reports an error instead.
        /// </summary>
        public void SetPixels(Color[] colors) { Array.Copy(colors, px, Math.Min(colors.Length, px.Length)); }
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public Color32[] GetPixels32() { var a = new Color32[px.Length]; for (int i = 0; i < a.Length; i++) a[i] = px[i]; return a; }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < px.Length; i++) px[i] = colors[i]; }
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // Nothing is drawn, so the read area comes back cleared.
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++) SetPixel(destX + i, destY + j, Color.clear);
        }
        public byte[] GetRawTextureData()
        {
            // Only RGB24 (3 bytes) and Alpha8 and R8 (1 byte) get their own layout; every other
            // format, including the half, float and 16-bit ones, is written as 4 bytes per pixel,
            // while Unity returns the texture's real storage layout.
            int bpp = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 || format == TextureFormat.R8 ? 1 : 4;
            var b = new byte[px.Length * bpp];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i]; int o = i * bpp;
                if (bpp == 1) b[o] = format == TextureFormat.Alpha8 ? c.a : c.r;
                else if (bpp == 3) { b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; }
                else if (format == TextureFormat.ARGB32) { b[o] = c.a; b[o + 1] = c.r; b[o + 2] = c.g; b[o + 3] = c.b; }
                else if (format == TextureFormat.BGRA32) { b[o] = c.b; b[o + 1] = c.g; b[o + 2] = c.r; b[o + 3] = c.a; }
                else { b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; b[o + 3] = c.a; }
            }
            return b;
        }
        public byte[] EncodeToPNG() => Png.Encode(GetPixels32(), width, height);
        internal bool LoadImage(byte[] data)
        {
            // Only 8-bit non-interlaced PNG is decoded here, so JPEG and other PNG variants return
            // false, though Unity loads them.
            if (!Png.TryDecode(data, out var pixels, out int w, out int h)) return false;
            Reinitialize(w, h, TextureFormat.RGBA32, false); SetPixels32(pixels); return true;
        }
        internal override void OnStandInCopied() => px = (Color[])px.Clone();
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data);
        /// <summary>
        /// markNonReadable is ignored and the texture stays readable, whereas in Unity true frees
        /// the CPU copy after upload.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data);
        /// <summary>
        /// rowBytes is ignored and rows are taken as tightly packed, unlike Unity, which uses it as
        /// the row pitch; a short or non-byte array leaves the missing pixels transparent black.
        /// </summary>
        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            var bytes = array as byte[] ?? new byte[0];
            int bpp = format == GraphicsFormat.R8G8B8_UNorm || format == GraphicsFormat.R8G8B8_SRGB ? 3 : 4;
            var px = new Color32[width * height];
            for (int i = 0; i < px.Length && (i + 1) * bpp <= bytes.Length; i++)
            {
                int o = i * bpp;
                px[i] = format == GraphicsFormat.B8G8R8A8_UNorm || format == GraphicsFormat.B8G8R8A8_SRGB
                    ? new Color32(bytes[o + 2], bytes[o + 1], bytes[o], bytes[o + 3])
                    : new Color32(bytes[o], bytes[o + 1], bytes[o + 2], bpp == 3 ? (byte)255 : bytes[o + 3]);
            }
            return Png.Encode(px, (int)width, (int)height);
        }
    }

    // Small PNG writer/reader (8-bit RGB/RGBA, non-interlaced), rows stored bottom-up as Unity keeps pixels.
    internal static class Png
    {
        static readonly uint[] crcTable = MakeTable();
        static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        static uint Crc(byte[] b, int off, int len) { uint c = 0xFFFFFFFFu; for (int i = off; i < off + len; i++) c = crcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFFu; }
        static void BE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            BE(s, (uint)data.Length);
            var b = new byte[4 + data.Length]; for (int i = 0; i < 4; i++) b[i] = (byte)type[i]; Array.Copy(data, 0, b, 4, data.Length);
            s.Write(b, 0, b.Length); BE(s, Crc(b, 0, b.Length));
        }
        public static byte[] Encode(Color32[] px, int w, int h)
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream(); BE(ihdr, (uint)w); BE(ihdr, (uint)h); ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(ms, "IHDR", ihdr.ToArray());
            // Whole rows (filter byte 0, then RGBA) go to zlib at once: byte-by-byte deflate made a screen-sized encode outlast 300 stand-in frames.
            var raw = new MemoryStream(); var row = new byte[1 + 4 * w];
            using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Fastest, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0; x < w; x++) { var c = y * w + x < px.Length ? px[y * w + x] : default; row[1 + 4 * x] = c.r; row[2 + 4 * x] = c.g; row[3 + 4 * x] = c.b; row[4 + 4 * x] = c.a; }
                    z.Write(row, 0, row.Length);
                }
            Chunk(ms, "IDAT", raw.ToArray()); Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }
        static uint RBE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        public static bool TryDecode(byte[] data, out Color32[] px, out int w, out int h)
        {
            px = null; w = h = 0;
            if (data == null || data.Length < 33 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int colorType = 0, depth = 0; var idat = new MemoryStream();
            try
            {
                for (int o = 8; o + 8 <= data.Length;)
                {
                    int len = (int)RBE(data, o); string type = System.Text.Encoding.ASCII.GetString(data, o + 4, 4);
                    if (type == "IHDR") { w = (int)RBE(data, o + 8); h = (int)RBE(data, o + 12); depth = data[o + 16]; colorType = data[o + 17]; if (data[o + 20] != 0) return false; }
                    else if (type == "IDAT") idat.Write(data, o + 8, len);
                    else if (type == "IEND") break;
                    o += 12 + len;
                }
                int bpp = colorType == 6 ? 4 : colorType == 2 ? 3 : colorType == 0 ? 1 : colorType == 4 ? 2 : 0;
                if (depth != 8 || bpp == 0 || w <= 0 || h <= 0) return false;
                idat.Position = 0; var inflated = new MemoryStream();
                using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress)) z.CopyTo(inflated);
                var raw = inflated.ToArray(); int stride = w * bpp; var prev = new byte[stride]; var cur = new byte[stride];
                px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int ro = y * (stride + 1); byte f = raw[ro];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, x = raw[ro + 1 + i];
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        cur[i] = (byte)(f == 1 ? x + a : f == 2 ? x + b : f == 3 ? x + ((a + b) >> 1) : f == 4 ? x + (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : x);
                    }
                    for (int xx = 0; xx < w; xx++)
                    {
                        int o = xx * bpp;
                        px[(h - 1 - y) * w + xx] = bpp == 4 ? new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]) : bpp == 3 ? new Color32(cur[o], cur[o + 1], cur[o + 2], 255)
                            : bpp == 2 ? new Color32(cur[o], cur[o], cur[o], cur[o + 1]) : new Color32(cur[o], cur[o], cur[o], 255);
                    }
                    var t = prev; prev = cur; cur = t;
                }
                return true;
            }
            catch (Exception) { px = null; return false; }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        static readonly List<RenderTexture> temporaries = new List<RenderTexture>();
        bool created;
        public int depth;
        public RenderTextureFormat format;
        RenderTexture() : this(256, 256, 0) { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        { name = ""; this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public bool Create() { created = true; return true; }
        public void Release() => created = false;
        public bool IsCreated() => created;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            // Every call allocates a new texture and release only drops it from the list, while
            // Unity pools temporaries and hands back a matching released one.
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" }; rt.Create(); temporaries.Add(rt); return rt;
        }
        public static void ReleaseTemporary(RenderTexture rt) { if (rt != null) { temporaries.Remove(rt); rt.Release(); } }
    }

    public sealed class Sprite : Object
    {
        // Blank placeholder (Resources.Load of a sprite asset): a small blank texture.
        Sprite() : this(true) { }
        Sprite(bool placeholder) { if (placeholder) { texture = new Texture2D(4, 4); rect = new Rect(0, 0, 4, 4); pivot = new Vector2(2, 2); } }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0);
                return new Bounds(center, size);
            }
        }
        public Vector2[] vertices
        {
            get
            {
                var b = bounds;
                return new[] { new Vector2(b.min.x, b.min.y), new Vector2(b.min.x, b.max.y), new Vector2(b.max.x, b.max.y), new Vector2(b.max.x, b.min.y) };
            }
        }
        public Vector2[] uv
        {
            get
            {
                float w = texture != null ? texture.width : Mathf.Max(1f, rect.width), h = texture != null ? texture.height : Mathf.Max(1f, rect.height);
                return new[] { new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMin / h) };
            }
        }
        /// <summary>
        /// This is always a two-triangle quad over the rect, whatever mesh type was asked for,
        /// while Unity's Tight type follows the sprite's alpha outline.
        /// </summary>
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // pivot is given normalized and kept in pixels, as Unity does.
            return new Sprite(false) { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit <= 0 ? 100f : pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Blit copies nothing and dest keeps its old content, whereas Unity draws the source into
        /// dest, through the material if one is given.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();
    }

    public static class GL
    {
        /// <summary>
        /// The matrix is returned unchanged, whereas Unity adjusts it for the graphics API's depth
        /// range and flips it when rendering into a texture where the platform needs that.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize);
            var dir = Path.GetDirectoryName(filename); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Nothing is rendered, so the file is written at once as a transparent black PNG at
            // the screen size times superSize, while Unity captures the rendered frame at the end
            // of the frame.
            File.WriteAllBytes(filename, Png.Encode(new Color32[Math.Max(1, Screen.width * s) * Math.Max(1, Screen.height * s)], Math.Max(1, Screen.width * s), Math.Max(1, Screen.height * s)));
        }
        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            // This is all transparent black as well, not the rendered frame.
            var t = new Texture2D(Math.Max(1, Screen.width * Math.Max(1, superSize)), Math.Max(1, Screen.height * Math.Max(1, superSize)), TextureFormat.RGBA32, false);
            t.SetPixels32(new Color32[t.width * t.height]); return t;
        }
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture rt) { }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        Array data;
        public int count { get; }
        public int stride { get; }
        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
        /// <summary>
        /// SetData keeps a copy of any array without checking it against count and stride, which
        /// Unity does check, and GetData copies only as much as both arrays hold.
        /// </summary>
        public void SetData(Array d) { data = (Array)d.Clone(); }
        public void GetData(Array d) { if (data != null) Array.Copy(data, d, Math.Min(data.Length, d.Length)); }
        public void Release() { data = null; }
        public void Dispose() => Release();
    }
}
