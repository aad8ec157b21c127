/*
 * Draws the Waykeeper travel atlas during each GUI pass while the player stands near the waystone.
 * DrawWaystone decides whether the atlas shows, fixes the page and selection, and draws the
 * header. It then lays out either a wide view (chapter rail, destination list, preview side by
 * side) or a compact view, where the list and preview share one touch-scrollable column. The Hud
 * fields wkPage, wkSelected, wkScroll, wkVisible and wkClosed carry the atlas state between
 * frames. Every control that acts on a press clears the shared clicked flag, so one press triggers
 * at most one control drawn after it. The file also holds cached progress and page labels, and a
 * wrapper that restores GUI state around the activities panel.
 */
namespace Jalsafen {
  using System;
  using UnityEngine;
  using UnityEngine.Rendering.Universal;

  public partial class Hud : MonoBehaviour {
    // The Waykeeper's atlas. It opens near the arrival monolith.
    bool DrawWaystone(Player p) {
      // wkVisible is cleared first so that every early return below leaves the atlas reported as
      // hidden. It is set true again only once drawing is certain.
      wkVisible = false;
      float distance = (p.Pos - World.Waystone).magnitude;
      // Past 4.5 units the dismissal and paging state reset. The next approach then opens on the
      // recommended page with the scroll at the top.
      if (distance > 4.5f) {
        // A wayfarer may dismiss the atlas while standing there. Once they
        // leave its radius, the next approach opens the normal prompt.
        wkClosed = false;
        // -1 lies outside every page, which forces the page check below to choose the recommended
        // page again.
        wkPage = -1;
        wkSelected = -1;
        wkScroll = Vector2.zero;
      }
      // Any other open panel, pause, boon choice, death, travel in progress or an earlier
      // dismissal hides the atlas. The touch drag state is dropped so a stale press cannot become
      // a drag when the atlas returns.
      if (lbOpen || invOpen || talentsOpen || featsOpen || elementalsOpen ||
          discordOpen || mapOpen || helpOpen || Game.Paused || settingsOpen ||
          notesOpen || protOpen || devOpen || Boons.Choosing || p.dead ||
          distance > ToastLife || Game.Traveling || wkClosed) {
        wkTouchCandidate = false;
        wkDragging = false;
        return false;
      }
      wkVisible = true;
      style.wordWrap = false;
      // On touch, a press of the close button this frame cancels the pending click so it does not
      // also land on a control under it.
      if (TouchControls.Active && TouchControls.Pressed(TouchControls.B.Close))
        clicked = false;
      // recommended ends as the last region index, in order, whose waykeeper level the player
      // meets, and stays 0 if none qualify. With required levels 1, 5, 10 and player level 7 it is
      // 1.
      int recommended = 0;
      for (int i = 0; i < Regions.All.Length; i++)
        if (p.level >= WaykeeperLevel(i)) recommended = i;
      // Regions are paged eight at a time: 19 regions give CeilToInt(2.375) = 3 pages.
      int pages = Mathf.CeilToInt(Regions.All.Length / 8f);
      // An out-of-range page, including the -1 reset, jumps to the recommended region's page:
      // recommended 11 gives page 1 and selects region 11.
      if (wkPage < 0 || wkPage >= pages) {
        wkPage = recommended / 8;
        wkSelected = recommended;
      }
      // first..last is the half-open index range of the shown page. With 19 regions, page 2 covers
      // 16..19, so the last page may hold fewer than eight.
      int first = wkPage * 8;
      int last = Mathf.Min(Regions.All.Length, first + 8);
      // The selection is forced onto the visible page, falling back to its first region.
      // DrawStationPreview relies on this to index Regions.All.
      if (wkSelected < first || wkSelected >= last) wkSelected = first;
      // When UxTravelRouted holds, drawing is handed to UxTravelMark and its result is returned
      // unchanged.
      if (UxTravelRouted) return UxTravelMark();

      // The reference layout is 1540 wide; smaller windows shrink the panel.
      float panelW = Mathf.Min(1540f, VW - 32f);
      // The panel is centered, with its height capped at 956 and at least 18 px of margin above
      // and below.
      float panelH = Mathf.Min(956f, VH - 36f);
      Rect panel = new Rect((VW - panelW) * 0.5f, (VH - panelH) * 0.5f, panelW, panelH);
      Block(panel);
      StationSurface(panel, new Color(0.025f, 0.035f, 0.055f, 0.95f));
      Color cyan = Art.Hex("8ff3ff");
      // On touch screens a minimum control size scales 44 reference pixels by VH / FrameH. On
      // desktop it is 0, so the Max calls below fall back to their fixed sizes.
      float mobileWaystone = TouchControls.Active ? 44f *
        VH / FrameH : 0f;
      float header = Mathf.Max(72f, mobileWaystone);
      Rect top = new Rect(panel.x + 22f, panel.y + 22f,
        panelW - 44f, Mathf.Max(96f, header + 24f));
      StationSurface(top, new Color(0.035f, 0.065f, 0.105f, 0.94f));
      StationFrame(top, Art.Hex("678894"), false, UxSdSep);
      float waker = Mathf.Max(62f, mobileWaystone);
      Rect emblem = new Rect(top.x + UxSdSep, top.y + UxSdSep, header, header);
      // When npcActive is 0 and npcServices is set, the emblem becomes a back button. Pressing it
      // returns to the NPC conversation and stops drawing for this frame.
      if (npcActive == 0 && npcServices) {
        if (DrawNpcTravelBack(emblem)) {
          ReturnToNpcConversation();
          return true;
        }
      } else {
        StationRect(emblem, Art.Hex("092633"));
        StationLine(emblem, cyan, 2f);
        DrawStationCompass(StationInset(emblem, 11f), cyan);
      }
      float wakerSize = Mathf.Max(66f, mobileWaystone);
      Rect closeRow = new Rect(top.xMax - waker - 14f, top.y + UxDeskReadPx,
        waker, wakerSize);
      float textX = emblem.xMax + 20f;
      // textW is the gap between the emblem and the close button, kept at least 1 so the title
      // scale below stays finite.
      float textW = Mathf.Max(1f, closeRow.x - 14f - textX);
      string title = "ILSA - TRAVEL";
      // The title scale fits that gap, capped at 3.8. A title 100 px wide at scale 1 in a 300 px
      // gap draws at 3.0.
      float titleScale = Mathf.Min(3.8f, textW /
        Mathf.Max(1f, PixelFont.Width(title, 1f)));
      StationPixelText(textX, top.y + UxPauseSessionTitle, title, titleScale,
        Art.Hex("d5f6ff"), false, true);
      string level = "ILSA THE WAYKEEPER";
      Text(new Rect(textX, top.y + 58f, textW, 24f), level,
        StationFont(level, 16, textW), Art.Hex("c6c4bd"),
        TextAnchor.UpperLeft, true);
      // The player's level appears only on headers wider than 840.
      if (top.width > 840f)
        Text(new Rect(top.xMax - 308f, top.y + UxHdAccount, 206f, 28f),
          "YOUR LEVEL  " + p.level, 18, Art.Hex("c7e1e6"),
          TextAnchor.MiddleRight, true);
      // Closing sets wkClosed, so the atlas stays hidden until the player leaves the 4.5 radius,
      // and returns true for this frame.
      if (DrawStationClose(closeRow)) {
        // Keep the distinction between dismissing the board and traveling.
        // The board may reopen near the portal until the wayfarer moves away.
        wkClosed = true;
        wkVisible = false;
        return true;
      }

      // The bottom 82 px hold the two secondary buttons. bounds is the region between the header
      // and that strip.
      float contentY = panel.yMax - 82f;
      Rect bounds = new Rect(panel.x + 24f, top.yMax + UxSdSep,
        panelW - MobileTouch, contentY - top.yMax - MobileTrackDivider);
      // The preview is two thirds as wide as the content is tall. Compact mode starts when a 192
      // rail, the preview, a 16 gap and 580 for the list don't fit. At height 600 the preview is
      // 400, so widths under 1188 go compact.
      float previewW = bounds.height * (2f / 3f);
      bool compact = bounds.width < 192f + previewW + 16f + 580f;
      // The compact rail narrows to at most 124 px or 27% of the width.
      float rail = compact ? Mathf.Min(124f, bounds.width * 0.27f) : 178f;
      Rect chapters = new Rect(bounds.x, bounds.y, rail, bounds.height);
      DrawStationChapters(chapters, recommended, pages);
      Rect content = new Rect(chapters.xMax + 14f, bounds.y,
        bounds.width - chapters.width - 14f, bounds.height);
      if (compact) {
        DrawStationPortrait(content, p, recommended);
      } else {
        float viewportPreview = previewW;
        Rect destinations = new Rect(content.x, content.y,
          content.width - viewportPreview - 16f, content.height);
        DrawStationDestinations(destinations, p, recommended, false);
        DrawStationPreview(new Rect(destinations.xMax + 16f, content.y,
          viewportPreview, content.height), p);
      }
      // The daily gauntlet and the leaderboards sit side by side below the
      // route list.
      Online.DailySeed(out string daySeed);
      // Both buttons share the width less a 14 px gap between them.
      float small = (bounds.width - 14f) * 0.5f;
      Rect dailyRect = new Rect(bounds.x, contentY, small, 58f);
      // The daily button is disabled while Rift.DailyRunning. Starting a run hides the atlas.
      if (StationSecondaryButton(dailyRect, Rift.DailyRunning ? "Daily Gauntlet in progress..." :
          "DAILY RIFT GAUNTLET  |  " + daySeed, !Rift.DailyRunning, false, compact)) {
        wkVisible = false;
        Rift.StartDaily();
      }
      Rect boardRect = new Rect(dailyRect.xMax + 14f, contentY, small, 58f);
      if (StationSecondaryButton(boardRect,
          "LEADERBOARDS  (" + Keybinds.Label(GameInput.K.Lb) + ")", true, true, compact)) {
        // On touch, TouchControls is told to hold the panel close until release before the
        // leaderboard opens over the atlas.
        if (TouchControls.Active) TouchControls.HoldPanelCloseUntilRelease();
        lbOpen = true; RefreshBoard(true);
      }
      // The outer frame is drawn last so it sits over every inner element.
      StationFrame(panel, Art.Hex("999782"), true, 20f);
      // Returns whether the pointer is over the panel. Closing, travelling back to the NPC and
      // routing return earlier with their own results.
      return panel.Contains(mouse);
    }

