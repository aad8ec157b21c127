/*
 * Draws the VIP store's tab bodies in Unity's immediate-mode GUI in two layouts. The legacy path
 * scales a fixed 1496x692 design into the panel and calls the older Vip*Tab methods. The grid path
 * lays the benefits, my VIP, gift and aura bodies on a twelve-column grid. Both dispatchers
 * temporarily replace shared Hud state (the ui scale, and in the legacy path also GUI.matrix,
 * mouse and vipOrigin) and restore it in finally blocks. Buttons go through UxTabsButton, which
 * draws on every event and reports a click only when enabled; purchase, portal and sign-in presses
 * go to Store, StoreCatalog and VipSignIn. Built icon textures and the formatted expiry string are
 * cached in fields so they are not rebuilt every frame.
 */
using System;

using UnityEngine;

namespace Jalsafen
{
    // VIP store UI: the three-column desk tabs and the legacy tab body.
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Tab 1 draws benefits, 2 mine and 3 gift; any other value, including 0 or a negative,
        /// falls to the aura tab. The tab methods draw in their own design coordinates, and this
        /// method maps those coordinates onto the panel through GUI.matrix.
        /// </summary>
        private void UxDeskLegacyBody(int tab, Matrix4x4 win, float uiWin, float uiRender, bool busy)
        {
            // The legacy column pair: a section blade centred in the
            // panel holds the tab body.
            var outer = UnityEngine.Rect.MinMaxRect(24, 88, 1456, 836);
            // The smaller ratio keeps the whole design visible. The outer rect is 1432x748, so
            // 1432/1496 is about 0.957 and 748/692 is about 1.081. Width limits the fit and the
            // scale is about 0.957.
            var scale = Mathf.Min(outer.width / 1496, outer.height / 692);
            // Centres the scaled design, then rounds in device pixels by multiplying by uiWin,
            // rounding and dividing back, so the origin lands on a whole pixel. Horizontally this
            // is 740 - 1496*0.957/2, which is about 24.
            var bx = Mathf.Round(
                (outer.center.x - 1496 * scale / 2) * uiWin) / uiWin;
            var by = Mathf.Round(
                (outer.center.y - 692 * scale / 2) * uiWin) / uiWin;

            // All four values are captured before any are changed so the finally block can put
            // each one back exactly.
            var saveMatrix = GUI.matrix;
            var saveUi = ui;
            var saveMouse = mouse;
            var saveOrigin = vipOrigin;
            // Points are transformed right to left. The design is first shifted by (-88,-172), so
            // content the tab draws at (88,172) lands at the blade origin. It is then scaled and
            // placed at (bx,by), and finally passed through the window matrix.
            GUI.matrix = win
               * Matrix4x4.TRS(new Vector3(bx, by, 0), Quaternion.identity, new Vector3(scale, scale, 1))
               * Matrix4x4.Translate(new Vector3(-88, -172, 0));
            // Sizes that tab code derives from ui then agree with the extra matrix scale.
            ui = uiRender * scale;
            vipOrigin = Vector2.zero;
            // While busy, the mouse is parked at a point no rect contains, so hover and click
            // tests inside the tab all miss.
            mouse = busy
                ? new Vector2(-10000f, -10000f)
                : Event.current.mousePosition;
            // The finally block restores the shared fields even if a tab throws; otherwise later
            // GUI drawing in the frame would inherit the scaled matrix.
            try
            {
                switch (tab)
                {
                    case 1: VipBenefitsTab(); break;
                    case 2: VipMineTab(); break;
                    case 3: VipGiftTab(); break;
                    default: VipAuraTab(); break;
                }
            }
            finally
            {
                GUI.matrix = saveMatrix;
                ui = saveUi;
                mouse = saveMouse;
                vipOrigin = saveOrigin;
            }
        }

        // The three-column dialog body for the selected tab.
        private void UxDeskTabsBody(int tab, float uiRender, float bracketT)
        {
            // The grid path only swaps ui; the matrix and mouse stay as the caller set them.
            var saveUi = ui;
            ui = uiRender;
            try
            {
                switch (tab)
                {
                    case 1: UxTabsBenefits(bracketT); break;
                    case 2: UxTabsMine(bracketT); break;
                    case 3: UxTabsGift(bracketT); break;
                    default: UxTabsAura(bracketT); break;
                }
            }
            finally
            {
                ui = saveUi;
            }
        }

