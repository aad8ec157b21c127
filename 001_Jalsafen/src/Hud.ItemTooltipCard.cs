/*
 * Builds and draws the HUD's item tooltips during the IMGUI pass. The card path paints a header
 * (icon, title, rarity, metadata), a clipped body of precomputed blocks scrolled by a per-pane
 * offset, a scrollbar, and a footer of buttons or a status line. It shares tip01 fields with its
 * scroll, button and help helpers, and those fields persist across GUI events: scroll offsets,
 * drag capture, the pinned and details flags, compare mode and the open help topic. The classic
 * path first builds an ordered list of colored lines, with per-line deltas, roll quality and
 * measured sizes. It then places that list on screen and hands it to its frame and line drawers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using System;

namespace Jalsafen {
/* ============================================================
 * USER INTERFACE
 * ============================================================ */
public partial class Hud : MonoBehaviour {
    /// <summary>
    /// Pane 0 is the primary card and pane 1 the comparison card. Each block's Y and Height are in
    /// body-local content pixels, content is their total height, and header is the distance from
    /// the card top to the body. Scroll offsets are read, clamped and written back per pane, so the
    /// two panes scroll independently.
    /// </summary>
    private void DrawTip01Card(Rect card, Item item, ItemTooltipData01 d, Player p, bool controls, int pane,
        float header, float content, List<Tip01Block> blocks, bool canCompare, bool pair, bool other,
        bool expanded) {
        ItemTooltipArt01.Frame(card, d.Accent);
        Block(card);
        float pad = 16f, icon = 72f;
        Rect frame = new Rect(card.x + pad, card.y + pad, icon, icon);
        ItemTooltipArt01.Inset(frame, d.Accent);
        // Items usable by any class show the icon for the current player's class; class-locked
        // items show their own class's icon.
        Texture2D tex = Icons.Item(item, item.anyClass ? p.cls : item.forClass);
        if (tex) GUI.DrawTexture(new Rect(frame.x + 6, frame.y + 6, 60, 60), tex, ScaleMode.ScaleToFit, true);
        Tip01Text(new Rect(frame.x - 2, frame.yMax + 3, 76, UxPauseSessionTitle), d.Status, 10, d.Worn ? Tip01Good : Tip01Muted, "status", TextAnchor.UpperCenter);

        float tx = frame.xMax + UxSdSep;
        float tWidth = card.xMax - tx - pad;
        // The title gets the smaller of its wrapped height and the cap Tip01TitleHeight derives
        // from the header space, and Tip01FitTitle then fits the name into that height.
        float titleSize = Mathf.Min(Tip01Height(d.Name, 19, tWidth), Tip01TitleHeight(d, tWidth, header));
        Tip01Text(new Rect(tx, card.y + UxDeskReadPx, tWidth, titleSize), Tip01FitTitle(d.Name, tWidth, titleSize), 19, d.Accent, "name", TextAnchor.UpperLeft);
        // Header lines stack below the title, each advancing by its own measured wrapped height
        // plus 3 px.
        float y = card.y + 17 + titleSize;
        string rarity = Tip01Rarity(d);
        Tip01Text(new Rect(tx, y, tWidth, Tip01Height(rarity, 12, tWidth)), rarity, 12, d.Accent, "rarity", TextAnchor.UpperLeft);
        y += Tip01Height(rarity, 12, tWidth) + 3;
        Tip01Text(new Rect(tx, y, tWidth, Tip01Height(d.Meta, 12, tWidth)), d.Meta, 12, Tip01Muted, "metadata");

        float footer = controls ? 52 : VipGlyphPitch07;
        // The body fills the space between header and footer, but never drops below 24 px, even
        // when header plus footer plus 8 exceed the card height.
        Rect body = new Rect(card.x + UxPauseSessionTitle, card.y + header,
            card.width - 36, Mathf.Max(24, card.height - header - footer - 8));
        Rect(new Rect(body.x, body.y - 3, body.width, 1), Tip01Line);
        // Only the interactive primary card and the compare pane scroll; any other card is pinned
        // to offset 0. Example: content 400 and body 250 give max 150, so a stored offset of 200
        // clamps to 150.
        bool scrolling = controls || pane == 1;
        float max = Mathf.Max(0, content - body.height);
        float at = !scrolling ? 0f : pane == 0 ? tip01Scroll : tip01CompareScroll;
        at = Mathf.Clamp(at, 0, max);
        // Only the interactive primary publishes its max and physical body rect; the compare pane
        // publishes just its own max.
        if (pane == 0 && controls) {
            tip01ScrollMax = max; tip01BodyPixels = Tip01Physical(body);
        } else if (pane == 1) tip01CompareMax = max;
        // The helper may move at, and returns true only for a tap released inside the body without
        // dragging; that tap is treated as a request for help.
        bool help = Tip01ScrollInput(body, content, pane, ref at, controls || pane == 1);
        Vector2 pointer = mouse;
        // Validation scrolling is intentionally per pane. Writing back only for pane 0 left pane 1 on a stale value.
        if (pane == 0 && controls) tip01Scroll = at;
        else if (pane == 1) tip01CompareScroll = at;
        // The previous origin is saved here and restored in the finally block, so a card drawn
        // inside another draw leaves the outer origin intact.
        Vector2 drawOrigin = tip01Origin; tip01Origin = body.position;
        // Unity's scaled GUI clip is device-pixel bounded, whereas bodies are authored in reference pixels. Keep a
        // separate physical viewport so real captures (including window-edge %) do not overpaint the frame.
        tip01Clip = Tip01Physical(new Rect(0, 0, body.width, body.height));
        // Inside the group, drawing rects are body-local, which is why rows draw at x = 0 and yy.
        // The pointer was sampled before the group opened, so full is built in outer coordinates
        // for hit-testing.
        GUI.BeginGroup(body);
        try {
        // Only visible lines are emitted: sticky scrolled panels must not send dozens of invisible labels and hit
        // regions through IMGUI on every event.
        for (int i = 0; i < blocks.Count; i++) {
            Tip01Block block = blocks[i];
            // Culling example: with at 100 and a 200 px body, a block at Y 40 with height 50 ends
            // at 90 and is skipped, one at Y 290 is drawn, and one at Y 301 is skipped.
            if (block.Y + block.Height < at || block.Y > at + body.height) continue;
            float yy = block.Y - at;
            // 8 px are kept clear on the right for the 3 px scrollbar.
            float width = body.width - 8;
            Rect full = new Rect(body.x, body.y + yy, width, block.Height);
            if (block.Kind == 0) {
                ItemTooltipData01.Row r = d.Rows[block.Index];
                // Hover requires the pointer inside both the row and the body, so a row scrolled
                // partly out of view does not react outside the visible region.
                bool hover = full.Contains(pointer) && body.Contains(pointer);
                if (hover && controls) Rect(new Rect(0, yy, width, block.Height), new Color(.30f, .20f, .50f, NpcPromptOutTime));
                ItemTooltipArt01.StatIcon(new Rect(0, yy + 5, 19, 19), r.Stat);
                float dw = string.IsNullOrEmpty(r.Delta) ? 0f : 76;
                // The 76 px delta column is reserved only when a delta string exists. The stat
                // text loses 20 px of height when a roll-quality line sits below it in expanded
                // mode, and 4 px otherwise.
                Tip01Text(new Rect(28, yy + 4, width - 28 - dw, block.Height - (expanded && r.Quality >= 0 ? 20 : 4)), r.Text, 14, r.Lost ? Art.Hex("e99c9c") : Tip01Ink, "stat");
                if (dw > 0) Tip01Text(new Rect(width - dw, yy + 4, dw, block.Height - 4), r.Delta, 12, r.DeltaColor, "delta", TextAnchor.UpperRight);
                // Expanded roll quality is detail, not a reserved per-roll track. Its height is already part of the row.
                if (expanded && r.Quality >= 0) Tip01Text(new Rect(28, yy + block.Height - 19, width - 28, UxPauseSessionTitle), "Roll quality: " + Mathf.RoundToInt(r.Quality * 100) + "%", UxPauseN, Tip01Muted, "roll-quality");
                Rect(new Rect(28, yy + block.Height - 1, width - 28, 1), Tip01Line);
                if (controls && hover) {
                    int stat = (int)r.Stat;
                    // Changing the hovered stat restarts the timer. A tap locks and pins help for
                    // that stat. Otherwise, on non-touch input and while help is not locked, help
                    // opens after 0.45 s of unscaled hover time.
                    if (tip01HoverStat != stat) { tip01HoverStat = stat; tip01HoverAt = Time.unscaledTime; }
                    if (help) { tip01Help = stat; tip01HelpLocked = true; tip01Pinned = true; }
                    else if (!TouchControls.Active && !tip01HelpLocked && Time.unscaledTime - tip01HoverAt > .45f) tip01Help = stat;
                }
            } else if (block.Kind == 6) {
                ItemTooltipArt01.StatIcon(new Rect(0, yy + 10, 24, 24), d.PrimaryStat.Value);
                Tip01Text(new Rect(32, yy + 2, 136, 34), d.PrimaryValue, 28, Tip01Ink, "primary");
                Tip01Text(new Rect(0, yy + 37, 164, 23), d.PrimaryLabel, 12, Tip01Muted, "primary-label");
                // The veteran text gives up 22 px at the bottom when the primary delta line needs
                // that space.
                if (!string.IsNullOrEmpty(d.Veteran)) Tip01Text(new Rect(176, yy + 6, width - 176, block.Height - 10 - (string.IsNullOrEmpty(d.PrimaryDelta) ? 0f : 22)), d.Veteran, 12, Tip01Gold, "veteran");
                if (!string.IsNullOrEmpty(d.PrimaryDelta)) Tip01Text(new Rect(0, yy + block.Height - 22, width, 21), d.PrimaryDelta, 12, d.PrimaryDeltaColor, "primary-delta", TextAnchor.UpperRight);
                Rect(new Rect(0, yy + block.Height - 1, width, 1), Tip01Line);
            } else if (block.Kind == 1) {
                Tip01Text(new Rect(0, yy + 6, width, block.Height - UxHdAccount), block.Text, 13, Tip01Good, "quality");
                // The quality bar turns gold at 0.9 and above.
                ItemTooltipArt01.Quality(new Rect(0, yy + block.Height - UxPauseSessionTitle, width, 10), d.Quality, d.Quality >= .9f ? Tip01Gold : Tip01Good);
                if (controls && help && full.Contains(pointer)) {
                    // Stable roll-quality explanation independent of the transient progress-bar hover state.
                    tip01Help = TouchJoystick26; tip01HelpLocked = true; tip01Pinned = true;
                }
            } else if (block.Kind == 2) {
                ItemTooltipArt01.Inset(new Rect(0, yy + 5, width, block.Height - 10), d.Accent);
                ItemTooltipArt01.PowerIcon(new Rect(10, yy + 16, 36, 36), item.power, d.Accent);
                Tip01Text(new Rect(58, yy + 16, width - 70, block.Height - 28), block.Text, 14, d.Accent, "power");
                // Tapping the power block switches the card into details mode and pins it.
                if (controls && help && full.Contains(pointer)) { tip01Details = true; tip01Pinned = true; }
            } else if (block.Kind == 3) {
                ItemTooltipArt01.Inset(new Rect(0, yy + 5, width, block.Height - 10), Loot.RelicColor);
                Tip01Text(new Rect(10, yy + UxSdSep, width - 20, block.Height - 24), block.Text, 13, Loot.RelicColor, "relic");
            } else {
                // Kind 5 draws as 13 px gold; every other remaining kind draws as 12 px muted
                // text.
                Tip01Text(new Rect(0, yy + 4, width, block.Height - 7), block.Text, block.Kind == 5 ? 13 : 12, block.Kind == 5 ? Tip01Gold : Tip01Muted, "note");
            }
        }
        } finally {
        // Running this in finally keeps IMGUI's group stack balanced and restores the origin and
        // clip even if a block draw throws.
        GUI.EndGroup();
        tip01Origin = drawOrigin;
        tip01Clip = default(Rect);
        }
        // The scrollbar appears only when content overflows. Example: body 250 and content 500
        // give a 125 px thumb (at least 24); with at 125 of max 250, the thumb sits (250 − 125) ×
        // 0.5 = 62.5 px down the track.
        if (max > 0) {
            Rect sb = new Rect(body.xMax - 3, body.y, 3, body.height);
            Rect(sb, Tip01Line);
            float hh = Mathf.Max(24, body.height * body.height / content);
            float yy = (body.height - hh) * at / max;
            Rect(new Rect(sb.x, sb.y + yy, sb.width, hh), Tip01Violet);
        }

        // removedY is the top edge of the footer.
        float removedY = card.yMax - footer;
        // The prior card drew a fine divider here.  The alpha redesign omitted it, leaving actions visually attached
        // to the item text.  It remains a thin boundary, not a second card border.
        Rect(new Rect(card.x + 16, removedY - 2, card.width - 32, 1), Tip01Line);
        if (controls) {
            bool mobile = Tip01MobileLayout();
            // The buttons are Pin, Details and Close, plus Compare when allowed; mobile drops Pin.
            // Widths share the card width minus MobileTouch minus the gaps, so four buttons leave
            // 18 px of gaps.
            int buttons = (canCompare ? 4 : 3) - (mobile ? 1 : 0);
            float gap = 6, buttonW = (card.width - MobileTouch - gap * (buttons - 1)) / buttons;
            float x = card.x + 24;
            // Desktop preserves its authored capture affordance; touch's equal 44 x 44 targets would make it ambiguous.
            if (!mobile) {
            if (Tip01Button(new Rect(x, removedY + 3, buttonW, 44), tip01Pinned ? "Unpin" : "Pin", "pin")) {
                // Toggling the pin also records tip01SeenAt.
                tip01Pinned = !tip01Pinned; tip01SeenAt = Time.unscaledTime;
            }
            x += buttonW + gap;
            }
            if (Tip01Button(new Rect(x, removedY + 3, buttonW, 44), tip01Details ? "Summary" : "Details", "details")) {
                // Toggling details also pins the card and dismisses any open help.
                tip01Details = !tip01Details; tip01Pinned = true; tip01Help = -1;
                // The expanded stack obeys the card's full scroll span. Reset the saved primary and compare offsets
                // synchronously: waiting for a second GUI layout paint left mobile at the stale value.
                if (mobile) tip01Scroll = tip01CompareScroll = 0;
            }
            x += buttonW + gap;
            if (canCompare) {
                // The label reads Candidate when this card is the equipped side of a pair, Single
                // item when paired, and Compare otherwise. Pressing toggles pairing, chooses which
                // side is shown and resets both scroll offsets.
                if (Tip01Button(new Rect(x, removedY + 3, buttonW, 44), other ? "Candidate" : (pair ? "Single item" : "Compare"), "compare")) {
                    tip01Pinned = true; tip01Compare = !pair; tip01ShowEquipped = !other;
                    tip01Scroll = tip01CompareScroll = 0; tip01Help = -1;
                }
                x += buttonW + gap;
            }
            bool close = Tip01Button(new Rect(x, removedY + 3, buttonW, 44), "Close", "close");
            // Closing also cancels gameplay touches and suppresses the primary action until
            // release, so the closing press does not act in the game.
            if (close) { Tip01Close(true); TouchControls.CancelGameplayTouches(); GameInput.SuppressPrimaryUntilRelease(); }
        } else
            Tip01Text(new Rect(card.x + 16, removedY + 3, card.width - 32, 24), d.Status, 12, d.Worn ? Tip01Good : Tip01Muted, "status");
    }

