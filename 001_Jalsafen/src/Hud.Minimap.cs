/*
 * Draws the HUD's map views with immediate-mode GUI rectangles, text and textures: a corner
 * minimap, a dungeon plan for when the player is inside the Depths, and a full-screen map.
 * DrawMinimap picks a view each frame: the Depths plan takes priority, then the UxDhudOn variant,
 * then the zoomed overworld window. The zoomed window and the full map both call DrawMapDots, each
 * passing the texture coordinates it drew. DrawMapDots uses those coordinates to project world
 * positions onto the same pixels. Both minimap variants record their panel area in
 * regionHudMinimapRectPixels; the full map leaves it untouched.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws the Depths plan scaled to fit a 230-pixel square, with markers for rooms, chests,
        /// the player and live enemies, and a status caption below. World positions are placed
        /// through the local toMap projection, not through WorldGen.WorldToMap.
        /// </summary>
        void DrawDepthsMap(Player p)
        {
            // Hands off to UxOvDepths only when UxOvOn is set and no annex exists; otherwise the
            // plan below is drawn.
            if (UxOvOn && !WorldGen.HasDepthsAnnex) { UxOvDepths(p); return; }
            float S = 230f;
            Rect raw = new Rect(VW - S - 18f, 18f + RegionHudMinimapOffset, S, S);
            Rect r = MobileDepthsEdge23(raw);
            // The panel extends 36 pixels further below the map than above it, which leaves room
            // for the three caption lines drawn at yMax + 6, + 24 and + 42.
            regionHudMinimapRectPixels = RegionHudPixels(new Rect(r.x - 8, r.y - 8, r.width + 16, r.height + 44));
            Panel(new Rect(r.x - 8, r.y - 8, r.width + 16, r.height + 44), 0.82f);
            Rect(r, new Color(0.03f, 0.025f, 0.05f, 1f));
            Texture2D map = WorldGen.DepthsAnnexMinimap;
            float span = WorldGen.DungeonCellCount24;
            Rect planRect = r;
            if (map)
            {
                // Keeps the texture's aspect ratio at full width. For example, a 230-wide rect and
                // a 64×32 map give a 115-pixel-tall plan, centred vertically in the square.
                float wpx = r.width * map.height / map.width;
                planRect = new Rect(r.x, r.center.y - wpx * 0.5f, r.width, wpx);
                GUI.DrawTexture(planRect, map);
            }
            Vector3 origin = WorldGen.DungeonOrigin;
            float spanX = span * WorldGen.DungeonCellSize24;
            // With a texture, the vertical span comes from its pixel height in cells, so x and z
            // scale to match the drawn plan; without one the plan is square.
            float spanZ = map ? map.height * WorldGen.DungeonCellSize24 : spanX;
            // Maps a world position to GUI pixels: x grows rightward from origin.x, and z is
            // flipped to grow upward from planRect.yMax, because GUI y runs downward.
            System.Func<Vector3, Vector2> toMap = w =>
                new Vector2(planRect.x + (w.x - origin.x) / spanX * planRect.width,
                            planRect.yMax - (w.z - origin.z) / spanZ * planRect.height);
            foreach (Vector3 room in WorldGen.DungeonRooms)
            {
                Vector2 m = toMap(room);
                bool boss = room == WorldGen.DungeonBossRoom, start = room == WorldGen.DungeonStart;
                Color col = boss ? Art.Hex("ff6a5a") : start ? Art.Hex("8ff3ff") : Art.Hex("6a6280");
                // When a texture is drawn, ordinary rooms shrink to 5-pixel dots so the plan shows
                // through; the boss and start rooms stay at 14. Without a texture, every room is a
                // 14-pixel block.
                float dot = map && !boss && !start ? 5f : 14f;
                Rect(new Rect(m.x - dot * 0.5f, m.y - dot * 0.5f, dot, dot), col);
            }
            int got = 0, total = 0;
            foreach (DepthsChest ch in DepthsChest.All)
            {
                if (!ch || !ch.inDepths) continue;
                total++; Vector2 m = toMap(ch.transform.position);
                // got counts unopened chests, so total - got in the caption is the number opened,
                // and the gold caption colour appears while any remain closed.
                if (!ch.Opened) got++;
                Rect(new Rect(m.x - 4, m.y - 3, 8, 6), Color.black);
                // Opened chests are dull; a warden vault stays purple until the Warden is slain;
                // all other unopened chests are gold.
                Rect(new Rect(m.x - 3, m.y - 2, 6, 4), ch.Opened ? Art.Hex("5a5040") : ch.wardenVault && !WorldGen.WardenSlain ? Art.Hex("c88aff") : Art.Hex("ffd27a"));
            }
            Vector2 pt = toMap(p.Pos);
            Rect(new Rect(pt.x - 4, pt.y - 4, 8, 8), Color.white);
            foreach (Enemy e in Enemy.Active)
            {
                if (!e || e.dead || !WorldGen.InDungeon(e.Pos)) continue;
                Vector2 m = toMap(e.Pos);
                if (!r.Contains(m)) continue;
                Rect(new Rect(m.x - 2, m.y - 2, 4, 4), e.elite ? Art.Hex("ffb02a") : Art.Hex("d23a3a"));
            }
            PixelFont.Draw(r.center.x, r.yMax + 6, WorldGen.DepthsName.ToUpperInvariant(), 2, Art.Hex("ffe8c0"), true);
            PixelFont.Draw(r.center.x, r.yMax + 24, WorldGen.WardenSlain ? "WARDEN SLAIN" : "FIND THE WARDEN", 2, WorldGen.WardenSlain ? Art.Hex("8affc0") : Art.Hex("ff9a7a"), true);
            if (total > 0)
                PixelFont.Draw(r.center.x, r.yMax + 42, "CHESTS " + (total - got) + "/" + total, 2, got > 0 ? Art.Hex("ffd27a") : Art.Hex("8a8070"), true);
        }

        /// <summary>
        /// Entry point for the corner map each frame; the dungeon check comes first so the Depths
        /// plan wins over the dense variant.
        /// </summary>
        void DrawMinimap(Player p)
        {
            if (WorldGen.InDungeon(p.Pos)) { DrawDepthsMap(p); return; }
            if (UxDhudOn) { UxDhudMinimap(p); return; }       // Dense HUD tier
            float S = 230f;
            Rect raw = new Rect(VW - S - 18f, 18f + RegionHudMinimapOffset, S, S);
            // The second rect passed here is the bounds of the whole decorated widget, including
            // the compass tab above and the caption lines below.
            Rect r = MobileHudEdge23(raw, new Rect(raw.x - 8, raw.y - 13, raw.width + 20, raw.height + 60), true);
            MapMeta meta = Regions.Meta(World.Map);
            Color rc = meta.color;

            var panel = new Rect(r.x - 8, r.y - 8, r.width + 16, r.height + 50);
            regionHudMinimapRectPixels = RegionHudPixels(panel);
            // Drop shadow, body, highlight line and region-tinted border are drawn in that order,
            // so each later layer paints over the earlier ones.
            Rect(new Rect(panel.x + 4, panel.y + 5, panel.width, panel.height), new Color(0, 0, 0, 0.45f));
            Rect(panel, new Color(0.035f, 0.03f, 0.06f, 0.94f));
            Rect(new Rect(panel.x + 2, panel.y + 2, panel.width - 4, 1), new Color(1, 1, 1, 0.06f));
            Frame(panel, new Color(rc.r * 0.45f, rc.g * 0.45f, rc.b * 0.45f, 1f), 2f);

            // Zoomed detail: localPx tiles of the map around the player. The
            // zoom window tracks the SAME extent the full map was baked at, so
            // the two views always agree about where a tile sits.
            float localPx = 90f;
            float extent = WorldGen.MapExtent;
            Vector2 pm = WorldGen.WorldToMap(p.Pos);
            // sizeUv is the share of the texture's 0..1 coordinate range shown in the window. With
            // extent 450, 90 / 900 = 0.1, so a tenth of the map's width is shown, centred on the
            // player's map point pm.
            float sizeUv = localPx / (2f * extent);
            Rect src = new Rect(pm.x - sizeUv * 0.5f, pm.y - sizeUv * 0.5f, sizeUv, sizeUv);
            // The window is not clamped, so near the map edge src reaches past 0..1 and shows
            // whatever the texture's wrap mode samples there.
            if (WorldGen.Minimap) GUI.DrawTextureWithTexCoords(r, WorldGen.Minimap, src);

            // Layered dark inner frame
            for (int k = 0; k < 4; k++)
                Frame(new Rect(r.x + k * 2, r.y + k * 2, r.width - k * 4, r.height - k * 4), new Color(0, 0, 0, 0.22f - k * 0.05f), 2f);

            // src is passed on so the dots land on the exact texels drawn above.
            DrawMapDots(p, r, src);

            // Region-tinted inner frame around the map
            Frame(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), new Color(rc.r, rc.g, rc.b, 0.75f), 1f);

            // Corner brackets (themed)
            foreach (Vector2 co in new[] { new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax) })
            {
                // dirx and diry are +1 for left and top corners and -1 for right and bottom. They
                // shift each 16×4 and 4×16 bar so the L-shaped bracket runs inward from its corner
                // and overhangs it by 2 pixels.
                float dirx = co.x < r.center.x ? 1 : -1, diry = co.y < r.center.y ? 1 : -1;
                Rect(new Rect(co.x - (dirx < 0 ? 14 : 2), co.y - (diry < 0 ? 4 : 2), 16, 4), rc);
                Rect(new Rect(co.x - (dirx < 0 ? 4 : 2), co.y - (diry < 0 ? 14 : 2), 4, 16), rc);
            }

            Rect compass = new Rect(r.center.x - 9, r.y - 13, 18, 16);
            Rect(compass, new Color(0.035f, 0.03f, 0.06f, 1f));
            Frame(compass, rc);
            PixelFont.Draw(compass.center.x, compass.y + 4f, "N", 1.6f, Color.white, true);

            // Zone label + clock below
            string zn = World.ZoneName(p.Pos).ToUpperInvariant();
            // Scales the zone name to fit the map width, capped at 2. A label 150 pixels wide at
            // scale 1 on a 230-pixel map gets 222 / 150 ≈ 1.48. Max(1, …) guards against dividing
            // by zero on an empty name.
            float zs = Mathf.Min(2f, (r.width - 8) / Mathf.Max(1f, PixelFont.Width(zn, 1f)));
            PixelFont.Draw(r.center.x, r.yMax + 8, zn, zs, Color.Lerp(rc, Color.white, 0.55f), true);
            int tot = 0, open = 0;
            foreach (DepthsChest ch in DepthsChest.All)
            {
                // Counts only overworld chests, leaving out Depths, royal and Reward chests; the
                // chest line appears only when at least one such chest exists.
                if (!ch || ch.inDepths || ch.royal || ch.Reward) continue;
                tot++; if (ch.Opened) open++;
            }
            if (tot > 0)
            {
                // Compact clock line with the chest counter on the right.
                string left = "";
                if (DayNight.I)
                {
                    int hh = Mathf.FloorToInt(DayNight.I.hour);
                    // Splits the fractional hour: 13.75 gives hh 13 and mm 45, shown as "13:45"
                    // after the day number.
                    int mm = Mathf.FloorToInt((DayNight.I.hour - hh) * 60f);
                    left = "D" + DayNight.I.day + " " + hh.ToString("00") + ":" + mm.ToString("00");
                }
                string right = "CHESTS " + open + "/" + tot;
                // Both halves share one scale, at most 1.6, sized so the clock text, a two-space
                // gap and the counter fit the map width together.
                float s = Mathf.Min(1.6f, (r.width - 12) / Mathf.Max(1f, PixelFont.Width(left + "  " + right, 1f)));
                // In Elysium, the dial from HudEly replaces the clock text on the left half, 7 × s
                // tall to match the line's scale.
                if (World.Map == MapId.Elysium) HudEly.DrawDial(new Rect(r.x + 2, r.yMax + 26, r.width * 0.5f, 7 * s));
                else if (left.Length > 0) PixelFont.Draw(r.x + 2, r.yMax + 26, left, s, Art.Hex("a8b0c8"));
                // Right-aligned: the counter ends 2 pixels inside the map's right edge. It turns
                // dull once every counted chest is open.
                PixelFont.Draw(r.xMax - 2 - PixelFont.Width(right, s), r.yMax + 26, right, s, open < tot ? Art.Hex("e8b860") : Art.Hex("8a8070"));
            }
            else if (World.Map == MapId.Elysium) HudEly.DrawDial(new Rect(r.x + 2, r.yMax + 26, r.width - 4, 12.6f));
            else if (DayNight.I) PixelFont.Draw(r.center.x, r.yMax + 26, DayNight.I.ClockText, 1.8f, Art.Hex("a8b0c8"), true);
        }

        /// <summary>
        /// Projects every marker into rect r through toMini, which inverts the src sub-rectangle.
        /// Markers outside r are skipped or pinned to an edge pointer, depending on the kind. Later
        /// draws paint over earlier ones, so the player pip, drawn last, is never hidden.
        /// </summary>
        void DrawMapDots(Player p, Rect r, Rect src)
        {
            System.Func<Vector3, Vector2> toMini = (w) =>
            {
                Vector2 m = WorldGen.WorldToMap(w);
                // A map point at src's centre lands on r's centre. v is flipped because texture
                // coordinates grow upward while GUI y grows downward.
                return new Vector2(r.x + (m.x - src.x) / src.width * r.width, r.y + (1f - (m.y - src.y) / src.height) * r.height);
            };
            foreach (var u in Unit.All)
            {
                if (u == p || u.dead) continue;
                if (u is TrainingDummy) continue;             // not real monsters
                Vector2 m = toMini(u.Pos);
                if (!r.Contains(m))
                {
                    // Off the zoom window, but a rare's gold still reads at the edge as a pointer.
                    if (u.rare)
                    {
                        Vector2 cc = r.center;
                        // Edge pointers sit on a circle of radius width / 2 - 7 around the centre,
                        // 108 pixels for a 230-pixel map, so they stay inside the square even
                        // along diagonals.
                        Vector2 dd = (m - cc).normalized * (r.width / 2f - 7f);
                        Vector2 e = cc + dd;
                        Rect(new Rect(e.x - 5, e.y - 5, 10, 10), Art.Hex("ffd34a"));
                    }
                    continue;
                }
                Color c = u.isBoss ? Art.Hex("c080ff") : u.rare ? Art.Hex("ffd34a") : u.elite ? Art.Hex("6f9bff") : Art.Hex("ff4a3a");
                // The sizes are 9 for bosses, 10 for rares, 6 for elites and 4 otherwise. Rares
                // also get a black backing 2 pixels wider on each side.
                float size = u.isBoss ? 9 : u.rare ? 10 : u.elite ? 6 : 4;
                if (u.rare) Rect(new Rect(m.x - size / 2 - 2, m.y - size / 2 - 2, size + 4, size + 4), Color.black);
                Rect(new Rect(m.x - size / 2, m.y - size / 2, size, size), c);
            }
            // Your own dropped gear — a red diamond with a ring that throbs
            // outward and fades, on unscaled UI time.
            foreach (var ld in LootDrop.All)
            {
                // Marks only drops whose item is in the player's lastLost collection; other loot
                // is handled by the rarity loop further down.
                if (!ld || ld.item == null || !p.lastLost.Contains(ld.item)) continue;
                Vector2 m = toMini(ld.transform.position);
                // Repeat(time × 2, 1) cycles twice a second, and flooring to quarters steps t
                // through 0, 0.25, 0.5 and 0.75. The ring size goes 4, 5.75, 7.5, 9.25 as alpha
                // falls 1, 0.75, 0.5, 0.25. Unscaled time keeps the pulse running while game time
                // is paused or slowed.
                float t = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 2f, 1f) * 4f) / 4f; // 4-frame age
                if (r.Contains(m))
                {
                    float s = 4f + t * 7f;                    // grows, then blinks out
                    Frame(new Rect(m.x - s, m.y - s, s * 2, s * 2), new Color(1f, 0.35f, 0.30f, 1f - t), 2f);
                    Rect(new Rect(m.x - 4, m.y - 4, 8, 8), Color.black);
                    Rect(new Rect(m.x - 3, m.y - 3, 6, 6), Art.Hex("ff5a4a"));
                }
                else
                {
                    // Off the zoom window: an edge marker pointing the way, same as a rare's.
                    Vector2 c = r.center; Vector2 d = (m - c).normalized;
                    Vector2 e = c + d * (r.width / 2f - 7f);
                    Rect(new Rect(e.x - 4, e.y - 4, 8, 8), Art.Hex("ff5a4a"));
                }
            }
            // ELYSIUM: your Shade — a throbbing gold diamond at its place,
            // drawn the way 'Your lost gear' is.
            if (World.Map == MapId.Elysium && p.ElyShadeOn)
            {
                // The Shade marker is drawn only in Elysium while ElyShadeOn is set; it uses the
                // same four-step ring and edge pointer as lost gear, in gold.
                Vector2 m = toMini(p.ElyShadePos);
                float t = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 2f, 1f) * 4f) / 4f;
                if (r.Contains(m))
                {
                    float s = 4f + t * 7f;
                    Frame(new Rect(m.x - s, m.y - s, s * 2, s * 2), new Color(1f, 0.82f, 0.48f, 1f - t), 2f);
                    Rect(new Rect(m.x - 4, m.y - 4, 8, 8), Color.black);
                    Rect(new Rect(m.x - 3, m.y - 3, 6, 6), Art.Hex("ffd27a"));
                }
                else
                {
                    Vector2 c = r.center; Vector2 d = (m - c).normalized;
                    Vector2 e = c + d * (r.width / 2f - 7f);
                    Rect(new Rect(e.x - 4, e.y - 4, 8, 8), Art.Hex("ffd27a"));
                }
            }
            foreach (var ld in LootDrop.All)
            {
                // Only Rare and higher loot is drawn, in the item's own colour. Drops outside the
                // window get no edge pointer.
                if (ld.item == null || ld.item.rarity < Rarity.Rare) continue;
                Vector2 m = toMini(ld.transform.position);
                if (!r.Contains(m)) continue;
                // Legendaries throb outward like a beacon; rares sit true.
                if (ld.item.rarity >= Rarity.Legendary)
                {
                    // Legendary and higher loot throbs at 1.5 cycles per second, with a ring
                    // growing 4 to 10 pixels as it fades.
                    float ph = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 1.5f, 1f) * 4f) / 4f;
                    float s = 4f + ph * 8f;
                    Color c = ld.item.Color; c.a = 1f - ph;
                    Frame(new Rect(m.x - s, m.y - s, s * 2, s * 2), c, 2f);
                    Rect(new Rect(m.x - 4, m.y - 4, 8, 8), Color.black);
                    Rect(new Rect(m.x - 3, m.y - 3, 6, 6), ld.item.Color);
                }
                else
                    Rect(new Rect(m.x - 3, m.y - 3, 6, 6), ld.item.Color);
            }
            Vector2 ws = toMini(World.Waystone);
            // The waystone is drawn only when inside the window; it has no edge pointer.
            if (r.Contains(ws)) { Rect(new Rect(ws.x - 4, ws.y - 4, 8, 8), Color.black); Rect(new Rect(ws.x - 3, ws.y - 3, 6, 6), Art.Hex("8ff3ff")); }
            if (Rift.Current)
            {
                Vector2 m = toMini(Rift.Current.transform.position);
                // A smooth sine, not stepped frames, so the rift square breathes between 5 and 11
                // pixels, three times a second in radians.
                float pulse = 8f + Mathf.Sin(Time.unscaledTime * 6f) * 3f;
                if (r.Contains(m)) Rect(new Rect(m.x - pulse / 2, m.y - pulse / 2, pulse, pulse), Art.Hex("c080ff"));
                else { Vector2 c = r.center; Vector2 d = (m - c).normalized; Vector2 e = c + d * (r.width / 2f - 6f); Rect(new Rect(e.x - 5, e.y - 5, 10, 10), Art.Hex("c080ff")); }
            }
            // A region's landmark — one shimmering cross until it has been seen.
            if (WorldGen.Landmark.x < 9000f)
            {
                Vector2 lm = toMini(WorldGen.Landmark);
                // Bit 0 of the current map's renownFlags entry marks the landmark as seen. Once
                // seen, the cross stops pulsing, dims to 70% colour and loses its edge pointer.
                bool seen = (p.renownFlags[(int)World.Map] & 1) != 0;
                Color rc = Regions.Meta(World.Map).color;
                if (r.Contains(lm))
                {
                    float ph = seen ? 0f : Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 1.1f, 1f) * 4f) / 4f;
                    if (!seen) { float s = 6f + ph * 8f; Frame(new Rect(lm.x - s, lm.y - s, s * 2, s * 2), new Color(rc.r, rc.g, rc.b, 1f - ph), 1f); }
                    Rect(new Rect(lm.x - 1, lm.y - 6, 2, 12), Color.black);
                    Rect(new Rect(lm.x - 6, lm.y - 1, 12, 2), Color.black);
                    Rect(new Rect(lm.x - 2, lm.y - 4, 4, 8), seen ? rc * 0.7f : rc);
                    Rect(new Rect(lm.x - 4, lm.y - 2, 8, 4), seen ? rc * 0.7f : rc);
                }
                else if (!seen)
                {
                    Vector2 c = r.center; Vector2 d = (lm - c).normalized;
                    Vector2 e = c + d * (r.width / 2f - 6f);
                    Rect(new Rect(e.x - 3, e.y - 3, 6, 6), rc);
                }
            }
            foreach (var sh in Shrine.All)
            {
                // Shrines are skipped until Ready, matching the legend's "Shrine (ready)" row.
                if (!sh || !sh.Ready) continue;
                Vector2 m = toMini(sh.transform.position);
                if (!r.Contains(m)) continue;
                Color c = Shrine.Col(sh.kind);
                Rect(new Rect(m.x - 3, m.y - 6, 6, 12), Color.black);
                Rect(new Rect(m.x - 2, m.y - 5, 4, 10), c);
                Rect(new Rect(m.x - 1, m.y - 4, 2, 2), Color.white);
            }
            foreach (var ch in DepthsChest.All)
            {
                // Only overworld chests already Found appear. Unopened ones keep a dark lock pip,
                // and opened ones turn dull.
                if (!ch || ch.inDepths || !ch.Found) continue;
                Vector2 m = toMini(ch.transform.position);
                if (!r.Contains(m)) continue;
                Rect(new Rect(m.x - 5, m.y - 4, 10, 8), Color.black);
                Rect(new Rect(m.x - 4, m.y - 3, 8, 6), ch.Opened ? Art.Hex("5a5040") : Art.Hex("e8b860"));
                if (!ch.Opened) Rect(new Rect(m.x - 1, m.y - 1, 2, 2), Art.Hex("6a4a20"));
            }
            // Orrin's curio man — warm gold.
            if (Curio.I)
            {
                Vector2 m = toMini(Curio.I.transform.position);
                if (r.Contains(m))
                {
                    Rect(new Rect(m.x - 4, m.y - 4, 8, 8), Color.black);
                    Rect(new Rect(m.x - 3, m.y - 3, 6, 6), Art.Hex("ffd27a"));
                    Rect(new Rect(m.x - 1, m.y - 2, 2, 4), Art.Hex("8a5a10"));
                }
            }
            // The Warden's gateway — purple.
            if (WorldGen.DungeonGate.x < 9000f)
            {
                Vector2 gate = toMini(WorldGen.DungeonGate);
                if (r.Contains(gate))
                {
                    Rect(new Rect(gate.x - 5, gate.y - 6, 10, 12), Color.black);
                    Rect(new Rect(gate.x - 4, gate.y - 5, 8, 10), Art.Hex("9a6aff"));
                    Rect(new Rect(gate.x - 2, gate.y - 1, 4, 6), Art.Hex("1a1030")); // the arch
                }
            }
            foreach (var kv in Net.Remotes)
            {
                // Entries with a missing value are skipped. Dead remote players stay on the map in
                // grey, and are pinned to the edge like the living.
                if (!kv.Value) continue;
                Vector2 m = toMini(kv.Value.transform.position);
                Color c = kv.Value.dead ? Art.Hex("6a7a6a") : Art.Hex("6aff8a");
                if (r.Contains(m))
                {
                    Rect(new Rect(m.x - 4, m.y - 4, 8, 8), Color.black);
                    Rect(new Rect(m.x - 3, m.y - 3, 6, 6), c);
                }
                else
                {
                    Vector2 cc = r.center; Vector2 dd = (m - cc).normalized;
                    Vector2 e = cc + dd * (r.width / 2f - 6f);
                    Rect(new Rect(e.x - 3, e.y - 3, 6, 6), c);
                }
            }
            // Echo Thieves wear a throbbing cyan mark, with an edge marker when
            // they are outside the zoom window.
            foreach (var th in Enemy.EchoThieves)
            {
                if (!th || th.dead) continue;
                Vector2 m = toMini(th.Pos);
                // Echo Thieves pulse at 1.2 cycles per second with a cyan ring 5 to 14 pixels
                // wide, and keep a 10-pixel pointer when outside the window.
                float ph = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 1.2f, 1f) * 4f) / 4f;
                if (r.Contains(m))
                {
                    float s = 5f + ph * 9f; Color c = new Color(0.4f, 0.95f, 1f, 1f - ph);
                    Frame(new Rect(m.x - s, m.y - s, s * 2, s * 2), c, 2f);
                    Rect(new Rect(m.x - 4, m.y - 4, 8, 8), Art.Hex("6ae8ff"));
                }
                else
                {
                    Vector2 cc = r.center; Vector2 dd = (m - cc).normalized;
                    Vector2 e = cc + dd * (r.width / 2f - 6f);
                    Rect(new Rect(e.x - 5, e.y - 5, 10, 10), Art.Hex("6ae8ff"));
                }
            }
            Vector2 pp = toMini(p.Pos);
            Rect(new Rect(pp.x - 4, pp.y - 4, 8, 8), Color.black);
            Rect(new Rect(pp.x - 3, pp.y - 3, 6, 6), Color.white);
            // A small pip 4 world units ahead of the player's facing shows heading next to the
            // player marker.
            Vector2 fd = toMini(p.Pos + p.transform.forward * 4f);
            Rect(new Rect(fd.x - 2, fd.y - 2, 4, 4), Art.Hex("b6ffb0"));
        }

        /// <summary>
        /// Full-screen map: the whole texture in a square 80% of the smaller viewport side, with
        /// zone labels, a legend and the same dot layer as the minimap. On a 1280×720 view, S is
        /// 576.
        /// </summary>
        void DrawBigMap(Player p)
        {
            if (UxOvOn) { UxOvBigMap(p); return; }
            float S = Mathf.Min(VW, VH) * 0.8f;
            Rect r = new Rect(VW / 2f - S / 2, VH / 2f - S / 2, S, S);
            MapMeta meta = Regions.Meta(World.Map);
            Color rc = meta.color;

            // The panel reaches 56 pixels above the map to hold the sigil, title, level line and
            // close hint.
            var panel = new Rect(r.x - 12f, r.y - 56f, r.width + 24f, r.height + 68f);
            Rect(new Rect(panel.x + 4, panel.y + 5, panel.width, panel.height), new Color(0, 0, 0, 0.45f));
            Panel(panel, 0.96f);
            Frame(panel, new Color(rc.r * 0.5f, rc.g * 0.5f, rc.b * 0.5f, 1f), 2f);

            DrawSigil(World.Map, r.x + 22f, r.y - 28f, 4.6f, 1f);
            FancyText(r.x + 52f, r.y - 46f, meta.title.ToUpperInvariant(), 2.6f, rc, false);
            Text(new Rect(r.x + 52f, r.y - 23f, r.width - 110f, 18f), meta.levels, 13, Art.Hex("b9c9d2"));
            Text(new Rect(r.x, r.y - 42f, r.width, 24), "M: close", 13, Art.Hex("8a8070"), a: UnityEngine.TextAnchor.UpperRight);
            // The whole-texture rect; passing it to DrawMapDots makes toMini map 0..1 straight
            // across r, so nothing off-window is cropped apart from pointers.
            Rect src = new Rect(0, 0, 1, 1);
            if (WorldGen.Minimap) GUI.DrawTextureWithTexCoords(r, WorldGen.Minimap, src);
            Frame(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), new Color(rc.r, rc.g, rc.b, 0.6f), 1f);
            foreach (var z in World.Zones)
            {
                Vector2 zc = WorldGen.WorldToMap(z.center);
                // Same projection as toMini with src at 0..1: u across the width, and v flipped
                // from the bottom.
                Vector2 lp = new Vector2(r.x + zc.x * r.width, r.y + (1f - zc.y) * r.height);
                string rng = z.minLvl == z.maxLvl ? $"Lv {z.minLvl}" : $"Lv {z.minLvl}-{z.maxLvl}";
                int d = z.maxLvl - p.level;
                // Relative difficulty: cyan fixed level / red / orange / cream / green / grey
                Color rgb = z.minLvl == z.maxLvl ? Art.Hex("8ff3ff") : d >= 5 ? Art.Hex("ff4a3a") : d >= 3 ? Art.Hex("ffa04a") : d >= -3 ? Art.Hex("f0e8d8") : d >= -5 ? Art.Hex("7ae08a") : Art.Hex("8a8a8a");
                Text(new Rect(lp.x - 120, lp.y - 12, 240, 20), z.name, 15, Color.white, a: UnityEngine.TextAnchor.MiddleCenter);
                Text(new Rect(lp.x - 120, lp.y + 6, 240, 18), rng, 12, rgb, a: UnityEngine.TextAnchor.MiddleCenter);
            }
            // The legend is placed 28 pixels right of the map and drops itself when it would pass
            // the screen edge.
            DrawMapLegend(new Vector2(r.xMax + 28f, r.y), rc);
            Vector2 ma = WorldGen.WorldToMap(World.SafeCenter);
            // The safe area's name is drawn 24 pixels below its map point, so it clears a zone
            // label centred on the same spot.
            Text(new Rect(r.x + ma.x * r.width - 120, r.y + (1f - ma.y) * r.height + 24, 240, 20), World.SafeName, 15, Art.Hex("8ff3ff"), a: UnityEngine.TextAnchor.MiddleCenter);
            // Dots are drawn last so they sit above the zone labels.
            DrawMapDots(p, r, src);
        }

        // What the colors, pips and badges on the full map all mean.
        void DrawMapLegend(Vector2 at, Color rc)
        {
            // Returns without drawing when fewer than 220 pixels remain to the right: the
            // 210-pixel panel plus a margin.
            if (at.x + 220f > VW) return;
            // rows and cols are parallel arrays read by the same index, so adding a legend entry
            // needs both updated together.
            string[] rows = { "You", "Other players", "Monster", "Elite", "Rare", "Legendary loot", "Your lost gear", "Hidden chest", "Landmark", "Depths entrance", "Waykeeper", "Orrin's curios", "Shadow Rift", "Shrine (ready)" };
            Color[] cols = { Color.white, Art.Hex("6aff8a"), Art.Hex("ff4a3a"), Art.Hex("6f9bff"), Art.Hex("ffd34a"), Art.Hex("ff9a2e"), Art.Hex("ff5a4a"), Art.Hex("e8b860"), rc, Art.Hex("9a6aff"), Art.Hex("8ff3ff"), Art.Hex("ffd27a"), Art.Hex("c080ff"), Art.Hex("6affb0") };
            // 34 pixels of heading plus 24 per row: 14 rows give a 370-pixel panel.
            Rect panel = new Rect(at.x, at.y, 210f, 34 + rows.Length * 24f);
            Rect(new Rect(panel.x + 4, panel.y + 5, panel.width, panel.height), new Color(0, 0, 0, 0.4f));
            Panel(panel, 0.95f);
            Frame(panel, new Color(rc.r * 0.5f, rc.g * 0.5f, rc.b * 0.5f, 1f));
            PixelFont.Draw(panel.x + 14, panel.y + 12, "LEGEND", 1.8f, Art.Hex("e8dcc8"));
            for (int i = 0; i < rows.Length; i++)
            {
                float ry = panel.y + 34 + i * 24f;
                Rect(new Rect(panel.x + 14, ry + 4, 10, 10), Color.black);
                Rect(new Rect(panel.x + 15, ry + 5, 8, 8), cols[i]);
                Text(new Rect(panel.x + 34, ry, panel.width - 40, 20), rows[i], 13, Art.Hex("c8c0b0"));
            }
        }

        /// <summary>
        /// Converts a pixel-scale factor to a crest square of px × 9, centred on (cx, cy). The full
        /// map's 4.6 gives about 41 pixels, which fits the 56-pixel header above the map.
        /// </summary>
        void DrawSigil(MapId m, float cx, float cy, float px, float alpha = 1f, bool shimmer = true)
        {
            // The region's shield crest, centred on (cx, cy).
            float s = px * 9f;
            RegionArtwork.DrawCrest(new Rect(cx - s * 0.5f, cy - s * 0.5f, s, s), m, new Color(1, 1, 1, alpha), shimmer);
        }
    }
}