    /// <summary>
    /// Compact layout: one vertical scroll view holds the 803 px destination list with the preview
    /// below it. On touch, vertical drags scroll it, and only a release without a drag counts as a
    /// click.
    /// </summary>
    void DrawStationPortrait(Rect viewport, Player p, int recommended) {
      float cardWidth = viewport.width - 16f;
      float cardsHeight = 803f;
      float previewGap = 14f;
      // The preview is half again as tall as the cards are wide.
      float previewHeight = cardWidth * 1.5f;
      Rect content = new Rect(0, 0, cardWidth, cardsHeight + previewGap +
        previewHeight);
      // The absolute pointer and click are saved because mouse is rewritten into scroll-content
      // coordinates below and must be restored afterwards.
      Vector2 absoluteMouse = mouse;
      bool absoluteClick = clicked;
      if (TouchControls.Active) {
        Event ev = Event.current;
        // Leave the scroll bar at the right edge outside the drag candidate.
        bool onTouchableCard = viewport.Contains(absoluteMouse) &&
          absoluteMouse.x < viewport.xMax - UxPauseSessionTitle;
        if (ev.type == EventType.MouseDown && ev.button == 0 &&
            onTouchableCard) {
          wkTouchCandidate = true; wkDragging = false;
          wkTouchStart = absoluteMouse; wkScrollStart = wkScroll.y;
          // Begin the drag without choosing anything; an empty press is not
          // expected to deselect the destination behind it.
          clicked = false;
        } else if (wkTouchCandidate && ev.type == EventType.MouseDrag) {
          float dy = absoluteMouse.y - wkTouchStart.y;
          // An 8 px threshold separates a tap from a drag. Once dragging, the scroll follows the
          // finger, clamped between 0 and content height minus viewport height, and the event is
          // consumed.
          if (Mathf.Abs(dy) > 8f) wkDragging = true;
          if (wkDragging) {
            wkScroll.y = Mathf.Clamp(wkScrollStart - dy, 0f,
              Mathf.Max(0f, content.height - viewport.height));
            clicked = false;
            ev.Use();
          }
        } else if (wkTouchCandidate && ev.type == EventType.MouseUp &&
                   ev.button == 0) {
          // A release counts as a click only with no drag, still over the cards, and when no long
          // press is recent.
          clicked = !wkDragging && onTouchableCard &&
            !TouchControls.LongRecent;
          clickButton = 0; wkTouchCandidate = false; wkDragging = false;
        }
      }
      wkScroll = GUI.BeginScrollView(viewport, wkScroll, content, false, true);
      // Hit tests inside the child methods need content coordinates: subtract the viewport origin
      // and add the scroll offset.
      mouse = new Vector2(absoluteMouse.x - viewport.x + wkScroll.x,
        absoluteMouse.y - viewport.y + wkScroll.y);
      // A click outside the viewport is withheld while content draws, so rows scrolled out of view
      // cannot be hit. It is restored afterwards for the controls drawn later.
      if (!viewport.Contains(absoluteMouse)) clicked = false;
      DrawStationDestinations(new Rect(0, 0, cardWidth, cardsHeight),
        p, recommended, true);
      DrawStationPreview(new Rect(0, cardsHeight + previewGap,
        cardWidth, previewHeight), p);
      GUI.EndScrollView();
      mouse = absoluteMouse;
      if (!viewport.Contains(absoluteMouse)) clicked = absoluteClick;
      // wkRevealPreview is set when a compact row is picked. It scrolls the preview's top to the
      // viewport top once and is then cleared.
      if (wkRevealPreview) {
        wkRevealPreview = false;
        wkScroll.y = cardsHeight + previewGap;
      }
    }