    /// <summary>
    /// The wheel scrolls 27 px per delta unit. A left press inside the view captures a drag for
    /// this pane, and dragging subtracts the vertical pointer travel from the starting offset, so
    /// moving up scrolls down. The result is true only for a release inside the view after no real
    /// drag.
    /// </summary>
    private bool Tip01ScrollInput(Rect view, float content, int pane, ref float scroll, bool interactive) {
        if (!interactive || !GUI.enabled) return false;
        Event e = Event.current; float max = Mathf.Max(0, content - view.height); bool click = false;
        if (e.type == EventType.ScrollWheel && view.Contains(mouse)) { scroll = Mathf.Clamp(scroll + e.delta.y * 27, 0, max); e.Use(); }
        if (e.type == EventType.MouseDown && e.button == 0 && view.Contains(mouse)) {
            tip01Dragging = true; tip01DragMoved = false; tip01DragPane = pane; tip01DragStart = mouse; tip01DragScroll = scroll; tip01Capture = true;
            e.Use(); GameInput.SuppressPrimaryUntilRelease();
        }
        if (tip01Dragging && tip01DragPane == pane) {
            if (e.type == EventType.MouseDrag) {
                // A genuine drag becomes motion, not a click on whichever roll happens to be under the finger.
                if ((mouse - tip01DragStart).sqrMagnitude > 16) tip01DragMoved = true;
                scroll = Mathf.Clamp(tip01DragScroll - (mouse.y - tip01DragStart.y), 0, max); e.Use();
            }
            // rawType still reports MouseUp after another handler has used the event, so the drag
            // always ends. The event is marked used only if it is not already.
            if (e.rawType == EventType.MouseUp) {
                click = !tip01DragMoved && view.Contains(mouse); tip01Dragging = false; tip01Capture = false; if (e.type != EventType.Used) e.Use();
            }
        }
        // Keyboard scrolling is limited to the primary pane whose canonical viewport owns the focus.
        if (tip01Pinned && pane == 0 && e.type == EventType.KeyDown) {
            if (e.keyCode == KeyCode.PageDown) { scroll = Mathf.Min(max, scroll + view.height * .8f); e.Use(); }
            else if (e.keyCode == KeyCode.PageUp) { scroll = Mathf.Max(0, scroll - view.height * .8f); e.Use(); }
            else if (e.keyCode == KeyCode.Home) { scroll = 0; e.Use(); }
            else if (e.keyCode == KeyCode.End) { scroll = max; e.Use(); }
        }
        return click;
    }

