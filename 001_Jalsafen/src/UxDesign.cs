using UnityEngine;

namespace Jalsafen
{
    /// <summary>Shared geometry and keyline tokens.</summary>
    public static class UxMetrics
    {
        /// <summary>Minimum hit size.</summary>
        public const float Touch = 44f;

        public const float BodyFloor = 13f;

        public const float TopBar = 48f;

        public const float Dock = 56f;

        /// <summary>Minimum side margin in reference units.</summary>
        public const float MinSide = 24f;

        public const float TopBarCompact = 44f;

        public const float DockCompact = 48f;

        public static float Unit => PauseDisplayMetrics.PixelRatio;

        /// <summary>The safe area intersected with SafeFrame, in top-left pixel coordinates; the whole screen when that leaves nothing.</summary>
        public static Rect SafePixels
        {
            get
            {
                var f = SafeFrame.Frame;
                var s = Screen.safeArea;
                // Screen.safeArea is bottom-left origin; flipping y with Screen.height - yMax puts
                // it in the same top-left space as SafeFrame.Frame. A zero-size safe area counts
                // as the whole screen.
                var z = s.width > 0f && s.height > 0f
                    ? new Rect(s.x, Screen.height - s.yMax, s.width, s.height)
                    : new Rect(0f, 0f, Screen.width, Screen.height);
                float xl = Mathf.Max(f.xMin, z.xMin), xr = Mathf.Min(f.xMax, z.xMax);
                float yt = Mathf.Max(f.yMin, z.yMin), yb = Mathf.Min(f.yMax, z.yMax);
                // Under one pixel of overlap in either axis counts as empty, so layout never
                // collapses to a sliver; the whole screen is used instead.
                if (xr - xl < 1f || yb - yt < 1f) return new Rect(0f, 0f, Screen.width, Screen.height);
                return Rect.MinMaxRect(xl, yt, xr, yb);
            }
        }

        /// <summary>The content band in reference units: the safe area, kept at least MinSide from the sides and `vertical` from
        /// top and bottom, snapped to whole pixels.</summary>
        public static Rect Content(float unit, float vertical)
        {
            var p = SafePixels;
            // W and H are the screen in reference units, so the MinSide and `vertical` insets are
            // measured from the real screen edges, not from the safe area.
            float W = Screen.width / unit, H = Screen.height / unit;
            float xl = Mathf.Max(p.xMin / unit, MinSide);
            float xr = Mathf.Min(p.xMax / unit, W - MinSide);
            float yt = Mathf.Max(p.yMin / unit, vertical);
            float yb = Mathf.Min(p.yMax / unit, H - vertical);
            // Each edge is snapped on its own, so width and height can differ from the unsnapped
            // band by up to one pixel.
            return Rect.MinMaxRect(Snap(xl, unit), Snap(yt, unit), Snap(xr, unit), Snap(yb, unit));
        }

        /// <summary>Rounds a reference-unit value to a whole number of pixels.</summary>
        public static float Snap(float css, float unit) => Mathf.Round(css * unit) / unit;

        /// <summary>
        /// Like Snap but never below one pixel, so hairlines do not vanish at low ratios; with unit
        /// 2, 0.2 becomes 0.5, not 0.
        /// </summary>
        public static float Px(float css, float unit) => Mathf.Max(1f, Mathf.Round(css * unit)) / unit;

        public static Rect Snap(Rect r, float unit)
        {
            float xl = Snap(r.xMin, unit), yt = Snap(r.yMin, unit);
            float xr = Snap(r.xMax, unit), yb = Snap(r.yMax, unit);
            return Rect.MinMaxRect(xl, yt, xr, yb);
        }

        /// <summary>`visual` inflated to the 44 floor, centred.</summary>
        public static Rect Hit(Rect visual)
        {
            // Only grows, never shrinks: a 30 by 60 visual gives a 44 by 60 hit rect on the same
            // centre.
            float w = Mathf.Max(visual.width, Touch), h = Mathf.Max(visual.height, Touch);
            return new Rect(visual.center.x - w / 2f, visual.center.y - h / 2f, w, h);
        }
    }

    /// <summary>The system's motion kit: durations, easings, and the reduce-motion setting.</summary>
    public static class UxMotion
    {
        public const float Open = 0.22f;
        public const float Close = 0.14f;
        public const float Tab = 0.12f;

        /// <summary>Panels enter from 0.98.</summary>
        public const float OpenScale = 0.98f;

        const string ReducePref = "ps_reduce_motion";
        static bool reduced;
        /// <summary>
        /// -99 makes the first read of Reduced hit PlayerPrefs at once.
        /// </summary>
        static float readAt = -99f;

        /// <summary>
        /// Resets the statics when domain reload is off, so a cached value never leaks between play
        /// sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            readAt = -99f;
            reduced = false;
        }

        /// <summary>The reduce-motion toggle's value, read at most once a second.</summary>
        public static bool Reduced
        {
            get
            {
                // The second test catches the clock running behind readAt, for example after a
                // restart of the unscaled clock, which would otherwise freeze the cache.
                if (Time.unscaledTime - readAt > 1f || readAt > Time.unscaledTime)
                {
                    readAt = Time.unscaledTime;
                    reduced = PlayerPrefs.GetInt(ReducePref, 0) != 0;
                }
                return reduced;
            }
        }

        public static void SetReduced(bool on)
        {
            PlayerPrefs.SetInt(ReducePref, on ? 1 : 0);
            PlayerPrefs.Save();
            // Forces the next Reduced read to re-fetch, so the new value takes effect at once
            // instead of up to a second later.
            readAt = -99f;
        }

        /// <summary>0..1 over `seconds` from `startedAt`, on the unscaled clock. Clamped, not looped.</summary>
        public static float Progress(float startedAt, float seconds)
        {
            // Zero or negative durations finish at once rather than dividing by zero.
            if (seconds <= 0f) return 1f;
            return Mathf.Clamp01((Time.unscaledTime - startedAt) / seconds);
        }

        /// <summary>
        /// Ease-out cubic: t 0.5 gives 0.875. Input is clamped, so overshooting callers stay in
        /// 0..1.
        /// </summary>
        public static float Decelerate(float t) { t = Mathf.Clamp01(t); float u = 1f - t; return 1f - u * u * u; }

        public static float Accelerate(float t) { t = Mathf.Clamp01(t); return t * t * t; }
    }
}