    void DrawStationChapters(Rect rail, int recommended, int pages) {
      Color[] chapterColors = { Art.Hex("8ff3ff"), Art.Hex("b899e4"),
        Art.Hex("d7836f") };
      float gap = UxSdSep;
      // Tiles split the rail height after the gaps. A 700 px rail with 3 pages and gap g gives
      // (700 - 2g) / 3 each.
      float height = (rail.height - gap * (pages - 1)) / pages;
      for (int i = 0; i < pages; i++) {
        int chapterFirst = i * 8;
        int count = Mathf.Min(8, Regions.All.Length - chapterFirst);
        Rect r = new Rect(rail.x, rail.y + i * (height + gap), rail.width, height);
        bool selected = wkPage == i;
        bool hot = r.Contains(mouse);
        // Pages beyond the third reuse the last chapter color.
        Color chapterColor = chapterColors[Mathf.Min(i, chapterColors.Length - 1)];
        StationSurface(r, selected ? new Color(0.025f, 0.14f, 0.18f, 0.92f) :
          new Color(0.045f, 0.04f, 0.075f, 0.95f));
        StationFrame(r, selected ? chapterColor : Art.Hex("746d77"), false, UxSdSep);
        if (selected) StationLine(StationInset(r, 5f), chapterColor, 2f);
        float sigil = Mathf.Min(44f, r.width * NpcPromptDotStep);
        // The sigil of the chapter's first region is read as a 9 by 9 grid of strings, and each
        // '#' cell is filled.
        string[] rows = Regions.Meta(Regions.All[chapterFirst]).sigil;
        float pixel = sigil / 9f;
        for (int row = 0; row < 9; row++) for (int col = 0; col < 9; col++)
          if (rows[row][col] == '#') StationRect(new Rect(r.center.x - sigil * 0.5f +
            col * pixel, r.y + 20f + row * pixel, pixel, pixel), chapterColor);
        // wkNumerals and wkChapterNames are indexed by page, so each needs at least one entry per
        // page.
        Text(new Rect(r.x + 10f, r.y + 74f, r.width - 20f, 20f),
          "CHAPTER " + wkNumerals[i], r.width > 140f ? 14 : 12, chapterColor, TextAnchor.MiddleCenter, true);
        Rect pixelName = new Rect(r.x + UxDeskReadPx, r.y + 102f,
          r.width - UxHdAccount, 70f);
        // Tiles 140 px wide or less use a smaller name box and scale.
        if (r.width > 140f)
          StationPixelBlock(pixelName, wkChapterNames[i], 2.3f,
            Art.Hex("e7e4d7"), 3);
        else StationPixelBlock(new Rect(r.x + 8f, r.y + 104f, r.width - 16f, 68f),
          wkChapterNames[i], 1.8f, Art.Hex("e7e4d7"), 3);
        Text(new Rect(r.x + 10f, r.yMax - 65f, r.width - 20f, MobileTrackDivider),
          "Lv " + WaykeeperLevel(chapterFirst).ToString() + "+", 20,
          selected ? Art.Hex("e4faff") : Art.Hex("b4a7ba"), TextAnchor.MiddleCenter, true);
        Text(new Rect(r.x + 8f, r.yMax - UxHdAccount - 6f, r.width - 16f, UxPauseSessionTitle),
          count + " REGIONS", 12, selected ? chapterColor : Art.Hex("968e9d"), TextAnchor.MiddleCenter, true);
        // An underline marks the chapter that holds the recommended region.
        if (recommended / 8 == i) StationRect(new Rect(r.x + UxPauseSessionTitle,
          r.yMax - UxSdSep, r.width - 36f, 2f), chapterColor);
        // A click switches page, selects the recommended region if it is on that page or else the
        // page's first region, resets the scroll and consumes the click.
        if (hot && clicked && clickButton == 0) {
          clicked = false; wkPage = i; wkSelected = recommended / 8 == i ?
            recommended : chapterFirst; wkScroll = Vector2.zero;
          Sfx.Play("ui", 0.5f, 0.08f);
        }
      }
    }