    /// <summary>
    /// The label is localized once. Hover, or keyboard focus found by the control name item01 plus
    /// id, paints the violet inset and white text. In validation mode each button's physical rect
    /// is recorded under its id.
    /// </summary>
    private bool Tip01Button(Rect rect, string label, string id) {
        // Resolve once, before IMGUI's several hashed-string comparisons. This remains fully localised at runtime.
        string text = Loc.T(label);
        bool hover = rect.Contains(mouse),
            focus = GUI.GetNameOfFocusedControl() == "item01-" + id;
        ItemTooltipArt01.Inset(rect, hover || focus ? Tip01Violet : Art.Hex("687592"));
        // The style is shared, so its font size and every state's text color are reset on each
        // call.
        tip01ButtonStyle.fontSize = 12;
        var n = tip01ButtonStyle.normal; var h = tip01ButtonStyle.hover;
        var color2 = tip01ButtonStyle.focused.textColor = tip01ButtonStyle.active.textColor = hover || focus ? Color.white : Tip01Ink; var color = h.textColor = color2; n.textColor = color;
        GUI.SetNextControlName("item01-" + id);
        // The clickable area is inset 3 px on each side from the painted inset.
        bool pressed = GUI.Button(new Rect(rect.x + 3, rect.y, rect.width - 6, rect.height), text, tip01ButtonStyle);
        if (ArtAssets.ValidationMode) tip01ButtonRects[id] = Tip01Physical(rect);
        // A press clears the shared clicked flag and suppresses the primary action until release;
        // the click sound is skipped in validation mode.
        if (pressed) { clicked = false; if (!ArtAssets.ValidationMode) Sfx.Play("ui", .3f, .08f); GameInput.SuppressPrimaryUntilRelease(); }
        return pressed;
    }

