/*
 * Draws several immediate-mode HUD overlays and drives the state of a daily-chest and attendance
 * reward panel. The feats panel also hosts four other tabs. The death recap turns the player's
 * recent hits into a breakdown, a one-line piece of advice and a respawn countdown. The activities
 * code keeps its selection, reveal and sound flags in shared fields. OpenActivities resets them,
 * TickActivities advances them each frame, and ClaimActivity gets a reward from the Activities
 * service or from a local fixture. ShowActivityReward then passes the reward to a preview stage
 * that is created when first needed.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
	public partial class Hud : MonoBehaviour
	{
	    // ---- Feats panel ----
	    bool DrawFeats(Player p)
	    {
	        // When UxJrRoute is set, the whole panel is handed off and nothing below runs, so
	        // featNew is not cleared in that case.
	        if (UxJrRoute) return UxJrFromFeats(p);
	        // featNew is cleared on every frame this panel draws.
	        featNew = false;
	        int total = Feats.All.Length;
	        // The row count rounds up so an odd count gets its own last row: 7 feats give rows = 4
	        // and a panel height of 110 + 4 * 62 = 358.
	        int cols = 2, rows = (total + 1) / 2;
	        var panel = new Rect(VW / 2f - UxStDeskH, 110, 940, 110 + rows * 62);
	        Panel(panel, 0.96f);
	        Frame(new Rect(panel.x - 2, panel.y - 2, panel.width + 4, panel.height + 4), Art.Hex("b77bff"), 2);
	        // Headline banner
	        Color gold = Art.Hex("b77bff");
	        var head = new Rect(panel.x + 6, panel.y + 6, panel.width - UxSdSep, 50);
	        Rect(head, new Color(0.08f, 0.05f, NpcPromptOutTime, 1));
	        // Five translucent strips, each 80 px shorter than the last (460, 380, 300, 220, 140),
	        // overlap so the banner's alpha builds up toward the left edge and thins to the right.
	        for (int i = 0; i < 5; i++) Rect(new Rect(head.x, head.y, 460 - i * 80, head.height), new Color(gold.r, gold.g, gold.b, 0.03f));
	        Rect(new Rect(head.x, head.yMax - 2, head.width, 2), new Color(gold.r, gold.g, gold.b, 0.45f));
            // Each tab button sets its own flag and clears the other three, so at most one flag is
            // true. FEATS clears all four, and that state is the feats view drawn below.
            if (Button(new Rect(panel.x + 24, panel.y + 16, 130, 32), "FEATS", 14, codexTab || hunterTab || petsTab || combatTab)) { codexTab = false; hunterTab = false; petsTab = false; combatTab = false; }
            if (Button(new Rect(panel.x + 160, panel.y + 16, 130, 32), "CODEX", 14, !codexTab || hunterTab || petsTab || combatTab)) { codexTab = true; hunterTab = false; petsTab = false; combatTab = false; }
            if (Button(new Rect(panel.x + 296, panel.y + 16, 130, 32), "HUNTER", 14, !hunterTab || petsTab || combatTab)) { hunterTab = true; codexTab = false; petsTab = false; combatTab = false; }
            if (Button(new Rect(panel.x + 432, panel.y + 16, UxDhudWing, 32), "ELEMENTALS", 14, true)) { petsTab = true; codexTab = false; hunterTab = false; combatTab = false; }
            if (Button(new Rect(panel.x + 588, panel.y + 16, 130, 32), "COMBAT", 14, !combatTab)) { combatTab = true; petsTab = false; codexTab = false; hunterTab = false; }
            // The tab checks run in the order combat, pets, hunter, codex. The first true flag
            // draws its tab and returns early, skipping the feat rows, with the same
            // mouse-over-panel result as the feats view.
            if (combatTab) { DrawCombatPanel(p, panel); return panel.Contains(mouse); }
            if (petsTab) { DrawPets(p, panel); return panel.Contains(mouse); }
            if (hunterTab) { DrawHunter(p, panel); return panel.Contains(mouse); }
            if (codexTab) { DrawCodex(p, panel); return panel.Contains(mouse); }
	        Text(new Rect(panel.x + 24, panel.y + 20, panel.width - MobileTouch, 24), $"{Feats.Count(p)} / {total} earned", 16, Art.Hex("c8c0b0"), TextAnchor.UpperRight);
	        for (int i = 0; i < total; i++)
	        {
	            var def = Feats.All[i];
	            bool have = Feats.Has(p, i);
	            var prog = Feats.Progress(p, i);
	            // i % cols picks the column, 456 px apart, and i / cols picks the row, so index 5
	            // lands in column 1 of row 2.
	            var row = new Rect(panel.x + 24 + (i % cols) * 456, panel.y + UxSdBar + (i / cols) * 62, 436, 54);
	            // Earned rows take 14% of the feat colour as their fill. Unearned rows use one
	            // fixed dark fill, so their look does not depend on the feat.
	            Rect(row, have ? new Color(def.c.r * 0.14f, def.c.g * 0.14f, def.c.b * 0.14f, 1) : new Color(0.05f, 0.045f, 0.08f, 1));
	            Frame(row, have ? def.c * 0.8f : new Color(1, 1, 1, 0.10f), 1);
	            Color tc = have ? def.c : Art.Hex("8a8070");
	            // Gem
	            Rect(new Rect(row.x + UxSdSep, row.y + 14, 14, 14), have ? def.c : new Color(1, 1, 1, 0.10f));
	            // A 4 px white dot inside the gem marks an earned feat.
	            if (have) Rect(new Rect(row.x + UxDeskReadPx, row.y + 17, 4, 4), Color.white);
	            Text(new Rect(row.x + UxPauseSessionTile, row.y + 5, 260, 22), def.name, 15, tc);
	            Text(new Rect(row.x + UxPauseSessionTile, row.y + 27, 258, 20), def.desc, 12, have ? Art.Hex("c8c0b0") : Art.Hex("8a8070"));
	            Text(new Rect(row.x + UxSdSep, row.y + 5, row.width - 24, 22), "+" + def.gold + " gold", 12, have ? Art.Hex("ffd34a") : Art.Hex("6a6050"), TextAnchor.UpperRight);
	            // The progress bar is drawn only for unearned feats whose target prog.y is above
	            // 1, so one-step feats show no bar. prog.x is the current count.
	            if (!have && prog.y > 1)
	            {
	                var bar = new Rect(row.xMax - 130, row.y + 32, 118, 8);
	                // The fill is prog.x / prog.y, so 3 of 10 fills 0.3 of the bar. The float cast
	                // keeps the division fractional if the components are integers.
	                Bar(bar, prog.x / (float)prog.y, def.c * 0.8f, new Color(0, 0, 0, 0.6f));
	                Text(new Rect(row.xMax - 130, row.y + UxPauseSessionTile, 118, 16), $"{prog.x} / {prog.y}", 10, Art.Hex("a09880"), TextAnchor.UpperRight);
	            }
	            else if (have) Text(new Rect(row.x + UxSdSep, row.y + 28, row.width - 24, 20), "EARNED", 12, def.c, TextAnchor.UpperRight);
	        }
            Text(new Rect(panel.x, panel.yMax - UxHdAccount, panel.width, 20), "J or Esc: close", 12, Art.Hex("8a8070"), TextAnchor.MiddleCenter);
	        // Reports whether the mouse lies inside the panel.
	        return panel.Contains(mouse);
	    }

	    void DrawDeathRecap(Player p)
	    {
	        // When UxOvOn is set, UxOvDeath draws the death view instead and the rest is skipped.
	        if (UxOvOn) { UxOvDeath(p); return; }
	        var hits = p.recentHits;
	        // At most the six most recent hits are listed.
	        int shown = Mathf.Min(6, hits.Count);
	        // The height is a 112 px base plus one row per shown hit. The dropped-items block adds
	        // 30 px plus 20 px per item, but only when there are drops.
	        float h = 112 + shown * VipGlyphSize07 + (p.deathDrops.Count > 0 ? 30 + p.deathDrops.Count * 20 : 0);
	        // fade rises from 0 to 1 as RespawnIn falls from 5 to 4. RespawnIn 4.5 gives 0.5, and
	        // RespawnIn 4 or less gives 1.
	        float fade = Mathf.Clamp01((5f - p.RespawnIn) / 1f);
	        // Each pass shrinks the top and side bands and pushes the bottom band down. Because
	        // every band is translucent, the overlaps build up so the edges of the screen come out
	        // darkest.
	        for (int i = 0; i < 6; i++) // layered vignette
	        {
	            float pad = i * 28f;
	            var band = new Color(0.18f, 0.02f, 0.03f, 0.09f * fade);
	            Rect(new Rect(0, 0, VW, 60 - pad * 0.3f + 40), band);
	            Rect(new Rect(0, VH - 100 + pad * 0.3f, VW, 100), band);
	            Rect(new Rect(0, 0, 140 - pad * 0.5f + 60, VH), band);
	            Rect(new Rect(VW - 200 + pad * 0.5f, 0, 200, VH), band);
	        }
	        // A faint red tint over the whole screen is drawn on top of the vignette and also
	        // scales with fade.
	        Rect(new Rect(0, 0, VW, VH), new Color(0.05f, 0f, 0.02f, 0.25f * fade));
	        var box = new Rect(VW / 2f - 240, VH * 0.42f, 480, h);
	        // A drop shadow sits 4 px right and 5 px down behind the box.
	        Rect(new Rect(box.x + 4, box.y + 5, box.width, box.height), new Color(0, 0, 0, 0.45f));
	        Panel(box, 0.94f);
	        Frame(new Rect(box.x - 2, box.y - 2, box.width + 4, box.height + 4), Art.Hex("8a2a2a"), 2);
	        Rect(new Rect(box.x + 4, box.y + 4, box.width - 8, 34), new Color(0.20f, 0.04f, 0.05f, 1));
	        Rect(new Rect(box.x + 4, box.y + 37, box.width - 8, 2), Art.Hex("8a2a2a"));
	        // 8-bit skull
	        float ux = box.x + UxPauseSessionTitle, uy = box.y + 9;
	        var bone = Art.Hex("f0e0d0");
	        Rect(new Rect(ux + 2, uy, 14, 4), bone);
	        Rect(new Rect(ux, uy + 4, UxPauseSessionTitle, 8), bone);
	        Rect(new Rect(ux + 4, uy + UxSdSep, 10, 6), bone);
	        Rect(new Rect(ux + 3, uy + 6, 4, 4), Art.Hex("2a0a0c"));
	        Rect(new Rect(ux + 11, uy + 6, 4, 4), Art.Hex("2a0a0c"));
	        Rect(new Rect(ux + 8, uy + 10, 2, 2), Art.Hex("2a0a0c"));
	        Rect(new Rect(ux + 6, uy + UxDeskReadPx, 2, 3), Art.Hex("2a0a0c"));
	        Rect(new Rect(ux + 10, uy + UxDeskReadPx, 2, 3), Art.Hex("2a0a0c"));
	        // If lastKiller is null, the title names THE WILDS as the killer.
	        PixelFont.Draw(box.center.x + 10, box.y + 14, $"SLAIN BY {(p.lastKiller ?? "THE WILDS").ToUpperInvariant()}", 2.4f, Art.Hex("ff7a6a"), true);
	        float total = 0, dot = 0, bigEl = 0;
	        float spike = 0;
	        // The loop covers only the last `shown` entries, oldest first, so the final hit is
	        // drawn at the bottom.
	        for (int i = hits.Count - shown; i < hits.Count; i++)
	        {
	            var r = hits[i];
	            // The loop adds up total damage, the over-time share in dot, the Physical share in
	            // bigEl, and the largest single non-over-time hit in spike. These figures pick the
	            // advice line below.
	            total += r.amount; if (r.dot) dot += r.amount; if (r.el == Element.Physical) bigEl += r.amount; if (!r.dot) spike = Mathf.Max(spike, r.amount);
	            // The row offset counts from the first shown hit, so the first listed row sits at
	            // box.y + 44.
	            float y = box.y + 44 + (i - (hits.Count - shown)) * VipGlyphSize07;
	            Color c = Elements.Color(r.el);
	            Rect(new Rect(box.x + 20, y + 6, 10, 10), c);
	            Text(new Rect(box.x + 40, y, 260, 22), r.from + (r.dot ? "  (over time)" : ""), 14, Art.Hex("e8dcc8"));
	            Text(new Rect(box.x + 300, y, 80, 22), Mathf.RoundToInt(r.amount).ToString(), 14, c, TextAnchor.MiddleRight);
	            // Times are measured back from the last hit. If the last hit is at 11.3 and this
	            // hit is at 10.0, the row shows "-1.3s". Any gap under 0.05 s is labelled "final".
	            float ago = hits[hits.Count - 1].t - r.t;
	            Text(new Rect(box.x + 390, y, 70, 22), ago < 0.05f ? "final" : $"-{ago:0.0}s", 12, Art.Hex("8a8070"), TextAnchor.MiddleRight);
	        }
	        float y2 = box.y + 50 + shown * VipGlyphSize07;
	        Text(new Rect(box.x + 20, y2, box.width - 40, 20), $"Last {shown} hits: {Mathf.RoundToInt(total)} damage", 13, Art.Hex("c8b8a0"));
	        if (p.deathDrops.Count > 0)
	        {
	            // The drop block starts below the damage summary, and each item then adds 20 px.
	            y2 += MobileTrackDivider;
	            Text(new Rect(box.x + 20, y2, box.width - 40, 20), "Dropped where you fell:", 13, Art.Hex("ff9a7a"));
	            foreach (var it in p.deathDrops) { y2 += 20; Text(new Rect(box.x + 36, y2, box.width - UxCdBar, 20), it.name, 13, it.Color); }
	        }
	        // "What killed me" summary so a repeat death has an obvious fix.
	        string why = total <= 0 ? "Stay near the waystone while you recover."
	            : p.flaskAtDeath > 0 ? $"You fell with {p.flaskAtDeath} flask charge{(p.flaskAtDeath > 1 ? "s" : "")} left - press G to heal when life runs low."
	            : dot > total * 0.4f ? "Damage over time did you in: dash out of pools and burns sooner."
	            : spike > p.maxHp * 0.45f ? "One big hit took most of your life: watch the red markers and dodge on the flash."
	            : bigEl > total * 0.7f ? "Mostly physical blows: more armor or a shield talent will help."
	            : "Elemental damage: gear with resistances or life will help here.";
	        // The advice comes from the first test that matches, in this order: no damage, flask
	        // charges left, over-time damage above 40% of the total, one hit above 45% of max
	        // life, Physical damage above 70% of the total, and otherwise elemental. With total
	        // 200 and dot 90, the over-time advice wins even if spike would also qualify.
	        Text(new Rect(box.x + 20, box.yMax - 34, box.width - 40, 20), why, 13, Art.Hex("a8c8ff"), TextAnchor.MiddleCenter);
	        // Big respawn countdown below the panel.
	        float rem = Mathf.Max(0, p.RespawnIn);
	        // Ceil means 0.2 s left still reads "1" until the timer reaches zero.
	        PixelFont.Draw(box.center.x, box.yMax + UxSdSep, $"RESPAWN IN {Mathf.CeilToInt(rem)}", 2.6f, Art.Hex("ffe8c0"), center: true, outline: true);
	        var bar = new Rect(box.center.x - UxSdTextMin, box.yMax + UxPauseSessionTile, 240, 5);
	        Rect(new Rect(bar.x - 1, bar.y - 1, bar.width + 2, bar.height + 2), Color.black);
	        // The bar fills over a 5 s window as time runs out: rem 5 draws nothing, and rem 2
	        // fills 0.6 of 240 = 144 px.
	        Rect(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(1 - rem / 5f), bar.height), Art.Hex("8ff3ff"));
	    }

	    /// <summary>
	    /// The callout lasts 3.2 s after Player.ComboEndAt. It is timed on unscaled time, so
	    /// time-scale changes do not stretch it.
	    /// </summary>
	    void DrawComboEnd()
	    {
	        // Brief "that's the finisher!" callout so the victory cadence reads.
	        float age = Time.unscaledTime - Player.ComboEndAt;
	        if (age > 3.2f || Player.ComboEndText == null) return;
	        // Alpha fades in over the first 0.15 s and out over the last 0.6 s. At age 3.0 it is
	        // (3.2 - 3.0) / 0.6 ≈ 0.33.
	        float a = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((3.2f - age) / 0.6f);
	        float w = PixelFont.Width(Player.ComboEndText, 2.5f) + 40;
	        // The box slides down 20 px into its resting place during the first 0.2 s.
	        var r = new Rect(VW / 2f - w / 2, UxDhudWing - (1 - Mathf.Clamp01(age / 0.2f)) * 20, w, 40);
	        Rect(r, new Color(0.04f, 0.03f, 0.08f, 0.85f * a));
	        Frame(r, new Color(1, 0.83f, 0.3f, a), 2);
	        FancyText(VW / 2f, r.y + UxSdSep, Player.ComboEndText, 2.5f, new Color(1, 0.9f, 0.6f, a), true);
	    }

	    /// <summary>
	    /// Maps t to a point walking around the rect from its top-left corner: right along the top,
	    /// down the right side, left along the bottom, then up the left side. For a 100x50 rect,
	    /// total = 300, and t = 0.5 gives d = 150, which is the bottom-right corner.
	    /// </summary>
	    static Vector2 Perimeter(Rect r, float t)
	    {
	        float w = r.width, h = r.height;
	        float total = 2 * (w + h);
	        float d = t * total;
	        if (d < w) return new Vector2(r.x + d, r.y);
	        d -= w;
	        if (d < h) return new Vector2(r.xMax, r.y + d);
	        d -= h;
	        if (d < w) return new Vector2(r.xMax - d, r.yMax);
	        d -= w;
	        return new Vector2(r.x, r.yMax - d);
	    }

	    void Tooltip(Vector2 bottomLeft, string text, Color title, bool above = true)
	    {
	        var lines = Loc.T(text).Split('\n');
	        for (int i = 0; i < lines.Length; i++) lines[i] = Loc.Raw(lines[i]);
	        // Height is 14 px plus 19 px per line, so three lines give 71, and the multi-line step
	        // below makes it 75. Width starts at 380.
	        float w = 380, h = 14 + lines.Length * 19;
	        style.fontSize = 13;
	        // The font size is set before measuring so that CalcSize uses 13 px. Any wider line
	        // widens the box to that line plus a margin.
	        foreach (var l in lines) w = Mathf.Max(w, style.CalcSize(new GUIContent(Loc.T(l))).x + UxHdAccount);
	        // x is clamped to keep the box 10 px from both screen edges. With above set,
	        // bottomLeft.y is the box's bottom, so the box grows upward.
	        var r = new Rect(Mathf.Clamp(bottomLeft.x, 10, VW - w - 10), bottomLeft.y - (above ? h : 0), w, h);
	        // The extra 4 px makes room for the gap under the title. When the box sits above, its
	        // top moves up so the bottom stays anchored.
	        if (lines.Length > 1) { r.height += 4; if (above) r.y -= 4; }
	        ReserveNoticeTooltip10(r);
	        Rect(new Rect(r.x + 3, r.y + 4, r.width, r.height), new Color(0, 0, 0, 0.45f));
	        Panel(r, 0.97f);
	        // The accent stripe and frame use an opaque copy of the title colour, while the title
	        // text keeps the caller's alpha.
	        var tc = title; tc.a = 1;
	        Rect(new Rect(r.x, r.y, 3, r.height), tc);
	        Frame(r, new Color(tc.r * 0.5f, tc.g * 0.5f, tc.b * 0.5f, 0.9f), 1);
	        for (int i = 0; i < lines.Length; i++)
	        {
	            // Lines after the title shift down 4 px to clear the separator drawn at r.y + 27.
	            float ly = r.y + 8 + i * 19 + (i > 0 ? 4 : 0);
	            Text(new Rect(r.x + UxSdSep, ly, w - 24, 20), lines[i], i == 0 ? 15 : 13, i == 0 ? title : Art.Hex("e0d8c8"));
	            if (i == 0 && lines.Length > 1) Rect(new Rect(r.x + UxSdSep, r.y + 27, w - 24, 1), new Color(tc.r, tc.g, tc.b, 0.35f));
	        }
	    }
        /// <summary>
        /// The panel stays visible while actPhase is above 0, so it keeps drawing as it fades out
        /// after activitiesOpen goes false.
        /// </summary>
        public bool ActivitiesVisible => activitiesOpen || actPhase > 0;
        /// <summary>
        /// Input is also held while actRelease waits for both mouse buttons to be released after a
        /// panel action.
        /// </summary>
        public bool ActivitiesInputBlocking => ActivitiesVisible || actRelease;
        public bool ActivitiesQaFixture => actFixture != null;
        public float ActivitiesScalePixels => actScale;
        public Rect ActivitiesPanelPixels => ActPixels(actPanel);
        public Rect ActivitiesBodyPixels => ActPixels(actBody);
        public Rect ActivitiesClaimPixels => ActPixels(actClaim);
        public Rect ActivitiesClosePixels => ActPixels(actClose);
        public Rect ActivitiesPreviewPixels => ActPixels(actPreview);
        public Rect[] ActivitiesCellPixels
        {
            get
            {
                // Calendar mode has 28 cells and daily mode has 5, so actCells must hold at least
                // that many entries.
                var r = new Rect[actCalendar ? 28 : 5];
                for (int i = 0; i < r.Length; i++) r[i] = ActPixels(actCells[i]);
                return r;
            }
        }
        public int ActivitiesQaOverlapFailures { get; private set; }
        public float ActivitiesRevealProgress => actStage ? actStage.RevealProgress : 0;
        /// <summary>
        /// Converts panel layout units to pixels by scaling with actScale and offsetting by
        /// actSafe. With actScale 2, actSafe (10, 20) and r (5, 5, 100, 40), the result is (20, 30,
        /// 200, 80).
        /// </summary>
        Rect ActPixels(Rect r) { return new Rect(actSafe.x + r.x * actScale, actSafe.y + r.y * actScale, r.width * actScale, r.height * actScale); }
        /// <summary>
        /// When a fixture is set, it replaces the live state in every accessor that reads through
        /// ActState.
        /// </summary>
        Activities.State ActState => actFixture ?? Activities.Current;
        bool ActBusy => actFixture == null ? Activities.ClaimPending : actFixturePending;
        bool ActLoading => actFixture == null && Activities.Current == null;
        bool ActSelectionLocked => actReveal || ActBusy;
        bool ActVip => actFixture == null ? Entitlements.Vip : actFixtureVip;
        string ActError => actFixture == null ? Activities.Error : actFixtureError;
        /// <summary>
        /// In fixture mode, only the exact bag-full message counts as actionable, which turns the
        /// error colour into ActWarn.
        /// </summary>
        bool ActErrorActionable => actFixture == null ? Activities.ErrorActionable : actFixtureError == "Make room in your bag. Your reward is waiting.";
        Color ActErrorColor => ActErrorActionable ? ActWarn : ActNote;
        /// <summary>
        /// The location hint applies only in live mode and only while a claim is currently allowed.
        /// </summary>
        string ActClaimLocationHint => actFixture == null && ActCanClaim() ? Activities.ClaimLocationHint : null;
        string ActClaimLocationLabel => Player.I && Player.I.dead ? "REVIVE FIRST" : "TRAVELING...";
        string ActNotReadyLabel(bool shortForm = false)
        {
            var a = ActState;
            if (a == null) return "LOADING...";
            if (a.verificationRequired) return "PROGRESS CHECK REQUIRED";
            // In daily mode the panel also shows as synchronizing once the reset time has passed
            // on the server clock.
            if (actFixture == null && (Activities.NeedsSync || (!actCalendar && a.resetAt <= Activities.ServerNow))) return "SYNCHRONIZING";
            if (!actCalendar)
            {
                // Each daily chest needs 20 points per index. Chest 3 with 45 points is 15 short,
                // which gives "NEED 15 MORE POINTS".
                int missing = Mathf.Max(0, actSelected * 20 - a.points);
                return missing <= 0 ? (shortForm ? "NOT READY" : "NOT YET AVAILABLE") : Loc.T("NEED") + " " + missing + " " + Loc.T(shortForm ? "PTS" : "MORE POINTS");
            }
            // A calendar day counts as unlocked once actSelected is no greater than presences.
            return actSelected <= a.presences ? (shortForm ? "NOT READY" : "NOT YET AVAILABLE") : Loc.T("UNLOCKS ON DAY") + " " + actSelected;
        }
        string ActClaimLabel(bool ready, bool locationBlocked)
        {
            // During a reveal the button first skips the animation and then reads CONTINUE, which
            // matches how EndActReveal handles two presses.
            if (actReveal) return actStage && !actStage.RevealFinished ? "Skip animation" : "CONTINUE";
            if (ActBusy) return "OPENING...";
            if (ActLoading) return "LOADING...";
            if (locationBlocked) return ActClaimLocationLabel;
            if (ready) return actCalendar && ActIsElemental(actSelected) ? "RECEIVE ELEMENTAL" : "OPEN CHEST";
            return ActClaimed() ? "RECEIVED" : ActNotReadyLabel();
        }
        public void OpenActivities()
        {
            // Opening is refused when there is no player or while a class, travel or boon choice
            // is in progress. Otherwise every other panel is closed and the game is unpaused.
            if (!Player.I || Game.ChoosingClass || Game.Traveling || Boons.Choosing) return;
            DismissNpcInteraction();
            invOpen = lbOpen = discordOpen = elementalsOpen = featsOpen = talentsOpen = mapOpen = helpOpen = false;
            Game.Paused = false; settingsOpen = vipOpen = false; activitiesOpen = true;
            // The panel starts on daily chest 1. actSelectOnLoad lets TickActivities move the
            // selection once state is available.
            actCalendar = actOdds = actReveal = false; actSelected = 1; actSelectOnLoad = true; actCalendarFocusPending = false; actShowCompleted = true;
            ResetActivitiesMobilePresentation();
            // The reduced-motion setting is read from PlayerPrefs only on the first open.
            if (!actMotionLoaded) { actMotionLoaded = true; actReduced = PlayerPrefs.GetInt("ps_activities_reduced", 0) != 0; }
            actScroll = actDetailScroll = Vector2.zero; actReward = null; ActConsume();
            // Validation mode skips the service call and the sound but still opens the panel
            // locally.
            if (!ArtAssets.ValidationMode) { Activities.Open(); Sfx.Play("ui", 0.5f); }
        }
        void CloseActivities()
        {
            activitiesOpen = false; actSoundPending = false; ActConsume();
            if (actStage) actStage.Hide();
        }
        void ActConsume()
        {
            // Cancels touches and suppresses the primary input until release, so the click that
            // changed the panel does not reach gameplay. TickActivities clears actRelease once
            // both mouse buttons are up.
            actRelease = true;
            TouchControls.CancelGameplayTouches();
            TouchControls.HoldPanelCloseUntilRelease();
            GameInput.SuppressPrimaryUntilRelease();
            // Keyboard focus is cleared only when a GUI event is being processed.
            clicked = false; if (Event.current != null) GUI.FocusControl(null);
        }
        void TickActivities()
        {
            // Runs every frame whether the panel is open or not, and tells Activities whether the
            // panel is open.
            Net.TickActivityWitness();
            Activities.PanelOpen = activitiesOpen;
            Activities.Tick();
            if (actRelease && !GameInput.LMB && !GameInput.RMB) actRelease = false;
            // With no player, or during class choice, the panel closes at once with no fade, and
            // the stage is hidden.
            if (!Player.I || Game.ChoosingClass) { activitiesOpen = false; actPhase = 0; if (actStage) actStage.Hide(); return; }
            // actPhase moves between 0 and 1 over 0.18 s of unscaled time.
            actPhase = Mathf.MoveTowards(actPhase, activitiesOpen ? 1 : 0, Time.unscaledDeltaTime / 0.18f);
            if (actStage) actStage.Anticipating = ActBusy && !actReveal && activitiesOpen;
            if (actSelectOnLoad && !actCalendar && !actReveal && ActState != null && !ActBusy)
            {
                // Selects the highest chest the points reach, clamped to 1–5: 65 points select 3,
                // anything under 40 selects 1, and 140 selects 5. This runs once, and only in
                // daily mode when state exists and no claim is pending.
                actSelected = Mathf.Clamp(ActState.points / 20, 1, 5); actSelectOnLoad = false;
            }
            // The reward sound waits until the reveal is at least half played, and it is louder
            // for special rewards.
            if (actSoundPending && activitiesOpen && actStage && actStage.RevealProgress >= 0.5f)
            {
                actSoundPending = false; if (!ArtAssets.ValidationMode) Sfx.Play(actSoundSpecial ? "legendary" : "pickup", actSoundSpecial ? 0.65f : 0.55f);
            }
            // Esc first goes to the mobile back handler. After that it undoes one layer per press:
            // odds, then the reveal, then the panel itself.
            if (ActivitiesVisible && GameInput.Down(GameInput.K.Esc) && !TryActivitiesMobileBack())
            {
                if (actOdds) actOdds = false;
                else if (actReveal) EndActReveal();
                else CloseActivities();
            }
        }
        bool ActIsElemental(int day) { return Array.IndexOf(ActElementalDays, day) >= 0; }
        /// <summary>
        /// Day 28 gives tier 5 and other multiples of 7 give tier 2, so day 14 is tier 2 and day 13
        /// is tier 0.
        /// </summary>
        int ActTier(int day) { return day == 28 ? 5 : (day % 7 == 0 ? 2 : 0); }
        /// <summary>
        /// Checks the claimed list for the current mode. A null state or null list counts as not
        /// claimed.
        /// </summary>
        bool ActClaimed() { var a = ActState; var x = actCalendar ? a?.claimedDays : a?.dailyClaimed; return Array.IndexOf(x ?? Array.Empty<int>(), actSelected) >= 0; }
        bool ActCanClaim()
        {
            if (ActBusy || actReveal || ActState == null || ActClaimed()) return false;
            // The fixture applies the same rules locally: no error, and the presence or
            // 20-points-per-chest threshold.
            if (actFixture != null) return string.IsNullOrEmpty(actFixtureError) && (actCalendar ? actSelected <= actFixture.presences : actFixture.points >= actSelected * 20);
            return Activities.CanRequestClaim(actCalendar ? "attendance" : "daily", actSelected);
        }
        bool ActClaimableDaily(int index)
        {
            var a = ActState;
            // A daily chest is claimable only before reset (fixtures skip the reset check), when
            // no verification is required, with enough points, and when it has not been claimed
            // yet.
            return a != null && (actFixture != null || a.resetAt > Activities.ServerNow) && !a.verificationRequired && a.points >= index * 20 && Array.IndexOf(a.dailyClaimed ?? Array.Empty<int>(), index) < 0;
        }
        bool ActClaimableDay(int day)
        {
            var a = ActState;
            return a != null && !a.verificationRequired && day <= a.presences && Array.IndexOf(a.claimedDays ?? Array.Empty<int>(), day) < 0;
        }
        ActivitiesPreviewStage ActStage()
        {
            // The stage is created under this transform when first needed and reactivated if it
            // has been disabled.
            if (!actStage) actStage = ActivitiesPreviewStage.Create(transform);
            if (!actStage.gameObject.activeSelf) actStage.gameObject.SetActive(true);
            return actStage;
        }
        void OpenTodayActivityChest(int index)
        {
            // Indices outside 1–5 are ignored, as is any call while the panel is closed.
            if (!activitiesOpen || index < 1 || index > 5) return;
            // Input is consumed before the lock check, so a rejected click still does not leak
            // into gameplay.
            ActConsume();
            if (ActSelectionLocked || actOdds) return;
            actCalendar = false;
            actSelected = index;
            actSelectOnLoad = false;
            actCalendarFocusPending = false;
            actDetailScroll = Vector2.zero;
            // The claim fires immediately only when it is allowed and no location hint stands in
            // the way.
            if (ActCanClaim() && ActClaimLocationHint == null) ClaimActivity();
        }
        void ClaimActivity()
        {
            if (!ActCanClaim()) return;
            if (actFixture != null)
            {
                // The fixture builds its reward locally without calling the service. Elemental
                // days give elemental 2 and no items. Any other day gives one placeholder item,
                // Legendary on day 28 and Rare otherwise.
                var r = new Activities.Reward { id = "qa-only", kind = actCalendar ? "attendance" : "daily", index = actSelected, gold = 0,
                    elemental = actCalendar && ActIsElemental(actSelected) ? 2 : -1, items = Array.Empty<Item>() };
                if (r.elemental < 0) r.items = new[] { new Item { name = "QA reward - not granted", rarity = actSelected == 28 ? Rarity.Legendary : Rarity.Rare,
                    slot = Slot.Weapon, ilvl = Player.I ? Player.I.level : 1, forClass = Player.I ? Player.I.cls : PlayerClass.Warrior } };
                // AppendAct returns a new array, so the fixture's claimed lists are replaced, not
                // changed in place.
                if (actCalendar) actFixture.claimedDays = AppendAct(actFixture.claimedDays, actSelected); else actFixture.dailyClaimed = AppendAct(actFixture.dailyClaimed, actSelected);
                ShowActivityReward(r); return;
            }
            // The live result comes back through the ShowActivityReward callback.
            Activities.Claim(actCalendar ? "attendance" : "daily", actSelected, ShowActivityReward);
        }
        /// <summary>
        /// A null list is treated as empty, and duplicates are not checked: [1, 2] plus 4 gives [1,
        /// 2, 4].
        /// </summary>
        static int[] AppendAct(int[] old, int n) { old = old ?? Array.Empty<int>(); var r = new int[old.Length + 1]; Array.Copy(old, r, old.Length); r[old.Length] = n; return r; }
        void ShowActivityReward(Activities.Reward reward)
        {
            // A null reward leaves all panel state unchanged.
            if (reward == null) return;
            actReward = reward; actRevealIndex = 0; actReveal = true; actOdds = false; actDetailScroll = Vector2.zero;
            // The reveal flags are set even if the panel has closed, but the stage only starts
            // when the panel is open.
            if (!activitiesOpen) return;
            // The selection jumps to the rewarded cell when its index is in range for its kind.
            if (reward.kind == "attendance" && reward.index >= 1 && reward.index <= 28) { actCalendar = true; actSelected = reward.index; }
            else if (reward.kind == "daily" && reward.index >= 1 && reward.index <= 5) { actCalendar = false; actSelected = reward.index; }
            actSelectOnLoad = false;
            ActStage().RecipientClass = Player.I ? Player.I.cls : PlayerClass.Warrior;
            actStage.ReducedMotion = actReduced;
            // Attendance chests are chosen by ActTier, and daily index 1–5 maps to chests 0–4.
            // Both request 384x320.
            actStage.RequestChest(reward.kind == "attendance" ? ActTier(reward.index) : reward.index - 1, 384, 320);
            actStage.BeginReveal(reward.items ?? Array.Empty<Item>(), reward.elemental);
            // With reduced motion the reveal jumps straight to its end.
            if (actReduced) actStage.SkipReveal();
            if (!ArtAssets.ValidationMode)
            {
                bool special = reward.elemental >= 0;
                // The sound counts as special when the reward has an elemental or any item of
                // Legendary rarity or higher.
                if (reward.items != null) foreach (var it in reward.items) if (it.rarity >= Rarity.Legendary) special = true;
                actSoundPending = true; actSoundSpecial = special; Sfx.Play("ui", 0.35f);
            }
        }
        void EndActReveal()
        {
            // The first call skips an unfinished animation, and a second call clears the reveal
            // and its reward.
            if (actStage && !actStage.RevealFinished) { actStage.SkipReveal(); return; }
            actReveal = false; actDetailScroll = Vector2.zero; actReward = null;
        }
    }
}
