/*
 * Computes the usable screen rectangle and the camera-cutout rectangle in top-left pixel
 * coordinates. The result comes from the screen size, the safe area and the reported cutouts, or
 * from a built-in simulated layout. Every getter goes through Refresh, which works at most once
 * per frame and recomputes only when size, orientation or safe area changed. Fixed insets and
 * guessed cutout sizes are scaled by pt, taken from the screen's short side.
 */
using UnityEngine;

namespace Jalsafen {
    // Usable screen rectangle (top-left origin) clear of a notch or camera
    // island, plus the island's own rectangle.
    public static class SafeFrame {
        static Rect frame, island;
        static int side;               // 0 none, 1 top, 2 left, 3 right
        static bool dynamicIsland;
        static ScreenOrientation orient;
        static Rect lastSafe;
        static Vector2 rawCut;
        /// <summary>
        /// -1 forces the first Refresh to compute, since no real size matches it.
        /// </summary>
        static int w = -1, h = -1;
        /// <summary>
        /// -1 means not read yet; ReadSim runs once and the result is cached.
        /// </summary>
        static int sim = -1;
        static float pt = 1f;
        static int checkedFrame = -1;

        public static Rect Frame { get { Refresh(); return frame; } }
        public static Rect Island { get { Refresh(); return island; } }
        public static int Side { get { Refresh(); return side; } }
        public static bool HasIsland => Side != 0;
        public static bool Dynamic { get { Refresh(); return dynamicIsland; } }
        public static float Pt { get { Refresh(); return pt; } }
        public static bool Simulated { get { Refresh(); return sim != 0; } }

        static void Refresh() {
            // Same frame and something already computed: reuse the cached values.
            if (Time.frameCount == checkedFrame && w >= 0) return;
            checkedFrame = Time.frameCount;
            if (sim < 0) sim = ReadSim();
            // In simulation the real safe area is ignored, so it cannot trigger recomputation.
            Rect safe = sim == 0 ? Screen.safeArea : default;
            var orientation = Screen.orientation;
            if (Screen.width == w && Screen.height == h && orientation == orient && safe == lastSafe) return;
            w = Screen.width; h = Screen.height; orient = orientation; lastSafe = safe;
            frame = new Rect(0f, 0f, w, h);
            island = default; side = 0; dynamicIsland = false; pt = 1f;
            // Without simulation, only the iPhone player goes on; elsewhere the frame is the full
            // screen with no island.
            if (sim == 0 && Application.platform != RuntimePlatform.IPhonePlayer) return;

            bool landscape = w > h;
            float shortSide = Mathf.Min(w, h), longSide = Mathf.Max(w, h);
            // Example: a short side of 1179 gives pt = 3.
            pt = shortSide / 393f;
            float left, right, top, bottom;
            if (sim != 0) {
                // sim 1 lays out portrait, any other value landscape.
                landscape = sim != 1;
                left = right = landscape ? 59f * pt : 0f;
                top = landscape ? 0f : 59f * pt;
                bottom = (landscape ? 21 : 34) * pt;
            } else {
                left = safe.xMin;
                right = w - safe.xMax;
                bottom = safe.yMin;
                // The safe area is measured from the bottom, so the top inset is h − yMax.
                top = h - safe.yMax;
            }

            // Cutout size as long x short edge
            float cutLong = 0f, cutShort = 0f;
            if (sim != 0) { cutLong = 0.318f * shortSide; cutShort = 0.057f * longSide; }
            else foreach (Rect cut in Screen.cutouts)
                if (cut.width * cut.height > cutLong * cutShort) {
                    cutLong = Mathf.Max(cut.width, cut.height);
                    cutShort = Mathf.Min(cut.width, cut.height);
                }
            rawCut = new Vector2(cutLong, cutShort);
            float native = Mathf.Max(Display.main.systemWidth, Display.main.systemHeight);
            if (sim == 0 && cutShort > 0f && native > 0f) {
                // Cutouts are rescaled from the display's native resolution to the current screen;
                // a native long side of 2556 on a 1278 screen halves them.
                cutLong *= longSide / native;
                cutShort *= longSide / native;
            }

            // Landscape uses the deeper side inset, portrait the top inset.
            float inset = landscape ? Mathf.Max(left, right) : top;
            if (cutShort <= 0f) {
                // No reported cutout: guess one from the inset depth
                if (inset < 30f * pt) return;
                bool deep = inset >= 54f * pt;
                cutLong = (deep ? 125f : 190f) * pt;
                cutShort = (deep ? 48.5f : 31f) * pt;
            }
            // Example: pt 3, long side 2556 and cutShort 145.5 give 0.057 ≥ 0.049, so it is an
            // island with gap ≈ 33.9 and depth ≈ 111.6.
            dynamicIsland = cutShort / longSide >= 0.049f;
            float gap = dynamicIsland ? cutShort * 0.233f : 0f;
            float depth = cutShort - gap;
            if (landscape) {
                side = sim != 0 ? (sim == 3 ? 3 : 2) : (orientation == ScreenOrientation.LandscapeRight ? 3 : 2);
                // Centred along the long edge, inset from the side edge by gap.
                island = new Rect(side == 2 ? gap : w - gap - depth, h / 2f - cutLong / 2f, depth, cutLong);
                // The cutout side clears the inset or the cutout plus 6 pt; the far side keeps at
                // least 34% of the inset or 16 pt.
                float near = Mathf.Max(inset, cutShort + 6f * pt);
                float far = Mathf.Max(inset * 0.34f, 16f * pt);
                left = side == 2 ? near : far;
                right = side == 3 ? near : far;
                top = Mathf.Max(top, 4f * pt);
            } else {
                side = 1;
                island = new Rect(w / 2f - cutLong / 2f, gap, cutLong, depth);
                // Portrait top clears the cutout plus 6 pt even when the safe area reports less.
                top = Mathf.Max(top, cutShort + 6f * pt);
            }
            // Only half the bottom inset is kept, in both orientations.
            bottom *= 0.5f;
            frame = new Rect(Mathf.Round(left), Mathf.Round(top), Mathf.Round(w - left - right), Mathf.Round(h - top - bottom));
        }

        public static string Describe() {
            Refresh();
            // rawCut holds cutout sizes before rescaling to screen pixels.
            return $"screen {w}x{h}  {orient}  safe {lastSafe}  cut {rawCut.x:0}x{rawCut.y:0}  side {side}{(dynamicIsland ? " island" : " notch")}  frame {frame}";
        }

        static int ReadSim() => 0;
    }
}
