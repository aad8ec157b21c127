/*
 * Draws the activities panels of the HUD with Unity's immediate-mode GUI: a five-chest points
 * track, mission cards, a reward preview card with prize, gold and VIP rows, and a 28-day presence
 * calendar. Each method carves child rectangles out of the Rect it is given and switches sizes
 * between desk, compact and the default layout, drawing through the UxDraw, UxFont and
 * UxActivitiesParts helpers. The same pass that draws also tests clicks through UxActClick, so
 * selection, reveal and odds state change from within the draw calls. Shared Hud fields such as
 * actSelected, actReveal, actOdds and actCells link the panels, and many actMobile* fields receive
 * the rectangles and texts just drawn. UxActRewardCard calls UxActRewardTitle and UxActRewardRows,
 * so the card follows whatever day or chest the track or calendar last selected.
 */
using System;
using UnityEngine;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {
  // ===== Activities =====
  void UxActTrack(Rect r, bool compact, bool desk) {
    // The card frame is drawn first so every later element sits on top of it, and the whole rect
    // is kept in actMobileTrack.
    UxDraw.Card(r, false, uxActBracket); actMobileTrack = r;
    // Points are clamped into 0..TouchJoystick26, and a null state counts as zero points, which
    // draws an empty track.
    Activities.State s = ActState; int pts = s != null ? Mathf.Clamp(s.points, 0, TouchJoystick26) : 0;
    float pad = desk ? 18 : compact ? 8 : 12, px, py;
    string line = pts + " / 100";
    if (desk) {
      // Desk layout: one 36px header row holding the gem, the count, the POINTS label and a
      // right-aligned hint, with the chest row below it.
      float rowY = r.y + 14, rowH = 36f; Vector2 gem = UxDraw.PixelsSize("gem", 1.5f);
      UxDraw.Pixels(r.x + pad, rowY + rowH / 2f - gem.y / 2f, "gem", 1.5f); float lx = r.x + pad + gem.x + 10f, lw = Mathf.Ceil(UxFont.Width(line, 28, true));
      UxFont.Text(new Rect(lx, rowY, lw + 2f, rowH), Loc.Raw(line), 28, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 16);
      UxFont.Text(new Rect(lx + lw + 10f, rowY + 3, 260f, rowH - 3), "POINTS", 20, UxTokens.Muted, TextAnchor.MiddleLeft, true, 16);
      // Points still needed for the next 20-point milestone, capped at the fifth chest: pts 37
      // gives min(5, 2) * 20 - 37 = 3, and pts 0 gives 20.
      int left = Mathf.Min(5, pts / 20 + 1) * 20 - pts; string hint = pts >= TouchJoystick26 ? Loc.T("All 5 chests unlocked") : Loc.T("Next chest in") + " " + left + " " + Loc.T("points");
      // px and py become the top-left origin of the chest row, just under the header row.
      UxFont.Text(new Rect(r.center.x, rowY, r.xMax - pad - r.center.x, rowH), Loc.Raw(hint), 20, pts >= TouchJoystick26 ? UxTokens.Success : UxTokens.Gold, TextAnchor.MiddleRight, true, 16); px = r.x + pad; py = rowY + rowH + 6; }
    else { float labelW = compact ? 92 : 124; int lineH = compact ? 20 : 26, unitH = compact ? 13 : 14; float lineMax = Mathf.Ceil(lineH * 1.15f), unitMax = Mathf.Ceil(unitH * UxHdZoom), top = r.center.y - (lineMax + unitMax) / 2f;
      Vector2 gem = UxDraw.PixelsSize("gem", 1f); float lx = r.x + pad; UxDraw.Pixels(lx, top + lineMax / 2f - gem.y / 2f, "gem", 1f);
      UxFont.Text(new Rect(lx + gem.x + 6f, top, labelW - pad - gem.x - 10f, lineMax), Loc.Raw(line), lineH, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
      UxFont.Text(new Rect(lx + gem.x + 6f, top + lineMax, labelW - pad - gem.x - 10f, unitMax), "points", unitH, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13); px = r.x + labelW; py = r.y + (compact ? 4 : 6); }
    // Five equal columns span from px to the right padding; chest p is centred at px + cw * (p +
    // 0.5).
    float cw = (r.xMax - pad - px) / 5f, texSize = desk ? VipGlyphSize07 : compact ? 15 : 18, barH = desk ? 12f : compact ? 8 : 10;
    // Heights are stacked upward from the card bottom: the milestone label of texSize, then the
    // bar, then slotBottom, the lower edge of the icon area.
    float bottom = r.yMax - (desk ? 10 : compact ? 3 : 5) - texSize, rowTop = bottom - (desk ? 6 : 3) - barH, slotBottom = rowTop - (desk ? 8 : 4);
    // The icon edge fits both the column width minus 10 and the height between py and slotBottom,
    // but never drops below 16.
    float cellW = Mathf.Max(16f, Mathf.Min(cw - 10f, slotBottom - py));
    // barStart is the fill end. Up to 20 points it runs from barLeft to the first chest centre;
    // after that each 20 points advances one column. pts 50: (50-20)/20 = 1, so px + 1.5cw + cw *
    // 10/20 = px + 2cw, halfway between the second and third chest.
    float barLeft = px + cw * NpcPromptOutTime, barRight = px + cw * 4.5f, barStart = pts <= 20 ? barLeft + (px + cw * 0.5f - barLeft) * pts / 20f : px + cw * (Mathf.Min(4, (pts - 20) / 20) + 0.5f) + cw * ((pts - 20) % 20) / 20f;
    // At the cap the fill snaps to barRight, the fifth chest centre.
    if (pts >= TouchJoystick26) barStart = barRight;
    Rect track = UxDraw.Snap(new Rect(barLeft, rowTop, barRight - barLeft, barH));
    // Fraction of the track that is filled; Max(1) keeps a zero-width track from dividing by zero.
    UxDraw.ProgressBar(track, (barStart - barLeft) / Mathf.Max(1f, barRight - barLeft), null, 13);
    actMobileTrackFill = new Rect(track.x, track.y, Mathf.Max(0f, barStart - barLeft), track.height);
    // Vertical bob for claimable chests, a sine of unscaled time so it keeps moving while the game
    // is paused; zero when actReduced is set.
    float bob = actReduced ? 0f : Mathf.Sin(Time.unscaledTime * 3.2f) * (desk ? 2.5f : 1.6f);
    for (int p = 0; p < 5; p++) { float cellX = px + cw * (p + 0.5f);
      // Chest p (0-based) is milestone p+1 at (p+1)*20 points. It counts as claimed when p+1 is in
      // dailyClaimed, with a null list treated as empty. Hover is ignored while touch controls are
      // active.
      Rect cell = new Rect(px + p * cw, r.y, cw, r.height); actCells[p] = cell; bool sel = actSelected == p+1, claimed = s != null && Array.IndexOf(s.dailyClaimed??Array.Empty<int>(), p+1) >= 0, claimable = ActClaimableDaily(p + 1), locked = pts < (p+1)*20, hover = !TouchControls.Active && cell.Contains(mouse);
      // The icon square is centred in its column and between py and slotBottom.
      Rect iconRect = new Rect(Mathf.Round(cellX - cellW/2f), Mathf.Round(py + (slotBottom-py-cellW)/2f), cellW, cellW);
      // The chip behind the icon is 4px wider on each side and 3px taller top and bottom than the
      // icon.
      Rect hitRect = UxDraw.Snap(new Rect(iconRect.x-4f, iconRect.y-3f, iconRect.width+8f, iconRect.height+6f));
      // actSelected is 1-based, and the selected chip wins over the hover chip.
      if (sel) UxActivitiesParts.Chip(hitRect, UxTokens.Violet300, UxTokens.Selected);
      else if (hover) UxActivitiesParts.Chip(hitRect, UxTokens.SteelHi, UxTokens.Navy700);
      // The glow rect is taken before bob is added to iconRect.y, so only the chest moves while
      // its glow stays put.
      if (claimable) { Rect glowRect = new Rect(iconRect.x-cellW*0.3f, iconRect.y-cellW*NpcFadeInTime, cellW*1.6f, cellW*1.44f); ActivitiesArt.Glow(glowRect, UxTokens.Tint(UxTokens.Gold), 1); ActivitiesArt.Glow(glowRect, UxTokens.Tint(UxTokens.Gold), sel ? 0.8f : 0.55f); iconRect.y += bob; }
      // The claimed tint is checked before the locked tint and is lighter. The previous GUI.color
      // is kept in bg and restored on the next line so later drawing is not dimmed.
      Texture tex = ActStage().ChestIcon(p); Color bg = GUI.color; if (claimed) GUI.color = new Color(bg.r*0.72f, bg.g*0.72f, bg.b*0.78f, bg.a*0.82f); else if (locked) GUI.color = new Color(bg.r*0.62f, bg.g*0.64f, bg.b*0.78f, bg.a*0.9f);
      // Textures are drawn only on Repaint events, and a missing texture is skipped.
      if (tex && Event.current.type == EventType.Repaint) GUI.DrawTexture(iconRect, tex, ScaleMode.ScaleToFit, true); GUI.color = bg;
      if (claimed) { float cs = desk ? VipGlyphSize07 : compact ? 15 : 18; UxActivitiesParts.CheckBox(new Rect(cellX - cs/2f, iconRect.yMax - cs*0.8f, cs, cs)); }
      Vector2 lockCenter = new Vector2(cellX, track.center.y);
      // Marker on the bar under each chest: a gem once its milestone is reached, a dot before
      // that.
      if (pts >= (p+1)*20) UxDraw.PixelsCentered(lockCenter, "gem", desk ? 1.5f : 1); else UxDraw.PixelsCentered(lockCenter, "dot", desk ? 2 : 1.5f);
      // The click area is the whole column cell rather than the chip rect. On desk it always opens
      // chest p+1; elsewhere only while the odds panel is closed.
      UxFont.Text(new Rect(cellX - UxHdAccount, bottom, 60, texSize), Loc.Raw(UxActMilestones[p]), desk ? 20 : compact ? 13 : 15, sel ? UxTokens.Violet300 : UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13); if ((desk || !actOdds) && UxActClick(cell)) OpenTodayActivityChest(p + 1); } }
  void UxActMissionCard(Rect r, int id, bool desk) {
    // done is reached at value >= target. The progress below is not clamped here, so a value past
    // target gives more than 1.
    int target = Activities.Targets[id], value = UxActMissionValue(id); bool done = value >= target; r = UxDraw.Snap(r);
    UxDraw.Fill(r, UxTokens.Navy800); UxDraw.Frame(r, done ? UxTokens.Gold : UxTokens.Steel, UxDraw.Hair); UxDraw.Brackets(r, uxActBracket);
    string title = Activities.MissionNames[id], count = UxActCount(value, target); float progress = (float)value/target;
    // Desk layout: a claim strip pinned to the bottom, a 20px meter UxSdSep above it, and square
    // art in the top-left sized to the space above the meter, capped at UxCdFeatureTilesH.
    if (desk) { Rect claimStrip = new Rect(r.x+16, r.yMax-16-UxHdAccount, r.width-32, UxHdAccount), meter = new Rect(r.x+16, claimStrip.y-UxSdSep-20, r.width-32, 20);
      float art = Mathf.Min(meter.y-10-(r.y+16), UxCdFeatureTilesH); Rect deskIcon = new Rect(r.x+16, r.y+16, art, art);
      ActivitiesMissionArt.Draw(deskIcon, id, false);
      UxActivitiesParts.Lines(UnityEngine.Rect.MinMaxRect(deskIcon.xMax+10, r.y+16-2, r.xMax-16, deskIcon.yMax+2), title, 18, UxTokens.Ivory, TextAnchor.UpperLeft, 3, true, 16);
      // The count is right-aligned at the meter's end, and the bar takes the remaining width minus
      // a 10px gap.
      float deskCw = Mathf.Ceil(UxFont.Width(count, 17, true))+4; UxFont.Text(new Rect(meter.xMax-deskCw, meter.y, deskCw, meter.height), Loc.Raw(count), 17, UxTokens.Ivory, TextAnchor.MiddleRight, true, 16); UxDraw.ProgressBar(new Rect(meter.x, meter.center.y-6, meter.width-deskCw-10, 12), progress, null, 13);
      if (done) UxActivitiesParts.Badge(claimStrip, "COMPLETED", 2, 16);
      else UxActivitiesParts.PointsChip(new Rect(claimStrip.center.x-40, claimStrip.y, 80, claimStrip.height), "+20", 18); return; }
    // Non-desk cards at least UxCdFeatureTilesH tall use a cell layout with the icon at the top;
    // shorter cards use a row with the icon centred vertically.
    bool cellLayout = r.height >= UxCdFeatureTilesH; float pad = cellLayout ? 7 : 8, claimH = cellLayout ? 18f : 22f, claimY = r.yMax-pad-claimH;
    float size = cellLayout ? Mathf.Min(claimY-4-(r.y+pad),72) : Mathf.Min(r.height-pad*2,UxSdBar); Rect icon = new Rect(r.x+pad, cellLayout ? r.y+pad : r.center.y-size/2f, size, size);
    // A done card gets a check box in the top-right corner, and the title width on the next lines
    // shrinks by check + 6 to leave room for it.
    ActivitiesMissionArt.Draw(icon, id, false); float left = icon.xMax+(cellLayout?8:10), right = r.xMax-pad, check = cellLayout?18f:20f; if (done) UxActivitiesParts.CheckBox(new Rect(right-check, r.y+pad, check, check));
    float bottom = cellLayout ? icon.yMax : claimY-2;
    UxActivitiesParts.Lines(new Rect(left, r.y+pad-2, right-left-(done?check+6:0), bottom-(r.y+pad-2)), title, 15, UxTokens.Ivory, TextAnchor.UpperLeft, 3, true, 13);
    // The claim chip sits bottom-right and the count goes just left of it. The bar fills what
    // remains, at least 16px wide.
    float mx = cellLayout?r.x+pad:left, cw = (cellLayout?36:40); Rect claimR = new Rect(right-cw, claimY, cw, claimH);
    UxActivitiesParts.PointsChip(claimR, "+20", cellLayout?13:14);
    float tw = Mathf.Ceil(UxFont.Width(count,13,true))+2;
    UxFont.Text(new Rect(claimR.x-6-tw, claimY, tw, claimH), Loc.Raw(count), 13, UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
    UxDraw.ProgressBar(new Rect(mx, claimY+claimH/2f-(cellLayout?4f:5f), Mathf.Max(16, claimR.x-UxSdSep-tw-mx), cellLayout?8f:10f), progress, null, 13); }
  /// <summary>
  /// During a reveal, dense mode names the current item, with the index clamped into the item
  /// array; otherwise the title comes from ActMobileRewardTitle.
  /// </summary>
  string UxActRewardTitle(bool dense) { if (actReveal) { if (dense && actReward != null && actReward.items != null && actReward.items.Length > 0) return Loc.T(actReward.items[Mathf.Clamp(actRevealIndex,0,actReward.items.Length-1)].name);
       return Loc.T(ActMobileRewardTitle()); }
    // Outside a reveal the calendar shows "DAY n" and the chest track shows its point milestone,
    // e.g. actSelected 3 gives "REWARD OF 60 POINTS".
    return actCalendar ? Loc.T("DAY") + " " + actSelected : Loc.T("REWARD OF") + " " + (actSelected*20) + " " + Loc.T("POINTS"); }
  /// <summary>
  /// The card is built top to bottom: an optional header, a preview strip with the title and an
  /// item pager, a summary area split into art and three reward rows, and an answer bar with the
  /// claim and details buttons.
  /// </summary>
  void UxActRewardCard(Player p, Rect r, bool compact, bool desk, bool header = false) {
    UxDraw.Card(r, false, uxActBracket);
    float pad = desk ? 16 : compact ? 6 : 9, x = r.x + pad, width = r.width - pad*2, y = r.y + pad;
    int titleSize = desk ? 16 : 13;
    if (header) { int headerSize = desk ? 20 : compact ? 13 : 15; float headerH = UxActivitiesParts.Pitch(headerSize); Vector2 gem = UxDraw.PixelsSize("gem", desk?1.25f:1); UxDraw.Pixels(x, y+headerH/2f-gem.y/2f, "gem", desk?1.25f:1); UxFont.Text(new Rect(x+gem.x+6, y, width-gem.x-6, headerH), "6 guaranteed Elementals", headerSize, UxTokens.Violet300, TextAnchor.MiddleLeft, true, titleSize); y += headerH;
      // The note line is dropped in compact mode.
      if (!compact) { int noteSize = desk ? 17 : 13; float noteH = UxActivitiesParts.Pitch(noteSize); UxFont.Text(new Rect(x, y, width, noteH), "Missed a day? Your progress stays.", noteSize, UxTokens.Muted, TextAnchor.MiddleLeft, false, titleSize); y += noteH; }
      y += desk ? 10 : 6; }
    float previewH = desk ? 40f : compact ? VipGlyphSize07 : 28f; Rect preview = UxDraw.Snap(new Rect(x, y, width, previewH));
    // The pager appears only during a reveal with more than one item.
    UxActivitiesParts.Chip(preview, UxTokens.Steel); bool multiItem = actReveal && actReward != null && actReward.items != null && actReward.items.Length > 1;
    float navW = desk ? 72f : 56f; string previewTitle = UxActRewardTitle(compact);
    actMobileTitleText = previewTitle;
    UxActivitiesParts.Display(new Rect(preview.x+8, preview.y, preview.width-16-(multiItem?navW+4:0), preview.height), Loc.Raw(previewTitle), desk?2.5f:compact?1.5f:2, UxTokens.Ivory, TextAnchor.MiddleCenter, true, titleSize);
    if (multiItem) { Rect next = UxDraw.Snap(new Rect(preview.xMax-navW-2, preview.y+2, navW, preview.height-4)); actMobileNextItem = UxMetrics.Hit(next);
      // The pager label is 1-based and clamped, so index 0 of 3 items reads "1/3".
      UxActivitiesParts.SmallPlate(next, UxActState(actMobileNextItem, !actOdds)); string label = (Mathf.Clamp(actRevealIndex,0,actReward.items.Length-1)+1) + "/" + actReward.items.Length;
      Vector2 chevron = UxActivitiesParts.PixelsSize("chev-r", 1f);
      UxFont.Text(new Rect(next.x+4,next.y,next.width-chevron.x-UxSdSep,next.height), Loc.Raw(label), desk?17:13, UxTokens.Ivory, TextAnchor.MiddleCenter, true, titleSize); UxActivitiesParts.PixelsCentered(new Vector2(next.xMax-6-chevron.x/2f,next.center.y), "chev-r", 1f);
      // Advancing wraps around with modulo, and actMobileTextKey is cleared.
      if (!actOdds && UxActClick(actMobileNextItem)) { actRevealIndex = (actRevealIndex+1) % actReward.items.Length; actMobileTextKey = null; } }
    y = preview.yMax + (desk ? 12 : compact ? 4 : 8);
    float answerH = desk ? 48f : 44f, answerGap = desk ? 10f : compact ? 6 : 8;
    // The answer bar is pinned to the card bottom; the summary fills the space between the preview
    // and the answer bar.
    Rect answerBar = UxDraw.Snap(new Rect(x, r.yMax-pad-answerH, width, answerH));
    Rect summary = UnityEngine.Rect.MinMaxRect(x, y, x+width, answerBar.y-(desk?12:compact?4:8));
    // When the summary is nearly square or taller (height >= 0.95 * width), the art is stacked
    // above the rows; otherwise they sit side by side.
    bool tower = summary.height >= summary.width*0.95f;
    float giftGap = desk ? 8f : compact ? 2f : 5f; Rect leftPanel, rightPanel;
    float goldH = desk ? 44f : compact ? 0f : 40f, giftBudget = 3f;
    if (tower) {
      float columnW = summary.width;
      // In the tower layout the rows take at most 45% of the height, capped at three rows plus two
      // gaps; on desk that is 44*3 + 8*2 = 148.
      float colH = Mathf.Min(summary.height * 0.45f,(desk?44f:38f)*giftBudget+giftGap*(giftBudget-1)); leftPanel = new Rect(summary.x, summary.y, summary.width, summary.height-colH-(desk?12:6));
      rightPanel = new Rect(summary.x, summary.yMax-colH, columnW, colH); }
    else {
      // The art width is the smallest of 46% (desk) or 44% of the width, the width left after
      // panelW, and the height. It is floored at MobileTouch twice.
      float panelW = desk ? 190f : compact ? VipAtlasHeight07 : 136f; float artW = Mathf.Max(MobileTouch,Mathf.Min(summary.width*(desk?.46f:.44f),summary.width-panelW,Mathf.Max(MobileTouch,summary.height)));
      leftPanel = new Rect(summary.x,summary.y,artW,summary.height); float panelX = leftPanel.xMax+(desk?12f:compact?6f:8f);
      // Compact sets goldH to 0, so the rows take the full height. Otherwise they get three goldH
      // rows plus gaps, centred; the default is 40*3 + 5*2 = 130.
      float giftH = goldH > 0 ? Mathf.Min(summary.height,goldH*giftBudget+giftGap*(giftBudget-1)) : summary.height;
      rightPanel = new Rect(panelX,summary.center.y-giftH/2f,summary.xMax-panelX,giftH);
    }
    // This flag is reset on every pass before the preview and the rows are drawn.
    actMobileGoldFallbackShown = false;
    DrawActivityMobilePreview(p, leftPanel);
    UxActRewardRows(p, rightPanel, compact, desk, giftGap);

    // locationPromptReady marks a claim that is ready but has a location hint; that case shows the
    // location label but, through canPress below, cannot be pressed.
    bool ready = ActCanClaim(), locationPromptReady = ready && ActClaimLocationHint != null;
    // Desk takes its label from ActClaimLabel. Elsewhere the checks run in order: reveal, busy,
    // loading, location prompt, ready, already claimed, not ready.
    string action = desk ? ActClaimLabel(ready, locationPromptReady) : actReveal ? (actStage && !actStage.RevealFinished ? "Skip animation" : "CONTINUE") : ActBusy ? "OPENING..." : ActLoading ? "LOADING..." :
      locationPromptReady ? ActClaimLocationLabel :
      ready ? (actCalendar ? "RECEIVE" : "OPEN CHEST") : (ActClaimed() ? "RECEIVED" : ActNotReadyLabel(true));
    // Nothing can be pressed while the odds panel is open; during a reveal the button is always
    // pressable so the reveal can be skipped or finished.
    bool canPress = !actOdds && (actReveal || (ready && !locationPromptReady)); int actionSize = desk?17:compact?13:15;
    string detailsLabel = actReveal ? "Details" : "View chances"; float detailW = Mathf.Ceil(UxFont.Width(Loc.T(detailsLabel) ?? "",actionSize,true))+28f;
    // Outside a reveal, a label wider than 42% of the card is swapped for the shorter "Chances"
    // and measured again.
    if (!actReveal && detailW > width*.42f) { detailsLabel = "Chances"; detailW = Mathf.Ceil(UxFont.Width(Loc.T(detailsLabel) ?? "",actionSize,true))+28f; }
    detailW = Mathf.Clamp(detailW, 76f, width*.45f);
    // The claim button takes all of the answer bar width left of the details button and its gap.
    actClaim = UxDraw.Snap(new Rect(answerBar.x, answerBar.y, answerBar.width-detailW-answerGap, answerH));
    Rect detailR = UxDraw.Snap(new Rect(actClaim.xMax+answerGap, answerBar.y, answerBar.xMax-actClaim.xMax-answerGap, answerH));
    actMobileOpen = actClaim; actMobileChances = actChances = detailR;
    // A pressable button keeps its default colour; otherwise it is green once claimed (outside a
    // reveal), or gold for a location prompt.
    UxActButton(actClaim, action, UxDraw.Kind.Primary, UxActState(actClaim, canPress), desk?2f:compact?1.5f:2f, canPress?(Color?)null:ActClaimed()&&!actReveal?UxTokens.Success:locationPromptReady?UxTokens.Gold:(Color?)null);
    bool chancesEnabled = !actOdds && !ActBusy; UxDraw.Button(detailR, "", UxDraw.Kind.Secondary, UxActState(detailR, chancesEnabled), 1.5f, null);
    UxFont.Text(new Rect(detailR.x+6, detailR.y, detailR.width-UxSdSep, detailR.height), detailsLabel, actionSize, chancesEnabled ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, true, titleSize);
    // The same button ends the reveal or starts a claim, depending on actReveal.
    if (canPress && UxActClick(actClaim)) { if (actReveal) { EndActReveal(); } else { ClaimActivity(); } }
    // Opening the chances view always starts at its first detail page.
    if (chancesEnabled && UxActClick(detailR)) { actOdds = true; actMobileDetailPage = 0; } }
  void UxActRewardRows(Player p, Rect area, bool compact, bool desk, float rgap) {
    // Three equal rows with two gaps between them: a height of 130 with a gap of 5 gives rowH 40.
    // Rows count as roomy, getting chips and an inset, from 34px on desk or 28px elsewhere.
    float rowH = (area.height-rgap*2)/3; bool roomy = rowH >= (desk?34f:28f); int labelSize = desk?18:compact?13:14, titleSize = desk?16:13;
    Rect prize = new Rect(area.x, area.y, area.width, rowH), gold = new Rect(area.x, area.y+rowH+rgap, area.width, rowH), vip = new Rect(area.x, area.y+(rowH+rgap)*2, area.width, rowH);
    actMobilePrize = prize; actMobileGold = gold; actMobileVip = vip;
    // oddTarget marks a selected calendar day that ActIsElemental accepts; it switches the art to
    // the mystery elemental and can add fallback gold.
    float inset = roomy ? (desk?8f:5f) : 0f, iconSize = Mathf.Min(rowH-inset*2,desk?28f:22f); bool oddTarget = actCalendar && ActIsElemental(actSelected);
    if (roomy) UxActivitiesParts.Chip(prize, UxTokens.Steel);
    Rect art = new Rect(prize.x+inset,prize.center.y-iconSize/2f,iconSize,iconSize); string label = Loc.T(ActMobileRewardCaption()) ?? "";
    Color cardInk = UxTokens.Ivory;
    // detailItem is the currently revealed item, with the index clamped, or null outside a reveal.
    Item detailItem = actReveal && actReward != null && actReward.items != null && actReward.items.Length > 0 ? actReward.items[Mathf.Clamp(actRevealIndex, 0, actReward.items.Length - 1)] : null;
    if (detailItem != null) {
      cardInk = detailItem.Color;
      // In compact mode the caption becomes the rarity (or "Relic") followed by the item level.
      if (compact) label = Loc.T(Loot.IsRelic(detailItem) ? "Relic" : Loot.RarityName(detailItem.rarity)) + "  ·  " + Loc.T("LV") + " " + detailItem.ilvl;
      // Items usable by any class are drawn for the player's class.
      Texture icon = Icons.Item(detailItem, detailItem.anyClass ? p.cls : detailItem.forClass);
      if (icon && Event.current.type == EventType.Repaint) GUI.DrawTexture(art, icon, ScaleMode.ScaleToFit, true);
    } else if (!actReveal && oddTarget) ActivitiesMissionArt.DrawMysteryElemental(art, false);
    else if (!actReveal) {
      // The placeholder gear is built once, kept in actMobileGear and reused on later passes.
      if (actMobileGear == null) actMobileGear = new Item{ slot = Slot.Helm, rarity = Rarity.Rare, tier = 2, dye = Art.Hex("b6b7d9") };
      Texture icon = Icons.Item(actMobileGear, p.cls);
      if (icon && Event.current.type == EventType.Repaint) GUI.DrawTexture(art, icon, ScaleMode.ScaleToFit, true);
      // Compact captions single out calendar day 28 as the guaranteed mythic day.
      if (compact) label = Loc.T(actCalendar && actSelected == 28 ? "1 MYTHIC GUARANTEED" : "1 RANDOM ITEM");
    } else if (actReward != null && actReward.elemental >= 0 && actReward.petFallback <= 0) cardInk = UxTokens.Violet300;
    // The text starts after the icon only when an icon was drawn; a reveal without an item starts
    // it at the inset.
    float prizeTextLeft = detailItem!=null||!actReveal ? art.xMax+6 : prize.x+inset;
    actMobilePrizeText = label;
    UxActivitiesParts.Lines(new Rect(prizeTextLeft, prize.y, prize.xMax-inset-prizeTextLeft, prize.height), Loc.Raw(label),labelSize,cardInk,TextAnchor.MiddleLeft,2,true,titleSize);
    if (roomy) UxActivitiesParts.Chip(gold, UxTokens.Steel);
    // The coin scale grows with iconSize/10 but never drops below 1.
    Rect coin = new Rect(gold.x+inset,gold.center.y-iconSize/2f,iconSize,iconSize); UxDraw.PixelsCentered(coin.center, "coin", Mathf.Max(1,iconSize/10));
    // Before a reveal on an elemental calendar day, elementalFallback is added once every
    // elemental is maxed.
    int gp = actReveal && actReward != null ? actReward.gold : ActMobileBaseGold(); if (!actReveal && oddTarget && ActState != null && ActState.allElementalsMaxed) gp += ActState.elementalFallback;
    Rect gr = UnityEngine.Rect.MinMaxRect(coin.xMax+6, gold.y, gold.xMax-inset, gold.yMax);
    // With gold to show, or any reveal, the row reads "+amount" and adds the word "Gold" only if
    // more than 24px remain after it.
    if (gp > 0 || actReveal) { string g = "+" + GroupedCount(gp); int goldSize = labelSize + (desk ? 2 : 1); float amount = Mathf.Ceil(UxFont.Width(g, goldSize, true));
      UxFont.Text(new Rect(gr.x, gr.y, Mathf.Min(amount + 2, gr.width), gr.height), Loc.Raw(g), goldSize, UxTokens.Gold, TextAnchor.MiddleLeft, true, titleSize);
      if (gr.width - amount - 6 > 24) UxFont.Text(new Rect(gr.x + amount + 6, gr.y, gr.width - amount - 6, gr.height), "Gold", labelSize, UxTokens.Ivory, TextAnchor.MiddleLeft, false, titleSize);
    } else UxFont.TextFirstFit(gr,actCalendar?UxActGoldPresenceWords:UxActRewardGoldWords,labelSize,UxTokens.Gold,TextAnchor.MiddleLeft,true,titleSize);
    if (roomy) UxActivitiesParts.Chip(vip, ActVip ? UxTokens.Gold : UxTokens.Steel);
    Rect crown = new Rect(vip.x+inset,vip.center.y-iconSize/2f,iconSize,iconSize); UxActivitiesParts.PixelsCentered(crown.center, "crown", Mathf.Max(1,iconSize/12));
    // The VIP amount is the revealed bonusGold, or else half the base gold with integer division
    // (301 gives "+150"), or "+50%" when there is no base gold.
    int baseGold = ActMobileBaseGold(); string vipGold = actReveal && actReward != null ? "+" + GroupedCount(actReward.bonusGold) : baseGold > 0 ? "+" + GroupedCount(baseGold / 2) : "+50%";
    Rect vr = UnityEngine.Rect.MinMaxRect(crown.xMax+6, vip.y, vip.xMax-inset, vip.yMax);
    int vipSize = labelSize + (desk ? 2 : 1); float gap = Mathf.Ceil(UxFont.Width(vipGold, vipSize, true));
    string vipLabel = ActVip ? "VIP ACTIVE" : "VIP";
    // "VIP ACTIVE" falls back to "VIP" when it would not fit beside the amount.
    if (ActVip && UxFont.Width(Loc.T(vipLabel) ?? "", labelSize, true) + gap + 10 > vr.width) vipLabel = "VIP";
    UxFont.Text(new Rect(vr.x,vr.y,Mathf.Max(8,vr.width-gap-8),vr.height),vipLabel,labelSize,UxTokens.Gold,TextAnchor.MiddleLeft,true,titleSize);
    UxFont.Text(new Rect(vr.xMax-gap-2,vr.y,gap+2,vr.height),Loc.Raw(vipGold),vipSize,UxTokens.Gold,TextAnchor.MiddleRight,true,titleSize); }
  void UxActCalendar(Rect r, bool compact, bool desk) {
    UxDraw.Card(r, false, uxActBracket); Activities.State s = ActState; int presences = s != null ? s.presences : 0;
    float pad = desk ? 16 : compact ? 6 : 10, header = desk ? 40 : compact ? 22 : 30;
    // The presence counter is measured so the status text can start right after it.
    Rect headerR = new Rect(r.x+pad, r.y+pad, r.width-pad*2, header); int presenceSize = desk ? VipGlyphSize07 : compact ? 15 : 18; string presenceText = Loc.T("Presence") + " " + presences + "/28";
    float presenceWidth = Mathf.Ceil(UxFont.Width(presenceText, presenceSize, true)) + 4;
    UxFont.Text(new Rect(headerR.x, headerR.y, Mathf.Min(presenceWidth, headerR.width), headerR.height), Loc.Raw(presenceText), presenceSize, UxTokens.Ivory, TextAnchor.MiddleLeft, true, desk?16:13);
    string rxText = UxActStatus; Color rxInk = UxActStatusInk;
    // Non-desk layouts fall back to a collection reminder when no status is set and the state
    // requires collection.
    if (string.IsNullOrEmpty(rxText) && !desk && s != null && s.requiresCollection) { rxText = "Collect your earned rewards. A new cycle begins on the next day you play."; rxInk = UxTokens.Gold; }
    // Status text is shown only outside desk, right-aligned in the header space after the counter.
    if (!string.IsNullOrEmpty(rxText) && !desk) UxActivitiesParts.Lines(UnityEngine.Rect.MinMaxRect(headerR.x+presenceWidth+UxSdSep, headerR.y, headerR.xMax, headerR.yMax), rxText, 13, rxInk, TextAnchor.MiddleRight, 2, false, 13);
    float gap = desk ? 12 : compact ? 4 : 6; Rect grid = UnityEngine.Rect.MinMaxRect(r.x+pad, headerR.yMax+(desk?8:compact?4:6), r.xMax-pad, r.yMax-pad);
    // The grid is 7 columns by 4 rows, with 6 horizontal and 3 vertical gaps: a width of 700 with
    // gap 12 gives (700-72)/7 ≈ 89.7 per cell.
    float cw = (grid.width-gap*6)/7, ch = (grid.height-gap*3)/4; int today = UxActToday;
    // Index id maps to day id+1 at column id%7 and row id/7, so id 9 is day 10 in column 2, row 1.
    for (int id = 0; id < 28; id++) { int day = id+1; Rect cell = UxDraw.Snap(new Rect(grid.x+(id%7)*(cw+gap), grid.y+(id/7)*(ch+gap), cw, ch));
      // This writes indices 0..27 of the same actCells array that the chest track fills at 0..4.
      UxActDay(cell, day, today, presences, compact, desk, UxMetrics.Hit(cell).Contains(mouse) && !TouchControls.Active); actCells[id] = cell;
      // Clicks are ignored while ActSelectionLocked is set. Selecting a day always leaves the
      // reveal; desk also closes odds and resets the detail scroll, while other layouts record the
      // day in actMobileCalendarSeen.
      if ((desk || !actOdds) && !ActSelectionLocked && UxActClick(UxMetrics.Hit(cell))) { actSelected = day; actReveal = false;
        if (desk) { actOdds = false; actDetailScroll = Vector2.zero; } else { actMobileCalendarSeen = day; } } } }
}
}
