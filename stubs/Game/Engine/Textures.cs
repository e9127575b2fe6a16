// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture, Sprite): real RGBA pixels held
// in memory, rows bottom-up as in Unity; PNG and JPEG decoded with System.Drawing.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep one Color32 per pixel at index y * width + x; Texture2D reads and writes that
    /// array directly, ReadPixels copies from RenderTexture.active, and LoadImage refills it from a
    /// decoded bitmap.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] px;
        public virtual int width => w;
        public virtual int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal void Alloc(int width, int height) { w = Math.Max(1, width); h = Math.Max(1, height); px = new Color32[w * h]; }
        /// <summary>
        /// Out-of-range coordinates always clamp here, unlike Unity's GetPixel, which clamps or
        /// repeats by wrapMode.
        /// </summary>
        internal Color32 At(int x, int y) => px[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
    }

    public class Texture2D : Texture
    {
        readonly bool opaque;   // formats without alpha read back a = 1, as Unity does

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            opaque = format == TextureFormat.RGB24;
            Alloc(width, height);
            if (opaque) for (int i = 0; i < px.Length; i++) px[i].a = 255;
        }

        Color32 In(Color32 c) { if (opaque) c.a = 255; return c; }

        public Color GetPixel(int x, int y) => At(x, y);
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = In(c); }
        public Color[] GetPixels() { var r = new Color[px.Length]; for (int i = 0; i < r.Length; i++) r[i] = px[i]; return r; }
        public void SetPixels(Color[] c) { for (int i = 0; i < px.Length && i < c.Length; i++) px[i] = In(c[i]); }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] c) { for (int i = 0; i < px.Length && i < c.Length; i++) px[i] = In(c[i]); }
        // Pixels are live in memory, so there is nothing to upload.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Does nothing here, unlike Unity, which compresses the texture to a block format.
        /// </summary>
        public void Compress(bool highQuality) { }

        // Copies from RenderTexture.active; rect and destination are bottom-up like the pixels.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx < w && dy < h) px[dy * w + dx] = In(src.At((int)source.x + x, (int)source.y + y));
                }
        }

        // Decodes PNG or JPEG bytes, resizing the texture; false when the bytes are no image.
        public bool LoadImage(byte[] data)
        {
            try
            {
                using (var ms = new MemoryStream(data))
                using (var bmp = new System.Drawing.Bitmap(ms))
                {
                    int bw = bmp.Width, bh = bmp.Height;
                    var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bw, bh), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    var row = new byte[bw * 4];
                    Alloc(bw, bh);
                    for (int y = 0; y < bh; y++)
                    {
                        Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, row.Length);
                        int o = (bh - 1 - y) * bw;   // file rows run top-down, Unity's bottom-up
                        for (int x = 0; x < bw; x++)
                            px[o + x] = In(new Color32(row[x * 4 + 2], row[x * 4 + 1], row[x * 4], row[x * 4 + 3]));
                    }
                    bmp.UnlockBits(bd);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth) { Alloc(width, height); }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Alloc(width, height); }

        /// <summary>
        /// Always a new texture with format and depth ignored, unlike Unity, which reuses released
        /// temporaries from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (active == temp) active = null; }
        public void Release() { }

        internal void Clear(Color c) { Color32 k = c; for (int i = 0; i < px.Length; i++) px[i] = k; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }
}