    /// <summary>
    /// The help window is at most 296 px wide, or the screen width minus 24. Its height is the
    /// measured body plus 96 px for the title and Close, capped at the screen height minus 24.
    /// </summary>
    private void DrawTip01Help(Rect main) {
        string title = tip01Help == TouchJoystick26 ? "Roll quality" : StatShort((Stat)tip01Help);
        string body = tip01Help == TouchJoystick26 ? "Average quality of this item's rolled affixes within their expected ranges. It is not rarity, durability or an effect's chance." : ItemTooltipData01.StatHelp((Stat)tip01Help);
        float width = Mathf.Min(296f, VW - 24f), height = Tip01Height(body, 14, width - 32f) + 96f;
        // An opened explanation is a separate window and can be taller than its source roll. Keep all chrome on screen.
        height = Mathf.Min(height, VH - 24f);
        float x = main.xMax + UxSdSep;
        // Placement tries the right side of the card first, flips to the left on overflow, and
        // falls back to centering on the card, clamped to the screen. Example: VW 800, card xMax
        // 600 and width 296 overflow, so it flips left.
        if (x + width > VW - UxSdSep) x = main.x - width - UxSdSep;
        if (x < UxSdSep) x = Mathf.Clamp(main.center.x - width / 2f, UxSdSep, VW - width - UxSdSep);
        // The window's bottom aligns with the card's bottom, clamped to stay inside the screen.
        Rect r = new Rect(x, Mathf.Clamp(main.yMax - height, UxSdSep, VH - height - UxSdSep), width, height);
        tip01HelpPixels = Tip01Physical(r);
        Block(r);
        ItemTooltipArt01.Frame(r, Tip01Violet);
        if (tip01Help != TouchJoystick26) ItemTooltipArt01.StatIcon(new Rect(r.x + 16f, r.y + 14f, 24f, 24f), (Stat)tip01Help);
        Tip01Text(new Rect(r.x + (tip01Help == TouchJoystick26 ? 16f : 50f), r.y + 14f, width - (tip01Help == TouchJoystick26 ? 64f : 82f), 24f), title, 16, Tip01Violet, "help-title");
        Tip01Text(new Rect(r.x + 16f, r.y + 45f, width - 32f, height - 96f), body, 14, Tip01Ink, "help");
        // Close unlocks help and clears the hovered stat, so hover does not reopen it at once.
        if (Tip01Button(new Rect(r.x + 24f, r.yMax - UxTabsButtonH, width - MobileTouch, 44f), "Close", "help-close")) { tip01Help = -1; tip01HelpLocked = false; tip01HoverStat = -1; }
        // Unlocked help on non-touch input closes as soon as the pointer leaves both the card and
        // the help window.
        if (!tip01HelpLocked && !TouchControls.Active && !main.Contains(mouse) && !r.Contains(mouse)) { tip01Help = -1; tip01HoverStat = -1; }
    }

