/*
 * Draws the desktop inventory screen: a right-hand panel with a bag or stash grid, a detail card
 * for the selected item, and a footer of view tabs and hints. A property also decides whether the
 * touch layout applies. The methods are immediate-mode GUI, so layout, drawing and input handling
 * happen together on each call. They share Hud fields: invStashTab and invBagPage choose what the
 * grid shows, and invSel feeds the card. The footer hint reads hoverItem, which the grids and card
 * write. sellArmed, invSellArm and their timestamps hold the state for two-step selling.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
  public partial class Hud
  {
    /// <summary>
    /// Draws the header row (title, fill count, page tabs, SELL and SORT), then a rule, then either
    /// hands off to the stash grid or draws one 30-slot bag page and handles input on the hovered
    /// slot.
    /// </summary>
    void UxInvDeskRight(Player p, Rect s, Rect P, Event e, bool stashHere, bool stashDeposit,
      float viewAlpha, Color baseColor)
    {
      float ruleHair = UxDesk3Parts.Texel(1.5f, 2f), tabHair = UxDesk3Parts.Texel(1.25f, 1f);
      const float titleScale = 1.75f;
      // The header strip is 44 high, sits 88 below the top of P, and is inset 16 on each side of
      // s.
      Rect zone = new Rect(s.x + 16f, P.y + 88f, s.width - 32f, 44f);
      List<Item> bag = invStashTab ? p.inv.stash : p.inv.bag;
      // The stash count is measured against 40, which matches the 40 slots of the stash grid. The
      // count turns Danger once it reaches capacity.
      int capacity = invStashTab ? 40 : Inventory.BagSize;
      // GemTitle returns the x where the title ends; the count is placed 10 after it.
      float leftX = UxDesk3Parts.GemTitle(
        new Rect(zone.x, zone.y, 220f, zone.height),
        invStashTab ? "STASH" : "BACKPACK", 2.25f, TextAnchor.MiddleLeft,
        ruleHair);
      string count = bag.Count + " / " + capacity;
      // The measured width is rounded up and padded by 2 so the count text is not clipped; the
      // page tabs start 14 after it.
      float countWidth = Mathf.Ceil(UxFont.Width(count, 17, true)) + 2f;
      UxFont.Text(new Rect(leftX + 10f, zone.y, countWidth, zone.height), Loc.Raw(count),
        17, bag.Count >= capacity ? UxTokens.Danger : UxTokens.Muted,
        TextAnchor.MiddleLeft, true, 14);
      float ox = leftX + 10f + countWidth + 14f;
      // Ceiling division by 30 slots per page, with a floor of 4 pages for VIP and 1 otherwise.
      // For example, 61 items without VIP gives (61+29)/30 = 3, and an empty bag gives 0, raised
      // to 1.
      int bagPages = invStashTab ? 1
        : Mathf.Max(Entitlements.Vip ? 4 : 1, (p.inv.bag.Count + 30 - 1) / 30);
      // Forcing page 0 here, and clamping below, keeps invBagPage*30 pointing at a page that is
      // actually drawn after the bag shrinks or the tab changes.
      if (invStashTab || bagPages <= 1) invBagPage = 0;
      else
      {
        invBagPage = Mathf.Clamp(invBagPage, 0, bagPages - 1);
        // There can be no more tabs than UxInvDeskRoman has labels. Each tab is 40 wide on a 46
        // pitch.
        for (int t = 0; t < bagPages && t < UxInvDeskRoman.Length; t++)
        {
          Rect r = UxDraw.Snap(new Rect(ox + t * 46f, zone.center.y - 18f, 40f, 36f));
          // Without VIP, every page after the first is drawn locked but can still be clicked. The
          // grid then shows locked frames only for that page's empty slots.
          bool locked = t > 0 && !Entitlements.Vip;
          UxInventoryParts.PageTab(r, Loc.Raw(UxInvDeskRoman[t]), invBagPage == t, locked,
            UxInvState(r, true), UxVipDeskParts.DisplayPx(titleScale));
          if (invBagPage != t && UxInvClick(r))
          {
            invBagPage = t;
            Sfx.Play("ui", 0.4f, 0.08f);
          }
        }
        // ox becomes the left limit that the right-aligned buttons must not cross.
        ox += Mathf.Min(bagPages, UxInvDeskRoman.Length) * 46f + 4f;
      }
      bool canSell = !invStashTab && p.inv.bag.Count > 0;
      bool canSort = bag.Count > 1;
      if (!invStashTab) LoadSellPrefs();
      float sellWidth = canSell
        ? Mathf.Max(76f, Mathf.Ceil(UxVipDeskParts.DisplayWidth("SELL", titleScale) + 24f))
        : 0f;
      float sortWidth = canSort
        ? Mathf.Max(76f, Mathf.Ceil(UxVipDeskParts.DisplayWidth("SORT", titleScale) + 24f))
        : 0f;
      // roomy tells whether both labelled buttons plus their 8 gap fit between ox and the right
      // edge. If not, each becomes a 40-wide icon button with a hover tooltip.
      bool roomy = zone.xMax - ((sellWidth + sortWidth) + (canSell && canSort ? 8f : 0f)) >= ox;
      // cursor walks leftwards: SELL takes the rightmost spot, and SORT goes 8 to its left.
      float cursor = zone.xMax;
      float pointHair = UxDesk3Parts.Texel(2f, 2f);
      if (canSell)
      {
        Rect rr = UxDraw.Snap(new Rect(cursor - (roomy ? sellWidth : 40f),
          zone.center.y - 20f, roomy ? sellWidth : 40f, 40f));
        if (roomy)
          UxVipDeskParts.Button(rr, "SELL", UxDraw.Kind.Secondary,
            UxInvState(rr, true), titleScale, null);
        else
          UxInventoryParts.IconButton(rr, "coin", UxInvState(rr, true), false,
            pointHair, true);
        if (!roomy && rr.Contains(mouse)) InvTip(new Vector2(rr.x - 60f, rr.yMax + 8f), "SELL");
        // Opening the sell panel resets its open timer, its armed timestamp and its pending
        // question.
        if (UxInvClick(rr))
        {
          sellOpen = true;
          sellOpenT = 0f;
          sellArmedAllAt = -9f;
          sellAsk = null;
          Sfx.Play("ui", 0.5f, 0.08f);
        }
        cursor = rr.x - 8f;
      }
      if (canSort)
      {
        Rect rr = UxDraw.Snap(new Rect(cursor - (roomy ? sortWidth : 40f),
          zone.center.y - 20f, roomy ? sortWidth : 40f, 40f));
        // SORT is skipped entirely, even at icon size, if it would overlap the page tabs.
        if (rr.x >= ox)
        {
          if (roomy)
            UxVipDeskParts.Button(rr, "SORT", UxDraw.Kind.Secondary,
              UxInvState(rr, true), titleScale, null);
          else
            UxInventoryParts.IconButton(rr, "sort", UxInvState(rr, true), false,
              pointHair, false);
          if (!roomy && rr.Contains(mouse)) InvTip(new Vector2(rr.x - 60f, rr.yMax + 8f), "SORT");
          if (UxInvClick(rr)) { SortItems(bag); Sfx.Play("ui", 0.5f, 0.08f); }
        }
      }
      UxDesk3Parts.LeadRule(s.x + UxSdSep, s.xMax - UxSdSep, P.y + 140f, tabHair);
      // The tint is applied before the early return, so the stash grid is also faded by viewAlpha.
      GUI.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * viewAlpha);
      if (invStashTab) { UxInvDeskStash(p, s, P, e); return; }
      // Six 90-wide slots on a 98 pitch span 6*98-8 = 580, so subtracting 290 centres the grid.
      float gx = Mathf.Round(s.center.x - 290f), gy = P.y + 156f;
      bool pageLocked = invBagPage > 0 && !Entitlements.Vip;
      Rect hovered = default;
      bool menu = false;
      for (int n = 0; n < 30; n++)
      {
        // idx is the index in the whole bag, e.g. page 2, slot 7 gives 2*30+7 = 67.
        int idx = invBagPage * 30 + n;
        Rect box = new Rect(gx + (n % 6) * 98f, gy + (n / 6) * 98f, 90f, 90f);
        Item it = idx < p.inv.bag.Count ? p.inv.bag[idx] : null;
        // On a locked page only the empty slots become locked frames; items stored there are still
        // drawn and still respond.
        if (pageLocked && it == null)
        {
          UxInventoryParts.SlotFrame(box, null, false, false, true);
          continue;
        }
        bool over = box.Contains(mouse);
        UxInvSlot(box, it, null, p, it != null && invSel == it, false,
          over && GameInput.UiPointerHeld, 0f);
        if (it == null) continue;
        // The NEW badge shows until the item is first hovered (seenItems.Add below). The phase
        // offset by idx keeps badges from bobbing in step, and Floor snaps the motion to whole
        // Hair steps.
        if (!seenItems.Contains(it))
        {
          float bob = Mathf.Floor(Mathf.Sin(Time.unscaledTime * 4f + idx) * 1.2f) * UxDraw.Hair;
          UxVipDeskParts.Display(new Rect(box.x, box.y + 3f + bob, box.width, 14f),
            "NEW", 1.5f, UxTokens.GoldHi, TextAnchor.MiddleCenter, true);
        }
        if (!over) continue;
        hoverItem = it;
        seenItems.Add(it);
        // Input is checked in priority order: Ctrl+left-click deposits when stashDeposit is set,
        // then a left tap, then a long tap, then a right-click. Each handled click calls e.Use so
        // nothing else reacts to it in the same event.
        if (e.type == EventType.MouseDown && e.button == 0 && stashDeposit && e.control)
        {
          // ToStash returning false means the stash refused the item, so the player is told it is
          // full.
          if (!p.inv.ToStash(it)) Log("Your stash is full.", Art.Hex("ff8a6a"));
          e.Use();
        }
        else if (LeftTap(e))
        {
          touchMenuItem = null;
          // A long tap also clears sellArmed so a half-started right-click sale does not carry
          // into the touch menu.
          if (InvPick(it)) EquipWithFeedback(p, it);
          e.Use();
        }
        else if (LongTap()) { touchMenuItem = it; touchMenuAt = box; sellArmed = null; }
        else if (e.type == EventType.MouseDown && e.button == 1)
        {
          // SellByHand gets a 1.5 s window, and the same 1.5 s is used below for the highlight, so
          // the red wash lasts exactly as long as the confirm chance.
          SellByHand(p, it, ref sellArmed, ref sellArmedAt, 1.5f);
          e.Use();
        }
        // Only the hovered slot gets this far, so the red wash and the prompt appear only while
        // the pointer is on the armed item.
        if (sellArmed == it && Time.unscaledTime - sellArmedAt <= 1.5f)
        {
          Color wash = UxTokens.Danger; wash.a = 0.25f;
          UxDraw.Fill(box, wash);
          UxDraw.ChamferOutline(box, UxTokens.Danger, UxDraw.Texel(2f));
          hovered = box;
          menu = true;
        }
      }
      // The prompt is centred under the armed slot and widened by 110 on each side.
      if (menu)
        UxFont.Text(new Rect(hovered.x - 110f, hovered.yMax + 1f, hovered.width + 220f, 18f),
          "Right-click again to sell", 14, UxTokens.Danger,
          TextAnchor.MiddleCenter, true, 13);
    }
    /// <summary>
    /// The stash grid has 8 columns and 5 rows (40 slots) of 68 on a 74 pitch; 8*74-6 = 586 wide,
    /// hence the 293 offset. It handles only left taps, which take the item back when InvPick
    /// allows it.
    /// </summary>
    void UxInvDeskStash(Player p, Rect s, Rect P, Event e)
    {
      float gx = Mathf.Round(s.center.x - 293f), gy = P.y + 156f;
      for (int n = 0; n < 40; n++)
      {
        Rect box = new Rect(gx + (n % 8) * 74f, gy + (n / 8) * 74f, 68f, 68f);
        Item it = n < p.inv.stash.Count ? p.inv.stash[n] : null;
        bool over = box.Contains(mouse);
        UxInvSlot(box, it, null, p, it != null && invSel == it, false,
          over && GameInput.UiPointerHeld, 0f);
        if (it == null) continue;
        if (over)
        {
          hoverItem = it;
          if (LeftTap(e))
          {
            if (InvPick(it)) TakeFromStash(p, it);
            e.Use();
          }
        }
      }
      // Help text just below the stash grid.
      UxFont.TextFirstFit(new Rect(s.x + 24f, gy + 370f + 6f, s.width - MobileTouch, 22f),
        UxInvDeskStashWords,
        15, UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
    }
    /// <summary>
    /// Draws the detail card for invSel. The card's look and its buttons depend on where the item
    /// is: equipped (in neither list), in the stash, or in the bag.
    /// </summary>
    void UxInvDeskCard(Player p, Rect c, bool stashDeposit)
    {
      Item it = invSel;
      c = UxDraw.Snap(c);
      UxDraw.Fill(c, UxTokens.Navy900);
      UxDraw.Frame(c, UxTokens.Steel, UxDraw.Hair);
      UxDraw.Brackets(c, UxDesk3Parts.Texel(1.25f, 2f));
      // With no selection, the card shows three outlined diamonds (Steel with a Navy900 centre)
      // and a prompt, then stops.
      if (it == null)
      {
        for (int i = 0; i < 3; i++)
        {
          Vector2 pt = new Vector2(c.center.x - 24f + i * VipGlyphSize07, c.center.y - 18f);
          UxInventoryParts.Diamond(pt, 6f, UxTokens.Steel);
          UxInventoryParts.Diamond(pt, 4f, UxTokens.Navy900);
        }
        UxFont.Text(new Rect(c.x, c.center.y, c.width, 24f),
          "Click an item to see it here", 17, UxTokens.Muted,
          TextAnchor.MiddleCenter, false, 13);
        return;
      }
      Color rc = it.Color; rc.a = 1f;
      UxDraw.Fill(new Rect(c.x + UxDraw.Hair * 2f, c.y + 10f, UxDraw.Texel(4f),
        c.height - 20f), rc);
      bool inBag = p.inv.bag.Contains(it), inStash = p.inv.stash.Contains(it);
      // Any item in neither the bag nor the stash is treated as equipped.
      bool eq = !inBag && !inStash;
      Rect iconBox = new Rect(c.x + 16f, c.y + 13f, 124f, 124f);
      UxInvSlot(iconBox, it, null, p, false, false, false, 0f);
      if (iconBox.Contains(mouse)) hoverItem = it;
      float tx = c.x + 156f, right = c.xMax - 204f, width = right - tx - 14f;
      // Tries the 2.25 display scale, then 1.75. If the name fits at neither, 0 selects a fallback
      // to 19 pt regular text.
      float titleScale = UxVipDeskParts.DisplayWidth(it.name, 2.25f) <= width ? 2.25f
        : UxVipDeskParts.DisplayWidth(it.name, 1.75f) <= width ? 1.75f : 0f;
      if (titleScale > 0f)
        UxVipDeskParts.Display(new Rect(tx, c.y + 10f, width, 24f), it.name,
          titleScale, rc, TextAnchor.MiddleLeft, true);
      else
        UxFont.Text(new Rect(tx, c.y + 10f, width, 24f), it.name, 19, rc,
          TextAnchor.MiddleLeft, true, 14);
      // For items usable by any class, the slot is named as it applies to the player's own class.
      string slot = Loot.SlotName(it.slot, it.anyClass ? p.cls : it.forClass);
      // cp is cleared when it is the card's own item, so an equipped item is never compared with
      // itself.
      Item cp = p.inv.Equipped(it.slot); if (cp == it) cp = null;
      string power = null; Color pc = UxTokens.Success;
      // Precedence: a wrong-class warning wins; equipped items get no label; otherwise the label
      // is an empty slot or a power change.
      if (!it.CanUse(p.cls)) { power = "WRONG CLASS"; pc = UxTokens.Danger; }
      else if (!eq)
      {
        if (cp == null) power = "EMPTY SLOT";
        else
        {
          float d = it.Score() - cp.Score();
          // The percentage is relative to the equipped item: scores of 120 against 100 give d = 20
          // and +20%. A zero or negative equipped score gives a fixed 100.
          int pct = Mathf.RoundToInt(cp.Score() > 0f ? d / cp.Score() * 100f : 100f);
          power = (pct >= 0 ? "+" : "") + pct + "% POWER"; pc = pct >= 0 ? UxTokens.Success : UxTokens.Danger;
        }
      }
      // The label width is capped at half the text column; the type line gets what is left minus
      // 6.
      float finewW = power != null
        ? Mathf.Min(width * 0.5f, Mathf.Ceil(UxFont.Width(Loc.T(power) ?? "", 15, true)) + 6f) : 0f;
      if (power != null)
        UxFont.Text(new Rect(tx + width - finewW, c.y + 38f, finewW, 22f), power, 15,
          pc, TextAnchor.MiddleRight, true, 13);
      string typeLine = Loc.T("Lv. ") + it.ilvl + "  ·  "
        + Loc.T(UxFormat.RarityItem(Loot.IsRelic(it) ? "Relic" : it.rarity.ToString(), slot));
      // The type line gets two versions: the full level, rarity and slot line, and the rarity and
      // slot alone.
      uxInvDeskType[0] = Loc.Raw(typeLine);
      uxInvDeskType[1] = UxFormat.RarityItem(Loot.IsRelic(it) ? "Relic" : it.rarity.ToString(), slot);
      UxFont.TextFirstFit(new Rect(tx, c.y + 38f, width - finewW - 6f, 22f),
        uxInvDeskType, 16, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
      UxDraw.HLine(tx, tx + width, c.y + 66f, UxTokens.Steel);
      var ss = new List<StatRoll>(it.stats);
      // Implicit stats come first; within each group, rolls are ordered by value times
      // Loot.Weight, highest first.
      ss.Sort((a, bb) => a.implicitStat == bb.implicitStat
        ? (bb.value * Loot.Weight(bb.stat)).CompareTo(a.value * Loot.Weight(a.stat))
        : a.implicitStat ? -1 : 1);
      // Three stat rows are shown, or two when a power line follows. When UxFont.MinUnits is above
      // zero there is one row fewer (at least one), and rows grow to the font's line height.
      int shown = it.power != Power.None ? 2 : 3;
      bool fineStats = UxFont.MinUnits > 0;
      if (fineStats) shown = Mathf.Max(1, shown - 1);
      float lineH = fineStats
        ? Mathf.Max(22f, Mathf.Ceil(UxFont.LineHeight(17, true))) : 22f;
      float sy = c.y + 72f;
      for (int i = 0; i < Mathf.Min(shown, ss.Count); i++)
      {
        StatRoll r = ss[i];
        UxInventoryParts.Diamond(new Vector2(tx + 5f, sy + lineH / 2f), 3f, UxTokens.Violet300);
        UxFont.Text(new Rect(tx + 16f, sy, 108f, lineH), StatShort(r.stat), 15,
          UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);
        UxFont.Text(new Rect(tx + 128f, sy, 70f, lineH), Loc.Raw(UxStatValue(r.stat, r.value, false)), 17,
          UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
        // it.Get takes only the stat, not the roll, so repeated rows for one stat would show the
        // same difference. Only the first such row gets a delta.
        bool dup = false;
        for (int j = 0; j < i; j++) if (ss[j].stat == r.stat) { dup = true; break; }
        if (cp != null && !eq && it.CanUse(p.cls) && !dup)
        {
          // Differences within ±0.04 are drawn Muted as no change.
          float dd = it.Get(r.stat) - cp.Get(r.stat);
          UxFont.Text(new Rect(tx + 200f, sy, Mathf.Max(0, width - 200f), lineH),
            Loc.Raw(UxStatValue(r.stat, dd, true)), 17,
            dd > 0.04f ? UxTokens.Success : dd < -0.04f ? UxTokens.Danger : UxTokens.Muted,
            TextAnchor.MiddleLeft, true, 13);
        }
        sy += lineH;
      }
      if (it.power != Power.None)
      {
        Loot.PowerDef pd = Loot.Def(it.power);
        Color pcolor = pd.color; pcolor.a = 1f;
        UxInventoryParts.Diamond(new Vector2(tx + 5f, sy + lineH / 2f), 5f, UxTokens.Navy900);
        UxInventoryParts.Diamond(new Vector2(tx + 5f, sy + lineH / 2f), 4f, pcolor);
        UxFont.Text(new Rect(tx + 16f, sy, width - 16f, lineH), pd.name, 16, rc,
          TextAnchor.MiddleLeft, true, 13);
        sy += lineH;
      }
      // Only hidden stat rows are counted. The note is drawn only if the rows so far end at or
      // above its line.
      int extra = ss.Count - Mathf.Min(shown, ss.Count);
      if (extra > 0 && sy <= c.yMax - 22f)
        UxFont.Text(new Rect(tx, c.yMax - 22f, width, 18f), "+" + extra + " MORE",
          14, UxTokens.Muted, TextAnchor.MiddleRight, true, 13);
      Rect primary = UxDraw.Snap(new Rect(right, c.y + 14f, 188f, 56f));
      // Equipped items offer only UNEQUIP, and stashed items only TAKE. Bag items get EQUIP
      // (disabled for other classes), SELL with a 3 s confirm, and STASH when deposits are
      // allowed.
      if (eq)
      {
        UxVipDeskParts.Button(primary, "UNEQUIP", UxDraw.Kind.Secondary, UxInvState(primary, true), 3f);
        if (UxInvClick(primary)) { Sfx.Play("ui", 0.6f, 0.08f); p.inv.Unequip(it.slot); }
        return;
      }
      if (inStash)
      {
        UxVipDeskParts.Button(primary, "TAKE", UxDraw.Kind.Primary, UxInvState(primary, true), 3f);
        if (UxInvClick(primary)) { Sfx.Play("ui", 0.6f, 0.08f); TakeFromStash(p, it); }
        return;
      }
      bool usable = it.CanUse(p.cls);
      UxVipDeskParts.Button(primary, "EQUIP", UxDraw.Kind.Primary, UxInvState(primary, usable), 3f);
      if (usable && UxInvClick(primary)) { Sfx.Play("ui", 0.6f, 0.08f); EquipWithFeedback(p, it); return; }
      // While invSellArm points at this item and is under 3 s old, the button reads CONFIRM;
      // SellByHand arms or completes the sale.
      bool armed = invSellArm == it && Time.unscaledTime - invSellArmAt < 3f;
      // With deposits allowed, SELL shrinks to 90 so STASH fits 98 to its right: 90 + 8 + 90 =
      // 188, the width of EQUIP.
      float secondaryWidth = stashDeposit ? 90f : 188f;
      Rect actionSecondary = UxDraw.Snap(new Rect(right, c.y + 80f, secondaryWidth, 44f));
      UxVipDeskParts.Button(actionSecondary, armed ? "CONFIRM" : "SELL " + p.inv.SalvageValue(it),
        armed ? UxDraw.Kind.Danger : UxDraw.Kind.Secondary, UxInvState(actionSecondary, true), 1.5f);
      if (UxInvClick(actionSecondary)) { Sfx.Play("ui", 0.5f, 0.08f); SellByHand(p, it, ref invSellArm, ref invSellArmAt, 3f); return; }
      if (stashDeposit)
      {
        Rect actionTertiary = UxDraw.Snap(new Rect(right + 98f, c.y + 80f, 90f, 44f));
        UxVipDeskParts.Button(actionTertiary, "STASH", UxDraw.Kind.Secondary,
          UxInvState(actionTertiary, true), 1.5f);
        if (UxInvClick(actionTertiary))
        {
          Sfx.Play("ui", 0.5f, 0.08f);
          if (!p.inv.ToStash(it)) Log("Your stash is full.", Art.Hex("ff8a6a"));
        }
      }
    }
    // The ADVENTURE / GEAR · STASH / STATS / WARDROBE band and instruction line.
    // Narrow screens use the short hint on a single line.
    void UxInvDeskFoot(Player p, Rect P, int view, bool stashHere)
    {
      // The band is 740 wide. tw3 = floor((740-24)/4) = 179, and the last tab takes what remains,
      // 740-3*187 = 179, so any rounding loss ends up there.
      float ty = P.y + 816f;
      float gap = 8f, tabH = 36f;
      float tx = P.x + MobileTrackDivider;
      float tw3 = Mathf.Floor((740f - gap * 3f) / 4f);
      bool tinyTabs = UxFont.MinUnits > 0;
      for (int i = 0; i < UxInvDeskTabs.Length; i++)
      {
        Rect rr = UxDraw.Snap(new Rect(tx + i * (tw3 + gap), ty, i == UxInvDeskTabs.Length - 1 ? 740f - 3f * (tw3 + gap) : tw3, tabH));
        // The stash tab (index 1) is disabled unless stashHere.
        bool enabled = i != 1 || stashHere;
        bool selected = i == view;
        // Without VIP, tab 3 is drawn with no label. Its caption is then drawn narrower to leave
        // room for the VIP tag and drops by a Hair when pressed, matching the tab's own press.
        if (i == 3 && !Entitlements.Vip)
        {
          UxDraw.State tabState = UxInvState(rr, enabled);
          UxDesk3Parts.Tab(rr, "", selected, tabState, 2f);
          UxVipDeskParts.Display(
            UxDraw.Snap(new Rect(rr.x + 10f,
              rr.y + 2f + (tabState == UxDraw.State.Pressed && !selected
                ? UxDraw.Hair : 0f),
              rr.width - 20f - UxDesk3Parts.VipTagReserve(), rr.height - 6f)),
            UxInvDeskTabs[i], 2f, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
          UxDesk3Parts.VipTag(rr);
        }
        else UxDesk3Parts.Tab(rr, UxInvDeskTabs[i], selected, UxInvState(rr, enabled), 2f);
        if (rr.Contains(mouse))
        {
          if (i == 1 && !stashHere)
            InvTip(new Vector2(rr.x, rr.yMax + 8f), "Stash\nOnly in town");
          else if (i == 2 && !selected)
            InvTip(new Vector2(rr.x, rr.yMax + 8f), "Character stats\nEverything your gear adds up to");
        }
        // Disabled tabs, the selected tab and tabs not clicked trigger nothing.
        if (!enabled || selected || !UxInvClick(rr)) continue;
        Sfx.Play("ui", 0.5f, 0.08f);
        // The stats view leaves invStashTab unchanged. Tab 3 opens the wardrobe for VIP and
        // otherwise calls OpenVip(1).
        if (i == 0) { invStashTab = false; invStats = false; wardrobeOpen = false; }
        else if (i == 1) { invStashTab = true; invStats = false; wardrobeOpen = false; }
        else if (i == 2) { invStats = true; wardrobeOpen = false; }
        else if (Entitlements.Vip) { wardrobeOpen = true; invStats = false; }
        else OpenVip(1);
      }
      string hint = "Click: select   ·   Double-click: equip   ·   Right-click: sell / unequip   ·   Ctrl+Click: stash   ·   I / Esc: close";
      // The compare hint replaces the key list while a usable item is hovered, another item is
      // equipped in its slot, and Shift is not held.
      if (hoverItem != null)
      {
        Item cp = p.inv.Equipped(hoverItem.slot);
        if (cp != null && cp != hoverItem && hoverItem.CanUse(p.cls) && !GameInput.Held(GameInput.K.Shift))
          hint = Loc.Raw(string.Format(Loc.T("Hold {0} to compare with your equipped {1}"),
            Keybinds.Label(GameInput.K.Shift), Loc.T(Loot.SlotName(hoverItem.slot, p.cls)).ToLowerInvariant()));
      }
      // Narrow mode uses one note line instead of two, and the short hint applies only when
      // nothing is hovered.
      bool narrow = tinyTabs;
      if (narrow && hoverItem == null)
        hint = UxInvDeskShortHint;
      UxDesk3Parts.Note(new Rect(P.x + 798f, ty, 640f, 36f), hint,
        15, UxTokens.Muted, TextAnchor.MiddleCenter, narrow ? 1 : 2);
    }
    /// <summary>
    /// True only when touch controls are active outside validation mode, the safe frame is
    /// landscape, and it is smaller than 1050×620 once divided by the pixel ratio. The live config
    /// value ux.inv, default 0, must also be above 0.5. The ratio is floored at 0.01 so the
    /// division stays finite. For example, 2340×1080 at ratio 3 is 780×360, which is small enough,
    /// so the result depends on the config.
    /// </summary>
    static bool UxInvRoute
    {
      get
      {
        if (!TouchControls.Active || ArtAssets.ValidationMode) return false;
        Rect visible = SafeFrame.Frame;
        if (visible.width <= visible.height) return false;
        float ratio = Mathf.Max(0.01f, PauseDisplayMetrics.PixelRatio);
        if (visible.width / ratio >= 1050f && visible.height / ratio >= 620f) return false;
        return LiveConfig.F("ux.inv", 0f, 0f, 1f) > 0.5f;
      }
    }
  }
}
