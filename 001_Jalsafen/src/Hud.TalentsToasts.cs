/*
 * Draws the talent-picking screen, records each pick, and draws the toast banners that announce
 * banners, zones and onboarding cinematics. The screen has a desk layout (six tier rows of three
 * cards each) and a touch layout (a tier rail plus a detail pane for the focused tier).
 * DrawTalents is the per-frame entry point and chooses the layout. Both layouts draw through
 * TalentCard, and a true return from TalentCard leads to PickTalent. Every control shares the
 * clicked flag and clears it when it handles a press, so one click is used at most once. For
 * toasts, ToastTop gives the base height, PairedToast and OtherToastUp decide when two toasts must
 * share the lane, and DrawToast renders each toast and returns its height. The file also draws the
 * VIP plan footer buttons and checks whether the touch layout editor may open.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Each button's action runs only if StripeVipPlanReview returns false for it. The
        /// &amp;&amp; short-circuits, so the review is asked only after a button reports a press.
        /// The refresh button receives !StoreCatalog.Loading, so it reflects whether a catalog load
        /// is in progress.
        /// </summary>
        void DrawVipPlanFooter(Rect refresh, Rect terms, Rect privacy)
        {
            if (VipPlanButton(refresh, "Refresh purchases", false, !StoreCatalog.Loading))
            {
                // StripeVipPlanReview returns false here, so this block always runs on a press: it
                // forces a catalog reload and, when signed in, refreshes the character list.
                if (!StripeVipPlanReview("refresh"))
                {
                    StoreCatalog.Load(true);
                    if (Online.SignedIn) Online.RefreshChars();
                }
            }
            if (VipPlanButton(terms, "Terms of use", false) && !StripeVipPlanReview("open-policy")) Online.OpenLink("https://game.example/terms/");
            if (VipPlanButton(privacy, "Privacy", false) && !StripeVipPlanReview("open-policy")) Online.OpenLink("https://game.example/privacy/");
        }

        /// <summary>
        /// Returns false for every action, so each caller goes ahead with its own action. The
        /// action string is not read.
        /// </summary>
        static bool StripeVipPlanReview(string action) => false;

        void OpenStripeVipPlans()
        {
            // Plan state is reset before switching to tab 5, so the tab always opens from the
            // reset state.
            ResetVipPlans();
            VipTab(5);
        }

        void VipStripePlansButton(Rect rect)
        {
            if (VipPlanButton(rect, "Buy VIP", true)) OpenStripeVipPlans();
        }

        /// <summary>
        /// Scans tiers 0 to 5 and returns the first tier the player's level has unlocked that still
        /// holds a negative (unchosen) entry. When nothing is pending it returns 0, which may
        /// already be chosen, so callers must check p.talents[result] &lt; 0. Example: tiers 0 to 2
        /// unlocked and talents {1,-1,-1,...} returns 1.
        /// </summary>
        static int FirstPendingTier(Player p)
        {
            for (int i = 0; i < 6; i++)
                if (p.level >= Talents.UnlockLevel[i] && p.talents[i] < 0) return i;
            return 0;
        }

        void PickTalent(Player p, int tier, int k)
        {
            // Tapping the card that is already chosen does nothing: no save and no sound.
            if (p.talents[tier] == k) return;
            // During combat the pick is refused with a red callout and a soft UI sound, and
            // nothing is changed.
            if (p.InCombat)
            {
                Callout(p.Pos + Vector3.up * EmoteLife, "NOT IN COMBAT", Art.Hex("ff7a6a"), 0.9f);
                Sfx.Play("ui", 0.3f, 0.08f);
                return;
            }
            // The talent and the tier colour are looked up only for feedback. At(tier, k) maps the
            // grid position to the id that Get resolves.
            var t = Talents.Get(Talents.At(tier, k));
            var c = Talents.TierColor[tier];
            p.talents[tier] = k;
            // Stats are recalculated right after the slot is written and before SaveChar runs.
            p.RecalcStats();
            Online.SaveChar();
            Sfx.Play("levelup", 0.4f, 0.08f);
            Fx.Glow(p.Pos + Vector3.up, c, 18, 0.7f, 1.6f, 0.12f, 1.2f);
            Callout(p.Pos + Vector3.up * EmoteLife, t.name.ToUpperInvariant(), c, 1f);
            // On touch, after a pick the focus moves to the next pending tier. Because
            // FirstPendingTier falls back to 0, the < 0 check keeps focus in place once every
            // unlocked tier has a choice.
            if (TouchControls.Active)
            {
                int next = FirstPendingTier(p);
                if (p.talents[next] < 0) talentFocus = next; // walk the column instead of snapping shut
            }
        }

        /// <summary>
        /// Runs each GUI frame while the screen is open and always returns true, except when the
        /// UxJr route returns its own result.
        /// </summary>
        bool DrawTalents(Player p)
        {
            // The disc and ring textures are built once, on the first draw, and then kept in
            // fields.
            if (discTex == null)
            {
                discTex = CircleTex(false);
                ringTex = CircleTex(true);
            }
            // talentWasOpen limits this setup to the first frame of an opening. The slide-in
            // animation restarts from 0 and the focus jumps to the first pending tier.
            if (!talentWasOpen)
            {
                talentWasOpen = true;
                talentOpenT = 0;
                talentFocus = FirstPendingTier(p);
            }
            // A held-over click becomes this frame's clicked flag exactly once, then the hold is
            // cleared.
            if (talentHeldClick)
            {
                clicked = true;
                talentHeldClick = false;
            }
            // The UxJr route takes over the whole draw, so the animation does not advance and
            // TalentNew is not cleared.
            if (UxJrRoute) return UxJrFromTalents(p);
            // Open progress moves at 5 per second, so it reaches 1 after 0.2 s. Ease is a cubic
            // ease-out: at progress 0.5, ease = 1 - 0.5³ = 0.875, and the backdrop alpha is 0.62 ×
            // 0.875.
            talentOpenT = Mathf.MoveTowards(talentOpenT, 1, GuiDt * 5f);
            float ease = 1 - Mathf.Pow(1 - talentOpenT, 3);
            Rect(new Rect(0, 0, VW, VH), new Color(0.01f, 0.01f, 0.03f, 0.62f * ease));
            if (TouchControls.Active) DrawTalentsPhone(p, ease);
            else DrawTalentsDesk(p, ease);
            TalentNew = false; // they have seen it
            return true;
        }

        // the sky the talent tree hangs in - a violet-to-ink gradient with a slow starfield behind it
        void TalentSky(Rect r, float ease)
        {
            // Uses twelve bands. Dividing by 11 makes the first band exactly skyTop and the last
            // exactly skyBottom. The +1 height overlaps neighbouring bands so fractional heights
            // leave no seams.
            for (int s = 0; s < 12; s++)
            {
                Color band = Color.Lerp(skyTop, skyBottom, s / 11f);
                band.a = 0.98f;
                Rect(new Rect(r.x, r.y + r.height * s / 12f, r.width, r.height / 12f + 1), band);
            }
            float tt = Time.unscaledTime;
            // Six faint clouds, one per tier colour, sit at 12%, 28% … 92% of the width. Even
            // tiers sit at 30% of the height and odd tiers at 72%, and all drift slowly. Four
            // discs are drawn from largest to smallest at alpha 0.012, so the overlap builds up
            // toward the centre.
            for (int t = 0; t < 6; t++)
            {
                Color dust = Talents.TierColor[t];
                float dx = r.x + r.width * (0.12f + 0.16f * t) + Mathf.Sin(tt * 0.05f + t) * 18;
                float dy = r.y + r.height * (t % 2 == 0 ? 0.3f : 0.72f) + Mathf.Cos(tt * 0.04f + t * 2) * 14;
                for (int h = 4; h >= 1; h--) Disc(new Vector2(dx, dy), r.height * 0.09f * h, new Color(dust.r, dust.g, dust.b, 0.012f * ease));
            }
            // pixel stars - cheap hash, no texture. The odd ones wink with a cross of rays.
            for (int i = 0; i < 90; i++)
            {
                // Each star's position is derived from its index alone, so a star lands in the
                // same spot every frame with no stored state.
                float sx = Mathf.Repeat(Mathf.Sin(i * 12.9898f) * 43758.5453f, 1f);
                float sy = Mathf.Repeat(Mathf.Sin(i * 78.233f) * 12543.17f, 1f);
                // The twinkle factor stays between 0.35 and 1. Its speed varies with i % 7, so
                // neighbouring stars are out of step.
                float tw = 0.35f + 0.65f * Mathf.Max(0, Mathf.Sin(tt * (0.6f + (i % 7) * 0.23f) + i));
                // Stars are inset 8 px from every edge and rounded to whole pixels so they stay
                // crisp.
                Vector2 p = new Vector2(Mathf.Round(r.x + 8 + sx * (r.width - 16)), Mathf.Round(r.y + 8 + sy * (r.height - 16)));
                // Every ninth star (i % 9 == 0) is brighter and gets a 7-pixel cross of rays.
                // Every fifth star is drawn 2×2. Index 0 and index 45 get both treatments.
                float o = (i % 9 == 0 ? 0.75f : 0.38f) * tw * ease;
                if (i % 9 == 0)
                {
                    Rect(new Rect(p.x - 3, p.y, 7, 1), new Color(0.9f, 0.88f, 1f, o * 0.7f));
                    Rect(new Rect(p.x, p.y - 3, 1, 7), new Color(0.9f, 0.88f, 1f, o * 0.7f));
                }
                Rect(new Rect(p.x, p.y, i % 5 == 0 ? 2 : 1, i % 5 == 0 ? 2 : 1), new Color(0.92f, 0.9f, 1f, o));
            }
        }

        // one sigil on the tree: an orb + a 7x7 rune per tier, gold-lit when it is yours
        void TalentNode(Vector2 c, float rad, int tier, bool open, bool pending)
        {
            Color tc = Talents.TierColor[tier];
            // A pending node breathes: breath runs from 0 to 1 with period 2π/4, about 1.57 s.
            // Otherwise it stays 0.
            float breath = pending ? (Mathf.Sin(Time.unscaledTime * 4) + 1) * 0.5f : 0;
            // Only unlocked nodes get a halo. Its three discs are drawn outermost first and grow
            // with breath.
            if (open)
                for (int h = 3; h >= 1; h--) Disc(c, rad + h * 4 + breath * 4, new Color(tc.r, tc.g, tc.b, 0.06f + breath * 0.05f));
            Disc(c, rad, open ? new Color(tc.r * 0.20f, tc.g * 0.20f, tc.b * 0.20f, 1).linear : railCard);
            Ring(c, rad, open ? Color.Lerp(tc, Color.white, breath * 0.5f) : new Color(tc.r * 0.35f, tc.g * 0.35f, tc.b * 0.35f, 1));
            // The rune cell size is rad/7 rounded, with a minimum of 2. The glyph is 7 cells wide,
            // so the 3.5-cell offset centres it. Example: rad 30 gives px 4, a 28 px rune, and an
            // offset of 14.
            float px = Mathf.Max(2f, Mathf.Round(rad / 7f));
            Glyph7(tierGlyph[tier], Mathf.Round(c.x - px * 3.5f), Mathf.Round(c.y - px * 3.5f), px,
                open ? tc : new Color(tc.r * 0.4f, tc.g * 0.4f, tc.b * 0.4f, 1));
        }

        // the thread between two nodes; lights up to #chosen
        void TalentThread(float x0, float x1, float y, float lit, Color tc, bool open)
        {
            // Dashes are placed every 6 px. Dashes left of lit are 6×2 in the tier colour; later
            // dashes are 3×1 and faint. When lit lies left of x0, nothing is lit.
            for (float x = x0; x < x1; x += 6)
            {
                bool on = x < lit;
                Rect(new Rect(Mathf.Round(x), Mathf.Round(y), on ? 6 : 3, on ? 2 : 1), on ? new Color(tc.r, tc.g, tc.b, 0.75f) : new Color(1, 1, 1, open ? 0.12f : 0.05f));
            }
            // The mote appears only when more than 8 px are lit. It loops over the lit span at 120
            // px per second.
            if (lit > x0 + 8)
            {
                float mote = x0 + Mathf.Repeat(Time.unscaledTime * 120, lit - x0); // a mote runs down the lit thread
                Disc(new Vector2(mote, y + 1), 4f, new Color(1, 1, 1, 0.75f));
            }
        }

        /// <summary>One talent card. Open = pickable; not-open = dimmed ghost. Returns true on pick.</summary>
        bool TalentCard(Rect c, int tier, int k, Player p, bool open, int nameSize, int descSize, bool big = false)
        {
            // Hover counts only on open cards, so locked cards can never report a pick. Returning
            // true leaves the actual pick to the caller, through PickTalent.
            var t = Talents.Get(Talents.At(tier, k));
            bool mine = p.talents[tier] == k;
            var tc = Talents.TierColor[tier];
            bool hover = open && c.Contains(mouse);
            if (mine)
                for (int h = 3; h >= 1; h--) Frame(new Rect(c.x - h * 2, c.y - h * 2, c.width + h * 4, c.height + h * 4), new Color(tc.r, tc.g, tc.b, 0.12f / h), 2);
            Rect(new Rect(c.x + 3, c.y + 4, c.width, c.height), new Color(0, 0, 0, 0.35f));
            var bg = new Color(tc.r * 0.22f, tc.g * 0.22f, tc.b * 0.22f, 1).linear; // per-card linear - the shelf isn't flat
            // Background priority is chosen first (tier tint), then hover (glassHover), then plain
            // glass.
            Rect(c, mine ? bg * new Color(1, 1, 1, 0.97f) : hover ? new Color(glassHover.r, glassHover.g, glassHover.b, 0.96f) : new Color(glass.r, glass.g, glass.b, 0.94f));
            Rect(new Rect(c.x, c.y, c.width, 1), new Color(1, 1, 1, mine ? 0.25f : 0.08f));
            Frame(c, mine ? tc : hover ? Color.Lerp(tc, Color.white, 0.25f) : open ? new Color(tc.r * 0.45f, tc.g * 0.45f, tc.b * 0.45f, 1) : Art.Hex("2c2740"), mine ? 2 : 1);
            float gx = c.x + 18, gy = c.y + 10 + nameSize * 0.6f;
            if (open) Gem(gx, gy, mine ? 7 : 5, mine ? tc : new Color(tc.r * 0.6f, tc.g * 0.6f, tc.b * 0.6f, 1));
            else
            {
                Rect(new Rect(gx - 4, gy - 1, 8, 6), Art.Hex("4d4660"));
                Frame(new Rect(gx - 3, gy - 6, 6, 6), Art.Hex("4d4660"));
            }
            // When the card is chosen, the name area loses 64 px so the ACTIVE chip drawn later
            // has room.
            Text(new Rect(c.x + 32, c.y + 8, c.width - 44 - (mine ? 64 : 0), nameSize + 8), t.name, nameSize, open ? (mine ? Color.white : Art.Hex("ece4f6")) : Art.Hex("6d6680"), TextAnchor.UpperLeft, true);
            // style is shared, so word wrap is enabled only for the description and switched off
            // again straight after.
            style.wordWrap = true;
            Text(new Rect(c.x + 14, c.y + nameSize + 18, c.width - 26, c.height - nameSize - 24), t.desc, descSize, open ? (mine ? Art.Hex("ddd4ec") : Art.Hex("b3aac6")) : Art.Hex("4d4660"), TextAnchor.UpperLeft, true);
            style.wordWrap = false;
            // Big cards taller than 150 px get the phone treatment and return early, so they never
            // draw the ACTIVE chip.
            if (big && c.height > 150)
            {
                // phone card: a faint rune watermark up by the stats and a roomy press target at the foot
                float rp = Mathf.Round(Mathf.Min(c.width, c.height - 120) / 20f);
                // The watermark size is min(width, height − 120)/20, rounded. Example: a 300×400
                // card gives min(300, 280)/20 = 14. The watermark is skipped below 3.
                if (rp >= 3) Glyph7(tierGlyph[tier], Mathf.Round(c.center.x - rp * 3.5f), Mathf.Round(c.yMax - 60 - rp * 7.5f), rp, new Color(tc.r, tc.g, tc.b, open ? (mine ? 0.16f : 0.06f) : 0.03f));
                var btn = new Rect(c.x + 10, c.yMax - 50, c.width - 20, 40);
                // The caption checks locked first, then active, then in combat, then CHOOSE.
                string cap = !open ? "LOCKED" : mine ? "ACTIVE" : p.InCombat ? "IN COMBAT" : "CHOOSE";
                var capC = !open ? Art.Hex("6d6680") : mine ? Color.Lerp(tc, Color.white, 0.35f) : p.InCombat ? Art.Hex("ff8a7a") : Color.white;
                var slab = mine ? new Color(tc.r * 0.35f, tc.g * 0.35f, tc.b * 0.35f, 1).linear : open && !p.InCombat ? new Color(tc.r * 0.16f, tc.g * 0.16f, tc.b * 0.16f, 1).linear : railCard;
                Rect(btn, slab);
                Frame(btn, open ? new Color(tc.r, tc.g, tc.b, mine ? 0.9f : 0.5f) : Art.Hex("2c2740"));
                PixelFont.Draw(btn.center.x, btn.y + 13, cap, 2f, capC, true, true, true);
                // The press is tested against the whole card, not only the button rect. Clearing
                // clicked stops later controls from reusing it.
                if (hover && clicked && clickButton == 0) { clicked = false; return true; }
                return false;
            }
            if (mine)
            {
                string cap = "ACTIVE";
                float cw = PixelFont.Width(cap, 1.6f) + 12;
                var chip = new Rect(c.xMax - cw - 8, c.y + 8, cw, 16);
                Rect(chip, new Color(tc.r * 0.35f, tc.g * 0.35f, tc.b * 0.35f, 1));
                PixelFont.Draw(chip.x + 6, chip.y + 4, cap, 1.6f, Color.Lerp(tc, Color.white, 0.4f), false, true, true);
            }
            if (hover && clicked && clickButton == 0) { clicked = false; return true; }
            return false;
        }

        /// <summary>
        /// Shrinks the pixel size in 0.1 steps until the text fits room or the size drops to about
        /// 1.2, then returns that size.
        /// </summary>
        static float FitPx(string s, float px, float room) { for (; px > 1.2f && PixelFont.Width(s, px) > room; px -= 0.1f) ; return px; }

        string TalentSummary(Player p, out Color c)
        {
            // With choices pending, it shows a lilac count such as "1 CHOICE WAITING". Otherwise
            // it shows the unlocked-tier count over 6 in green, for example "4 / 6 CHOSEN".
            int chosen = Talents.UnlockedTiers(p.level), pending = PendingTalents(p);
            c = pending > 0 ? Art.Hex("e0c8ff") : Art.Hex("8affc0");
            return pending > 0 ? pending + (pending == 1 ? " CHOICE WAITING" : " CHOICES WAITING") : chosen + " / " + 6 + " CHOSEN";
        }

        void DrawTalentsDesk(Player p, float ease)
        {
            // The board is a centred 1140×800 panel that slides up 24 px as ease goes from 0 to 1.
            var board = new Rect(Mathf.Round(VW / 2 - 570), Mathf.Round(VH / 2 - 400 + 6 + (1 - ease) * 24), 1140, 800);
            TalentSky(board, ease);
            MhFrame(board, true);
            FancyText(board.center.x, board.y + 26, "TALENT CONSTELLATION", 4f, Art.Hex("e8d8ff"), true);
            Text(new Rect(board.x, board.y + 68, board.width, 20), "One choice per tier. Swap freely anywhere - just not in the middle of a fight.", 14, Art.Hex("b0a8c6"), TextAnchor.MiddleCenter, true);
            Color c; string summary = TalentSummary(p, out c);
            var countW = PixelFont.Width(summary, 1.8f) + 20;
            var countRect = new Rect(board.xMax - countW - 30, board.y + 30, countW, 24);
            Rect(countRect, new Color(0.06f, 0.05f, 0.10f, 0.9f));
            Frame(countRect, new Color(c.r, c.g, c.b, 0.6f));
            PixelFont.Draw(countRect.x + 10, countRect.y + 7, summary, 1.8f, c, false, true, true);
            bool combat = p.InCombat;
            float tr = 106;
            float startY = board.y + 104, left = board.x + 250, col = 14f;
            // Cards start 250 px into the board in three columns with 14 px gaps: (1140 − 28 − 250
            // − 28)/3 = 278 px each.
            float cardW = (board.xMax - 28 - left - col * 2) / 3;
            for (int t = 0; t < 6; t++)
            {
                // locked here means unlocked but with no pick yet. It drives the breathing node
                // and the pulsing CHOOSE ONE label.
                bool unlocked = p.level >= Talents.UnlockLevel[t], locked = unlocked && p.talents[t] < 0;
                var tc = Talents.TierColor[t];
                float rowTop = startY + t * tr;
                float midY = rowTop + (tr - 12) / 2;
                Vector2 op = new Vector2(board.x + 66, midY);
                // The thread lights up to the left edge of the chosen column. Example: k = 2 gives
                // left + 2 × (278 + 14) = left + 584. With no pick, the node x leaves the thread
                // unlit.
                float pipX = p.talents[t] >= 0 ? left + p.talents[t] * (cardW + col) : op.x;
                // Takes the widest of the three labels at their draw sizes, plus 10, so the thread
                // starts after the text but never later than left − 12.
                float textW = Mathf.Max(PixelFont.Width(Talents.TierName[t], FitPx(Talents.TierName[t], 1.8f, left - 16 - (board.x + 108))),
                    Mathf.Max(PixelFont.Width("LV " + Talents.UnlockLevel[t], 2.2f), PixelFont.Width(unlocked ? "CHOOSE ONE" : "LOCKED", 1.5f))) + 10;
                TalentThread(Mathf.Min(board.x + 108 + textW, left - 12), board.xMax - 28, midY, unlocked ? pipX : op.x, tc, unlocked);
                TalentNode(op, 30, t, unlocked, locked);
                PixelFont.Draw(board.x + 108, midY - 22, Talents.TierName[t], FitPx(Talents.TierName[t], 1.8f, left - 16 - (board.x + 108)), unlocked ? tc : new Color(tc.r * 0.45f, tc.g * 0.45f, tc.b * 0.45f, 1), false, true, true);
                PixelFont.Draw(board.x + 108, midY - 4, "LV " + Talents.UnlockLevel[t], 2.2f, unlocked ? Color.white : Art.Hex("6d6680"), false, true, true);
                if (!unlocked) PixelFont.Draw(board.x + 108, midY + 18, "LOCKED", 1.5f, Art.Hex("ff7a6a"), false, true, true);
                else if (locked) PixelFont.Draw(board.x + 108, midY + 18, "CHOOSE ONE", 1.5f, Color.Lerp(tc, Color.white, (Mathf.Sin(Time.unscaledTime * 4) + 1) * 0.25f), false, true, true);
                for (int k = 0; k < 3; k++)
                {
                    var card = new Rect(Mathf.Round(left + k * (cardW + col)), rowTop, Mathf.Round(cardW), tr - 12);
                    // Cards report picks even during combat. PickTalent does the refusing.
                    if (TalentCard(card, t, k, p, unlocked, 17, 13)) PickTalent(p, t, k);
                }
            }
            if (combat) PixelFont.Draw(board.center.x, board.yMax - 34, "IN COMBAT - TALENTS ARE LOCKED", 2f, Art.Hex("ff7a6a"), true, true, true);
            else Text(new Rect(board.x, board.yMax - 40, board.width, 20), Keybinds.Label(GameInput.K.T) + " or Esc to close", 13, Art.Hex("8a80a8"), TextAnchor.MiddleCenter, true);
            // A left click outside the board closes the screen. Card picks have already cleared
            // clicked, so a pick never closes it.
            if (clicked && clickButton == 0 && !board.Contains(mouse)) { clicked = false; talentsOpen = false; }
        }

        void DrawTalentsPhone(Player p, float ease)
        {
            // The phone board fills the screen apart from a 14 px side margin and a 12 px top
            // margin, and slides up 24 px as it opens.
            var board = new Rect(14, Mathf.Round(12 + (1 - ease) * 24), VW - 28, VH - 24);
            Block(board);
            TalentSky(board, ease);
            Frame(board, new Color(0.72f, 0.55f, 1f, 0.35f), 2);
            FancyText(board.x + 22, board.y + 18, "TALENTS", 3.2f, Art.Hex("e8d8ff"), false);
            Color c; string summary = TalentSummary(p, out c);
            PixelFont.Draw(board.x + 26 + PixelFont.Width("TALENTS", 3.2f) + 18, board.y + 26, summary, 1.8f, c, false, true, true);
            var close = new Rect(board.xMax - 64, board.y + 10, 52, 46);
            bool hot = close.Contains(mouse);
            Rect(close, hot ? new Color(0.45f, 0.12f, 0.14f, 1) : new Color(0.10f, 0.08f, 0.15f, 1));
            Frame(close, new Color(1, 1, 1, 0.30f));
            // The X is built from two diagonals of sixteen 3×3 squares.
            for (int i = 0; i < 16; i++) { Rect(new Rect(close.x + 18 + i, close.y + 15 + i, 3, 3), Art.Hex("e8e0f0")); Rect(new Rect(close.x + 31 - i, close.y + 15 + i, 3, 3), Art.Hex("e8e0f0")); }
            // Closing returns before the rail and cards are drawn, so nothing below is drawn that
            // frame.
            if (hot && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.5f, 0.08f); talentsOpen = false; return; }
            // The rail takes 30% of the board width, clamped to 250 to 330 px, and is split into
            // six equal rows.
            float railW = Mathf.Round(Mathf.Clamp(board.width * 0.3f, 250, 330));
            var rail = new Rect(board.x + 12, board.y + 66, railW, board.height - 78);
            float rowH = rail.height / 6;
            for (int t = 0; t < 6; t++)
            {
                bool unlocked = p.level >= Talents.UnlockLevel[t], locked = unlocked && p.talents[t] < 0;
                bool focused = talentFocus == t;
                var tc = Talents.TierColor[t];
                var row = new Rect(rail.x, rail.y + t * rowH, rail.width, rowH - 6);
                var rowColor = new Color(tc.r * 0.20f, tc.g * 0.20f, tc.b * 0.20f, 1).linear;
                Rect(row, focused ? rowColor * new Color(1, 1, 1, 0.97f) : new Color(railCard.r, railCard.g, railCard.b, 0.9f));
                if (focused) { Rect(new Rect(row.x, row.y, 5, row.height), tc); Frame(row, new Color(tc.r, tc.g, tc.b, 0.7f)); }
                float orbR = Mathf.Min(22f, row.height * 0.36f);
                TalentNode(new Vector2(row.x + 18 + orbR, row.center.y), orbR, t, unlocked, locked);
                float tx = row.x + 30 + orbR * 2;
                PixelFont.Draw(tx, row.y + row.height * 0.5f - 18, Talents.TierName[t], FitPx(Talents.TierName[t], 1.9f, row.xMax - tx - 8), unlocked ? tc : new Color(tc.r * 0.45f, tc.g * 0.45f, tc.b * 0.45f, 1), false, true, true);
                string what; Color whatC;
                if (!unlocked) { what = "Opens at level " + Talents.UnlockLevel[t]; whatC = Art.Hex("8a7f99"); }
                else if (locked) { what = "Choose one!"; whatC = Color.Lerp(tc, Color.white, (Mathf.Sin(Time.unscaledTime * 4) + 1) * 0.3f); }
                else { what = Talents.Get(Talents.At(t, p.talents[t])).name; whatC = Art.Hex("ece4f6"); }
                Text(new Rect(tx, row.y + row.height * 0.5f - 2, row.xMax - tx - 8, 22), what, 15, whatC, TextAnchor.UpperLeft, true);
                // Tapping another row moves the focus. A tap on the focused row is left
                // unconsumed.
                if (row.Contains(mouse) && clicked && clickButton == 0 && !focused) { clicked = false; talentFocus = t; Sfx.Play("ui", 0.45f, 0.08f); }
            }
            // The clamp keeps the tier index within the six-entry tables even if talentFocus
            // strays.
            int tier = Mathf.Clamp(talentFocus, 0, 5);
            bool tierUnlocked = p.level >= Talents.UnlockLevel[tier];
            var tc2 = Talents.TierColor[tier];
            var detail = new Rect(rail.xMax + 18, rail.y, board.xMax - 14 - (rail.xMax + 18), rail.height);
            PixelFont.Draw(detail.x, detail.y + 4, Talents.TierName[tier], 2.6f, tc2, false, true, true);
            string status = !tierUnlocked ? "Opens at level " + Talents.UnlockLevel[tier] + " - you are level " + p.level
                : p.InCombat ? "In combat - talents are locked" : p.talents[tier] < 0 ? "Choose one - you can swap later" : "Tap another to swap";
            Text(new Rect(detail.x, detail.y + 28, detail.width, 22), status, 15, p.InCombat && tierUnlocked ? Art.Hex("ff8a7a") : Art.Hex("b3aac6"), TextAnchor.UpperLeft, true);
            var cards = new Rect(detail.x, detail.y + 60, detail.width, detail.height - 60);
            // Below 690 px the three cards stack vertically. Only side-by-side cards get the big
            // phone treatment and the larger 21/17 fonts.
            bool stacked = cards.width < 690;
            for (int k = 0; k < 3; k++)
            {
                var card = stacked
                    ? new Rect(cards.x, cards.y + k * (cards.height / 3), cards.width, cards.height / 3 - 10)
                    : new Rect(cards.x + k * (cards.width / 3), cards.y, cards.width / 3 - 12, cards.height);
                card = new Rect(Mathf.Round(card.x), Mathf.Round(card.y), Mathf.Round(card.width), Mathf.Round(card.height));
                if (TalentCard(card, tier, k, p, tierUnlocked, stacked ? 19 : 21, stacked ? 15 : 17, !stacked)) PickTalent(p, tier, k);
            }
        }

        float ToastTop()
        {
            // Without the portrait region HUD, toasts sit at a fixed 76.
            if (!RegionHudPortrait)
                return 76f;
            // Converts the region panel's rect into UI units, then places the toast 8 px below it,
            // or at 150 if the panel has no height. Example: scale 2 and ui 2 give factor 1, so
            // yMax 120 gives 128.
            float physicalToCss = regionHudScale > 0f ? regionHudScale / ui : 1f;
            float regionBottom = regionHudRect.height > 0f ? regionHudRect.yMax * physicalToCss + 8f : 150f;
            // If the minimap ends lower, the toast moves below it instead. Example: a minimap yMax
            // of 300 px with ui 2 gives 158.
            if (regionHudMinimapRectPixels.height > 0f)
                regionBottom = Mathf.Max(regionBottom, regionHudMinimapRectPixels.yMax / ui + 8f);
            return regionBottom;
        }

        // One ux banner treatment, three callers: the Notices flip routes it through the 16-bit redraw.
        float DrawToast(float y, float t, string title, string sub, Color accent, Color subColor, MapId? region, int side = 0, string glyph = null)
        {
            // With Notices16On, every toast is drawn by DrawToast16 instead.
            if (Notices16On) return DrawToast16(y, t, title, sub, accent, subColor, region, side, glyph);
            // Outside its lifetime a toast draws nothing and returns height 0.
            if (t < 0 || t > ToastLife) return 0;
            // Fades in over 0.28 s and out over the last 0.45 s. The slide is a cubic ease-out of
            // the fade-in that drops the toast 14 px into place.
            float kIn = Mathf.Clamp01(t / 0.28f), kOut = Mathf.Clamp01((ToastLife - t) / 0.45f);
            float a = Mathf.Min(kIn, kOut);   // single alpha everywhere so the block cannot fog over the page
            float slide = 1 - Mathf.Pow(1 - kIn, 3);
            const float px = 2.4f, h = 44f;
            float iconW = region.HasValue ? 44f : 14f;
            // Width is estimated from the larger of the title's pixel width and 6.4 px per
            // subtitle character, plus icon and padding. It is clamped to at least 200 and at most
            // 460, less than the screen width, or half the screen for a side toast.
            float w = Mathf.Max(PixelFont.Width(title, px), string.IsNullOrEmpty(sub) ? 0 : sub.Length * 6.4f) + iconW + 18;
            w = Mathf.Clamp(w, 200f, Mathf.Min(460f, side == 0 ? VW - 24 : VW / 2 - 18));
            // Side −1 puts the right edge 6 px left of centre, side +1 puts the left edge 6 px
            // right of centre, and side 0 centres the toast.
            float tx = side < 0 ? VW / 2 - 6 - w : side > 0 ? VW / 2 + 6 : VW / 2 - w / 2;
            var rect = new Rect(Mathf.Round(tx), Mathf.Round(y - (1 - slide) * 14), w, h);
            Rect(new Rect(rect.x + 2, rect.y + 3, rect.width, rect.height), S(new Color(0, 0, 0, 0.35f), 1, a));
            Rect(rect, S(new Color(0.035f, 0.035f, 0.06f, 0.86f), 1, a));
            Rect(new Rect(rect.x, rect.y, 3, rect.height), S(accent, 1, a));
            // The accent underline grows across the toast over its first 0.5 s.
            Rect(new Rect(rect.x + 3, rect.yMax - 1, (rect.width - 3) * Mathf.Clamp01(t / 0.5f), 1), S(accent, 0.55f, a));
            if (region.HasValue) DrawSigil(region.Value, rect.x + 24, rect.center.y, ToastLife, a, false);
            PixelFont.Draw(rect.x + iconW, rect.y + 7, title, px, S(Color.Lerp(accent, Color.white, 0.55f), 1, a), false, true, true);
            if (!string.IsNullOrEmpty(sub)) Text(new Rect(rect.x + iconW, rect.y + 25, rect.width - iconW - 8, 16), sub, 13, S(subColor, 1, a), TextAnchor.UpperLeft, true);
            // hand back its height so a paired toast can ride above it
            return h + 6;
        }

        // A toast rides the banner's lane unless the banner and a zone/cinematic card show together -
        // then it drops under the banner and the other steps to the side.
        bool BannerToastUp => bannerTitle != null && bannerT <= ToastLife;

        /// <summary>
        /// Always sets y to ToastTop and side to 0 first, so callers get a usable position either
        /// way. When the banner is up, portrait moves the toast down 50 px (matching DrawToast's
        /// returned height) and landscape moves it to the right side.
        /// </summary>
        bool PairedToast(out float y, out int side)
        {
            y = ToastTop(); side = 0;
            if (!BannerToastUp) return false;
            if (RegionHudPortrait) y += 50;   // under the region panel, away from the minimap stack
            else side = 1;
            return true;
        }

        bool OtherToastUp()
        {
            // A zone card counts for 3.2 s. A cinematic counts once the front entry's start time
            // has arrived.
            bool zone = zoneCard != null && zoneCardT <= 3.2f;
            bool cine = Onboarding.Cines.Count > 0 && Time.unscaledTime >= Onboarding.Cines.Peek().at;
            return zone || cine;
        }

        void DrawBannerToast()
        {
            if (!BannerToastUp) return;
            // In landscape, when a zone or cinematic toast also shows, the banner steps left,
            // opposite the right-hand side PairedToast gives the other toast.
            DrawToast(ToastTop(), bannerT, bannerTitle, bannerSub, bannerColor, new Color(0.9f, 0.88f, 0.84f), bannerRegion, OtherToastUp() && !RegionHudPortrait ? -1 : 0, bannerGlyph16);
        }

        // Onboarding cinematics share this exact treatment and screen position - so the cards appear to be the
        // same announcement machine rather than six unrelated popups.
        void DrawCineToast(string kicker, string title, Color c, float t, float life)
        {
            float y; int side; PairedToast(out y, out side);
            // The cinematic's own time is rescaled so its life maps onto ToastLife. Example: at t
            // = life/2 the toast is drawn at ToastLife/2, so the fades fit the cinematic's
            // duration.
            DrawToast(y, t * (ToastLife / life), title.ToUpperInvariant(), kicker, c, new Color(c.r, c.g, c.b, 0.95f), null, side);
        }

        // ---- zone card ------------------------------------------------------

        void DrawZoneToast(Zone z, float t, string danger, Color dc)
        {
            // Builds a subtitle such as "LV 5-10 · " followed by the danger text, with the danger
            // colour used for both the accent and the subtitle.
            string sub = "LV " + z.minLvl + "-" + z.maxLvl + "  ·  " + danger;
            float y; int side; PairedToast(out y, out side);
            DrawToast(y, t, z.name.ToUpperInvariant(), sub, dc, dc, null, side);
        }

        bool CanOpenTouchLayoutEditor26()
        {
            var local = Player.I;
            // Every listed condition must hold at once. These cover an active touch mode, a living
            // free local player out of combat, no travel, migration, class choice or required
            // update, an intact online seat, and no input-blocking intro.
            return TouchControls.Active && local != null && !local.dead && !Game.Traveling && !Game.PendingMigration
                && !Game.ChoosingClass && local.state == Player.State.Free && !local.InCombat && Integrity.Genuine
                && !Online.SeatLost && !Online.HeroExitActive && !AppUpdate.Required && !StudioIntro21.BlocksInput;
        }
    }
}