    /// <summary>
    /// Draws the hero summary strip: portrait, level and class title on the left, then a divider at
    /// x + 222 and the gear score column on the right.
    /// </summary>
    private void DrawEquipmentSummary01(Player p, Rect r) {
        Tip01EnsureStyle();
        ItemTooltipArt01.Frame(r, Tip01Violet);
        Rect portrait = new Rect(r.x + UxSdSep, r.y + 10, 46, 46);
        Texture2D tex = Icons.Portrait(p.cls); if (tex) GUI.DrawTexture(portrait, tex, ScaleMode.ScaleToFit, true);
        Tip01Text(new Rect(r.x + 70, r.y + 9, 146, 25), "LV " + p.level, 20, Tip01Ink, "hero-level");
        Tip01Text(new Rect(r.x + 70, r.y + 37, 146, 20), p.kit.Title, 13, classAccent[(int)p.cls], "hero-class");
        Rect(new Rect(r.x + 222, r.y + UxSdSep, 1, r.height - 24), Tip01Line);
        Tip01Text(new Rect(r.x + 235, r.y + 7, 111, 22), "Gear Score", 10, Tip01Muted, "gear-label");
        string score = RegionHudCount(Mathf.RoundToInt(GearScore(p)));
        // This wider value measures itself and shrinks until it fits its column.
        int size = VipGlyphSize07;
        tip01Measure.text = score; tip01Style.fontSize = size;
        // The font shrinks one point at a time until the score fits 111 px, but never below 14,
        // even if it still overflows.
        while (size > 14 && tip01Style.CalcSize(tip01Measure).x > 111) { size--; tip01Style.fontSize = size; }
        Tip01Text(new Rect(r.x + 235, r.y + 31, 111, 27), Loc.Raw(score), size, Tip01Violet, "gear-score");
    }

