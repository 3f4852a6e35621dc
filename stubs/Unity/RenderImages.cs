// Stand-in for UnityEngine's textures, sprites and ImageConversion: pixels are really stored per mip level, Apply rebuilds mips, LoadImage decodes plain PNG files.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public virtual int width => 0;
        public virtual int height => 0;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        Color32[][] mips;
        int w, h;
        public TextureFormat format { get; private set; }
        public override int width => w;
        public override int height => h;
        public int mipmapCount => mips.Length;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format;
            Init(width, height, mipChain);
        }

        void Init(int width, int height, bool mipChain)
        {
            w = width; h = height;
            int n = 1;
            if (mipChain) while ((Math.Max(w, h) >> n) > 0) n++;
            mips = new Color32[n][];
            for (int i = 0; i < n; i++) mips[i] = new Color32[Math.Max(1, w >> i) * Math.Max(1, h >> i)];
        }

        internal void Reinit(int width, int height) => Init(width, height, mips.Length > 1);

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.SetPixels32(Array.ConvertAll(new Color32[16], _ => new Color32(255, 255, 255, 255)));
                }
                return white;
            }
        }

        public Color32[] GetPixels32(int miplevel = 0) => (Color32[])mips[miplevel].Clone();
        public void SetPixels32(Color32[] colors, int miplevel = 0) => Array.Copy(colors, mips[miplevel], mips[miplevel].Length);
        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            var m = mips[miplevel];
            for (int i = 0; i < m.Length; i++) m[i] = colors[i];
        }

        // Rebuilds every lower mip level from the one above by a 2x2 box filter.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // The makeNoLongerReadable argument is ignored. In Unity, passing true makes later
            // pixel reads fail, but here the pixels stay readable.
            if (!updateMipmaps) return;
            for (int l = 1; l < mips.Length; l++)
            {
                int pw = Math.Max(1, w >> (l - 1)), ph = Math.Max(1, h >> (l - 1)), cw = Math.Max(1, w >> l), ch = Math.Max(1, h >> l);
                var src = mips[l - 1];
                for (int y = 0; y < ch; y++)
                    for (int x = 0; x < cw; x++)
                    {
                        int r = 0, g = 0, b = 0, a = 0, k = 0;
                        for (int dy = 0; dy < 2; dy++)
                            for (int dx = 0; dx < 2; dx++)
                            {
                                int sx = Math.Min(pw - 1, x * 2 + dx), sy = Math.Min(ph - 1, y * 2 + dy);
                                var c = src[sy * pw + sx];
                                r += c.r; g += c.g; b += c.b; a += c.a; k++;
                            }
                        mips[l][y * cw + x] = new Color32((byte)(r / k), (byte)(g / k), (byte)(b / k), (byte)(a / k));
                    }
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, name = texture ? texture.name : "" };
    }

    public static class ImageConversion
    {
        // Plain PNG only: 8-bit grey, grey+alpha, RGB or RGBA, not interlaced.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Unity's LoadImage also decodes JPG, but this stub returns false for anything other
            // than PNG data, and markNonReadable has no effect.
            if (data.Length < 8 || data[1] != 'P' || data[2] != 'N') return false;
            int p = 8, w = 0, h = 0, bpp = 0;
            var idat = new MemoryStream();
            while (p + 8 <= data.Length)
            {
                int len = BE(data, p);
                string t = Encoding.ASCII.GetString(data, p + 4, 4);
                if (t == "IHDR")
                {
                    w = BE(data, p + 8); h = BE(data, p + 12);
                    if (data[p + 16] != 8 || data[p + 20] != 0) return false;
                    bpp = data[p + 17] switch { 0 => 1, 4 => 2, 2 => 3, 6 => 4, _ => 0 };
                    if (bpp == 0) return false;
                }
                else if (t == "IDAT") idat.Write(data, p + 8, len);
                p += 12 + len;
            }
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] r = raw.ToArray();
            int stride = w * bpp;
            byte[] cur = new byte[stride], prev = new byte[stride];
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = r[y * (stride + 1)];
                Array.Copy(r, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                    int pr = f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                    cur[i] = (byte)(cur[i] + pr);
                }
                // PNG rows run top-down, texture rows bottom-up.
                for (int x = 0; x < w; x++)
                {
                    int o = x * bpp;
                    byte g = cur[o];
                    px[(h - 1 - y) * w + x] = bpp switch
                    {
                        1 => new Color32(g, g, g, 255),
                        2 => new Color32(g, g, g, cur[o + 1]),
                        3 => new Color32(g, cur[o + 1], cur[o + 2], 255),
                        _ => new Color32(g, cur[o + 1], cur[o + 2], cur[o + 3]),
                    };
                }
                (cur, prev) = (prev, cur);
            }
            tex.Reinit(w, h);
            tex.SetPixels32(px);
            tex.Apply();
            return true;
        }

        static int BE(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }
}
