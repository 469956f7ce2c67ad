// Stand-in for the Unity engine's textures: Texture, Texture2D (pixels held in memory, bottom row
// first; PNG through BigGustave), RenderTexture, Graphics.Blit (a plain scaled copy; no shaders
// run) and their enums. With no renderer, the screen reads back as the first camera's background.
using System;
using System.Collections.Generic;
using BigGustave;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, DefaultHDR = 9, ARGBFloat = 11, RFloat = 14 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal int __w, __h;
        internal Color[] __pix = new Color[0];

        public int width { get { return __w; } }
        public int height { get { return __h; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void __Resize(int w, int h)
        {
            __w = Math.Max(0, w); __h = Math.Max(0, h);
            __pix = new Color[__w * __h];
        }

        // Nearest-sample copy of src scaled onto this texture's pixels.
        internal void __CopyScaled(Texture src)
        {
            if (src.__w == 0 || src.__h == 0) return;
            for (int y = 0; y < __h; y++)
                for (int x = 0; x < __w; x++)
                    __pix[y * __w + x] = src.__pix[(y * src.__h / __h) * src.__w + x * src.__w / __w];
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D s_white;

        public TextureFormat format { get; private set; }

        Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored here, so the texture has a single level and no
        /// colour-space flag, unlike in Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            __Resize(width, height);
            this.format = format;
        }

        public static Texture2D whiteTexture { get { return s_white != null ? s_white : (s_white = Filled("UnityWhite", Color.white)); } }
        static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
            for (int i = 0; i < t.__pix.Length; i++) t.__pix[i] = c;
            return t;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= __w || y >= __h) return;
            __pix[y * __w + x] = color;
        }
        public Color[] GetPixels() { return (Color[])__pix.Clone(); }
        public Color32[] GetPixels32()
        {
            var r = new Color32[__pix.Length];
            for (int i = 0; i < r.Length; i++) r[i] = To32(__pix[i]);
            return r;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != __pix.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, __pix, colors.Length);
        }

        // No GPU copy to update.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        // Reads from RenderTexture.active, or from the screen when none is active.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            Color screen = Graphics.__ScreenColor();
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int x = sx + i, y = sy + j;
                    Color c = screen;
                    if (rt != null) { if (x < 0 || y < 0 || x >= rt.__w || y >= rt.__h) continue; c = rt.__pix[y * rt.__w + x]; }
                    SetPixel(destX + i, destY + j, c);
                }
        }

        public bool LoadImage(byte[] data) { return LoadImage(data, false); }
        /// <summary>
        /// Only PNG data decodes here, so JPG data gives false, whereas Unity also loads JPG.
        /// markNonReadable is ignored, whereas Unity frees the readable pixel copy.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            Png png;
            try { png = Png.Open(data, new PngOpenerSettings()); }
            catch (Exception) { return false; }
            __Resize(png.Width, png.Height);
            format = png.HasAlphaChannel ? TextureFormat.ARGB32 : TextureFormat.RGB24;
            for (int y = 0; y < __h; y++)
                for (int x = 0; x < __w; x++)
                {
                    Pixel p = png.GetPixel(x, __h - 1 - y);
                    __pix[y * __w + x] = new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f);
                }
            return true;
        }

        public byte[] EncodeToPNG()
        {
            PngBuilder b = PngBuilder.Create(__w, __h, true);
            for (int y = 0; y < __h; y++)
                for (int x = 0; x < __w; x++)
                {
                    Color32 c = To32(__pix[y * __w + x]);
                    b.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, __h - 1 - y);
                }
            return b.Save(new PngBuilder.SaveOptions());
        }

        static Color32 To32(Color c)
        {
            return new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        }
        static byte B(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_free = new List<RenderTexture>();
        bool m_created;

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        RenderTexture() { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            __Resize(width, height);
            this.depth = depth; this.format = format;
        }

        public bool Create() { m_created = true; return true; }
        public bool IsCreated() { return m_created; }

        /// <summary>
        /// readWrite takes no part in matching a pooled texture here, unlike in Unity.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            for (int i = 0; i < s_free.Count; i++)
            {
                RenderTexture f = s_free[i];
                if (f == null) { s_free.RemoveAt(i--); continue; }
                if (f.__w == width && f.__h == height && f.depth == depthBuffer && f.format == format) { s_free.RemoveAt(i); return f; }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
            rt.Create();
            return rt;
        }

        /// <summary>
        /// A released texture stays in the pool until reused, whereas Unity destroys temporaries
        /// that go unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_free.Contains(temp)) s_free.Add(temp);
        }
    }

    public static class Graphics
    {
        // The screen's one colour: the background of the first camera that draws (no renderer).
        internal static Color __ScreenColor()
        {
            Camera[] cams = Camera.allCameras;
            return cams.Length > 0 ? cams[0].backgroundColor : new Color(0, 0, 0, 1);
        }

        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, null, -1); }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest, mat, -1); }
        /// <summary>
        /// mat and pass are ignored, and RenderTexture.active is left unchanged here, whereas
        /// Unity's Blit draws with the material and leaves dest as the active render target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            // A null destination is the screen, which holds no pixels here.
            if (dest == null || source == null) return;
            if (!dest.IsCreated()) dest.Create();
            dest.__CopyScaled(source);
        }
    }
}
