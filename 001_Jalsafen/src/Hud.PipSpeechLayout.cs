/*
 * Builds and places the chat speech bubble for the pip portrait. EnsurePipSpeech09 measures the
 * current line once per change of text, sender, frame size, scale, touch mode or fonts, and caches
 * three layouts: normal, wide and an optional side card. Each layout comes from
 * BuildPipSpeechLayout09, which wraps, pages and pre-measures the text. On Repaint,
 * CachePipHudObstacles11 records HUD rectangles in pip11Obstacles. TryPipPose10 tries a fixed
 * placement around an anchor and TryPipHudFallback11 searches around those obstacles; both call
 * PipPose10 to attach the tail and check the result against the safe frame.
 */
using System;
using System.Collections.Generic; // Dictionary<>
using UnityEngine;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {

  private void EnsurePipSpeech09(StreamChat.Line line, Rect safe,
                                 float scale, bool touch) {
    // Fonts are loaded at most once; if either is missing, the flag stays set and every later call
    // returns at the next check without building anything.
    if (!pip10FontsAttempted) {
      pip10FontsAttempted = true;
      pip10BodyFontResource =
        Resources.Load<Font>("JalsafenArt/PipSpeech10/Body");
      pip10NameFontResource =
        Resources.Load<Font>("JalsafenArt/PipSpeech10/Name");
    }
    if (pip10BodyFontResource == null || pip10NameFontResource == null) {
      return;
    }
    Font bodyFont = pip10BodyFontResource;
    Font nameFont = pip10NameFontResource;
    // Cache key: when the text, sender, frame size, scale, touch mode and both fonts all match the
    // last build, the stored layouts are reused as they are.
    if (pip09BodyStyle != null
        && pip09RawText == line.text && pip09RawFrom == line.from
        && pip09FrameWidth == safe.width && pip09FrameHeight == safe.height
        && pip09Scale == scale && pip09Touch == touch
        && pip09Font == bodyFont && pip10NameFont == nameFont) {
      return;
    }
    pip09RawText = line.text;
    pip09RawFrom = line.from;
    pip09FrameWidth = safe.width;
    pip09FrameHeight = safe.height;
    pip09Scale = scale;
    pip09Touch = touch;
    pip09Font = bodyFont;
    pip10NameFont = nameFont;
    // Counts rebuilds, so it shows how often the cache key changed.
    pip09CacheBuilds++;
    // Outside touch mode, sizes are rounded to multiples of 9 with a floor. At scale 1, body is
    // 9*max(2, round(2)) = 18 and name is 9*3 = 27. At scale 2, they are 36 and 54. In touch mode
    // at scale 1.5, body is round(24) = 24.
    int bodySize = touch
      ? Mathf.Max(1, Mathf.RoundToInt(16f * scale))
      : 9 * Mathf.Max(2, Mathf.RoundToInt(18f * scale / 9f));
    int nameSize = touch
      ? Mathf.Max(1, Mathf.RoundToInt(18f * scale))
      : 9 * Mathf.Max(3, Mathf.RoundToInt(27f * scale / 9f));
    pip09BodyStyle = PipSpeechStyle09(bodyFont, bodySize,
      FontStyle.Normal, Pip10Ink);
    pip09HeaderStyle = PipSpeechStyle09(nameFont, nameSize,
      FontStyle.Normal, Pip10Name);
    pip09Text = ChatText09.Clean(line.text, 90).Trim();
    // Strips any leading '@' run and adds back exactly one, so "@@pip" becomes "@pip" and an empty
    // sender stays "".
    string senderBare = ChatText09.Clean(line.from, 90).Trim().TrimStart('@');
    string senderText = senderBare.Length == 0 ? "" : "@" + senderBare;
    // On touch, scale is shrunk when the short side of the frame is under 390 logical units, but
    // never below 86%. With scale 1 and a 844x360 frame, 360/390 = 0.923, so visual = 0.923. Off
    // touch, visual is just scale with a floor of 1.
    float visual = touch
      ? scale * Mathf.Clamp(Mathf.Min(safe.width, safe.height) / scale/390f,
                            0.86f, 1f)
      : Mathf.Max(1f, scale);
    float py = Mathf.Round((touch ? 44 : 64) * visual);
    float maxWidth = Mathf.Min(safe.width - py, (touch ? 276 : 336) * visual);
    // Example with touch, visual 1 and an 844x390 frame: py 44, maxWidth = min(800, 276) = 276.
    // Then min(276, 844*0.42 - 44 = 310.5) keeps 276. A narrower landscape frame would cut it
    // further.
    if (touch && safe.width > safe.height) {
      // A wide mask must leave the viewport open on both sides.
      maxWidth = Mathf.Min(maxWidth,
        Mathf.Max(1f, safe.width * 0.42f - py));
    }
    // minWidth is capped by maxWidth, so the Clamp below always has a valid range.
    float minWidth = Mathf.Min(maxWidth, (touch ? 196 : 296) * visual);
    // The width is the natural single-line text width plus padding, bounded between min and max. A
    // short message gets a compact bubble; a long one stops at maxWidth and wraps.
    float sizedWidth = Mathf.Clamp(
      Mathf.Ceil(pip09BodyStyle.CalcSize(new GUIContent(pip09Text)).x)
        + (touch ? 28 : 32) * visual,
      minWidth, maxWidth);
    pip09Normal = BuildPipSpeechLayout09(
      sizedWidth, visual, senderText, false);
    pip09Wide = BuildPipSpeechLayout09(
      maxWidth, visual, senderText, false);
    // The side card takes up to half the frame minus margins. With visual 1 and a 400-wide frame,
    // floor(200 - 8 - 8) = 184 >= 180, so it is built. At 380 wide, 174 < 180 leaves pip09Side
    // null, and callers must handle that.
    float sideMargin = Mathf.Max(7f, Mathf.Round(8f * visual));
    float sideWidth = Mathf.Min(
      touch ? 208f * scale : 336f * visual,
      Mathf.Floor(safe.width * 0.5f - 8f - sideMargin));
    pip09Side = sideWidth >= 180f * visual
      ? BuildPipSpeechLayout09(sideWidth, visual, senderText, true)
      : null;
  }

  private PipSpeechLayout09 BuildPipSpeechLayout09(
      float width, float visual, string sender, bool card) {
    width = Mathf.Floor(width);
    bool touch = !pip09Touch;
    float pad = Mathf.Round((touch ? 17 : 12) * visual);
    float pt = touch ? Mathf.Round(20f * visual) : (card ? pad : Mathf.Round(14f * visual));
    float pportrait = Mathf.Round((touch ? 72 : 56) * visual);
    float overlap = Mathf.Round((touch ? 12 : 10) * visual);
    float txt = pt;
    // Name column width: what remains after the text inset and padding, and on cards also after
    // the portrait on the right; at least 1.
    float col = Mathf.Max(1f, width - txt - pad - (card ? pportrait : 0));
    // leading is a horizontal inset taken from the header ink. The loop below widens it to the
    // largest inset of any wrapped body row and re-wraps into the narrower column until no row
    // needs more. It runs at most text length + 1 times, so it ends even if the insets keep
    // growing.
    float leading = PipLeadingInset10(pip09HeaderStyle, sender);
    float bodyCol = Mathf.Max(1f, width - pt - pad);
    ChatText09.Layout wrapped = ChatText09.Wrap(
      pip09Text, pip09BodyStyle, Mathf.Max(1f, bodyCol - leading), 0);
    for (int expansion = 0; expansion <= pip09Text.Length; expansion++) {
      float needed = leading;
      foreach (string row in wrapped.lines) {
        needed = Mathf.Max(needed, PipLeadingInset10(pip09BodyStyle, row));
      }
      if (needed <= leading) {
        break;
      }
      leading = needed;
      wrapped = ChatText09.Wrap(pip09Text, pip09BodyStyle,
        Mathf.Max(1f, bodyCol - leading), 0);
    }
    // The sender is shortened to fit the name column after the same inset, so header and body
    // start at the same x.
    sender = ChatText09.FitLine(sender, pip09HeaderStyle,
      Mathf.Max(1f, col - leading));
    PipInkMetrics10 senderInk = PipInk10(pip09HeaderStyle, sender);
    float headerY = Mathf.Round(32f * visual - senderInk.height * 0.5f);
    float header = Mathf.Ceil(Mathf.Max(
      senderInk.height, pip09HeaderStyle.lineHeight));
    // The whole wrapped text sets the row pitch. The first and last rows give the top and bottom
    // ink. "Hg" stands in when there is no text or there are no rows.
    PipInkMetrics10 prototype = PipInk10(
      pip09BodyStyle, wrapped.text ?? "Hg");
    PipInkMetrics10 firstLine = PipInk10(pip09BodyStyle,
      wrapped.lines.Length == 0 ? "Hg" : wrapped.lines[0]);
    PipInkMetrics10 lastMaxLine = PipInk10(pip09BodyStyle,
      wrapped.lines.Length == 0 ? "Hg"
                                : wrapped.lines[wrapped.lines.Length - 1]);
    float measuredPitch = Mathf.Round(Mathf.Max(
      (touch ? 22 : 20) * visual,
      prototype.height + 4f * visual));
    // Ink height runs from the first row's top to the last row's bottom, plus one pitch per extra
    // row. For 3 rows, pitch 20 and top minus bottom 14, that is 14 + 40 = 54.
    float inkHeight = firstLine.top - lastMaxLine.bottom
      + measuredPitch * Mathf.Max(0, wrapped.lines.Length - 1);
    // Only touch cards page the text, three rows at a time. For 7 rows: window 3, pages (7+2)/3 =
    // 3, covering rows 0-2, 3-5 and 6. With no rows, window is 0 and pages falls back to 1.
    int window = pip09Touch && card
      ? Mathf.Min(3, wrapped.lines.Length)
      : wrapped.lines.Length;
    int pages = window > 0
      ? (wrapped.lines.Length + window - 1) / window
      : 1;
    float[] pageInkHeights = null, pageOffsets = null, pageTextY = null;
    if (pages > 1) {
      pageInkHeights = new float[pages];
      pageOffsets = new float[pages];
      pageTextY = new float[pages];
      // When paged, inkHeight becomes the tallest page, so the bubble height does not change
      // between pages.
      inkHeight = 0f;
      for (int page = 0; page < pages; page++) {
        int first = page * window;
        int count = Mathf.Min(window, wrapped.lines.Length - first);
        PipInkMetrics10 a = PipInk10(
          pip09BodyStyle, wrapped.lines[first]);
        PipInkMetrics10 b = PipInk10(
          pip09BodyStyle, wrapped.lines[first + count - 1]);
        pageInkHeights[page] = a.top - b.bottom
          + measuredPitch * Mathf.Max(0, count - 1);
        pageOffsets[page] = a.top - a.ascent;
        inkHeight = Mathf.Max(
          inkHeight, pageInkHeights[page]);
      }
    }
    float bodyTop = (card ? pportrait - overlap + 8f * visual : 46f * visual);
    float tail = touch ? 18 : (card ? 10 : 14);
    float currentHeight = Mathf.Ceil(Mathf.Max(
      (touch ? 88 : 72) * visual, bodyTop + inkHeight + tail * visual));
    // If a card plus its lift would exceed the frame height, the pitch is tightened to the ink
    // height + 2*visual and the unpaged height is measured again. The per-page arrays keep the
    // earlier pitch.
    if (card && currentHeight + overlap > pip09FrameHeight) {
      measuredPitch = Mathf.Ceil(prototype.height + 2f * visual);
      inkHeight = firstLine.top - lastMaxLine.bottom
        + measuredPitch * Mathf.Max(0, wrapped.lines.Length - 1);
      currentHeight = Mathf.Ceil(Mathf.Max(
        (touch ? 88 : 72) * visual, bodyTop + inkHeight + tail * visual));
    }
    float textY = pip09Touch && card ? 46f * visual : bodyTop;
    // Centres the ink between textY and the bottom less 13*visual. For textY 46, height 121,
    // visual 1 and ink 40: (46 + 121 - 13 - 40) / 2 = 57.
    float centredTextY = Mathf.Round(
      (textY + currentHeight - 13f * visual - inkHeight) * 0.5f);
    if (pages > 1) {
      for (int page = 0; page < pages; page++) {
        pageTextY[page] = Mathf.Round(
          (textY + currentHeight - 13f * visual - pageInkHeights[page])
            * 0.5f);
      }
    }
    string wrappedText = wrapped.text ?? "";
    // For every visible character count from 0 to the full length, the table stores the prefix
    // text, its rows, and each row's extra height over a plain "Hg" line, rounded and never
    // negative. Row measurements are cached by exact text, so a row shared by many prefixes is
    // measured once.
    string[] prefixes = new string[wrappedText.Length + 1];
    string[][] prefixLines = new string[prefixes.Length][];
    float[][] prefixExtra = new float[prefixes.Length][];
    float nativeBase = pip09BodyStyle.CalcSize(new GUIContent("Hg")).y;
    Dictionary<string, float> extraByRow =
      new Dictionary<string, float>(StringComparer.Ordinal);
    for (int index = 0; index < prefixes.Length; index++) {
      prefixes[index] = ChatText09.Prefix(wrappedText, index);
      prefixLines[index] = prefixes[index].Split('\n');
      prefixExtra[index] = new float[prefixLines[index].Length];
      for (int row = 0; row < prefixLines[index].Length; row++) {
        string rowText = prefixLines[index][row];
        float extra;
        if (!extraByRow.TryGetValue(rowText, out extra)) {
          extra = Mathf.Round(Mathf.Max(0f,
            pip09BodyStyle.CalcSize(new GUIContent(rowText)).y
              - nativeBase));
          extraByRow.Add(rowText, extra);
        }
        prefixExtra[index][row] = extra;
      }
    }
    return new PipSpeechLayout09 {
      width = width, height = currentHeight, pad = pad,
      header = header,
      gap = centredTextY - headerY - header, lineHeight = measuredPitch,
      tail = Mathf.Max(7f, Mathf.Round(8f * visual)),
      badgeWidth = 0,
      textX = txt, textY = centredTextY,
      nameX = txt,
      headerY = headerY,
      portrait = pportrait,
      lift = overlap,
      overhang = card
        ? 0
        : Mathf.Round((touch ? 64 : 44) * visual),
      vectorScale = visual, card = card,
      inkHeight = inkHeight,
      nameInkHeight = senderInk.height,
      nameInkWidth = Mathf.Min(col, Mathf.Ceil(
        pip09HeaderStyle.CalcSize(new GUIContent(sender)).x + leading)),
      nameWidth = col,
      bodyOffset = firstLine.top - firstLine.ascent,
      nameOffset = senderInk.top - senderInk.ascent,
      horizontalInset = leading,
      nativeBaseHeight = nativeBase,
      prefixExtraHeight = prefixExtra,
      windowRows = window,
      pageCount = pages,
      pageInkHeights = pageInkHeights,
      pageBodyOffsets = pageOffsets,
      pageTextYs = pageTextY,
      lines = wrapped.lines,
      prefixes = prefixes,
      prefixLines = prefixLines,
      clipped = wrapped.clipped, sender = sender
    };
  }
  /// <summary>
  /// Returns the smallest rectangle containing both inputs.
  /// </summary>
  private static Rect PipUnion10(Rect a, Rect b) {
    return UnityEngine.Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
      Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
  }
  /// <summary>
  /// Containment test with a 0.01 tolerance, so rounding noise at the frame edge does not reject a
  /// pose.
  /// </summary>
  private static bool PipFits10(Rect a, Rect safe) {
    return a.x >= safe.x - 0.01f && a.y >= safe.y - 0.01f
      && a.xMax <= safe.xMax + 0.01f && a.yMax <= safe.yMax + 0.01f;
  }

  /// <summary>
  /// Cards put the portrait inside the right edge (2 units in); other layouts hang it off the left
  /// by overhang. In both cases it is raised by lift above the body top.
  /// </summary>
  private static Rect PipPortraitRect11(PipSpeechLayout09 layout,
                                        Rect body) {
    return new Rect(
      layout.card ? body.xMax - layout.portrait - 2f
                  : body.x - layout.overhang,
      body.y - layout.lift, layout.portrait, layout.portrait);
  }

  /// <summary>
  /// Packs ten HUD states into separate bits (1 through 512), so any change in one of them gives a
  /// different value.
  /// </summary>
  private int PipObstacleContext11() {
    return (EmailProtectionCovered08 ? 1 : 0)
      | (SocialInviteNoticeVisible07 ? 2 : 0)
      | (NoticeCine10 ? 4 : 0)
      | (NoticeUrgent10 ? 8 : 0)
      | (MinimalHud ? 16 : 0)
      | (Onboarding.Active ? 32 : 0)
      | (Onboarding.Folded ? 64 : 0)
      | (Onboarding.Finished ? 128 : 0)
      | (TouchControls.PanelOpen ? 256 : 0)
      | (TouchControls.HideWorldButtons ? 512 : 0);
  }

  /// <summary>
  /// Starts a new obstacle set and records the frame, frame count, DPI, HUD-state bits and touch
  /// mode it was captured under. The pixel ratio is fixed at 1 outside touch mode.
  /// </summary>
  private void BeginPipObstacles11(Rect frame) {
    pip11Obstacles.Clear();
    pip11ObstacleFrame = frame;
    pip11ObstacleBorn = Time.frameCount;
    pip11ObstacleDpi = Screen.dpi;
    pip11ObstacleContext = PipObstacleContext11();
    pip11ObstacleTouch = TouchControls.Active;
    pip11ObstacleRatio = pip11ObstacleTouch
      ? PauseDisplayMetrics.PixelRatio : 1f;
  }

  /// <summary>
  /// Empty rectangles are ignored. Past 32 entries on touch or 12 otherwise, further rectangles are
  /// dropped, so the order of calls below decides which ones count.
  /// </summary>
  private void AddPipObstacle11(Rect pixels) {
    if (pixels.width > 0f && pixels.height > 0f) {
      int capacity = pip11ObstacleTouch ? 32 : 12;
      if (pip11Obstacles.Count < capacity) {
        pip11Obstacles.Add(pixels);
      }
    }
  }

  private void CachePipHudObstacles11() {
    // IMGUI calls OnGUI for layout and input events too; rebuilding only on Repaint keeps the set
    // matching what is drawn.
    if (Event.current.type != EventType.Repaint) {
      return;
    }
    BeginPipObstacles11(SafeFrame.Frame);
    AddPipObstacle11(MobileContractsDrawerPixels29);
    AddPipObstacle11(NoticeFrameRelative10(new Rect(
      regionHudRect.x * regionHudScale,
      regionHudRect.y * regionHudScale,
      regionHudRect.width * regionHudScale,
      regionHudRect.height * regionHudScale)));
    if (TouchControls.Active) {
      if (Show12(HudPart12.VitalsSkills)) {
        AddPipObstacle11(NoticeFrameRelative10(
          streamTotemHealthRectPixels));
        AddPipObstacle11(NoticeFrameRelative10(
          streamTotemEnergyRectPixels));
      }
      Rect safe = SafeFrame.Frame;
      // Touch controls are laid out on a 720-high reference and scaled to the safe height. With
      // height 1080, visual = 1.5, and a button with r 40 gives side (40 + 14) * 1.5 = 81, a
      // 162x162 square.
      float visual = safe.height / 720f;
      foreach (TouchControls.Btn button in TouchControls.Buttons) {
        if (!TouchControls.Visible(button)) {
          continue;
        }
        float logical = button.r + 14f;
        float side = logical * visual;
        Vector2 c = safe.position + button.c * visual;
        AddPipObstacle11(new Rect(c.x - side, c.y - side,
                                  side * 2f, side * 2f));
      }
      if (!TouchControls.PanelOpen && !TouchControls.HideWorldButtons) {
        Vector2 origin = TouchControls.StickOn
          ? TouchControls.StickOrigin : TouchControls.StickHome;
        float logicalTarget = TouchControls.StickR + 11f;
        float target = logicalTarget * visual;
        Vector2 t = safe.position + origin * visual;
        AddPipObstacle11(new Rect(t.x - target, t.y - target,
                                  target * 2f, target * 2f));
        if (TouchControls.StickOn) {
          // The knob offset is clamped to the stick radius, as drawn. Its square is extended by
          // 3*visual downward.
          Vector2 delta = TouchControls.StickKnob - origin;
          if (delta.magnitude > TouchControls.StickR) {
            delta = delta.normalized * TouchControls.StickR;
          }
          t = safe.position
            + (origin + delta) * visual;
          float knob = TouchControls.StickR * 0.48f * visual;
          AddPipObstacle11(new Rect(t.x - knob, t.y - knob,
            knob * 2f, knob * 2f + 3f * visual));
        }
      }
    }
    bool ordinaryOnboarding = Onboarding.Active && !Onboarding.Finished
      && Player.I && !Player.I.dead && !Game.Traveling
      && !QaClean
      && !NpcModalVisible
      && !invOpen && !mapOpen && !Game.Paused;
    if (ordinaryOnboarding && (Onboarding.Current != null
        || Onboarding.AwaitChest)) {
      AddPipObstacle11(NoticeFrameRelative10(
        regionHudOnboardingRectPixels));
    }

    // The notice protection area is added only when it does not overlap the chat panel, which is
    // always added next.
    if (noticeProtect10.height > 0f
        && !(chat09Panel.height > 0f
          && chat09Panel.Overlaps(noticeProtect10))) {
      AddPipObstacle11(noticeProtect10);
    }
    AddPipObstacle11(chat09Panel);
    foreach (Rect guarded in noticeTooltips10) {
      AddPipObstacle11(guarded);
    }
  }

  /// <summary>
  /// With obstacles turned off, every pose passes. Otherwise each obstacle is grown by margin on
  /// all sides, and the pose fails if either the body or the portrait touches it.
  /// </summary>
  private bool PipCaptionFree11(PipSpeechPose10 pose, float margin) {
    if (!pip11UseObstacles) {
      return true;
    }
    for (int index = 0; index < pip11Obstacles.Count; index++) {
      Rect raw = pip11Obstacles[index];
      Rect ring = new Rect(raw.x - margin, raw.y - margin,
        raw.width + margin * 2f, raw.height + margin * 2f);
      if (pose.body.Overlaps(ring) || pose.portrait.Overlaps(ring)) {
        return false;
      }
    }
    return true;
  }

  // A bounded deterministic search, not an optimizer. It translates the
  // same measured limited vector result and never changes the pre-wrapped
  // line contents or pagination.
  private bool TryPipHudFallback11(PipSpeechLayout09 layout,
                                   Vector2 anchor, Rect safe,
                                   PipSpeechVector10 vector,
                                   out PipSpeechPose10 pose,
                                   out string placement) {
    pose = new PipSpeechPose10();
    placement = null;
    if (!pip11UseObstacles || layout == null
        || layout.height + layout.lift > safe.height) {
      return false;
    }
    // Margin is 6 times the touch scale, or at least 6 and at least 6*vectorScale off touch.
    // TryPipPose10 uses the same rule.
    float margin = pip09Touch
      ? 6f * pip09Scale
      : Mathf.Max(6f, 6f * layout.vectorScale);
    // Attempt -1 tries once with x centred on the anchor. Each obstacle then gives two x
    // positions: just right of it, allowing for overhang, and just left of it. Each x starts at
    // the anchor-centred y and then at the top of the frame. That is (1 + 2N) * 2 starts for N
    // obstacles.
    for (int attempt = -1;
         attempt < pip11Obstacles.Count; attempt++) {
      for (int side = 0; side < (attempt < 0 ? 1 : 2); side++) {
        for (int start = 0; start < 2; start++) {
          float x = attempt < 0
            ? anchor.x - (layout.width - layout.overhang) * 0.5f
            : (side == 0
               ? pip11Obstacles[attempt].xMax + margin
                 + layout.overhang
               : pip11Obstacles[attempt].x - margin - layout.width);
          x = Mathf.Clamp(Mathf.Round(x), safe.x + layout.overhang,
            safe.xMax - layout.width);
          float candidateY = start == 0
            ? Mathf.Clamp(Mathf.Round(anchor.y - layout.height * 0.5f),
                safe.y + layout.lift, safe.yMax - layout.height)
            : safe.y + layout.lift;
          // From each start, candidateY moves downward past blocking obstacles, at most N + 1
          // times, and stops once the body would leave the frame.
          for (int attempts = 0; attempts <= pip11Obstacles.Count;
               attempts++) {
            if (candidateY + layout.height > safe.yMax) {
              break;
            }
            Rect b = new Rect(x, Mathf.Ceil(candidateY),
              layout.width, layout.height);
            // The tail side comes from where the body ends up: right, then left, then below,
            // otherwise above the anchor.
            string mount = b.x > anchor.x ? "right"
              : b.xMax < anchor.x ? "left"
              : b.y > anchor.y ? "below" : "above";
            PipSpeechPose10 proposed = new PipSpeechPose10 {
              body = b, portrait = PipPortraitRect11(layout, b)
            };
            // The cheap body and portrait check runs first. The full pose with its tail is built
            // only for candidates that pass it, and must also fit the frame.
            if (!b.Contains(anchor) && !proposed.portrait.Contains(anchor)
                && PipCaptionFree11(proposed, margin)) {
              proposed = PipPose10(layout, b, anchor, safe, mount, vector);
              if (PipFits10(proposed.bounds, safe)) {
                pose = proposed;
                placement = mount;
                return true;
              }
            }
            float skippedTo = candidateY;
            foreach (Rect obstacle in pip11Obstacles) {
              Rect raw = new Rect(obstacle.x - margin, obstacle.y - margin,
                obstacle.width + margin * 2f, obstacle.height + margin * 2f);
              bool body = proposed.body.Overlaps(raw);
              bool portrait = proposed.portrait.Overlaps(raw);
              if (body || portrait) {
                // Jumps below each overlapping grown obstacle. Lift is added so the raised
                // portrait clears it too, except on touch when only the body overlapped. If
                // nothing moves the candidate down, this start is abandoned.
                skippedTo = Mathf.Max(skippedTo, obstacle.yMax + margin
                  + ((pip09Touch && !portrait ? 0f : layout.lift)));
              }
            }
            if (skippedTo <= candidateY) {
              break;
            }
            candidateY = Mathf.Ceil(skippedTo);
          }
        }
      }
    }
    return false;
  }

  private PipSpeechPose10 PipPose10(PipSpeechLayout09 layout,
                                    Rect body, Vector2 anchor, Rect safe,
                                    string placement,
                                    PipSpeechVector10 vector) {
    PipSpeechPose10 result = new PipSpeechPose10 {
      body = body, portrait = PipPortraitRect11(layout, body)
    };
    bool side = placement == "left" || placement == "right";
    bool below = placement == "below";
    // Tail length is max(10, round(22*scale)): 22 at scale 1, 10 at scale 0.4. For side
    // placements, the 8-unit gap beside the anchor is used instead.
    float tip = Mathf.Max(6f, Mathf.Round(8f * layout.vectorScale));
    float tailLength = Mathf.Max(10f,
      Mathf.Round(22f * pip09Scale));
    // The space between the anchor gap and the facing body edge (with a 1-unit overlap into the
    // body) limits how long the drawn tail can be, with a minimum of 2.
    float availableTail = side
      ? Mathf.Max(2f, placement == "right"
        ? body.x + 1f - (anchor.x + 8f)
        : anchor.x - 8f - (body.xMax - 1f))
      : Mathf.Max(2f, below
        ? body.y + 1f - (anchor.y + tailLength)
        : anchor.y - tailLength - (body.yMax - 1f));
    // A first geometry with draw offset 0 gives the position of the tail tip within the shape,
    // which the clamping below depends on.
    PipSpeechVector10.Raster first = vector.Geometry("tail",
      tip * 2f, availableTail, 1f, 0f);
    if (!side) {
      // The tail's base is kept at least tip + 9*vectorScale from the body corners, so it does not
      // start on a rounded edge.
      float anchorX = Mathf.Clamp(anchor.x,
        body.x + tip + 9f * layout.vectorScale,
        body.xMax - tip - 9f * layout.vectorScale);
      float tailW = tip * 2f;
      // The tail's drawn origin is clamped so the whole tail shape stays within the frame
      // horizontally.
      float tailOriginX = Mathf.Clamp(Mathf.Round(anchor.x),
        safe.x + first.tip.x, safe.xMax - (tailW - first.tip.x));
      float tailDrawX = Mathf.Round(tailOriginX - (anchorX - tip
        + first.tip.x));
      result.tail = vector.Geometry("tail", tailW, availableTail,
        1f, tailDrawX);
      result.tailOrigin = new Vector2(anchorX - tip
        + Mathf.Min(0f, tailDrawX), below ? anchor.y + tailLength
        : body.yMax - 1f);
      // Tails below the anchor are drawn mirrored, with the origin at anchor.y + tailLength
      // instead of at the body bottom.
      result.mirror = below;
      result.tip = new Vector2(result.tailOrigin.x + result.tail.tip.x,
        below ? result.tailOrigin.y : result.tailOrigin.y
          + result.tail.tip.y);
      result.tailBounds = new Rect(result.tailOrigin.x,
        result.tailOrigin.y, result.tail.width, result.tail.height);
    } else {
      bool right = placement == "right";
      float anchorY = Mathf.Clamp(anchor.y,
        body.y + tip + 9f * layout.vectorScale,
        body.yMax - tip - 9f * layout.vectorScale);
      float tailLogical = tip * 2f;
      float tailOriginY = Mathf.Clamp(Mathf.Round(anchor.y),
        safe.y + tailLogical, safe.yMax - tailLogical);
      float tailDrawY = Mathf.Round(right
        ? tailOriginY - (anchorY - tip + first.tip.x)
        : anchorY + tip - first.tip.x - tailOriginY);
      result.tail = vector.Geometry("tail", tailLogical,
        availableTail, 1f, tailDrawY);
      // Side tails are drawn rotated, so width and height are swapped in the tail bounds below.
      result.turns = right ? 1 : 3;
      float originX = Mathf.Round(anchor.x + (right ? 8 : -8));
      result.tailOrigin = new Vector2(right ? originX : body.xMax - 1f,
        right ? anchorY - tip + Mathf.Min(0f, tailDrawY)
          : anchorY - result.tail.width + tip - Mathf.Min(0f, tailDrawY));
      result.tip = new Vector2(
        right ? originX : result.tailOrigin.x + result.tail.height,
        right ? result.tailOrigin.y + result.tail.tip.x
          : result.tailOrigin.y + result.tail.width - result.tail.tip.x);
      result.tailBounds = new Rect(result.tailOrigin.x,
        result.tailOrigin.y, result.tail.height, result.tail.width);
    }
    // The final bounds cover the body, portrait and tail; callers test these against the frame.
    result.bounds = PipUnion10(PipUnion10(body, result.portrait),
      result.tailBounds);
    return result;
  }

  private bool TryPipPose10(PipSpeechLayout09 layout,
                            Vector2 anchor, Rect safe, string placement,
                            PipSpeechVector10 vector,
                            out PipSpeechPose10 pose) {
    pose = new PipSpeechPose10();
    if (layout == null || layout.width <= 0f
        || layout.height + layout.lift > safe.height) {
      return false;
    }
    Rect b;
    // Fixed placement: the body is set at a set distance from the anchor on the requested side,
    // using the anchor gap plus layout.tail, and clamped along the other axis. Example for above
    // with scale 1, anchor.y 300, tail 8 and height 100: edge 278, body y = 278 - 8 - 100 = 170.
    if (placement == "left" || placement == "right") {
      float edge = Mathf.Round(anchor.x
        + (placement == "right" ? 8 : -8));
      b = new Rect(
        placement == "right"
          ? edge + layout.tail
          : edge - layout.tail - layout.width,
        Mathf.Clamp(Mathf.Round(
          anchor.y - layout.height * 0.5f),
          safe.y + layout.lift,
          safe.yMax - layout.height),
        layout.width, layout.height);
    } else {
      float tailLength = Mathf.Max(10f,
        Mathf.Round(22f * pip09Scale));
      float edge = Mathf.Round(anchor.y
        + (placement == "below" ? tailLength
                                : -tailLength));
      b = new Rect(
        Mathf.Clamp(Mathf.Round(anchor.x
          - (layout.width - layout.overhang) * 0.5f),
          safe.x + layout.overhang,
          safe.xMax - layout.width),
        placement == "below"
          ? edge + layout.tail
          : edge - layout.tail - layout.height,
        layout.width, layout.height);
    }
    float margin = pip09Touch
      ? 6f * pip09Scale
      : Mathf.Max(6f, 6f * layout.vectorScale);
    // Obstacles are checked on the bare body and portrait before the tail is built, then again on
    // the finished pose, which must also fit the frame and not cover the anchor.
    if (!PipCaptionFree11(new PipSpeechPose10 {
      body = b, portrait = PipPortraitRect11(layout, b)
    }, margin)) {
      return false;
    }
    pose = PipPose10(layout, b, anchor, safe, placement, vector);
    return PipFits10(pose.bounds, safe)
      && !pose.body.Contains(anchor)
      && !pose.portrait.Contains(anchor)
      && PipCaptionFree11(pose, margin);
  }
}
}