    // A drawn lock, never an emoji. Proportions keep the padlock readable.
    void DrawStationLock(Rect rect, Color color) {
      // The lock uses a 7 by 9 unit grid, and s is the largest unit that fits the rect. A top bar
      // and two 3-unit legs form the shackle over a 7 by 6 body with a dark 1 by 2 keyhole.
      float s = Mathf.Min(rect.width / 7f, rect.height / 9f);
      float x = rect.center.x - s * 3.5f, y = rect.center.y - s * 4.5f;
      StationRect(new Rect(x + s, y, s * 5f, s), color);
      StationRect(new Rect(x + s, y + s, s, s * 3f), color);
      StationRect(new Rect(x + s * 5f, y + s, s, s * 3f), color);
      StationRect(new Rect(x, y + s * 3f, s * 7f, s * 6f), color);
      StationRect(new Rect(x + s * 3f, y + s * 5f, s, s * 2f), Art.Hex("111a25"));
    }

    /// <summary>
    /// Draws one row per region on the current page with panorama, crest, name, level range, and
    /// either a lock or a status. Clicking a row selects it.
    /// </summary>
    void DrawStationDestinations(Rect list, Player p, int recommended,
        bool compact) {
      int first = wkPage * 8;
      int last = Mathf.Min(Regions.All.Length, first + 8);
      // Column widths step down for lists narrower than 680 and in compact mode, where the status
      // column is dropped.
      float travelW = compact ? 90 : list.width < 680f ? 120 : 144;
      float statusW = compact ? 0 : list.width < 680f ? 76 : 94;
      Rect header = new Rect(list.x, list.y, list.width, 42f);
      StationSurface(header, new Color(0.025f, 0.04f, 0.075f, 0.96f));
      Text(new Rect(header.x + 14f, header.y, header.width - travelW - statusW - 20f, 42f),
        "DESTINATIONS  (" + (last - first) + ")", compact ? 14 : 17,
        Art.Hex("e7e4dc"), TextAnchor.MiddleLeft, true);
      if (!compact) {
        Text(new Rect(header.xMax - travelW - statusW - UxSdSep, header.y, statusW, 42f),
          "LEVEL RANGE", UxPauseN, Art.Hex("a2d6df"), TextAnchor.MiddleCenter, true);
        Text(new Rect(header.xMax - travelW - 6f, header.y, travelW, 42f),
          "STATUS", 12, Art.Hex("a2d6df"), TextAnchor.MiddleCenter, true);
      }
      float rowGap = 7f;
      // Rows are sized for eight slots and seven gaps regardless of count, so a short last page
      // leaves space below instead of stretching. With a list 803 tall, rows are (803 - 42 - 8 -
      // 49) / 8 = 88.
      float rowH = (list.height - header.height - 8f - rowGap * 7f) / 8f;
      for (int i = first; i < last; i++) {
        MapId id = Regions.All[i];
        MapMeta meta = Regions.Meta(id);
        bool current = World.Map == id;
        // A region is locked while the player's level is below its requirement, unless
        // GameInput.Dev is set.
        bool locked = p.level < WaykeeperLevel(i) && !GameInput.Dev;
        bool selected = wkSelected == i;
        Rect r = new Rect(list.x, header.yMax + 8 + (i - first) * (rowH + rowGap),
          list.width, rowH);
        bool hot = r.Contains(mouse);
        StationSurface(r, selected ? new Color(0.95f, 0.91f, 0.8f, 0.91f) :
          hot ? new Color(0.055f, 0.105f, 0.15f, 0.92f) :
          new Color(0.027f, 0.044f, 0.075f, 0.95f));
        StationFrame(r, selected ? Art.Hex("95f7ff") : Art.Hex("545e6b"), false, 7f);
        if (selected) {
          StationLine(r, Art.Hex("8ef4ff"), 2f); StationLine(StationInset(r, 3f),
            Color.white, 1f);
        }
        float previewW = compact ? UxCdBar : Mathf.Min(112f, rowH * 1.42f);
        Rect preview = new Rect(r.x + 8, r.y + 7, previewW, rowH - 14);
        RegionArtwork.DrawPanorama(preview, id, new Color(1, 1, 1, locked ? .7f : 1f), true);
        StationLine(preview, selected ? Art.Hex("677f84") : Art.Hex("354657"), 1f);
        float iconW = compact ? 36f : Mathf.Min(rowH - 20f, UxCdBar);
        Rect icon = new Rect(preview.xMax + (compact ? 7 : 12),
          r.center.y - iconW * 0.5f, iconW, iconW);
        RegionArtwork.DrawCrest(icon, id, new Color(1, 1, 1, locked ? .7f : 1f),
          selected || current);
        float textX = icon.xMax + (compact ? 9 : 16);
        // A selected row turns its text dark on the light band.
        Color textColor = selected ? Art.Hex("101724") : Art.Hex("f0ede4");
        Rect levelRect;
        if (compact) {
          Rect nameRect = new Rect(textX, r.y + 9, r.xMax - textX - UxSdSep, 44);
          // Compact names may wrap to two lines. wordWrap is switched back off because style is
          // shared by later text.
          style.wordWrap = true;
          Text(nameRect, meta.title, 17, textColor, TextAnchor.MiddleLeft, !selected);
          style.wordWrap = false;
          Text(new Rect(textX, r.yMax - 29, 70, 20), meta.levels, 13,
            selected ? Art.Hex("3c4858") : Art.Hex("b5b3c8"), TextAnchor.MiddleLeft, !selected);
          levelRect = new Rect(textX + 74, r.yMax - 31, nameRect.width - 74, 24);
        } else {
          Rect nameRect = new Rect(textX, r.center.y - 17,
            r.xMax - travelW - statusW - textX - 22f, 34);
          Text(nameRect, meta.title, StationFont(meta.title, 23, nameRect.width),
            textColor, TextAnchor.MiddleLeft, !selected);
          Text(new Rect(r.xMax - travelW - statusW - UxSdSep, r.y, statusW, r.height),
            meta.levels, StationFont(meta.levels, 18, statusW - 4), selected ?
            Art.Hex("273242") : Art.Hex("c5bfd6"), TextAnchor.MiddleCenter, !selected);
          levelRect = new Rect(r.xMax - travelW - 6f, r.center.y - 22f,
            travelW - 8f, 44f);
          // A thin vertical divider separates the level column from the status cell.
          StationRect(new Rect(levelRect.x - 9f, r.y + 14f, 1f,
            r.height - 28f), selected ? Art.Hex("a4a79d") : Art.Hex("344252"));
        }
        if (locked) {
          float lockW = compact ? 16 : 23, lockH = compact ? 20 : 30;
          DrawStationLock(new Rect(levelRect.x + 3, levelRect.center.y - lockH * .5f, lockW, lockH),
            selected ? Art.Hex("6a6260") : Art.Hex("a0a5b4"));
          float labelX = levelRect.x + lockW + 8f;
          string required = "LV " + WaykeeperLevel(i);
          Text(new Rect(labelX, levelRect.y, levelRect.xMax - labelX, levelRect.height),
            required, StationFont(required, compact ? 14 : 19, levelRect.xMax - labelX),
            selected ? Art.Hex("514744") : Art.Hex("c5bbc8"), TextAnchor.MiddleCenter, !selected);
        } else {
          // Status priority is current location, then recommended, then available. Each has its
          // own text, border and fill color.
          string status = current ? "YOU ARE HERE" : i == recommended ? "RECOMMENDED" : "AVAILABLE";
          Color sc = current ? Art.Hex("bad68b") : i == recommended ? Art.Hex("8beeff") : Art.Hex("899caf");
          StationRect(levelRect, current ? Art.Hex("22351d") : i == recommended ? Art.Hex("073640") : Art.Hex("162533"));
          StationLine(levelRect, sc, current || i == recommended ? 2 : 1);
          Text(StationInset(levelRect, compact ? 3 : 5), status, StationFont(status, compact ? 12 : 15, levelRect.width - (compact ? 6 : 10)), sc, TextAnchor.MiddleCenter, true);
        }
        if (hot && clicked && clickButton == 0) {
          // In compact mode, picking a row also asks the portrait view to scroll down to the
          // preview.
          clicked = false; wkSelected = i; if (compact) wkRevealPreview = true;
          Sfx.Play("ui", 0.5f, 0.08f);
        }
      }
    }

