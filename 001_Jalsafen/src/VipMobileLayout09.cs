using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The rectangles of the mobile VIP store for one screen size: the header (logo, title,
    /// rule, close), the five-cell dock at the bottom, the hero column (hidden when Narrow) with
    /// its energy strip and aura plaque, and the right column with the four plan cards and the
    /// detail card (title with its rules, perks, the finance row of crown, price and terms, and
    /// the primary and secondary buttons). FullFinance is set by the caller once it knows the
    /// price and terms fit; the detail rows are placed by it.
    /// </summary>
    public sealed class VipMobileLayout09
    {
        const float Hit = 44f;

        public readonly bool Narrow, Small, Condensed, CanFullFinance;
        /// <summary>The detail card shows perks and the one-row finance block (price | terms).</summary>
        public bool FullFinance;

        public readonly Rect Header, Logo, HeaderTitle, HeaderRule, ClosePaint, CloseHit;
        public readonly Rect Dock, Hero, HeroEnergy, Plaque, PlaqueIcon, PlaqueTitle, PlaqueCopy;
        public readonly Rect Right, Detail, Title, PrimaryPaint, PrimaryHit, SecondaryPaint, SecondaryHit;

        readonly Rect[] plans = new Rect[4], dock = new Rect[5];
        readonly float detailPad, financeY, financeH, perksY;

        public VipMobileLayout09(float vw, float vh)
        {
            Small = vw < 420f || vh < 420f;
            Narrow = vw < 620f;
            float headerH = Small ? 40f : 48f, dockH = Small ? 48f : 56f;

            Header = new Rect(0f, 0f, vw, headerH);
            Logo = new Rect(12f, 6f, Small ? 96f : 128f, headerH - 12f);
            // The title sits between the two divider ornaments drawn 70 units either side of the
            // centre.
            HeaderTitle = new Rect(vw * 0.5f - 70f, 6f, 140f, 24f);
            HeaderRule = new Rect(0f, headerH - 1f, vw, 1f);
            float close = Small ? 30f : 36f;
            ClosePaint = new Rect(vw - 10f - close, (headerH - close) / 2f, close, close);
            CloseHit = Grow(ClosePaint);

            Dock = new Rect(0f, vh - dockH, vw, dockH);
            float cellW = vw / dock.Length;
            for (int i = 0; i < dock.Length; i++) dock[i] = new Rect(i * cellW, Dock.y, cellW, dockH);

            float m = Small ? 8f : 12f;
            Rect content = Rect.MinMaxRect(m, headerH + m, vw - m, Dock.y - m);
            if (Narrow) Hero = new Rect(content.x, content.y, 0f, 0f);
            else
            {
                float heroW = Mathf.Round(Mathf.Clamp(content.width * 0.38f, 220f, 360f));
                Hero = new Rect(content.x, content.y, heroW, content.height);
            }
            float plaqueH = Small ? 48f : 56f;
            Plaque = new Rect(Hero.x + 10f, Hero.yMax - 10f - plaqueH, Mathf.Max(0f, Hero.width - 20f), plaqueH);
            PlaqueIcon = new Rect(Plaque.x + 10f, Plaque.center.y - 12f, 24f, 24f);
            PlaqueTitle = new Rect(Plaque.x + 42f, Plaque.y + 6f, Mathf.Max(0f, Plaque.width - 52f), plaqueH * 0.42f);
            PlaqueCopy = new Rect(PlaqueTitle.x, PlaqueTitle.yMax, PlaqueTitle.width, plaqueH * 0.4f);
            HeroEnergy = new Rect(Plaque.x, Plaque.y - 8f - 34f, Plaque.width, 34f);

            Right = Narrow ? content : Rect.MinMaxRect(Hero.xMax + m, content.y, content.xMax, content.yMax);
            float p = 10f, gap = 6f;
            float planH = Small ? 48f : 58f;
            float planW = (Right.width - p * 2f - gap * 3f) / 4f;
            for (int i = 0; i < plans.Length; i++)
                plans[i] = new Rect(Right.x + p + i * (planW + gap), Right.y + p, planW, planH);
            Detail = Rect.MinMaxRect(Right.x + p, plans[0].yMax + gap + 2f, Right.xMax - p, Right.yMax - p);
            // A short detail card drops its title, rules and corner accents.
            Condensed = Detail.height < 200f;

            detailPad = Small ? 10f : 14f;
            float btnH = Small ? 40f : 46f, btnY = Detail.yMax - detailPad - btnH;
            float inner = Detail.width - detailPad * 2f;
            PrimaryPaint = new Rect(Detail.x + detailPad, btnY, Mathf.Round(inner * 0.62f), btnH);
            SecondaryPaint = Rect.MinMaxRect(PrimaryPaint.xMax + 8f, btnY, Detail.xMax - detailPad, btnY + btnH);
            PrimaryHit = Grow(PrimaryPaint);
            SecondaryHit = Grow(SecondaryPaint);

            Title = Condensed ? new Rect(Detail.x + 40f, Detail.y + 6f, Mathf.Max(0f, Detail.width - 80f), 0f)
                              : new Rect(Detail.x + 40f, Detail.y + 10f, Mathf.Max(0f, Detail.width - 80f), 22f);
            perksY = Title.yMax + 8f;
            financeH = 44f;
            financeY = PrimaryPaint.y - 10f - financeH;
            // The full block needs the perks row (40) between title and finance row, and a row
            // wide enough for the crown, a 149-unit price and 190-unit terms.
            CanFullFinance = !Condensed && financeY - perksY >= 40f
                && inner >= 28f + 8f + 149f + 16f + 190f;
        }

        static Rect Grow(Rect r)
        {
            float w = Mathf.Max(Hit, r.width), h = Mathf.Max(Hit, r.height);
            return new Rect(r.center.x - w / 2f, r.center.y - h / 2f, w, h);
        }

        public Rect PlanHit(int i) => plans[Mathf.Clamp(i, 0, plans.Length - 1)];
        /// <summary>The plan card as painted: its hit cell less two units each side.</summary>
        public Rect PlanPaint(int i) { Rect r = PlanHit(i); return new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f); }

        public Rect DockTarget(int i) => dock[Mathf.Clamp(i, 0, dock.Length - 1)];
        public Rect DockSelected(int i) { Rect r = DockTarget(i); return new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f); }
        /// <summary>Narrow docks stack the icon over its label; wider ones put it to the label's left.</summary>
        public Rect DockIcon(int i)
        {
            Rect r = DockTarget(i);
            float s = Small ? 16f : 18f;
            return Narrow ? new Rect(r.center.x - s / 2f, r.y + 6f, s, s) : new Rect(r.x + 10f, r.center.y - s / 2f, s, s);
        }
        public Rect DockLabel(int i)
        {
            Rect r = DockTarget(i), icon = DockIcon(i);
            return Narrow ? Rect.MinMaxRect(r.x + 2f, icon.yMax + 2f, r.xMax - 2f, r.yMax - 4f)
                          : Rect.MinMaxRect(icon.xMax + 6f, r.y, r.xMax - 6f, r.yMax);
        }
        /// <summary>The hairline between dock cells i and i + 1.</summary>
        public Rect DockDivider(int i) { Rect r = DockTarget(i); return new Rect(r.xMax, r.y + 10f, 1f, r.height - 20f); }

        /// <summary>The rule left (0) or right (1) of the detail title.</summary>
        public Rect TitleRule(int i) => i == 0
            ? Rect.MinMaxRect(Detail.x + detailPad, Title.center.y, Title.x - 6f, Title.center.y + 1f)
            : Rect.MinMaxRect(Title.xMax + 6f, Title.center.y, Detail.xMax - detailPad, Title.center.y + 1f);

        /// <summary>One of the three perk columns between the title and the finance row.</summary>
        public Rect Perk(int i)
        {
            float w = (Detail.width - detailPad * 2f) / 3f;
            return new Rect(Detail.x + detailPad + Mathf.Clamp(i, 0, 2) * w, perksY, w, Mathf.Max(0f, financeY - 8f - perksY));
        }

        public Rect FinanceTop => new Rect(Detail.x + detailPad, financeY - 4f, Detail.width - detailPad * 2f, 1f);
        public Rect FinanceBottom => new Rect(Detail.x + detailPad, financeY + financeH + 3f, Detail.width - detailPad * 2f, 1f);
        /// <summary>The hairlines of the finance row: 0 between crown and price, 1 between price and terms.</summary>
        public Rect FinanceDivider(int i)
        {
            float x = i == 0 ? Crown.xMax + 4f : Price.xMax + 8f;
            return new Rect(x, financeY + 4f, 1f, financeH - 8f);
        }

        /// <summary>The offer's crown (or gift, or skull) icon, at the left of the price.</summary>
        public Rect Crown => FullFinance
            ? new Rect(Detail.x + detailPad, financeY + (financeH - 28f) / 2f, 28f, 28f)
            : new Rect(Detail.x + detailPad, PriceRowY, 28f, 28f);

        float PriceRowY => Condensed ? Title.yMax + 2f : Title.yMax + 10f;

        public Rect Price => FullFinance
            ? new Rect(Crown.xMax + 8f, financeY, 149f, financeH)
            : Rect.MinMaxRect(Crown.xMax + 8f, PriceRowY - 2f, Detail.xMax - detailPad, PriceRowY + 32f);

        public Rect Terms => FullFinance
            ? Rect.MinMaxRect(Price.xMax + 16f, financeY + 2f, Detail.xMax - detailPad, financeY + 41f)
            : Rect.MinMaxRect(Detail.x + detailPad, Price.yMax + 4f, Detail.xMax - detailPad,
                Mathf.Min(Price.yMax + 43f, PrimaryPaint.y - 6f));
    }
}
