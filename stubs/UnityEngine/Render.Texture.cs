// Stand-in for the Unity engine: Texture, Texture2D (real pixels in the texture's own format), RenderTexture, Cubemap. Nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public abstract class Texture : Object
    {
        TextureWrapMode wrapU, wrapV, wrapW;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public virtual FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;

        public virtual TextureWrapMode wrapMode { get => wrapU; set { wrapU = wrapV = wrapW = value; } }
        public virtual TextureWrapMode wrapModeU { get => wrapU; set => wrapU = value; }
        public virtual TextureWrapMode wrapModeV { get => wrapV; set => wrapV = value; }
        public virtual TextureWrapMode wrapModeW { get => wrapW; set => wrapW = value; }

        internal static int MipCount(int w, int h)
        {
            int n = 1, s = Math.Max(w, h);
            while (s > 1) { s >>= 1; n++; }
            return n;
        }
    }

    /// <summary>
    /// Pixels are kept as the bytes of the texture's format (RGBA32 4 bytes a pixel, R8 one …), rows from the
    /// bottom, so SetPixel/GetPixel quantize as Unity does and LoadRawTextureData/GetRawTextureData see the
    /// same layout. Only mip level 0 is kept.
    /// </summary>
    public class Texture2D : Texture
    {
        int w, h, mips;
        byte[] data;
        bool readable = true;
        static Texture2D white, black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be greater than zero");
            format = textureFormat;
            Bpp(textureFormat);
            this.linear = linear;
            Allocate(width, height, mipChain);
        }

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, height, FromGraphicsFormat(format), (flags & TextureCreationFlags.MipChain) != 0, format != GraphicsFormat.R8G8B8A8_SRGB && format != GraphicsFormat.R8_SRGB) { }

        public TextureFormat format { get; private set; }
        internal bool linear { get; }
        public override int width { get => w; set => throw new InvalidOperationException("Texture2D.width can't be set; use Reinitialize"); }
        public override int height { get => h; set => throw new InvalidOperationException("Texture2D.height can't be set; use Reinitialize"); }
        public override int mipmapCount => mips;
        public override bool isReadable => readable;
        public override GraphicsFormat graphicsFormat =>
            format == TextureFormat.RGBA32 ? (linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB)
            : format == TextureFormat.R8 ? (linear ? GraphicsFormat.R8_UNorm : GraphicsFormat.R8_SRGB)
            : format == TextureFormat.RG16 ? GraphicsFormat.R8G8_UNorm
            : format == TextureFormat.RGB24 ? GraphicsFormat.R8G8B8_UNorm
            : format == TextureFormat.RGBAHalf ? GraphicsFormat.R16G16B16A16_SFloat
            : format == TextureFormat.RGBAFloat ? GraphicsFormat.R32G32B32A32_SFloat
            : GraphicsFormat.None;

        public static Texture2D whiteTexture => white ??= Solid("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => black ??= Solid("UnityBlack", new Color32(0, 0, 0, 255));

        static Texture2D Solid(string n, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        void Allocate(int width, int height, bool mipChain)
        {
            w = width; h = height;
            mips = mipChain ? MipCount(width, height) : 1;
            data = new byte[width * height * Bpp(format)];
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mips > 1);

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Bpp(format);
            this.format = format;
            Allocate(width, height, hasMipMap);
            return true;
        }

        // ---- pixels ----

        public void SetPixel(int x, int y, Color color) => SetPixel(x, y, color, 0);

        public void SetPixel(int x, int y, Color color, int mipLevel)
        {
            // A mip level other than 0 is silently ignored here, while Unity writes to the given
            // mip level.
            if (mipLevel != 0) return;
            Encode(Index(x, y), color);
        }

        public Color GetPixel(int x, int y) => GetPixel(x, y, 0);
        /// <summary>
        /// The mip level argument is ignored here and level 0 is always read, while Unity reads the
        /// given mip level.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => Decode(Index(x, y));

        /// <summary>Bilinear sample at normalized coordinates, texel centres at (i + 0.5) / size, through the wrap modes.</summary>
        public Color GetPixelBilinear(float u, float v) => GetPixelBilinear(u, v, 0);

        /// <summary>
        /// The mip level argument is ignored here and level 0 is sampled, unlike Unity, which
        /// samples the given level.
        /// </summary>
        public Color GetPixelBilinear(float u, float v, int mipLevel)
        {
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = GetPixel(x0, y0), b = GetPixel(x0 + 1, y0), c = GetPixel(x0, y0 + 1), d = GetPixel(x0 + 1, y0 + 1);
            return Color.LerpUnclamped(Color.LerpUnclamped(a, b, tx), Color.LerpUnclamped(c, d, tx), ty);
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors, 0);
        public void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) SetPixels(0, 0, w, h, colors, 0); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) => SetPixels(x, y, blockWidth, blockHeight, colors, 0);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            CheckBlock(x, y, blockWidth, blockHeight, colors == null ? 0 : colors.Length);
            if (miplevel != 0) return;
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    Encode(((y + j) * w + x + i) * Bpp(format), colors[j * blockWidth + i]);
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, w, h, colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel) { if (miplevel == 0) SetPixels32(0, 0, w, h, colors, 0); }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel = 0)
        {
            CheckBlock(x, y, blockWidth, blockHeight, colors == null ? 0 : colors.Length);
            if (miplevel != 0) return;
            int bpp = Bpp(format);
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    var c = colors[j * blockWidth + i];
                    int o = ((y + j) * w + x + i) * bpp;
                    if (format == TextureFormat.RGBA32) { data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a; }
                    else Encode(o, new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
                }
        }

        public Color[] GetPixels() => GetPixels(0, 0, w, h);
        /// <summary>
        /// Returns the pixels of level 0 whatever miplevel is passed, while Unity returns the
        /// pixels of the given mip level.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels(0, 0, w, h);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) => GetPixels(x, y, blockWidth, blockHeight, 0);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            CheckBlock(x, y, blockWidth, blockHeight, blockWidth * blockHeight);
            var r = new Color[blockWidth * blockHeight];
            int bpp = Bpp(format);
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = Decode(((y + j) * w + x + i) * bpp);
            return r;
        }

        public Color32[] GetPixels32() => GetPixels32(0);

        /// <summary>
        /// The miplevel argument is ignored here and level 0 is returned, unlike Unity.
        /// </summary>
        public Color32[] GetPixels32(int miplevel)
        {
            var r = new Color32[w * h];
            if (format == TextureFormat.RGBA32)
            {
                for (int i = 0, o = 0; i < r.Length; i++, o += 4) r[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
                return r;
            }
            int bpp = Bpp(format);
            for (int i = 0; i < r.Length; i++)
            {
                Color c = Decode(i * bpp);
                r[i] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
            }
            return r;
        }

        /// <summary>Nothing to upload; makeNoLongerReadable only clears isReadable (the pixels stay for the stand-in).</summary>
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }

        /// <summary>
        /// Only the size of level 0 is required and copied here, even for a texture with a mip
        /// chain, while Unity's raw data covers every mip level.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < this.data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(data, 0, this.data, 0, this.data.Length);
        }

        public void LoadRawTextureData(IntPtr data, int size)
        {
            if (size < this.data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Marshal.Copy(data, this.data, 0, this.data.Length);
        }

        public void LoadRawTextureData<T>(Unity.Collections.NativeArray<T> data) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data.ToArray()));
            if (bytes.Length < this.data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            bytes.Slice(0, this.data.Length).CopyTo(this.data);
        }

        /// <summary>
        /// Returns only the bytes of level 0, while Unity's raw data also holds each further mip
        /// level.
        /// </summary>
        public byte[] GetRawTextureData() => (byte[])data.Clone();

        /// <summary>Reads nothing from the GPU: no render texture holds drawn pixels here, so the block reads as transparent black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            int bw = (int)source.width, bh = (int)source.height;
            for (int j = 0; j < bh; j++)
                for (int i = 0; i < bw; i++)
                {
                    int x = destX + i, y = destY + j;
                    if (x >= 0 && y >= 0 && x < w && y < h) Encode((y * w + x) * Bpp(format), new Color(0f, 0f, 0f, 0f));
                }
        }

        /// <summary>Decodes a PNG into this texture (resized, RGBA32). JPEG and other files are refused (false).</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            var img = PngCodec.Decode(data);
            if (img == null) return false;
            format = TextureFormat.RGBA32;
            Allocate(img.Value.width, img.Value.height, mips > 1);
            SetPixels32(img.Value.pixels);
            if (markNonReadable) readable = false;
            return true;
        }

        // ---- format codec ----

        int Index(int x, int y)
        {
            x = Wrap(x, w, wrapModeU); y = Wrap(y, h, wrapModeV);
            return (y * w + x) * Bpp(format);
        }

        static int Wrap(int i, int size, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: i %= size; return i < 0 ? i + size : i;
                case TextureWrapMode.Mirror:
                    {
                        int p = size * 2, m = i % p; if (m < 0) m += p;
                        return m < size ? m : p - 1 - m;
                    }
                case TextureWrapMode.MirrorOnce: i = i < 0 ? -i - 1 : i; return Math.Min(i, size - 1);
                default: return i < 0 ? 0 : i >= size ? size - 1 : i;
            }
        }

        void CheckBlock(int x, int y, int bw, int bh, int count)
        {
            if (x < 0 || y < 0 || bw < 0 || bh < 0 || x + bw > w || y + bh > h) throw new ArgumentException("Texture2D: rectangle is outside the texture");
            if (count < bw * bh) throw new ArgumentException("Texture2D: array size does not match the rectangle");
        }

        internal static int Bpp(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                case TextureFormat.RG16: case TextureFormat.R16: case TextureFormat.RHalf: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32: case TextureFormat.RGHalf: case TextureFormat.RFloat: return 4;
                case TextureFormat.RGBAHalf: case TextureFormat.RGFloat: return 8;
                case TextureFormat.RGBAFloat: return 16;
                // Any format not listed throws here, while Unity also creates textures in
                // compressed and other formats.
                default: throw new ArgumentException("Texture2D: format " + f + " is not supported by the stand-in");
            }
        }

        static TextureFormat FromGraphicsFormat(GraphicsFormat g)
        {
            switch (g)
            {
                case GraphicsFormat.R8_UNorm: case GraphicsFormat.R8_SRGB: return TextureFormat.R8;
                case GraphicsFormat.R8G8_UNorm: return TextureFormat.RG16;
                case GraphicsFormat.R8G8B8_UNorm: return TextureFormat.RGB24;
                case GraphicsFormat.R16G16B16A16_SFloat: return TextureFormat.RGBAHalf;
                case GraphicsFormat.R32G32B32A32_SFloat: return TextureFormat.RGBAFloat;
                // A graphics format not listed falls back to RGBA32 here, where Unity would keep
                // the requested format.
                default: return TextureFormat.RGBA32;
            }
        }

        static byte ToByte(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);

        void Encode(int o, Color c)
        {
            var d = data;
            switch (format)
            {
                case TextureFormat.RGBA32: d[o] = ToByte(c.r); d[o + 1] = ToByte(c.g); d[o + 2] = ToByte(c.b); d[o + 3] = ToByte(c.a); break;
                case TextureFormat.ARGB32: d[o] = ToByte(c.a); d[o + 1] = ToByte(c.r); d[o + 2] = ToByte(c.g); d[o + 3] = ToByte(c.b); break;
                case TextureFormat.BGRA32: d[o] = ToByte(c.b); d[o + 1] = ToByte(c.g); d[o + 2] = ToByte(c.r); d[o + 3] = ToByte(c.a); break;
                case TextureFormat.RGB24: d[o] = ToByte(c.r); d[o + 1] = ToByte(c.g); d[o + 2] = ToByte(c.b); break;
                case TextureFormat.R8: d[o] = ToByte(c.r); break;
                case TextureFormat.Alpha8: d[o] = ToByte(c.a); break;
                case TextureFormat.RG16: d[o] = ToByte(c.r); d[o + 1] = ToByte(c.g); break;
                case TextureFormat.R16: BitConverter.TryWriteBytes(d.AsSpan(o), (ushort)Math.Round(Math.Clamp(c.r, 0f, 1f) * 65535f)); break;
                case TextureFormat.RHalf: WriteHalf(o, c.r); break;
                case TextureFormat.RGHalf: WriteHalf(o, c.r); WriteHalf(o + 2, c.g); break;
                case TextureFormat.RGBAHalf: WriteHalf(o, c.r); WriteHalf(o + 2, c.g); WriteHalf(o + 4, c.b); WriteHalf(o + 6, c.a); break;
                case TextureFormat.RFloat: WriteFloat(o, c.r); break;
                case TextureFormat.RGFloat: WriteFloat(o, c.r); WriteFloat(o + 4, c.g); break;
                case TextureFormat.RGBAFloat: WriteFloat(o, c.r); WriteFloat(o + 4, c.g); WriteFloat(o + 8, c.b); WriteFloat(o + 12, c.a); break;
            }
        }

        Color Decode(int o)
        {
            var d = data;
            switch (format)
            {
                case TextureFormat.RGBA32: return new Color(d[o] / 255f, d[o + 1] / 255f, d[o + 2] / 255f, d[o + 3] / 255f);
                case TextureFormat.ARGB32: return new Color(d[o + 1] / 255f, d[o + 2] / 255f, d[o + 3] / 255f, d[o] / 255f);
                case TextureFormat.BGRA32: return new Color(d[o + 2] / 255f, d[o + 1] / 255f, d[o] / 255f, d[o + 3] / 255f);
                case TextureFormat.RGB24: return new Color(d[o] / 255f, d[o + 1] / 255f, d[o + 2] / 255f, 1f);
                case TextureFormat.R8: return new Color(d[o] / 255f, 0f, 0f, 1f);
                case TextureFormat.Alpha8: return new Color(0f, 0f, 0f, d[o] / 255f);
                case TextureFormat.RG16: return new Color(d[o] / 255f, d[o + 1] / 255f, 0f, 1f);
                case TextureFormat.R16: return new Color(BitConverter.ToUInt16(d, o) / 65535f, 0f, 0f, 1f);
                case TextureFormat.RHalf: return new Color(ReadHalf(o), 0f, 0f, 1f);
                case TextureFormat.RGHalf: return new Color(ReadHalf(o), ReadHalf(o + 2), 0f, 1f);
                case TextureFormat.RGBAHalf: return new Color(ReadHalf(o), ReadHalf(o + 2), ReadHalf(o + 4), ReadHalf(o + 6));
                case TextureFormat.RFloat: return new Color(BitConverter.ToSingle(d, o), 0f, 0f, 1f);
                case TextureFormat.RGFloat: return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), 0f, 1f);
                default: return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8), BitConverter.ToSingle(d, o + 12));
            }
        }

        void WriteHalf(int o, float f) => BitConverter.TryWriteBytes(data.AsSpan(o), (Half)f);
        float ReadHalf(int o) => (float)BitConverter.ToHalf(data, o);
        void WriteFloat(int o, float f) => BitConverter.TryWriteBytes(data.AsSpan(o), f);
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        bool created;
        int w, h;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height;
            this.depth = depth;
            this.format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
            // Only 8-bit colour targets are sRGB; float formats are always linear.
            sRGB = readWrite != RenderTextureReadWrite.Linear && (this.format == RenderTextureFormat.ARGB32 || this.format == RenderTextureFormat.BGRA32);
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
            : this(width, height, depth, format == GraphicsFormat.R16G16B16A16_SFloat ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32,
                   format == GraphicsFormat.R8G8B8A8_SRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear) { graphicsFormatValue = format; }

        GraphicsFormat graphicsFormatValue = GraphicsFormat.None;

        /// <summary>The render texture that ReadPixels and Graphics calls would target; kept, nothing reads it.</summary>
        public static RenderTexture active { get; set; }

        public override int width { get => w; set { CheckNotCreated(); w = value; } }
        public override int height { get => h; set { CheckNotCreated(); h = value; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public override GraphicsFormat graphicsFormat => graphicsFormatValue != GraphicsFormat.None ? graphicsFormatValue
            : format == RenderTextureFormat.ARGBHalf || format == RenderTextureFormat.DefaultHDR ? GraphicsFormat.R16G16B16A16_SFloat
            : sRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
        public bool sRGB { get; private set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public override int mipmapCount => useMipMap ? MipCount(w, h) : 1;

        /// <summary>
        /// Only sets a flag here, while Unity allocates the texture on the graphics device.
        /// </summary>
        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void Release() { created = false; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            // Textures handed back by ReleaseTemporary stay in this pool until they are taken
            // again, while Unity frees temporary render textures left unused for a few frames.
            lock (pool)
            {
                var f = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
                for (int i = 0; i < pool.Count; i++)
                {
                    var p = pool[i];
                    if (p != null && p.w == width && p.h == height && p.depth == depthBuffer && p.format == f && p.antiAliasing == antiAliasing)
                    {
                        pool.RemoveAt(i);
                        return p;
                    }
                }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            lock (pool) if (!pool.Contains(temp)) pool.Add(temp);
        }

        void CheckNotCreated()
        {
            if (created) Debug.LogError("Setting the size of an already created render texture is not supported!");
        }
    }

    public sealed class Cubemap : Texture
    {
        readonly Texture2D[] faces = new Texture2D[6];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            for (int i = 0; i < 6; i++) faces[i] = new Texture2D(width, width, textureFormat, mipChain);
            format = textureFormat;
        }

        public TextureFormat format { get; }
        public override int width { get => faces[0].width; set => throw new InvalidOperationException("Cubemap.width can't be set"); }
        public override int height { get => faces[0].height; set => throw new InvalidOperationException("Cubemap.height can't be set"); }
        public override int mipmapCount => faces[0].mipmapCount;
        public override bool isReadable => faces[0].isReadable;

        Texture2D Face(CubemapFace face)
        {
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ) throw new ArgumentException("Cubemap: invalid face " + face);
            return faces[(int)face];
        }

        public void SetPixel(CubemapFace face, int x, int y, Color color) => Face(face).SetPixel(x, y, color);
        public Color GetPixel(CubemapFace face, int x, int y) => Face(face).GetPixel(x, y);
        public void SetPixels(Color[] colors, CubemapFace face) => Face(face).SetPixels(colors);
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel) => Face(face).SetPixels(colors, miplevel);
        public Color[] GetPixels(CubemapFace face) => Face(face).GetPixels();
        public Color[] GetPixels(CubemapFace face, int miplevel) => Face(face).GetPixels(miplevel);
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { foreach (var f in faces) f.Apply(updateMipmaps, makeNoLongerReadable); }
    }
}
