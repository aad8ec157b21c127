/*
 * Shows an inventory item's tooltip card in the HUD: hover cards on desktop, pinned cards on click
 * or tap, and an optional comparison with the equipped item. BeginInventoryTooltip01 runs before
 * the inventory is drawn. It hides the mouse and click from the inventory when the pointer is over
 * the card's pixel rects from the last frame. EndInventoryTooltip01 puts them back, opens,
 * re-targets or times out the card, then calls DrawItemTooltip01. Drawing gets item data from a
 * per-item cache checked by a fingerprint and measures text through a size cache. It lays out in a
 * scaled virtual space and saves the card's screen rects for the next frame's hit tests.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public partial class Hud : MonoBehaviour
{
    /// <summary>
    /// True only while the inventory is open and every listed panel, modal and game state is off;
    /// window focus is needed unless ValidationMode is on. Opening, ticking and both inventory
    /// passes check it and close the card when it fails.
    /// </summary>
    bool Tip01ContextAllowed() => invOpen && !relicPanelOpen28 && !Game.ChoosingClass && !Game.Traveling && !SellModal
        && !vipOpen && !settingsOpen && !Game.Paused && !PauseInputBlocking && !VipNewsInputBlocking
        && !talentsOpen && !lbOpen && !featsOpen && !mapOpen && !NpcModalVisible && !wardrobeOpen
        && touchMenuItem == null && !notesOpen && !protOpen && !devOpen && !helpOpen && !elementalsOpen
        && !discordOpen && !Boons.Choosing && !chatOpen
        && (Application.isFocused || ArtAssets.ValidationMode);

    /// <summary>
    /// Both styles are made once, on first use, from GUI.skin.label; later calls return at once.
    /// The button style copies the bold label style, so it is also bold with no padding.
    /// </summary>
    void Tip01EnsureStyle()
    {
        if (tip01Style != null) return;
        tip01Style = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap=true, richText=false, clipping=TextClipping.Clip,
            padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
        tip01ButtonStyle = new GUIStyle(tip01Style) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
    }
    /// <summary>
    /// Returns the wrapped height of the localized text plus 2, rounded up, or 0 for null or empty
    /// text. The cache key uses the width rounded to an int, so widths 299.6 and 300.4 share the
    /// entry for 300. When the cache holds more than 1024 entries, all of them are dropped.
    /// </summary>
    float Tip01Height(string text, int size, float width)
    {
        Tip01EnsureStyle(); text = Loc.T(text ?? ""); if (text.Length == 0) return 0f;
        var key = (text, size, Mathf.RoundToInt(width));
        if (tip01Measurements.TryGetValue(key, out var cached)) return cached;
        if (tip01Measurements.Count > 1024) tip01Measurements.Clear();
        // The style is shared with Tip01Text, and each caller sets fontSize before use, so neither
        // depends on what the other left behind.
        tip01Style.fontSize = size; tip01Style.wordWrap = true; tip01Measure.text = text;
        // For example, CalcHeight 33.2 gives ceil 34 plus 2, so 36. The width is never measured
        // below 12.
        var h = Mathf.Ceil(tip01Style.CalcHeight(tip01Measure, Mathf.Max(12f, width))) + 2f;
        tip01Measurements[key] = h; return h;
    }
    /// <summary>
    /// Converts a virtual card-space rect to screen pixels. With safe x 40, origin 0, scale 1.5 and
    /// r.x 100, the result x is 40 + 150 = 190, and the size is scaled by 1.5.
    /// </summary>
    Rect Tip01Physical(Rect r) => new(tip01Safe.x + (r.x + tip01Origin.x) * tip01Scale, tip01Safe.y + (r.y + tip01Origin.y) * tip01Scale, r.width * tip01Scale, r.height * tip01Scale);
    static Rect Tip01Intersection(Rect a, Rect b)
    {
        float l = Mathf.Max(a.xMin,b.xMin), t = Mathf.Max(a.yMin,b.yMin), r = Mathf.Min(a.xMax,b.xMax), bo = Mathf.Min(a.yMax,b.yMax);
        // If the rects do not overlap, the width or height clamps to 0. Callers treat a 0-size
        // result as not visible.
        return new Rect(l,t,Mathf.Max(0,r-l),Mathf.Max(0,bo-t));
    }
    void Tip01Text(Rect r, string text, int size, Color color, string role="text", TextAnchor anchor=TextAnchor.UpperLeft)
    {
        // Draws only on Repaint, so Layout and input passes neither draw nor add validation
        // records.
        if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
        Tip01EnsureStyle(); var shown = SafeText(Loc.T(text));
        tip01Style.fontSize=size; tip01Style.alignment=anchor; tip01Style.wordWrap=true;
        // All four state colors are set so hover or focus states show the same color.
        tip01Style.normal.textColor=tip01Style.hover.textColor=tip01Style.active.textColor=tip01Style.focused.textColor=color;
        GUI.Label(r, shown, tip01Style);
        if (ArtAssets.ValidationMode)
        {
            Rect physical = Tip01Physical(r);
            // A zero-width tip01Clip means no clip region is active; otherwise the record keeps
            // only the visible part.
            if (tip01Clip.width > 0f) physical = Tip01Intersection(physical, tip01Clip);
            if (physical.width > 0f && physical.height > 0f)
                tip01TextRecords.Add(new Tooltip01TextRecord { Rect=physical, Role=role, Text=shown, FontSize=size });
        }
    }
    /// <summary>
    /// Folds into one int every input that changes the built data: localization version, compare
    /// flag, item fields and stats, player class, active relics, keybind label, touch mode,
    /// usability, codex entry, bag or stash membership, and whether the item is equipped. The
    /// equipped item's score, kills, power and stats count only when comparing against a different
    /// equipped item.
    /// </summary>
    int Tip01Fingerprint(Item it, Player p, bool compare)
    {
        int h = Loc.Version * 397 + (compare ? 1 : 0);
        h = h * 397 + it.ilvl; h = h * 397 + it.kills; h = h * 397 + (int)it.power; h = h * 397 + (int)it.rarity;
        h = h * 397 + (it.name == null ? 0 : it.name.GetHashCode());
        h = h * 397 + (int)p.cls; h = h * 397 + (int)it.slot; h = h * 397 + (int)it.forClass;
        h = h * 397 + (it.anyClass ? 1 : 0); h = h * 397 + (int)Relics.Active(p);
        h = h * 397 + Keybinds.Label(GameInput.K.V).GetHashCode();
        h = h * 397 + (TouchControls.Active ? 1 : 0); h = h * 397 + (it.CanUse(p.cls) ? 1 : 0);
        h = h * 397 + (p.codex.Contains((int)it.power) ? 1 : 0);
        h = h * 397 + (p.inv.bag.Contains(it) ? 1 : 0); h = h * 397 + (p.inv.stash.Contains(it) ? 1 : 0);
        foreach (var r in it.stats) { h = h * 397 + (int)r.stat; h = h * 397 + r.value.GetHashCode(); h = h * 397 + (r.implicitStat ? 1 : 0); }
        var eq = p.inv.Equipped(it.slot);
        h = h * 397 + (eq == it ? 1 : 0);
        if (eq != null && eq != it && compare)
        {
            h = h * 397 + eq.Score().GetHashCode(); h = h * 397 + eq.kills; h = h * 397 + (int)eq.power;
            foreach (var r in eq.stats) h = h * 397 + r.value.GetHashCode() + (int)r.stat;
        }
        return h;
    }
    /// <summary>
    /// The cache is keyed by item alone, so builds with and without compare for the same item
    /// replace each other; the signature includes the flag, so a mismatch rebuilds. At 32 entries
    /// the whole cache is emptied before the new entry is added.
    /// </summary>
    ItemTooltipData01 Tip01Data(Item it, Player p, bool compare)
    {
        int key = Tip01Fingerprint(it, p, compare);
        if (tip01Models.TryGetValue(it, out var cached) && cached.Signature == key) return cached.Data;
        if (tip01Models.Count >= 32) tip01Models.Clear();
        var data = ItemTooltipData01.Build(it, p, compare);
        tip01Models[it] = new Tip01Cached { Signature = key, Data = data };
        return data;
    }
    /// <summary>
    /// Ownership means the item is in the bag, in the stash, or equipped in its own slot.
    /// </summary>
    bool Tip01Owns(Item it, Player p) => it != null && p && (p.inv.bag.Contains(it) || p.inv.stash.Contains(it) || p.inv.Equipped(it.slot) == it);
    void Tip01Open(Item it, Player p, Vector2 pixels, bool pinned)
    {
        if (it == null || !p || !Tip01ContextAllowed()) return; tip01Dismissed = false;
        // Only a switch to a different item resets scroll, help, compare, details and the open
        // time. Reopening the same item keeps its state.
        if (tip01Item != it) { tip01Scroll = tip01CompareScroll = 0f; tip01Help = -1; tip01HelpLocked=false; tip01Compare=false; tip01ShowEquipped=false; tip01Details=false; tipClassicActions=false; tip01Born=Time.unscaledTime; }
        tip01Item = it; tip01Owner=p; tip01OwnerItem=it; tip01Pinned=pinned; tip01AnchorPixels=pixels; tip01SeenAt=Time.unscaledTime;
        // A pinned open clears the touch menu and gameplay touches and blocks the primary press
        // until it is released, so the opening click does not also act in the game.
        if (pinned) { touchMenuItem=null; TouchControls.CancelGameplayTouches(); GameInput.SuppressPrimaryUntilRelease(); }
    }
    /// <summary>
    /// On dismissal, the pointer position is saved so the hover path will not reopen the card until
    /// the pointer moves more than 6 pixels. All screen rects and records are cleared, so hit tests
    /// miss until the next draw.
    /// </summary>
    void Tip01Close(bool dismissed = false) { tip01Dismissed=dismissed; if(dismissed) tip01DismissPoint=Tip01ScreenMouse(); tip01Item=null; tip01Owner=null; tip01OwnerItem=null; tip01Pinned=false; tip01Compare=false; tip01ShowEquipped=false; tip01Dragging=false; tip01Capture=false; tip01Help=-1; tip01HelpLocked=false; tipClassicActions=false; tipClassicData=null; tip01BodyPixels=tip01HelpPixels=tip01SecondPixels=tip01MainPixels=default; tip01ButtonRects.Clear(); tip01TextRecords.Clear(); }
    void TickItemTooltip01()
    {
        if (tip01Item == null) return;
        // Closes when the context fails, when the owner is no longer Player.I, or when the item
        // has left that player's inventory.
        if (!Tip01ContextAllowed() || tip01Owner != Player.I || !Tip01Owns(tip01Item, Player.I)) Tip01Close();
    }
    // Closes a pinned card or its open help bubble first, then suppresses
    // the primary click until release.
    bool CloseItemTooltip01First()
    {
        // Returns false without consuming anything when there is no card, or when it is an
        // unpinned hover card with no help bubble.
        if (tip01Item == null || (!tip01Pinned && tip01Help < 0)) return false;
        Tip01Close(true);
        TouchControls.CancelGameplayTouches();
        GameInput.SuppressPrimaryUntilRelease();
        return true;
    }

    /// <summary>
    /// Capture or drag counts as contained anywhere, so a press that started on the card stays with
    /// it after the pointer leaves.
    /// </summary>
    bool ItemTooltip01Contains(Vector2 screenPoint) => ItemTooltip01Visible && (tip01MainPixels.Contains(screenPoint) || tip01SecondPixels.Contains(screenPoint) || tip01HelpPixels.Contains(screenPoint) || tip01Capture || tip01Dragging);
    /// <summary>
    /// mouse is in UI units; multiplying by ui and adding the safe frame origin gives screen
    /// pixels.
    /// </summary>
    Vector2 Tip01ScreenMouse() => new(SafeFrame.Frame.x + mouse.x*ui, SafeFrame.Frame.y + mouse.y*ui);
    // Suppress immediate inventory input while the pointer is over the card.
    void BeginInventoryTooltip01(Player p)
    {
        tip01Masking = false;
        if (tip01Item != null && (!Tip01Owns(tip01Item, p) || tip01Owner != p)) Tip01Close();
        if (!Tip01ContextAllowed()) { Tip01Close(); return; }
        Vector2 screen = Tip01ScreenMouse();
        if (ArtAssets.ValidationMode && ItemTooltip01QaPointerPixels.HasValue)
            screen = ItemTooltip01QaPointerPixels.Value;
        // Saved pixel rects are stale after the safe frame changes, so they are cleared rather
        // than hit-tested.
        if (tip01LastSafe != SafeFrame.Frame) { tip01MainPixels=tip01SecondPixels=tip01HelpPixels=default; tip01LastSafe=SafeFrame.Frame; }
        if (!ItemTooltip01Contains(screen)) return;
        tip01Masking=true; tip01SavedMouse=mouse; tip01SavedClick=clicked;
        // Moving the mouse far off-screen and clearing clicked hides hover and clicks from the
        // inventory drawn between this call and EndInventoryTooltip01, which must follow to
        // restore them.
        mouse=new Vector2(-99999,-99999); clicked=false;
    }
    void EndInventoryTooltip01(Player p)
    {
        // Real input is restored first, so everything below sees the true mouse and click.
        if (tip01Masking) { mouse=tip01SavedMouse; clicked=tip01SavedClick; tip01Masking=false; }
        if (!Tip01ContextAllowed()) { Tip01Close(); return; }
        Vector2 tipMouse = Tip01ScreenMouse();
        if (ArtAssets.ValidationMode && ItemTooltip01QaPointerPixels.HasValue)
            tipMouse = ItemTooltip01QaPointerPixels.Value;
        bool tipHit = ItemTooltip01Contains(tipMouse);
        // The threshold is squared: moving (4,4) gives 32, which is not above 36, so the card
        // stays dismissed; moving (5,4) gives 41 and clears the flag.
        if (tip01Dismissed && (tipMouse-tip01DismissPoint).sqrMagnitude > 6f*6f) tip01Dismissed=false;
        if (!TouchControls.Active && hoverItem != null && !tip01Pinned && !tipHit && !tip01Dismissed)
        { if (tip01Item != hoverItem) Tip01Open(hoverItem, p, tipMouse + new Vector2(18,10)*Mathf.Max(0.9f,FrameH/1080f), false); tip01SeenAt=Time.unscaledTime; }
        if (tip01Item == null) return;
        // In mobile layout, selecting another owned item moves the pinned card to that item and
        // keeps the current anchor.
        if (Tip01MobileLayout() && invSel != null && invSel != tip01Item && Tip01Owns(invSel,p))
            Tip01Open(invSel, p, tip01AnchorPixels, true);
        // An unpinned card closes once the pointer has been off both the card and its item, or
        // touch is active, for longer than NpcFadeInTime since it was last seen.
        if (!tip01Pinned && !tipHit && (hoverItem != tip01Item || TouchControls.Active) && Time.unscaledTime-tip01SeenAt>NpcFadeInTime) { Tip01Close(); return; }
        if (!tip01Pinned && !TouchControls.Active) tip01Compare = GameInput.Held(GameInput.K.Shift);
        DrawItemTooltip01(tip01Item, Vector2.zero, p, true);
    }
    void OpenInventoryTooltip01(Item it, Player p, Rect icon)
    {
        // The icon's UI position becomes the screen-pixel anchor; the event is used outside
        // Repaint and Layout so the inventory does not act on the same click.
        Vector2 anchor=new(SafeFrame.Frame.x+icon.x*ui, SafeFrame.Frame.y+icon.y*ui);
        Tip01Open(it, p, anchor, true); clicked=false;
        if (Event.current.type!=EventType.Repaint && Event.current.type!=EventType.Layout) Event.current.Use();
    }
    void DrawItemTooltip01(Item item, Vector2 callerAt, Player p, bool interactive)
    {
        if (item == null || !p) return;
        // Interactive cards in touch mode use the classic mobile tooltip instead.
        if (interactive && TouchControls.Active) { DrawClassicMobileItemTooltip(item, p); return; }
        Vector2 anchor = interactive ? tip01AnchorPixels : new Vector2(SafeFrame.Frame.x + callerAt.x*ui, SafeFrame.Frame.y + callerAt.y*ui);
        float oldH=VH; Vector2 oldMouse=mouse; bool oldClick=clicked;
        // The scale is safe height/1080, clamped to 0.9–2 (touch uses the pixel ratio). At 1440
        // the scale is 1.333 and vh is 1080; at 720 it clamps to 0.9, so vh is 800.
        tip01Safe=SafeFrame.Frame; tip01Scale=TouchControls.Active ? PauseDisplayMetrics.PixelRatio : Mathf.Clamp(tip01Safe.height/1080f,.9f,2f);
        float vh=tip01Safe.height/Mathf.Max(.1f,tip01Scale); SetScale(vh); Tip01EnsureStyle();
        if (ArtAssets.ValidationMode && ItemTooltip01QaPointerPixels.HasValue)
            mouse = (ItemTooltip01QaPointerPixels.Value - tip01Safe.position)/tip01Scale;
        // Records are rebuilt only on Repaint, the pass where Tip01Text adds them.
        if (Event.current.type==EventType.Repaint) { tip01TextRecords.Clear(); tip01ButtonRects.Clear(); }
        tip01Origin=Vector2.zero; tip01Clip=default;
        try {
        // canUse is true only when the class can use the item and a different item sits in its
        // slot. Comparison needs both.
        var slot=p.inv.Equipped(item.slot); bool canUse=item.CanUse(p.cls) && slot!=null && slot!=item;
        bool compare=interactive && tip01Compare && canUse;
        bool mobile=interactive && Tip01MobileLayout();
        bool compact = mobile && !tip01Details;
        float baseWidth = Mathf.Min(compact ? Tip01MobileWidth() : 420f, VW-24f);
        // Side by side needs VW ≥ 752. Each card is min(420,(VW-36)/2); at VW 800 that is 382, so
        // two cards, the 12 gap and 12 margins fill 800 exactly.
        bool side=compare && !mobile && VW>=752f; if (side) baseWidth=Mathf.Min(420f,(VW-36f)/2f);
        bool shownEquipped=compare && !side && tip01ShowEquipped;
        // In a single-card compare with tip01ShowEquipped set, the equipped item is shown, built
        // without compare data.
        Item main=shownEquipped?slot:item; var data=Tip01Data(main,p,!shownEquipped); float available=Mathf.Max(100f,VH-24f);
        float header=compact ? Tip01MobileHeader(data, baseWidth) : Tip01HeaderHeight(data,baseWidth,available);
        float bodyHeight=compact ? Tip01MobileBlocks(data,baseWidth-32f,tip01Blocks) : Tip01BuildBlocks(data,baseWidth-44f,header,interactive && tip01Details,tip01Blocks);
        float buttonPitch=compact?48f:interactive?52f:VipGlyphPitch07;
            float height=Mathf.Min(available,header+bodyHeight+buttonPitch+(compact?8f:14f));
            Vector2 pos=(anchor-tip01Safe.position)/tip01Scale;
            if (interactive && TouchControls.Active) pos=new Vector2(VW-baseWidth-12f,UxSdSep);
            if (compact) pos=Tip01MobilePosition(baseWidth,height);
            // Keeps the card 12 units from every edge. If it is wider or taller than the view, Max
            // pins it at 12.
            float totalWidth=side?baseWidth*2+12f:baseWidth; pos.x=Mathf.Clamp(pos.x,12,Mathf.Max(12,VW-totalWidth-12)); pos.y=Mathf.Clamp(pos.y,12,Mathf.Max(12,VH-height-12));
            Rect main2=new(Mathf.Round(pos.x),Mathf.Round(pos.y),baseWidth,height);
            // The help bubble counts as open when it is locked, or when the pointer is inside last
            // frame's bubble rect.
            bool helpVisible=interactive && tip01Help>=0 && (tip01HelpLocked || tip01HelpPixels.Contains(Tip01ScreenMouse()));

            Vector2 oldMouse2=mouse, oldNativeMouse=Event.current.mousePosition; bool oldEnabled=GUI.enabled;
            if (interactive) { tip01MainPixels=Tip01Physical(main2); tip01SecondPixels=default; tip01HelpPixels=default; tip01DrawFrame=Time.frameCount; }
            // While help is open, the card is drawn with the mouse moved away and GUI disabled, so
            // controls under the bubble ignore input; the finally block restores both.
            if (helpVisible) { mouse=new Vector2(-99999,-99999); Event.current.mousePosition=mouse; GUI.enabled=false; }
            try {
            if (compact) DrawTip01MobileCard(main2,main,data,p,header,bodyHeight,tip01Blocks,canUse,shownEquipped);
            else DrawTip01Card(main2,main,data,p,interactive,0,header,bodyHeight,tip01Blocks,canUse,side,shownEquipped,interactive && tip01Details);
            if (side) {
                var other=Tip01Data(slot,p,false); float oh=Tip01HeaderHeight(other,baseWidth,available); float ob=Tip01BuildBlocks(other,baseWidth-44f,oh,tip01Details,tip01OtherBlocks);
                // The second card uses header + body + 46, capped at the available height, and is
                // clamped vertically like the main card.
                float oy=Mathf.Clamp(main2.y,12,Mathf.Max(12,VH-Mathf.Min(available,oh+ob+46)-12));
                var second=new Rect(main2.xMax+12,oy,baseWidth,Mathf.Min(available,oh+ob+46));
                tip01SecondPixels=Tip01Physical(second);
                DrawTip01Card(second,slot,other,p,false,1,oh,ob,tip01OtherBlocks,false,false,false,tip01Details);
            }
            } finally { mouse=oldMouse2; Event.current.mousePosition=oldNativeMouse; GUI.enabled=oldEnabled; }
            // Help is drawn after input is restored, so it gets live input and sits above the
            // cards.
            if (interactive && tip01Help>=0) DrawTip01Help(main2);
            if (interactive) { Rect hit=main2; if(hit.Contains(mouse) || tip01Capture || tip01Dragging) MouseOverUI=true; }
            if (interactive && Event.current.rawType==EventType.MouseDown) {
                // A press on any card part starts capture: the event is used, clicked is cleared,
                // and the primary press is suppressed until release.
                if (main2.Contains(mouse) || tip01SecondPixels.Contains(Tip01ScreenMouse()) || tip01HelpPixels.Contains(Tip01ScreenMouse())) { tip01Capture=true; clicked=false; if(Event.current.type != EventType.Used) Event.current.Use(); GameInput.SuppressPrimaryUntilRelease(); }
            }
            if (interactive && Event.current.rawType==EventType.MouseUp) {
                if (tip01Capture || main2.Contains(mouse)) { tip01Capture=false; if(Event.current.type != EventType.Used) Event.current.Use(); clicked=false; }
            }
        }
        finally
        {
            // Restores the scale, mouse and origin so the rest of the HUD is unaffected;
            // interactive draws always leave clicked false.
            tip01Origin=Vector2.zero; tip01Clip=default; SetScale(oldH); mouse=oldMouse; clicked=interactive?false:oldClick;
        }
    }
    float Tip01HeaderHeight(ItemTooltipData01 d, float width, float available)
    {
        float titleH=Mathf.Min(Tip01Height(d.Name,19,width-116),70);
        // The header is the title (capped at 70), rarity and meta heights plus fixed padding. It
        // is at least 112, but never above available-126 unless that is below 108.
        return Mathf.Min(Mathf.Max(112,UxPauseSessionTitle+titleH+Tip01Height(Tip01Rarity(d),12,width-116)+Tip01Height(d.Meta,12,width-116)+10),Mathf.Max(108,available-126));
    }
    string Tip01Rarity(ItemTooltipData01 d) => Loc.Raw(Loc.T(d.Rarity) + " · " + (d.Relic ? Loc.T("Relic") + " · " : "") + Loc.T(d.Slot));
    /// <summary>
    /// Title space is the header minus 28 and the rarity and meta heights, with a floor of 24.
    /// </summary>
    float Tip01TitleHeight(ItemTooltipData01 d, float width, float header) => Mathf.Max(24,header-28-Tip01Height(Tip01Rarity(d),12,width)-Tip01Height(d.Meta,12,width));
    // Fits the name into the given height; a shortened name always ends in an ellipsis.
    string Tip01FitTitle(string text,float width,float height)
    {
        var clean = Loc.T(text); if (Tip01Height(Loc.Raw(clean), 19, width) <= height) return Loc.Raw(clean);
        // Binary search for the longest prefix that still fits with an ellipsis. Rounding mid up
        // lets lo=mid always progress. If nothing fits, lo stays 0 and only "…" is returned.
        int lo=0,hi=clean.Length; while(lo<hi){int mid=(lo+hi+1)/2;if(Tip01Height(Loc.Raw(clean.Substring(0,mid)+"…"),19,width)<=height)lo=mid;else hi=mid-1;}
        return Loc.Raw(clean.Substring(0,lo).TrimEnd()+"…");
    }
    float Tip01BuildBlocks(ItemTooltipData01 d, float width, float header, bool details, List<Tip01Block> blocks)
    {
        // Stacks blocks from y=4. Each block stores its kind, text or row index, top and height
        // for the card drawer; the returned body height adds 6.
        blocks.Clear(); float y=4,textWidth=width-72;
        // The name is repeated as a body block when it would not fit in the header's title space.
        if(Tip01Height(d.Name,19,textWidth)>Tip01TitleHeight(d,textWidth,header))Tip01Add(blocks,4,d.Name,Tip01Height(d.Name, 14, width)+12,ref y);
        // The primary stat block is at least 61 high, plus 22 when there is a delta line.
        if(d.PrimaryStat.HasValue)Tip01Add(blocks,6,"",Mathf.Max(61,Tip01Height(d.Veteran,12,width-176)+12)+(string.IsNullOrEmpty(d.PrimaryDelta)?0:22),ref y);
        else if(!string.IsNullOrEmpty(d.Veteran)) Tip01Add(blocks,4,d.Veteran,Tip01Height(d.Veteran,12,width)+10,ref y);
        if(!string.IsNullOrEmpty(d.Restriction)) Tip01Add(blocks,5,d.Restriction,Tip01Height(d.Restriction,13,width)+10,ref y);
        // Each stat row is at least 27 high. A delta column takes 76 from the text width, and
        // details mode adds 20 when the row has a quality value.
        for(int i=0;i<d.Rows.Count;i++){var row=d.Rows[i]; float tw=width-28-(string.IsNullOrEmpty(row.Delta)?0:76); float h=Mathf.Max(27f,Tip01Height(row.Text,14,tw)+8f); if(details && row.Quality>=0) h+=20f; blocks.Add(new Tip01Block{Kind=0,Index=i,Y=y,Height=h});y+=h;}
        if(d.Quality>=0)Tip01Add(blocks,1,d.QualityLabel,Tip01Height(d.QualityLabel,13,width)+30,ref y);
        if(!string.IsNullOrEmpty(d.PowerText)) Tip01Add(blocks,2,d.PowerText,Mathf.Max(60,Tip01Height(d.PowerText,14,width-70)+28),ref y);
        // The relic block joins title and cooldown; details mode also adds the relic text and
        // availability lines.
        if(!string.IsNullOrEmpty(d.RelicTitle)){string rt=Loc.Raw(Loc.T(d.RelicTitle)+"\n"+Loc.T(d.RelicCooldown)+(details?"\n"+Loc.T(d.RelicText)+"\n"+Loc.T(d.RelicAvailability):""));Tip01Add(blocks,3,rt,Tip01Height(rt,13,width-20)+24,ref y);}        if(!string.IsNullOrEmpty(d.NewPower))Tip01Add(blocks,5,d.NewPower,Tip01Height(d.NewPower,13,width)+10,ref y);
        if(!string.IsNullOrEmpty(d.ScoreText))Tip01Add(blocks,4,d.ScoreText,Tip01Height(d.ScoreText,12,width)+8,ref y);
        if(!string.IsNullOrEmpty(d.ValueText))Tip01Add(blocks,4,d.ValueText,Tip01Height(d.ValueText,12,width)+8,ref y);
        // The Primal explanation appears only in details mode.
        if(details && d.Primal)Tip01Add(blocks,4,"A Primal item has stronger affix values and an extra affix when available. Primal is a modifier, not a separate rarity.",Tip01Height("A Primal item has stronger affix values and an extra affix when available. Primal is a modifier, not a separate rarity.",12,width)+12,ref y);
        return y+6;
    }
    /// <summary>
    /// Places a block at the running y and advances y by its height, so call order sets the
    /// vertical order.
    /// </summary>
    static void Tip01Add(List<Tip01Block> list,int kind,string text,float h,ref float y){list.Add(new Tip01Block{Kind=kind,Text=text,Y=y,Height=h});y+=h;}
}
}