    /// <summary>
    /// Shows the panorama of wkSelected with its title, a level chip, renown stars and the travel
    /// button.
    /// </summary>
    void DrawStationPreview(Rect panel, Player p) {
      MapId id = Regions.All[wkSelected];
      MapMeta meta = Regions.Meta(id);
      Rect viewport = StationInset(panel, UxHdAccount);
      RegionArtwork.DrawPanorama(viewport, id, Color.white, true);
      float top = Mathf.Min(160f, viewport.height * 0.23f);
      // Eight translucent layers of shrinking height stack into a gradient that is darkest at the
      // top edge.
      for (int i = 0; i < 8; i++) StationRect(new Rect(viewport.x, viewport.y,
        viewport.width, top * (8 - i) / 8f),
        new Color(0.005f, 0.015f, 0.04f, 0.11f));
      // Region names are drawn in the pixel face at the top of the preview.
      Rect titleBand = new Rect(viewport.x + 16f, viewport.y +
        UxPauseSessionTitle, viewport.width - 32f, 88f);
      // A name that fits on one line at a smaller glyph width is shrunk to
      // fit; a longer one keeps the full scale and wraps.
      float titleScale = viewport.width > 360f ? 3.7f : 3.2f;
      float titleWidth = PixelFont.Width(meta.title.ToUpperInvariant(), 1f);
      float titleCharPixels = viewport.width > 360f ? 3.3f : EmoteLife;
      // The title shrinks only if its unscaled width fits at titleCharPixels. With a 400 px band
      // and width 115, 379.5 fits and the scale becomes min(3.7, 3.478) = 3.478.
      if (titleWidth * titleCharPixels <= titleBand.width)
        titleScale = Mathf.Min(titleScale, titleBand.width /
          Mathf.Max(1f, titleWidth));
      // The level chip follows the height the title actually took.
      float titleDrawnH = StationPixelBlock(titleBand, meta.title, titleScale,
        Art.Hex("f1f4e9"), 2);
      string levels = meta.levels;
      // The chip fits the level text at scale 2.5 plus padding, at least 140 px and at most the
      // viewport width less 60.
      float chipW = Mathf.Min(viewport.width - 60f,
        Mathf.Max(140f, PixelFont.Width(levels, 2.5f) + UxHdAccount));
      Rect chip = new Rect(viewport.center.x - chipW * 0.5f,
        titleBand.y + titleDrawnH + 14f,
        chipW, 40f);
      StationRect(chip, new Color(0.015f, 0.15f, 0.2f, 0.9f));
      StationLine(chip, Art.Hex("8dd8e8"), 2f);
      // The level text is centered in the chip.
      StationPixelText(chip.center.x, chip.y + 10f, levels,
        2.5f, Art.Hex("b7f7ff"), true, true);
      // Renown and the travel button sit at the bottom over a darker band.
      float footerH = viewport.width > 360f ? 76 : 64;
      Rect cost = new Rect(viewport.x + UxSdSep, viewport.yMax - footerH - UxSdSep,
        viewport.width - 24, footerH);
      Rect rewardBand = new Rect(cost.x, cost.y - 72,
        cost.width, 58);
      // Six overlapping layers, starting 32 px above the renown band, darken toward the bottom
      // behind the footer.
      for (int i = 0; i < 6; i++) StationRect(new Rect(viewport.x,
        rewardBand.y - 32 + i * 6, viewport.width,
        viewport.yMax - rewardBand.y + 32 - i * 6),
        new Color(0.005f, 0.012f, 0.025f, 0.1f));
      DrawStationRenown(rewardBand, p, id);
      // The travel button acts on wkSelected, the same region the preview shows.
      DrawStationTravelButton(cost, p, wkSelected);
      StationFrame(panel, Art.Hex("a59670"), true, UxHdAccount);
    }

