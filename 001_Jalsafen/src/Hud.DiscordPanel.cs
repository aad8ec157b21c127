/*
 * Draws a centred Discord-linking panel in immediate-mode GUI, along with helpers that shift HUD
 * groups toward a screen edge on landscape touch screens and helpers that paint a faceted email
 * popup. DrawDiscordPanel runs on every GUI pass. It paints the card, header, Echo stage and
 * reward list, then shows one of four states chosen in order from Online.SignedIn,
 * DiscordLink.Linked and DiscordLink.OAuth. The buttons, fields and close control share the Hud's
 * mouse, clicked and clickButton state. A control that handles a left click sets clicked to false,
 * so later controls in the same pass ignore that click. Ep62Facet, Ep62Text and Ep62Mail paint
 * only during Repaint events.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        bool DrawDiscordPanel(Player p)
        {
            // The card is UxDcDeskW wide and 560 tall, with its top 280 above the view centre, so
            // it is centred on both axes. Positions are rounded to whole pixels.
            var box = new Rect(Mathf.Round(VW / 2f - UxDcDeskW / 2f), Mathf.Round(VH / 2f - 280f), UxDcDeskW, 560f);
            var card = Art.Hex("e8e0d0");
            var dim = Art.Hex("8a8296");
            var bright = Art.Hex("aab2ff");

            // card
            Rect(new Rect(box.x + 6, box.y + 8, box.width, box.height), new Color(0, 0, 0, 0.5f));
            // Painted over the shadow, which was offset by 6 and 8 pixels, so only a strip of
            // shadow shows along the right and bottom edges.
            Rect(box, new Color(0.035f, 0.035f, 0.07f, 0.98f));
            Frame(box, new Color(0.01f, 0.01f, 0.03f, 1f), 3);
            Frame(new Rect(box.x + 4, box.y + 4, box.width - 8, box.height - 8), new Color(Blurple.r, Blurple.g, Blurple.b, 0.6f), 1);

            // poster: Discord-purple gradient with twinkling stars (pixel art, not a photo)
            var head = new Rect(box.x + 6, box.y + 6, box.width - UxSdSep, 96f);
            // The header gradient is made of 8 horizontal bands instead of a per-pixel blend.
            const int UxDcSteps = 8;
            for (int i = 0; i < UxDcSteps; i++)
            {
                // u runs from 0 for the first band to exactly 1 for the last, because it divides
                // by steps minus one. Each band is one pixel taller than its share of the height
                // (96/8 = 12, drawn 13), so rounding leaves no seams.
                float u = i / (float)(UxDcSteps - 1);
                Rect(new Rect(head.x, head.y + i * head.height / UxDcSteps,
                              head.width, head.height / UxDcSteps + 1),
                     Color.Lerp(new Color(0.2f, 0.23f, 0.62f), new Color(0.09f, 0.1f, 0.26f), u));
            }
            const int UxDcStars = 18;
            for (int i = 0; i < UxDcStars; i++)
            {
                // Each star gets a phase from the fractional part of i*0.618, for example i=2
                // gives 0.236. That phase sets the drift speed (0.03 to 0.06 of the width per
                // second) and the start offset. Mathf.Repeat wraps sx to 0..1, so a star that
                // leaves the right side reappears on the left. The height comes from i*0.414 and
                // stays fixed.
                float ph = Mathf.Repeat(i * 0.618f, 1f);
                float sx = Mathf.Repeat(Time.unscaledTime * (0.03f + ph * 0.03f) + ph, 1f);
                Rect(new Rect(Mathf.Round(head.x + 120f + sx * (head.width - 140)),
                              Mathf.Round(head.y + 10 + Mathf.Repeat(i * 0.414f, 1f) * (head.height - 20)), 2, 2),
                     new Color(1, 1, 1, 0.25f));
            }
            // The glyph and its frame share one 60x60 box, offset down by UxPauseSessionTitle.
            DrawDiscordGlyph(new Rect(head.x + 24f, head.y + UxPauseSessionTitle, 60f, 60f), 1f);
            Frame(new Rect(head.x + 24f, head.y + UxPauseSessionTitle, 60f, 60f), new Color(1, 1, 1, 0.35f), 1);
            PixelFont.Draw(head.x + 104, head.y + 22, "DISCORD", 3.2f, Color.white, bold: true);
            Text(new Rect(head.x + 104, head.y + 54, head.width - 160, 24), "Link your account and join our server", 17, Art.Hex("dfe3ff"));

            // close
            var bx = new Rect(box.xMax - 40, box.y + 14, MobileTrackDivider, MobileTrackDivider);
            // Closing only clears discordOpen. The rest of the panel still draws and takes input
            // for the rest of this pass.
            if (Button(bx, "X", 14)) discordOpen = false;

            int echoIdx = Pets.EchoIndex;
            // Ownership is checked only for a valid index. A negative EchoIndex skips the whole
            // left stage, but the right column keeps its fixed x offset.
            bool echoOwn = echoIdx >= 0 && Pets.Owned(p, echoIdx);
            var echoRect = new Rect(box.x + 22, box.y + 120f, 300f, box.height - 142f);
            if (echoIdx >= 0)
            {
                DrawStageBackdrop(echoRect, Pets.All[echoIdx], true);
                // The texture may not be available yet. Unity's object-to-bool check skips drawing
                // until it is, while the backdrop and banner still draw.
                var tex = ElementalStage.I.Request(echoIdx, true, false);
                if (tex)
                {
                    // Fits a 220:250 figure above the 42-pixel banner. Height is tried first, then
                    // width is clamped. Example: a stage 418 tall gives eh=364 and ew=320.3, which
                    // exceeds 290, so ew=290 and eh=329.5.
                    float eh = echoRect.height - 54f, ew = eh * 220f / 250f;
                    if (ew > echoRect.width - 10f) { ew = echoRect.width - 10f; eh = ew * 250f / 220f; }
                    GUI.DrawTexture(new Rect(Mathf.Round(echoRect.center.x - ew / 2f),
                                             Mathf.Round(echoRect.yMax - eh - 34), Mathf.Round(ew), Mathf.Round(eh)),
                                    tex);
                }
                // Half of the horizontal drag delta goes to ElementalStage.I.Drag, but only while
                // the mouse is over the stage.
                if (echoRect.Contains(mouse) && Event.current.type == EventType.MouseDrag)
                    ElementalStage.I.Drag(Event.current.delta.x * 0.5f);
                var banner = new Rect(echoRect.x, echoRect.yMax - 42, echoRect.width, 42);
                Rect(banner, new Color(0.03f, 0.03f, 0.06f, 0.92f));
                PixelFont.Draw(banner.center.x, banner.y + 7, Loc.Raw("ECHO"), 2.2f, Art.Hex("aab2ff"), true);
                // Both the label and its colour depend on echoOwn: green for an owned Echo, amber
                // otherwise.
                PixelFont.Draw(banner.center.x, banner.y + MobileTrackDivider,
                    echoOwn ? "IN YOUR BOOK" : "LEGENDARY ELEMENTAL",
                    UxHdZoom, echoOwn ? Art.Hex("8fe88a") : Art.Hex("ffb43a"), true);
                Frame(echoRect, new Color(0, 0, 0, 0.9f), 3);
                Frame(new Rect(echoRect.x + 3, echoRect.y + 3, echoRect.width - 6, echoRect.height - 6),
                      new Color(Blurple.r, Blurple.g, Blurple.b, 0.4f), 1);
            }

            // 350 is the 22-pixel left margin, plus the 300-pixel stage, plus a 28-pixel gap. cw
            // runs from here to the right margin.
            float px = box.x + 350;                // right column starts after the echo stage
            float cw = box.xMax - MobileTrackDivider - px;
            float y = box.y + 122;
            PixelFont.Draw(px, y, "REWARDS", 1.8f, dim); y += 22;
            // rew and rewc are parallel arrays. The loop is bounded by rew.Length, so rewc needs
            // at least as many entries.
            var rew = new[] { "Echo, an Elemental only linked heroes get (+XP)",
                              "The role of your strongest class",
                              "Your level role, and Top 10 if you get there",
                              "Your mythic drops and new Elementals in the Hall of Fame" };
            var rewc = new[] { Art.Hex("7c86ff"), Art.Hex("ffb43a"), Art.Hex("8fe88a"), Art.Hex("ff5a3a") };
            for (int i = 0; i < rew.Length; i++)
            {
                // A black 10-pixel square with a 6-pixel coloured inset forms the bullet for each
                // reward line.
                Rect(new Rect(px, y + 6, 10, 10), Color.black);
                Rect(new Rect(px + 2, y + 8, 6, 6), rewc[i]);
                Text(new Rect(px + 20, y, cw - 20, 22), rew[i], 15, card);
                y += MobileTrackDivider;
            }
            y += 10;
            Rect(new Rect(px, y, cw, 1), new Color(Blurple.r, Blurple.g, Blurple.b, 0.4f));
            y += UxPauseSessionTitle;

            // Exactly one of four states draws: signed out, linked, the OAuth button flow, or the
            // chat-code flow. Signing in takes precedence over the link state.
            if (!Online.SignedIn)
            {
                Text(new Rect(px, y, cw, 24), "Sign in to link Discord", 20, Color.white);
                y += UxHdAccount;
                TextWrap(new Rect(px, y, cw, 50), "Create a free account to link your hero to Discord.", 14, dim);
                // The panel closes first. If the player exists and is alive, it is moved back to
                // spawn. The game then leaves guest mode and opens class choice at step 0 with a
                // migration pending. Ep62GuestToGate repeats this sequence.
                if (Button(new Rect(px, box.yMax - 82, cw, UxTabsButtonH), "CREATE ACCOUNT", 17))
                {
                    discordOpen = false;
                    // Velocity is zeroed and invuln is set to 3 so the teleport starts from rest.
                    // The camera snaps to the new position instead of following from the old one.
                    if (p && !p.dead) { p.transform.position = World.Spawn; p.vel = Vector3.zero; p.invuln = 3f;
                        if (PixelCamera.I) PixelCamera.I.SnapTo(p.transform.position); }
                    Online.Guest = false; Game.PendingMigration = true;
                    Game.ChoosingClass = true; gateStep = 0; gateFocus = true; Online.Status = "";
                }
            }
            else if (DiscordLink.Linked)
            {
                // condition: show "linked, here are your rewards"
                var badge = new Rect(px, y, cw, UxSdBar);
                Rect(badge, new Color(0.08f, 0.2f, 0.12f, 1f));
                Frame(badge, Art.Hex("8fe88a"), 1);
                PixelFont.Draw(badge.x + 18, badge.y + 14, "LINKED", 2.6f, Art.Hex("8fe88a"), bold: true);
                // Falls back to a generic sentence when no Discord name is known, which avoids
                // showing a bare "@".
                Text(new Rect(badge.x + 18, badge.y + 38, badge.width - 36, 20),
                     string.IsNullOrEmpty(DiscordLink.Name) ? "Your Discord account is linked." : "as @" + DiscordLink.Name,
                     14, card);
                y += 80;
                TextWrap(new Rect(px, y, cw, 50),
                    "Your roles refresh on their own every few minutes. Mythic drops and new Elementals show up in the Hall of Fame.",
                    14, dim);
                // The server button stops 150 short of the column edge, and the 136-wide unlink
                // button fills the right end, which leaves a 14-pixel gap.
                if (Button(new Rect(px, box.yMax - 82, cw - 150, UxTabsButtonH), "OPEN THE SERVER", 17)) Online.OpenLink(DiscordLink.Invite);
                if (Button(new Rect(box.xMax - MobileTrackDivider - 136, box.yMax - 82, 136, UxTabsButtonH), "UNLINK", 14)) DiscordLink.Unlink();
            }
            else if (DiscordLink.OAuth)
            {
                // PrepareStart and Poll are called on every GUI pass while this state is visible,
                // not once when it opens.
                DiscordLink.PrepareStart();
                DiscordLink.Poll();
                TextWrap(new Rect(px, y, cw, 64), "A Discord window opens: authorize DrariRa and you are in. You also join our server, straight into your language channels.", 15, card);
                y += 74;
                var go = new Rect(px, y, cw, 70f);
                const int UxDcPos = 4;
                bool ready = DiscordLink.StartReady;
                // hover requires StartReady, so the button cannot be hovered or clicked until the
                // link start is ready.
                bool hover = go.Contains(mouse) && ready;
                Rect(new Rect(go.x + UxDcPos, go.y + 5, go.width, go.height), new Color(0f, 0f, 0f, 0.5f));
                // Dim purple when not ready, Blurple when ready, and a lighter blue while hovered.
                Rect(go, ready ? (hover ? new Color(0.43f, 0.48f, 1f) : Blurple)
                               : new Color(0.25f, 0.27f, 0.45f));
                Rect(new Rect(go.x, go.y, go.width, 3), new Color(1f, 1f, 1f, 0.25f));
                Rect(new Rect(go.x, go.yMax - 4, go.width, 4), new Color(0f, 0f, 0f, 0.3f));
                Frame(go, hover ? Color.white : new Color(0.02f, 0.02f, 0.08f, 1f), 2);
                DrawDiscordGlyph(new Rect(go.x + 18, go.y + 11, MobileTouch, MobileTouch), 1f, false);
                // Shows "..." until ready. Once DiscordLink.Waiting is set, the label offers to
                // open Discord again.
                string action = !ready ? "..." : DiscordLink.Waiting ? "OPEN DISCORD AGAIN" : "CONNECT WITH DISCORD";
                float actionW = PixelFont.Width(action, 2.6f);
                // The label is centred in the area right of the glyph, which starts 80 in and is
                // go.width-96 wide.
                PixelFont.Draw(go.x + 80 + (go.width - 96 - actionW) / 2f, go.y + MobileTrackDivider,
                    action, 2.6f, Color.white, bold: true);
                // Only a left click acts. Clearing clicked keeps later controls in this pass from
                // seeing the same click.
                if (hover && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.6f, 0.08f); DiscordLink.Connect(); }
                y += 86;
                if (DiscordLink.Waiting)
                {
                    float ph = Time.unscaledTime * 3f;
                    // The cast happens before the modulo, so the dot count cycles 1, 2, 3 every
                    // third of a second. Example: t=1.5 gives ph=4.5, then 4%3=1, which draws 2
                    // dots.
                    Text(new Rect(px, y, cw, 22), "Waiting for Discord" + new string('.', 1 + (int)ph % 3), 16, bright, TextAnchor.MiddleCenter);
                    if (Online.PopupBlocked())
                        Text(new Rect(px, y + 24, cw, 20), "Your browser blocked the window - press the button again.", 13, Art.Hex("ff9a9a"), TextAnchor.MiddleCenter);
                }
                else if (!string.IsNullOrEmpty(DiscordLink.Error))
                    Text(new Rect(px, y, cw, 22), DiscordLink.Error, 13, Art.Hex("ff9a9a"), TextAnchor.MiddleCenter);
                Text(new Rect(px, box.yMax - 44, cw, 20), "We only see your Discord name. You can unlink any time.", 12, dim, TextAnchor.MiddleCenter);
            }
            else
            {
                // Polls on every pass so a link completed in chat can be detected while the panel
                // is open.
                DiscordLink.Poll();
                // fetch a code if we have none yet
                if (!DiscordLink.CodeFresh && !DiscordLink.Busy && string.IsNullOrEmpty(DiscordLink.Error))
                    DiscordLink.RequestCode();

                StepBadge(px, y, "1");
                Text(new Rect(px + 40, y + 2, cw - 220, 24), "Join the DrariRa server", 17, Color.white);
                if (Button(new Rect(box.xMax - MobileTrackDivider - 180, y - 4, 180, UxPauseSessionTile), "JOIN SERVER", 15)) Online.OpenLink(DiscordLink.Invite);
                y += 54;
                StepBadge(px, y, "2");
                Text(new Rect(px + 40, y + 2, cw - 40, 24), "In #link-account, type:", 17, Color.white);
                y += 36;
                var box2 = new Rect(px, y, cw, UxSdBar);
                Rect(box2, new Color(0.06f, 0.06f, 0.12f, 1f));
                Frame(box2, new Color(Blurple.r, Blurple.g, Blurple.b, 0.8f), 2);
                // Shows "/link <code>" when a fresh code exists and "..." while a request is busy.
                // Otherwise the line is empty and the error text is drawn in its place.
                string codeLine = DiscordLink.CodeFresh ? "/link " + DiscordLink.Code :
                                  DiscordLink.Busy ? "..." : "";
                if (codeLine.Length > 0)
                    PixelFont.Draw(box2.x + 20, box2.y + UxPauseSessionTitle, codeLine, 4f, Color.white, bold: true);
                else Text(new Rect(box2.x + 20, box2.y + 20, box2.width - 160, 24), DiscordLink.Error, 14, Art.Hex("ff9a9a"));

                if (DiscordLink.CodeFresh)
                {
                    // copiedT is set to 2 on copy, and the label reads COPIED! while it stays
                    // above 0.
                    if (Button(new Rect(box2.xMax - 124, box2.y + 12, 110, 40f), copiedT > 0 ? "COPIED!" : "COPY", 15))
                    { DiscordLink.Copy("/link " + DiscordLink.Code); copiedT = 2f; }
                    // The remaining time is rounded up to whole seconds and shown as m:ss. For
                    // example, 125.2 gives 126, which shows "2:06".
                    int left = Mathf.CeilToInt(DiscordLink.CodeLeft);
                    Text(new Rect(px, box2.yMax + 6, cw, 18), "The code works for " + (left / 60) + ":" + (left % 60).ToString("00") + ". This window updates on its own.", 12, dim);
                }
                else if (!DiscordLink.Busy && Button(new Rect(box2.xMax - 124, box2.y + 12, 110, 40f), "NEW CODE", 14))
                { DiscordLink.Error = ""; DiscordLink.RequestCode(); }

                // The copy timer counts down only while this code state is drawn, and is clamped
                // at 0.
                copiedT = Mathf.Max(0, copiedT - GuiDt);
                float dots = Time.unscaledTime * 3f;
                string waiting = "Waiting for Discord" + new string('.', 1 + (int)dots % 3);
                Text(new Rect(px, box.yMax - 46, cw, 22), waiting, 15, bright, TextAnchor.MiddleCenter);
            }
            // Returns true while the mouse is inside the card, whichever state was drawn.
            Block(box);
            return box.Contains(mouse);
        }

        /// <summary>
        /// A 28-pixel Blurple square with a faint frame and a centred step number.
        /// </summary>
        void StepBadge(float x, float y, string n)
        {
            var r = new Rect(x, y, 28, 28);
            Rect(r, Blurple);
            Frame(r, new Color(1, 1, 1, 0.4f), 1);
            PixelFont.Draw(r.center.x, r.y + 8, n, 2f, Color.white, true);
        }
        /// <summary>
        /// Does nothing unless touch controls are active, the screen is landscape and ui is above
        /// 0; the ui check keeps the final division defined. footprint is in HUD units relative to
        /// SafeFrame and is scaled by ui into screen pixels. With side space, the gap is measured
        /// from the physical screen edge and is 8*max(density, Pt); otherwise it is measured from
        /// the safe-frame edge as desired, at least 3. If the result overlaps the cutout on the
        /// same side, it moves to the inner side of SafeFrame.Island instead.
        /// </summary>
        Rect MobileHudEdge23(Rect group, Rect footprint, bool right)
        {
            if (!TouchControls.Active || Screen.width <= Screen.height || ui <= 0f) return group;
            var frame = SafeFrame.Frame;
            bool sides = MobileNoticeSideSpace23;
            float density = NoticeDensity19;
            // desired = max(3, round(4*density)). For example, a density of 1.5 gives 6.
            float desired = Mathf.Max(3f, Mathf.Round(4f * density));
            float gap = sides ? 8f * Mathf.Max(density, SafeFrame.Pt) : desired;
            float edge = right ? (sides ? Screen.width : frame.xMax) : (sides ? 0f : frame.xMin);
            var current = new Rect(frame.x + footprint.x * ui, frame.y + footprint.y * ui,
                                   footprint.width * ui, footprint.height * ui);
            float targetX = right ? Mathf.Floor(edge - gap) - current.width : Mathf.Ceil(edge + gap);
            var target = new Rect(targetX, current.y, current.width, current.height);
            if (sides && target.Overlaps(MobileNoticeCutout23(desired)))
            {
                if (right && SafeFrame.Side == 3) targetX = Mathf.Floor(SafeFrame.Island.xMin - desired) - current.width;
                else if (!right && SafeFrame.Side == 2) targetX = Mathf.Ceil(SafeFrame.Island.xMax + desired);
            }
            // The pixel shift is converted back to group units, and only x changes. Example: ui=2,
            // current.x=100 and targetX=40 move group.x by -30.
            group.x += (targetX - current.x) / ui;
            return group;
        }
        /// <summary>
        /// The footprint is widened to the larger of the map plus 16 and the widest scale-2 title
        /// plus 8. It also extends 8 above the map and 70 beyond its height, then is pushed against
        /// the right edge.
        /// </summary>
        Rect MobileDepthsEdge23(Rect map)
        {
            if (!TouchControls.Active || Screen.width <= Screen.height) return map;
            float titleWidth = Mathf.Max(PixelFont.Width(WorldGen.DepthsName.ToUpperInvariant(), 2f),
                                         PixelFont.Width("FIND THE WARDEN", 2f)) + 8f;
            float width = Mathf.Max(map.width + 16f, titleWidth);
            return MobileHudEdge23(map, new Rect(map.center.x - width * 0.5f, map.y - 8f,
                                                 width, map.height + 70f), true);
        }

        /// <summary>
        /// Returns false, so fields always poll MobileText, and EmailPopupOwnsClose62 depends only
        /// on TouchControls.Active.
        /// </summary>
        bool Ep62Fixture => false;
        /// <summary>
        /// Returns false for every action, so clicking a field always opens the MobileText editor.
        /// </summary>
        bool Ep62Act(string action, string next = null)
        {
            return false;
        }

        /// <summary>
        /// True only while email link input is active, class choice is not showing, and touch
        /// controls are on.
        /// </summary>
        bool EmailPopupOwnsClose62 =>
            EmailLinkInputActive08 &&
            !Game.ChoosingClass &&
            (TouchControls.Active || Ep62Fixture);

        /// <summary>
        /// Returns false without changing anything on non-touch setups. Otherwise it resets a
        /// living player to spawn and opens the protection popup at step 0, with an empty message,
        /// password and error flag, and without focus.
        /// </summary>
        bool OpenEmailPopupForGuest62(Player p)
        {
            if (!TouchControls.Active) return false;
            if (p && !p.dead) { p.transform.position = World.Spawn; p.vel = Vector3.zero; p.invuln = 3f;
                if (PixelCamera.I) PixelCamera.I.SnapTo(p.transform.position); }
            protOpen = true; protStep = 0; protMsg = ""; protBad = false; protPass = "";
            protFocus = false;
            return true;
        }

        /// <summary>
        /// Closes the popup and any open MobileText editor, then runs the same spawn reset and
        /// class-gate switch as CREATE ACCOUNT and clears mobileEmailChoice21.
        /// </summary>
        void Ep62GuestToGate(Player p)
        {
            protOpen = false; protFocus = false; MobileText.Close();
            if (p && !p.dead) { p.transform.position = World.Spawn; p.vel = Vector3.zero; p.invuln = 3f;
                if (PixelCamera.I) PixelCamera.I.SnapTo(p.transform.position); }
            Online.Guest = false; Game.PendingMigration = true;
            Game.ChoosingClass = true; gateStep = 0; gateFocus = true; Online.Status = "";
            mobileEmailChoice21 = false;
        }

        /// <summary>
        /// Converts a layout box into a Unity Rect with the same position and size.
        /// </summary>
        static Rect Ep62R(EmailPopupLayout62.Box b) { return new Rect(b.x, b.y, b.w, b.h); }
        /// <summary>
        /// Every fill is snapped to the pixel grid first, so stepped corners stay crisp.
        /// </summary>
        void Ep62Fill(Rect r, Color c) { Rect(ClassSelectionArt03.AlignToPixelGrid(r), c); }

        /// <summary>
        /// Draws a plate with stair-stepped corner cuts. rows is cut/2 rounded (at least 1), and
        /// each row is step = cut/rows tall. Row i is inset (rows-i)*step on both sides, mirrored
        /// at the bottom, and the middle fills the full width. Example: cut=6 gives 3 rows of 2
        /// pixels inset 6, 4 and 2, with a middle of height h-12.
        /// </summary>
        void Ep62Facet(Rect r, Color c, float cut)
        {
            if (Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f) return;
            int rows = Mathf.Max(1, Mathf.RoundToInt(cut / 2f)); float step = cut / rows;
            for (int i = 0; i < rows; i++)
            {
                float inset = (rows - i) * step;
                Ep62Fill(new Rect(r.x + inset, r.y + i * step, r.width - 2f * inset, step), c);
                Ep62Fill(new Rect(r.x + inset, r.yMax - (i + 1) * step, r.width - 2f * inset, step), c);
            }
            Ep62Fill(new Rect(r.x, r.y + rows * step, r.width, r.height - 2f * rows * step), c);
        }

        /// <summary>
        /// The edge colour is drawn as a full facet, and the fill is drawn on top, inset by line.
        /// The inner cut shrinks by half the line width (at least 1), so the inner corners follow
        /// the outer ones.
        /// </summary>
        void Ep62Plate(Rect r, Color edge, Color fill, float cut, float line = 1.5f)
        {
            Ep62Facet(r, edge, cut);
            Ep62Facet(new Rect(r.x + line, r.y + line, r.width - 2f * line, r.height - 2f * line),
                      fill, Mathf.Max(1f, cut - line * 0.5f));
        }

        void Ep62Text(Rect r, string text, int size, Color color, TextAnchor anchor,
                      bool bold = false, bool wrap = false, bool translate = true)
        {
            // Skips non-Repaint events, empty text and zero-size rects.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text) || r.width <= 0f || r.height <= 0f) return;
            // One shared style is built lazily and then mutated on every call. Its size, weight,
            // alignment, wrap and colour must therefore be set each time.
            if (ep62Style == null) ep62Style = new GUIStyle(GUI.skin.label) {
                richText = false, clipping = TextClipping.Clip, padding = new RectOffset(), margin = new RectOffset()
            };
            // Text is translated through Loc.T unless translate is false, and then passed through
            // SafeText.
            string body = SafeText(translate ? Loc.T(text) : text);
            ep62Style.fontSize = size;
            ep62Style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            ep62Style.alignment = anchor; ep62Style.wordWrap = wrap;
            // All four states get the same colour, so the label does not change colour on hover or
            // focus.
            foreach (var s in new[] { ep62Style.normal, ep62Style.hover, ep62Style.active, ep62Style.focused })
                s.textColor = color;
            var gc = new GUIContent(body);
            // When wrapping, the font shrinks until the wrapped height fits within 0.5 of the rect
            // or reaches UxPauseN. Without wrapping, it shrinks until the single line fits the
            // width or reaches 10. Text that is still too large is clipped.
            if (wrap) while (ep62Style.fontSize > UxPauseN && ep62Style.CalcHeight(gc, r.width) > r.height + 0.5f)
                    ep62Style.fontSize--;
            else while (ep62Style.fontSize > 10 && ep62Style.CalcSize(gc).x > r.width) ep62Style.fontSize--;
            GUI.Label(r, gc, ep62Style);
        }

        /// <summary>
        /// Uses the largest of scales 2, 1.5 and 1 whose width fits the box. Scale 1 is used even
        /// if it overflows. The line is centred on the box, with its height taken as 7*scale.
        /// </summary>
        void Ep62Title(EmailPopupLayout62.Box b, string text)
        {
            float scale = PixelFont.Width(text, 2f) <= b.w ? 2f :
                          PixelFont.Width(text, 1.5f) <= b.w ? 1.5f : 1f;
            PixelFont.Draw(b.x + b.w * 0.5f, b.y + (b.h - 7f * scale) * 0.5f,
                text, scale, Ep62Ivory, true, true, false);
        }

        /// <summary>
        /// kind 1 is an ivory plate with a violet 2-pixel edge, kind 2 is a white plate with a grey
        /// edge and an icon, and any other kind is a dark plate. Disabled buttons, including any
        /// drawn while GUI.enabled is false, are half transparent and never hover or click.
        /// Zero-size boxes return false before drawing.
        /// </summary>
        bool Ep62Button(EmailPopupLayout62.Box b, string label, int kind, bool enabled = true)
        {
            var r = Ep62R(b); if (r.width <= 0 || r.height <= 0) return false;
            enabled &= GUI.enabled;
            bool hover = enabled && r.Contains(mouse);
            float alpha = enabled ? 1f : 0.5f;
            if (kind == 1) Ep62Plate(r, new Color(0.62f, 0.47f, 0.9f, alpha),
                                     hover ? new Color(1f, 0.98f, 0.93f, alpha) :
                                             new Color(Ep62Ivory.r, Ep62Ivory.g, Ep62Ivory.b, alpha), 6f, 2f);
            else if (kind == 2) Ep62Plate(r, new Color(0.78f, 0.78f, 0.84f, alpha),
                                          hover ? new Color(0.93f, 0.92f, 0.97f, alpha) :
                                                  new Color(0.985f, 0.985f, 1f, alpha), 6f, 1.5f);
            else Ep62Plate(r, hover ? Ep62Violet : new Color(Ep62Edge.r, Ep62Edge.g, Ep62Edge.b, enabled ? 0.85f : 0.4f),
                           hover ? new Color(0.09f, 0.09f, 0.2f, 1f) : Ep62Deep, 6f, 1.5f);
            var text = kind == 0 ? new Color(Ep62Ivory.r, Ep62Ivory.g, Ep62Ivory.b, enabled ? 1f : 0.55f)
                                  : new Color(Ep62Ink.r, Ep62Ink.g, Ep62Ink.b, enabled ? 1f : 0.6f);
            // kind 2 insets its text by 42 to clear the 20-pixel icon drawn 14 from the left.
            float left = kind == 2 ? 42f : 10f;
            if (kind == 2 && Event.current.type == EventType.Repaint)
                Gate03GoogleIcon(new Vector2(r.x + 14f, r.center.y - 10f), 20f);
            Ep62Text(new Rect(r.x + left, r.y + 2, r.width - left - 10f, r.height - 4f), label, 16, text,
                     TextAnchor.MiddleCenter, kind != 0, false, true);
            // Returns true at most once per left click, and only if the button is enabled and
            // hovered.
            if (!hover || !clicked || clickButton != 0) return false;
            clicked = false; Sfx.Play("ui", kind == 1 ? 0.5f : 0.4f, 0.08f); return true;
        }

        string Ep62Field(EmailPopupLayout62.Box b, string value, string id, string label,
                         MobileText.Kind kind, int max, bool masked, out bool done)
        {
            // Returns the possibly edited value, so the caller must store it. MobileText.Poll
            // copies keyboard edits and the done flag into value, which is then cut to max
            // characters.
            var r = Ep62R(b);
            value = value ?? "";
            done = false;
            bool focused = false;
            if (!Ep62Fixture) {
                focused = MobileText.Poll(id, ref value, out done);
                if (value.Length > max) value = value.Substring(0, max);
            }
            bool hover = GUI.enabled && r.Contains(mouse);
            // A focused field gets a violet 2-pixel border. Unfocused fields brighten their edge
            // on hover.
            Ep62Plate(r, focused ? Ep62Violet : new Color(Ep62Edge.r, Ep62Edge.g, Ep62Edge.b, hover ? 0.95f : 0.6f),
                      Ep62Deep, 5f, focused ? 2f : 1.5f);
            var clip = new Rect(r.x + 12f, r.y + 2, r.width - 24f, r.height - 4f);
            // Masked values show one asterisk per character. The value itself is never translated,
            // while the empty placeholder label is.
            if (value.Length > 0)
                Ep62Text(clip, masked ? new string('*', value.Length) : value, 16,
                         Ep62Ivory, TextAnchor.MiddleLeft, translate: false);
            else Ep62Text(clip, label, 15, GDim, TextAnchor.MiddleLeft);
            // Clicks are ignored while Online.Busy is set. The editor opens with the translated
            // label as its prompt.
            if (hover && clicked && clickButton == 0 && !Online.Busy) {
                clicked = false;
                if (!Ep62Act("field:" + id))
                    MobileText.Open(id, Loc.T(label), value, kind, max);
            }
            return value;
        }

        string Ep62Code(EmailPopupLayout62.Box b, string code, out bool done)
        {
            var r = Ep62R(b);
            code = code ?? "";
            done = false;
            bool focused = false;
            // Polls the fixed id "pcode" to pick up edits from the mobile keyboard.
            if (!Ep62Fixture) focused = MobileText.Poll("pcode", ref code, out done);
            var digits = new System.Text.StringBuilder(6);
            // Keeps at most six ASCII digits and drops everything else. For example, "12a3b4567"
            // becomes "123456".
            foreach (char ch in code) if (ch >= '0' && ch <= '9' && digits.Length < 6) digits.Append(ch);
            code = digits.ToString();
            // Six cells with five 6-pixel gaps share the width. For example, a width of 300 gives
            // cells of (300-30)/6 = 45.
            float gap = 6f, cell = (r.width - 5f * gap) / 6f;
            for (int i = 0; i < 6; i++)
            {
                var c = new Rect(r.x + i * (cell + gap), r.y, cell, r.height);
                bool has = i < code.Length;
                // Only the first empty cell is marked current, and only while focused.
                bool current = focused && i == code.Length;
                Ep62Plate(c, has ? Ep62Ivory : current ? Ep62Violet : new Color(Ep62Edge.r, Ep62Edge.g, Ep62Edge.b, 0.6f),
                          Ep62Deep, 4f, current ? 2f : 1.5f);
                // Filled cells show their digit in white. The current empty cell shows a blinking
                // underline for 55% of each second.
                if (has) PixelFont.Draw(c.center.x, c.center.y - 10.5f,
                    code[i].ToString(), 3f, Color.white, true, false, false);
                else if (current && Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f)
                    Ep62Fill(new Rect(c.center.x - 7, c.yMax - 11, 14, 2), Ep62Ivory);
            }
            if (GUI.enabled && r.Contains(mouse) && clicked && clickButton == 0 && !Online.Busy) {
                clicked = false;
                // Opens the editor in Code mode, capped at 6 characters.
                if (!Ep62Act("field:pcode"))
                    MobileText.Open("pcode", Loc.T("6-digit code"), code, MobileText.Kind.Code, 6);
            }
            return code;
        }

        /// <summary>
        /// Hover and click use closeHit, which can differ from the drawn cross box, so the
        /// clickable area can extend beyond the drawn cross.
        /// </summary>
        bool Ep62Close(EmailPopupLayout62.Layout l)
        {
            var hit = Ep62R(l.closeHit);
            var cross = Ep62R(l.close);
            bool hover = hit.Contains(mouse);
            Ep62Plate(cross, hover ? new Color(1f, 0.62f, 0.56f, 1f) :
                                     new Color(Ep62Edge.r, Ep62Edge.g, Ep62Edge.b, 0.7f),
                      hover ? new Color(0.36f, 0.1f, 0.14f, 1f) : Ep62Deep, 4f, 1.5f);
            var mark = hover ? Color.white : Ep62Ivory;
            float cx = cross.center.x, cy = cross.center.y;
            // Each diagonal is nine 2-pixel squares spaced 1.5 apart, covering -6 to +6 around the
            // centre, and the two diagonals mirror each other to form the X.
            for (int i = -4; i <= 4; i++) { Ep62Fill(new Rect(cx+i*1.5f-1, cy+i*1.5f-1, 2, 2), mark);
                Ep62Fill(new Rect(cx-i*1.5f-1, cy+i*1.5f-1, 2, 2), mark); }
            if (!hover || !clicked || clickButton != 0) return false;
            clicked = false; Sfx.Play("ui", 0.5f, 0.08f); return true;
        }

        /// <summary>
        /// Each '#' in ep62Envelope becomes an s-sized square at its column and row, and other
        /// characters are skipped. Rows are read by their own lengths, so they may differ.
        /// </summary>
        void Ep62Mail(float x, float y, float s, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            for (int row = 0; row < ep62Envelope.Length; row++)
                for (int col = 0; col < ep62Envelope[row].Length; col++)
                    if (ep62Envelope[row][col] == '#') Ep62Fill(new Rect(x + col * s, y + row * s, s, s), c);
        }
    }
}
