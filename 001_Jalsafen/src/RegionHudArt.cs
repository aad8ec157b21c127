/*
 * Draws a region HUD. It loads a frame texture from Resources, fits it to a rect and lays
 * per-region tinted masks and level dividers over it, and it also draws status, star, skull and
 * coin icons. The masks and icons are made on first use by the nested Raster class, which fills
 * polygons and strokes on a 2x supersampled grid and downsamples them into a non-readable texture.
 * Every draw passes through Patch, which multiplies GUI.color by a tint, so these methods belong
 * inside OnGUI. Loaded assets, the palette and the generated textures are cached in static fields
 * until Reset clears them.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Hand-authored heraldic frame and status treatment for the Region HUD.</summary>
    public static partial class RegionHudArt
    {
        /// <summary>
        /// Resources path prefix shared by the frame and status loads in Resolve.
        /// </summary>
        private const string Root = "JalsafenArt/RegionHud/";
        /// <summary>
        /// Used by FrameAspect and FitFrame only while the frame texture is missing.
        /// </summary>
        private const float DefaultAspect = 3.9935205f;
        /// <summary>
        /// Crop rects are normalized with a top-left origin. UV flips them into texture coordinates
        /// before drawing.
        /// </summary>
        private static readonly Rect FrameCrop = new Rect(0.0461309523809524f, 0.206410256410256f, 0.917162698412698f, 0.5935897435897437f);
        private static readonly Rect StatusCrop = new Rect(0.0711132878151544f, 0.236057066525166f, 0.857773361269813f, 0.505836550849025f);
        private static readonly Color Violet = Art.Hex("ad65ed");
        private static readonly Color EmptyStar = Art.Hex("6d7893");
        private static readonly Color LevelDetail = Art.Hex("79849d");

        /// <summary>
        /// Frame and status come from Resources. The remaining textures are built here by Raster
        /// and are owned by this class.
        /// </summary>
        private static Texture2D frame, status, baseMask, accentMask, levelDetails, starOutline, starFilled, skull, coin;

        /// <summary>
        /// Both arrays are indexed by the (int) value of MapId. ResolvePalette fills them and
        /// DrawFrame clamps its index to 0..23.
        /// </summary>
        private static readonly Color[] bases = new Color[24];
        private static readonly Color[] accents = new Color[24];

        /// <summary>
        /// resolved guards the Resources loads and paletteReady guards the palette arrays. Mask and
        /// icon textures are instead rebuilt whenever their field is null or destroyed.
        /// </summary>
        private static bool resolved, paletteReady;

        /// <summary>
        /// Runs when play starts, so static caches from an earlier session are not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Loaded assets are only dropped, because Resources owns them. Generated textures are
            // destroyed through Release.
            status = null;
            frame = null; resolved = paletteReady = false;
            Release(ref baseMask); Release(ref accentMask); Release(ref levelDetails); Release(ref starOutline); Release(ref starFilled); Release(ref skull); Release(ref coin);
        }

        /// <summary>
        /// Object.Destroy cannot run in edit mode, so DestroyImmediate is used there. The field is
        /// nulled in both cases.
        /// </summary>
        private static void Release(ref Texture2D texture)
        {
            if (texture)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
                else UnityEngine.Object.DestroyImmediate(texture);
            }
            texture = null;
        }

        private static void Resolve()
        {
            // resolved is set even if a load returns null, so a missing asset is not looked up
            // again. The getters and draws then see null.
            if (resolved) return;
            frame = Resources.Load<Texture2D>(Root + "frame");
            status = Resources.Load<Texture2D>(Root + "status");
            resolved = true;
        }

        public static Texture2D FrameTexture { get { Resolve(); return frame; } }
        // The frame crop's width over its height in texels; DefaultAspect until the frame loads.
        public static float FrameAspect { get { Resolve(); return frame ? frame.width * FrameCrop.width / (frame.height * FrameCrop.height) : DefaultAspect; } }
        /// <summary>
        /// Turns a top-left normalized rect into bottom-left UVs. For example, y .2 with height .6
        /// gives yMax .8, so v is .2.
        /// </summary>
        private static Rect UV(Rect topLeft) { return new Rect(topLeft.x, 1f - topLeft.yMax, topLeft.width, topLeft.height); }

        /// <summary>
        /// Fits the frame's aspect inside bounds, anchored top-left, with the GUI matrix scale
        /// applied so the aspect is right on screen. With aspect 4, unit scale and bounds 400x80,
        /// width 400 first gives height 100. That exceeds 80, so height becomes 80 and width
        /// becomes 320.
        /// </summary>
        public static Rect FitFrame(Rect bounds)
        {
            // The scale is floored at .0001 so a zero or flipped matrix axis cannot divide by
            // zero.
            float scaleX = Mathf.Max(0.0001f, Mathf.Abs(GUI.matrix.m00)), scaleY = Mathf.Max(0.0001f, Mathf.Abs(GUI.matrix.m11));
            float width = bounds.width, height = width * scaleX / (FrameAspect * scaleY);
            if (height > bounds.height) { height = bounds.height; width = height * FrameAspect * scaleY / scaleX; }
            return new Rect(bounds.x, bounds.y, Mathf.Max(0, width), Mathf.Max(0, height));
        }

        /// <summary>
        /// Does nothing when the texture is missing or the rect is empty. GUI.color is restored
        /// afterwards so the tint does not leak into later draws.
        /// </summary>
        private static void Patch(Rect rect, Texture2D texture, Rect topLeft, Color tint)
        {
            if (!texture || rect.width <= 0 || rect.height <= 0) return;
            Color old = GUI.color; GUI.color = old * tint;
            GUI.DrawTextureWithTexCoords(rect, texture, UV(topLeft), true);
            GUI.color = old;
        }

        /// <summary>
        /// Returns the fitted rect, so callers can place contents inside it even when nothing was
        /// drawn.
        /// </summary>
        public static Rect DrawFrame(Rect bounds, MapId map)
        {
            Resolve();
            Rect rect = FitFrame(bounds);
            Patch(rect, frame, FrameCrop, Color.white);
            // Without the frame, no mask or divider is drawn over empty space.
            if (!frame) return rect;

            // The first region (Lumen Vale) gets no regional tint, only the frame and the level dividers.
            if (map != MapId.LumenVale)
            {
                ResolvePalette(); ResolveMasks();
                // The clamp keeps any out-of-range MapId inside the 24-entry palette.
                int index = Mathf.Clamp((int)map, 0, bases.Length - 1);
                // Each mask fills the whole fitted rect through UV 0..1, so mask coordinates are
                // relative to the fitted frame and not to the crop.
                Patch(rect, baseMask, new Rect(0, 0, 1, 1), bases[index]);
                Patch(rect, accentMask, new Rect(0, 0, 1, 1), accents[index]);
            }
            ResolveLevelDetails();
            Patch(rect, levelDetails, new Rect(0, 0, 1, 1), LevelDetail);
            return rect;
        }

        public static void DrawStatus(Rect rect, Color tint) { Resolve(); Patch(rect, status, StatusCrop, tint); }

        /// <summary>
        /// For each index 0..23, the accent is 22% of the way from meta.color to meta.color2. The
        /// base is that accent at alpha .045, a faint wash. The border is 70% of the way from
        /// Violet to the accent, at alpha .68.
        /// </summary>
        private static void ResolvePalette()
        {
            if (paletteReady) return;
            for (int i = 0; i < bases.Length; i++)
            {
                var meta = Regions.Meta((MapId)i);
                Color accent = Color.Lerp(meta.color, meta.color2, 0.22f);
                bases[i] = new Color(accent.r, accent.g, accent.b, 0.045f);
                Color border = Color.Lerp(Violet, accent, 0.7f); border.a = 0.68f;
                accents[i] = border;
            }
            paletteReady = true;
        }

        /// <summary>
        /// Coordinates are fractions of the 256x64 raster with y measured downward. Build flips the
        /// rows, so they match the top-left layout of the frame.
        /// </summary>
        private static void ResolveMasks()
        {
            if (!baseMask)
            {
                var r = new Raster(256, 64);
                r.NormalizedPolygon(new Vector2[] { new Vector2(.084f,.12f), new Vector2(.174f,.12f), new Vector2(.214f,.29f), new Vector2(.214f,.72f), new Vector2(.174f,.88f), new Vector2(.084f,.88f), new Vector2(.034f,.72f), new Vector2(.034f,.29f) });
                r.NormalizedRect(.285f,.14f,.47f,.39f);
                r.NormalizedRect(.285f,.69f,.47f,.16f);
                r.NormalizedRect(.825f,.225f,.145f,.245f);
                baseMask = r.Build("RegionHUD_NavyInsetMask");
            }
            if (!accentMask)
            {
                var r = new Raster(256, 64);
                r.NormalizedRect(.269f,.59f,.495f,.015f);
                r.NormalizedPolygon(new Vector2[] { new Vector2(.5145f,.579f), new Vector2(.5215f,.603f), new Vector2(.5145f,.627f), new Vector2(.5075f,.603f) });
                accentMask = r.Build("RegionHUD_AccentMask");
            }
        }

        /// <summary>
        /// Uses a 512x128 raster, finer than the masks, because the divider bars are only .006 of
        /// the height.
        /// </summary>
        private static void ResolveLevelDetails()
        {
            if (levelDetails) return;
            var raster = new Raster(512, 128);
            raster.NormalizedRect(.815f,.438f,.049f,.006f);
            raster.NormalizedRect(.909f,.438f,.060f,.006f);
            DetailDiamond(raster, .872f,.441f,.006f,.024f);
            DetailDiamond(raster, .888f,.441f,.014f,.052f);
            DetailDiamond(raster, .904f,.441f,.006f,.024f);
            levelDetails = raster.Build("RegionHUD_LevelDivider");
        }

        /// <summary>
        /// Fills a diamond and then erases a concentric one at 22% of its size, leaving a ring.
        /// With width .014 and height .052, the outer tips sit at y ±.026 and the hole tips at
        /// ±.01144.
        /// </summary>
        private static void DetailDiamond(Raster mask, float x, float y, float width, float height)
        {
            mask.NormalizedPolygon(new Vector2[] { new Vector2(x,y-height*.5f), new Vector2(x+width*.5f,y), new Vector2(x,y+height*.5f), new Vector2(x-width*.5f,y) });
            // erase writes alpha 0, so this cuts into the filled diamond instead of painting over
            // it.
            mask.NormalizedPolygon(new Vector2[] { new Vector2(x,y-height*.22f), new Vector2(x+width*.22f,y), new Vector2(x,y+height*.22f), new Vector2(x-width*.22f,y) }, 255, true);
        }

        /// <summary>
        /// The filled and outline stars are built and cached separately, on first request.
        /// </summary>
        public static void DrawStar(Rect rect, bool filled, Color tint)
        {
            if (filled && !starFilled) starFilled = BuildStar(true);
            if (!filled && !starOutline) starOutline = BuildStar(false);
            // Empty stars are 12% of the way from EmptyStar toward the tint but keep the tint's
            // alpha, so they fade together with filled ones.
            if (!filled) { Color empty = Color.Lerp(EmptyStar, tint, .12f); empty.a = tint.a; tint = empty; }
            Patch(rect, filled ? starFilled : starOutline, new Rect(0,0,1,1), tint);
        }

        /// <summary>
        /// Splits the rect into five equal slots and centers one square star in each. With width
        /// 100 and height 30, slot is 20 and size is min(30, 19.2), so star 0 starts at x + .4.
        /// </summary>
        public static void DrawStars(Rect rect, int filled, Color tint)
        {
            // Values below 0 or above 5 become all-empty or all-filled.
            filled = Mathf.Clamp(filled, 0, 5);
            float slot = rect.width / 5f, size = Mathf.Min(rect.height, slot * .96f);
            for (int i = 0; i < 5; i++) DrawStar(new Rect(rect.x + slot * (i + .5f) - size * .5f, rect.center.y - size * .5f, size, size), i < filled, tint);
        }

        public static void DrawSkull(Rect rect, Color tint)
        {
            if (!skull)
            {
                // Pixel coordinates on a 64x64 grid, y down. Later shapes overwrite earlier ones,
                // so the shaded fills and erased cutouts depend on this order.
                var raster = new Raster(64, 64);
                raster.Polygon(new[] { new Vector2(17,7), new Vector2(47,7), new Vector2(56,16), new Vector2(56,38), new Vector2(47,45), new Vector2(47,56), new Vector2(17,56), new Vector2(17,45), new Vector2(8,38), new Vector2(8,16) });
                raster.Polygon(new[] { new Vector2(8,16), new Vector2(17,7), new Vector2(17,43), new Vector2(8,38) }, 175);
                raster.Rect(17,45,30,11,220); raster.Rect(16,22,12,12,255,true); raster.Rect(36,22,12,12,255,true);
                raster.Polygon(new[] { new Vector2(32,35), new Vector2(37,43), new Vector2(27,43) }, 255, true);
                raster.Rect(23,49,4,8,255,true); raster.Rect(37,49,4,8,255,true);
                skull = raster.Build("RegionHUD_Skull");
            }
            Patch(rect, skull, new Rect(0,0,1,1), tint);
        }

        public static void DrawCoin(Rect rect, Color tint)
        {
            if (!coin)
            {
                var raster = new Raster(64, 64);
                // Two octagons with different shades form the rim. Shade is grayscale and the tint
                // multiplies it, so lower values draw darker.
                raster.Polygon(Octagon(32,32,28), 145); raster.Polygon(Octagon(32,32,24), 225);
                raster.Polygon(new[] { new Vector2(13,15), new Vector2(32,5), new Vector2(51,15), new Vector2(44,20), new Vector2(20,20) });
                raster.Polygon(new[] { new Vector2(13,49), new Vector2(32,59), new Vector2(51,49), new Vector2(44,44), new Vector2(20,44) }, 120);
                raster.Polygon(new[] { new Vector2(32,15), new Vector2(48,32), new Vector2(32,49), new Vector2(16,32) });
                raster.Polygon(new[] { new Vector2(32,22), new Vector2(41,32), new Vector2(32,42), new Vector2(23,32) }, 185);
                coin = raster.Build("RegionHUD_Coin");
            }
            Patch(rect, coin, new Rect(0,0,1,1), tint);
        }

        /// <summary>
        /// The first vertex is at 22.5 degrees, so the edges, not the corners, face the axes.
        /// </summary>
        private static Vector2[] Octagon(float x, float y, float radius)
        {
            var result = new Vector2[8];
            for (int i = 0; i < result.Length; i++) { float angle = i * Mathf.PI / 4f + Mathf.PI / 8f; result[i] = new Vector2(x + Mathf.Cos(angle) * radius, y + Mathf.Sin(angle) * radius); }
            return result;
        }

        /// <summary>
        /// Ten points alternate between radius 29 and 12, starting at -90 degrees. With y down, the
        /// first tip is at (32,3), the top of the final texture. The outline joins consecutive
        /// points with 3.6-wide strokes, and the modulo closes the loop.
        /// </summary>
        private static Texture2D BuildStar(bool filled)
        {
            var raster = new Raster(64, 64);
            var points = new Vector2[10];
            for (int i = 0; i < points.Length; i++) { float angle = -Mathf.PI * .5f + i * Mathf.PI / 5f, radius = (i & 1) == 0 ? 29f : 12f; points[i] = new Vector2(32 + Mathf.Cos(angle) * radius, 32 + Mathf.Sin(angle) * radius); }
            if (filled) raster.Polygon(points);
            else for (int i = 0; i < points.Length; i++) raster.Stroke(points[i], points[(i + 1) % points.Length], 3.6f);
            return raster.Build(filled ? "RegionHUD_StarFilled" : "RegionHUD_StarOutline");
        }

        /// <summary>
        /// Keeps per-subpixel coverage (alpha) and grayscale value (shade) at AA times the output
        /// size in each axis.
        /// </summary>
        private sealed class Raster
        {
            /// <summary>
            /// Build reads exactly a 2x2 block per output pixel, so it assumes this value is 2.
            /// </summary>
            private const int AA = 2;
            private readonly int width, height, highWidth, highHeight;
            private readonly byte[] alpha, shade;

            public Raster(int width, int height)
            {
                this.width = width; this.height = height; highWidth = width * AA; highHeight = height * AA;
                alpha = new byte[highWidth * highHeight]; shade = new byte[alpha.Length];
            }

            /// <summary>
            /// Scales fractions of the output size into raster units. Polygon then samples at
            /// subpixel centers divided by AA.
            /// </summary>
            public void NormalizedRect(float x, float y, float w, float h) { Rect(x * width, y * height, w * width, h * height); }
            /// <summary>
            /// Scales the caller's array in place, so an array must not be passed twice.
            /// </summary>
            public void NormalizedPolygon(Vector2[] points, byte value = 255, bool erase = false)
            {
                for (int i = 0; i < points.Length; i++) points[i] = new Vector2(points[i].x * width, points[i].y * height);
                Polygon(points, value, erase);
            }
            public void Rect(float x, float y, float w, float h, byte value = 255, bool erase = false)
            { Polygon(new[] { new Vector2(x,y), new Vector2(x+w,y), new Vector2(x+w,y+h), new Vector2(x,y+h) }, value, erase); }

            /// <summary>
            /// Even-odd crossing test at every subpixel center, with no bounding box. Overlapping
            /// regions therefore toggle, and each covered subpixel is fully overwritten: alpha 0
            /// when erasing, otherwise 255 with the given shade.
            /// </summary>
            public void Polygon(Vector2[] points, byte value = 255, bool erase = false)
            {
                for (int py = 0; py < highHeight; py++)
                for (int px = 0; px < highWidth; px++)
                {
                    float x = (px + .5f) / AA, y = (py + .5f) / AA; bool inside = false;
                    for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
                    {
                        Vector2 a = points[i], b = points[j];
                        // The first clause keeps horizontal edges out, which also keeps the
                        // division away from a zero denominator.
                        if ((a.y > y) != (b.y > y) && x < (b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                    }
                    if (!inside) continue;
                    int index = py * highWidth + px; alpha[index] = erase ? (byte)0 : (byte)255; shade[index] = value;
                }
            }

            /// <summary>
            /// Marks each subpixel within thickness/2 of the segment, forming a capsule shape. Work
            /// is limited to the segment's clamped bounding box.
            /// </summary>
            public void Stroke(Vector2 from, Vector2 to, float thickness)
            {
                // length holds the squared length, floored so a zero-length segment still projects
                // to its start point.
                Vector2 delta = to - from; float length = Mathf.Max(.0001f, delta.sqrMagnitude), radius = thickness * .5f;
                int minX = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(from.x, to.x) - radius) * AA)), maxX = Mathf.Min(highWidth - 1, Mathf.CeilToInt((Mathf.Max(from.x, to.x) + radius) * AA));
                int minY = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(from.y, to.y) - radius) * AA)), maxY = Mathf.Min(highHeight - 1, Mathf.CeilToInt((Mathf.Max(from.y, to.y) + radius) * AA));
                for (int py = minY; py <= maxY; py++) for (int px = minX; px <= maxX; px++)
                {
                    Vector2 p = new Vector2((px + .5f) / AA, (py + .5f) / AA), projection = from + delta * Mathf.Clamp01(Vector2.Dot(p - from, delta) / length);
                    if ((p - projection).sqrMagnitude <= radius * radius) { int index = py * highWidth + px; alpha[index] = shade[index] = 255; }
                }
            }

            /// <summary>
            /// Averages each 2x2 block. Alpha is the mean coverage rounded to nearest, and gray is
            /// the shade weighted by alpha. A fully empty block gets gray 255, which is invisible
            /// at alpha 0.
            /// </summary>
            public Texture2D Build(string name)
            {
                var colors = new Color32[width * height];
                for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                {
                    int source = (y * AA) * highWidth + x * AA;
                    int coverage = alpha[source] + alpha[source + 1] + alpha[source + highWidth] + alpha[source + highWidth + 1];
                    int gray = shade[source] * alpha[source] + shade[source + 1] * alpha[source + 1] + shade[source + highWidth] * alpha[source + highWidth] + shade[source + highWidth + 1] * alpha[source + highWidth + 1];
                    byte g = coverage > 0 ? (byte)(gray / coverage) : (byte)255;
                    // Rows are written bottom-up because texture row 0 is the bottom, while raster
                    // y runs downward.
                    colors[(height - 1 - y) * width + x] = new Color32(g, g, g, (byte)((coverage + AA * AA / 2) / (AA * AA)));
                }
                Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false) { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                // Passing true releases the CPU copy, so the pixels cannot be read back later.
                texture.SetPixels32(colors); texture.Apply(false, true); return texture;
            }
        }
    }
}