    void DrawStationStars(float x, float y, int stars, float pixel, Color lit) {
      // Five stars are always drawn on a 6-pixel pitch, a 5-pixel glyph plus a gap, 29 pixels in
      // total. Star n is lit when n < stars.
      for (int n = 0; n < 5; n++) for (int row = 0; row < 5; row++)
      for (int col = 0; col < 5; col++) if (starG[row][col] == '#')
        StationRect(new Rect(x + n * pixel * 6 + col * pixel,
          y + row * pixel, pixel, pixel), n < stars ? lit : Art.Hex("414853"));
    }

    void DrawStationRenown(Rect rect, Player p, MapId map) {
      StationSurface(rect, new Color(0.02f, 0.035f, 0.065f, 0.94f));
      StationFrame(rect, Art.Hex("8a99ad"), false, 7f);
      Text(new Rect(rect.x + 16f, rect.y, 106f, rect.height), "RENOWN",
        rect.width < 300f ? 13 : 16, Art.Hex("e5e3e1"), TextAnchor.MiddleLeft, true);
      int stars = Renown.Stars(p, map);
      float pixel = rect.width < 300f ? 2.9f : 4.4f;
      // 29 pixels matches the width DrawStationStars uses, so the stars end 17 px from the right
      // edge.
      float iconWidth = pixel * 29f;
      float x = rect.xMax - iconWidth - 17f;
      float y = rect.center.y - pixel * 2.5f;
      DrawStationStars(x, y, stars, pixel, Art.Hex("8df0ff"));
      // Hovering lists all five renown goals, marking those already done with [x].
      if (rect.Contains(mouse)) {
        string tip = "RENOWN  " + stars + "/5";
        for (int i = 0; i < 5; i++)
          tip += "\n" + (Renown.StarDone(p, map, i) ? "[x] " : "[ ] ") +
            Renown.StarGoal[i];
        Tooltip(new Vector2(rect.x, rect.y - 8f), tip, Regions.Meta(map).color, true);
      }
    }

