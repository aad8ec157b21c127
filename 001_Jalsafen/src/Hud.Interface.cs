/*
 * Draws the class-access buttons and the desk HUD's bottom deck. The access-action method picks
 * one button layout from the access flags. It routes taps to Class03Activate or to the Reaper
 * sign-in. UxDhudBottom works out slot offsets and a scale that fits the screen, then records the
 * dock and XP edges with a Time.frameCount stamp. It draws the deck under a scaled GUI.matrix that
 * a finally block restores. The feed-band helpers read those stamped edges and fall back to fixed
 * layout when the dock has not drawn this frame, and the shared tooltip is cleared before the dock
 * draws and shown once after it.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        // Awakened access honors the two-button rule. Signed-out players may BUY or SIGN IN.
        string[] UxClassAwakenedWordings(string label)
        {
            // Slot 0 holds the full label and slot 1 the short form. The same array instance is
            // rewritten on each call, so a caller must use the result before calling again.
            uxClassAwLabels[0] = label;
            // Short form: the sign-in/buy pair maps to its second entry, "BUY AWAKENED" to "BUY"
            // and "STORE UNAVAILABLE" to "UNAVAILABLE"; any other label is used unchanged.
            uxClassAwLabels[1] = label == UxClassSignInBuy[0] ? UxClassSignInBuy[1]
                : label == "BUY AWAKENED" ? "BUY" : label == "STORE UNAVAILABLE" ? "UNAVAILABLE" : label;
            return uxClassAwLabels;
        }

        // Reaper login is distinct from the generic store sign-in.
        void UxClassReaperSignIn()
        {
            // Returns at once while a class action is busy or once signed in, so repeated taps
            // during a pending login start nothing.
            if (csBusy || Online.SignedIn) return;
            Class03ConsumeInput();
            VipSignIn();
        }

        // Awakened row with signed-out SIGN IN access. Input is owned by the mobile or desk caller.
        void UxClassAwakenedRow(Rect row, int sel, bool guest, bool input, bool desk, float px = 2f)
        {
            // True only while this event is a left mouse-down; it is forwarded to Class03Activate
            // by both buttons.
            bool held = Event.current.type == EventType.MouseDown && Event.current.button == 0;
            // The lookup also reports whether the store button is enabled and whether a separate
            // sign-in button should appear beside it.
            string storeLabel = UxClassAwakenedLabel(guest, out bool storeEnabled, out bool offersSignIn);
            // A busy state disables both buttons, whatever the label lookup reported.
            storeEnabled = storeEnabled && !csBusy; offersSignIn = offersSignIn && !csBusy;
            Rect storeRow = row;
            if (offersSignIn)
            {
                // Width is the row width times NpcPromptDotStep, clamped to 88 up to 45% of the
                // row and rounded; for a 300-wide row the allowed range is 88 to 135.
                float signW = Mathf.Round(Mathf.Clamp(row.width * NpcPromptDotStep, 88f, row.width * 0.45f));
                Rect signRect = UxDraw.Snap(new Rect(row.xMax - signW, row.y, signW, row.height));
                // The store button keeps the rest of the row, ending 8 units short of the snapped
                // sign-in button.
                storeRow = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(row.x, row.y, signRect.x - 8f, row.yMax));
                // This button is only reached when offersSignIn is true, which already excludes
                // the busy state, so it is drawn enabled.
                if (desk) UxLoginDeskParts.Button(signRect, UxClassRetryWordings,
                    UxDraw.Kind.Secondary, UxClassState(signRect, true), px * 0.8f, 0f, out _, false);
                else UxGateParts.Button(signRect, UxClassRetryWordings,
                    UxDraw.Kind.Secondary, UxClassState(signRect, true), px * 0.85f, 0f, out _, false, 1.25f);
                // The side button triggers the awake-store action with the same selection and
                // guest flag.
                if (input && UxClassTap(signRect, true)) Class03Activate("awake-store", sel, guest, held);
            }
            // Fetched after the side button so the shared array holds the store label while the
            // main button draws.
            string[] awakenedWordings = UxClassAwakenedWordings(storeLabel);
            if (desk)
                UxLoginDeskParts.Button(storeRow, awakenedWordings, UxDraw.Kind.Premium,
                    UxClassState(storeRow, storeEnabled), px, 0f, out _, false);
            else UxGateParts.Button(storeRow, awakenedWordings, UxDraw.Kind.Premium,
                UxClassState(storeRow, storeEnabled), px, 0f, out _, false, 1.25f);
            // For guests the main button takes the sign-in path; signed-in players go to the
            // store.
            if (input && UxClassTap(storeRow, storeEnabled)) Class03Activate(guest ? "awake-signin" : "awake-store", sel, guest, held);
        }

        /// <summary>
        /// Exactly one layout is chosen, in priority order: store pair, Reaper sign-in, Awakened
        /// row, then trial. When no flag is set, nothing is drawn and no input is taken.
        /// </summary>
        void UxClassAccessActions(Rect row, int sel, bool compact, Hud.UxClassAccess access, bool input)
        {
            // Compact rows draw with a thinner line scale.
            float px = compact ? 1.5f : 1.75f;
            if (access.Store) // two equal buttons: BUY on the left and VIP on the right
            {
                // Both products are prepared on every frame the pair is drawn, so they are ready
                // before either button can be tapped.
                Store.Prepare("soulreaper"); Store.Prepare("vip_pass");
                // The halves leave at least an 8-unit gap, and Floor keeps the widths whole: a
                // 209-wide row gives halves of 100, with the VIP button starting at x+109.
                float halfW = Mathf.Floor((row.width - 8f) / 2f);
                Rect storeButton = new Rect(row.x, row.y, halfW, row.height);
                Rect vipButton = new Rect(row.xMax - halfW, row.y, halfW, row.height);
                // Both buttons share one enabled state that depends only on csBusy.
                bool storeEnabled = !csBusy;
                UxGateParts.Button(storeButton, "BUY", UxDraw.Kind.Premium,
                    UxClassState(storeButton, storeEnabled), px);
                UxGateParts.Button(vipButton, UxClassVipLabels, UxDraw.Kind.Secondary,
                    UxClassState(vipButton, storeEnabled), px, 0f, out _, false, 1.25f);
                if (input && UxClassTap(storeButton, storeEnabled)) Class03Activate("store", sel, access.Guest, false);
                if (input && UxClassTap(vipButton, storeEnabled)) Class03Activate("vip", sel, access.Guest, false);
            }
            else if (access.ReaperSignIn)
            {
                bool enabled = !csBusy;
                UxGateParts.Button(row, UxClassSignInBuy, UxDraw.Kind.Premium, UxClassState(row, enabled), px, 0f, out _, false, 1.25f);
                // The tap goes through UxClassReaperSignIn, which checks the busy and signed-in
                // state again.
                if (input && UxClassTap(row, enabled)) UxClassReaperSignIn();
            }
            else if (access.AwakenedStore) UxClassAwakenedRow(row, sel, access.Guest, input, false, px);
            else if (access.Trial) // limited trial access
            {
                bool trialEnabled = !csBusy;
                UxGateParts.Button(row, "TEST MODE", UxDraw.Kind.Secondary,
                    UxClassState(row, trialEnabled), px);
                // The trial button follows the same busy gating as the store buttons.
                if (input && UxClassTap(row, trialEnabled)) Class03Activate("trial", sel, access.Guest, false);
            }
        }

        // The desk HUD flag is refreshed once per frame so the HUD and every toggle
        // that depends on it observe the same value.
        static bool UxDhudOn
        {
            get
            {
                // The first read in a frame evaluates touch and config, and later reads in the
                // same frame return the stored value.
                if (uxDhudOnFrame != Time.frameCount)
                {
                    uxDhudOnFrame = Time.frameCount;
                    // On only when touch controls are inactive and the ux.huddesk value read here
                    // is above 0.5.
                    uxDhudOnValue = !TouchControls.Active
                        && LiveConfig.F("ux.huddesk", 0f, 0f, 1f) > 0.5f;
                }
                return uxDhudOnValue;
            }
        }

        // Body pixels for the dock text: the larger of the design size or a
        // thirteen-unit floor at the current UI scale.
        int UxDhudBody(int design) => Mathf.Max(design,
            Mathf.CeilToInt(13f * UxMetrics.Unit / Mathf.Max(0.01f, ui) - 0.01f));
        // Two physical pixels is the floor for a line drawn at the UI scale.
        float UxDhudPx(float design) => Mathf.Max(design, 2f / Mathf.Max(0.01f, ui));
        // Maps a dock-space rect into HUD space around anchor a at scale k.
        static Rect UxDhudToHud(Rect d, Vector2 a, float k) =>
            new Rect(a.x + d.x * k, a.y + d.y * k, d.width * k, d.height * k);

        // The body prose band: flanks the centred dock between its edges and anchors.
        Rect UxDhudFeedColumn()
        {
            // When the dock drew this frame, the band ends 32 units left of the deck's left edge.
            // Otherwise it assumes a 460 half-width from the centre. The width stays within
            // 200..560; with no dock and VW 1920 it is 960-460-16 = 484.
            float width = Mathf.Clamp((uxDhudDockFrame == Time.frameCount
                ? uxDhudDockLeft - 16f : VW / 2f - 460f) - 16f, 200f, 560f);
            // Starts 16 from the left and spans the full screen height.
            return new Rect(16f, 0f, width, VH);
        }

        // Bottom edge of the body prose band: it clears the XP strip once the dock has drawn.
        float UxDhudFeedBottom() => uxDhudDockFrame != Time.frameCount
            ? VH - 16f : uxDhudXpTop - 8f;
        // Top edge the prose band must clear: the log line once it has drawn.
        float UxDhudFeedTop() => uxDhudLogFrame != Time.frameCount
            ? UxDhudFeedBottom() : uxDhudLogTop - 6f;

        // The dock's top edge only exists once the dock has drawn this frame; callers that
        // draw before the dock must not read a value recorded on the previous frame.
        float UxDhudDockTopOr(float fallback) => uxDhudDockFrame != Time.frameCount
            ? fallback : uxDhudDockTop;

        // The shared tooltip is single-instance: it is drawn once with the topmost
        // owner's content at the end of the bottom pass.
        void UxDhudTip(Vector2 hudAt, string text, Color c)
        {
            // Only records the request, so the last call in a frame wins; UxDhudBottom clears it
            // before the dock draws and shows it after.
            uxDhudTipOn = true;
            uxDhudTipAt = hudAt;
            uxDhudTipText = text;
            uxDhudTipColor = c;
        }

        // The dock and its two side-wings shrink as one unit when their combined plate
        // outgrows a narrow or short screen.
        float UxDhudDockScale(float plateW)
        {
            // Scales up so body text reaches 13 units at the UI scale against a 14-unit design,
            // never below 1. It then caps the scale so the plate fits the width with 16-unit
            // margins and its 212-unit height takes at most 36% of VH. With VH 600 the height cap
            // is 216/212, about 1.02.
            float auto = Mathf.Max(1f, 13f * UxMetrics.Unit / (14f * Mathf.Max(0.01f, ui)));
            auto = Mathf.Min(auto, (VW - 32f) / Mathf.Max(1f, plateW));
            auto = Mathf.Min(auto, VH * 0.36f / 212f);
            // The floor of 0.4 holds even when the screen is narrower than the plate at that
            // scale.
            return Mathf.Max(0.4f, auto);
        }

        // The bottom compartment as one deck shell: the centred dock carries the
        // ability slots, with a portrait wing on its left and a second wing on its right.
        void UxDhudBottom(Player p, ref bool overUI)
        {
            // A Taoist kit switches the dock order, the group labels and the spellbook stack.
            var tk = p.kit as TaoistKit;
            bool tao = tk != null;
            int[] dock = tao ? TaoDockOrder : StdDockOrder;
            float[] dx = dockX;
            // dx is indexed by slot id, not by dock position. Clearing it leaves slots missing
            // from this order at offset 0.
            Array.Clear(dx, 0, dx.Length);
            float acc = 0f;
            for (int i = 0; i < dock.Length; i++)
            {
                int s = dock[i];
                // Each new group inserts a UxPauseSessionTitle-wide gap before its first slot to
                // make room for its label.
                if (DockGroupStart(tao, i)) acc += UxPauseSessionTitle; // group label zone
                // Big slots are 86 wide and others 66, each followed by an 8 gap; three normal
                // slots with no group gap land at 0, 74 and 148.
                dx[s] = acc; acc += (DockBig(tao, s) ? 86f : 66f) + 8f;
            }
            // The trailing gap is dropped; barWidth keeps the dock width.
            float total = acc - 8f; barWidth = total;
            // The plate is 300 wider than the dock so the two wings fit inside it.
            float dockW = total, lockW = dockW + 300f;
            float scale = UxDhudDockScale(lockW);
            // Anchor at the rounded horizontal centre, 16 above the bottom; dock-space y runs
            // negative upward from it.
            Vector2 shell = new Vector2(Mathf.Round(VW / 2f), VH - 16f);
            float left = -dockW / 2f, half = dockW / 2f;
            float wingL = left - UxDhudWing;
            Rect lockPlate = new Rect(wingL, -212f, lockW, 180f);
            Rect streamBody = new Rect(wingL, -26f, lockW, MobileTrackDivider);
            Rect streamHp = new Rect(left, -200f, dockW, MobileTrackDivider);
            Rect streamEn = new Rect(left, -170f, dockW, 20f);
            var lockHudPlate = UxDhudToHud(lockPlate, shell, scale);
            Rect streamBodyHud = UxDhudToHud(streamBody, shell, scale);
            // Edges and the frame stamp are stored before any drawing, so readers later this frame
            // see current values rather than last frame's.
            uxDhudDockLeft = lockHudPlate.x; uxDhudDockTop = lockHudPlate.y;
            uxDhudXpTop = streamBodyHud.y; uxDhudDockFrame = Time.frameCount;
            // Pixel rects for the whole deck and the health and energy bars, converted from HUD
            // space through RegionHudPixels.
            streamTotemDockRectPixels = RegionHudPixels(UnityEngine.Rect.MinMaxRect(
                lockHudPlate.x, lockHudPlate.y, lockHudPlate.xMax, streamBodyHud.yMax));
            streamTotemHealthRectPixels = RegionHudPixels(UxDhudToHud(streamHp, shell, scale));
            streamTotemEnergyRectPixels = RegionHudPixels(UxDhudToHud(streamEn, shell, scale));
            // The pointer is mapped into dock space, so hit tests compare directly against the
            // unscaled rects.
            Vector2 sp = (mouse - shell) / scale; // pointer in unscaled docked space
            // Cleared before the slots, wings and extra socket can set it this frame.
            uxDhudTipOn = false;
            bool shift = GameInput.Held(GameInput.K.Shift);
            // The class index is clamped so an out-of-range class uses the first or last accent.
            Color accent = classAccent[Mathf.Clamp((int)p.cls, 0, classAccent.Length - 1)];
            float now = Time.unscaledTime;
            int hovered = -1;
            bool overXp = false;
            var slots = uxDhudSlots;
            // Saved so that the finally block restores the matrix and colour even if drawing
            // throws.
            Matrix4x4 dockMatrix = GUI.matrix; Color dockColor = GUI.color;
            try
            {
                // Translates to the anchor and scales uniformly, so every rect drawn inside this
                // block is in dock space.
                GUI.matrix = dockMatrix * Matrix4x4.TRS(
                    new Vector3(shell.x, shell.y, 0f), Quaternion.identity,
                    new Vector3(scale, scale, 1f));
                UxDraw.Panel(lockPlate);
                overXp = UxDhudXp(p, streamBody, sp);
                UxDhudLife(p, streamHp); UxDhudEnergy(p, streamEn);

                // Group labels sit below the slots, with a divider between groups.
                int gStart = 0, gOrdinal = 0;
                // Runs one past the end so the last group is closed. Each group start, or the end,
                // closes the group from gStart to i-1.
                for (int i = 0; i <= dock.Length; i++)
                {
                    // Only group boundaries and the end fall through; i = 0 is skipped because no
                    // group precedes it.
                    if (i < dock.Length && (i == 0 || !DockGroupStart(tao, i))) continue;
                    int a = dock[gStart], b = dock[i - 1];
                    // The label spans from the group's first slot's left edge to its last slot's
                    // right edge, using the same widths as the layout pass.
                    float gl = left + dx[a], gr = left + dx[b] + (DockBig(tao, b) ? 86f : 66f);
                    string label = UxDhudGroupLabel(tao, tk, gOrdinal);
                    if (label != null) UxFont.Display(new Rect(gl, -49f, gr - gl, 14f),
                        label, 1.5f, UxTokens.Muted, TextAnchor.MiddleCenter, false, 1f);
                    // No divider after the last group; inside the dock it sits 13 left of the next
                    // group's first slot, in the middle of the label gap.
                    if (i < dock.Length)
                        UxDraw.VLine(Mathf.Round(left + dx[dock[i]] - 13f), -132f, -54f, UxTokens.Steel);
                    gStart = i; gOrdinal++;
                }

                for (int i = 0; i < dock.Length; i++)
                {
                    int s = dock[i]; bool big = DockBig(tao, s);
                    float size = big ? 86f : 66f;
                    // Big slots sit 10 higher so they overhang the row upward.
                    Rect slot = new Rect(left + dx[s], big ? -138f : -128f, size, size);
                    // Dock-space rects are kept so the hover card can be placed after the matrix
                    // is restored.
                    slots[s] = slot;
                    bool over = slot.Contains(sp);
                    if (over) hovered = s;
                    UxDhudSlot(p, tk, tao, s, slot, over, shift, now, accent);
                }

                UxDhudPortraitWing(p, left - 75f, -212f, -32f, sp, shell, scale);
                UxDhudRightWing(p, half + 75f, -212f, sp, shell, scale);

                // The kit's extra slot forms a small socket above the dock.
                Ability extra = p.kit.ExtraSlot;
                // The Taoist dock draws no extra socket.
                if (extra != null && !tao)
                {
                    // The socket sits above the dock, aligned with slot 1's offset.
                    Rect es = new Rect(left + dx[1] + 9f, -270f, MobileTouch, MobileTouch);
                    UxDeskHudParts.Socket(es, UxTokens.Navy900,
                        shift ? UxTokens.Gold : UxTokens.Steel, 1);
                    // Textures draw only on Repaint; layout and input events skip them.
                    if (Event.current.type == EventType.Repaint)
                        GUI.DrawTexture(new Rect(es.x + 3, es.y + 3, 42, 42), Icon(extra));
                    if (extra.cdLeft > 0 && extra.cdTotal > .2f)
                    {
                        // The shade covers the top of the 42-unit icon in proportion to the
                        // remaining cooldown; with half left it covers 21 units.
                        UxDraw.Fill(new Rect(es.x + 3, es.y + 3, 42, 42 * extra.cdLeft / extra.cdTotal),
                            UxChatParts.Alpha(UxTokens.Navy900, 0.7f));
                        UxFont.Display(es, extra.cdLeft.ToString("0"), 2.5f,
                            UxTokens.Ivory, TextAnchor.MiddleCenter);
                    }
                    UxFont.Display(new Rect(es.x - 20, es.y - 16, 88, 14), "Shift+RMB", 1.5f, UxTokens.Ivory, TextAnchor.MiddleCenter);
                    if (es.Contains(sp))
                    {
                        overUI = true;
                        // The tooltip point is converted back to HUD space, since the tooltip
                        // draws after the matrix is restored.
                        UxDhudTip(shell + new Vector2(es.x, es.y - 8) * scale,
                            extra.name + "  [Shift+RMB]\n" + extra.desc, extra.color);
                    }
                }

                // The XP detail reads out while the XP bar is hovered.
                if (overXp) UxDhudXpDetail(p, new Rect(left, streamBody.y - 28f, dockW, 24f));
            }
            finally { GUI.matrix = dockMatrix; GUI.color = dockColor; }

            // Un-hovered, the next-level projection and the next milestone flank the XP bar;
            // hovering for detail suppresses them.
            float midX = shell.x + left * scale, dockWScreen = dockW * scale;
            // Later drawing uses HUD-space coordinates derived from the plate's top edge.
            float dockTop = lockHudPlate.y;
            // While the XP bar is hovered, the detail readout replaces these side labels.
            if (!overXp)
            {
                string nextLbl = NextMilestone(p, out Color nextCol);
                string eta = XpEta(p);
                int bb = UxDhudBody(13);
                float ty = streamBodyHud.center.y - 11f;
                float leftEdge = 16f, rightEdge = VW - 16f;
                // Each side label draws only when more than 60 units remain between the XP band
                // and the 16-unit screen margin.
                if (eta != null && streamBodyHud.x - 12f - leftEdge > 60f)
                    UxFont.Text(new Rect(leftEdge, ty, streamBodyHud.x - 12f - leftEdge, 22f),
                        "next level ~" + eta, bb, UxTokens.Violet300,
                        TextAnchor.MiddleRight, true, bb);
                if (nextLbl != null && rightEdge - (streamBodyHud.xMax + 12f) > 60f)
                    UxFont.Text(new Rect(streamBodyHud.xMax + 12f, ty, rightEdge
                        - (streamBodyHud.xMax + 12f), 22f), nextLbl, bb,
                        nextCol, TextAnchor.MiddleLeft, true, bb);
            }

            // Kit status above the dock, the DPS readout beside it.
            string status = p.kit.Status;
            float dps = Session.Dps;
            // DPS shows only within 5 seconds of the last damage dealt, and only when the vitals
            // detail part is enabled.
            bool showDps = dps > 0f && Time.time - Session.lastDealtT < 5f && ShowDetail12(HudPart12.VitalsSkills);
            var awaShell = p.kit as AwakenedKit;
            // An Awakened kit replaces the status text with its own gauge and overlay.
            if (awaShell != null)
            {
                DrawAwakenedGauge(p, awaShell, midX, dockTop - 28f, dockWScreen);
                DrawAwakenedOverlay();
            }
            else if (status != null)
            {
                int bs = UxDhudBody(15);
                string statusText = Loc.T(status);
                Rect statusRect = new Rect(midX, dockTop - MobileTrackDivider, dockWScreen, 22f);
                // The status text is fitted to the dock width before it is drawn.
                UxChatParts.Outlined(statusRect, UxChatParts.Fit(statusText, statusRect.width,
                        bs, true), bs, UxTokens.Ivory,
                    UxTokens.Navy900, TextAnchor.MiddleCenter, true);
            }
            // The chip and log stack starts 70 above the deck unless the Taoist spellbook pushes
            // it higher.
            float logTopY = dockTop - 70f;
            if (tao)
            {
                // The spellbook wheel sits 120 above the deck; hovering it adds to overUI, and the
                // stack moves above the wheel.
                float wheelY = dockTop - 8f - 112f; overUI = overUI | DrawSpellbook(p, tk, shell.x, wheelY); logTopY = wheelY - UxCdBar;
            }
            DrawEffectChips(p, shell.x, logTopY);
            HudLode.Draw(p, shell.x, logTopY);
            if (World.Map == MapId.Elysium) HudEly.Draw(p, shell.x, logTopY);
            DrawStreak(p, shell.x, logTopY - 40f);
            if (showDps)
            {
                // Fully opaque for the first 3.5 seconds, then fading out over the last 1.5; at
                // 4.25 seconds alpha is 0.5.
                float fade = Mathf.Clamp01((5f - (Time.time - Session.lastDealtT)) / 1.5f);
                UxFont.Display(new Rect(midX, dockTop - 22, dockWScreen, 16),
                    "DPS " + Mathf.RoundToInt(dps), UxDhudPx(1.8f),
                    UxChatParts.Alpha(UxTokens.Gold, fade), TextAnchor.MiddleRight, floorPx: 1.25f);
            }
            DrawStyle(p, midX + dockWScreen + 40f, dockTop - 54f);
            DrawTalentBadge(p, new Vector2(shell.x + (left - 75f) * scale, dockTop - MobileTrackDivider)); // under the class socket

            // The single tooltip draws last, above everything in the bottom pass.
            if (uxDhudTipOn) Tooltip(uxDhudTipAt, uxDhudTipText, uxDhudTipColor, true);
            if (hovered >= 0)
            {
                overUI = true;
                // The card is placed at the hovered slot's HUD-space x and grows upward from just
                // above the deck.
                UxDhudAbilityCard(p, hovered, tao, shell.x + slots[hovered].x * scale, dockTop - 8f);
            }
            // Any pointer inside the deck area sets overUI, not just one over a control.
            if (UnityEngine.Rect.MinMaxRect(lockHudPlate.x, lockHudPlate.y, lockHudPlate.xMax, streamBodyHud.yMax).Contains(mouse)) overUI = true;

            // Charge bar over head
            if (p.ChargeFrac > 0)
            {
                // The bar is anchored 2.4 units above the player and turns brighter once the
                // charge is full.
                Vector2 ch = ToGUI(p.Pos + Vector3.up * 2.4f);
                Bar(new Rect(ch.x - 40, ch.y - 8, 80, 12), p.ChargeFrac,
                    p.ChargeFrac >= 1 ? Art.Hex("e6fbff") : Art.Hex("7fd8ff"), Art.Hex("10202a"));
            }
        }

        // The label under a dock group boundary, for both doctrines.
        string UxDhudGroupLabel(bool tao, TaoistKit tk, int group)
        {
            // The standard dock has three labelled groups; any further group gets no label.
            if (!tao)
                return group == 0 ? "ATTACK" : group == 1 ? "DASH" : group == 2 ? "SKILLS" : null;
            switch (group)
            {
                case 0: return "ATTACK";
                case 1: return "DASH";
                case 2:
                    // The string is rebuilt only when the rank changes, and the rank is clamped
                    // into the numeral table.
                    if (uxDhudOrbsRank != tk.Rank)
                    { uxDhudOrbsRank = tk.Rank; uxDhudOrbs = "ORBS  RANK " + TaoistKit.Roman[Mathf.Clamp(tk.Rank - 1, 0, TaoistKit.Roman.Length - 1)]; }
                    return uxDhudOrbs;
                case 3: return "INVOKE";
                case 4: return "SPELLS";
                default: return null;
            }
        }

        // One dock slot: socket, icon, cooldown sweep around the perimeter, and a brief
        // halo that steps outward and fades when the slot becomes ready.
        void UxDhudSlot(Player p, TaoistKit tk, bool tao, int i, Rect r, bool over,
            bool shift, float now, Color accent)
        {
            Ability a = DockAbility(p, i);
            // Slot 6 on the standard dock is the centre control, with a thicker socket, a larger
            // cooldown digit and the charge meter.
            bool slotCenter = !tao && i == 6; // #7 standard center control
            if (Event.current.type == EventType.Repaint)
            {
                // Sampled only on Repaint so each frame compares cooldowns once. Ready fires when
                // the cooldown falls from above 0.05 to 0 on an ability whose total exceeds 0.6.
                if (prevCd[i] > .05f && a.cdLeft <= 0 && a.cdTotal > .6f) readyAt[i] = now;
                // A rise of more than 0.1 in the remaining cooldown counts as a press.
                if (a.cdLeft > prevCd[i] + .1f) pressAt[i] = now;
                prevCd[i] = a.cdLeft;
            }
            bool exReady = shift && a.exCost > 0 && p.energy >= a.exCost;
            bool activeOrb = tk != null && i >= 3 && i <= 5 && tk.orbs.Contains(TaoistKit.OrbOfSlot(i));
            bool lacking = a.energyCost > p.energy;
            // The dash is not shown as cooling while an extra dash charge remains.
            bool coolingDown = a.cdLeft > 0 && a.cdTotal > .2f && !(i == 2 && p.dashExtra > 0);
            // Facet colour priority: EX ready, active orb, not enough energy, cooling down, then
            // the class accent.
            Color accentFacet = exReady ? UxTokens.Gold : activeOrb ? a.color
                : lacking ? UxTokens.Danger : coolingDown ? UxTokens.Steel : accent;
            float h = UxDraw.Hair;
            // Slots are dark key sockets on the unified HUD plate.
            UxDeskHudParts.Socket(r, over ? UxTokens.Selected : UxTokens.Navy900, accentFacet,
                activeOrb | slotCenter ? 2 : 1);
            // Press bounce: an extra inset of up to 4 units decaying over 0.14 s.
            float press = 1f - Mathf.Clamp01((now - pressAt[i]) / 0.14f);
            // Example: 0.07 seconds after a press, press is 0.5 and the inset is 5 + 2 = 7.
            float ins = 5f + Mathf.Round(press * 4f);
            Rect ir = new Rect(r.x + ins, r.y + ins, r.width - ins * 2, r.height - ins * 2);
            if (Event.current.type == EventType.Repaint)
            {
                Color prevColor = GUI.color;
                if (lacking || coolingDown) GUI.color = new Color(.45f, .45f, .5f, prevColor.a);
                GUI.DrawTexture(ir, Icon(a), ScaleMode.StretchToFill);
                GUI.color = prevColor;
            }
            if (coolingDown)
            {
                // f is the remaining fraction. The shade covers the top f of the icon while the
                // perimeter sweep shows the elapsed 1-f.
                float f = Mathf.Clamp01(a.cdLeft / a.cdTotal);
                UxDraw.Fill(new Rect(ir.x, ir.y, ir.width, ir.height * f),
                    UxChatParts.Alpha(UxTokens.Navy900, 0.6f));
                UxDeskHudParts.Perimeter(r, 1f - f, a.color, h * 2f);
                // Under one second the count shows tenths.
                UxFont.Display(ir, UxFormat.Num(a.cdLeft, a.cdLeft < 1 ? "0.0" : "0"), slotCenter ? 4 : 3, UxTokens.Ivory, TextAnchor.MiddleCenter, floorPx: 1.5f);
            }
            // Ready flash: an Ivory fill and a halo stepping outward over 0.45 s.
            float flashT = 1f - Mathf.Clamp01((now - readyAt[i]) / 0.45f);
            // Example: 0.225 seconds after ready, flashT is 0.5, giving fill alpha 0.3 and a halo
            // 7 units out at alpha 0.5.
            if (flashT > 0f)
            {
                UxDraw.Fill(ir, UxChatParts.Alpha(UxTokens.Ivory, flashT * 0.6f));
                float off = Mathf.Round((1f - flashT) * 14f);
                Color halo = a.color; halo.a = flashT;
                UxDraw.Frame(new Rect(r.x - off, r.y - off, r.width + off * 2, r.height + off * 2), halo, h * 2f);
            }
            // An affordable EX circles a gold marker around the slot.
            if (a.exCost > 0 && a.exCost < TouchJoystick26 && p.energy >= a.exCost && a.cdLeft <= 0 && !shift)
            {
                // The marker phase advances with time and is offset per slot so neighbouring
                // markers do not line up.
                Vector2 m = UxDeskHudParts.PerimeterPoint(r, now * 0.6f + i * .13f);
                UxDraw.Fill(new Rect(m.x - 2, m.y - 2, 5, 5), UxTokens.Gold);
            }
            // The center keys wear a charge meter with an overcharge glow.
            if (slotCenter || (tao && i == 1))
            {
                // The fill is energy over the EX cost, or over 100 when the ability has none.
                float f = Mathf.Clamp01(p.energy / Mathf.Max(1f, a.exCost > 0 ? a.exCost : 100f));
                // Affinity is refreshed at most every half second, not every slot draw.
                if (Time.unscaledTime - ultAffT > .5f)
                { ultAff = Affinity.For(p); ultAffT = Time.unscaledTime; }
                Color glow = ultAff.glow, dim = new Color(glow.r * .45f, glow.g * .45f, glow.b * .45f, 1f);
                Rect mr = new Rect(r.x + 4f, r.yMax - 9f, r.width - 8f, 5f);
                UxDraw.Fill(mr, UxTokens.Navy900);
                UxDraw.Fill(new Rect(mr.x, mr.y, mr.width * f, mr.height), f >= 1f ? glow : dim);
                if (f >= 1f && a.cdLeft <= 0)
                {
                    // The pulse runs from 0 to 1 and widens the halo from 3 to 7 units.
                    float pulse = (Mathf.Sin(now * 6f) + 1f) * .5f;
                    Color halo = glow; halo.a = .4f + pulse * .6f;
                    float ext = 3 + Mathf.Round(pulse * 4);
                    UxDraw.Frame(new Rect(r.x - ext, r.y - ext, r.width + ext * 2, r.height + ext * 2), halo, h * 2f);
                    // On about a quarter of repaints, a spark appears at a random perimeter point
                    // and a random height above it.
                    if (Event.current.type == EventType.Repaint && UnityEngine.Random.value < 0.25f)
                    {
                        Vector2 c2 = UxDeskHudParts.PerimeterPoint(r, UnityEngine.Random.value);
                        UxDraw.Fill(new Rect(c2.x - 2, c2.y - 6 - UnityEngine.Random.value * 10f, 3, 3),
                            Color.Lerp(ultAff.core, glow, .3f));
                    }
                }
            }
            if (i == 2)
            {   // The dash key wears a two-segment meter: the base charge and the extra charge.
                for (int s = 0; s < 2; s++)
                {
                    // Segment 0 is full when the dash is off cooldown or an extra charge exists;
                    // segment 1 is full only when both are true.
                    bool redFlash = s == 0 ? (a.cdLeft <= 0 || p.dashExtra > 0)
                                           : (a.cdLeft <= 0 && p.dashExtra > 0);
                    // Otherwise the segments show cooldown progress; with no extra held, segment 1
                    // shows the extra charge's own timer.
                    float frac = redFlash ? 1f : s == 0 ? 1f - a.cdLeft / Mathf.Max(.01f, a.cdTotal)
                                                        : p.dashExtra > 0 ? 1f - a.cdLeft / Mathf.Max(.01f, a.cdTotal)
                                                                          : 1f - p.dashExtraT / p.dashExtraTotal;
                    // Two meters side by side across the slot's lower edge.
                    Rect m = new Rect(r.x + 5 + s * (r.width - 10) / 2f, r.yMax - 9, (r.width - 14) / 2f, 5);
                    UxDraw.Fill(m, UxTokens.Navy900);
                    UxDraw.Fill(new Rect(m.x, m.y, m.width * Mathf.Clamp01(frac), m.height),
                        redFlash ? UxTokens.Success : UxChatParts.Alpha(UxTokens.Success, 0.45f));
                }
            }
            if (tao) DrawInvokerSlotExtras(p, tk, i, r);
            // Slot 7 takes the Spell2 key label; all other slots use their slot keybind.
            UxDeskHudParts.Cap(r, i == 7 ? Keybinds.Label(GameInput.K.Spell2) : Keybinds.SlotLabel(i), accentFacet, 2f);
            if (a.exCost > 0)
            {
                // EX costs at or above TouchJoystick26 read ULT.
                string label = a.exCost >= TouchJoystick26 ? "ULT" : "EX";
                UxFont.Display(new Rect(r.xMax - 6 - 40, r.yMax - 25, 40, 14), label, 2, exReady ? UxTokens.Gold : UxTokens.Muted, TextAnchor.MiddleRight, floorPx: 1f);
            }
            if (a.energyCost > 0)
            {
                UxFont.Display(new Rect(r.xMax - 6 - 40, r.yMax - 25, 40, 14), Num(a.energyCost), 2, lacking ? UxTokens.Danger : UxTokens.Gold, TextAnchor.MiddleRight, floorPx: 1f);
            }
        }

        // The slot card: name, key · cooldown · cost row, description, and the EX line.
        // It grows upward from the dock and is clamped to the screen.
        void UxDhudAbilityCard(Player p, int hovered, bool taoDock, float slotX, float bottom)
        {
            Ability a = DockAbility(p, hovered);
            string key = hovered == 7 ? Keybinds.Label(GameInput.K.Spell2) : Keybinds.SlotLabel(hovered);
            // The CD field uses the base cooldown when above 0.3. On the Taoist dock, slots 1 and
            // 7 fall back to cdTotal. A result of 0 hides the field.
            float cd = a.cooldown > .3f ? a.cooldown : taoDock && (hovered == 1 || hovered == 7) && a.cdTotal > .3f ? a.cdTotal : 0f;
            float iw = 400f;
            string desc = Loc.T(a.desc ?? "");
            // The EX line is built only when the ability has an EX description; its prefix names
            // ULTIMATE or the Shift key, then the energy cost.
            string ex = a.exDesc != null ? Loc.T((a.exCost >= TouchJoystick26 ? "ULTIMATE ("
                    : "EX - " + Keybinds.Label(GameInput.K.Shift) + " (") + a.exCost.ToString()
                    + " energy): ") + StripExTag(Loc.T(a.exDesc)) : null;
            style.wordWrap = true;
            // Measured with the shared style at the same sizes and width the text is drawn with,
            // so the card height matches its content.
            style.fontSize = 15; float dh = Mathf.Ceil(style.CalcHeight(new GUIContent(desc), iw - 28));
            style.fontSize = 14; float eh = ex != null ? Mathf.Ceil(style.CalcHeight(new GUIContent(ex), iw - 28)) : 0;
            // Height sums the header, description, separator and the optional EX block with its
            // 10-unit gap.
            float ih = UxCdFeatureTilesH + dh + UxSdSep + (ex != null ? 10 + eh : 0) + 6;
            // The card starts 40 left of the slot, is clamped 10 from both screen edges, and ends
            // at bottom.
            Rect b = new Rect(Mathf.Clamp(slotX - 40, 10, VW - iw - 10), bottom - ih, iw, ih);
            Rect(b, new Color(.04f, .035f, .07f, .97f));
            Frame(b, a.color, 2);
            Rect(new Rect(b.x, b.y, b.width, 5), a.color);
            GUI.DrawTexture(new Rect(b.x + 14, b.y + 16, UxCdBar, UxCdBar), Icon(a));
            Frame(new Rect(b.x + 12, b.y + 14, 60, 60), a.color, 2);
            style.wordWrap = false;
            Text(new Rect(b.x + UxCdFeatureTilesH, b.y + 16, b.width - 96, 24), a.name, 20, Color.white, a: TextAnchor.UpperLeft);
            string info = "KEY " + key + (cd > .3f ? "   CD " + UxFormat.Num(cd, "0.#") + "S" : "")
                + (a.energyCost > 0 ? "   COST " + a.energyCost : "");
            // The info row shrinks below 1.8 only when it would overflow the space beside the
            // icon.
            float ks = Mathf.Min(1.8f, 1.8f * (b.width - 96) / Mathf.Max(1, PixelFont.Width(info, 1.8f)));
            PixelFont.Draw(b.x + UxCdFeatureTilesH, b.y + 46, info, ks, Art.Hex("a09880"));
            style.wordWrap = true;
            Text(new Rect(b.x + 14, b.y + UxCdFeatureTilesH, b.width - 28, dh + 4), desc, 15, Art.Hex("e0d8c8"), a: TextAnchor.UpperLeft);
            if (ex != null)
            {
                // The separator sits 6 above the EX text.
                float sep = b.y + UxCdFeatureTilesH + dh + UxSdSep;
                Rect(new Rect(b.x + 14, sep - 6, b.width - 28, 1), new Color(1f, .83f, .3f, .3f));
                Text(new Rect(b.x + 14, sep, b.width - 28, eh + 4), ex, 14, Art.Hex("ffd34a"), a: TextAnchor.UpperLeft);
            }
            // wordWrap is reset because the style is shared with other text draws.
            style.wordWrap = false;
        }
    }
}
