/*
 * Draws several HUD surfaces: helpers for a class selection screen (scaled text, dividers, a pixel
 * flame, a custom scroll skin), a VIP-only damage breakdown panel, and a touch contracts tab with
 * a sliding drawer. The contracts part carries the most state. RefreshMobileContracts29 checks
 * that the context allows the tab, collects the pixel rects of the touch buttons, stick and HUD
 * widgets as obstacles, and rebuilds MobileContractsLayout29 when those inputs change. Touch
 * contacts and IMGUI mouse events can both toggle the drawer, and contractsTouchGuiFrame29 blocks
 * the mouse path for the frame after a touch. Opening and closing ease over 0.14 seconds of
 * unscaled time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public partial class Hud : MonoBehaviour {
        /// <summary>
        /// Releases an active rotation drag if the window loses focus, if more than two frames pass
        /// since class03LastFrame was last stamped, if a seat prompt, update, csBusy or a released
        /// pointer takes over.
        /// </summary>
        void Class03TickInput() {
            if (class03Rotating && (!Application.isFocused || Time.frameCount - class03LastFrame > 2 ||
                                     Online.SeatAsking || AppUpdate.Available || csBusy ||
                                     !GameInput.UiPointerHeld)) {
                Class03ReleaseRotation();
            }
        }
        /// <summary>
        /// Releasing here keeps a drag from resuming when the component is re-enabled.
        /// </summary>
        void OnDisable() {
            Class03ReleaseRotation();
        }
        /// <summary>
        /// The skin clone is flagged HideAndDontSave, so scene unloads do not free it and it has to
        /// be destroyed by hand.
        /// </summary>
        void OnDestroy() {
            Class03ReleaseRotation();
            if (class03ScrollSkin) {
                Destroy(class03ScrollSkin);
            }
        }
        /// <summary>
        /// Clones GUI.skin once and caches the clone, so the scrollbar changes never touch the
        /// shared skin. The track is 10 wide with a 7 left margin. The arrow buttons get
        /// fixedHeight 0, which leaves only the track and thumb.
        /// </summary>
        GUISkin Class03ScrollSkin() {
            if (class03ScrollSkin) return class03ScrollSkin;
            class03ScrollSkin = Instantiate(GUI.skin);
            class03ScrollSkin.name = "Class selection 03 scroll skin";
            class03ScrollSkin.hideFlags = HideFlags.HideAndDontSave;
            GUIStyle track = new GUIStyle(GUI.skin.verticalScrollbar) {
                fixedWidth = 10, margin = new RectOffset(7, 0, 0, 0), padding = new RectOffset(), border = new RectOffset(4, 4, 4, 4)
            };
            track.normal.background = ClassSelectionArt03.ScrollTrack;
            GUIStyle thumb = new GUIStyle(GUI.skin.verticalScrollbarThumb) {
                fixedWidth = 10, border = new RectOffset(4, 4, 4, 4), padding = new RectOffset()
            };
            thumb.normal.background = thumb.hover.background = thumb.active.background = ClassSelectionArt03.ScrollThumb;
            class03ScrollSkin.verticalScrollbar = track;
            class03ScrollSkin.verticalScrollbarThumb = thumb;
            class03ScrollSkin.verticalScrollbarUpButton = new GUIStyle { fixedHeight = 0 };
            class03ScrollSkin.verticalScrollbarDownButton = new GUIStyle { fixedHeight = 0 };
            return class03ScrollSkin;
        }
        /// <summary>
        /// Applies class03DrawOffset in layout units first, then scales and shifts into the safe
        /// frame. Example: r.x 10, offset x 5, scale 2, safe.x 30 gives 30 + 15 * 2 = 60.
        /// </summary>
        Rect Class03Physical(Rect r) {
            r.position += class03DrawOffset;
            return new Rect(class03Safe.x + r.x * class03Scale, class03Safe.y + r.y * class03Scale, r.width * class03Scale,
                r.height * class03Scale);
        }
        /// <summary>
        /// Both styles are built once and then changed by every caller on each draw, so callers
        /// must set every property they depend on. The heading style copies the text style only at
        /// creation.
        /// </summary>
        GUIStyle Class03Style(bool heading) {
            if (class03TextStyle == null) {
                class03TextStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Normal, padding = new RectOffset(),
                    margin = new RectOffset(), richText = false, clipping = TextClipping.Clip };
            }
            if (class03HeadingStyle == null) class03HeadingStyle = new GUIStyle(class03TextStyle) {
                font = ClassSelectionArt03.HeadingFont, fontStyle = FontStyle.Normal
            };
            return heading ? class03HeadingStyle : class03TextStyle;
        }
        /// <summary>
        /// Uses the shared text style and leaves wordWrap true on it. Class03Text resets wrap on
        /// every call. Width is clamped to at least 1 and the height is rounded up.
        /// </summary>
        float Class03Measure(string text, float size, float width) {
            GUIStyle s = Class03Style(false);
            s.fontSize = Mathf.RoundToInt(size);
            s.wordWrap = true;
            s.fontStyle = FontStyle.Normal;
            return Mathf.Ceil(s.CalcHeight(new GUIContent(Loc.T(text)), Mathf.Max(1f, width)));
        }
        /// <summary>
        /// Text is localized before drawing. Unwrapped text that is too wide shrinks toward a
        /// minimum size instead of being clipped early.
        /// </summary>
        void Class03Text(Rect r, string text, float size, Color color, bool heading = false,
            TextAnchor align = TextAnchor.UpperLeft, bool wrap = false, bool tinyBadge = false, bool bold = false) {
            string localized = Loc.T(text);
            GUIStyle s = Class03Style(heading);
            s.alignment = align;
            s.wordWrap = wrap;
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = color;
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = color;
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            s.fontSize = Mathf.RoundToInt(size);
            GUIContent content = new GUIContent(localized);
            // The floor is 10 in compact mode and 67 percent of the requested size otherwise. When
            // compact and size is below 10, this raises the font above the request.
            float minimum = class03Compact ? 10f : size * 0.67f;
            s.fontSize = Mathf.Max(Mathf.CeilToInt(minimum), s.fontSize);
            if (!wrap) {
                float width = s.CalcSize(content).x;
                // Scales the font by the overflow ratio. Example: size 20 measuring 300 wide in a
                // 200 rect gives floor(20 * 200 / 300) = 13, which is raised to the floor
                // ceil(13.4) = 14.
                if (width > r.width) s.fontSize = Mathf.Max(Mathf.CeilToInt(minimum),
                    Mathf.FloorToInt(size * r.width / width));
            }
            GUI.Label(r, content, s);
        }
        /// <summary>
        /// Draws a one-pixel line, then a block centered on it, then the crystal. Because of that
        /// order the crystal sits on top of the block that breaks the line.
        /// </summary>
        void Class03Divider(Rect r) {
            Rect(new Rect(r.x, r.y + 1, r.width, 1), Art.Hex("9e825e"));
            Rect(new Rect(r.center.x - 14, r.y - 4, 28, 10), Art.Hex("f3e4c8"));
            ClassSelectionArt03.DrawCrystal(new Rect(r.center.x - 6, r.y - 7, UxSdSep, 16), 1f);
        }
        void Class03Record(int selected, int hover) {
        }
        /// <summary>
        /// Returns the fractional part toward negative infinity, so -1.25 gives 0.75.
        /// </summary>
        static float Frac03(float v) {
            return v - Mathf.Floor(v);
        }
        /// <summary>
        /// Rounds the position to whole pixels so the squares stay on a crisp grid.
        /// </summary>
        void Px03(float x, float y, float s, Color c) {
            VR(new Rect(Mathf.Round(x), Mathf.Round(y), s, s), c);
        }
        /// <summary>
        /// The frame cycles 0, 1, 2 at eight steps per second. Each row is pattern[row] cells wide
        /// and centered on x. Row 1 gains a cell on frame 1.
        /// </summary>
        void SoulFlame03(float x, float y, float s, Color c, float t) {
            int frame = Mathf.FloorToInt(t * 8) % 3;
            int[] pattern = { 1, 2, 3, 4, 4, 3, 2 };
            for (int row = 0; row < pattern.Length; row++) {
                int cells = pattern[row] + (row == 1 && frame == 1 ? 1 : 0);
                // The top three rows sway by -s/2, 0 or +s/2 depending on the frame. Lower rows
                // stay fixed.
                float drift = row < 3 ? (frame - 1) * s * 0.5f : 0f;
                Color rowColor = c;
                // Alpha rises 0.05 per row, from 0.55 at the tip to 0.85 at row 6.
                rowColor.a = 0.55f + row * 0.05f;
                VR(new Rect(Mathf.Round(x - cells * s / 2 + drift), Mathf.Round(y + row * s), cells * s, s), rowColor);
                // Rows from 3 down that are wider than one cell get a white core cell that drifts
                // at half the row's sway.
                if (row >= 3 && cells > 1) VR(new Rect(Mathf.Round(x - s / 2 + drift * 0.5f), Mathf.Round(y + row * s), s, s),
                    new Color(1, 1, 1, 0.8f));
            }
        }
        // ---- combat meter ----
        void DrawCombatPanel(Player p, Rect r) {
            Color gold = Art.Hex("ffd34a"), dim = Art.Hex("a09880"), purple = Art.Hex("c3a6ff"), cream = Art.Hex("e8e0d0");
            float top = r.y + 72;
            // Without VIP only the pitch and a button are drawn, and the method returns before
            // reading CombatLog.
            if (!Entitlements.Vip) {
                // wordWrap is switched on the shared style only for this text and then restored.
                style.wordWrap = true;
                Text(new Rect(r.x + 40, top + 20, r.width - 80, 60),
                    "Your damage, taken apart: by skill, by element, by kind of target, with crit rate and damage over time. " +
                    "A VIP comfort - it shows numbers, it never changes them.", 16, cream, TextAnchor.UpperCenter, true);
                style.wordWrap = false;
                Rect go = new Rect(r.center.x - 110, top + 100, 220, 44);
                if (Button(go, "SEE VIP", 15, true)) OpenVip(1);
                return;
            }
            // A negative Started means no fight has been logged, so length stays 0 and avg DPS is
            // left out. Otherwise length is at least one second, so 500 damage in 0.2 s reads as
            // 500 avg DPS.
            float length = CombatLog.Started >= 0 ? Mathf.Max(1f, Time.time - CombatLog.Started) : 0f;
            string headline = Mathf.RoundToInt(CombatLog.Total).ToString("N0") + " damage";
            PixelFont.Draw(r.x + UxHdAccount, top, headline.ToUpperInvariant(), 2.4f, gold, false, true, true);
            // Crit and over-time percentages fall back to 0 when there are no hits or no total,
            // which avoids dividing by zero.
            string stats = (length > 0 ? "avg DPS " + Mathf.RoundToInt(CombatLog.Total / length) + "   " : "") +
                           "peak DPS " + Mathf.RoundToInt(Session.peakDps) + "   crits " +
                           (CombatLog.Hits > 0 ? Mathf.RoundToInt(100f * CombatLog.Crits / CombatLog.Hits) : 0) + "%   over time " +
                           (CombatLog.Total > 0 ? Mathf.RoundToInt(100f * CombatLog.DotDmg / CombatLog.Total) : 0) + "%";
            Text(new Rect(r.x + UxHdAccount, top + MobileTrackDivider, r.width - 200, 22), stats, 14, dim, TextAnchor.UpperLeft, true);
            Rect reset = new Rect(r.xMax - UxDhudWing, top - 4, UxSdTextMin, 32);
            if (Button(reset, "RESET", 13, true)) CombatLog.Reset();
            // The reset button is already drawn above, so it still shows while this placeholder
            // replaces the columns.
            if (CombatLog.Hits == 0) {
                Text(new Rect(r.x, top + UxSdTextMin, r.width, UxHdAccount), "Hit something - the numbers fill in as you fight.", 16, dim, TextAnchor.MiddleCenter, true);
                return;
            }
            // Three columns split the width left after 100 pixels of margins and gaps. Example: a
            // width of 700 gives 200 each.
            float columnWidth = (r.width - 60 - 40) / 3f;
            float y0 = top + 66;
            Column(new Rect(r.x + UxHdAccount, y0, columnWidth, r.yMax - y0 - 20), "BY SKILL", CombatLog.Sorted(CombatLog.Skills), purple);
            Column(new Rect(r.x + UxHdAccount + columnWidth + 20, y0, columnWidth, r.yMax - y0 - 20), "BY ELEMENT", CombatLog.Sorted(CombatLog.Elements), Art.Hex("6ad8ff"));
            Column(new Rect(r.x + UxHdAccount + (columnWidth + 20) * 2, y0, columnWidth, r.yMax - y0 - 20), "BY TARGET", CombatLog.Sorted(CombatLog.Targets), Art.Hex("ff9a6a"));
        }
        /// <summary>
        /// Expects lines sorted with the largest damage first, because bar lengths are relative to
        /// lines[0]. The percentage text is relative to CombatLog.Total instead.
        /// </summary>
        void Column(Rect c, string title, List<CombatLog.Line> lines, Color accent) {
            Rect(c, new Color(0.05f, 0.045f, 0.08f, 1));
            Frame(c, new Color(accent.r, accent.g, accent.b, 0.35f), 1);
            PixelFont.Draw(c.x + 14, c.y + UxSdSep, title, 1.8f, accent, false, true, true);
            // The floor of 1 keeps the bar ratio finite when the top entry has zero damage.
            float topDamage = lines.Count > 0 ? Mathf.Max(1f, lines[0].dmg) : 1f;
            float rowY = c.y + 40;
            // Each entry takes 46 pixels below a 50-pixel header, and entries that do not fit are
            // dropped. Example: height 300 gives floor(250 / 46) = 5 rows.
            int rows = Mathf.Min(lines.Count, Mathf.FloorToInt((c.height - 50) / 46));
            for (int i = 0; i < rows; i++) {
                CombatLog.Line line = lines[i];
                float share = CombatLog.Total > 0 ? line.dmg / CombatLog.Total : 0;
                // The key is 90 pixels narrower than the row so it does not run under the
                // right-aligned percentage drawn on the same line.
                Text(new Rect(c.x + 14, rowY, c.width - 90, 20), line.key, 14, Art.Hex("e8e0d0"), TextAnchor.UpperLeft, true);
                Text(new Rect(c.x + 14, rowY, c.width - 28, 20), Mathf.RoundToInt(share * 100) + "%", 14, Art.Hex("ffd34a"), TextAnchor.MiddleRight, true);
                Rect bar = new Rect(c.x + 14, rowY + 22, c.width - 28, 6);
                Rect(bar, new Color(0, 0, 0, 0.6f));
                Rect(new Rect(bar.x, bar.y, bar.width * (line.dmg / topDamage), bar.height), accent);
                Text(new Rect(c.x + 14, rowY + 28, c.width - 28, 16),
                    Mathf.RoundToInt(line.dmg).ToString("N0") + "  -  " + line.hits + " hits, " +
                    (line.hits > 0 ? Mathf.RoundToInt(100f * line.crits / line.hits) : 0) + "% crit", UxPauseN, Art.Hex("8a8070"),
                    TextAnchor.UpperLeft, true);
                rowY += 46;
            }
        }
        /// <summary>
        /// A cached tri-state: negative means not yet read, then 1 or 0. The value is set to 1
        /// before reading, so a throwing PlayerPrefs leaves contracts enabled.
        /// </summary>
        public static bool MobileContractsEnabled29 {
            get {
                if (contractsEnabled29 < 0) {
                    contractsEnabled29 = 1;
                    try {
                        contractsEnabled29 = PlayerPrefs.GetInt(ContractsPreference29, 1) != 0 ? 1 : 0;
                    } catch {
                        // Storage can be unavailable at shutdown/headless boot; keep the safe default.
                    }
                }
                return contractsEnabled29 == 1;
            }
            // The live value changes even if saving fails. Clearing contractsLayoutFrame29 forces
            // the next refresh to lay out again, and disabling closes the drawer with no
            // animation.
            set {
                contractsEnabled29 = value ? 1 : 0;
                try {
                    PlayerPrefs.SetInt(ContractsPreference29, contractsEnabled29);
                    PlayerPrefs.Save();
                } catch {
                    // Keep the live choice even when the platform cannot persist it.
                }
                if (I) {
                    I.contractsLayoutFrame29 = -1;
                    if (!value) I.CloseMobileContracts29(true);
                }
            }
        }

        /// <summary>
        /// Refreshes first so the returned layout matches the current frame's context and
        /// obstacles.
        /// </summary>
        public MobileContractsLayout29 MobileContractsLayoutForQa29 {
            get {
                RefreshMobileContracts29();
                return contractsLayout29;
            }
        }

        public bool MobileContractsExpandedForQa29 { get { return contractsOpen29; } }
        public Rect MobileContractsPreferencePixelsForQa29 { get { return contractsPreferencePixels29; } }
        public bool MobileContractsTextFitsForQa29 { get { return contractsTextFits29; } }
        /// <summary>
        /// The drawer rect is returned only while the open animation is above zero. A closed drawer
        /// reports an empty rect.
        /// </summary>
        public Rect MobileContractsDrawerPixels29 {
            get {
                RefreshMobileContracts29();
                return contractsLayout29.Valid && ContractsMotion29() > 0f ? contractsLayout29.Drawer : default(Rect);
            }
        }
        public Rect MobileContractsTabPixels29 {
            get { RefreshMobileContracts29(); return contractsLayout29.Valid ? contractsLayout29.Tab : default(Rect); }
        }

        /// <summary>
        /// Every listed condition must hold. When any one fails, RefreshMobileContracts29 closes
        /// the drawer immediately and drops the layout.
        /// </summary>
        bool MobileContractsContext29() {
            Player p = Player.I;
            return TouchControls.Active && MobileContractsEnabled29 && Show12(HudPart12.Missions) && !JourneyFocus &&
                p && !p.dead && Game.Quests.Count > 0 && !QaClean && !StudioIntro21.BlocksInput && !Game.ChoosingClass &&
                !Game.Traveling && !Game.Paused && !Game.PendingMigration && !TouchLayout26.Editing &&
                !PauseInputBlocking && !PauseMenuVisible && !SellModal && !invOpen && !mapOpen && !talentsOpen && !featsOpen &&
                !elementalsOpen && !discordOpen && !lbOpen && !helpOpen && !notesOpen && !chatOpen && !mobileChatSheet &&
                !settingsOpen && !vipOpen && !protOpen && !devOpen && !NpcModalVisible && !Boons.Choosing &&
                !SocialMenuVisible && !ActivitiesInputBlocking && !VipNewsInputBlocking && !Aw24Visible &&
                !StreamEntryInputBlocking && !streamTotemDetails && !EmailLinkInputActive08 && !Online.HeroExitActive &&
                !Online.SeatLost && !AppUpdate.Required;
        }
        /// <summary>
        /// Clearing touch contacts marks the next frame so that the mouse events generated by the
        /// same touch are not treated as a second click.
        /// </summary>
        void CloseMobileContracts29(bool immediate) {
            if (contractsContacts29.Count > 0) {
                contractsContacts29.Clear();
                contractsTouchGuiFrame29 = Time.frameCount + 1;
            }
            contractsGuiToggle29 = false;
            if (contractsOpen29) {
                // Starts the close from the current animation value, so closing during an opening
                // animation reverses smoothly instead of jumping.
                contractsMotionFrom29 = ContractsMotion29();
                contractsMotionAt29 = Time.unscaledTime;
                contractsOpen29 = false;
            }
            // An immediate close zeroes the motion and discards the layout, so the next refresh
            // rebuilds it from scratch.
            if (immediate) {
                contractsMotion29 = contractsMotionFrom29 = 0f;
                contractsLayout29 = default(MobileContractsLayout29);
                contractsLayoutFrame29 = -1;
            }
        }
        /// <summary>
        /// Does nothing without a valid layout, so the drawer cannot open where nothing was placed.
        /// </summary>
        void ToggleMobileContracts29() {
            RefreshMobileContracts29();
            if (!contractsLayout29.Valid) return;
            if (contractsOpen29) {
                CloseMobileContracts29(false);
                Sfx.Play("ui", 0.25f, 0.08f);
                return;
            }
            contractsMotionFrom29 = ContractsMotion29();
            contractsMotionAt29 = Time.unscaledTime;
            // contractsOpen29 is false at this point, so this opens the drawer, easing from the
            // current motion value.
            contractsOpen29 = !contractsOpen29;
            Sfx.Play("ui", 0.25f, 0.08f);
        }
        /// <summary>
        /// Smoothstep over 0.14 s. Example: 0.035 s after a toggle from 0, p = 0.25 and eases to
        /// 0.25² * 2.5 ≈ 0.156. Calling this also stores the result in contractsMotion29.
        /// </summary>
        float ContractsMotion29() {
            float p = Mathf.Clamp01((Time.unscaledTime - contractsMotionAt29) / 0.14f);
            p = p * p * (3f - 2f * p);
            contractsMotion29 = Mathf.Lerp(contractsMotionFrom29, contractsOpen29 ? 1f : 0f, p);
            return contractsMotion29;
        }
        // Keyboard Escape returns true after closing an open board, consuming that same key.
        bool TickMobileContracts29() {
            // The refresh runs every tick, so a context change closes the drawer even without
            // input.
            RefreshMobileContracts29();
            if (contractsOpen29 && MobileContractsContext29() && GameInput.Down(GameInput.K.Esc)) {
                CloseMobileContracts29(false);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Empty rects are skipped, so hidden widgets that return default(Rect) add no obstacle.
        /// </summary>
        void ContractsAvoid29(Rect physical) {
            if (physical.width > 0 && physical.height > 0) contractsObstacles29.Add(physical);
        }
        // Pure read of the existing group panel's own frame, without its paint,
        // previous-frame cache, or live GUI measurement. A missing, hidden, or
        // unavailable panel yields an empty rect and is correctly ignored.
        Rect ContractsPartyObstacle29(Rect safe, float worldScale) {
            // No party obstacle while social is hidden, unavailable or input is blocked.
            if (!Show12(HudPart12.Social) || !CoreSocial.Ready || !CoreSocial.Available || BlockingInput) return default(Rect);
            Rect island = default(Rect);
            // Rebuilds the region map frame in layout units, because the party panel sits directly
            // below it.
            if (Show12(HudPart12.RegionMap)) {
                bool vertical = RegionHudPortrait;
                // Portrait fits the map to the safe width, while landscape uses the world scale.
                float mapScale = vertical ? Mathf.Max(170f, safe.width - 16f) / VipPlanDesktopHeight : worldScale;
                float ratio = Mathf.Max(1f, RegionHudArt.FrameAspect);
                float mapSide = Mathf.Min(vertical ? 504f : 420f, safe.width / mapScale - 32f);
                // In landscape, capping the side at 125.5 * ratio keeps the map at most 125.5
                // units tall.
                if (!vertical) mapSide = Mathf.Min(mapSide, 125.5f * ratio);
                float mapInset = vertical ? 8f / mapScale : 16f;
                island = new Rect(mapInset, mapInset, mapSide, mapSide / ratio);
                // In landscape the map's left edge follows the notice spacing, and moves right of
                // the display cutout when it would overlap on side 2.
                if (Screen.width > Screen.height) {
                    float noticeScale = NoticeDensity19;
                    float noticeInset = Mathf.Max(3f, Mathf.Round(4f * noticeScale));
                    bool noticeSpace = MobileNoticeSideSpace23;
                    float noticeGap = noticeSpace ? 8f * Mathf.Max(noticeScale, SafeFrame.Pt) : noticeInset;
                    float familyX = Mathf.Ceil((noticeSpace ? 0f : safe.xMin) + noticeGap);
                    Rect mapNow = new Rect(familyX, safe.y + island.y * mapScale,
                        island.width * mapScale, island.height * mapScale);
                    if (noticeSpace && SafeFrame.Side == 2 &&
                        mapNow.Overlaps(MobileNoticeCutout23(noticeInset))) {
                        familyX = Mathf.Ceil(SafeFrame.Island.xMax + noticeInset);
                    }
                    // Converts the adjusted pixel x back to layout units, so the seam below uses
                    // the same space as island.y.
                    island.x = (familyX - safe.x) / mapScale;
                }
            }
            float groupScale = Mathf.Max(1f, PauseDisplayMetrics.PixelRatio);
            float seam = safe.x + island.x * worldScale;
            float contentWidth = Mathf.Max(44f, (safe.width - island.x * worldScale) / groupScale - 8f);
            // The panel starts 6 scaled pixels below the map. It is 220 wide with a party and 118
            // without, capped by the room left, and 44 tall, all times groupScale.
            return new Rect(seam, safe.y + island.yMax * worldScale + 6f * groupScale,
                Mathf.Min(CoreSocial.HasParty ? 220f : 118f, contentWidth) * groupScale,
                44f * groupScale);
        }
        void RefreshMobileContracts29() {
            // A failed context drops the layout right away, so stale rects never capture touches.
            if (!MobileContractsContext29()) { CloseMobileContracts29(true); return; }
            // A different player resets the drawer so it does not stay open for the new owner.
            if (contractsOwner29 != Player.I) { CloseMobileContracts29(true); contractsOwner29 = Player.I; }
            Rect safe = SafeFrame.Frame;
            float pixelsPerPixel = PauseDisplayMetrics.PixelRatio;
            // Touch layout coordinates assume a 720-unit-tall safe frame.
            float worldScale = safe.height / 720f;
            Rect ergonomic = TouchControls.LayoutBounds26;
            // Converts the touch layout bounds into pixels. This is the region the layout may use.
            Rect boundary = new Rect(safe.position + ergonomic.position * worldScale, ergonomic.size * worldScale);
            // Obstacles are rebuilt on each call, so a hidden widget stops blocking placement at
            // once.
            contractsObstacles29.Clear();
            foreach (TouchControls.Btn b in TouchControls.Buttons) {
                if (!TouchControls.WorldVisibleForHud29(b)) continue;
                // Each visible button is padded by 14 units around its radius. Example: r 40 at
                // worldScale 1.5 gives an 81-pixel half-size, a 162-pixel square.
                float margin = (b.r + 14f) * worldScale;
                Vector2 center = safe.position + b.c * worldScale;
                ContractsAvoid29(new Rect(center - Vector2.one * margin, Vector2.one * margin * 2f));
            }
            // The stick is avoided where it currently sits while active, and at its home position
            // otherwise.
            Vector2 stickCenter = safe.position + (TouchControls.StickOn ? TouchControls.StickOrigin : TouchControls.StickHome) * worldScale;
            float stickMargin = (TouchControls.StickR + 14f) * worldScale;
            ContractsAvoid29(new Rect(stickCenter - Vector2.one * stickMargin, Vector2.one * stickMargin * 2f));
            // A party panel already moved for the email flow takes priority over the computed
            // frame.
            ContractsAvoid29(socialPartyMovedForEmail06.width > 0f ? socialPartyMovedForEmail06 : ContractsPartyObstacle29(safe, worldScale));
            // The right-side HUD uses a 2160-unit height in portrait and 720 in landscape.
            float hudScale = safe.height / (RegionHudPortrait ? 2160f : 720f);
            float mapOffset = RegionHudMinimapOffset;
            float hudRight = safe.xMax - (318f + TouchControls.StreamHudSideInset) * hudScale;
            float socialTop = safe.y + (UxPauseSessionTitle + mapOffset) * hudScale;
            // phoneChipLeft is pulled left by each right-side widget. It ends at the leftmost
            // edge, and the layout source is placed from it.
            float phoneChipLeft = safe.xMax - 256f * hudScale;
            if (Show12(HudPart12.RegionMap)) ContractsAvoid29(new Rect(phoneChipLeft, safe.y + (5f + mapOffset) * hudScale,
                Screen.width - phoneChipLeft, 326f * hudScale));
            if (Show12(HudPart12.Social)) {
                float hudFrame = 50f * hudScale;
                ContractsAvoid29(new Rect(hudRight - 60f * hudScale, socialTop, hudFrame, hudFrame));
                ContractsAvoid29(new Rect(hudRight, socialTop, hudFrame, hudFrame));
                ContractsAvoid29(new Rect(hudRight - 3f * hudScale,
                    socialTop + 57f * hudScale, UxCdBar * hudScale, UxCdBar * hudScale));
                phoneChipLeft = Mathf.Min(phoneChipLeft, hudRight - 60f * hudScale);
                if (StreamEntryLive01) {
                    float topMargin = (138f + mapOffset) * hudScale;
                    Vector2 totemSize = StreamTotemArt.FitSize(hudScale, safe.height, topMargin, true);
                    Rect totemFrame = new Rect(safe.xMax - (266f + TouchControls.StreamHudSideInset) * hudScale -
                        totemSize.x, safe.y + topMargin, totemSize.x, totemSize.y);
                    ContractsAvoid29(totemFrame);
                    phoneChipLeft = Mathf.Min(phoneChipLeft, totemFrame.xMin);
                } else {
                    float gemSide = Mathf.Max(50f * hudScale, 44f * pixelsPerPixel);
                    Rect gemButton = new Rect(hudRight + 50f * hudScale - gemSide,
                        safe.y + (138f + mapOffset) * hudScale, gemSide, gemSide);
                    ContractsAvoid29(gemButton);
                    phoneChipLeft = Mathf.Min(phoneChipLeft, gemButton.xMin);
                }
            }
            float emailSide = Mathf.Max(50f * hudScale, 44f * pixelsPerPixel);
            Vector2 emailCenter = new Vector2(hudRight - 35f * hudScale, socialTop + 85f * hudScale);
            Rect emailResendFrame = new Rect(emailCenter - Vector2.one * emailSide * 0.5f, Vector2.one * emailSide);
            ContractsAvoid29(emailResendFrame);
            phoneChipLeft = Mathf.Min(phoneChipLeft, emailResendFrame.xMin);
            // The notice stack is avoided only when the email notice would actually show.
            if (Show12(HudPart12.Notices) && Online.SignedIn && Online.Account != null && !Online.Protected && Online.Config.email &&
                !EmailProtectionCovered08 && !SocialInviteNoticeVisible07 &&
                !NoticeCine10 && !NoticeUrgent10) {
                float noticeScale = NoticeDensity19;
                float noticeHitScale = NoticeHitDensity19;
                float ratio = Mathf.Max(1f, RegionHudArt.FrameAspect);
                float mapFrame = RegionHudPortrait ? (safe.width - 16f) / ratio :
                    Mathf.Min(420f, 125.5f * ratio) * hudScale / ratio;
                float stackTop = safe.y + (RegionHudPortrait ? 8f : 16f * hudScale) + mapFrame + 2f * noticeScale;
                float maximumWidth = safe.x + 230f * noticeScale;
                // With the cutout on side 2 overlapping the stack vertically, the blocked width
                // extends past the cutout.
                if (SafeFrame.Side == 2 && stackTop < SafeFrame.Island.yMax &&
                    stackTop + 44f * noticeHitScale > SafeFrame.Island.yMin)
                    maximumWidth = Mathf.Max(maximumWidth,
                        SafeFrame.Island.xMax + 4f * noticeScale + 230f * noticeScale);
                ContractsAvoid29(new Rect(0f, stackTop, maximumWidth,
                    44f * Mathf.Max(noticeHitScale, noticeScale) + 6f * noticeScale));
            }
            // The layout source sits 50 pixels left of the right-side widgets. It is no higher
            // than 8 pixels inside the boundary and no higher than 112 scaled units below the
            // social row.
            Vector2 source = new Vector2(phoneChipLeft - 50f * pixelsPerPixel,
                Mathf.Max(boundary.y + 8f * pixelsPerPixel, socialTop + 112f * hudScale));
            // The hash covers the boundary, pixel ratio, source and each obstacle in order. The
            // layout is skipped only when it was already built this frame with the same hash.
            int hash = boundary.GetHashCode() * 397 ^ pixelsPerPixel.GetHashCode() ^ source.GetHashCode();
            foreach (Rect item in contractsObstacles29) hash = hash * 31 + item.GetHashCode();
            if (contractsLayoutFrame29 == Time.frameCount && contractsLayoutHash29 == hash) return;

            MobileContractsLayout29 next = MobileContractsLayout29.Calculate(boundary, pixelsPerPixel, source, contractsObstacles29);
            // An invalid layout, or a drawer that moved, closes immediately so the drawer never
            // slides from a stale position.
            if (!next.Valid || (contractsLayout29.Valid && contractsLayout29.Drawer != next.Drawer)) CloseMobileContracts29(true);
            contractsLayout29 = next;
            contractsLayoutFrame29 = Time.frameCount;
            contractsLayoutHash29 = hash;
        }
        /// <summary>
        /// The tab always counts. The drawer counts only while open or still animating closed.
        /// </summary>
        bool ContractsContains29(Vector2 point) {
            RefreshMobileContracts29();
            return contractsLayout29.Valid && (contractsLayout29.Tab.Contains(point) ||
                ((contractsOpen29 || ContractsMotion29() > 0f) && contractsLayout29.Drawer.Contains(point)));
        }
        /// <summary>
        /// Expects a top-left pixel position, like GUI coordinates.
        /// </summary>
        public static bool MobileContractsOwnsPointer29(Vector2 topLeftPixels) {
            return I && I.ContractsContains29(topLeftPixels);
        }
        /// <summary>
        /// Touch positions are bottom-left based, so y is flipped before the hit test. The start
        /// point is stored per contact id.
        /// </summary>
        public static bool TryBeginContractContact29(int id, Vector2 bottomLeftPixels) {
            if (!I) return false;
            Vector2 topLeft = new Vector2(bottomLeftPixels.x, Screen.height - bottomLeftPixels.y);
            if (!I.ContractsContains29(topLeft)) return false;
            I.contractsContacts29[id] = topLeft;
            I.contractsTouchGuiFrame29 = Time.frameCount + 1;
            return true;
        }
        /// <summary>
        /// Only a tap that both starts and ends on the tab toggles. Drags and canceled contacts
        /// just release the contact.
        /// </summary>
        public static void EndContractContact29(int id, Vector2 bottomLeftPixels, bool tap, bool canceled) {
            Vector2 start;
            if (!I || !I.contractsContacts29.TryGetValue(id, out start)) return;
            I.contractsContacts29.Remove(id);
            I.contractsTouchGuiFrame29 = Time.frameCount + 1;
            if (canceled || !tap) return;
            I.RefreshMobileContracts29();
            Vector2 end = new Vector2(bottomLeftPixels.x, Screen.height - bottomLeftPixels.y);
            if (I.contractsLayout29.Valid && I.contractsLayout29.Tab.Contains(start) && I.contractsLayout29.Tab.Contains(end))
                I.ToggleMobileContracts29();
        }
        /// <summary>
        /// Clears GUI ownership and any armed toggle too, and marks the next frame to ignore the
        /// echoed mouse events.
        /// </summary>
        public static void CancelContractContacts29() {
            if (!I) return;
            I.contractsContacts29.Clear();
            I.contractsGuiOwned29 = I.contractsGuiToggle29 = false;
            I.contractsTouchGuiFrame29 = Time.frameCount + 1;
        }
        bool HandleMobileContractsGui29() {
            Event e = Event.current;
            // Converts GUI units to pixels with the ui scale and the safe frame offset, matching
            // the touch coordinates.
            Vector2 p = SafeFrame.Frame.position + e.mousePosition * ui;
            bool overContract = ContractsContains29(p);
            bool guiOwned = contractsGuiOwned29;
            if (e.type == EventType.MouseDown && e.button == 0 && overContract) {
                guiOwned = contractsGuiOwned29 = true;
                contractsGuiMoved29 = false;
                contractsGuiStart29 = p;
                // A toggle is armed only for a press on the tab with no active touches and after
                // the touch guard frame. This stops one touch from toggling twice through the
                // emulated mouse.
                contractsGuiToggle29 = contractsLayout29.Tab.Contains(p) && contractsContacts29.Count == 0 && Time.frameCount > contractsTouchGuiFrame29;
            }
            if (guiOwned && e.type == EventType.MouseDrag) {
                float ratio = PauseDisplayMetrics.PixelRatio;
                // Compares the squared distance against UxSdBar scaled by the pixel ratio squared,
                // which marks the press as a drag.
                if ((p - contractsGuiStart29).sqrMagnitude > UxSdBar * ratio * ratio) contractsGuiMoved29 = true;
            }
            if (guiOwned && e.type == EventType.MouseUp && e.button == 0) {
                // The release must still be on the tab, and the armed and guard checks are
                // repeated, before it toggles.
                if (!contractsGuiMoved29 && contractsGuiToggle29 && contractsContacts29.Count == 0 &&
                    Time.frameCount > contractsTouchGuiFrame29 && contractsLayout29.Valid && contractsLayout29.Tab.Contains(p))
                    ToggleMobileContracts29();
                contractsGuiOwned29 = false;
            }
            // Mouse events owned by the drawer are consumed and clicked is cleared, so HUD
            // controls underneath do not react.
            if ((guiOwned && e.isMouse) || (overContract && (e.type == EventType.ScrollWheel ||
                    e.type == EventType.MouseDown || e.type == EventType.MouseUp))) {
                clicked = false;
                e.Use();
            }
            return overContract || guiOwned;
        }
        /// <summary>
        /// Converts a pixel rect to layout density units relative to the safe frame. Example:
        /// density 2, a rect at safe + (100, 40) sized 60x20 becomes (50, 20) sized 30x10.
        /// </summary>
        Rect ContractsDp29(Rect r) {
            float unit = contractsLayout29.Density;
            return new Rect((r.position - SafeFrame.Frame.position) / unit, r.size / unit);
        }
    }
}
