using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The mobile VIP-aura campaign card, top to bottom inside its framed panel: the hero image
    /// (at its own aspect), the header (title and the "until" pill), three promise rows (badge
    /// icon and line), the three-stage progress (illustrated milestones when there is height
    /// for them, plain chamfered boxes otherwise), the primary button and the dismiss link, and
    /// the close button in the panel's top-right corner. Everything is measured in design
    /// units of `Unit` GUI units; the hero shrinks first when the screen is short, and is left
    /// out when it would be tiny.
    /// </summary>
    public static class AuraNewsMobileLayout11
    {
        public struct Layout
        {
            public float Unit, MinimumHit;
            public Rect Viewport, Panel, HeroImage, Header, Title, Evolve, Progress;
            public float TitleSize, BodySize;
            public Rect[] Icons, Promises, Milestones, StageArt, StageLabel;
            public bool IllustratedProgress;
            public Rect Primary, Dismiss, Close, ClosePaint;
        }

        public static Layout Calculate(float vw, float vh, float ui, float density, float heroAspect)
        {
            var l = new Layout
            {
                Icons = new Rect[3], Promises = new Rect[3], Milestones = new Rect[3],
                StageArt = new Rect[3], StageLabel = new Rect[3]
            };
            float u = l.Unit = Mathf.Max(0.25f, density / Mathf.Max(0.01f, ui));
            l.MinimumHit = 44f * u;
            float margin = 8f * u;
            l.Viewport = Rect.MinMaxRect(margin, margin, Mathf.Max(margin, vw - margin), Mathf.Max(margin, vh - margin));
            heroAspect = heroAspect > 0.05f ? heroAspect : 1f;

            float pad = 16f * u, width = Mathf.Min(l.Viewport.width, 420f * u), inner = width - pad * 2f;
            float titleH = 34f * u, evolveH = 24f * u, promiseH = 26f * u, promiseGap = 4f * u;
            float plainH = 34f * u, illustratedH = 92f * u, buttonH = Mathf.Max(l.MinimumHit, 50f * u), gap = 10f * u;
            // Everything but the hero and the progress boxes.
            float fixedH = pad + gap + titleH + evolveH + gap + 3f * promiseH + 2f * promiseGap + gap
                           + gap + buttonH + 4f * u + l.MinimumHit + pad;
            float heroW = inner, heroH = heroW / heroAspect;
            l.IllustratedProgress = fixedH + illustratedH + heroH * 0.6f <= l.Viewport.height;
            float progressH = l.IllustratedProgress ? illustratedH : plainH;
            // The hero gives up height (keeping its aspect) until the card fits the screen.
            float room = l.Viewport.height - fixedH - progressH;
            if (heroH > room) { heroH = Mathf.Max(0f, room); heroW = heroH * heroAspect; }
            // A hero squeezed below 48 units is left out with its gap.
            if (heroH < 48f * u) { heroH = 0f; heroW = 0f; fixedH -= gap; }
            float height = fixedH + progressH + heroH;
            l.Panel = new Rect(Mathf.Round(l.Viewport.center.x - width / 2f), Mathf.Round(l.Viewport.center.y - height / 2f), width, height);

            float x = l.Panel.x + pad, y = l.Panel.y + pad;
            l.HeroImage = new Rect(l.Panel.center.x - heroW / 2f, y, heroW, heroH);
            if (heroH > 0f) y = l.HeroImage.yMax + gap;
            l.TitleSize = (inner < 300f * u ? 24f : 28f) * u;
            l.BodySize = 15f * u;
            l.Title = new Rect(x, y, inner, titleH);
            l.Evolve = new Rect(l.Panel.center.x - Mathf.Min(inner, 200f * u) / 2f, l.Title.yMax, Mathf.Min(inner, 200f * u), evolveH);
            l.Header = Rect.MinMaxRect(x, l.Title.y, x + inner, l.Evolve.yMax);
            y = l.Header.yMax + gap;
            for (int i = 0; i < 3; i++)
            {
                float ry = y + i * (promiseH + promiseGap);
                l.Icons[i] = new Rect(x, ry, promiseH, promiseH);
                l.Promises[i] = Rect.MinMaxRect(x + promiseH + 8f * u, ry, x + inner, ry + promiseH);
            }
            y = l.Promises[2].yMax + gap;
            l.Progress = new Rect(x, y, inner, progressH);
            float arrow = 10f * u, boxW = (inner - arrow * 2f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                Rect m = new Rect(x + i * (boxW + arrow), y, boxW, progressH);
                l.Milestones[i] = m;
                // The stage label is the bottom strip (23 units) of an illustrated milestone, the
                // whole box otherwise; the art sits above the strip.
                l.StageLabel[i] = l.IllustratedProgress ? new Rect(m.x + u, m.yMax - 24f * u, m.width - 2f * u, 23f * u) : m;
                l.StageArt[i] = l.IllustratedProgress ? Rect.MinMaxRect(m.x + 4f * u, m.y + 4f * u, m.xMax - 4f * u, l.StageLabel[i].y - 2f * u)
                                                      : new Rect(m.x, m.y, 0f, 0f);
            }
            y = l.Progress.yMax + gap + gap;
            l.Primary = new Rect(x, y, inner, buttonH);
            l.Dismiss = new Rect(l.Panel.center.x - Mathf.Min(inner, 200f * u) / 2f, l.Primary.yMax + 4f * u, Mathf.Min(inner, 200f * u), l.MinimumHit);
            float closeSide = 30f * u;
            l.ClosePaint = new Rect(l.Panel.xMax - 8f * u - closeSide, l.Panel.y + 8f * u, closeSide, closeSide);
            float hit = Mathf.Max(l.MinimumHit, closeSide);
            l.Close = new Rect(l.ClosePaint.center.x - hit / 2f, l.ClosePaint.center.y - hit / 2f, hit, hit);
            return l;
        }
    }
}
