/*
 * Draws Orrin's curio window each frame with immediate-mode GUI: it fades and scales in and out,
 * shows a header with two exit buttons and the gold count, adds a portrait on wide layouts, and
 * offers a Gamble tab and a Reforge tab that crossfade when switched. UxOrrinScreen lays out the
 * rectangles and passes the tab panel and the detail column to UxOrGamble or UxOrReforge. Each of
 * those draws a 4×2 slot grid and then its own detail card. State that must outlive a frame lives
 * in Hud fields: the frame stamp and open time detect a reopen, the shown, previous and fade-start
 * tab fields drive the crossfade, uxOrPick keeps one selection per tab, and the auto* fields carry
 * an automated reforge session that UxOrAutoStep advances after the detail card is drawn.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Entry point, called every GUI pass while the window is up. Each call ends by closing the
        /// window, by returning early after an exit click, or by drawing the rest and checking for
        /// a click outside the frame.
        /// </summary>
        void UxOrrinScreen(Player p, Vector2 entryMouse)
        {
            // Cleared at the start of each pass, so a hover tooltip item is set only by the
            // reforge grid during this pass and never carries over from an earlier frame.
            uxOrTipItem = null;
            Curio cu = Curio.I;
            if (!cu) return;
            // Under reduced motion every progress value below is forced to 1, so the window, its
            // close and the tab switch all appear without animation.
            bool reduced = UxMotion.Reduced || PauseReducedMotion;

            // A gap of more than one frame means the window was reopened, so the opening fade restarts.
            if (Time.frameCount - uxOrFrame > 1)
            {
                // Clearing the closing flag and the shown tab makes the code further down treat
                // this as a fresh open and seed the tab without a crossfade.
                uxOrOpenedAt = Time.unscaledTime;
                uxOrClosing = false;
                uxOrShownTab = -1;
            }
            // Stamped every pass; the gap test above depends on this value from the previous
            // frame.
            uxOrFrame = Time.frameCount;

            // ORRIN'S MOTION WINDOW — OPEN 0.22 s, CLOSE 0.14 s. Entirely inert under RM / the caller's explicit pause flag.
            float enter = reduced ? 1f : UxMotion.Progress(uxOrOpenedAt, NpcFadeInTime);
            // Exit progress stays 0 unless a close has started. Once it reaches 1, the close is
            // finished here and nothing else is drawn.
            float exit = uxOrClosing ? (reduced ? 1f : UxMotion.Progress(uxOrCloseAt, 0.14f)) : 0f;
            if (uxOrClosing && exit >= 1f)
            {
                uxOrClosing = false;
                // uxOrCloseBack, set by UxOrClose(true), returns to the NPC conversation.
                // Otherwise the curio window is marked closed and the whole interaction is
                // dismissed.
                if (uxOrCloseBack) ReturnToNpcConversation();
                else
                {
                    curioClosed = true;
                    DismissNpcInteraction();
                }
                return;
            }

            float reveal = UxMotion.Decelerate(enter);
            float retire = UxMotion.Accelerate(exit);
            // Opacity is the eased reveal times the remaining retire share. For example, reveal
            // 0.5 with retire 0.2 gives 0.5 × 0.8 = 0.4.
            float fade = reveal * (1f - retire);
            // Scale grows from 98% to 100% while opening and shrinks back to 98% while closing.
            // The two lerps multiply, so both can apply at once.
            float scale = reduced ? 1f : Mathf.Lerp(0.98f, 1f, reveal) * Mathf.Lerp(1f, 0.98f, retire);
            TouchControls.HoldPanelCloseUntilRelease();

            // Any stored tab value outside 0..1 is shown as the nearest valid tab.
            int tab = Mathf.Clamp(curioTab, 0, 1);
            // On the first pass after an open, the fade start is set 9 s in the past, so the tab
            // fade counts as long finished and the first tab appears without a crossfade.
            if (uxOrShownTab < 0) { uxOrShownTab = tab; uxOrFadeAt = -9f; }
            else if (tab != uxOrShownTab) { uxOrPrevTab = uxOrShownTab; uxOrShownTab = tab; uxOrFadeAt = Time.unscaledTime; }
            float tabShow = reduced ? 1f : UxMotion.Progress(uxOrFadeAt, NpcPromptOutTime);

            // The fifth argument is true while any of the three animations (open, close, tab fade)
            // is still running.
            UxPnSurf s = UxPnBegin(1100f, UxOrDeskH, fade, scale, enter < 1f || uxOrClosing || tabShow < 1f, entryMouse);

            bool compact = s.Compact;
            Rect area = s.Content;
            // One header row, then a Steel divider; the body begins below it.
            float headH = compact ? 44f : MobileTouch;
            // vRow is reused below as the gap between the header and the body, between columns,
            // and above the tab panel.
            float vRow = compact ? 6 : 8;
            Rect head = UxDraw.Snap(new Rect(area.x, area.y, area.width, headH));
            Rect body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(area.x, head.yMax + vRow, area.xMax, area.yMax));
            // The divider sits halfway into the vRow gap between the header and the body.
            UxDraw.HLine(s.Frame.x, s.Frame.xMax, head.yMax + vRow / 2f, UxTokens.Steel);

            int cost = Curio.Cost(p.level);
            // Reforging costs twice the gamble price for the player's level. For example, a cost
            // of 150 makes a reforge 300.
            int reCost = cost * 2;

            // Header row: the back button on the left, the close button on the right and the gold count beside it.
            float hSide = compact ? 28f : 30f, hClose = compact ? 38f : 42f;
            Rect closeR = UxDraw.Snap(new Rect(head.x + 2f, head.center.y - hSide / 2f, hClose, hSide));
            // Clicks and hover states are tested against these UxMetrics.Hit rectangles, not
            // against the drawn rectangles.
            Rect closeHit = UxMetrics.Hit(closeR);
            Rect goldR = UxDraw.Snap(new Rect(head.xMax - 2f - hClose, head.center.y - hSide / 2f, hClose, hSide));
            Rect goldHit = UxMetrics.Hit(goldR);
            string goldTxt = RegionHudCount(p.inv.gold);
            int gFs = compact ? 15 : 17;
            float gs = compact ? 1.25f : 1.5f;
            float gw = UxPanelsParts.GoldWidth(goldTxt, gFs, gs);
            // The gold readout is right-aligned so that it ends 10 pt left of the right-hand
            // button. Its width is measured from the formatted text.
            Rect goldBR = UxDraw.Snap(new Rect(goldR.x - 10f - gw, head.center.y - hSide / 2f, gw, hSide));
            // The detail column takes 30% of the body (200..300 pt); wide bodies add a portrait column of 20% (140..220 pt), rounded.
            float detailW = Mathf.Round(Mathf.Clamp(body.width * 0.3f, 200f, 300f));
            // Worked example: a 900 pt body gives a 270 pt detail column and a 180 pt portrait. A
            // 600 pt body gives a 200 pt detail column (180 clamped up) and no portrait.
            bool portraitOn = body.width >= 700f;
            float pw = portraitOn ? Mathf.Round(Mathf.Clamp(body.width * 0.2f, 140f, 220f)) : 0f;
            Rect portraitR = UxDraw.Snap(new Rect(body.x, body.y, pw, body.height));
            Rect detailR = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(body.xMax - detailW, body.y, body.xMax, body.yMax));
            // The desk column fills the space between the portrait (or the body's left edge) and
            // the detail column, with a vRow gap on each inner side.
            Rect deskBR = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(portraitOn ? portraitR.xMax + vRow : body.x, body.y, detailR.x - vRow, body.yMax));
            UxSocialParts.PhoneBar(head, closeR, "ORRIN'S CURIOS", compact ? 2f : 2.67f, UxJState(closeHit, true), compact, goldBR.x);
            UxPanelsParts.Gold(goldBR, goldTxt, gFs, gs, UxTokens.Ivory);
            UxSettingsParts.CloseButton(goldR, UxJState(goldHit, true), compact);
            // Each exit returns at once, so the tabs and panels are not drawn or clicked on the
            // frame the close starts.
            if (UxJClick(closeHit)) { UxOrClose(true); return; }
            if (UxJClick(goldHit)) { UxOrClose(false); return; }

            if (portraitOn) UxOrPortrait(portraitR, compact);

            // Tab selector strip (Gamble / Reforge).
            float tabsH = 44f;
            Rect tabList = UxDraw.Snap(new Rect(deskBR.x, deskBR.y, deskBR.width, tabsH));
            // Each tab takes half of the strip minus one gap, and the second tab is aligned to the
            // right edge. For example, a 500 pt strip with an 8 pt gap gives two 246 pt tabs.
            float halfTab = Mathf.Floor((tabList.width - vRow) / 2f);
            float tabScale = compact ? 1.5f : 2f;
            for (int i = 0; i < 2; i++)
            {
                Rect tr = UxDraw.Snap(new Rect(i == 0 ? tabList.x : tabList.xMax - halfTab, tabList.y, halfTab, tabList.height));
                UxVipDeskParts.Tab(tr, UxOrTabs[i], tab == i, UxJState(tr, true), tabScale);
                // A click only sets curioTab. The crossfade starts on the next pass, when the code
                // near the top sees that the tab differs from uxOrShownTab.
                if (tab != i && UxJClick(tr)) { curioTab = i; Sfx.Play("ui", 0.5f, 0.08f); }
            }

            // Tab panel — Gamble and Reforge share the detail column, and a Tab change fades old→new over 0.12 s.
            Rect panel = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(deskBR.x, tabList.yMax + vRow, deskBR.xMax, deskBR.yMax));
            int show = uxOrShownTab;
            Color pre = GUI.color;
            // The crossfade is split at its midpoint. The first half draws the previous tab fading
            // out, the second half draws the new tab fading in, and each half is remapped to 0..1
            // by doubling. For example, tabShow 0.25 draws the old tab at fade × (1 −
            // Accelerate(0.5)).
            if (tabShow < 1f)
            {
                if (tabShow < 0.5f)
                {
                    show = uxOrPrevTab;
                    GUI.color = new Color(1f, 1f, 1f, fade * (1f - UxMotion.Accelerate(tabShow * 2f)));
                }
                else GUI.color = new Color(1f, 1f, 1f, fade * UxMotion.Decelerate((tabShow - 0.5f) * 2f));
            }
            if (show == 0) UxOrGamble(p, cu, panel, detailR, cost, compact);
            else UxOrReforge(p, panel, detailR, reCost, compact, vRow);
            // Restores the tint so the outside-click check and any later GUI drawing are not
            // affected by the tab alpha.
            GUI.color = pre;

            // A left click outside the frame on the desk layout closes the window fully. The click
            // is consumed so nothing else acts on it. Mouse positions at or below -9000 on x are
            // not counted.
            if (s.Desk && clicked && clickButton == 0 && !s.Frame.Contains(mouse) && mouse.x > -9000f)
            {
                clicked = false;
                UxOrClose(false);
            }
        }

        /// <summary>
        /// Draws Orrin's card: the art is fitted inside a padded picture area, bottom-aligned and
        /// centred, with a ruled caption holding the name and a subtitle underneath.
        /// </summary>
        void UxOrPortrait(Rect r, bool compact)
        {
            UxDraw.Card(r, false, compact ? 1f : 1.25f);
            float pad = compact ? 6 : 10;
            float captionH = compact ? 44 : 58;
            Rect pic = UxDraw.Snap(new Rect(r.x + pad, r.y + pad, r.width - pad * 2f, r.height - pad * 2f - captionH));
            Texture2D art = NpcModernArt.Portrait(false);
            // The texture is drawn only on Repaint events, because drawing does nothing on layout
            // or input passes.
            if (art && Event.current.type == EventType.Repaint)
            {
                float aspect = NpcModernArt.PortraitAspect(false);
                // Fits the art to the width first, then to the height if it is too tall. For
                // example, a 200×300 area with aspect 0.5 gives h = 400, which is clamped to 300
                // with w = 150. The 0.1 floor keeps a zero aspect from dividing by zero.
                float w = pic.width, h = w / Mathf.Max(0.1f, aspect);
                if (h > pic.height) { h = pic.height; w = h * aspect; }
                GUI.DrawTextureWithTexCoords(UxDraw.Snap(new Rect(pic.center.x - w / 2f, pic.yMax - h, w, h)), art, NpcModernArt.PortraitUV(false), true);
            }
            Rect capR = UxDraw.Snap(new Rect(r.x + pad, r.yMax - pad - captionH, r.width - pad * 2f, captionH));
            UxDraw.HLine(capR.x, capR.xMax, capR.y, UxTokens.Steel);
            float nameScale = compact ? 1.5f : 2f;
            float nameH = UxFont.DisplayHeight(nameScale);
            UxPanelsParts.Display(new Rect(capR.x, capR.y + 6, capR.width, nameH), "ORRIN", nameScale, UxTokens.Gold, TextAnchor.MiddleCenter, true);
            UxPanelsParts.Para(new Rect(capR.x, capR.y + 6 + nameH + 6, capR.width, capR.height - nameH - UxSdSep), "Curios and equipment reforging", 13, UxTokens.Muted, TextAnchor.UpperCenter, 2, false);
        }

        /// <summary>
        /// Draws the eight equipment slots as a 4×2 grid of gamble tiles, each with an icon, the
        /// slot name and the shared price. The selected slot's details go to the detail card.
        /// </summary>
        void UxOrGamble(Player p, Curio cu, Rect area, Rect detail, int cost, bool compact)
        {
            bool afford = p.inv.gold >= cost;
            string price = RegionHudCount(cost);
            float g = compact ? 6 : 8;
            // Cell size comes from three gaps across and one gap down. For example, a 500 pt wide
            // area with an 8 pt gap gives (500 − 24) / 4 = 119 pt cells.
            float cw = (area.width - g * 3f) / 4f;
            float ch = (area.height - g) / 2f;
            int sel = Mathf.Clamp(uxOrPick[0], 0, 7);
            for (int i = 0; i < 8; i++)
            {
                // i % 4 picks the column and i / 4 picks the row, so slots 0–3 fill the top row
                // and slots 4–7 fill the bottom row.
                Rect c = UxDraw.Snap(new Rect(area.x + (i % 4) * (cw + g), area.y + (i / 4) * (ch + g), cw, ch));
                UxDraw.State cs = UxJState(c, true);
                UxPanelsParts.Tile(c, i == sel, cs, false, false);
                float iconS = compact ? Mathf.Min(26f, ch - 52f) : Mathf.Min(MobileTouch, ch - 66f);
                float cap2 = c.yMax - (compact ? 4 : 8) - 20f;
                // Compact cells inset the icon 5 pt; wide cells centre it above the caption, at least 10 pt down.
                float cy = c.y + (compact ? 5f : Mathf.Max(10f, Mathf.Round((cap2 - c.y - iconS - 22f) / 2f)));
                Rect iconR = UxDraw.Snap(new Rect(c.center.x - iconS / 2f, cy, iconS, iconS));
                if (Event.current.type == EventType.Repaint && slotIcons != null && slotIcons[i])
                {
                    Color pre = GUI.color;
                    // When the player can't afford the gamble, icons are dimmed to 45%. The
                    // current alpha is multiplied in so the tab fade still applies.
                    GUI.color = new Color(1f, 1f, 1f, pre.a * (afford ? 1f : .45f));
                    GUI.DrawTexture(iconR, slotIcons[i], ScaleMode.ScaleToFit, true);
                    GUI.color = pre;
                }
                cy += iconS + (compact ? 3 : 6);
                UxFont.Text(new Rect(c.x + 4, cy, c.width - 8, 16), Loot.SlotName((Slot)i, p.cls), 13, afford ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, true, 13);
                Rect priceR = UxDraw.Snap(new Rect(c.x + 6, c.yMax - (compact ? 4 : 8) - 20f, c.width - 12, 20f));
                UxVipDeskParts.Chip(priceR, false);
                UxPanelsParts.Price(priceR, price, 13, 1f, afford ? UxTokens.Ivory : UxTokens.Danger, true);
                // The new pick is written back to sel at once, so cells drawn later in the loop
                // and the detail card follow it this frame. Cells already drawn pick up the change
                // on the next pass.
                if (i != sel && UxJClick(c)) { uxOrPick[0] = sel = i; Sfx.Play("ui", 0.5f, 0.08f); }
            }
            UxOrGambleDetail(p, cu, detail, sel, cost, price, afford, compact);
        }

        /// <summary>
        /// Detail card for the selected gamble slot, built top-down (title, odds rows) and
        /// bottom-up (button, outcome line, price), so the button stays in view even when the card
        /// is short.
        /// </summary>
        void UxOrGambleDetail(Player p, Curio cu, Rect r, int slot, int cost, string price, bool afford, bool compact)
        {
            UxDraw.Card(r, false, compact ? 1f : 1.25f);
            float pad = compact ? 8 : 12;
            float gap = compact ? 5 : 8;
            Rect inner = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x + pad, r.y + pad, r.xMax - pad, r.yMax - pad));
            float y = inner.y;
            float cTitle = compact ? 20 : 26;
            // Gamble detail leads with the slot name as a gem title.
            UxDesk3Parts.GemTitle(new Rect(inner.x, y, inner.width, cTitle), Loot.SlotName((Slot)slot, p.cls), compact ? 1.5f : 2f, TextAnchor.MiddleLeft, compact ? 1f : 1.25f);
            y += cTitle + 2;
            if (!compact)
            {
                UxFont.Text(new Rect(inner.x, y, inner.width, 16), "sealed curio", 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                y += 16;
            }
            y += gap;
            float oddsH = compact ? 20 : VipGlyphSize07;
            // Three odds rows, each taking its rarity from UxOrOdds and its chance from UxOrChance
            // at the same index.
            for (int i = 0; i < 3; i++)
            {
                UxPanelsParts.OddsRow(new Rect(inner.x, y, inner.width, oddsH), Loot.RarityColor(UxOrOdds[i]), Loot.RarityName(UxOrOdds[i]), UxOrChance[i], compact ? 13 : 14, true);
                y += oddsH + (compact ? 1 : 2);
            }
            // A 44 pt gamble action grounded to the inner bottom edge, so a short card can't clip its button.
            float btnH = 44f;
            Rect btn = UxDraw.Snap(new Rect(inner.x, inner.yMax - btnH, inner.width, btnH));
            // The outcome or shortfall line sits one gap above the action.
            int need = cost - p.inv.gold;
            // The shortfall text is rebuilt only when the missing amount changes, so no new string
            // is made every frame. For example, a cost of 500 with 320 gold gives "You need 180
            // more gold".
            if (!afford && need != uxOrNeedFor) { uxOrNeedFor = need; uxOrNeedText = "You need " + need + " more gold"; }
            string txt = afford ? "An item of your level opens at your feet" : uxOrNeedText;
            float need2H = UxPanelsParts.ParaHeight(inner.width, txt, 13, 2, false);
            float needY = btn.y - gap - need2H;
            UxPanelsParts.Para(new Rect(inner.x, needY, inner.width, need2H), txt, 13, afford ? UxTokens.Muted : UxTokens.Danger, TextAnchor.UpperCenter, 2, false);
            // The price row shows only where it fits above the outcome line.
            float priceY = Mathf.Max(y + gap, needY - (compact ? 22 : 28));
            if (priceY + 20f <= needY) UxPanelsParts.Price(new Rect(inner.x, priceY, inner.width, (float)(compact ? 20 : VipGlyphSize07)), price, compact ? 15 : 17, compact ? 1.25f : 1.5f, afford ? UxTokens.Gold : UxTokens.Danger, true);
            // The button is enabled only when the player can afford it. The purchase is logged
            // only when Curio.Gamble reports success.
            if (UxPnButton(btn, "GAMBLE", UxDraw.Kind.Premium, afford, compact ? 1.5f : 2f))
            {
                Color c = Art.Hex("ffd27a");
                if (cu.Gamble(p, (Slot)slot)) Log("Bought a sealed curio (" + Loot.SlotName((Slot)slot, p.cls) + ") for " + cost + " gold.", c);
            }
        }

        /// <summary>
        /// Reforge tab: draws a grid of equipped items with roll-quality readouts, then the AUTO
        /// strip and the detail card. It finishes by advancing any automated session.
        /// </summary>
        void UxOrReforge(Player p, Rect area, Rect detail, int rcost, bool compact, float gap)
        {
            bool afford = p.inv.gold >= rcost;
            float g = compact ? 6 : 8;
            // The AUTO strip takes the bottom 44 pt of the panel; the slot grid fills the rest, one gap above it.
            float actionH = 44f;
            Rect stageRow = UxDraw.Snap(new Rect(area.x, area.yMax - actionH, area.width, actionH));
            Rect grid = UnityEngine.Rect.MinMaxRect(area.x, area.y, area.xMax, stageRow.y - gap);
            float cw = (grid.width - g * 3f) / 4f;
            float ch = (grid.height - g) / 2f;
            // An out-of-range pick, such as a first visit, defaults to the first equipped slot, or
            // to slot 0 when nothing is equipped. The result is stored so later passes keep it.
            int sel = uxOrPick[1];
            if (sel < 0 || sel > 7)
            {
                sel = 0;
                for (int j = 0; j < 8; j++) if (p.inv.Equipped((Slot)j) != null) { sel = j; break; }
                uxOrPick[1] = sel;
            }
            for (int i = 0; i < 8; i++)
            {
                Item eq = p.inv.Equipped((Slot)i);
                Rect c = UxDraw.Snap(new Rect(grid.x + (i % 4) * (cw + g), grid.y + (i / 4) * (ch + g), cw, ch));
                UxDraw.State cs = UxJState(c, true);
                // -1 stands for "no quality". Below it marks both empty slots and items with
                // nothing to reroll, and it suppresses the bar.
                float q = eq != null ? Loot.AvgRollQuality(eq) : -1f;
                if (eq == null)
                {
                    UxPanelsParts.Tile(c, i == sel, cs, true, false);
                    UxFont.Text(c, "Empty", 13, UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
                }
                else
                {
                    UxPetsParts.Slot(c, eq.Color, true, cs == UxDraw.State.Pressed);
                    // The inspected slot outlines in the detail violet; the AUTO slot outlines in SUCCESS, an item selected for automation is never ambiguous with the one under inspection.
                    if (i == sel) UxPetsParts.Corners(c, UxTokens.Violet300, Mathf.Round(Mathf.Min(c.width, c.height) * 0.22f), UxDraw.Texel(2f), UxDraw.Texel(3f));
                    if (autoItem == eq) UxPetsParts.Corners(c, UxTokens.Success, Mathf.Round(Mathf.Min(c.width, c.height) * 0.3f), UxDraw.Texel(2f), UxDraw.Texel(1f));
                    // The icon is drawn at full strength only when the player can afford a reforge
                    // and the item has rolls to change.
                    bool bright = afford && q >= 0f;
                    Color qc = q >= 0.9f ? UxTokens.Gold : UxTokens.Violet300;
                    // For example, a quality of 0.874 reads "87%". 90% and above is tinted gold,
                    // lower values violet.
                    string pct = q >= 0f ? (Mathf.RoundToInt(q * 100) + "%") : "-";
                    if (compact)
                    {
                        float ic = Mathf.Min(28f, c.height - UxPauseSessionTitle);
                        Rect iconR = UxDraw.Snap(new Rect(c.x + 6, c.y + 5, ic, ic));
                        UxOrItemIcon(iconR, eq, p, bright);
                        UxFont.Text(UnityEngine.Rect.MinMaxRect(iconR.xMax + 4, iconR.y, c.xMax - 5, iconR.yMax), Loc.Raw(pct), 13, q >= 0f ? qc : UxTokens.Muted, TextAnchor.MiddleRight, true, 13);
                        if (q >= 0f) UxJournalParts.ThinBar(new Rect(c.x + 6, c.yMax - 10, c.width - 12, 5), q, qc);
                    }
                    else
                    {
                        // Wide cells centre the item icon above the percentage, with the quality bar at the cell bottom.
                        float ic = Mathf.Min(MobileTouch, c.height - 50f);
                        float cy = Mathf.Max(8f, Mathf.Round((c.height - UxPauseSessionTitle - ic - 20f) / 2f));
                        Rect iconR = UxDraw.Snap(new Rect(c.center.x - ic / 2f, c.y + cy, ic, ic));
                        UxOrItemIcon(iconR, eq, p, bright);
                        UxFont.Text(new Rect(c.x + 4, iconR.yMax + UxSdSep - 8, c.width - 8, 16), Loc.Raw(pct), 13, q >= 0f ? qc : UxTokens.Muted, TextAnchor.MiddleCenter, true, 13);
                        if (q >= 0f) UxJournalParts.ThinBar(new Rect(c.x + 8, c.yMax - UxSdSep, c.width - 16, 6), q, qc);
                    }
                    // Sets the tooltip item on hover. With touch controls active, this happens
                    // only while the pointer is held down.
                    if (c.Contains(mouse) && (!TouchControls.Active || GameInput.UiPointerHeld)) uxOrTipItem = eq;
                }
                if (i != sel && UxJClick(c)) { uxOrPick[1] = sel = i; Sfx.Play("ui", 0.5f, 0.08f); }
            }
            // The order matters: the strip and the detail card may start or stop automation this
            // pass, and UxOrAutoStep runs last, so it sees the resulting autoItem.
            UxOrAutoStrip(p, stageRow, rcost, compact);
            UxOrReforgeDetail(p, detail, sel, rcost, afford, compact);
            UxOrAutoStep(p, rcost);
        }

        /// <summary>
        /// Draws an item icon on Repaint only. The alpha is halved when the icon is not bright.
        /// Any-class items use the player's class for the icon, and others use their own class.
        /// </summary>
        void UxOrItemIcon(Rect r, Item eq, Player p, bool bright)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color pre = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, pre.a * (bright ? 1f : .5f));
            GUI.DrawTexture(r, Icons.Item(eq, eq.anyClass ? p.cls : eq.forClass), ScaleMode.ScaleToFit, true);
            GUI.color = pre;
        }

        /// <summary>
        /// Detail card for the inspected reforge slot. It shows the name, slot, and quality bar,
        /// then a flash or help text in the space that is left, then the price and the action
        /// button anchored to the bottom.
        /// </summary>
        void UxOrReforgeDetail(Player p, Rect r, int slot, int rcost, bool raff, bool compact)
        {
            UxDraw.Card(r, false, compact ? 1f : 1.25f);
            float pad = compact ? 8 : 12;
            float gap = compact ? 5 : 8;
            Rect inner = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x + pad, r.y + pad, r.xMax - pad, r.yMax - pad));
            Item eq = p.inv.Equipped((Slot)slot);
            float q = eq != null ? Loot.AvgRollQuality(eq) : -1f;
            float y = inner.y;
            if (eq == null)
            {
                UxDesk3Parts.GemTitle(new Rect(inner.x, y, inner.width, compact ? 20 : 26), Loot.SlotName((Slot)slot, p.cls), compact ? 1.5f : 2f, TextAnchor.MiddleLeft, compact ? 1f : 1.25f);
                y += (compact ? 20 : 26) + gap;
                UxFont.Text(new Rect(inner.x, y, inner.width, 16), "Empty", 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
            }
            else
            {
                // Para returns the height it used. The name wraps to two lines at most, and y
                // advances by that height plus 2.
                y += UxPanelsParts.Para(new Rect(inner.x, y, inner.width, 40), eq.name, compact ? 14 : 15, eq.Color, TextAnchor.UpperLeft, 2, true) + 2;
                UxFont.Text(new Rect(inner.x, y, inner.width, 16), Loot.SlotName((Slot)slot, eq.anyClass ? p.cls : eq.forClass), 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                y += 16 + gap;
                if (q >= 0f)
                {
                    Color qc = q >= 0.9f ? UxTokens.Gold : UxTokens.Violet300;
                    UxFont.Text(new Rect(inner.x, y, inner.width, 16), "Roll quality: " + Mathf.RoundToInt(q * 100) + "%", 13, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                    y += UxPauseSessionTitle;
                    UxJournalParts.ThinBar(new Rect(inner.x, y, inner.width, 6), q, qc);
                    y += 6 + gap;
                }
                else
                {
                    UxFont.Text(new Rect(inner.x, y, inner.width, 16), "nothing to reroll", 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                    y += 16 + gap;
                }
            }
            // Reforge action grounded to the inner bottom edge, with the price one gap above it.
            float actionH = 44f;
            Rect actionR = UxDraw.Snap(new Rect(inner.x, inner.yMax - actionH, inner.width, actionH));
            float priceH = compact ? 20 : VipGlyphSize07;
            Rect priceR = new Rect(inner.x, actionR.y - gap - priceH, inner.width, priceH);
            UxPanelsParts.Price(priceR, RegionHudCount(rcost), compact ? 15 : 17, compact ? 1.25f : 1.5f, raff ? UxTokens.Gold : UxTokens.Danger, true);
            // The last-reroll flash is a readout, not an ornament: which item was rerolled, before → after quality, so the player can judge whether re-rolling is worth what it costs.
            Rect flash = UnityEngine.Rect.MinMaxRect(inner.x, y, inner.xMax, priceR.y - gap);
            // The before/after readout stays up for 4 s after reforgeShowT, which UxOrReforgeOnce
            // sets.
            if (Time.unscaledTime - reforgeShowT < 4f && reforgeName != null)
            {
                // Equal before and after qualities count as better.
                bool better = reforgeQ1 >= reforgeQ0;
                string head = (better ? "BETTER ROLLS" : "WORSE ROLLS") + "  " + Mathf.RoundToInt(reforgeQ0 * 100) + "%  >  " + Mathf.RoundToInt(reforgeQ1 * 100) + "%";
                float headScale = 1.25f;
                float headH = UxFont.DisplayHeight(headScale);
                if (flash.height >= headH + 4f) UxPanelsParts.Display(new Rect(flash.x, flash.y, flash.width, headH + 2), head, headScale, better ? UxTokens.Success : UxTokens.Danger, TextAnchor.MiddleLeft, false);
                if (flash.height >= headH + 22f) UxPanelsParts.Para(new Rect(flash.x, flash.y + headH + 6, flash.width, flash.height - headH - 6), reforgeName, 13, UxTokens.Muted, TextAnchor.UpperLeft, 2, false);
            }
            else if (flash.height >= 16)
            {
                // The help text gets one line per 16 pt, from 1 to 4 lines. For example, a 50 pt
                // area gives 3 lines. The text is cached per cost, like the shortfall line.
                int lines = Mathf.Clamp(Mathf.FloorToInt(flash.height / 16f), 1, 4);
                if (rcost != uxOrHowFor) { uxOrHowFor = rcost; uxOrHowText = "Click an item to re-roll its affix values for " + rcost + " gold. The stat types stay; the numbers change - for better or worse."; }
                UxPanelsParts.Para(flash, uxOrHowText, 13, UxTokens.Muted, TextAnchor.UpperLeft, lines, false);
            }
            // With VIP auto mode on, the button starts or stops automation for this item and is
            // enabled whenever a reforge is possible. Without it, a single reforge is blocked
            // while autoItem is still set.
            bool vip = autoReforge && Entitlements.Vip;
            bool can = eq != null && raff && q >= 0f;
            string btn = (vip && autoItem == eq && eq != null) ? "STOP" : "REFORGE";
            bool btnOn = vip ? can : (can && autoItem == null);
            if (UxPnButton(actionR, btn, vip && autoItem == eq && eq != null ? UxDraw.Kind.Danger : UxDraw.Kind.Secondary, btnOn, compact ? 1.5f : 2f))
            {
                if (vip)
                {
                    if (autoItem == eq) { StopAutoReforge(p); return; }
                    // An item already at or above the stop target is only logged, and no session
                    // starts.
                    if (q >= autoTarget)
                    {
                        Log(eq.name + " is already at " + Mathf.RoundToInt(q * 100) + "%.", Art.Hex("a09880"));
                        return;
                    }
                    // Starts a session on this item with the spent gold, the try count and the
                    // next-step field all reset. The starting quality is kept as autoQ0.
                    autoItem = eq;
                    autoSpent = 0;
                    autoTries = 0;
                    autoQ0 = q;
                    autoNext = 0f;
                    Sfx.Play("ui", 0.6f, 0.08f);
                }
                else UxOrReforgeOnce(p, eq, rcost);
            }
        }

        /// <summary>
        /// One manual reforge. It relies on the caller having checked the cost, because gold is
        /// deducted before the reroll. After the reroll it recalculates stats, raises the inventory
        /// change event, records the before/after values for the flash, shows feedback, and saves
        /// the character.
        /// </summary>
        void UxOrReforgeOnce(Player p, Item eq, int rcost)
        {
            float before = Loot.AvgRollQuality(eq);
            p.inv.gold -= rcost;
            Telemetry.Record("gold_sink", rcost, "reforge", eq, null, null);
            Loot.RerollAffixes(eq);
            p.RecalcStats();
            if (p.inv.onChanged != null) p.inv.onChanged();
            float after = Loot.AvgRollQuality(eq);
            reforgeShowT = Time.unscaledTime;
            reforgeQ0 = before;
            reforgeQ1 = after;
            reforgeName = eq.name;
            // Green when quality held or rose, red-orange when it fell. The sound uses the same
            // test.
            Color tier = after >= before ? Art.Hex("6aff8a") : Art.Hex("ff8a6a");
            Float(p.Pos + Vector3.up * 2.6f, Mathf.RoundToInt(before * 100) + "% > " + Mathf.RoundToInt(after * 100) + "%", tier, 0.9f);
            Log("Reforged " + eq.name + ": roll quality " + Mathf.RoundToInt(before * 100) + "% > " + Mathf.RoundToInt(after * 100) + "% (" + rcost + " gold)", tier);
            Fx.Glow(p.Pos + Vector3.up, Art.Hex("c8a8ff"), 12, .5f, 1.8f, 0.12f, 1.2f);
            Sfx.Play(after >= before ? "levelup" : "gold", 0.5f, 0.1f);
            Online.SaveChar();
        }

        /// <summary>
        /// The AUTO strip along the bottom of the reforge panel. Depending on VIP status, the
        /// toggle, and whether a session is running, it shows an upsell, a hint, the target and
        /// budget pickers, or a live progress line.
        /// </summary>
        void UxOrAutoStrip(Player p, Rect r, int rcost, bool compact)
        {
            bool vip = Entitlements.Vip;
            // Without VIP, the auto state is cleared every pass, so no session can survive losing
            // the entitlement.
            if (!vip) { autoReforge = false; autoItem = null; }
            float toggleScale = compact ? 1.25f : 1.5f;
            float g = compact ? 6 : 8;
            // The toggle uses the width of the wider of the two measured labels, so it keeps one
            // size whichever of them it shows.
            float toggleW = Mathf.Max(UxPnButtonWidth("AUTO OFF", toggleScale, 92), UxPnButtonWidth("AUTO  VIP", toggleScale, 92));
            Rect tog = UxDraw.Snap(new Rect(r.x, r.y, toggleW, r.height));
            string label = vip ? (autoReforge ? "AUTO ON" : "AUTO OFF") : "AUTO  VIP";
            if (UxPnButton(tog, label, vip && autoReforge ? UxDraw.Kind.Primary : UxDraw.Kind.Secondary, true, toggleScale))
            {
                if (vip)
                {
                    autoReforge = !autoReforge;
                    if (!autoReforge) StopAutoReforge(p);
                }
                else OpenVip(1);
            }
            Rect caption = UnityEngine.Rect.MinMaxRect(tog.xMax + g, r.y, r.xMax, r.yMax);
            if (!vip)
            {
                UxPanelsParts.Para(new Rect(caption.x, r.y + 4, caption.width, r.height - 4), "Reforge on repeat until the roll you want - VIP", 13, UxTokens.Muted, TextAnchor.UpperLeft, 2, false);
                return;
            }
            if (!autoReforge)
            {
                UxPanelsParts.Para(new Rect(caption.x, r.y + 4, caption.width, r.height - 4), "Turn on, choose the target, then click an item", 13, UxTokens.Muted, TextAnchor.UpperLeft, 2, false);
                return;
            }
            if (autoItem == null)
            {
                // The budget is a share of current gold, rounded down. For example, 1234 gold at a
                // 0.25 share gives 308.
                int aBudget = Mathf.FloorToInt(p.inv.gold * AutoBudget[autoBudgetStep]);
                float stepW = Mathf.Floor((caption.width - g) * 0.55f);
                Rect targetR = UxDraw.Snap(new Rect(caption.x, r.y, stepW, r.height));
                // (-) [n%] (+) picks where AUTO stops, from 50% to 100% in 5% steps.
                UxPanelsParts.CaptionStepper(targetR, "stop at", Mathf.RoundToInt(autoTarget * 100) + "%", UxJState(UxMetrics.Hit(new Rect(targetR.x, targetR.y, targetR.height, targetR.height)), autoTarget > 0.501f), UxJState(UxMetrics.Hit(new Rect(targetR.xMax - targetR.height, targetR.y, targetR.height, targetR.height)), autoTarget < 0.999f), out Rect minusR, out Rect plusR);
                // The target moves in 0.05 steps and is clamped to 0.5..1. The 0.501 and 0.999
                // thresholds leave room for float drift from repeated steps.
                if (autoTarget > 0.501f && UxJClick(UxMetrics.Hit(minusR))) autoTarget = Mathf.Max(0.5f, autoTarget - 0.05f);
                if (autoTarget < 0.999f && UxJClick(UxMetrics.Hit(plusR))) autoTarget = Mathf.Min(1f, autoTarget + 0.05f);
                // Click to step the budget cap to the next share of the player's gold.
                Rect budgetR = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(targetR.xMax + g, r.y, caption.xMax, r.yMax));
                string budget = Mathf.RoundToInt(AutoBudget[autoBudgetStep] * 100) + "% · " + RegionHudCount(aBudget);
                UxPanelsParts.CaptionButton(budgetR, "spend up to", budget, UxTokens.Gold, UxJState(budgetR, true));
                // Each click moves to the next budget share and wraps back to the first after the
                // last.
                if (UxJClick(budgetR)) autoBudgetStep = (autoBudgetStep + 1) % AutoBudget.Length;
                return;
            }
            // While a session runs, the strip shows tries, gold spent, and the item's current
            // quality, with a STOP button on the right.
            float curQ = Loot.AvgRollQuality(autoItem);
            float stopW = UxPnButtonWidth("STOP", toggleScale, 88);
            Rect stopR = UxDraw.Snap(new Rect(caption.xMax - stopW, r.y, stopW, r.height));
            UxFont.Text(UnityEngine.Rect.MinMaxRect(caption.x, r.y, stopR.x - g, r.yMax), autoTries + " tries  " + autoSpent + " gold  " + Mathf.RoundToInt(curQ * 100) + "%", 13, UxTokens.Success, TextAnchor.MiddleLeft, true, 13);
            if (UxPnButton(stopR, "STOP", UxDraw.Kind.Danger, true, toggleScale)) StopAutoReforge(p);
        }
    }
}