    void DrawStationTravelButton(Rect rect, Player p, int index) {
      MapId id = Regions.All[index];
      bool current = id == World.Map;
      // Travel needs a different map, a met level requirement or dev mode, and no travel already
      // under way.
      bool canTravel = !current && (p.level >= WaykeeperLevel(index) ||
        GameInput.Dev) && !Game.Traveling;
      bool hot = canTravel && rect.Contains(mouse);
      TravelStationArt.DrawButton(rect, canTravel, hot);
      if (canTravel) StationLine(StationInset(rect, 4), Art.Hex("a6f7ff"), 2f);
      string label = current ? "YOU ARE HERE" : canTravel ? "TRAVEL" :
        "REQUIRES LEVEL " + WaykeeperLevel(index);
      float hPad = Mathf.Min(MobileTouch, rect.width * 0.2f);
      float labelW = rect.width - hPad * 2f - 16f;
      // On narrow buttons the disabled label is drawn as a wrapping pixel block. Other labels are
      // scaled to fit on one line.
      if (!canTravel && rect.width < 300f)
        StationPixelBlock(new Rect(rect.center.x - labelW * 0.5f, rect.center.y -
          UxPauseSessionTitle, labelW, 42f),
          label, 2.1f,
          Art.Hex("c2c7c8"), 2);
      else {
        // An enabled label draws up to scale 5.2 and a disabled one up to 2.3, both shrunk to
        // labelW.
        float scale = Mathf.Min(canTravel ? 5.2f : 2.3f, labelW /
          Mathf.Max(1f, PixelFont.Width(label, 1f)));
        StationPixelText(rect.center.x, rect.center.y - scale * 3.5f, label,
          scale, canTravel ? Art.Hex("072534") : Art.Hex("c2c7c8"), true, !canTravel);
      }
      // Travelling hides the atlas before Game.Travel starts. While Game.Traveling holds,
      // canTravel stays false.
      if (hot && clicked && clickButton == 0) {
        clicked = false; wkVisible = false; Sfx.Play("ui", 0.6f, 0.08f);
        Game.Travel(id);
      }
    }

