/*
 * Builds the relic panel's layout by converting the safe frame from pixels into logical units,
 * choosing a compact or wide mode, and centring a card in it. The card is then divided into a
 * header, a close button, a row of equal tabs, a footer, and a detail area holding an icon, four
 * text cells and two action buttons. The two modes differ only in how the detail area is split.
 * All rects are measured from the safe frame's origin in logical units: the frame's own x and y
 * are checked for being finite but are never added. Bad input or too little room gives a default
 * result with Valid false.
 */
using UnityEngine;

namespace Jalsafen {

/// <summary>
/// Panel-local geometry for the relic panel, computed from the safe-frame
/// rectangle and the current pixel ratio.
/// </summary>
public struct RelicPanelLayout28 {
  public bool Valid;
  public bool Compact;
  public float PixelRatio;
  public Rect Card;
  public Rect Header;
  public Rect Close;
  public Rect Detail;
  public Rect Icon;
  public Rect Name;
  public Rect Meta;
  public Rect Passive;
  public Rect Skill;
  public Rect Unequip;
  public Rect Select;
  public Rect Footer;
  public Rect[] Tabs;

  /// <summary>
  /// Size of every button, tab and header row, in logical units (the 44×44 minimum).
  /// </summary>
  const float Target = 44f;
  const float Padding = 8f;
  const float Gap = 4f;

  static bool Finite(float value) {
    return !float.IsNaN(value) && !float.IsInfinity(value);
  }

