using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The desktop VIP-aura campaign banner: the 1536x1024 artwork fitted into the screen, the
    /// buttons painted into it (primary, dismiss, close) mapped to the screen, and, when the
    /// artwork is shown below its own resolution, zoom buttons. Zoomed, the artwork fills the
    /// viewport at `zoom`, can be panned within its edges, and native sticky buttons stand in
    /// for the painted ones that may be off screen.
    /// </summary>
    public static class AuraNewsLayout11
    {
        public const float ArtWidth = 1536f, ArtHeight = 1024f;

        // The painted buttons, as fractions of the artwork measured from its top-left corner.
        static readonly Rect PaintedPrimary = new Rect(0.555f, 0.805f, 0.225f, 0.09f);
        static readonly Rect PaintedDismiss = new Rect(0.795f, 0.805f, 0.15f, 0.09f);
        static readonly Rect PaintedClose = new Rect(0.925f, 0.03f, 0.05f, 0.075f);

        public struct Layout
        {
            /// <summary>GUI units per design unit: one physical point at the device density.</summary>
            public float Unit;
            /// <summary>The smallest touch target, 44 design units.</summary>
            public float MinimumHit;
            /// <summary>The screen area the artwork occupies.</summary>
            public Rect Viewport;
            /// <summary>Where the artwork is drawn (the viewport) and which part of it is shown.</summary>
            public Rect Visible, SourceUv;
            public float Zoom;
            public bool Zoomed, ShowZoom;
            /// <summary>The pan clamped so the zoomed artwork always covers the viewport.</summary>
            public Vector2 Pan;
            public Rect Primary, Dismiss, Close;
            public Rect StickyPrimary, StickyDismiss, StickyClose;
            public Rect ZoomIn, ZoomOut;
        }

        public static Layout Calculate(float vw, float vh, float ui, float density, float zoom, Vector2 pan, bool compact)
        {
            var l = new Layout();
            l.Unit = Mathf.Max(0.25f, density / Mathf.Max(0.01f, ui));
            l.MinimumHit = 44f * l.Unit;
            float margin = (compact ? 8f : 24f) * l.Unit;
            float availW = Mathf.Max(1f, vw - margin * 2f), availH = Mathf.Max(1f, vh - margin * 2f);
            // Contain: the whole artwork fits, its aspect kept.
            float scale = Mathf.Min(availW / ArtWidth, availH / ArtHeight);
            float w = ArtWidth * scale, h = ArtHeight * scale;
            l.Viewport = new Rect(Mathf.Round((vw - w) / 2f), Mathf.Round((vh - h) / 2f), Mathf.Round(w), Mathf.Round(h));
            l.Visible = l.Viewport;
            // Zoom helps only when the artwork is shown smaller than its own pixels.
            l.ShowZoom = l.Viewport.width * ui < ArtWidth;
            l.Zoom = l.ShowZoom ? Mathf.Clamp(zoom, 1f, 3.5f) : 1f;
            l.Zoomed = l.Zoom > 1.01f;

            // Pan moves the zoomed image; it may not uncover the viewport.
            float maxX = (l.Zoom - 1f) * l.Viewport.width * 0.5f, maxY = (l.Zoom - 1f) * l.Viewport.height * 0.5f;
            l.Pan = new Vector2(Mathf.Clamp(pan.x, -maxX, maxX), Mathf.Clamp(pan.y, -maxY, maxY));
            float shown = 1f / l.Zoom;
            float left = 0.5f - shown * 0.5f - l.Pan.x / (l.Viewport.width * l.Zoom);
            float top = 0.5f - shown * 0.5f - l.Pan.y / (l.Viewport.height * l.Zoom);
            // Texture v runs upward, so the top of the shown part is at 1 - top.
            l.SourceUv = new Rect(left, 1f - top - shown, shown, shown);

            l.Primary = Target(l, PaintedPrimary, left, top, shown);
            l.Dismiss = Target(l, PaintedDismiss, left, top, shown);
            l.Close = Target(l, PaintedClose, left, top, shown);

            float gap = 8f * l.Unit, bh = l.MinimumHit, bw = Mathf.Min(220f * l.Unit, (l.Viewport.width - gap * 3f) / 2f);
            float by = l.Viewport.yMax - gap - bh;
            l.StickyDismiss = new Rect(l.Viewport.xMax - gap - bw, by, bw, bh);
            l.StickyPrimary = new Rect(l.StickyDismiss.x - gap - bw, by, bw, bh);
            l.StickyClose = new Rect(l.Viewport.xMax - gap - bh, l.Viewport.y + gap, bh, bh);
            l.ZoomIn = new Rect(l.Viewport.x + gap, by, bh, bh);
            l.ZoomOut = new Rect(l.ZoomIn.xMax + gap, by, bh, bh);
            return l;
        }

        /// <summary>A painted button on screen, grown to the minimum touch target around its centre.</summary>
        static Rect Target(Layout l, Rect painted, float left, float top, float shown)
        {
            Rect v = l.Viewport;
            float x0 = v.x + (painted.x - left) / shown * v.width, y0 = v.y + (painted.y - top) / shown * v.height;
            float w = painted.width / shown * v.width, h = painted.height / shown * v.height;
            Vector2 c = new Vector2(x0 + w / 2f, y0 + h / 2f);
            w = Mathf.Max(w, l.MinimumHit); h = Mathf.Max(h, l.MinimumHit);
            return new Rect(c.x - w / 2f, c.y - h / 2f, w, h);
        }
    }
}
