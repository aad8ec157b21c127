/*
 * Draws a class-selection page with Unity IMGUI: a roster on the left, a hero stage in the middle
 * and a description card on the right. UxClassLayout computes these rects once per frame, and draw
 * and input both use them. DrawClassUnified saves the GUI matrix, the ui/VW/VH scale, the mouse
 * and the colour, and applies a unit scale and an opening zoom. It then calls the bar, roster,
 * center and card painters, and its finally block restores everything it saved. UxCdCenter and
 * UxCdCard draw the name plate with drag-to-rotate and a card whose content shrinks until it
 * clears the primary button. UxCdAccess both measures and draws the access block through a single
 * code path.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {

    void UxCdCenter(UxCdGrid g, int selected, bool guest, bool opening) {
        var c = g.Center;
        // The conditional binds looser than ||, so this reads "Taoist ? Class03TaoistOpen :
        // (selected < 4 || owned)". Guests never own; indices below 4 always count as owned.
        bool ownClass = !guest && (selected == (int)PlayerClass.Taoist ? Class03TaoistOpen : selected < 4 || Class03OwnsClass24(selected));

        string name = (csName ?? "").Trim();
        string validation = "";
        // A pending csError wins over the pattern message. An empty name yields no message, so an
        // untouched field shows no error.
        if (!string.IsNullOrEmpty(csError)) validation = csError;
        else if (name.Length > 0 && !Class03NamePattern.IsMatch(name))
            validation = "2-16 characters, starting with a letter";

        float plateW = Mathf.Round(Mathf.Min(c.width, 440f));
        // Extra height is reserved only when the plate exists and has a message: up to two 14px
        // lines plus 4.
        float validationH = ownClass && validation.Length > 0
            ? UxGateParts.BlockHeight(validation, plateW - UxSdSep - UxSdSep, 14, 13, UxGateParts.Line(14) * 2f, 2) + 4f
            : 0f;
        // The plate hugs the bottom of the center area. Without ownership it stays a zero rect, so
        // the later plate.Contains(mouse) checks never match.
        Rect plate = ownClass ? UxDraw.Snap(new Rect(c.center.x - plateW * 0.5f, c.yMax - (68f + validationH), plateW, 68f + validationH)) : default(Rect);
        float nameY = ownClass ? plate.y - 10f : c.yMax;
        float radioH = UxFont.DisplayHeight(1.75f) + UxFont.DisplayAccent(1.75f) + 6f;
        float c3 = UxGateParts.Line(14);
        string c1 = Loc.T("Select a class to discover its style.") ?? "";
        float guideW = UxGateParts.IconSize("arrow-l", 1.25f).x * 2f + 16f + UxFont.DisplayWidth("DRAG TO ROTATE", 1.75f);
        // The helper line appears only if at least 300 units of hero space remain above the guide.
        // For example, c.y 0, nameY 500 and radioH + c3 + 16 = 60 leave 440, so it shows.
        bool showDetail = (nameY - c.y - (radioH + c3 + 16f)) >= 300f;
        float plateContentW = Mathf.Max(guideW, showDetail ? UxFont.Width(c1, 14, false) : 0f);
        // The guide chip fits the two arrow icons, the rotate label and, when shown, the helper
        // text, plus 32 padding, but never exceeds the center width.
        float plateW2 = Mathf.Min(c.width, Mathf.Ceil(plateContentW + 32f));
        float plateH = 8f + radioH + (showDetail ? c3 + 2f : 0f) + 6f;
        Rect guide = UxDraw.Snap(new Rect(c.center.x - plateW2 * 0.5f, nameY - plateH, plateW2, plateH));

        // The hero fills the space from the center top down to 6 units above the guide chip.
        Rect heroRect = UnityEngine.Rect.MinMaxRect(c.x, c.y, c.xMax, guide.y - 6f);
        class03Hero = class03HeroFull = heroRect;
        class03NamePlate = plate;
        // The ID is requested every event, even with no texture, so IMGUI sees the same control-ID
        // order on layout, input and repaint.
        int rotateControl = GUIUtility.GetControlID("UxCdRotate".GetHashCode(), FocusType.Passive, heroRect);

        // The render size is requested in physical pixels: hero size in units times the ui scale.
        class03Stage.Request(selected, Mathf.CeilToInt(heroRect.width * ui), Mathf.CeilToInt(heroRect.height * ui));
        var tex = class03Stage.Hero;
        if (tex) {
            // The fade runs 0 to 1 over NpcFadeInTime from the last pick. The hero slides in from
            // 12 units right while alpha rises from 35% to 100%.
            float fade = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - class03PickedAt) / NpcFadeInTime);
            Rect heroDraw = heroRect;
            heroDraw.x += (1f - fade) * 12f;
            Color gui = GUI.color;
            GUI.color = new Color(gui.r, gui.g, gui.b, gui.a * (0.35f + 0.65f * fade));
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(heroDraw, tex, ScaleMode.ScaleToFit, true);
            GUI.color = gui;
            DrawClass03Fx(heroRect, selected, Time.unscaledTime - class03PickedAt);
            if (class03CanInteract && !csBusy && !opening) {
                // A drag starts only when no other control is hot and the press is outside the
                // name plate, so typing or rolling the dice never rotates. clicked is cleared so
                // the press is not also read as a tap.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && GUIUtility.hotControl == 0
                    && heroRect.Contains(mouse) && !plate.Contains(mouse)) {
                    class03Rotating = true; class03RotateStart = mouse; class03RotateControl = rotateControl;
                    GUIUtility.hotControl = rotateControl; clicked = false; Event.current.Use();
                } else if (class03Rotating && GUIUtility.hotControl == rotateControl && Event.current.type == EventType.MouseDrag) {
                    // The horizontal mouse delta is scaled by 0.55. Resetting the start point each
                    // drag event keeps the rotation incremental.
                    class03Stage.Rotate((mouse.x - class03RotateStart.x) * 0.55f);
                    class03RotateStart = mouse;
                    Event.current.Use();
                } else if (class03Rotating && Event.current.rawType == EventType.MouseUp) { Class03ReleaseRotation(); Event.current.Use(); }
            } else Class03ReleaseRotation();
        } else Class03ReleaseRotation();

        UxLoginDeskParts.Chip(guide);
        UxClassParts.RotateHint(new Rect(guide.x + 8f, guide.y + 8f, guide.width - 16f, radioH), "DRAG TO ROTATE", 1.75f, false);

        if (showDetail) UxFont.Text(new Rect(guide.x + UxSdSep, guide.y + 8f + radioH + 2f, guide.width - 24f, c3), "Select a class to discover its style.", 14, UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);

        // Guests and players without the class get no name plate.
        if (!ownClass) return;
        UxDraw.Card(plate);
        // The field leaves room on the right for the dice button and its gap.
        Rect nameHit = UxDraw.Snap(new Rect(plate.x + 10f, plate.y + 10f, plate.width - UxHdAccount - MobileTouch, MobileTouch));
        Rect dice = UxDraw.Snap(new Rect(nameHit.xMax + 10f, nameHit.y, MobileTouch, MobileTouch));
        bool can = class03CanInteract && !csBusy && GUI.enabled;
        bool nameFocused = GUI.GetNameOfFocusedControl() == "heroname";
        UxLoginDeskParts.FieldWell(nameHit, nameFocused, can ? (nameHit.Contains(mouse) ? UxDraw.State.Hover : UxDraw.State.Normal) : UxDraw.State.Disabled);
        Rect fieldRect = UnityEngine.Rect.MinMaxRect(nameHit.x + 14f, nameHit.y + 4f, nameHit.xMax - 14f, nameHit.yMax - 4f);
        if (string.IsNullOrEmpty(csName)) UxFont.Text(fieldRect, "Hero name", 16, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
        // GUI.enabled is switched only around the text field and restored right after it.
        bool was = GUI.enabled; GUI.enabled = can;
        GUI.SetNextControlName("heroname");
        // The 16-character cap matches the upper bound in the validation message.
        csName = GUI.TextField(fieldRect, csName ?? "", 16, UxLoginDeskParts.FieldStyle(18)); GUI.enabled = was;
        // csNameFocus is a one-shot request and is cleared after focusing.
        if (csNameFocus) { GUI.FocusControl("heroname"); csNameFocus = false; }
        bool rollable = can && !opening;
        var rs = UxClassState(dice, rollable);
        UxDraw.Button(dice, "", UxDraw.Kind.Secondary, rs, 1.5f);
        UxGateParts.Icon(dice.center + (rs == UxDraw.State.Pressed ? new Vector2(0f, UxDraw.Hair) : Vector2.zero), rollable ? "dice" : "dice-muted", 2f);
        // The dice closes mobile text input and clears focus before writing a name joined from one
        // random entry of nameA and one of nameB. The int Random.Range excludes its upper bound,
        // so each index is valid.
        if (UxClassTap(dice, rollable)) { MobileText.Close(); mobileEnter = false; GUI.FocusControl(null); csName = nameA[Random.Range(0, nameA.Length)] + nameB[Random.Range(0, nameB.Length)]; }
        if (validationH > 0f) UxGateParts.TextBlock(new Rect(plate.x + 10f + 2f, nameHit.yMax + 3f, plate.width - 20f - 4f, validationH - 4f), validation, 14, 13, UxTokens.Danger, TextAnchor.UpperLeft, false, 2);
        // nameHit is published only when the plate was drawn.
        class03NameRect = nameHit;
    }

    void UxCdCard(UxCdGrid g, int selected, bool guest, bool opening) {
        var r = g.Card;
        UxDraw.Panel(r);
        float x0 = r.x + 20f, x1 = r.xMax - 20f, w = x1 - x0;
        var gem = UxDraw.PixelsSize("gem", 2f);
        // The title row is as tall as the display text with accents, or the gem sprite, whichever
        // is larger.
        float titleH = Mathf.Max(UxFont.DisplayHeight(3f) + UxFont.DisplayAccent(3f) * 2f, gem.y);
        float y = r.y + 16f;
        UxDraw.Pixels(x0, Mathf.Round(y + titleH * 0.5f - gem.y * 0.5f), "gem", 2f);
        UxGateParts.Display(new Rect(x0 + gem.x + 10f, y, x1 - (x0 + gem.x + 10f), titleH), Kit(selected).Title.ToUpperInvariant(), 3f, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 2f);
        y += titleH + 2f;
        // Built once: six pairs of full and compact role strings, indexed by the selected class.
        // selected is clamped to 0..5 in DrawClassUnified.
        if (uxClassRoleChoices == null) {
            uxClassRoleChoices = new string[6][];
            for (int i = 0; i < 6; i++) uxClassRoleChoices[i] = new[] { Class03Roles[i], Class03CompactRoles[i] };
        }
        float roleH = UxGateParts.Line(16, true);
        UxFont.TextFirstFit(new Rect(x0, y, w, roleH), uxClassRoleChoices[selected], 16, UxTokens.Violet300, TextAnchor.MiddleLeft, true, 13);
        y += roleH + 10f;
        UxDraw.HLine(x0, x1, y, UxTokens.Steel);
        y += UxSdSep;

        // Taoist is locked until Class03TaoistOpen. Every index from Soulreaper upward counts as
        // premium.
        bool locked = selected == (int)PlayerClass.Taoist && !Class03TaoistOpen, premium = selected >= (int)PlayerClass.Soulreaper;
        bool unowned = premium && !Class03OwnsClass24(selected);
        // Selecting an unowned Awakened as a signed-in player prepares its offer as a side effect
        // of drawing.
        if (selected == (int)PlayerClass.Awakened && unowned && !guest) Aw24PrepareOffer();
        bool store = selected == (int)PlayerClass.Soulreaper && unowned && !guest && Class03StoreAllowed;
        bool reaperSignIn = selected == (int)PlayerClass.Soulreaper && unowned && guest && Class03StoreAllowed;
        bool awakenedStore = selected == (int)PlayerClass.Awakened && unowned;
        // The store catalog is loaded for unowned premium classes seen by guests, and for the
        // Soulreaper store case.
        if ((unowned && guest) || store) StoreCatalog.Load();
        var access = new UxClassAccess {
            Locked = locked, Premium = premium, Unowned = unowned, Guest = guest, Store = store,
            ReaperSignIn = reaperSignIn, AwakenedStore = awakenedStore, Trial = premium && !unowned,
        };

        string hn = (csName ?? "").Trim();
        bool nameOk = Class03NamePattern.IsMatch(hn);
        // Priority runs busy, sealed, trial, play, create. For example, a guest on an unowned
        // premium class gets "trial", not "play".
        class03PrimaryAction = csBusy ? "busy" : locked ? "sealed" : unowned ? "trial" : guest ? "play" : "create";
        class03PrimaryLabel = csBusy ? "FORGING..." : locked ? "REQUIRES LV 50" : unowned ? "TEST MODE" : guest ? "PLAY" : "CREATE HERO";
        // The button is enabled when not busy and not locked, and when it is a trial, a guest
        // play, or the trimmed name matches the pattern.
        class03PrimaryEnabled = !csBusy && (!locked && (unowned || guest || nameOk));
        var primaryRect = UxDraw.Snap(new Rect(x0, r.yMax - 20f - UxTabsButtonH, w, UxTabsButtonH));
        class03Primary = primaryRect;

        // Fit: shed narrative lines, feature rows and access detail step by step until the content clears the primary button.
        // The primary button stays at the foot; the access block sits just above it.
        float availBottom = primaryRect.y - 14f - y;
        string story = Class03Stories[selected];
        bool showFeatures = true, showSecondary = true, showNarrative = true, vipLine = true;
        int roleLines = 4, detailLevel = 2;
        float narrativeH = 0f, featureH = 0f, accessH = 0f;
        // Each attempt sheds more. Attempt 1 drops access detail to level 1, attempt 2 swaps
        // feature rows for tiles, attempt 3 cuts the story to 3 lines and detail to 0, attempt 4
        // drops the VIP line, attempt 5 allows 2 story lines, attempt 6 hides features and attempt
        // 7 hides the story. If nothing fits, the last settings stand.
        for (int attempt = 0; attempt < 8; attempt++) {
            showFeatures = attempt < 2; showSecondary = attempt < 6; showNarrative = attempt < 7;
            roleLines = attempt < 3 ? 4 : attempt < 5 ? 3 : 2;
            detailLevel = attempt < 1 ? 2 : attempt < 3 ? 1 : 0;
            vipLine = attempt < 4;
            narrativeH = showNarrative ? UxGateParts.BlockHeight(story, w, 16, 13, UxGateParts.Line(16) * roleLines, roleLines) : 0f;
            featureH = !showSecondary ? 0f : (showFeatures ? UxCdFeatureRowsH : UxCdFeatureTilesH);
            // This is a measure-only call: draw and input are off, and the tall dummy rect never
            // limits the height.
            accessH = UxCdAccess(new Rect(x0, 0f, w, 999f), selected, access, false, false, detailLevel, vipLine);
            // The sum counts the gap above the features only when the story is shown, and the gap
            // above access only when access has height. The 0.5 slack absorbs rounding.
            if (narrativeH + (showSecondary ? (showNarrative ? VipGlyphSize07 : 0) + featureH : 0f) + (accessH > 0f ? UxPauseSessionTitle + accessH : 0f) <= availBottom + 0.5f) break;
        }
        if (showNarrative) { UxGateParts.TextBlock(new Rect(x0, y, w, narrativeH), story, 16, 13, UxTokens.Ivory, TextAnchor.UpperLeft, false, roleLines); y += narrativeH; }
        if (showSecondary) {
            if (showNarrative) { UxDraw.HLine(x0, x1, y + UxSdSep, UxTokens.Steel); y += 24f; }
            UxCdFeatures(new Rect(x0, y, w, featureH), selected, showFeatures);
            y += featureH;
        }
        if (accessH > 0f) {
            // Access is pinned just above the primary button but never rises into the content
            // above it plus its gap.
            float accY = Mathf.Max(y + UxPauseSessionTitle, primaryRect.y - 14f - accessH);
            UxCdAccess(new Rect(x0, accY, w, accessH), selected, access, true, !opening, detailLevel, vipLine);
        }

        bool click = Event.current.type == EventType.MouseDown && Event.current.button == 0;
        // TakeMobileEnter is only reached when interaction is allowed, the page is not opening and
        // no hardware Enter was pressed.
        bool enterKey = class03CanInteract && !opening
            && ((Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) || TakeMobileEnter());
        UxLoginDeskParts.Button(primaryRect, class03PrimaryLabel, UxDraw.Kind.Primary, UxClassState(primaryRect, class03PrimaryEnabled), 2.67f, false);
        if (csBusy) UxGateParts.Sweep(primaryRect);
        // A tap also needs the page to be settled. Enter is already gated on opening above, so it
        // only needs the button enabled.
        if (UxClassTap(primaryRect, class03PrimaryEnabled && !opening) || (enterKey && class03PrimaryEnabled)) {
            // Only a real KeyDown is used up. Mobile enter has no event to consume.
            if (enterKey && Event.current.type == EventType.KeyDown) Event.current.Use();
            Class03Activate(class03PrimaryAction, selected, guest, click);
        }
    }

    void UxCdFeatures(Rect r, int sel, bool rows) {
        if (rows) {
            for (int i = 0; i < 3; i++) {
                // Row mode stacks three rows 60 units apart, with dividers under the first two.
                float fy = r.y + i * 60f;
                Rect token = UxDraw.Snap(new Rect(r.x, fy + 2f, MobileTouch, MobileTouch));
                UxClassParts.Socket(token);
                ClassSelectionArt03.DrawFeature(UxDraw.Snap(new Rect(token.center.x - UxPauseSessionTitle, token.center.y - UxPauseSessionTitle, 36f, 36f)), sel, i);
                UxGateParts.Display(new Rect(token.xMax + 14f, fy, r.xMax - (token.xMax + 14f), UxTabsButtonH), Class03Features[sel][i], 2f, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1.5f);
                if (i < 2) UxDraw.HLine(token.xMax + 14f, r.xMax, fy + UxTabsButtonH + 4f, UxTokens.Navy700);
            }
            return;
        }
        // Tile mode splits the width into three tiles with two 8-unit gaps. For example, width 300
        // gives floor(284/3) = 94, with tiles at x, x+102 and x+204.
        float tile = Mathf.Floor((r.width - 16) / 3f);
        for (int i = 0; i < 3; i++) {
            var tr = UxDraw.Snap(new Rect(r.x + i * (tile + 8f), r.y, tile, r.height));
            UxClassParts.Socket(tr);
            ClassSelectionArt03.DrawFeature(UxDraw.Snap(new Rect(tr.center.x - 20f, tr.y + 8f, 40f, 40f)), sel, i);
            UxFont.Text(new Rect(tr.x + 4f, tr.yMax - UxHdAccount, tr.width - 8f, 22f), Class03Features[sel][i], 14, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
        }
    }

    void UxCdAccessActions(Rect row, int sel, UxClassAccess a, bool input) {
        // The first matching flag wins: Store, then ReaperSignIn, then AwakenedStore, then Trial.
        // With none set, nothing is drawn.
        if (a.Store) {
            Store.Prepare("soulreaper"); Store.Prepare("vip_pass"); // two cards, one intent each
            // The two store buttons split the row in halves with an 8-unit gap between them.
            float each = Mathf.Floor((row.width - 8f) / 2f);
            Rect buy = new Rect(row.x, row.y, each, row.height), vip = new Rect(row.xMax - each, row.y, each, row.height);
            bool en = !csBusy;
            UxLoginDeskParts.Button(buy, "BUY", UxDraw.Kind.Premium, UxClassState(buy, en), 2f, false);
            UxLoginDeskParts.Button(vip, UxClassVipLabels, UxDraw.Kind.Secondary, UxClassState(vip, en), 2f, 0f, out Rect _, false);
            // With input false the buttons are only painted, as during the opening animation.
            if (input && UxClassTap(buy, en)) Class03Activate("store", sel, a.Guest, false);
            if (input && UxClassTap(vip, en)) Class03Activate("vip", sel, a.Guest, false);
        } else if (a.ReaperSignIn) {
            bool en = !csBusy;
            UxLoginDeskParts.Button(row, UxClassSignInBuy, UxDraw.Kind.Premium, UxClassState(row, en), 2f, 0f, out Rect _, false);
            if (input && UxClassTap(row, en)) UxClassReaperSignIn();
        } else if (a.AwakenedStore) UxClassAwakenedRow(row, sel, a.Guest, input, true);
        else if (a.Trial) {
            bool en = !csBusy;
            UxLoginDeskParts.Button(row, "TEST MODE", UxDraw.Kind.Secondary, UxClassState(row, en), 2f, false);
            if (input && UxClassTap(row, en)) Class03Activate("trial", sel, a.Guest, false);
        }
    }

    /// <summary>
    /// The same code runs for measuring (draw false) and drawing, so the height it returns matches
    /// what it paints. prev adds the 10-unit gap only between blocks that are present. With no
    /// block it returns 0.
    /// </summary>
    float UxCdAccess(Rect r, int sel, UxClassAccess a, bool draw, bool input, int detail, bool vipLine) {
        float y = r.y, gap = 10f;
        bool prev = false;
        if (a.Premium && detail >= 2) {
            if (draw) UxClassParts.Seal(new Rect(r.x, y, r.width, UxHdAccount), "PREMIUM CLASS", 1.75f);
            y += UxHdAccount; prev = true;
        }
        string offer = UxClassOfferPrice(a);
        // The offer headline needs detail level 1 or above. The premium seal above needs level 2.
        if (a.Unowned && detail >= 1) {
            if (prev) y += gap;
            float offerH = UxFont.DisplayHeight(2f) + UxFont.DisplayAccent(2f) + 2f;
            if (draw) UxGateParts.Display(new Rect(r.x, y, r.width, offerH), "TRY IT AT LEVEL 40", 2f, UxTokens.Ivory, TextAnchor.MiddleCenter);
            y += offerH + 4f; prev = true;
        }
        string status = a.Unowned ? "Test mode. Progress is not saved."
            : a.Locked ? "Reach level 50 with a hero on your account to unlock the Taoist."
            : a.Guest ? "Start as a guest. Link your account later to keep your hero." : null;
        if (status != null) {
            // For unowned classes the status sits directly under the offer headline, without a
            // gap.
            if (prev && !a.Unowned) y += gap;
            // Unowned status gets 2 lines at detail 1 or above and 1 line otherwise. Locked and
            // guest notes get 3.
            int lineCount = a.Unowned ? (detail >= 1 ? 2 : 1) : 3;
            float h = UxGateParts.BlockHeight(status, r.width, 15, 13, UxGateParts.Line(15) * lineCount, lineCount);
            if (draw) UxGateParts.TextBlock(new Rect(r.x, y, r.width, h), status, 15, 13, a.Locked ? UxTokens.Violet300 : UxTokens.Muted, TextAnchor.UpperCenter, false, lineCount);
            y += h; prev = true;
        }

        if (!string.IsNullOrEmpty(offer)) {
            if (prev) y += gap;
            if (draw) UxLoginDeskParts.Price(new Rect(r.x, y, r.width, MobileTrackDivider), offer, UxClassPriceTerms(a), 18, 13);
            y += MobileTrackDivider; prev = true;
            // The extra two-line note appears only for Soulreaper purchase or sign-in, with the
            // VIP line on and detail at least 1.
            if ((a.Store || a.ReaperSignIn) && vipLine && detail >= 1) {
                float n3 = UxGateParts.BlockHeight(UxDeskReaperDaysLong, r.width, 14, 13, UxGateParts.Line(14) * 2f, 2);
                if (draw) UxGateParts.TextBlock(new Rect(r.x, y + 2f, r.width, n3), UxDeskReaperDaysLong, 14, 13, UxTokens.Muted, TextAnchor.UpperCenter, false, 2);
                y += n3 + 2f;
            }
        }

        // The action row is drawn only when UxCdAccessActions has a branch for one of these flags.
        if (a.Store || a.ReaperSignIn || a.AwakenedStore || a.Trial) {
            if (prev) y += gap;
            var act = UxDraw.Snap(new Rect(r.x, y, r.width, MobileTouch));
            if (draw) UxCdAccessActions(act, sel, a, input);
            y += MobileTouch; prev = true;
        }
        return prev ? y - r.y : 0f;
    }

    // --- ClassUnified composition ------------------------------------------------------
    // Routing: touch devices in landscape with enough room use the unified page while the live
    // flag is on; everything else keeps Class 03.
    bool UxClassRouted => TouchControls.Active && Screen.width > Screen.height && !Class03Review
        && LiveConfig.F("ux.class", 0f, 0f, 1f) > 0.5f
        && Screen.width / UxMetrics.Unit >= 560f
        && Screen.height / UxMetrics.Unit >= 260f;

    // Geometry is computed once; draw and input share these rects.
    UxClassGrid UxClassLayout(float u, float sh) {
        var g = new UxClassGrid();
        // Short screens, under 320 units tall, get half the vertical margin.
        g.Vm = sh < 320f ? 4 : 8;
        g.Content = UxMetrics.Content(u, g.Vm);
        // Compact layout, below 330 units of content, shrinks the bar to 44 and the gaps to 6.
        g.Compact = g.Content.height < 330f;
        float barH = g.Compact ? 44f : MobileTouch;
        g.Gap = g.Compact ? 6 : 8;
        Rect c = g.Content;
        g.Bar = UxDraw.Snap(new Rect(c.x, c.y, c.width, barH));
        g.Body = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(c.x, g.Bar.yMax + g.Gap + (g.Compact ? 0 : 2), c.xMax, c.yMax));
        g.Frame = UxDraw.Snap(new UnityEngine.Rect(c.x - 6f, c.y - g.Vm * 0.5f, c.width + UxSdSep, c.height + g.Vm));
        // List mode needs at least 291 units of body height and widens the roster range.
        g.List = g.Body.height >= 291f;
        // Three regions: the roster on the left, the hero stage in the middle, the description card on the right.
        float rosterW = Mathf.Round(Mathf.Clamp(g.Body.width * (g.List ? 0.26f : 0.30f), (float)(g.List ? 196 : 168), (float)(g.List ? 240 : 200)));
        float cardW = Mathf.Round(Mathf.Clamp(g.Body.width * NpcPromptDotStep, 210f, 300f));
        g.Roster = UxDraw.Snap(new Rect(g.Body.x, g.Body.y, rosterW, g.Body.height));
        g.Card = UxDraw.Snap(new Rect(g.Body.xMax - cardW, g.Body.y, cardW, g.Body.height));
        // The center takes whatever width the roster and card leave, minus a gap on each side.
        g.Center = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(g.Roster.xMax + g.Gap, g.Body.y, g.Card.x - g.Gap, g.Body.yMax));
        return g;
    }

    void DrawClassUnified(bool guest) {
        var prevMatrix = GUI.matrix;
        float prevUi = ui, prevVW = VW, prevVH = VH;
        Vector2 prevMouse = mouse;
        Color prevColor = GUI.color;
        try {
            float u = UxMetrics.Unit;
            float sw = Screen.width / u, sh = Screen.height / u;
            ui = u; VW = sw; VH = sh;
            class03DrawOffset = Vector2.zero;
            class03InsideScroll = false;
            class03Store = class03Trial = class03NameRect = default(Rect);
            float now = Time.unscaledTime;
            // A gap of more than two frames means the page was just reopened. That restarts the
            // entrance animation and the hero fade and resets paging.
            if (Time.frameCount - class03LastFrame > 2) {
                class03Born = now; class03PickedAt = now;
                uxClassPagePrev = -1; uxClassPage = 0;
            }
            class03LastFrame = Time.frameCount;
            class03CanInteract = GUI.enabled && !Gate03ArrivalLocked && !Online.SeatAsking && !AppUpdate.Available;
            bool reduced = UxMotion.Reduced || PauseReducedMotion;
            float t = reduced ? 1f : UxMotion.Progress(class03Born, NpcFadeInTime);
            float ease = UxMotion.Decelerate(t);
            // The entrance zoom runs from 0.98 to 1. Reduced motion skips both the zoom and the
            // fade.
            float scale = reduced ? 1f : Mathf.Lerp(0.98f, 1f, ease);
            var g = UxClassLayout(u, sh);
            // The backdrop is drawn with the plain unit scale, so it covers the full screen before
            // any zoom.
            GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1f));
            GUI.color = new Color(prevColor.r, prevColor.g, prevColor.b, prevColor.a * ease);
            var scenery = ClassSelectionArt03.Scenery;
            if (Event.current.type == EventType.Repaint) {
                if (scenery) GUI.DrawTexture(new Rect(0f, 0f, sw, sh), scenery, ScaleMode.ScaleAndCrop);
                else UxDraw.Fill(new Rect(0f, 0f, sw, sh), UxTokens.Navy900);
            }
            Block(new Rect(0f, 0f, VW, VH));
            var pivot = new Vector2(sw * 0.5f, sh * 0.5f);
            // The zoom is centered on the screen middle by offsetting by pivot × (1 − scale). For
            // example, scale 0.98 on an 800-unit width shifts x by 8.
            GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1f)) * Matrix4x4.TRS(new Vector3(pivot.x * (1f - scale), pivot.y * (1f - scale), 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
            mouse = Event.current.mousePosition;
            bool opening = t < 1f;
            // While opening, clicks are cleared and the mouse is parked far off-screen, so no hit
            // test can match.
            if (opening) { clicked = false; mouse = new Vector2(-10000f, -10000f); }
            int qaPick = Entitlements.TakeQaPick();
            // A pending QA pick overrides both the guest and the created-character selection,
            // within range 0..5.
            if (qaPick >= 0 && qaPick < 6) guestClass = csClass = qaPick;
            int selected = Mathf.Clamp(guest ? guestClass : csClass, 0, 5);
            // A new selection restarts the hero fade and resets the scroll.
            if (selected != class03Selected) {
                class03PickedAt = now;
                class03Selected = selected;
                class03Scroll = Vector2.zero;
            }
            if (!opening) Class03Keyboard(ref selected, guest);
            if (!class03Stage) class03Stage = gameObject.AddComponent<ClassSelectionStage03>();
            UxClassChrome(g);
            // Guests can go back only when a Player instance exists.
            bool canBack = !guest || Player.I;
            Rect back = UxClassBar(g, guest ? "CHOOSE YOUR CLASS" : "FORGE A NEW HERO", canBack);
            UxClassRoster(g, ref selected, guest);
            UxClassCenter(g, selected, guest, opening);
            UxClassCard(g, selected, guest, opening);
            if (canBack && UxClassTap(back, true)) { Sfx.Play("ui", 0.5f, 0.08f); Class03Exit(guest, "back"); }
            if (class03CanInteract && canBack && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) {
                Event.current.Use();
                Class03Exit(guest, "back");
            }
        } finally {
            // Restoring here keeps the saved GUI state intact even if a painter throws.
            GUI.matrix = prevMatrix;
            ui = prevUi; VW = prevVW; VH = prevVH;
            mouse = prevMouse;
            GUI.color = prevColor;
            class03DrawOffset = Vector2.zero;
            class03InsideScroll = false;
        }
    }

    /// <summary>
    /// Zero-width rects, such as the default plate, never hit. Class03TakeClick is evaluated last,
    /// so it runs only for an enabled hit.
    /// </summary>
    bool UxClassTap(Rect hit, bool enabled) => enabled && hit.width > 0f && hit.Contains(mouse) && Class03TakeClick();

    UxDraw.State UxClassState(Rect hit, bool enabled) {
        if (!enabled) return UxDraw.State.Disabled;
        bool over = class03CanInteract && GUI.enabled && hit.Contains(mouse);
        // Pressed needs the pointer held over the rect. Hover is suppressed on touch, where there
        // is no hovering pointer.
        if (over && GameInput.UiPointerHeld) return UxDraw.State.Pressed;
        if (over && !TouchControls.Active) return UxDraw.State.Hover;
        return UxDraw.State.Normal;
    }

    void UxClassChrome(UxClassGrid g) {
        // The top band is filled down to the midpoint of the gap under the bar, where the divider
        // line is drawn.
        UxDraw.Fill(new Rect(0f, 0f, VW, g.Bar.yMax + g.Gap / 2f), UxTokens.Navy900);
        UxDraw.Frame(g.Frame, UxTokens.Steel, UxDraw.Hair);
        UxDraw.HLine(g.Frame.x, g.Frame.xMax, g.Bar.yMax + g.Gap / 2f, UxTokens.Steel);
        UxDraw.Brackets(g.Frame, g.Compact ? 1f : 1.25f);
    }

}
}
