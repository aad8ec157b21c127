using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The Awakened class offer popup: a key-art side and a parchment surface holding the
    /// kicker, title, tagline, copy, the permanent-unlock badge, the price with its original
    /// price and VIP offer tag, the buy button, the terms line and the close button. Compact
    /// (narrow or short) screens fill the screen; portrait ones put the art on top, others on the left.
    /// </summary>
    public struct AwakenedCommerceLayout24
    {
        public bool compact;
        public Rect panel, art, surface, close;
        public Rect kicker, title, tagline, copy, badge, price, originalPrice, vip, buy, terms;

        public static AwakenedCommerceLayout24 Compute(float vw, float vh)
        {
            var l = new AwakenedCommerceLayout24 { compact = vw < 900f || vh < 560f };
            bool c = l.compact;
            if (c)
            {
                float margin = 12f;
                l.panel = new Rect(margin, margin, Mathf.Max(0f, vw - margin * 2f), Mathf.Max(0f, vh - margin * 2f));
            }
            else
            {
                float w = Mathf.Min(vw - 80f, 1180f), h = Mathf.Min(vh - 80f, w * 0.56f);
                l.panel = new Rect(Mathf.Round((vw - w) / 2f), Mathf.Round((vh - h) / 2f), w, h);
            }
            if (c && vh > vw)
            {
                // Portrait: the art takes the top third.
                l.art = new Rect(l.panel.x, l.panel.y, l.panel.width, Mathf.Round(l.panel.height * 0.34f));
                l.surface = Rect.MinMaxRect(l.panel.x, l.art.yMax, l.panel.xMax, l.panel.yMax);
            }
            else
            {
                l.art = new Rect(l.panel.x, l.panel.y, Mathf.Round(l.panel.width * (c ? 0.4f : 0.48f)), l.panel.height);
                l.surface = Rect.MinMaxRect(l.art.xMax, l.panel.y, l.panel.xMax, l.panel.yMax);
            }
            float hit = 44f;
            l.close = new Rect(l.panel.xMax - hit - 8f, l.panel.y + 8f, hit, hit);

            // The surface stacks its rows from the top and anchors the buy row and terms to its
            // bottom; the copy takes what is left between them.
            float pad = c ? 16f : 32f, gap = c ? 6f : 10f;
            float x = l.surface.x + pad, w2 = Mathf.Max(0f, l.surface.width - pad * 2f), y = l.surface.y + pad;
            // On the wide layout the first rows keep clear of the close button.
            float headW = c ? w2 - hit : w2 - Mathf.Max(0f, hit + 8f - pad);
            l.kicker = new Rect(x, y, headW, c ? 20f : 30f); y = l.kicker.yMax + gap * 0.5f;
            l.title = new Rect(x, y, headW, c ? 36f : 64f); y = l.title.yMax + gap * 0.5f;
            l.tagline = new Rect(x, y, w2, c ? 20f : 32f); y = l.tagline.yMax + gap;

            float termsH = c ? 20f : 26f, buyH = c ? 48f : 64f;
            l.terms = new Rect(x, l.surface.yMax - pad - termsH, w2, termsH);
            l.buy = new Rect(x, l.terms.y - gap * 0.5f - buyH, w2, buyH);
            float priceH = c ? 48f : 72f, priceW = c ? 150f : 220f, vipW = c ? 100f : 130f;
            l.price = new Rect(x, l.buy.y - gap - priceH, Mathf.Min(priceW, w2), priceH);
            l.originalPrice = new Rect(l.price.x, l.price.yMax - 22f, l.price.width, 20f);
            l.vip = new Rect(Mathf.Min(l.price.xMax + gap, x + w2 - vipW), l.price.y + (priceH - (c ? 36f : 44f)) / 2f,
                Mathf.Min(vipW, Mathf.Max(0f, w2 - l.price.width - gap)), c ? 36f : 44f);
            float badgeH = c ? 26f : 40f;
            l.badge = new Rect(x, l.price.y - gap - badgeH, Mathf.Min(c ? 170f : 300f, w2), badgeH);
            l.copy = Rect.MinMaxRect(x, y, x + w2, Mathf.Max(y, l.badge.y - gap));
            return l;
        }
    }
}