        // Column definition in Rect coordinates: twelve columns, adjacent
        // columns keep a 16-px gap.
        private static Rect UxTabsCol(int start, int span)
        {
            // The width from x=24 to UxTabsX1, minus eleven 16-px gaps, is split into twelve equal
            // columns.
            var item = (UxTabsX1 - 24 - 11 * 16) / 12f;
            // Each column before start adds one item width plus one gap. UxTabsCol(9,3) therefore
            // ends at 24 + 12*item + 11*16, which is exactly UxTabsX1. Calls for (0,3), (3,4) and
            // (7,5) tile all twelve columns.
            var x = 24 + start * (item + 16);
            return UxDraw.Snap(UnityEngine.Rect.MinMaxRect(x, 96, x + span * item + (span - 1) * 16, UxTabsY1));
        }

        // A bordered card with its section header. Returns the next y.
        private static float UxTabsCard(Rect card, string title, float bracketT, Texture icon = null)
        {
            // The caller stacks content from the returned y, which is the header's bottom plus a
            // 16-px margin.
            UxDraw.Card(card, false, bracketT);
            return UxVipDeskTabsParts.Header(card, title, 3, 1.5f, icon) + 16;
        }

        // A store button in the group's tints.
        private bool UxTabsButton(Rect r, string label, UxDraw.Kind kind,
            bool enabled, Color? tone = null)
        {
            // The rect is snapped before state and hit testing, so the clickable area matches the
            // drawn pixels.
            r = UxDraw.Snap(r);
            var state = UxVipState(r, enabled);
            UxVipDeskParts.Button(r, label, kind, state, 2, tone);
            // The && short-circuits, so VipClick is never evaluated for a disabled button.
            return enabled && VipClick(r);
        }

        // Purchase buttons by offer kind.
        private void UxTabsOfferButton(Rect r, string kind, string label, UxDraw.Kind look)
        {
            // UxVipBuyOffer fills label, activity, kind and the sign-in flag from the offer kind.
            // A press either starts sign-in or opens the store on offer.Kind, with a click sound
            // only on the store path.
            var offer = new UxVipOffer { Suffix = "" };
            UxVipBuyOffer(ref offer, kind, label, true);
            if (!UxTabsButton(r, offer.Label, look, offer.Active)) return;
            if (offer.SignIn) VipSignIn();
            else
            {
                Store.Open(offer.Kind);
                Sfx.Play("ui", .6f, .08f);
            }
        }

        // The subscription portal button: loading, retry after an error,
        // or open the prepared portal link.
        private void UxTabsPortalButton(Rect r, UxDraw.Kind look)
        {
            // The portal link is requested on every draw except during review, when the button is
            // enabled without a URL.
            if (!VipReviewActive) StoreCatalog.PreparePortal();
            var busy = StoreCatalog.PortalLoading;
            // An error keeps the button enabled so the player can retry, even though no URL
            // exists.
            var failed = !string.IsNullOrEmpty(StoreCatalog.PortalError);
            var enabled = !busy && (failed || VipReviewActive
                || !string.IsNullOrEmpty(StoreCatalog.PortalUrl));
            var label = busy ? "LOADING..."
                : failed ? "TRY AGAIN"
                : "MANAGE SUBSCRIPTION";
            if (!UxTabsButton(r, label, look, enabled)) return;
            // A retry forces a fresh preparation and returns, so the empty link is never opened on
            // the same press.
            if (failed)
            {
                StoreCatalog.PreparePortal(true);
                return;
            }
            StoreCatalog.OpenUrl(StoreCatalog.PortalUrl);
            // The link is cleared once opened, so a later press depends on a new preparation.
            StoreCatalog.PortalUrl = null;
        }

