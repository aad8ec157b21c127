/*
 * Draws a set of IMGUI overlay HUD pieces: a guest sign-up banner, the signed-in name tag, an
 * online-count strip, a plain accent card, the dungeon minimap, the full region map with its
 * legend, and a Shadow Rift tracker. Rects are laid out in HUD coordinates and converted to
 * overlay space with UxOvFromHud. The pointer is scaled by UxOvK for hit tests in that space. Most
 * methods save GUI.matrix through UxOvPush, or UxOvPushScreen for the rift, and restore it in a
 * finally block. Some publish their pixel rects into the regionHud fields, and the banner consumes
 * the shared clicked flag.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Desktop banner shown while playing as a guest, with a button to
        /// create a free account. Returns true while the pointer is over it.
        /// </summary>
        private bool UxOvGuestDesk(Player p)
        {
            // The card is 660 wide and centred, but its left edge never goes below 452. For
            // example, VW=1280 gives 640-330=310, which is raised to 452, so narrow views push it
            // right. ReserveNotice10 and Block receive this HUD-space rect before anything is
            // drawn.
            Rect card = new Rect(Mathf.Max(VW / 2f - 330f, 452f), 14f, 660f, UxTabsButtonH);
            ReserveNotice10(card);
            Block(card);
            bool create = false;
            // The matrix is restored in finally, so an exception while drawing cannot leave the
            // overlay transform applied to GUI drawn afterwards.
            Matrix4x4 m0 = UxOvPush();
            try
            {
                float k = UxOvK;
                Rect c = UxDraw.Snap(UxOvFromHud(card));
                UxDraw.Card(c, false, 1.25f);
                // Blinks on a 1.2 s cycle: full alpha for the first 0.6 s, then 0.4. Unscaled time
                // keeps it blinking while the game's timeScale is zero.
                float beat = Mathf.Repeat(Time.unscaledTime, 1.2f) < 0.6f ? 1f : 0.4f;
                Vector2 sz = UxDraw.PixelsSize("gem", 1.25f);
                // Only the gem is dimmed. Its alpha multiplies the current GUI alpha, and the
                // colour is put back right after.
                Color saved = GUI.color;
                GUI.color = new Color(1, 1, 1, saved.a * beat);
                UxDraw.Pixels(c.x + UxSdSep, c.center.y - sz.y / 2f, "gem", 1.25f);
                GUI.color = saved;
                // The button fits its label at display scale 1.5 plus 28 px padding, and is never
                // taller than 32 or than the card height minus UxSdSep.
                float bw = Mathf.Ceil(UxFont.DisplayWidth("CREATE ACCOUNT", 1.5f)) + 28f;
                float bh = Mathf.Min(32f, c.height - UxSdSep);
                Rect btn = UxDraw.Snap(new Rect(c.xMax - 10f - bw, c.center.y - bh / 2f, bw, bh));
                // The text column runs from 10 px past the gem up to UxSdSep before the button.
                // The two text lines each take roughly half the card height.
                float x0 = c.x + UxSdSep + sz.x + 10f;
                float wText = btn.x - UxSdSep - x0;
                float half = c.height / 2f;
                UxFont.Text(new Rect(x0, c.y + 3f, wText, half - 2f), "Playing as a guest", 15, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                UxFont.Text(new Rect(x0, c.center.y + 1f, wText, half - 4f), Online.GoogleSignInSupported ? "Keep it forever: free account with email or Google" : "Keep it forever: free account with email", 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                // mouse is in HUD space; multiplying by k brings it into overlay space, where btn
                // was built.
                bool over = btn.Contains(mouse * k);
                // State 2 means pressed (hovered while the pointer is held), 1 means hover, and 0
                // means idle.
                UxDraw.State s = (UxDraw.State)(over && GameInput.UiPointerHeld ? 2 : (over ? 1 : 0));
                UxDraw.Button(btn, "CREATE ACCOUNT", UxDraw.Kind.Primary, s, 1.5f);
                // The click is cleared so code that reads clicked later in the frame does not act
                // on the same click again.
                if (over && clicked && clickButton == 0)
                {
                    clicked = false;
                    Sfx.Play("ui", 0.6f, 0.08f);
                    create = true;
                }
            }
            finally { GUI.matrix = m0; }
            // Account creation runs after the matrix is restored, outside the drawing block.
            if (create) UxGhCreateAccount(p);
            // Reports hover over the whole card, not just the button; both card and mouse are in
            // HUD space here.
            return card.Contains(mouse);
        }

        /// <summary>
        /// The player's name at low right: a steel strip with a status bead
        /// and an ivory name, or "GUEST" when nobody is signed in.
        /// </summary>
        private void UxOvAccountTag()
        {
            bool signed = Online.SignedIn;
            // A null user name becomes an empty string before Loc.Raw; the guest label goes
            // through Loc.T instead.
            string who = signed ? Loc.Raw(Online.UserName ?? "") : Loc.T("GUEST");
            // Bead colour: signed in with the server up gives Success, signed in with the server
            // down gives DangerHi, and a guest gets Muted.
            Color bead = signed ? (Online.ServerUp ? UxTokens.Success : UxTokens.DangerHi) : UxTokens.Muted;
            Matrix4x4 m0 = UxOvPush();
            try
            {
                float k = UxOvK, W = UxOvW;
                // Capped so a long name cannot run off the left edge.
                float albw = Mathf.Min(Mathf.Ceil(UxFont.Width(who, 14, true)) + 2f, 260f);
                // The strip's right edge sits 16 px from the overlay width W, and it is 19 px
                // tall, 22 px above the bottom (VH*k). Its width is the name width plus
                // UxHdAccount.
                Rect strip = UxDraw.Snap(new Rect(W - 16f - (albw + UxHdAccount), VH * k - 22f, albw + UxHdAccount, 19f));
                UxOverlayParts.Strip(strip, UxTokens.Steel);
                // The 6x6 bead sits 9 px in; the name starts at 21 px so it clears the bead.
                UxDraw.Chamfer(new Rect(strip.x + 9f, strip.center.y - 3f, 6f, 6f), bead, UxDraw.Hair);
                UxFont.Text(new Rect(strip.x + 21f, strip.y, albw, strip.height), who, 14, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            }
            finally { GUI.matrix = m0; }
        }

        /// <summary>
        /// Strip below the minimap showing how many players are online here,
        /// or that the connection is still pending. Returns whether it was tapped.
        /// </summary>
        private bool UxOvOnlinePhone(Player p)
        {
            // Published rects, text and font size are reset first, so an early return leaves them
            // empty rather than holding an earlier frame's values.
            regionHudOnlineRectPixels = regionHudOnlineTextRectPixels = new Rect(); regionHudOnlineText=""; regionHudOnlineFontSizePixels=0f;
            if (Online.LocalArtReview) return false;
            Rect band = new Rect(VW - 248f, 296f + RegionHudMinimapOffset, 230f, MobileTrackDivider);
            bool on = Net.Connected;
            // The local player counts only while connected. For example, three remotes while
            // connected shows "4 ONLINE HERE"; while disconnected the strip shows "CONNECTING..."
            // whatever the count.
            int count = Net.Remotes.Count + (on ? 1 : 0);
            string when = on ? count + " ONLINE HERE" : "CONNECTING...";
            // The band's pixel rect is recorded before drawing.
            regionHudOnlineRectPixels = RegionHudPixels(band);
            Matrix4x4 m0 = UxOvPush();
            try
            {
                float k = UxOvK;
                Rect z = UxOvFromHud(band);
                // The strip is raised to at least UxPauseSessionTitle tall and kept centred on the
                // band's middle.
                float h0 = Mathf.Max(z.height, UxPauseSessionTitle);
                z = UxDraw.Snap(new Rect(z.x, z.center.y - h0 / 2f, z.width, h0));
                UxOverlayParts.Strip(z, on ? UxTokens.Steel : UxTokens.Danger);
                // The bead pulses on a 1.4 s cycle only while connected; when disconnected it is
                // solid Danger.
                float beat = (on && Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.7f) ? 1f : 0.5f;
                UxDraw.Chamfer(new Rect(z.x + 7f, z.center.y - 3f, 6f, 6f), on ? UxOvA(UxTokens.Success, beat) : UxTokens.Danger, UxDraw.Hair);
                UxFont.Text(new Rect(z.x + 19f, z.y, z.width - 24f, z.height), when, 13, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                // The drawn rect is divided by k to get back to HUD space for the tap test.
                // Returning from inside try still restores the matrix.
                return TapOnlineStrip(new Rect(z.x / k, z.y / k, z.width / k, z.height / k), on);
            }
            finally { GUI.matrix = m0; }
        }

        /// <summary>
        /// A card with a thin accent rule along its top.
        /// </summary>
        private void UxOvTrialPlate(Rect r, Color accent, bool action)
        {
            Matrix4x4 m0 = UxOvPush();
            try
            {
                Rect c = UxDraw.Snap(UxOvFromHud(r));
                UxDraw.Card(c, action, 1f);
                float h0 = UxDraw.Hair;
                // The accent rule is inset three hairlines from each side and two from the top,
                // and is two hairlines thick.
                UxDraw.Fill(new Rect(c.x + h0 * 3, c.y + h0 * 2, c.width - h0 * 6, h0 * 2), UxGhLegacy(accent));
            }
            finally { GUI.matrix = m0; }
        }

        /// <summary>
        /// Dungeon minimap: rooms, chests, monsters and the player, with the
        /// depths name and the warden and chest status below it.
        /// </summary>
        private void UxOvDepths(Player p)
        {
            bool mobile = TouchControls.Active;
            Rect r, board;
            Matrix4x4 m0;
            // Desktop places it on the minimap plate; touch builds keep it at
            // the right edge.
            if (!mobile && UxDhudOn)
            {
                // On desktop the map square is 230 px, inset 8 px into the plate.
                board = UxDhudMinimapPlate();
                r = new Rect(board.x + 8f, board.y + 8f, 230f, 230f);
            }
            else
            {
                float sz = 230f;
                r = MobileDepthsEdge23(new Rect(VW - sz - UxPauseSessionTitle, UxPauseSessionTitle + RegionHudMinimapOffset, sz, sz));
                // The board wraps the map by 8 px and extends 44 px below it for the name and
                // status rows.
                board = new Rect(r.x - 8f, r.y - 8f, r.width + 16f, r.height + 44f);
            }
            // The board's pixel rect is published before drawing.
            regionHudMinimapRectPixels = RegionHudPixels(board);
            m0 = UxOvPush();
            try
            {
            Rect board2 = UxDraw.Snap(UxOvFromHud(board));
            UxDraw.Panel(board2, mobile ? 1f : 1.25f);
            float titleScale = mobile ? 1.25f : 2f;
            int rows = mobile ? 13 : 14;
            float titleH = UxOvTitleH(titleScale);
            float rowBand = Mathf.Ceil(UxFont.LineHeight(rows, true));
            float band = titleH + 2f + rowBand;
            float m = mobile ? 6 : 8;
            // side is the largest square that fits the board minus margins and the text band,
            // never under 24. For example, a 300x340 board with m=8 and band=40 gives min(284,
            // 340-16-40-2=282) = 282.
            float side = Mathf.Max(24f, Mathf.Min(board2.width - m * 2f, board2.height - m * 2f - band - 2f));
            Rect inner = UxDraw.Snap(new Rect(Mathf.Round(board2.center.x - side / 2f), board2.y + m, side, side));
            UxDraw.Fill(inner, UxTokens.Navy900);
            // World x and z, relative to DungeonOrigin, are divided by a 92-unit span. z is
            // flipped because GUI y grows downward, so a point 46 units east and 46 north of the
            // origin lands at the centre. Positions outside 0..92 map outside inner.
            Vector3 o0 = WorldGen.DungeonOrigin;
            float span0 = 92f;
            Vector2 mp0(Vector3 wpos) => new Vector2(
                inner.x + (wpos.x - o0.x) / span0 * inner.width,
                inner.yMax - (wpos.z - o0.z) / span0 * inner.height);
            // Dot scale follows the map's size.
            float dS = side / 230f;
            foreach (Vector3 rm in WorldGen.DungeonRooms)
            {
                Vector2 at0 = mp0(rm);
                // Rooms are matched with Unity's Vector3 ==, which compares approximately.
                bool bossRoom0 = rm == WorldGen.DungeonBossRoom;
                bool startRoom0 = rm == WorldGen.DungeonStart;
                Color col0 = bossRoom0 ? UxGhLegacy(Art.Hex("ff6a5a"))
                    : startRoom0 ? UxGhLegacy(Art.Hex("8ff3ff")) : UxTokens.SteelHi;
                // Rooms use the colour chosen above (red for the boss room, cyan for the start,
                // SteelHi otherwise) in a square of at least 4 px.
                float s0 = Mathf.Max(4f, 14f * dS);
                UxDraw.Fill(new Rect(at0.x - s0 / 2f, at0.y - s0 / 2f, s0, s0), col0);
            }
            // One pass counts and draws the chests.
            int total = 0, open = 0;
            foreach (DepthsChest ch in DepthsChest.All)
            {
                // The implicit bool test also skips destroyed chests; chests outside the depths
                // are ignored.
                if (!ch || !ch.inDepths) continue;
                total++;
                // open counts chests not yet opened, so total - open is the number opened.
                if (!ch.Opened) open++;
                Vector2 at = mp0(ch.transform.position);
                float s = Mathf.Max(4f, 8f * dS), th = Mathf.Max(3f, 6f * dS);
                // Opened chests are drawn greyed.
                UxDraw.Fill(new Rect(at.x - s / 2f, at.y - th / 2f, s, th), UxTokens.Navy900);
                // Drawn over the dark fill and one hairline smaller, which leaves a dark border
                // around each chest.
                UxDraw.Fill(new Rect(at.x - s / 2f + UxDraw.Hair, at.y - th / 2f + UxDraw.Hair, s - UxDraw.Hair * 2f, th - UxDraw.Hair * 2f),
                    ch.Opened ? UxTokens.Disabled : UxTokens.Gold);
            }
            // monW sizes the player's marker, and monS sizes the enemies.
            float monW = Mathf.Max(4f, 8f * dS), monS = Mathf.Max(2f, 4f * dS);
            foreach (Enemy en in Enemy.Active)
            {
                if (!en || en.dead || !WorldGen.InDungeon(en.Pos)) continue;
                Vector2 at = mp0(en.Pos);
                // Only enemies are clipped to the map; rooms, chests and the player are not.
                if (!inner.Contains(at)) continue;  // off the map
                // Elites in their own colour.
                UxDraw.Fill(new Rect(at.x - monS / 2f, at.y - monS / 2f, monS, monS),
                    en.elite ? UxGhLegacy(Art.Hex("ffb02a")) : UxTokens.Danger);
            }
            Vector2 me = mp0(p.Pos);
            UxDraw.Fill(new Rect(me.x - monW / 2f, me.y - monW / 2f, monW, monW), UxTokens.Ivory);
            float h = UxDraw.Hair;
            UxDraw.Frame(new Rect(inner.x - h, inner.y - h, inner.width + h * 2f, inner.height + h * 2f), UxTokens.Steel, h);
            // The depths name sits 2 px under the map, and the status row sits under the title
            // band.
            float textY = inner.yMax + 2f;
            UxFont.Display(new Rect(board2.x + m, textY + UxFont.DisplayAccent(titleScale), board2.width - m * 2f, UxFont.DisplayHeight(titleScale)),
                WorldGen.DepthsName.ToUpperInvariant(), titleScale, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1f);
            Rect row = new Rect(board2.x + m, textY + titleH + 2f, board2.width - m * 2f, rowBand);
            // The chest count sits beside the warden status when the depths
            // have chests.
            string cs = total > 0 ? "CHESTS " + (total - open) + "/" + total : null;
            float csW = cs != null ? Mathf.Ceil(UxFont.Width(Loc.T(cs), rows, true)) + 2f : 0f;
            // The warden text gives up csW plus a 6 px gap to the chest count, and is centred when
            // there are no chests.
            UxFont.Text(new Rect(row.x, row.y, row.width - csW - (cs != null ? 6 : 0), row.height),
                WorldGen.WardenSlain ? "WARDEN SLAIN" : "FIND THE WARDEN", rows,
                WorldGen.WardenSlain ? UxTokens.Success : UxTokens.DangerHi,
                cs != null ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter, true, 13);
            if (cs != null)
                UxFont.Text(new Rect(row.xMax - csW, row.y, csW, row.height),
                    cs, rows, open > 0 ? UxTokens.Gold : UxTokens.Muted, TextAnchor.MiddleRight, true, 13);
            }
            finally { GUI.matrix = m0; }
        }

        /// <summary>
        /// Full region map: title bar with crest and levels, the minimap image,
        /// zone labels, the legend and the safe zone's name, with the party
        /// dots drawn on top.
        /// </summary>
void UxOvBigMap(Player p)
    {
        // The map is a square, 80% of the smaller view side, centred in HUD space. o is kept for
        // DrawMapDots.
        float side0 = Mathf.Min(VW, VH) * 0.8f;
        Rect o = new Rect(VW / 2f - side0 / 2f, VH / 2f - side0 / 2f, side0, side0);
        MapMeta meta = Regions.Meta(World.Map);
        Color rcol = UxGhLegacy(meta.color);
        bool mob = TouchControls.Active;
        Rect full = new Rect(0, 0, 1, 1);
        Matrix4x4 m0 = UxOvPush();
        try
        {
            float W = UxOvW;
            Rect img = UxDraw.Snap(UxOvFromHud(o));
            // The header height is the space above the image minus UxSdSep, clamped to 16..30 on
            // touch or 16..44 otherwise.
            float h0 = Mathf.Clamp(img.y - UxSdSep, 16f, mob ? 30f : 44f);
            // The plate extends 8 px past each side of the image, h0+6 above it and 8 below (y -
            // h0 - 6 plus height + h0 + 14).
            Rect plate0 = UxDraw.Snap(new Rect(img.x - 8f, img.y - h0 - 6f, img.width + 16f, img.height + h0 + 14f));
            UxDraw.Panel(plate0, mob ? 1f : 1.25f);
            float crestPx = Mathf.Min(h0 - 2f, mob ? 26f : 40f);
            float titleX = plate0.x + 10f;
            float headBase = plate0.y + 4f + h0 / 2f;
            // Textures are drawn only during Repaint, because IMGUI also runs this code for layout
            // and input events.
            if (Event.current.type == EventType.Repaint)
                RegionArtwork.DrawCrest(new Rect(titleX, headBase - crestPx / 2f, crestPx, crestPx), World.Map, Color.white, true);
            float mtScale = mob ? 1.25f : 2.5f;
            float mtXx = titleX + crestPx + 8f;
            int lvSize = mob ? 13 : 14;
            string close = mob ? null : Loc.T("M: close");
            float closeW = close != null ? Mathf.Ceil(UxFont.Width(close, 13, false)) + 2f : 0f;
            string lvLine = Loc.T(meta.levels);
            float rightX = plate0.xMax - 10f - (close != null ? closeW + UxSdSep : 0f);
            // The title is capped at 62% of the space between its start and the right limit, which
            // keeps room for the levels text.
            float mtW = Mathf.Min(UxFont.DisplayWidth(meta.title.ToUpperInvariant(), mtScale) + 2f, (rightX - mtXx) * 0.62f);
            UxFont.Display(new Rect(mtXx, headBase - UxFont.DisplayHeight(mtScale) / 2f, mtW, UxFont.DisplayHeight(mtScale)),
                meta.title.ToUpperInvariant(), mtScale, Color.Lerp(rcol, UxTokens.Ivory, 0.45f), TextAnchor.MiddleLeft, true, 1f);
            // The levels text starts 10 px after the title, and its width is clamped at zero so it
            // never goes negative.
            UxFont.Text(new Rect(mtXx + mtW + 10f, headBase - 9f, Mathf.Max(0f, rightX - (mtXx + mtW + 10f)), UxPauseSessionTitle),
                Loc.Raw(lvLine), lvSize, UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);
            if (close != null)
                UxFont.Text(new Rect(plate0.xMax - 10f - closeW, headBase - 9f, closeW, UxPauseSessionTitle),
                    Loc.Raw(close), 13, UxTokens.Muted, TextAnchor.MiddleRight, false, 13);
            // The implicit bool skips drawing when the minimap texture is missing or destroyed.
            if (WorldGen.Minimap && Event.current.type == EventType.Repaint)
                GUI.DrawTextureWithTexCoords(img, WorldGen.Minimap, full);
            float px = UxDraw.Hair;
            UxDraw.Frame(new Rect(img.x - px, img.y - px, img.width + px * 2, img.height + px * 2), UxTokens.Steel, px);
            int zLine = mob ? 13 : 15;
            foreach (Zone z in World.Zones)
            {
                Vector2 c = WorldGen.WorldToMap(z.center);
                // Map coordinates are taken as fractions of the image, with y flipped for GUI
                // space.
                Vector2 pos = new Vector2(img.x + c.x * img.width, img.y + (1f - c.y) * img.height);
                string lv = z.minLvl == z.maxLvl ? "Lv " + z.minLvl : "Lv " + z.minLvl + "-" + z.maxLvl;
                // For example, a zone topping out at 12 with the player at level 8 gives dd=4, so
                // it shows orange. A single-level zone is always cyan, whatever dd is.
                int dd = z.maxLvl - p.level;
                // Colour by how the zone's top level compares with the
                // player's: red and orange harder, green easier, grey trivial.
                Color lc = z.minLvl == z.maxLvl ? Art.Hex("8ff3ff")
                    : dd >= 5 ? Art.Hex("ff4a3a") : dd >= 3 ? Art.Hex("ffa04a")
                    : dd >= -3 ? Art.Hex("f0e8d8") : dd >= -5 ? Art.Hex("7ae08a") : Art.Hex("8a8a8a");
                // Names are fitted to 236 px inside a 240 px box, with the name just above the
                // centre point and the levels just below it.
                UxChatParts.Outlined(new Rect(pos.x - 120f, pos.y - 18f, 240f, 20f),
                    UxChatParts.Fit(Loc.T(z.name), 236f, zLine, true), zLine, UxTokens.Ivory, UxTokens.Navy900, TextAnchor.MiddleCenter, true);
                UxChatParts.Outlined(new Rect(pos.x - 120f, pos.y + 1f, 240f, 17f), Loc.T(lv), 13, UxGhLegacy(lc), UxTokens.Navy900, TextAnchor.MiddleCenter, true);
            }
            // The legend starts right of the image and may extend to the plate's bottom. W lets it
            // skip itself when it would run past the overlay.
            UxOvLegend(img.xMax + UxSdSep, img.y, plate0.yMax, W, rcol);
            // The safe zone's name.
            Vector2 s = WorldGen.WorldToMap(World.SafeCenter);
            Vector2 sp = new Vector2(img.x + s.x * img.width, img.y + (1f - s.y) * img.height);
            // The safe zone's name sits below its centre point, 14 px on touch and 24 px
            // otherwise.
            UxChatParts.Outlined(new Rect(sp.x - 120f, sp.y + (mob ? 14f : 24f), 240f, 20f),
                UxChatParts.Fit(Loc.T(World.SafeName), 236f, zLine, true), zLine, UxGhLegacy(Art.Hex("8ff3ff")), UxTokens.Navy900, TextAnchor.MiddleCenter, true);
        }
        finally { GUI.matrix = m0; }
        // Party dots are drawn after the matrix is restored, using the HUD-space square o and the
        // full texture rect.
        DrawMapDots(p, o, full);
    }

    /// <summary>
    /// Legend beside the map: a coloured mark and its meaning per row, in one
    /// or two columns; left out when it does not fit.
    /// </summary>
    void UxOvLegend(float x, float top, float bottom, float W, Color rc)
    {
        bool mob = TouchControls.Active;
        // Swatches line up by index with UxOvLegendNames. Entry 8 is clear because the region
        // colour replaces it.
        Color[] sw = {
            Color.white, Art.Hex("6aff8a"), Art.Hex("ff4a3a"), Art.Hex("6f9bff"),
            Art.Hex("ffd34a"), Art.Hex("ff9a2e"), Art.Hex("ff5a4a"), Art.Hex("e8b860"),
            Color.clear, Art.Hex("9a6aff"), Art.Hex("8ff3ff"), Art.Hex("ffd27a"),
            Art.Hex("c080ff"), Art.Hex("6affb0") };
        int n = UxOvLegendNames.Length;
        float row = 10f, headH = 24f, legendW = mob ? 150f : 210f, sw0 = mob ? 17f : 24f;
        float availH = bottom - top;
        int cols = 1;
        // If the list is too tall, rows are shrunk first, but not below UxDeskReadPx. For example,
        // 14 names in 300 px on desktop give floor((300-34)/14)=19, and 34+266=300 fits in one
        // column.
        if (headH + row + n * sw0 > availH)
        {
            sw0 = Mathf.Max(UxDeskReadPx, Mathf.Floor((availH - headH - row) / n));
            // If still too tall, the legend switches to two columns with fixed rows and narrower
            // columns.
            if (headH + row + n * sw0 > availH) { cols = 2; sw0 = mob ? 17f : 22f; legendW = mob ? 128f : 180f; }
        }
        // For example, 14 names in two columns gives 7 rows.
        int rowsHigh = Mathf.CeilToInt((float)n / (float)cols);
        float w = cols * legendW, lh = headH + row + rowsHigh * sw0;
        // The legend is left out when it would pass 8 px from the overlay's right edge or is still
        // too tall.
        if (x + w > W - 8f || lh > availH) return;
        Rect plate = UxDraw.Snap(new Rect(x, top, w, lh));
        UxDraw.Card(plate, false, mob ? 1f : 1.25f);
        UxFont.Display(new Rect(plate.x + row, plate.y + 6f + UxFont.DisplayAccent(1.5f), plate.width - row * 2f, UxFont.DisplayHeight(1.5f)),
            "LEGEND", 1.5f, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1f);
        for (int i = 0; i < n; i++)
        {
            // Items fill column-major: the first column top to bottom, then the second.
            int col = i / rowsHigh, rad = i % rowsHigh;
            float ix = plate.x + row + col * legendW, iy = plate.y + headH + rad * sw0;
            Color mark = i == 8 ? rc : UxGhLegacy(sw[i]);
            UxDraw.Fill(new Rect(ix, iy + sw0 / 2f - 5f, 10f, 10f), UxTokens.Navy900);
            // A 10 px dark square with an 8 px mark inset by 1 px gives each swatch an outline.
            UxDraw.Fill(new Rect(ix + 1f, iy + sw0 / 2f - 4f, 8f, 8f), mark);
            UxFont.Text(new Rect(ix + 16f, iy, legendW - row - UxPauseSessionTitle, sw0), UxOvLegendNames[i], 13, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
        }
    }

    /// <summary>
    /// Shadow Rift tracker: distance or wave progress, with a meter for the
    /// time left before it closes. Returns the height used in screen pixels.
    /// </summary>
    float UxOvRift(Rift cr, Player p, Rect at, bool touch)
    {
        float br = UxOvL;
        Matrix4x4 m0 = UxOvPushScreen();
        try
        {
            // at is in screen pixels; dividing by br moves it into the space set by
            // UxOvPushScreen. The return values convert back.
            Rect r = new Rect(at.x / br, at.y / br, at.width / br, at.height / br);
            // The alert applies only before the first wave, once fewer than 30 s remain.
            bool alert = cr.Wave == 0 && cr.ClosesIn < 30f;
            // A sine mapped to 0..1 that animates the wave segments.
            float pulse = (Mathf.Sin(Time.unscaledTime * 5f) + 1f) * 0.5f;
            if (touch)
            {
                // The touch layout reserves its tracker area and reports at.height unchanged.
                UxOvTrackerReserve(at);
                Rect card1 = UxDraw.Snap(r);
                UxDraw.Card(card1, false, 1f);
                float pad1 = 8f, beadH1 = 17f, meterH1 = 4f;
                // The label row (17), a 3 px gap and the 4 px meter are centred together in the
                // card.
                float rowTop1 = Mathf.Round(card1.y + (card1.height - (beadH1 + 3f + meterH1)) / 2f);
                Vector2 gz1 = UxDraw.PixelsSize("gem", 1f);
                UxDraw.Pixels(card1.x + pad1, rowTop1 + beadH1 / 2f - gz1.y / 2f, "gem", 1f);
                float label1 = card1.x + pad1 + gz1.x + 6f;
                float kwW = UxFont.DisplayWidth("RIFT", 1.5f) + 2f;
                string t12 = Loc.Raw(RiftRow22(cr, p));
                // The time text is capped to the space left after the keyword and never goes below
                // zero.
                float timeW = Mathf.Max(0f, Mathf.Min(Mathf.Ceil(UxFont.Width(t12, 13, true)) + 2f, card1.xMax - pad1 - label1 - kwW - 8f));
                UxFont.Display(new Rect(label1, rowTop1 + beadH1 / 2f - UxFont.DisplayHeight(1.5f) / 2f, kwW, UxFont.DisplayHeight(1.5f)), "RIFT", 1.5f, UxTokens.Violet300, TextAnchor.MiddleLeft, true, 1.25f);
                UxFont.Text(new Rect(card1.xMax - pad1 - timeW, rowTop1, timeW, beadH1), t12, 13, alert ? UxTokens.DangerHi : UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
                Rect bar1 = new Rect(card1.x + pad1, rowTop1 + beadH1 + 3f, card1.width - pad1 * 2, meterH1);
                // Before waves, the meter shows ClosesIn out of 210 s, so 105 s shows half. Once
                // waves start, three segments fill by wave number.
                if (cr.Wave == 0)
                    UxOverlayParts.Meter(bar1, Mathf.Clamp01(cr.ClosesIn / 210f), UxTokens.Violet500, UxTokens.Violet300, -1f, UxTokens.Violet500, UxTokens.Steel);
                else
                    UxOverlayParts.Segments(bar1, 3, cr.Wave, UxTokens.Violet500, UxTokens.Violet300, pulse);
                return at.height;
            }
            // bH is the display text scale, not a height.
            float pad = 10, bH = 2, meterH = UxPauseSessionTitle, barH = 6f;
            float titleBand = UxOvTitleH(bH);
            // The card height is built from padding, the title band, the body line and the meter
            // bar.
            Rect card2 = UxDraw.Snap(new Rect(r.x, r.y, r.width, pad + titleBand + 4f + meterH + 6f + barH + pad));
            UxDraw.Card(card2, false, 1.25f);
            Vector2 gz2 = UxDraw.PixelsSize("gem", 1.25f);
            float titleTop = card2.y + pad;
            UxDraw.Pixels(card2.x + pad, titleTop + UxFont.DisplayAccent(bH) + UxFont.DisplayHeight(bH) / 2f - gz2.y / 2f, "gem", 1.25f);
            float label2 = card2.x + pad + gz2.x + 8f;
            // The countdown shows only before waves, as a ceiling of a non-negative time; for
            // example, 12.3 s shows "13s".
            string alertTime2 = cr.Wave == 0 ? Mathf.CeilToInt(Mathf.Max(0f, cr.ClosesIn)) + "s" : null;
            float timeW2 = alertTime2 != null ? Mathf.Ceil(UxFont.Width(alertTime2, 15, true)) + 2f : 0f;
            if (alertTime2 != null) UxFont.Text(new Rect(card2.xMax - pad - timeW2, titleTop, timeW2, titleBand), Loc.Raw(alertTime2), 15, alert ? UxTokens.DangerHi : UxTokens.Ivory, TextAnchor.MiddleRight, true, 13);
            UxFont.Display(new Rect(label2, titleTop + UxFont.DisplayAccent(bH), card2.xMax - pad - timeW2 - 8f - label2, UxFont.DisplayHeight(bH)), "SHADOW RIFT", bH, UxTokens.Violet300, TextAnchor.MiddleLeft, true, 1.5f);
            float dist = (cr.transform.position - p.Pos).magnitude;
            // Beyond 17 m it shows the rounded distance, and closer in it prompts the player to
            // approach. During waves it shows the wave out of 3 and the enemies left.
            string line2 = cr.Wave == 0
                ? (dist > 17f ? Mathf.RoundToInt(dist) + " " + Loc.T("m away") : "step closer to open it")
                : ("Wave " + cr.Wave + "/3  ·  " + cr.Alive + " left");
            float bodyTop2 = titleTop + titleBand + 4f;
            UxFont.Text(new Rect(card2.x + pad, bodyTop2, card2.width - pad * 2f, meterH), SafeText(Loc.T(line2)), 14, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
            Rect bar2 = new Rect(card2.x + pad, bodyTop2 + meterH + 6f, card2.width - pad * 2f, barH);
            if (cr.Wave == 0)
                UxOverlayParts.Meter(bar2, Mathf.Clamp01(cr.ClosesIn / 210f), UxTokens.Violet500, UxTokens.Violet300, -1f, UxTokens.Violet500, UxTokens.Steel);
            else
                UxOverlayParts.Segments(bar2, 3, cr.Wave, UxTokens.Violet500, UxTokens.Violet300, pulse);
            // The height is converted back to screen pixels for the caller.
            return card2.height * br;
        }
        finally { GUI.matrix = m0; }
    }
}
}