    public Rect ClassicItemTooltipBoundsPixels { get { return classicItemTooltipBoundsPixels; } }

    /// <summary>
    /// The frame is 40 px plus the content height, and is clamped so its right and bottom edges
    /// stay 10 px inside the screen. In validation mode its bounds are saved in physical pixels, as
    /// the safe-frame origin plus the rect scaled by ui.
    /// </summary>
    private void ItemTooltip(Item it, Vector2 at, Player p) {
        ClassicItemTooltipData d = BuildClassicItemTooltip(it, p, UxOrDeskH, false);
        float h = 40 + d.ContentHeight;
        Rect r = new Rect(Mathf.Min(at.x, VW - d.Width - 10), Mathf.Min(at.y, VH - h - 10), d.Width, h);
        if (ArtAssets.ValidationMode) classicItemTooltipBoundsPixels = new Rect(SafeFrame.Frame.position + r.position * ui, r.size * ui);
        DrawClassicItemTooltipFrame(r, d);
        DrawClassicItemTooltipLines(d, new Vector2(r.x, r.y + 34));
    }

    /// <summary>
    /// L is the ordered line list. deltas and quality are keyed by the L index of the stat line
    /// they annotate; L.Count is read just before that line is added, so the key matches its index.
    /// </summary>
    private ClassicItemTooltipData BuildClassicItemTooltip(Item it, Player p, float maximumWidth = 600f, bool mobile = false) {
        List<KeyValuePair<string, Color>> L = new List<KeyValuePair<string, Color>>();
        Dictionary<int, KeyValuePair<string, Color>> deltas = new Dictionary<int, KeyValuePair<string, Color>>();
        Item toolEq = p.inv.Equipped(it.slot);
        // A tooltip for the item already worn compares against nothing, so it shows no deltas and
        // no losses.
        if (toolEq == it) toolEq = null;                                  // tooltip for something already worn
        L.Add(new KeyValuePair<string, Color>(it.name, it.Color));
        string eraRank = Loot.SlotName(it.slot, it.anyClass ? p.cls : it.forClass);
        bool tooltipRelic = Loot.IsRelic(it);
        // The era suffix is added only for slots whose enum value is 5 or less.
        L.Add(new KeyValuePair<string, Color>((tooltipRelic ? "Relic" : it.rarity.ToString()) + " " + eraRank
            + " · Item Level " + it.ilvl + ((int)it.slot <= 5 ? " · " + GearStyle.EraNames[(int)GearStyle.EraOf(it)] + " era" : ""), Art.Hex("a09880")));
        if (!it.CanUse(p.cls)) L.Add(new KeyValuePair<string, Color>("Requires " + it.forClass, Art.Hex("ff5a5a")));
        if (it.slot == Slot.Weapon && it.kills > 0) {
            int tier = it.VetTier;
            // Each veteran tier adds 2% damage, so tier 2 shows +4%. The next threshold is shown
            // while the tier is below the length of VetNeed.
            L.Add(new KeyValuePair<string, Color>("Kills " + it.kills.ToString("N0")
                + (tier <= 0 ? "" : "  ·  " + Item.VetName[tier].ToUpperInvariant() + " (+" + tier * 2 + "% damage)")
                + (tier < Item.VetNeed.Length ? "  ·  next at " + Item.VetNeed[tier].ToString("N0") : ""), Art.Hex("ff9a7a")));
        }
        Dictionary<int, float> quality = new Dictionary<int, float>();
        float qualitySum = 0f; int qualityCount = 0;
        foreach (StatRoll sr in it.stats) {
            float q = Loot.RollQuality(it, sr);
            // A negative quality means the roll has no rating; it is left out of both the marker
            // and the average.
            if (q >= 0f) { quality[L.Count] = q; qualitySum += q; qualityCount++; }
            if (toolEq != null) {
                // A delta shows when the difference reaches 0.05. It prints as a whole number when
                // the fractional part is under 0.05: 3.02 gives "+3", 2.5 gives "+2.5", and −1.5
                // gives "-1.5".
                float dv = sr.value - toolEq.Get(sr.stat);
                if (Mathf.Abs(dv) >= 0.05f)
                    deltas[L.Count] = new KeyValuePair<string, Color>((dv > 0 ? "+" : "") + (Mathf.Abs(dv % 1f) < .05f ? dv.ToString("0") : dv.ToString("0.0")),
                        dv > 0f ? Art.Hex("6aff8a") : Art.Hex("ff6a6a"));
            }
            L.Add(new KeyValuePair<string, Color>(Loot.Format(sr), sr.implicitStat ? Color.white : Art.Hex("8fb0ff")));
        }
        // Roll quality: the average of the rolled values' positions within their expected ranges.
        if (qualityCount >= 2) {
            float rollQuality = qualitySum / qualityCount;
            L.Add(new KeyValuePair<string, Color>("Roll quality: " + Mathf.RoundToInt(rollQuality * 100) + "%" + (rollQuality >= .9f ? "  ·  near perfect" : ""),
                rollQuality >= .9f ? Art.Hex("ffd27a") : rollQuality >= .6f ? Art.Hex("b8c8a0") : Art.Hex("8a8070")));
        }
        // When this replaces a worn item, tell the player what they will lose, including
        // the veteran progress they'll leave behind.
        if (toolEq != null) {
            // A stat counts as lost when the worn item has it positive and the new item's value
            // for it is zero or below.
            foreach (StatRoll sr in toolEq.stats)
                if (it.Get(sr.stat) <= 0f && sr.value > 0f) L.Add(new KeyValuePair<string, Color>("lose: " + Loot.Format(sr), Art.Hex("b05a5a")));
            if (toolEq.slot == Slot.Weapon && toolEq.VetTier > 0)
                L.Add(new KeyValuePair<string, Color>("lose: " + Item.VetName[toolEq.VetTier].ToUpperInvariant() + " veteran bonus (+" + toolEq.VetTier * 2 + "% damage, " + toolEq.kills.ToString("N0") + " kills)", Art.Hex("b05a5a")));
        }
        int wrap = -1;
        // Newly learned Powers are called out while the Codex does not yet contain them.
        if (it.power != Power.None && !p.codex.Contains((int)it.power)) L.Add(new KeyValuePair<string, Color>("* NEW POWER - not in your Codex yet", Art.Hex("ffd27a")));
        if (tooltipRelic) {
            Loot.PowerDef skill = Loot.Def(it.power);
            bool worn = p.inv.Equipped(it.slot) == it;
            bool active = worn && Relics.Active(p) == it.power;
            // The key hint appears only for the active worn relic and only on non-touch input.
            string keys = active && !TouchControls.Active ? " [" + Keybinds.Label(GameInput.K.V) + "]" : "";
            L.Add(new KeyValuePair<string, Color>(Loc.Raw(Loc.T("RELIC SKILL") + keys + ": " + Loc.T(skill.skill) + "  (" + Mathf.RoundToInt(skill.skillCd) + "s)"), Loot.RelicColor));
            if (worn) L.Add(new KeyValuePair<string, Color>(active ? "SKILL SELECTED" : "Select this skill in the inventory.", active ? Art.Hex("6aff8a") : Art.Hex("a09880")));
        }
        if (it.power != Power.None) {
            // wrap marks the power description, the one line given 40 px and left out of width
            // measurement.
            wrap = L.Count;
            L.Add(new KeyValuePair<string, Color>(Loot.Def(it.power).desc, it.rarity == Rarity.Mythic ? Art.Hex("ff6a9a") : Art.Hex("ff9a2e")));
        }
        Item equipped = p.inv.Equipped(it.slot);
        if (equipped != it) {
            if (equipped != null) {
                float diff = it.Score() - equipped.Score();
                // Example: scores 120 against 100 give "Upgrade: +20%", and 80 against 100 give
                // "Downgrade: -20%". An equipped score of zero reports 100%.
                float pct = equipped.Score() > 0 ? (diff / equipped.Score()) * 100 : 100;
                L.Add(new KeyValuePair<string, Color>((diff >= 0 ? "Upgrade: +" : "Downgrade: ") + Mathf.RoundToInt(pct) + "% power vs. equipped", diff >= 0 ? Art.Hex("66ff66") : Art.Hex("ff6666")));
            } else {
                L.Add(new KeyValuePair<string, Color>("Empty slot: upgrade!", Art.Hex("66ff66")));
            }
            // Sell value of the item, shown on the thing itself.
            L.Add(new KeyValuePair<string, Color>("Sell value: " + p.inv.SalvageValue(it) + " gold", Art.Hex("ffd34a")));
        } else L.Add(new KeyValuePair<string, Color>("Equipped", Art.Hex("a09880")));

        // Width starts at 360 and grows to the widest line plus 28 px, with 118 px more for a
        // quality column or else 54 px for a delta. A line with both reserves only 118. The result
        // is rounded up and then capped at maximumWidth.
        float width = 360;
        for (int i = 0; i < L.Count; i++) {
            if (i == wrap) continue;
            style.fontSize = i == 0 ? 17 : 13;
            float minimum = style.CalcSize(new GUIContent(Loc.T(L[i].Key))).x + 28;
            if (quality.ContainsKey(i)) minimum += 118;
            else if (deltas.ContainsKey(i)) minimum += 54;
            width = Mathf.Max(width, minimum);
        }
        width = Mathf.Min(Mathf.Ceil(width), maximumWidth);
        float[] heights = new float[L.Count];
        float total = 0f;
        // Lines are 20 px tall and the wrap line is 40 px. On mobile each line is measured wrapped
        // to the width minus 28 and minus its reserve (at least 40), plus 4, and never below 20.
        for (int i = 0; i < L.Count; i++) {
            float value = i == wrap ? 40 : 20;
            if (mobile) {
                float reserve = quality.ContainsKey(i) ? 118 : deltas.ContainsKey(i) ? 54 : 0;
                style.fontSize = i == 0 ? 17 : 13; style.wordWrap = true;
                value = Mathf.Max(20, Mathf.Ceil(style.CalcHeight(new GUIContent(SafeText(Loc.T(L[i].Key))), Mathf.Max(40, width - 28 - reserve))) + 4);
            }
            heights[i] = value; total += value;
        }
        // wordWrap is turned off again because the style is shared with other drawing.
        style.wordWrap = false;
        return new ClassicItemTooltipData{Item = it, SlotName = eraRank, Lines = L, Deltas = deltas, Quality = quality,
            Heights = heights, ContentHeight = total, Width = width, WrapIndex = wrap, Mobile = mobile};
    }
}
}
