/*
 * Draws the inventory screen's immediate-mode widgets and handles their input in the same pass.
 * Item cells show rarity bands, power and veteran marks and an upgrade arrow. Boxes, diamonds,
 * gems and corner brackets are all built from filled rectangles. The file also covers the gear
 * wardrobe and gear-set chips, the action keys, and the appearance tabs with the worn-cosmetics
 * board. Widgets that act on a click set the shared `clicked` flag to false, so any widget drawn
 * later in the pass no longer sees that click; drawing order therefore decides which widget wins.
 * Tab, cosmetic-filter and hero-drag fields persist on the Hud between passes.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        // --- an inventory cell ------------------------
        void InvSlot(Rect r, Item it, Slot? empty, Player p, bool sel, bool equip)
        {
            // Hover is tested once and reused for the box edge colour and, on a cell with no item
            // and no station, for the brightness of the plus mark.
            bool over = r.Contains(mouse);
            ChamferBox(r, IC.slot, over ? IC.slotHover : IC.slotEdge, 2);
            // A faint white sheen over the upper 42% of the cell, drawn before any item so it sits
            // under the icon.
            Rect(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height * 0.42f), new Color(1, 1, 1, 0.025f));
            if (it != null)
            {
                // The item colour is forced opaque so the rarity bands, bar and sparks use their
                // own alpha and not the item colour's.
                Color rc = it.Color; rc.a = 1f;
                if (it.rarity >= Rarity.Rare)
                {
                    // The band strength grows with the rarity's enum value. For a value of 3, lift
                    // = 0.05 + 0.045 = 0.095, so the upper band gets alpha 0.057 and the lower
                    // band 0.095.
                    float lift = 0.05f + (int)it.rarity * 0.015f;
                    Rect(new Rect(r.x + 3, r.yMax - r.height * 0.55f, r.width - 6, r.height * 0.55f - 3), new Color(rc.r, rc.g, rc.b, lift * 0.6f));
                    Rect(new Rect(r.x + 3, r.yMax - r.height * 0.28f, r.width - 6, r.height * 0.28f - 3), new Color(rc.r, rc.g, rc.b, lift));
                }
                // The icon is square and sized from the width alone. For a 64px cell, pad =
                // round(8.32) = 8, giving a 48x48 icon at (x+8, y+5).
                float pad = Mathf.Round(r.width * 0.13f);
                Color col = GUI.color;
                // A red tint marks items the player's class can't use. GUI.color is saved first
                // and restored before ItemIconFx16.Draw so no later drawing inherits the tint.
                GUI.color = it.CanUse(p.cls) ? Color.white : new Color(1f, 0.45f, 0.45f);
                Rect icon = new Rect(r.x + pad, r.y + pad - 3, r.width - pad * 2, r.width - pad * 2);
                // Items for any class are drawn with the player's class art; class-bound items
                // keep their own class art.
                Texture2D iconTexture = Icons.Item(it, it.anyClass ? p.cls : it.forClass);
                GUI.DrawTexture(icon, iconTexture);
                GUI.color = col;
                ItemIconFx16.Draw(icon, iconTexture, it);
                Color bar = rc;
                if (it.rarity == Rarity.Mythic)
                    bar = Color.Lerp(rc, Color.white, (Mathf.Sin(Time.unscaledTime * 4f) + 1f) * 0.25f);
                // A 1px dark line sits directly above the 4px rarity bar so the bar reads against
                // a bright icon.
                Rect(new Rect(r.x + 5, r.yMax - 8, r.width - 10, 1), new Color(0, 0, 0, 0.6f));
                Rect(new Rect(r.x + 5, r.yMax - 7, r.width - 10, 4), bar);
                if (it.rarity >= Rarity.Legendary)
                {
                    // The low 8 bits of the hash give a 0–1 phase offset, so different items start
                    // their sparks at different points on the edge.
                    float seed = (it.GetHashCode() & 255) / 255f;
                    for (int k = 0; k < 3; k++)
                    {
                        // Three sparks trail each other by 0.012 of a loop. Mythic items circle at
                        // 0.7 loops per second and Legendary at 0.45. Repeat keeps u in [0, 1)
                        // before it is passed to Perimeter.
                        float u = Mathf.Repeat(Time.unscaledTime * (it.rarity == Rarity.Mythic ? 0.7f : 0.45f) + seed - k * 0.012f, 1f);
                        Vector2 a = Perimeter(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), u);
                        // The sparks shrink from 4 to 3 to 2 px, fade from alpha 1 through 0.75 to
                        // 0.5, and shift from white toward the item colour.
                        float sp = 4 - k;
                        Color spc = Color.Lerp(Color.white, rc, k / 2f); spc.a = 1f - k * 0.25f;
                        Rect(new Rect(a.x - sp / 2f, a.y - sp / 2f, sp, sp), spc);
                    }
                }
                if (it.power != Power.None)
                {
                    // A black radius-4 diamond under a radius-3 coloured one leaves a 1px outline
                    // around the power colour.
                    Color pc = Loot.Def(it.power).color; pc.a = 1f;
                    Diamond(r.x + 11, r.yMax - 17, 4, new Color(0, 0, 0, 0.8f));
                    Diamond(r.x + 11, r.yMax - 17, 3, pc);
                }
                if (it.slot == Slot.Weapon && it.VetTier > 0)
                {
                    // Weapon-only veteran ticks sit bottom-right, clear of the bottom power diamond.
                    for (int v = 0; v < it.VetTier; v++)
                    {
                        // Ticks step 5px left from the right edge per tier. Each tick is a black
                        // 3x8 block under a 1x6 highlight.
                        Rect(new Rect(r.xMax - 8 - v * 5, r.yMax - 19, 3, 8), Color.black);
                        Rect(new Rect(r.xMax - 7 - v * 5, r.yMax - 18, 1, 6), Art.Hex("ff9a7a"));
                    }
                }
                // The comparison is against whatever is currently worn in this item's slot.
                Item here = p.inv.Equipped(it.slot);
                // The arrow needs all of these: not equip mode, something else worn, a usable
                // item, and a score more than 2% higher. With a worn score of 100, the candidate
                // needs more than 102.
                if (!equip && here != null && here != it && it.CanUse(p.cls) && it.Score() > here.Score() * 1.02f)
                {
                    // An upgrade available - a small green arrow wears the top-right corner.
                    float bob = Mathf.Floor(Mathf.Sin(Time.unscaledTime * 5f) * 1.5f);
                    // bob, from the line above, is the floor of sin × 1.5, so the arrow moves
                    // between −2 and +1 px.
                    float ax = r.xMax - UxDeskReadPx, ay = r.y + 6 + bob;
                    Color green = Art.Hex("66ff66"), dark = new Color(0, 0, 0, 0.8f);
                    // The arrow is drawn twice: first a dark pass offset 1px down-right as a
                    // shadow, then green on top. Rows 2, 6 and 10 px wide form the head, and a 4x4
                    // block forms the stem.
                    for (int o = 0; o < 2; o++)
                    {
                        float d = o == 0 ? 1 : 0; Color c2 = o == 0 ? dark : green;
                        Rect(new Rect(ax + 3 + d, ay + d, 2, 2), c2);
                        Rect(new Rect(ax + 1 + d, ay + 2 + d, 6, 2), c2);
                        Rect(new Rect(ax - 1 + d, ay + 4 + d, 10, 2), c2);
                        Rect(new Rect(ax + 2 + d, ay + 6 + d, 4, 4), c2);
                    }
                }
            }
            else if (empty != null)
            {
                // The empty-station emblem is drawn at 13% alpha. slotIcons is indexed by the Slot
                // enum value, so its order must follow the enum.
                Color c = GUI.color;
                GUI.color = new Color(1, 1, 1, 0.13f);
                // Each station wears its own faint emblem.
                float ip = Mathf.Round(r.width * 0.24f);
                // The emblem inset is 24% of the width on each side, so a 64px cell gets a 34x34
                // emblem.
                GUI.DrawTexture(new Rect(r.x + ip, r.y + ip, r.width - ip * 2, r.height - ip * 2), slotIcons[(int)empty.Value]);
                GUI.color = c;
            }
            else
            {
                // A cell with no item and no station gets a 14px plus mark, at 0.7 alpha on hover
                // and 0.35 otherwise.
                Color mark = new Color(IC.slateHi.r, IC.slateHi.g, IC.slateHi.b, over ? 0.7f : 0.35f);
                Rect(new Rect(r.center.x - 7, r.center.y - 1, 14, 2), mark);
                Rect(new Rect(r.center.x - 1, r.center.y - 7, 2, 14), mark);
            }
            if (sel)
            {
                // Equip mode brackets the cell's corners in pulsing violet, so
                // "pick a station" can never be mistaken for a plain hover.
                if (equip)
                {
                    // Eight rectangles, two per corner, form L brackets 16px long and 3px thick.
                    // They sit 5px outside the cell, and their colour cycles between the two
                    // violets about every 2.1 seconds.
                    const float arm = 16f; const float th = 3f; const float push = 5f;
                    Color mc = Color.Lerp(IC.violet, IC.violetHi, (Mathf.Sin(Time.unscaledTime * 3f) + 1f) * 0.5f);
                    Rect(new Rect(r.x - push, r.y - push, arm, th), mc);
                    Rect(new Rect(r.x - push, r.y - push, th, arm), mc);
                    Rect(new Rect(r.xMax + push - arm, r.y - push, arm, th), mc);
                    Rect(new Rect(r.xMax + push - th, r.y - push, th, arm), mc);
                    Rect(new Rect(r.x - push, r.yMax + push - th, arm, th), mc);
                    Rect(new Rect(r.x - push, r.yMax + push - arm, th, arm), mc);
                    Rect(new Rect(r.xMax + push - arm, r.yMax + push - th, arm, th), mc);
                    Rect(new Rect(r.xMax + push - th, r.yMax + push - arm, th, arm), mc);
                    Frame(r, IC.violet, 2);
                    // Returning here keeps the gold selection frame off, so an equip-mode
                    // selection shows only violet.
                    return;
                }
                // A plain selection gets a 3px gold frame 2px outside the cell plus a 1px dark
                // inset frame.
                Frame(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), IC.goldHi, 3);
                Frame(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), IC.goldDark, 1);
            }
        }

        // a beveled slot: a 2px outer shade and a snipped inner corner
        void ChamferBox(Rect r, Color fill, Color edge, float t = 2f)
        {
            // The three edge rectangles together leave out a 3-pixel L at each outer corner: for
            // the top-left, (0,0), (1,0) and (0,1) stay unpainted, which gives the snipped bevel.
            Rect(new Rect(r.x + 2, r.y, r.width - 4, r.height), edge);                                   // top + bottom caps
            Rect(new Rect(r.x, r.y + 2, r.width, r.height - 4), edge);                                   // left + right caps
            Rect(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), edge);                          // 1px border
            // The two fill rectangles overlap everywhere except the single corner pixel of the
            // inner area, so the edge colour shows there as well. t sets the border thickness.
            Rect(new Rect(r.x + t + 1, r.y + t, r.width - t * 2 - 2, r.height - t * 2), fill);           // inner, corners out
            Rect(new Rect(r.x + t, r.y + t + 1, r.width - t * 2, r.height - t * 2 - 2), fill);
        }

        // a filled diamond, painted per scanline
        void Diamond(float cx, float cy, float rad, Color c)
        {
            // The radius is rounded and at least 1. Row width is 2(R − |dy|) + 1, so R = 3 paints
            // rows 1, 3, 5, 7, 5, 3, 1 px wide, rounded to whole pixels.
            int R = Mathf.Max(1, Mathf.RoundToInt(rad));
            for (int dy = -R; dy <= R; dy++)
            {
                float w = (R - Mathf.Abs(dy)) * 2 + 1;
                Rect(new Rect(Mathf.Round(cx - w / 2f), Mathf.Round(cy + dy), w, 1), c);
            }
        }

        void DiamondOutline(float cx, float cy, float rad, Color c, Color fill)
        {
            // The inner fill diamond is 2 smaller, leaving a 2px ring in the outline colour.
            Diamond(cx, cy, rad, c);
            Diamond(cx, cy, rad - 2, fill);
        }

        // a cut gem: lit from the upper-left, shaded to the lower-right
        void Gem(float cx, float cy, float rad, Color c)
        {
            // The radius is at least 2. A near-black diamond one pixel larger is painted first as
            // the gem's outline.
            int R = Mathf.Max(2, Mathf.RoundToInt(rad));
            Color lit = Color.Lerp(c, Color.white, 0.45f);
            Color shade = new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.6f, 1f);
            Diamond(cx, cy, R + 1, new Color(0.02f, 0.01f, 0.05f, 1f));
            for (int dy = -R; dy <= R; dy++)
            {
                // Rows above the centre split into a lit left half and a base-colour right half.
                // The centre row and those below split into base and shade. For w = 5, the left
                // part is floor(2.5) = 2 px and the right part is 3.
                float w = (R - Mathf.Abs(dy)) * 2 + 1;
                float left = Mathf.Round(cx - w / 2f);
                float lw = Mathf.Floor(w / 2f);
                Rect(new Rect(left, Mathf.Round(cy + dy), lw, 1), dy < 0 ? lit : c);
                Rect(new Rect(left + lw, Mathf.Round(cy + dy), w - lw, 1), dy < 0 ? c : shade);
            }
            // A 2x2 white glint is placed 45% of the radius up and left of the centre.
            Rect(new Rect(Mathf.Round(cx - R * 0.45f), Mathf.Round(cy - R * 0.45f), 2, 2), Color.white);
        }

        // an L-shaped gold corner bracket with a small diamond
        void CornerOrnament(Rect P, int corner)
        {
            // Corners 0–3 are top-left, top-right, bottom-left and bottom-right. dx and dy point
            // inward, and Box2 mirrors the same offsets for each corner.
            bool right = corner == 1 || corner == 3, bottom = corner >= 2;
            float sx = right ? P.xMax : P.x, sy = bottom ? P.yMax : P.y;
            float dx = right ? -1 : 1, dy = bottom ? -1 : 1;
            // A shadow L, MobileTouch long and 9 thick, is drawn first under the gold arms.
            Rect(Box2(sx - dx * 4, sy - dy * 4, dx * MobileTouch, dy * 9), IC.shade);
            Rect(Box2(sx - dx * 4, sy - dy * 4, dx * 9, dy * MobileTouch), IC.shade);
            // The gold arms are 46px long and 5px thick. Only the horizontal arm gets the 1px
            // highlight, and both arms end in a dark cap 40px along.
            Rect(Box2(sx - dx * 3, sy - dy * 3, dx * 46, dy * 5), IC.gold);
            Rect(Box2(sx - dx * 3, sy - dy * 3, dx * 5, dy * 46), IC.gold);
            Rect(Box2(sx - dx * 3, sy - dy * 3, dx * 46, dy * 1), IC.goldHi);
            Rect(Box2(sx + dx * 40, sy - dy * 3, dx * 3, dy * 11), IC.goldDark);
            Rect(Box2(sx - dx * 3, sy + dy * 40, dx * 11, dy * 3), IC.goldDark);
            Diamond(sx + dx * UxSdSep, sy + dy * UxSdSep, 5, IC.goldDark);
            Diamond(sx + dx * UxSdSep, sy + dy * UxSdSep, 3, IC.goldHi);
        }

        /// <summary>
        /// Box2 turns a negative width or height into a positive one by moving the origin. For
        /// example, x = 100, w = −9 gives a rect starting at 91 that is 9 wide.
        /// </summary>
        static Rect Box2(float x, float y, float w, float h) { return new Rect(w < 0 ? x + w : x, h < 0 ? y + h : y, Mathf.Abs(w), Mathf.Abs(h)); }

        void SectionTitle(float x, float y, string s, bool centered)
        {
            // The text is measured at the same 2.4 scale it is drawn at, so the centring matches.
            float w = PixelFont.Width(s, 2.4f);
            float sx = centered ? x - w / 2f : x;
            PixelFont.Draw(sx, y, s, 2.4f, IC.text, false, true, true);
            if (!centered) return;
            // e = −1 and e = +1 draw a mirrored flourish on each side: a diamond
            // UxPauseSessionTitle away from the text, and a 68px line running outward from 6px
            // beyond it.
            for (int e = -1; e <= 1; e += 2)
            {
                float ex = e < 0 ? sx - UxPauseSessionTitle : sx + w + UxPauseSessionTitle;
                Diamond(ex, y + 8, 3, IC.slateHi);
                Rect(new Rect(e < 0 ? ex - 74 : ex + 6, y + 7, 68, 2), IC.slate);
            }
        }

        void DrawEllipse(Rect r, Texture tex, Color c)
        {
            // A missing or destroyed texture draws nothing. The caller's GUI.color is restored
            // after the tinted draw.
            if (!tex) return;
            Color col = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, tex);
            GUI.color = col;
        }

        // a frame chip on a worn gear slot - LOOK / LOOK VIP / DONE while it's on
        void WardrobeChip(Player p, Rect r)
        {
            // Players without VIP see a dim "LOOK VIP" chip that calls OpenVip(1). VIP players
            // toggle wardrobeOpen, and the label switches between LOOK and DONE.
            bool vip = Entitlements.Vip;
            if (InvChip(r,
                vip ? (wardrobeOpen ? "DONE" : "LOOK") : "LOOK VIP",
                vip ? IC.violetHi : IC.dim))
            {
                if (vip) wardrobeOpen = !wardrobeOpen; else OpenVip(1);
            }
        }

        // Swap how the piece you wear looks - the real stats stay yours. The OWN
        // cell keeps the worn look; the rest are the station's collected looks.
        void DrawWardrobe(Player p, Rect s)
        {
            // There is one band per Slot value 0–5, sharing the height left after 100px is
            // reserved. For s.height = 700, rh = 100 and each band is 92px tall.
            float y0 = s.y + UxTabsButtonH + 6, rh = (s.height - 100f) / 6f;
            for (int i = 0; i < 6; i++)
            {
                Slot one = (Slot)i;
                var looks = Wardrobe.Looks(p, one);
                // A negative chosen index means the worn look (OWN). Otherwise it indexes this
                // slot's list of looks.
                int chosen = Wardrobe.Chosen(p, one);
                Rect band = new Rect(s.x + 20, y0 + i * rh, s.width - 40, rh - 8);
                Rect(band, new Color(0, 0, 0, 0.25f));
                PixelFont.Draw(band.x + 10, band.y + 8, Loot.SlotName(one, p.cls).ToUpperInvariant(), 1.5f, IC.label, false, true, true);
                float x = band.x + 10, ry = band.y + MobileTrackDivider;
                // Cells are capped at MobileTouch and at the band height minus 34, which leaves
                // room for the slot label above.
                float h = Mathf.Min(MobileTouch, band.height - 34);
                Rect own = new Rect(x, ry, h + UxHdAccount, h);
                bool ownSel = chosen < 0, ownHover = own.Contains(mouse);
                ChamferBox(own, ownSel ? new Color(IC.violet.r, IC.violet.g, IC.violet.b, 0.3f) : IC.card, ownSel ? IC.violetHi : ownHover ? IC.label : IC.slate, 2);
                PixelFont.Draw(own.center.x, own.center.y - 5, "OWN", 1.4f, ownSel ? Color.white : IC.label, true, true, true);
                // Clicking OWN resets the choice to −1 and consumes the click.
                if (ownHover && clicked && clickButton == 0)
                {
                    clicked = false; Wardrobe.Choose(p, one, -1); Sfx.Play("ui", 0.5f);
                }
                x += own.width + 8;
                for (int j = 0; looks != null && j < looks.Count; j++)
                {
                    Item it = looks[j];
                    Rect cell = new Rect(x, ry, h, h);
                    // The loop stops at the first cell that would cross within 6px of the band's
                    // right edge, so only the looks that fit are shown.
                    if (cell.xMax > band.xMax - 6) break;
                    bool sel = chosen == j, hover = cell.Contains(mouse);
                    bool usable = it.CanUse(p.cls);
                    Rect(cell, sel ? new Color(IC.violet.r, IC.violet.g, IC.violet.b, 0.35f) : new Color(0.06f, 0.05f, 0.09f, 1f));
                    Frame(cell, sel ? IC.violetHi : hover ? it.Color : new Color(it.Color.r, it.Color.g, it.Color.b, 0.4f), sel ? 2 : 1);
                    Color col = GUI.color;
                    // Looks for another class are dimmed and labelled on hover. The choose branch
                    // requires usable, so clicking them does nothing.
                    if (!usable) GUI.color = new Color(1, 1, 1, 0.35f);
                    GUI.DrawTexture(new Rect(cell.x + 4, cell.y + 4, cell.width - 8, cell.height - 8), Icons.Item(it, it.anyClass ? p.cls : it.forClass));
                    GUI.color = col;
                    if (hover)
                    {
                        Text(new Rect(band.x + 160, band.y + 4, band.width - 170, UxPauseSessionTitle), it.name + (usable ? "" : "  (another class)"), 12, it.Color, TextAnchor.MiddleRight, true);
                        if (usable && clicked && clickButton == 0)
                        {
                            clicked = false; Wardrobe.Choose(p, one, j); Sfx.Play("pickup", 0.5f);
                        }
                    }
                    x += h + 6;
                }
                // With no looks, a hint is drawn just right of the OWN cell, since x has only
                // advanced past it.
                if (looks == null || looks.Count == 0)
                    Text(new Rect(x, ry, 300, h), "Looks you find land here", 12, IC.dim, TextAnchor.MiddleLeft, true);
            }
            Text(new Rect(s.x + 20, s.yMax - 36, s.width - 40, 20), "Only the look changes - stats, power and the legendary aura come from what you really wear.", 12, IC.dim, TextAnchor.MiddleCenter, true);
        }

        void GearSetChips(Player p, Vector2 at, Event e)
        {
            bool vip = Entitlements.Vip;
            // Three chips are spaced 40px apart. A chip counts as filled only for VIP players with
            // a stored set.
            for (int i = 0; i < 3; i++)
            {
                Rect r = new Rect(at.x + i * 40, at.y, 34, UxHdAccount);
                bool filled = vip && GearSets.Has(p, i), hover = r.Contains(mouse);
                Color want = !vip ? IC.dim : filled ? IC.violetHi : IC.label;
                // On hover the fill becomes an 18% darkening of the chip colour and the edge takes
                // the full colour.
                ChamferBox(r, hover ? new Color(want.r * 0.18f, want.g * 0.18f, want.b * 0.18f, 1) : IC.card, hover ? want : IC.slate, 2);
                PixelFont.Draw(r.center.x, r.y + 10, (i + 1).ToString(), 1.6f, hover ? Color.white : want, true, true, true);
                if (filled) Rect(new Rect(r.x + 8, r.yMax - 5, r.width - 16, 2), IC.violet);
                if (hover)
                {
                    Text(new Rect(at.x, at.y + 34, 260, UxPauseSessionTitle),
                        !vip ? "Gear sets - VIP" : filled
                            ? (TouchControls.Active ? "Tap: wear  -  hold: save" : "Click: wear  -  Shift+click: save")
                            : (TouchControls.Active ? "Hold to save what you wear" : "Shift+click to save what you wear"),
                        UxPauseN, IC.dim, TextAnchor.MiddleLeft, true);
                    // The save check comes before the wear check, so shift-click or a long tap on
                    // a filled chip overwrites the set instead of wearing it.
                    if (!vip) { if (clicked && clickButton == 0) { clicked = false; OpenVip(1); } }
                    else if ((clicked && clickButton == 0 && e.shift) || LongTap())
                    { clicked = false; GearSets.Store(p, i); Log("Gear set " + (i + 1) + " saved.", IC.violetHi); Sfx.Play("ui", 0.6f); }
                    else if (clicked && clickButton == 0 && filled)
                    {
                        clicked = false;
                        // Wear returns how many items were swapped. The character is saved online
                        // only when at least one changed.
                        int n = GearSets.Wear(p, i);
                        Log(n > 0 ? "Gear set " + (i + 1) + ": " + n + " item(s) swapped." : "Gear set " + (i + 1) + " is already on (or its items are gone).", IC.violetHi);
                        if (n > 0) { Sfx.Play("pickup", 0.7f); Online.SaveChar(); }
                    }
                }
            }
        }

        // One cell of the inventory's action row. True on click.
        bool InvChip(Rect r, string label, Color c)
        {
            // down moves the label 1px lower while the left button is held over the chip.
            bool on = r.Contains(mouse), down = on && GameInput.LMB;
            ChamferBox(r, on ? new Color(c.r * 0.16f, c.g * 0.16f, c.b * 0.16f, 1) : IC.card, on ? c : IC.slate, 2);
            // The label starts at scale 1.5 and shrinks by 0.1 until it fits within 10px of the
            // chip width, stopping at about 1.1.
            float lp = 1.5f;
            while (lp > 1.1f && PixelFont.Width(label, lp) > r.width - 10) lp -= 0.1f;
            // The label is centred vertically by an offset of 3.5 per scale unit.
            PixelFont.Draw(r.center.x, r.y + r.height / 2f - 3.5f * lp + 0.25f + (down ? 1 : 0), label, lp, on ? Color.white : c, true, true, true);
            // The method returns true once per click and consumes the click so no other widget
            // reacts to it.
            if (on && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.5f); return true; }
            return false;
        }

        // A two-tone beveled command key with a black drop shadow.
        bool BigAction(Rect r, string label, Color baseC, Color hiC, bool enabled = true)
        {
            // Disabled keys ignore hover, press and clicks, and draw with card fill and slate
            // edge.
            bool on = enabled && r.Contains(mouse), down = on && GameInput.LMB;
            Rect(new Rect(r.x + 3, r.y + 5, r.width, r.height), new Color(0, 0, 0, 0.5f));                 // black drop shadow
            Color fill = !enabled ? IC.card : (on ? Color.Lerp(baseC, hiC, 0.55f) : Color.Lerp(baseC, hiC, 0.30f));
            ChamferBox(r, fill, !enabled ? IC.slate : on ? IC.violetHi : hiC, 2);
            if (enabled)
            {
                Rect(new Rect(r.x + 4, r.y + 3, r.width - 8, 2), new Color(1, 1, 1, 0.22f));               // top light edge
                Rect(new Rect(r.x + 4, r.yMax - 6, r.width - 8, 3), new Color(0, 0, 0, 0.30f));            // bottom shade edge
            }
            // The label starts at scale 3 and shrinks by 0.2 until it fits within 26px of the
            // width, stopping at about 1.6.
            float lp = 3;
            while (lp > 1.6f && PixelFont.Width(label, lp) > r.width - 26) lp -= 0.2f;
            PixelFont.Draw(r.center.x, r.y + r.height / 2f - 3.5f * lp + (down ? 1 : 0), label, lp,
                enabled ? Color.white : IC.dim, true, true, true);
            if (on && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.6f); return true; }
            return false;
        }

        // Match the mouse to the on-screen UI rect before consuming a click.
        internal static bool InventoryOwnsGameplayPointer10()
        {
            if (!I || !I.invOpen) return false;
            var frame = SafeFrame.Frame;
            if (frame.width <= 0f || frame.height <= 0f) return false;
            // The pointer is made relative to the safe frame before it is tested against
            // InventoryScreenRect.
            var mouse = GameInput.MouseGUI - frame.position;
            // While RelicPanelInputBlocking28 is set, the pointer is claimed anywhere on screen,
            // not just inside the inventory rect.
            if (!I.RelicPanelInputBlocking28 && !InventoryScreenRect().Contains(mouse)) return false;
            // A held UI pointer suppresses primary input until it is released.
            if (GameInput.UiPointerHeld) GameInput.SuppressPrimaryUntilRelease();
            return true;
        }

        /// <summary>
        /// Appearance tabs and slots take clicks only when the VIP dialog, the sell modal and the
        /// relic panel are all closed.
        /// </summary>
        bool InventoryAppearanceInput => !vipOpen && !SellModal && !RelicPanelInputBlocking28;

        // A tiny tab header above the board.
        bool DrawInventoryAppearanceTabs(Rect area)
        {
            // With the battle pass unavailable and Equipment selected, no tabs are drawn and false
            // is returned. On another tab, the tabs still draw, but only Equipment accepts hover.
            if (!battlePass.Available && inventoryTab == InventoryTab.Equipment) return false;

            string[] labels = {
                PassText("EQUIPAMENTO", "EQUIPMENT"),
                "SKINS",
                PassText("RETRATO", "PORTRAIT")
            };
            // The total width is a 34px gap between each pair of tabs plus, per tab, 24px of
            // marker and the label. For labels 100, 50 and 80 px wide: 68 + 124 + 74 + 104 = 370.
            float width = (labels.Length - 1) * 34f;
            foreach (var t in labels) width += 24f + PixelFont.Width(t, 2.4f);
            float x = Mathf.Round(area.center.x - width / 2f), y = Mathf.Round(area.center.y);
            for (int i = 0; i < labels.Length; i++)
            {
                // The tab index is cast straight to InventoryTab, so the label order must match
                // the enum order.
                var tab = (InventoryTab)i;
                float w = 24f + PixelFont.Width(labels[i], 2.4f);
                var r = new Rect(x - 12f, area.y + 4f, w + 24f, area.height - 8f);
                bool selected = inventoryTab == tab, hover = (battlePass.Available || tab == InventoryTab.Equipment) && r.Contains(mouse);
                if (selected) DiamondOutline(x + 7f, y, 7f, IC.violetHi, IC.header);
                else Diamond(x + 7f, y, 4f, hover ? IC.label : IC.slate);
                PixelFont.Draw(x + 24f, y - 8f, labels[i], 2.4f, selected ? Color.white : hover ? IC.label : IC.dim, false, true, true);
                if (selected) Rect(new Rect(x + 24f, y + 14f, w - 24f, 2f), IC.violet);
                // Only a tab that isn't already selected reacts to a click.
                if (hover && !selected && InventoryAppearanceInput && clicked && clickButton == 0)
                { clicked = false; Sfx.Play("ui", 0.5f); SelectInventoryAppearance(tab); }
                x += w + 34f;
            }
            return true;
        }

        /// <summary>
        /// Switching tabs turns off the all-classes toggle, closes the touch menu and the tip, and
        /// resets the filter. An item id takes priority, dropping the slot filter.
        /// </summary>
        void SelectInventoryAppearance(InventoryTab tab, string slot = null, string itemId = null)
        { inventoryTab = tab; inventoryAllSkinClasses = false; SetInventoryCosmeticFilter(string.IsNullOrEmpty(itemId) ? slot : null, itemId); touchMenuItem = null; Tip01Close(); }

        /// <summary>
        /// The page resets to 0, locating is set only when an item id is given, and any hero drag
        /// stops.
        /// </summary>
        void SetInventoryCosmeticFilter(string slot, string itemId = null)
        { inventoryCosmeticSlot = slot; inventoryCosmeticId = itemId; inventoryCosmeticPage = 0; inventoryLocateCosmetic = !string.IsNullOrEmpty(itemId); heroDragging = false; }

        // Worn cosmetics and the bag's skin collection are deliberately separate
        // panels on one board; the middle is a read-only avatar you can spin.
        void DrawInventoryAppearance(Player player, Rect worn, Rect collection, Event input)
        {
            bool portrait = inventoryTab == InventoryTab.Portrait;
            string[] slots = portrait ? InventoryPortraitSlots() : PassSlots;
            // A slot filter left over from the other tab is cleared when that slot isn't in this
            // tab's list.
            if (inventoryCosmeticSlot != null && System.Array.IndexOf(slots, inventoryCosmeticSlot) < 0) inventoryCosmeticSlot = null;
            // Portrait slots split evenly over two columns; skins keep the
            // doll's two fixed columns.
            SectionTitle(worn.center.x, worn.y + 20, portrait ? PassText("RETRATO", "PORTRAIT") : "SKINS", true);
            // perColumn rounds up: 7 portrait slots give 4 on the left and 3 on the right. The
            // loop places at most 4 per side.
            int perColumn = (slots.Length + 1) / 2;
            for (int side = 0; side < 2; side++) for (int station = 0; station < 4; station++)
            {
                string pSlot;
                if (portrait)
                {
                    int index = side * perColumn + station;
                    if (station >= perColumn || index >= slots.Length) continue;
                    pSlot = slots[index];
                }
                else pSlot = side == 0 ? SkinLeftSlots[station] : SkinRightSlots[station];
                // The cells are 104px square, stacked with a 156px pitch.
                var r = new Rect(side == 0 ? worn.x + UxHdAccount : worn.xMax - UxHdAccount - 104, worn.y + 60 + station * 156, 104, 104);
                // The worn item id is read only when the battle pass is available; otherwise every
                // slot shows as empty.
                var worn2 = battlePass.Available ? battlePass.EquippedItem(pSlot) : null;
                BattlePassClient.Cosmetic profileCosmetic = null;
                if (!string.IsNullOrEmpty(worn2))
                {
                    profileCosmetic = FindCosmetic(worn2);
                    if (profileCosmetic == null) profileCosmetic = new BattlePassClient.Cosmetic { id = worn2, slot = pSlot };
                }
                var hover = r.Contains(mouse);
                // A worn cell is active when its id is the selected cosmetic. An empty cell is
                // active when it is the current slot filter.
                bool active = (profileCosmetic != null && inventoryCosmeticId == profileCosmetic.id) || (profileCosmetic == null && inventoryCosmeticSlot == pSlot);
                SkinCell(r, pSlot, profileCosmetic, player, active, equip: true, usable: true, 1f);
                PixelFont.Draw(r.center.x, r.yMax + 9f, Loc.Upper(PassSlotName(pSlot)), 1.6f, hover || active ? IC.text : IC.label, true, true, true);
                // Clicks are handled only on the hovered cell, and only when appearance input is
                // allowed and the pass is available.
                if (!hover || !InventoryAppearanceInput || !battlePass.Available) continue;
                // A right-click or long press takes off a worn skin. The continue skips the
                // left-tap handling for that event.
                if (profileCosmetic != null && ((input.type == EventType.MouseDown && input.button == 1) || LongTap()))
                { TakeOffSkin(pSlot); input.Use(); continue; }
                if (LeftTap(input))
                {
                    // Tapping a worn cell selects its cosmetic and clears the slot filter. Tapping
                    // an empty cell toggles the filter to that slot.
                    if (profileCosmetic != null) { SkinPick(profileCosmetic.id); inventoryCosmeticSlot = null; }
                    else { inventoryCosmeticSlot = inventoryCosmeticSlot == pSlot ? null : pSlot; inventoryCosmeticId = null; Sfx.Play("ui", 0.3f); }
                    input.Use();
                }
            }
            if (portrait) DrawInventoryPortrait(player, worn);
            else
            {
                // The avatar leaves 152px on each side for the two slot columns.
                var hero = new Rect(worn.x + 152, worn.y + UxTabsButtonH, worn.width - 304f, 566f);
                DrawInventoryHero(player, hero, false);
                if (InventoryAppearanceInput)
                {
                    // A left press on the avatar starts dragging and consumes the click so nothing
                    // beneath reacts. Drag events turn the avatar by the negated horizontal delta.
                    if (hero.Contains(mouse) && input.type == EventType.MouseDown && input.button == 0) { heroDragging = true; clicked = false; input.Use(); }
                    else if (heroDragging && input.type == EventType.MouseDrag)
                    { heroStage.Drag(-input.delta.x); input.Use(); }
                }
                if (hero.Contains(mouse) && !TouchControls.Active && !heroDragging)
                    Text(new Rect(hero.x, hero.yMax - 4, hero.width, UxPauseSessionTitle), "Drag to turn", 12, new Color(IC.dim.r, IC.dim.g, IC.dim.b, 0.8f), TextAnchor.MiddleCenter, true);
                DrawEquipmentSummary01(player, new Rect(Mathf.Round(worn.center.x - 180f), worn.y + 630, 360, 66));
            }
            // The bag receives the same slot list, so its filters line up with the worn slots.
            DrawSkinBag(player, collection, slots, input, portrait);
            string controlText = TouchControls.Active
                ? PassText("Toque: selecionar   ·   Toque duplo: vestir   ·   Segure no encaixe: tirar   ·   X: fechar", "Tap: select   ·   Double-tap: wear   ·   Long-press its slot: take off   ·   X: close")
                : PassText("Clique: selecionar   ·   Clique duplo: vestir   ·   Clique direito no encaixe: tirar   ·   I / Esc: fechar", "Click: select   ·   Double-click: wear   ·   Right-click its slot: take off   ·   I / Esc: close");
            // The control hint spans both panels, from the worn panel's left edge to the
            // collection's right edge.
            Text(new Rect(worn.x + 4, worn.yMax + 8, collection.xMax - worn.x - 8, 20), Loc.Raw(controlText), 12, IC.dim, TextAnchor.UpperCenter, true);
        }
        string[] InventoryPortraitSlots()
        {
            // The profile slot list is used when a dye is worn or the collection holds any
            // cosmetic with slot "dye" and a non-empty id; otherwise the legacy list is used.
            var cosmetics = battlePass.Current?.collection;
            return (!string.IsNullOrEmpty(battlePass.EquippedItem("dye"))
                ? true
                : cosmetics != null && System.Array.Exists(cosmetics, entry => entry?.slot == "dye" && !string.IsNullOrEmpty(entry.id)))
                ? PassProfileSlots
                : PassLegacyProfileSlots;
        }
    }
}
