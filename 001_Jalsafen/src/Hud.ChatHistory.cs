/*
 * Draws the in-game chat with Unity IMGUI and the legacy class picker. Chat can appear as a
 * scrollable history panel with paging buttons and a 120-character input, as a fading preview of
 * recent lines while chat is closed, or as speech bubbles anchored to screen points.
 * DrawChat09Runtime maps the mouse into pixel space as chat09Pointer before drawing, and the draw
 * methods share chat09Frame, chat09Panel, chat09Rows and chatScroll. Methods that narrow
 * chat09Frame put it back in a finally block, so later layout still reads the caller's frame. The
 * class picker selects one of six banners by click or number key, then either picks a guest class
 * or sends a hero creation request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {
    /// <summary>
    /// Rebuilds the wrapped rows of every message on each call and draws them from the newest at
    /// the bottom upward. chatScroll counts the rows hidden below the viewport, so 0 keeps the view
    /// pinned to the newest message. d is the density scale and lh the row height in pixels.
    /// </summary>
    void DrawChat09History(bool touch, float d, float lh) {
        float pad = 10 * d, gap = 6 * d, head = 52 * d, act = MobileTouch * d;
        // Width and height are capped per device but always leave a 24*d margin inside the frame.
        // For example, with d=1 and a frame 400 wide, a desktop panel is min(510, 376) = 376 wide.
        float w = Mathf.Min((touch ? 620 : 510) * d, chat09Frame.width - 24 * d), hmax = Mathf.Min((touch ? 560 : 420) * d, chat09Frame.height - 24 * d);
        // On touch the panel bottom sits 12*d above the frame bottom. On desktop it is lifted by
        // up to 150*d, depending on spare height. Example: frame height 800 and hmax 420 leave 368
        // spare, so the bottom sits 150 above yMax and the top 570 above. The outer Max keeps the
        // top at least 12*d below the frame top.
        Rect panel = chat09Panel = new Rect(chat09Frame.x + 12 * d,
            Mathf.Max(chat09Frame.y + 12 * d, (touch ? chat09Frame.yMax - 12 * d : chat09Frame.yMax - Mathf.Min(150 * d, Mathf.Max(12 * d, chat09Frame.height - hmax - 12 * d))) - hmax), w, hmax);
        // Converts the pixel panel back into UI units relative to SafeFrame, by subtracting the
        // frame origin and dividing by ui, before passing it to Block.
        if (!chat09DrawingFixture) Block(UnityEngine.Rect.MinMaxRect(
            (panel.x - SafeFrame.Frame.x) / ui, (panel.y - SafeFrame.Frame.y) / ui, (panel.xMax - SafeFrame.Frame.x) / ui, (panel.yMax - SafeFrame.Frame.y) / ui));
        Chat09Fill(panel, new Color(0.035f, 0.03f, 0.07f, 0.94f)); Chat09Border(panel, new Color(0.65f, 0.43f, 0.9f, 0.75f)); Chat09Fill(new Rect(panel.x + 1, panel.y + 1, panel.width - 2, 2 * d), new Color(0.58f, 0.3f, 0.9f, 0.85f));
        Rect close = new Rect(panel.xMax - pad - 44 * d, panel.y + 4 * d, 44 * d, 44 * d);
        // On touch, closing only hides the mobile sheet. On desktop it closes chat and clears
        // keyboard focus. Both paths return at once, so nothing else is drawn this frame.
        if (Chat09Button(close, "X", true)) {if (touch) { mobileChatSheet = false; return; } chatOpen = false; GUI.FocusControl(null); return; }
        string title = Loc.T("CHAT"); Chat09Label("title", new Rect(panel.x + pad, panel.y + 4 * d, panel.width - 80 * d, head - 8 * d), title, ChatText09.FitLine(title, chat09Heading, panel.width - 80 * d), Art.Hex("dfcef5"), chat09Heading);

        // The viewport is at least one row high, which guarantees visible >= 1 below.
        Rect viewport = chat09Viewport = new Rect(panel.x + pad, panel.y + head, panel.width - 2 * pad, Mathf.Max(lh, panel.height - head - act - gap));
        // Each row keeps its source line for link and colour lookup, and the full cleaned text for
        // the label. Chat09Layout supplies the wrapping at the viewport width minus 12*d.
        chat09Rows.Clear();
        foreach (Net.ChatLine line in Chat09Source) {
            if (line == null) continue; Chat09Cached cached = Chat09Layout(line, viewport.width - 12 * d);
            foreach (string row in cached.layout.lines) chat09Rows.Add(new Chat09Row { source = line, text = row, original = cached.text });
        }
        // max is the number of rows beyond one screen. For example, 30 rows with 10 visible gives
        // max 20.
        int visible = Mathf.Max(1, Mathf.FloorToInt(viewport.height / lh)); int max = Mathf.Max(0, chat09Rows.Count - visible);
        // Scrolling the wheel up gives a negative delta and moves 3 rows toward older messages.
        // The event is only used while the pointer is inside the panel.
        Event scroll = Event.current; if (scroll.type == EventType.ScrollWheel && panel.Contains(chat09Pointer)) { chatScroll += scroll.delta.y < 0 ? 3 : -3; scroll.Use(); }
        chatScroll = Mathf.Clamp(chatScroll, 0, max);
        // start indexes the bottom-most drawn row. It becomes -1 when there are no rows, which
        // selects the empty-state label.
        int start = chat09Rows.Count - 1 - chatScroll;
        GUI.BeginClip(Chat09Local(viewport));
        // While inside the clip, chat09Frame is swapped to the viewport. The finally block
        // restores it and always ends the clip, even if drawing throws.
        Rect drawFrame = chat09Frame; chat09Frame = viewport; try {
        if (start < 0) { string empty = Loc.T("No messages yet - say hi!"); Chat09Label("empty", viewport, empty, ChatText09.FitLine(empty, chat09Body, viewport.width), new Color(1,1,1,.5f)); }
        for (int i = 0; i < visible && start - i >= 0; i++) {
            // Row i is placed i+1 line heights above the viewport bottom, so i=0 is the newest
            // visible row.
            Chat09Row row = chat09Rows[start - i]; Rect r = new Rect(viewport.x, viewport.yMax - (i + 1) * lh, viewport.width, lh);
            Chat09Link(row.source, r, true); r.x += 6 * d; r.width -= 12 * d; Chat09Label("history", r, row.original, row.text, Chat09Color(row.source));
        }
        } finally { chat09Frame = drawFrame; GUI.EndClip(); }

        float foot = panel.yMax - act; Rect prev = new Rect(panel.x + pad, foot, 44 * d, 44 * d), next = new Rect(prev.xMax + gap, foot, 44 * d, 44 * d);
        // Paging moves by visible-1 rows so that one row overlaps between pages, and by at least
        // one row. With 10 visible rows, each press moves 9.
        if (Chat09Button(prev, "<<", chatScroll < max)) chatScroll = Mathf.Min(max, chatScroll + Mathf.Max(1, visible - 1));
        if (Chat09Button(next, ">>", chatScroll > 0)) chatScroll = Mathf.Max(0, chatScroll - Mathf.Max(1, visible - 1));
        Rect input = chat09Input = new Rect(next.xMax + gap, foot, panel.xMax - pad - next.xMax - gap, 44 * d);
        // Reads the fixture draft, the mobile text on touch, or the desktop draft. Clean limits
        // the value to 120 characters.
        string value = ChatText09.Clean(chat09FixtureActive ? chat09Draft : touch ? mobileChat : chatDraft, 120);
        // The counter width is measured from the widest text, "120 / 120", so the field does not
        // resize as the count changes.
        chat09Counter = $"{value.Length} / 120"; float counterW = chat09Body.CalcSize(new GUIContent("120 / 120")).x + 12 * d;
        Rect field = new Rect(input.x, input.y, Mathf.Max(1, input.width - counterW), input.height);
        Chat09Fill(input, new Color(0.065f, 0.055f, 0.11f, 0.98f)); Chat09Border(input, Art.Hex("a477dc"));
        if (touch) {
            string text = value.Length > 0 ? value : Loc.T(Net.Connected || chat09DrawingFixture ? "Write a message..." : "Not connected");
            string fit = ChatText09.FitLine(text, chat09Body, Mathf.Max(1, field.width - 16 * d));
            Chat09Label("input", new Rect(field.x + 8 * d, field.y, Mathf.Max(1, field.width - 16 * d), field.height), text, fit, new Color(1,1,1,.75f), null, 1, fit != text);
            // A left click on the input while connected consumes the click, snaps the history to
            // the newest row and opens the platform text entry with the current value.
            if (!chat09DrawingFixture && input.Contains(chat09Pointer) && clicked && clickButton == 0 && Net.Connected) { clicked = false; chatScroll = 0; mobileChat = value; MobileText.Open("chat", "Say something", value, MobileText.Kind.Chat, 120); }
        } else {
            // The edited value is cleaned again and written back to whichever draft it was read
            // from.
            GUI.SetNextControlName("chat"); string edited = ChatText09.Clean(GUI.TextField(Chat09Local(field), value, 120, chat09Field), 120);
            if (chat09FixtureActive) chat09Draft = edited; else chatDraft = edited;
            // chatFocus is a one-shot request: it focuses the field once and clears itself. The
            // counter then reflects the edited length.
            if (chatFocus && !chat09DrawingFixture) { GUI.FocusControl("chat"); chatFocus = false; } chat09Counter = $"{edited.Length} / 120";
        }
        Chat09Label("counter", new Rect(field.xMax + 4 * d, input.y, counterW - 8 * d, input.height), chat09Counter, chat09Counter, new Color(.8f,.73f,.9f));
    }

    /// <summary>
    /// Shows up to 4 rows on touch or 8 on desktop, taken from the newest messages and stacked
    /// upward from baseY. Each line fades over the last 2 seconds of a 12- or 14-second life.
    /// Scroll and rows are reset so that reopening history starts at the newest message.
    /// </summary>
    void DrawChat09Closed(bool touch, float d, float lh) {
        chatScroll = 0; chat09Rows.Clear(); int limit = touch ? 4 : 8;
        float w = Mathf.Min((touch ? 430 : 480) * d, chat09Frame.width - 32 * d), baseY = touch ? chat09Frame.y + Mathf.Min(chat09Frame.height * .42f, 170 * d) : chat09Frame.yMax - Mathf.Min(210 * d, chat09Frame.height * .28f);
        // When ChatClear16 is set on desktop, the preview is raised so its bottom stays above a
        // band 230 UI units high at the bottom of VH.
        if (!touch && !chat09DrawingFixture && ChatClear16) baseY = Mathf.Min(baseY, chat09Frame.y + (VH - 230) * ui - lh - 7 * d);
        float minY = chat09Frame.y + 8 * d;
        // On touch, minY is pushed below each HUD block whose x-range overlaps the preview column
        // from protectX to protectX+w. baseY is then lowered to fit limit rows, capped at half the
        // frame height.
        if (touch && !chat09DrawingFixture) {
            bool region = ChatClear16 && regionHudRect.height > 0; float protectX = chat09Frame.x + 16 * d;
            bool protect = socialPartyMovedForEmail06.width > 0 && noticeProtect10.xMin < protectX + w && noticeProtect10.xMax > protectX;
            bool party = socialPartyMovedForEmail06.width > 0 && socialPartyMovedForEmail06.xMin < protectX + w && socialPartyMovedForEmail06.xMax > protectX;
            if (region) minY = Mathf.Max(minY, chat09Frame.y + regionHudRect.yMax * regionHudScale + 6 * d);
            if (protect) minY = Mathf.Max(minY, noticeProtect10.yMax + 6 * d);
            if (party) minY = Mathf.Max(minY, socialPartyMovedForEmail06.yMax + 6 * d);
            if (region || protect || party) baseY = Mathf.Max(baseY, Mathf.Min(minY + limit * lh, chat09Frame.y + chat09Frame.height * .5f));
        }
        int shown = 0; float now = Time.unscaledTime; IList<Net.ChatLine> chat = Chat09Source;
        for (int i = chat.Count - 1; i >= 0 && shown < limit; i--) {
            // Example on touch: a line aged 11 s gets (12-11)/2 = 0.5 alpha, one aged 10 s or less
            // gets 1, and one aged 12 s or more is skipped.
            Net.ChatLine line = chat[i]; if (line == null) continue; float alpha = chat09DrawingFixture ? 1 : Mathf.Clamp01(((touch ? 12 : 14) - (now - line.t)) / 2f);
            if (alpha <= 0) continue; Chat09Cached cached = Chat09Layout(line, w - 16 * d);
            // Uses a two-line wrap unless only one row of budget is left. Each wrap is built once
            // and cached in cached.two or cached.one.
            ChatText09.Layout layout = Mathf.Min(2, limit - shown) != 1 ? (cached.two ?? (cached.two = ChatText09.Wrap(cached.text, chat09Body, w - 16 * d, 2))) : (cached.one ?? (cached.one = ChatText09.Wrap(cached.text, chat09Body, w - 16 * d, 1))); float h = layout.lines.Length * lh;
            // Stops at the first line that would rise above minY, so older lines are never drawn
            // over the protected areas.
            Rect r = new Rect(chat09Frame.x + 16 * d, baseY - shown * lh - h, w, h); if (r.y < minY) break;
            // chat09Panel grows to the union of every drawn row rectangle.
            chat09Panel = shown == 0 ? r : UnityEngine.Rect.MinMaxRect(Mathf.Min(chat09Panel.x, r.x), Mathf.Min(chat09Panel.y, r.y), Mathf.Max(chat09Panel.xMax, r.xMax), Mathf.Max(chat09Panel.yMax, r.yMax));
            Chat09Fill(r, new Color(0.025f, 0.02f, 0.055f, .64f * alpha)); Chat09Link(line, r, LiveClicks, alpha);
            for (int j = 0; j < layout.lines.Length; j++) Chat09Label("preview", new Rect(r.x + 8 * d, r.y + j * lh, r.width - 16 * d, lh), cached.text, layout.lines[j], Chat09Color(line, alpha), null, layout.lines.Length, layout.clipped);
            shown += layout.lines.Length;
        }
        if (!touch && Net.Connected) { string hint = Loc.T("ENTER TO CHAT"); Chat09Label("hint", new Rect(chat09Frame.x + 16 * d, baseY + 4 * d, w, lh), hint, ChatText09.FitLine(hint, chat09Body, w), new Color(1,1,1,.35f)); }
    }

    /// <summary>
    /// UxChatRoute can take over the whole draw. The density passed on is the absolute horizontal
    /// GUI scale, at least 1.
    /// </summary>
    void DrawChat09Runtime(bool touch, bool history) {
        if (UxChatRoute(touch, history)) return; PruneChat09Bubbles(Time.unscaledTime);
        Matrix4x4 matrix = GUI.matrix; Vector3 p = matrix.MultiplyPoint3x4(new Vector3(mouse.x, mouse.y, 0)); chat09Pointer = new Vector2(p.x, p.y);
        DrawChat09Pixels(SafeFrame.Frame, touch, history, Mathf.Max(1f, Mathf.Abs(matrix.m00)), Matrix4x4.identity);
    }

    void DrawChatSheet() { DrawChat09Runtime(true, true); }

    /// <summary>
    /// Returns without drawing for empty text, zero alpha, or frames under 100x60. The cache key
    /// includes the font, size, line budget, locale version, width, padding and density, so a
    /// change to any of them rebuilds the layout.
    /// </summary>
    void DrawChatBubble09(Vector2 anchor, string value, float alpha, Rect frame, bool touch, float density, Matrix4x4 pixelsToGui) {
        if (string.IsNullOrEmpty(value) || alpha <= 0 || frame.width < 100 || frame.height < 60) return;
        if (UxChatBubble(anchor, value, alpha, frame, touch)) return;
        Matrix4x4 matrix = GUI.matrix; Color color = GUI.color; Rect drawFrame = chat09Frame; chat09Frame = frame; Chat09Styles(touch, density);
        float d = Mathf.Max(1, density), pad = 10 * d, lineHeight = Mathf.Ceil(Mathf.Max(chat09Body.lineHeight, chat09Size * 1.24f));
        // The line budget is the frame height minus padding and the tail allowance, divided by the
        // line height, and is at least 1.
        float width = Mathf.Min(360 * d, frame.width - 16 * d); int lines = Mathf.Max(1, Mathf.FloorToInt((frame.height - 2 * pad - 16 * d) / lineHeight));
        Chat09BubbleContext key = new Chat09BubbleContext { font = chat09Font, size = chat09Size, maxLines = lines, locale = Loc.Version, width = width, pad = pad, lineHeight = lineHeight, density = d }; Chat09BubbleCached cached = FindChat09Bubble(value, key, Time.unscaledTime);
        if (cached == null) {
            // The bubble width follows the single-line text width plus padding, clamped between
            // 80*d and the cap.
            string text = ChatText09.Clean(Loc.T(value), 120); float bubbleW = Mathf.Min(width, Mathf.Max(80 * d, chat09Body.CalcSize(new GUIContent(text)).x + 2 * pad));
            ChatText09.Layout layout = ChatText09.Wrap(text, chat09Body, bubbleW - 2 * pad, lines);
            cached = new Chat09BubbleCached { text = text, layout = layout, width = bubbleW, height = layout.lines.Length * lineHeight + 2 * pad }; StoreChat09Bubble(value, cached, Time.unscaledTime);
        }
        string bubble = cached.text; ChatText09.Layout wrapped = cached.layout;
        // The box is centred on the anchor and sits 10*d above it to leave room for the tail,
        // clamped 8*d inside the frame.
        Rect box = new Rect(Mathf.Clamp(anchor.x - cached.width / 2, frame.x + 8 * d, frame.xMax - cached.width - 8 * d), Mathf.Clamp(anchor.y - cached.height - 10 * d, frame.y + 8 * d, frame.yMax - cached.height - 8 * d), cached.width, cached.height);
        try {
            // Draws in pixel space through pixelsToGui. The finally block restores the matrix,
            // colour, clip and chat09Frame.
            GUI.matrix = pixelsToGui; GUI.color = Color.white; GUI.BeginClip(frame); Chat09Fill(box, new Color(.97f,.96f,1,.96f * alpha)); Chat09Border(box, new Color(.19f,.13f,.28f,alpha), d);
            // The tail goes on the side of the box facing the anchor, and its x is clamped to stay
            // within the padding.
            float tailX = Mathf.Clamp(anchor.x, box.x + pad, box.xMax - pad), tailY = anchor.y < box.center.y ? box.y - 5 * d : box.yMax;
            // The tail is drawn only when its full 5*d height lies inside the frame.
            if (tailY >= frame.y && tailY + 5 * d <= frame.yMax) Chat09Fill(new Rect(tailX - 3 * d, tailY, 6 * d, 5 * d), new Color(.97f,.96f,1,.96f * alpha));
            for (int i = 0; i < wrapped.lines.Length; i++) Chat09Label("bubble", new Rect(box.x + pad, box.y + pad + i * lineHeight, box.width - 2 * pad, lineHeight), bubble, wrapped.lines[i], new Color(.14f,.1f,.2f,alpha), null, wrapped.lines.Length, wrapped.clipped);
        } finally { GUI.EndClip(); GUI.matrix = matrix; GUI.color = color; chat09Frame = drawFrame; }
    }

/// <summary>
/// Routes to the unified class screen first, then the desk layout, and otherwise to
/// DrawClassSelection03.
/// </summary>
void DrawClassBanners(bool guest) { if (UxClassRouted) { DrawClassUnified(guest); return; } if (UxClassDeskRouted) DrawClassDesk(guest); else DrawClassSelection03(guest); }
    void DrawClassBannersLegacy(bool guest) {
        if (!bannerStage) bannerStage = gameObject.AddComponent<ClassBannerStage>();
        float now = Time.unscaledTime;
        // A QA pick from 0 to 5 overrides both the guest and the character-creation class.
        int qaPick = Entitlements.TakeQaPick(); if (qaPick >= 0 && qaPick < 6) { csClass = guestClass = qaPick; }
        int sel = guest ? guestClass : csClass;
        if (!this.csCampBackground) this.csCampBackground = Resources.Load<Texture2D>("Art/UI/hero_selection_campfire");
        if (this.csCampBackground) GUI.DrawTexture(Bleed(new Rect(0, 0, VW, VH)), this.csCampBackground, ScaleMode.ScaleAndCrop, false);
        else Rect(new Rect(0, 0, VW, VH), MhC("101826"));
        Rect(new Rect(0, 0, VW, VH), MhC("05070c", .38f));

        // Six banners and five gaps fit into VW minus 160, with each banner capped at 300. With
        // VW=1920, each banner is (1920-160-110)/6 ≈ 293 wide.
        float gap = 22, bw = Mathf.Min(300, (VW - 160 - gap * 5) / 6), strip = bw * 6 + gap * 5, x0 = Mathf.Round(VW / 2 - strip / 2);
        float bannerH = guest ? 190f : 262f, bannerTop = 150f, y0 = bannerTop + 12f;
        float zoneBottom = Mathf.Min(600f, VH - y0 - bannerH - 70), bannerBottom = y0 + zoneBottom + 28;
        Rect head = new Rect(VW / 2 - 470, 26, 940, 96);
        MhFrame(head, true);
        string heading = guest ? "CHOOSE YOUR CLASS" : "FORGE A NEW HERO";
        SelectionPixel(new Rect(head.x + 40, head.y + 20, head.width - 80, 56), heading, 5.6f, MhCream, true, false);

        Rect track = new Rect(x0 - 70, bannerTop, strip + 140, 10);
        Rect(new Rect(track.x, track.y + 3, track.width, track.height), new Color(0, 0, 0, .5f));
        Rect(track, MhC("2a2d36")); Rect(new Rect(track.x, track.y, track.width, 2), MhC("5a5f6e"));
        foreach (float tx in new[] { track.x, track.xMax }) { Rect(new Rect(tx - 9, track.y - 4, 18, 18), MhBronze); Rect(new Rect(tx - 9, track.y - 4, 18, 3), MhBronzeLit); }
        ClassLantern(new Vector2(track.x - 30, bannerTop + 20), now);
        ClassLantern(new Vector2(track.xMax + 30, bannerTop + 20), now + 1.3f);

        int hover = -1;
        // Hover is tested on the unlifted rectangles, so lifting a banner does not change which
        // one is hovered. The last match wins.
        for (int i = 0; i < 6; i++) { Rect wide = new Rect(x0 + i * (bw + gap), y0, bw, zoneBottom); if (wide.Contains(mouse)) hover = i; }
        for (int i = 0; i < 6; i++) {
            bool sel_ = i == sel, hov = i == hover, seal = i == 3 && !Onboarding.TaoistOpen;
            // The selected banner is lifted 10 units and a hovered one 4.
            float liftStep = sel_ ? 10 : hov ? 4 : 0;
            Rect r = new Rect(x0 + i * (bw + gap), y0 + liftStep, bw, zoneBottom);
            ClassBanner(r, i, sel_, hov, seal, now);
            // A click still selects a sealed class, but it also triggers the seal shake and
            // reports the click to Onboarding.
            if (hov && clicked && clickButton == 0) { clicked = false; if (i != sel) { Sfx.Play("ui", .6f, .08f); bannerPickT = now; } if (seal) { sealShake = 1f; Onboarding.SealClicked(); } if (guest) guestClass = i; else csClass = i; sel = i; }
        }
        bannerStage.Select(sel);
        // Key code 49 is Alpha1, so keys 1 to 6 select banners. The keys are ignored while the
        // hero name field has focus.
        for (int i = 0; i < 6; i++) if (Event.current.type == EventType.KeyDown && (int)Event.current.keyCode == 49 + i && GUI.GetNameOfFocusedControl() != "heroname") { Event.current.Use(); if (guest) guestClass = i; else csClass = i; sel = i; bannerPickT = now; Sfx.Play("ui", .6f, .08f); if (i == 3 && !Onboarding.TaoistOpen) { sealShake = 1f; Onboarding.SealClicked(); } }

        Rect res = new Rect(x0 - 40, bannerBottom, strip + 80, bannerH);
        MhFrame(res, false);
        ClassKit kit = Kit(sel);
        bool sealed_ = sel == 3 && !Onboarding.TaoistOpen;
        style.wordWrap = true;
        Text(new Rect(res.x + 60, res.y + 18, res.width - 120, 46), sealed_ ? SealText : kit.Lore, 17, MhCream, TextAnchor.UpperCenter, true);
        style.wordWrap = false;
        float cy = res.y + 66;
        Rect go = new Rect(res.xMax - 40 - 380, cy + (guest ? 6 : 18), 380, 80);
        string goLabel = sealed_ ? "SEALED UNTIL LV 50" : (guest ? "PLAY " : "CREATE ") + kit.Title.ToUpperInvariant();
        // An unowned Awakened or Soulreaper class replaces the create controls with its offer and
        // ends the draw.
        if (kit.Class == PlayerClass.Awakened && !Entitlements.Owns(PlayerClass.Awakened)) { DrawAwakenedLegacyOffer24(res, cy, go, guest); return; }
        if (kit.Class == PlayerClass.Soulreaper && !Entitlements.Owns(PlayerClass.Soulreaper)) { SoulreaperOffer(res, cy, go, guest); return; }
        if (kit.Class == PlayerClass.Soulreaper && ClassQuietButton(new Rect(go.x + 40, go.yMax + 12, go.width - 80, 40), "TEST MODE")) { Game.StartTrial(PlayerClass.Soulreaper); return; }

        if (guest) {
            Text(new Rect(res.x + 44, cy + 10, go.x - res.x - 80, 30), "You start as a guest - link an account anytime to keep your hero.", 15, MhMuted, TextAnchor.MiddleLeft, true);
            Text(new Rect(res.x + 44, cy + 44, go.x - res.x - 80, 52), TouchControls.Active ? "Left thumb moves - hold ATTACK - drag a skill to aim" : "WASD move - mouse aims - left click attacks - Space dashes", 14, MhC("7d8aa6"), TextAnchor.UpperLeft, true);
            bool enter = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            // A guest confirms with the button or Enter, but the class is only chosen if it is
            // owned.
            if (ClassGoButton(go, goLabel, !sealed_) || (enter && !sealed_)) { if (enter) Event.current.Use(); if (Entitlements.Owns(kit.Class)) Game.ChooseClass(kit.Class); return; }
            if (Player.I && ClassQuietButton(new Rect(res.x + 30, res.yMax - 52, 150, 38), "Back")) Game.ChoosingClass = false;
            return;
        }

        Text(new Rect(res.x + 44, cy, 300, 22), "Hero name", 15, MhMuted, TextAnchor.MiddleLeft, true);
        Rect field = new Rect(res.x + 44, cy + 26, Mathf.Min(420, go.x - res.x - 280), 52); Rect(field, MhC("0b0f17")); Frame(field, MhC("5c6680"), 2);
        GUI.SetNextControlName("heroname");
        csName = TF(new Rect(field.x + 8, field.y + 8, field.width - 16, field.height - 16), csName, 16, MobileText.Kind.Text, "heroname");
        if (csNameFocus) { GUI.FocusControl("heroname"); csNameFocus = false; }
        Rect dice = new Rect(field.xMax + 16, field.y, 200, 52);
        if (ClassDiceButton(dice)) csName = nameA[UnityEngine.Random.Range(0, nameA.Length)] + nameB[UnityEngine.Random.Range(0, nameB.Length)];
        // The pattern requires a letter followed by 1 to 15 letters, digits, spaces, underscores
        // or hyphens, so 2 to 16 characters in total. "A" fails and "Ab_1" passes.
        string nm = (csName ?? "").Trim(); bool valid = System.Text.RegularExpressions.Regex.IsMatch(nm, @"^[A-Za-z][A-Za-z0-9 _-]{1,15}$");
        Text(new Rect(field.x, field.yMax + 6, 520, 20), "2-16 characters, starting with a letter", 13, nm.Length > 0 && !valid ? Art.Hex("ff8a7a") : MhC("7d8aa6"), TextAnchor.MiddleLeft, true);
        if (!string.IsNullOrEmpty(csError)) Text(new Rect(res.x, res.yMax - 36, res.width, 22), csError, 15, Art.Hex("ff8a7a"), TextAnchor.MiddleCenter, true);
        bool actEnter = (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) || TakeMobileEnter();
        bool can = valid && !csBusy && !sealed_ && Entitlements.Owns(kit.Class);
        // csBusy blocks a second submit. The result callback clears it and then either shows an
        // error or stores the new slot and enters the character. The second callback also clears
        // csBusy.
        if (ClassGoButton(go, csBusy ? "FORGING..." : goLabel, can) || (actEnter && can)) if (!csBusy) { csBusy = true; csError = ""; Online.WithSeat(() => Online.CreateChar(nm, kit.Class, "{}", 1, "LumenVale", (row, err) => { csBusy = false; if (row == null) { csError = err ?? "Could not create"; return; } if (row.cls == "Taoist") Onboarding.TaoistCreated(); csCreateSlot = -1; csSel = row.slot; Game.EnterCharacter(row); }), () => csBusy = false); }
        // Cancel or Escape leaves creation by clearing the create slot and the error.
        if (ClassQuietButton(new Rect(res.x + 30, res.yMax - 52, 150, 38), "Cancel") || (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)) { csCreateSlot = -1; csError = ""; }
    }
}
}
