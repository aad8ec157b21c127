/*
 * Draws the sign-in gate and the hero-selection desk in Unity's immediate-mode GUI, where each
 * method runs once per GUI event and handles both drawing and taps in the same pass. On the gate,
 * UxGateScenery paints a covering background and UxGatePanel builds a centered card: it drops
 * optional parts until the card fits, then draws fields through UxGateDrawField, a status block
 * and buttons, and routes taps to the primary, back, secondary, Google or guest actions.
 * UxGateStrip is a one-field bar shown while a text input is open, and its action button steps
 * focus from field to field. DrawHeroDesk and DrawHeroSelectUnified swap the shared GUI matrix,
 * ui, VW, VH, mouse and color, lay out a grid with UxHeroLayout, draw the chooser or the manage
 * sheet, restore that state in a finally block, and then draw the create and link overlays. The
 * desk variant draws its roster and profile columns under a zoomed matrix and then shifts their
 * recorded selection rects into screen pixels.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        void UxGateScenery(float sw, float sh, float exit)
        {
            // Only the Repaint event puts pixels on screen, and this background has nothing to
            // hit-test, so layout and input events return at once.
            if (Event.current.type != EventType.Repaint) return;
            // Gate24 art is used once it is ready; until then the Gate03 scenery is drawn.
            var tex = Gate24Ready ? Gate24Art.scenery : Gate03Art.scenery;
            // Unity's bool conversion is false for a null or destroyed texture, so missing art
            // falls back to a flat navy fill of the whole screen.
            if (!tex) { UxDraw.Fill(new Rect(0, 0, sw, sh), UxTokens.Navy900); return; }
            bool art24 = Gate24Ready;
            // Gate24 art keeps the texture's own aspect ratio, while the older art uses a fixed
            // aspect constant.
            float aspect = art24 ? (float)tex.width / tex.height : 1.7768332f;
            // Cover fit: the width is large enough to fill both axes and any overflow spills past
            // the edges. For example, sw=1280, sh=1000 and aspect=2 give w=max(1280,2000)=2000 and
            // h=1000, so the image is 720 px wider than the screen, split between both sides.
            float w = Mathf.Max(sw, sh * aspect), h = w / aspect;
            // The eased exit value scales a small push-in. With an ease result of 1, Gate24 art
            // zooms to 1.01 and the older art to 1.015.
            float zoom = 1f + Gate03Ease(exit) * (art24 ? 0.01f : 0.015f);
            w *= zoom; h *= zoom;
            // The rect is centered on the screen, so its x or y goes negative when the image is
            // larger than the screen.
            var r = new Rect(sw / 2f - w / 2f, sh / 2f - h / 2f, w, h);
            // One bitmap, one draw.
            if (art24)
            {
                // StretchToFill does not distort here because r was already built from this
                // texture's own aspect.
                GUI.DrawTexture(r, tex, ScaleMode.StretchToFill);
                return;
            }
            // The older art samples a UV sub-rectangle that spans the full width but not quite the
            // full height, instead of the whole texture.
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(0f, 0.003177966f, 1f, 0.99682206f));
        }

        /// <summary>
        /// Builds the four-entry char-to-color palette only on the first call (??= assigns only
        /// while it is null), then bakes the "google-g" mark from gIcon with that palette.
        /// </summary>
        static Texture2D UxGateGoogleMark()
        {
            uxGateGoogleInk ??= new Dictionary<char, Color>
            {
                ['R'] = Art.Hex("ea4335"),
                ['Y'] = Art.Hex("fbbc05"),
                ['G'] = Art.Hex("34a853"),
                ['B'] = Art.Hex("4285f4"),
            };
            return UxGateParts.Bake("google-g", gIcon, uxGateGoogleInk, false);
        }

        /// <summary>
        /// count is the number of fields the form has, google enables the Google row on the
        /// code-entry form, live gates all input, and enter is a submit key press that can fire the
        /// primary action without a tap.
        /// </summary>
        void UxGatePanel(Rect content, bool compact, MobileAuthLayout21.Form form, int count, bool google,
            UxGateState s, bool live, bool enter)
        {
            float gap = compact ? 6 : 8, pad = compact ? 10 : 14, inner = compact ? 12 : 16;
            // The card is 46% of the content width, clamped to 300..420 and rounded. Content width
            // 800 gives 368; content width 500 gives 230, which clamps to 300.
            float w = Mathf.Round(Mathf.Clamp(content.width * 0.46f, 300f, 420f));
            float innerW = w - inner * 2;
            int fs = compact ? 13 : 14;
            float ts = compact ? 1.75f : 2.33f;
            float titleH = Mathf.Ceil(UxFont.DisplayHeight(ts)) + 2;
            bool pending = form == MobileAuthLayout21.Form.ProviderWait;
            bool codeForm = form == MobileAuthLayout21.Form.Entry;
            // fields counts rows, not inputs. Signup and Reset have two rows, and Signup's first
            // row holds two fields side by side (see the loop below). Every other form has one
            // row, or none when count is 0.
            int fields = form == MobileAuthLayout21.Form.Signup || form == MobileAuthLayout21.Form.Reset
                ? 2 : (count > 0 ? 1 : 0);
            // When inputs is true, the primary button takes a full-width row with a secondary row
            // below it. Otherwise the back and primary buttons share one row.
            bool inputs = codeForm || form == MobileAuthLayout21.Form.Code || form == MobileAuthLayout21.Form.Reset ||
                          (form == MobileAuthLayout21.Form.Password && s.Secondary != null);
            float primaryH = compact ? 44 : 48, buttonH = 44f;
            float lineH = UxGateParts.Line(fs, false);
            // Only the line count is kept; the status text is measured at most two lines tall and
            // drawn later with that many lines.
            UxGateParts.Measure(Loc.T(s.Status) ?? "", innerW, fs, 13, lineH * 2, 2, false, out _, out int lines);
            // Fit order: labels, Google layout, logo, then message line 2.
            // Inputs and both primary buttons never yield.
            bool labels = !compact && !codeForm && count > 0, googlePanel = codeForm && google && !compact;
            bool logo = true;
            float panelH = 0;

            // Each pass recomputes the height. If the card is still too tall, one optional part is
            // dropped in the order labels, divider, title, second status line. The fifth pass only
            // measures, so panelH can still exceed content.height and the band is then centered
            // anyway.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // Two labelled rows with gap 8 take 2*(19+44)+8 = 134; the same rows without
                // labels take 96.
                float fieldBlock = fields * ((labels ? 19 : 0) + 44) +
                                   Mathf.Max(0, fields - 1) * gap;
                // A roomy entry form with the divider needs 48+8+16+8+44 = 124 for its actions;
                // without inputs, only the primary height counts.
                float actionH = inputs ? primaryH + gap + (codeForm && googlePanel ? 16f + gap : 0f) + buttonH : primaryH;
                panelH = pad + (logo ? titleH + gap : 0f) + (pending ? 8f + gap : 0f) +
                         fieldBlock + (fields > 0 ? gap : 0f) + lines * lineH + gap + actionH + pad;
                if (panelH <= content.height) break;
                if (attempt == 0) labels = false;
                else if (attempt == 1) googlePanel = false;
                else if (attempt == 2) logo = false;
                else if (attempt == 3) lines = 1;
            }
            var art = Gate03Art.logo;
            float artAspect = art ? (float)art.width / Mathf.Max(1, art.height) : 3f;
            // The logo slot uses whatever height is left above the card, up to 56 or 92. A slot
            // under 28, or a missing logo texture, removes it entirely.
            float slotH = Mathf.Min(content.height - panelH - gap, compact ? 56f : 92f);
            if (slotH < 28f || !art) slotH = 0;
            // A wide logo is limited to the card width and its height is then recomputed from the
            // aspect. For example, a 92 slot with aspect 5 wants 460; capping at w=420 gives slotH
            // = 420/5 = 84.
            float logoW = Mathf.Min(slotH * artAspect, w);
            if (slotH > 0) slotH = logoW / artAspect;
            float bandH = panelH + (slotH > 0 ? slotH + gap : 0);
            // With Gate24 art the band sits at the right edge of the content, otherwise at the
            // left, and it is centered vertically.
            float cx = Gate24Ready ? content.xMax - w : content.x, top = Mathf.Round(content.y + (content.height - bandH) / 2f);
            if (slotH > 0 && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(UxDraw.Snap(new Rect(cx + (w - logoW) / 2f, top, logoW, slotH)), art, ScaleMode.ScaleToFit);
            var panel = UxDraw.Snap(new Rect(cx, top + (slotH > 0 ? slotH + gap : 0), w, panelH));
            UxDraw.Panel(panel, compact ? 1f : 1.25f);
            float y = panel.y + pad, x = panel.x + inner;
            // The logo flag controls the title text, not the logo image; the fit loop may drop it
            // separately from the art slot above.
            if (logo) { UxGateParts.Display(new Rect(x, y, innerW, titleH), s.Title, ts, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.25f); y += titleH + gap; }
            if (pending) { UxGateParts.Indeterminate(new Rect(x + innerW * .2f, y, innerW * .6f, 8)); y += 8f + gap; }

            for (int index = 0; index < fields; index++)
            {
                int first = index;
                int rowFields = 1;
                // On Signup, row 0 draws fields 0 and 1 side by side and row 1 draws field 2. On
                // other forms the row index is the field index.
                if (form == MobileAuthLayout21.Form.Signup) { first = index == 0 ? 0 : 2; rowFields = index == 0 ? 2 : 1; }
                // Two fields share the row with an 8 px gutter. For innerW 388 each field is
                // floor(380/2) = 190.
                float fieldW = rowFields == 2 ? Mathf.Floor((innerW - 8) / 2) : innerW;
                for (int part = 0; part < rowFields; part++)
                {
                    int field = first + part;
                    // The second field is right-aligned, so any pixel lost to the floor widens the
                    // gutter instead of leaving a ragged right edge.
                    float fieldX = part == 0 ? x : x + innerW - fieldW;
                    if (labels)
                        UxFont.Text(new Rect(fieldX + 2, y, fieldW - 4, 16f), UxGateFieldAt(form, field).Label, 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                    UxGateDrawField(form, field, UxDraw.Snap(new Rect(fieldX, y + (labels ? 19 : 0), fieldW, 44f)), live, compact, null);
                }
                // This advance matches the fieldBlock term of the fit loop; if one changes without
                // the other, the card height and its content drift apart.
                y += (labels ? 19 : 0) + 44 + (index < fields - 1 ? gap : 0);
            }
            if (fields > 0) y += gap;
            UxGateParts.TextBlock(new Rect(x, y, innerW, lines * lineH), s.Status, fs, 13,
                s.Bad ? UxTokens.Danger : UxTokens.Muted, TextAnchor.MiddleCenter, false, lines);
            y += lines * lineH + gap;

            float providerOptical = compact ? 2f : 2.33f;
            float contentFs = compact ? 1.5f : 1.75f;
            float half = Mathf.Floor((innerW - 8) / 2);
            Rect primary, left = default, right = default;
            // With inputs there is a full-width primary, an optional divider, then either one
            // full-width button (entry form without Google: guest only) or two halves. Without
            // inputs, back takes the left half and primary the right.
            if (inputs)
            {
                primary = UxDraw.Snap(new Rect(x, y, innerW, primaryH)); y += primaryH + gap;
                if (codeForm && googlePanel) { UxGateParts.Divider(new Rect(x, y, innerW, 16f), "or"); y += 16f + gap; }
                if (codeForm && !google) left = UxDraw.Snap(new Rect(x, y, innerW, buttonH));
                else { left = UxDraw.Snap(new Rect(x, y, half, buttonH)); right = UxDraw.Snap(new Rect(x + innerW - half, y, half, buttonH)); }
            }
            else { left = UxDraw.Snap(new Rect(x, y, half, primaryH)); primary = UxDraw.Snap(new Rect(x + innerW - half, y, half, primaryH)); }
            UxGateParts.Button(primary, s.Primary, UxDraw.Kind.Primary, UxGateLook(primary, live && s.Can), providerOptical);
            // The busy sweep is not drawn over the primary button while a provider wait already
            // shows its own indeterminate bar.
            if (Online.Busy && !pending) UxGateParts.Sweep(primary);
            if (codeForm)
            {
                // With Google on, Google takes the left half and guest the right; without it,
                // guest uses the full-width left rect.
                var providerRow = google ? right : left;
                bool providerLive = live && !Online.Busy;
                Rect iconAt;
                if (google)
                {
                    var mark = UxGateGoogleMark();
                    float markOpticalScale = compact ? 1.25f : 1.5f;
                    UxGateParts.Button(left, UxGateGoogleLabels, UxDraw.Kind.Secondary, UxGateLook(left, providerLive), contentFs,
                        UxGateParts.Size(mark, markOpticalScale).x, out iconAt, false, contentFs);
                    UxGateParts.PixelsCentered(iconAt.center, mark, markOpticalScale);
                    // A Google tap arms sign-in and moves the gate to step 5. The return ends this
                    // event so the primary check below cannot also fire.
                    if (UxGateTap(left, providerLive, true)) { Online.ArmGoogle(false); GateGo(5); return; }
                }
                UxGateParts.Button(providerRow, UxGateGuestLabels, UxDraw.Kind.Secondary, UxGateLook(providerRow, providerLive),
                    contentFs, UxGateParts.IconSize("person", 1.25f).x, out iconAt, false, contentFs);
                UxGateParts.Icon(iconAt.center, providerLive ? "person" : "person-muted", 1.25f);
                // Before the guest path starts, any pending Google sign-in is cancelled and the
                // text input is closed.
                if (UxGateTap(providerRow, providerLive, true)) { Online.CancelGoogle(); MobileText.Close(); Online.PlayAsGuest(); return; }
            }
            else
            {
                bool secondary = live && !Online.Busy;
                if (inputs)
                {
                    UxGateButtonFloor(left, s.Back, UxGateLook(left, secondary), contentFs);
                    if (s.Secondary != null)
                    {
                        UxGateButtonFloor(right, s.Secondary, UxGateLook(right, live && s.SecondaryOn), contentFs);
                        // The secondary button needs s.SecondaryOn as well as live, and it does
                        // not check Online.Busy, unlike back.
                        if (UxGateTap(right, live && s.SecondaryOn, true)) { UxGateSecondary(form); return; }
                    }
                }
                else UxGateButtonFloor(left, s.Back, UxGateLook(left, secondary), contentFs);
                if (UxGateTap(left, secondary, true)) { UxGateBack(form); return; }
            }
            // The primary action runs last, so any earlier return that handled a tap stops it.
            // Enter submits only when s.Can is true and no provider wait is pending.
            if (UxGateTap(primary, live && s.Can, true) || (enter && s.Can && !pending)) UxGatePrimary(form, s);
        }

        /// <summary>
        /// Drops the single label into the shared one-element uxGateOne array to reuse the
        /// list-taking Button overload without allocating, with a zero icon width.
        /// </summary>
        static void UxGateButtonFloor(Rect r, string label, UxDraw.State st, float px)
        {
            uxGateOne[0] = label;
            UxGateParts.Button(r, uxGateOne, UxDraw.Kind.Secondary, st, px, 0f, out _, false, px);
        }

        /// <summary>
        /// A non-null inline string puts the field in strip mode. The label is passed as inline
        /// text instead of as the placeholder.
        /// </summary>
        void UxGateDrawField(MobileAuthLayout21.Form form, int i, Rect r, bool live, bool compact, string inline)
        {
            var f = UxGateFieldAt(form, i);
            bool can = live && !Online.Busy, password = f.Kind == MobileText.Kind.Password;
            if (password)
            {
                // A password field gives up 80 or 92 units on its right, plus an 8 unit gutter, to
                // the SHOW/HIDE toggle. showPass is one flag shared by every password field.
                float toggle = compact ? 80 : 92;
                var eye = UxDraw.Snap(new Rect(r.xMax - toggle, r.y, toggle, r.height));
                r.width -= toggle + 8f;
                UxGateButtonFloor(eye, showPass ? "HIDE" : "SHOW", UxGateLook(eye, can), compact ? 1.25f : 1.5f);
                if (UxGateTap(eye, can, true)) showPass = !showPass;
            }
            string value = UxGateGet(form, i);
            bool focused = MobileText.IsOpen(f.Id);
            UxGateParts.Field(r, value, password && !showPass, inline == null ? f.Label : null,
                focused, UxGateLook(r, can), f.Icon,
                compact ? 15 : 16, inline);
            // A tap stores the focused index in both uxGateFocus and mobileAuthFocus21, then opens
            // the platform text input with the localized label, the current value, the field kind
            // and the max length.
            if (UxGateTap(r, can, false))
            {
                uxGateFocus = i;
                mobileAuthFocus21 = i;
                MobileText.Open(f.Id, Loc.T(f.Label), value, f.Kind, f.Max);
            }
        }

        void UxGateStrip(Rect content, bool compact, MobileAuthLayout21.Form form, int count, UxGateState s, bool live, bool enter, float keyboardTop)
        {
            // Focus is clamped into 0..count-1, so a stale index from another form still lands on
            // a real field.
            int i = Mathf.Clamp(uxGateFocus, 0, count - 1);
            bool more = i < count - 1;
            float gap = 8, actW = compact ? 120 : 140, doneW = 96;
            int candidateFs = compact ? 13 : 14;
            float lineH = UxGateParts.Line(candidateFs, false);
            var strip = UxDraw.Snap(new Rect(content.x, content.y, content.width, 44f));
            // Status lines under the strip appear only when a keyboard top is known and the space
            // between strip bottom+8 and that top fits two lines plus 8. With lineH 18 that needs
            // 44 units.
            bool showCandidates = keyboardTop > 0 && keyboardTop - (strip.yMax + 8f) >= lineH * 2 + 8f;
            float topH = strip.yMax + 6f + (showCandidates ? lineH * 2 + 8f : 0);
            // The top band is filled across the full virtual width VW and closed with a hairline
            // so the page behind does not show through.
            UxDraw.Fill(new Rect(0, 0, VW, topH), UxTokens.Navy900);
            UxDraw.HLine(0, VW, topH - UxDraw.Hair, UxTokens.Steel);
            // The input takes what is left after the two fixed-width buttons and their two gaps.
            var input = new Rect(strip.x, strip.y, strip.width - actW - doneW - gap * 2, 44f);
            var act = UxDraw.Snap(new Rect(input.xMax + gap, strip.y, actW, 44f));
            var done = UxDraw.Snap(new Rect(act.xMax + gap, strip.y, doneW, 44f));
            UxGateDrawField(form, i, UxDraw.Snap(input), live, compact,
                UxGateFieldAt(form, i).Label);
            // NEXT only needs live and not busy. The final action, labelled s.Short, needs s.Can.
            bool can = more ? live && !Online.Busy : live && s.Can;
            UxGateParts.Button(act, more ? "NEXT" : s.Short, UxDraw.Kind.Primary, UxGateLook(act, can), compact ? 1.5f : 1.75f);
            if (Online.Busy) UxGateParts.Sweep(act);
            UxGateParts.Button(done, "DONE", UxDraw.Kind.Secondary, UxGateLook(done, live && !Online.Busy), compact ? 1.5f : 1.75f);
            if (showCandidates) UxGateParts.TextBlock(new Rect(strip.x, strip.yMax + 8f, strip.width, lineH * 2), s.Status, candidateFs, 13, s.Bad ? UxTokens.Danger : UxTokens.Muted, TextAnchor.MiddleLeft, false, 2);
            // DONE is checked first, and the else-if means one event triggers at most one of the
            // two buttons.
            if (UxGateTap(done, live && !Online.Busy, true))
                MobileText.Close();
            else if (UxGateTap(act, can, true) || (enter && (more ? can : s.Can)))
            {
                if (more)
                {
                    // The current input is closed before the next one opens, and the next field is
                    // opened with its stored value so editing continues seamlessly.
                    MobileText.Close();
                    uxGateFocus = i + 1;
                    mobileAuthFocus21 = uxGateFocus;
                    var f = UxGateFieldAt(form, uxGateFocus);
                    MobileText.Open(f.Id, Loc.T(f.Label), UxGateGet(form, uxGateFocus), f.Kind, f.Max);
                }
                else UxGatePrimary(form, s);
            }
        }

        // The hero desk is reachable only when the ux.herodesk live value is explicitly on.
        static bool UxHeroDeskRoute =>
            !TouchControls.Active && !ArtAssets.ValidationMode &&
            LiveConfig.F("ux.herodesk", 0f, 0f, 1f) > 0.5f;

        void DrawHeroDesk()
        {
            // The stage component and the campfire texture are created or loaded on first use and
            // then reused.
            if (!csStage) csStage = gameObject.AddComponent<HeroSelectionStage>();
            if (!csCampBackground) csCampBackground = Resources.Load<Texture2D>("Art/UI/hero_selection_campfire");
            // All shared GUI state is saved here and restored in the finally block, so every early
            // return inside the try still leaves later drawing unaffected.
            var oldMatrix = GUI.matrix; float oU = ui, oW = VW, oH = VH; Vector2 oM = mouse; Color oColor = GUI.color;
            bool stop = false;
            try
            {
                // deskZoom caps the virtual height at 720 units on tall screens and never shrinks
                // below the base unit. For example, Screen.height 1440 with unit 1 gives zoom 2, u
                // 2 and vh 720; a 600 px screen keeps zoom 1.
                float baseUnit = UxMetrics.Unit, deskZoom = Mathf.Max(1f, Screen.height / baseUnit / 720f);
                float u = baseUnit * deskZoom, vw = Screen.width / u, vh = Screen.height / u;
                ui = u; VW = vw; VH = vh; GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1));
                mouse = UxHeroMouse(u);
                var g = UxHeroLayout(u, vh);
                // The desk overrides the grid's compact flag and widens the column to 25% of the
                // body, clamped to 240..330.
                g.Compact = false;
                g.Col = Mathf.Round(Mathf.Clamp(g.Body.width * 0.25f, 240f, 330f));

                bool reduced = UxMotion.Reduced || PauseReducedMotion;
                // The open animation starts on the first frame that sees csManageOpen without an
                // active sheet, timed on unscaled time so pause does not freeze it.
                if (csManageOpen && !uxHeroSheetOn)
                {
                    uxHeroSheetOn = true; uxHeroSheetClosing = false;
                    uxHeroSheetAt = Time.unscaledTime;
                }
                if (!csManageOpen) { uxHeroSheetOn = false; uxHeroSheetClosing = false; }
                // Reduced motion jumps straight to fully open; otherwise progress follows
                // UxMotion.Progress over NpcFadeInTime.
                float sheet = !csManageOpen ? 0f : reduced ? 1f : UxMotion.Progress(uxHeroSheetAt, NpcFadeInTime);
                float sheetOut = !uxHeroSheetClosing ? 0f
                    : reduced ? 1f : UxMotion.Progress(uxHeroSheetCloseAt, 0.14f);
                // When the close animation completes, manage mode and its delete-arm and
                // last-click state are reset, and both progress values return to zero.
                if (uxHeroSheetClosing && sheetOut >= 1f)
                {
                    csManageOpen = false; csDeleteArm = -9f; csLastClickSlot = -1;
                    uxHeroSheetOn = uxHeroSheetClosing = false;
                    sheet = sheetOut = 0f;
                }
                // Once the sheet is fully open and not closing, the chooser under it is no longer
                // drawn or hit-tested.
                bool sheetLive = csManageOpen && sheet >= 1f && !uxHeroSheetClosing;
                // A null roster means characters are still loading. stop also suppresses the
                // create and link overlays below.
                if (Online.Chars == null) { UxHeroLoading(g); UxHeroDeskAccount(g); stop = true; return; }
                bool hasSel; var sel = UxHeroSelected(out hasSel);
                if (!sheetLive && UxHeroDeskChooser(g, sel, hasSel)) { stop = true; return; }
                // Manage is a sheet drawn over the chooser.
                if (csManageOpen)
                {
                    // The matrix and color are reset because the chooser may have left its own
                    // scale or tint.
                    GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1)); GUI.color = oColor;
                    if (UxHeroSheet(g, sel, hasSel, sheet, sheetOut)) { stop = true; return; }
                }
            }
            finally { GUI.matrix = oldMatrix; ui = oU; VW = oW; VH = oH; mouse = oM; GUI.color = oColor; }
            // stop is read after the finally block so the overlays draw only after the shared
            // state has been restored.
            if (stop) return;
            // Create and Link are overlays over the desk.
            if (protOpen && csCreateSlot < 0)
            {
                // Escape is read before the overlay draws. If the overlay closed itself during
                // this event, the event is consumed so the same key press does nothing else.
                bool escape = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
                DrawLinkEmail();
                if (escape && !protOpen) Event.current.Use();
            }
            if (csCreateSlot >= 0)
            {
                bool escape = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
                DrawCreateHero();
                if (escape && csCreateSlot < 0) Event.current.Use();
            }
        }

        void UxHeroDeskAccount(UxHeroGrid g)
        {
            // The localized prefix and the sanitized user name are joined and then wrapped in
            // Loc.Raw; without a user name the label reads Guest.
            string account = Online.UserName != null ? Loc.Raw(Loc.T("Account: ") + SafeText(Online.UserName)) : "Account: Guest";
            // The chip width is the smaller of 420 and the body width minus both columns and 32
            // units of margin.
            var chip = UxHeroParts.Chip(new Vector2(g.Body.center.x, g.Body.y + UxHdAccount - 6f), Mathf.Min(420f, g.Body.width - g.Col * 2f - 32f), account, 14, UxTokens.Muted, false, 1);
            SelectionRecord("account", chip);
        }

        /// <summary>
        /// Callers pass UxHeroSelected's hasSel as secondPage, and it chooses the 340 or 304 unit
        /// column height.
        /// </summary>
        bool UxHeroDeskChooser(UxHeroGrid g, Online.CharRow selected, bool secondPage)
        {
            // Any open overlay disables the bar, the roster and the enter button.
            bool overlay = csManageOpen || csCreateSlot >= 0 || protOpen;
            RefreshHeroPlateRanks();
            UxHeroBackdrop(g);
            Rect manageButton, signOutButton;
            bool barLive = !overlay && !csBusy;
            UxHeroBar(g, true, barLive, barLive, out manageButton, out signOutButton);
            UxHeroDeskAccount(g);
            var body = UnityEngine.Rect.MinMaxRect(g.Body.x, g.Body.y + UxHdAccount, g.Body.xMax, g.Body.yMax);
            float localH = secondPage ? 340 : 304;
            // The columns are laid out in fixed local units, then scaled by UxHdZoom but capped by
            // the body height minus UxSdBar. If that cap wins at 456 with localH 304, zoom is 1.5.
            float colH = Mathf.Min(body.height - UxSdBar, localH * UxHdZoom);
            float zoom = colH / localH;
            var roster = UxDraw.Snap(new Rect(body.x, body.y, g.Col, colH));
            var profile = UxDraw.Snap(new Rect(body.xMax - g.Col, body.y, g.Col, colH));
            var middle = UnityEngine.Rect.MinMaxRect(roster.xMax + UxSdSep, body.y, profile.x - UxSdSep, body.yMax);
            string enterLabel = csBusy ? "ENTERING..." : "ENTER THE WORLD";
            // The enter button fits its label plus UxSdBar padding, clamped between 240 and the
            // smaller of middle.width-8 and 420.
            float enterW = Mathf.Clamp(UxFont.DisplayWidth(enterLabel, 2.67f) + UxSdBar, 240f, Mathf.Min(middle.width - 8f, 420f));
            var enterRect = UxDraw.Snap(new Rect(middle.center.x - enterW / 2f, body.yMax - UxTabsButtonH - 4f, enterW, UxTabsButtonH));
            // The stage fills the middle column from the body top down to 4 units above the enter
            // button.
            var stage = UnityEngine.Rect.MinMaxRect(middle.x, body.y, middle.xMax, enterRect.y - 4f);
            SelectionRecord("stage", stage);
            if (selected != null)
            {
                // The stage renders the selected hero at the stage's pixel size, and the portrait
                // is drawn only once it exists and only on Repaint.
                var portrait = csStage.Request(selected, SelectionPixels(stage));
                if (portrait && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(stage, portrait, ScaleMode.ScaleToFit, true);
            }
            float chipY = enterRect.y - 8f;
            if (!string.IsNullOrEmpty(csError))
                UxHeroParts.Chip(new Vector2(middle.center.x, chipY), middle.width, csError, 15, UxTokens.Danger, true, 2);
            if (selected == null)
                UxHeroParts.Chip(new Vector2(stage.center.x, stage.center.y + 14f), middle.width, "Create your first hero", 18, UxTokens.Ivory, true, 1);
            bool rosterLive = !overlay && !csBusy;
            // A roster action that returns true ends the chooser before the profile or buttons are
            // processed.
            if (UxHeroDeskRoster(roster, zoom, localH, selected, secondPage, rosterLive)) return true;
            UxHeroDeskProfile(profile, zoom, localH, selected);
            var enterHit = UxMetrics.Hit(enterRect);
            SelectionRecord("enter", enterRect);
            bool canEnter = selected != null && !csBusy && !overlay;
            bool enterKey = !overlay && Event.current.type == EventType.KeyDown &&
                            (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            UxHeroParts.Button(enterRect, enterLabel, null, UxDraw.Kind.Primary, UxHeroState(enterHit, canEnter), 2.67f, 0f, null, 1.5f);
            // Checks run in the order enter tap, Enter key, manage, sign out. Enter and sign out
            // return true to stop the rest of the frame.
            if (UxHeroTap(enterHit, canEnter))
            {
                Sfx.Play("ui", 0.6f, 0.08f);
                EnterRow(selected);
                return true;
            }
            if (enterKey && canEnter)
            {
                Event.current.Use();
                EnterRow(selected);
                return true;
            }
            if (UxHeroTap(manageButton, barLive))
            {
                Sfx.Play("ui", 0.5f, 0.08f);
                // Manage does not return; the sheet starts animating on the next DrawHeroDesk
                // call, which sees csManageOpen with the sheet not yet on.
                csManageOpen = true; csDeleteArm = -9f; csLastClickSlot = -1;
            }
            if (UxHeroTap(signOutButton, barLive))
            {
                Sfx.Play("ui", 0.5f, 0.08f);
                SelectionSignOut();
                return true;
            }
            return false;
        }

        bool UxHeroDeskRoster(Rect col, float zoom, float localH, Online.CharRow selected, bool secondPage, bool input)
        {
            var oldMatrix = GUI.matrix; float oU = ui; Vector2 oM = mouse;
            // The roster draws in column-local units: the parent matrix is followed by a translate
            // to the column origin and a zoom scale. ui and mouse are converted to match.
            GUI.matrix = oldMatrix * Matrix4x4.TRS(new Vector3(col.x, col.y, 0), Quaternion.identity, new Vector3(zoom, zoom, 1));
            ui = oU * zoom;
            // For example, mouse (500,200), a column at (100,50) and zoom 1.5 give a local mouse
            // of (266.7,100).
            mouse = (oM - col.position) / zoom;
            bool handled;
            try { handled = UxHeroRoster(new Rect(0, 0, col.width / zoom, localH), false, selected, secondPage, input, false); }
            finally { GUI.matrix = oldMatrix; ui = oU; mouse = oM; }
            // The rects recorded inside the roster are moved by the column origin converted to
            // pixels (units times oU).
            UxHeroDeskShiftRecords(UxHdRosterKeys, col.position * oU);
            return handled;
        }

        void UxHeroDeskProfile(Rect side, float zoom, float localH, Online.CharRow selected)
        {
            var oldMatrix = GUI.matrix; float oU = ui; Vector2 oM = mouse;
            // This uses the same local-space setup as the roster, so the profile can draw at fixed
            // local sizes whatever the zoom.
            GUI.matrix = oldMatrix * Matrix4x4.TRS(new Vector3(side.x, side.y, 0), Quaternion.identity, new Vector3(zoom, zoom, 1));
            ui = oU * zoom;
            mouse = (oM - side.position) / zoom;
            try
            {
                var local = new Rect(0, 0, side.width / zoom, localH);
                if (selected != null) UxHeroProfile(local, selected, false);
                else
                {
                    UxDraw.Panel(local, 1.25f);
                    UxFont.Text(new Rect(local.x + UxSdSep, local.center.y - UxSdSep, local.width - 24f, 24f), "No hero selected", 15, UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
                }
            }
            finally { GUI.matrix = oldMatrix; ui = oU; mouse = oM; }
            UxHeroDeskShiftRecords(UxHdProfileKeys, side.position * oU);
        }

        /// <summary>
        /// Only keys already present in selectionLayout are moved, and each rect keeps its size.
        /// </summary>
        void UxHeroDeskShiftRecords(string[] keys, Vector2 offsetPixels)
        {
            for (int k = 0; k < keys.Length; k++)
            {
                if (selectionLayout.TryGetValue(keys[k], out var r))
                    selectionLayout[keys[k]] = new Rect(r.x + offsetPixels.x, r.y + offsetPixels.y, r.width, r.height);
            }
        }

        UxHeroGrid UxHeroLayout(float u, float sh)
        {
            var g = default(UxHeroGrid);
            // Screens under 320 units tall get a 4-unit vertical margin instead of 8.
            g.Vm = sh < 320f ? 4 : 8;
            g.Content = UxMetrics.Content(u, g.Vm);
            // Compact applies when content height minus 58 is below 300, that is, under 358 units.
            g.Compact = g.Content.height - 58f < 300f;
            float barH = g.Compact ? 44f : MobileTouch;
            g.Gap = g.Compact ? 6 : 8;
            var c = g.Content;
            g.Bar = UxDraw.Snap(new Rect(c.x, c.y, c.width, barH));
            // The body starts below the bar and the gap, with 2 extra units in roomy layouts.
            g.Body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(c.x, g.Bar.yMax + g.Gap + (g.Compact ? 0 : 2), c.xMax, c.yMax));
            // The frame extends 6 units to the left and half the vertical margin above and below
            // the content.
            g.Frame = UxDraw.Snap(new Rect(c.x - 6f, c.y - g.Vm / 2f, c.width + UxSdSep, c.height + g.Vm));
            // The column is 27% of the body width, clamped to 168 or 196 up to 240. A body width
            // of 800 gives 216.
            g.Col = Mathf.Round(Mathf.Clamp(g.Body.width * 0.27f, g.Compact ? 168 : 196, 240f));
            return g;
        }

        /// <summary>
        /// This follows the same flow as DrawHeroDesk but uses the plain unit with no zoom, keeps
        /// the grid's own compact flag and column width, draws no account chip while loading, and
        /// uses UxHeroChooser.
        /// </summary>
        void DrawHeroSelectUnified()
        {
            if (!csStage) csStage = gameObject.AddComponent<HeroSelectionStage>();
            if (!csCampBackground) csCampBackground = Resources.Load<Texture2D>("Art/UI/hero_selection_campfire");
            var oldMatrix = GUI.matrix; float oU = ui, oW = VW, oH = VH; Vector2 oM = mouse; Color oColor = GUI.color;
            bool stop = false;
            try
            {
                float u = UxMetrics.Unit, vw = Screen.width / u, vh = Screen.height / u;
                ui = u; VW = vw; VH = vh; GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1));
                mouse = UxHeroMouse(u);
                var g = UxHeroLayout(u, vh);

                bool reduced = UxMotion.Reduced || PauseReducedMotion;
                if (csManageOpen && !uxHeroSheetOn)
                {
                    uxHeroSheetOn = true; uxHeroSheetClosing = false;
                    uxHeroSheetAt = Time.unscaledTime;
                }
                if (!csManageOpen) { uxHeroSheetOn = false; uxHeroSheetClosing = false; }
                float sheet = !csManageOpen ? 0f : reduced ? 1f : UxMotion.Progress(uxHeroSheetAt, NpcFadeInTime);
                float sheetOut = !uxHeroSheetClosing ? 0f
                    : reduced ? 1f : UxMotion.Progress(uxHeroSheetCloseAt, 0.14f);
                if (uxHeroSheetClosing && sheetOut >= 1f)
                {
                    csManageOpen = false; csDeleteArm = -9f; csLastClickSlot = -1;
                    uxHeroSheetOn = uxHeroSheetClosing = false;
                    sheet = sheetOut = 0f;
                }

                bool sheetLive = csManageOpen && sheet >= 1f && !uxHeroSheetClosing;
                if (Online.Chars == null) { UxHeroLoading(g); stop = true; return; }
                bool hasSel; var sel = UxHeroSelected(out hasSel);
                if (!sheetLive && UxHeroChooser(g, sel, hasSel)) { stop = true; return; }
                if (csManageOpen)
                {
                    GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1)); GUI.color = oColor;
                    if (UxHeroSheet(g, sel, hasSel, sheet, sheetOut)) { stop = true; return; }
                }
            }
            finally { GUI.matrix = oldMatrix; ui = oU; VW = oW; VH = oH; mouse = oM; GUI.color = oColor; }
            if (stop) return;
            if (protOpen && csCreateSlot < 0)
            {
                bool escape = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
                DrawLinkEmail();
                if (escape && !protOpen) Event.current.Use();
            }
            if (csCreateSlot >= 0)
            {
                bool escape = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
                DrawCreateHero();
                if (escape && csCreateSlot < 0) Event.current.Use();
            }
        }

        Vector2 UxHeroMouse(float u)
        {
            // A forcedScreen position replaces the event mouse when set.
            if (!forcedScreen.HasValue) return Event.current.mousePosition;
            // Screen space is bottom-up, GUI space is top-down: flip Y and scale by u.
            return new Vector2(forcedScreen.Value.x / u, (Screen.height - forcedScreen.Value.y) / u);
        }
    }
}
