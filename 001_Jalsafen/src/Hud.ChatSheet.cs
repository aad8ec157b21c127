/*
 * Draws the HUD chat in two forms: a short fading ticker of recent world-chat lines, and a full
 * history view, which is a touch bottom sheet or a desk panel with a world tab and a group tab.
 * UxChatRoute picks the form for the input mode and restores GUI state afterwards. Each message
 * becomes a wrapped layout whose first row is split into a name head and a body tail. Layouts are
 * cached per message and rebuilt when text, name, width, size or localization version change.
 * UxChatCollect flattens layouts into uxChatRows, which are drawn upward from the newest row at
 * the bottom. A group send keeps its draft as pending until the social service reports a new
 * confirmed chat version.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public partial class Hud {
  bool UxChatRoute(bool touch, bool history) {
    // Returns false without drawing while either fixture flag is set or chat is off for the
    // current input mode; true means chat handled this frame.
    if (chat09DrawingFixture || chat09FixtureActive) return false;
    if (touch ? !UxChatMobileOn : !UxChatDeskOn) return false;

    // Captured because the sheet and ticker overwrite GUI.matrix and GUI.color; the finally block
    // restores all three even if drawing throws.
    Matrix4x4 hud = GUI.matrix;
    Color oldColor = GUI.color;
    bool oldEnabled = GUI.enabled;
    try {
      // Clears the hit rects every frame so a form that is not drawn leaves no stale panel,
      // viewport or input rect; each form fills only the ones it uses.
      chat09Panel = chat09Viewport = chat09Input = new Rect();
      if (touch) {
        // Runs on touch whether or not the sheet is open, so the group draft is polled and a
        // pending send is resolved even while only the ticker shows.
        UxChatGroupTick();
        // Leaving history resets uxChatSheetSeen, so the next opening replays the open animation
        // from a fresh start time.
        if (history) UxChatSheet(hud);
        else { uxChatSheetSeen = false; uxChatDragging = false; UxChatPreview(hud, true); }
      } else if (history) UxChatDeskPanel(hud);
      else { uxChatDragging = false; UxChatPreview(hud, false); }
    } finally { GUI.matrix = hud; GUI.color = oldColor; GUI.enabled = oldEnabled; }
    return true;
  }

  // ---- model ----------------------------------------------------------
  static UxChatLayout UxChatMake(string prefix, string body, float width, int size) {
    // Prefix and body are wrapped as one string, so a long name shortens the body on the first
    // row; width is never taken below 8.
    ChatText09.Layout wrapped = ChatText09.Wrap(prefix + body,
      s => UxChatParts.Width(s, size, true), Mathf.Max(8f, width), 0);
    UxChatLayout l = new UxChatLayout { rows = wrapped.lines, prefix = prefix.Length,
      width = width, size = size, loc = Loc.Version };
    // Guarantees one row, so rows[0] below and the row loops in the callers always have something
    // to index.
    if (l.rows.Length == 0) l.rows = new string[] { "" };
    string first = l.rows[0];
    // Split is clamped to the first row: with a 10-character prefix and a 7-character first row,
    // head holds those 7, tail is empty, and the rest of the name appears on the next row in text
    // colour.
    int split = Mathf.Min(l.prefix, first.Length);
    l.head = split > 0 ? first.Substring(0, split) : "";
    l.tail = first.Substring(split);
    l.headW = l.head.Length > 0 ? UxChatParts.Width(l.head, size, true) : 0f;
    return l;
  }
  UxChatLayout UxChatMapLayout(Net.ChatLine c, float width, int size) {
    UxChatLayout l;
    // Keyed by the ChatLine object; any change in text, name, VIP or system flag, width, size or
    // Loc.Version rebuilds the entry.
    if (!uxChatMapCache.TryGetValue(c, out l) || l.text != c.text || l.name != c.name ||
        l.vip != c.vip || l.system != c.system || l.width != width || l.size != size ||
        l.loc != Loc.Version) {
      // System lines have no name prefix; player lines get an optional VIP tag and a name cut to
      // 64 characters.
      string prefix = c.system ? "" : (c.vip ? "[VIP] " : "") + ChatText09.Clean(c.name, 64) + ": ";
      // System text goes through Loc.T and may run to 1024 characters, while player text is cut to
      // 120.
      string body = c.system ? ChatText09.Clean(Loc.T(c.text), 1024) : ChatText09.Clean(c.text, 120);
      l = UxChatMake(prefix, body, width, size);
      l.text = c.text; l.name = c.name; l.vip = c.vip; l.system = c.system;
      // Once past 200 entries the whole cache is dropped and refilled lazily as lines are drawn
      // again.
      if (uxChatMapCache.Count > 200) uxChatMapCache.Clear();
      uxChatMapCache[c] = l;
    }
    return l;
  }
  UxChatLayout UxChatGroupLayout(SocialChat m, float width, int size) {
    // Messages with a null id share the empty key, so they evict each other's layout and rebuild
    // whenever their text differs.
    string id = m.id ?? "";
    // Hero name is preferred and the account name used when it is missing or empty.
    string name = !string.IsNullOrEmpty(m.heroName) ? m.heroName : m.account;
    UxChatLayout l;
    if (!uxChatGroupCache.TryGetValue(id, out l) || l.text != m.text || l.name != name ||
        l.width != width || l.size != size || l.loc != Loc.Version) {
      l = UxChatMake(ChatText09.Clean(name, 64) + ": ", ChatText09.Clean(m.text, 240), width, size);
      l.text = m.text; l.name = name;
      if (uxChatGroupCache.Count > 120) uxChatGroupCache.Clear();
      uxChatGroupCache[id] = l;
    }
    return l;
  }
  static bool UxChatGroupReady => Online.SignedIn && !Online.Guest &&
    CoreSocial.Ready && CoreSocial.HasParty;
  /// <summary>
  /// Tab 0 is world chat from Net.Chat; any other tab is group chat. One UxChatRow is added per
  /// wrapped row, in source order.
  /// </summary>
  void UxChatCollect(int tab, float width, int size) {
    uxChatRows.Clear();
    if (tab == 0) {
      var src = Net.Chat;
      for (int m = 0; m < src.Count; m++) {
        Net.ChatLine line = src[m]; if (line == null) continue;
        UxChatLayout l = UxChatMapLayout(line, width, size);
        for (int i = 0; i < l.rows.Length; i++)
          uxChatRows.Add(new UxChatRow { layout = l, index = i, line = line });
      }
      return;
    }
    // The group tab shows no rows unless the user is signed in, not a guest, and social state is
    // ready with a party.
    if (!UxChatGroupReady) return;
    SocialState st = CoreSocial.State;
    if (st.chat == null) return;
    foreach (SocialChat m in st.chat) {
      // Messages from blocked or muted accounts are left out entirely.
      if (m == null || SocialClientState.Contains(st.blockedIds, m.accountId) ||
          SocialClientState.Contains(st.mutedIds, m.accountId)) continue;
      UxChatLayout l = UxChatGroupLayout(m, width, size);
      for (int i = 0; i < l.rows.Length; i++)
        uxChatRows.Add(new UxChatRow { layout = l, index = i, group = m });
    }
  }

  // ---- drawing --------------------------------------------------------
  static void UxChatColors(UxChatRow row, out Color name, out Color text) {
    if (row.line != null) {
      Net.ChatLine c = row.line;
      // Link and system lines share violet; the old flag overrides every other colour with muted.
      if (c.url != null || c.system) { name = text = UxTokens.Violet300; }
      else { name = c.mine ? UxTokens.Success : UxTokens.Gold; text = UxTokens.Ivory; }
      if (c.old) { name = text = UxTokens.Muted; }
    } else {
      // In group chat the user's own messages, matched by account id against CoreSocial.Actor, use
      // the success colour for the name.
      name = row.group != null && row.group.accountId == CoreSocial.Actor ? UxTokens.Success : UxTokens.Gold;
      text = UxTokens.Ivory;
    }
  }
  static void UxChatDrawRow(UxChatRow row, Rect r, int size, float alpha, bool outlined) {
    UxChatLayout l = row.layout; Color name, text; UxChatColors(row, out name, out text);
    name.a *= alpha; text.a *= alpha;
    Color halo = UxChatParts.Alpha(UxTokens.Navy900, 0.9f);
    // Only row 0 of a line with a prefix is drawn in two parts: the head in name colour and the
    // tail in text colour, starting headW to the right.
    bool start = row.index == 0 && l.prefix > 0;
    if (start) {
      if (outlined) UxChatParts.Outlined(r, l.head, size, name, halo,
        TextAnchor.MiddleLeft, true);
      else UxChatParts.Raw(r, l.head, size, name, TextAnchor.MiddleLeft, true);
      Rect body = new Rect(r.x + l.headW, r.y, Mathf.Max(0f, r.width - l.headW), r.height);
      if (outlined) UxChatParts.Outlined(body, l.tail, size, text, halo, TextAnchor.MiddleLeft, false);
      else UxChatParts.Raw(body, l.tail, size, text, TextAnchor.MiddleLeft, false);
    } else {
      string body = l.rows[row.index];
      if (outlined) UxChatParts.Outlined(r, body, size, text, halo, TextAnchor.MiddleLeft, false);
      else UxChatParts.Raw(r, body, size, text, TextAnchor.MiddleLeft, false);
    }
  }

  // ---- group state ----------------------------------------------------
  void UxChatGroupTick() {
    // A change of Online.Token discards the draft and any pending send so they do not carry over.
    if (uxChatGroupOwner != Online.Token) {
      uxChatGroupOwner = Online.Token; uxChatGroupDraft = ""; uxChatGroupPending = null;
    }
    bool submit;
    // Poll reports an edit of the group field; the draft is cleaned to 240 characters and a submit
    // from the keyboard sends it.
    if (MobileText.Poll(UxChatGroupField, ref uxChatGroupDraft, out submit)) {
      uxChatGroupDraft = ChatText09.Clean(uxChatGroupDraft, 240);
      if (submit) UxChatSendGroup();
    }
    // The pending send is settled once social is no longer busy. The draft is cleared only if the
    // confirmed version moved and the draft still equals what was sent, so text typed meanwhile is
    // kept.
    if (uxChatGroupPending != null && !CoreSocial.Busy) {
      if (CoreSocial.ChatConfirmedVersion != uxChatGroupConfirm &&
          uxChatGroupDraft == uxChatGroupPending) uxChatGroupDraft = "";
      uxChatGroupPending = null;
    }
  }
  bool UxChatGroupCanSend => UxChatGroupReady && !CoreSocial.Busy &&
    !string.IsNullOrWhiteSpace(uxChatGroupDraft);
  void UxChatSendGroup() {
    if (!UxChatGroupCanSend) return;
    string body = ChatText09.Clean(uxChatGroupDraft, 240);
    // The confirmed version is noted before Act so UxChatGroupTick can tell whether this send was
    // confirmed.
    uxChatGroupConfirm = CoreSocial.ChatConfirmedVersion;
    // Pending is set only when Act accepts the request; the draft itself stays until confirmation.
    if (CoreSocial.Act("party_chat", 0, null, body, null)) uxChatGroupPending = uxChatGroupDraft;
  }

  // ---- mobile: bottom sheet -------------------------------------------
  static Rect UxChatCss(Rect pixelsAbs, float u, Rect f) {
    // Turns an absolute pixel rect into sheet units relative to the frame origin: x 120, frame x
    // 20, unit 2 gives 50. UxChatAbs below is the inverse.
    return new Rect((pixelsAbs.x - f.x) / u, (pixelsAbs.y - f.y) / u,
      pixelsAbs.width / u, pixelsAbs.height / u);
  }
  static Rect UxChatAbs(Rect css, float u, Rect f) {
    return new Rect(f.x + css.x * u, f.y + css.y * u, css.width * u, css.height * u);
  }
  Rect UxChatHud(Rect css, float u) {
    // Rescales a sheet-unit rect into HUD space at scale ui, the space used by Block.
    float scale = u / Mathf.Max(0.0001f, ui);
    return new Rect(css.x * scale, css.y * scale, css.width * scale, css.height * scale);
  }
  Vector2 UxChatPointer(Matrix4x4 hud, float u, Rect f) {
    // The mouse is mapped through the HUD matrix and then into sheet units, matching the panel
    // rects it is tested against.
    Vector3 p = hud.MultiplyPoint3x4(new Vector3(mouse.x, mouse.y, 0f));
    return new Vector2((p.x - f.x) / u, (p.y - f.y) / u);
  }
  Rect UxChatSheetRect(float u, Rect f) {
    Rect safe = UxChatCss(UxMetrics.SafePixels, u, f);
    float x = safe.x + 8f;
    float y = safe.y + 8f;
    if (regionHudRect.width > 0f) {
      x = Mathf.Max(x, regionHudRect.x * regionHudScale / u);
      y = Mathf.Max(y, regionHudRect.yMax * regionHudScale / u + 8f);
    }
    // Width is 40% of the safe width held to 296–400, but never over half: safe width 700 gives
    // 296, 1200 gives 400, and 500 gives 250.
    float width = Mathf.Min(Mathf.Clamp(Mathf.Round(safe.width * 0.4f), 296f, 400f),
      Mathf.Floor(safe.width * 0.5f));
    if (noticeProtect10.height > 0f) {
      Rect notice = UxChatCss(noticeProtect10, u, f);
      // The sheet moves below a notice that overlaps it horizontally and ends in the upper 60% of
      // the safe area.
      if (notice.x < x + width && notice.xMax > x && notice.yMax < safe.y + safe.height * 0.6f)
        y = Mathf.Max(y, notice.yMax + 8f);
    }
    float bottom = safe.yMax - 8f;
    // Keeps at least UxCdFeatureRowsH of height by raising the top, but never above safe.y + 8.
    if (bottom - y < UxCdFeatureRowsH) y = Mathf.Max(safe.y + 8f, bottom - UxCdFeatureRowsH);
    return UxMetrics.Snap(new Rect(x, y, width, bottom - y), u);
  }
  void UxChatSheet(Matrix4x4 hud) {
    float u = Mathf.Max(0.01f, UxMetrics.Unit);
    Rect f = SafeFrame.Frame;
    if (!uxChatSheetSeen) { uxChatSheetSeen = true; uxChatOpenAt = Time.unscaledTime; uxChatDragging = false; }
    bool bt = UxMotion.Reduced;
    // Open and tab-switch progress run from 0 to 1; reduced motion sets both to 1 at once.
    float a = bt ? 1f : UxMotion.Progress(uxChatOpenAt, NpcFadeInTime);
    float tabA = bt ? 1f : UxMotion.Progress(uxChatTabAt, NpcPromptOutTime);
    // While opening, clicks, wheel and pressed states are ignored so a tap that opened the sheet
    // cannot act inside it.
    bool opening = a < 1f;
    Rect panel = UxChatSheetRect(u, f);
    Vector2 m = UxChatPointer(hud, u, f);
    Block(UxChatHud(panel, u)); UxMarkOwnClose();
    chat09Panel = UxChatAbs(panel, u, f);
    float ease = UxMotion.Decelerate(a);
    float scale = bt ? 1f : Mathf.Lerp(0.98f, 1f, ease);
    Vector2 c = panel.center;
    // Maps sheet units to frame pixels, then scales about the panel centre from 0.98 to 1 as the
    // opening eases in.
    GUI.matrix = Matrix4x4.TRS(new Vector3(f.x, f.y, 0f), Quaternion.identity,
      new Vector3(u, u, 1f)) *
      Matrix4x4.TRS(new Vector3(c.x * (1f - scale), c.y * (1f - scale), 0f),
      Quaternion.identity, new Vector3(scale, scale, 1f));
    GUI.color = new Color(1f, 1f, 1f, ease);
    bool click = !opening && clicked && clickButton == 0;
    bool held = GameInput.UiPointerHeld;
    UxDraw.Panel(panel, 1.25f);
    Rect header = new Rect(panel.x + 10, panel.y + 10, panel.width - 20, 44f);
    Rect close = new Rect(header.xMax - 44f, header.y, 44f, 44f);
    Vector2 art = UxDraw.PixelsSize("gem", 1.25f);
    float titleW = art.x + 6f + UxFont.DisplayWidth("CHAT", 2f);
    float tabsX = header.x;
    float tabsR = close.x - 8f;
    // The gem and title are drawn only if at least 158 units remain for the tabs; otherwise the
    // tabs start at the header edge.
    if (tabsR - (header.x + titleW + UxSdSep) >= 158f) {
      tabsX = header.x + titleW + UxSdSep;
      UxDraw.Pixels(header.x, header.center.y - art.y / 2f, "gem", 1.25f);
      UxFont.Display(new Rect(header.x + art.x + 6f, header.y, titleW - art.x - 6f + 2f,
        header.height), "CHAT", 2f, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1.25f);
    }
    // The two tabs split the width with a 6-unit gap; the second takes the remainder so rounding
    // leaves no hole.
    float lane = Mathf.Floor((tabsR - tabsX - 6f) / 2f);
    uxChatTabs[0] = UxDraw.Snap(new Rect(tabsX, header.y, lane, 44f));
    uxChatTabs[1] = UxDraw.Snap(new Rect(tabsX + lane + 6f, header.y,
      tabsR - (tabsX + lane + 6f), 44f));
    for (int i = 0; i < 2; i++) {
      bool over = uxChatTabs[i].Contains(m);
      UxChatParts.Tab(uxChatTabs[i], UxChatTabLabels[i], 1.5f, uxChatTab == i,
        over && !TouchControls.Active, over && held && !opening, true);
      // Switching tab resets scroll and drag and keeps the old tab for the crossfade.
      if (over && click && uxChatTab != i) {
        clicked = false; uxChatTabPrev = uxChatTab; uxChatTab = i;
        uxChatTabAt = Time.unscaledTime; chatScroll = 0; uxChatDragging = false;
        Sfx.Play("ui", 0.5f, 0.08f);
      }
    }
    bool closeOver = close.Contains(m);
    UxChatParts.Close(close, closeOver && held ? UxDraw.State.Pressed :
      (closeOver && !TouchControls.Active ? UxDraw.State.Hover : UxDraw.State.Normal));
    if (closeOver && click) {
      // Closing restores the matrix and returns at once, so nothing else of the sheet is drawn
      // this frame.
      clicked = false; mobileChatSheet = false; GUI.matrix = hud; return;
    }
    Rect composer = new Rect(panel.x + 10, panel.yMax - 10 - 44f, panel.width - 20, 44f);
    float sendW = Mathf.Max(76f, UxFont.DisplayWidth("SEND", 2f) + 24f);
    Rect send = UxDraw.Snap(new Rect(composer.xMax - sendW, composer.y, sendW, 44f));
    Rect get = UxDraw.Snap(new Rect(composer.x, composer.y, send.x - 8f - composer.x, 44f));
    chat09Input = UxChatAbs(get, u, f);
    int tab = uxChatTab;
    // World draft comes from mobileChat limited to 120; the group draft is limited to 240 by the
    // tick.
    string draft = tab == 0 ? ChatText09.Clean(mobileChat, 120) : uxChatGroupDraft;
    int limit = tab == 0 ? 120 : 240;
    chat09Counter = draft.Length + "/" + limit;
    bool live = tab == 0 ? Net.Connected : UxChatGroupReady;
    bool focused = MobileText.IsOpen(tab == 0 ? "chat" : UxChatGroupField);
    UxChatParts.Field(get, focused, live);
    float counterW = UxChatParts.Width(chat09Counter, 13, false) + 4f;
    Rect counter = new Rect(get.xMax - 10f - counterW, get.y, counterW, get.height);
    UxChatParts.Raw(counter, chat09Counter, 13, UxTokens.Muted, TextAnchor.MiddleRight, false);
    Rect inner = new Rect(get.x + 10f, get.y, Mathf.Max(1f, counter.x - 6f - (get.x + 10f)), get.height);
    if (draft.Length > 0) UxChatParts.Raw(inner, UxChatParts.Fit(draft, inner.width, 14, false), 14,
      UxTokens.Ivory, TextAnchor.MiddleLeft, false);
    else UxFont.Text(inner, UxChatHint(tab), 14, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
    // Tapping the field opens the mobile text editor with the current draft, only while that tab
    // can send.
    if (get.Contains(m) && click && live) {
      clicked = false; chatScroll = 0;
      if (tab == 0) { mobileChat = draft;
        MobileText.Open("chat", "Say something", draft, MobileText.Kind.Chat, 120); }
      else MobileText.Open(UxChatGroupField, "Group message", draft, MobileText.Kind.Chat, 240);
    }
    // World send needs a connection and non-blank text; group send uses UxChatGroupCanSend.
    bool canSend = tab == 0 ? Net.Connected && draft.Trim().Length > 0 : UxChatGroupCanSend;
    bool sendOver = send.Contains(m);
    UxDraw.Button(send, "SEND", UxDraw.Kind.Primary, canSend ? (sendOver && held ? UxDraw.State.Pressed :
      (sendOver && !TouchControls.Active ? UxDraw.State.Hover : UxDraw.State.Normal)) :
      UxDraw.State.Disabled, 2f);
    if (sendOver && click && canSend) {
      clicked = false; chatScroll = 0; Sfx.Play("ui", 0.5f, 0.08f);
      if (tab == 0) {
        // World text is trimmed and sent at once, then the draft is cleared and the editor closed.
        string say = draft.Trim();
        if (say.Length > 0) Net.Say(say);
        mobileChat = "";
        if (MobileText.IsOpen("chat")) MobileText.Close();
      } else {
        UxChatSendGroup();
        if (MobileText.IsOpen(UxChatGroupField)) MobileText.Close();
      }
    }
    float rowH = Mathf.Ceil(UxChatParts.LineHeight(14, true) + 2f);
    Rect content = new Rect(panel.x + 10, header.yMax + 8f, panel.width - 20,
      Mathf.Max(rowH, composer.y - 8f - (header.yMax + 8f)));
    chat09Viewport = UxChatAbs(content, u, f);
    UxDraw.HLine(content.x, content.xMax, header.yMax + 4f, UxTokens.Steel);
    UxDraw.HLine(content.x, content.xMax, composer.y - 4f, UxTokens.Steel);
    int shownTab = uxChatTab; float tabAlpha = 1f;
    // The first half of the tab animation fades the previous tab out; the second half fades the
    // new tab in.
    if (tabA < 1f) { if (tabA < 0.5f) { shownTab = uxChatTabPrev;
        tabAlpha = 1f - UxMotion.Accelerate(tabA * 2f); }
      else tabAlpha = UxMotion.Decelerate((tabA - 0.5f) * 2f); }
    float textW = content.width - 10f;
    UxChatCollect(shownTab, textW, 14);
    // At least one row is always counted as visible, even in a very short viewport.
    int visible = Mathf.Max(1, Mathf.FloorToInt(content.height / rowH));
    int maxScroll = Mathf.Max(0, uxChatRows.Count - visible);
    Event e = Event.current;
    if (!opening && e.type == EventType.ScrollWheel && panel.Contains(m)) {
      // chatScroll counts rows up from the newest; wheel up adds 3, showing older rows.
      chatScroll += e.delta.y < 0 ? 3 : -3; e.Use();
    }
    if (click && content.Contains(m)) {
      // local is the slot from the bottom: with 30 rows, scroll 4 and a tap in slot 2, row is 30 -
      // 1 - 4 - 2 = 23.
      int local = Mathf.FloorToInt((content.yMax - m.y) / rowH);
      int row = uxChatRows.Count - 1 - chatScroll - local;
      UxChatRow selected = row >= 0 && row < uxChatRows.Count && local < visible ?
        uxChatRows[row] : default(UxChatRow);
      // A tap on a link row opens its URL; any other tap in the list starts a drag scroll from the
      // current offset.
      if (selected.line != null && selected.line.url != null) {
        clicked = false; Sfx.Play("ui", 0.5f, 0.08f); Online.OpenLink(selected.line.url);
      } else { clicked = false; uxChatDragging = true; uxChatDragY = m.y; uxChatDragFrom = chatScroll; }
    }
    if (uxChatDragging) {
      // The drag ends on release; moving the pointer down by one row height adds one to the
      // scroll.
      if (!held && e.type != EventType.MouseDown) uxChatDragging = false;
      else chatScroll = Mathf.RoundToInt(uxChatDragFrom + (m.y - uxChatDragY) / rowH);
    }
    // Clamped after wheel and drag so both can overshoot freely before being bounded.
    chatScroll = Mathf.Clamp(chatScroll, 0, maxScroll);
    GUI.color = new Color(1f, 1f, 1f, ease * tabAlpha);
    int top = uxChatRows.Count - 1 - chatScroll;
    if (top < 0) UxFont.Text(new Rect(content.x, content.yMax - rowH, textW, rowH),
      UxChatEmpty(shownTab), 14, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
    // Draws upward from the bottom edge, newest row first, until the viewport or the rows run out.
    for (int n = 0; n < visible && top - n >= 0; n++) {
      UxChatRow row = uxChatRows[top - n];
      Rect y = new Rect(content.x, content.yMax - (n + 1) * rowH, textW, rowH);
      if (row.line != null && row.line.url != null) UxDraw.Fill(new Rect(y.x, y.y + 2f,
        UxDraw.Hair * 2f, y.height - 4f), UxTokens.Violet500);
      UxChatDrawRow(row, new Rect(y.x + (row.line != null && row.line.url != null ? 6 : 0),
        y.y, y.width, y.height), 14, 1f, false);
    }
    GUI.color = new Color(1f, 1f, 1f, ease);
    // Thumb size is the visible share of all rows; its position is scroll over maxScroll.
    if (maxScroll > 0) UxChatParts.ScrollThumb(new Rect(content.xMax - 3f, content.y, 3f, content.height),
      visible / (float)uxChatRows.Count, chatScroll / (float)maxScroll);
    // A click still unhandled inside the panel is consumed here so it does not fall through to
    // whatever is under the sheet.
    if (click && clicked && panel.Contains(m)) clicked = false;
    GUI.matrix = hud;
  }
  /// <summary>
  /// Hint chosen by state: connection for world, then sign-in, readiness and party for group.
  /// </summary>
  static string UxChatHint(int group) {
    if (group == 0) return Net.Connected ? "Write a message..." : "Not connected";
    if (!Online.SignedIn || Online.Guest) return "Sign in to use social features.";
    if (!CoreSocial.Ready) return "Loading social features...";
    if (!CoreSocial.HasParty) return "You are not in a group.";
    return "Group message";
  }
  /// <summary>
  /// The world tab, or a ready group tab, shows a greeting; otherwise the group hint explains why
  /// there is nothing.
  /// </summary>
  static string UxChatEmpty(int group) => group == 0 || UxChatGroupReady
    ? "No messages yet - say hi!" : UxChatHint(1);

  // ---- chat ticker ----------------------------------------------------
  void UxChatPreview(Matrix4x4 hud, bool touch) {
    // Resetting chatScroll here makes the history view open at the newest row.
    chatScroll = 0; float now = Time.unscaledTime; Rect f = SafeFrame.Frame;
    // Touch shows up to 4 rows with 12 s of life; desk shows up to 8 rows with 14 s.
    int s, cp = touch ? 4 : 8; float life = touch ? 12 : 14; float rowH, unit;
    List<Net.ChatLine> log; int rowCount = 0; float[] alphas = uxChatAlphas; bool ghost;
    float bottom; Rect band; Vector2 m;
    if (touch) {
      unit = Mathf.Max(0.01f, UxMetrics.Unit);
      s = 14;
      Rect safe = UxChatCss(UxMetrics.SafePixels, unit, f);
      float footerX = regionHudRect.width > 0f
        ? Mathf.Max(safe.x + 4f, regionHudRect.x * regionHudScale / unit) : safe.x + 8f;
      float footerY = regionHudRect.width > 0f
        ? regionHudRect.yMax * regionHudScale / unit + 6f : safe.y + 8f;
      float footerW = Mathf.Min(300f, safe.width * 0.38f);
      if (noticeProtect10.height > 0f) {
        Rect notice = UxChatCss(noticeProtect10, unit, f);
        // When the social party rect is set, any horizontal overlap with the notice counts;
        // otherwise the notice must lie within 300 units and end in the upper 60%.
        if (socialPartyMovedForEmail06.width > 0f
            ? notice.xMin < footerX + footerW && notice.xMax > footerX
            : notice.x < footerX + 300f && notice.yMax < safe.y + safe.height * 0.6f)
          footerY = Mathf.Max(footerY, notice.yMax + 6f);
      }
      if (socialPartyMovedForEmail06.width > 0f) {
        Rect social = UxChatCss(socialPartyMovedForEmail06, unit, f);
        if (social.xMin < footerX + footerW && social.xMax > footerX)
          footerY = Mathf.Max(footerY, social.yMax + 6f);
      }
      if (regionHudOnboardingRectPixels.height > 0f) {
        // The onboarding rect is divided by the unit only, with no frame offset subtracted.
        Rect tut = new Rect(regionHudOnboardingRectPixels.x / unit,
          regionHudOnboardingRectPixels.y / unit,
          regionHudOnboardingRectPixels.width / unit,
          regionHudOnboardingRectPixels.height / unit);
        if (tut.x < footerX + 300f && tut.yMax < safe.y + safe.height * 0.6f)
          footerY = Mathf.Max(footerY, tut.yMax + 6f);
      }
      // The touch band runs from the footer top down to 55% of the safe height.
      band = new Rect(footerX, footerY, footerW, safe.y + safe.height * 0.55f - footerY);
      rowH = Mathf.Ceil(UxChatParts.LineHeight(s, true) + 2f);
      GUI.matrix = Matrix4x4.TRS(new Vector3(f.x, f.y, 0f), Quaternion.identity,
        new Vector3(unit, unit, 1f));
    } else {
      unit = ui;
      s = UxDhudBody(15);
      Rect col = UxDhudFeedColumn();
      // The desk band spans the feed column from y 330 down to the feed top.
      band = new Rect(col.x, 330f, col.width, UxDhudFeedTop() - 330f);
      rowH = Mathf.Ceil(UxChatParts.LineHeight(s, true) + 3f);
      GUI.matrix = hud;
    }
    uxChatRows.Clear();
    log = Net.Chat;
    for (int j = log.Count - 1; j >= 0 && rowCount < cp; j--) {
      Net.ChatLine c = log[j]; if (c == null) continue;
      // Lines fade over their last 2 s: with life 14 and age 13 the alpha is 0.5, and older lines
      // are skipped.
      float age = now - c.t, alpha = Mathf.Clamp01((life - age) / 2f);
      if (alpha <= 0f) continue;
      // Each message shows at most two wrapped rows.
      UxChatLayout l = UxChatMapLayout(c, band.width - 8f, s);
      // At most two rows per message, and never more than the remaining row budget.
      int rows = Mathf.Min(l.rows.Length, Mathf.Min(2, cp - rowCount));
      // Rows are added last first because the draw loop stacks upward from the bottom, so row 0
      // ends up above row 1.
      for (int i = rows - 1; i >= 0; i--) {
        // Stops at the capacity of the alpha buffer.
        if (uxChatRows.Count >= alphas.Length) break;
        alphas[uxChatRows.Count] = alpha;
        uxChatRows.Add(new UxChatRow { layout = l, index = i, line = c });
      }
      rowCount += rows;
    }
    ghost = !touch && Net.Connected;
    // Touch rows hang from the band top; desk rows sit on the band bottom, leaving a row free for
    // the ENTER hint when connected.
    bottom = touch ? Mathf.Min(band.yMax, band.y + cp * rowH) : band.yMax - (ghost ? rowH : 0f);
    if (touch && uxChatRows.Count > 0) bottom = Mathf.Min(band.yMax, band.y + uxChatRows.Count * rowH);
    Rect panel = new Rect();
    m = touch ? UxChatPointer(hud, unit, f) : mouse;
    for (int n = 0; n < uxChatRows.Count; n++) {
      Rect r = new Rect(band.x, bottom - (n + 1) * rowH, band.width, rowH);
      // Rows that would start above the band are dropped.
      if (r.y < band.y) break;
      UxChatRow row = uxChatRows[n]; bool url = row.line.url != null;
      if (url) {
        UxDraw.Fill(new Rect(r.x, r.y + 2f, UxDraw.Hair * 2f, r.height - 4f),
          UxChatParts.Alpha(UxTokens.Violet500, alphas[n]));
        if (LiveClicks && r.Contains(m)) {
          badgeHover = true;
          UxDraw.Fill(new Rect(r.x + 6f, r.yMax - 2f, r.width - 10f, UxDraw.Hair),
            UxChatParts.Alpha(UxTokens.Violet300, alphas[n]));
          if (clicked && clickButton == 0) {
            clicked = false; Sfx.Play("ui", 0.5f, 0.08f); Online.OpenLink(row.line.url);
          }
        }
      }
      UxChatDrawRow(row, new Rect(r.x + (url ? 6 : 0), r.y, r.width, r.height), s,
        alphas[n], true);
      // The union of the drawn rows becomes chat09Panel, the ticker's hit area.
      panel = panel.width <= 0f ? r : UnityEngine.Rect.MinMaxRect(Mathf.Min(panel.x, r.x),
        Mathf.Min(panel.y, r.y), Mathf.Max(panel.xMax, r.xMax), Mathf.Max(panel.yMax, r.yMax));
    }
    if (ghost) UxFont.Text(new Rect(band.x, bottom + 2f, band.width, rowH), "ENTER TO CHAT",
      UxDhudBody(13), UxTokens.Muted, TextAnchor.MiddleLeft, true, UxDhudBody(13));
    // Touch converts from sheet units; desk converts from HUD space at scale ui.
    if (panel.width > 0f) chat09Panel = touch ? UxChatAbs(panel, unit, f) :
      new Rect(f.x + panel.x * ui, f.y + panel.y * ui, panel.width * ui, panel.height * ui);
    GUI.matrix = hud;
  }
}
}
