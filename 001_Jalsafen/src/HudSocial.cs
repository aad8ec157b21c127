using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud
    {
        /// <summary>
        /// Draws one editable text row for the social panel and returns the value after any edit,
        /// so the caller must store the result. On touch screens the text comes from the MobileText
        /// editor, polled by id, and a tap on the row opens that editor. On other devices an IMGUI
        /// TextField is drawn over SocialArt01.Row art. In both modes a muted placeholder label is
        /// shown while the value is empty.
        /// </summary>
        private string SocialField01(Rect r, string value, int max,
            MobileText.Kind kind, string id, string label)
        {
            // A null value becomes empty, so the Length checks below never throw.
            value = value ?? "";
            // Editing is allowed only while the panel is open, not releasing, and at least 95%
            // through its open phase. During the open or close animation the row is drawn but
            // inert.
            bool editable = socialOpen01 && !socialRelease01 && socialPhase01 >= 0.95f;
            SocialArt01.Row(r, false);
            // Records the row in screen pixels by scaling the local rect and offsetting it by the
            // safe-frame origin. For example, r at (20,30) sized 200x40 with scale 2 and a safe
            // origin of (0,50) gives (40,110) sized 400x80. DrawSocial01 clears this list at the
            // start of every pass.
            socialActionPixels01.Add(new Rect(socialSafe01.position + r.position * socialDrawScale02, r.size * socialDrawScale02));
            if (TouchControls.Active)
            {
                if (editable)
                {
                    // Pulls any text the mobile editor has committed for this id into value. The
                    // second result is discarded.
                    MobileText.Poll(id, ref value, out _);
                    // Polled text can be longer than max, so it is cut to the limit here. With max
                    // 16, a 20-character entry keeps its first 16 characters.
                    if (value.Length > max) value = value.Substring(0, max);
                }
                // An empty value shows the localized label in the muted colour. Any other value
                // shows in ivory.
                SocialText01(new Rect(r.x + 10f, r.y + 2f, r.width - 20f, r.height - 4f),
                    value.Length > 0 ? value : Loc.T(label), 16f,
                    value.Length > 0 ? SocialArt01.Ivory : SocialArt01.Muted,
                    true, false, TextAnchor.MiddleLeft);
                // Only a primary-button click inside the row opens the editor, and only while the
                // row is editable.
                if (editable && clicked && clickButton == 0 && r.Contains(mouse))
                {
                    // Clearing clicked stops other controls drawn later in this pass from reacting
                    // to the same tap. Suppressing primary input until release keeps the tap from
                    // also reaching the game.
                    clicked = false;
                    GameInput.SuppressPrimaryUntilRelease();
                    MobileText.Open(id, label, value, kind, max);
                }
                // The touch path ends here, so the IMGUI field below is never drawn on touch
                // screens.
                return value;
            }

            // The style is built once and cached. Its backgrounds are nulled so only the row art
            // shows, and its text is ivory in the normal, hover and focused states.
            if (socialFieldStyle01 == null)
            {
                socialFieldStyle01 = new GUIStyle(GUI.skin.textField)
                {
                    fontSize = 16,
                    padding = new RectOffset(10, 10, 4, 4),
                    alignment = TextAnchor.MiddleLeft,
                    richText = false
                };
                socialFieldStyle01.normal.background = socialFieldStyle01.hover.background =
                    socialFieldStyle01.focused.background = null;
                socialFieldStyle01.normal.textColor = socialFieldStyle01.hover.textColor =
                    socialFieldStyle01.focused.textColor = SocialArt01.Ivory;
            }
            // The font is set again on every call because socialReading01 is assigned by
            // SocialFonts01 rather than at style creation.
            socialFieldStyle01.font = socialReading01;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && editable;
            // Naming the control lets the focus check below compare the focused control against
            // id.
            GUI.SetNextControlName(id);
            // TextField enforces the max length itself on this path.
            value = GUI.TextField(r, value, max, socialFieldStyle01);
            GUI.enabled = wasEnabled;
            // The placeholder appears only when the value is empty and the field lacks focus, so a
            // focused empty field shows just its caret.
            if (value.Length == 0 && GUI.GetNameOfFocusedControl() != id)
                SocialText01(new Rect(r.x + 10f, r.y + 2f, r.width - 20f, r.height - 4f), label, 16f,
                    SocialArt01.Muted, false, false, TextAnchor.MiddleLeft);
            return value;
        }

        /// <summary>
        /// Draws the legacy social overlay for one IMGUI event. It handles Esc first, loads fonts,
        /// and resets the per-pass hit lists. It then hands off to a unified drawer when one is
        /// enabled and claims the frame. Otherwise it scales the GUI into the safe frame, sizes and
        /// places the panel, and draws the current view. A finally block restores every shared
        /// value it changed.
        /// </summary>
        private void DrawSocial01()
        {
            // Esc is checked before anything is drawn, using the rebindable key. Consuming the
            // event keeps other GUI code from handling it too.
            if (socialOpen01 && Event.current.type == EventType.KeyDown &&
                Event.current.keyCode == Keybinds.Get(GameInput.K.Esc))
            {
                SocialEscape01();
                Event.current.Use();
                return;
            }
            SocialFonts01();
            // Action rects are rebuilt on every event. Text probes are reset only when a Repaint
            // event begins.
            socialActionPixels01.Clear();
            if (Event.current.type == EventType.Repaint) socialTextProbes01.Clear();
            // Each LiveConfig flag defaults to 0 within the range 0..1, and a value above 0.5
            // counts as on. A unified drawer returning true ends the pass here, before any matrix
            // or field is changed, so nothing needs restoring.
            if (LiveConfig.F("ux.social", 0f, 0f, 1f) > 0.5f && UxSocialRouted && DrawSocialUnified()) return;
            if (LiveConfig.F("ux.socialcards", 0f, 0f, 1f) > 0.5f && UxSocialCardsRouted && DrawSocialCardsUnified()) return;
            // Saves the shared GUI state that is overwritten below. The finally block puts it all
            // back.
            Matrix4x4 oldMatrix = GUI.matrix;
            float oldUi = ui, oldW = VW, oldH = VH; Vector2 oldMouse = mouse; Color oldColor = GUI.color;
            // The pixel ratio is floored at 1, so the UI never draws smaller than one unit per
            // pixel.
            float pixelRatio = Mathf.Max(1f, PauseDisplayMetrics.PixelRatio);
            socialSafe01 = SafeFrame.Frame;
            // The Player, More and Report views are small context cards. On touch screens they also
            // keep clear of the device safe area.
            bool fixedSocial = socialView01 == SocialView01.Player
                || socialView01 == SocialView01.More || socialView01 == SocialView01.Report;
            if (fixedSocial && TouchControls.Active)
                socialSafe01 = SocialContextLayout31.SafeArea(socialSafe01, Screen.safeArea, Screen.height);
            // Context cards leave the compact choice to the layout helper. Other views are compact
            // on touch screens or when the safe height in logical pixels is below UxStDeskH; for
            // example, a 1440-pixel height at ratio 2 is compared as 720.
            bool compact = fixedSocial
                ? SocialContextLayout31.Compact(TouchControls.Active, socialSafe01.height / pixelRatio)
                : TouchControls.Active || socialSafe01.height / pixelRatio < UxStDeskH;
            // The enlarged desktop board is used only when the view is neither compact nor a
            // context card.
            SocialDesktopBoard02 = !compact && !fixedSocial;
            bool equipmentWide = socialView01 == SocialView01.Equipment;
            // The desktop board draws at 1.4x, or 1.6x for Equipment; for example, ratio 1.5 with
            // Equipment gives a drawScale of 2.4.
            float socialScale = SocialDesktopBoard02 ? (equipmentWide ? 1.6f : 1.4f) : 1f;
            float drawScale = pixelRatio * socialScale;
            socialDrawScale02 = drawScale;
            ui = drawScale;
            // VW and VH become the safe frame's size in scaled units. A 1920-pixel width at
            // drawScale 2.4 gives VW 800.
            VW = socialSafe01.width / drawScale; VH = socialSafe01.height / drawScale;
            // This matrix maps virtual units to screen pixels, with its origin at the safe frame's
            // corner.
            GUI.matrix = Matrix4x4.TRS(socialSafe01.position, Quaternion.identity, new Vector3(drawScale, drawScale, 1f));
            // Moves the pointer into the same virtual space, so hit tests against panel rects line
            // up.
            mouse = UxSocPointer(GUI.matrix);
            // Board sizes are divided by socialScale, so the authored size survives the extra
            // scale. For example, 1240 / 1.4 ≈ 885.7 units, which draws at 1240 pixels times the
            // pixel ratio. Every width is capped at VW - 16.
            float pw = fixedSocial ? Mathf.Min(compact ? 580f : 480f, VW - 16f)
                : Mathf.Min(compact ? 1000f : (equipmentWide ? 1440f : 1240f) / socialScale, VW - 16f);
            float ph = Mathf.Min(compact ? 358f : (equipmentWide ? 740f : 620f) / socialScale, VH - 16f);
            // Context cards replace the board height with their own: 286 when compact, 540
            // otherwise, still capped at VH - 16.
            if (socialView01 == SocialView01.Player ||
                socialView01 == SocialView01.More || socialView01 == SocialView01.Report)
                ph = Mathf.Min(compact ? 286f : 540f, VH - 16f);
            Rect panel;
            if (socialView01 == SocialView01.Player ||
                socialView01 == SocialView01.More || socialView01 == SocialView01.Report)
            {
                // The anchor is converted from screen pixels into virtual units. The previous
                // socialFrozen01 is passed in and the result stored back, so the card's placement
                // carries from frame to frame.
                socialFrozen01 = SocialContextLayout31.Place(
                    new Rect(0f, 0f, VW, VH), (socialAnchor01 - socialSafe01.position) / drawScale,
                    new Vector2(pw, ph), socialFrozen01);
                panel = socialFrozen01;
            }
            else panel = new Rect((VW - pw) * 0.5f, (VH - ph) * 0.5f, pw, ph);
            // Stores the panel's rect in screen pixels, using the same mapping as the action
            // rects.
            socialPanelPixels01 = new Rect(socialSafe01.position + panel.position * drawScale, panel.size * drawScale);
            // A cubic ease-out of the open phase scales the alpha. For example, phase 0.5 gives 1
            // - 0.5³ = 0.875.
            float eased = 1f - Mathf.Pow(1f - socialPhase01, 3f);
            GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, oldColor.a * eased);
            // Every return inside the try still runs the finally block, so the matrix, the virtual
            // size, the pointer, the colour and the click flag are always restored.
            try
            {
                // A primary click outside the panel closes it before anything is drawn. The
                // exception is while the panel is releasing or the party transfer modal is
                // visible.
                if (clicked && clickButton == 0 && !panel.Contains(mouse) && socialOpen01 &&
                    !socialRelease01 && !SocialPartyTransferModalVisible06) { CloseSocial01(); return; }
                // Equipment draws no shared backdrop here. Chat and hub tab 3 use the party-loot
                // panel art, and every other view uses the SocialArt02 panel.
                if (socialView01 != SocialView01.Equipment)
                {
                    if (socialView01 == SocialView01.Chat ||
                        (socialView01 == SocialView01.Hub && socialTab01 == 3))
                        PartyLootArt06.Panel(panel);
                    else SocialArt02.Panel(panel, compact);
                }
                if (socialView01 == SocialView01.Player) { DrawSocialPlayer01(panel, compact); return; }
                if (socialView01 == SocialView01.More || socialView01 == SocialView01.Report)
                { DrawSocialMore01(panel, compact); return; }
                DrawSocialBoard02(panel, compact);
            }
            finally
            {
                // Clearing clicked at the end means one click is handled by at most one social
                // pass.
                GUI.matrix = oldMatrix; ui = oldUi; VW = oldW; VH = oldH; mouse = oldMouse; GUI.color = oldColor; clicked = false;
            }
        }

        /// <summary>
        /// Finds the target remote player by id. It returns null when the id is null or empty, or
        /// when Net.Remotes has no entry for it.
        /// </summary>
        private RemotePlayer SocialRemote01()
        {
            return !string.IsNullOrEmpty(socialRemote01) && Net.Remotes.TryGetValue(socialRemote01, out RemotePlayer remote)
                ? remote : null;
        }

        /// <summary>
        /// Prefers the loaded CoreSocial profile when no account is targeted (id ≤ 0) or when the
        /// ids match. Otherwise it builds a profile from the live remote player, marked online and,
        /// when the player is not a guest, live if a channel is found. It returns null when neither
        /// source is available. The built profile's accountId is left at its default.
        /// </summary>
        private SocialProfile SocialShown01()
        {
            SocialProfile authority = CoreSocial.Profile;
            if (authority != null && (socialAccount01 <= 0 || authority.accountId == socialAccount01))
                return authority;
            RemotePlayer remote = SocialRemote01();
            return remote ? new SocialProfile
            {
                account = remote.accountName, heroName = remote.heroName, level = remote.level,
                classId = (int)remote.cls, vip = remote.vip, rank = remote.leaderboardRank,
                live = !remote.guest && TwitchLink.LiveChannel(remote.accountName) != null, online = true
            } : null;
        }

        /// <summary>
        /// Linear scan for a row with a matching accountId. A null list or an id ≤ 0 gives false,
        /// and null rows are skipped.
        /// </summary>
        private bool SocialRelation01(SocialProfile[] list, int id)
        {
            if (list != null && id > 0)
                foreach (SocialProfile row in list) if (row != null && row.accountId == id) return true;
            return false;
        }

        /// <summary>
        /// Falls back from hero name to account name, then to the localized "Adventurer". A null
        /// person reaches that last case.
        /// </summary>
        private static string SocialDisplayName01(SocialProfile person)
        {
            return !string.IsNullOrEmpty(person?.heroName) ? person.heroName
                : string.IsNullOrEmpty(person?.account) ? Loc.T("Adventurer") : person.account;
        }

        /// <summary>
        /// Draws the portrait, name, class line and badge strip for a profile. With no profile it
        /// shows only a loading or generic title.
        /// </summary>
        private void DrawSocialIdentity01(Rect r, SocialProfile person, bool mobile)
        {
            if (person == null)
            {
                SocialText01(r, CoreSocial.ProfileLoading ? "Loading player..." : "Player", 19f, SocialArt01.Ivory, false, false, TextAnchor.MiddleLeft);
                return;
            }
            // The mobile portrait size follows the row height, clamped to 58..78. A height of 230
            // gives 62, and a height of 300 gives 78.
            float size = mobile ? Mathf.Min(78f, Mathf.Max(58f, r.height - 168f)) : 96f;
            Rect portrait = new Rect(r.x, r.y, size, size);
            SocialArt01.Portrait(portrait);
            RemotePlayer remote = SocialRemote01();
            // Only a remote player gets a rendered hero. The stage component is added to this
            // GameObject on first use and asked for a texture at the portrait's pixel size.
            if (remote)
            {
                if (!socialStage01) socialStage01 = gameObject.AddComponent<SocialHeroStage01>();
                Texture render = socialStage01.RequestRemote(remote,
                    Mathf.RoundToInt(portrait.width * ui), Mathf.RoundToInt(portrait.height * ui));
                // The render may be missing until it is ready, in which case only the frame shows.
                // Otherwise the render is inset 3 units inside the frame.
                if (render) GUI.DrawTexture(new Rect(portrait.x + 3f, portrait.y + 3f, portrait.width - 6f, portrait.height - 6f),
                    render, ScaleMode.ScaleToFit, true);
            }
            else SocialArt01.Icon(new Rect(portrait.x + UxSdSep, portrait.y + UxSdSep, portrait.width - 24f, portrait.height - 24f), "friend", SocialArt01.Ivory);
            // Mobile stacks the text under the portrait. Desktop places it to the right of the
            // portrait.
            float x = mobile ? r.x : r.x + size + UxSdSep;
            float y = mobile ? r.y + size + 8f : r.y;
            float width = mobile ? r.width : r.width - size - 14f;
            SocialText01(new Rect(x, y, width, mobile ? 28 : 34), SocialDisplayName01(person), mobile ? 18 : VipGlyphSize07, SocialArt01.Ivory, true, true, TextAnchor.MiddleLeft);
            // A known level shows the class and level, with the class id clamped to 0..5 before
            // the cast. Without a level the line shows Online or Offline.
            string client = person.level > 0
                ? Loc.T(((PlayerClass)Mathf.Clamp(person.classId, 0, 5)).ToString()) + " · " + Loc.T("LV ") + person.level
                : Loc.T(person.online ? "Online" : "Offline");
            SocialText01(new Rect(x, y + (mobile ? 28 : 36), width, mobile ? 22 : 26), client, mobile ? 15 : 18, SocialArt01.Muted, true, false, TextAnchor.MiddleLeft);
            // Badges are laid left to right and ax advances only after a shown badge, so absent
            // badges leave no gap.
            float ax = x, ay = y + (mobile ? 53 : 69);
            if (person.vip)
            {
                SocialArt01.Icon(new Rect(ax, ay, 20f, 19f), "vip", Color.white);
                SocialText01(new Rect(ax + 23f, ay - 2f, 27f, 23f), "VIP", mobile ? 14 : 16, SocialArt01.Gold, true, false, TextAnchor.MiddleLeft);
                ax += UxCdBar;
            }
            if (person.rank > 0)
            {
                SocialArt01.Icon(new Rect(ax, ay, 17f, 19f), "rank", Color.white);
                SocialText01(new Rect(ax + 20f, ay - 2f, 45f, 23f), "#" + person.rank, mobile ? 14 : 16, SocialArt01.Ivory, true, false, TextAnchor.MiddleLeft);
                ax += 66f;
            }
            if (person.live)
            {
                SocialArt01.Icon(new Rect(ax, ay + 2f, UxSdSep, UxDeskReadPx), "live", Color.white);
                SocialText01(new Rect(ax + 16f, ay - 2f, 36f, 23f), "LIVE", mobile ? 14 : 16,
                    Art.Hex("ff7887"), true, false, TextAnchor.MiddleLeft);
            }
        }

        /// <summary>
        /// Draws the player context card: identity, close button, four actions, More options and a
        /// status line.
        /// </summary>
        private void DrawSocialPlayer01(Rect panel, bool mobile)
        {
            SocialProfile shown = SocialShown01();
            SocialContextLayout31.PlayerCard card = new SocialContextLayout31.PlayerCard(panel, mobile);
            Rect identity = card.Identity;
            DrawSocialIdentity01(identity, shown, mobile);
            if (SocialButton01(card.Close, "X", null, false, true, 16f, false, UxHdAccount, false, false)) { CloseSocial01(); return; }
            float px = card.Font;
            float lx = card.Symbol;
            // Actions need the local profile, a shown account with a positive id, and a service
            // that is ready, available and not busy. notSelf adds the rule that the target is not
            // the local actor.
            bool actionable = CoreSocial.Profile != null && shown != null && shown.accountId > 0
                && !CoreSocial.Busy && CoreSocial.Ready && CoreSocial.Available;
            bool friend = shown != null && SocialClientState.Contains(CoreSocial.State?.friendIds, shown.accountId);
            bool incoming = shown != null && SocialClientState.Contains(CoreSocial.State?.incomingIds, shown.accountId);
            bool outgoing = shown != null && SocialClientState.Contains(CoreSocial.State?.outgoingIds, shown.accountId);
            bool notSelf = actionable && shown.accountId != CoreSocial.Actor;
            bool inParty = shown != null && SocialRelation01(CoreSocial.State?.members, shown.accountId);
            bool blocked = shown != null && SocialClientState.Contains(CoreSocial.State?.blockedIds, shown.accountId);
            // A party counts as full at four members.
            bool partyFull = CoreSocial.HasParty && (CoreSocial.State.members?.Length ?? 0) >= 4;
            // The label reads "✓ Group" when the target is already in the party, "Group 4 / 4"
            // when the party is full, and "Invite to group" otherwise.
            string groupLabel = inParty ? "✓ " + Loc.T("Group")
                : (partyFull ? Loc.T("Group") + " 4 / 4" : "Invite to group");
            // Inviting requires notSelf, a target not yet in the party, room in the party, and a
            // target that is not blocked.
            if (SocialButton01(card.Action(0), groupLabel, "social", true, notSelf && !inParty && !partyFull && !blocked, px, !mobile, lx, true))
                CoreSocial.Invite(shown.accountId);
            // An incoming request turns the action into an accept. The button stays disabled once
            // the two are friends or a request has been sent.
            string friendLabel = friend ? "Friends" : (incoming ? "Accept friendship" : (outgoing ? "Request sent" : "Add friend"));
            if (SocialButton01(card.Action(1), friendLabel, "friend", false, notSelf && !friend && !outgoing && !blocked, px, !mobile, lx, true))
                CoreSocial.Act(incoming ? "friend_accept" : "friend_request", shown.accountId);
            // Equipment and Bond need only actionable, not notSelf, so they stay enabled on the
            // player's own card.
            if (SocialButton01(card.Action(2), "View equipment", "inspect", false, actionable, px, !mobile, lx, true))
                OpenSocialEquipment04();
            if (SocialButton01(card.Action(3), "Adventure bond", "bond", false, actionable, px, !mobile, lx, true))
            { socialView01 = SocialView01.Bond; SocialConsume01(); }
            Rect row = card.More;
            // Opening More also clears any pending confirmation, so a fresh menu never starts
            // mid-confirm.
            if (SocialButton01(row, "More options", "more", false, notSelf, mobile ? 16 : 18, false, mobile ? 30 : 36, false, true))
            {
                socialView01 = SocialView01.More; socialConfirm01 = null; SocialConsume01();
            }
            // On mobile the status sits just above the More row. On desktop it sits near the
            // panel's bottom edge.
            if (mobile && !string.IsNullOrEmpty(CoreSocial.Status))
                SocialText01(new Rect(identity.x, row.y - 32f, identity.width, 28f), CoreSocial.Status, 13f, SocialArt01.Muted,
                    false, false, TextAnchor.MiddleLeft);
            if (!mobile && !string.IsNullOrEmpty(CoreSocial.Status))
                SocialText01(new Rect(panel.x + MobileTouch, panel.yMax - MobileTrackDivider, panel.width - 96f, 20f),
                    CoreSocial.Status, 13f, SocialArt01.Muted, false, false, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Draws a sub-view header with a title, a back button and a close button. compact is
        /// recomputed here from touch input and VH.
        /// </summary>
        private void SocialBack01(Rect p, string title)
        {
            bool compact = TouchControls.Active || VH < UxStDeskH;
            float pad = compact ? VipGlyphPitch07 : 36;
            float y = compact ? 14 : 20;
            SocialText01(new Rect(p.x + pad, p.y + y, p.width - pad - 142f, 32f), title, 20f, SocialArt01.Ivory, false, false, TextAnchor.MiddleLeft);
            if (SocialButton01(new Rect(p.xMax - (compact ? 116 : VipAtlasHeight07), p.y + (compact ? 10 : 18), UxCdBar, 44f), "<", null, false, true, 16f, false, UxHdAccount, false, false))
            {
                // Back returns to the player card when a target account or remote is set, except
                // from Chat. Otherwise it returns to the hub.
                socialView01 = socialView01 != SocialView01.Chat && (socialAccount01 > 0 || !string.IsNullOrEmpty(socialRemote01))
                    ? SocialView01.Player : SocialView01.Hub;
                SocialConsume01();
            }
            if (SocialButton01(new Rect(p.xMax - (compact ? 56 : 68), p.y + (compact ? 10 : 18), 44f, 44f), "X", null, false, true, 16f, false, UxHdAccount, false, false)) CloseSocial01();
        }

        public Rect SocialPartyCompactPixels { get; private set; }

        private bool DrawPartyCompact01()
        {
            return DrawPartyCompact06();
        }

        /// <summary>
        /// Refreshes the bond owner first, so a newly targeted person's tab reset shows in this
        /// pass. The three tabs share the width minus two 4-unit gaps; a width of 308 gives three
        /// 100-unit tabs at offsets 0, 104 and 208.
        /// </summary>
        private void SocialBondTabs02(Rect r)
        {
            SocialBondTarget02();
            string[] labels = new[] { "Progress", "Benefits", "Milestones" };
            float width = (r.width - 8f) / labels.Length;
            for (int i = 0; i < labels.Length; i++)
            {
                if (SocialButton01(new Rect(r.x + i * (width + 4f), r.y, width, 44f),
                    labels[i], null, socialBondTab02 == i, true, 13f, false, UxHdAccount, false, false))
                {
                    socialBondTab02 = i;
                    SocialConsume01();
                }
            }
        }

        /// <summary>
        /// Resets the tab to Progress when the loaded profile matches the target but differs from
        /// the last recorded owner. Switching people therefore starts on the first tab.
        /// </summary>
        private void SocialBondTarget02()
        {
            SocialProfile target = CoreSocial.Profile;
            if (target != null && target.accountId == socialAccount01 && socialBondOwner02 != target.accountId)
            {
                socialBondOwner02 = target.accountId;
                socialBondTab02 = 0;
            }
        }

        /// <summary>
        /// Shows a loading or status line until the loaded profile matches the targeted account and
        /// a directed bond exists.
        /// </summary>
        private void DrawSocialBond02(Rect body, bool compact)
        {
            SocialProfile target = CoreSocial.Profile;
            SocialBond bond = SocialClientState.DirectedBond(target);
            if (target == null || socialAccount01 <= 0 || target.accountId != socialAccount01 || bond == null)
            {
                SocialText01(new Rect(body.x + UxSdSep, body.y + 8f, body.width - 24f, 44f),
                    CoreSocial.ProfileLoading ? "Loading player..."
                    : string.IsNullOrEmpty(CoreSocial.Status) ? "Loading social features..." : CoreSocial.Status,
                    16f, SocialArt01.Muted, false, false, TextAnchor.MiddleLeft);
                return;
            }
            SocialBondTarget02();
            float gap = compact ? 8f : 14f;
            // The pair art takes 46% of the width after the gap (43% when compact). A body of 800
            // with a gap of 14 gives 361.56 units.
            float boardWidth = (body.width - gap) * (compact ? 0.43f : 0.46f);
            Rect board = new Rect(body.x, body.y, boardWidth, body.height);
            Rect right = new Rect(board.xMax + gap, body.y, body.width - boardWidth - gap, body.height);
            DrawSocialBondPair02(board, target, bond, compact);

            SocialArt02.Card(right, false, true);
            Rect content = new Rect(right.x + 22f, right.y + UxSdSep, right.width - 40f, right.height - 24f);
            // Tab 1 shows benefits and tab 2 shows milestones. Any other value, including 0, shows
            // the journey.
            if (socialBondTab02 == 1) DrawSocialBondBenefits02(content, bond, compact);
            else if (socialBondTab02 == 2) DrawSocialBondMilestones02(content, target, bond, compact);
            else DrawSocialBondJourney02(content, bond, compact);
            DrawSocialBondFooter02(target);
        }

        /// <summary>
        /// Draws both heroes, the tier emblem, a names strip and a tier ribbon. Tier is clamped to
        /// 0..4.
        /// </summary>
        private void DrawSocialBondPair02(Rect r, SocialProfile person, SocialBond bond, bool compact)
        {
            SocialArt02.Stage(r, "bond");
            int tier = Mathf.Clamp(bond.tier, 0, 4);
            float labelH = compact ? 29f : 40f;
            float namesH = compact ? 22f : 34f;
            Rect stage = new Rect(r.x + 4f, r.y + 2f, r.width - 8f, Mathf.Max(44f, r.height - labelH - namesH));
            // Each hero rect is half the stage plus an overlap of 5.5% of the stage width. With a
            // width of 300 the left rect spans 0..166.5 and the right spans 133.5..300, so the two
            // meet in the middle.
            float overlap = stage.width * 0.055f;
            float heroW = stage.width * 0.50f;
            SocialProfile self = CoreSocial.State?.self;
            // The local hero is drawn only when the state's self profile belongs to the current
            // actor.
            if (self != null && self.accountId == CoreSocial.Actor)
                DrawSocialBondHero02(new Rect(stage.x, stage.y, heroW + overlap, stage.height), self);
            DrawSocialBondHero02(new Rect(stage.x + heroW - overlap, stage.y, heroW + overlap, stage.height), person);
            // The emblem is clamped in size and sits just above the names strip. It shows badgeN
            // for tiers 1..4 and the plain bond emblem at tier 0.
            float emblemSize = Mathf.Clamp(stage.height * 0.40f, UxHdAccount, 94f);
            SocialArt02.Icon(new Rect(stage.center.x - emblemSize * 0.5f, r.yMax - labelH - namesH - emblemSize - 2f,
                emblemSize, emblemSize), tier > 0 ? "badge" + tier : "bond-emblem", Color.white);

            Rect names = new Rect(r.x + 7f, r.yMax - labelH - namesH, r.width - 14f, namesH);
            SocialArt02.Card(names, false);
            SocialText01(new Rect(names.x + 4f, names.y, names.width * 0.48f - 4f, names.height),
                self != null && self.accountId == CoreSocial.Actor ? SocialDisplayName01(self) : Loc.T("You"),
                compact ? 13 : 16, SocialArt01.Ivory, true, false, TextAnchor.MiddleCenter);
            SocialText01(new Rect(names.center.x + 3f, names.y, names.width * 0.48f - 3f, names.height),
                SocialDisplayName01(person), compact ? 13 : 16, SocialArt01.Ivory, true, false, TextAnchor.MiddleCenter);

            Rect tierRibbon = new Rect(r.x + 7f, r.yMax - labelH, r.width - 14f, labelH);
            SocialArt02.Card(tierRibbon, false, true);
            SocialText01(new Rect(tierRibbon.x + 8f, tierRibbon.y + 2f, tierRibbon.width - 16f, tierRibbon.height - 4f),
                SocialTierName01(tier), compact ? 16 : 22, SocialPaperInk02, false, false, TextAnchor.MiddleCenter);
        }

        private void DrawSocialBondHero02(Rect r, SocialProfile profile)
        {
            Texture render = SocialPortrait02(profile, r, false);
            if (render) GUI.DrawTexture(r, render, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Stacks the title, the two objective rows beside the rift art, the variety line, the
        /// perks and the tier path. Heights under 205 use the tiny layout, and heights of 240 or
        /// more use the roomy one.
        /// </summary>
        private void DrawSocialBondJourney02(Rect r, SocialBond bond, bool compact)
        {
            bool tiny = r.height < 205f;
            bool roomy = r.height >= 240f;
            float title = tiny ? 15f : roomy ? 22f : 18f;
            float titleH = SocialBondLineHeight02(title);
            float gap = 2f;
            float labelH = SocialBondLineHeight02(13f);
            float pathH = tiny ? Mathf.Max(22f, labelH)
                : roomy ? 70f
                : 56f;
            float perksH = roomy ? SocialBondLineHeight02(20f) + labelH : labelH;
            float footerH = labelH;
            // The rows get whatever height remains after the fixed bands and four gaps.
            float rowsH = r.height - titleH - pathH - perksH - footerH - gap * 4f;
            float measuredRows = tiny
                ? Mathf.Max(labelH, SocialBondLineHeight02(17f))
                : SocialBondLineHeight02(roomy ? 26f : 22f) + labelH;
            float measuredRowsH = measuredRows * 2f + 2f;
            // When the rows are shorter than two measured lines, height is moved from the path,
            // keeping the path above its floor. With rows short by 10, a path of 70 and a floor of
            // 40, take = min(10, 30) = 10.
            if (rowsH < measuredRowsH)
            {
                float take = Mathf.Min(measuredRowsH - rowsH, Mathf.Max(0f, pathH - (tiny ? 22f : labelH + UxHdAccount)));
                pathH -= take; rowsH += take;
            }
            int tier = Mathf.Clamp(bond.tier, 0, 4);
            SocialText01(new Rect(r.x, r.y, r.width, titleH), "Our journey", title, SocialPaperInk02,
                false, false, TextAnchor.MiddleLeft);

            Rect body = new Rect(r.x, r.y + titleH + gap, r.width, rowsH);
            float rift = body.width * (tiny ? 0.52f : 0.57f);
            float riftGap = tiny ? 8f : 10f;
            Rect portrait = new Rect(body.x, body.y, rift, body.height);
            SocialArt02.Stage(portrait, "rift");
            Rect rows = new Rect(portrait.xMax + riftGap, body.y, body.width - rift - riftGap, body.height);
            float rowSpacing = 2f;
            // The two objective rows split the column height evenly around a 2-unit spacing.
            float rowH = (rows.height - rowSpacing) * 0.5f;
            DrawSocialBondObjective02(new Rect(rows.x, rows.y, rows.width, rowH), "Adventures",
                bond.encounters, bond.nextEncounters, "journal", tiny, roomy);
            SocialArt02.Divider(new Rect(rows.x, rows.center.y, rows.width, 1f));
            DrawSocialBondObjective02(new Rect(rows.x, rows.y + rowH + rowSpacing, rows.width, rowH), "Days",
                bond.days, bond.nextDays, "days", tiny, roomy);

            Rect variety = new Rect(r.x, body.yMax + gap, r.width, labelH);
            string region = Loc.T("Regions") + " " + SocialBondAmount02(bond.regions, bond.nextRegions);
            string type = Loc.T("Types") + " " + SocialBondAmount02(bond.types, bond.nextTypes);
            SocialText01(variety, region + "  ·  " + type, 13f, SocialPaperMuted02, true, false, TextAnchor.MiddleLeft);

            Rect perks = new Rect(r.x, variety.yMax + gap, r.width, perksH);
            DrawSocialBondJourneyPerks02(perks, tier, roomy);

            // Progress toward the next tier is the smallest of the four fractions, so the slowest
            // objective decides; tier 4 counts as complete. Fractions of 0.8, 0.5, 1 and 0.9 give
            // 0.5.
            float raw = tier == 4 ? 1f : Mathf.Min(
                SocialBondFraction02(bond.encounters, bond.nextEncounters),
                SocialBondFraction02(bond.days, bond.nextDays),
                SocialBondFraction02(bond.regions, bond.nextRegions),
                SocialBondFraction02(bond.types, bond.nextTypes));
            DrawSocialBondPath02(new Rect(r.x, perks.yMax + gap, r.width, pathH), tier, raw, tiny);
        }

        /// <summary>
        /// Negative values show as 0, and the " / next" suffix appears only when next is positive.
        /// (3,5) gives "3 / 5", and (-1,0) gives "0".
        /// </summary>
        private static string SocialBondAmount02(int value, int next)
        {
            return Mathf.Max(0, value) + (next > 0 ? " / " + next : "");
        }

        /// <summary>
        /// Measures one bold line of "Ag" at the rounded size, rounds up and adds 1. The cached
        /// style is reconfigured on every call because the font and size vary.
        /// </summary>
        private float SocialBondLineHeight02(float size)
        {
            if (socialBondMeasure02 == null) socialBondMeasure02 = new GUIStyle(socialStyle01);
            socialBondMeasure02.font = socialReading01;
            socialBondMeasure02.fontSize = Mathf.RoundToInt(size);
            socialBondMeasure02.fontStyle = FontStyle.Bold;
            socialBondMeasure02.wordWrap = false;
            socialBondMeasure02.richText = false;
            return Mathf.CeilToInt(socialBondMeasure02.CalcSize(new GUIContent("Ag")).y) + 1f;
        }

        /// <summary>
        /// Inline mode puts the label on the left and the amount on the right in one line.
        /// Otherwise an icon precedes the amount, with the label stacked beneath it.
        /// </summary>
        private void DrawSocialBondObjective02(Rect r, string label, int value, int next, string icon, bool inline, bool roomy)
        {
            string amount = SocialBondAmount02(value, next);
            if (inline)
            {
                float valueW = Mathf.Min(68f, r.width * 0.52f);
                SocialText01(new Rect(r.x, r.y, r.width - valueW - 3f, r.height), label, 13f, SocialPaperMuted02,
                    false, false, TextAnchor.MiddleLeft);
                SocialText01(new Rect(r.xMax - valueW, r.y, valueW, r.height), amount, 17f, SocialPaperInk02,
                    true, false, TextAnchor.MiddleRight);
                return;
            }
            float icon_s = roomy ? VipGlyphSize07 : 18f;
            float textX = r.x + icon_s + 4f;
            float labelH = SocialBondLineHeight02(13f);
            float valueSize = roomy ? 26f : 22f;
            float valueH = SocialBondLineHeight02(valueSize);
            // top centres the amount and label pair vertically in the row.
            float top = r.center.y - (valueH + labelH) * 0.5f;
            SocialArt02.Icon(new Rect(r.x, r.center.y - icon_s * 0.5f, icon_s, icon_s), icon, Color.white);
            SocialText01(new Rect(textX, top, r.xMax - textX, valueH), amount, valueSize, SocialPaperInk02,
                true, false, TextAnchor.MiddleLeft);
            SocialText01(new Rect(textX, top + valueH, r.xMax - textX, labelH), label, 13f, SocialPaperMuted02,
                false, false, TextAnchor.MiddleLeft);
        }

        private void DrawSocialBondJourneyPerks02(Rect r, int tier, bool roomy)
        {
            // Integer division drops any fractional percent from the policy values.
            int xp = SocialBonusPolicy.XpBpsForTier(tier) / TouchJoystick26;
            int gear = SocialBonusPolicy.GearBpsForTier(tier) / TouchJoystick26;
            // Outside the roomy layout both perks share one text line.
            if (!roomy)
            {
                string compact = Loc.T("Potential") + ": +" + xp + "% XP · +" + gear + "% " + Loc.T("Normal gear");
                SocialText01(r, compact, 13f, SocialPaperInk02, true, false, TextAnchor.MiddleLeft);
                return;
            }
            float cellW = (r.width - 8f) * 0.5f;
            float valueH = SocialBondLineHeight02(20f);
            float labelH = SocialBondLineHeight02(13f);
            // Cell 0 shows the XP perk and cell 1 the gear perk, split by an 8-unit gap.
            for (int i = 0; i < 2; i++)
            {
                Rect cell = new Rect(r.x + i * (cellW + 8f), r.y, cellW, r.height);
                SocialArt02.Icon(new Rect(cell.x, cell.center.y - 16f, 32f, 32f),
                    i == 0 ? "bond-emblem" : "equipment-public", Color.white);
                float x = cell.x + UxPauseSessionTile;
                float valueW = Mathf.Min(70f, (cell.width - UxPauseSessionTile) * 0.48f);
                SocialText01(new Rect(x, cell.y, cell.xMax - x - valueW - 4f, valueH),
                    "+" + (i == 0 ? xp : gear) + "%", 20f, SocialPaperInk02, true, false, TextAnchor.MiddleLeft);
                SocialText01(new Rect(cell.xMax - valueW, cell.y, valueW, valueH),
                    "Potential", 13f, SocialPaperMuted02, false, false, TextAnchor.MiddleRight);
                SocialText01(new Rect(x, cell.y + valueH, cell.width - UxPauseSessionTile, labelH),
                    i == 0 ? "Combat XP" : "Normal gear", 13f, SocialPaperMuted02, false, false, TextAnchor.MiddleLeft);
            }
        }

        /// <summary>
        /// Lays four tier badges across equal steps. The tiny layout puts small icons at each
        /// step's left with Roman numerals. Otherwise icons are centred in their steps, with tier
        /// names below and a bar from the first badge centre to the last.
        /// </summary>
        private void DrawSocialBondPath02(Rect path, int tier, float completion, bool tiny)
        {
            float step = path.width / 4f;
            float labelH = SocialBondLineHeight02(13f);
            float icon = tiny ? 22f : Mathf.Min(UxCdBar, path.height - labelH);
            if (!tiny)
            {
                // The bar fills (tier - 1 + completion) / 3, and tier 0 shows empty. Tier 2 at
                // completion 0.5 gives 0.5, and tier 4 clamps to 1.
                SocialArt02.Progress(new Rect(path.x + step * 0.5f, path.y + icon * 0.5f - 4f,
                    step * 3f, 8f), tier == 0 ? 0f : Mathf.Clamp01((tier - 1f + completion) / 3f), SocialArt01.Violet);
            }
            for (int i = 1; i <= 4; i++)
            {
                Rect mark = new Rect(tiny ? path.x + (i - 1) * step + 4f : path.x + (i - 0.5f) * step - icon * 0.5f,
                    path.y, icon, icon);
                // Reached tiers draw fully opaque. Later tiers draw at 40% alpha.
                SocialArt02.Icon(mark, "badge" + i, i <= tier ? Color.white : new Color(1f, 1f, 1f, 0.40f));
                string text = tiny ? new[] { "I", "II", "III", "IV" }[i - 1] : Loc.T(SocialTierName01(i));
                Rect label = tiny ? new Rect(mark.xMax + 3f, path.y, step - icon - 11f, path.height)
                    : new Rect(path.x + (i - 1) * step, path.yMax - labelH, step, labelH);
                SocialText01(label, text, 13f, i <= tier ? SocialPaperInk02 : SocialPaperMuted02,
                    true, false, TextAnchor.MiddleCenter);
            }
        }
    }
}
