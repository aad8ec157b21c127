using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Lays out the spell book centred on cx at y. On a touch screen with the book left of
        /// centre it uses the compact sizes and may move the book clear of the touch buttons; width
        /// and x0 are derived after any move.
        /// </summary>
        SpellbookLayout27 ComputeSpellbookLayout27(float cx, float y)
        {
            bool mobileDesk = TouchControls.Active && cx < VW * 0.5f - 1f;
            var L = new SpellbookLayout27
            {
                compact = mobileDesk,
                clear = true,
                cx = cx,
                y = y,
                cell = mobileDesk ? 32f : 36f,
                gap = mobileDesk ? 4f : 5f,
                groupGap = mobileDesk ? 10f : 14f,
                rowGap = mobileDesk ? 18f : 22f,
                freeLeft = 8f,
                freeRight = VW - 8f
            };
            // If neither row is clear, clear stays false and the book keeps the given cx and y
            // with the full free span.
            if (mobileDesk)
            {
                // Search the first of two rows that is clear of the touch buttons and
                // wide enough for the book, then centre it in the free span there.
                L.clear = false;
                for (int row = 0; row < 2; row++)
                {
                    // Candidate rows are 36 px apart.
                    float rowY = y + row * 36f;
                    float left = 8f;
                    float right = VW - 8f;
                    foreach (var bb in TouchControls.Buttons)
                    {
                        TouchControls.Btn b = bb;
                        if (!TouchControls.Visible(b)) continue;
                        // Each visible button keeps its radius plus 14 px clear of the book.
                        float need = b.r + 14f;
                        // dy is the vertical distance from the button centre to the band the book
                        // occupies, from 30 px above the row to 110 px below it; it is zero when
                        // the centre lies inside that band.
                        float dy = Mathf.Max(0f, Mathf.Max(rowY - 30f - b.c.y, b.c.y - (rowY + 110f)));
                        if (dy >= need) continue;
                        // Half-width of the keep-out circle at that height, e.g. need 50 and dy 30
                        // give dx 40.
                        float dx = Mathf.Sqrt(need * need - dy * dy);
                        // Buttons on the left half push the left edge of the free span right, the
                        // others push the right edge left, each with 8 px more margin.
                        if (b.c.x < VW * 0.5f) left = Mathf.Max(left, b.c.x + dx + 8f);
                        else right = Mathf.Min(right, b.c.x - dx - 8f);
                    }
                    // The row needs at least 416 px (26 × 16) free.
                    if (right - left < 26 * 16f) continue;
                    // 208 is half of 416, so a book up to 416 px wide centred here stays inside
                    // the free span; the compact width is 386.
                    L.cx = Mathf.Clamp(cx, left + 208f, right - 208f);
                    L.y = rowY;
                    L.freeLeft = left;
                    L.freeRight = right;
                    L.clear = true;
                    break;
                }
            }
            // Ten cells, nine gaps and three group gaps, matching the drawing loop: 36*10 + 5*9 +
            // 14*3 = 447 on desktop, 32*10 + 4*9 + 10*3 = 386 compact.
            L.width = L.cell * 10 + L.gap * 9 + L.groupGap * 3;
            // Rounded so the cells land on whole pixels.
            L.x0 = Mathf.Round(L.cx - L.width / 2f);
            return L;
        }

        /// <summary>
        /// Scale for a spell name to fit the available width, with 1 px spare and 2 units of
        /// padding on the raw width; e.g. raw 60 in 121 gives 120 / 62 ≈ 1.94. The 1.6 floor means
        /// a long name can still overrun.
        /// </summary>
        static float SpellbookNameScale27(string text, float available)
        {
            float raw = PixelFont.Width(text, 1f);
            return Mathf.Clamp((available - 1f) / (raw + 2f), 1.6f, 2f);
        }

        /// <summary>
        /// Draws the spell book, rank, status tags, orb readout and, on desktop, a hover tooltip.
        /// Returns whether the pointer is over the book frame or the readout.
        /// </summary>
        bool DrawSpellbook(Player p, TaoistKit tk, float cx, float y)
        {
            SpellbookLayout27 L = ComputeSpellbookLayout27(cx, y);
            float cell = L.cell, gap = L.gap, groupGap = L.groupGap, rowGap = L.rowGap;
            // The layout may have moved the book, so everything after this, including the readout,
            // follows the moved cx and y.
            cx = L.cx; y = L.y;
            float width = L.width;
            float x0 = L.x0;
            float now = Time.unscaledTime;
            string pred = tk.Predicted;
            // Highlights last 2.5 s after an orb is gathered and 1.5 s after an invoke; either
            // keeps the panel at full opacity.
            bool orbGlow = now - tk.LastOrbAt < 2.5f;
            bool triGlow = now - tk.LastInvokeAt < 1.5f;
            float sy = y;
            // 12 px padding round the cells; the height also covers the recipe gems drawn 8 px
            // below each cell.
            var frame = new Rect(x0 - 12f, sy - 12f, width + 24f, cell + 30f);
            float alpha = orbGlow || triGlow || frame.Contains(mouse) ? 1f : 0.82f;
            Rect(frame, new Color(0.02f, 0.02f, 0.045f, 0.7f * alpha));
            Frame(frame, new Color(0.75f, 0.6f, 1f, 0.25f * alpha), 1);
            int hoverIdx = -1; Rect hoverRect = default(Rect);
            float sx = x0;
            for (int i = 0; i < TaoistKit.Book.Length; i++)
            {
                // Group gaps before slots 3, 6 and 9 give three groups of three and a last single
                // slot, as the layout width assumes.
                if (i == 3 || i == 6 || i == 9) sx += groupGap;
                string sp = TaoistKit.Book[i];
                Element[] rec = TaoistKit.RecipeOf(sp);
                var cellRect = new Rect(sx, sy, cell, cell);
                // A bar 7 px above each group spans its cells, tinted by the first element of the
                // group's first recipe; the last group's bar is white.
                if (i == 0 || i == 3 || i == 6 || i == 9)
                {
                    int clusterCount = i == 9 ? 1 : 3;
                    float clusterW = cell * clusterCount + gap * (clusterCount - 1);
                    Color clusterDot = i == 9 ? Art.Hex("f4f0ff") : TaoistKit.OrbColor(rec[0]);
                    Rect(new Rect(sx, sy - 7f, clusterW, 3f), new Color(clusterDot.r, clusterDot.g, clusterDot.b, 0.85f * alpha));
                }
                bool casting = sp == pred;
                bool s1 = sp == tk.slot1, s2 = sp == tk.slot2;
                Color sc = TaoistKit.SpellColor(sp);
                // span is floored at 0.01 because cd / span sets the height of the cooldown shade.
                float cd = tk.Cd(sp), span = Mathf.Max(0.01f, tk.CdTotal(sp));
                Rect(cellRect, new Color(0f, 0f, 0f, 0.88f * alpha));
                Rect(new Rect(cellRect.x + 2, cellRect.y + 2, cellRect.width - 4, cellRect.height - 4),
                    new Color(sc.r * 0.14f, sc.g * 0.14f, sc.b * 0.14f, alpha));
                Color prev = GUI.color;
                // Icon opacity is 0.45 while cooling down, full when slotted or predicted, and
                // 0.78 otherwise.
                GUI.color = new Color(1f, 1f, 1f, (cd > 0f ? 0.45f : (s1 || s2 || casting ? 1f : 0.78f)) * alpha);
                GUI.DrawTexture(new Rect(cellRect.x + 3, cellRect.y + 3, cell - 6, cell - 6), SpellTex(sp));
                GUI.color = prev;
                if (cd > 0f)
                {
                    // The shade covers the share of cooldown still left, from the top down; e.g. 3
                    // s of 12 darkens the top quarter. Clamp01 keeps it inside the cell.
                    Rect(new Rect(cellRect.x + 3, cellRect.y + 3, cell - 6, (cell - 6) * Mathf.Clamp01(cd / span)),
                        new Color(0f, 0f, 0f, 0.6f));
                    // One decimal under a second and whole seconds above, so 0.4 shows "0.4" and
                    // 2.6 shows "3".
                    PixelFont.Draw(cellRect.center.x, cellRect.y + 12, cd.ToString(cd < 1f ? "0.0" : "0"), 2, Color.white, true, true, true);
                }
                Color bcol = (s1 || s2)
                    ? Color.Lerp(sc, Color.white, 0.3f)
                    : new Color(sc.r * 0.5f, sc.g * 0.5f, sc.b * 0.5f, 0.95f * alpha);
                Frame(cellRect, bcol, (s1 || s2) ? 2 : 1);
                if (casting)
                {
                    // pulse runs 0..1, so the outline spreads between 2 and 5 px in whole pixels.
                    float pulse = (Mathf.Sin(now * 6f) + 1f) * 0.5f, spread = 2f + Mathf.Round(pulse * 3f);
                    Frame(new Rect(cellRect.x - spread, cellRect.y - spread, cellRect.width + spread * 2f, cellRect.height + spread * 2f),
                        new Color(1f, 0.88f, 0.54f, 0.6f + 0.4f * pulse), 2);
                }
                if (s1 || s2)
                {
                    string tag = s1 ? "I" : "II";
                    float tw = PixelFont.Width(tag, 1.5f) + 6;
                    var badge = new Rect(cellRect.xMax - tw + 2, cellRect.y - 6, tw, 12);
                    Rect(badge, new Color(0.08f, 0.07f, 0.12f, 1f));
                    Frame(badge, Color.Lerp(sc, Color.white, 0.3f), 1);
                    PixelFont.Draw(badge.x + 3, badge.y + 2, tag, 1.5f, Art.Hex("ffe8c0"), false, true, true);
                }
                // Recipes are read as three elements here and in the tooltip.
                for (int o = 0; o < 3; o++)
                    OrbGem(cellRect.x + 7 + o * 11, cellRect.yMax + 8, 5f, rec[o], alpha * (cd > 0f ? 0.6f : 1f), 0f);
                if (cellRect.Contains(mouse)) { hoverIdx = i; hoverRect = cellRect; }
                sx += cell + gap;
            }
            // Rank is 1-based and must lie within Roman's length.
            string rankText = "RANK " + TaoistKit.Roman[tk.Rank - 1];
            float rw = PixelFont.Width(rankText, 1.8f);
            // In compact mode the rank and tags share a 406 px line starting 203 px left of the
            // book's centre.
            float compactLeft = cx - 203f;
            float compactSpan = 406f;
            // Compact puts the rank above the book at the start of that line; otherwise it is
            // right-aligned 22 px left of the cells.
            PixelFont.Draw(L.compact ? compactLeft : x0 - 22f - rw, L.compact ? sy - 28f : sy + 12f, rankText, 1.8f,
                new Color(0.82f, 0.72f, 1f, alpha), false, true, true);
            var statusParts = new List<KeyValuePair<string, Color>>();
            if (tk.Overload) statusParts.Add(new KeyValuePair<string, Color>("OVERLOAD", Color.white));
            if (tk.HarmonyLeft > 0f) statusParts.Add(new KeyValuePair<string, Color>("TRI " + Mathf.CeilToInt(tk.HarmonyLeft), Art.Hex("ffe08a")));
            if (tk.Quickened) statusParts.Add(new KeyValuePair<string, Color>("QUICK", Art.Hex("e0a0ff")));
            if (tk.Veiled) statusParts.Add(new KeyValuePair<string, Color>("VEIL", Art.Hex("bfe6ff")));
            // On the compact layout the gap between tags shrinks so that they fit
            // beside the rank.
            float compactTagGap = 14f;
            if (L.compact && statusParts.Count > 0)
            {
                // need is the rank plus all tag widths. The leftover is shared over one gap per
                // tag, the first following the rank, and clamped to 4..14 px; e.g. 406 - 346 with
                // two tags gives 30, clamped to 14.
                float need = rw; foreach (var e in statusParts) need += PixelFont.Width(e.Key, 1.8f);
                compactTagGap = Mathf.Clamp((compactSpan - need) / statusParts.Count, 4f, 14f);
            }
            // On touch without compact the tags start at the book's left edge above it; desktop
            // puts them 22 px right of the cells.
            float z = L.compact ? compactLeft + rw + compactTagGap : TouchControls.Active ? x0 : x0 + width + 22f;
            float statusY = TouchControls.Active ? sy - 28f : sy + 12f;
            foreach (var part in statusParts)
            {
                // OVERLOAD flashes between 0.2 and 1 opacity; the tags ignore the panel's hover
                // alpha.
                float alphaPart = part.Key == "OVERLOAD" ? 0.6f + 0.4f * Mathf.Sin(now * 8f) : 1f;
                PixelFont.Draw(z, statusY, part.Key, 1.8f,
                    new Color(part.Value.r, part.Value.g, part.Value.b, alphaPart), false, true, true);
                z += PixelFont.Width(part.Key, 1.8f) + compactTagGap;
            }
            float readY = y + cell + rowGap + 4f;
            string pend = pred;

            const float UxSpellReadH = 56f;
            float spellReadW = 106f;
            float slotW = 250f;
            // 106 + 34 + 250 = 390 px, centred on the book's cx.
            float readW = spellReadW + 34f + slotW;
            float spellReadX = Mathf.Round(cx - readW / 2f);
            var readout = new Rect(spellReadX - UxSdSep, readY - 6, readW + 24f, UxSpellReadH);
            Rect(readout, new Color(0.02f, 0.02f, 0.045f, 0.78f));
            Frame(readout, new Color(0.75f, 0.6f, 1f, 0.3f), 1);
            // Three orb places 38 px apart are filled from tk.orbs in order; the rest are drawn as
            // empty boxes.
            for (int o = 0; o < 3; o++)
            {
                float ox = spellReadX + UxDeskReadPx + o * 38f;
                float oy = readY + 22f;
                if (o < tk.orbs.Count)
                {
                    // The newest orb swells by up to 25% and shrinks back over 0.6 s; e.g. 0.3 s
                    // after it is gathered it is 1.125 times its size.
                    bool fresh = o == tk.orbs.Count - 1 && orbGlow && now - tk.LastOrbAt < 0.6f;
                    float size = fresh ? UxDeskReadPx * (1f + 0.25f * (1f - (now - tk.LastOrbAt) / 0.6f)) : UxDeskReadPx;
                    // With three orbs held, the first is drawn at 0.72 opacity.
                    float oalpha = o == 0 && tk.orbs.Count == 3 ? 0.72f : 1f;
                    OrbGem(ox, oy, size, tk.orbs[o], oalpha, fresh ? 1f : 0.4f);
                }
                else
                {
                    Rect(new Rect(ox - UxDeskReadPx, oy - UxDeskReadPx, UxHdAccount, UxHdAccount), new Color(1f, 1f, 1f, 0.05f));
                    Frame(new Rect(ox - UxDeskReadPx, oy - UxDeskReadPx, UxHdAccount, UxHdAccount), new Color(1f, 1f, 1f, 0.15f), 1);
                }
            }
            // arrow from the gathered orbs to the spell they make
            float glyphX = spellReadX + spellReadW + 8f;
            float glyphIdent = readY + 22f;
            // The arrow takes the predicted spell's colour, or faint white when no spell is
            // predicted.
            Color gemCol = pend != null ? TaoistKit.SpellColor(pend) : new Color(1f, 1f, 1f, 0.3f);
            for (int s = 0; s < 4; s++) Rect(new Rect(glyphX + s * 3, glyphIdent - 1, 2, 3), gemCol);
            // The head is five 1-px columns with heights 11, 9, 7, 5 and 3, each centred on the
            // shaft.
            for (int k = 0; k < 5; k++) Rect(new Rect(glyphX + UxSdSep + k, glyphIdent - 5 + k, 2, 11 - k * 2), gemCol);
            float rx = spellReadX + spellReadW + 34f, ry = readY, rw2 = slotW;
            var rect = new Rect(rx, ry, rw2, 44);
            if (pend != null)
            {
                Color sc = TaoistKit.SpellColor(pend);
                float cd = tk.Cd(pend);
                // abilities[6] supplies the invoke cooldown that is also shown in the state line.
                bool invokeReady = p.abilities[6].cdLeft <= 0f;
                // The predicted spell cannot be invoked while it already sits in slot I.
                bool canInvoke = pend != tk.slot1;
                Rect(rect, new Color(sc.r * NpcPromptOutTime, sc.g * NpcPromptOutTime, sc.b * 0.16f, 0.95f));
                // The border pulses and thickens only when invoking is possible now.
                float inPulse = canInvoke && invokeReady ? (Mathf.Sin(now * 6f) + 1f) * 0.5f : 0f;
                Frame(rect, new Color(sc.r, sc.g, sc.b, 0.55f + 0.45f * inPulse), canInvoke && invokeReady ? 2 : 1);
                var cell2 = new Rect(rect.x + 4, rect.y + 4, 36, 36);
                Rect(cell2, Color.black);
                GUI.DrawTexture(new Rect(cell2.x + 2, cell2.y + 2, cell2.width - 4, cell2.height - 4), SpellTex(pend));
                string keyLabel = Keybinds.Label(GameInput.K.F);
                float btnW = PixelFont.Width(keyLabel, 2f) + UxSdSep;
                var button = new Rect(rect.xMax - btnW - 6, rect.y + 11, btnW, 22);
                string pname = Loc.Upper(Loc.T(TaoistKit.SpellName(pend)));
                float x1 = cell2.xMax + (TouchControls.Active ? 4 : 10);
                // On touch the name is shrunk to fit between its start and the key button with 3
                // px spare; desktop uses a fixed scale of 2.
                float nS = TouchControls.Active ? SpellbookNameScale27(pname, button.x - x1 - 3f) : 2f;
                PixelFont.Draw(x1, rect.y + (TouchControls.Active ? 6 : 8), pname, nS,
                    Color.Lerp(sc, Color.white, 0.35f), false, true, true);
                string state;
                Color scol;
                // Priority is the spell's own cooldown, then slot I, then the invoke cooldown,
                // then ready.
                if (cd > 0f) { state = cd.ToString(cd < 1f ? "0.0" : "0") + "S"; scol = Art.Hex("ff9a8a"); }
                else if (!canInvoke) { state = "IN SLOT I"; scol = new Color(0.75f, 0.72f, 0.85f); }
                else if (!invokeReady) { state = "INVOKE " + p.abilities[6].cdLeft.ToString("0.0") + "S"; scol = new Color(0.75f, 0.72f, 0.85f); }
                else { state = "INVOKE"; scol = Art.Hex("ffe08a"); }
                PixelFont.Draw(cell2.xMax + 10, rect.y + 26, state, 1.6f, scol, false, true, true);
                // The key button lights only when all three checks pass.
                Rect(button, canInvoke && invokeReady && cd <= 0f ? Art.Hex("ffe08a") : new Color(0.18f, 0.17f, 0.24f));
                Frame(button, Color.black, 1);
                PixelFont.Draw(button.center.x, button.y + 6, keyLabel, 2, canInvoke && invokeReady && cd <= 0f ? Color.black : Color.white, true, true, true);
            }
            else
            {
                Rect(rect, new Color(0.04f, 0.04f, 0.07f, 0.9f));
                Frame(rect, new Color(1f, 1f, 1f, NpcPromptOutTime), 1);
                // Shows how many of the three orbs are still missing; e.g. one held gives "2 MORE
                // ORBS".
                PixelFont.Draw(rect.center.x, rect.y + 16, (3 - tk.orbs.Count) + " MORE ORBS", 1.8f, new Color(0.75f, 0.72f, 0.85f), true, true, true);
            }
            // Hover tooltips are desktop only; hoverIdx keeps the last cell found under the
            // pointer.
            if (hoverIdx >= 0 && !TouchControls.Active)
            {
                string hs = TaoistKit.Book[hoverIdx];
                Element[] hr = TaoistKit.RecipeOf(hs);
                string combo = TaoistKit.OrbName(hr[0]) + " + " + TaoistKit.OrbName(hr[1]) + " + " + TaoistKit.OrbName(hr[2]);
                string keys = "";
                foreach (var e in hr)
                    keys += (e == Element.Arcane ? Keybinds.Label(GameInput.K.E) : e == Element.Frost ? Keybinds.Label(GameInput.K.Q) : Keybinds.Label(GameInput.K.R)) + " ";
                var tipLines = new List<string>
                {
                    TaoistKit.SpellName(hs),
                    combo + "   (" + keys.Trim() + " then " + Keybinds.Label(GameInput.K.F) + ")",
                    "Cooldown " + tk.SpellCooldown(hs).ToString("0.#") + "s" + (tk.Cd(hs) > 0f ? "  -  ready in " + tk.Cd(hs).ToString("0.0") + "s" : "")
                };
                tipLines.AddRange(WrapText(TaoistKit.SpellDesc(hs), 62));
                // Anchored 40 px left of and 26 px above the hovered cell.
                Tooltip(new Vector2(hoverRect.x - 40, hoverRect.y - 26), string.Join("\n", tipLines.ToArray()), TaoistKit.SpellColor(hs), true);
            }
            return frame.Contains(mouse) || readout.Contains(mouse);
        }

        // the shimmering colour of a legendary, mythic or relic item card
        static Color ItemCardGlow(Item it)
        {
            // t cycles 0..1 about every 5.7 s (2π / 1.1).
            float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 1.1f);
            // Relic is tested before rarity, so a relic takes its colours whatever its rarity.
            // Anything neither relic nor mythic gets the legendary colours, so callers check
            // rarity first.
            if (Loot.IsRelic(it)) return Color.Lerp(Art.Hex("ffe9a8"), Art.Hex("c9a4ff"), t);
            if (it.rarity == Rarity.Mythic) return Color.Lerp(Art.Hex("5b55ff"), Art.Hex("b45cff"), t);
            return Color.Lerp(Art.Hex("ff8a1e"), Art.Hex("ffd06a"), t);
        }

        /// <summary>
        /// Halo for Legendary and above; a primal item also gets a thin outline.
        /// </summary>
        void ItemCardAura(Rect r, Item it)
        {
            // Relies on Rarity ordering, so only Legendary and Mythic pass.
            if (it.rarity < Rarity.Legendary) return;
            Color glow = ItemCardGlow(it);
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 2.6f);
            float[] spread = { 2f, 4f, 7f, 11f };
            float[] fade = { 0.22f, 0.13f, 0.07f, 0.035f };
            // The four halos are drawn outermost first so the brighter inner ones sit on top;
            // pulse scales their fade between 0.5 and 1.
            for (int k = spread.Length - 1; k >= 0; k--)
                Rect(new Rect(r.x - spread[k], r.y - spread[k], r.width + spread[k] * 2f, r.height + spread[k] * 2f),
                    new Color(glow.r, glow.g, glow.b, fade[k] * pulse));
            if (Loot.IsPrimal(it))
                Frame(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), new Color(1f, 0.93f, 0.7f, 0.35f + 0.25f * pulse), 1);
        }

        static Color ItemCardFrame(Item it)
        {
            // Color * float scales alpha too, so an opaque item colour comes back at 0.7 alpha.
            if (it.rarity < Rarity.Legendary) return it.Color * 0.7f;
            Color glow = ItemCardGlow(it);
            glow.a = 0.9f;
            return glow;
        }

        /// <summary>
        /// Header band for Rare and above. Mythic items get a dark fill and a 2 px underline; every
        /// one gets a moving shine.
        /// </summary>
        void ItemCardHeader(Rect band, Item it)
        {
            if (it.rarity < Rarity.Rare) return;
            bool mythic = it.rarity == Rarity.Mythic;
            Color tint = it.rarity >= Rarity.Legendary ? ItemCardGlow(it) : Color.Lerp(it.Color, Color.white, 0.6f);
            if (mythic)
            {
                Rect(band, new Color(tint.r * 0.45f, tint.g * 0.45f, tint.b * 0.45f, 0.55f));
                Rect(new Rect(band.x, band.yMax - 1f, band.width, 2f), tint);
            }
            // The shine crosses the band every 2.2 s on mythic, 2.8 s on legendary and 4 s
            // otherwise.
            float period = mythic ? 2.2f : it.rarity == Rarity.Legendary ? 2.8f : 4f;
            // The sweep runs from 0.3 band-widths left of the band to 0.3 band-widths past its
            // end.
            float sweep = band.x + (Mathf.Repeat(Time.unscaledTime / period, 1f) * 1.6f - 0.3f) * band.width;
            float strength = it.rarity == Rarity.Rare ? 0.1f : 0.22f;
            Color shine = Color.Lerp(tint, Color.white, 0.5f);
            // Nine 3-px strips are clipped to the band; their opacity falls from full at the
            // centre to 0.2 at the outermost.
            for (int s = -4; s <= 4; s++)
            {
                float left = Mathf.Max(band.x, sweep + s * 3f);
                float right = Mathf.Min(band.xMax, sweep + s * 3f + 3f);
                if (right <= left) continue;
                Rect(new Rect(left, band.y, right - left, band.height),
                    new Color(shine.r, shine.g, shine.b, (1f - Mathf.Abs(s) / 5f) * strength));
            }
        }

        /// <summary>
        /// Legendary and above get sparks circling an inset border and gems at its four corners;
        /// mythic items also get rising motes.
        /// </summary>
        void ItemCardDress(Rect r, Item it)
        {
            if (it.rarity < Rarity.Legendary) return;
            var inner = new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 10f);
            float now = Time.unscaledTime;
            bool mythic = it.rarity == Rarity.Mythic;
            Color glow = ItemCardGlow(it);
            // sparks running round the border, two in opposite directions on a mythic
            for (int run = 0; run < (mythic ? 2 : 1); run++)
            {
                // Each spark goes once round in about 4.5 s (1 / 0.22); the second starts half way
                // round and runs the other way.
                float head = run == 0 ? Mathf.Repeat(now * 0.22f, 1f) : Mathf.Repeat(0.5f - now * 0.22f, 1f);
                float dir = run == 0 ? -1f : 1f;
                // Eight dots, 0.006 of the round apart, trail behind the head. They are drawn tail
                // first so the 4 px white head lands on top, and the last dot fades to 0.1.
                for (int tail = 7; tail >= 0; tail--)
                {
                    // Repeat keeps the trail position in 0..1 where it wraps past the start.
                    Vector2 pos = Perimeter(inner, Mathf.Repeat(head + dir * tail * 0.006f, 1f));
                    float size = tail == 0 ? 4f : 3f;
                    float fade = (1f - tail / 8f) * (tail == 0 ? 1f : 0.8f);
                    Color col = tail == 0 ? Color.white : glow;
                    Rect(new Rect(Mathf.Round(pos.x - size * 0.5f), Mathf.Round(pos.y - size * 0.5f), size, size),
                        new Color(col.r, col.g, col.b, fade));
                }
            }
            float gemGlow = 0.6f + 0.4f * Mathf.Sin(now * 3.1f);
            ItemCardGem(new Vector2(inner.x, inner.y), glow, gemGlow);
            ItemCardGem(new Vector2(inner.xMax, inner.y), glow, gemGlow);
            ItemCardGem(new Vector2(inner.x, inner.yMax), glow, gemGlow);
            ItemCardGem(new Vector2(inner.xMax, inner.yMax), glow, gemGlow);
            if (!mythic) return;
            // rising motes inside a mythic card
            Color mote = Color.Lerp(glow, Color.white, 0.4f);
            for (int m = 0; m < 7; m++)
            {
                // Multiples of 0.618 spread the seven motes across the width: 0, 0.618, 0.236,
                // 0.854 and so on.
                float u = Mathf.Repeat(m * 0.618f, 1f);
                // Each mote rises over about 5.6 s, staggered by 0.37 of a cycle.
                float rise = Mathf.Repeat(now * 0.18f + m * 0.37f, 1f);
                float px = Mathf.Round(inner.x + 8f + u * (inner.width - 16f));
                float py = Mathf.Round(inner.yMax - 6f - rise * (inner.height - 12f));
                // sin(rise·π) fades each mote in and out over its rise, and the second factor
                // flickers it.
                float lit = Mathf.Sin(rise * Mathf.PI) * (0.5f + 0.5f * Mathf.Sin(now * 7f + m));
                if (lit <= 0.02f) continue;
                Rect(new Rect(px, py, 2f, 2f), new Color(mote.r, mote.g, mote.b, 0.55f * lit));
                // Bright motes get a plus-shaped halo of four 2 px squares.
                if (lit > 0.7f)
                {
                    Rect(new Rect(px - 2f, py, 2f, 2f), new Color(mote.r, mote.g, mote.b, 0.25f * lit));
                    Rect(new Rect(px + 2f, py, 2f, 2f), new Color(mote.r, mote.g, mote.b, 0.25f * lit));
                    Rect(new Rect(px, py - 2f, 2f, 2f), new Color(mote.r, mote.g, mote.b, 0.25f * lit));
                    Rect(new Rect(px, py + 2f, 2f, 2f), new Color(mote.r, mote.g, mote.b, 0.25f * lit));
                }
            }
        }

        /// <summary>
        /// Four-pointed gem: a dark outline 12 px across, a coloured 8 px core and a 2 px white
        /// centre whose opacity is glow. The rounded position keeps the 1 px offsets on whole
        /// pixels.
        /// </summary>
        void ItemCardGem(Vector2 at, Color g, float glow)
        {
            float x = Mathf.Round(at.x);
            float y = Mathf.Round(at.y);
            var dark = new Color(g.r * 0.35f, g.g * 0.35f, g.b * 0.35f, 1f);
            Rect(new Rect(x - 1f, y - 6f, 2f, 12f), dark);
            Rect(new Rect(x - 6f, y - 1f, 12f, 2f), dark);
            Rect(new Rect(x - 3f, y - 4f, 6f, 8f), dark);
            Rect(new Rect(x - 4f, y - 3f, 8f, 6f), dark);
            Rect(new Rect(x - 1f, y - 4f, 2f, 8f), g);
            Rect(new Rect(x - 4f, y - 1f, 8f, 2f), g);
            Rect(new Rect(x - 2f, y - 2f, 4f, 4f), g);
            Rect(new Rect(x - 1f, y - 1f, 2f, 2f), new Color(1f, 1f, 1f, glow));
        }

        static Color ItemCardName(Item it, Color baseColor)
        {
            if (it.rarity < Rarity.Legendary) return baseColor;
            // The name tint cycles about every 3.9 s; relic is tested first, as in ItemCardGlow.
            float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 1.6f);
            if (Loot.IsRelic(it)) return Color.Lerp(baseColor, Art.Hex("fff1c4"), t * 0.6f);
            if (it.rarity == Rarity.Mythic) return Color.Lerp(baseColor, Art.Hex("b98bff"), t * 0.75f);
            return Color.Lerp(baseColor, Art.Hex("ffd27a"), t * 0.6f);
        }

        static Color ItemCardPower(Item it, Color baseColor)
        {
            if (it.rarity < Rarity.Legendary) return baseColor;
            // Same speed as the name but 0.9 rad behind, so the power line lags the name's
            // shimmer.
            float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 1.6f - 0.9f);
            return Color.Lerp(baseColor, it.rarity == Rarity.Mythic ? Art.Hex("c08cff") : Art.Hex("ffc060"), t * 0.6f);
        }

        void ItemCardRollGlow(Rect line, float quality)
        {
            float now = Time.unscaledTime;
            // Lines at quality 0.98 or above glow stronger. line.y shifts the phase so stacked
            // lines do not pulse together.
            float strength = (quality >= 0.98f ? 0.16f : 0.1f) * (0.7f + 0.3f * Mathf.Sin(now * 3f + line.y * 0.1f));
            Rect(line, new Color(1f, 0.82f, 0.4f, strength));
            // The sweep runs from 0.4 widths before the line to 0.4 past its end; five 3-px strips
            // fade from 0.18 at the centre to 0.06 at the edges.
            float sweep = line.x + (Mathf.Repeat(now * 0.45f + line.y * 0.013f, 1f) * 1.8f - 0.4f) * line.width;
            for (int s = -2; s <= 2; s++)
            {
                float left = Mathf.Max(line.x, sweep + s * 3f);
                float right = Mathf.Min(line.xMax, sweep + s * 3f + 3f);
                if (right <= left) continue;
                Rect(new Rect(left, line.y, right - left, line.height), new Color(1f, 0.92f, 0.7f, (1f - Mathf.Abs(s) / 3f) * 0.18f));
            }
        }

        /// <summary>
        /// One pip of five glints at a time, moving on five times a second; e.g. at 1.3 s it is pip
        /// 1. Pips outside 0..4 never glint.
        /// </summary>
        static bool ItemCardPipGlint(int pip)
        {
            return pip == (int)(Time.unscaledTime * 5f) % 5;
        }

        public Rect ItemTooltip01BoundsPixels { get { return tip01MainPixels; } }
        public Rect ItemTooltip01CompareBoundsPixels { get { return tip01SecondPixels; } }
        public Rect ItemTooltip01ContentPixels { get { return tip01BodyPixels; } }
        /// <summary>
        /// Visible needs both an item and a context where the tooltip is allowed.
        /// </summary>
        public bool ItemTooltip01Visible { get { return tip01Item != null && Tip01ContextAllowed(); } }
        public int ItemTooltip01DrawFrame { get { return tip01DrawFrame; } }
        public float ItemTooltip01Scale { get { return tip01Scale; } }
        public bool ItemTooltip01MobileCompact { get { return false; } }
        public bool ItemTooltip01ClassicMobile { get { return TouchControls.Active && ItemTooltip01Visible; } }
        public float ItemTooltip01ScrollMax { get { return tip01ScrollMax; } }
        public Vector2 ItemTooltip01BodyScroll
        {
            get { return new Vector2(0f, tip01Scroll); }
            // Only y is stored, clamped to 0..ScrollMax; x is ignored and reads back as 0.
            set { tip01Scroll = Mathf.Clamp(value.y, 0f, tip01ScrollMax); }
        }
        /// <summary>
        /// These return the live collections, so callers see later changes.
        /// </summary>
        public System.Collections.Generic.List<Tooltip01TextRecord> ItemTooltip01TextBounds { get { return tip01TextRecords; } }
        public System.Collections.Generic.Dictionary<string, Rect> ItemTooltip01ButtonBounds { get { return tip01ButtonRects; } }
        public Vector2? ItemTooltip01QaPointerPixels { get; set; }

        // Validation-mode hooks that open and close the item tooltip directly.
        public void QaShowItemTooltip01(Item item, bool compare = false, bool details = true)
        {
            // Does nothing outside validation mode, or without an item and a player.
            if (!ArtAssets.ValidationMode || item == null || !Player.I) return;
            // The inventory is marked open with the item selected before the tooltip opens.
            invOpen = true;
            invSel = item;
            // Anchored at the top centre of the safe frame, 24 px down.
            Tip01Open(item, Player.I, new Vector2(SafeFrame.Frame.center.x, SafeFrame.Frame.y + 24f), true);
            // Set after Tip01Open, so these are the values left in place.
            tip01Compare = compare;
            tip01Details = details;
        }

        public void QaCloseItemTooltip01()
        {
            if (ArtAssets.ValidationMode) Tip01Close(false);
        }
    }
}