        // A store icon glyph by id: hand-drawn art first, then the cached
        // or freshly built 12x12 pixel texture.
        private Texture2D UxTabsIcon(string id)
        {
            // The lookup runs in three steps: hand-drawn art, then the built-texture cache, then
            // building from the VipIcons row strings. Unity's bool conversion on tex also rejects
            // destroyed textures, so a destroyed cache entry is rebuilt.
            Texture2D tex = VipGlyphArt27.Get(id);
            if(tex) return tex;
            if(VipIconTextures.TryGetValue(id, out tex) && tex) return tex;
            string[] rows;
            // An id with no row pattern yields null; callers test the result before drawing.
            if(!VipIcons.TryGetValue(id, out rows)) return null;
            // The texture has no mipmaps and uses point filtering, so pixel art stays crisp when
            // scaled. HideAndDontSave keeps it out of the scene hierarchy and out of saving.
            tex = new Texture2D(12, 12, TextureFormat.RGBA32, false);
            tex.name = "VIP " + id;
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color[144];
            for(int y = 0; y < 12; y++)
            {
                for(int x = 0; x < 12; x++)
                {
                    Color c;
                    // Characters missing from VipInk leave the default Color, which is fully
                    // transparent.
                    if(VipInk.TryGetValue(rows[y][x], out c))
                        px[(UxPauseN - y) * 12 + x] = c;
                }
            }
            tex.SetPixels(px);
            // Apply(false, true) skips mip updates and makes the texture unreadable, releasing the
            // CPU-side pixel copy.
            tex.Apply(false, true);
            VipIconTextures[id] = tex;
            return tex;
        }