    /// <summary>
    /// Draws a secondary action and returns true once per click, consuming it. A disabled button is
    /// never hot, so it never returns true.
    /// </summary>
    bool StationSecondaryButton(Rect rect, string label, bool enabled,
        bool ranking, bool compact) {
      bool hot = enabled && rect.Contains(mouse);
      StationSurface(rect, hot ? new Color(0.08f, 0.13f, 0.18f, 0.92f) :
        new Color(0.025f, 0.04f, 0.075f, 0.95f));
      StationFrame(rect, hot ? Art.Hex("b1e9ee") : Art.Hex("797d86"), false, 7f);
      if (!compact) {
        Color glyph = ranking ? Art.Hex("f3cd6b") : Art.Hex("a3cee0");
        // Centered glyphs and a fixed margin prevent icon/text changes from
        // reclaiming space at either end of these two actions.
        float cx = rect.x + 17f, cy = rect.center.y - UxSdSep;
        // The ranking glyph is a trophy cup built from rectangles. The other glyph is a framed dot
        // grid.
        if (ranking) {
          StationRect(new Rect(cx + 5f, cy, UxPauseSessionTitle, 16f), glyph);
          StationRect(new Rect(cx, cy + 2f, 5f, 9f), glyph);
          StationRect(new Rect(cx + 23f, cy + 2f, 5f, 9f), glyph);
          StationRect(new Rect(cx + UxSdSep, cy + 16f, 5f, 7f), glyph);
          StationRect(new Rect(cx + 7f, cy + 23f, UxDeskReadPx, 3f), glyph);
        } else {
          StationLine(new Rect(cx, cy, 27f, 27f), glyph, 3f);
          for (int y = 0; y < 2; y++) for (int x = 0; x < 3; x++)
            StationRect(new Rect(cx + 6f + x * 6, cy + 10f + y * 7, 3f, 3f), glyph);
        }
      }
      // The label starts 57 px in when a glyph is shown, 12 px in compact mode where glyphs are
      // skipped.
      Rect lr = new Rect(rect.x + (compact ? 12 : 57), rect.y,
        rect.width - (compact ? VipGlyphSize07 : 74), rect.height);
      Text(lr, label, StationFont(label, compact ? 12 : 17, lr.width),
        enabled ? Art.Hex("e5e4df") : Art.Hex("9399a4"), TextAnchor.MiddleCenter, true);
      if (!hot || !clicked || clickButton != 0) return false;
      clicked = false; Sfx.Play("ui", 0.5f, 0.08f); return true;
    }

    // The unified activities panel is used in landscape only, outside
    // validation mode, when the live config flag enables it.
    bool UxActRouted => Screen.width > Screen.height &&
      !ArtAssets.ValidationMode && LiveConfig.F("ux.act", 0f, 0f, 1f) > 0.5f;

    // Progress labels are cached by an integer key built from the target and
    // the value clamped to 0..999: 487 / 900 is key 900487.
    static string UxActCount(int value, int target) {
      // The clamp keeps value within three digits, so every target and value pair maps to its own
      // key.
      int key = target * 1000 + Mathf.Clamp(value, 0, 999);
      string text;
      if (!uxActCounts.TryGetValue(key, out text)) {
        text = Mathf.Clamp(value, 0, 999).ToString() + " / " +
          target.ToString();
        uxActCounts[key] = text;
      }
      return text;
    }

    static string UxActPageLabel(int page, int pages) {
      // Page labels are cached by page number and page count.
      int key = (page + 1) * 100 + pages;
      string text;
      if (!uxActPages.TryGetValue(key, out text)) {
        text = (page + 1).ToString() + " / " + pages.ToString();
        uxActPages[key] = text;
      }
      return text;
    }

    // Draws the activities panel and restores the GUI state it changes.
    void DrawActivitiesUnified(Player p) {
      // The matrix, scale, view size, pointer and tint are saved because UxActDraw may change
      // them. The finally block restores them even if drawing throws.
      Matrix4x4 savedMatrix = GUI.matrix;
      float savedUi = ui;
      float savedVW = VW;
      float savedVH = VH;
      Vector2 savedMouse = mouse;
      Color savedColor = GUI.color;
      try {
        UxActDraw(p);
      } finally {
        GUI.matrix = savedMatrix;
        ui = savedUi;
        VW = savedVW;
        VH = savedVH;
        mouse = savedMouse;
        GUI.color = savedColor;
      }
    }
  }
}
