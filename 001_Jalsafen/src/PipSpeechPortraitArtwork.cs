/*
 * Three independent pieces of display artwork live here. PipPortrait11 loads a packed image
 * resource once and validates it, then recolours its masked pixels with two coat colours, keeping
 * at most eight resulting textures and destroying the oldest. PipSpeechMotion10 is stepped once
 * per frame with the latest line and the current time, and turns them into Alpha, Offset and Scale
 * for an entrance, hold and exit of that line. PipSpeechVector10 lazily decodes named polygon
 * parts, and Geometry maps them through a nine-slice stretch and an optional shear, then
 * scanline-fills them into rectangles that Raster.Draw paints with GUI.DrawTexture; up to 32
 * results are cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class PipPortrait11
    {
        /// <summary>
        /// Byte offset of the first pixel: 8 signature bytes, then 16-bit width and 16-bit height.
        /// </summary>
        private const int Header = 12;
        /// <summary>
        /// Maximum number of recoloured textures kept alive; the oldest is destroyed when a new one
        /// would exceed it.
        /// </summary>
        private const int Capacity = 8;

        /// <summary>
        /// Keyed by the packed RGB of fur and belly, so colours differing only in alpha share one
        /// texture.
        /// </summary>
        private static readonly Dictionary<ulong, Texture2D> cache =
            new Dictionary<ulong, Texture2D>();
        /// <summary>
        /// Insertion order for eviction; hits do not re-queue a key, so eviction is
        /// first-in-first-out, not least-recently-used.
        /// </summary>
        private static readonly Queue<ulong> order = new Queue<ulong>();
        /// <summary>
        /// Whole validated resource, header included; null until Load succeeds.
        /// </summary>
        private static byte[] source;
        private static int width;
        private static int height;
        private static int builds;
        /// <summary>
        /// Makes Load run its work once; a missing or rejected resource is remembered and not
        /// reloaded.
        /// </summary>
        private static bool attempted;

        /// <summary>
        /// Runs before scene load so textures and static state from an earlier play session are
        /// destroyed and cleared even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            foreach (Texture2D texture in cache.Values) Release(texture);
            cache.Clear();
            order.Clear();
            source = null;
            attempted = false;
            width = height = builds = 0;
        }

        private static void Release(Texture2D texture)
        {
            // Unity's object truth test also skips textures that were already destroyed.
            if (!texture) return;
            // Destroy is deferred and meant for play mode; in the editor outside play mode the
            // texture is destroyed at once.
            if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
            else UnityEngine.Object.DestroyImmediate(texture);
        }

        private static bool Load()
        {
            if (attempted) return source != null;
            attempted = true;
            TextAsset asset = Resources.Load<TextAsset>(
                "JalsafenArt/PipSpeech11/portrait");
            if (!asset) return false;
            byte[] bytes = asset.bytes;
            // Besides the fixed 8-byte signature, the buffer must be long enough to hold the two
            // dimension fields read next.
            if (bytes.Length < Header || bytes[0] != 0x50 || bytes[1] != 0x53 ||
                bytes[2] != 0x50 || bytes[3] != 0x49 || bytes[4] != 0x50 ||
                bytes[5] != 0x31 || bytes[6] != 0x31 || bytes[7] != 0) return false;
            // Little-endian 16-bit values: bytes 0x40, 0x00 give 64.
            int w = bytes[8] | bytes[9] << 8;
            int h = bytes[10] | bytes[11] << 8;
            // Layout is w*h RGBA quads followed by w*h one-byte mask entries; a 64x64 image must
            // be exactly 12 + 4096*5 = 20492 bytes.
            if (w < 1 || h < 1 || w > 128 || h > 128 ||
                bytes.Length != Header + w * h * 5) return false;
            // Mask entries may only be 0 (keep source colour), 1 (coat) or 2 (cream).
            for (int i = Header + w * h * 4; i < bytes.Length; i++)
                if (bytes[i] > 2) return false;
            // Fields are set only after every check passes, so a rejected file leaves source null.
            source = bytes;
            width = w;
            height = h;
            return true;
        }

        private static uint Pack(Color32 c)
        {
            // 24-bit RGB in bits 0–23; alpha is dropped.
            return (uint)c.r | (uint)c.g << 8 | (uint)c.b << 16;
        }

        private static byte Shade(byte value, byte light)
        {
            // Scales value by light/255 with rounding: value 200, light 128 gives 25727/255 = 100;
            // light 255 returns value unchanged.
            return (byte)((value * light + 127) / 255);
        }

        public static Texture2D ForPlayer(Player player)
        {
            Companion.PresentationCoat(Affinity.For(player),
                player && !player.ghost, out var fur, out var belly,
                out var outline);
            return ForCoat(fur, belly);
        }

        public static Texture2D ForCoat(Color fur, Color belly)
        {
            // Returns null when the resource is missing or invalid; callers must handle null.
            if (!Load()) return null;
            // Conversion to bytes quantises the colours, so float colours that round to the same
            // bytes hit the same cache entry.
            Color32 furBytes = fur, bellyBytes = belly;
            // Fur fills bits 0–23 and belly bits 24–47; fur (255,0,0) with belly (0,0,255) gives
            // 0xFF | 0xFF0000 << 24.
            ulong key = Pack(furBytes) | (ulong)Pack(bellyBytes) << 24;
            // The cache owns the texture: it is destroyed once Capacity newer coats have been
            // built, so callers must not keep it past that or destroy it themselves.
            if (cache.TryGetValue(key, out Texture2D texture)) return texture;

            Color32[] pixels = BuildPixels(furBytes, bellyBytes);
            // No mipmaps and the fifth argument false (sRGB); HideAndDontSave keeps the texture
            // out of the hierarchy and out of automatic unloading, so only Release frees it.
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false,
                false)
            {
                name = "Pip portrait coat11",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixels32(pixels);
            // Uploads to the GPU and makes the texture unreadable, dropping its CPU copy;
            // GetPixels on it will fail afterwards.
            texture.Apply(false, true);

            // Eviction happens before insertion so the count never exceeds Capacity; the key was
            // just missed, so Add cannot collide.
            while (order.Count >= Capacity)
            {
                ulong eldest = order.Dequeue();
                Release(cache[eldest]);
                cache.Remove(eldest);
            }
            order.Enqueue(key);
            cache.Add(key, texture);
            builds++;
            return texture;
        }

        /// <summary>
        /// Needs a successful Load for source, width and height. Pixel i goes straight to
        /// SetPixels32, so the resource's pixel order must match Unity's bottom-row-first order.
        /// </summary>
        private static Color32[] BuildPixels(Color32 coat, Color32 cream)
        {
            int area = width * height;
            var result = new Color32[area];
            int maskStart = Header + area * 4;
            for (int i = 0; i < area; i++)
            {
                int rgba = Header + i * 4;
                byte r = source[rgba], g = source[rgba + 1], b = source[rgba + 2];
                byte a = source[rgba + 3];
                byte region = source[maskStart + i];
                // Masked pixels keep only their brightest channel as a light level and take the
                // surface hue; source (100,180,60) with coat (200,100,50) gives light 180 and
                // result (141,71,35), alpha unchanged.
                if (region != 0)
                {
                    byte light = Math.Max(r, Math.Max(g, b));
                    // Any nonzero region other than 1 uses cream; Load only lets 2 through.
                    Color32 surface = region == 1 ? coat : cream;
                    r = Shade(surface.r, light);
                    g = Shade(surface.g, light);
                    b = Shade(surface.b, light);
                }
                result[i] = new Color32(r, g, b, a);
            }
            return result;
        }
    }

    /// <summary>
    /// The caller owns one instance per bubble and calls Step every frame before reading the
    /// properties; all timing comes from the passed time values.
    /// </summary>
    internal sealed class PipSpeechMotion10
    {
        /// <summary>
        /// Line being drawn; default when nothing is shown.
        /// </summary>
        private StreamChat.Line shown;
        /// <summary>
        /// A different line waiting for the current exit to finish; it starts only if still live
        /// then.
        /// </summary>
        private StreamChat.Line pending;
        /// <summary>
        /// Time the entrance began: the line's own t on first appearance, the current time when it
        /// replaces a faded line.
        /// </summary>
        private float born;
        /// <summary>
        /// Negative while not exiting; otherwise the time the fade-out began.
        /// </summary>
        private float exitAt = -1f;
        /// <summary>
        /// Alpha captured when the exit began, so a fade interrupting an entrance starts from the
        /// partial alpha.
        /// </summary>
        private float exitAlpha = 1f;
        /// <summary>
        /// Last time passed to Step, used to detect time moving backwards.
        /// </summary>
        private float lastNow = -1f;

        internal StreamChat.Line Line { get { return shown; } }
        internal float Alpha { get; private set; }
        internal float Offset { get; private set; }
        internal float Scale { get; private set; } = 1f;
        internal float VisualAge { get; private set; }
        internal bool Visible { get { return !string.IsNullOrEmpty(shown.text) &&
                Alpha > 0.001f; } }

        private static bool Same(StreamChat.Line a, StreamChat.Line b)
        {
            // Two default lines compare equal, which Step relies on when no line is incoming.
            return a.t == b.t && a.text == b.text && a.from == b.from;
        }

        private static float Ease(float value)
        {
            value = Mathf.Clamp01(value);
            // Smoothstep: 0.25 gives 0.15625, 0.5 gives 0.5.
            return value * value * (3f - 2f * value);
        }

        private static float Enter(float value)
        {
            value = 1f - Mathf.Clamp01(value);
            // Cubic ease-out: 0.5 gives 0.875, so entrances move fast at first.
            return 1f - value * value * value;
        }

        private static float Leave(float value)
        {
            value = Mathf.Clamp01(value);
            // Cubic ease-in: 0.5 gives 0.125, so exits accelerate.
            return value * value * value;
        }

        private static bool Live(StreamChat.Line line, float now)
        {
            // A line is live for the half-open window [t, t + 6.5).
            return !string.IsNullOrEmpty(line.text) && now >= line.t &&
                now < line.t + 6.5f;
        }

        private void Start(StreamChat.Line line, float at)
        {
            shown = line;
            born = at;
            exitAt = -1f;
            exitAlpha = 1f;
        }

        internal void Clear()
        {
            shown = pending = default;
            Offset = VisualAge = Alpha = 0f;
            Scale = 1f;
            lastNow = exitAt = -1f;
        }

        internal void Step(StreamChat.Line incoming, float now, bool reduced)
        {
            // A jump back of more than 0.001 resets everything so stale exit times cannot apply.
            if (now < lastNow - 0.001f) Clear();
            lastNow = now;

            float enter = reduced ? 0.085f : 0.24f;
            float leave = reduced ? 0.075f : 0.18f;
            // An expired or future line is treated the same as no line.
            if (!Live(incoming, now)) incoming = default;
            // born is the line's t, not now, so a line first seen late starts partway in: t = 10
            // at now = 10.12 with enter 0.24 gives progress 0.5 and Enter 0.875.
            if (string.IsNullOrEmpty(shown.text) && !string.IsNullOrEmpty(incoming.text))
                Start(incoming, incoming.t);
            if (string.IsNullOrEmpty(shown.text))
            {
                Offset = VisualAge = Alpha = 0f;
                return;
            }

            // The shown line expired without an exit having started, for example after skipped
            // frames; it is swapped or cleared immediately with no fade.
            if (now >= shown.t + 6.5f && exitAt < 0f)
            {
                if (!string.IsNullOrEmpty(incoming.text) && !Same(incoming, shown))
                    Start(incoming, incoming.t);
                else
                {
                    Clear();
                    lastNow = now;
                    return;
                }
            }

            // Reduced motion uses shorter durations, smoothstep and no offset or scale changes.
            float current = reduced ?
                Ease((now - born) / enter) : Enter((now - born) / enter);

            // The exit starts when the incoming line differs, including when none is incoming, or
            // once inside the final leave interval; clamping exitAt means with t = 0 and leave
            // 0.18 the fade begins by 6.32 and ends at expiry.
            if (exitAt < 0f && (!Same(incoming, shown) ||
                now >= shown.t + 6.5f - leave))
            {
                exitAt = Mathf.Min(now, shown.t + 6.5f - leave);
                exitAlpha = current;
            }
            // Once an exit has begun, the same line coming back only clears pending; it does not
            // cancel the fade.
            pending = Same(incoming, shown) ? default : incoming;

            float outgoing = exitAt < 0f ? 0f :
                reduced ? Ease((now - exitAt) / leave) : Leave((now - exitAt) / leave);
            // When the fade completes, a still-live pending line starts with born = now so it gets
            // a full entrance; otherwise everything is cleared.
            if (exitAt >= 0f && now - exitAt >= leave)
            {
                if (Live(pending, now))
                {
                    Start(pending, now);
                    // The new line draws this frame at alpha 0 and offset 6.
                    current = outgoing = 0f;
                }
                else
                {
                    Clear();
                    lastNow = now;
                    return;
                }
            }

            // During an exit the captured alpha is scaled down: exitAlpha 0.8 at outgoing 0.5
            // gives 0.4.
            Alpha = exitAt < 0f ? current : exitAlpha * (1f - outgoing);
            // Offset runs from 6 down to 0 on entrance, then to -4 by the end of the exit; scale
            // goes from 0.98 to 1, then to 0.98 on exit.
            Offset = reduced ? 0f : (1f - current) * 6f - outgoing * 4f;
            Scale = reduced ? 1f :
                (0.98f + 0.02f * current) * (1f - 0.02f * outgoing);
            VisualAge = Mathf.Max(0f, now - born);
        }
    }

    internal sealed class PipSpeechVector10
    {
        private static PipSpeechVector10 resource;
        private static bool attempted;

        /// <summary>
        /// The 32 header bytes written as 64 lowercase hex characters; it is read from the file,
        /// not computed here.
        /// </summary>
        internal string SourceSha256 { get; private set; }
        internal int BuildCount { get; private set; }
        internal int CacheCount { get { return cache.Count; } }

        internal static PipSpeechVector10 Resource
        {
            get
            {
                // attempted is set first so a missing or undecodable asset is tried and warned
                // about once, and Resource then stays null.
                if (!attempted)
                {
                    attempted = true;
                    TextAsset asset = Resources.Load<TextAsset>(
                        "JalsafenArt/PipSpeech10/frame");
                    if (asset)
                    {
                        try { resource = Decode(asset.bytes); }
                        catch (Exception error)
                        {
                            Debug.LogWarning("Pip speech vector unavailable: " +
                                error.Message);
                        }
                    }
                }
                return resource;
            }
        }

        /// <summary>
        /// Filled polygon in its part's design coordinates, y growing downward.
        /// </summary>
        internal sealed class Shape
        {
            internal Color color;
            internal Vector2[] points;
        }

        /// <summary>
        /// width and height are the design size; left, top, right and bottom are nine-slice borders
        /// that keep their scaled size while the middle stretches.
        /// </summary>
        internal sealed class Part
        {
            internal string name;
            internal float width;
            internal float height;
            internal float left;
            internal float top;
            internal float right;
            internal float bottom;
            internal Shape[] shapes;
        }

        /// <summary>
        /// Axis-aligned rectangle in raster pixels, tinted by color.
        /// </summary>
        internal struct Primitive
        {
            internal Rect rect;
            internal Color color;
        }

        /// <summary>
        /// Compares floats exactly, so target sizes that differ by any amount get separate cache
        /// entries.
        /// </summary>
        private struct SizeKey : IEquatable<SizeKey>
        {
            internal string part;
            internal float width;
            internal float height;
            internal float scale;
            internal float shift;

            public bool Equals(SizeKey other)
            {
                return part == other.part && width == other.width &&
                    height == other.height && scale == other.scale &&
                    shift == other.shift;
            }

            public override bool Equals(object value)
            {
                return value is SizeKey && Equals((SizeKey)value);
            }

            public override int GetHashCode()
            {
                return ((((part.GetHashCode() * 397 ^ width.GetHashCode()) * 397 ^
                    height.GetHashCode()) * 397 ^ scale.GetHashCode()) * 397 ^
                    shift.GetHashCode());
            }
        }

        /// <summary>
        /// width includes the extra room taken by shear; tip is the mount point found in Geometry.
        /// </summary>
        internal sealed class Raster
        {
            internal Primitive[] primitives;
            internal float width;
            internal float height;
            internal Vector2 tip;

            /// <summary>
            /// Uses immediate-mode GUI, so it must run inside OnGUI. quarterTurns is masked with 3,
            /// so -1 acts as 3; mirroring happens before rotation, and one turn maps a rect
            /// (2,3,4,1) in a 10x20 raster to (16,2,1,4), a clockwise turn in y-down space.
            /// </summary>
            internal void Draw(Vector2 origin, int quarterTurns = 0,
                bool mirrorY = false)
            {
                Color oldColor = GUI.color;
                try
                {
                    for (int i = 0; i < primitives.Length; i++)
                    {
                        Primitive item = primitives[i];
                        Rect r = item.rect;
                        if (mirrorY) r.y = height - r.yMax;
                        switch (quarterTurns & 3)
                        {
                            case 1: r = new Rect(height - r.yMax, r.x,
                                r.height, r.width); break;
                            case 2: r = new Rect(width - r.xMax,
                                height - r.yMax, r.width, r.height); break;
                            case 3: r = new Rect(r.y, width - r.xMax,
                                r.height, r.width); break;
                        }
                        r.position += origin;
                        // Multiplies by the colour in effect on entry, so the caller's tint and
                        // alpha apply; the finally block restores it even if drawing throws.
                        GUI.color = oldColor * item.color;
                        GUI.DrawTexture(r, Texture2D.whiteTexture);
                    }
                }
                finally { GUI.color = oldColor; }
            }
        }

        private readonly Dictionary<string, Part> parts =
            new Dictionary<string, Part>(StringComparer.Ordinal);
        /// <summary>
        /// Capped at 32 entries with first-in-first-out eviction through order; evicted rasters are
        /// plain objects and stay usable by anyone holding them.
        /// </summary>
        private readonly Dictionary<SizeKey, Raster> cache =
            new Dictionary<SizeKey, Raster>();
        private readonly Queue<SizeKey> order = new Queue<SizeKey>();

        private static void Require(bool condition, string message)
        {
            // Used for decode checks and Geometry arguments; only the Resource getter catches it,
            // so Geometry callers receive the exception.
            if (!condition) throw new System.IO.InvalidDataException(message);
        }

        private static float Finite(System.IO.BinaryReader reader)
        {
            float value = reader.ReadSingle();
            // Rejects NaN, infinities and magnitudes above 8192 for every float in the file.
            Require(!float.IsNaN(value) && !float.IsInfinity(value) &&
                Mathf.Abs(value) <= 8192f, "Invalid vector coordinate");
            return value;
        }

        internal static PipSpeechVector10 Decode(byte[] bytes)
        {
            // 54 bytes is the fixed header: 4-byte magic, 32 hash bytes, four floats and a 16-bit
            // part count.
            Require(bytes != null && bytes.Length >= 54 &&
                bytes.Length <= 128 * 1024, "Vector resource size");
            var value = new PipSpeechVector10();
            using (var stream = new System.IO.MemoryStream(bytes, false))
            using (var reader = new System.IO.BinaryReader(stream))
            {
                Require(reader.ReadUInt32() == 0x31565350,
                    "Vector resource magic");
                value.SourceSha256 = BitConverter.ToString(
                    reader.ReadBytes(32)).Replace("-", "").ToLowerInvariant();
                // These two floats are validated and discarded.
                Finite(reader); Finite(reader);
                float sourceWidth = Finite(reader), sourceHeight = Finite(reader);
                Require(sourceWidth > 0f && sourceHeight > 0f,
                    "Invalid SVG viewBox");

                int partCount = reader.ReadUInt16();
                Require(partCount >= 1 && partCount <= 16, "Vector part count");
                for (int p = 0; p < partCount; p++)
                {
                    // Each part record holds an id length byte and lowercase, digit or hyphen id
                    // bytes, then two discarded floats, the size, four borders and a 16-bit shape
                    // count.
                    int nameLength = reader.ReadByte();
                    Require(nameLength >= 1 && nameLength <= 32,
                        "Vector part id length");
                    byte[] nameBytes = reader.ReadBytes(nameLength);
                    Require(nameBytes.Length == nameLength,
                        "Vector part id truncated");
                    foreach (byte ch in nameBytes)
                        Require((ch >= 'a' && ch <= 'z') ||
                            (ch >= '0' && ch <= '9') || ch == '-',
                            "Vector part id invalid");
                    var part = new Part { name =
                        System.Text.Encoding.ASCII.GetString(nameBytes) };
                    Require(!value.parts.ContainsKey(part.name),
                        "Duplicate vector part");
                    Finite(reader); Finite(reader);
                    part.width = Finite(reader); part.height = Finite(reader);
                    part.left = Finite(reader); part.top = Finite(reader);
                    part.right = Finite(reader); part.bottom = Finite(reader);
                    // The borders must leave a middle strictly larger than zero, which keeps
                    // Slice's divisor positive.
                    Require(part.width > 0f && part.width <= 4096f &&
                        part.height > 0f && part.height <= 4096f &&
                        part.left >= 0f && part.top >= 0f &&
                        part.right >= 0f && part.bottom >= 0f &&
                        part.left + part.right < part.width &&
                        part.top + part.bottom < part.height,
                        "Vector nine-slice invalid");
                    int shapeCount = reader.ReadUInt16();
                    Require(shapeCount >= 1 && shapeCount <= 128,
                        "Vector shape count");
                    part.shapes = new Shape[shapeCount];
                    for (int i = 0; i < shapeCount; i++)
                    {
                        // Each shape record holds RGBA bytes, a 16-bit point count, then x,y float
                        // pairs; byte colours become 0–1 floats.
                        var shape = new Shape { color = (Color)new Color32(
                            reader.ReadByte(), reader.ReadByte(),
                            reader.ReadByte(), reader.ReadByte()) };
                        int pointCount = reader.ReadUInt16();
                        Require(pointCount >= 3 && pointCount <= 64,
                            "Vector polygon size");
                        shape.points = new Vector2[pointCount];
                        for (int j = 0; j < pointCount; j++)
                        {
                            float x = Finite(reader), y = Finite(reader);
                            // Points may stray 0.001 outside the part before being rejected.
                            Require(x >= -0.001f && x <= part.width + 0.001f &&
                                y >= -0.001f && y <= part.height + 0.001f,
                                "Vector point outside part");
                            shape.points[j] = new Vector2(x, y);
                        }
                        part.shapes[i] = shape;
                    }
                    value.parts.Add(part.name, part);
                }
                // Leftover bytes reject the file; reading past the end throws from BinaryReader.
                Require(stream.Position == stream.Length,
                    "Vector trailing data");
            }
            return value;
        }

        internal bool HasPart(string name) { return parts.ContainsKey(name); }

        /// <summary>
        /// Piecewise mapping along one axis. With original 100, borders 10 and 10, target 200 and
        /// scale 1: 5 maps to 5, 95 to 195, and 50 to 10 + 40*180/80 = 100.
        /// </summary>
        private static float Slice(float value, float original, float target,
            float near, float far, float scale)
        {
            if (value <= near) return value * scale;
            if (value >= original - far)
                return target - (original - value) * scale;
            return near * scale + (value - near) * (target -
                (near + far) * scale) / (original - near - far);
        }

        /// <summary>
        /// Returns the shared cached raster when the same part, size, scale and shift were built
        /// before.
        /// </summary>
        internal Raster Geometry(string name, float width, float height,
            float scale, float horizontalShift = 0f)
        {
            Require(parts.TryGetValue(name, out Part part),
                "Unknown vector part: " + name);
            // The target must fit the scaled borders; equality is allowed and then leaves a
            // zero-width middle.
            Require(width > 0f && height > 0f && width <= 4096f &&
                height <= 4096f && scale > 0f && scale <= 4f &&
                width >= (part.left + part.right) * scale &&
                height >= (part.top + part.bottom) * scale,
                "Vector target dimensions");
            Require(!float.IsNaN(horizontalShift) &&
                !float.IsInfinity(horizontalShift) &&
                Mathf.Abs(horizontalShift) <= 4096f &&
                width + Mathf.Abs(horizontalShift) <= 4096f,
                "Vector shear outside bounds");
            var key = new SizeKey { part = name, width = width,
                height = height, scale = scale, shift = horizontalShift };
            if (cache.TryGetValue(key, out Raster cached)) return cached;

            var primitives = new List<Primitive>(128);
            var hits = new List<float>(64);
            Vector2 mountCenter = Vector2.zero;
            int mountSamples = 0;
            // A negative shift pushes points left, so minShift is subtracted afterwards to keep x
            // non-negative, and the raster is widened by the shift's magnitude.
            float minShift = Mathf.Min(0f, horizontalShift);
            float rasterWidth = width + Mathf.Abs(horizontalShift);
            foreach (Shape shape in part.shapes)
            {
                var raster = new Vector2[shape.points.Length];
                float yMin = height, yMax = 0f;
                for (int i = 0; i < raster.Length; i++)
                {
                    Vector2 point = shape.points[i];
                    raster[i] = new Vector2(Slice(point.x, part.width, width,
                        part.left, part.right, scale), Slice(point.y,
                        part.height, height, part.top, part.bottom, scale));
                    yMin = Mathf.Min(yMin, raster[i].y);
                    yMax = Mathf.Max(yMax, raster[i].y);
                }
                for (int i = 0; i < raster.Length; i++)
                    raster[i].x += raster[i].y / height * horizontalShift -
                        minShift;
                // The mount point comes from the first shape that has vertices on its largest y:
                // the average x of those vertices, at that y.
                if (mountSamples == 0)
                {
                    foreach (Vector2 vertex in raster)
                        if (Mathf.Abs(vertex.y - yMax) < 0.001f)
                        { mountCenter.x += vertex.x; mountCenter.y = vertex.y;
                            mountSamples++; }
                    if (mountSamples > 0) mountCenter.x /= mountSamples;
                }
                int lastRect = -1;
                // Rows are clipped to the target height; each row is one pixel tall.
                int firstRow = Mathf.Max(0, Mathf.FloorToInt(yMin));
                int endRow = Mathf.Min(Mathf.CeilToInt(height),
                    Mathf.CeilToInt(yMax));
                for (int row = firstRow; row < endRow; row++)
                {
                    hits.Clear();
                    // Sampling at the row centre with a half-open edge test counts each crossing
                    // once and ignores horizontal edges.
                    float sample = row + 0.5f;
                    for (int i = 0; i < raster.Length; i++)
                    {
                        Vector2 a = raster[i], b = raster[(i + 1) % raster.Length];
                        if ((a.y <= sample && b.y > sample) ||
                            (b.y <= sample && a.y > sample))
                            hits.Add(a.x + (sample - a.y) * (b.x - a.x) / (b.y - a.y));
                    }
                    hits.Sort();
                    // An odd crossing count means a malformed polygon and throws.
                    Require((hits.Count & 1) == 0,
                        "Vector polygon intersection mismatch");
                    for (int i = 0; i < hits.Count; i += 2)
                    {
                        // A pixel column is filled when its centre lies in [left hit, right hit):
                        // hits 2.3 and 7.6 give columns 2 through 7.
                        float left = Mathf.Clamp(Mathf.Ceil(hits[i] - 0.5f),
                            0f, rasterWidth);
                        float right = Mathf.Clamp(Mathf.Ceil(hits[i + 1] - 0.5f),
                            0f, rasterWidth);
                        if (right <= left) continue;
                        // Only single-span rows merge, and only into the previous rect of this
                        // shape when it ends at this row with the same x and width, growing it by
                        // one row.
                        if (hits.Count == 2 && lastRect >= 0)
                        {
                            Primitive previous = primitives[lastRect];
                            if (previous.rect.x == left &&
                                previous.rect.width == right - left &&
                                previous.rect.yMax == row)
                            {
                                previous.rect.height += 1f;
                                primitives[lastRect] = previous;
                                continue;
                            }
                        }
                        lastRect = primitives.Count;
                        // The last row is trimmed when the target height is fractional.
                        primitives.Add(new Primitive {
                            rect = new Rect(left, row, right - left,
                                Mathf.Min(1f, height - row)), color = shape.color });
                        Require(primitives.Count <= 8192,
                            "Vector primitive capacity exceeded");
                    }
                }
            }

            var result = new Raster { primitives = primitives.ToArray(),
                width = rasterWidth, height = height, tip = mountCenter };
            BuildCount++;
            while (order.Count >= 32) cache.Remove(order.Dequeue());
            order.Enqueue(key);
            cache.Add(key, result);
            return result;
        }
    }
}
