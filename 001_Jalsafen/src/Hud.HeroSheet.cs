/*
 * Draws the hero-management modal and the desktop inventory desk for the Hud's immediate-mode GUI,
 * and measures how tall the hero profile block needs to be. UxHeroSheet draws the backdrop, head
 * bar and slot pips, then passes control to the roster and to UxHeroSheetDetail, which draws the
 * selected hero's facts and the create and delete buttons and ends in UxHeroSheetProtect for
 * account linking. Both modals fade in and out with an alpha built from open and close progress
 * and scale between 0.98 and 1 about a fixed centre. Closing sets a flag and a start time instead
 * of hiding the modal at once. Input is read in the same pass that draws, and fields such as
 * csBusy, csDeleteArm, csError and the uxHeroPlayed cache carry state from one frame to the next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
  public partial class Hud : MonoBehaviour {

    float UxHeroProfileNeed(Rect r, Online.CharRow selected, bool compact, string note) {
      // Measure exactly what the vertically centred stack will draw.
      float display = compact ? 2f : 2.67f;
      // Sum of the fixed header run: outer padding, display-size name, two gaps, one bold meta
      // line and a trailing gap, taking the smaller figure of each pair in compact mode; compact
      // gives 21 + name height + ceil(line height), full size gives 34 + the same two heights.
      float top = (compact ? 8 : 12)
                  + UxFont.DisplayHeight(display)
                  + (compact ? 5 : 7)
                  + (compact ? 4 : 7)
                  + Mathf.Ceil(UxFont.LineHeight(compact ? 14 : 16, true))
                  + (compact ? 4 : 8);
      float bottom = compact ? 8 : 12;
      // Height left for the lower block once header and bottom padding are removed; it can be
      // negative on a short rect and is passed on unchanged.
      float rows = r.height - top - bottom;
      float low, action, gap, tail; bool proof, power; int facts;
      UxHeroLowerBlock(selected, compact, rows, UxHeroPlayed(selected), note, out low, out proof,
                       out power, out facts, out action, out gap, out tail);
      // One action block plus a gap before, between and after the facts; for example action 40,
      // gap 6 and 2 facts give 40 + 18 = 58.
      float content = action + gap * (facts + 1);
      // Capped at r.height so the caller is never asked for more room than the rect it passed.
      return Mathf.Min(r.height, Mathf.Ceil(top + content + bottom));
    }

    /// <summary>
    /// Cached by row id and by the identity of the saved-data string, so parsing runs again only
    /// when the selection changes or a new save string arrives.
    /// </summary>
    string UxHeroPlayed(Online.CharRow row) {
      // Character data can land after this modal's first frame; account for its exact last-save
      // revision so an already-open hero sheet never keeps the no-playtime baseline.
      string saved = csStage ? csStage.SavedData(row) : null;
      // A reference check rather than a content compare keeps the per-frame hit cheap; a new
      // string instance with the same text is parsed again.
      if (row.id == uxHeroPlayedId && ReferenceEquals(saved, uxHeroPlayedData)) return uxHeroPlayedText;
      // The cache is reset before parsing, so a save with no playtime, or one that fails to parse,
      // leaves the result null.
      uxHeroPlayedId = row.id; uxHeroPlayedData = saved; uxHeroPlayedText = null;
      var data = CharSave.Parse(saved);
      if (data != null && data.played > 0) {
        // played is treated as seconds: 5430 gives 90 minutes and "1 h 30 min", while 30 gives 0
        // minutes and shows "1 min" through the Max below; 0 or less shows nothing.
        long minutes = data.played / 60;
        uxHeroPlayedText = minutes >= 60 ? (minutes / 60) + " h " + (minutes % 60).ToString("00") + " min"
                           : Mathf.Max(1, (int)minutes) + " min";
      }
      return uxHeroPlayedText;
    }

    /// <summary>
    /// Returns the StageName entry whose upper-cased form equals the pet kind, so the display keeps
    /// that entry's casing; if none matches, the kind is returned as given.
    /// </summary>
    string UxHeroPetKind(Online.CharRow row) {
      string kind = csStage.GetPetKind(row);
      foreach (string companion in Companion.StageName)
        if (companion.ToUpperInvariant() == kind) return companion;
      return kind;
    }

    bool UxHeroSheet(UxHeroGrid g, Online.CharRow selected, bool secondPage, float openT, float closeT) {
      // Reduced motion removes only the scale pop; the alpha fade below still runs.
      bool legacy = UxMotion.Reduced || PauseReducedMotion;
      float open = UxMotion.Decelerate(openT), close = UxMotion.Accelerate(closeT);
      // Eased open times one minus eased close, so the sheet is fully opaque only when open has
      // finished and close has not started.
      float alpha = open * (1f - close);
      // The two lerps multiply, so the sheet grows from 0.98 to 1 while opening and shrinks back
      // to 0.98 while closing.
      float scale = legacy ? 1f : Mathf.Lerp(0.98f, 1f, open) * Mathf.Lerp(1f, 0.98f, close);
      // True throughout the open animation as well as the close, so input stays off until the
      // sheet has settled.
      bool closing = openT < 1f || uxHeroSheetClosing;
      float save = ui;
      Color backup = GUI.color;
      try {
        GUI.color = new Color(1f, 1f, 1f, backup.a * alpha);
        UxDraw.Fill(new Rect(0f, 0f, VW, VH), UxTokens.Navy900);
        Vector2 center = new Vector2(VW / 2f, VH / 2f);
        // Global ui scale times a scale about the screen centre; the translation centre × (1 −
        // scale) keeps the centre fixed, so at scale 0.98 a centre x of 960 shifts by 19.2.
        GUI.matrix = Matrix4x4.Scale(new Vector3(save, save, 1f)) *
                     Matrix4x4.TRS(new Vector3(center.x * (1f - scale), center.y * (1f - scale), 0f),
                                   Quaternion.identity, new Vector3(scale, scale, 1f));
        // Parking the pointer far off-screen makes every hover and hit test fail while the sheet
        // animates.
        mouse = closing ? new Vector2(-10000f, -10000f) : UxHeroMouse(save);
        UxHeroChrome(g); SelectionRecord("modal", g.Frame);

        // Count filled roster rows only.
        bool compactSheet = g.Compact;
        int used = 0;
        foreach (var row in Online.Chars) if (row != null) used++;
        // Never lower than the rows actually filled, so every existing hero gets a pip even past
        // the entitlement.
        int max = Mathf.Max(Entitlements.HeroSlots, used);
        float titleScale = compactSheet ? 2f : 2.67f;
        string usedText = used.ToString() + " / " + max.ToString() + " " + Loc.T("slots");
        int usedSize = compactSheet ? 13 : 14;
        // Pips and their gaps shrink when there are more than four slots, so the row still fits in
        // the bar.
        float slot = max > 4
            ? (compactSheet ? 6 : 8)
            : (compactSheet ? 8 : 10);
        float gap = max > 4
            ? 3
            : (compactSheet ? 3 : 4);
        // Width reserved at the right of the bar: 10 padding, counter text, 8, max pips with max −
        // 1 gaps, and 10 more; four full-size pips take 4 × 10 + 3 × 4 = 52.
        float detailRight = Mathf.Ceil(10f + UxFont.Width(
            usedText, usedSize, true) + 8f + max * slot + (max - 1) * gap
            + 10f);
        UxDraw.TopBarLayout headBand = UxDraw.LayoutTopBar(
            g.Bar, "MANAGE HEROES", titleScale, detailRight, compactSheet);
        UxDraw.TopBar(ref headBand, "MANAGE HEROES", titleScale,
                      UxHeroState(headBand.BackHit, !closing), compactSheet, g.Frame.y);

        UxDraw.Chamfer(headBand.Right, UxTokens.Navy900, UxDraw.Hair * 2f);
        UxDraw.ChamferOutline(headBand.Right, UxTokens.Steel, UxDraw.Hair);
        float usedWidth = UxFont.Width(usedText, usedSize, true);
        UxFont.Text(new Rect(headBand.Right.x + 10f,
            headBand.Right.y, usedWidth + 2f,
            headBand.Right.height), Loc.Raw(usedText), usedSize, UxTokens.Ivory,
            TextAnchor.MiddleLeft, true, 13);
        // Pip i sits at i × (slot + gap) after the counter text; the first used pips are filled
        // gold and the rest are drawn as outlines.
        for (int i = 0; i < max; i++) {
          Rect s = UxDraw.Snap(new Rect(
              headBand.Right.x + 10f + usedWidth
              + 8f + i * (slot + gap),
              headBand.Right.center.y - slot / 2f,
              slot,
              slot));
          if (i < used) {
            UxDraw.Fill(s, UxTokens.Gold); UxDraw.Fill(new Rect(s.x, s.y, s.width, UxDraw.Hair), UxTokens.GoldHi);
            UxDraw.Frame(s, UxTokens.GoldInk, UxDraw.Hair);
          } else UxDraw.Frame(s, UxTokens.Muted, UxDraw.Hair);
        }

        bool esc = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
        // Escape is consumed even during a close so it cannot reach another handler in the same
        // event.
        if (esc) Event.current.Use();
        // Returns straight away, so the roster and detail are not drawn on the pass that starts
        // the close.
        if (UxHeroTap(headBand.BackHit, !closing) || (esc && !uxHeroSheetClosing)) { UxHeroSheetClose(); return false; }

        Rect body = g.Body;
        float gutter = compactSheet ? 6 : 8;
        // The roster takes the grid's column width; the detail panel takes the rest of the body
        // after the gutter.
        Rect roster = new Rect(body.x, body.y, g.Col, body.height);
        Rect detail = UnityEngine.Rect.MinMaxRect(
            roster.xMax + gutter,
            body.y,
            body.xMax,
            body.yMax);
        UxHeroRoster(roster, compactSheet, selected, secondPage, !closing && !csBusy, true);
        // The sheet's closing state is passed in as the detail's busy flag, which disables its
        // taps.
        return UxHeroSheetDetail(detail, selected, used, max, compactSheet, closing);
      }
      finally { GUI.color = backup; }
    }

    /// <summary>
    /// Only the first call counts, so repeated taps or Escape do not restart the close animation;
    /// clearing clicked stops the same click from acting elsewhere.
    /// </summary>
    void UxHeroSheetClose() {
      if (uxHeroSheetClosing) return;
      uxHeroSheetClosing = true; uxHeroSheetCloseAt = Time.unscaledTime;
      clicked = false; Sfx.Play("ui", 0.5f, 0.08f);
    }

    bool UxHeroSheetDetail(Rect d, Online.CharRow selected, int used, int limit, bool compact, bool busy) {
      UxDraw.Panel(d, compact ? 1f : 1.25f);
      float pad = compact ? 10 : 14;
      // The action wing is 38% of the panel width clamped between UxDhudWing and 240 and rounded;
      // a 600-wide panel gives 228 when UxDhudWing is smaller than that.
      float actionWing = Mathf.Round(Mathf.Clamp(d.width * 0.38f, UxDhudWing, 240f));
      float divider = d.xMax - pad - actionWing;
      Rect profile = UnityEngine.Rect.MinMaxRect(d.x + pad, d.y + pad, divider - pad, d.yMax - pad);
      Rect action = UnityEngine.Rect.MinMaxRect(divider + pad, d.y + pad, d.xMax - pad, d.yMax - pad);
      UxDraw.VLine(divider, d.y + pad, d.yMax - pad, UxTokens.Steel);

      float line = Mathf.Ceil(UxFont.LineHeight(13, false));
      float y = profile.y;
      if (selected != null) {
        int cls = ClassIndex(selected.cls);
        float nameSize = compact ? 2f : 2.67f;
        float nameH = UxFont.DisplayHeight(nameSize);
        // Line breaks are turned into spaces so the name stays on one line; a null name falls back
        // to the class title.
        string name = selected.name != null ? Loc.Raw(Loc.Upper(
            SafeText(selected.name).Replace('\n', ' ').Replace('\r', ' '))) : Kit(cls).Title.ToUpperInvariant();
        UxHeroParts.Display(new Rect(profile.x, y, profile.width, nameH),
                            name, nameSize, UxTokens.Ivory, TextAnchor.MiddleLeft, true,
                            1.5f);
        y += nameH + (compact ? 5 : 7);

        int s = compact ? 14 : 16;
        float meta = Mathf.Ceil(UxFont.LineHeight(s, true));
        UxHeroParts.TwoRuns(new Rect(profile.x, y, profile.width, meta), Loc.Upper(Loc.T(Kit(cls).Title)),
            classAccent[cls], true,
            Loc.T("LEVEL " + Mathf.Max(1, selected.level)), true, s, 13);
        y += meta + (compact ? 5 : 7);
        UxDraw.HLine(profile.x, profile.xMax, y, UxTokens.Steel);
        y += compact ? 6 : 8;
        float fh = compact ? 18 : 22;
        float factScale = compact ? 1.25f : 1.5f;
        int dSize = compact ? 13 : 15;
        UxHeroFact(new Rect(profile.x, y, profile.width, fh), UxHeroParts.Get("pin"),
                   factScale, MapTitle(selected.map), dSize);
        UxHeroFact(new Rect(profile.x, y + fh, profile.width, fh),
                   UxHeroParts.Get("clock"), factScale, "Last adventure "
                   + Ago(selected.updated), dSize);
        y += fh * 2f + (compact ? 3 : 4);
        UxDraw.HLine(profile.x, profile.xMax, y, UxTokens.Steel);
        y += compact ? 6 : 8;
      } else {
        UxFont.Text(new Rect(profile.x, y, profile.width, 24f), "No hero selected",
            compact ? 15 : 16, UxTokens.Muted,
            TextAnchor.MiddleLeft, false, 13);
        // With no hero, y moves down by VipGlyphSize07 plus a gap, not by the 24-high text rect.
        y += VipGlyphSize07 + (compact ? 6 : 8);
      }

      // The first of the four slots that no roster row occupies.
      int first = -1;
      // Checks slots 0 to 3 in order and stops at the first one no non-null row claims; with rows
      // in slots 0 and 2 this gives 1, and it stays −1 when all four are taken.
      for (int slot = 0; slot < 4 && first < 0; slot++) {
        bool taken = false;
        foreach (var row in Online.Chars)
          if (row != null && row.slot == slot) { taken = true; break; }
        if (!taken) first = slot;
      }
      float pitch = compact ? VipGlyphPitch07 : 36;
      float w = Mathf.Min(profile.width, 300f);
      float px = 1.5f;
      float bx = compact ? 1.25f : 1.5f;
      Rect create = UxDraw.Snap(new Rect(profile.x, y, w, pitch));
      Rect cHit = UxMetrics.Hit(create);
      SelectionRecord("create", create);
      // A tap needs a free slot, no pending character request and the sheet not closing.
      bool canCreate = first >= 0 && !csBusy && !busy;
      UxHeroParts.Button(create, "CREATE NEW HERO", UxHeroParts.Get("plus"), UxDraw.Kind.Primary,
                         UxHeroState(cHit, first >= 0 && !csBusy),
                         px, bx, null, 1.5f);
      y += pitch + 2f;
      // used 3 of 4 gives "1 slot available"; used equal to or above the limit gives "All slots
      // are taken".
      int remaining = limit - used; string status = remaining == 1 ? "1 slot available" :
        remaining <= 0 ? "All slots are taken" : remaining + " slots available";
      // A pending error message replaces the slot status line.
      if (!string.IsNullOrEmpty(csError)) {
        UxFont.Text(new Rect(profile.x, y, profile.width, line), csError,
            13, UxTokens.Danger, TextAnchor.MiddleLeft, false,
            13);
      } else UxFont.Text(new Rect(profile.x, y, w, line), status,
          13, UxTokens.Muted, TextAnchor.MiddleCenter, false,
          13);
      y += line + (compact ? 4 : 6);

      // Starting creation returns at once, skipping the delete button and the protect panel for
      // this pass.
      if (UxHeroTap(cHit, canCreate)) { Sfx.Play("ui", 0.6f, 0.08f); SelectionStartCreate(first); return false; }
      if (selected != null) {
        // Two-step delete: the first tap stores the time, and a second tap within 3 seconds
        // deletes; the −9 reset puts the arm time far enough back that armed is false.
        bool armed = Time.unscaledTime - csDeleteArm < 3f;
        Rect del = UxDraw.Snap(new Rect(profile.x, y, w, pitch));
        Rect dHit = UxMetrics.Hit(del);
        SelectionRecord("delete", del);
        UxHeroParts.Button(del, armed ? "CLICK TO CONFIRM" : "DELETE HERO", UxHeroParts.Get("trash"),
          UxDraw.Kind.Danger, UxHeroState(dHit, !csBusy), px, bx, null, 1.5f);
        if (armed) UxFont.Text(new Rect(profile.x, del.yMax + 2f,
          profile.width, line), "This hero will be lost forever", 13,
          UxTokens.Danger, TextAnchor.MiddleLeft, false, 13);
        if (UxHeroTap(dHit, !csBusy && !busy)) {
          Sfx.Play("ui", 0.5f, 0.08f);
          if (!armed) csDeleteArm = Time.unscaledTime;
          else {
            // csBusy is set before the request and cleared in its callback, which blocks further
            // create, delete and roster input meanwhile.
            csBusy = true;
            Online.DeleteChar(selected.id, ok => {
              // Whatever the result, the selection is cleared and the confirm state disarmed; only
              // a failure also sets the error line.
              csBusy = false; csSel = -1; csDeleteArm = -9f;
              if (!ok) csError = "Could not delete - try again";
            });
          }
        }
      }
      return UxHeroSheetProtect(action, compact, busy);
    }

    void UxHeroFact(Rect r, Texture2D icon, float iconT, string text, int size) {
      Vector2 box = UxHeroParts.Size(icon, iconT);
      // The icon is centred vertically and the text starts after the larger of the icon width and
      // UxSdSep, plus 8, so the text column lines up even when an icon is narrow.
      UxHeroParts.Pixels(r.x + 2f, Mathf.Round(r.center.y - box.y / 2f), icon, iconT);
      UxFont.Text(UnityEngine.Rect.MinMaxRect(r.x + 2f + Mathf.Max(box.x, UxSdSep) + 8f, r.y,
                                  r.xMax, r.yMax), text, size, UxTokens.Ivory,
                  TextAnchor.MiddleLeft, false, 13);
    }

    /// <summary>
    /// Every path returns false.
    /// </summary>
    bool UxHeroSheetProtect(Rect area, bool compact, bool busy) {
      bool ok = Online.Protected;
      float y = area.y;
      float line = Mathf.Ceil(UxFont.LineHeight(13, false));
      Texture2D shield = UxHeroParts.Get(ok ? "shield-ok" : "shield");
      float iconScale = compact ? 1.25f : 1.5f;
      Vector2 iconBox = UxHeroParts.Size(shield, iconScale);
      int titleSize = compact ? 14 : 15;
      // The title row is as tall as the larger of the shield icon and one bold text line.
      float titleH = Mathf.Max(iconBox.y, Mathf.Ceil(UxFont.LineHeight(titleSize, true)));
      UxHeroParts.Pixels(area.x, Mathf.Round(y + titleH / 2f - iconBox.y / 2f), shield, iconScale);
      UxFont.Text(UnityEngine.Rect.MinMaxRect(area.x + iconBox.x + 8f, y, area.xMax, y + titleH),
                  ok ? "Your heroes are protected" : "Protect your heroes", titleSize,
                  ok ? UxTokens.Success : UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
      y += titleH + 4f;
      // TextWrap returns the height it used, up to three lines, and y moves down by that much.
      y += UxHeroParts.TextWrap(new Rect(area.x, y, area.width, line * 3f),
                                ok ? "Your linked account can recover them anywhere."
                                   : "Link an account to recover your progress.",
                                13, UxTokens.Muted, 3, false);
      if (Online.UserName != null) {
        UxFont.Text(new Rect(area.x, y + 2f, area.width, line),
                    Loc.Raw(Loc.T("Account: ") + SafeText(Online.UserName)), 13, UxTokens.Muted,
                    TextAnchor.MiddleLeft, false, 13);
        y += line + 2f;
      }
      // No link buttons once the heroes are protected or while there is no account object.
      if (ok || Online.Account == null) return false;

      // Link buttons are pinned to the panel bottom and stack upward.
      float pitch = compact ? VipGlyphPitch07 : 36;
      // Pitch plus gap is always 44 per stacked button; full size gives 36 + 8.
      float gap = 44f - pitch;
      float px = 1.5f;
      float bx = compact ? 1.25f : 1.5f;
      float bottom = area.yMax;
      bool google = Online.Config.google;
      bool email = Online.Config.email;
      if (google) {
        // Called on every pass while the button shows; the label reads "..." and taps do nothing
        // until GoogleLinkReady.
        Online.PrepareGoogleLink();
        bottom -= pitch;
        Rect googleButton = UxDraw.Snap(new Rect(area.x, bottom, area.width, pitch));
        Rect gHit = UxMetrics.Hit(googleButton);
        UxHeroParts.Button(googleButton, Online.GoogleLinkReady ? "GOOGLE" : "...", UxHeroGoogleMark(),
                           UxDraw.Kind.Secondary, UxHeroState(gHit, true), px, bx, null, 1.5f);
        if (UxHeroTap(gHit, !busy)) {
          Sfx.Play("ui", 0.6f, 0.08f);
          if (Online.GoogleLinkReady) Online.ArmGoogle(true);
        }
        bottom -= gap;
      }
      if (email) {
        bottom -= pitch;
        // The e-mail button is kept at least 4 below the text above it, even if that pushes it
        // past the bottom edge.
        Rect mailButton = UxDraw.Snap(new Rect(area.x, Mathf.Max(bottom, y + 4f), area.width, pitch));
        Rect mHit = UxMetrics.Hit(mailButton);
        UxHeroParts.Button(mailButton, "E-MAIL", UxHeroParts.Get("mail"), UxDraw.Kind.Secondary,
                           UxHeroState(mHit, true), px, bx, null, 1.5f);
        if (UxHeroTap(mHit, !busy)) {
          Sfx.Play("ui", 0.6f, 0.08f);
          // Closes the manage sheet and opens the protection flow at step 0 with its message,
          // error flag and password cleared and input focus set.
          csManageOpen = false;
          protOpen = true; protStep = 0; protMsg = ""; protBad = false; protPass = ""; protFocus = true;
        }
      }
      return false;
    }

    // The Google "G" mark, baked from the gIcon pattern in the brand colours.
    Texture2D UxHeroGoogleMark() {
      // The letter-to-colour map is built once and kept in a field; Bake gets the "google-g" key
      // with the gIcon pattern.
      if (uxHeroGoogleInk == null) {
        uxHeroGoogleInk = new Dictionary<char, Color> {
          { 'R', Art.Hex("ea4335") },
          { 'Y', Art.Hex("fbbc05") },
          { 'G', Art.Hex("34a853") },
          { 'B', Art.Hex("4285f4") },
        };
      }
      return UxHeroParts.Bake("google-g", gIcon, uxHeroGoogleInk, false, false);
    }

    static bool UxInvDeskRoute {
      get {
        // The desk is used only with touch controls off, outside validation mode, and when the
        // "ux.invdesk" live value is above 0.5.
        return !TouchControls.Active && !ArtAssets.ValidationMode
               && LiveConfig.F("ux.invdesk", 0f, 0f, 1f) > 0.5f;
      }
    }

    bool DrawInventoryDesk(Player p) {
      Event ev = Event.current;
      // Runs once per opening: it resets the sell and auto-sell state and sets the shown view to
      // −1 so the first view appears without a transition.
      if (!invWasOpen) {
        invWasOpen = true; invT = 0f;
        InventoryOpened(p);
        sellOpen = false; sellAsk = null; autoOpen = false;
        uxInvDeskOpenAt = Time.unscaledTime; uxInvDeskClosing = false; uxInvDeskShownView = -1;
      }
      SellModalTakeClick();
      // While the VIP overlay is up, hover is cleared and the pointer parked so nothing on the
      // desk reacts.
      if (vipOpen) { hoverItem = null; mouse = UxInvDeskFar; }
      // invT climbs to 1 at 5 per second, so about 0.2 s.
      invT = Mathf.MoveTowards(invT, 1f, GuiDt * 5f);
      if (discTex == null) { discTex = CircleTex(false); ringTex = CircleTex(true); }

      bool still = UxMotion.Reduced || PauseReducedMotion;
      float openT = still ? 1f : UxMotion.Progress(uxInvDeskOpenAt, NpcFadeInTime);
      float closeT = !uxInvDeskClosing ? 0f : still ? 1f : UxMotion.Progress(uxInvDeskCloseAt, 0.14f);
      // When the close animation ends, the inventory is marked closed and true is returned before
      // anything is drawn.
      if (uxInvDeskClosing && closeT >= 1f) { uxInvDeskClosing = false; invOpen = false; return true; }
      float open = UxMotion.Decelerate(openT), close = UxMotion.Accelerate(closeT);
      float alpha = open * (1f - close);
      float scale = still ? 1f : Mathf.Lerp(0.98f, 1f, open) * Mathf.Lerp(1f, 0.98f, close);
      bool animating = openT < 1f || uxInvDeskClosing;

      // A fixed 1480 × 860 frame centred on the screen by subtracting half of each size.
      Rect frame = new Rect(Mathf.Round(VW / 2f - 740f), Mathf.Round(VH / 2f - 430f), 1480f, 860f);
      Block(frame);
      bool over = frame.Contains(mouse);
      hoverItem = null;
      bool safe = World.InSafeZone(p.Pos);
      bool stashReach = safe || Entitlements.Vip;
      // The stash tab is dropped outside safe zones, but stashReach still lets VIP players reach
      // the stash anywhere.
      if (!safe) invStashTab = false;
      // The selection is dropped once its item is in neither bag nor stash and is not the item
      // equipped in its slot.
      if (invSel != null && !p.inv.bag.Contains(invSel) && !p.inv.stash.Contains(invSel)
          && !ReferenceEquals(p.inv.Equipped(invSel.slot), invSel)) invSel = null;
      if (touchMenuItem != null && !p.inv.bag.Contains(touchMenuItem)) touchMenuItem = null;
      TrackNewItems(p);
      // The wardrobe is for VIP players only and overrides the stats view.
      if (!Entitlements.Vip) wardrobeOpen = false;
      if (wardrobeOpen) invStats = false;

      // View precedence: wardrobe 3, stats 2, stash 1, bag 0.
      int view = wardrobeOpen ? 3 : invStats ? 2 : invStashTab ? 1 : 0;
      if (view != uxInvDeskShownView) {
        // A view change restarts the transition; −9 on the first show makes it count as already
        // finished.
        uxInvDeskViewAt = uxInvDeskShownView < 0 ? -9f : Time.unscaledTime;
        uxInvDeskShownView = view;
      }
      float viewT = still ? 1f : UxMotion.Decelerate(UxMotion.Progress(uxInvDeskViewAt, NpcPromptOutTime));

      Matrix4x4 savedMatrix = GUI.matrix;
      Color savedColor = GUI.color;
      Vector2 savedMouse = mouse;
      int savedMinUnits = UxFont.MinUnits;
      float zoom = savedMatrix.m00 / Mathf.Max(0.01f, UxMetrics.Unit);
      // When zoomed below 1, the font minimum is raised so text still lands at 13 on screen; zoom
      // 0.5 gives ceil(26 − 0.01) = 26, and the −0.01 keeps an exact quotient from rounding up to
      // 27.
      UxFont.MinUnits = zoom < 0.999f ? Mathf.CeilToInt(13f / zoom - 0.01f) : 0;
      try {
        GUI.color = new Color(1f, 1f, 1f, savedColor.a * alpha);
        Color dim = UxTokens.Navy900; dim.a = 0.6f;
        UxDraw.Fill(new Rect(0f, 0f, VW, VH), dim);
        // The scale about the frame centre is composed onto the saved matrix only while it differs
        // from 1.
        if (scale != 1f)
          GUI.matrix = savedMatrix * Matrix4x4.TRS(
              new Vector3(frame.center.x * (1f - scale), frame.center.y * (1f - scale), 0f),
              Quaternion.identity, new Vector3(scale, scale, 1f));
        // During either animation clicks are dropped and the pointer parked; both are restored in
        // the finally block.
        if (animating) { clicked = false; mouse = UxInvDeskFar; }

        float bracket = UxDesk3Parts.Texel(2f, 2f);
        float trim = UxDesk3Parts.Texel(1.5f, 2f);
        UxDraw.Fill(frame, UxTokens.Navy900);
        UxDraw.Frame(frame, UxTokens.Steel, UxDraw.Hair);
        UxDraw.Brackets(frame, bracket);
        UxInvDeskBar(p, frame);

        Rect left = new Rect(frame.x + MobileTrackDivider, frame.y + 80f, 740f, 728f);
        Rect right = new Rect(frame.x + 782f, frame.y + 80f, 672f, 728f);
        UxDraw.Panel(left, trim);
        UxDraw.Panel(right, trim);
        // The faded tint is put back after each panel so a colour change inside one cannot carry
        // into the next.
        Color tint = GUI.color;
        UxInvDeskLeft(p, left, frame, ev, viewT, tint);
        GUI.color = tint;
        UxInvDeskRight(p, right, frame, ev, safe, stashReach, viewT, tint);
        GUI.color = tint;
        UxInvDeskCard(p, new Rect(right.x + UxPauseSessionTitle, frame.y + 646f, right.width - 36f, UxDhudWing),
                      stashReach);
        UxInvDeskFoot(p, frame, view, safe);
      }
      finally {
        // Restoring here, before the tooltips, lets them draw unscaled and at the real pointer.
        GUI.matrix = savedMatrix;
        GUI.color = savedColor;
        mouse = savedMouse;
        UxFont.MinUnits = savedMinUnits;
      }

      foreach (var tip in invTips) Tooltip(tip.Key, tip.Value, IC.violetHi, false);
      DrawVipAuraTooltip05(p);
      if (hoverItem != null && !SellModal) {
        ItemTooltip(hoverItem, mouse + new Vector2(UxPauseSessionTitle, 10f), p);
        Item worn = p.inv.Equipped(hoverItem.slot);
        // Holding Shift shows the item equipped in the same slot next to the hovered item.
        if (worn != null && !ReferenceEquals(worn, hoverItem)) {
          if (Event.current.shift || GameInput.Held(GameInput.K.Shift)) {
            float x = Mathf.Min(mouse.x + UxPauseSessionTitle, VW - 370f);
            // The comparison tooltip goes 372 to the left when that keeps it at least 10 from the
            // screen edge; otherwise it goes 372 to the right, so x = 300 puts it at 672.
            Vector2 at = x - 372f >= 10f ? new Vector2(x - 372f, mouse.y + 10f)
                                         : new Vector2(x + 372f, mouse.y + 10f);
            ItemTooltip(worn, at, p);
            PixelFont.Draw(Mathf.Min(at.x, VW - 370f) + 8f, Mathf.Max(4f, Mathf.Min(at.y, VH - 200f) - 16f),
                           "EQUIPPED", 2f, UxTokens.Tint(UxTokens.Muted), false, true, true);
          }
        }
      }
      DrawSellPanel(p, frame);
      DrawSellAsk(p, frame);
      DrawAutoSellPanel(p, frame);
      SellCardPointer();
      if (heroDragging) {
        // A drag ends on mouse-up, whichever field reports it.
        if (ev.type == EventType.MouseUp || ev.rawType == EventType.MouseUp) heroDragging = false;
      }
      // Reports whether the pointer is over the desk frame or the item tooltip.
      return over || ItemTooltip01Contains(Tip01ScreenMouse());
    }

    void UxInvDeskClose() {
      if (uxInvDeskClosing) return;
      uxInvDeskClosing = true; uxInvDeskCloseAt = Time.unscaledTime;
      clicked = false; heroDragging = false;
      // Primary input stays suppressed until the button is released, so the closing click is not
      // handled again after the desk is gone.
      GameInput.SuppressPrimaryUntilRelease();
      Sfx.Play("ui", 0.5f, 0.08f);
    }

    /// <summary>
    /// Lays out the title bar from both edges inward: gem and title on the left, then the close
    /// button, gold chip and auto-sell rect from the right, with the centred tab and the rules
    /// filling the space between.
    /// </summary>
    void UxInvDeskBar(Player p, Rect frame) {
      float cy = frame.y + 32f;
      float hair = UxDraw.Hair;
      UxDraw.HLine(frame.x + hair, frame.xMax - hair, frame.y + UxSdBar, UxTokens.Steel);
      float gemScale = UxDesk3Parts.Texel(1.5f, 2f);
      float ruleT = UxDesk3Parts.Texel(1.25f, 1f);

      Vector2 gem = UxDraw.PixelsSize("gem", gemScale);
      UxDraw.Pixels(frame.x + 28f, Mathf.Round(cy - gem.y / 2f), "gem", gemScale);
      float titleX = frame.x + 28f + gem.x + 10f;
      float titleW = UxVipDeskParts.DisplayWidth("DRARIRA", 2.5f);
      UxVipDeskParts.Display(new Rect(titleX, frame.y, titleW + 2f, UxSdBar), "DRARIRA", 2.5f,
                             UxTokens.Ivory, TextAnchor.MiddleLeft, true);
      float titleEnd = titleX + titleW;

      Rect close = UxDraw.Snap(new Rect(frame.xMax - 24f - 44f, cy - 22f, 44f, 44f));
      UxVipDeskParts.Close(close, UxInvState(close, true), UxDesk3Parts.Texel(2f, 2f));

      string gold = RegionHudCount(p.inv.gold);
      float coinScale = UxDesk3Parts.Texel(2f, 2f);
      Vector2 coin = UxDraw.PixelsSize("coin", coinScale);
      // Chip width is 14 padding, coin, 8, gold text at size 20 and 14 more, rounded up.
      float chipW = Mathf.Ceil(14f + coin.x + 8f + UxFont.Width(gold, 20, true) + 14f);
      Rect chip = UxDraw.Snap(new Rect(close.x - UxSdSep - chipW, cy - 20f, chipW, 40f));
      UxVipDeskParts.Chip(chip, false);
      UxDraw.PixelsCentered(new Vector2(chip.x + 14f + coin.x / 2f, chip.center.y), "coin", coinScale);
      UxFont.Text(UnityEngine.Rect.MinMaxRect(chip.x + 14f + coin.x + 8f, chip.y, chip.xMax - 10f, chip.yMax),
                  Loc.Raw(gold), 20, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 14);

      Rect auto = UxInvDeskAutoRect(chip.x - UxSdSep, cy);
      float tabW = UxVipDeskParts.DisplayWidth("INVENTORY", 3f);
      Rect tab = UxDraw.Snap(new Rect(frame.center.x - (tabW + UxSdBar) / 2f, cy - 22f, tabW + UxSdBar, 44f));
      UxVipDeskParts.Chip(tab, false);
      if (!DrawInventoryAppearanceTabs(tab))
        UxVipDeskParts.Display(tab, "INVENTORY", 3f, UxTokens.Ivory, TextAnchor.MiddleCenter, true);

      // Each rule gets the smaller of 110 and the free space on either side of the tab, and the
      // rules are drawn only when that is above 24.
      float rule = Mathf.Min(110f, Mathf.Min(tab.x - UxPauseSessionTitle - (titleEnd + 24f),
                                             auto.x - 24f - (tab.xMax + UxPauseSessionTitle)));
      if (rule > 24f) {
        UxVipDeskParts.Rule(tab.x - UxPauseSessionTitle - rule, tab.x - UxPauseSessionTitle, cy, ruleT);
        UxVipDeskParts.Rule(tab.xMax + UxPauseSessionTitle, tab.xMax + UxPauseSessionTitle + rule, cy, ruleT);
      }
      UxDraw.PixelsCentered(new Vector2(frame.center.x, frame.y), "gem", UxDesk3Parts.Texel(2f, 2f));
      UxInvDeskAuto(p, auto);
      // The close click is checked after the bar is drawn, so the button still shows on the pass
      // that starts the close.
      if (UxInvClick(close)) UxInvDeskClose();
    }

    /// <summary>
    /// Right-aligned to the given edge: 14 padding, icon, 10, label and 16, plus space for the VIP
    /// tag when the player is not VIP.
    /// </summary>
    Rect UxInvDeskAutoRect(float right, float cy) {
      float scale = UxDesk3Parts.Texel(2f, 2f);
      float width = Mathf.Ceil(14f + UxInventoryParts.Size("gemgold").x * UxDraw.Texel(scale) + 10f
                               + UxVipDeskParts.DisplayWidth("AUTO-SELL", 1.75f) + 16f);
      if (!Entitlements.Vip) width += UxDesk3Parts.VipTagReserve();
      return UxDraw.Snap(new Rect(right - width, cy - 20f, width, 40f));
    }
  }
}
