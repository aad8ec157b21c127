/*
 * Draws the inventory's appearance screens and a few action-bar helpers. DrawInventoryPortrait
 * renders the player portrait with its season cosmetics, and DrawSkinBag lists the battle-pass
 * collection as a paged grid of cells drawn by SkinCell, with a detail card from DrawSkinCard.
 * Selection state lives in Hud fields such as inventoryCosmeticId, skinPickAt and
 * inventoryCosmeticPage, which persist between GUI calls. A tap goes through SkinPick, a quick
 * second tap or the card button goes to WearSkin or TakeOffSkin, and both call battlePass.Equip
 * unless it is Busy. The remaining methods draw the Taoist kit's plates, orb beads and gem orbs,
 * cache spell icons and measure or wrap text.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        void DrawInventoryPortrait(Player player, Rect area)
        {
            // Only Repaint events draw here, so the portrait is drawn once per repaint and never
            // reacts to layout or input events.
            if (Event.current.type != EventType.Repaint) return;
            // A 356-unit square centred on the area and 130 units below its top; the name and
            // title are placed relative to its bottom edge.
            var rect = new Rect(Mathf.Round(area.center.x - 178f), area.y + 130f, 356f, 356f);
            var decor = SeasonWardrobe.Profile(player);
            ChamferBox(rect, IC.slot, IC.slate, 3f);
            // heroPortrait.Request is given the box in screen space: the panel rect scaled by ui
            // and shifted by the safe frame's origin.
            var guiRect = new Rect(SafeFrame.Frame.position + rect.position * ui,
                                   rect.size * ui);
            Texture live = heroPortrait ? heroPortrait.Request(player, guiRect, decor.pose) : null;
            // If the live portrait is missing or not ready, the static class icon is used; if that
            // is missing too, only the frame and marks are drawn.
            if (!live) live = Icons.Portrait(player.cls);
            if (live) GUI.DrawTexture(PassInset(rect, UxSdSep), live, ScaleMode.ScaleToFit, true);
            if (decor.frame != null) SeasonProfileCosmetics.DrawFrame(rect, decor.frame);
            SeasonProfileCosmetics.DrawProfileMarks(PassInset(rect, UxSdSep), decor);
            var name = Loc.Upper(player.displayName ?? player.kit.Title);
            var size = 2.4f;
            while (size > 1.4f && PixelFont.Width(name, size) > rect.width + 60f) size -= .2f;
            PixelFont.Draw(rect.center.x, rect.yMax + 22f, Loc.Raw(name), size, IC.text, true, true, true);
            var title = SeasonProfileCosmetics.Title(decor.title);
            if (!string.IsNullOrEmpty(title))
                Text(new Rect(rect.x - 40f, rect.yMax + UxTabsButtonH, rect.width + 80f, 22f),
                     Loc.Raw(title), 15, IC.goldHi, TextAnchor.MiddleCenter, true);
        }

        /// <summary>
        /// Linear search through the current collection. It returns null when there is no pass
        /// data, when the id is null or empty, or when nothing matches. With duplicate ids the
        /// first match wins.
        /// </summary>
        BattlePassClient.Cosmetic FindCosmetic(string id)
        {
            var collection = battlePass.Current?.collection;
            if (collection == null || string.IsNullOrEmpty(id)) return null;
            foreach (var item in collection)
                if (item != null && item.id == id) return item;
            return null;
        }

        /// <summary>
        /// Returns true only for a second pick of the same id within half a second, which callers
        /// treat as a double tap.
        /// </summary>
        bool SkinPick(string id)
        {
            var repeated = inventoryCosmeticId == id
                        && UnityEngine.Time.unscaledTime - skinPickAt < .5f;
            inventoryCosmeticId = id;
            // After a double tap, the time is pushed far into the past so a third quick tap starts
            // over. For example, taps at 10.0 and 10.3 return true and store -9; a tap at 10.5
            // gives 19.5, which is not under .5, so it returns false.
            skinPickAt = repeated ? -9f : UnityEngine.Time.unscaledTime;
            // The click sound plays only on the first tap of a pair.
            if (!repeated) Sfx.Play("ui", .30f, .08f);
            return repeated;
        }

        void WearSkin(BattlePassClient.Cosmetic item)
        {
            // Ignored while a pass request is in flight, so overlapping equips are not sent.
            if (battlePass.Busy) return;
            battlePass.Equip(item.slot, item.id);
            // Clearing the slot filter undims every cell in the grid after an equip.
            inventoryCosmeticSlot = null;
            Sfx.Play("ui", .5f, .08f);
        }
        void TakeOffSkin(string slot)
        {
            if (battlePass.Busy) return;
            // Unequipping sends an empty item id for the slot.
            battlePass.Equip(slot, "");
            Sfx.Play("ui", .5f, .08f);
        }

        void DrawSkinBag(Player player, Rect s, string[] slots, Event e, bool portrait)
        {
            // x starts at the heading and is advanced past it, so the page tabs drawn later begin
            // right of the underlined heading.
            var x = s.x + 28f;
            var heading = portrait ? PassText("ITENS DE RETRATO", "PORTRAIT ITEMS")
                                   : PassText("SKINS DA CONTA", "ACCOUNT SKINS");
            var hw = PixelFont.Width(heading, 2.4f);
            DiamondOutline(x + 7f, s.y + 28f, 7f, IC.violetHi, IC.section);
            PixelFont.Draw(x + 24f, s.y + 20f, heading, 2.4f,
                           Color.white, false, true, true);
            Rect(new Rect(x + 24f, s.y + 42f, hw, 2f), IC.violet);
            x += 24f + hw + 30f;
            // The detail card sits along the bottom of the panel, 160 high, with 16 units of
            // margin.
            var cardS = new Rect(s.x + 18f, s.yMax - 176f, s.width - 36f, 160f);

            // The list is rebuilt on every call and cleared before the unavailable check, so no
            // stale entries survive into other code reading it.
            inventoryCosmetics.Clear();
            if (!battlePass.Available)
            {
                Text(new Rect(s.x + 24f, s.y + 90f, s.width - 48f, 22f),
                     Loc.Raw(PassText("Coleção indisponível no momento.", "Your collection is unavailable right now.")), 14, IC.dim, TextAnchor.MiddleCenter, true);
                DrawSkinCard(player, cardS, null);
                return;
            }
            var collection = battlePass.Current?.collection;
            // Showing every account piece on the hero you happen to be playing
            // buries its own loadout, so only this hero's pieces are listed unless
            // all heroes are asked for; the ones it can wear come first.
            var allClasses = inventoryAllSkinClasses && !portrait;
            // Items are grouped by slot in the order of slots, then by collection order. In
            // one-pass mode only pieces this hero can wear are listed; in all-heroes mode a second
            // pass appends the rest. Pieces this hero is already wearing in their slot are left
            // out, as are null items and items with an empty id.
            if (collection != null)
                for (int pass = 0; pass < (allClasses ? 2 : 1); pass++)
                    foreach (var slot in slots)
                        foreach (var item in collection)
                            if (item != null && !string.IsNullOrEmpty(item.id)
                                && item.slot == slot && PassCompatible(player, item) == (pass == 0)
                                && !(PassCompatible(player, item) && battlePass.EquippedItem(slot) == item.id))
                                inventoryCosmetics.Add(item);
            // The count drawn top-right is the size of the filtered list, not of the whole
            // collection.
            int count = inventoryCosmetics.Count;
            var tag = count.ToString();
            var tagw = PixelFont.Width(tag, 2f);
            PixelFont.Draw(s.xMax - 26f - tagw, s.y + 22f, tag, 2f,
                           IC.label, false, true, true);
            if (!portrait)
            {
                // The chip names the mode it switches to. After a toggle, the list built above
                // keeps the old mode until the next call; the page resets to the first.
                var labelTxt = allClasses ? PassText("SÓ ESTE HERÓI", "THIS HERO")
                                          : PassText("TODOS OS HERÓIS", "ALL HEROES");
                var labelW = PixelFont.Width(labelTxt, 1.5f) + 24f;
                if (InvChip(new Rect(s.xMax - 26f - tagw - 18f - labelW,
                                     s.y + 14f, labelW, 32f), labelTxt, IC.label)
                    && InventoryAppearanceInput) { allClasses = !allClasses; inventoryAllSkinClasses = allClasses; inventoryCosmeticPage = 0; }
            }
            // A page holds 6 columns by 5 rows, so 30 cells.
            const int cols = 6, rows = 5, perPage = cols * rows;
            // Ceiling division with a minimum of one page: 31 items give (31+29)/30 = 2 pages, and
            // 0 items still give 1.
            int picPages = Mathf.Max(1, (inventoryCosmetics.Count + perPage - 1) / perPage);
            // A one-shot request to jump to the page holding the selected piece. For example,
            // index 45 is on page 1. If the id is not in the list, the page is left unchanged.
            if (inventoryLocateCosmetic)
            {
                inventoryLocateCosmetic = false;
                int at = inventoryCosmetics.FindIndex(item => item.id == inventoryCosmeticId);
                if (at >= 0) inventoryCosmeticPage = at / perPage;
            }
            // Clamping keeps the page valid when the list shrinks, for example after an equip
            // removes a piece or the mode changes.
            inventoryCosmeticPage = Mathf.Clamp(inventoryCosmeticPage, 0, picPages - 1);
            // choose which parts of the catalogue are visible
            if (picPages > 1)
            {
                var tx = x - 10f;
                // Tabs are 40 wide and 46 apart. The first five are labelled with Roman numerals,
                // and later ones with plain numbers starting at 6.
                for (int pagei = 0; pagei < picPages; pagei++)
                {
                    var name = pagei == 0 ? "I" : pagei == 1 ? "II"
                             : pagei == 2 ? "III" : pagei == 3 ? "IV"
                             : pagei == 4 ? "V" : (pagei + 1).ToString();
                    var cells = new Rect(tx, s.y + 14f, 40f, 32f);
                    var on = inventoryCosmeticPage == pagei;
                    var h = cells.Contains(mouse);
                    Rect(cells, on ? new Color(IC.violet.r, IC.violet.g, IC.violet.b, .35f)
                                : h ? new Color(1, 1, 1, .06f) : new Color(0, 0, 0, .25f));
                    Frame(cells, on ? IC.violetHi : IC.slate, 1f);
                    PixelFont.Draw(cells.center.x, cells.y + 9f, name, 1.6f,
                                   on ? Color.white : IC.label, true, true, true);
                    // Clearing clicked consumes the press, so other controls later in the same GUI
                    // pass do not act on it too.
                    if (h && InventoryAppearanceInput && clicked && clickButton == 0)
                    { clicked = false; inventoryCosmeticPage = pagei; Sfx.Play("ui", .40f, .08f); }
                    tx += 46f;
                }
            }
            // Six 90-unit cells on a 98-unit step span 5*98+90 = 580, so subtracting 290 centres
            // the grid.
            float oX = Mathf.Round(s.center.x - 290f), oY = s.y + 62f;
            for (int gi = 0; gi < perPage; gi++)
            {
                // Slots past the end of the list get a null item, which SkinCell draws as an empty
                // cell with a plus.
                int i = inventoryCosmeticPage * perPage + gi;
                int col = gi % cols, row = gi / cols;
                var r = new Rect(oX + col * 98f, oY + row * 98f, 90f, 90f);
                var item = i < inventoryCosmetics.Count ? inventoryCosmetics[i] : null;
                var usable = item != null && PassCompatible(player, item);
                // When a slot filter is set, pieces of other slots are drawn at 30% opacity.
                var accord = inventoryCosmeticSlot == null || item == null
                          || item.slot == inventoryCosmeticSlot;
                SkinCell(r, null, item, player, item != null && item.id == inventoryCosmeticId, false,
                    usable, accord ? 1f : .3f);
                // A tap always selects the piece. A second tap within half a second wears it, but
                // only if this hero can wear it and PassCanEquip allows it.
                if (item != null && r.Contains(mouse) && InventoryAppearanceInput && LeftTap(e))
                {
                    if (SkinPick(item.id) && usable && PassCanEquip(player, item)) WearSkin(item);
                    e.Use();
                }
            }
            if (inventoryCosmetics.Count == 0)
            {
                // Counts the listed slots that have something equipped, to choose between "all
                // worn" and "nothing owned". Both texts assume the empty list comes from one of
                // those two cases.
                int worn = 0;
                foreach (var slot in slots)
                    if (!string.IsNullOrEmpty(battlePass.EquippedItem(slot))) worn++;
                Text(new Rect(s.x + 24, oY + 196f + UxHdAccount, s.width - 48f, 22f),
                     Loc.Raw(worn > 0 ? PassText("Tudo o que você tem está vestido.", "Everything you own is being worn.")
                                      : PassText("Nenhuma peça ainda. Elas chegam pelo Passe.", "No pieces yet. They come from the Pass.")),
                     14, IC.dim, TextAnchor.MiddleCenter, true);
            }
            // The card looks the id up in the whole collection, so a piece that just left the grid
            // because it is now worn still shows here, with UNEQUIP.
            DrawSkinCard(player, cardS, FindCosmetic(inventoryCosmeticId));
        }

        void DrawSkinCard(Player p, Rect c, BattlePassClient.Cosmetic it)
        {
            ChamferBox(c, IC.card, IC.slate, 2f);
            // Without a piece, the card shows three placeholder diamonds and a prompt worded for
            // touch or mouse input.
            if (it == null)
            {
                for (int j = 0; j < 3; j++)
                    DiamondOutline(c.center.x - 24f + j * VipGlyphSize07, c.center.y - UxPauseSessionTitle,
                                   6f, IC.slate, IC.card);
                Text(new Rect(c.x, c.center.y, c.width, 22f),
                     Loc.Raw(TouchControls.Active
                         ? PassText("Toque numa peça para vê-la aqui", "Tap a piece to see it here")
                         : PassText("Clique numa peça para vê-la aqui", "Click a piece to see it here")),
                     14, IC.dim, TextAnchor.MiddleCenter, true);
                return;
            }
            var col = SkinColor(it);
            Rect(new Rect(c.x + 2, c.y + 10, 4, c.height - 20), col);
            var usable = PassCompatible(p, it);
            // A piece counts as worn only when this hero can use it and it is the item equipped in
            // its slot.
            var wearing = usable && battlePass.EquippedItem(it.slot) == it.id;
            SkinCell(new Rect(c.x + 18, c.y + 18, 124, 124), null, it, p, false, false,
                     usable, 1f);
            float nx = c.x + 160, ax = c.xMax - 206f, max = ax - nx - 14f;
            // A set index of -1 means the piece is not in a known set; it then falls back to its
            // own skin name, or the fixed cape name for the universal cape id.
            int pieceSet = System.Array.IndexOf(PassSetKeys, it.set);
            var nm = it.id == "universal:cape" ? PassText("Capa da Forja", "Forge Cape")
                : pieceSet >= 0 ? PassSetName(pieceSet) : PassSkinName(it);
            var up = Loc.Upper(nm);
            // Tries font size 2.3, then 1.8. If neither fits, it switches to ellipsized 17-point
            // text within the same width.
            var size = PixelFont.Width(up, 2.3f) <= max ? 2.3f
                     : PixelFont.Width(up, 1.8f) <= max ? 1.8f : 0f;
            if (size > 0f) PixelFont.Draw(nx, c.y + 20, Loc.Raw(up), size, col, false, true, true);
            else Text(new Rect(nx, c.y + 16, max, 24), Loc.Raw(Ellipsize(nm, 17, max)), 17,
                 col, TextAnchor.MiddleLeft, true);
            // The class part of the meta line exists only for set pieces and the cape; other
            // pieces show just "Skin · slot".
            var piece = pieceSet >= 0 ? PassClassName(pieceSet) : null;
            var built = (it.id == "universal:cape" ? PassText("Todas as classes", "Every class") : piece);
            var meta = "Skin  ·  " + PassSlotName(it.slot) + (built != null ? "  ·  " + built : "");
            Text(new Rect(nx, c.y + 44, max, 20), Loc.Raw(Ellipsize(meta, 13, max)), 13, IC.label,
                 TextAnchor.MiddleLeft, true);
            Rect(new Rect(nx, c.y + 68, max, 1), IC.slate);
            var y = c.y + 78;
            Text(new Rect(nx, y, max, 20), Loc.Raw(Ellipsize(PassText("Só muda a aparência.", "Changes the look only."), 14, max)),
                 14, IC.text, TextAnchor.MiddleLeft, true);
            Text(new Rect(nx, y + 22, max, 20), Loc.Raw(Ellipsize(PassText("Seus atributos não mudam.", "Your stats stay the same."), 13, max)),
                 13, IC.dim, TextAnchor.MiddleLeft, true);
            var failed = !string.IsNullOrEmpty(battlePass.Error);
            // Notes are chosen in order of priority: wrong hero, then pass error status, then
            // unlock level when above zero. The first two are drawn in the bad colour and the
            // level in gold.
            var note = !usable ? PassText("Outro herói veste esta peça.", "Another hero wears this piece.")
                     : failed ? PassStatus()
                     : it.level > 0 ? PassText("Passe  ·  nível ", "Pass  ·  level ") + it.level : null;
            if (note != null) Text(new Rect(nx, y + 44, max, 20), Loc.Raw(Ellipsize(note, 13, max)), 13,
                 (!usable || failed) ? IC.bad : IC.goldHi, TextAnchor.MiddleLeft, true);
            var butt = new Rect(ax, c.y + UxPauseSessionTitle, 188f, 66f);
            // Both buttons are disabled while a request is busy or inventory input is off. EQUIP
            // also needs the piece to be usable and PassCanEquip to pass.
            var allowed = !battlePass.Busy && InventoryAppearanceInput;
            if (wearing)
            {
                if (BigAction(butt, "UNEQUIP", IC.slate, IC.slateHi, allowed))
                    TakeOffSkin(it.slot);
            }
            else
            {
                if (BigAction(butt, "EQUIP", IC.violetDark, IC.violet, allowed && usable && PassCanEquip(p, it)))
                    WearSkin(it);
            }
        }

        Color SkinColor(BattlePassClient.Cosmetic item)
        {
            // The universal cape has its own fixed colour. Pieces whose set is not in PassSetKeys
            // use gold, and set pieces use their set colour. Every returned colour is converted to
            // linear space.
            if (item.id == "universal:cape") return Art.Hex("bf82ff").linear;
            int set = System.Array.IndexOf(PassSetKeys, item.set);
            return set < 0 ? IC.gold : PassSetColor(item.set).linear;
        }

        void SkinCell(Rect r, string emptySlot, BattlePassClient.Cosmetic item,
                      Player p, bool sel, bool equip, bool usable, float alpha)
        {
            // Draws one of three kinds of cell: a piece, a ghost icon for an empty named slot, or
            // a plain plus. It then adds a selection frame: animated violet corners when equip is
            // set, gold otherwise. alpha fades everything drawn for a piece.
            var hover = r.Contains(mouse);
            ChamferBox(r, IC.slot, hover ? IC.slotHover : IC.slotEdge, 2f);
            Rect(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height * 0.42f), new Color(1, 1, 1, 0.025f));
            if (item != null)
            {
                var color = SkinColor(item);
                color.a = 1f;
                // Two translucent bands in the piece colour, the lower one stronger, tint the
                // bottom of the cell.
                Rect(new Rect(r.x + 3, r.yMax - r.height * 0.55f, r.width - 6, r.height * 0.55f - 3),
                     new Color(color.r, color.g, color.b, .057f * alpha));
                Rect(new Rect(r.x + 3, r.yMax - r.height * 0.28f, r.width - 6, r.height * 0.28f - 3),
                     new Color(color.r, color.g, color.b, .095f * alpha));
                var pad = Mathf.Round(r.width * 0.13f);
                var previous = GUI.color;
                // Pieces the hero cannot wear are tinted red. GUI.color is restored right after,
                // so the tint does not leak into later drawing.
                GUI.color = usable ? new Color(1, 1, 1, alpha) : new Color(1f, .45f, .45f, alpha);
                DrawPassSkinIcon(new Rect(r.x + pad, r.y + pad - 3, r.width - pad * 2, r.width - pad * 2),
                    item.slot, item.id);
                GUI.color = previous;
                Rect(new Rect(r.x + 5, r.yMax - 8, r.width - 10, 1), new Color(0, 0, 0, .6f * alpha));
                Rect(new Rect(r.x + 5, r.yMax - 7, r.width - 10, 4), new Color(color.r, color.g, color.b, alpha));
            }
            else if (emptySlot != null)
            {
                // Maps gear slot names to indices into slotIcons. Any other name gives -1 and
                // falls through to the cape, aura or reward-icon cases.
                var k = emptySlot == "helm" ? 2 : emptySlot == "armor" ? 3
                      : emptySlot == "gloves" ? 4 : emptySlot == "boots" ? 5
                      : emptySlot == "weapon" ? 0 : emptySlot == "offhand" ? 1 : -1;
                var ghost = new Color(1, 1, 1, .13f);
                var pad = Mathf.Round(r.width * .24f);
                if (k >= 0)
                {
                    var prev = GUI.color; GUI.color = ghost;
                    GUI.DrawTexture(new Rect(r.x + pad, r.y + pad, r.width - pad * 2, r.height - pad * 2),
                                    slotIcons[k]);
                    GUI.color = prev;
                }
                else if (emptySlot == "cape")
                {
                    // u is a tenth of the inner width. For example, a 90-wide cell has pad
                    // round(21.6) = 22, an inner width of 46 and u = 5. A 3u top bar is followed
                    // by four bars that widen by 1.5u and step down 2u each, making a flared cape
                    // outline.
                    var u = Mathf.Round((r.width - pad * 2) / 10f);
                    float x0 = r.center.x, y0 = r.y + pad;
                    Rect(new Rect(x0 - u * 1.5f, y0, u * 3, u), ghost);
                    for (int i = 0; i < 4; i++)
                        Rect(new Rect(x0 - u * (2f + i * .75f), y0 + u * (1.5f + i * 2), u * (4f + i * 1.5f), u * 1.6f), ghost);
                }
                else if (emptySlot == "aura")
                {
                    // The two rings are drawn only when ringTex is loaded; the diamond is drawn
                    // either way.
                    if (ringTex) DrawEllipse(new Rect(r.x + pad - 4, r.center.y - 4, r.width - pad * 2 + 8, (r.height - pad * 2) * 0.5f), ringTex, ghost);
                    if (ringTex) DrawEllipse(new Rect(r.x + pad + 8, r.center.y + 2, r.width - pad * 2 - 16, (r.height - pad * 2) * 0.3f), ringTex, ghost);
                    Diamond(r.center.x, r.y + pad + 8, 6, ghost);
                }
                else
                {
                    // Empty slots for the rewards that are not gear: show the reward itself,
                    // ghosted, never a lock.
                    var prev = GUI.color; GUI.color = ghost;
                    DrawPassRewardIcon(new Rect(r.x + pad, r.y + pad, r.width - pad * 2, r.height - pad * 2), emptySlot, 2);
                    GUI.color = prev;
                }
            }
            else
            {
                // The plus for an empty cell brightens from .35 to .7 alpha on hover.
                var plus = new Color(IC.slateHi.r, IC.slateHi.g, IC.slateHi.b, hover ? .7f : .35f);
                Rect(new Rect(r.center.x - 7, r.center.y - 1, 14, 2), plus);
                Rect(new Rect(r.center.x - 1, r.center.y - 7, 2, 14), plus);
            }
            if (sel)
            {
                if (equip)
                {
                    // Eight thin rects form four L-shaped corner brackets, 16 long and 3 thick,
                    // set 5 units outside the cell.
                    float L = 16f, T = 3f, O = 5f;
                    // The bracket colour swings between violet and violetHi over a sine with a
                    // period of 2π/3, about 2.1 seconds.
                    var vc = Color.Lerp(IC.violet, IC.violetHi, (Mathf.Sin(UnityEngine.Time.unscaledTime * 3f) + 1f) * .5f);
                    Rect(new Rect(r.x - O, r.y - O, L, T), vc);
                    Rect(new Rect(r.x - O, r.y - O, T, L), vc);
                    Rect(new Rect(r.xMax + O - L, r.y - O, L, T), vc);
                    Rect(new Rect(r.xMax + O - T, r.y - O, T, L), vc);
                    Rect(new Rect(r.x - O, r.yMax + O - T, L, T), vc);
                    Rect(new Rect(r.x - O, r.yMax + O - L, T, L), vc);
                    Rect(new Rect(r.xMax + O - L, r.yMax + O - T, L, T), vc);
                    Rect(new Rect(r.xMax + O - T, r.yMax + O - L, T, L), vc);
                    Frame(r, IC.violet, 2f);
                }
                else
                {
                    // Every other selection is gold.
                    Frame(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), IC.goldHi, 3);
                    Frame(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), IC.goldDark, 1);
                }
            }
        }

        // Where a new group of action-bar slots starts.
        static bool DockGroupStart(bool tao, int k)
        { return tao ? (k == 1 || k == 2 || k == 5 || k == 6) : (k == 2 || k == 3 || k == 6); }
        // The kit's signature slots are drawn big.
        static bool DockBig(bool tao, int i) { return tao ? (i == 1 || i == 7) : i == 6; }
        // Slot 7 is the Taoist kit's second skill.
        static Ability DockAbility(Player p, int i)
        { return i == 7 ? ((p.kit is TaoistKit tk) ? tk.second : p.abilities[1]) : p.abilities[i]; }

        Texture2D SpellTex(string id)
        {
            // The tiered 16-pixel icon, keyed to the local player's weapon tier, is preferred.
            // Only when it is missing is a generated icon used, cached per spell id in spellTex so
            // it is built once.
            var i16 = SkillIcon16.Get(TaoistKit.SpellIcon(id), TaoistKit.SpellColor(id),
                                      SkillIcon16.WeaponTier(Player.I));
            if (i16) return i16;
            if (!spellTex.TryGetValue(id, out var t))
                spellTex[id] = t = Icons.Ability(TaoistKit.SpellIcon(id), TaoistKit.SpellColor(id));
            return t;
        }

        // A dark plate behind each information group, so the telegraph and the name
        // stop fighting against the sky.
        void Plate(Rect g, Color c, string label, Color lc)
        {
            Rect(g, new Color(.03f, .03f, .06f, .72f));
            // The border uses the group colour at 45% brightness, and the label hangs just below
            // the plate.
            Frame(g, new Color(c.r * .45f, c.g * .45f, c.b * .45f, .9f), 2f);
            PixelFont.Draw(g.center.x, g.yMax + 2f, label, 1.5f, lc, true, true, true);
        }

        void DrawInvokerPlates(Player p, TaoistKit tk, float bx, float by, float[] sx, float slot, float big, float gapS)
        {
            var dim = Art.Hex("7d7592");
            // Each single-slot plate reaches 8 units beyond its slot on every side; sx holds the
            // slot offsets from bx.
            Plate(new Rect(bx + sx[0] - 8, by - 8, slot + 16, slot + 16), p.kit.TrailColor, "ATTACK", dim);
            Plate(new Rect(bx + sx[2] - 8, by - 8, slot + 16, slot + 16), p.kit.TrailColor, "DASH", dim);

            // The orbs group takes the average colour of the orbs it currently holds.
            var orbColor = Color.black;
            // Averages the held orb colours. With no orbs the division is skipped, which avoids
            // dividing by zero, and the plate stays black. The rank label indexes Roman with
            // Rank-1, so Rank is expected to start at 1.
            foreach (var o in tk.orbs) orbColor += TaoistKit.OrbColor(o);
            if (tk.orbs.Count > 0) orbColor /= tk.orbs.Count;
            Plate(new Rect(bx + sx[3] - 8, by - 8, slot * 3 + gapS * 2 + 16, slot + 16),
                  orbColor, "ORBS  RANK " + TaoistKit.Roman[tk.Rank - 1], Color.Lerp(dim, orbColor, .5f));

            Plate(new Rect(bx + sx[6] - 8, by - 8, slot + 16, slot + 16),
                  Art.Hex("ffe08a"), "INVOKE", Color.Lerp(dim, Art.Hex("ffe08a"), .4f));

            // The two signature skills share one plate on their own row.
            float yoff = big - slot;
            // The spells plate is raised by the difference between big and normal slot heights, so
            // it lines up with the taller slots.
            Plate(new Rect(bx + sx[1] - 8, by - yoff - 8, big * 2 + gapS + 16, big + 16),
                  Art.Hex("e8f4ff"), "SPELLS", Color.Lerp(dim, Color.white, .3f));
        }

        void DrawInvokerSlotExtras(Player p, TaoistKit tk, int i, Rect r)
        {
            float t = UnityEngine.Time.unscaledTime;
            // Each held orb of this slot's element is a bead.
            if (i >= 3 && i <= 5)
            {
                var e = TaoistKit.OrbOfSlot(i);
                int n = tk.Count(e);
                var oc = TaoistKit.OrbColor(e);
                for (int k = 0; k < n; k++)
                {
                    var b = new Rect(r.x + 7 + k * 10, r.yMax - 13, 8, 8);
                    Rect(b, Color.black);
                    Rect(new Rect(b.x + 1, b.y + 1, 6, 6), oc);
                }
            }
            // Invoke: mini-readout of the queued combination + a pulse onto the predicted spell.
            if (i == 6)
            {
                // The invoke slot shows the queued orbs left to right, each with a small white
                // glint.
                for (int k = 0; k < tk.orbs.Count; k++)
                {
                    var o = TaoistKit.OrbColor(tk.orbs[k]);
                    var b = new Rect(r.center.x - 17 + k * 12, r.yMax - 14, 10, 10);
                    Rect(b, Color.black);
                    Rect(new Rect(b.x + 1, b.y + 1, 8, 8), o);
                    Rect(new Rect(b.x + 2, b.y + 2, 3, 2), new Color(1, 1, 1, .6f));
                }
                var pr = tk.Predicted;
                if (pr != null && pr != tk.slot1 && p.abilities[6].cdLeft <= 0f)
                {
                    float pu = (Mathf.Sin(t * 7f) + 1f) * .5f;
                    var pc = TaoistKit.SpellColor(pr);
                    pc.a = .35f + .5f * pu;
                    Frame(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), pc, 2f);
                }
                return;
            }
            // The two kit Skills: a Roman numeral and the three pips of the unlocked recipe.
            if (i == 1 || i == 7)
            {
                var id = i == 1 ? tk.slot1 : tk.slot2;
                if (string.IsNullOrEmpty(id))
                {
                    // Not yet learned: the slot stands empty.
                    Rect(new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10), new Color(.02f, .02f, .04f, .78f));
                    PixelFont.Draw(r.center.x, r.center.y - 6, "EMPTY", 1.6f, Art.Hex("8f87a6"), true, true, true);
                }
                // The numeral is drawn even over an empty slot; the early return comes after it.
                PixelFont.Draw(r.x + 7, r.yMax - 15f, i == 1 ? "I" : "II", 1.6f, Art.Hex("ffe8c0"), false, true, true);
                if (string.IsNullOrEmpty(id)) return;
                // Three pips are read from the recipe, so RecipeOf is expected to return at least
                // three elements for a learned spell.
                var recipe = TaoistKit.RecipeOf(id);
                for (int k = 0; k < 3; k++)
                {
                    var b = new Rect(r.xMax - 34 + k * 9, r.y + 5, 7, 5);
                    Rect(b, Color.black);
                    Rect(new Rect(b.x + 1, b.y + 1, 5, 3), TaoistKit.OrbColor(recipe[k]));
                }
            }
        }

        // Word-wraps so that no line is longer than max characters.
        static List<string> WrapText(string s, int max)
        {
            // Greedy wrapping on single spaces. With max 10, "the quick brown fox" gives "the
            // quick" (9), since adding " brown" would reach 15, then "brown fox". A word longer
            // than max is kept whole on its own line. An empty string gives an empty list.
            var out_ = new List<string>();
            var cur = new StringBuilder();
            foreach (var word in s.Split(' '))
            {
                if (cur.Length > 0 && cur.Length + 1 + word.Length > max)
                {
                    out_.Add(cur.ToString()); cur.Length = 0;
                }
                if (cur.Length > 0) cur.Append(' ');
                cur.Append(word);
            }
            if (cur.Length > 0) out_.Add(cur.ToString());
            return out_;
        }

        static float StatesWidth(List<KeyValuePair<string, Color>> st)
        {
            float w = 0; foreach (var s in st) w += PixelFont.Width(s.Key, 1.5f) + UxSdSep;
            // Adds a separator after every label, then removes the last one. An empty list gives 0
            // thanks to the Max.
            return Mathf.Max(0, w - UxSdSep);
        }

        // A gem-orb silhouette with a 5x5 element watermark, drawn in exact
        // pixel squares.
        void OrbGem(float cx, float cy, float rad, Element e, float alpha, float glow)
        {
            var col = TaoistKit.OrbColor(e);
            // The gem is built on a grid of square cells about rad/6.5 wide. For example, rad 13
            // gives 2-unit cells, n = 13 and a centre c of 6.5. Cells whose centres lie farther
            // than c from the middle are skipped, leaving a pixel disc.
            float cell = Mathf.Max(1, Mathf.Round(rad / 6.5f));
            int n = Mathf.RoundToInt(rad * 2 / cell);
            float x0 = Mathf.Round(cx - n * cell / 2), y0 = Mathf.Round(cy - n * cell / 2);
            float c = n / 2f;
            // The glow is three nested translucent squares, each 3 units further out, so their
            // alphas stack toward the orb.
            if (glow > 0)
                for (int ring = 0; ring < 3; ring++)
                {
                    float rr = rad + 3 + ring * 3;
                    Rect(new Rect(cx - rr, cy - rr, rr * 2, rr * 2),
                         new Color(col.r, col.g, col.b, .07f * glow * alpha));
                }
            for (int yy = 0; yy < n; yy++)
                for (int xx = 0; xx < n; xx++)
                {
                    float dx = xx + .5f - c, dy = yy + .5f - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > c) continue;
                    // Cells within 1.1 of the rim are darkened to 35%. The upper-left diagonal
                    // band is lightened toward white, and the lower-right band is shaded to 70%.
                    Color cc = d > c - 1.1f ? new Color(col.r * .35f, col.g * .35f, col.b * .35f)
                             : (dx + dy) < -c * .55f ? Color.Lerp(col, Color.white, .55f)
                             : (dx + dy) > c * .7f ? new Color(col.r * .7f, col.g * .7f, col.b * .7f)
                             : col;
                    cc.a = alpha;
                    Rect(new Rect(x0 + xx * cell, y0 + yy * cell, cell, cell), cc);
                }
            // The watermark glyph, cell-snapped so it stays on the pixel grid.
            var gc = e == Element.Frost ? MarkFrost : e == Element.Arcane ? MarkStorm : MarkFlame;
            // The glyph pixel is floor(rad/5.5), at least 1, and is kept separate from the orb
            // cell. For example, rad 13 gives 2, so the 5x5 glyph covers 10 units centred on the
            // orb.
            float mp = Mathf.Max(1, Mathf.Floor(rad / 5.5f));
            float mx0 = Mathf.Round(cx - 2.5f * mp), my0 = Mathf.Round(cy - 2.5f * mp);
            for (int yy = 0; yy < 5; yy++)
                for (int xx = 0; xx < 5; xx++)
                    if (gc[yy][xx] == '#')
                        Rect(new Rect(mx0 + xx * mp, my0 + yy * mp, mp, mp),
                             new Color(1f, 1f, 1f, .92f * alpha));
        }
    }
}
