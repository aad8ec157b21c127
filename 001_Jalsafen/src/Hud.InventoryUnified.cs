/*
 * Draws the inventory window with immediate-mode GUI, one call per frame. DrawInventoryUnified
 * runs the open and close animation, decides where the pointer may act, then lays out the top bar,
 * the equipment side panel and the card's current face, and finally draws tooltips and the sell
 * windows. All methods share the `mouse` and `clicked` fields: the caller masks `mouse` before the
 * controls draw, and UxInvClick clears `clicked`, so the first control that takes a press is the
 * only one that acts on it. UxInvBack only starts the close. A later frame finishes it by clearing
 * invOpen once the close progress reaches 1.
 */
using UnityEngine;

namespace Jalsafen {
    public partial class Hud : MonoBehaviour {
        /// <summary>
        /// Returns true on every path. On the frame the close animation completes, it clears
        /// invOpen and returns before drawing anything. Draw order sets stacking: scrim, frame, top
        /// bar, side panel, card, hint, touch menu, tooltips, and then the sell panels at a
        /// separate scale.
        /// </summary>
        bool DrawInventoryUnified(Player p) {
            var ev = Event.current;
            // Runs once per opening, latched by invWasOpen. Setting uxInvShownView to -1 makes the
            // first face show without a cross-dissolve (see the view switch below).
            if (!invWasOpen) { invWasOpen = true; invT = 0; InventoryOpened(p); sellOpen = false; sellAsk = null; autoOpen = false; uxInvOpenedAt = Time.unscaledTime; uxInvClosing = false; uxInvShownView = -1; }
            SellModalTakeClick();
            // Both textures are built together on first use, so checking discTex alone covers
            // ringTex as well.
            if (discTex == null) { discTex = CircleTex(false); ringTex = CircleTex(true); }
            Block(new Rect(0, 0, VW, VH));      // nothing click-through
            TouchControls.HidePanelClose = true;    // the window draws its own close control
            UxMarkOwnClose();
            bool reducedMotion = UxMotion.Reduced || PauseReducedMotion;     // reduced motion opens and closes in one step, no settle
            float openP = reducedMotion ? 1f : UxMotion.Progress(uxInvOpenedAt, NpcFadeInTime);
            // The close lasts NpcPromptOutTime + 0.02 s. With reduced motion, closeP is 1 on the
            // first frame after UxInvBack sets uxInvClosing, so the window goes on that frame.
            float closeP = uxInvClosing ? (reducedMotion ? 1f : UxMotion.Progress(uxInvCloseAt, NpcPromptOutTime + 0.02f)) : 0f;
            // Setting uxInvCardLeft to -1 records that no card is on screen any more.
            if (uxInvClosing && closeP >= 1f) { uxInvClosing = false; invOpen = false; uxInvCardLeft = -1f; return true; }         // the window is torn down only once the close has played
            float at = UxMotion.Decelerate(openP);
            float du = UxMotion.Accelerate(closeP);
            // Fade in times fade out. For example, fully open (at = 1) and a quarter into the
            // eased close (du = 0.25) gives alpha 0.75.
            float alpha = at * (1f - du);
            // The scale runs 0.98 → 1 while opening and 1 → 0.98 while closing. For example, at =
            // 0.5 with no close gives 0.99.
            float kib = reducedMotion ? 1f : Mathf.Lerp(0.98f, 1f, at) * Mathf.Lerp(1f, 0.98f, du);   // 1.0 at rest.
            // True during the whole close as well as the opening, so input stays blocked until the
            // window is torn down.
            bool revealing = openP < 1f || uxInvClosing;
            var prevColor = GUI.color;
            // The finally block restores the caller's GUI.color even if a nested draw throws.
            try {
            float S0 = UxMetrics.Unit;
            // For example, a 1920×1080 screen at a unit of 2 gives a 960×540 canvas.
            float cw = Screen.width / S0, ch = Screen.height / S0;     // the whole canvas in scale units
            Vector2 frameSize = new Vector2(cw / 2f, ch / 2f);
                                                          // A still scrim behind the open window.
            GUI.matrix = Matrix4x4.Scale(new Vector3(S0, S0, 1f));
            GUI.color = new Color(1f, 1f, 1f, alpha);
            UxDraw.Fill(new Rect(0f, 0f, cw, ch), UxTokens.Navy900);
            // The body eases in from a hair small, anchored at the middle.
            GUI.matrix = Matrix4x4.Scale(new Vector3(S0, S0, 1f)) * Matrix4x4.TRS(new Vector3(frameSize.x * (1f - kib), frameSize.y * (1f - kib), 0f), Quaternion.identity, new Vector3(kib, kib, 1f));
            // These fields are written again after the tooltip pass near the end.
            this.ui = S0; VW = cw; VH = ch;
            // A forced pointer is in screen pixels with y measured from the bottom. It is flipped
            // to GUI's top-down y and mapped back through the inverse matrix into canvas units.
            // Otherwise the event's own mouse position is used.
            Vector2 realMouse = forcedScreen.HasValue ? (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(forcedScreen.Value.x, Screen.height - forcedScreen.Value.y, 0f)) : ev.mousePosition;
            var safe = SafeFrame.Frame; var sfo = new Vector2(safe.x / S0, safe.y / S0);
            // For the tooltip begin, `mouse` is made relative to the safe frame's offset, while
            // realMouse stays in canvas units.
            mouse = realMouse - sfo;
            BeginInventoryTooltip01(p);
            bool tipMasking = tip01Masking;
            // Matrix-forward mapping gives the pointer in screen pixels, the space auraTipPixels05
            // is recorded in.
            Vector2 tipAnchor = GUI.matrix.MultiplyPoint3x4(realMouse);
            // This tooltip only masks if its pixel rect was recorded this frame or the frame
            // before, so a stale rect from a closed tooltip is ignored.
            bool tipMasking05 = Time.frameCount - auraTipFrame05 <= 1 && auraTipPixels05.Contains(tipAnchor);
            bool menuMasking = touchMenuItem != null && touchMenuRect.Contains(realMouse);
            // any open tooltip, menu, modal or the open/close animation holds the pointer off the controls underneath
            mouse = tipMasking || revealing || vipOpen || SellModal || tipMasking05 || menuMasking ? UxInvFar : realMouse;
            // a click during the open/close animation must not act on a control
            if (revealing) clicked = false;
            // Cleared every frame; any control drawn below may set them again.
            uxInvHint = null; hoverItem = null;
            // The bank face shows inside a safe zone or for a VIP account, but the stash tab stays
            // open only inside the zone.
            bool safeZone = World.InSafeZone(p.Pos);
            bool bankFace = safeZone || Entitlements.Vip;
            if (!safeZone) invStashTab = false;                 // stepping out of the zone folds the bank back away
            // the window can outlive the target: gone items release their hold
            if (invSel != null && !(p.inv.bag.Contains(invSel) || p.inv.stash.Contains(invSel) || p.inv.Equipped(invSel.slot) == invSel)) invSel = null;
            // The touch menu needs the item in the bag itself; a stash item drops the menu.
            if (touchMenuItem != null && !p.inv.bag.Contains(touchMenuItem)) touchMenuItem = null;
            TrackNewItems(p);
            if (!Entitlements.Vip) wardrobeOpen = false;         // lapsed sub: the wardrobe closes
            if (wardrobeOpen) invStats = false;                  // wardrobe and stats never show together
            // which face the card shows: 0 items, 1 stats, 2 wardrobe
            int uxInvView = wardrobeOpen ? 2 : invStats ? 1 : 0;
            // A change of face stamps the switch time. The very first face after opening is
            // stamped −9 s, so its fade has long finished.
            if (uxInvView != uxInvShownView) { uxInvViewAt = uxInvShownView < 0 ? -9f : Time.unscaledTime; uxInvShownView = uxInvView; }
            // The content switch cross-dissolves over NpcPromptOutTime.
            float uxViewP = reducedMotion ? 1f : UxMotion.Decelerate(UxMotion.Progress(uxInvViewAt, NpcPromptOutTime));

            // ---- content panel: sits inside SafeFrame ----
            float cdock = VH < 320 ? 4 : 8;
            var ccontent = UxMetrics.Content(S0, cdock);

            // ---- responsive page class ----
            bool compact = ccontent.height < 320f;
            float uxTopH = compact ? 44f : MobileTouch;
            float uxTopGap = compact ? 6 : 8;                                    // Gap between top bar and body, so the two read as two, not one.
            var uxInvTop = UxDraw.Snap(new Rect(ccontent.x, ccontent.y, ccontent.width, uxTopH));
            var uxInvBody = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(ccontent.x, uxInvTop.yMax + uxTopGap, ccontent.xMax, ccontent.yMax));
            // The outer frame reaches 6 units left, half the dock margin above and below, and
            // UxSdSep past the content's right edge.
            var uxIvVis = UxDraw.Snap(new Rect(ccontent.x - 6, ccontent.y - cdock / 2f, ccontent.width + UxSdSep, ccontent.height + cdock));     // The frame's own outer edge.
            float bodyPad = compact ? 6 : 8;
            float colGap = compact ? 4 : 8;
            float sideGap = compact ? 6 : 8;
            float bodyContentH = uxInvBody.height - bodyPad * 2f;
            // with enough height the slots carry their captions underneath
            bool uxInvFullRail = bodyContentH >= 264f;
            // Four slots share the body height. The full rail first removes a title height and
            // five separators for the captions. The result is capped by the tab button height and
            // floored to whole units.
            float uxRailS = Mathf.Floor(uxInvFullRail
                ? Mathf.Min(UxTabsButtonH, (bodyContentH - UxPauseSessionTitle - UxSdSep * 5f) / 4f)
                : Mathf.Min(UxTabsButtonH, (bodyContentH - UxSdSep) / 4f));
            // The touch minimum wins over fitting four slots, so small screens keep tappable
            // slots.
            uxRailS = Mathf.Max(MobileTouch, uxRailS);
            float uxCaptionW = compact ? 96 : 120;
            // The side width is 36% of the content width, clamped between the room for padding,
            // two slots, two gaps and a caption, and 46%. For example, 800 wide gives 288 within a
            // max of 368. If the minimum exceeds 46%, Unity's Clamp returns the minimum.
            float uxSideW = Mathf.Round(Mathf.Clamp(ccontent.width * 0.36f, bodyPad * 2f + uxRailS * 2f + colGap * 2f + uxCaptionW, ccontent.width * 0.46f));
            var uxSide = UxDraw.Snap(new Rect(uxInvBody.x, uxInvBody.y, uxSideW, uxInvBody.height));
            var uxMain = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(uxSide.xMax + sideGap, uxInvBody.y, uxInvBody.xMax, uxInvBody.yMax));
            uxInvCardLeft = uxMain.x - sfo.x;     // The card's own left edge in canvas units.

