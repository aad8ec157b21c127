/*
 * Draws journal pages in immediate mode: a hunter-rank explainer, per-kind hunter rank cards, a
 * damage breakdown page that only VIP players see in full, and a paged talent board with a detail
 * side panel. Each method lays out its rects from the area it is given, then draws and handles
 * clicks in the same pass. The talent methods share the fields talentFocus, uxJrTalentFocusSeen,
 * uxJrTalentPick and uxJrTalentPage. UxJrTalents clamps them, UxJrTierColumn writes them on a
 * click, and UxJrTalentAside shows the focused tier and option. The last methods start a deferred
 * close of the orrin panel, either on request or from an Esc press.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        void UxJrHunterEmpty(Rect area, bool compact)
        {
            // Only the first line of the localized text is kept, because the thresholds in its
            // second line are shown by the tiles below. The `?? ""` keeps Split from running on a
            // null translation.
            string blurb = (Loc.T("Slay monsters to earn Hunter Ranks.\n10 / 50 / 200 of a kind = +5 / 10 / 15% damage to that kind.") ?? "").Split('\n')[0];
            float w = Mathf.Min(area.width - 16f, compact ? 460 : 560);
            float pad = compact ? 10 : 16;
            float headPx = compact ? 1.5f : 2f;
            float headH = UxFont.DisplayHeight(headPx) + UxFont.DisplayAccent(headPx);
            int lines = UxJournalParts.LineCount(blurb, w - pad * 2f, 15, false, 2);
            float tileH = compact ? 84 : 104;
            float gap = compact ? 6 : 10;

            // Height estimate from top to bottom: padding, heading, 8px gap, 19px per blurb line,
            // separator, tile row, 22px for the caption, padding.
            float contentH = pad + headH + 8f + lines * 19 + UxSdSep + tileH + 22f + pad;
            if (contentH > area.height)
            {
                // When the estimate overflows the area, the tiles absorb the whole shortfall but
                // never shrink below UxSdBar. For example, a non-compact tileH of 104 with a 30px
                // overflow becomes 74.
                tileH = Mathf.Max(UxSdBar, tileH - (contentH - area.height));
                // Recomputed with the shrunk tiles and capped at the area height, so the card
                // still fits when the tiles hit their floor.
                contentH = Mathf.Min(area.height, pad + headH + 8f + lines * 19 + UxSdSep + tileH + 22f + pad);
            }
            var r = UxDraw.Snap(new Rect(area.center.x - w / 2f, area.center.y - contentH / 2f, w, contentH));
            UxJournalParts.Card(r, UxTokens.Steel, false, compact ? 1f : 1.25f);
            float y = r.y + pad;

            Vector2 px = UxDraw.PixelsSize("gem", compact ? 1f : 1.25f);
            // Title width is capped so the gem, an 8px gap and the title all fit inside the
            // padding. The next line centers that whole group horizontally.
            float titleW = Mathf.Min(UxFont.DisplayWidth("HUNTER RANKS", headPx), r.width - pad * 2f - px.x - 8f);
            float rowX = Mathf.Round(r.center.x - (px.x + 8f + titleW) / 2f);
            float textY = y + UxFont.DisplayAccent(headPx);
            // Vertically centers the gem on the title's text line.
            UxDraw.Pixels(rowX, textY + UxFont.DisplayHeight(headPx) / 2f - px.y / 2f, "gem", compact ? 1f : 1.25f);
            UxFont.Display(new Rect(rowX + px.x + 8f, textY, r.xMax - pad - (rowX + px.x + 8f), UxFont.DisplayHeight(headPx)), "HUNTER RANKS", headPx, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1.25f);
            y += headH + 8f;

            UxJournalParts.Para(new Rect(r.x + pad, 0, r.width - pad * 2f, 0), y, blurb, 15, UxTokens.Ivory, TextAnchor.MiddleCenter, false, 2, 19f);
            y += lines * 19 + 12;

            // Three equal tiles share the padded width minus two gaps.
            float tileW = (r.width - pad * 2f - gap * 2f) / 3f;
            Vector2 ps = UxJournalParts.Size("pip", 2f);
            for (int i = 0; i < 3; i++)
            {
                var tile = UxDraw.Snap(new Rect(r.x + pad + i * (tileW + gap), y, tileW, tileH));
                UxDraw.Chamfer(tile, UxTokens.Navy900, UxDraw.Hair * 2f);
                // The third tile, the highest rank, gets a gold outline instead of steel.
                UxDraw.ChamferOutline(tile, i == 2 ? UxTokens.Gold : UxTokens.Steel, UxDraw.Hair);
                float tileTextPad = compact ? 7 : 10;
                float tileTextY = tile.y + tileTextPad;
                // Tile i lights pips 0..i, so the first tile shows one gold pip and the last shows
                // all three. The (p - 1) offset places the pips at -1, 0 and +1 steps around the
                // tile's center.
                for (int p = 0; p < 3; p++)
                    UxJournalParts.MaskAt(new Vector2(tile.center.x + (p - 1) * (ps.x + 3f), tileTextY + ps.y / 2f), "pip", 2f, p <= i ? UxTokens.Gold : UxTokens.Steel);
                // The space below the pips is split into two equal halves: the kill threshold goes
                // on top and the bonus below.
                float half = (tile.yMax - (tileTextY + ps.y + 4f)) / 2f;
                float textBlockY = tileTextY + ps.y + 4f;
                UxFont.Text(new Rect(tile.x + 4f, textBlockY, tile.width - 8f, half), Loc.Raw(string.Format(Loc.T("{0} kills") ?? "{0}", Mastery.Need[i])), compact ? 14 : 16, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
                // The bonus is computed rather than read from Mastery, as (i + 1) * 5, giving +5,
                // +10 and +15%.
                UxFont.Text(new Rect(tile.x + 4f, textBlockY + half, tile.width - 8f, half), Loc.Raw("+" + ((i + 1) * 5) + "%"), compact ? 16 : 20, UxTokens.Gold, TextAnchor.MiddleCenter, true);
            }
            // The caption sits 4px under the tiles, inside the 22px reserved for it in contentH.
            UxFont.Text(new Rect(r.x + pad, y + tileH + 4f, r.width - pad * 2f, 18f), "Kills of one kind, extra damage against that kind", 13, UxTokens.Muted, TextAnchor.MiddleCenter);
        }

        void UxJrHunterCard(Player p, EnemyKind k, Rect c, bool compact)
        {
            // Kill counts are indexed by the enum's integer value.
            int kills = p.beastKills[(int)k];
            int tier = Mastery.Tier(p, k);
            // Border colour: gold from tier 3, brighter steel for any lower rank, plain steel with
            // no rank.
            UxJournalParts.Card(c, tier >= 3 ? UxTokens.Gold : tier > 0 ? UxTokens.SteelHi : UxTokens.Steel, false, compact ? 1f : 1.25f);
            float pad = compact ? 8 : 10;
            float x = c.x + pad;
            float w = c.width - pad * 2f;
            // Centers a roughly 38px block (name row plus bar row) vertically, but never closer
            // than pad - 2 to the card's top.
            float topY = Mathf.Round(c.y + Mathf.Max(pad - 2f, (c.height - 38f) / 2f));

            Vector2 pip = UxJournalParts.Size("pip", 2f);
            for (int i = 0; i < 3; i++)
                UxJournalParts.MaskAt(new Vector2(x + pip.x / 2f + i * (pip.x + 3f), topY + 9f), "pip", 2f, (i < tier) ? UxTokens.Gold : UxTokens.Steel);

            float nameX = x + 3f * (pip.x + 3f) + 5f;
            string badge = tier > 0 ? "+" + (tier * 5) + "% damage" : "no rank yet";
            // Badge width is measured from the translated text and capped at 45% of the row. The
            // name then takes whatever is left, clamped to 0.
            float badgeW = Mathf.Min(Mathf.Ceil(UxFont.Width(Loc.T(badge) ?? "", 13, true)) + 2f, w * 0.45f);
            UxFont.Text(new Rect(nameX, topY, Mathf.Max(0, x + w - badgeW - 8f - nameX), 18f), Mastery.Pretty(k), 15, tier > 0 ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft, true);
            UxFont.Text(new Rect(x + w - badgeW, topY, badgeW, 18f), badge, 13, tier > 0 ? UxTokens.Gold : UxTokens.Muted, TextAnchor.MiddleRight, true);

            // Progress runs from the last reached threshold to the next one. If Need held 10 and
            // 50, a tier-1 player with 30 kills would get (30 - 10) / (50 - 10) = 0.5. At tier 3
            // the bar is simply full.
            int next = tier < 3 ? Mastery.Need[tier] : Mastery.Need[2];
            int prev = tier > 0 ? Mastery.Need[tier - 1] : 0;
            float frac = tier >= 3 ? 1f : Mathf.Clamp01((float)(kills - prev) / (next - prev));
            string killsLabel = (tier >= 3) ? kills + " slain" : kills + " / " + next;
            // The kill label gets at most 45% of the width, and the bar takes the rest, at least
            // 8px.
            float killsW = Mathf.Min(Mathf.Ceil(UxFont.Width(Loc.T(killsLabel) ?? "", 13, false)) + 2f, w * 0.45f);
            float midBarY = topY + 22f;
            UxJournalParts.ThinBar(new Rect(x, midBarY + 4f, Mathf.Max(8f, w - killsW - 8f), 6f), frac, tier >= 3 ? UxTokens.Gold : UxTokens.Violet500);
            UxFont.Text(new Rect(x + w - killsW, midBarY, killsW, 14f), killsLabel, 13, UxTokens.Muted, TextAnchor.MiddleRight);
        }

        void UxJrCombat(Player p, Rect inner, bool compact)
        {
            float small = compact ? 1.25f : 1.5f;

            // Non-VIP players get only an explanation and a button that opens the VIP screen. The
            // method returns before any stats are drawn.
            if (!Entitlements.Vip)
            {
                string body = Loc.T("Your damage, taken apart: by skill, by element, by kind of target, with crit rate and damage over time. A VIP comfort - it shows numbers, it never changes them.") ?? "";
                float w = Mathf.Min(inner.width - 24f, 560f);
                int lines = UxJournalParts.LineCount(body, w, 15, false, 6);
                float btnH = compact ? VipGlyphPitch07 : 36;
                // The paragraph, a 16px gap and the button are stacked and centered vertically as
                // one block.
                float totalH = lines * 19 + 16 + btnH;
                float topY = Mathf.Round(inner.center.y - totalH / 2f);
                UxJournalParts.Para(new Rect(inner.center.x - w / 2f, 0, w, 0), topY, body, 15, UxTokens.Ivory, TextAnchor.MiddleCenter, false, lines, 19f);
                var br = UxDraw.Snap(new Rect(inner.center.x - 110f, topY + lines * 19 + 16f, 220f, btnH));
                // The hit rect from UxMetrics.Hit drives button state and clicks, while br is what
                // gets drawn.
                var bb = UxMetrics.Hit(br);
                UxDraw.Button(br, "SEE VIP", UxDraw.Kind.Premium, UxJState(bb, true), compact ? 1.5f : 2f);
                if (UxJClick(bb))
                {
                    Sfx.Play("ui", 0.6f, 0.08f);
                    OpenVip(1);
                }
                return;
            }

            float barH = compact ? 40 : 44;
            float barGap = compact ? 6 : 8;
            var bar = new Rect(inner.x, inner.y, inner.width, barH);
            // Elapsed fight time. A negative Started yields 0, which drops avg DPS from the line.
            // Otherwise it is at least one second, so 300 damage 0.2s in shows 300 avg DPS, not
            // 1500.
            float at = CombatLog.Started >= 0f ? Mathf.Max(1f, Time.time - CombatLog.Started) : 0f;
            string total = UxFormat.Int(Mathf.RoundToInt(CombatLog.Total)) + " damage";
            // Crit and over-time percentages are guarded against zero hits or zero total. For
            // example, 12 crits in 40 hits shows 30%.
            string stats = (at > 0f ? "avg DPS " + Mathf.RoundToInt(CombatLog.Total / at) + "   " : "") + "peak DPS " + Mathf.RoundToInt(Session.peakDps) + "   crits " + (CombatLog.Hits > 0 ? Mathf.RoundToInt(100f * CombatLog.Crits / CombatLog.Hits) : 0) + "%   over time " + (CombatLog.Total > 0f ? Mathf.RoundToInt(100f * CombatLog.DotDmg / CombatLog.Total) : 0) + "%";
            float resetW = Mathf.Ceil(Mathf.Max(80f, UxFont.DisplayWidth("RESET", small) + 24f));
            float rowH = compact ? 28 : 30;
            var resetR = UxDraw.Snap(new Rect(bar.xMax - resetW, bar.center.y - rowH / 2f, resetW, rowH));
            var resetB = UxMetrics.Hit(resetR);
            UxDraw.Button(resetR, "RESET", UxDraw.Kind.Secondary, UxJState(resetB, true), small);
            // The total and stats strings were built before this point. A reset therefore still
            // shows the old numbers for this one pass, while the hit check below already sees the
            // cleared log.
            if (UxJClick(resetB)) { Sfx.Play("ui", 0.5f, 0.08f); CombatLog.Reset(); }

            // Stats text stops one separator width short of the reset button.
            float statsRight = resetR.x - UxSdSep;
            UxFont.Display(new Rect(bar.x + 2f, bar.y, statsRight - bar.x, compact ? 18 : 22), total, compact ? 1.75f : 2f, UxTokens.Gold, TextAnchor.MiddleLeft, true, 1.25f);
            UxFont.Text(new Rect(bar.x + 2f, bar.y + (compact ? 20 : 24), statsRight - bar.x, 16), stats, 13, UxTokens.Muted);

            var list = UnityEngine.Rect.MinMaxRect(inner.x, bar.yMax + barGap, inner.xMax, inner.yMax);
            // With no hits, a placeholder replaces the three columns.
            if (CombatLog.Hits == 0) { UxFont.Text(list, "Hit something - the numbers fill in as you fight.", 15, UxTokens.Muted, TextAnchor.MiddleCenter); return; }
            float colW = (list.width - barGap * 2f) / 3f;
            UxJrCombatColumn(UxDraw.Snap(new Rect(list.x, list.y, colW, list.height)), "BY SKILL", CombatLog.Skills, compact);
            UxJrCombatColumn(UxDraw.Snap(new Rect(list.x + colW + barGap, list.y, colW, list.height)), "BY ELEMENT", CombatLog.Elements, compact);
            UxJrCombatColumn(UxDraw.Snap(new Rect(list.x + (colW + barGap) * 2f, list.y, colW, list.height)), "BY TARGET", CombatLog.Targets, compact);
        }

        void UxJrCombatColumn(Rect col, string title, System.Collections.Generic.Dictionary<string, CombatLog.Line> d, bool compact)
        {
            UxDraw.Card(col, false, compact ? 1f : 1.25f);
            float y = UxDraw.CardTitle(col, title, compact ? 1.25f : 1.5f, compact ? 6 : 8, compact ? 1f : 1.25f, TextAnchor.MiddleLeft);
            UxDraw.HLine(col.x + 10f, col.xMax - 10f, y, UxTokens.Steel);
            var rows = CombatLog.Sorted(d);
            // Bars are scaled against the first sorted row's damage, floored at 1 so an empty or
            // zero-damage list never divides by zero.
            float max = rows.Count > 0 ? Mathf.Max(1f, rows[0].dmg) : 1f;
            float top = y + 6f;
            const float rowStep = 42f;
            float tx = col.x + 10f, tw = col.width - 20f;
            // Only rows whose full 42px step fits above a 4px bottom margin are drawn, with no
            // scrolling. For example, 200px of space shows 4 rows and drops the rest.
            int n = Mathf.Min(rows.Count, Mathf.FloorToInt((col.yMax - 4f - top) / rowStep));
            for (int i = 0; i < n; i++)
            {
                var row = rows[i];
                // The percentage is a share of the overall combat total, so each column splits
                // that same total.
                string pct = Mathf.RoundToInt((CombatLog.Total > 0f ? row.dmg / CombatLog.Total : 0f) * 100f) + "%";
                float pw = Mathf.Ceil(UxFont.Width(pct, 13, true)) + 2f;
                UxFont.Text(new Rect(tx, top, tw - pw - 6f, 16f), row.key, 13, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
                UxFont.Text(new Rect(tx + tw - pw, top, pw, 16f), pct, 13, UxTokens.Gold, TextAnchor.MiddleRight, true);
                UxJournalParts.ThinBar(new Rect(tx, top + 18f, tw, 6f), row.dmg / max, UxTokens.Violet500);
                // The sub line shows damage, hit count and crit rate for that key, with the crit
                // rate guarded against zero hits.
                string sub = UxFormat.Int(Mathf.RoundToInt(row.dmg)) + "  -  " + row.hits + " hits, " + (row.hits > 0 ? Mathf.RoundToInt(100f * row.crits / row.hits) : 0) + "% crit";
                UxFont.Text(new Rect(tx, top + 26f, tw, 15f), sub, 13, UxTokens.Muted, TextAnchor.MiddleLeft);
                top += rowStep;
            }
        }

        void UxJrTalents(Player p, Rect inner, bool compact, bool desk)
        {
            int tiers = 6;
            float gap = compact ? 6 : 8;
            // Focus is kept within the six tiers before it is used as an index.
            talentFocus = Mathf.Clamp(talentFocus, 0, tiers - 1);
            // When focus moves to another tier, the highlighted option resets to the player's
            // chosen option there. A negative value (nothing chosen yet) falls back to 0.
            if (talentFocus != uxJrTalentFocusSeen)
            {
                uxJrTalentFocusSeen = talentFocus;
                uxJrTalentPick = Mathf.Max(0, p.talents[talentFocus]);
            }
            uxJrTalentPick = Mathf.Clamp(uxJrTalentPick, 0, 2);
            // The side panel takes about a third of the width, kept within fixed minimum and
            // maximum widths.
            float asideW = Mathf.Round(Mathf.Clamp(inner.width * (desk ? 0.30f : 0.32f), compact ? 150 : 170, desk ? 340 : 230));
            var aside = UxDraw.Snap(new Rect(inner.xMax - asideW, inner.y, asideW, inner.height));
            Rect header, board;
            UxJrSplit(UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inner.x, inner.y, aside.x - gap, inner.yMax)), compact, out header, out board);

            float colMin = compact ? 140 : (desk ? 170 : 110);
            // Columns per page is how many colMin-wide columns plus gaps fit. For example, a 600px
            // board with gap 8 and colMin 170 gives floor(608 / 178) = 3, so 2 pages.
            int perPage = Mathf.Clamp(Mathf.FloorToInt((board.width + gap) / (colMin + gap)), 1, tiers);
            int pageCount = UxJournalParts.Pages(tiers, perPage);
            // The shown page always follows the focused tier.
            uxJrTalentPage = Mathf.Clamp(talentFocus / perPage, 0, pageCount - 1);
            int pending = PendingTalents(p);
            int unlocked = Talents.UnlockedTiers(p.level);
            string status = (pending > 0) ? pending + (pending == 1 ? " CHOICE WAITING" : " CHOICES WAITING") : unlocked + " / " + tiers + " CHOSEN";
            int page = uxJrTalentPage;
            uxJrTalentPage = UxJHeader(header, status, (pending > 0) ? UxTokens.Gold : UxTokens.Success, uxJrTalentPage, pageCount, compact);
            if (uxJrTalentPage != page)
                talentFocus = Mathf.Min(tiers - 1, uxJrTalentPage * perPage);

            int first = uxJrTalentPage * perPage;
            // The last page may hold fewer tiers. With 4 per page, page 1 holds tiers 4 and 5.
            int count = Mathf.Min(tiers, first + perPage) - first;
            // Width is divided by perPage, not count, so a short last page leaves empty space
            // instead of stretching its columns.
            float w = (board.width - gap * (perPage - 1)) / perPage;
            for (int i = 0; i < count; i++)
                UxJrTierColumn(p, first + i, UxDraw.Snap(new Rect(board.x + i * (w + gap), board.y, w, board.height)), compact);

            UxJrTalentAside(p, aside, talentFocus, uxJrTalentPick, compact, desk);
        }

        void UxJrTierColumn(Player p, int tier, Rect col, bool compact)
        {
            bool unlocked = p.level >= Talents.UnlockLevel[tier];
            bool focused = tier == talentFocus;
            UxJournalParts.Card(col, focused ? UxTokens.SteelHi : UxTokens.Steel, false, compact ? 1f : 1.25f);
            float pad = compact ? 6 : 8;
            float x = col.x + pad;
            float w = col.width - pad * 2f;
            // The whole TierName list is passed, so every column gets the same title size.
            float titlePx = UxJournalParts.CommonDisplayPx(Talents.TierName, w - 22f, compact ? 1.25f : 1.5f);
            float titleH = UxFont.DisplayHeight(titlePx);
            float y = col.y + pad + UxFont.DisplayAccent(titlePx);

            UxJournalParts.GlyphAt(new Vector2(x + 8f, y + titleH / 2f), tierGlyph[tier], 1.5f, unlocked ? UxTokens.Violet300 : UxTokens.SteelHi);
            UxFont.Display(new Rect(x + 20f, y, w - 20f, titleH), Talents.TierName[tier], titlePx, unlocked ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft, true, 1f);
            y += titleH + 3f;
            // A negative entry in p.talents means nothing has been chosen for that tier yet.
            bool readyForPick = unlocked && p.talents[tier] < 0;
            string meta = !unlocked ? "Opens at level " + Talents.UnlockLevel[tier] : (readyForPick ? "Choose one!" : "LV " + Talents.UnlockLevel[tier]);
            UxFont.Text(new Rect(x, y, w, 16f), meta, 13, !unlocked ? UxTokens.Muted : (readyForPick ? UxTokens.Gold : UxTokens.Muted), TextAnchor.MiddleLeft, readyForPick);
            y += 18f;
            UxDraw.HLine(x, x + w, y, UxTokens.Steel);
            y += compact ? 4 : 6;
            float gap = compact ? 4 : 6;
            // The three options share the remaining height evenly, with two gaps between them.
            float optH = (col.yMax - pad - y - gap * 2f) / 3f;
            float sigilPx = compact ? 12 : 14;
            float rail = x + sigilPx / 2f;
            // The rail runs from the first option's center, y + optH / 2, to the third option's
            // center, y + 2.5 * optH + 2 * gap.
            UxDraw.VLine(rail, y + optH / 2f, y + optH * 2.5f + gap * 2f, unlocked ? UxTokens.Violet700 : UxTokens.Steel);
            for (int o = 0; o < 3; o++)
            {
                var option = UxDraw.Snap(new Rect(x - 2f, y + o * (optH + gap), w + 4f, optH));
                bool chosen = p.talents[tier] == o;
                // The picked highlight shows only in the focused column, since uxJrTalentPick
                // belongs to that tier.
                bool picked = focused && uxJrTalentPick == o;
                var hit = UxMetrics.Hit(option);
                // Hover highlighting is skipped while touch controls are active.
                bool hover = option.Contains(mouse) && !TouchControls.Active;
                if (picked || hover)
                {
                    UxDraw.Fill(option, picked ? UxTokens.Selected : UxTokens.Navy700);
                    UxDraw.Frame(option, picked ? UxTokens.Violet500 : UxTokens.SteelHi, UxDraw.Hair);
                }
                var sig = UxDraw.Snap(new Rect(rail - sigilPx / 2f + 2f, option.center.y - sigilPx / 2f, sigilPx, sigilPx));
                UxDraw.Chamfer(sig, chosen ? UxTokens.Gold : unlocked ? UxTokens.Violet500 : UxTokens.Navy900, UxDraw.Hair);
                UxDraw.ChamferOutline(sig, chosen ? UxTokens.GoldInk : unlocked ? UxTokens.VioletInk : UxTokens.Steel, UxDraw.Hair);
                Talents.Def cr = Talents.Get(Talents.At(tier, o));
                float dotX = sig.xMax + 6f;
                float nameW = option.xMax - 4f - dotX;
                string tname = Loc.T(cr.name) ?? "";
                // A second name line is allowed only when the option is at least MobileTouch tall.
                int nameLines = optH >= MobileTouch ? Mathf.Min(2, UxJournalParts.LineCount(tname, nameW, 13, true)) : 1;
                string status = chosen ? "Active" : (!unlocked ? "Locked" : "Available");
                float blockH = nameLines * 16 + 16;
                float blockY = Mathf.Round(option.center.y - blockH / 2f);
                UxJournalParts.Para(new Rect(dotX, 0, nameW, 0), blockY, tname, 13, unlocked ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft, true, nameLines, 16f);
                UxFont.Text(new Rect(dotX, blockY + nameLines * 16, nameW, 16f), status, 13, chosen ? UxTokens.Gold : UxTokens.Muted, TextAnchor.MiddleLeft);
                // A click only focuses and highlights the option. Choosing it is done by the side
                // panel's button. Setting uxJrTalentFocusSeen here stops UxJrTalents from
                // resetting the pick on the next pass.
                if (UxJClick(hit)) { talentFocus = tier; uxJrTalentFocusSeen = tier; uxJrTalentPick = o; Sfx.Play("ui", 0.45f, 0.08f); }
            }
        }

        void UxJrTalentAside(Player p, Rect r, int tier, int k, bool compact, bool desk)
        {
            UxDraw.Panel(r, compact ? 1f : 1.25f);
            Talents.Def d = Talents.Get(Talents.At(tier, k));
            bool unlocked = p.level >= Talents.UnlockLevel[tier];
            bool chosen = p.talents[tier] == k;
            bool inCombat = p.InCombat;
            float pad = compact ? 8 : 12;
            float x = r.x + pad;
            float w = r.width - pad * 2f;
            float btnH = compact ? 30 : 36;
            float btnPx = compact ? 1.5f : 1.75f;
            // The button is pinned to the panel's bottom edge. The status text is stacked up from
            // it, and the description fills the space above.
            var btn = UxDraw.Snap(new Rect(x, r.yMax - pad - btnH, w, btnH));
            var bb = UxMetrics.Hit(btn);
            string label = chosen ? "ACTIVE" : (!unlocked ? "LOCKED" : (inCombat ? "IN COMBAT" : "CHOOSE"));
            // The button is disabled when the option is already active, the tier is locked, or the
            // player is in combat. PickTalent is reached only when none of these hold.
            bool disabled = chosen || !unlocked || inCombat;
            UxDraw.Button(btn, label, UxDraw.Kind.Primary, disabled ? UxDraw.State.Disabled : UxJState(bb, true), btnPx, chosen ? UxTokens.Gold : ((inCombat && unlocked) ? (Color?)UxTokens.Danger : null));
            if (!disabled && UxJClick(bb)) PickTalent(p, tier, k);

            float y = r.y + pad;
            float sq = compact ? 36 : 48;
            var tile = UxDraw.Snap(new Rect(x, y, sq, sq));
            UxDraw.Chamfer(tile, UxTokens.Navy900, UxDraw.Hair * 2f);
            UxDraw.ChamferOutline(tile, chosen ? UxTokens.Gold : UxTokens.Steel, UxDraw.Hair * (chosen ? 2f : 1f));
            UxJournalParts.GlyphAt(tile.center, tierGlyph[tier], sq * 0.66f / 7f, !unlocked ? UxTokens.SteelHi : (chosen ? UxTokens.Gold : UxTokens.Violet300));
            float tx = tile.xMax + 8f;
            float tw = r.xMax - pad - tx;
            string dname = Loc.T(d.name) ?? "";
            int nameLines = UxJournalParts.LineCount(dname, tw, 15, true);
            // Centers the name and tier-line block against the icon tile without letting it rise
            // above the tile's top.
            float blockY = y + Mathf.Max(0, (sq - nameLines * 18 - 16f) / 2f);
            UxJournalParts.Para(new Rect(tx, 0, tw, 0), blockY, dname, 15, unlocked ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft, true, nameLines, 18f);
            UxFont.Text(new Rect(tx, blockY + nameLines * 18, tw, 16f), Loc.Raw(Loc.T(Talents.TierName[tier]) + "  ·  " + Loc.T("LV") + " " + Talents.UnlockLevel[tier]), 13, UxTokens.Muted, TextAnchor.MiddleLeft);
            y += sq + (compact ? 6 : 10);
            UxDraw.HLine(x + 8f, x + w - 8f, y, UxTokens.Steel);
            UxDraw.PixelsCentered(new Vector2(r.center.x, y), "gem", compact ? 0.75f : 1f);
            y += compact ? 6 : 10;

            // Priority order for the message: locked, then in combat, then not yet chosen, then a
            // swap hint that differs between desk and touch layouts.
            string statusLine = !unlocked ? "Opens at level " + Talents.UnlockLevel[tier] + " - you are level " + p.level
                : inCombat ? "In combat - talents are locked" : p.talents[tier] < 0 ? "Choose one - you can swap later" : desk ? "One choice per tier. Swap freely anywhere - just not in the middle of a fight." : "Tap another to swap";
            Color statusColor = (inCombat && unlocked) ? UxTokens.Danger : (!unlocked ? UxTokens.Muted : (p.talents[tier] < 0 ? UxTokens.Gold : UxTokens.Muted));
            string stat = Loc.T(statusLine) ?? "";
            int statLines = UxJournalParts.LineCount(stat, w, 13, false, 3);
            // The status paragraph's bottom stays 6px above the button, so extra lines (up to 3)
            // push it upward.
            float statusY = btn.y - 6f - statLines * 15;
            UxJournalParts.Para(new Rect(x, 0, w, 0), statusY, stat, 13, statusColor, TextAnchor.MiddleCenter, false, statLines, UxDeskReadPx);

            string txt = UxFormat.Decimals(Loc.T(d.desc) ?? "");
            // The description gets as many 17px lines as fit between the divider and the status
            // text, with at least one line.
            int avail = Mathf.Max(1, Mathf.FloorToInt((statusY - 6f - y) / 17f));
            UxJournalParts.Para(new Rect(x, 0, w, 0), y, txt, 14, unlocked ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, false, avail, 17f);
        }

        static bool UxOrrinRouted => UxPnRoute("ux.orrin");

        /// <summary>
        /// Sets the due flag and always returns true.
        /// </summary>
        bool UxOrrinMark() { uxPnOrrinDue = true; return true; }

        /// <summary>
        /// Handles Esc only when uxOrFrame is from this frame or the previous one, no close is
        /// already running, and Curio.I is present. It returns true only when it started the close.
        /// </summary>
        bool UxOrrinEscBack()
        {
            if (Time.frameCount - uxOrFrame > 1) return false;
            if (uxOrClosing) return false;
            if (!Curio.I) return false;
            UxOrClose(true);
            return true;
        }

        /// <summary>
        /// The uxOrClosing guard makes repeated calls do nothing, so the sound and input handling
        /// run once per close. The start time uses unscaled time, so the close timing is unaffected
        /// by the game's time scale.
        /// </summary>
        void UxOrClose(bool back)
        {
            if (uxOrClosing) return;
            uxOrClosing = true;
            uxOrCloseBack = back;
            uxOrCloseAt = Time.unscaledTime;
            Class03ConsumeInput();
            Sfx.Play("ui", 0.5f, 0.08f);
        }
    }
}
