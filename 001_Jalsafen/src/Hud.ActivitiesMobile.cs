/*
 * Draws and handles input for the mobile Activities panel, which holds a daily points track with
 * five chests, a 28-day attendance calendar, and a detail rail. It also exposes the screen
 * rectangles of its controls and lets QA commands load fixture data. The click helpers share the
 * `clicked`, `clickButton` and `mouse` state. A helper that accepts a left click clears `clicked`,
 * so only one control acts on each press. `DrawActivitiesMobile` clears every recorded control
 * rect and then rebuilds the layout each pass. This keeps the pixel properties in step with the
 * frame that was drawn last.
 */
using System;
using UnityEngine;

namespace Jalsafen {
public partial class Hud {
    /// <summary>
    /// Draws a desktop-style tab and reports a left click inside it. The click is consumed even
    /// when `ActSelectionLocked` is set, so a locked tab swallows the press and returns false.
    /// </summary>
    bool ActTab(Rect r, string label, bool selected) {
        ActivitiesArt.Tab(r, selected);
        ActText(r, label, actCompact ? 19 : 27, selected ? ActInk : ActMuted, true, false, TextAnchor.MiddleCenter);
        // `clicked` is cleared before returning so later controls in the same pass do not also act
        // on this press.
        if (clicked && clickButton == 0 && r.Contains(mouse)) {
            clicked = false;
            return !ActSelectionLocked;
        }
        return false;
    }
    /// <summary>
    /// Hover and clicks count only when the button is enabled, so a disabled button never consumes
    /// a press.
    /// </summary>
    bool ActButton(Rect r, string label, bool enabled, bool primary = false) {
        bool hover = enabled && r.Contains(mouse);
        ActivitiesArt.Button(r, enabled, hover, primary);
        // Primary labels use 18 in compact mode or 31 otherwise. Every other label uses 16.
        ActText(r, label, primary ? actCompact ? 18 : 31 : 16, enabled ? ActInk : ActMuted, true, false, TextAnchor.MiddleCenter);
        if (hover && clicked && clickButton == 0) {
            clicked = false;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Draws localized text only during Repaint events. Non-wrapping text is shrunk one point at a
    /// time to fit the rect's width less 4 px.
    /// </summary>
    void ActText(Rect r, string label, int size, Color c, bool bold = false, bool wrap = false, TextAnchor align = TextAnchor.MiddleLeft) {
        if (Event.current.type != EventType.Repaint) return;
        string value = Loc.T(label);
        actStyle.font = actReadingFont;
        actStyle.fontStyle = FontStyle.Normal;
        // Bold text starts two points above `size` and regular text one point above.
        actStyle.fontSize = size + (bold ? 2 : 1);
        actStyle.wordWrap = wrap; actStyle.alignment = align;
        actMeasure.text = value;
        // The shrink stops at the larger of `UxPauseN` and `size - 2`. For bold size 27 the font
        // starts at 29 and can fall to 25, and the text may still overflow after that.
        if (!wrap) while (actStyle.fontSize > Mathf.Max(UxPauseN, size - 2) && actStyle.CalcSize(actMeasure).x > r.width - 4f)
            actStyle.fontSize--;
        actStyle.normal.textColor = actStyle.focused.textColor = actStyle.active.textColor = actStyle.hover.textColor = c;
        GUI.Label(r, value, actStyle);
    }
    /// <summary>
    /// Draws a chamfered plate with a faint inner highlight, plus optional corner brackets and a
    /// top diamond.
    /// </summary>
    void ActPlate(Rect r, Color fill, Color edge, bool ornament = false) {
        ChamferBox(r, fill, edge);
        // A 1 px line at 7% white, inset 2 px, gives the top edge a bevel.
        Rect(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, 1f), new Color(1f, 1f, 1f, 0.07f));
        if (!ornament) return;
        // Each pass draws one corner bracket from a 17×5 bar and a 5×17 bar. Even `i` picks the
        // left side and `i < 2` picks the top, so the vertical bar shifts 12 px right or up to
        // meet the far end of the bar on the right or bottom corners.
        for (int i = 0; i < 4; i++) {
            float x = i % 2 == 0 ? r.x : r.xMax - 17f, y = i < 2 ? r.y : r.yMax - 5f;
            Rect(new Rect(x, y, 17f, 5f), ActInk); Rect(new Rect(i % 2 == 0 ? x : x + 12f, i < 2 ? y : y - 12f, 5f, 17f), ActInk);
        }
        Diamond(r.center.x, r.y, 6f, ActViolet);
    }
    /// <summary>Disposable on-device path only. It never creates SDK/native UI, services, or claim calls.</summary>
    public void QaActivitiesEconomy(int[] dailyGold, int[] attendanceGold, int elementalFallback) {
        // This has no effect outside validation mode or before `QaActivities` has built a fixture.
        if (!ArtAssets.ValidationMode || actFixture == null) return;
        // The fixture needs exactly 5 daily entries and 28 attendance entries. Any other shape
        // throws instead of being partly applied.
        if (dailyGold == null || dailyGold.Length != 5 || attendanceGold == null || attendanceGold.Length != 28)
            throw new ArgumentException("Invalid server-derived economy fixture");
        // The arrays are cloned so that later changes by the caller do not alter the fixture.
        actFixture.dailyGold = (int[])dailyGold.Clone();
        actFixture.attendanceGold = (int[])attendanceGold.Clone();
        actFixture.elementalFallback = elementalFallback;
    }
    /// <summary>
    /// Loads a local fixture state for one QA command. The checks below are independent `if`s
    /// rather than a chain, so one command can pick up several setups.
    /// </summary>
    public void QaActivities(string command) {
        if (!ArtAssets.ValidationMode && !QaAllowed) return;
        // "close" also drops the fixture, so `QaActivitiesEconomy` has no effect until another
        // command rebuilds it.
        if (command == "close") { CloseActivities(); actPhase = 0f; actFixture = null; return; }
        OpenActivities(); actPhase = 1f;
        // The base fixture resets one hour from now (3 600 000 ms). It has seven zeroed missions,
        // nothing claimed, and attendance at day 1. An unrecognised command leaves this state
        // unchanged.
        actFixture = new Activities.State { day = "2026-10-31", resetAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3600000L, cycle = 1, missions = new int[7], dailyClaimed = Array.Empty<int>(), claimedDays = Array.Empty<int>(), elementalDays=ActElementalDays, presences = 1, nextAttendance = 1 };
        actFixtureError = null; actFixturePending = actFixtureVip = false;
        // At 60 points the third chest is selected, and daily chests 1 and 2 are already claimed.
        if (command == "daily60") { actFixture.points = 60; actFixture.missions = new[] { 1, VipGlyphPitch07, 2, 1, 0, 0, 5 }; actFixture.dailyClaimed = new[] { 1, 2 }; actSelected = 3; }
        // "vip", "reveal" and "relic" also take this full-track setup before their own changes
        // below.
        if (command == "daily100" || command == "vip" || command == "reveal" || command == "relic") { actFixture.points = TouchJoystick26; actFixture.missions = new[] { 1, 40, 3, 1, 1, 0, 0 }; actSelected = 5; }
        // Any command starting with "calendar" lands here, including "calendarclaimed".
        if (command.StartsWith("calendar", StringComparison.Ordinal)) {
            actCalendar = true;
            // "calendar4" picks 4 and "calendar1" picks 1. Every other calendar command picks day
            // 28, so claimedDays becomes 1 to 27, or empty for day 1.
            actSelected = command == "calendar4" ? 4 : command == "calendar1" ? 1 : 28;
            actFixture.presences = actSelected;
            actFixture.nextAttendance = actSelected;
            actCalendarFocusPending = true;
            // The focused day's card and chest remain unclaimed. Every earlier fixture day is claimed.
            actFixture.claimedDays = new int[actSelected - 1];
            for (int i = 0; i < actSelected - 1; i++) actFixture.claimedDays[i] = i + 1;
        }
        // This runs after the calendar block and replaces days 1 to 27 with day 28 alone.
        if (command == "calendarclaimed") actFixture.claimedDays = new[] { 28 };
        if (command == "vip") actFixtureVip = true;
        if (command == "bagfull") {
            // Preserve the claimable reward while naming why it did not enter the bag.
            actFixture.points = TouchJoystick26;
            actFixtureError = "Make room in your bag. Your reward is waiting.";
        }
        if (command == "offline") actFixtureError = "Can't connect. Retry when you're online.";
        if (command == "pending") actFixturePending = true;
        // Both commands switch to the calendar at day 28 and open the reward reveal. "reveal"
        // shows only the crown, and "relic" shows the crown followed by the relic.
        if (command == "reveal" || command == "relic") {
            actCalendar = true; actSelected = 28; actFixture.presences = 28;
            // Item level follows the current player's level, or 1 when there is no player. The
            // relic copies the same level.
            Item crown = new Item { name = Loot.Def(Power.GildedCrown).name, power = Power.GildedCrown,
                rarity = Rarity.Mythic, slot = Slot.Helm, anyClass = true,
                ilvl = Player.I ? Player.I.level : 1, dye = Loot.Def(Power.GildedCrown).color };
            crown.stats.Add(new StatRoll { stat = Stat.GoldFind, value = 60f });
            Item relic = new Item { name = Loot.Def(Power.RelicRiftwalkers).name,
                power = Power.RelicRiftwalkers, rarity = Rarity.Mythic, slot = Slot.Boots,
                anyClass = true, ilvl = crown.ilvl, dye = Loot.RelicColor };
            if (command == "reveal")
                ShowActivityReward(new Activities.Reward { id = "qa-only-final", kind = "attendance", index = 28, elemental = -1,
                    items = new[] { crown } });
            else ShowActivityReward(new Activities.Reward { id = "qa-only-final", kind = "attendance", index = 28, elemental = -1,
                    items = new[] { crown, relic } });
        }
        // Cleared after every command that gets this far, so each fixture starts without a pending
        // release.
        actRelease = false;
    }
    /// <summary>QA-only text-fit failures.</summary>
    public int ActivitiesQaTextClips { get; private set; }
    public string ActivitiesQaClipDetails { get; private set; }

    /// <summary>
    /// Each Pixels property passes the rect recorded during the latest mobile draw through
    /// `ActPixels`. A control not drawn that pass reports a `default(Rect)` passed through
    /// `ActPixels`.
    /// </summary>
    public bool ActivitiesMobileDetailVisible => actMobileActive && actMobileDetail;
    /// <summary>
    /// The odds sheet takes priority, then the calendar, then the today missions.
    /// </summary>
    public int ActivitiesMobilePage => actOdds ? actMobileDetailPage : actCalendar ? actMobileCalendarPage : actMobileMissionPage;
    public Rect ActivitiesMobileBackPixels => ActPixels(actMobileBack);
    public Rect ActivitiesMobilePreviousPixels => ActPixels(actMobilePrevious);
    public Rect ActivitiesMobileNextPixels => ActPixels(actMobileNext);
    public Rect ActivitiesMobileOpenPixels => ActPixels(actMobileOpen);
    public Rect ActivitiesMobileGoldPixels => ActPixels(actMobileGold);
    public Rect ActivitiesMobileVipPixels => ActPixels(actMobileVip);
    public Rect ActivitiesMobilePrizePixels => ActPixels(actMobilePrize);
    public string ActivitiesMobileTitleText => actMobileTitleText;
    public string ActivitiesMobilePrizeText => actMobilePrizeText;
    public bool ActivitiesMobileGoldFallbackVisible => actMobileGoldFallbackShown;
    public Rect ActivitiesMobileChancesPixels => ActPixels(actMobileChances);
    public Rect ActivitiesMobileSheetPixels => ActPixels(actMobileSheet);
    public Rect ActivitiesMobileSheetClosePixels => ActPixels(actMobileSheetClose);
    public Rect ActivitiesMobileRewardPanelPixels => ActPixels(actMobileRewardPanel);
    public Rect ActivitiesMobileNextItemPixels => ActPixels(actMobileNextItem);
    public Rect ActivitiesMobileListPixels => ActPixels(actMobileList);
    public Rect ActivitiesMobileTrackPixels => ActPixels(actMobileTrack);
    public Rect ActivitiesMobileTrackFillPixels => ActPixels(actMobileTrackFill);
    public Rect ActivitiesMobileHeadingPixels => ActPixels(actMobileHeadingBounds);
    /// <summary>
    /// Allocates a new array on each read, holding the first three mission rects.
    /// </summary>
    public Rect[] ActivitiesMobileMissionPixels {
        get { var result = new Rect[3];
            for (int i = 0; i < 3; i++) result[i] = ActPixels(actMobileMissions[i]); return result; }
    }
    public bool ActivitiesMobileSheetVisible => actMobileActive && actMobileDetail && actOdds;
    /// <summary>
    /// Returns the mobile panel to its first pages with no detail open. A `actMobileCalendarSeen`
    /// of -1 matches no day.
    /// </summary>
    public void ResetActivitiesMobilePresentation() { actMobileDetail = false; actMobileMissionPage = actMobileCalendarPage = actMobileDetailPage = 0; actMobileCalendarSeen = -1; actMobileRewardShown = null; }
    /// <summary>
    /// Returns true only when it handled the back action. Otherwise the caller should handle back
    /// itself.
    /// </summary>
    public bool TryActivitiesMobileBack() {
        if (!actMobileActive) return false;
        // Closing the odds sheet comes before ending the reveal, so one back press undoes only the
        // top layer.
        if (actOdds) { actOdds = false; actMobileDetailPage = 0; ActConsume(); return true; }
        if (actReveal) { EndActReveal(); ActConsume(); return true; }
        return false;
    }
    /// <summary>
    /// Draws localized text at the largest size from `size` down to `UxPauseN` that fits the rect.
    /// It counts a QA clip when the text still overflows.
    /// </summary>
    void ActFittedText(Rect r, string value, int size, Color color, bool wrap = false, TextAnchor align = TextAnchor.MiddleLeft) {
        if (Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f) return;
        GUIStyle style = ActFitStyle();
        actMeasure.text = Loc.T(value); style.font = actReadingFont; style.fontStyle = FontStyle.Normal; style.alignment = align;
        style.wordWrap = wrap; style.clipping = TextClipping.Clip;
        // If nothing fits, the loop ends with `fitted` equal to `UxPauseN`, which is used
        // untested. If `size` is already at or below `UxPauseN`, `size` is used as given.
        int fitted = size;
        // Wrapped text is judged by height only. Single-line text must also fit the width less 2
        // px. The 0.1 px slack absorbs rounding in `CalcHeight`.
        for (; fitted > UxPauseN; fitted--) { style.fontSize = fitted; if ((wrap || style.CalcSize(actMeasure).x <= r.width - 2f) && style.CalcHeight(actMeasure, r.width) <= r.height + 0.1f) break; }
        style.fontSize = fitted;
        // A looser 0.6 px tolerance applies here, so only a real overflow at the final size counts
        // in `ActivitiesQaTextClips`.
        if (style.CalcHeight(actMeasure, r.width) > r.height + 0.6f || !wrap && style.CalcSize(actMeasure).x > r.width + 0.6f) ActivitiesQaTextClips++;
        style.normal.textColor = style.focused.textColor = style.active.textColor = style.hover.textColor = color;
        GUI.Label(r, actMeasure, style);
    }
    /// <summary>
    /// The style is copied from `actStyle` once, with padding and margin removed, and reused after
    /// that.
    /// </summary>
    GUIStyle ActFitStyle() {
        if (actFittedStyle == null) actFittedStyle = new GUIStyle(actStyle) { padding = new RectOffset(), margin = new RectOffset() };
        return actFittedStyle;
    }
    /// <summary>
    /// Bounds are stored before the Repaint check so that `ActivitiesMobileHeadingPixels` is
    /// correct in layout and input passes too.
    /// </summary>
    void ActMobileHeading(Rect r, string value, int size) {
        actMobileHeadingBounds = r;
        if (Event.current.type != EventType.Repaint) return;
        if (actMobileHeadingStyle == null) actMobileHeadingStyle = new GUIStyle(actDisplayStyle);
        GUIStyle style = actMobileHeadingStyle;
        string text = Loc.T(value);
        // When `ActDisplayCovers` rejects the text, the reading font is used in bold at 1.45×
        // size. For size 17 that gives round(24.65) = 25.
        bool displayFit = ActDisplayCovers(text);
        style.font = displayFit ? actDisplayFont : actReadingFont; style.fontSize = displayFit ? size : Mathf.RoundToInt(size * 1.45f); style.fontStyle = displayFit ? FontStyle.Normal : FontStyle.Bold;
        style.alignment = TextAnchor.MiddleLeft; style.wordWrap = false;
        actMeasure.text = text;
        while (style.fontSize > 12 && style.CalcSize(actMeasure).x > r.width - 6f) style.fontSize--;
        // Four shadow copies sit offset down and right by s px and s+1 px, dark for s = 4 and 3
        // and lighter for 2 and 1. A pale copy 1 px up comes next, and the ink layer is drawn last
        // so it stays on top.
        for (int s = 4; s > 0; s--) ActMobileHeadingLayer(new Rect(r.x + s, r.y + s + 1f, r.width, r.height), s > 2 ? Art.Hex("1e102e") : Art.Hex("9d6d7b"));
        ActMobileHeadingLayer(new Rect(r.x, r.y - 1f, r.width, r.height), Art.Hex("fff6db"));
        ActMobileHeadingLayer(r, ActInk);
    }
    /// <summary>
    /// Depends on the style and `actMeasure` text that `ActMobileHeading` has just set, so it is
    /// only valid when called from there.
    /// </summary>
    void ActMobileHeadingLayer(Rect r, Color color) {
        GUIStyle style = actMobileHeadingStyle;
        style.normal.textColor = style.focused.textColor = style.active.textColor = style.hover.textColor = color;
        GUI.Label(r, actMeasure, style);
    }
    /// <summary>
    /// Mobile button: its text is fitted inside 5 px vertical padding and 10 px (primary) or 7 px
    /// horizontal padding. A press counts only while the button is enabled and hovered.
    /// </summary>
    bool ActMobileButton(Rect r, string text, bool enabled, bool primary = false) {
        bool hover = enabled && r.Contains(mouse);
        ActivitiesArt.MobileButton(r, enabled, hover, primary);
        float padding = primary ? 10f : 7f;
        // Primary buttons start at 21 points. Buttons narrower than 115 px with text longer than
        // one character start at 16, and the rest at 18. Only primary buttons narrower than 180 px
        // wrap.
        ActFittedText(new Rect(r.x + padding, r.y + 5f, r.width - padding * 2f, r.height - 10f), text, primary ? 21 : r.width < 115f && text.Length > 1 ? 16 : 18,
            enabled ? ActInk : ActMuted,
            primary && r.width < 180f, TextAnchor.MiddleCenter);
        if (hover && clicked && clickButton == 0) { clicked = false; return true; }
        return false;
    }
    /// <summary>
    /// As with `ActTab`, a click on a locked tab is consumed but returns false.
    /// </summary>
    bool ActMobileTab(Rect r, string text, bool selected) {
        ActivitiesArt.Tab(r, selected);
        ActFittedText(new Rect(r.x + 6f, r.y + 6f, r.width - UxSdSep, r.height - UxSdSep), text, 21, selected ? ActInk : ActMuted, false, TextAnchor.MiddleCenter);
        if (clicked && clickButton == 0 && r.Contains(mouse)) { clicked = false; return !ActSelectionLocked; }
        return false;
    }
    /// <summary>
    /// Lays out the whole mobile panel each pass. It clears the recorded rects, draws the header
    /// and tabs, splits the body into a content area and a rail, draws the active tab's content and
    /// the detail rail, and then records QA results.
    /// </summary>
    void DrawActivitiesMobile(Player p) {
        actMobileActive = actMobileDetail = true; actCompact = true;
        // The layout is portrait below 560 px of width. The margin is 6 px when the view is
        // narrower than `UxSdH`, and 12 px otherwise.
        bool portrait = VW < 560f; float margin = VW < UxSdH ? 6f : 12f;
        float width = Mathf.Min(1000f, VW - margin * 2f);
        // At 1200×700 the width caps at 1000 and the landscape height is max(320, 490) = 490,
        // centred on screen.
        float height = portrait ? Mathf.Min(VH - margin * 2f, width * 1.96f)
            : Mathf.Min(VH - margin * 2f, Mathf.Max(320f, width * 0.49f));
        actPanel = new Rect(Mathf.Round((VW - width) * 0.5f), Mathf.Round((VH - height) * 0.5f), width, height);
        ActivitiesArt.Frame(actPanel);
        float pad = actPanel.x + 16f, top = actPanel.y + UxSdSep, contentWidth = actPanel.width - 32f;
        actClose = new Rect(actPanel.xMax - 60f, top, 44f, 44f);
        // Every interaction rect is reset here, so a control from the other tab or an earlier
        // layout cannot leak stale bounds into the pixel properties.
        actMobileBack = actMobilePrevious = actMobileNext = actMobileOpen = actPreview = actCompletedSummary = actClaim = default(Rect);
        actMobileGold = actMobileVip = actMobilePrize = actMobileChances = actMobileSheet = actMobileSheetClose = default(Rect);
        actMobileRewardPanel = actMobileList = actMobileTrack = actMobileNextItem = actMobileTrackFill = default(Rect);
        actMobileGoldFallbackShown = false;
        for (int i = 0; i < actCells.Length; i++) actCells[i] = default(Rect);
        for (int i = 0; i < actMobileMissions.Length; i++) actMobileMissions[i] = default(Rect);
        // The close button is disabled while the odds sheet is open.
        if (ActMobileButton(actClose, "X", !actOdds, false)) CloseActivities();
        ActivitiesArt.Crystal(new Rect(pad - 3f, top - 5f, 27f, 51f), ActViolet);
        float titleWidth = portrait ? contentWidth - 83f : Mathf.Min(205f, Mathf.Max(165f, contentWidth * 0.25f));
        ActMobileHeading(new Rect(pad + 27f, top + 7f, titleWidth - 27f, UxHdAccount), "ACTIVITIES", portrait ? 17 : 19);
        float tabX = portrait ? pad : pad + titleWidth + 9f, tabY = portrait ? top + MobileTouch : top;
        bool paired = battlePass.Available;
        float navWidth = portrait ? contentWidth : Mathf.Min(paired ? 438f : 320f,
            actClose.x - tabX - UxDeskReadPx);
        // With the battle pass, a 438 px bar gives three tabs of (438 − 12) / 3 = 142 px,
        // separated by 6 px gaps.
        int tabs = paired ? 3 : 2; float tabWidth = (navWidth - 6 * (tabs - 1)) / tabs;
        // The tab call runs before the `actOdds` check, so a press on it is consumed even while
        // the odds sheet blocks the switch.
        if (ActMobileTab(new Rect(tabX, tabY, tabWidth, 44f), "TODAY", !actCalendar)
            && !actOdds) {
            // The selection is the highest chest the points reach, clamped to 1 to 5. Sixty points
            // select chest 3, and no state gives 20 / 20 = 1.
            actCalendar = false; actMobileMissionPage = 0; actSelected = Mathf.Clamp((ActState?.points ?? 20) / 20, 1, 5); actReveal = false;
        }
        if (ActMobileTab(new Rect(tabX + tabWidth + 6f, tabY, tabWidth, 44f), "ATTENDANCE", actCalendar)
            && !actOdds) {
            actCalendar = true;
            // The selection is the next attendance day, or the presence count when that is 0 or
            // less, clamped to 1 to 28.
            actSelected = Mathf.Clamp(ActState != null ? (ActState.nextAttendance > 0 ? ActState.nextAttendance : ActState.presences) : 1, 1, 28);
            // Seven days fill a page, so day 15 opens page (15 − 1) / 7 = 2.
            actMobileCalendarPage = (actSelected - 1) / 7; actMobileCalendarSeen = actSelected; actReveal = false;
        }
        // The battle pass entry takes the third tab slot and is hidden while the sheet or reveal
        // is up.
        if (paired && !actOdds && !actReveal) BattlePassEntry(new Rect(tabX + (tabWidth + 6f) * 2f, tabY, tabWidth, 44f));
        float navHeight = portrait ? TouchJoystick26 : 48f;
        actBody = new Rect(pad, top + navHeight, contentWidth, actPanel.yMax - top - navHeight - 16f);
        bool compactLandscape = !portrait && (contentWidth < 700f || actBody.height < 250f);
        float gap = portrait ? 8f : 10f;
        float railWidth = portrait ? contentWidth : contentWidth * (compactLandscape ? 0.365f : 0.36f);
        Rect left, rail;
        // Portrait stacks the content above the rail. The content takes 46% of the body height,
        // clamped to 180–250 px for attendance or 220–270 px for today.
        if (portrait) {
            bool compactAttendance = actCalendar;
            float topHeight = compactAttendance ? Mathf.Clamp(actBody.height * 0.46f, 180f, 250f) : Mathf.Clamp(actBody.height*0.46f, 220f, 270f);
            left = new Rect(actBody.x, actBody.y, actBody.width, topHeight);
            rail = new Rect(actBody.x, left.yMax + gap, actBody.width, actBody.height - topHeight - gap);
        } else {
            // Landscape places the rail to the right at about 36% of the width.
            left = new Rect(actBody.x, actBody.y, contentWidth - railWidth - gap, actBody.height);
            rail = new Rect(left.xMax + gap, actBody.y, railWidth, actBody.height);
        }
        if (actCalendar) {
            DrawActivityMobileCalendar(left, portrait);
            // In landscape the calendar rail drops 50 px below the body's top.
            if (!portrait) { rail.y += 50; rail.height -= 50; }
        } else {
            float trackHeight = portrait ? 72f : Mathf.Clamp(actBody.height*0.25f, MobileTouch, 88f);
            // In landscape the track spans the full body width. The list and the rail then both
            // start below it.
            Rect trackRect = new Rect(left.x, left.y, portrait ? left.width : actBody.width, trackHeight);
            DrawActivityMobileTrack(trackRect); left.y += trackHeight + 7f; left.height -= trackHeight + 7f;
            if (!portrait) { rail.y = left.y; rail.height = left.height; }
            DrawActivityMobileToday(left);
        }
        // Recorded after content drawing has shrunk the list area, so the rects match what was
        // drawn.
        actMobileList = left; actMobileRewardPanel = rail;
        DrawActivityMobileDetail(p, rail);
        // `actClaim` was cleared at the start of this pass, so this holds whatever claim rect the
        // detail rail set, or an empty rect.
        actMobileOpen = actClaim;
        // QA counts one overlap failure when the body is under 60 px tall, the claim rect ends
        // within 5 px of the panel's bottom, or the close button sticks past the right edge.
        ActivitiesQaOverlapFailures = actBody.height >= 60f && actClaim.yMax <= actPanel.yMax - 5f && actClose.xMax <= actPanel.xMax ? 0 : 1;
        // Any mouse-down still pending after the panel has drawn is used up, so it does not reach
        // GUI code drawn later.
        if (Event.current.type == EventType.MouseDown) { clicked = false; Event.current.Use(); }
    }
    /// <summary>
    /// Draws previous and next buttons 105 px apart with the page count between them. The new page
    /// goes to `change`, and the pager stores nothing itself.
    /// </summary>
    void ActMobilePager(Rect footer, int page, int pages, Action<int> change, string section = null) {
        actMobilePrevious = new Rect(footer.x, footer.y, 44f, 44f);
        actMobileNext = new Rect(footer.x + 105f, footer.y, 44f, 44f);
        // Previous works only after page 0, and next only before the last page. The odds sheet
        // disables both.
        if (ActMobileButton(actMobilePrevious, "<", page > 0 && !actOdds, false)) change(page - 1);
        if (ActMobileButton(actMobileNext, ">", page + 1 < pages && !actOdds, false)) change(page + 1);
        if (!string.IsNullOrEmpty(section))
            ActFittedText(new Rect(footer.x + 45f, footer.y+2f,59f,UxPauseSessionTitle), section,15,ActMuted,
                false,TextAnchor.MiddleCenter);
        // With a section label the count moves down to 21 px under it. With 3 pages on page 0 it
        // reads "1 / 3".
        ActFittedText(new Rect(footer.x + 45f, footer.y + (string.IsNullOrEmpty(section) ? 8f : 21f),59f, string.IsNullOrEmpty(section) ? 28f : 21f), (page + 1) + " / " + pages, 21, ActInk,false,
            TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// Draws the daily points track with five chests at 20, 40, 60, 80 and 100 points, a progress
    /// meter between the chest centres, and a clickable cell for each chest.
    /// </summary>
    void DrawActivityMobileTrack(Rect r) {
        actMobileTrack = r;
        ActivitiesArt.Quest(r);
        // Points are capped at `TouchJoystick26`, and missing state counts as 0.
        int score = Mathf.Min(TouchJoystick26, ActState?.points ?? 0);
        bool portrait = VW < 560f; float leftWidth = portrait ? 8f : Mathf.Min(132f, r.width * 0.18f);
        // In portrait the chests sit below the score line. The five cells share the width left
        // after the label column and the side padding.
        float chestsTop = portrait ? VipGlyphSize07 : 0f, pitch = (r.width - leftWidth - (portrait ? 8f : 16f)) / 5f;
        float meterHeight=Mathf.Min(UxCdBar,r.height-chestsTop-25f);
        if (portrait)
            ActFittedText(new Rect(r.x + 11f, r.y + 1f, r.width - 22f, 23f), score + " / 100 " + Loc.T("points"), 21, ActViolet, false);
        else if (r.height < 60f)
            ActFittedText(new Rect(r.x + 11f, r.y+4f,leftWidth-13f,r.height-8f),score+" / 100",21,ActViolet,false);
        else {
            float numberHeight = Mathf.Min(34f, r.height * 0.42f), labelHeight = Mathf.Min(22f, r.height * 0.28f);
            float top = r.y + (r.height - numberHeight - labelHeight) * 0.5f;
            ActFittedText(new Rect(r.x + 11f, top, leftWidth - 13f, numberHeight), score + " / 100", 30, ActViolet, false);
            ActFittedText(new Rect(r.x + UxSdSep, top + numberHeight, leftWidth-14f, labelHeight), "points", 17, ActMuted, false);
        }
        // The meter runs from the first cell's centre to the fifth, which is four pitches long.
        Rect meter = new Rect(r.x + leftWidth + pitch * 0.5f, r.yMax - 29f, pitch * 4f, 7f);
        // 20 points is the meter's start and 100 its end, so 60 points fills (60 − 20) / 80 = 0.5,
        // reaching the third node.
        float progress = Mathf.Clamp01((score - 20) / 80f);
        ActivitiesArt.MobileProgress(meter, progress);
        actMobileTrackFill = new Rect(meter.x + 1f, meter.y + 2f, (meter.width - 2f) * progress, 3f);
        for (int i = 0; i < 5; i++) {
            Rect cell = new Rect(r.x + leftWidth + i * pitch, r.y + chestsTop + 1f, pitch, r.height - chestsTop - 1f);
            // A chest counts as done when its number appears in `dailyClaimed`.
            actCells[i] = cell; bool selected = actSelected == i + 1, done = Array.IndexOf(ActState?.dailyClaimed ?? Array.Empty<int>(), i+1) >= 0;
            // Approaching means the score is still below this chest's threshold.
            bool claimable = ActClaimableDaily(i + 1), approaching = score < (i + 1) * 20;
            Rect badge = new Rect(cell.x + 3f, cell.y, cell.width - 6f, meterHeight);
            float d = Mathf.Min(badge.height, badge.width - 8f);
            // The glow is drawn twice, and more strongly for the selected chest, to mark a chest
            // that can be claimed now.
            if (claimable) {
                Rect marker = new Rect(badge.center.x - d * 0.5f - 10f, badge.y - 6f, d + 20f, badge.height + UxSdSep);
                ActivitiesArt.Glow(marker, ActGold, 1f); ActivitiesArt.Glow(marker, ActGold, selected ? 0.8f : 0.55f);
            }
            if (selected) ActivitiesArt.Card(new Rect(badge.center.x - d * 0.5f, badge.y + 1f, d, badge.height), true, false);
            Texture glyph = ActStage().ChestIcon(i); Color col = GUI.color;
            // Done chests are dimmed. Unreached chests take a cooler tint. `GUI.color` is restored
            // right after the icon is drawn.
            if (done) GUI.color = new Color(col.r * 0.72f, col.g * 0.72f, col.b * 0.78f, col.a * 0.82f);
            else if (approaching) GUI.color = new Color(col.r * 0.62f, col.g * 0.64f, col.b * 0.78f, col.a * 0.9f);
            // Claimable chests bob up and down by 1.6 px on unscaled time unless `actReduced` is
            // set.
            Rect artwork = claimable && !actReduced
                ? new Rect(badge.x, badge.y+Mathf.Sin(Time.unscaledTime*3.2f)*1.6f, badge.width, badge.height)
                : badge;
            if (glyph) GUI.DrawTexture(artwork, glyph, ScaleMode.ScaleToFit, true);
            GUI.color = col;
            if (done) ActivitiesArt.Tick(new Rect(badge.center.x - 10f, badge.yMax - 16f, 20f, 20f));
            // A node counts as reached once the score meets its threshold.
            ActivitiesArt.MobileTrackNode(new Vector2(cell.center.x, meter.center.y), score >= (i + 1) * 20, selected);
            ActFittedText(new Rect(cell.x, r.yMax - 21f, cell.width, 21f), ((i + 1) * 20).ToString(), 19, selected ? ActViolet : ActInk, false, TextAnchor.MiddleCenter);
            // Any chest cell opens its chest on a left click, whether or not it is claimable,
            // except while the odds sheet is open.
            if (clicked && clickButton == 0 && cell.Contains(mouse) && !actOdds)
                OpenTodayActivityChest(i + 1);
        }
    }
}
}