            // ---- the frame, once ----
            UxDraw.Frame(uxIvVis, UxTokens.Steel, UxDraw.Hair);
            // The divider runs through the middle of the gap between the top bar and the body.
            UxDraw.HLine(uxIvVis.x, uxIvVis.xMax, uxInvTop.yMax + uxTopGap / 2f, UxTokens.Steel);
            UxDraw.Brackets(uxIvVis, compact ? 1f : 1.25f);

            // The top bar and the side panel draw before the card at the window alpha, so their
            // buttons get first claim on a press.
            UxInvTopBar(p, uxInvTop, uxIvVis, compact, ev);
            UxInvLeft(p, uxSide, bodyPad, colGap, uxRailS, uxInvFullRail, compact, ev, realMouse);

            // ---- the card's current face ----
            GUI.color = new Color(1f, 1f, 1f, alpha * uxViewP);
            if (uxInvView == 1) UxInvStats(p, uxMain, compact);
            else if (uxInvView == 2) UxInvWardrobe(p, uxMain, compact);
            else UxInvItems(p, uxMain, compact, safeZone, bankFace, reducedMotion, alpha, ev);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // Drawn after the card so the hint sits over it; the position comes from the
            // uxInvHintAt anchor that a held control recorded.
            if (uxInvHint != null) UxInvHintCard(ccontent);
            if (!SellModal) {
                // Menu masking is left out here, so the menu can take the pointer that was kept
                // from the controls below it.
                mouse = tipMasking || revealing || vipOpen || tipMasking05 ? UxInvFar : realMouse;
                UxInvTouchMenu(p, bankFace, ccontent, compact);
            }
            // The tooltip end may change the matrix, so it is saved and restored around the call.
            var tipMatrix = GUI.matrix;
            // The tooltip end gets the safe-frame-relative pointer unless its own tooltip is
            // masking.
            mouse = tipMasking ? mouse : realMouse - sfo;
            EndInventoryTooltip01(p);
            GUI.matrix = tipMatrix;
            this.ui = S0; VW = cw; VH = ch;
            // The aura tooltip and the drag release read the raw canvas pointer.
            mouse = realMouse;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            DrawVipAuraTooltip05(p);
            // rawType is checked too, because it keeps MouseUp even after a control has used the
            // event, so a drag always ends on release.
            if (heroDragging && (ev.type == EventType.MouseUp || ev.rawType == EventType.MouseUp)) heroDragging = false;
            } finally { GUI.color = prevColor; }
            // After the inventory canvas, the sell windows draw at the inventory scale over a
            // screen rect from VW and VH as they stand now.
            SetScale(InventoryScale());
            var screen = new Rect(0, 0, VW, VH);
            // Later calls draw over earlier ones, so the worn-item warning sits above the Sell
            // window.
            DrawSellPanel(p, screen);     // the Sell window, and its price check where it asks
            DrawSellAsk(p, screen);       // the worn-item warning, above the window
            DrawAutoSellPanel(p, screen); // the AUTO-SELL window
            SellCardPointer();
            return true;
        }

        // The same four states on every touch control in this file, read the same way.
        UxDraw.State UxInvState(Rect r, bool enabled) {
            if (!enabled) return UxDraw.State.Disabled;
            bool uh = r.Contains(mouse);
            return uh && GameInput.UiPointerHeld ? UxDraw.State.Pressed : uh && !TouchControls.Active ? UxDraw.State.Hover : UxDraw.State.Normal;
        }

        // Release-inside-rect click: the one pair of checks every inventory button repeated.
        // Consumes the event, so no other control below can also act on the same press.
        bool UxInvClick(Rect r) {
            if (!clicked || clickButton != 0 || !r.Contains(mouse)) return false;
            clicked = false;
            if (Event.current.type == EventType.MouseDown) Event.current.Use();
            return true;
        }

        // Back: the wardrobe, then the stats face, then the window itself.
        void UxInvBack() {
            if (wardrobeOpen) { wardrobeOpen = false; Sfx.Play("ui", 0.5f, 0.08f); return; }
            if (invStats) { invStats = false; Sfx.Play("ui", 0.5f, 0.08f); return; }
            // Further presses during the close are ignored so the close time is not restamped.
            if (uxInvClosing) return;                                   // the press already asked
            uxInvClosing = true; uxInvCloseAt = Time.unscaledTime;      // the close plays out before the window goes
            clicked = false;                                            // The close press must not become a closing-window click.
            TouchControls.CancelGameplayTouches();                      // any touch still down belongs to the close, not to a walk
            TouchControls.HoldPanelCloseUntilRelease();
            GameInput.SuppressPrimaryUntilRelease();
            Sfx.Play("ui", 0.5f, 0.08f);
        }

        // ---- top bar: back, the gear sets, the title, auto-sell and the gold ----
        void UxInvTopBar(Player p, Rect bar, Rect frame, bool compact, Event e) {
            float uxDT = compact ? 2f : 2.67f;
            float uxPL = UxDraw.Hair;
            string uxGold = RegionHudCount(p.inv.gold);
            int uxSZ = compact ? 15 : 17;
            float uxEmb = compact ? 1.25f : 1.5f, uxSmall = compact ? 1.25f : 1.5f, uxCoinS = compact ? 1.25f : 1.5f;
            Vector2 uxCoinSize = UxDraw.PixelsSize("coin", uxCoinS);
            // Coin block width is 10 padding + sprite + 8 + figure + separator, rounded up. For
            // example, a 12 sprite and 30 figure with a 2 separator give 62.
            float uxCoin = Mathf.Ceil(10f + uxCoinSize.x + 8f + UxFont.Width(uxGold, uxSZ, true) + UxSdSep);
            float uxGS = UxDraw.Texel(uxEmb) * 7f;
            float uxEW = Mathf.Ceil(10f + uxGS + 6f + UxFont.DisplayWidth("AUTO-SELL", uxSmall) + 10f);  // as wide as it needs, never wider
            float uxTW = Mathf.Max(compact ? 80 : 96, UxFont.DisplayWidth("INVENTORY", uxDT) + 44f);
            float uxMinGap = 6f;
            // Room runs from 10 past the title's right edge to 2 short of the bar end. For
            // example, bar 0–800 with a 120 title: 798 − 470 = 328.
            float uxRoom = bar.xMax - 2f - (bar.center.x + uxTW / 2f + 10f);
            if (uxEW + uxMinGap + uxCoin > uxRoom)
                uxEW = Mathf.Max(44f, uxRoom - uxMinGap - uxCoin);
            var uxTopLay = UxDraw.LayoutTopBar(bar, "INVENTORY", uxDT, uxEW + uxMinGap + uxCoin, compact);
            UxDraw.State bs = UxInvState(uxTopLay.BackHit, true);
            UxDraw.Plate(uxTopLay.Back, bs == UxDraw.State.Pressed ? UxTokens.Navy700 : bs == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900, bs == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900, bs == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
            UxDraw.PixelsCentered(uxTopLay.Back.center + (bs == UxDraw.State.Pressed ? new Vector2(0, uxPL) : Vector2.zero), "back", compact ? 1.25f : 1.5f);
            if (UxInvClick(uxTopLay.BackHit)) UxInvBack();
            bool uxA = Entitlements.Vip;
            float uxSegSz = compact ? 34 : 36;
            float uxC = uxTopLay.Back.xMax + (compact ? 8 : 10);
            // Three gear-set buttons on a 44-unit hit pitch after the back button, each visible
            // plate centred in its hit square.
            for (int i = 0; i < 3; i++) {
                var hit = new Rect(uxC + i * 44, bar.center.y - 22, 44, 44);
                var r = UxDraw.Snap(new Rect(hit.center.x - uxSegSz / 2f, uxTopLay.Back.y, uxSegSz, uxTopLay.Back.height));
                bool uxOn = uxA && GearSets.Has(p, i);
                UxInventoryParts.NavyPlate(r, UxInvState(hit, true), false);
                // Ink: steel for a non-VIP account, ivory for a saved set, muted for an empty one.
                UxFont.Display(r, Loc.Raw((i + 1).ToString()), compact ? 1.75f : 2f, UxInventoryParts.Faded(!uxA ? UxTokens.Steel : uxOn ? UxTokens.Ivory : UxTokens.Muted), TextAnchor.MiddleCenter, uxA, 1f);
                if (uxOn) UxDraw.Fill(new Rect(r.x + uxPL * 4, r.yMax - UxDraw.Texel(2) - uxPL * 2, r.width - uxPL * 8, UxDraw.Texel(2)), UxTokens.Violet500);   // the saved set's lit bar
                if (hit.Contains(mouse)) {
                    // The hint shows only while the pointer is held on the button.
                    if (GameInput.UiPointerHeld) { uxInvHint = !uxA ? "Gear sets - VIP" : uxOn ? "Tap: wear  -  hold: save" : "Hold to save what you wear"; uxInvHintAt = hit; }
                    // Non-VIP accounts get the VIP window instead of a dead button.
                    if (!uxA) { if (clicked && clickButton == 0) { clicked = false; OpenVip(1); } }   // surface: 1 = gear sets
                    else if (clicked && clickButton == 0 && e.shift || LongTap()) { clicked = false; GearSets.Store(p, i); Log("Gear set " + (i + 1) + " saved.", UxTokens.Violet300); Sfx.Play("ui", 0.6f, 0.08f); }
                    else if (clicked && clickButton == 0 && uxOn) { clicked = false; int swc = GearSets.Wear(p, i); Log(swc > 0 ? "Gear set " + (i + 1) + ": " + swc + " item(s) swapped." : "Gear set " + (i + 1) + " is already on (or its items are gone).", UxTokens.Violet300); if (swc > 0) { Sfx.Play("pickup", 0.7f, 0.08f); Online.SaveChar(); } }
                }
            }

            // The first x after the three 44-unit gear slots.
            float uxPillX = uxC + 3 * 44;
            float uxRGap = 14f;
            // Connector length is the smaller of the gaps to the left and right of the title
            // plate. Each gap leaves a title-height margin, and below 20 units the connectors are
            // skipped.
            float uxRight = Mathf.Min(uxTopLay.Plate.x - uxRGap - (uxPillX + UxPauseSessionTitle), uxTopLay.Right.x - UxPauseSessionTitle - (uxTopLay.Plate.xMax + uxRGap));
            float uxHeadConnector = Mathf.Min(compact ? 56 : 84, uxRight);
            if (uxHeadConnector > 20f) {
                float midY = bar.center.y; float lineA = compact ? 1f : 1.25f;
                UxDraw.HLine(uxTopLay.Plate.x - uxRGap - uxHeadConnector, uxTopLay.Plate.x - uxRGap, midY, UxTokens.Steel);
                UxDraw.HLine(uxTopLay.Plate.xMax + uxRGap, uxTopLay.Plate.xMax + uxRGap + uxHeadConnector, midY, UxTokens.Steel);
                UxDraw.PixelsCentered(new Vector2(uxTopLay.Plate.x - uxRGap - uxHeadConnector, midY), "dot", lineA);
                UxDraw.PixelsCentered(new Vector2(uxTopLay.Plate.x - uxRGap, midY), "dot", lineA);
                UxDraw.PixelsCentered(new Vector2(uxTopLay.Plate.xMax + uxRGap, midY), "dot", lineA);
                UxDraw.PixelsCentered(new Vector2(uxTopLay.Plate.xMax + uxRGap + uxHeadConnector, midY), "dot", lineA);
            }
            UxDraw.Chamfer(uxTopLay.Plate, UxTokens.Navy900, uxPL * 2);
            UxDraw.ChamferOutline(uxTopLay.Plate, UxTokens.Steel, uxPL);
            var uxPillRect = new Rect(uxTopLay.Plate.x, bar.center.y - 22, uxTopLay.Plate.width, 44);
            // DrawInventoryAppearanceTabs returns true when it drew tabs in the title's place.
            if (!DrawInventoryAppearanceTabs(uxPillRect)) UxFont.Display(uxTopLay.Plate, "INVENTORY", uxDT, UxInventoryParts.Faded(UxTokens.Ivory), TextAnchor.MiddleCenter, true, 1.25f);   // the tabs, when present, replace only the title
            // The gem sits on the frame's top edge, centred over the title.
            UxDraw.PixelsCentered(new Vector2(uxTopLay.Plate.center.x, frame.y), "gem", compact ? 1.25f : 1.5f);

            var uxPillR = UxDraw.Snap(new Rect(uxTopLay.Right.x, uxTopLay.Right.y, uxEW, uxTopLay.Right.height));
            var cHit = UxMetrics.Hit(uxPillR);
            bool uxAO = AutoSell.Active;
            UxDraw.State uxAS = UxInvState(cHit, true);
            // The pulse runs 0..1 at 2.42 rad/s, a period of about 2.6 s, which matches the
            // orbiting light's 2.6 s lap.
            float uxHot = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.42f);
            UxDraw.Chamfer(uxPillR, uxAS == UxDraw.State.Pressed ? UxTokens.Navy700 : UxTokens.Navy900, uxPL * 2);
            if (uxAO) {                                                    // running: a pulsing gold outline and a light circling the pill
                var uxLight = UxTokens.Gold; uxLight.a = 0.18f + 0.22f * uxHot;
                UxDraw.ChamferOutline(new Rect(uxPillR.x - uxPL * 2, uxPillR.y - uxPL * 2, uxPillR.width + uxPL * 4, uxPillR.height + uxPL * 4), uxLight, uxPL);
                UxDraw.ChamferOutline(uxPillR, Color.Lerp(UxTokens.GoldLo, UxTokens.GoldHi, uxHot), uxPL);
                // Four dots trail the lead by 0.006 of the perimeter each. Alphas run 1, 0.78,
                // 0.56 and 0.34, and the lead dot is 2 texels against 1.5 for the rest.
                float uxOrb = Mathf.Repeat(Time.unscaledTime / 2.6f, 1f);
                for (int k = 0; k < 4; k++) {
                    var hp = Perimeter(uxPillR, Mathf.Repeat(uxOrb - k * 0.006f, 1f));
                    var hc = UxTokens.GoldHi; hc.a = 1f - k * 0.22f;
                    float s = UxDraw.Texel(k == 0 ? 2 : 1.5f); UxDraw.Fill(new Rect(hp.x - s / 2f, hp.y - s / 2f, s, s), hc);
                }
            } else UxDraw.ChamferOutline(uxPillR, uxAS == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel, uxPL);
            // A non-Vip account gets the gem and a VIP tag - but never a dead window.
            var uxSaveC = UnityEngine.GUI.color;
            // Dimmed when a VIP has auto-sell switched on but it is not running.
            if (uxA && AutoSell.On && !uxAO) UnityEngine.GUI.color = new Color(1f, 1f, 1f, uxSaveC.a * 0.6f);   // ON but not running: dimmed
            // A non-VIP account still shows the gold gem, next to the VIP tag.
            UxInventoryParts.Icon(new Vector2(uxPillR.x + 10f + uxGS / 2f, uxPillR.center.y), !uxA || AutoSell.On ? "gemgold" : "gemoff", uxEmb);
            UnityEngine.GUI.color = uxSaveC;
            UxFont.Display(UnityEngine.Rect.MinMaxRect(uxPillR.x + 10f + uxGS + 6f, uxPillR.y, uxPillR.xMax - 8, uxPillR.yMax), "AUTO-SELL", uxSmall, UxInventoryParts.Faded(uxAO ? UxTokens.GoldHi : uxA ? UxTokens.Ivory : UxTokens.Muted), TextAnchor.MiddleLeft, true, 1f);
            if (!uxA) UxInventoryParts.VipTag(uxPillR);
            // The click opens the auto-sell window for every account; VIP gating is left to that
            // window.
            if (UxInvClick(cHit)) { autoOpen = true; autoOpenT = 0; Sfx.Play("ui", 0.5f, 0.08f); }

            // the gold count: coin sprite, then the figure
            var uxCredR = UxDraw.Snap(new Rect(uxPillR.xMax + 6f, uxTopLay.Right.y, uxCoin, uxTopLay.Right.height));
            UxDraw.Chamfer(uxCredR, UxTokens.Navy900, uxPL * 2);
            UxDraw.ChamferOutline(uxCredR, UxTokens.Steel, uxPL);
            UxDraw.PixelsCentered(new Vector2(uxCredR.x + 10f + uxCoinSize.x / 2f, uxCredR.center.y), "coin", uxCoinS);
            UxFont.Text(UnityEngine.Rect.MinMaxRect(uxCredR.x + 10f + uxCoinSize.x + 8f, uxCredR.y, uxCredR.xMax - 8, uxCredR.yMax), Loc.Raw(uxGold), uxSZ, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
        }

        // The hint card under the control that set uxInvHint.
        void UxInvHintCard(Rect content) {
            string uxText = Loc.T(uxInvHint);
            // The hint width is the text plus 24 padding, capped at the content width. The x is
            // clamped so the card stays inside the content, 2 units under the anchor.
            float uxHW = Mathf.Min(content.width, Mathf.Ceil(UxFont.Width(uxText, 13, false) + 24f));
            float uxHH = UxHdAccount;
            var uxHR = UxDraw.Snap(new Rect(Mathf.Clamp(uxInvHintAt.x, content.x, content.xMax - uxHW), uxInvHintAt.yMax + 2, uxHW, uxHH));
            UxDraw.Fill(uxHR, UxTokens.Navy800);
            UxDraw.Frame(uxHR, UxTokens.SteelHi, UxDraw.Hair);
            UxFont.Text(new Rect(uxHR.x + 12f, uxHR.y, uxHR.width - 24f, uxHR.height), Loc.Raw(uxText), 13, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
        }

        // ---- the side panel: the equipment slots in two rails, the hero between them, the wardrobe and aura buttons ----
        void UxInvLeft(Player p, Rect panel, float pad, float colGap, float S, bool capsUnder, bool compact, Event e, Vector2 realMouse) {
            UxDraw.Panel(panel, compact ? 1f : 1.25f);
            var uxLg = UnityEngine.Rect.MinMaxRect(panel.x + pad, panel.y + pad, panel.xMax - pad, panel.yMax - pad);
            float caps = S + (capsUnder ? 15 : 0);
            float RH = (uxLg.height - 4 * caps) / 3f;
            float uxPul = (Mathf.Sin(Time.unscaledTime * 3f) + 1f) * 0.5f;               // the selection pulse
            for (int side = 0; side < 2; side++)
            for (int i = 0; i < 4; i++) {
                var sl = side == 0 ? uxInvLeftSlots[i] : uxInvRightSlots[i];
                // The left rail is flush to the inner left edge and the right rail flush to the
                // inner right edge.
                var rs = UxDraw.Snap(new Rect(side == 0 ? uxLg.x : uxLg.xMax - S, uxLg.y + i * (caps + RH), S, S));
                var g = p.inv.Equipped(sl);
                bool se = rs.Contains(mouse), sel = g != null && invSel == g;
                UxInvSlot(rs, g, sl, p, sel, true, se && GameInput.UiPointerHeld, capsUnder ? 0 : UxPauseN);
                if (sel) UxInventoryParts.SelectCorners(rs, uxPul);
                // one caption: the slot's display name, or its generic name where that fits better
                string nm = Loot.SlotName(sl, p.cls).ToUpperInvariant();
                string ac = sl.ToString().ToUpperInvariant();
                var cc = UxInventoryParts.Faded(sel || se ? UxTokens.Ivory : UxTokens.Muted);      // hover is ink, not a second shape
                if (capsUnder) UxInvCaption(new Rect(rs.x - 6, rs.yMax + 2, S + 12, 13), nm, ac, 1.25f, cc);   // caption under the slot
                else { var tr = UxDraw.Snap(new Rect(rs.x + UxDraw.Hair * 2, rs.yMax - 12, rs.width - UxDraw.Hair * 4, 10)); UxDraw.Fill(tr, UxTokens.Navy900); UxInvCaption(new Rect(rs.x, tr.y, rs.width, tr.height), nm, ac, 1f, cc); }   // caption over a cleared patch of the slot's lower border
                if (g != null) {
                    if (se) {
                        hoverItem = g;
                        // && binds tighter than ||, so a long tap alone unequips. A left tap
                        // instead selects the item through InvPick.
                        if (e.type == EventType.MouseDown && e.button == 1 || LongTap()) { p.inv.Unequip(sl); e.Use(); }      // right click or long tap takes it off
                        else if (LeftTap(e)) { InvPick(g); e.Use(); }
                    }
                }
            }

            // ---- the area between both rails: hero and name plate ----
            var uxMs = UnityEngine.Rect.MinMaxRect(panel.x + pad + S + colGap, panel.y + pad, panel.xMax - pad - S - colGap, panel.yMax - pad);
            var uxPauseBand = UxDraw.Snap(new UnityEngine.Rect(uxMs.x, uxMs.yMax - 44f, uxMs.width, 44f));
            var uxModelR = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(uxMs.x, uxMs.y, uxMs.xMax, uxPauseBand.y - 4f));
            float uxS = ui;
            // The stage renders in pixels, so the canvas rect is multiplied by the current scale.
            Texture model = heroStage.Request(p, new Vector2(uxModelR.width * uxS, uxModelR.height * uxS));
            // Until the stage is ready, the feet sit 18 units above the bottom as a fraction of
            // the height; Max(1) guards a zero-height rect.
            Vector2 uxFeet = heroStage.Ready ? heroStage.FeetViewport : new Vector2(0.5f, 18f / Mathf.Max(1f, uxModelR.height));   // design points from bottom until the stage reports the feet
            // The viewport y counts from the bottom, so it is subtracted from yMax.
            var uxFootPoint = new Vector2(uxModelR.x + uxFeet.x * uxModelR.width, uxModelR.yMax - uxFeet.y * uxModelR.height);
            float uxRingAlpha = GUI.color.a;
            float uxMouthWidth = Mathf.Min(uxModelR.width * 0.98f, uxModelR.height * 0.78f);
            // The disc is a square of the smaller of 98% of the width and 78% of the height,
            // centred 44% down the model rect.
            var uxMouth = new Rect(uxModelR.center.x - uxMouthWidth / 2f, uxModelR.y + uxModelR.height * 0.44f - uxMouthWidth / 2f, uxMouthWidth, uxMouthWidth);
            var uxMouthCol = UxTokens.Tint(UxTokens.VioletInk);
            DrawEllipse(uxMouth, discTex, UxInventoryParts.Faded(new Color(uxMouthCol.r, uxMouthCol.g, uxMouthCol.b, 0.85f)));   // the disc behind the hero
            float uxWidth = Mathf.Min(uxModelR.width * 0.9f, UxDhudWing), uxThick = uxWidth * 0.17f;
            // The shadow and both rings take their alpha from the window fade through GUI.color.a.
            // Each smaller ring is 92% and then 64% of the shadow's size.
            DrawEllipse(new Rect(uxFootPoint.x - uxWidth / 2, uxFootPoint.y - uxThick / 2, uxWidth, uxThick), discTex, new Color(0, 0, 0, 0.45f * uxRingAlpha));   // wide soft shadow under the feet
            var uxAura = UxTokens.Tint(UxTokens.Violet500); uxAura.a = 0.55f * uxRingAlpha;
            DrawEllipse(new Rect(uxFootPoint.x - uxWidth * 0.46f, uxFootPoint.y - uxThick * 0.44f, uxWidth * 0.92f, uxThick * 0.88f), ringTex, uxAura);
            var uxGold = UxTokens.Tint(UxTokens.Gold); uxGold.a = 0.3f * uxRingAlpha;
            DrawEllipse(new Rect(uxFootPoint.x - uxWidth * 0.32f, uxFootPoint.y - uxThick * 0.3f, uxWidth * 0.64f, uxThick * 0.6f), ringTex, uxGold);
            // The model draws last so it stands over the disc and the rings.
            if (model != null) GUI.DrawTexture(uxModelR, model, ScaleMode.StretchToFill, true);

            // the wardrobe button, top right of the hero
            float GAP = colGap, tabN = compact ? 34 : 36;
            float uxGap = GAP / 2f;
            // A 44-unit hit square whose right edge is half a column gap past the middle area,
            // vertically centred on a tabN-high button top-aligned with the model.
            var uxTab = new Rect(uxMs.xMax + uxGap - 44, uxModelR.y - (44 - tabN) / 2f, 44, 44);
            var uxBtnR = UxDraw.Snap(new Rect(uxTab.center.x - tabN / 2, uxTab.center.y - tabN / 2, tabN, tabN));
            bool uxA = Entitlements.Vip;
            UxInventoryParts.IconButton(uxBtnR, "look", UxInvState(uxTab, true), wardrobeOpen, compact ? 1.75f : 2f, false);
            if (!uxA) UxInventoryParts.VipTag(uxBtnR);
            if (UxInvClick(uxTab)) {
                Sfx.Play("ui", 0.5f, 0.08f);
                // Turning the wardrobe on clears stats, so the two faces never show together.
                if (uxA) { wardrobeOpen = !wardrobeOpen; if (wardrobeOpen) invStats = false; }
                else OpenVip(1); // surface: 1 = wardrobe lock
            }
            // An empty rect far off the canvas keeps the drag check below from excluding anything
            // while the aura button is hidden.
            var uxAbilRect = new Rect(-9999f, -9999f, 0f, 0f);
            // A hidden aura button drops both its hover and its open tooltip.
            if (invStats || wardrobeOpen) { auraEquipmentHover05 = auraEquipmentTip05 = false; }
            else {
            // the VIP aura button, above the name plate
            uxAbilRect = new Rect(uxMs.x - uxGap, uxPauseBand.y - 44f, 44, 44);
            var cRT = UxDraw.Snap(new Rect(uxAbilRect.center.x - tabN / 2, uxAbilRect.center.y - tabN / 2, tabN, tabN));
            var uxAuraState = VipAuraAccount05.Current;
            bool owns = uxAuraState != null && uxAuraState.owned;
            bool fresh = VipAuraAccount05.Fresh && string.IsNullOrEmpty(VipAuraAccount05.Error);
            // The aura reads as on only when it is owned, the account data is fresh with no error,
            // and it is equipped.
            bool uxAuraOn = owns && fresh && uxAuraState.equipped;
            UxDraw.State uxCs = UxInvState(uxAbilRect, true);
            UxDraw.Plate(cRT, uxCs == UxDraw.State.Pressed ? UxTokens.Navy700 : UxTokens.Navy800, UxTokens.SteelHi, UxTokens.Navy900, uxAuraOn ? UxTokens.Gold : owns ? UxTokens.Violet300 : UxTokens.Steel);
            float uxLensPad = Mathf.Round(tabN * 0.2f);
            VipIcon(new Rect(cRT.x + uxLensPad, cRT.y + uxLensPad, cRT.width - uxLensPad * 2f, cRT.height - uxLensPad * 2f), "flame", false);
            if (uxAuraOn) UxInventoryParts.Diamond(new Vector2(cRT.xMax - 6f, cRT.y + 6f), 3f, UxTokens.GoldHi);
            bool uxMho = uxAbilRect.Contains(mouse);
            auraEquipmentHover05 = uxMho;
            // The tooltip anchor is 8 units right of the button, mapped to screen pixels.
            if (uxMho) auraTipAnchor05 = (Vector2)GUI.matrix.MultiplyPoint(new Vector3(uxAbilRect.xMax + 8f, uxAbilRect.y, 0f));
            if (uxMho && LeftTap(e)) { auraEquipmentTip05 = true; e.Use(); }
            else if (e.type == EventType.MouseDown && !uxAbilRect.Contains(realMouse)) {
                var realPointer = GUI.matrix.MultiplyPoint(new Vector3(realMouse.x, realMouse.y, 0f));
                if (!auraTipPixels05.Contains(realPointer)) auraEquipmentTip05 = false;
            }
            }

            // ---- drag the hero to rotate it, then the name plate ----
            if (uxModelR.Contains(mouse) && !uxTab.Contains(mouse) && !uxAbilRect.Contains(mouse) && e.type == EventType.MouseDown && e.button == 0) { heroDragging = true; uxInvDragX = mouse.x; }
            // Masked pointers are skipped. The pixel delta is inverted and scaled by the inventory
            // scale over the frame height in canvas units, with both divisors guarded from zero.
            if (heroDragging && e.type == EventType.MouseDrag && mouse.x > -9999f) { float uxDx = mouse.x - uxInvDragX; uxInvDragX = mouse.x; heroStage.Drag(-uxDx * InventoryScale() / Mathf.Max(1f, FrameH / Mathf.Max(0.01f, uxS))); }
            UxInvPlate(p, uxPauseBand, compact);
        }

        // One caption: the slot's display name when it fits, the generic name when it does not, a smaller size as the floor.
        void UxInvCaption(Rect r, string name, string generic, float px, Color ink) {
            string a = Loc.T(name) ?? "", b = Loc.T(generic) ?? "";
            // The floor never exceeds px. For example, px 1.25 with a font scale of 2 gives a
            // floor of 1.
            float floor = Mathf.Min(px, 2f / UxFont.Scale);
            string txt = a; float sz = px;
            if (UxFont.DisplayWidth(a, px) > r.width) {
                if (UxFont.DisplayWidth(b, px) <= r.width) txt = b;
                else if (UxFont.DisplayWidth(a, floor) <= r.width) sz = floor;
                else if (UxFont.DisplayWidth(b, floor) <= r.width) { txt = b; sz = floor; }
            }
            UxFont.Display(r, Loc.Raw(txt), sz, ink, TextAnchor.MiddleCenter, true, sz);
        }
    }
}
