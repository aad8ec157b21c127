/*
 * Draws an animated joystick preview, a mobile graphics settings grid and a small FPS overlay, and
 * runs the social menu's open, close and per-frame lifecycle together with its shared text and
 * button drawing. OpenSocialPlayer and OpenSocialHub fill the social state and take a snapshot of
 * the login token, character, seat and map. TickSocial01 runs each frame: it applies revision
 * changes from CoreSocial, animates socialPhase01 toward open or closed, and closes the menu as
 * soon as that snapshot stops matching. SocialConsume01 swallows the input that opened or changed
 * the menu, and socialRelease01 stays set until every pointer and mouse button is up. SocialText01
 * and SocialButton01 log text probes and action rectangles in screen pixels, scaled by
 * socialDrawScale02.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Jalsafen {
    public partial class Hud : MonoBehaviour {
        /// <summary>
        /// Draws a looping demo of the movement stick inside r: a dark panel with a checker
        /// pattern, a small hero figure that drifts, and a stick that tilts. In floating mode the
        /// stick jumps to a new spot every 2.6 seconds; in fixed mode it stays at one home
        /// position.
        /// </summary>
        void DrawStickPreview(Rect r, bool isFixed, Color acc) {
            Rect(new Rect(r.x + 4, r.y + 5, r.width, r.height), new Color(0, 0, 0, 0.45f));
            Rect(new Rect(r.x + 6, r.y, r.width - 12, r.height), Art.Hex("0b0a12"));
            Rect(new Rect(r.x, r.y + 6, r.width, r.height - 12), Art.Hex("0b0a12"));
            Rect a = new Rect(r.x + 10, r.y + 8, r.width - 20, r.height - 16);
            Rect(a, new Color(0.10f, 0.12f, 0.13f, 1));
            for (int row = 0; row < 6; row++) for (int col = 0; col < 12; col++)
                if ((col + row) % 2 == 0) Rect(new Rect(a.x + col * a.width / 12f, a.y + row * a.height / 6f, a.width / 12f, a.height / 6f),
                    new Color(1, 1, 1, 0.022f));
            Frame(a, new Color(1, 1, 1, 0.1f), 1);
            float t = Time.unscaledTime;
            float baseDivisor = 380f;
            // A customized layout is stored in layout coordinates with a height of 720, so the
            // preview scales it by that height instead of 380.
            bool customized = TouchLayout26.IsCustomized(100, TouchControls.LayoutWidth26);
            if (customized) baseDivisor = 720f;
            // Maps stick radius into preview space; for example a 190-high area with divisor 380
            // gives 0.5, so a StickR of 100 draws at 50.
            float preview = a.height / baseDivisor;
            float rr = TouchControls.StickR * preview;
            float cycle = Mathf.Repeat(t / 2.6f, 1);
            // Tilt is zeroed for the first and last 12% of each 2.6 s cycle; it uses the same
            // cos/sin as the stick thumb at 44, so the hero moves with the stick.
            Vector2 tiltDir = new Vector2(Mathf.Cos(t * 2.1f), Mathf.Sin(t * 1.6f)) * (cycle > .12f && cycle < .88f ? 1 : 0);
            Vector2 heroAt = new Vector2(a.x + a.width * 0.62f, a.center.y) + tiltDir * (a.height * 0.12f);
            // Size of one figure pixel: a.height / 34 rounded, with a floor of 2; an area 136 high
            // gives 4.
            float px = Mathf.Max(2f, Mathf.Round(a.height / 34f));
            Rect(new Rect(heroAt.x - px * 2.5f, heroAt.y + px * 3.6f, px * 5, px), new Color(0, 0, 0, 0.35f));
            Rect(new Rect(heroAt.x - px * 1.5f, heroAt.y - px * 1.2f, px * 3f, px * 4.6f), acc);
            Rect(new Rect(heroAt.x - px * 1f, heroAt.y - px * 3.2f, px * 2f, px * 2f), Art.Hex("f3d9c0"));

            Vector2 home;
            // Converts the saved stick home from layout units (width LayoutWidth26, guarded
            // against 0; height 720) into the preview rectangle.
            if (customized) home = new Vector2(a.x + TouchControls.StickHome.x / Mathf.Max(1f, TouchControls.LayoutWidth26) * a.width,
                a.y + TouchControls.StickHome.y / 720f * a.height);
            else if (isFixed) home = new Vector2(a.x + Mathf.Max(rr + 14f, a.width * 0.15f), a.yMax - rr - 14f);
            else {
                // Floating mode picks a new home for each 2.6 s segment; the sine-based hash
                // returns the same sx, sy in [0,1) for every frame of a segment.
                int seg = Mathf.FloorToInt(t / 2.6f);
                float sx = Mathf.Repeat(Mathf.Sin(seg * 12.9898f) * 43758.5f, 1),
                      sy = Mathf.Repeat(Mathf.Sin(seg * 78.233f) * 12543.1f, 1);
                // Places the stick within roughly the left 38% of the width and the lower 58% of
                // the height, inset by the radius and a 12-unit margin.
                home = new Vector2(a.x + rr + 12 + sx * (a.width * 0.38f - rr), a.y + a.height * 0.42f + sy * (a.height * 0.58f - rr - 12));
            }
            float se = Mathf.Repeat(t / 2.6f, 1);
            // Outside the quiet window the floating stick is hidden, which looks like a
            // lift-and-retouch; the fixed stick is still drawn, centred.
            bool quiet = se > .12f && se < .88f;
            Vector2 small = quiet ? new Vector2(Mathf.Cos(t * 2.1f), Mathf.Sin(t * 1.6f)) * rr * 0.85f : Vector2.zero;
            if (quiet || isFixed) DrawStick(home, home + small, rr, quiet, acc);
            // Fingertip shadow is drawn only while the stick is held.
            if (quiet) { Vector2 thumb = home + small; Disc(thumb + new Vector2(6, 8), rr * 0.42f, new Color(1, 0.85f, 0.75f, 0.18f)); }

            PixelFont.Draw(a.x + 8, a.y + 8, isFixed ? "FIXED" : "FLOATING", 1.5f, new Color(1, 1, 1, 0.55f), false, true, true);
        }

        /// <summary>
        /// Lays out the mobile graphics grid row by row; y grows by a fixed step after each row,
        /// and every control writes back to MobilePerf, Ghosts or ColorBoost only when its value
        /// changes.
        /// </summary>
        void DrawMobileGraphics(Rect grid, Color acc) {
            float y = grid.y;
            int active = (int)MobilePerf.Mode;
            Rect qp = GridCell(grid, y, 0, 2, 160f);
            Rect qc = MCard(qp, "Quality", qualityInfo[active], acc, qp.width - 200f, 0);
            // Uses the measured Fps if there is one, else LiveFps; the label is hidden while both
            // are 0 or less.
            float fps = MobilePerf.Fps > 0 ? MobilePerf.Fps : MobilePerf.LiveFps;
            if (fps > 0) {
                string fs = Mathf.RoundToInt(fps) + " FPS";
                PixelFont.Draw(qp.xMax - 24 - PixelFont.Width(fs, 2.6f), qp.y + 22, fs, 2.6f, FpsColor(fps, MobilePerf.PlayTarget), false, true, true);
            }
            bool paced = MobilePerf.AppPace;
            // When frame-rate pacing is on, the card is split: quality takes 66% and the FPS
            // toggle starts at 69%, which leaves a small gap.
            float split = Mathf.Round(qc.x + qc.width * 0.69f);
            Rect qty = paced ? new Rect(qc.x, qc.y, Mathf.Round(qc.width * 0.66f), qc.height) : qc,
                pace = new Rect(split, qc.y, qc.xMax - split, qc.height);
            // Segment i shows quality value order[i]; e.g. with Mode 0 active, shown becomes 3,
            // and tapping segment 0 sets Mode to 1.
            int[] order = { 1, 2, 3, 0 };
            string[] names = new string[4]; int shown = 0;
            for (int i = 0; i < 4; i++) { names[i] = MobilePerf.QualityNames[order[i]]; if (order[i] == active) shown = i; }
            int picked = Segmented(qty, names, shown, acc, 16);
            if (picked != shown) MobilePerf.Mode = (MobilePerf.Quality)order[picked];
            if (paced) {
                Text(new Rect(pace.x, pace.y - 24, pace.width, 20), "Frame rate  ·  30 = cooler phone", 13, Art.Hex("8f87a6"), TextAnchor.UpperLeft, true);
                // Any PlayFps of 30 or less selects the "30 FPS" segment; picking writes exactly
                // 30 or 60.
                int fpsPick = MobilePerf.PlayFps <= 30 ? 1 : 0;
                int fpsNew = Segmented(pace, new[] { "60 FPS", "30 FPS" }, fpsPick, acc, 16);
                if (fpsNew != fpsPick) MobilePerf.PlayFps = fpsNew == 1 ? 30 : 60;
            }
            y += 176;
            if (MSwitchCard(GridCell(grid, y, 0, 1, 104f), "Shadows", "Under heroes, monsters and lamps", MobilePerf.Shadows, acc, 0))
                MobilePerf.Shadows = !MobilePerf.Shadows;
            if (MSwitchCard(GridCell(grid, y, 1, 1, 104f), "Glow", "The light bloom of spells, loot and fire", MobilePerf.Glow, acc, 0))
                MobilePerf.Glow = !MobilePerf.Glow;
            y += UxSdTextMin;
            if (MSwitchCard(GridCell(grid, y, 0, 1, 104f), "Pixel filter", "Pixel outlines and colour grading", MobilePerf.PixelFilter, acc, 0))
                MobilePerf.PixelFilter = !MobilePerf.PixelFilter;
            if (MSwitchCard(GridCell(grid, y, 1, 1, 104f), "FPS counter", "Frame rate at the top of the screen", MobilePerf.ShowFps, acc, 0))
                MobilePerf.ShowFps = !MobilePerf.ShowFps;
            y += UxSdTextMin;
            Rect oh = GridCell(grid, y, 0, 2, UxSdTextMin);
            Rect of = MCard(oh, "Other heroes' skills", "Full: their real effects  ·  Simple / None: lighter", acc, oh.width * 0.5f, 0);
            int newFx = Segmented(new Rect(of.x + of.width * 0.52f, of.y, of.width * 0.48f, of.height),
                new[] { "FULL", "SIMPLE", "NONE" }, Ghosts.OthersFx, acc, 16);
            if (newFx != Ghosts.OthersFx) Ghosts.OthersFx = newFx;
            y += 136;
            // cvDrag is set by MSlider only while the handle is dragged, so ColorBoost.Level is
            // written only during a drag.
            bool cvDrag = false;
            Rect cr = MCard(GridCell(grid, y, 0, 1, UxSdTextMin), "Colour", "100% = default", acc, grid.width * 0.2f, 0);
            float cv = MSlider(new Rect(cr.x + cr.width * 0.44f, cr.y, cr.width * 0.56f, cr.height),
                ColorBoost.Level, 2f, Art.Hex("ff7ac8"), ref cvDrag);
            if (cvDrag) ColorBoost.Level = cv;
            if (MSwitchCard(GridCell(grid, y, 1, 1, UxSdTextMin), "Other heroes' pets", "Their Pip and Elemental", Ghosts.OthersPets,
                acc, 0)) Ghosts.OthersPets = !Ghosts.OthersPets;
        }

        /// <summary>
        /// Three tiers relative to goal (at least 1): for goal 60, 50 and up is the first colour,
        /// 30 to 49 the second, below 30 the third.
        /// </summary>
        static Color FpsColor(float fps, float goal) {
            goal = Mathf.Max(1f, goal);
            return fps >= goal * 0.83f ? Art.Hex("8affc0") : fps >= goal * 0.5f ? Art.Hex("ffd34a") : Art.Hex("ff8a6a");
        }

        /// <summary>
        /// Shows live FPS against the target, HUD time and phone heat, centred at the top; it is
        /// drawn only with touch controls active, the counter enabled and a positive live FPS.
        /// </summary>
        void DrawFpsCounter() {
            if (!TouchControls.Active || !MobilePerf.ShowFps || MobilePerf.LiveFps <= 0) return;
            float fps = MobilePerf.LiveFps;
            Color col = FpsColor(fps, MobilePerf.TargetFps);
            // Heat is appended only when its level is above 0, and battery temperature only when
            // it is not NaN; invariant culture keeps '.' as the decimal mark.
            string s = Mathf.RoundToInt(fps) + "/" + MobilePerf.TargetFps + " FPS  HUD "
                + MobilePerf.HudMs.ToString("0.0", CultureInfo.InvariantCulture) + "MS"
                + (PhoneHeat.Level > 0 ? "  HEAT " + PhoneHeat.Level : "")
                + (float.IsNaN(PhoneHeat.BatteryC) ? "" : "  " + PhoneHeat.BatteryC.ToString("0", CultureInfo.InvariantCulture) + "C");
            // Moves the label down by the screen's bottom safe-area inset less SafeFrame.Frame.y,
            // converted to UI units by ui, so it clears a cutout; never negative.
            float cutout = Screen.height > 0 ? Mathf.Max(0f, Screen.height - Screen.safeArea.yMax - SafeFrame.Frame.y) / ui : 0;
            float y = 10f + cutout;
            float w = PixelFont.Width(s, 1.4f) + 14;
            Rect(new Rect(VW / 2 - w / 2, y - 4, w, 18.8f), new Color(0.02f, 0.02f, 0.05f, 0.55f));
            PixelFont.Draw(VW / 2, y, s, 1.4f, col, true, true, true);
        }

        public float SocialPresentationScale02 { get { return socialDrawScale02; } }
        public bool SocialDesktopBoard02 { get; private set; }
        /// <summary>
        /// Input stays blocked while the menu is open, while the close animation is still running,
        /// and until the pointer that triggered open or close is released.
        /// </summary>
        public static bool SocialInputBlocking { get { return I && (I.socialOpen01 || I.socialPhase01 > 0.001f || I.socialRelease01); } }
        public static bool SocialPointerHeld { get { return I && I.socialRelease01; } }
        public bool SocialMenuVisible { get { return socialOpen01 || socialPhase01 > 0.001f; } }
        public Rect SocialPanelPixels { get { return socialPanelPixels01; } }
        /// <summary>
        /// ToArray hands out copies, so callers cannot change the lists that are filled during
        /// drawing.
        /// </summary>
        public Rect[] SocialActionPixels { get { return socialActionPixels01.ToArray(); } }
        public SocialTextProbe01[] SocialTextProbes { get { return socialTextProbes01.ToArray(); } }
        public float SocialAnimationPhase { get { return socialPhase01; } }
        public string SocialCurrentView { get { return socialView01.ToString(); } }

        // Android pauses behind a system Back, native text field, share sheet or permission dialog.
        // Refresh only while foregrounded so opening a player card and returning cannot feed Back
        // back into the game.
        void OnApplicationFocus(bool focused) { CoreSocial.Foreground(focused); }
        /// <summary>
        /// Resuming from pause counts as foreground only if the app also has focus.
        /// </summary>
        void OnApplicationPause(bool paused) {
            CoreSocial.Foreground(!paused && Application.isFocused);
        }

        /// <summary>
        /// Opens the player card for a remote player at a screen anchor; returns false with no
        /// target, during class choice or travel, with no local player, or when other UI blocks
        /// input while the menu is hidden.
        /// </summary>
        public bool OpenSocialPlayer(RemotePlayer target, Vector2 anchorScreenPixelsYDown) {
            if (!target || Game.ChoosingClass || Game.Traveling || !Player.I || (!SocialMenuVisible && BlockingInput)) return false;
            SocialDraftScope01();
            socialRemote01 = target.id; socialRemoteObject01 = target;
            // Guests have no handle; an empty string is also what TickSocial01 compares against
            // for guests.
            socialHandle01 = target.guest ? "" : target.accountName; socialAccount01 = 0;
            // Snapshot checked every frame in TickSocial01; any change closes the menu.
            socialMap01 = World.Map; socialCharacter01 = Online.CharId; socialSeat01 = Online.Seat;
            socialHover01.Clear(); socialAnchor01 = anchorScreenPixelsYDown; socialFrozen01 = default;
            socialView01 = SocialView01.Player; socialSession01 = Online.Token; socialOpen01 = true;
            socialConfirm01 = null; socialEquipmentProfile01 = null; socialItem01 = 0;
            CoreSocial.Tick(); CoreSocial.Show(); CoreSocial.CancelProfile();
            socialProfileRetry01 = 0;
            // Swallows the tap that opened the card so it does not also reach gameplay.
            SocialConsume01();
            return true;
        }

        /// <summary>
        /// Opens the hub and closes every other panel first; it also unpauses the game, so only one
        /// full-screen panel is up at a time.
        /// </summary>
        public void OpenSocialHub() {
            if (!Player.I || Game.ChoosingClass || Game.Traveling) return;
            SocialDraftScope01();
            Game.Paused = false; settingsOpen = vipOpen = false;
            invOpen = helpOpen = mapOpen = lbOpen = discordOpen = elementalsOpen = featsOpen = talentsOpen = false;
            socialOpen01 = true; socialSession01 = Online.Token; socialView01 = SocialView01.Hub;
            socialTab01 = socialPage01 = 0; socialRemote01 = null; socialHandle01 = null;
            socialRemoteObject01 = null; socialAccount01 = 0; socialFrozen01 = default;
            socialConfirm01 = null; socialFocus02 = 0; socialFocusFallback02 = null;
            socialFriendDetail02 = false; socialMap01 = World.Map; socialCharacter01 = Online.CharId; socialSeat01 = Online.Seat;
            socialHover01.Clear(); CoreSocial.Tick(); CoreSocial.FirstPage(); CoreSocial.Refresh();
            SocialConsume01();
        }

        /// <summary>
        /// socialRelease01 is cleared in TickSocial01 only once no UI pointer, LMB or RMB is held;
        /// Repaint and Layout events are not marked used, so drawing still goes ahead.
        /// </summary>
        void SocialConsume01() {
            socialRelease01 = true;
            clicked = false;
            TouchControls.CancelGameplayTouches();
            TouchControls.HoldPanelCloseUntilRelease();
            GameInput.SuppressPrimaryUntilRelease();
            if (Event.current != null && Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout) Event.current.Use();
        }
        /// <summary>
        /// Party UI is reset before the open flag is cleared; the phase then animates to 0, and
        /// portraits are dropped once it gets there.
        /// </summary>
        void CloseSocial01() {
            ResetSocialPartyUI03();
            socialOpen01 = false; socialConfirm01 = null; CoreSocial.CancelProfile(); SocialConsume01();
            SocialCloseTyping01();
            if (socialStage01) socialStage01.Hide();
            SocialTargeting01.ClearSelection();
        }

        /// <summary>
        /// Per-frame social update. Draft scope and CoreSocial run first, so the revision, privacy
        /// and chat checks read this frame's data before the phase animates and the session
        /// snapshot is checked.
        /// </summary>
        void TickSocial01() {
            SocialDraftScope01(); CoreSocial.Tick(); TickSocialMessage01();
            // Each account whose inspection was denied loses its cached portraits, fallback
            // equipment and loaded equipment; the revision is then acknowledged so CoreSocial can
            // drop the list.
            if (socialInspectionRevision02 != CoreSocial.InspectionRevision) {
                socialInspectionRevision02 = CoreSocial.InspectionRevision;
                foreach (int account in CoreSocial.InspectionDeniedAccounts) {
                    if (socialPortraitPool02) socialPortraitPool02.InvalidateAccount(account);
                    if (socialFocusFallback02?.accountId == account) {
                        socialFocusFallback02.inspectAllowed = false;
                        socialFocusFallback02.equipped = Array.Empty<CharSave.SItem>();
                    }
                    if (socialEquipmentProfile01?.accountId == account) SocialClearEquipment01();
                }
                CoreSocial.AcknowledgeInspectionInvalidations(socialInspectionRevision02);
            }
            if (socialPrivacyRevision01 != CoreSocial.PrivacyRevision) {
                socialPrivacyRevision01 = CoreSocial.PrivacyRevision;
                // If the account just blocked is the open card or its loaded equipment, the
                // equipment is cleared and the menu closes.
                if (socialAccount01 == CoreSocial.LastBlockedAccountId ||
                    socialEquipmentProfile01?.accountId == CoreSocial.LastBlockedAccountId) {
                    SocialClearEquipment01();
                    if (socialOpen01) CloseSocial01();
                }
            }
            // After a send finishes, the draft is cleared only if a new chat confirmation arrived
            // and the text was not edited since; the pending marker is dropped either way.
            if (socialChatPending01 != null && !CoreSocial.Busy) {
                if (CoreSocial.ChatConfirmedVersion != socialChatConfirmation01 &&
                    socialChat01 == socialChatPending01) socialChat01 = "";
                socialChatPending01 = null;
            }
            if (socialRelease01 && !GameInput.UiPointerHeld && !GameInput.LMB && !GameInput.RMB) socialRelease01 = false;
            // Opening takes 0.18 s and closing 0.14 s; at 60 FPS opening moves about 0.093 per
            // frame, about 11 frames in all.
            socialPhase01 = Mathf.MoveTowards(socialPhase01, socialOpen01 ? 1 : 0, Time.unscaledDeltaTime / (socialOpen01 ? .18f : .14f));
            if (!socialOpen01) {
                // Portraits are freed only after the close animation has fully ended.
                if (socialPhase01 <= 0.001f && socialPortraitPool02 &&
                    socialPortraitPool02.Count > 0) socialPortraitPool02.Clear();
                return;
            }
            // A card opened by handle alone picks up the numeric account id once the loaded
            // profile's name matches, ignoring case.
            if (CoreSocial.Profile != null && socialAccount01 <= 0 &&
                string.Equals(CoreSocial.Profile.account, socialHandle01, StringComparison.OrdinalIgnoreCase))
                socialAccount01 = CoreSocial.Profile.accountId;
            CoreSocial.Show();
            // The menu belongs to one authenticated login, one loaded character and one backend-returned
            // same-map race seat; every gameplay exit closes it immediately.
            if (socialSession01 != Online.Token || socialCharacter01 != Online.CharId || socialSeat01 != Online.Seat ||
                socialMap01 != World.Map || !Player.I || Game.ChoosingClass || Game.Traveling || Online.SeatLost) {
                CloseSocial01(); return;
            }
            // A card tied to a live remote player closes if that player leaves, is replaced by
            // another object, or changes account name.
            if (!string.IsNullOrEmpty(socialRemote01)) {
                RemotePlayer rp;
                if (!Net.Remotes.TryGetValue(socialRemote01, out rp) || !rp || rp != socialRemoteObject01 ||
                    !string.Equals(rp.guest ? "" : rp.accountName, socialHandle01, StringComparison.OrdinalIgnoreCase)) {
                    CloseSocial01(); return;
                }
            }
            if (GameInput.Down(GameInput.K.Esc)) { SocialEscape01(); return; }
            // Profile views with no profile and no load in progress retry at most every 15
            // seconds; hub and privacy views need no profile.
            if (socialView01 != SocialView01.Hub &&
                socialView01 != SocialView01.Privacy && CoreSocial.Profile == null &&
                !CoreSocial.ProfileLoading && Time.unscaledTime >= socialProfileRetry01) {
                socialProfileRetry01 = Time.unscaledTime + 15f;
                if (socialAccount01 > 0 || !string.IsNullOrEmpty(socialHandle01)) CoreSocial.OpenProfile(socialAccount01, socialHandle01);
            }
        }

        void SocialEscape01() {
            // Runs at most once per frame, so one Esc press cannot step back two levels.
            if (!socialOpen01 || socialEscapeFrame01 == Time.frameCount) return;
            socialEscapeFrame01 = Time.frameCount;
            // Backs out one level: party sheet, then equipment, then closing from player or hub;
            // other views return to Hub or Player.
            if (socialPartySheet03 != SocialPartySheet03.None) { ResetSocialPartyUI03(); SocialConsume01(); return; }
            if (socialView01 == SocialView01.Equipment) { BackSocialEquipment04(); return; }
            if (socialView01 == SocialView01.Player || socialView01 == SocialView01.Hub) { CloseSocial01(); return; }
            // Parsed as Chat || (no remote && no account): chat, or a card with neither remote nor
            // account, goes to Hub; everything else goes to Player.
            socialView01 = socialView01 == SocialView01.Chat || string.IsNullOrEmpty(socialRemote01) &&
                socialAccount01 <= 0 ? SocialView01.Hub : SocialView01.Player;
            socialConfirm01 = null; SocialConsume01();
        }

        /// <summary>
        /// Drafts and social UI state belong to one login token; on a token change everything typed
        /// or selected is cleared before the new owner is stored.
        /// </summary>
        void SocialDraftScope01() {
            if (socialDraftOwner01 == Online.Token) return;
            ResetSocialPartyUI03(); SocialCloseTyping01(); SocialClearEquipment01();
            SocialClearChatDetail01(); socialFocus02 = 0; socialFocusFallback02 = null;
            socialFriendDetail02 = false; socialChatGroup02 = null;
            socialChatMeasured02 = null; socialChatScroll02 = 0;
            socialDraftOwner01 = Online.Token;
            socialChat01 = socialSearch01 = ""; socialChatPending01 = null; socialConfirm01 = null;
        }

        void SocialClearEquipment01() {
            socialEquipmentProfile01 = null; socialEquipment01.Clear(); socialPreviewEquipment01 = null;
            // Bumped on every clear, so any code holding an older version number sees that the
            // equipment changed.
            socialEquipmentVersion01++;
            socialItemData01 = null; socialItemLines01.Clear();
            ResetSocialEquipment02();
            if (socialPortraitPool02) socialPortraitPool02.Clear();
            if (socialStage01) socialStage01.Discard();
        }

        void SocialCloseTyping01() {
            // Closes the native text field only when one of the two social fields owns it, so
            // other text inputs are left alone.
            if (MobileText.IsOpen("social-find") || MobileText.IsOpen("social-party-chat")) MobileText.Close();
            if (Event.current != null) GUI.FocusControl(null);
        }

        void SocialSelect01(int id, string handle = null) {
            socialAccount01 = id; socialHandle01 = handle; socialRemote01 = null;
            socialRemoteObject01 = null; socialView01 = SocialView01.Player; socialFrozen01 = default;
            socialAnchor01 = SafeFrame.Frame.center; socialProfileRetry01 = Time.unscaledTime + 15f;
            socialConfirm01 = null; socialEquipmentProfile01 = null; socialItem01 = 0; CoreSocial.CancelProfile();
            CoreSocial.OpenProfile(id, handle); SocialConsume01();
        }

        void SocialFonts01() {
            // Fonts and styles are made lazily on first use; GUI.skin is only available inside
            // OnGUI, which is why the style is built here.
            if (!socialReading01) socialReading01 = Resources.Load<Font>("JalsafenArt/StreamEntry01/Jersey20-Regular");
            if (!socialDisplay01) socialDisplay01 = Resources.Load<Font>("JalsafenArt/ClassSelect03/PressStart2P");
            if (socialStyle01 == null)
                socialStyle01 = new GUIStyle(GUI.skin.label) { richText = false, clipping = TextClipping.Clip, padding = new RectOffset(), margin = new RectOffset() };
            if (socialTitle01 == null) socialTitle01 = new GUIStyle(socialStyle01);
        }

        /// <summary>
        /// Draws fitted text and logs a probe recording its screen rectangle, shown text, CSS-pixel
        /// size and whether it fit.
        /// </summary>
        void SocialText01(Rect r, string text, float size, Color color, bool literal = false, bool title = false, TextAnchor alignment = TextAnchor.MiddleLeft) {
            // Only Repaint draws and logs probes, so each label is recorded once per frame rather
            // than once per GUI event.
            if (Event.current.type != EventType.Repaint) return;
            GUIStyle s = title ? socialTitle01 : socialStyle01; s.font = title ? socialDisplay01 : socialReading01;
            s.fontSize = Mathf.RoundToInt(size); s.fontStyle = title ? FontStyle.Normal : FontStyle.Bold; s.alignment = alignment;
            // Body text wraps only when the box is at least two lines high: at size 16, 32 or
            // more.
            s.wordWrap = !title && r.height >= size * 2f; s.normal.textColor = color;
            // literal skips localisation; capitals buttons pass text that is already localised and
            // upper-cased.
            string raw = literal ? text ?? "" : Loc.T(text ?? "");
            string shown = SocialFitText01(raw, s, r.width, r.height);
            Vector2 measured = s.CalcSize(new GUIContent(shown));
            bool fits = s.wordWrap ? s.CalcHeight(new GUIContent(shown), r.width) <= r.height + .5f
                : measured.x <= r.width + .5f && measured.y <= r.height + .5f;
            // Probe rectangles are in screen pixels: safe-area origin plus UI position times
            // socialDrawScale02; cssSize divides by the pixel ratio, floored at 1.
            socialTextProbes01.Add(new SocialTextProbe01 { pixels = new Rect(socialSafe01.position + r.position * socialDrawScale02,
                r.size * socialDrawScale02), text = shown,
                cssSize = size * socialDrawScale02 / Mathf.Max(1f, PauseDisplayMetrics.PixelRatio), fits = fits });
            // Light text gets a dark copy offset by one pixel underneath, at 85% of its alpha.
            if (color.grayscale > 0.5f) { s.normal.textColor = new Color(.025f, .02f, .045f, color.a * 0.85f);
                GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), shown, s); s.normal.textColor = color; }
            GUI.Label(r, shown, s);
        }

        /// <summary>
        /// Returns value unchanged when it fits, else the longest prefix that still fits with "..."
        /// added, or "" if not even one character does.
        /// </summary>
        static string SocialFitText01(string value, GUIStyle style, float width, float height) {
            if (string.IsNullOrEmpty(value)) return "";
            bool fits(string candidate) {
                return style.wordWrap ? style.CalcHeight(new GUIContent(candidate), width) <= height + .5f
                    : style.CalcSize(new GUIContent(candidate)).x <= width + .5f;
            }
            if (fits(value)) return value;
            // Binary search over prefix length; e.g. with 11 characters it tests 6, then goes up
            // or down, and ends with low as the longest length that fits.
            int low = 0, high = value.Length;
            while (low < high) {
                int middle = (low + high + 1) / 2;
                if (fits(value.Substring(0, middle) + "...")) low = middle; else high = middle - 1;
            }
            return low <= 0 ? "" : value.Substring(0, low).TrimEnd() + "...";
        }

        bool SocialButton01(Rect r, string label, string icon = null, bool primary = false, bool enabled = true, float font = 16f,
            bool capitals = false, float symbol = 30f, bool authored = false, bool quiet = false) {
            // Hover state is keyed by rectangle and label, so the same label in another place
            // keeps its own fade.
            int key = r.GetHashCode() * 397 + (label ?? "").GetHashCode();
            float hover; socialHover01.TryGetValue(key, out hover);
            if (Event.current.type == EventType.Repaint) {
                // Hover eases in or out over NpcPromptOutTime seconds, and only while the menu is
                // open and no press is pending release.
                hover = Mathf.MoveTowards(hover, enabled && socialOpen01 && !socialRelease01 && r.Contains(mouse) ? 1 : 0, Time.unscaledDeltaTime / NpcPromptOutTime);
                // The hover table is wiped when it grows past 512 entries, so it cannot grow
                // without limit as layouts change.
                if (socialHover01.Count > 512) socialHover01.Clear(); socialHover01[key] = hover;
            }
            if (quiet) SocialArt01.Footer(r, enabled ? hover : 0);
            else if (!string.IsNullOrEmpty(label) || !string.IsNullOrEmpty(icon)) SocialArt02.Button(r, primary && enabled, enabled ? hover : 0, enabled);
            float iconW = string.IsNullOrEmpty(icon) ? UxSdSep : symbol + MobileTrackDivider, textX = r.x + UxSdSep, textW = r.width - iconW - 10;
            // Quiet buttons centre icon and label together, with their combined width capped at
            // the button width minus 24.
            if (quiet) {
                socialStyle01.font = socialReading01; socialStyle01.fontSize = Mathf.RoundToInt(font); socialStyle01.wordWrap = false;
                float width = Mathf.Min(r.width - 24, symbol + UxSdSep + socialStyle01.CalcSize(new GUIContent(Loc.T(label))).x);
                textX = r.center.x - width * .5f; iconW = textX - r.x + symbol + UxSdSep; textW = Mathf.Max(0f, width - symbol - UxSdSep);
            }
            if (!string.IsNullOrEmpty(icon)) SocialArt02.Icon(new Rect(textX, r.center.y - symbol * .5f, symbol, symbol), icon,
                enabled ? SocialArt02.Ivory : new Color(1, 1, 1, 0.45f));
            // A label of exactly "X" draws the close icon in place of text.
            if (label == "X") SocialArt01.Icon(new Rect(r.x + 10, r.y + 10, r.width - 20, r.height - 20), "close", Color.white);
            else SocialText01(new Rect(r.x + iconW, r.y + 3, textW, r.height - 6), capitals ? Loc.Upper(Loc.T(label)) : label, font,
                enabled ? SocialArt01.Ivory : SocialArt01.Muted, capitals);
            socialActionPixels01.Add(new Rect(socialSafe01.position + r.position * socialDrawScale02, r.size * socialDrawScale02));
            // A click counts only when the menu is open and at least 95% animated in, the button
            // is enabled, the left button was clicked inside r, and no earlier press is still
            // pending release.
            if (!socialOpen01 || !enabled || !clicked || clickButton != 0 || !r.Contains(mouse) || socialRelease01 || socialPhase01 < .95f) return false;
            // Clearing clicked means no other button handles the same click this frame.
            clicked = false; GameInput.SuppressPrimaryUntilRelease();
            if (!ArtAssets.ValidationMode) Sfx.Play("ui", .4f, .08f); return true;
        }
    }
}
