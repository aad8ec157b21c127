/*
 * Draws the account desk overlay and a region detail card with Unity's immediate-mode GUI,
 * recomputing layout every frame. DrawVipDesk computes the open, close and tab-swap animation,
 * fits a fixed 1480×860 panel into the screen through GUI.matrix, then draws the title bar and
 * hands the body to UxDeskPage, which draws the store page or another body. The store page
 * measures all four offer cards first and stores a shared title mode, perk gap and perk top in
 * fields that UxDeskCard reads, so measuring must come before drawing. While the panel animates,
 * hover and clicks are switched off by moving the mouse off-screen. Small helpers cover pointer
 * mapping, touch close timing, price text and stat formatting.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// Region detail card: title, panorama, level and renown chips, the boss goal, and the travel and
        /// daily buttons.
        void UxTrDetail(Player p, Rect r, int index, bool compact, bool desk)
        {
            // The card goes down first so everything after it draws on top; compact cards get
            // thinner brackets.
            UxDraw.Card(r, false, compact ? 1f : 1.25f);
            float pad = compact ? 8 : 10, gap = compact ? 4 : 6;
            // Every later rect derives from this inner rect, inset by pad on all four sides.
            Rect ir = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(r.x + pad, r.y + pad, r.xMax - pad, r.yMax - pad));
            MapId rid = Regions.All[index];
            MapMeta rm = Regions.Meta(rid);
            float footH = 44f;
            float tlSz = compact ? 1.25f : 1.5f;
            // Footer buttons are placed bottom-up: daily at the very bottom, travel one gap above
            // it. Example: ir.yMax 500, footH 44, gap 6 gives daily.y 456 and travel.y 406.
            Rect daily = UxDraw.Snap(new Rect(ir.x, ir.yMax - footH, ir.width, footH));
            Rect travel = UxDraw.Snap(new Rect(ir.x, daily.y - gap - footH, ir.width, footH));
            float top = ir.y;
            float titleStrip = compact ? 20 : 26;
            UxDesk3Parts.GemTitle(new Rect(ir.x, top, ir.width, titleStrip), rm.title,
                compact ? 1.5f : 2f, TextAnchor.MiddleLeft, compact ? 1f : 1.25f);
            top += titleStrip + gap;
            float headH = compact ? 28 : VipGlyphPitch07;
            float renownH = compact ? 22 : 28;
            // Height left for artwork, header and trail between the title strip and the travel
            // button.
            float remain = travel.y - gap - top;
            // The trail row is shown only if, after the header and the renown row with their gaps,
            // at least 40 px (compact) or 56 px remain. Example compact: remain 200 leaves
            // 200-28-4-22-4 = 142, so the trail shows.
            bool showTrail = remain - headH - gap - renownH - gap >= (compact ? 40 : 56);
            // Artwork height is the smaller of a width ratio (0.6 on the desk, 0.5 otherwise) and
            // what the header and optional trail leave. Example: width 300, non-desk, compact,
            // remain 200 with trail gives min(150, 142) = 142.
            float artH = Mathf.Min(ir.width * (desk ? 0.6f : 0.5f),
                remain - headH - gap - (showTrail ? renownH + gap : 0f));
            Rect art = UxDraw.Snap(new Rect(ir.x, top, ir.width, Mathf.Max(0f, artH)));
            // Artwork under 24 px is skipped entirely and top is not advanced, so the header sits
            // right under the title.
            if (art.height >= 24f)
            {
                RegionArtwork.DrawPanorama(art, rid, Color.white, true);
                UxDraw.Frame(art, UxTokens.Steel, UxDraw.Hair);
                UxDraw.Brackets(art, 1f);
                top = art.yMax + gap;
            }
            Rect head = UxDraw.Snap(new Rect(ir.x, top, ir.width, headH));
            // Level chip width is the measured label width, rounded up, plus 20 px of padding; a
            // null translation counts as an empty label.
            float levW = Mathf.Ceil(UxFont.Width(Loc.T(rm.levels) ?? "", compact ? 13 : 15, true)) + 20f;
            Rect lev = UxDraw.Snap(new Rect(head.x, head.y, levW, head.height));
            Rect rn = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(lev.xMax + gap, head.y, head.xMax, head.yMax));
            UxVipDeskParts.Chip(lev, false);
            UxFont.Text(lev, rm.levels, compact ? 13 : 15, UxTokens.Ivory,
                TextAnchor.MiddleCenter, true);
            int stars = Renown.Stars(p, rid);
            // Hover and clicks use the hit rect from UxMetrics, while drawing uses rn.
            Rect renown = UxMetrics.Hit(rn);
            // Hover is ignored on touch, so there only a click opens the goals.
            bool renownHover = !TouchControls.Active && renown.Contains(mouse);
            UxVipDeskParts.Chip(rn, uxTrGoals || renownHover);
            float tagPx = 1.25f;
            float tagW = UxPanelsParts.DisplayWidth("RENOWN", tagPx);
            float starCell = compact ? 1.25f : 1.5f;
            Vector2 star = UxPetsParts.Size("star", starCell);
            // Five star cells plus four spacings of two texels.
            float starsW = 5 * star.x + 4 * UxDraw.Texel(2f);
            float showW = tagW + 8f + starsW;
            // The RENOWN tag is drawn only when tag, 8 px gap and stars fit with 16 px to spare;
            // otherwise the stars are centered alone.
            bool showTag = showW <= rn.width - 16f;
            float showX = Mathf.Round(rn.center.x - (showTag ? showW : starsW) / 2f);
            if (showTag)
            {
                // A right pad balances the display face's leading pen offset before the star field.
                UxPanelsParts.Display(new Rect(showX, rn.y, tagW + 2f, rn.height), "RENOWN", tagPx, UxTokens.Ivory,
                    TextAnchor.MiddleLeft, false);
                showX += tagW + 8f;
            }
            UxPetsParts.Stars(showX, Mathf.Round(rn.center.y - star.y / 2f), 5, stars, starCell,
                UxDraw.Texel(2f));
            // A click on the chip toggles the persistent goals view.
            if (UxJClick(renown))
            {
                uxTrGoals = !uxTrGoals;
                Sfx.Play("ui", 0.4f);
            }
            top = head.yMax + gap;
            if (showTrail)
            {
                Rect tr = UxDraw.Snap(new Rect(ir.x, top, ir.width, renownH));
                // The trail row shows only the goal with index 4.
                bool done = Renown.StarDone(p, rid, 4);
                UxJournalParts.IconAt(new Vector2(tr.x + 10f, tr.center.y), "bosses", compact ? 1.25f : 1.5f);
                float aw = compact ? 16 : 18;
                Rect box = UxDraw.Snap(new Rect(tr.xMax - aw, tr.center.y - aw / 2f, aw, aw));
                if (done)
                {
                    UxJournalParts.CheckBox(box);
                }
                else
                {
                    UxPanelsParts.Well(box, false);
                }
                // Goal text runs from MobileTrackDivider past the left edge to 6 px before the
                // tick box.
                UxFont.Text(UnityEngine.Rect.MinMaxRect(tr.x + MobileTrackDivider, tr.y, box.x - 6f, tr.yMax),
                    Renown.StarGoal[4], compact ? 13 : 14,
                    done ? UxTokens.Success : UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            }
            // Expanded goals: on the desk they fill the space above the header; otherwise they float over the card.
            bool anchored = uxTrGoals || renownHover;
            // Hovering shows the goals just like the toggle, but only the toggle survives the
            // pointer leaving.
            if (anchored)
            {
                // On the desk the goals fill the space between title and header; elsewhere they
                // cover artwork and header down to the travel button, and in compact mode the
                // title too.
                Rect gr = desk
                    ? UnityEngine.Rect.MinMaxRect(ir.x, ir.y + titleStrip + gap, ir.xMax, head.y - gap)
                    : UnityEngine.Rect.MinMaxRect(ir.x, compact ? ir.y : ir.y + titleStrip + gap, ir.xMax, travel.y - gap);
                UxTrGoalsCard(p, rid, gr, stars, compact);
                // Off the desk, a click anywhere on the floating goals card closes it.
                if (uxTrGoals && !desk && UxJClick(gr))
                {
                    uxTrGoals = false;
                    Sfx.Play("ui", 0.4f);
                }
            }
            bool here = rid == World.Map;
            // Travel needs another map, enough level for this region's waykeeper or dev input, and
            // no travel already under way.
            bool can = !here && (p.level >= WaykeeperLevel(index) || GameInput.Dev) && !Game.Traveling;
            string label = here ? "YOU ARE HERE" : can ? "TRAVEL" : "REQUIRES LEVEL " + WaykeeperLevel(index);
            // Returning right after starting travel means the daily button is neither drawn nor
            // handled this frame.
            if (UxPnButton(travel, label, UxDraw.Kind.Primary, can, compact ? 1.5f : 2f))
            {
                wkVisible = false;
                Sfx.Play("ui", 0.6f);
                Game.Travel(rid);
                return;
            }
            // A null seed is shown as an empty second line.
            Online.DailySeed(out string seed);
            bool drun = Rift.DailyRunning;
            Rect foot = UxMetrics.Hit(daily);
            if (drun)
            {
                UxVipDeskParts.Button(daily, "Daily Gauntlet in progress...",
                    UxDraw.Kind.Secondary, UxDraw.State.Disabled, tlSz);
            }
            else
            {
                UxPanelsParts.TwoLineButton(daily, "DAILY GAUNTLET", Loc.Raw(seed ?? ""), UxJState(foot, true), 1.25f);
            }
            // The click counts only when no daily was running when the frame began.
            if (!drun && UxJClick(foot))
            {
                Sfx.Play("ui", 0.5f);
                // Dismiss the NPC only when the daily actually started.
                bool was = Rift.DailyRunning;
                wkVisible = false;
                Rift.StartDaily();
                if (!was && Rift.DailyRunning)
                {
                    DismissNpcInteraction();
                }
            }
        }
        /// Expanded renown goals card: the five stage lines, each with a checkmark when done and an empty
        /// well otherwise.
        void UxTrGoalsCard(Player p, MapId map, Rect r, int stars, bool compact)
        {
            // Below 60 px nothing is drawn, not even the background.
            if (r.height < 60f)
            {
                return;
            }
            r = UxDraw.Snap(r);
            UxDraw.Fill(r, UxTokens.Navy900);
            UxDraw.Frame(r, UxTokens.SteelHi, UxDraw.Hair);
            UxDraw.Brackets(r, 1f);
            float pad = compact ? 6 : 10;
            float headH = compact ? 16 : 20;
            Rect body = UnityEngine.Rect.MinMaxRect(r.x + pad, r.y + pad, r.xMax - pad, r.yMax - pad);
            UxPanelsParts.Display(new Rect(body.x, body.y, body.width, headH),
                Loc.Raw(Loc.T("RENOWN  ") + stars + "/5"), 1.25f, UxTokens.Gold, TextAnchor.MiddleLeft, false);
            // Line height is capped at 17 or 22 px, or less so five lines fit under the header.
            // Example compact: body height 120 gives (120-16-4)/5 = 20, capped to 17.
            float lineCap = Mathf.Min(compact ? 17 : 22, (body.height - headH - 4f) / 5f);
            // If lines would be under 14 px, only the header row is drawn.
            if (lineCap < 14f)
            {
                return;
            }
            for (int i = 0; i < 5; i++)
            {
                Rect line = new Rect(body.x, body.y + headH + 4f + i * lineCap, body.width, lineCap);
                // The tick square is at most 14 px and at least 3 px shorter than its line.
                float box = Mathf.Min(14f, lineCap - 3f);
                Rect tick = UxDraw.Snap(new Rect(line.x, line.center.y - box / 2f, box, box));
                bool done = Renown.StarDone(p, map, i);
                if (done)
                {
                    UxJournalParts.CheckBox(tick);
                }
                else
                {
                    UxPanelsParts.Well(tick, false);
                }
                UxFont.Text(UnityEngine.Rect.MinMaxRect(tick.xMax + 6f, line.y, line.xMax, line.yMax),
                    Renown.StarGoal[i], 13, done ? UxTokens.Success : UxTokens.Ivory,
                    TextAnchor.MiddleLeft, false);
            }
        }
        /// Pointer position in the space of matrix m: the QA override, the validation input, a forced
        /// screen position, or the raw mouse.
        Vector2 UxSocPointer(Matrix4x4 m)
        {
            Vector2 local;
            // Sources are checked in a fixed order: QA pixels, validation input, forced screen
            // position, then the live event.
            if (ActivitiesQaPointerPixels is Vector2 lane)
            {
                local = lane;
            }
            else if (ArtAssets.ValidationMode)
            {
                // Validation drives the pointer through GameInput rather than Event.mousePosition.
                local = GameInput.MouseGUI;
            }
            else if (forcedScreen is Vector2 g)
            {
                // QA only: a forced screen position, flipped into GUI coordinates.
                local = new Vector2(g.x, Screen.height - g.y);
            }
            else
            {
                // GUI.matrix is reset to identity while reading the mouse so only m maps the
                // point, then put back.
                Matrix4x4 saved2 = GUI.matrix;
                GUI.matrix = Matrix4x4.identity;
                local = Event.current.mousePosition;
                GUI.matrix = saved2;
            }
            // The inverse of m maps the GUI point into m's local space. Example: m scales by 2, so
            // (200, 100) becomes (100, 50).
            Vector3 p = m.inverse.MultiplyPoint3x4(new Vector3(local.x, local.y, 0f));
            return new Vector2(p.x, p.y);
        }
        /// Records a Hud-owned close click on touch devices, so the pointer-up of that same close
        /// cannot also reach the page beneath.
        void UxMarkOwnClose()
        {
            // Only touch input records the frame; with a mouse the marker stays as it was.
            if (TouchControls.Active) uxOwnCloseFrame = Time.frameCount;
        }

        /// True while a Hud-owned close click was recorded this frame or the previous one
        /// (UxMarkOwnClose records the marker).
        bool UxPageOwnsTouchClose
        {
            // With the marker at frame 100, this is true on frames 100 and 101 and false from 102.
            get { return uxOwnCloseFrame >= Time.frameCount - 1; }
        }
        /// Store price cell: the catalog price when present; a loading placeholder while the catalog is
        /// still loading; an unavailable phrase when it failed; a dash once loaded without a price.
        static string UxPriceState(string price)
        {
            if (!string.IsNullOrEmpty(price)) return Loc.Raw(price);
            // With no price, null catalog data tells loading apart from a failed load.
            if (StoreCatalog.Data == null) return StoreCatalog.Loading ? "Loading..." : "Store unavailable";
            return Loc.Raw("-");
        }
        /// True when no price is known and the catalog has not loaded.
        static bool UxPriceMissing(string price) => string.IsNullOrEmpty(price) && StoreCatalog.Data == null;
        /// Format one stat's value: one decimal for Crit Chance and HP Regen, whole numbers otherwise;
        /// percent stats always carry a sign and a % suffix.
        static string UxStatValue(Stat s, float v, bool signed = false)
        {
            // pct picks one-decimal formatting; HpRegen gets a decimal but no percent sign.
            bool pct = s == Stat.CritChance || s == Stat.HpRegen;
            // Every stat except WeaponDamage, MaxHp, Armor, LifeOnHit and HpRegen counts as
            // percent.
            bool percent = !(s == Stat.WeaponDamage || s == Stat.MaxHp || s == Stat.Armor
                || s == Stat.LifeOnHit) && s != Stat.HpRegen;
            string n = pct ? UxFormat.Num(Mathf.Abs(v), "0.#") : Mathf.RoundToInt(Mathf.Abs(v)).ToString();
            // A minus appears only below -0.04; smaller negatives print unsigned, or with a plus
            // when signed or percent. Examples: Armor 12.6 gives "13", CritChance 5.2 gives
            // "+5.2%", HpRegen 1.5 gives "1.5".
            return (v < -0.04f ? "-" : (signed || percent) ? "+" : "") + n + (percent ? "%" : "");
        }
        bool DrawVipDesk(Player p, Rect safe)
        {
            bool reduced = UxMotion.Reduced || PauseReducedMotion;
            // A changed open time means a fresh open, which resets the hero view to 4.
            if (uxDeskOpenSeen != vipOpenedAt) { uxDeskOpenSeen = vipOpenedAt; uxVipHero = 4; }
            // A close begun before the latest open is stale and is dropped so it cannot close the
            // new desk.
            if (uxDeskClosing && uxDeskCloseAt < vipOpenedAt) uxDeskClosing = false;
            const float panelEnter = NpcFadeInTime;
            float enter = reduced ? 1f : UxMotion.Progress(vipOpenedAt, panelEnter);
            float leave = uxDeskClosing ? (reduced ? 1f : UxMotion.Progress(uxDeskCloseAt, 0.14f)) : 0f;
            // When the close animation finishes, the desk is shut and nothing is drawn this frame.
            if (uxDeskClosing && leave >= 1f)
            {
                uxDeskClosing = false; vipOpen = false; MobileText.Close(); return true;
            }
            // Opacity eases in while entering and falls away while leaving; both factors are 1
            // when fully open.
            float lifeFade = UxMotion.Decelerate(enter) * (1f - UxMotion.Accelerate(leave));
            // Size grows from 98% to 100% on entry and shrinks back to 98% on exit.
            float lifeScale = reduced ? 1f
                : Mathf.Lerp(0.98f, 1f, UxMotion.Decelerate(enter)) * Mathf.Lerp(1f, 0.98f, UxMotion.Accelerate(leave));
            // Read as (not reduced and still entering) or closing.
            bool entering = !reduced && enter < 1f || uxDeskClosing;
            const float pageSwap = NpcPromptOutTime;
            // Equal tab and open times mean the tab was set when the desk opened, so there is no
            // swap to animate.
            bool swapSettled = Mathf.Abs(vipTabAt - vipOpenedAt) < 0.001f;
            float swap = reduced || swapSettled || vipPrevTab == vipTab ? 1f : UxMotion.Progress(vipTabAt, pageSwap);
            bool animating = entering || swap < 1f;
            int drawTab = vipTab;
            float pageFade = 1f;
            if (swap < 1f)
            {
                // The first half of a swap fades out the previous tab, the second half fades in
                // the new one. Example: swap 0.25 draws the old tab at 1 - Accelerate(0.5).
                if (swap < 0.5f) { drawTab = vipPrevTab; pageFade = 1f - UxMotion.Accelerate(swap * 2f); }
                else pageFade = UxMotion.Decelerate((swap - 0.5f) * 2f);
            }

            // Block uses the VW and VH from before they are set to panel size further down.
            Block(new Rect(0f, 0f, VW, VH));
            float pixelRatio = PauseDisplayMetrics.PixelRatio;
            // Screen size in logical units after dividing out the pixel ratio.
            float q = Screen.width / pixelRatio;
            float qh = Screen.height / pixelRatio;
            GUI.matrix = Matrix4x4.Scale(new Vector3(pixelRatio, pixelRatio, 1f));
            GUI.color = new Color(1f, 1f, 1f, lifeFade);
            Color wash = UxTokens.Navy900;
            wash.a = 0.78f;
            UxDraw.Fill(new Rect(0f, 0f, q, qh), wash);
            Rect room = UxMetrics.Content(pixelRatio, 24f);
            // The panel shrinks to fit the room but never grows past 1. Example: room 1200×800
            // gives min(1, 0.811, 0.930) = 0.811.
            float scale = Mathf.Min(1f, room.width / 1480f, room.height / 860f);
            Vector2 finalPanel = new Vector2(
                UxMetrics.Snap(room.center.x - 1480f * scale / 2f, pixelRatio),
                UxMetrics.Snap(room.center.y - 860f * scale / 2f, pixelRatio));
            // As lifeScale drops below 1, the origin moves toward the panel's center, so the panel
            // shrinks about its middle.
            Vector2 panelCenter = (finalPanel + new Vector2(1480f, 860f) * (scale / 2f)) * (1f - lifeScale)
                + finalPanel * lifeScale;
            float panelScale = scale * lifeScale;
            // The pixel ratio is applied outside the translation, so panelCenter stays in logical
            // units.
            Matrix4x4 win = Matrix4x4.Scale(new Vector3(pixelRatio, pixelRatio, 1f))
                * Matrix4x4.TRS(new Vector3(panelCenter.x, panelCenter.y, 0f), Quaternion.identity,
                    new Vector3(panelScale, panelScale, 1f));
            GUI.matrix = win;
            float uiWin = pixelRatio * panelScale;
            float uiRender = pixelRatio * scale;
            // From here on VW and VH describe the panel's own space.
            VW = 1480f; VH = 860f;
            mouse = Event.current.mousePosition;
            // While anything animates, hover misses everything and pending clicks are dropped.
            if (animating) { clicked = false; mouse = new Vector2(-10000f, -10000f); }
            // The hero is zoomed at least 1.2 and more when the panel shrinks. Example: scale
            // 0.811 gives about 1.233.
            float heroZoom = Mathf.Max(1.2f, 1f / Mathf.Max(.01f, scale));
            // Bracket thickness is a whole number of device pixels, at least one, turned back into
            // panel units.
            float bracketT = Mathf.Max(1f, Mathf.Round(1.25f * uiWin * heroZoom)) / Mathf.Max(.01f, uiWin);
            Rect pageRect = new Rect(0f, 0f, 1480f, 860f);
            int oldMin = UxFont.MinUnits;
            // Text is held at or above UxDeskReadPx device pixels; the old minimum is restored in
            // finally even if drawing throws.
            UxFont.MinUnits = Mathf.CeilToInt(UxDeskReadPx / Mathf.Max(.01f, uiRender) - .01f);
            try
            {
                UxDraw.Panel(pageRect, bracketT);
                UxDeskTitleBar(p);
                GUI.color = new Color(1f, 1f, 1f, lifeFade * pageFade);
                UxDeskPage(drawTab, win, uiWin, uiRender, heroZoom, bracketT, animating);
                // The page may change matrix and color, so both are set back for what follows.
                GUI.matrix = win; GUI.color = new Color(1f, 1f, 1f, lifeFade);
            }
            finally { UxFont.MinUnits = oldMin; }
            // Esc closes the desk.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { Event.current.Use(); UxDeskClose(); }
            return true;
        }
        /// The account-desk header (title + gem, gold read + coins, close button) and its tab chips.
        void UxDeskTitleBar(Player p)
        {
            float hair = UxDraw.Hair;
            Rect head = new Rect(0f, 0f, 1480f, 72f);
            UxDraw.Fill(UnityEngine.Rect.MinMaxRect(hair, hair, 1480f - hair, 72f), UxTokens.Navy900);
            UxDraw.HLine(hair, 1480f - hair, 72f, UxTokens.Steel);
            float titlePx = 3f, titleGem = 1.5f;
            float leftEdge = 28f, rightEdge = 1412f;
            Vector2 gemS = UxDraw.PixelsSize("gem", titleGem);
            UxDraw.Pixels(leftEdge, head.center.y - gemS.y / 2f, "gem", titleGem);
            float titleX0 = leftEdge;
            float titleW = UxVipDeskParts.DisplayWidth("DRARIRA", titlePx);
            UxVipDeskParts.Display(new Rect(titleX0 + gemS.x + 8f, head.y, titleW + 2f, head.height), "DRARIRA",
                titlePx, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            float titleRight = titleX0 + gemS.x + 8f + titleW;
            Rect closeRect = UxDraw.Snap(new Rect(rightEdge, head.center.y - 22f, 44f, 44f));
            // Without a player the gold read shows "0".
            string gold = p ? RegionHudCount(p.inv.gold) : "0";
            float coinSize = 1.5f;
            Vector2 coinSmall = UxDraw.PixelsSize("coin", coinSize);
            // Chip width adds padding, coin, gap, text width and right padding, then rounds up.
            float readW = Mathf.Ceil(UxSdSep + coinSmall.x + 8f + UxFont.Width(gold, 18, true) + 14f);
            Rect goldRead = UxDraw.Snap(new Rect(closeRect.x - 16f - readW, head.center.y - 20f, readW, 40f));
            UxVipDeskParts.Chip(goldRead, false);
            UxDraw.PixelsCentered(new Vector2(goldRead.x + UxSdSep + coinSmall.x / 2f, goldRead.center.y), "coin", coinSize);
            UxFont.Text(UnityEngine.Rect.MinMaxRect(goldRead.x + UxSdSep + coinSmall.x + 8f, goldRead.y,
                goldRead.xMax - 10f, goldRead.yMax), Loc.Raw(gold), 18, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            UxDraw.State closeState = UxVipState(closeRect, true);
            UxVipDeskParts.Close(closeRect, closeState, 2f);
            float labelW = 0f;
            for (int i = 0; i < UxVipTabLabels.Length; i++)
            {
                labelW = Mathf.Max(labelW, UxVipDeskParts.DisplayWidth(UxVipTabLabels[i], 2f));
            }
            float gapL = titleRight + 36f;
            float gapR = goldRead.x - 36f;
            // Tabs are at least 132 px or the widest label plus 36; the row is five tabs plus four
            // 8 px gaps.
            float tabW = Mathf.Max(132f, labelW + 36f);
            float row = tabW * 5f + 32f;
            // If the row overflows the space between title and gold read (36 px margin each side),
            // tabs shrink to fill it exactly.
            if (row > gapR - gapL)
            {
                tabW = (gapR - gapL - 32f) / 5f;
                row = gapR - gapL;
            }
            // The row is centered on the panel, then clamped into the free space.
            float tabX = Mathf.Clamp(1480f * 0.5f - row * 0.5f, gapL, gapR - row);
            UxDraw.VLine(titleRight + UxPauseSessionTitle, head.y + 20f, head.yMax - 20f, UxTokens.Steel);
            UxDraw.VLine(goldRead.x - UxPauseSessionTitle, head.y + 20f, head.yMax - 20f, UxTokens.Steel);
            for (int i = 0; i < uxDeskTabs.Length; i++)
            {
                uxDeskTabs[i] = UxDraw.Snap(new Rect(tabX + i * (tabW + 8f), head.center.y - 22f, tabW, 44f));
                UxVipDeskParts.Tab(uxDeskTabs[i], UxVipTabLabels[i], i == vipTab, UxVipState(uxDeskTabs[i], true), 2f);
            }
            // Clicks are handled after all tabs are drawn, so a switch takes effect next frame.
            for (int i = 0; i < uxDeskTabs.Length; i++)
            {
                if (VipClick(uxDeskTabs[i])) VipTab(i);
            }
            if (VipClick(closeRect)) UxDeskClose();
        }
        /// The account-desk page body below the title bar: the store on tab 0, otherwise the section bodies.
        void UxDeskPage(int tab, Matrix4x4 win, float uiWin, float uiRender, float heroZoom, float bracketT, bool busy)
        {
            // During a swap vipTab is set to the drawn tab so bodies that read it draw the
            // previous tab; finally restores it, early returns included.
            int restore = vipTab;
            bool drawing = tab != vipTab;
            if (drawing) vipTab = tab;
            try
            {
                if (tab == 0) { UxDeskStore(win, uiRender, heroZoom, bracketT); return; }
                // A live config value above 0.5 chooses the tabbed body over the legacy one.
                if (LiveConfig.F("ux.vipdesktabs", 0f, 0f, 1f) > 0.5f)
                {
                    UxDeskTabsBody(tab, uiRender, bracketT);
                    return;
                }
                UxDeskLegacyBody(tab, win, uiWin, uiRender, busy);
            }
            finally { if (drawing) vipTab = restore; }
        }
        /// Starts the desk's closing animation.
        void UxDeskClose()
        {
            // Repeat calls are ignored so the close start time is not pushed back.
            if (uxDeskClosing) return;
            uxDeskClosing = true;
            uxDeskCloseAt = Time.unscaledTime;
            MobileText.Close();
            Class03ConsumeInput();
            Sfx.Play("ui", 0.5f);
        }
        /// Store page: title, the hero panel on the left, four offer cards, footnote.
        void UxDeskStore(Matrix4x4 win, float uiRender, float heroZoom, float bracketT)
        {
            float titleW = UxVipDeskParts.DisplayWidth("VIP STORE", 3f) + UxSdBar;
            Rect title = UxDraw.Snap(new Rect(740f - titleW / 2f, 92f, titleW, 44f));
            UxVipDeskParts.Chip(title, false);
            UxVipDeskParts.Display(title, "VIP STORE", 3f, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
            UxDraw.PixelsCentered(new Vector2(1480f * 0.5f, 72f), "gem", 1.5f);
            UxVipDeskParts.Rule(title.x - UxPauseSessionTitle - 170f, title.x - UxPauseSessionTitle, title.center.y, 1.5f);
            UxVipDeskParts.Rule(title.xMax + UxPauseSessionTitle, title.xMax + UxPauseSessionTitle + 170f, title.center.y, 1.5f);
            // The panel is a 12-column grid: 1480 minus 224 for margins and gutters, split into
            // 12, about 104.7 px per column.
            float cardW = (1480f - 224f) / 12f;
            Rect cline = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(
                24f, 160f, 24f + cardW * 4f + MobileTouch, 788f));
            for (int i = 0; i < 4; i++)
            {
                // Card i starts at column 4 + 2i and spans two columns and one gutter. Example:
                // card 0 starts at 24 + 4 × 120.67 ≈ 506.7.
                float x = 24f + (4 + i * 2) * (cardW + 16f);
                uxDeskCards[i] = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(x, 160f, x + cardW * 2f + 16f, 788f));
            }
            Matrix4x4 sub = GUI.matrix; float saved = ui;
            // The hero is drawn in a local space zoomed by heroZoom with its origin at cline, so
            // the rect is divided by heroZoom to fill cline; matrix and ui are restored in
            // finally.
            GUI.matrix = win * Matrix4x4.TRS(new Vector3(cline.x, cline.y), Quaternion.identity,
                new Vector3(heroZoom, heroZoom, 1f));
            ui = uiRender * heroZoom;
            try { UxVipHeroPanel(new Rect(0f, 0f, cline.width / heroZoom, cline.height / heroZoom), false); }
            finally { GUI.matrix = sub; ui = saved; }
            for (int i = 0; i < 4; i++) uxDeskOffers[i] = UxVipOfferFor(i);
            // One title mode for all four cards: gem and title when every title fits, a centered title when
            // any needs the gem's room, a shrunk title when any is too wide.
            Vector2 pg = UxDraw.PixelsSize("gem", 1.5f);
            // Mode 2 wins at once when any title is too wide; otherwise mode 1 is set when any
            // title leaves no room for the gem.
            uxDeskTitleMode = 0;
            for (int c = 0; c < 4; c++)
            {
                float tw = UxVipDeskParts.DisplayWidth(uxDeskOffers[c].Title, 2f);
                float tieredWidth = uxDeskCards[c].width - 16f - 20f;
                if (tw > tieredWidth)
                {
                    uxDeskTitleMode = 2;
                    break;
                }
                if (tw + pg.x + 8f > tieredWidth)
                {
                    uxDeskTitleMode = 1;
                }
            }
            // The reaper line uses its long form when it fits in two lines, else the short form.
            Rect measureCard = uxDeskCards[0];
            // Perk text width matches UxDeskCard's layout: 14 px right margin, and 14 px, bullet
            // and 10 px on the left.
            float perkW = measureCard.width - 14f - (14f + UxVipDeskParts.PixelsSize("bullet", 2f).x + 10f);
            // The shared reaper line is chosen before measuring, so measured and drawn text match.
            uxDeskReaperPerks[2] = UxVipDeskParts.FitsLines(perkW, UxDeskReaperDaysLong,
                18, 2, false) ? UxDeskReaperDaysLong : UxDeskReaperDaysShort;
            float contentTop = 204f, contentBottom = measureCard.height - UxDeskPriceFromBottom;
            float maxPerkH = 0f;
            int maxPerkCount = 0;
            for (int i = 0; i < 4; i++)
            {
                string[] perks = UxDeskPerks(i);
                float measured = 0f;
                int count = 0;
                // At most three perks count, and empty ones are skipped, as in UxDeskCard.
                for (int j = 0; j < perks.Length && j < 3; j++)
                {
                    if (string.IsNullOrEmpty(perks[j])) continue;
                    measured += UxVipDeskParts.WrapHeight(perkW, perks[j],
                        18, 2, false, 16);
                    count++;
                }
                maxPerkH = Mathf.Max(maxPerkH, measured);
                maxPerkCount = Mathf.Max(maxPerkCount, count);
            }
            float available = contentBottom - contentTop;
            // Free space is split into count + 1 gaps, clamped between 8 and MobileTouch. Example:
            // available 400, tallest perks 200, three perks gives 50 before clamping.
            uxDeskPerkGap = UnityEngine.Mathf.Clamp((available - maxPerkH) / (maxPerkCount + 1), 8f,
                MobileTouch);
            // The perk block is centered vertically; all cards share this top so their perk lines
            // align.
            uxDeskPerkTop = contentTop + Mathf.Max(0f, (available - maxPerkH
                - uxDeskPerkGap * Mathf.Max(0, maxPerkCount - 1)) / 2f);
            for (int i = 0; i < 4; i++) UxDeskCard(uxDeskCards[i], i, bracketT);
            string note = VipStoreAllowed ? "Monthly VIP and 30-day passes include the same benefits." : "Purchases are unavailable in this app.";
            // The footnote width is capped at 1000 px; a null translation counts as empty.
            float noteW = Mathf.Min(1000f, UxFont.Width(Loc.T(note) ?? "", 18, false) + 4f);
            Rect foot = UxDraw.Snap(new Rect(740f - noteW / 2f, 802f, noteW, 32f));
            UxFont.Text(foot, note, 18, UxTokens.Ivory, TextAnchor.MiddleCenter, false);
            UxVipDeskParts.Rule(foot.x - 24f - 160f, foot.x - 24f, foot.center.y, 1.5f);
            UxVipDeskParts.Rule(foot.xMax + 24f, foot.xMax + 24f + 160f, foot.center.y, 1.5f);
        }
        void UxDeskCard(Rect r, int which, float bracketT)
        {
            UxVipOffer o = uxDeskOffers[which];
            // Cards never show hover on touch.
            bool hov = VipPointVisible(r) && !TouchControls.Active;
            UxDraw.Card(r, hov, bracketT);
            // Title chip across the top of the card, laid out in the shared title mode.
            Rect header = UxDraw.Snap(new Rect(r.x + 8f, r.y + 14f, r.width - 16f, 40f));
            UxVipDeskParts.Chip(header, hov);
            Rect hdr = new Rect(header.x + 10f, header.y, header.width - 20f, header.height);
            if (uxDeskTitleMode == 0)
            {
                Vector2 gem = UxDraw.PixelsSize("gem", 1.5f);
                UxDraw.Pixels(hdr.x, header.center.y - gem.y / 2f, "gem", 1.5f);
                UxVipDeskParts.Display(UnityEngine.Rect.MinMaxRect(hdr.x + gem.x + 8f, header.y,
                    hdr.xMax, header.yMax),
                    o.Title, 2f, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            }
            else if (uxDeskTitleMode == 1)
            {
                UxVipDeskParts.Display(hdr, o.Title, 2f, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
            }
            else
            {
                // Mode 2 uses the regular font at the display height times UxHdZoom, never below
                // 13 px.
                int wrappedPx = Mathf.Max(13, Mathf.RoundToInt(UxFont.DisplayHeight(UxVipDeskParts.DisplayPx(2f)) * UxHdZoom));
                UxFont.Text(hdr, o.Title, wrappedPx, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
            }
            // Feature well: the offer's icon centered in a square well.
            Rect well = UxDraw.Snap(new Rect(r.center.x - 64f, r.y + 72f, 128f, 128f));
            UxVipDeskParts.IconWell(well, bracketT, hov);
            string ico = UxDeskIcons[which];
            Vector2Int isz = UxVipDeskParts.Size(ico);
            // The icon is scaled so its longer side is 80 px; Max(1) avoids dividing by zero for
            // an empty size.
            UxVipDeskParts.PixelsCentered(well.center, ico, 80f / Mathf.Max(1, Mathf.Max(isz.x, isz.y)));
            string[] perks = UxDeskPerks(which);
            float yy = r.y + uxDeskPerkTop;
            float perkX = r.x + 14f;
            Vector2 bulletS = UxVipDeskParts.PixelsSize("bullet", 2f);
            for (int k = 0; k < perks.Length && k < 3; k++)
            {
                if (string.IsNullOrEmpty(perks[k])) continue;
                float tx = perkX + bulletS.x + 10f;
                float perkUsed;
                // ph moves the cursor down; perkUsed is the height the text took, used to center
                // the bullet on it.
                float ph = UxVipDeskParts.Wrap(new Rect(tx, yy, r.xMax - 14f - tx, UxCdBar),
                    perks[k], 18, UxTokens.Ivory,
                    TextAnchor.UpperLeft, out perkUsed, 2, false, 16);
                UxVipDeskParts.PixelsCentered(new Vector2(perkX + bulletS.x * 0.5f, yy + perkUsed * 0.5f), "bullet",
                    2f);
                yy += ph + uxDeskPerkGap;
            }
            // Bottom-anchored money row: the action button, the account terms above it, a hairline, then the price.
            Rect buttonR = UxDraw.Snap(new Rect(r.x + 14f, r.yMax - 16f - UxTabsButtonH,
                r.width - 28f, UxTabsButtonH));
            Rect termR = new Rect(r.x + UxSdSep, buttonR.y - UxSdSep - 40f, r.width - 24f, 40f);
            float ruleY = termR.y - 10f;
            Rect priceR = new Rect(r.x + UxSdSep, ruleY - 8f - 46f, r.width - 24f, 46f);
            UxVipPrice(priceR, o.Price, o.Suffix, 34, TextAnchor.MiddleCenter, o.Dim);
            UxDraw.HLine(r.x + 16f, r.xMax - 16f, ruleY, hov ? UxTokens.SteelHi : UxTokens.Steel);
            // Terms turn gold only on card 0 when it has a tone, is inactive and has a single
            // terms line.
            Color term = o.Tone.HasValue && !o.Active && which == 0 && o.Terms.Length == 1
                ? UxTokens.Gold : UxTokens.Muted;
            UxVipDeskParts.WrapFirstFit(termR, o.Terms, 17, term,
                TextAnchor.MiddleCenter, 2, false, 16);
            UxVipButton(buttonR, o.Label, UxDraw.Kind.Premium, UxVipState(buttonR, o.Active), UxVipDeskParts.DisplayPx(2f),
                o.Tone, 10f);
            // Only active offers respond: sign-in first, then the awakened view, otherwise the
            // store. The return keeps the card click below from also firing.
            if (o.Active && VipClick(buttonR))
            {
                if (o.SignIn) { VipSignIn(); return; }
                if (o.Awakened) { OpenAwakened24(false); return; }
                Store.Open(o.Kind); Sfx.Play("ui", 0.6f);
                return;
            }
            // A click elsewhere on card 2 or later switches the hero view: 5 for card 2, 4 for
            // later cards.
            if (which >= 2 && VipClick(r))
            {
                uxVipHero = which == 2 ? 5 : 4; Sfx.Play("ui", 0.4f);
            }
        }
        /// Reaper perk lines with the product note filled into the second line.
        string[] UxDeskReaperPerkLines()
        {
            uxDeskReaperPerks[1] = VipProductNote(0);
            return uxDeskReaperPerks;
        }
        string[] UxDeskPerks(int which)
        {
            // Card 2 gets the awakened perks, cards above 2 the reaper lines, and all others the
            // VIP perks.
            switch (which)
            {
                case 2: return UxDeskAwakenedPerks;
                default: return which > 2 ? UxDeskReaperPerkLines() : UxDeskVipPerks;
            }
        }
    }
}
