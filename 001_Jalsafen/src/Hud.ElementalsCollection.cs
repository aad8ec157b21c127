/*
 * Draws an immediate-mode collection screen for elementals from a Player's state, plus a floating
 * nameplate over wild elementals and measuring helpers for a speech bubble. DrawElementals runs
 * each GUI pass: it settles the selection in petPick, which persists between frames, then paints
 * the grid, a rendered stage with DrawStageBackdrop behind it, the detail column and one action
 * button. Grid clicks consume the shared clicked flag and change petPick, so the next pass shows
 * the new pick. The speech-bubble helpers share the pip-prefixed fields. PipVoiceBounds reports
 * them only in the frame they were drawn, and ClearPipSpeechRects09 resets them all together.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {

        /// The elementals collection: grid on the left, 3D stage in the middle, details on the right.
        bool DrawElementals(Player p)
        {
            // When UxPetsRouted is set, this method hands the whole frame to the other drawer and
            // none of the layout below runs.
            if (UxPetsRouted) return DrawElementalsUnified(p);
            Rect pn = new Rect(Mathf.Round(VW / 2 - 630), Mathf.Round(VH / 2 - 345), 1260, 690);
            // An out-of-range pick, which covers the first open and a shrunken list, falls back to
            // the equipped pet, or to entry 0 when none is equipped.
            if (petPick < 0 || petPick >= Pets.Count) petPick = p.activePet >= 0 ? p.activePet : 0;
            int pi = petPick;
            PetDef d = Pets.All[pi];
            bool own = Pets.Owned(p, pi), sh = Pets.Shiny(p, pi), on = p.activePet == pi;
            int sx = Pets.Stars(p, pi);
            Color rc = Pets.RarityColor[d.rarity], ep = own ? (sh ? Art.Hex("fff0a0") : d.glow) : Art.Hex("8a82a0");
            Color gold = Art.Hex("c9a36a"), mute = Art.Hex("8a8296"), ink = Art.Hex("e8e0d0");
            Rect(new Rect(pn.x + 6, pn.y + 8, pn.width, pn.height), new Color(0, 0, 0, 0.5f));
            Rect(pn, new Color(0.035f, 0.03f, 0.06f, 0.98f));
            Frame(pn, new Color(0.015f, 0.015f, 0.03f, 1), 3);
            Frame(new Rect(pn.x + 4, pn.y + 4, pn.width - 8, pn.height - 8), new Color(gold.r, gold.g, gold.b, 0.55f), 1);
            foreach (Vector2 cc in new Vector2[]{new Vector2(pn.x + 4, pn.y + 4), new Vector2(pn.xMax - 9, pn.y + 4),
                new Vector2(pn.x + 4, pn.yMax - 9), new Vector2(pn.xMax - 9, pn.yMax - 9)}){
                Rect(new Rect(cc.x, cc.y, 5, 5), gold);
                Rect(new Rect(cc.x + 1, cc.y + 1, 2, 2), Art.Hex("fff0c8"));
            }
            // LEFT — the name and the collection
            float lx = pn.x + 24, ty = pn.y + 22;
            PixelFont.Draw(lx, ty, "ELEMENTALS", 3, Art.Hex("ffe8c0"), false, true);
            int own0 = Pets.OwnedCount(p);
            Text(new Rect(lx, ty + 28, 395, 18), own0 + " / " + Pets.Count + " tamed", 13, mute);
            // Past twenty entries the grid takes a fifth column and a shorter tile.
            bool slim05 = Pets.Count > 20;
            int cols0 = slim05 ? 5 : 4;
            float tile = slim05 ? 73 : 92, tile0 = slim05 ? TouchJoystick26 : 104, gap = slim05 ? 7 : 9,
                iconH = tile0 - 24f, caption = slim05 ? 1.2f : 1.4f, gridTop = ty + 56;
            for (int i = 0; i < Pets.Count; i++)
            {
                PetDef q = Pets.All[i];
                bool own1 = Pets.Owned(p, i), sh1 = Pets.Shiny(p, i), on1 = p.activePet == i, sel = petPick == i;
                Color qc = Pets.RarityColor[q.rarity];
                // Index maps to grid position row-major: in the four-column layout i=6 is column
                // 2, row 1, so x = lx + 2*(92+9) = lx + 202.
                Rect cell = new Rect(lx + (i % cols0) * (tile + gap), gridTop + (i / cols0) * (tile0 + gap), tile, tile0);
                bool hov = cell.Contains(mouse);
                if (sel) Rect(new Rect(cell.x - 4, cell.y - 4, cell.width + 8, cell.height + 8), new Color(1f, 0.88f, 0.55f, 0.18f));
                DrawPetIcon(new Rect(cell.x, cell.y, tile, iconH), q, own1, sh1);
                // The plate takes its own strip under the portrait.
                Rect plate = new Rect(cell.x, cell.yMax - 24, tile, 24);
                Rect(plate, new Color(0.045f, 0.04f, 0.07f, 1));
                // The plate picks one caption in order: owned unique ones say UNIQUE, other owned
                // ones show their stars, unowned unique ones say DISCORD, and anything else shows
                // its rarity name.
                if (own1 && q.discord) PixelFont.Draw(plate.center.x, plate.y + 8, "UNIQUE", caption, Art.Hex("aab2ff"), true, true);
                else if (own1) DrawStarRow(plate.center.x - 31.5f, plate.y + 7, Pets.Stars(p, i), 10, true);
                else if (q.discord) PixelFont.Draw(plate.center.x, plate.y + 8, "DISCORD", caption, Art.Hex("7c86ff"), true, true);
                else PixelFont.Draw(plate.center.x, plate.y + 8, Pets.RarityName[q.rarity].ToUpperInvariant(), caption, new Color(qc.r, qc.g, qc.b, 0.85f), true, true);
                // Border priority is selected, then hovered, then owned in rarity color, then a
                // faint outline; only the selected cell gets a 2-pixel border.
                Frame(cell, sel ? Art.Hex("ffe08a") : hov ? new Color(1, 1, 1, 0.55f) : own1 ? new Color(qc.r, qc.g, qc.b, 0.7f) : new Color(1, 1, 1, 0.1f), sel ? 2 : 1);
                if (on1)
                {
                    Rect eq = new Rect(cell.x - 5, cell.y - 5, 18, 18);
                    Rect(eq, new Color(0.04f, 0.035f, 0.07f, 1));
                    Frame(eq, Art.Hex("8ff3ff"), 1);
                    PixelFont.Draw(eq.center.x, eq.y + 5, "E", 1.4f, Art.Hex("8ff3ff"), true, true);
                }
                // Only a left click is honoured, and clicked is cleared so no later widget in the
                // same pass reacts to it; only an owned pick triggers the stage cheer.
                if (hov && clicked && clickButton == 0) { clicked = false; petPick = i; Sfx.Play("ui", 0.5f, 0.08f); if (own1) ElementalStage.I.Cheer(); }
            }
            style.fontStyle = FontStyle.Italic;
            Text(new Rect(lx, pn.yMax - 42, 395, 18), "Small allies, great stories.", 13, Art.Hex("7a7290"));
            style.fontStyle = FontStyle.Normal;
            // MIDDLE — the 3D stage
            Rect st = new Rect(pn.x + 440, pn.y + 16, 470, pn.height - 32);
            DrawStageBackdrop(st, d, own);
            // The stage renders the chosen pet into a texture; when pic is null only the backdrop
            // and frames appear.
            Texture pic = ElementalStage.I.Request(pi, own, sh);
            if (pic)
            {
                // The image keeps a 220:250 width-to-height ratio. With the 658-tall stage, height
                // starts at 618 and width at about 543.8, which exceeds 470-10, so width clamps to
                // 460 and height becomes about 522.7.
                float wimg = st.height - 40, him = wimg * 220f / 250f;
                if (him > st.width - 10) { him = st.width - 10; wimg = him * 250f / 220f; }
                GUI.DrawTexture(new Rect(Mathf.Round(st.center.x - him / 2), Mathf.Round(st.yMax - wimg - 10), Mathf.Round(him), Mathf.Round(wimg)), pic, ScaleMode.StretchToFill, true);
            }
            // Dragging inside the stage spins the model by half the horizontal mouse delta; it
            // works whether or not the pet is owned, though the hint only shows for owned ones.
            if (st.Contains(mouse) && Event.current.type == EventType.MouseDrag) ElementalStage.I.Drag(Event.current.delta.x * 0.5f);
            Frame(st, new Color(0, 0, 0, 0.9f), 3); Frame(new Rect(st.x + 3, st.y + 3, st.width - 6, st.height - 6), new Color(ep.r, ep.g, ep.b, 0.35f), 1);
            if (own) PixelFont.Draw(st.center.x, st.yMax - 22, "DRAG TO SPIN", 1.4f, new Color(1, 1, 1, 0.35f), true, true);
            // RIGHT — the record and its one action
            float ix = pn.x + 932, iw = pn.xMax - 24 - ix, y = pn.y + 24;
            Text(new Rect(ix, y, iw, 36), own ? (sh ? "Shiny " : "") + d.name : "???", 28, own ? ep : Art.Hex("6a6280"));
            y += 40;
            Text(new Rect(ix, y, iw, 20), Pets.RarityName[d.rarity].ToUpperInvariant() + "  ·  " + Elements.Name(d.el).ToUpperInvariant(), 14, own ? rc : new Color(rc.r, rc.g, rc.b, 0.6f));
            y += 28;
            if (d.discord) PixelFont.Draw(ix, y + 3, "UNIQUE  ·  ONE PER HERO", 1.8f, Art.Hex("aab2ff"), false, true);
            else DrawStarRow(ix, y, sx, 20, own);
            y += 34;
            Rect chk = new Rect(ix, y + 2, 18, 18);
            Rect(chk, new Color(0, 0, 0, 0.8f));
            Rect(new Rect(chk.x + 3, chk.y + 3, 12, 12), own ? Art.Hex("ffd34a") : new Color(1, 1, 1, 0.2f));
            Rect(new Rect(chk.x + 4, chk.y + 4, 4, 4), new Color(1, 1, 1, 0.7f));
            // Perk text uses at least one star, so an unowned pet still previews its first-star
            // perk.
            Text(new Rect(ix + 28, y, iw - 28, 22), Pets.PerkText(p, pi, Mathf.Max(1, sx), sh), 18, own ? Art.Hex("8fe88a") : Art.Hex("5a7a5a"));
            y += MobileTrackDivider;
            // The owned non-unique line previews the perk at the next star level until five stars
            // are reached.
            string sub = d.discord ? (own ? "Linked through Discord" : "Link Discord to get it") : (own ? (sx < 5 ? "Next star: " + Pets.PerkText(p, pi, sx + 1, sh) : "All 5 stars!") : (d.discord ? "Link Discord to get it" : "When tamed (up to 5 stars)"));
            Text(new Rect(ix + 28, y, iw - 28, 18), sub, 12, mute);
            y += UxHdAccount;
            Rect(new Rect(ix, y, iw, 1), new Color(gold.r, gold.g, gold.b, 0.35f));
            Rect(new Rect(ix + iw / 2 - 3, y - 3, 7, 7), new Color(gold.r, gold.g, gold.b, 0.8f));
            y += 18;
            // The localized ability splits at its first colon into name and description, so "Ember
            // Bite: burns" gives "Ember Bite" and "burns". With no colon, or one at index 0, the
            // name becomes "Attack" and the whole string is the description.
            string raw = Loc.T(d.ability ?? ""); int colon = raw.IndexOf(':');
            string an = colon > 0 ? raw.Substring(0, colon) : "Attack";
            string at = colon > 0 ? raw.Substring(colon + 1).Trim() : raw;
            Rect ab = new Rect(ix, y, iw, 128);
            Rect(ab, new Color(ep.r * 0.08f + 0.03f, ep.g * 0.08f + 0.03f, ep.b * 0.08f + 0.05f, 1f));
            Frame(ab, new Color(ep.r, ep.g, ep.b, own ? 0.6f : 0.2f), 1);
            PixelFont.Draw(ab.x + 14, ab.y + 14, Loc.Raw(Loc.Upper(an)), 2.4f, own ? ep : mute, false, true);
            TextWrap(new Rect(ab.x + 14, ab.y + 40, ab.width - 28, 40), Loc.Raw(at), 15, own ? ink : mute);
            // a little drift of motes along the bottom of the attack box
            float live = Mathf.Repeat(Time.unscaledTime * 0.6f, 1f);
            Color ec = own ? Elements.Color(d.el) : new Color(1, 1, 1, 0.15f);
            for (int m = 0; m < 5; m++)
            {
                float t = Mathf.Repeat(live - m * 0.03f, 1f);
                float z = ab.x + 14 + (ab.width - 40) * t;
                Rect(new Rect(Mathf.Round(z), ab.yMax - 26, 8 - m, 8 - m), new Color(ec.r, ec.g, ec.b, (1 - m * 0.2f) * (own ? 1 : 0.4f)));
            }
            y += 140;
            // WHERE — which grounds a wild one roams, not a guess at where to find one
            Rect wb = new Rect(ix, y, iw, 74);
            Rect(wb, new Color(0.05f, 0.045f, 0.08f, 1));
            Frame(wb, new Color(1, 1, 1, 0.08f), 1);
            if (d.discord)
            {
                DrawDiscordGlyph(new Rect(wb.x + 14, wb.y + 17, 40, 40), 1);
                Text(new Rect(wb.x + 66, wb.y + 12, wb.width - 76, 22), "Discord reward", 16, Art.Hex("aab2ff"));
                Text(new Rect(wb.x + 66, wb.y + 36, wb.width - 76, 30), "Link your account to get it", 12, mute);
            }
            else
            {
                // The sigil region defaults to the first home, or to default(MapId) when the list
                // is empty, and switches to the current map when that map is one of the homes.
                MapId wm = d.home.Length > 0 ? d.home[0] : default(MapId);
                foreach (MapId h in d.home) if (h == World.Map) wm = h; // right here counts
                DrawSigil(wm, wb.x + 34, wb.center.y, 4f, own ? 1 : 0.45f);
                // Extra homes are counted after the title, so three homes read "Title  +2".
                string where = Regions.Meta(wm).title + (d.home.Length > 1 ? "  +" + (d.home.Length - 1) : "");
                bool here = System.Array.IndexOf(d.home, World.Map) >= 0;
                Text(new Rect(wb.x + 66, wb.y + 12, wb.width - 76, 22), where, 16, here ? Art.Hex("8ff3ff") : ink);
                Text(new Rect(wb.x + 66, wb.y + 36, wb.width - 76, 30), here ? "Roams in this region!" : "Roams in " + d.home.Length + (d.home.Length == 1 ? " region" : " regions"), 12, here ? Art.Hex("8ff3ff") : mute);
            }
            // Hovering lists every place it ranges, so two homes aren't read as a guess
            if (wb.Contains(mouse) && !d.discord && d.home.Length > 1)
            {
                string all = "";
                // The tooltip builds one line per home region, newline-separated, and shows only
                // for non-unique pets with more than one home.
                foreach (MapId h in d.home) all += (all.Length > 0 ? "\n" : "") + Regions.Meta(h).title;
                Tooltip(new Vector2(wb.x, wb.yMax + 6), all, ep, false);
            }
            // the action
            Rect act = new Rect(ix, pn.yMax - 76, iw, UxTabsButtonH);
            if (own)
            {
                // Equip is called for both labels, so Pets.Equip serves as the toggle; the cheer
                // plays only when the pet was not already equipped.
                if (Button(act, on ? "UNEQUIP" : "EQUIP", 18, true)) { Pets.Equip(p, pi); if (!on) ElementalStage.I.Cheer(); }
            }
            else if (d.discord)
            {
                // Linking closes this panel and opens the Discord one in the same click.
                if (Button(act, "LINK DISCORD", 18, true)) { elementalsOpen = false; discordOpen = true; }
            }
            else
            {
                // The taming chance grows 2.5 points per recorded miss from a 10% base and caps at
                // 60%: 8 misses give 0.3, shown as "30%", and the cap is reached at 20 misses.
                float ch = Mathf.Min(0.6f, 0.1f + 0.025f * p.petMiss);
                Text(new Rect(act.x, act.y - 4, act.width, 22), "Defeat a wild one to tame it", 15, mute, TextAnchor.MiddleCenter);
                Text(new Rect(act.x, act.y + 20, act.width, 20), "Next taming chance: " + Mathf.RoundToInt(ch * 100) + "%", 12, Art.Hex("6a6280"), TextAnchor.MiddleCenter);
            }
            Rect cls = new Rect(pn.xMax - UxPauseSessionTile, pn.y + UxSdSep, 26, 26);
            if (Button(cls, "X", 14, true)) elementalsOpen = false;
            Block(pn);
            // The return value reports whether the cursor is over the panel.
            return pn.Contains(mouse);
        }

        /// A little 3D-looking stage behind the pet — a floor, two risers under an arched
        /// lintel, side jambs and drifting motes, tinted toward the pet's home region.
        /// Flat dark for an unowned one.
        void DrawStageBackdrop(Rect st, PetDef d, bool known)
        {
            // Unowned pets use a fixed grey-violet accent instead of their glow, and the home tint
            // falls back to LumenVale when no home is listed.
            Color ac = known ? d.glow : new Color(0.35f, 0.33f, 0.45f);
            Color home = Regions.Meta(d.home.Length > 0 ? d.home[0] : MapId.LumenVale).color;
            // a deep vertical gradient — dark up top, warming toward the floor
            const int bands = 14;
            for (int i = 0; i < bands; i++)
            {
                // t runs 0 to 1 across 14 bands. Below 0.6 it blends from near-black to mid, and
                // above that from mid to hi; band 7 has t of about 0.538, so it sits about 90% of
                // the way to mid.
                float t = i / (float)(bands - 1);
                Color lo = new Color(0.03f, 0.03f, 0.06f);
                Color mid = (Color.Lerp(home, ac, 0.4f)) * 0.32f;
                Color hi = (Color.Lerp(home, ac, 0.6f)) * 0.55f;
                Color c = t < 0.6f ? Color.Lerp(lo, mid, t / 0.6f) : Color.Lerp(mid, hi, (t - 0.6f) / 0.4f);
                c.a = 1;
                if (!known) c = Color.Lerp(c, new Color(0.06f, 0.06f, 0.09f), 0.6f);
                float bh = st.height / bands;
                // Each band is drawn one pixel taller than its rounded-up height, so rounding the
                // tops never leaves a seam between bands.
                Rect(new Rect(st.x, Mathf.Round(st.y + i * bh), st.width, Mathf.Ceil(bh) + 1), c);
            }
            // the two risers, flanking where the elemental's base will sit
            Color tier = known ? new Color(home.r * 0.18f, home.g * 0.18f, home.b * 0.22f, 0.9f)
                : new Color(0.05f, 0.05f, 0.08f, 0.9f);
            float deckY = st.y + st.height * 0.74f, cx = st.center.x, deckW = st.width * 0.56f;
            Rect(new Rect(cx - deckW / 2, deckY - st.height * 0.46f, 34, st.height * 0.46f), tier);   // left post
            Rect(new Rect(cx + deckW / 2 - 34, deckY - st.height * 0.46f, 34, st.height * 0.46f), tier);  // right
            // a low lintel spanning the top, arched a little at the middle
            for (int u = 0; u < 8; u++)
            {
                // Eight lintel blocks rise along a half sine wave: zero lift at both ends and 46
                // pixels at the centre, where block 3 (f=3/7) lifts about 44.9.
                float f = u / 7f, peak = Mathf.Sin(f * 3.1415927f) * 46;
                Rect(new Rect(cx - deckW / 2 + f * (deckW - 34), deckY - st.height * 0.46f - peak, 34, 18), tier);
            }
            // side jambs down to the deck
            Rect(new Rect(st.x + 18, deckY - st.height * NpcFadeInTime, MobileTrackDivider, st.height * NpcFadeInTime), tier);
            Rect(new Rect(st.xMax - 52, deckY - st.height * 0.3f, UxHdAccount, st.height * 0.3f), tier);
            // a sparse drift of motes
            float ulive = Time.unscaledTime;
            for (int i = 0; i < 26; i++)
            {
                // Whole-number multiples of two irrational fractions give each of the 26 motes a
                // fixed, well-spread column and phase without any random state, so the pattern is
                // the same every frame.
                float sA = Mathf.Repeat(i * 0.6180339f, 1f), sP = Mathf.Repeat(i * 0.4142135f + 0.3f, 1f);
                // Subtracting time moves motes upward at speeds from 0.015 to 0.035 of the span
                // per second, and Repeat wraps them back to the bottom.
                float y = Mathf.Repeat(sP - ulive * (0.015f + sA * 0.02f), 1f);
                float x = st.x + 8 + sA * (st.width - 16), yy = st.y + 8 + y * (st.height * 0.8f);
                float pulse = (Mathf.Sin(ulive * (1.5f + sA * 2) + i) + 1) * 0.5f;
                Color m = known ? Color.Lerp(ac, Color.white, 0.5f) : new Color(0.5f, 0.5f, 0.6f);
                m.a = 0.2f + pulse * 0.5f;
                // Every fifth mote is 3 pixels instead of 2.
                float ms = i % 5 == 0 ? 3 : 2;
                Rect(new Rect(Mathf.Round(x), Mathf.Round(yy), ms, ms), m);
            }
            // the floor, tinted toward the pet's home
            Rect(new Rect(st.x, deckY, st.width, st.yMax - deckY), new Color(0.04f, 0.035f, 0.06f, 1) + (known ? home * 0.06f : Color.clear));
            float floorCx = st.center.x, floorTop = st.yMax - 52;
            for (int i = 0; i < 7; i++)
            {
                // Seven floor stripes widen on a quarter sine wave from half-width 110 to 150 and
                // darken downward; stripe 3 (f=0.5) has a half-width of about 138.3.
                float f = i / 6f, hw = Mathf.Lerp(110, 150, Mathf.Sin(f * 3.1415927f * 0.5f));
                Color rc = Color.Lerp(new Color(0.22f, 0.21f, 0.27f), new Color(0.12f, 0.11f, 0.15f), f);
                Rect(new Rect(Mathf.Round(floorCx - hw), Mathf.Round(floorTop - 16 + i * 6), Mathf.Round(hw * 2), 6), rc);
            }
            Color glow = known ? new Color(ac.r, ac.g, ac.b, 0.65f) : new Color(1, 1, 1, 0.08f);
            Rect(new Rect(floorCx - 110, floorTop - UxPauseSessionTitle, 220, 2), glow);
            for (int i = 0; i < 9; i++)
                Rect(new Rect(floorCx - 96 + i * VipGlyphSize07, floorTop - 10, UxSdSep, 2), new Color(1, 1, 1, 0.05f));
            if (known)
            {
                // an underglow pooling under the elemental, echoing its element
                for (int i = 0; i < 6; i++)
                {
                    // Six stacked rectangles grow from radius 60 to 170 at a fixed low alpha, so
                    // overlap makes the centre brightest.
                    float wr = 60 + i * 22;
                    Rect(new Rect(floorCx - wr, floorTop - 40 - wr * UxHdZoom, wr * 2, wr * 1.6f),
                        new Color(ac.r, ac.g, ac.b, 0.022f));
                }
            }
            // Five nested 3-pixel frames step inward, with alpha falling from 0.18 to 0.06, to
            // darken the stage edges.
            for (int i = 0; i < 5; i++) Frame(new Rect(st.x + i * 3, st.y + i * 3, st.width - i * 6, st.height - i * 6), new Color(0, 0, 0, 0.18f - i * 0.03f), 3);
        }

        void DrawWildPetPlate(Player p, WildPet w)
        {
            PetDef d = Pets.All[w.idx];
            // The plate anchors 0.1 world units above the pet's height and is projected into GUI
            // space.
            Vector2 g = ToGUI(w.Pos + Vector3.up * (w.height + 0.1f));
            Color rc = w.shiny ? Art.Hex("fff0a0") : Pets.RarityColor[d.rarity];
            string left = Loc.Upper(Loc.T(w.displayName)) + " ", right = "LV" + w.level;
            float lw = PixelFont.Width(left, 2), rw = PixelFont.Width(right, 2);
            // Name and level are centred as one run of combined width, with the level placed 2
            // pixels past the name.
            PixelFont.Draw(g.x - (lw + rw)/2, g.y - 22, left, 2, rc, false, true);
            PixelFont.Draw(g.x - (lw + rw)/2 + lw + 2, g.y - 22, right, 2, Art.Hex("f0e8d8"), false, true);
            // The sine is mapped to 0..4, floored and quartered, so the tint steps through 0,
            // 0.25, 0.5 and 0.75 (reaching 1 only at the exact peak) instead of fading smoothly.
            float flick = Mathf.Floor((Mathf.Sin(Time.unscaledTime * 4) + 1) * 2) / 4;
            PixelFont.Draw(g.x, g.y - 38, w.shiny ? "* SHINY ELEMENTAL *" : "WILD ELEMENTAL · " + Pets.RarityName[d.rarity].ToUpperInvariant(), 2, Color.Lerp(rc, Color.white, flick * 0.4f), true, true);
            // The health bar appears only within six seconds of the last hit, measured on scaled
            // time, while the flicker uses unscaled time.
            if (Time.time - w.lastHurtTime < 6)
            {
                Rect sh = new Rect(g.x - 40, g.y - 4, 80, 6);
                Rect(new Rect(sh.x - 1, sh.y - 1, sh.width + 2, sh.height + 2), Color.black);
                Rect(new Rect(sh.x, sh.y, sh.width * Mathf.Clamp01(w.HpFrac), sh.height), rc);
            }
        }

        /// The speech bubble's bounds in screen pixels, only for the frame it was drawn in.
        public Rect PipVoiceBounds
        {
            get
            {
                // Bounds from an earlier frame, or from a frame where speech detail is hidden,
                // read as an empty rect, so callers never act on a stale bubble.
                if (pip09DrawFrame != Time.frameCount || !ShowDetail12(HudPart12.Speech)) return default(Rect);
                return pip09BoundsPixels;
            }
        }

        void DrawPipVoice09(Vector2 pg)
        {
            Matrix4x4 gm = GUI.matrix;
            // The anchor goes through the current GUI matrix into raw pixels; its x-scale is
            // passed along and an identity matrix is supplied, so the pixel drawer measures and
            // places everything unscaled.
            Vector3 px = gm.MultiplyPoint3x4(new Vector3(pg.x, pg.y, 0));
            DrawPipSpeechPixels09(StreamChat.Speaking, new Vector2(px.x, px.y), SafeFrame.Frame, Mathf.Abs(gm.m00), TouchControls.Active, Time.unscaledTime, Matrix4x4.identity);
        }

        void ClearPipSpeechRects09()
        {
            // Every cached rect, the tail tip, the placement and shown state, the primitive count
            // and paging are reset together; page alpha goes back to fully opaque.
            pip09BoundsPixels = pip09BodyPixels = pip09HeaderPixels = pip09TextPixels = pip09SenderPixels = pip10PortraitPixels = default(Rect);
            pip09TailTipPixels = Vector2.zero;
            pip09Placement = null;
            pip09Shown = null;
            pip10Primitives = 0;
            pip14PageIndex = pip14PageStart = 0;
            pip14PageAlpha = 1f;
        }

        static GUIStyle PipSpeechStyle09(Font font, int size, FontStyle weight, Color ink)
        {
            // A label copy with no wrap, no rich text and zero padding, margin and offset keeps
            // measured sizes equal to drawn pixels.
            GUIStyle s = new GUIStyle(GUI.skin.label)
            {
                font = font, fontSize = size, fontStyle = weight, wordWrap = false, richText = false,
                clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(), margin = new RectOffset(), contentOffset = Vector2.zero,
                fixedWidth = 0, fixedHeight = 0
            };
            // All four states share one ink, so hover or focus never recolours bubble text.
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = ink;
            return s;
        }

        /// The inked top and bottom of a line, from the glyphs that actually carry ink.
        static PipInkMetrics10 PipInk10(GUIStyle style, string text)
        {
            Font font = style.font;
            // Glyphs are requested into the font texture first, so the GetCharacterInfo lookups
            // below find metrics for this size.
            font.RequestCharactersInTexture(text, style.fontSize, FontStyle.Normal);
            float top = float.MinValue, bottom = float.MaxValue;
            foreach (char ch in text)
            {
                // Surrogates, whitespace and glyphs with no vertical extent are skipped, so only
                // inked glyphs set top and bottom.
                if (char.IsSurrogate(ch) || char.IsWhiteSpace(ch)) continue;
                if (font.GetCharacterInfo(ch, out CharacterInfo info, style.fontSize, FontStyle.Normal) && info.maxY > info.minY)
                {
                    top = Mathf.Max(top, info.maxY);
                    bottom = Mathf.Min(bottom, info.minY);
                }
            }
            // With no inked glyph the line falls back to 85% of the size above the baseline and
            // 15% below: size 20 gives top 17 and bottom -3.
            if (top == float.MinValue)
            {
                top = Mathf.Ceil(style.fontSize * 0.85f);
                bottom = -Mathf.Ceil(style.fontSize * 0.15f);
            }
            return new PipInkMetrics10
            {
                top = top,
                bottom = bottom,
                ascent = Mathf.Round(font.ascent * (float)style.fontSize / Mathf.Max(1, font.fontSize))
            };
        }

        /// How far the first inked glyph sits left of the pen, so a line can be pulled flush.
        static float PipLeadingInset10(GUIStyle style, string text)
        {
            Font font = style.font;
            font.RequestCharactersInTexture(text, style.fontSize, FontStyle.Normal);
            // blank adds up the advances of leading spaces and empty glyphs before the first inked
            // one.
            float blank = 0;
            foreach (char ch in text)
            {
                // A surrogate or a glyph missing from the font stops the scan with no inset.
                if (char.IsSurrogate(ch)) return 0;
                if (!font.GetCharacterInfo(ch, out CharacterInfo info, style.fontSize, FontStyle.Normal)) return 0;
                // The inset is how far the first inked glyph overhangs left of the pen, clamped at
                // 0. A first glyph with minX -2 and no leading blanks gives 2, while a leading
                // 5-wide space followed by minX 1 gives -6, so 0.
                if (char.IsWhiteSpace(ch) || info.maxY <= info.minY) blank += info.advance;
                else return Mathf.Max(0, -blank - info.minX);
            }
            // A line with no inked glyph at all returns no inset.
            return 0;
        }
    }
}
