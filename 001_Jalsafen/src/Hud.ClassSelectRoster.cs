/*
 * Draws a class-selection screen in immediate-mode GUI, called each GUI event: a top bar, a roster
 * of six class tiles, a central hero preview with drag-to-rotate and a name plate, and a detail
 * card with the primary action. The roster writes the chosen class back through a ref parameter,
 * and the center and card read it to decide what to show. Several sizing helpers take a draw flag:
 * the card calls them with draw off and a 999 height to measure style, skills and access, picks a
 * page layout, then calls them again to draw. Fields such as class03Hero, class03NamePlate,
 * class03Primary and class03PrimaryAction are rewritten each call for use elsewhere, and the
 * uxClassPage fields keep the pager's page and transition across frames.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;

namespace Jalsafen {
public partial class Hud {
  /// <summary>
  /// With back set, draws the standard top bar and returns its back-button hit rect. Otherwise it
  /// draws the brand, optional seals and the title plate, and returns a zero-size Rect, which gives
  /// the caller no back area to test.
  /// </summary>
  Rect UxClassBar(UxClassGrid g, string title, bool back) {
    float textScale = g.Compact ? 2f : 2.67f;
    UxDraw.TopBarLayout bar = UxDraw.LayoutTopBar(
      g.Bar, title, textScale, 0f, g.Compact);
    // In this branch TopBar draws the title itself, so the brand, seals and plate below are
    // skipped.
    if (back) {
      UxDraw.TopBar(
        ref bar, title, textScale,
        UxClassState(bar.BackHit, true), g.Compact, g.Frame.y);
      return bar.BackHit;
    }
    float gemScale = g.Compact ? 1f : 1.25f;
    float brandScale = g.Compact ? 1.5f : 2f;
    Vector2 gem = UxDraw.PixelsSize("gem", gemScale);
    float x = g.Bar.x + 4f;
    float brandWidth = UxFont.DisplayWidth("DRARIRA", brandScale);
    UxDraw.Pixels(
      x, g.Bar.center.y - gem.y / 2f, "gem", gemScale);
    UxGateParts.Display(new Rect(
      x + gem.x + 6f, g.Bar.y, brandWidth + 2f, g.Bar.height),
      "DRARIRA", brandScale, UxTokens.Ivory, TextAnchor.MiddleLeft,
      shadow: true, floorPx: brandScale);

    // The session seals frame the centered title and fill any wide leftover
    // space.
    float brandEnd = x + gem.x + 6f + brandWidth;
    const float gap = 14f;
    // Space between the brand's end and the title plate, less the gap and a UxPauseSessionTitle
    // margin. rightAvail is the same measure on the right, up to the bar's edge.
    float leftAvail = bar.Plate.x - gap - (brandEnd + UxPauseSessionTitle);
    float rightAvail = g.Bar.xMax - UxPauseSessionTitle - (bar.Plate.xMax + gap);
    // Seal length is capped at 56 or 84 px and by the narrower side, so both seals match. For
    // example, if leftAvail is 40 and rightAvail is 120 in the full layout, seal = min(84, 40) =
    // 40.
    float seal = Mathf.Min(
      g.Compact ? 56 : 84, Mathf.Min(leftAvail, rightAvail));
    // Below 21 px there is no room for a line between two dots, so no seals are drawn.
    if (seal > 20) {
      float cy = g.Bar.center.y;
      float dotScale = g.Compact ? 1f : 1.25f;
      // Each seal is a steel line ending gap px short of the plate, with a dot at both ends.
      UxDraw.HLine(bar.Plate.x - gap - seal, bar.Plate.x - gap, cy, UxTokens.Steel);
      UxDraw.HLine(bar.Plate.xMax + gap, bar.Plate.xMax + gap + seal, cy, UxTokens.Steel);
      UxDraw.PixelsCentered(
        new Vector2(bar.Plate.x - gap - seal, cy), "dot", dotScale);
      UxDraw.PixelsCentered(
        new Vector2(bar.Plate.x - gap, cy), "dot", dotScale);
      UxDraw.PixelsCentered(
        new Vector2(bar.Plate.xMax + gap, cy), "dot", dotScale);
      UxDraw.PixelsCentered(
        new Vector2(bar.Plate.xMax + gap + seal, cy), "dot", dotScale);
    }
    UxDraw.Chamfer(bar.Plate, UxTokens.Navy900, UxDraw.Hair * 2f);
    UxDraw.ChamferOutline(bar.Plate, UxTokens.Steel, UxDraw.Hair);
    UxGateParts.Display(
      bar.Plate, title, textScale, UxTokens.Ivory, TextAnchor.MiddleCenter,
      shadow: true, floorPx: 1.25f);
    UxDraw.PixelsCentered(
      new Vector2(bar.Plate.center.x, g.Frame.y),
      "gem", g.Compact ? 1.25f : 1.5f);
    // A zero Rect means there is no back button in this layout.
    return default(Rect);
  }

  /// <summary>
  /// Lays out six tiles, either as a one-column list or a two-by-three grid. Clicking a tile that
  /// accepts input calls Class03Pick and writes the class into selected. The tile's display
  /// position is mapped to a class index by Class03RosterPosition24, so tile order and class order
  /// can differ.
  /// </summary>
  void UxClassRoster(Hud.UxClassGrid g, ref int selected, bool guest) {
    Rect section = g.Roster;
    UxDraw.Panel(section, g.Compact ? 1f : 1.25f);
    float pad = g.Compact ? 5 : 6;
    Rect content = new Rect(
      section.x + pad, section.y + pad,
      section.width - pad * 2f, section.height - pad * 2f);
    // While csBusy is set, every tile is drawn in its disabled state and ignores taps.
    bool canInteract = !csBusy;
    for (int tile = 0; tile < 6; tile++) {
      int cls = Class03RosterPosition24(tile);
      Rect rect;
      if (g.List) {
        float gap = 3f;
        // Row height is capped at UxSdBar and floored to whole pixels. The leftover space is split
        // above and below the list to center it. For example, a content height of 300 gives
        // floor((300-15)/6) = 47, so the rows take 297 px and top is offset by floor(3/2) = 1.
        float height = Mathf.Min(UxSdBar, Mathf.Floor((content.height - gap * 5f) / 6f));
        float top = content.y + Mathf.Floor((content.height - (height * 6f + gap * 5f)) / 2f);
        rect = UxDraw.Snap(new Rect(content.x, top + tile * (height + gap), content.width, height));
      } else {
        float gap = 4f;
        float height = Mathf.Floor((content.height - gap * 2f) / 3f);
        float width = Mathf.Floor((content.width - gap) / 2f);
        // tile % 2 picks the column and tile / 2 the row. For example, tile 3 sits in column 1,
        // row 1.
        rect = UxDraw.Snap(new Rect(content.x + tile % 2 * (width + gap), content.y + tile / 2 * (height + gap), width, height));
      }
      // The Taoist tile is shown sealed until Class03TaoistOpen is set. Classes 4 and 5 count as
      // premium and get a badge.
      bool sealed24 = cls == (int)PlayerClass.Taoist && !Class03TaoistOpen;
      bool premium24 = cls >= 4;
      UxDraw.State state = UxClassState(rect, canInteract);
      UxClassParts.EntryCard(rect, selected == cls, state, g.Compact);
      // With no class03Stage, the tile draws with a null portrait.
      Texture portrait = class03Stage ? class03Stage.Portrait(cls) : null;
      Color accent = classAccent[cls];
      if (g.List) {
        float avatar = rect.height - 8f;
        Rect art = new Rect(rect.x + 4f, rect.y + 4f, avatar, avatar);
        UxClassParts.Portrait(art, portrait, accent, sealed24);
        // The badge width is reserved on the right, so the title's text area stops 6 px before the
        // badge.
        float badgeWidth = (premium24 || sealed24) ? UxClassParts.BadgeWidth(premium24, g.Compact) : 0f;
        float textX = art.xMax + 8f;
        float textRight = rect.xMax - 8f - (badgeWidth > 0 ? badgeWidth + 6f : 0f);
        float titleScale = g.Compact ? 1.5f : 1.75f;
        float textLimit = UxFont.DisplayHeight(titleScale);
        string title = Kit(cls).Title.ToUpperInvariant();
        // A sealed row stacks the muted title over a "LEVEL 50" line, with the pair centered
        // vertically as one block.
        if (sealed24) {
          float leanLimit = UxGateParts.Line(13, true);
          float blockH = textLimit + 2f + leanLimit;
          float blockTop = Mathf.Round(rect.center.y - blockH / 2f);
          UxGateParts.Display(
            new Rect(textX, blockTop, textRight - textX, textLimit),
            title, titleScale, UxTokens.Muted, TextAnchor.MiddleLeft,
            shadow: true, floorPx: 1.25f);
          UxFont.Text(
            new Rect(textX, blockTop + textLimit + 2f, textRight - textX, leanLimit),
            "LEVEL 50", 13,
            UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);
        } else {
          UxGateParts.Display(
            new Rect(textX, rect.y, textRight - textX, rect.height), title,
            titleScale, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1.25f);
        }
        if (badgeWidth > 0)
          UxClassParts.Badge(new Vector2(rect.xMax - 8f - badgeWidth / 2f, rect.center.y), premium24, g.Compact);
      } else {
        float leanHLimit = UxGateParts.Line(13, true);
        // In the grid, the portrait is the largest square that leaves room below for one text line
        // and UxSdSep, and 11 px on each side.
        float avatar = Mathf.Floor(Mathf.Min(rect.height - leanHLimit - UxSdSep, rect.width - 22f));
        Rect art = new Rect(Mathf.Round(rect.center.x - avatar / 2f), rect.y + 5f, avatar, avatar);
        UxClassParts.Portrait(art, portrait, accent, sealed24);
        UxFont.Text(
          new Rect(rect.x + 4f, art.yMax + 2f,
                   rect.width - 8f, rect.yMax - 3f - (art.yMax + 2f)),
          Kit(cls).Title, 13, sealed24 ? UxTokens.Muted : UxTokens.Ivory, TextAnchor.MiddleCenter,
          true, 13);
        // The grid badge sits on the portrait's lower-right corner instead of taking text width.
        if (premium24 || sealed24)
          UxClassParts.Badge(new Vector2(art.xMax, art.yMax - 4f), premium24, true);
      }

      if (sealed24) {
        // Called on every frame in which a sealed tile is drawn, not just once.
        Onboarding.SealSeen();
      }

      if (UxClassTap(rect, canInteract)) {
        Class03Pick(cls, guest);
        // The new class is written back before the center and card draw, so they show the pick in
        // the same frame.
        selected = cls;
      }
    }
  }

  /// <summary>
  /// Sizes the hero preview around an optional name plate, which is pinned to the slot's bottom,
  /// and an optional hint and lead line. It asks class03Stage for a hero texture at that pixel size
  /// and draws it with an entry animation. It handles drag rotation, and for creatable classes it
  /// handles the name field and random-name dice.
  /// </summary>
  void UxClassCenter(Hud.UxClassGrid g, int selected, bool guest, bool opening) {
    Rect slot = g.Center;
    // The name plate appears only for a signed-in player on a class they can create: not a sealed
    // Taoist, and either a base class (0–3) or an owned premium class.
    bool createPlate = !guest && (selected != (int)PlayerClass.Taoist || Class03TaoistOpen) &&
                       (selected < 4 || Class03OwnsClass24(selected));
    string draftName = (csName ?? "").Trim();
    string nameErr = "";
    // An error stored in csError takes precedence. Otherwise only a non-empty draft that fails
    // Class03NamePattern gets the format message, so an empty field shows no error.
    if (!string.IsNullOrEmpty(csError)) nameErr = csError;
    else if (draftName.Length > 0 && !Class03NamePattern.IsMatch(draftName))
      nameErr = "2-16 characters, starting with a letter";
    float plateH = 44f, plateItemGap = g.Compact ? 5 : 6;
    // The error block is measured at the plate's inner width, capped at two lines, plus 3 px
    // spacing. It is 0 when there is no plate or no error.
    float errH = createPlate && nameErr.Length > 0
      ? UxGateParts.BlockHeight(nameErr, slot.width - plateItemGap * 2f - 4f,
                                13, 13,
                                UxGateParts.Line(13, false) * 2f, 2, false) + 3f
      : 0f;
    Rect namePlate = createPlate
      ? UxDraw.Snap(new Rect(
          slot.x, slot.yMax - (plateH + plateItemGap * 2f + errH),
          slot.width, plateH + plateItemGap * 2f + errH))
      : default(Rect);
    float heroBottom = createPlate ? namePlate.y - (g.Compact ? 4 : 6) : slot.yMax;
    float hintH = g.Compact ? 14 : 18f;
    float leadH = UxGateParts.Line(13, false);
    // The hint needs at least 120 or 160 px of hero height above it. The lead line needs 30 to 40
    // px more, no name plate, and the text must fit on one line.
    bool showHint = heroBottom - slot.y - hintH >= (g.Compact ? 120 : 160);
    bool showLead = showHint && !createPlate &&
                    heroBottom - slot.y - hintH - leadH >= (g.Compact ? 150 : 200);
    if (showLead && UxFont.Width(Loc.T("Select a class to discover its style.") ?? "",
                                 13, false) > slot.width - 8f)
      showLead = false;
    float heroMaxH = heroBottom - hintH - (showLead ? leadH + 4f : 0f);
    Rect heroRect = UnityEngine.Rect.MinMaxRect(
      slot.x, slot.y, slot.xMax,
      showHint ? heroMaxH - 2f : heroBottom);
    class03HeroFull = class03Hero = heroRect;
    class03NamePlate = namePlate;
    // The control ID comes from the same hashed string in every frame, so the drag keeps the same
    // ID while the hero moves.
    int rotateControl = GUIUtility.GetControlID(
      "UxClassRotate".GetHashCode(), FocusType.Passive, heroRect);
    // The render request is in device pixels: the GUI rect is scaled by ui and rounded up.
    class03Stage.Request(selected, Mathf.CeilToInt(heroRect.width * ui), Mathf.CeilToInt(heroRect.height * ui));
    Texture hero = class03Stage.Hero;
    if (hero) {
      // enter runs from 0 to 1 with smoothing over NpcFadeInTime after a pick. The hero slides in
      // from UxSdSep px to the right, and its alpha rises from 35% to full.
      float enter = Mathf.SmoothStep(
        0f, 1f, (Time.unscaledTime - class03PickedAt) / NpcFadeInTime);
      Rect heroView = heroRect;
      heroView.x += (1f - enter) * UxSdSep;
      Color oldColor = GUI.color;
      GUI.color = new Color(
        oldColor.r, oldColor.g, oldColor.b,
        oldColor.a * Mathf.Lerp(0.35f, 1f, enter));
      // The texture is drawn only on Repaint. The alpha is restored straight after, so later
      // controls are not faded.
      if (Event.current.type == EventType.Repaint)
        GUI.DrawTexture(heroView, hero, ScaleMode.ScaleToFit, true);
      GUI.color = oldColor;
      DrawClass03Fx(
        heroRect, selected, Time.unscaledTime - class03PickedAt);
      if (class03CanInteract && !csBusy && !opening) {
        // A left press starts a drag only when no other control holds hotControl and the press is
        // on the hero but outside the name plate. It then takes hotControl so drag events come
        // back here.
        if (Event.current.type == EventType.MouseDown &&
            Event.current.button == 0 && GUIUtility.hotControl == 0 &&
            heroRect.Contains(mouse) && !namePlate.Contains(mouse)) {
          class03Rotating = true;
          class03RotateStart = mouse;
          class03RotateControl = rotateControl;
          GUIUtility.hotControl = rotateControl;
          // The press is also cleared from the clicked flag and consumed, so the same press does
          // not also act as a tap elsewhere.
          clicked = false;
          Event.current.Use();
        } else if (class03Rotating && GUIUtility.hotControl == rotateControl &&
                   Event.current.type == EventType.MouseDrag) {
          // Horizontal movement turns the model 0.55 per pixel. The start point moves each event,
          // so each drag step applies only the new delta.
          class03Stage.Rotate((mouse.x - class03RotateStart.x) * 0.55f);
          class03RotateStart = mouse;
          Event.current.Use();
        } else if (class03Rotating && Event.current.rawType == EventType.MouseUp) {
          Class03ReleaseRotation();
          Event.current.Use();
        }
      } else
        Class03ReleaseRotation();
    } else
      Class03ReleaseRotation();
    if (showHint) {
      UxClassParts.RotateHint(
        new Rect(slot.x, heroMaxH, slot.width, hintH),
        "DRAG TO ROTATE", g.Compact ? 1.25f : 1.5f, true);
      if (showLead) {
        UxFont.Text(
          new Rect(slot.x + 4f, heroMaxH + hintH + 4f,
                   slot.width - 8f, leadH),
          "Select a class to discover its style.", 13,
          UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
      }
    }
    // Without a name plate, nothing more is drawn.
    if (!createPlate) return;
    UxDraw.Card(namePlate, false, g.Compact ? 1f : 1.25f);
    // The field fills the plate's width less room for the square dice button and three gaps.
    Rect field = UxDraw.Snap(new Rect(
      namePlate.x + plateItemGap, namePlate.y + plateItemGap,
      namePlate.width - plateItemGap * 3f - plateH,
      plateH));
    Rect dice = UxDraw.Snap(new Rect(
      field.xMax + plateItemGap, field.y, plateH,
      plateH));
    bool fieldEnabledNow = class03CanInteract && !csBusy &&
                           GUI.enabled && !opening;
    // A pending mobile text edit is copied into csName, and a mobile submit is kept in mobileEnter
    // for the card's Enter handling.
    bool willTypeNow = MobileText.Poll("heroname", ref csName, out bool entered);
    if (entered) mobileEnter = true;
    // Names are cut to 16 characters here as well as by the mobile keyboard's limit, so any input
    // path ends at most 16 long.
    if (csName != null && csName.Length > 16) csName = csName.Substring(0, 16);
    csNameFocus = false;
    UxGateParts.Field(
      field, csName, false, willTypeNow ? "typing..." : "Hero name",
      willTypeNow, UxClassState(field, fieldEnabledNow), null, g.Compact ? 15 : 16, null);
    if (UxClassTap(field, fieldEnabledNow))
      MobileText.Open("heroname", "Hero name", csName ?? "",
                      MobileText.Kind.Text, 16);
    UxDraw.State diceState = UxClassState(dice, fieldEnabledNow);
    UxDraw.Button(
      dice, "", UxDraw.Kind.Secondary, diceState, 1.5f);
    // The dice glyph moves down one hairline while pressed, to match the button's pressed face.
    UxGateParts.Icon(
      dice.center + (diceState == UxDraw.State.Pressed ? new Vector2(0f, UxDraw.Hair) : Vector2.zero),
      fieldEnabledNow ? "dice" : "dice-muted", g.Compact ? 1.5f : 1.75f);
    if (UxClassTap(dice, fieldEnabledNow)) {
      // The mobile editor is closed and keyboard focus is dropped before the random name is set,
      // so an open edit does not overwrite the rolled name.
      MobileText.Close();
      mobileEnter = false;
      GUI.FocusControl(null);
      csName = nameA[UnityEngine.Random.Range(0, nameA.Length)] +
               nameB[UnityEngine.Random.Range(0, nameB.Length)];
    }
    if (errH > 0)
      UxGateParts.TextBlock(
        new Rect(namePlate.x + plateItemGap + 2f, field.yMax + 2f,
                 namePlate.width - plateItemGap * 2f - 4f, errH - 3f),
        nameErr, 13, 13, UxTokens.Danger, TextAnchor.UpperLeft, false, 2);
    // Stored for use outside this method; it is set only when a name plate exists.
    class03NameRect = field;
  }

  // The class card: title, then style, skills and access (paged when they do
  // not fit), then the one primary action (click, Enter or mobile enter).
  void UxClassCard(Hud.UxClassGrid g, int selected, bool guest, bool opening) {
    Rect card = g.Card;
    bool compact = g.Compact;
    UxDraw.Panel(card, compact ? 1f : 1.25f);
    float pad = compact ? 8 : 12;
    // cx and right are the card's inner text margins. action, pagination and sections all use this
    // width.
    float cx = card.x + (compact ? 10 : 12), right = card.xMax - (compact ? 10 : 12), width = right - cx;

    float titleScale = compact ? 2f : 2.67f;
    float badgeCompactPx = compact ? 1.25f : 1.5f;
    Vector2 badgeCompact = UxDraw.PixelsSize("gem", badgeCompactPx);
    // The title row is as tall as the larger of the display text and the gem, and the gem is
    // centered on it.
    float titleR = Mathf.Max(UxFont.DisplayHeight(titleScale), badgeCompact.y);
    float ty = card.y + (compact ? 8 : 12);
    UxDraw.Pixels(
      cx, Mathf.Round(ty + titleR / 2f - badgeCompact.y / 2f), "gem", badgeCompactPx);
    UxGateParts.Display(
      new Rect(cx + badgeCompact.x + 7f, ty,
               right - (cx + badgeCompact.x + 7f), titleR),
      Kit(selected).Title.ToUpperInvariant(), titleScale, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1.5f);
    float dividerY = Mathf.Round(ty + titleR + (compact ? 4 : 7));
    UxDraw.HLine(cx, right, dividerY, UxTokens.Steel);
    float lower = dividerY + (compact ? 6 : 9);

    bool sealed24 = selected == (int)PlayerClass.Taoist && !Class03TaoistOpen;
    bool premiumClass = selected >= 4, premiumUnowned = premiumClass && !Class03OwnsClass24(selected);
    // Aw24PrepareOffer is called each frame while a signed-in player views the unowned class 5.
    if (selected == 5 && premiumUnowned && !guest) Aw24PrepareOffer();
    // paidNative and guestNative split the unowned class 4 by sign-in state when
    // Class03StoreAllowed. awakenedNative covers an unowned class 5 in either state.
    bool paidNative = selected == 4 && premiumUnowned && !guest && Class03StoreAllowed;
    bool guestNative = selected == 4 && premiumUnowned && guest && Class03StoreAllowed;
    bool awakenedNative = selected == 5 && premiumUnowned;
    if (premiumUnowned && (guest || paidNative)) StoreCatalog.Load(false);
    bool trialActive = premiumClass && !premiumUnowned;
    string trimmed = (csName ?? "").Trim();
    bool nameOk = Class03NamePattern.IsMatch(trimmed);
    // One primary action per selection: busy / sealed / trial / play / create.
    class03PrimaryAction = csBusy ? "busy" : sealed24 ? "sealed" : premiumUnowned ? "trial" : guest ? "play" : "create";
    class03PrimaryLabel = csBusy ? "FORGING..." : sealed24 ? "REQUIRES LV 50" : premiumUnowned ? "TEST MODE" : guest ? "PLAY" : "CREATE HERO";
    // A valid name is needed only for "create". Trial and guest play are enabled without one.
    class03PrimaryEnabled = !csBusy && !sealed24 && (premiumUnowned || guest || nameOk);
    // Pinned to the card bottom.
    float actionH = compact ? 44 : 48;
    Rect action = UxDraw.Snap(new Rect(cx, card.yMax - pad - actionH, width, actionH));
    class03Primary = action;
    float actionTop = action.y - (compact ? 6 : 9);
    float avail = actionTop - lower;
    UxClassAccess access = new UxClassAccess {
      Locked = sealed24, Premium = premiumClass, Unowned = premiumUnowned, Guest = guest,
      Store = paidNative, ReaperSignIn = guestNative, AwakenedStore = awakenedNative, Trial = trialActive
    };
    float itemGap = 8f, pageH = compact ? 26 : 28, pageGap = compact ? 6 : 8;
    // Measure-only passes at a 999 px height give the natural section heights used to choose the
    // page layout.
    float styleH = UxClassStyle(
      new Rect(cx, 0, width, 999f), selected, compact, false, 999f);
    float skillsH = UxClassSkills(
      new Rect(cx, 0, width, 999f), selected, compact, false);
    // needsAccess is true when the access block, measured at its richest detail, has any content.
    bool needsAccess = UxClassAccessPass(
      new Rect(cx, 0, width, 999f), selected, compact, access, false, false, 2) > 0;
    float pagedAvail = avail - pageH - pageGap;
    // accessH is the access height at detail 2 or 1 that fits under style and skills on one page,
    // or -1 if none fits. accessPageH is the same test for a page shared with style only, below
    // the pager row.
    float accessH = needsAccess
      ? UxClassAccessFit(width, selected, compact, access,
                         avail - styleH - skillsH - itemGap * 2f, 1) : 0;
    float accessPageH = needsAccess
      ? UxClassAccessFit(width, selected, compact, access,
                         pagedAvail - styleH - itemGap, 1) : 0;
    int pageCount;
    float accessBlockH = 0;
    // Page masks use bit 0 for style, bit 1 for skills and bit 2 for access. For example, avail
    // 300 with styleH 120, skillsH 64 and no access gives 120+8+64 = 192 ≤ 300, so there is one
    // page with all three bits.
    if (!needsAccess ? styleH + itemGap + skillsH <= avail : accessH >= 0) {
      pageCount = 1;
      accessBlockH = Mathf.Max(0, accessH);
      uxClassPageMasks[0] = 0b111;
    } else if (needsAccess && accessPageH >= 0) {
      pageCount = 2;
      accessBlockH = accessPageH;
      uxClassPageMasks[0] = 0b101;
      uxClassPageMasks[1] = 0b010;
    } else if (needsAccess) {
      pageCount = 3;
      uxClassPageMasks[0] = 0b001;
      uxClassPageMasks[1] = 0b010;
      uxClassPageMasks[2] = 0b100;
    } else {
      pageCount = 2;
      uxClassPageMasks[0] = 0b001;
      uxClassPageMasks[1] = 0b010;
    }
    // A new class or page count resets to page 0 with no transition, so a stale page index is not
    // carried over.
    if (uxClassPageCls != selected || uxClassPageCount != pageCount) {
      uxClassPageCls = selected;
      uxClassPageCount = pageCount;
      uxClassPage = 0;
      uxClassPagePrev = -1;
    }
    uxClassPage = Mathf.Clamp(uxClassPage, 0, pageCount - 1);
    // During the first half of a page turn the previous page fades out. During the second half the
    // new page fades in. Reduced motion, or no previous page, skips straight to full opacity.
    float uxTransition = UxMotion.Reduced || PauseReducedMotion || uxClassPagePrev < 0
      ? 1f : UxMotion.Progress(uxClassPageAt, NpcPromptOutTime);
    if (uxTransition >= 1f) uxClassPagePrev = -1;
    int drawPage = uxClassPage;
    float uxAlpha = 1f;
    if (uxTransition < 1f) {
      if (uxTransition < .5f) {
        drawPage = Mathf.Clamp(uxClassPagePrev, 0, pageCount - 1);
        uxAlpha = 1f - UxMotion.Accelerate(uxTransition * 2f);
      } else uxAlpha = UxMotion.Decelerate((uxTransition - .5f) * 2f);
    }
    // Pager buttons and access actions ignore input until the fade ends.
    bool interactive = uxTransition >= 1f && !opening;
    float content = lower;
    if (pageCount > 1) {
      Rect toggles = UxDraw.Snap(new Rect(cx, lower, width, pageH));
      int drawMask = uxClassPageMasks[uxClassPage];
      // The pager label names the first section on the current page. A page holding only access
      // reads "ACCESS" when any access state is active, and "DETAILS" otherwise.
      string drawLabel = (drawMask & 0b001) != 0 ? "STYLE"
        : (drawMask & 0b010) != 0 ? "SKILLS"
        : (trialActive || paidNative || guestNative || awakenedNative ||
           sealed24 || premiumUnowned) ? "ACCESS" : "DETAILS";
      bool back = uxClassPage > 0 && interactive,
           forward = uxClassPage < pageCount - 1 && interactive;
      Rect backCell = new Rect(toggles.x, toggles.y, UxHdAccount, pageH),
           forwardCell = new Rect(toggles.xMax - UxHdAccount, toggles.y, UxHdAccount, pageH);
      UxGateParts.Pager(
        toggles, drawLabel, uxClassPage, pageCount,
        UxClassState(UxMetrics.Hit(backCell), back),
        UxClassState(UxMetrics.Hit(forwardCell), forward),
        out Rect backRect, out Rect forwardRect);
      int turn = UxClassTap(backRect, back) ? -1
               : UxClassTap(forwardRect, forward) ? 1 : 0;
      if (turn != 0) {
        Sfx.Play("ui", .50f, .08f);
        uxClassPagePrev = uxClassPage;
        uxClassPageAt = Time.unscaledTime;
        uxClassPage += turn;
      }
      content = lower + pageH + pageGap;
    }
    Color oldColor = GUI.color;
    GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, oldColor.a * uxAlpha);
    int pageMask = uxClassPageMasks[Mathf.Clamp(drawPage, 0, pageCount - 1)];
    float y = content;
    if ((pageMask & 0b001) != 0) {
      // Style's text height is limited so the sections below it on the same page still fit above
      // the action button.
      float reserve = (pageMask & 0b100) != 0 ? itemGap + accessBlockH : 0f;
      if ((pageMask & 0b010) != 0) reserve += itemGap + skillsH;
      y += UxClassStyle(
        new Rect(cx, y, width, actionTop - y - reserve),
        selected, compact, true, actionTop - y - reserve) + itemGap;
    }
    if ((pageMask & 0b010) != 0)
      y += UxClassSkills(
        new Rect(cx, y, width, actionTop - y), selected, compact, true) + itemGap;
    if ((pageMask & 0b100) != 0)
      UxClassAccessBlock(
        new Rect(cx, y, width, actionTop - y),
        selected, compact, access, true, interactive && drawPage == uxClassPage,
        actionTop - y);
    GUI.color = oldColor;

    bool clickDown = Event.current.type == EventType.MouseDown && Event.current.button == 0;
    // Enter counts from the Return or keypad Enter keys, or from TakeMobileEnter(). That call is
    // short-circuited away when the key event already qualifies or interaction is blocked.
    bool enterDown = class03CanInteract && !opening &&
      ((Event.current.type == EventType.KeyDown &&
       (Event.current.keyCode == KeyCode.Return ||
        Event.current.keyCode == KeyCode.KeypadEnter)) ||
       TakeMobileEnter());
    UxGateParts.Button(action, class03PrimaryLabel, UxDraw.Kind.Primary,
      UxClassState(action, class03PrimaryEnabled), compact ? 2f : 2.33f);
    if (csBusy)
      UxGateParts.Sweep(action);
    // A click needs the action enabled and no opening in progress. Enter also needs the action
    // enabled. Only a keyboard Enter is consumed here.
    if (UxClassTap(action, class03PrimaryEnabled && !opening) ||
        (enterDown && class03PrimaryEnabled)) {
      if (enterDown && Event.current.type == EventType.KeyDown) Event.current.Use();
      // clickDown tells Class03Activate whether this event was a mouse press.
      Class03Activate(class03PrimaryAction, selected, guest, clickDown);
    }
  }

  // Role line plus story. Returns the exact block height (measure-then-draw).
  float UxClassStyle(Rect r, int sel, bool compact, bool draw, float maxHeight) {
    int objectScale = compact ? 13 : 14;
    string[][] roleChoices = uxClassRoleChoices;
    // Each class's full and compact role strings are paired once and cached, so TextFirstFit can
    // fall back to the compact one.
    if (roleChoices == null) {
      roleChoices = uxClassRoleChoices = new string[6][];
      for (int i = 0; i < 6; i++)
        roleChoices[i] = new[] { Class03Roles[i], Class03CompactRoles[i] };
    }
    float roleLine = UxGateParts.Line(objectScale, true);
    if (draw)
      UxFont.TextFirstFit(
        new Rect(r.x, r.y, r.width, roleLine), roleChoices[sel], objectScale, UxTokens.Violet300,
        TextAnchor.MiddleLeft, true, 13);
    // The story gets at least one line, even when maxHeight leaves less.
    float bodyMax = Mathf.Max(
      UxGateParts.Line(13, false), maxHeight - roleLine - 4f);
    // The draw and measure branches use the same width, scale and six-line cap, so the measured
    // height matches the drawn one.
    float body = draw
      ? UxGateParts.TextBlock(
          new Rect(r.x, r.y + roleLine + 4f, r.width, bodyMax),
          Class03Stories[sel], objectScale, 13, UxTokens.Ivory,
          TextAnchor.UpperLeft, false, 6)
      : UxGateParts.BlockHeight(Class03Stories[sel], r.width, objectScale,
                                13, bodyMax, 6, false);
    return roleLine + 4f + body;
  }

  float UxClassSkills(Rect r, int sel, bool compact, bool draw) {
    // The three starting features sit below the story as glyph cells when they
    // fit, and as truncation-free rows otherwise.
    float pad = compact ? 6 : 8;
    // Three equal cells with a pad between each. The label width is checked against the cell less
    // 8 px of inner margin.
    float cellW = Mathf.Floor((r.width - pad * 2f) / 3f);
    bool fitsCells = true;
    for (int i = 0; i < 3; i++)
      if (UxFont.Width(Loc.T(Class03Features[sel][i]) ?? "", 13, true) > cellW - 8f) fitsCells = false;
    if (fitsCells) {
      float cell = compact ? 58 : 64;
      float icon = 32f;
      if (draw) for (int i = 0; i < 3; i++) {
        Rect c = UxDraw.Snap(new Rect(r.x + i * (cellW + pad), r.y, cellW, cell));
        UxClassParts.Socket(c);
        ClassSelectionArt03.DrawFeature(
          UxDraw.Snap(new Rect(c.center.x - icon / 2f, c.y + 6f, icon, icon)), sel, i);
        UxFont.Text(
          new Rect(c.x + 4f, c.yMax - 21f,
                   c.width - 8f, UxPauseSessionTitle),
          Class03Features[sel][i], 13, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
      }
      return cell;
    }
    float row = compact ? 26 : 28;
    float rowGlyph = compact ? 20 : VipGlyphSize07;
    if (draw) for (int i = 0; i < 3; i++) {
      Rect c = UxDraw.Snap(new Rect(r.x, r.y + i * (row + 4f), r.width, row));
      UxClassParts.Socket(c);
      ClassSelectionArt03.DrawFeature(
        UxDraw.Snap(new Rect(c.x + 6f, c.center.y - rowGlyph / 2f, rowGlyph, rowGlyph)), sel, i);
      UxFont.Text(
        new Rect(c.x + 6f + rowGlyph + 8f, c.y,
                 c.width - rowGlyph - 22f, row),
        Class03Features[sel][i], compact ? 13 : 14, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
    }
    // Rows step by row + 4, so three rows span 3*row + 8. For example, row 28 gives rows at 0, 32
    // and 64, ending at 92.
    return row * 3f + 8f;
  }

  // The class's access block at the richest detail level that fits.
  // Returns the exact measured height; draw=false only measures.
  float UxClassAccessBlock(
    Rect r, int sel, bool compact, UxClassAccess access, bool draw, bool input, float maxHeight) {
    // Tries detail 2, then 1, then 0, and uses the first that fits within half a pixel of
    // maxHeight. Detail 0 is used even when it overflows.
    for (int detail = 2; detail >= 0; detail--) {
      float h = UxClassAccessPass(
        r, sel, compact, access, false, false, detail);
      if (h <= maxHeight + .5f || detail == 0) {
        if (!draw) return h;
        return UxClassAccessPass(
          r, sel, compact, access, true, input, detail);
      }
    }
    return 0;
  }
  /// <summary>
  /// Returns the height at the richest detail, no lower than minDetail, that fits maxHeight.
  /// Returns -1 when none fits, which the card reads as not fitting.
  /// </summary>
  float UxClassAccessFit(
    float width, int sel, bool compact, UxClassAccess access, float maxHeight, int minDetail) {
    for (int detail = 2; detail >= minDetail; detail--) {
      float h = UxClassAccessPass(
        new Rect(0, 0, width, 999), sel, compact, access, false, false, detail);
      if (h <= maxHeight + .5f) return h;
    }
    return -1f;
  }

  // detail: 2 adds the premium seal; 1 adds the trial heading, the longer
  // test-mode note and the offer timer; 0 keeps the rest.
  float UxClassAccessPass(
    Rect r, int sel, bool compact, UxClassAccess access, bool draw, bool input, int detail) {
    float y = r.y;
    float gap = compact ? 6 : 8;
    int objectScale = compact ? 13 : 14;
    bool emitted = false;
    // The premium seal appears only in the full (non-compact) layout.
    if (access.Premium && !compact && detail >= 2) {
      if (draw) UxClassParts.Seal(new Rect(r.x, y, r.width, 24f), "PREMIUM CLASS", 1.5f);
      y += 24f; emitted = true;
    }
    if (access.Unowned && detail >= 1) {
      if (emitted) y += gap;
      float tryH = UxFont.DisplayHeight(1.5f) + 2f;
      if (draw)
        UxGateParts.Display(
          new Rect(r.x, y, r.width, tryH), "TRY IT AT LEVEL 40", 1.5f,
          UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.25f);
      y += tryH + 3f; emitted = true;
    }
    string note = access.Unowned ? "Test mode. Progress is not saved."
      : access.Locked ? "Reach level 50 with a hero on your account to unlock the Taoist."
      : access.Guest ? "Start as a guest. Link your account later to keep your hero." : null;
    if (note != null) {
      // The trial heading already adds 3 px after itself, so an unowned note gets no extra gap.
      if (emitted && !access.Unowned) y += gap;
      // Unowned notes take 2 lines at detail 1 or more and 1 line at detail 0. Locked and guest
      // notes take up to 3 lines.
      int noteLines = access.Unowned ? (detail >= 1 ? 2 : 1) : 3;
      float noteH = UxGateParts.BlockHeight(
        note, r.width, objectScale, 13,
        UxGateParts.Line(objectScale, false) * noteLines, noteLines, false);
      if (draw)
        UxGateParts.TextBlock(
          new Rect(r.x, y, r.width, noteH), note, objectScale, 13, access.Locked
            ? UxTokens.Violet300 : UxTokens.Muted, TextAnchor.UpperCenter, false, noteLines);
      y += noteH; emitted = true;
    }
    // With no offer price, the price row and timer are skipped.
    string offerPrice = UxClassOfferPrice(access);
    if (!string.IsNullOrEmpty(offerPrice)) {
      if (emitted) y += compact ? 3 : 5;
      float h = UxGateParts.Line(objectScale + 4, true);
      if (draw)
        UxLoginDeskParts.Price(
          new Rect(r.x, y, r.width, h), offerPrice,
          UxClassPriceTerms(access), objectScale + 4, 13);
      y += h; emitted = true;
      // The offer timer is shown for the class 4 store offers only, and only at detail 1 or more.
      if (access.Store || access.ReaperSignIn) {
        if (detail >= 1) {
          float timer = UxGateParts.Line(13, false);
          if (draw)
            UxFont.TextFirstFit(
              new Rect(r.x, y, r.width, timer),
              UxClassReaperDays, 13,
              UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
          y += timer;
        }
      }
    }
    // Any purchase path or an active trial adds a 44 px action row, which is reserved even when
    // not drawn.
    if (access.Store || access.ReaperSignIn || access.AwakenedStore || access.Trial) {
      if (emitted) y += gap;
      Rect action = UxDraw.Snap(new Rect(r.x, y, r.width, 44f));
      if (draw)
        UxClassAccessActions(action, sel, compact, access, input);
      y += 44f; emitted = true;
    }
    // A height of 0 tells the card there is nothing in the access block.
    if (!emitted) return 0f;
    return y - r.y;
  }

  string UxClassOfferPrice(UxClassAccess access) {
    if (access.Store || access.ReaperSignIn) {
      // A missing catalog or items list passes null to StoreCatalog.Price.
      StoreCatalog.Items w = StoreCatalog.Data != null ? StoreCatalog.Data.items : null;
      return StoreCatalog.Price(w != null ? w.soulreaper : null);
    }
    // States other than the class 4 offers and the awakened offer return null.
    return access.AwakenedStore ? Aw24Price : null;
  }
  string UxClassPriceTerms(UxClassAccess access) {
    // The VIP discount wording is used only for the awakened offer, when Aw24Discount is set and
    // the class is not owned.
    return access.AwakenedStore && Aw24Discount && !Aw24Owned
      ? "permanent class, VIP 50% off" : "permanent class";
  }

  // Visible awakened states: guest routing, purchase-ready button, a
  // disabled wait state while consumable ownership loads, and the visible
  // bounded retry once a verified catalog rejects the purchase.
  string UxClassAwakenedLabel(bool guest, out bool on, out bool retry) {
    // Check order matters. A guest always gets the enabled sign-in label, and a purchase-ready
    // offer gets the buy label. Every other case is disabled, with retry cleared for loading,
    // closed and unavailable catalogs.
    retry = false;
    if (guest) { on = true; return UxClassSignInBuy[0]; }
    if (Aw24PurchaseReady) { on = true; return "BUY AWAKENED"; }
    on = false;
    retry = Aw24CanRetry;
    if (StoreCatalog.Loading && !Aw24Native) { retry = false; return "LOADING..."; }
    if (!Aw24Native && StoreCatalog.Data != null && !StoreCatalog.Data.open) {
      retry = false; return "OPENS SOON";
    }
    if (!Aw24Native && StoreCatalog.Data != null &&
        (StoreCatalog.Data.items == null || StoreCatalog.Data.items.awakened == null ||
         !StoreCatalog.Data.items.awakened.enabled)) return "STORE UNAVAILABLE";
    // With retry allowed and either Aw24Native or no catalog data, the label reads unavailable.
    // Otherwise the button waits.
    return retry && (Aw24Native || StoreCatalog.Data == null)
      ? "STORE UNAVAILABLE" : "PLEASE WAIT";
  }
}
}
