/*
 * Draws the touch-screen item tooltip in two card layouts and positions them beside the inventory
 * backpack, plus a full-screen garden backdrop. DrawClassicMobileItemTooltip switches the GUI
 * scale to the safe frame, caches the built tooltip data, and draws a framed header. Its
 * scrollable body shows either detail lines (DrawClassicItemTooltipLines) or stacked action
 * buttons (DrawClassicTooltipActions), followed by a footer button row. The Tip01 card measures
 * its body with Tip01MobileBlocks and draws it with DrawTip01MobileCard. Both layouts share
 * scroll, compare, origin and clip fields, which nested drawing reads to map group-local rects to
 * screen pixels; every entry point restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Layers the aura, panel and inset frame, then a header band tinted with 35% of the item
        /// colour and a 2-unit accent underline, then the "RARITY · SLOT" caption.
        /// </summary>
        void DrawClassicItemTooltipFrame(Rect r, ClassicItemTooltipData data)
        {
            Item item = data.Item;
            ItemCardAura(r, item);
            Panel(r, 0.97f);
            Frame(new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 10f), ItemCardFrame(item), 1f);
            Color accent = item.Color;
            // Alpha is forced to 1 so the underline and caption tint stay opaque whatever alpha
            // the item colour carries.
            accent.a = 1f;
            Rect(new Rect(r.x + 6f, r.y + 6f, r.width - 12f, 20f), new Color(accent.r * 0.35f, accent.g * 0.35f, accent.b * 0.35f, 0.9f));
            Rect(new Rect(r.x + 6f, r.y + 25f, r.width - 12f, 2f), accent);
            ItemCardHeader(new Rect(r.x + 6f, r.y + 6f, r.width - 12f, 20f), item);
            string header = item.rarity.ToString().ToUpperInvariant() + " · " + data.SlotName.ToUpperInvariant();
            // On mobile the caption shrinks to fit the card width minus 28 but never grows past 2.
            // Example: caption 400 wide at scale 2 on a 320-wide card gives 2 × 292 / 400 = 1.46.
            // The Max(1, …) guards against an empty caption measuring zero.
            float scale = data.Mobile ? Mathf.Min(2f, 2f * (r.width - 28f) / Mathf.Max(1f, PixelFont.Width(header, 2f))) : 2f;
            PixelFont.Draw(r.x + 14f, r.y + 10f, header, scale,
                Color.Lerp(accent, Color.white, 0.35f), false, true, true);
            ItemCardDress(r, item);
        }

        void DrawClassicItemTooltipLines(ClassicItemTooltipData data, Vector2 at)
        {
            Item item = data.Item;
            float width = data.Width;
            float drawY = at.y;
            for (int l = 0; l < data.Lines.Count; l++)
            {
                float height = data.Heights[l];
                // style is shared, so wrapping is set for each line and reset to false at the end
                // of the loop; otherwise later text would inherit it.
                bool wrap = data.Mobile || l == data.WrapIndex;
                style.wordWrap = wrap;
                // Rolls at 0.9 quality or better get a glow behind the row.
                if (data.Quality.TryGetValue(l, out float quality) && quality >= 0.9f)
                    ItemCardRollGlow(new Rect(at.x + 8f, drawY - 1f, width - 16f, height), quality);
                Color colour = l == 0 ? ItemCardName(item, data.Lines[l].Value)
                    : l == data.WrapIndex ? ItemCardPower(item, data.Lines[l].Value) : data.Lines[l].Value;
                // On mobile the label width loses room for the right-hand pips (118) or delta text
                // (54). When a line has both, the pip reserve wins.
                float deltaReserve = data.Mobile ? (data.Quality.ContainsKey(l) ? 118f : data.Deltas.ContainsKey(l) ? 54f : 0f) : 0f;
                Rect labelRect = new Rect(at.x + 14f, drawY, width - 28f - deltaReserve, height);
                Text(labelRect, data.Lines[l].Key, l == 0 ? 17 : 13, colour, TextAnchor.UpperLeft, true);
                // In validation mode, each repaint records the label's physical rect, clipped to
                // tip01Clip when a clip is set (width above 0). Empty intersections are dropped.
                if (data.Mobile && ArtAssets.ValidationMode && Event.current.type == EventType.Repaint)
                {
                    Rect rec = Tip01Physical(labelRect);
                    if (tip01Clip.width > 0f) rec = Tip01Intersection(rec, tip01Clip);
                    if (rec.width > 0f && rec.height > 0f)
                        tip01TextRecords.Add(new Tooltip01TextRecord { Rect = rec,
                            Role = l == 0 ? "name" : l == data.WrapIndex ? "power" : "classic-line",
                            Text = SafeText(Loc.T(data.Lines[l].Key)), FontSize = l == 0 ? 17 : 13 });
                }
                if (data.Deltas.TryGetValue(l, out KeyValuePair<string, Color> delta))
                    Text(new Rect(at.x + 14f, drawY, width - 28f, 20f), delta.Key, 13, delta.Value, TextAnchor.UpperRight, true);
                if (data.Quality.TryGetValue(l, out float pipQuality))
                {
                    // Example: 0.6 gives ceil(2.999) = 3 pips, 0.61 gives ceil(3.049) = 4, and 0
                    // clamps up to 1. The −0.001 keeps exact multiples of 0.2 from spilling into
                    // the next pip.
                    int filled = Mathf.Clamp(Mathf.CeilToInt(pipQuality * 5f - 0.001f), 1, 5);
                    Color pip = pipQuality >= 0.9f ? Art.Hex("ffd27a") : Art.Hex("8fb0ff");
                    // Five pips sit 6 units apart from width − 106. Unfilled ones are faint white;
                    // gold pips flagged by ItemCardPipGlint are lightened 70% toward white.
                    for (int q = 0; q < 5; q++)
                        Rect(new Rect(at.x + width - 106f + q * 6, drawY + 6f, 4f, 8f),
                            q < filled ? pipQuality >= 0.9f && ItemCardPipGlint(q) ? Color.Lerp(pip, Color.white, 0.7f) : pip : new Color(1f, 1f, 1f, 0.12f));
                }
                style.wordWrap = false;
                drawY += height;
            }
        }

        /// <summary>
        /// Saves VH and the mouse, then rescales the GUI to the safe frame height in logical units.
        /// The finally block restores both even if drawing throws.
        /// </summary>
        void DrawClassicMobileItemTooltip(Item item, Player p)
        {
            float prevH = VH;
            Vector2 prevMouse = mouse;
            tip01Safe = SafeFrame.Frame;
            // The 0.1 floor keeps a zero pixel ratio from dividing by zero below.
            tip01Scale = Mathf.Max(0.1f, PauseDisplayMetrics.PixelRatio);
            SetScale(tip01Safe.height / tip01Scale);
            Tip01EnsureStyle();
            // In validation mode a QA pointer in pixels replaces the mouse, converted into the
            // tooltip's logical space.
            if (ArtAssets.ValidationMode && ItemTooltip01QaPointerPixels.HasValue)
                mouse = (ItemTooltip01QaPointerPixels.Value - tip01Safe.position) / tip01Scale;
            // Records are cleared only on Repaint, so each set describes one repaint pass and
            // layout events leave them intact.
            if (Event.current.type == EventType.Repaint)
            {
                tip01TextRecords.Clear();
                tip01ButtonRects.Clear();
            }
            tip01Origin = Vector2.zero;
            tip01Clip = default;
            try
            {
                Item equipped = p.inv.Equipped(item.slot);
                // Comparing needs a different item equipped in the same slot and a candidate the
                // player's class can use.
                bool canCompare = equipped != null && equipped != item && item.CanUse(p.cls);
                // The equipped item is shown instead of the candidate only while both compare
                // flags are set.
                bool compareItem = canCompare && tip01Compare && tip01ShowEquipped;
                Item shown = compareItem ? equipped : item;
                // Example: backpack left at 300 gives 280; on a 250-wide view the next line caps
                // it at 226, below the 220 floor.
                float width = Mathf.Min(320f, Mathf.Max(220f, Tip01MobileBackpackLeft() - 20f));
                width = Mathf.Min(width, VW - 24f);
                // Cached data is rebuilt only when the shown item, its fingerprint or the width
                // changes, and is reused on other frames.
                int signature = Tip01Fingerprint(shown, p, true);
                if (tipClassicData == null || tipClassicData.Item != shown || tipClassicSignature != signature || tipClassicData.Width != width)
                {
                    tipClassicData = BuildClassicItemTooltip(shown, p, width, true);
                    tipClassicSignature = signature;
                }
                ClassicItemTooltipData data = tipClassicData;
                bool bag = p.inv.bag.Contains(item), stash = p.inv.stash.Contains(item);
                bool safe = World.InSafeZone(p.Pos) || Entitlements.Vip;
                bool visibleRelic = p.inv.Equipped(item.slot) == item && Loot.IsRelic(item);
                // In action mode the height matches the buttons DrawClassicTooltipActions stacks
                // at a 52 pitch: 152 for bag items where stashing is allowed (equip, sell, stash),
                // 100 for bag items otherwise or an equipped relic, 48 for a single button. In
                // detail mode it is the lines' height plus 6.
                float actionsH = tipClassicActions
                    ? bag ? safe ? 152f : 100f : visibleRelic ? 100f : 48f
                    : data.ContentHeight + 6f;
                // The card is a 34 header, the body and a 54 footer, capped at the view height
                // minus 24.
                float height = Mathf.Min(VH - 24f, 34f + actionsH + 54f);
                Vector2 origin = Tip01MobilePosition(width, height);
                // The Max keeps the lower bound from passing the upper one when the card is wider
                // than the view, pinning it to the 12 margin.
                origin.x = Mathf.Clamp(origin.x, 12f, Mathf.Max(12f, VW - width - 12f));
                origin.y = Mathf.Clamp(origin.y, 12f, Mathf.Max(12f, VH - height - 12f));
                Rect card = new Rect(Mathf.Round(origin.x), Mathf.Round(origin.y), width, height);
                tip01MainPixels = Tip01Physical(card);
                // Only one card is drawn here, so the second-card and help rects are cleared.
                tip01SecondPixels = tip01HelpPixels = default;
                tip01DrawFrame = Time.frameCount;
                DrawClassicItemTooltipFrame(card, data);
                Block(card);
                // The body fills the space between header and footer, at least 24 tall.
                Rect content = new Rect(card.x + 6f, card.y + 34f, card.width - 12f,
                    Mathf.Max(24f, card.height - 54f - 34f));
                tip01BodyPixels = Tip01Physical(content);
                // Example: 300 of content in a 200 body allows scrolling from 0 to 100.
                float scroll = Mathf.Clamp(tip01Scroll, 0f, Mathf.Max(0f, actionsH - content.height));
                tip01ScrollMax = Mathf.Max(0f, actionsH - content.height);
                // The returned flag marks a tap inside the body and is passed to the action
                // buttons as bodyTap.
                bool bodyInput = Tip01ScrollInput(content, actionsH, 0, ref scroll, true);
                tip01Scroll = scroll;
                // Origin and clip map group-local rects to screen space for nested drawing and are
                // restored in the finally so a throw cannot leave them inside the group.
                Vector2 parentOrigin = tip01Origin;
                tip01Origin = content.position;
                tip01Clip = Tip01Physical(new Rect(0f, 0f, content.width, content.height));
                GUI.BeginGroup(content);
                try
                {
                    if (tipClassicActions)
                        DrawClassicTooltipActions(item, p, new Rect(8f, -scroll, content.width - 16f, actionsH),
                            bag, stash, safe, bodyInput);
                    else
                        DrawClassicItemTooltipLines(data, new Vector2(-6f, -scroll));
                }
                finally { GUI.EndGroup(); tip01Origin = parentOrigin; tip01Clip = default; }
                if (tip01ScrollMax > 0f)
                {
                    Rect bar = new Rect(content.xMax - 3f, content.y + 2f, 2f, content.height - 4f);
                    Rect(bar, new Color(1f, 1f, 1f, 0.12f));
                    // The knob height is the visible fraction of the bar, at least 20. Example:
                    // bar 196, body 200, content 400 gives 98. Its offset follows scroll /
                    // tip01ScrollMax.
                    float knob = Mathf.Max(20f, bar.height * content.height / actionsH);
                    Rect(new Rect(bar.x, bar.y + (bar.height - knob) * scroll / tip01ScrollMax, 2f, knob),
                        ItemCardFrame(shown));
                }
                float actionsY = card.yMax - 52f;
                Rect(new Rect(card.x + 10f, actionsY - 2f, card.width - 20f, 1f), ItemCardFrame(shown));
                int columns = canCompare ? 3 : 2;
                // Example: card 300 wide with three columns gives (300 − 24 − 12) / 3 = 88 per
                // button.
                float gap = 6f, buttonW = (card.width - 24f - gap * (columns - 1)) / columns;
                float buttonX = card.x + 12f;
                if (canCompare)
                {
                    // Flips between candidate and equipped view, leaving action mode and resetting
                    // the scroll.
                    if (ClassicTooltipButton(new Rect(buttonX, actionsY + 2f, buttonW, 44f), compareItem ? "Candidate" : "Compare", "compare", shown))
                    { tip01Compare = true; tip01ShowEquipped = !compareItem; tip01Scroll = 0f; tipClassicActions = false; }
                    buttonX += buttonW + gap;
                }
                if (ClassicTooltipButton(new Rect(buttonX, actionsY + 2f, buttonW, 44f), tipClassicActions ? "Details" : "Actions", "actions", item))
                {
                    // Leaving or entering action mode also drops the compare flags, so details
                    // reopen on the candidate.
                    tipClassicActions = !tipClassicActions;
                    tip01ShowEquipped = false;
                    tip01Compare = false;
                    tip01Scroll = 0f;
                }
                buttonX += buttonW + gap;
                if (ClassicTooltipButton(new Rect(buttonX, actionsY + 2f, buttonW, 44f), "Close", "close", shown))
                {
                    // As with the Tip01 card, the closing tap is cancelled for gameplay and the
                    // primary input is held until release.
                    Tip01Close(true);
                    TouchControls.CancelGameplayTouches();
                    GameInput.SuppressPrimaryUntilRelease();
                }
                // Hover, an active capture or a drag all keep the pointer flagged as over the UI.
                if (card.Contains(mouse) || tip01Capture || tip01Dragging) MouseOverUI = true;
                // rawType is checked so presses already consumed by a button still start capture.
                // A press inside the card is consumed and captured, and the release ends capture
                // wherever it lands.
                if (Event.current.rawType == EventType.MouseDown && card.Contains(mouse))
                {
                    tip01Capture = true; clicked = false;
                    if (Event.current.type != EventType.Used) Event.current.Use();
                    GameInput.SuppressPrimaryUntilRelease();
                }
                if (Event.current.rawType == EventType.MouseUp && (tip01Capture || card.Contains(mouse)))
                {
                    tip01Capture = false; clicked = false;
                    if (Event.current.type != EventType.Used) Event.current.Use();
                }
            }
            finally
            {
                // Clears per-frame state and restores the outer scale and mouse whether or not
                // drawing threw.
                tip01Origin = Vector2.zero;
                tip01Clip = default;
                SetScale(prevH);
                mouse = prevMouse;
                clicked = false;
            }
        }

        /// <summary>
        /// Draws a framed button with hover-dependent text colour and restores GUI.enabled
        /// afterward. With bodyTap, a tap landing on it inside the scroll body also counts as a
        /// click. A click clears the field `clicked` (the local shadows it), plays a sound outside
        /// validation mode and holds the primary input.
        /// </summary>
        bool ClassicTooltipButton(Rect rect, string label, string id, Item item, bool enabled = true, bool bodyTap = false)
        {
            bool previous = GUI.enabled;
            GUI.enabled = previous && enabled;
            bool over = rect.Contains(mouse) && enabled;
            Panel(rect, 0.98f);
            Frame(rect, over ? Color.white : ItemCardFrame(item), 1f);
            tip01ButtonStyle.fontSize = 13;
            Color text = enabled ? over ? Color.white : Tip01Ink : Tip01Muted;
            tip01ButtonStyle.normal.textColor = tip01ButtonStyle.active.textColor
                = tip01ButtonStyle.focused.textColor = tip01ButtonStyle.hover.textColor = text;
            GUI.SetNextControlName("item01-" + id);
            bool clicked = GUI.Button(rect, Loc.T(label), tip01ButtonStyle);
            // rect is group-local, so it is shifted by tip01Origin before testing the mouse. The
            // screen pointer must also be inside the body, so taps on rows scrolled out of view
            // are ignored.
            if (bodyTap && GUI.enabled && tip01BodyPixels.Contains(Tip01ScreenMouse())
                && new Rect(rect.position + tip01Origin, rect.size).Contains(mouse))
                clicked = true;
            GUI.enabled = previous;
            // Validation mode records each button's physical rect by id.
            if (ArtAssets.ValidationMode) tip01ButtonRects[id] = Tip01Physical(rect);
            if (clicked)
            {
                this.clicked = false;
                if (!ArtAssets.ValidationMode) Sfx.Play("ui", 0.3f, 0.08f);
                GameInput.SuppressPrimaryUntilRelease();
            }
            return clicked;
        }

        /// <summary>
        /// Stacks 44-tall buttons at a 52 pitch according to where the item is: equipped items get
        /// unequip (plus skill select for relics), stashed items get take, and bag items get equip,
        /// sell and optionally stash.
        /// </summary>
        void DrawClassicTooltipActions(Item item, Player p, Rect area, bool inBag, bool inStash, bool mayStash, bool bodyTap)
        {
            Rect button = new Rect(area.x, area.y, area.width, 44f);
            if (!inBag && !inStash)
            {
                if (ClassicTooltipButton(button, "UNEQUIP", "unequip", item, true, bodyTap))
                { p.inv.Unequip(item.slot); Tip01Close(true); return; }
                if (p.inv.Equipped(item.slot) == item && Loot.IsRelic(item))
                {
                    button.y += 52f;
                    // The skill button is disabled only when this relic's power is both active and
                    // preferred.
                    bool active = Relics.Active(p) == item.power;
                    if (ClassicTooltipButton(button, active ? "SKILL SELECTED" : "SELECT SKILL",
                        "relic-skill", item, !active || p.preferredRelic != item.power, bodyTap))
                        Relics.TrySelect(p, item);
                }
                return;
            }
            if (inStash)
            {
                if (ClassicTooltipButton(button, "TAKE", "take", item, true, bodyTap))
                { TakeFromStash(p, item); Tip01Close(true); }
                return;
            }
            if (ClassicTooltipButton(button, "EQUIP", "equip", item, item.CanUse(p.cls), bodyTap))
            { EquipWithFeedback(p, item); Tip01Close(true); return; }
            button.y += 52f;
            // Selling takes two taps. The first arms this item, and a second tap within 3 seconds
            // shows CONFIRM. The tooltip closes if a sell modal opened or the item left the bag.
            bool armed = invSellArm == item && Time.unscaledTime - invSellArmAt < 3f;
            if (ClassicTooltipButton(button, armed ? "CONFIRM" : "SELL " + p.inv.SalvageValue(item),
                "sell", item, true, bodyTap))
            {
                SellByHand(p, item, ref invSellArm, ref invSellArmAt, 3f);
                if (SellModal || !p.inv.bag.Contains(item)) Tip01Close(true);
            }
            if (mayStash)
            {
                button.y += 52f;
                if (ClassicTooltipButton(button, "STASH", "stash", item, true, bodyTap))
                {
                    // A full stash logs a message and keeps the tooltip open.
                    if (!p.inv.ToStash(item)) { Log("Your stash is full.", Art.Hex("ff8a6a")); return; }
                    Tip01Close(true);
                }
            }
        }

        /// <summary>
        /// Example: a 900×600 logical safe frame uses mobile layout; 1200×600 does not, since the
        /// width must be under 1000.
        /// </summary>
        bool Tip01MobileLayout()
        {
            if (!TouchControls.Active) return false;
            float ratio = Mathf.Max(0.1f, PauseDisplayMetrics.PixelRatio);
            float w = SafeFrame.Frame.width / ratio, h = SafeFrame.Frame.height / ratio;
            return w < 1000f && Mathf.Min(w, h) < 700f;
        }

        bool Gate24Ready { get { return Gate24Art.Ready; } }
        /// <summary>
        /// The header is at least 60 tall: 12, plus the name height capped at 40, plus the meta
        /// height, plus 6. Text is measured at card width minus 72, matching the text column in
        /// DrawTip01MobileCard.
        /// </summary>
        float Tip01MobileHeader(ItemTooltipData01 d, float width)
        {
            return Mathf.Max(60f, 12f + Mathf.Min(40f, Tip01Height(d.Name, 15, width - 72f))
                + Tip01Height(d.CompactMeta, 11, width - 72f) + 6f);
        }
        float Tip01MobileBackpackLeft()
        {
            // A recorded card edge is preferred; otherwise the 782 design-unit offset is scaled to
            // the inventory panel and converted to logical units by tip01Scale.
            if (uxInvCardLeft > 0f && UxInvRoute)
                return uxInvCardLeft;
            return (InventoryScreenRect().x + 782f * (FrameH / InventoryScale())) / tip01Scale;
        }
        float Tip01MobileWidth()
        {
            return Mathf.Clamp(Tip01MobileBackpackLeft() - 20f, 260f, 320f);
        }
        Vector2 Tip01MobilePosition(float width, float height)
        {
            Rect panel = InventoryScreenRect();
            float scale = FrameH / InventoryScale();
            // The card centres on the 396 design-unit point unless that would cross the backpack
            // edge minus an 8 gap, whichever is further left. It is centred vertically; callers
            // clamp the result.
            float safeCenter = (panel.x + 396f * scale) / tip01Scale;
            float backpackLeft = Tip01MobileBackpackLeft();
            return new Vector2(Mathf.Min(safeCenter - width / 2f, backpackLeft - width - 8f),
                (VH - height) / 2f);
        }
        /// <summary>
        /// Returns the translated text if it fits. Otherwise it binary-searches the longest prefix
        /// that fits with an ellipsis; midpoint rounds up so setting low to midpoint always
        /// progresses. If no character fits, only the ellipsis is returned.
        /// </summary>
        string Tip01MobileTitle(string text, float width, float height)
        {
            string raw = Loc.T(text);
            if (Tip01Height(Loc.Raw(raw), 15, width) <= height) return Loc.Raw(raw);
            int low = 0, high = raw.Length;
            while (low < high)
            {
                int midpoint = (low + high + 1) / 2;
                if (Tip01Height(Loc.Raw(raw.Substring(0, midpoint) + "\u2026"), 15, width) <= height)
                    low = midpoint; else high = midpoint - 1;
            }
            return Loc.Raw(raw.Substring(0, low).TrimEnd() + "\u2026");
        }
        /// <summary>
        /// Lays blocks out top to bottom from y = 2 and returns the total plus 4 as the body
        /// height. Kinds: 5 restriction, 6 primary stat and quality, 0 stat row, 7 overflow note, 2
        /// power, 3 relic title, 4 score. DrawTip01MobileCard dispatches on these codes.
        /// </summary>
        float Tip01MobileBlocks(ItemTooltipData01 d, float width, List<Tip01Block> blocks)
        {
            blocks.Clear();
            float y = 2f;
            if (!string.IsNullOrEmpty(d.Restriction))
                Tip01Add(blocks, 5, d.Restriction, Tip01Height(d.Restriction, 12, width) + 6f, ref y);
            if (d.PrimaryStat.HasValue || d.Quality >= 0f)
                Tip01Add(blocks, 6, "", 34f + (string.IsNullOrEmpty(d.PrimaryDelta) ? 0f : 18f), ref y);
            // At most three stat rows are listed. Example: 5 rows adds a "+2 attributes in
            // Details" block.
            int count = Mathf.Min(3, d.Rows.Count);
            for (int i = 0; i < count; i++)
            {
                float deltaW = string.IsNullOrEmpty(d.Rows[i].Delta) ? 0f : 72f;
                float height = Mathf.Max(20f, Tip01Height(d.Rows[i].ShortText, 12, width - 24f - deltaW) + 4f);
                // The delta column is 72 wide, and a row grows if its delta wraps taller than its
                // text.
                if (deltaW > 0f) height = Mathf.Max(height, Tip01Height(d.Rows[i].Delta, 11, 72f) + 4f);
                blocks.Add(new Tip01Block { Kind = 0, Index = i, Y = y, Height = height });
                y += height;
            }
            if (d.Rows.Count > count)
            {
                string more = Loc.Raw(string.Format(Loc.T("+{0} attributes in Details"), d.Rows.Count - count));
                Tip01Add(blocks, 7, more, Tip01Height(more, 11, width) + 4f, ref y);
            }
            if (!string.IsNullOrEmpty(d.PowerText))
                Tip01Add(blocks, 2, d.PowerText, Mathf.Max(42f, Tip01Height(d.PowerText, 12, width - 46f) + 16f), ref y);
            if (!string.IsNullOrEmpty(d.RelicTitle))
                Tip01Add(blocks, 3, d.RelicTitle, Tip01Height(d.RelicTitle, 11, width) + 6f, ref y);
            if (!string.IsNullOrEmpty(d.ScoreText))
                Tip01Add(blocks, 4, d.ScoreText, Tip01Height(d.ScoreText, 11, width) + 4f, ref y);
            return y + 4f;
        }
        /// <summary>
        /// Opens the pinned details view, clearing help and both scroll offsets.
        /// </summary>
        void Tip01MobileExpand()
        {
            tip01Details = true;
            tip01Pinned = true;
            tip01Help = -1;
            tip01HelpLocked = false;
            tip01Scroll = tip01CompareScroll = 0f;
        }
        /// <summary>
        /// header comes from Tip01MobileHeader and content from Tip01MobileBlocks; other marks that
        /// the equipped item is being shown.
        /// </summary>
        void DrawTip01MobileCard(Rect card, Item item, ItemTooltipData01 d, Player p, float header,
            float content, List<Tip01Block> blocks, bool canCompare, bool other)
        {
            ItemTooltipArt01.Frame(card, d.Accent, 1f); Block(card);
            Rect thumb = new Rect(card.x + 12f, card.y + 12f, 40f, 40f);
            ItemTooltipArt01.Inset(thumb, d.Accent, 1f);
            // Items usable by any class take the player's class for their icon.
            Texture2D icon = Icons.Item(item, item.anyClass ? p.cls : item.forClass);
            if (icon) GUI.DrawTexture(new Rect(thumb.x + 3f, thumb.y + 3f, 34f, 34f), icon, ScaleMode.ScaleToFit, true);
            float x = card.x + 60f, width = card.width - 72f;
            float nameH = Mathf.Min(40f, Tip01Height(d.Name, 15, width));
            Tip01Text(new Rect(x, card.y + 10f, width, nameH), Tip01MobileTitle(d.Name, width, nameH),
                15, d.Accent, "name");
            Tip01Text(new Rect(x, card.y + 12f + nameH, width, Tip01Height(d.CompactMeta, 11, width)),
                d.CompactMeta, 11, Tip01Muted, "metadata");
            Rect body = new Rect(card.x + 14f, card.y + header, card.width - 28f,
                Mathf.Max(24f, card.height - header - 56f));
            Rect(new Rect(body.x, body.y - 2f, body.width, 1f), Tip01Line);
            float max = Mathf.Max(0f, content - body.height);
            float y = Mathf.Clamp(tip01Scroll, 0f, max);
            tip01ScrollMax = max;
            tip01BodyPixels = Tip01Physical(body);
            bool input = Tip01ScrollInput(body, content, 0, ref y, true);
            // The mouse is captured in card space before the group begins, so row hit tests use
            // rects offset by body.x and body.y.
            Vector2 prevMouse = mouse;
            tip01Scroll = y;
            Vector2 savedOrigin = tip01Origin;
            tip01Origin = body.position;
            tip01Clip = Tip01Physical(new Rect(0f, 0f, body.width, body.height));
            GUI.BeginGroup(body);
            try
            {
                float w = body.width - 4f;
                foreach (Tip01Block block in blocks)
                {
                    float by = block.Y - y;
                    // Blocks lying wholly above or below the visible body are skipped.
                    if (by + block.Height < 0f || by > body.height) continue;
                    bool row = input && body.Contains(prevMouse)
                        && new Rect(body.x, body.y + by, w, block.Height).Contains(prevMouse);
                    if (block.Kind == 6)
                    {
                        if (d.PrimaryStat.HasValue)
                        {
                            ItemTooltipArt01.StatIcon(new Rect(0f, by + 3f, 18f, 18f), d.PrimaryStat.Value, 1f);
                            Tip01Text(new Rect(24f, by, 142f, 25f), d.PrimaryValue, 22, Tip01Ink, "primary");
                            Tip01Text(new Rect(0f, by + 22f, 164f, 14f), d.PrimaryLabel, 10, Tip01Muted, "primary-label");
                            if (!string.IsNullOrEmpty(d.PrimaryDelta))
                                Tip01Text(new Rect(0f, by + 35f, w, 16f), d.PrimaryDelta, 11, d.PrimaryDeltaColor, "primary-delta");
                        }
                        if (d.Quality >= 0f)
                        {
                            string q = Loc.Raw(string.Format(Loc.T("Quality: {0}%"), Mathf.RoundToInt(d.Quality * 100f)));
                            Tip01Text(new Rect(w - 116f, by + 4f, 116f, 17f), q, 11, Tip01Good, "quality", TextAnchor.UpperRight);
                            ItemTooltipArt01.Quality(new Rect(w - 106f, by + 25f, 106f, 5f), d.Quality, Tip01Good, 1f);
                        }
                        if (row)
                        {
                            // A tap on the right 116 units with a quality shown selects help id
                            // 100; otherwise the primary stat's id is used, or 100 when there is
                            // no stat.
                            tip01Help = prevMouse.x > body.x + w - 116f && d.Quality >= 0f ? 100
                                : d.PrimaryStat.HasValue ? (int)d.PrimaryStat.Value : 100;
                            tip01HelpLocked = true;
                        }
                    }
                    else if (block.Kind == 0)
                    {
                        ItemTooltipData01.Row r = d.Rows[block.Index]; float deltaW = string.IsNullOrEmpty(r.Delta) ? 0f : 72f;
                        ItemTooltipArt01.StatIcon(new Rect(0f, by + 3f, 15f, 15f), r.Stat, 1f);
                        Tip01Text(new Rect(24f, by + 2f, w - 24f - deltaW, block.Height - 4f),
                            r.ShortText, 12, r.Lost ? Art.Hex("e99c9c") : Tip01Ink, "stat");
                        if (deltaW > 0f) Tip01Text(new Rect(w - 72f, by + 2f, 72f, block.Height - 4f), r.Delta, 11, r.DeltaColor, "delta", TextAnchor.UpperRight);
                        if (row) { tip01Help = (int)r.Stat; tip01HelpLocked = true; }
                    }
                    else if (block.Kind == 2)
                    {
                        ItemTooltipArt01.Inset(new Rect(0f, by + 2f, w, block.Height - 4f), d.Accent, 1f);
                        ItemTooltipArt01.PowerIcon(new Rect(7f, by + 9f, 27f, 27f), item.power, d.Accent, 1f);
                        Tip01Text(new Rect(40f, by + 8f, w - 46f, block.Height - 16f), block.Text, 12, d.Accent, "power");
                        if (row) Tip01MobileExpand();
                    }
                    else
                    {
                        Tip01Text(new Rect(0f, by + 2f, w, block.Height - 4f), block.Text,
                            block.Kind == 5 ? 12 : 11, block.Kind == 5 ? Tip01Gold : block.Kind == 7 || block.Kind == 3 ? Tip01Violet : Tip01Muted,
                            block.Kind == 7 ? "more-attributes" : "note");
                        if (row && (block.Kind == 7 || block.Kind == 3)) Tip01MobileExpand();
                    }
                }
            }
            finally
            {
                GUI.EndGroup();
                tip01Origin = savedOrigin;
                tip01Clip = default;
            }
            if (max > 0f)
            {
                Rect bar = new Rect(body.xMax - 2f, body.y, 2f, body.height);
                Rect(bar, Tip01Line);
                // Example: a 200-tall body over 500 of content gives a 80-tall knob, at least 20.
                float knob = Mathf.Max(20f, body.height * body.height / content);
                Rect(new Rect(bar.x, bar.y + (bar.height - knob) * y / max, 2f, knob), Tip01Violet);
            }
            // The footer is MobileTouch tall, and the buttons start 2 below its divider.
            float actionsY = card.yMax - MobileTouch;
            Rect(new Rect(card.x + 14f, actionsY - 2f, card.width - 28f, 1f), Tip01Line);
            int columns = canCompare ? 3 : 2;
            float gap = 6f, buttonW = (card.width - 32f - gap * (columns - 1)) / columns;
            float bx = card.x + 16f;
            if (Tip01Button(new Rect(bx, actionsY + 2f, buttonW, 44f), "Details", "details")) Tip01MobileExpand();
            bx += buttonW + gap;
            if (canCompare)
            {
                if (Tip01Button(new Rect(bx, actionsY + 2f, buttonW, 44f), other ? "Candidate" : "Compare", "compare"))
                { tip01Compare = true; tip01ShowEquipped = !other; tip01Scroll = 0f; tip01Help = -1; tip01HelpLocked = false; }
                bx += buttonW + gap;
            }
            if (Tip01Button(new Rect(bx, actionsY + 2f, buttonW, 44f), "Close", "close"))
            {
                Tip01Close(true);
                // The same touch that closes the tooltip must not also tap the world behind it.
                TouchControls.CancelGameplayTouches();
                GameInput.SuppressPrimaryUntilRelease();
            }
        }

        /// <summary>
        /// Cover-fits the scenery over the bled view. Example: an 800×600 view with a 2:1 texture
        /// gives a width of max(800, 1200) = 1200 and a height of 600. The size is multiplied by 1
        /// + 0.01 × Gate03Ease(exit). Portrait anchors the right edge; otherwise the image is
        /// centred horizontally.
        /// </summary>
        void DrawGardenScenery24(bool portrait, float exit)
        {
            Rect full = Bleed(new Rect(0f, 0f, VW, VH));
            float natural = (float)Gate24Art.scenery.width / Gate24Art.scenery.height;
            float nat = Mathf.Max(full.width, full.height * natural);
            float natH = nat / natural;
            float tighten = 1f + Gate03Ease(exit) * .01f;
            nat *= tighten;
            natH *= tighten;
            GUI.DrawTexture(new Rect(portrait ? full.xMax - nat : full.center.x - nat * .5f,
                full.center.y - natH * .5f, nat, natH), Gate24Art.scenery);
        }

    }
}