  /// <summary>
  /// Fits the panel into the safe frame for one to eight relic tabs. Returns an
  /// invalid layout when the frame is too small for 44×44 buttons.
  /// </summary>
  public static RelicPanelLayout28 Calculate(Rect safeFramePixels, float pixelRatio,
      int relicCount, bool touch) {
    // Tabs starts as an empty array, so an invalid result never has null Tabs.
    var result = new RelicPanelLayout28 { Tabs = System.Array.Empty<Rect>() };
    if (!Finite(safeFramePixels.x) || !Finite(safeFramePixels.y) ||
        !Finite(safeFramePixels.width) || !Finite(safeFramePixels.height) ||
        !Finite(pixelRatio) || pixelRatio <= 0f || safeFramePixels.width <= 0f ||
        safeFramePixels.height <= 0f || relicCount < 1 || relicCount > 8)
      return result;

    // Example: a 1920-pixel-wide frame at ratio 2 gives safe = 960.
    float safe = safeFramePixels.width / pixelRatio;
    float safeHeight = safeFramePixels.height / pixelRatio;
    if (!Finite(safe) || !Finite(safeHeight)) return result;
    // With the 960 example the layout is compact even without touch, because 960 < 1000.
    bool compact = touch || safe < 1000f || safeHeight < 420f;
    float outer = compact ? Padding : Padding + 4f;
    float maxW = Mathf.Min(compact ? 760f : 960f, safe - outer * 2f);
    // For 8 tabs the row needs 8·44 + 7·4 + 16 = 396 units. For 7 or fewer tabs the 360 floor
    // applies (7 tabs would need 348).
    float required = Mathf.Max(360f,
      Target * relicCount + Gap * (relicCount - 1) + Padding * 2f);
    float maxH = safeHeight - outer * 2f;
    float required2 = compact ? 240f : 320f;
    // Example: compact with safe = 370 gives maxW = min(760, 354) = 354, which is below 360, so
    // the result is invalid.
    if (maxW < required || maxH < required2) return result;

    // Example: compact with safeHeight 540 gives 540·0.78 = 421.2, clamped to 320, then min(524,
    // 320) = 320.
    float h = Mathf.Min(maxH, compact
      ? Mathf.Clamp(safeHeight * 0.78f, 240f, 320f)
      : Mathf.Clamp(safeHeight * 0.6f, 320f, 360f));
    // The card always takes the full maxW and is centred both ways.
    var card = new Rect((safe - maxW) * 0.5f, (safeHeight - h) * 0.5f, maxW, h);
    float x0 = card.x + Padding, x1 = card.xMax - Padding;
    float y0 = card.y + Padding, iw = card.width - Padding * 2f;

    result.Valid = true;
    result.Compact = compact;
    result.PixelRatio = pixelRatio;
    result.Card = card;
    // The header leaves a 48-unit column at the left and 48 at the right, the latter holding the
    // close button plus its gap.
    result.Header = new Rect(x0 + Target + Gap, y0, iw - 48f - Target - Gap, Target);
    result.Close = new Rect(x1 - Target, y0, Target, Target);
    float tabsY = y0 + Target + Gap;
    // Example: iw = 744 with 4 tabs gives (744 − 12) / 4 = 183 units per tab.
    float tabW = (iw - (Gap * (relicCount - 1))) / relicCount;
    result.Tabs = new Rect[relicCount];
    for (int i = 0; i < relicCount; i++)
      result.Tabs[i] = new Rect(x0 + i * (tabW + Gap), tabsY, tabW, Target);
    result.Footer = new Rect(x0, card.yMax - Padding - 28f, iw, 28f);
    float detailTop = tabsY + Target + Gap;

    if (compact) {
      float actionsY = result.Footer.y - Gap - Target;
      float cw = (iw - Gap) * 0.5f;
      result.Unequip = new Rect(x0, actionsY, cw, Target);
      result.Select = new Rect(x0 + cw + Gap, actionsY, cw, Target);
      // With h = 320, detailTop is card.y + 104 and actionsY is card.yMax − 84, so the detail area
      // is 128 tall and the icon is clamped to 96.
      result.Detail = new Rect(x0, detailTop, iw, actionsY - Gap - detailTop);
      float detailH = result.Detail.height;
      float iconSize = Mathf.Clamp(detailH - Padding, 48f, 96f);
      result.Icon = new Rect(x0, detailTop + (detailH - iconSize) * 0.5f,
          iconSize, iconSize);
      float textX = result.Icon.xMax + Padding;
      float textW = x1 - textX;
      float textH = Mathf.Min(detailH, 56f);
      float textY = detailTop + (detailH - textH) * 0.5f;
      // The text area becomes two columns 12 apart, each with two rows of half of textH.
      float textCw = (textW - 12f) * 0.5f;
      float rowH = textH * 0.5f;
      result.Name = new Rect(textX, textY, textCw, rowH);
      result.Meta = new Rect(textX, textY + rowH, textCw, rowH);
      result.Passive = new Rect(textX + textCw + 12f, textY, textCw, rowH);
      result.Skill = new Rect(textX + textCw + 12f, textY + rowH, textCw, rowH);
    } else {
      // With h = 360, detailH = 216. The icon is then min(144, 192) = 144.
      float detailH = result.Footer.y - Gap - detailTop;
      float sideW = 212f;
      float actionH = 64f;
      // The button column is 212 wide and sits 12 in from the right edge. Detail stops 16 short of
      // it.
      float sideX = x1 - sideW - 12f;
      result.Detail = new Rect(x0, detailTop, sideX - x0 - 16f, detailH);
      // Centres two 64-tall buttons separated by 8 (136 in total). The formula subtracts 128 + 8.
      float stackTop = detailTop + (detailH - actionH * 2f - Gap * 2f) * 0.5f;
      result.Unequip = new Rect(sideX, stackTop, sideW, actionH);
      result.Select = new Rect(sideX, stackTop + actionH + Gap * 2f, sideW, actionH);
      float iconSize = Mathf.Min(144f, detailH - Padding * 3f);
      result.Icon = new Rect(x0 + 12f, detailTop + (detailH - iconSize) * 0.5f,
          iconSize, iconSize);
      float textX = result.Icon.xMax + 16f;
      float textW = result.Detail.xMax - textX - 12f;
      // The text stack is 32 + 24 + 48 + 48 plus three 4-unit gaps, 164 in total. Subtracting 168
      // and adding 2 centres it: (detailH − 164) / 2.
      float textY = detailTop + (detailH - 168f) * 0.5f + 2f;
      result.Name = new Rect(textX, textY, textW, 32f);
      result.Meta = new Rect(textX, result.Name.yMax + 4f, textW, 24f);
      result.Passive = new Rect(textX, result.Meta.yMax + 4f, textW, 48f);
      result.Skill = new Rect(textX, result.Passive.yMax + 4f, textW, 48f);
    }
    return result;
  }
}
}
