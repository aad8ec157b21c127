using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{

/// <summary>The game's HUD, drawn in OnGUI in a virtual space scaled to fit: inventory window,
/// equipment, hero preview and the unofficial-copy notice.</summary>
public partial class Hud : MonoBehaviour
{
    bool sellOpen;
    Item sellAsk;

    /// <summary>Section heading. Legacy path uses the pixel font in gold; Gate 03 uses the ivory pixel renderer.</summary>
    void GateHeading(Rect r, float y, string text, float legacyPx)
    {
        if (gate03Style)
        {
            Gate03Pixel(new Rect(r.x + 20f, r.y + y - 7f, r.width - 40f, UxHdAccount), text, 3.4f, Gate03Ivory);
            return;
        }
        PixelFont.Draw(r.center.x, r.y + y, text, legacyPx, GGold, true);
    }

    #region Gate 03 UI renderer
    void Gate03Pixel(Rect r, string text, float px, Color color)
    {
        string display = Loc.T(text);
        // The size shrinks so the string fits inside the rect with 6 px of margin per side; each
        // glyph is taken as 6 units wide less the final gap, so 10 characters need 59 units.
        px = Mathf.Min(px, (r.width - 12f) / Mathf.Max(1f, display.Length * 6f - 1f));
        color.a *= GUI.color.a;
        // The text is drawn four times, offset by 0.3 of a pixel unit each way, to thicken the
        // strokes.
        float unit = px * 0.3f;
        // The offsets are centred on the rect so the thickened text does not drift right and down.
        float x = r.center.x - unit * 0.5f, y = r.center.y - 3.5f * px - unit * 0.5f;
        PixelFont.Draw(x, y, text, px, color, true, false, false);
        PixelFont.Draw(x + unit, y, text, px, color, true, false, false);
        PixelFont.Draw(x, y + unit, text, px, color, true, false, false);
        PixelFont.Draw(x + unit, y + unit, text, px, color, true, false, false);
    }

    /// <summary>Draws the texture whole when the rect has its aspect ratio; otherwise nine-slices it,
    /// with corner cells capped at <paramref name="cap"/> and the centre stretched.</summary>
    void Gate03Surface(Rect r, Texture2D texture, float cap)
    {
        if (!texture || r.width <= 0f || r.height <= 0f) return;
        // A tolerance of .006 on the aspect ratio keeps rounding in rect sizes from forcing the
        // nine-slice path.
        bool stretches = Mathf.Abs(r.width / r.height - (float)texture.width / texture.height) >= .006f;
        if (!stretches) { GUI.DrawTexture(r, texture); return; }

        // Source corner cells take at most a fifth of the width and 35% of the height of the
        // texture, never more than 38 texels.
        float w = Mathf.Min(texture.width * .2f, 38f), h = Mathf.Min(texture.height * .35f, 38f);
        // On screen, corners cap at a quarter of the width and 40% of the height, so the centre
        // cell never goes negative.
        float cornerW = Mathf.Min(cap, r.width * .25f), cornerH = Mathf.Min(cap, r.height * .4f);
        for (int yi = 0; yi < 3; yi++) for (int xi = 0; xi < 3; xi++)
        {
            float x = xi == 0 ? 0f : xi == 1 ? cornerW : r.width - cornerW;
            float y = yi == 0 ? 0f : yi == 1 ? cornerH : r.height - cornerH;
            float cellW = xi == 1 ? r.width - cornerW * 2f : cornerW;
            float cellH = yi == 1 ? r.height - cornerH * 2f : cornerH;
            float sx = xi == 0 ? 0f : xi == 1 ? w / texture.width : 1f - w / texture.width;
            // Texture coordinates run bottom-up, so the top row (yi 0) samples the high v band and
            // the bottom row (yi 2) starts at v 0.
            float sy = yi == 2 ? 0f : yi == 1 ? h / texture.height : 1f - h / texture.height;
            float sw = xi == 1 ? 1f - w * 2f / texture.width : w / texture.width;
            float sh = yi == 1 ? 1f - h * 2f / texture.height : h / texture.height;
            GUI.DrawTextureWithTexCoords(ClassSelectionArt03.AlignToPixelGrid(
                new Rect(r.x + x, r.y + y, cellW, cellH)), texture, new Rect(sx, sy, sw, sh));
        }
    }

    /// <summary>Same warm chamfer language as the class screen: four 45-degree diagonals,
    /// not four vertical terminals.</summary>
    void Gate03Outline(Rect r, Color color, float width = 1f)
    {
        // The chamfer is at most 24% of the height, so on short boxes the diagonals never meet and
        // the vertical edges keep some length.
        float c = Mathf.Min(16f * gate03BoardScale, r.height * .24f);
        var a = new Vector2(r.x + c, r.y); var b = new Vector2(r.xMax - c, r.y);
        var d = new Vector2(r.xMax, r.y + c); var e = new Vector2(r.xMax, r.yMax - c);
        var f = new Vector2(r.xMax - c, r.yMax); var g = new Vector2(r.x + c, r.yMax);
        var h = new Vector2(r.x, r.yMax - c); var i = new Vector2(r.x, r.y + c);
        Gate03Line(a, b, color, width); Gate03Line(b, d, color, width); Gate03Line(d, e, color, width);
        Gate03Line(e, f, color, width); Gate03Line(f, g, color, width); Gate03Line(g, h, color, width);
        Gate03Line(h, i, color, width); Gate03Line(i, a, color, width);
    }

    /// <summary>Draw through the accumulated GUI matrix too.</summary>
    void Gate03Line(Vector2 from, Vector2 to, Color color, float width)
    {
        var oldMatrix = GUI.matrix;
        var d = to - from;
        var oldColor = GUI.color;
        // The rotation is multiplied onto the current GUI matrix instead of replacing it, so lines
        // follow any scale already in place.
        GUI.matrix = oldMatrix * Matrix4x4.TRS(new Vector3(from.x, from.y, 0f),
            Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg), Vector3.one);
        // The caller's alpha is multiplied in, so lines fade along with the surrounding GUI.
        color.a *= oldColor.a;
        GUI.color = color;
        GUI.DrawTexture(new Rect(0f, -width * .5f, d.magnitude, width), white);
        GUI.color = oldColor;
        // Matrix and colour are restored, because every later GUI call would inherit them
        // otherwise.
        GUI.matrix = oldMatrix;
    }

    void Gate03GoogleIcon(Vector2 p, float height)
    {
        // The icon grid is laid out ten cells to the icon height; any character other than '.', Y,
        // R or G is drawn blue.
        float cell = height / 10f;
        for (int yi = 0; yi < gIcon.Length; yi++) for (int xi = 0; xi < gIcon[yi].Length; xi++)
        {
            char ch = gIcon[yi][xi]; if (ch == '.') continue;
            Rect r = ClassSelectionArt03.AlignToPixelGrid(new Rect(
                p.x + xi * cell, p.y + yi * cell,
                cell, cell));
            Rect(r, ch == 'Y' ? Art.Hex("fbbc05")
                : ch == 'R' ? Art.Hex("ea4335")
                : ch == 'G' ? Art.Hex("34a853") : Art.Hex("4285f4"));
        }
    }

    void Gate03Person(Vector2 p, float size, Color color)
    {
        Rect(new Rect(p.x + size * .34f, p.y, size * .32f, size * .34f), color);
        Rect(new Rect(p.x + size * .21f, p.y + size * .46f, size * .58f, size * .18f), color);
        Rect(new Rect(p.x + size * .12f, p.y + size * .62f, size * .76f, size * .35f), color);
    }

    void Gate03Envelope(Vector2 p, float size, Color color)
    {
        var box = new Rect(p.x, p.y - size * .35f, size, size * .7f);
        Gate03Outline(box, color, 1.6f * gate03BoardScale);
        Gate03Line(new Vector2(box.x + 2f, box.y + 2f), new Vector2(box.center.x, box.center.y + 2f), color, 1.5f * gate03BoardScale);
        Gate03Line(new Vector2(box.center.x, box.center.y + 2f), new Vector2(box.xMax - 2f, box.y + 2f), color, 1.5f * gate03BoardScale);
    }

    /// <summary>Full-screen notice for an unofficial copy, with a button that leads to the official game.</summary>
    void DrawUnofficial()
    {
        Rect(new Rect(0, 0, VW, VH), new Color(.02f, .025f, .05f, .94f));
        var a = SeatCard(out float seatY);
        PixelFont.Draw(a.center.x, seatY, "UNOFFICIAL COPY", 3.4f, Art.Hex("ffb08a"), true);
        // The pulse runs from 0 to 1 on unscaled time, so it keeps animating while the game is
        // paused.
        float pulse = .5f + .5f * Mathf.Sin(Time.unscaledTime * 2.4f);
        var c = new Vector2(a.center.x, seatY + 92f);
        var glow = Color.Lerp(Art.Hex("7d4fd8"), Art.Hex("c8a6ff"), pulse);
        for (int yi = 0; yi < 9; yi++)
        {
            // Row widths rise 1..5 and fall back to 1 (times 7 px), which builds a diamond out of
            // nine bars.
            float w = (yi < 5 ? yi + 1 : 9 - yi) * 7f;
            Rect(new Rect(c.x - w / 2, c.y - 32 + yi * 7, w, 7), glow);
        }
        for (int xi = 0; xi < 6; xi++) Rect(new Rect(c.x - 4f + (xi % 2) * 5, c.y - 22f + xi * 8, 3f, 8f), MhInk);   // '!' mark
        Text(new Rect(a.x, seatY + 160f, a.width, 26), "This is not the official DrariRa.", 19, MhCream, TextAnchor.MiddleCenter, true);
        Text(new Rect(a.x, seatY + 190f, a.width, 24), "Copies can steal your account. Play the real game for free at realgame.example.", 16, MhC("9aa3b8"), TextAnchor.MiddleCenter, true);
        var go = new Rect(a.center.x - 180f, a.yMax - 106f, 360, 64);
        if (ClassGoButton(go, "PLAY THE REAL GAME", true)) Online.OpenLink(Integrity.OfficialUrl);
    }
    #endregion

    void InvTip(Vector2 at, string text) => invTips.Add(new KeyValuePair<Vector2, string>(at, text));

    /// <summary>Composition scale: the larger of a fixed floor (smaller on touch) and the scale that
    /// keeps the 1480x860 window fitting the frame's aspect.</summary>
    static float InventoryScale() => Mathf.Max(TouchControls.Active ? UxDcDeskW : 1080f, 1540f * FrameH / Mathf.Max(1f, FrameW));

    static Rect InventoryScreenRect()
    {
        // The unified route covers the whole screen; subtracting the safe frame's offset puts the
        // rect at the real screen origin.
        if (UxInvRoute) { var r = SafeFrame.Frame; return new Rect(-r.x, -r.y, Screen.width, Screen.height); }
        // s maps virtual units to pixels: with a frame 1080 high and a scale of 1540, s is about
        // 0.70, so the virtual width is the frame width divided by 0.70.
        float s = FrameH / InventoryScale(), W = FrameW / s, H = FrameH / s;
        // The window is 1480x860 centred in the virtual space, so its origin is half the virtual
        // width minus 740 and half the virtual height minus 430, scaled back to screen pixels by
        // s.
        return new Rect((W / 2f - 740f) * s, (H / 2f - 430f) * s, 1480f * s, 860f * s);
    }

    #region inventory + equipment rendering
    /// <summary>Draws the inventory at its own scale, plus the relic panel when open.</summary>
    /// <returns>True if the inventory holds the pointer this frame.</returns>
    bool DrawInventory(Player p)
    {
        if (!heroStage) heroStage = gameObject.AddComponent<InventoryHeroStage>();
        // The previous scale is kept so the finally block can restore it even when drawing throws.
        float saveVH = VH; SetScale(InventoryScale());
        // A click held over from an earlier event is replayed here once and then cleared.
        if (invHeldClick) { clicked = true; invHeldClick = false; }
        invTips.Clear();
        bool blockInventory = RelicPanelInputBlocking28; bool click = clicked;
        // The pointer is parked far off screen so no inventory widget registers hover or click
        // under the relic panel.
        if (blockInventory) { mouse = new Vector2(-99999f, -99999f); clicked = false; }
        try
        {
            bool hit = UxInvRoute ? DrawInventoryUnified(p) : UxInvDeskRoute ? DrawInventoryDesk(p) : DrawInventoryWindow(p);
            if (relicPanelOpen28)
            {
                // the relic panel gets back the click the inventory was denied
                clicked = blockInventory && click;
                DrawRelicPanel28(p);
                hit = true;
            }
            return hit;
        }
        finally { SetScale(saveVH); }
    }

    bool DrawInventoryWindow(Player p)
    {
        var e = Event.current;
        // Opening resets the slide-in timer and closes any sell modal or auto panel left over from
        // the last open.
        if (!invWasOpen) { invWasOpen = true; invT = 0f; InventoryOpened(p); sellOpen = false; sellAsk = null; autoOpen = false; }   // a modal never survives its screen's close
        SellModalTakeClick();
        // Clearing hover and parking the mouse stops the gear from reacting under the VIP modal.
        if (vipOpen) { hoverItem = null; mouse = new Vector2(-99999, -99999); }   // gear beneath a modal isn't an option
        invT = Mathf.MoveTowards(invT, 1f, GuiDt * 5f);
        // Cubic ease-out: at invT 0.5 the slide is 87.5% done.
        float k = 1f - Mathf.Pow(1f - invT, 3f);
        if (discTex == null) { discTex = CircleTex(false); ringTex = CircleTex(true); }
        var win = new Rect(
            Mathf.Round(VW / 2f - 740f),
            Mathf.Round(VH / 2f - 430f + (1f - k) * MobileTrackDivider), 1480, 860);
        Rect(new Rect(0, 0, VW, VH), new Color(IC.shade.r, IC.shade.g, IC.shade.b, 0.6f * k));
        Block(win);
        bool hovered = win.Contains(mouse);
        hoverItem = null;
        bool safe = World.InSafeZone(p.Pos);         // stash + character/wardrobe swap only operate there
        bool vipAccess = safe || Entitlements.Vip;
        if (!safe) invStashTab = false;              // you can't be at the stash anywhere else
        // A selection that has left bag, stash and worn slots is dropped, so the item card never
        // shows an item that is gone.
        if (invSel != null && !p.inv.bag.Contains(invSel) && !p.inv.stash.Contains(invSel) && p.inv.Equipped(invSel.slot) != invSel) invSel = null;
        if (touchMenuItem != null && !p.inv.bag.Contains(touchMenuItem)) touchMenuItem = null;
        TrackNewItems(p);

        if (TouchControls.Active) BeginInventoryTooltip01(p);
        Rect(new Rect(win.x + 8, win.y + 12, 1480, 860), new Color(0, 0, 0, .45f * k));
        ChamferBox(win, IC.panel, IC.shade, 3f);
        // heavy outer border + a thin slate echo just inside — a slate card instead of a black window
        Frame(new Rect(win.x + 3, win.y + 3, 1474, 854), IC.slate, 2f);
        Frame(new Rect(win.x + 6, win.y + 6, 1468, 848), IC.frameIn, 1f);

        var hdr = new Rect(win.x + 7, win.y + 7, 1466, 72);                     // header band, flush with the window
        Rect(hdr, IC.header);
        Rect(new Rect(hdr.x, hdr.yMax, hdr.width, 2f), IC.shade);          // drop shade sits ON the boundary
        Rect(new Rect(hdr.x, hdr.yMax + 2f, hdr.width, 1f), IC.slate);     // and the lift is a single hairline
        Gem(win.x + 52, win.y + 43, 10, IC.violet);
        // wordmark at a FIXED optical size, letter by letter
        float wx = win.x + 76;
        foreach (char letter in "DRARIRA") { var cs = letter.ToString(); PixelFont.Draw(wx, win.y + 36, cs, 2f, IC.label); wx += PixelFont.Width(cs, 2f) + 7f; }
        // the panel tabs ARE the title (a segmented Inventory / Wardrobe control), and they sit in the
        // header's centre column
        var tabs = new Rect(win.center.x - 255f, win.y + 11f, 510f, 64f);
        bool tabMode = DrawInventoryAppearanceTabs(tabs);
        float titleW = tabMode ? tabs.width : PixelFont.Width("INVENTORY", 3.4f);
        if (!tabMode) FancyText(win.center.x, win.y + 31f, "INVENTORY", 3.4f, Color.white, true);
        for (int side = -1; side <= 1; side += 2)
        {
            float ex = win.center.x + side * (titleW / 2f + 22f);
            Rect(new Rect(side < 0 ? ex - 96f : ex, win.y + 42, 96, 2), IC.slate);
            Diamond(ex, win.y + 43, 3f, IC.slateHi); Diamond(ex + side * TouchJoystick26, win.y + 43, 2f, IC.slate);
        }
        var close = new Rect(win.xMax - 72f, win.y + 18f, 50f, 50f);
        bool ch = close.Contains(mouse);
        ChamferBox(close, ch ? L2(.45f, .12f, .14f) : IC.card, ch ? Art.Hex("ff8a7a") : IC.slate, 2f);
        for (int d = 0; d < 18; d++) { Rect(new Rect(close.x + 15 + d, close.y + 15 + d, 3, 3), IC.text); Rect(new Rect(close.x + 32 - d, close.y + 15 + d, 3, 3), IC.text); }
        // The click is consumed, so nothing drawn after this in the frame sees it.
        if (ch && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", .5f, .08f); invOpen = false; return true; }
        // gold counter + AUTO sell chip
        string counter = RegionHudCount(p.inv.gold);
        float plateW = PixelFont.Width(counter, 2.2f) + 66f;
        var plate = new Rect(close.x - 16f - plateW, win.y + 23f, plateW, 40f);
        ChamferBox(plate, IC.card, IC.slate, 2f);
        DrawCoin(plate.x + 14f, plate.y + 10f, 2f);
        PixelFont.Draw(plate.x + 46f, plate.y + 13, counter, 2.2f, Art.Hex("ffe08a"));
        // The chip is given the space between the title ornaments and the gold plate.
        AutoSellChip(p, plate.x - 14f, plate.y, win.center.x + titleW / 2f + 130f);
        // corner ornaments
        for (int c = 0; c < 4; c++) CornerOrnament(win, c);
        Diamond(win.center.x, win.y + 1f, 19, IC.goldDark); Diamond(win.center.x, win.y + 1f, 16, IC.gold);
        Gem(win.center.x, win.y + 1f, 13, IC.violet);

        float top = win.y + 94, bot = win.yMax - 42;
        var left = new Rect(win.x + 26, top, 740, bot - top);                // wider, so the bigger grid reads as assortment, not row count
        var right = new Rect(left.xMax + 16, top, win.xMax - 26 - (left.xMax + 16), bot - top);
        ChamferBox(left, IC.section, IC.frameIn, 1f);
        ChamferBox(right, IC.section, IC.frameIn, 1f);
        if (tabMode && inventoryTab != InventoryTab.Equipment)
        {
            DrawInventoryAppearance(p, left, right, e);
            if (TouchControls.Active) EndInventoryTooltip01(p);
            DrawInventoryModals(p, win, e);
            // The appearance tabs still draw the modals and the touch tooltip, so closing a modal
            // works from any tab.
            return hovered || ItemTooltip01Contains(Tip01ScreenMouse());
        }
        DrawEquipment(p, left, e);
        DrawBackpack(p, right, e, safe);
        DrawItemCard(p, new Rect(right.x + 18, right.yMax - 176, right.width - 36, 160), vipAccess);

        string hint = TouchControls.Active ? "Tap: select   ·   Double-tap: equip   ·   Long-press: more   ·   X: close"
            : "Click: select   ·   Double-click: equip   ·   Right-click: sell / unequip   ·   Ctrl+Click: stash   ·   I / Esc: close";
        if (hoverItem != null && !TouchControls.Active)
        {
            var cur = p.inv.Equipped(hoverItem.slot);
            // The compare hint appears only when a different usable item fills that slot and Shift
            // is not already held.
            if (cur != null && cur != hoverItem && hoverItem.CanUse(p.cls) && !GameInput.Held(GameInput.K.Shift))
                hint = Loc.Raw(string.Format(Loc.T("Hold {0} to compare with your equipped {1}"), Keybinds.Label(GameInput.K.Shift), Loc.T(Loot.SlotName(hoverItem.slot, p.cls)).ToLowerInvariant()));    // held-input hint; Shift is its default
        }
        Text(new Rect(win.x + 30, win.yMax - 34, 1420, 20), hint, 12, IC.dim, TextAnchor.UpperCenter, true);

        foreach (var kv in invTips) Tooltip(kv.Key, kv.Value, IC.violetHi, false);
        DrawVipAuraTooltip05(p);
        if (TouchControls.Active) EndInventoryTooltip01(p);
        else if (hoverItem != null && !SellModal)
        {
            ItemTooltip(hoverItem, mouse + new Vector2(18, 10), p);
            var e2 = p.inv.Equipped(hoverItem.slot);
            if (e2 != null && e2 != hoverItem && (Event.current.shift || GameInput.Held(GameInput.K.Shift)))
            {
                float px = Mathf.Min(mouse.x + 18, VW - 370), py = mouse.y + 10;
                // The equipped tooltip goes 372 px to the left of the hovered one and flips right
                // when it would go past x 10.
                Vector2 at2 = px - 372 >= 10 ? new Vector2(px - 372, py) : new Vector2(px + 372, py);
                ItemTooltip(e2, at2, p);
                PixelFont.Draw(Mathf.Min(at2.x, VW - 370) + 8, Mathf.Max(4, Mathf.Min(at2.y, VH - 200) - 16), "EQUIPPED", 2f, Art.Hex("a09880"));
            }
        }
        if (TouchControls.Active && !SellModal) DrawTouchItemMenu(p, vipAccess);
        DrawInventoryModals(p, win, e);
        return hovered || ItemTooltip01Contains(Tip01ScreenMouse());
    }

    void DrawInventoryModals(Player p, Rect window, Event e)
    {
        DrawSellPanel(p, window);
        DrawSellAsk(p, window);
        DrawAutoSellPanel(p, window);
        SellCardPointer();
        // Both the type and the raw type are checked, because a release outside the window may
        // only arrive as a raw MouseUp.
        if (heroDragging && (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp)) heroDragging = false;
    }

    /// <summary>Linear-colour RGB as stored; the GUI converts linear→gamma at draw.</summary>
    static Color L2(float r, float g, float b) => new Color(r, g, b, 1).linear;

    /// <summary>Everything a fresh little window needs to look like live, held state.</summary>
    void InventoryOpened(Player p)
    {
        auraEquipmentTip05 = auraEquipmentHover05 = auraTipDismissed05 = false;
        auraTipFrame05 = -9;
        Item showMe = null;
        // Only once seen-tracking is initialised; before that, every bag item would count as new.
        if (seenInit) foreach (var it in p.inv.bag) if (!seenItems.Contains(it)) { showMe = it; break; }   // a fresh haul beats stale state
        // The equipped weapon is the fallback when nothing is new and the old selection has left
        // the bag.
        if (showMe == null && (invSel == null || !p.inv.bag.Contains(invSel))) showMe = p.inv.Equipped(Slot.Weapon);
        if (showMe != null) invSel = showMe;                                    // otherwise keep what you were last looking at
        invSellArm = null; heroDragging = false;
    }

    /// <summary>Red pips and the "New" word mean "not looked at yet". The player's existing gear is
    /// learned SILENTLY the first time the bag is drawn. After a gap of more than half a second in
    /// drawing, whatever the bag showed last time counts as seen; anything newer keeps its badge.</summary>
    void TrackNewItems(Player p)
    {
        // Half a second without a draw counts as the inventory having been closed, so what was
        // shown then becomes seen.
        if (Time.unscaledTime - invDrawnT > .5f) { if (!seenInit) foreach (var i in p.inv.bag) seenItems.Add(i); seenInit = true; foreach (var i in shownLast) seenItems.Add(i); shownLast.Clear(); }
        invDrawnT = Time.unscaledTime;
        foreach (var i in p.inv.bag) shownLast.Add(i);
    }

    /// <summary>Selects an item; returns true when the same item is picked again within half a
    /// second (a double-click), which the caller treats as equip.</summary>
    bool InvPick(Item it)
    {
        // A second pick of the same item within 0.5 s is a double-click.
        bool dbl = invSel == it && Time.unscaledTime - invSelAt < .5f;
        if (invSel != it) invSellArm = null;
        invSel = it;
        // Resetting to -9 makes a third quick click start a new pair instead of equipping again.
        invSelAt = dbl ? -9f : Time.unscaledTime;   // consume the double-click: a triple-click must not re-fire it
        if (!dbl) Sfx.Play("ui", .3f, .08f);
        return dbl;
    }

    /// <summary>Four slot tiles on each side of the hero preview. Dragging on the hero turns it;
    /// right-click or long-press on a worn item unequips it, a tap selects it.</summary>
    void DrawEquipment(Player p, Rect s, Event e)
    {
        SectionTitle(s.center.x, s.y + 20f, wardrobeOpen ? "WARDROBE" : "EQUIPMENT", true);
        GearSetChips(p, new Vector2(s.x + 24f, s.y + 6f), e);
        WardrobeChip(p, new Rect(s.xMax - 120f, s.y + 6f, 96f, 30f));
        // Without VIP the wardrobe flag is forced off, so the equipment grid shows.
        if (wardrobeOpen && Entitlements.Vip) { DrawWardrobe(p, s); return; }
        wardrobeOpen = false;
        for (int side = 0; side < 2; side++) for (int yi = 0; yi < 4; yi++)
        {
            var sl = side == 0 ? leftSlots[yi] : rightSlots[yi];
            // Four rows 156 px apart hold 104 px tiles, which leaves room for the slot label
            // beneath each.
            var r = new Rect(side == 0 ? s.x + 30 : s.xMax - 30 - 104f, s.y + 60 + yi * 156, 104f, 104f);
            var it = p.inv.Equipped(sl);
            bool relicHover = RelicEntryTarget28(r, it).Contains(mouse);
            InvSlot(r, it, sl, p, it != null && invSel == it, true);   // lit while you're comparing it
            PixelFont.Draw(r.center.x, r.yMax + 9f, Loot.SlotName(sl, p.cls).ToUpperInvariant(), 1.6f, relicHover || it != null && invSel == it ? IC.text : IC.label, true);   // labelled even when empty; the name follows the class
            if (it != null)
            {
                if (relicHover)
                {
                    hoverItem = it;
                    // right-click / a long hold-still unequips straight to your bag; a left tap selects the item
                    if (e.type == EventType.MouseDown && e.button == 1 || LongTap()) { p.inv.Unequip(sl); e.Use(); }
                    else if (LeftTap(e))
                    {
                        InvPick(it);
                        // The pointer is parked so nothing else in this frame hovers under the
                        // panel that just opened.
                        if (Loot.IsRelic(it)) { OpenRelicPanel28(p, it); mouse = new Vector2(-99999f, -99999f); }
                        e.Use();
                    }
                }
            }
        }
        // the hero showcase between the slot columns
        var hero = new Rect(s.x + 152, s.y + 52, s.width - 304, 566);
        DrawInventoryHero(p, hero, invStats);
        // stats toggle chip
        var tgl = new Rect(hero.xMax - 46, hero.y + 2, 44, 40);
        bool tglHot = tgl.Contains(mouse);
        ChamferBox(tgl, invStats ? IC.violetDark : IC.card, tglHot || invStats ? IC.violetHi : IC.slate, 2f);
        for (int bi = 0; bi < 3; bi++)                                                   // ▸/▾ bars, chamfer-motif
        { float bh = 8 + bi * 6; Rect(new Rect(tgl.x + 11 + bi * 8, tgl.yMax - 10 - bh, 5, bh), invStats || tglHot ? IC.text : IC.label); }
        if (tglHot) InvTip(new Vector2(tgl.x - 230f, tgl.yMax + 6f), invStats ? "Back to your hero" : "Character stats\nEverything your gear adds up to");
        if (tglHot && clicked && clickButton == 0) { clicked = false; invStats = !invStats; Sfx.Play("ui", .5f, .08f); }
        else if (!invStats && hero.Contains(mouse))
        {
            // A drag begins only on a left press outside the aura hit area, so clicks on the aura
            // do not turn the hero.
            if (!VipAuraEquipmentHit05(s).Contains(mouse) && e.type == EventType.MouseDown && e.button == 0) heroDragging = true;
        }
        // The horizontal delta is negated so the figure turns the way the pointer moves.
        if (heroDragging && e.type == EventType.MouseDrag) heroStage.Drag(-e.delta.x);
        if (invStats) DrawStatSheet(p, new Rect(hero.x + 6, hero.y + 50, hero.width - 12, hero.height - 64));
        else if (hero.Contains(mouse) && !TouchControls.Active && !heroDragging && !tglHot)
            Text(new Rect(hero.x, hero.yMax - 4, hero.width, 18), "Drag to turn", 12, new Color(IC.dim.r, IC.dim.g, IC.dim.b, .8f), TextAnchor.MiddleCenter, true);
        var chip = new Rect(Mathf.Round(s.center.x - 180f), s.y + 630f, 360, 66);
        DrawEquipmentSummary01(p, chip);
        DrawVipAuraEquipment05(p, s, e);
        if (chip.Contains(mouse)) InvTip(new Vector2(chip.x, chip.yMax + 6f), "Gear Score\nThe summed power of everything you wear");
    }

    /// <summary>Hero preview: violet glow discs, a floor shadow and two rings at the figure's feet,
    /// then the rendered figure. While paused the stage holds its current frame.</summary>
    void DrawInventoryHero(Player p, Rect hero, bool paused = false)
    {
        Texture figure = null;
        // While stats are shown the stage holds its frame and no figure is drawn over the sheet.
        if (paused) heroStage.Hold(p);
        else figure = heroStage.Request(p, new Vector2(hero.width * ui, hero.height * ui));
        // Until the stage is ready, the feet are placed 18 px above the bottom centre of the rect.
        Vector2 feetUv = heroStage.Ready ? heroStage.FeetViewport : new Vector2(.5f, 18f / hero.height);
        var feet = new Vector2(hero.x + feetUv.x * hero.width, hero.yMax - feetUv.y * hero.height);
        for (int gi = 0; gi < 3; gi++)
        {
            float gw = 400 - gi * 90, gh = 470 - gi * 100;
            DrawEllipse(new Rect(hero.center.x - gw / 2f, hero.y + 70f + gi * 40, gw, gh), discTex, new Color(IC.violet.r, IC.violet.g, IC.violet.b, .022f));
        }
        DrawEllipse(new Rect(feet.x - 165f, feet.y - 26f, 330f, 52f), discTex, new Color(0f, 0f, 0f, .5f));
        DrawEllipse(new Rect(feet.x - 150f, feet.y - 22f, 300f, 44f), ringTex, new Color(IC.violetHi.r, IC.violetHi.g, IC.violetHi.b, .22f));
        DrawEllipse(new Rect(feet.x - 110f, feet.y - 15f, 220f, 30f), ringTex, new Color(IC.gold.r, IC.gold.g, IC.gold.b, .18f));
        if (figure) GUI.DrawTexture(hero, figure, ScaleMode.StretchToFill, true);
    }
    #endregion
}
}
