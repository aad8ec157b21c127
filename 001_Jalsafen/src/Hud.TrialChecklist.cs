/*
 * Draws part of the HUD: the social board and its icon navigation, the premium Soulreaper class
 * offer with its banner effect, and the trial-mode bar with its drop-down checklist. The social
 * board splits its panel into header, body and footer rects. It stores them in shared fields and
 * then hands off to one view, chosen by socialView01 and socialTab01. DrawTrialBar clears trial
 * state when no trial is running; otherwise DrawMobileTrial24 places the bar through
 * TryTrialLayout26, TrialSlot26 and TrialFits26, keeping clear of the region header, the minimap
 * and the touch controls. Rects are kept in GUI units, while labels are drawn in screen pixels
 * with GUI.matrix set to identity and then restored in finally. A handled click is consumed by
 * clearing the shared clicked flag.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud
    {
        /// <summary>
        /// The footer is a 44-high strip at the panel bottom, and the body fills the space between
        /// header and footer with a gap on each side. On desktop with a panel at y 0, height 400:
        /// the header spans 20 to 72, the footer starts at 400-20-44=336, and the body starts at 84
        /// with height 336-12-72-12=240, so compact is false (under 190 would set it).
        /// </summary>
        void DrawSocialBoard02(Rect panel, bool mobile)
        {
            // The equipment view returns before the layout fields are assigned, so SocialFooter02,
            // SocialBody02 and SocialHeaderOptions02 keep whatever values they had before.
            if (socialView01 == SocialView01.Equipment) { DrawSocialEquipment04(panel, mobile); return; }
            float sideInset = mobile ? 16 : 20;
            float topInset = mobile ? 10 : 20;
            float headerHeight = mobile ? (VH < 330f ? 44 : 48) : 52;
            float gap = mobile ? (VH < 330f ? 4 : 6) : 12;
            Rect header = new(panel.x + sideInset, panel.y + topInset, panel.width - sideInset * 2f, headerHeight);
            SocialFooter02 = new Rect(header.x, panel.yMax - topInset - 44f, header.width, 44f);
            SocialBody02 = new Rect(header.x, header.yMax + gap, header.width, SocialFooter02.y - gap - header.yMax - gap);
            float navWidth = 236f;
            // The header options strip takes whatever width is left beside the navigation (236
            // plus an 8 gap), but never less than 44.
            SocialHeaderOptions02 = new Rect(header.x, header.center.y - 22f, Mathf.Max(44f, header.width - navWidth - 8f), 44f);
            bool compact = SocialBody02.height < 190f;
            // This check comes before the navigation and before the socialOpen01 test, so the
            // party board and chat draw without the icon row and even when socialOpen01 is false.
            if ((socialView01 == SocialView01.Hub && socialTab01 == 3) || socialView01 == SocialView01.Chat)
            {
                DrawSocialPartyBoard06(panel, header, SocialBody02, compact);
                return;
            }
            DrawSocialNavigation02(new Rect(header.xMax - navWidth, header.center.y - 22f, navWidth, 44f));
            // The navigation row is drawn either way; only the body views below need socialOpen01.
            if (!socialOpen01) return;
            if (socialView01 == SocialView01.Bond)
            {
                SocialBondTabs02(SocialHeaderOptions02);
                DrawSocialBond02(SocialBody02, compact);
                return;
            }
            if (socialView01 == SocialView01.Privacy)
            {
                SocialPrivacyTabs02(SocialHeaderOptions02);
                DrawSocialPrivacy02(SocialBody02, compact);
                return;
            }
            // Chat was handled above, so this branch only catches tab 3 in views other than Hub,
            // Chat, Bond and Privacy.
            if (socialTab01 == 3 || socialView01 == SocialView01.Chat)
            {
                DrawSocialPartyBoard06(panel, header, SocialBody02, compact);
                return;
            }
            if (socialTab01 == 5)
            {
                SocialChronicleTabs02(SocialHeaderOptions02);
                DrawSocialChronicle02(SocialBody02, compact);
                return;
            }
            // Tab 4 has no body of its own here, so it is reset to 0 and drawn as the friends
            // view.
            if (socialTab01 == 4) socialTab01 = 0;
            SocialFriendsTabs02(SocialHeaderOptions02);
            DrawSocialFriends02(SocialBody02, compact);
        }

        /// <summary>
        /// Five 44-wide cards at a 48 step take 4*48+44 = 236 units, which matches navWidth in
        /// DrawSocialBoard02.
        /// </summary>
        void DrawSocialNavigation02(Rect r)
        {
            string[] icons = { "friend", "group", "journal", "privacy", "close" };
            for (int i = 0; i < 5; i++)
            {
                Rect card = new(r.x + i * 48, r.y, 44f, 44f);
                bool hub = socialView01 == SocialView01.Hub;
                // Card 0 lights for any hub tab below 3, card 1 for tab 3, card 2 for tab 5 and
                // card 3 for the privacy view; the close card never lights.
                bool selected = (i == 0 && hub && socialTab01 < 3)
                    || (i == 1 && hub && socialTab01 == 3)
                    || (i == 2 && hub && socialTab01 == 5)
                    || (i == 3 && socialView01 == SocialView01.Privacy);
                SocialArt02.Card(card, selected, false);
                SocialArt02.Icon(new Rect(card.x + 7f, card.y + 7f, 30f, 30f), icons[i], Color.white);
                // The pending dot's alpha pulses between 0.76 and 1.0 on unscaled time, so it
                // keeps pulsing while the game is paused.
                if (i == 0 && SocialPending02() > 0)
                    Rect(new Rect(card.xMax - 9f, card.y + 4f, 6f, 6f), new Color(1f, 0.035f, 0.07f, 0.88f + 0.12f * Mathf.Sin(Time.unscaledTime * 4f)));
                // Hit testing comes after drawing, so every card is still drawn on the frame it is
                // clicked.
                if (!SocialCardHit02(card)) continue;
                // Closing returns at once, so the cards after it are skipped for this frame.
                if (i == 4)
                {
                    CloseSocial01();
                    return;
                }
                // Privacy opens directly on its first page. The other cards route to a tab: card 0
                // to tab 0, card 1 to tab 3, card 2 to tab 5.
                if (i == 3)
                {
                    SocialCloseTyping01();
                    socialView01 = SocialView01.Privacy;
                    socialPage01 = 0;
                    CoreSocial.FirstPage();
                    SocialConsume01();
                }
                else
                    SocialRoute02(i == 1 ? 3 : i == 0 ? 0 : 5);
            }
        }

        /// <summary>
        /// Counts incoming friend requests plus party invites whose expiry is still ahead of server
        /// time. A null State or list counts as 0, and null invites are skipped.
        /// </summary>
        int SocialPending02()
        {
            int pending = CoreSocial.State?.incomingIds?.Length ?? 0;
            if (CoreSocial.State?.partyInvites != null)
                foreach (SocialInvite invite in CoreSocial.State.partyInvites)
                    if (invite != null && invite.expiresAt > CoreSocial.ServerNow)
                        pending++;
            return pending;
        }

        /// <summary>
        /// With no profile, only a plain "Equipment" title is drawn. Otherwise the name column
        /// takes 60% of the width up to 320, and the badges fill the rest.
        /// </summary>
        void DrawSocialEquipmentHeader02(Rect r)
        {
            SocialProfile profile = CoreSocial.Profile;
            if (profile is null) { SocialText01(r, "Equipment", 20, SocialArt02.Ivory, false, false, TextAnchor.MiddleLeft); return; }
            float nameWidth = Mathf.Min(r.width * 0.6f, 320f);
            SocialText01(new Rect(r.x, r.y, nameWidth, 24), SocialDisplayName01(profile), 20, SocialArt02.Ivory, true, false, TextAnchor.MiddleLeft);
            // classId is clamped to 0..5 before the cast, so any id outside that range is shown as
            // the class at 0 or 5.
            SocialText01(new Rect(r.x, r.y + 24f, nameWidth, 20f), Loc.T(((PlayerClass)Mathf.Clamp(profile.classId, 0, 5)).ToString()) + " · " + Loc.T("LV ") + profile.level, 13, SocialArt02.Muted, true, false, TextAnchor.MiddleLeft);
            SocialBadges02(new Rect(r.x + nameWidth + 6f, r.y + 11f, r.width - nameWidth - 6f, 22f), profile);
        }

        /// <summary>
        /// The copy column starts 44 right of the footer and stops 80 short of the go button. The
        /// access line has three cases: the store cannot be linked (already owned), a guest, or a
        /// signed-in player who can buy.
        /// </summary>
        void SoulreaperOffer(Rect foot, float fy, Rect go, bool guest)
        {
            float copyWidth = go.x - foot.x - 80f;
            Text(new Rect(foot.x + 44f, fy + 2f, copyWidth, 28f), "PREMIUM CLASS", 16, MhC("5ef0c8"), (TextAnchor)3, true);
            Text(new Rect(foot.x + 44f, fy + 30f, copyWidth, 24f), "Try every skill now in the Soul Garden - real monsters, at level 40.", 15, MhCream, (TextAnchor)3, true);
            string access = !Entitlements.CanLinkToStore ? "Unlocked on your account, it is yours on every platform."
                : guest ? "Sign in and unlock it to take it into the wild, save it and play it online."
                : "Buy it once, or play it with VIP - 90 VIP days make it yours forever.";
            Text(new Rect(foot.x + 44f, fy + 56f, copyWidth, 24f), access, 14, MhMuted, (TextAnchor)3, true);
            // Enter starts the trial as well as the button does. The key event is used so later
            // GUI code does not act on it again.
            bool keyGo = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            Rect trialRect = new(go.x, go.y, go.width, go.height);
            if (ClassGoButton(trialRect, "TEST MODE", true) || keyGo)
            {
                if (keyGo) Event.current.Use();
                Game.StartTrial(PlayerClass.Soulreaper);
                return;
            }
            if (Entitlements.CanLinkToStore && !guest)
            {
                Store.Prepare("soulreaper");
                Store.Prepare("vip_pass");
                float halfWidth = (go.width - 8f) / 2f;
                Rect soulreaperStore = new(go.x, go.yMax + 12f, halfWidth, 40f);
                Rect vipStore = new(go.x + halfWidth + 8f, go.yMax + 12f, halfWidth, 40f);
                // The store opens on a raw left MouseDown inside each rect, tested against mouse;
                // the quiet buttons below are only drawn, and their results are ignored.
                bool storeClick = Event.current.type == EventType.MouseDown && Event.current.button == 0;
                if (storeClick && soulreaperStore.Contains(mouse)) Store.Open("soulreaper");
                if (storeClick && vipStore.Contains(mouse)) Store.Open("vip_pass");
                ClassQuietButton(soulreaperStore, "BUY");
                ClassQuietButton(vipStore, "VIP");
                if (Store.Watching) Text(new Rect(go.x - 40f, go.yMax + 56f, go.width + 80f, 20f), "Finish in the browser - it unlocks here by itself.", 13, MhMuted, (TextAnchor)4, true);
            }
            // Back is shown only to guests who have a Player instance; it leaves class selection.
            if (guest && Player.I && ClassQuietButton(new Rect(foot.x + 30f, foot.yMax - 52f, 150f, 38f), "Back")) Game.ChoosingClass = false;
            // Cancel or Escape, for signed-in players, drops the pending create slot (-1) and
            // clears the error text.
            if (!guest && (ClassQuietButton(new Rect(foot.x + 30f, foot.yMax - 52f, 150f, 38f), "Cancel")
                          || (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)))
            { csCreateSlot = -1; csError = ""; }
        }

        /// <summary>
        /// Fourteen particles rise from just above the plaque toward the top of the inner rect.
        /// Each particle's column and phase come from a fixed seed, so the pattern repeats the same
        /// way. Particle 0 uses speed 0.08, so it takes 12.5 seconds to rise once. Alpha follows
        /// sin(p·π), fading in and out, and selection raises the peak from 0.32 to 0.55. The y
        /// position is snapped to even pixels.
        /// </summary>
        void SoulreaperBannerFx(Rect r, Rect inner, float plaqueY, float t, bool sel)
        {
            for (int i = 0; i < 14; i++)
            {
                float seed = i * 37.13f;
                float px = inner.x + 14f + Mathf.Repeat(seed * 7.7f, inner.width - 28f);
                float p = Mathf.Repeat(t * (0.08f + (i % 4) * 0.02f) + seed * 0.13f, 1f);
                float py = plaqueY - 10f - p * (plaqueY - inner.y - 30f);
                float a = Mathf.Sin(p * Mathf.PI) * (sel ? 0.55f : 0.32f);
                float sz = i % 3 == 0 ? 6 : 4;
                Rect(new Rect(Mathf.Round(px), Mathf.Round(py / 2f) * 2f, sz, sz), new Color(0.37f, 0.94f, 0.78f, a));
            }
            // The PREMIUM plaque is 124 by 26, centered 46 above the banner, with a drop shadow
            // offset by 2 and 3.
            Rect pl = new(r.center.x - 62, r.y - 46, 124, 26);
            Rect(new Rect(pl.x + 2, pl.y + 3, pl.width, pl.height), new Color(0f, 0f, 0f, 0.45f));
            Rect(pl, MhC("0f2a28"));
            Frame(pl, MhC(sel ? "a8fff0" : "5ec9b4"), 2f);
            Text(pl, "PREMIUM", 14, MhC("a8fff0"), (TextAnchor)4);
        }

        /// <summary>
        /// Returns true while the mouse is over any trial element. With no trial or no player, all
        /// cached trial state is cleared. A change of player closes the details. Inventory, pause
        /// or travel hides the bar and closes the details.
        /// </summary>
        bool DrawTrialBar(Player player)
        {
            if (!Game.Trial || !player) { trialLayout26 = default; trialDetailsOpen37 = false; trialOwner37 = null; trialDetails37 = trialExit37 = trialIndicator37 = default; return false; }
            if (trialOwner37 != player) { trialDetailsOpen37 = false; trialOwner37 = player; }
            if (invOpen || Game.Paused || Game.Traveling) { trialDetailsOpen37 = false; return false; }

            return DrawMobileTrial24(player);
        }

        void TrialPlate26(Rect r, Color accent, int well = 0, bool action = false)
        {
            // Draws only on Repaint and only for a positive size. The plate is built at half
            // resolution, so the well value is halved too.
            if (Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f) return;
            if (UxOvOn) { UxOvTrialPlate(r, accent, action); return; }

            Draw16(r, Plate16(Mathf.RoundToInt(r.width / 2f), Mathf.RoundToInt(r.height / 2f), accent,
                action ? NoticeArt16.Action : NoticeArt16.Tracker, well / 2), Color.white);
        }

        Rect TrialHeader26()
        {
            // The region header rect is kept in its own HUD scale; multiplying by
            // regionHudScale/ui converts it to GUI units.
            float scale = regionHudScale / Mathf.Max(0.001f, ui);
            return new Rect(regionHudRect.x * scale, regionHudRect.y * scale, regionHudRect.width * scale, regionHudRect.height * scale);
        }

        Rect TrialMap26()
        {
            // The minimap rect is stored in pixels, so dividing by ui gives GUI units.
            float gui = 1f / Mathf.Max(0.001f, ui);
            return new Rect(regionHudMinimapRectPixels.x * gui, regionHudMinimapRectPixels.y * gui,
                regionHudMinimapRectPixels.width * gui, regionHudMinimapRectPixels.height * gui);
        }

        bool TrialFits26(Rect r)
        {
            // A slot must keep a 4-unit margin from the left, top and right edges, and its bottom
            // must stay within the top 32% of the view height.
            if (r.x < 4f || r.y < 4f || r.xMax > VW - 4f || r.yMax > VH * 0.32f) return false;
            Rect header = TrialHeader26(), map = TrialMap26();
            if (header.height > 0f && r.Overlaps(new Rect(header.x - 4f, header.y - 4f, header.width + 8f, header.height + 8f))) return false;
            if (map.height > 0f && r.Overlaps(new Rect(map.x - 4f, map.y - 4f, map.width + 8f, map.height + 8f))) return false;
            // With touch controls, the slot must stay 8 outside the stick radius and 22 outside
            // each visible button's radius.
            if (TouchControls.Active)
            {
                if (CircleOverlaps19(r, TouchControls.StickHome, TouchControls.StickR + 8f)) return false;
                foreach (TouchControls.Btn b in TouchControls.Buttons)
                    if (TouchControls.Visible(b) && CircleOverlaps19(r, b.c, b.r + 22f)) return false;
            }
            return true;
        }

        /// <summary>
        /// First tries a centered slot between the header and the minimap. With VW 800, header xMax
        /// 200, map x 600, gap 8 and width 300, it clamps 250 into 208..292 and keeps 250. If that
        /// fails, it tries the left edge just below the header; if both fail, it returns false with
        /// a default rect.
        /// </summary>
        bool TrialSlot26(float height, float width, out Rect r)
        {
            float gap = Mathf.Max(8f, 6f * trialDensity37 / Mathf.Max(0.001f, ui));
            Rect header = TrialHeader26(), map = TrialMap26();
            float left = header.width > 0f ? header.xMax + gap : gap;
            float right = map.width > 0f ? map.x - gap : VW - gap;
            if (right - left >= width)
            {
                r = new Rect(Mathf.Round(Mathf.Clamp((VW - width) * 0.5f, left, right - width)), gap, width, height);
                if (TrialFits26(r)) return true;
            }
            r = new Rect(gap, Mathf.Max(gap, header.yMax + gap), width, height);
            if (TrialFits26(r)) return true;

            r = default;
            return false;
        }

        /// <summary>
        /// Sizes are worked out in pixels times density and then divided by ui into GUI units.
        /// trialDensity37 must be set here before TrialSlot26 runs, because TrialSlot26 reads it
        /// for its gap.
        /// </summary>
        bool TryTrialLayout26(bool grounds, out TrialLayout26 layout)
        {
            layout = default;
            float gui = Mathf.Max(0.001f, ui);
            float density = TouchControls.Active ? PauseDisplayMetrics.PixelRatio : Mathf.Max(1f, gui);
            trialDensity37 = density;
            GUIStyle titleStyle = Style16(Mathf.CeilToInt(14f * density), true);
            GUIStyle actionStyle = Style16(Mathf.CeilToInt(13f * density), true);
            string title = (Loc.Pt ? "TESTE" : "TRIAL") + "  " + SoulTrial.done.Count + "/" + SoulTrial.ActiveTasks.Length;
            // The indicator is at least 112·density wide, or the title width plus 34·density to
            // leave room for the +/- glyph.
            float indicatorWidth = Mathf.Max(112f * density, titleStyle.CalcSize(new GUIContent(title)).x + 34f * density);
            float exitWidth = 60f * density;
            float gap = 6f * density;
            float height = 44f * density;

            if (!TrialSlot26(height / gui, (indicatorWidth + gap + exitWidth) / gui, out Rect panel)) return false;
            Rect indicator = new(panel.x, panel.y, indicatorWidth / gui, panel.height);
            Rect leave = new(indicator.xMax + gap / gui, panel.y, exitWidth / gui, panel.height);
            Rect textArea = NoticeScreen10(indicator);
            layout = new TrialLayout26 { panel = panel, indicator = indicator, leave = leave, compactTitle = true,
                title = new Rect(textArea.x + 10f * density, textArea.y, textArea.width - 28f * density, textArea.height),
                action = NoticeScreen10(leave), titleText = title, actionText = Loc.Pt ? "SAIR" : "EXIT", subtitleText = "", progressText = "",
                titleStyle = titleStyle, actionStyle = actionStyle,
                bodyStyle = Style16(Mathf.CeilToInt(12f * density), false), density = density, valid = true };
            return true;
        }

        /// <summary>
        /// The alignment is put back in finally, so the passed style keeps its own alignment for
        /// later callers even if drawing throws.
        /// </summary>
        static void TrialLabel26(Rect r, string text, GUIStyle s, Color color, TextAnchor align = TextAnchor.MiddleLeft)
        {
            TextAnchor old = s.alignment;
            try { s.alignment = align; Label16(r, text, s, color); }
            finally { s.alignment = old; }
        }

        /// <summary>
        /// On input events, the layout from the last repaint is reused while the safe frame,
        /// awakened state and grounds flag are unchanged, so clicks are tested against the rects
        /// that were drawn. Each repaint rebuilds the layout and caches it again.
        /// </summary>
        bool DrawMobileTrial24(Player p)
        {
            bool grounds = (bool)SoulTrial.Grounds;
            bool repaint = Event.current.type == EventType.Repaint;
            TrialLayout26 layout;
            Color live;
            bool indicatorHover, leaveHover, detailsHover;
            if (!repaint && trialLayout26.valid && trialSafe26 == SafeFrame.Frame
                && trialAwakened26 == SoulTrial.IsAwakened && trialGrounds26 == grounds)
                layout = trialLayout26;
            else if (!TryTrialLayout26(grounds, out layout)) { trialLayout26 = default; trialDetails37 = trialExit37 = trialIndicator37 = default; return false; }
            if (repaint) { trialLayout26 = layout; trialSafe26 = SafeFrame.Frame; trialAwakened26 = SoulTrial.IsAwakened; trialGrounds26 = grounds; }
            trialIndicator37 = layout.indicator;
            trialExit37 = layout.leave;
            Block(layout.indicator); Block(layout.leave);
            ReserveNotice10(layout.panel);
            live = SoulTrial.TrialColor;
            indicatorHover = layout.indicator.Contains(mouse);
            leaveHover = layout.leave.Contains(mouse);
            TrialPlate26(layout.indicator, live, 0, trialDetailsOpen37 || indicatorHover);
            TrialPlate26(layout.leave, leaveHover ? Color.Lerp(live, Color.white, 0.24f) : live, 0, true);
            // The labels use rects already converted to screen pixels, so the matrix is set to
            // identity here and restored even on exceptions.
            var content = UnityEngine.GUI.matrix;
            try
            {
                UnityEngine.GUI.matrix = Matrix4x4.identity;
                TrialLabel26(layout.title, layout.titleText, layout.titleStyle, Art.Hex("fff0d3"), TextAnchor.MiddleLeft);
                Rect local = NoticeScreenFromTrial37(layout.indicator);
                TrialLabel26(new Rect(local.xMax - 23f * layout.density, local.y, 17f * layout.density, local.height), trialDetailsOpen37 ? "-" : "+", layout.actionStyle, Art.Hex("c4bcda"), TextAnchor.MiddleCenter);
                TrialLabel26(layout.action, layout.actionText, layout.actionStyle, Art.Hex("fff0d3"), TextAnchor.MiddleCenter);
            }
            finally { UnityEngine.GUI.matrix = content; }

            // Exit takes priority: it consumes the click, closes the details, ends the trial and
            // returns before the checklist is drawn.
            if (clicked && clickButton == 0 && leaveHover) { clicked = false; trialDetailsOpen37 = false; Sfx.Play("ui", 0.6f, 0.08f); Game.EndTrial(); return true; }
            if (clicked && clickButton == 0 && indicatorHover)
            {
                clicked = false; trialDetailsOpen37 = !trialDetailsOpen37; Sfx.Play("ui", 0.5f, 0.08f);
            }

            detailsHover = DrawTrialChecklist();
            // This check runs after DrawTrialChecklist, which may already have cleared clicked
            // over its unlock button. Any other left click closes the details.
            if (clicked && clickButton == 0 && !indicatorHover && !detailsHover) trialDetailsOpen37 = false;
            return indicatorHover || leaveHover || detailsHover;
        }

        /// <summary>
        /// Converts GUI units to screen pixels: the rect is scaled by ui and offset by the safe
        /// frame origin. With ui 2 and a frame x of 30, an x of 10 becomes 50.
        /// </summary>
        Rect NoticeScreenFromTrial37(Rect r) { return new Rect(SafeFrame.Frame.x + r.x * ui, SafeFrame.Frame.y + r.y * ui, r.width * ui, r.height * ui); }

        bool DrawTrialChecklist()
        {
            trialDetails37 = default;
            if (!trialDetailsOpen37 || !trialLayout26.valid) return false;
            TrialLayout26 layout = trialLayout26;
            float d = layout.density;
            float guiScale = d / Mathf.Max(0.001f, ui);
            // The current task is the first one not done, in order, even if later tasks are done.
            // With tasks A, B, C and done {A, C}, current is 1 and B's text is shown. Once every
            // task is done, TRIAL COMPLETE is shown.
            int current = 0; while (current < SoulTrial.ActiveTasks.Length && SoulTrial.done.Contains(SoulTrial.ActiveTasks[current])) current++;
            string detail = SafeText(Loc.T(current < SoulTrial.ActiveTasks.Length ? SoulTrial.ActiveTaskText[current] : "TRIAL COMPLETE"));
            GUIStyle sizeStyle = Style16(Mathf.CeilToInt(13f * d), false);
            // Width is 280 scaled to GUI units, but never more than the view width minus 24. The
            // text wraps at that width in pixels, less 24·density of padding.
            float width = Mathf.Min(280f * guiScale, VW - 24f * guiScale);
            ChatText09.Layout wrappedDetail = ChatText09.Wrap(detail, sizeStyle, width * ui - 24f * d, 0);
            float detailHeight = sizeStyle.CalcSize(new GUIContent(wrappedDetail.text)).y;
            bool signedStore = Entitlements.CanLinkToStore && Online.SignedIn;
            // Height is the wrapped text, plus 38·density for padding and the not-saved line, plus
            // 50·density when the unlock button is shown, converted back to GUI units.
            float height = (detailHeight + 38f * d + (signedStore ? 50f * d : 0f)) / ui;
            // The panel is clamped to an 8-unit margin from the screen edges and sits 6 units
            // below the trial bar.
            Rect details = new(Mathf.Clamp(layout.panel.x, 8f * guiScale, VW - width - 8f * guiScale),
                layout.panel.yMax + 6f * guiScale, width, height);
            trialDetails37 = details;
            Block(details);
            ReserveNotice10(details);
            TrialPlate26(details, SoulTrial.TrialColor, 0);
            Rect in37 = NoticeScreen10(details);
            Matrix4x4 content = UnityEngine.GUI.matrix;
            try
            {
                UnityEngine.GUI.matrix = Matrix4x4.identity;
                TrialLabel26(new Rect(in37.x + 12f * d, in37.y + 8f * d, in37.width - 24f * d, detailHeight), wrappedDetail.text, sizeStyle, Art.Hex("fff0d3"), TextAnchor.MiddleLeft);
                TrialLabel26(new Rect(in37.x + 12f * d, in37.y + 12f * d + detailHeight, in37.width - 24f * d, 18f * d), Loc.Pt ? "O progresso não é salvo" : "Progress is not saved", layout.bodyStyle, Art.Hex("c4bcda"), TextAnchor.MiddleLeft);
            }
            finally { UnityEngine.GUI.matrix = content; }

            if (signedStore)
            {
                Rect unlock = new(details.x + 8f * guiScale, details.yMax - 50f * guiScale, details.width - 16f * guiScale, 44f * guiScale);
                // The store item follows the trial: the awakened product while awakened, otherwise
                // soulreaper.
                string id = SoulTrial.IsAwakened ? "awakened" : "soulreaper";
                Store.Prepare(id);
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && unlock.Contains(mouse)) Store.Open(id);
                TrialPlate26(unlock, SoulTrial.TrialColor, 0, true);
                content = UnityEngine.GUI.matrix;
                try
                {
                    UnityEngine.GUI.matrix = Matrix4x4.identity;
                    TrialLabel26(NoticeScreenFromTrial37(unlock), Loc.Pt ? "DESBLOQUEAR" : "UNLOCK", layout.actionStyle, Art.Hex("fff0d3"), TextAnchor.MiddleCenter);
                }
                finally { UnityEngine.GUI.matrix = content; }
                if (unlock.Contains(mouse) && clicked && clickButton == 0) clicked = false; // detail purchase prompt is not a combat click
            }
            // Reports hover over the whole panel, so DrawMobileTrial24 keeps the details open on
            // clicks inside it.
            return details.Contains(mouse);
        }
    }
}