        // IconWell body: a hero portrait, the discord glyph or an icon,
        // fitted inside the well.
        private void UxTabsWell(Rect r, string icon, int portrait, float bracketT, bool brackets)
        {
            // The frame is drawn on every event, but textures are drawn only on Repaint.
            r = UxDraw.Snap(r);
            if (brackets) UxVipDeskParts.IconWell(r, bracketT, false);
            else
            {
                UxDraw.Chamfer(r, UxTokens.Navy800, UxDraw.Hair * 2);
                UxDraw.ChamferOutline(r, UxTokens.Steel, UxDraw.Hair);
            }
            if(Event.current.type != EventType.Repaint) return;
            // A non-negative portrait takes priority over the icon id. If the stage or the
            // portrait is missing, the well is left empty rather than falling back to the icon.
            if(portrait >= 0)
            {
                var t = vipStage ? vipStage.Portrait(portrait) : null;
                if(t) GUI.DrawTexture(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8),
                    t, ScaleMode.ScaleAndCrop, true);
                return;
            }
            if(icon == "discord")
            {
                DrawDiscordGlyph(new Rect(r.x + 6, r.y + 6, r.width - UxSdSep, r.height - UxSdSep),
                    GUI.color.a, true);
                return;
            }
            var gt = UxTabsIcon(icon);
            if(gt) UxVipDeskTabsParts.TexFit(r.center, gt, Mathf.Min(r.width, r.height) - UxSdSep);
        }

        // The crown device between sparkles along the flanks.
        private static void UxTabsCrown(Vector2 c)
        {
            // The crown is drawn at c with two sparks above and two vertical sparks below, at
            // fixed mirrored offsets.
            UxVipDeskParts.PixelsCentered(c, "crown", 6);
            UxVipDeskTabsParts.Art(c + new Vector2(-70, -30), "spark", 2);
            UxVipDeskTabsParts.Art(c + new Vector2(68, -36), "spark", 2);
            UxVipDeskTabsParts.Art(c + new Vector2(-76, 24), "spark-v", 1.5f);
            UxVipDeskTabsParts.Art(c + new Vector2(74, 20), "spark-v", 1.5f);
        }

        // Grouped perk presentation: group tabs, a summary line and the
        // group's perk tiles, with the benefits side column.
        private void UxTabsBenefits(float bt)
        {
            // The stage component is added once, lazily; the portrait request is repeated on every
            // draw.
            if(!vipStage) vipStage = gameObject.AddComponent<ClassSelectionStage03>();
            vipStage.Request(4, 128, VipAtlasHeight07);
            // A freshly opened panel always lands on VIP
            if(uxTabsGroupSeen != vipOpenedAt)
            {
                uxTabsGroupSeen = vipOpenedAt;
                uxTabsGroup = 0;
            }
            var col0 = UxTabsCol(9, 3);
            var perkArea = UxDraw.Snap(
                UnityEngine.Rect.MinMaxRect(24, 96, col0.x - 16, UxTabsY1));
            UxDraw.Card(perkArea, false, bt);
            // There are 12-px margins on both sides and two 12-px gaps, so 3w + 48 equals the
            // width and w = (width - 48)/3.
            var tabArea = (perkArea.width - 24 - 24) / 3;
            for(int gt = 0; gt < 3; gt++)
            {
                uxTabsGroupTabs[gt] = UxDraw.Snap(new Rect(perkArea.x + 12 + gt * (tabArea + 12),
                    perkArea.y + 14, tabArea, 48));
                UxVipDeskParts.Tab(uxTabsGroupTabs[gt], UxVtGroups[gt], gt == uxTabsGroup,
                    UxVipState(uxTabsGroupTabs[gt], true), 2.5f);
            }
            // Clicks are tested after all three tabs are drawn. The current group is skipped, so
            // pressing the active tab plays no sound.
            for (int gtab = 0; gtab < 3; gtab++)
            {
                if(gtab != uxTabsGroup && VipClick(uxTabsGroupTabs[gtab]))
                {
                    uxTabsGroup = gtab;
                    Sfx.Play("ui", .4f, .08f);
                }
            }
            var sep = perkArea.y + 14 + 48 + 12;
            UxVipDeskTabsParts.Text(new Rect(perkArea.x + 20, sep, perkArea.width - 40, 28),
                UxTabsBenefitSubs[uxTabsGroup], 20, UxTokens.Violet300, TextAnchor.MiddleCenter, 1);
            sep += 38;
            UxVipDeskParts.Rule(perkArea.x + 40, perkArea.xMax - 40, sep);
            sep += 18;
            // Perk tiles scaled to the area: up to three per row, then
            // three or four columns.
            var gperk = 0;
            // gperk holds the first perk of the group and lastf the count. Tiles read
            // UxVtPerks[gperk + f], so a group's perks must sit contiguously in the array.
            var lastf = 0;
            for(int k = 0; k < UxVtPerks.Length; k++)
            {
                if(UxVtPerks[k].Group != uxTabsGroup) continue;
                if(lastf == 0)
                    gperk = k;
                lastf++;
            }
            // One to three perks fill a single row. Four to six perks use three columns and more
            // use four; for example, 5 perks give 3 columns and 2 rows. With zero perks, cols
            // stays 1 and no tile is drawn.
            var cols = lastf <= 3 ? Mathf.Max(1, lastf) : (lastf <= 6 ? 3 : 4);
            var rows = Mathf.CeilToInt((float)lastf / cols);
            var tiles = UnityEngine.Rect.MinMaxRect(perkArea.x + 12, sep, perkArea.xMax - 12, perkArea.yMax - 14);
            var tileW = (tiles.width - 12 * (cols - 1)) / cols;
            var tileH = (tiles.height - 12 * (rows - 1)) / rows;
            for(int f = 0; f < lastf; f++)
            {
                var row = f / cols;
                var r = UxDraw.Snap(new Rect(tiles.x + f % cols * (tileW + 12),
                    tiles.y + row * (tileH + 12), tileW, tileH));
                UxTabsPerkCard(r, UxVtPerks[gperk + f], bt);
            }
            UxTabsBenefitsSide(col0, bt);
        }

        // One perk card: medallion, gem marker over title, rule over body.
        private void UxTabsPerkCard(Rect card, Hud.UxVtPerk perk, float bt)
        {
            UxVipDeskTabsParts.Tile(card, false);
            var pad = 16f;
            var w = card.width - pad * 2;
            var trackScale = UxVipDeskParts.DisplayPx(2);
            var ch = UxFont.DisplayHeight(trackScale);
            var rowPitch = ch + UxFont.DisplayAccent(trackScale);
            // Icon medallion and mark scale with the card height.
            var med = Mathf.Clamp(Mathf.Floor(card.height * .3f), 64f, 96f);
            var mark = Mathf.Round(med * .62f);
            var label = Loc.T(perk.Lead) ?? "";
            var note = string.IsNullOrEmpty(perk.Detail) ? null : (Loc.T(perk.Detail) ?? "");
            // This is the height left for text after 24 px of padding, the medallion, a 10-px gap,
            // the title row and 20 px.
            var avail = card.height - 24 - med - 10 - rowPitch - 20;
            var h1 = UxVipDeskTabsParts.Measure(label, w, 20, 4, false);
            // The note gets as many 18-pt lines as fit below the lead and a 6-px gap, clamped to
            // 0..3. A perk without detail gets 0 lines and its note is skipped.
            var max = note == null ? 0 : Mathf.Clamp(
                Mathf.FloorToInt((avail - h1 - 6) / UxVipDeskTabsParts.Pitch(18, false)), 0, 3);
            var h2 = max > 0 ? UxVipDeskTabsParts.Measure(note, w, 18, max, false) : 0;
            var total = med + 10 + rowPitch + 20 + h1 + (h2 > 0 ? 6 + h2 : 0);
            // The whole block is centred vertically, but never starts less than 12 px below the
            // card top.
            var y = Mathf.Round(card.y + Mathf.Max(12, (card.height - total) / 2));
            var medRect = UxDraw.Snap(new Rect(card.center.x - med / 2, y, med, med));
            UxVipTabsParts.Medallion(medRect);
            // Hero perks show the hero's portrait and friends perks the
            // discord mark; the others stay on their line-art icons.
            var hp = perk.Icon == "scythe" ? 4 : (perk.Icon == "taoist" ? 3 : -1);
            var ph = hp >= 0 && vipStage ? vipStage.Portrait(hp) : null;
            if(ph && Event.current.type == EventType.Repaint)
            {
                var face = Mathf.Round(med * .7f);
                GUI.DrawTexture(new Rect(medRect.center.x - face / 2, medRect.center.y - face / 2,
                    face, face), ph, ScaleMode.ScaleAndCrop, true);
            }
            else if(perk.Icon == "discord")
            {
                var mg = Mathf.Round(mark * .9f);
                if(Event.current.type == EventType.Repaint) DrawDiscordGlyph(
                    new Rect(medRect.center.x - mg / 2, medRect.center.y - mg / 2, mg, mg),
                    GUI.color.a, false);
            }
            else UxVipTabsParts.Icon(medRect.center, perk.Icon, mark);
            y += med + 10;
            // Gem marker and perk title centre as a whole; a long title
            // is limited to the room beside the marker.
            var gem = UxDraw.PixelsSize("gem", 1.25f);
            // The title width is capped to the room left after the gem and an 8-px gap. headX
            // centres gem, gap and title as one unit.
            var fs = Mathf.Min(UxFont.DisplayWidth(perk.Title, trackScale), w - gem.x - 8);
            var headX = Mathf.Round(card.center.x - (gem.x + 8 + fs) / 2);
            var headY = y + UxFont.DisplayAccent(trackScale);
            UxDraw.Pixels(headX, headY + ch / 2 - gem.y / 2,
                "gem", 1.25f);
            UxVipDeskTabsParts.Title(new Rect(headX + gem.x + 8, headY,
                card.xMax - pad - (headX + gem.x + 8), ch),
                perk.Title, 2, 2, UxTokens.Ivory, TextAnchor.MiddleLeft, true);
            y += rowPitch + 10;
            UxDraw.HLine(card.x + pad + 8, card.xMax - pad - 8, y, UxTokens.Steel);
            y += 10; // perk body margin
            UxVipDeskTabsParts.Lines(new Rect(card.x + pad, y, w, h1), label, 20,
                UxTokens.Ivory, TextAnchor.UpperCenter, 4, false);
            if(h2 > 0)
                UxVipDeskTabsParts.Lines(new Rect(card.x + pad, y + h1 + 6, w, h2), note, 18,
                    UxTokens.Muted, TextAnchor.UpperCenter, max, false);
        }

        // Side column: crown, benefits title and copy, and the choose /
        // expiry buttons.
        private void UxTabsBenefitsSide(Rect card, float bt)
        {
            UxDraw.Card(card, false, bt);
            var btnRect = new Rect(card.x + 20, UxTabsPrimaryY, card.width - 40, UxTabsButtonH);
            var safeRect = new Rect(card.x + 20, UxTabsSecondaryY, card.width - 40, UxTabsButtonH);
            var btnW = card.width - 40;
            var msg1 = Loc.T("MORE FREEDOM TO PLAY YOUR WAY")?? "";
            var msg2 = Loc.T("Monthly VIP and 30-day passes include the same benefits.")?? "";
            var msgH1 = UxVipDeskTabsParts.Measure(msg1, btnW, 18, 2, true);
            var msgH2 = UxVipDeskTabsParts.Measure(msg2, btnW, 20, 3, false);
            // The sum mirrors the increments below: a 100-px crown block, a 46-px title, msg1 plus
            // 22, 22 after the rule, then msg2.
            var total = 100 + 46 + msgH1 + 22 + 22 + msgH2;
            // The block is centred in the space above the primary button, minus 24 px, but starts
            // at least 24 px below the card top.
            var y = Mathf.Max(card.y + 24, card.y + (btnRect.y - 24 - card.y - total) / 2);
            UxTabsCrown(new Vector2(card.center.x, y + 39));
            y += 100;
            UxVipDeskTabsParts.Title(new Rect(card.x + 16, y, card.width - 32, 36),
                "YOUR VIP BENEFITS", 3, 2, UxTokens.Ivory, TextAnchor.MiddleCenter, true);
            y += 46;
            UxVipDeskTabsParts.Lines(new Rect(card.x + 20, y, btnW, msgH1), msg1, 18,
                UxTokens.Violet300, TextAnchor.UpperCenter, 2, true);
            y += msgH1 + 22;
            UxVipDeskParts.Rule(card.x + 40, card.xMax - 40, y);
            y += 22;
            UxVipDeskTabsParts.Lines(new Rect(card.x + 20, y, btnW, msgH2), msg2, 20,
                UxTokens.Ivory, TextAnchor.UpperCenter, 3, false);
            // CHOOSE VIP switches to tab 0 and VIP EXPIRY to tab 2.
            if(UxTabsButton(btnRect, "CHOOSE VIP", UxDraw.Kind.Premium, true)) VipTab(0);
            if(UxTabsButton(safeRect, "VIP EXPIRY", UxDraw.Kind.Secondary, true)) VipTab(2);
        }

        // MY VIP tab: status column, VIP days column and the list of what
        // ends with VIP.
        private void UxTabsMine(float bt)
        {
            // me is null whenever catalog data is absent; later steps test it before reading
            // fields.
            var me = StoreCatalog.Data != null ? StoreCatalog.Data.me : null;
            var col0 = UxTabsCol(0, 3);
            var status = UxTabsCard(col0, "MY VIP", bt);
            var btnRect = new Rect(col0.x + 20, UxTabsPrimaryY, col0.width - 40, UxTabsButtonH);
            var safeRect = new Rect(col0.x + 20, UxTabsSecondaryY, col0.width - 40, UxTabsButtonH);
            var noteText = VipPortalMessage;
            // The notice is localised only when non-empty; the ?? guards a null translation.
            var noteMsg = noteText.Length > 0 ? (Loc.T(noteText)??"") : "";
            var noteH = noteMsg.Length > 0
                ? UxVipDeskTabsParts.Measure(noteMsg, col0.width - 40, 19, 3, false)
                : 0;
            // Crown, status line, validity and an optional notice below a rule.
            var noteBlock = noteH > 0 ? 36 + noteH : 0;
            // The block is centred between the header and the buttons. It reserves 102 px for the
            // crown, 96 px for the status rows, and 36 plus the note height when a notice is
            // shown. Max(0, …) stops it rising above the header.
            var sy = status + Mathf.Max(0, (btnRect.y - 16 - status - 102 - 96 - noteBlock) / 2);
            UxTabsCrown(new Vector2(col0.center.x, sy + 39));
            sy += 102;
            // The status is drawn in green only when VIP is active with no pending payment, and in
            // gold otherwise.
            var statusCol = VipActive && !VipSubscriptionPaymentPending ? UxTokens.Success : UxTokens.Gold;
            var line = UxDraw.Snap(new Rect(col0.x + 20, sy, col0.width - 40, UxCdBar));
            UxDraw.Chamfer(line, UxTokens.Navy900, UxDraw.Hair * 2);
            UxDraw.ChamferOutline(line, statusCol, UxDraw.Hair * 2);
            UxVipDeskTabsParts.Title(new Rect(line.x + 12, line.y, line.width - 24, line.height),
                VipStatusText, 3, 2, statusCol, TextAnchor.MiddleCenter, true);
            sy += UxCdBar + 14;
            UxFont.Text(new Rect(col0.x + 16, sy, col0.width - 32, MobileTrackDivider), UxTabsValidUntil(me), 20,
                UxTokens.Ivory, TextAnchor.MiddleCenter, false);
            sy += MobileTrackDivider;
            if(noteH > 0)
            {
                sy += UxPauseSessionTitle;
                UxVipDeskParts.Rule(col0.x + 36, col0.xMax - 36, sy);
                sy += UxPauseSessionTitle;
                UxVipDeskTabsParts.Lines(new Rect(col0.x + 20, sy, col0.width - 40, noteH), noteMsg, 19,
                    UxTokens.Gold, TextAnchor.UpperCenter, 3, false);
            }
            // There are three button states: signed out, subscribed with store access, and any
            // other signed-in state, which offers monthly and 30-day purchases.
            if(!VipSignedIn)
            {
                if(UxTabsButton(btnRect, "SIGN IN", UxDraw.Kind.Primary, true)) VipSignIn();
                if(UxTabsButton(safeRect, "SEE OPTIONS", UxDraw.Kind.Secondary, true)) VipTab(0);
            }
            else if(VipSubscribed && VipStoreAllowed)
            {
                // Subscribed: manage rather than selling a redundant tier.
                UxTabsPortalButton(btnRect, UxDraw.Kind.Primary);
                UxTabsOfferButton(safeRect, "vip_pass", "BUY 30 DAYS", UxDraw.Kind.Secondary);
            }
            else
            {
                UxTabsOfferButton(btnRect, "vip_month",
                    VipActive ? "RENEW EVERY MONTH" : "SUBSCRIBE TO VIP", UxDraw.Kind.Premium);
                UxTabsOfferButton(safeRect, "vip_pass", "BUY 30 DAYS", UxDraw.Kind.Secondary);
            }
            // --- column 3: VIP days ---------------------------------
            var col3 = UxTabsCol(3, 4);
            var daysArea = UxTabsCard(col3, "VIP DAYS", bt);
            var signedIn = VipSignedIn && me != null;
            // A negative day count is shown as 0, and a signed-out player sees "-".
            var days = signedIn ? Mathf.Max(0, StoreCatalog.VipDays) : 0;
            UxTabsDays(new Rect(col3.x + 16, daysArea, col3.width - 32, 72), signedIn ? days.ToString() : "-");
            var bar = UxDraw.Snap(new Rect(col3.x + 32, daysArea + UxCdFeatureTilesH,
                col3.width - UxSdBar, 24));
            // The bar fill grows over 0.6 s from vipTabAt, unless either reduced-motion setting
            // makes it full at once.
            var depleting = UxMotion.Reduced || PauseReducedMotion ? 1f
                : UxMotion.Decelerate(UxMotion.Progress(vipTabAt, .6f));
            // The fill is days/90 clamped to 0..1; for example, 45 days fill half the bar.
            UxDraw.ProgressBar(bar, Mathf.Clamp01(days / 90f) * depleting, null, 13);
            var aura = Loc.T(VipForever
                ? "The Soulreaper is yours forever."
                : "90 accumulated VIP days unlock the Soulreaper permanently. The days do not need to be consecutive.") ?? "";
            var auraH = UxVipDeskTabsParts.Measure(aura, col3.width - 48, 20, 3, false);
            UxVipDeskTabsParts.Lines(new Rect(col3.x + 24, bar.yMax + 16, col3.width - 48, auraH),
                aura, 20, UxTokens.Ivory, TextAnchor.UpperCenter, 3, false);
            var visTop = bar.yMax + 16 + auraH + 8;
            var visRect = UnityEngine.Rect.MinMaxRect(col3.x + 16, visTop,
                col3.xMax - 16, col3.yMax - 16);
            // The hero is shown only when more than 60 px remain below the text.
            if(visRect.height > 60) VipHero(visRect, 4);
            // --- column 7: five compact departures ------------------
            var col7 = UxTabsCol(7, 5);
            var endList = UxTabsCard(col7, "WHEN VIP ENDS", bt);
            var lastCard = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(col7.x + 12, UxTabsPrimaryY,
                col7.xMax - 12, UxTabsPrimaryY + 116));
            // The space from the list top to 12 px above the last card, minus four 8-px gaps (32
            // px), is split into five rows.
            var pitch = (lastCard.y - 12 - endList - 32) / 5f;
            for(int p = 0; p < 5; p++)
            {
                var r = UxDraw.Snap(new Rect(col7.x + 12, endList + p * (pitch + 8),
                    col7.width - 24, pitch));
                UxVipDeskTabsParts.Tile(r, false);
                // The well is capped at 72 px and keeps an 8-px margin above and below inside the
                // row.
                var well = Mathf.Min(72f, r.height - 16);
                var medRect = new Rect(r.x + 12, r.center.y - well / 2, well, well);
                UxTabsWell(medRect, UxTabsEndIcons[p], UxTabsEndPortraits[p], bt, true);
                var tx = medRect.xMax + 16;
                var tw = r.xMax - 14 - tx;
                var title = Loc.T(UxTabsEndTitles[p])?? "";
                var copy = Loc.T(UxTabsEndCopy[p])?? "";
                var ch = UxVipDeskTabsParts.Pitch(20, true);
                var tieH = UxVipDeskTabsParts.Measure(copy, tw, 18, 3, false);
                // The title line, a 4-px gap and the copy are centred vertically in the row as one
                // block.
                var ty = r.center.y - (ch + 4 + tieH) / 2;
                UxFont.Text(new Rect(tx, ty, tw, ch), Loc.Raw(title), 20,
                    UxTokens.Ivory, TextAnchor.MiddleLeft, true);
                UxVipDeskTabsParts.Lines(new Rect(tx, ty + ch + 4, tw, tieH), copy, 18,
                    UxTokens.Muted, TextAnchor.UpperLeft, 3, false);
            }
            UxVipDeskTabsParts.Tile(lastCard, false);
            // The button is sized to its label plus UxCdBar, clamped to 180..260 px, and sits 16
            // px from the card's right edge.
            var phW = Mathf.Clamp(UxVipDeskParts.DisplayWidth("SEE OPTIONS", 2) + UxCdBar, 180f, 260f);
            var phRect = new Rect(lastCard.xMax - 16 - phW,
                lastCard.center.y - UxTabsButtonH / 2, phW, UxTabsButtonH);
            UxVipDeskTabsParts.Text(UnityEngine.Rect.MinMaxRect(lastCard.x + 18, lastCard.y + 8,
                phRect.x - 18, lastCard.yMax - 8), "Permanent Soulreaper access does not unlock the four extra"
                + " hero slots. Those require VIP.", 18, UxTokens.Ivory,
                TextAnchor.MiddleLeft, 4);
            if(UxTabsButton(phRect, "SEE OPTIONS", UxDraw.Kind.Secondary, true)) VipTab(0);
        }

        // The valid-until value, cached on entitlement or locale change so
        // the date is not formatted every frame.
        private string UxTabsValidUntil(StoreCatalog.Me me)
        {
            // An inactive or unknown state uses -1 as the key, so it never equals a real expiry.
            var active = VipSignedIn && VipActive && me != null && me.vipUntil > 0;
            var key = active ? me.vipUntil : -1;
            // The string is rebuilt when the expiry, the active flag or the locale flag changes,
            // and also while the cached string is exactly "-".
            if(key != uxTabsUntilMs || active != uxTabsUntilShown
                || Loc.Pt != uxTabsUntilPt || uxTabsUntil == "-")
            {
                uxTabsUntilMs = key;
                uxTabsUntilShown = active;
                uxTabsUntilPt = Loc.Pt;
                // Unix milliseconds are converted to local time and formatted day-first when
                // Loc.Pt is set, month-first otherwise.
                var began = active ? DateTimeOffset.FromUnixTimeMilliseconds(key).ToLocalTime()
                    .ToString(Loc.Pt ? "dd/MM/yyyy" : "MM/dd/yyyy") : "-";
                uxTabsUntil = Loc.Raw(string.Format(Loc.T("Valid until: {0}"), began));
            }
            return uxTabsUntil;
        }

        // The day count in large type followed by the " / 90" cap.
        private static void UxTabsDays(Rect r, string days)
        {
            const string cap = " / 90";
            var w = UxFont.Width(days, 64, true);
            var cw = UxFont.Width(cap, 38, true);
            // The number and the cap are centred together; each gets 2 px of slack so the last
            // glyph is not clipped.
            var x = r.center.x - (w + cw) / 2;
            UxFont.Text(new Rect(x, r.y, w + 2, r.height), Loc.Raw(days), 64,
                UxTokens.Ivory, TextAnchor.MiddleLeft, true, 64);
            // This rounds to 9, so the smaller cap text sits 9 px lower than the number's rect.
            var u = Mathf.Round(9.36f);
            UxFont.Text(new Rect(x + w, r.y + u, cw + 2, r.height), Loc.Raw(cap), 38,
                UxTokens.Muted, TextAnchor.MiddleLeft, true, 38);
        }
    }
}
