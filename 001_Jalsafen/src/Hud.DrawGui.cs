/*
 * Draws the full in-game immediate-mode HUD on every OnGUI pass. It first picks one exclusive
 * screen if any applies: the input block, the integrity, update and seat gates, class selection,
 * or a full-page panel. Otherwise it falls through to the world HUD. A per-pass `clicked` flag
 * comes from the current event; open panels withhold it and later hand it back, so only the panel
 * that owns a click acts on it. The world path draws the bottom dock, vitals and XP bar, then side
 * widgets, overlays and modal panels from back to front. Widgets that report holding the pointer
 * are OR-ed into stackOpen, which becomes MouseOverUI at the end.
 */
using System;
using UnityEngine;

namespace Jalsafen {
    public partial class Hud : MonoBehaviour {
        void DrawGui() {
            // While the intro blocks input, every non-repaint pass is swallowed: key, mouse and
            // scroll events are consumed so no other GUI code reacts to them. Repaint passes carry
            // on, so the HUD still renders.
            if (StudioIntro21.BlocksInput && Event.current.type != EventType.Repaint) {
                if (Event.current.isKey || Event.current.isMouse || Event.current.type == EventType.ScrollWheel) Event.current.Use();
                return;
            }
            // The diagnostics reset sits before every later early return, so it runs on each pass
            // that gets past the input block.
            GUI.depth = 0; ResetVitalArcDiagnostics06();
            // Because && binds tighter than ||, this reads QaClean || (TouchDragPass &&
            // !VipNewsVisible).
            if (QaClean || TouchDragPass && !VipNewsVisible) return;
            // The shared bold label style is built once, from the current skin's label, and then
            // reused. Later code switches its wordWrap and fontSize in place, so each user sets
            // what it needs before measuring or drawing.
            if (style == null) { style = new GUIStyle(GUI.skin.label); style.fontStyle = FontStyle.Bold; style.wordWrap = false; style.richText = false; style.clipping = TextClipping.Overflow; }
            // forcedScreen is cleared on every pass and is set again only by a touch long-press
            // below.
            forcedScreen = null;
            // A click exists only on mouse-down passes, and only while the intro is not blocking
            // input.
            clicked = !StudioIntro21.BlocksInput && Event.current.type == EventType.MouseDown;
            // In validation mode with no QA pointer, the mouse is parked far off-screen and clicks
            // are dropped. Hover and click state then cannot depend on the real cursor.
            if (ArtAssets.ValidationMode && !ActivitiesQaPointerPixels.HasValue) {
                mouse = new Vector2(-10000f, -10000f);
                clicked = false;
            }
            clickButton = Event.current.button;
            // worldClaimed keeps the click before pause suppression, so the hero exit screen and
            // the pause menu can receive it later.
            bool worldClaimed = clicked;
            // When the game is paused without settings open, or the pause menu is visible, no
            // element drawn before DrawPause sees the click.
            if (Game.Paused && !settingsOpen || PauseMenuVisible) clicked = false;
            if (TouchControls.Active) {
                // OnGUI runs several event passes per frame, so UiRects is cleared once per frame.
                // blockFrame records the frame that has already been cleared.
                if (blockFrame != Time.frameCount) { blockFrame = Time.frameCount; TouchControls.UiRects.Clear(); }
                // A touch long-press is replayed as a right-button click at the press position.
                if (TouchControls.TakeLongPress(out Vector2 lp)) { forcedScreen = lp; clicked = true; clickButton = 1; }
            }
            SetScale(TouchControls.Active && Game.ChoosingClass ? 1080 : WorldH);
            bool stackOpen = HandleMobileContractsGui29();
            TouchControls.HidePanelClose = false;
            // The gate screens run in priority order, and each one ends the pass. Integrity comes
            // first, then the required update, then the hero exit, then the lost seat.
            if (!Integrity.Genuine) { Big(1080f); DrawUnofficial(); Small(); MouseOverUI = true; return; }
            if (AppUpdate.Required) { Big(1080f); DrawAppUpdateRequired(); Small(); return; }
            // The hero exit screen gets the raw click back, so it still works while the game is
            // paused.
            if (Online.HeroExitActive) { clicked = worldClaimed; Big(1080f); DrawHeroExitSave(); Small(); MouseOverUI = true; return; }
            if (Online.SeatLost && !Game.ChoosingClass) { Big(1080f); DrawSeatLost(); Small(); MouseOverUI = true; return; }
            // While choosing a class, the pointer always counts as over UI. If arrival is locked,
            // GUI.enabled is switched off and later restored to its previous value, not to true.
            if (Game.ChoosingClass) {
                stackOpen = true;
                bool arrivalLocked = Gate03ArrivalLocked;
                bool previousEnabled = GUI.enabled;
                if (arrivalLocked) {
                    Gate03LockArrivalInput();
                    GUI.enabled = false;
                }
                if (HeroSelectionReview.Active) DrawCharSelect();
                else if (!Online.Ready || Gate03PresentationPending()) DrawLogin();
                else if (Online.SignedIn) { if (Game.PendingMigration && Player.I) DrawMigrating(); else DrawCharSelect(); }
                else if (Game.PendingMigration && (bool)Player.I) { Game.PendingMigration = false; Game.ChoosingClass = false; }
                else DrawClassSelect();
                // The seat question and the update prompt are drawn over whichever selection
                // screen was chosen above.
                if (Online.SeatAsking) { Big(1080f); DrawSeatAsk(); Small(); }
                else if (AppUpdate.Available) { Big(1080f); DrawAppUpdate(); Small(); }
                Gate03DrawArrival();
                GUI.enabled = previousEnabled;
                DrawFade();
                MouseOverUI = true;
                return;
            }
            Player p = Player.I; if (!p) return;
            // The touch layout editor replaces the whole HUD at 720 scale.
            if (TouchLayout26.Editing) { SetScale(720f); DrawTouchLayoutEditor26(p); UpdateTouchPanelState(p); MouseOverUI = true; return; }
            DismissCoveredEmail08();
            // If the social invite notice takes this click, worldClaimed is cleared, so the pause
            // menu cannot also act on it.
            if (PrepareSocialInviteNotice07(worldClaimed)) worldClaimed = false;
            if (battlePassOpen) { UpdateTouchPanelState(p); DrawBattlePass(p); DrawFade(); DrawSocialInviteNotice07(); MouseOverUI = true; return; }
            // The mobile players page only stays open on touch while connected. Otherwise the flag
            // is cleared and drawing falls through to the normal HUD.
            if (mobilePlayersOpen) {
                if (TouchControls.Active && Net.Connected) {
                    DrawMobilePlayers(p);
                    UpdateTouchPanelState(p);
                    DrawFade();
                    MouseOverUI = true;
                    return;
                }
                mobilePlayersOpen = false;
            }
            if (ActivitiesVisible) { DrawActivities(p); UpdateTouchPanelState(p); DrawFade(); DrawSocialInviteNotice07(); MouseOverUI = true; return; }
            if (VipNewsVisible || Aw24Visible) { UpdateTouchPanelState(p); DrawVipNews(p); DrawFade(); DrawSocialInviteNotice07(); MouseOverUI = true; return; }
            // The mask is begun here and ended in the finally block. It therefore ends even on the
            // early return inside the try or when a draw call throws.
            BeginStreamEntryBackgroundMask01();
            try {
                // Each open panel takes the click out of `clicked`, so the dock, minimap and other
                // widgets drawn earlier ignore it. The saved value is restored just before that
                // panel draws, then cleared. For example, with settings open and a mouse-down,
                // settingsHeldClick is true, the world widgets see false, DrawSettings sees true,
                // and everything after it sees false.
                vipHeldClick = false;
            if (vipOpen && clicked) { vipHeldClick = true; clicked = false; }
            bool socialHeldClick = SocialMenuVisible && clicked;
            if (socialHeldClick) clicked = false;
            bool settingsHeldClick = settingsOpen && clicked;
            if (settingsHeldClick) clicked = false;
            bool emailHeldClick = EmailLinkInputActive08 && clicked;
            if (emailHeldClick) clicked = false;
            // The inventory only withholds the click when the relic panel blocks input, or when
            // the pointer is inside the inventory or its item tooltip. The mouse is multiplied by
            // ui before it is tested against the inventory rectangle. Unlike the locals, this
            // result is kept in a field.
            invHeldClick = false; if (invOpen && clicked) { if (RelicPanelInputBlocking28 || InventoryScreenRect().Contains(mouse * ui) || ItemTooltip01Contains(Tip01ScreenMouse())) { invHeldClick = true; clicked = false; } }
            talentHeldClick = false; if (talentsOpen && clicked) { talentHeldClick = true; clicked = false; }
            bool lbHeldClick = lbOpen && UxRkRoute && clicked;
            if (lbHeldClick) clicked = false;
            // The value returned here is handed to UxPnLate near the end of the pass, pairing the
            // two calls.
            bool uxRain = UxPnBeginPass();
            UpdateTouchPanelState(p);
            // Visibility and the notice frame are begun before any Show12 check or notice drawing
            // in this pass.
            BeginHudVisibility12();
            BeginNoticeFrame10();
            if (Show12(HudPart12.VitalsSkills)) { DrawVignette(p); DrawVitalArc06(p); }
            DrawWorldLabels(p);
            DrawRemotes(p);
            if (Show12(HudPart12.WorldLabels)) DrawTouchTarget();
            DrawFloats();
            DrawArrival();
            TrackXpRate(p);
            if (Show12(HudPart12.VitalsSkills)) {
            DrawUltimate();
            bool depthsPvp = Net.TryGetDepthsPvpHealth(p, out int pvpLives, out int pvpMax);
            // The alternate bottom layout is used unless depths PvP health is active; in that case
            // the classic dock below is always drawn.
            if (UxDhudOn && !depthsPvp) {
                UxDhudBottom(p, ref stackOpen);
            } else {
            float slotW = 66, slotBig = 86, slotGap = 8;
            float divider = MobileTrackDivider;
            TaoistKit tk = p.kit as TaoistKit; bool taoist = tk != null;
            int[] order = taoist ? TaoDockOrder : StdDockOrder;
            // dockX is a reused buffer indexed by slot id, not by position in order, so it is
            // cleared before refilling.
            float[] start = dockX;
            Array.Clear(start, 0, start.Length);
            float cx = 0;
            // Each slot starts at the running x, then x advances by its width plus the gap. For
            // three slots of 66, 66 and 86 with no group breaks, the starts are 0, 74 and 148, and
            // barWidth is 242 − 8 = 234.
            for (int i = 0; i < order.Length; i++) {
                int s = order[i];
                // A group break adds the divider minus the gap, since the gap was already added
                // after the previous slot.
                if (DockGroupStart(taoist, i)) cx += divider - slotGap;
                start[s] = cx;
                cx += (DockBig(taoist, s) ? slotBig : slotW) + slotGap;
            }
            // barWidth drops the trailing gap that the loop added after the last slot.
            barWidth = cx - slotGap;
            // On touch the group starts at 420 wide and centred. GetVitalsLayout then overwrites
            // both gx and groupW, reserving more height when depths PvP needs room for totems.
            float groupW = TouchControls.Active ? 420 : barWidth;
            float gx = VW / 2 - groupW / 2;
            float totemW = TouchControls.Active ? 88 : 44;
            if (TouchControls.Active) TouchControls.GetVitalsLayout(out gx, out groupW, depthsPvp ? totemW + 83f : 110f);
            // The 1-unit tolerance keeps rounding from marking a centred layout as off-centre.
            bool mobileVitalsOffCenter = TouchControls.Active && gx < VW / 2 - groupW / 2 - 1f;
            float barY = TouchControls.Active ? VH - 16f : VH - slotW - 40f;
            Rect healthRect = new Rect(gx, barY - 62f, groupW, MobileTrackDivider);
            float gyTop = healthRect.y - (depthsPvp ? totemW + 11f : 16f);
            // The dock spans from above the health bar down to 2 units above the bottom. Its pixel
            // region and the health bar's are cached for the stream totem.
            Rect dock = new Rect(gx - UxDhudWing, gyTop, groupW + UxCdFeatureRowsH, VH - gyTop - 2);
            streamTotemDockRectPixels = RegionHudPixels(dock);
            streamTotemHealthRectPixels = RegionHudPixels(healthRect);
            DrawDock(p, dock);
            DrawLifeBar(p, healthRect);
            if (depthsPvp) stackOpen |= DrawDepthsPvpControls(p, new Rect(healthRect.x, healthRect.y - totemW - 5f, healthRect.width, totemW), pvpLives, pvpMax);
            Rect energyRect = new Rect(gx, barY - 6f, groupW, 14);
            streamTotemEnergyRectPixels = RegionHudPixels(energyRect);
            DrawEnergyBar(p, energyRect);
            // On touch, the portrait is raised by however far it would reach below VH − 70. If
            // healthRect.y + 46 is VH − 32, slideUp is 38 and the portrait sits at VH − 70.
            float slideUp = TouchControls.Active ? Mathf.Max(0f, healthRect.y + 46f - (VH - 70f)) : 0f;
            DrawPortrait(p, new Vector2(gx - 74, healthRect.y + 46f - slideUp));
            DrawTalentBadge(p, new Vector2(gx - 74, healthRect.y - UxTabsButtonH - slideUp));
            Rect xpR = new Rect(gx, VH - 24, groupW, 10);
            if (UxHudOn) UxGhXpLine(p, xpR);
            else {
            Bar(xpR, (float)p.xp / p.XpToNext, Art.Hex("9a6aff"), Art.Hex("1e1430"));
            Frame(new Rect(xpR.x - 2, xpR.y - 2, xpR.width + 4, xpR.height + 4), new Color(0.6f, 0.45f, 1f, 0.45f), 1f);
            // Atmospheric bar: shimmer marks each XP gain; corner pips show current and next level
            if (p.xp != xpBarSeen || p.level != xpBarLevel) { if (xpBarSeen >= 0) xpShimmer = 1f; xpBarSeen = p.xp; xpBarLevel = p.level; }
            // The shimmer falls by 1.4 × GuiDt per pass, so from 1 it reaches 0 once GuiDt has
            // summed to about 0.71.
            xpShimmer = Mathf.Max(0f, xpShimmer - GuiDt * 1.4f);
            float frac = Mathf.Clamp01((float)p.xp / p.XpToNext);
            if (xpShimmer > 0) {
                // The sweep moves from the bar's left edge to the fill end as the shimmer decays.
                // With frac 0.5 and shimmer 0.5, it sits at a quarter of the width.
                float sx = xpR.x + xpR.width * frac * (1f - xpShimmer);
                Rect(new Rect(sx - 10f, xpR.y, 20f, xpR.height), new Color(1f, 0.95f, 1f, 0.55f * xpShimmer));
                Rect(new Rect(xpR.x + xpR.width * frac - 2f, xpR.y - 2f, 3f, xpR.height + 4f), new Color(1f, 1f, 1f, xpShimmer));
            }
            // Side 0 is the current level on the left, and side 1 is the next level on the right.
            // Each pip is as wide as its text plus 10.
            for (int side = 0; side < 2; side++) {
                string lvl = Num(p.level + side); float pw = PixelFont.Width(lvl, 1.6f) + 10f;
                Rect pip = new Rect(side == 0 ? xpR.x - pw - 6f : xpR.xMax + 6f, xpR.y - 5f, pw, 20f);
                Rect(pip, side == 0 ? new Color(0.16f, 0.10f, 0.30f) : new Color(0.06f, 0.05f, 0.10f));
                Frame(pip, side == 0 ? Art.Hex("9a6aff") : new Color(0.6f, 0.45f, 1f, 0.4f), 1f);
                PixelFont.Draw(pip.x + 5f, pip.y + 5f, lvl, 1.6f, side == 0 ? Color.white : Art.Hex("a890d8"), false);
            }
            if (p.restedXp > 0) {
                // The rested overlay runs from the current fill to xp + restedXp, and both ends
                // are clamped to the bar.
                float f0 = Mathf.Clamp01((float)p.xp / p.XpToNext), f1 = Mathf.Clamp01((float)(p.xp + p.restedXp) / p.XpToNext);
                Rect(new Rect(xpR.x + xpR.width * f0, xpR.y + 2, xpR.width * (f1 - f0), xpR.height - 4), new Color(0.42f, 0.72f, 1f, 0.55f));
                Rect(new Rect(xpR.x + xpR.width * f1 - 1, xpR.y - 2, 2, xpR.height + 4), Art.Hex("6ab8ff"));
            }
            // Nine tick marks divide the bar into tenths.
            for (int i = 1; i < 10; i++) Rect(new Rect(xpR.x + xpR.width * i / 10f, xpR.y + 2, 1, xpR.height - 4), new Color(0, 0, 0, 0.5f));
            }
            string eta = XpEta(p);
            // Hovering the XP strip shows exact numbers. With xp 250 of 1000, the percent reads
            // 25. Otherwise the milestone and ETA texts show, on desktop only.
            if (new Rect(gx, VH - 28, groupW, 24).Contains(mouse)) {
                Text(new Rect(gx, VH - 50, groupW, 20), $"XP {p.xp} / {p.XpToNext}  ({Mathf.FloorToInt(100f * p.xp / p.XpToNext)}%)" + (p.restedXp > 0 ? $"  ·  rested +{p.restedXp}" : "") + (eta != null ? $"  ·  level up in {eta}" : ""), 14, Art.Hex("d0b8ff"), TextAnchor.MiddleCenter);
            } else {
                string mile = NextMilestone(p, out Color mc);
                if (mile != null && !TouchControls.Active) Text(new Rect(xpR.xMax + 44, xpR.y - 5, 320, 20), mile, 12, mc, TextAnchor.UpperLeft);
                if (eta != null && !TouchControls.Active) Text(new Rect(xpR.x - 204, xpR.y - 5, 160, 20), "next level ~" + eta, 12, Art.Hex("a890d8"), TextAnchor.MiddleRight);
            }
            string stacks = p.kit.Status; float dpsNow = Session.Dps;
            // DPS shows only within 5 seconds of the last damage dealt, and only when VitalsSkills
            // detail is visible.
            bool showDps = dpsNow > 0 && Time.time - Session.lastDealtT < 5f && ShowDetail12(HudPart12.VitalsSkills);
            string dpsText = showDps ? $"DPS {Mathf.RoundToInt(dpsNow)}" : null;
            // On touch, the status text is narrowed by the DPS label's width so the two do not
            // overlap.
            float statusW = TouchControls.Active && showDps ? groupW - PixelFont.Width(dpsText, 1.8f) - 16f : groupW;
            // An awakened kit replaces the status line with its own gauge and overlay.
            if (p.kit is AwakenedKit ak) { DrawAwakenedGauge(p, ak, gx, healthRect.y - 34, groupW); DrawAwakenedOverlay(); }
            else if (stacks != null) Text(new Rect(gx, healthRect.y - UxHdAccount, statusW, 22), stacks, 15, Art.Hex("ffe8c0"), TextAnchor.MiddleCenter);
            float taoistUnder = 0f;
            // The taoist spellbook pushes the effect chips, lode, Elysium and streak widgets
            // upward by taoistUnder.
            if (taoist) {
                float gaugeY = TouchControls.Active ? 240f : 132f;
                stackOpen |= DrawSpellbook(p, tk, gx + groupW / 2, healthRect.y - gaugeY);
                taoistUnder = TouchControls.Active ? 264f : 92f;
            }
            DrawEffectChips(p, gx + groupW / 2, healthRect.y - UxSdBar - taoistUnder);
            HudLode.Draw(p, gx + groupW / 2, healthRect.y - UxSdBar - taoistUnder);
            if (World.Map == MapId.Elysium) HudEly.Draw(p, gx + groupW / 2, healthRect.y - UxSdBar - taoistUnder);
            DrawStreak(p, gx + groupW / 2, healthRect.y - 104f - taoistUnder);
            // DPS fades over its last 1.5 seconds. At 4 seconds after the last hit, alpha is (5 −
            // 4) / 1.5 ≈ 0.67.
            if (showDps) { float f = Mathf.Clamp01((5f - (Time.time - Session.lastDealtT)) / 1.5f); PixelFont.Draw(healthRect.xMax - PixelFont.Width(dpsText, 1.8f), healthRect.y - 20, dpsText, 1.8f, new Color(1, 0.85f, 0.55f, f), false, true, true); }
            // Only desktop sets this, from DrawRelicSkill. When true, the power gems move from 90
            // to 156 right of the group.
            bool mobileUtilityOffscreen = false;
            if (!TouchControls.Active) {
                float flaskX = gx + groupW + 40f, flaskY = VH - 92f, skillX = gx + groupW + 92f;
                DrawFlask(p, flaskX, flaskY);
                mobileUtilityOffscreen = DrawRelicSkill(p, skillX, flaskY);
            }
            DrawPowerGems(p, mobileVitalsOffCenter ? gx + UxSdSep : gx + groupW + (mobileUtilityOffscreen ? 156f : 90f), mobileVitalsOffCenter ? healthRect.y - (taoist ? 68f : 92f) : VH - 66);
            if (!TouchControls.Active) DrawStyle(p, gx + groupW + 40f, healthRect.y - 70f);
            // Plates, slots, the hover card and the extra slot are drawn only on desktop; touch
            // controls come from DrawTouch at the end.
            if (!TouchControls.Active) {
                bool shiftHeld2 = GameInput.Held(GameInput.K.Shift);
                TaoistKit tkk = p.kit as TaoistKit;
                Color tcol = p.kit.TrailColor;
                bool desktopStandard = !taoist;
                if (desktopStandard) {
                    // The plates use fixed slot ids: attack spans slots 0 and 1, dash is slot 2,
                    // and skills span three slots from slot 3.
                    Rect attackPlate = new Rect(gx + start[0] - 8f, barY - 8f, slotW * 2f + slotGap + 16f, slotW + 16f);
                    Rect dashPlate = new Rect(gx + start[2] - 8f, barY - 8f, slotW + 16f, slotW + 16f);
                    Rect skillPlate = new Rect(gx + start[3] - 8f, barY - 8f, slotW * 3f + slotGap * 2f + 16f, slotW + 16f);
                    Color plate = new Color(0.03f, 0.03f, 0.06f, 0.72f), plateFrame = new Color(tcol.r * 0.4f, tcol.g * 0.4f, tcol.b * 0.4f, 0.9f);
                    Rect(attackPlate, plate); Frame(attackPlate, plateFrame, 2f);
                    Rect(dashPlate, plate); Frame(dashPlate, plateFrame, 2f);
                    Rect(skillPlate, plate); Frame(skillPlate, plateFrame, 2f);
                    PixelFont.Draw(attackPlate.center.x, attackPlate.yMax + 2f, "ATTACK", 1.5f, Art.Hex("7d7592"), true, true);
                    PixelFont.Draw(dashPlate.center.x, dashPlate.yMax + 8f, "DASH", 1.5f, Art.Hex("7d7592"), true, true);
                    PixelFont.Draw(skillPlate.center.x, skillPlate.yMax + 2f, "SKILLS", 1.5f, Art.Hex("7d7592"), true, true);
                } else DrawInvokerPlates(p, tkk, gx, barY, start, slotW, slotBig, slotGap);
                int barHover = -1;
                for (int idx = 0; idx < order.Length; idx++) {
                    int i = order[idx];
                    Ability ab = DockAbility(p, i);
                            // Slot 6 is the ultimate, but only for non-taoist kits.
                            bool ult = !taoist && i == 6;
                    bool bigSlot = DockBig(taoist, i);
                    float w = bigSlot ? slotBig : slotW;
                    // Big slots are raised by the size difference so all slot bottoms line up.
                    Rect r = new Rect(gx + start[i], bigSlot ? barY - (slotBig - slotW) : barY, w, w);
                    // Hover grows the slot by 4 on each side and 8 upward, keeping its bottom edge
                    // fixed.
                    if (r.Contains(mouse)) { barHover = i; float bg2 = 4f; r = new Rect(r.x - bg2, r.y - bg2*2f, r.width + bg2*2f, r.height + bg2*2f); }
                    float tNow = Time.unscaledTime;
                    // Cooldown changes are sampled only on repaint, once per frame. A ready flash
                    // starts when the cooldown drops from above 0.05 to zero on abilities whose
                    // total exceeds 0.6. A press starts when cdLeft jumps up by more than 0.1.
                    if (Event.current.type == EventType.Repaint) {
                        if (prevCd[i] > 0.05f && ab.cdLeft <= 0f && ab.cdTotal > 0.6f) readyAt[i] = tNow;
                        if (ab.cdLeft > prevCd[i] + 0.1f) pressAt[i] = tNow;
                        prevCd[i] = ab.cdLeft;
                    }
                    bool exReady2 = shiftHeld2 && ab.exCost > 0 && p.energy >= ab.exCost;
                    bool orbLit = tkk != null && i >= 3 && i <= 5 && tkk.orbs.Contains(TaoistKit.OrbOfSlot(i));
                    bool noEnergy = ab.energyCost > p.energy;
                    // The dash slot does not count as cooling while an extra dash charge is held.
                    bool walking = ab.cdLeft > 0f && ab.cdTotal > 0.2f && (i != 2 || p.dashExtra <= 0);
                    // Border priority runs from affordable EX with Shift held, to a lit orb, to
                    // missing energy, to cooling, to the default blend.
                    Color border = exReady2 ? Art.Hex("ffd34a") : orbLit ? ab.color : noEnergy ? Art.Hex("6a2a2a") : walking ? Art.Hex("3a3448") : Color.Lerp(Art.Hex("8a7450"), ab.color, 0.55f);
                    Rect(r, new Color(0, 0, 0, 0.92f)); Rect(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, 3f), new Color(1, 1, 1, 0.08f));
                    Frame(r, border, (orbLit || ult) ? 4f : 3f);
                    // Satisfaction micro-animation: cast presses the icon in and it snaps back
                    float press = 1f - Mathf.Clamp01((tNow - pressAt[i]) / 0.14f);
                    // The inset goes from 9 back to 5 over 0.14 seconds. At 0.07 seconds after a
                    // press, press is 0.5 and the inset is 7.
                    float inset = 5f + Mathf.Round(press * 4f);
                    Rect iconR = new Rect(r.x + inset, r.y + inset, r.width - inset * 2f, r.height - inset * 2f);
                    Color mc = GUI.color;
                    if (noEnergy || walking) GUI.color = new Color(0.45f, 0.45f, 0.50f);
                    GUI.DrawTexture(iconR, Icon(ab), ScaleMode.StretchToFill);
                    GUI.color = mc;
                    // While cooling, the icon's top part is darkened in proportion to the time
                    // left, and the perimeter fills with elapsed progress. The countdown shows one
                    // decimal under 1 second.
                    if (walking) {
                        float f = Mathf.Clamp01(ab.cdLeft / ab.cdTotal);
                        Rect(new Rect(iconR.x, iconR.y, iconR.width, iconR.height * f), new Color(0, 0, 0, 0.55f));
                        PerimeterFill(r, 1f - f, ab.color, 3f);
                        PixelFont.Draw(iconR.center.x, iconR.center.y - 10.5f, ab.cdLeft.ToString(ab.cdLeft < 1f ? "0.0" : "0"), ult ? 4f : 3f, Color.white, true, true);
                    }
                    // The ready flash lasts 0.45 seconds, while its frame grows outward by up to
                    // 14.
                    float flash = 1f - Mathf.Clamp01((tNow - readyAt[i]) / 0.45f);
                    if (flash > 0) {
                        Rect(iconR, new Color(1, 1, 1, flash * 0.6f));
                        float grow = Mathf.Round((1f - flash) * 14f);
                        Color fcol = ab.color; fcol.a = flash;
                        Frame(new Rect(r.x - grow, r.y - grow, r.width + grow*2, r.height + grow*2), fcol, 2f);
                    }
                    // A dot circles the slot when an EX below TouchJoystick26 is affordable and
                    // ready and Shift is not held. The 0.13 per-slot offset keeps several dots out
                    // of step.
                    if (ab.exCost > 0 && ab.exCost < TouchJoystick26 && p.energy >= ab.exCost && ab.cdLeft <= 0f && !shiftHeld2) {
                        Vector2 beam = Perimeter(r, Mathf.Repeat(tNow * 0.6f + i * 0.13f, 1f));
                        Rect(new Rect(beam.x - 2, beam.y - 2, 5f, 5f), Art.Hex("ffd34a"));
                    }
                    if (ult || (taoist && i == 1)) {
                        // The gauge divides energy by exCost, or by 100 when there is none. Max(1)
                        // avoids dividing by zero, so 50 energy against cost 80 gives 0.625.
                        float frac = Mathf.Clamp01(p.energy / Mathf.Max(1f, ab.exCost > 0 ? ab.exCost : 100f));
                        // Affinity is recomputed at most once every 0.5 seconds of unscaled time.
                        if (Time.unscaledTime - ultAffT > 0.5f) { ultAff = Affinity.For(p); ultAffT = Time.unscaledTime; }
                        Color aff = ultAff.glow;
                        Color fill = new Color(aff.r * 0.45f, aff.g * 0.45f, aff.b * 0.45f, 1f);
                        Rect gaugeR = new Rect(r.x, r.yMax + 4f, r.width, 6f);
                        Rect(gaugeR, new Color(0, 0, 0, 0.7f));
                        Rect(new Rect(gaugeR.x, gaugeR.y, gaugeR.width * frac, gaugeR.height), frac >= 1f ? aff : fill);
                        if (frac >= 1f && ab.cdLeft <= 0f) {
                            float blink = (Mathf.Sin(tNow * 6f) + 1f) * 0.5f;
                            Color rc = aff; rc.a = 0.4f + blink * 0.6f;
                            float grow = 3f + Mathf.Round(blink * 4f);
                            Frame(new Rect(r.x - grow, r.y - grow, r.width + grow*2, r.height + grow*2), rc, 3f);
                            // Embers spawn at a random point on the perimeter, on about a quarter
                            // of passes.
                            if (UnityEngine.Random.value < 0.25f) {
                                Vector2 ember = Perimeter(r, UnityEngine.Random.value);
                                Rect(new Rect(ember.x - 2, ember.y - 6f - UnityEngine.Random.value * 10f, 3f, 3f), Color.Lerp(ultAff.core, aff, 0.3f));
                            }
                        }
                    }
                    if (i == 2) {
                        for (int pip = 0; pip < 2; pip++) {
                            // Pip 0 is lit when the dash is ready or an extra charge exists, and
                            // pip 1 only when both hold. An unlit pip shows cooldown progress,
                            // except that pip 1 without an extra charge shows 1 − dashExtraT /
                            // dashExtraTotal.
                            bool lit = pip == 0 ? ab.cdLeft <= 0f || p.dashExtra > 0 : ab.cdLeft <= 0f && p.dashExtra > 0;
                            float f = lit ? 1f :
                                      pip == 0 ? 1f - ab.cdLeft / Mathf.Max(0.01f, ab.cdTotal) :
                                      p.dashExtra > 0 ? 1f - ab.cdLeft / Mathf.Max(0.01f, ab.cdTotal) : 1f - p.dashExtraT / p.dashExtraTotal;
                            Rect pipR = new Rect(r.x + 4 + pip * (r.width - 8) / 2f, r.yMax + 4f, (r.width - 14) / 2f, 6f);
                            Rect(pipR, new Color(0, 0, 0, 0.7f));
                            Rect(new Rect(pipR.x, pipR.y, pipR.width * Mathf.Clamp01(f), pipR.height), lit ? Art.Hex("8affd0") : Art.Hex("3a6a5a"));
                        }
                    }
                    // Slot 7 takes its label from the Spell2 binding, and every other slot from
                    // its slot label.
                    string hotkey = i == 7 ? Keybinds.Label(GameInput.K.Spell2) : Keybinds.SlotLabel(i);
                    if (taoist) DrawInvokerSlotExtras(p, tkk, i, r);
                    float keyWidth = PixelFont.Width(hotkey, 2f) + 8f;
                    Rect keyR = new Rect(r.x - 4f, r.y - 10f, keyWidth, 16f);
                    Rect(keyR, new Color(0.08f, 0.07f, 0.10f, 0.95f));
                    Frame(keyR, border, 1f);
                    PixelFont.Draw(keyR.x + 4, keyR.y + 1f, hotkey, 2f, Art.Hex("ffe8c0"), false, true);
                    // The EX or ULT tag and the energy cost share the same corner position. Cost
                    // at or above TouchJoystick26 reads ULT.
                    if (ab.exCost > 0) {
                        string lbl = ab.exCost >= TouchJoystick26 ? "ULT" : "EX";
                        PixelFont.Draw(r.xMax - 6 - PixelFont.Width(lbl, 2f), r.yMax - 19, lbl, 2f, exReady2 ? Art.Hex("ffd34a") : Art.Hex("a09070"), false, true);
                    }
                    if (ab.energyCost > 0) {
                        string lbl2 = ab.energyCost.ToString();
                        PixelFont.Draw(r.xMax - 6 - PixelFont.Width(lbl2, 2f), r.yMax - 19, lbl2, 2f, noEnergy ? Art.Hex("ff7a6a") : Art.Hex("ffd34a"), false, true);
                    }
                }
                if (barHover >= 0) { // Rich ability card above the bar
                    Ability ab = DockAbility(p, barHover);
                    string key = barHover == 7 ? Keybinds.Label(GameInput.K.Spell2) : Keybinds.SlotLabel(barHover);
                    // The card shows the ability's cooldown if it exceeds 0.3. Otherwise, on
                    // taoist slots 1 and 7 it shows cdTotal when that exceeds 0.3, and for any
                    // other slot it shows nothing.
                    float cd = ab.cooldown > 0.3f ? ab.cooldown : taoist && ((barHover == 1 || barHover == 7) && ab.cdTotal > 0.3f) ? ab.cdTotal : 0;
                    stackOpen = true;
                    float cw = 400f;
                    string desc = Loc.T(ab.desc ?? "");
                    string ex = ab.exDesc != null ? Loc.T((ab.exCost >= TouchJoystick26 ? "ULTIMATE (" : "EX - " + Keybinds.Label(GameInput.K.Shift) + " (") + ab.exCost + " energy): ") + StripExTag(Loc.T(ab.exDesc)) : null;
                    // Heights are measured with the shared style at the same sizes the Text calls
                    // use, 15 for the description and 14 for the EX line. The card height then
                    // fits the wrapped text.
                    style.wordWrap = true; style.fontSize = 15;
                    float dh = Mathf.Ceil(style.CalcHeight(new GUIContent(desc), cw - 28f));
                    style.fontSize = 14;
                    float eh = ex != null ? Mathf.Ceil(style.CalcHeight(new GUIContent(ex), cw - 28f)) : 0f;
                    float ch = UxCdFeatureTilesH + dh + UxSdSep + (ex != null ? 10f + eh : 0f) + 6f;
                    // The card is kept at least 10 units inside each screen edge and placed above
                    // the bar by its own height plus UxSdBar.
                    Rect card = new Rect(Mathf.Clamp(gx + start[barHover] - 40, 10, VW - cw - 10), barY - UxSdBar - ch, cw, ch);
                    Rect(card, new Color(0.04f, 0.035f, 0.07f, 0.97f));
                    Frame(card, ab.color, 2f);
                    Rect(new Rect(card.x, card.y, card.width, 5f), ab.color);
                    GUI.DrawTexture(new Rect(card.x + 14, card.y + 16f, UxCdBar, UxCdBar), Icon(ab));
                    Frame(new Rect(card.x + UxSdSep, card.y + 14f, 60f, 60f), ab.color, 2f);
                    style.wordWrap = false;
                    Text(new Rect(card.x + UxCdFeatureTilesH, card.y + 16f, card.width - 96f, 24f), ab.name, 20, Color.white, TextAnchor.UpperLeft);
                    string meta = "KEY " + key + (cd > 0.3f ? "   CD " + cd.ToString("0.#") + "S" : "") + (ab.energyCost > 0 ? "   COST " + ab.energyCost : "");
                    float metaScale = Mathf.Min(1.8f, 1.8f * (card.width - 96f) / Mathf.Max(1f, PixelFont.Width(meta, 1.8f)));
                    PixelFont.Draw(card.x + UxCdFeatureTilesH, card.y + 46f, meta, metaScale, Art.Hex("a09880"), false);
                    style.wordWrap = true;
                    Text(new Rect(card.x + 14f, card.y + UxCdFeatureTilesH, card.width - 28f, dh + 4f), desc, 15, Art.Hex("e0d8c8"), TextAnchor.UpperLeft);
                    if (ex != null) {
                        float ey = card.y + UxCdFeatureTilesH + dh + UxSdSep;
                        Rect(new Rect(card.x + 14f, ey - 6f, card.width - 28f, 1), new Color(1f, 0.83f, 0.3f, 0.3f));
                        Text(new Rect(card.x + 14, ey, card.width - 28, eh + 4), ex, 14, Art.Hex("ffd34a"), TextAnchor.UpperLeft);
                    }
                    style.wordWrap = false;
                }
                Ability extra = p.kit.ExtraSlot;
                if (extra != null && !taoist) { // Shift+RMB slot
                    // The extra slot floats above slot 1's position.
                    Rect er = new Rect(gx + start[1] + 8, barY - 104, MobileTouch, MobileTouch);
                    Rect(er, new Color(0, 0, 0, 0.9f));
                    Frame(er, shiftHeld2 ? Art.Hex("ffd34a") : Art.Hex("8a7450"), 2f);
                    GUI.DrawTexture(new Rect(er.x+3, er.y+3, 42, 42), Icon(extra));
                    if (extra.cdLeft > 0 && extra.cdTotal > 0.2f) {
                        // The shade covers a share of the icon's height equal to the remaining
                        // cooldown fraction.
                        Rect(new Rect(er.x+3, er.y+3, 42, 42 * extra.cdLeft / extra.cdTotal), new Color(0, 0, 0, 0.7f));
                        Text(er, extra.cdLeft.ToString("0"), 16, Color.white, TextAnchor.MiddleCenter);
                    }
                    Text(new Rect(er.x - 20, er.y - 16, 90, 14), "Shift+RMB", 10, Art.Hex("ffe8c0"), TextAnchor.MiddleCenter);
                    if (er.Contains(mouse)) { stackOpen = true; Tooltip(new Vector2(er.x, er.y - 8f), extra.name + "  [Shift+RMB]\n" + extra.desc, extra.color, true); }
                }
            }
            // A band over the whole dock counts as UI, even between slots, so clicks there do not
            // reach the world.
            if (new Rect(gx - 10, barY - 70, groupW + 20, slotW + UxSdTextMin).Contains(mouse)) stackOpen = true;
            if (p.ChargeFrac > 0f) {
                // The charge bar sits 2.4 units above the player's world position, converted to
                // GUI space.
                Vector2 hs = ToGUI(p.Pos + Vector3.up * 2.4f);
                Bar(new Rect(hs.x - 40, hs.y - 8, 80, 14), p.ChargeFrac, p.ChargeFrac >= 1f ? Art.Hex("e6fbff") : Art.Hex("7fd8ff"), Art.Hex("10202a"));
            }
            } // end desktop bottom dock
            }

            // Touch screens narrower than 0.83 of their height draw side widgets at 2160 scale. A
            // 1080 × 1920 frame qualifies, since 1080 < 1593.6.
            bool mobileDockSlid = TouchControls.Active && FrameW < FrameH * 0.83f;
            bool npcActivitiesOpen2 = mobileDockSlid && NpcModalVisible && !npcServices;
            if (mobileDockSlid) SetScale(2160f);
            if (Show12(HudPart12.RegionMap)) DrawMinimap(p);
            if (Show12(HudPart12.Social)) stackOpen |= DrawSideIcons(p);
            if (Show12(HudPart12.Missions)) stackOpen |= DrawActivitiesWorldShortcut();
            if (Show12(HudPart12.Social)) stackOpen |= DrawStreamTotem(p);
            if (mobileDockSlid) Small();
            // The link and chat ticks run on every pass that reaches the world HUD, whatever is
            // visible.
            DiscordLink.Tick(p);
            TwitchLink.Tick();
            StreamChat.Tick();
            if (Show12(HudPart12.Missions) && !TouchControls.Active && !JourneyFocus) DrawQuests();
            DrawBoss();
            if (Show12(HudPart12.Events)) DrawEventTracker();
            DrawZoneCard(p);
            if (Show12(HudPart12.Notices) && !TouchControls.Active) DrawLog();
            DrawBanner();
            if (Show12(HudPart12.RegionMap)) DrawTopLeft(p);
            PrepareNoticeStack10(p);
            UxGhGuestLayout(p);
            if (Show12(HudPart12.Social)) stackOpen |= DrawPartyCompact01();
            if (!NpcModalVisible) DrawOnboarding(p);
            if (Show12(HudPart12.Social)) stackOpen |= DrawStreamTotemOverlay();
            Session.Ensure(p);
            // NPC interactions are drawn at 1080 scale between Big and Small.
            Big(1080f);
            stackOpen |= DrawNpcInteractions(p);
            Small();
            if (Show12(HudPart12.RegionMap) && !NpcModalVisible) stackOpen |= DrawDepthsPortal(p);
            if (p.dead) DrawDeathRecap(p);
            if (helpOpen) { Big(860f); DrawHelp(p); Small(); }
            if (featsOpen) { Big(940f); stackOpen |= DrawFeats(p); Small(); }
            if (elementalsOpen) { Big(860f); stackOpen |= DrawElementals(p); Small(); }
            if (discordOpen && !UxDiscordRouted) { Big(860f); stackOpen |= DrawDiscordPanel(p); Small(); }
            DrawFeatToast();
            Big(860f);
            DrawPatchNotes();
            Small();
            // Open patch notes count as UI, and they suppress the tip.
            if (notesOpen) stackOpen = true;
            else if (Show12(HudPart12.Notices) && !NpcModalVisible && (!TouchControls.Active || !TouchControls.PanelOpen) && !invOpen) DrawTip();
            if (mapOpen) DrawBigMap(p);
            // F5 is checked only on repaint, so it toggles once per frame. The dev panel is forced
            // shut without dev input.
            if (!StreamEntryInputBlocking && GameInput.Down(GameInput.K.F5) && Event.current.type == EventType.Repaint) devOpen = !devOpen;
            if (!GameInput.Dev) devOpen = false;
            if (devOpen) stackOpen |= DrawDev(p);
            bool fullScreenPage = UxFullScreenPageOpen;
            if (Show12(HudPart12.VitalsSkills)) DrawBoonList();
            if (!fullScreenPage) DrawGauntletTimer();
            // The bottom-left account, chat, online and notice widgets are hidden under wk, NPC
            // activities over a slid dock, or a full-screen page.
            if (!wkVisible && !npcActivitiesOpen2 && !fullScreenPage) {
                if (!TouchControls.Active) {
                    if (Show12(HudPart12.Social)) DrawAccountTag();
                    if (Show12(HudPart12.Chat)) DrawChat();
                }
                else { if (Show12(HudPart12.Chat)) DrawChatMobile(); if (Show12(HudPart12.Notices)) DrawFpsCounter(); }
                if (Show12(HudPart12.Social)) stackOpen |= DrawOnline(p);
                // The earlier mobile players check either returned or cleared this flag, so it was
                // set again by a widget drawn since. The return still runs the finally block but
                // skips everything below.
                if (mobilePlayersOpen) {
                    UpdateTouchPanelState(p);
                    MouseOverUI = true;
                    return;
                }
                if (Show12(HudPart12.Notices)) {
                    stackOpen |= DrawGuestBanner(p); stackOpen |= DrawTrialBar(p); stackOpen |= DrawProtectPill(p);
                }
                if (Show12(HudPart12.Social)) stackOpen |= DrawEmoteBar();
            }
            DrawNotices10(p);
            CachePipHudObstacles11();
            if (UxPnLate(p, uxRain)) stackOpen = true;
            // The inventory draws at 860 scale. When closed, invWasOpen is cleared so the next
            // opening can be detected.
            if (invOpen) {
                Big(860f);
                stackOpen |= DrawInventory(p);
                Small();
            }
                else invWasOpen = false;
            // An emote request toggles the bar between hidden (0) and 4.
            if (TouchControls.emoteRequested) { TouchControls.emoteRequested = false; emoteBarT = emoteBarT > 0f ? 0f : 4f; }
            // The email popup gets its held click back, falls back to DrawLinkEmail when
            // DrawEmailPopup62 returns false, then clears the click.
            if (EmailLinkInputActive08) { stackOpen = true; clicked = emailHeldClick; if (!DrawEmailPopup62(p)) DrawLinkEmail(); clicked = false; }
            // The leaderboard only regains the click when it held one through UxRkRoute.
            if (lbOpen) { Big(860f); if (lbHeldClick) clicked = true; stackOpen |= DrawLeaderboard(); Small(); }
            if (talentsOpen) {
                // On touch the talents page stays at Small scale, and on desktop it uses 860.
                if (TouchControls.Active) Small(); else Big(860f);
                stackOpen |= DrawTalents(p);
                Small();
            } else talentWasOpen = false;
            // Modals draw in this order, so later ones sit on top. Each restores only its own held
            // click and clears it afterwards.
            if (Boons.Choosing) { stackOpen = true; Big(860f); DrawBoonChoice(); Small(); }
            // The pause menu receives worldClaimed, the click from before pause suppression.
            if (Game.Paused && !settingsOpen || PauseMenuVisible) { stackOpen = true; clicked = worldClaimed; DrawPause(); clicked = false; }
            if (settingsOpen) { stackOpen = true; clicked = settingsHeldClick; Big(860f); DrawSettings(p); Small(); clicked = false; }
            if (vipOpen) { stackOpen = true; DrawVipHub(p); }
            if (SocialMenuVisible) { stackOpen = true; clicked = socialHeldClick; DrawSocial01(); clicked = false; }
            } finally { EndStreamEntryBackgroundMask01(); }
            // The stream entry draws after the mask ends, so it sits above the masked HUD.
            if (StreamEntryVisible) { stackOpen = true; DrawStreamEntry01(p); }
            UpdateTouchPanelState(p);
            DrawTouch(p); DrawMobileContracts29(); DrawFade(); DrawSocialInviteNotice07();
            // badgeHover is reset after use, so it must be set again on each pass to keep counting
            // as UI.
            MouseOverUI = stackOpen || badgeHover || socialInviteOver07 || socialInviteRelease07; badgeHover = false;
            SocialTargeting01.ResolvePendingMouseContact(MouseOverUI);
        }

    }
}
