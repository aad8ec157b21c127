// Stand-in for the Unity engine: the PNG reader behind Texture2D.LoadImage (zlib through System.IO.Compression).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class PngCodec
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Decodes a non-interlaced PNG of any colour type and bit depth into RGBA32 pixels, rows from the
        /// bottom as Texture2D keeps them. Anything else (JPEG, interlaced PNG, broken data) gives null.
        /// </summary>
        public static (int width, int height, Color32[] pixels)? Decode(byte[] file)
        {
            if (file == null || file.Length < 8) return null;
            // A JPEG fails this check and gives null, whereas Unity's LoadImage decodes JPEG as
            // well as PNG.
            for (int i = 0; i < 8; i++) if (file[i] != Signature[i]) return null;
            try
            {
                int pos = 8, width = 0, height = 0, depth = 0, type = 0, interlace = 0;
                byte[] palette = null, trns = null;
                var idat = new MemoryStream();
                while (pos + 8 <= file.Length)
                {
                    int len = BigEndian(file, pos);
                    string kind = System.Text.Encoding.ASCII.GetString(file, pos + 4, 4);
                    int body = pos + 8;
                    if (len < 0 || body + len > file.Length) return null;
                    switch (kind)
                    {
                        case "IHDR":
                            width = BigEndian(file, body); height = BigEndian(file, body + 4);
                            depth = file[body + 8]; type = file[body + 9]; interlace = file[body + 12];
                            break;
                        case "PLTE": palette = new byte[len]; Array.Copy(file, body, palette, 0, len); break;
                        case "tRNS": trns = new byte[len]; Array.Copy(file, body, trns, 0, len); break;
                        case "IDAT": idat.Write(file, body, len); break;
                    }
                    if (kind == "IEND") break;
                    pos = body + len + 4;
                }
                if (width <= 0 || height <= 0 || interlace != 0) return null;
                int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
                if (channels == 0) return null;
                int bitsPerPixel = channels * depth;
                int stride = (width * bitsPerPixel + 7) / 8;
                int bpp = Math.Max(1, bitsPerPixel / 8);
                var raw = new byte[(stride + 1) * height];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                    if (read < raw.Length) return null;
                }
                var prev = new byte[stride];
                var cur = new byte[stride];
                var pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    int f = raw[y * (stride + 1)];
                    Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                    Unfilter(f, cur, prev, bpp);
                    int row = (height - 1 - y) * width;
                    for (int x = 0; x < width; x++) pixels[row + x] = Pixel(cur, x, type, depth, palette, trns);
                    var t = prev; prev = cur; cur = t;
                }
                return (width, height, pixels);
            }
            catch (InvalidDataException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
        }

        static void Unfilter(int filter, byte[] cur, byte[] prev, int bpp)
        {
            for (int i = 0; i < cur.Length; i++)
            {
                int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                switch (filter)
                {
                    case 1: cur[i] = (byte)(cur[i] + a); break;
                    case 2: cur[i] = (byte)(cur[i] + b); break;
                    case 3: cur[i] = (byte)(cur[i] + ((a + b) >> 1)); break;
                    case 4:
                        {
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            cur[i] = (byte)(cur[i] + (pa <= pb && pa <= pc ? a : pb <= pc ? b : c));
                            break;
                        }
                }
            }
        }

        static int Sample(byte[] row, int index, int depth)
        {
            if (depth == 8) return row[index];
            if (depth == 16) return row[index * 2];   // high byte
            int perByte = 8 / depth, shift = 8 - depth * (index % perByte + 1);
            return (row[index / perByte] >> shift) & ((1 << depth) - 1);
        }

        static byte Scale(int v, int depth) => depth >= 8 ? (byte)v : (byte)(v * 255 / ((1 << depth) - 1));

        static Color32 Pixel(byte[] row, int x, int type, int depth, byte[] palette, byte[] trns)
        {
            switch (type)
            {
                case 0:
                    {
                        int raw = depth == 16 ? (row[x * 2] << 8) | row[x * 2 + 1] : Sample(row, x, depth);
                        byte g = Scale(Sample(row, x, depth), depth);
                        byte a = trns != null && trns.Length >= 2 && raw == ((trns[0] << 8) | trns[1]) ? (byte)0 : (byte)255;
                        return new Color32(g, g, g, a);
                    }
                case 2:
                    {
                        byte r = (byte)Sample(row, x * 3, depth), g = (byte)Sample(row, x * 3 + 1, depth), b = (byte)Sample(row, x * 3 + 2, depth);
                        byte a = 255;
                        if (trns != null && trns.Length >= 6 && depth == 8 && r == trns[1] && g == trns[3] && b == trns[5]) a = 0;
                        return new Color32(r, g, b, a);
                    }
                case 3:
                    {
                        int i = Sample(row, x, depth);
                        byte a = trns != null && i < trns.Length ? trns[i] : (byte)255;
                        return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], a);
                    }
                case 4:
                    {
                        byte g = (byte)Sample(row, x * 2, depth);
                        return new Color32(g, g, g, (byte)Sample(row, x * 2 + 1, depth));
                    }
                default:
                    return new Color32((byte)Sample(row, x * 4, depth), (byte)Sample(row, x * 4 + 1, depth), (byte)Sample(row, x * 4 + 2, depth), (byte)Sample(row, x * 4 + 3, depth));
            }
        }

        static int BigEndian(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
    }
}
