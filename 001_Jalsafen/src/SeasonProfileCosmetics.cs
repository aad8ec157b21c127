/*
 * Records which season cosmetic ids a character wears and draws their frame and badge art in
 * IMGUI. SlotFor sorts an id into one slot by searching fixed id tables, Decor.Add uses it to
 * refuse ids given for the wrong slot, and ForProfile looks up a Decor for the local character or
 * a matching remote player. DrawFrame and DrawMark draw only during Repaint events and generate
 * each pixel-art texture on first use, caching it in static arrays indexed by frame or badge
 * position. The colour tables run parallel to those same indexes.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // Season profile cosmetics: one shared table drives the dye tint, the
    // portrait frame, the profile marks and the titles shown on social panels.
    internal static class SeasonProfileCosmetics
    {
        internal struct Decor
        {
            /// <summary>
            /// Each field holds a cosmetic id, or null when nothing is worn in that slot.
            /// </summary>
            internal string frame, dye, icon, emblem, title, pose;

            /// <summary>
            /// Every slot except pose is compared, so Decors differing only in pose count as equal.
            /// </summary>
            internal bool SamePublic(Decor other)
            {
                return
                    frame == other.frame &&
                    dye == other.dye &&
                    icon == other.icon &&
                    emblem == other.emblem &&
                    title == other.title;
            }

            internal void Add(string slot, string id)
            {
                // A null slot, or an id that SlotFor assigns elsewhere, changes nothing:
                // Add("dye", "free:11") is ignored because that id is an icon.
                if (slot == null || SlotFor(id) != slot) return;
                switch (slot)
                {
                    case "frame": frame = id; break;
                    case "dye": dye = id; break;
                    case "icon": icon = id; break;
                    case "emblem": emblem = id; break;
                    case "title": title = id; break;
                    case "pose": pose = id; break;
                }
            }
        }

        /// <summary>
        /// Width and height in pixels of each generated frame texture.
        /// </summary>
        const int Size = 64;
        /// <summary>
        /// Lazy cache holding one texture per frame index 0..4.
        /// </summary>
        static readonly Texture2D[] frames = new Texture2D[5];
        /// <summary>
        /// dark, trim, light and jewel are palettes indexed by frame index, five entries each.
        /// </summary>
        static readonly string[] dark = { "292c35", "3f241e", "241e43", "322643", "523221" };
        static readonly string[] trim = { "888b96", "c38549", "a074ef", "e5b96b", "ecae4c" };
        static readonly string[] light = { "d2d0cd", "ffe2ae", "ebbbff", "ffe2ac", "fff3b7" };
        static readonly string[] jewel = { "948b9c", "fa9756", "cf7ffd", "a76aea", "ffe073" };
        /// <summary>
        /// dyes and dyeHex are parallel: DyeIndex finds an id's position and DyeColor reads the hex
        /// at that position.
        /// </summary>
        static readonly string[] dyes = { "free:7", "free:18", "premium:2", "premium:4", "premium:8",
                                           "premium:11", "premium:15", "premium:17", "premium:21", "premium:25" };
        static readonly string[] dyeHex = { "777485", "35303a", "232137", "9a5944", "c38b47",
                                             "583c89", "3b9479", "cbbca2", "9f4d46", "ba883d" };
        static readonly string[] icons = { "free:11", "premium:3", "premium:23" };
        static readonly string[] emblems = { "free:1", "free:21", "premium:7", "premium:12",
                                              "premium:16", "premium:22", "premium:29" };
        /// <summary>
        /// One colour per badge position, the three icons first and then the seven emblems, ten in
        /// all; this length also sizes badgeArt.
        /// </summary>
        static readonly string[] marks = { "ffab61", "bf85ff", "d68e72", "dfaf77", "87abc6",
                                            "f48a5d", "b796ed", "816fc9", "ecc077", "d7a8ff" };
        static readonly Texture2D[] badgeArt = new Texture2D[marks.Length];

        /// <summary>
        /// Tables are checked in the order frame, dye, icon, emblem, pose, title; null, empty or
        /// unknown ids return null.
        /// </summary>
        internal static string SlotFor(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (FrameIndex(id) >= 0) return "frame";
            if (DyeIndex(id) >= 0) return "dye";
            if (Array.IndexOf(icons, id) >= 0) return "icon";
            if (Array.IndexOf(emblems, id) >= 0) return "emblem";
            if (id == "premium:10" || id == "premium:18") return "pose";
            if (id == "free:30" || id == "premium:28") return "title";
            return null;
        }
        internal static int DyeIndex(string id) { return Array.IndexOf(dyes, id); }
        /// <summary>
        /// The index must lie in 0..DyeCount-1, as a non-negative DyeIndex result does.
        /// </summary>
        internal static Color DyeColor(int index) { return Art.Hex(dyeHex[index]); }
        internal static int DyeCount { get { return dyes.Length; } }

        internal static string Title(string id)
        {
            // Loc.Pt picks the first string of each pair; ids without a title return null.
            if (id == "free:30") return Loc.Pt ? "Vigia da Forja" : "Forge Watcher";
            if (id == "premium:28") return Loc.Pt ? "Forjador do Eclipse" : "Eclipse Forgemaster";
            return null;
        }

        internal static int FrameIndex(string id)
        {
            switch (id)
            {
                case "free:26": return 0;
                case "premium:6": return 1;
                case "premium:13": return 2;
                case "premium:20": return 3;
                case "premium:26": return 4;
                default: return -1;
            }
        }

        internal static Decor ForProfile(SocialProfile profile)
        {
            // A profile without a positive charId or an account gets an empty Decor with every
            // slot null.
            if (profile == null || profile.charId <= 0 || string.IsNullOrEmpty(profile.account))
                return new Decor();
            // The local character is matched by account id and CharId and reads its live wardrobe.
            if (profile.accountId == Online.Account?.id && profile.charId == Online.CharId)
                return SeasonWardrobe.Profile(Player.I);
            // Remote players match on hero id plus account name ignoring case; the first match
            // wins, and no match yields an empty Decor.
            foreach (RemotePlayer remote in Net.Remotes.Values)
                if (remote && remote.SeasonProfileHero == profile.charId &&
                    string.Equals(remote.accountName, profile.account,
                        StringComparison.OrdinalIgnoreCase))
                    return remote.SeasonProfile;
            return new Decor();
        }

        internal static void DrawFrame(Rect bounds, string id)
        {
            int index = FrameIndex(id);
            // Non-frame ids, non-repaint events and empty rectangles draw nothing.
            if (index < 0 || Event.current == null ||
                Event.current.type != EventType.Repaint ||
                bounds.width <= 0 || bounds.height <= 0) return;
            if (!frames[index]) frames[index] = Build(index);
            GUI.DrawTexture(bounds, frames[index]);
        }

        // Both marks can be worn together, so each receives its own corner.
        internal static void DrawProfileMarks(Rect bounds, Decor decor)
        {
            // The side is a quarter of the shorter edge clamped to 12..24: an 80×60 rect gives 15,
            // a 200×200 one gives 24. The icon goes bottom-left and the emblem top-right, inset 2
            // pixels, since IMGUI y grows downward.
            float size = Mathf.Clamp(Mathf.Min(bounds.width, bounds.height) * 0.25f, 12, 24);
            DrawMark(new Rect(bounds.x + 2, bounds.yMax - size - 2, size, size), decor.icon);
            DrawMark(new Rect(bounds.xMax - size - 2, bounds.y + 2, size, size), decor.emblem);
        }

        internal static bool DrawMark(Rect bounds, string id)
        {
            if (id == null || Event.current == null ||
                Event.current.type != EventType.Repaint) return false;
            // Cache positions put icons first and emblems after them: "premium:7" is emblem 2, so
            // position 5. Returns false when nothing is drawn.
            int index = Array.IndexOf(icons, id);
            if (index < 0)
            {
                index = Array.IndexOf(emblems, id);
                if (index < 0) return false;
                index += icons.Length;
            }
            if (!badgeArt[index])
                badgeArt[index] = id == "premium:22" ? EclipseCrackedCrownPixels.Create()
                    : id == "premium:23" ? EclipseCopperMoonPixels.Create() : BuildBadge(index);
            // ScaleToFit keeps the square art undistorted in a non-square rect.
            GUI.DrawTexture(bounds, badgeArt[index], ScaleMode.ScaleToFit);
            return true;
        }

        static Texture2D BuildBadge(int index)
        {
            // A 25×25 badge centred on (12,12); pixels left unwritten keep the default fully
            // transparent colour.
            var pixels = new Color32[25 * 25];
            Color32 gold = Art.Hex(marks[index]), ink = Art.Hex("171222"),
                centre = Art.Hex("ffedce"), bg = Art.Hex("0f0d17");
            for (int y = 0; y < 25; y++)
                for (int x = 0; x < 25; x++)
                {
                    // Manhattan distance from the centre outlines a diamond: 12 is the dark rim,
                    // 11 the mark-colour ring, anything nearer is ink.
                    int vx = x - 12, vy = y - 12, ax = Mathf.Abs(vx), ay = Mathf.Abs(vy), diamond = ax + ay;
                    if (diamond > 12) continue;
                    Color32 c = diamond == 12 ? bg : diamond == 11 ? gold : ink;
                    bool inside;
                    switch (index)
                    {
                        case 0: inside = ay <= 5 && ax <= (vy > 2 ? 2 : 5) && vy >= -4 && vx + vy <= 5; break;
                        case 1: inside = ax * 2 + ay <= 7; break;
                        case 2: inside = ax * ax + ay * ay <= 33 && (vx - 3) * (vx - 3) + (vy - 1) * (vy - 1) > 18; break;
                        case 3: inside = ay <= 5 && !(ax > (vy < -1 ? 2 : 5)); break;
                        case 4: inside = (ax <= 4 && (ay == 1 || (ax == 3 && ay <= 4) || (ax < 2 && ay <= 1))); break;
                        case 5: inside = ax + ay <= 7 && (vx >= -1 || ay >= 4); break;
                        case 6: inside = ax + ay <= 7 && ax + ay >= 4 && vx - vy != 2; break;
                        case 7: inside = ax + ay <= 7 && (ax == 0 || ay == 0 || (ax == ay && ax <= 2)); break;
                        case 8: inside = ax <= 6 && vy >= -3 && vy <= (ax == 0 || ax >= 4 ? 4 : 1) && ax + ay <= 9; break;
                        default: inside = (ax * ax + ay * ay >= 15 && ax * ax + ay * ay <= 40) || ax + ay <= 2; break;
                    }
                    // Symbol pixels above the centre row take the pale centre colour and the rest
                    // the mark colour; Unity's pixel array starts at the bottom row, so positive
                    // vy is up.
                    if (inside) c = vy > 0 ? centre : gold;
                    pixels[y * 25 + x] = c;
                }
            var texture = new Texture2D(25, 25, TextureFormat.RGBA32, false)
            { name = "Eclipse profile mark " + index, filterMode = FilterMode.Point,
              wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Point filtering keeps pixels crisp, and Apply builds no mipmaps and drops the
            // CPU-readable copy.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            return texture;
        }

        static Texture2D Build(int index)
        {
            var pixels = new Color32[Size * Size];
            Color32 black = Art.Hex(dark[index]), metal = Art.Hex(trim[index]),
                    beam = Art.Hex(light[index]), gem = Art.Hex(jewel[index]),
                    cut = new Color32(12, 9, 20, 242);
            // Draws a gem of the given Manhattan radius: outline in cut, next ring metal, the
            // upper-left quarter (x ≤ cx, y ≥ cy) beam, the rest gem colour. Loop bounds are
            // clamped, so the frame-4 gem of radius 6 at row 59 stops at row 63.
            void Diamond(int cx, int cy, int radius)
            {
                for (int y = Mathf.Max(0, cy - radius); y <= Mathf.Min(Size - 1, cy + radius); y++)
                    for (int x = Mathf.Max(0, cx - radius); x <= Mathf.Min(Size - 1, cx + radius); x++)
                    {
                        int m = Mathf.Abs(x - cx) + Mathf.Abs(y - cy);
                        if (m <= radius)
                            pixels[y * Size + x] = m == radius ? cut : m == radius - 1 ? metal
                                : x <= cx && y >= cy ? beam : gem;
                    }
            }
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // edge and edgeY are distances to the nearest vertical and horizontal border;
                    // outer is their minimum, and diagonal their sum, which bevels the corners.
                    int edge = Mathf.Min(x, Size - x - 1), edgeY = Mathf.Min(y, Size - y - 1);
                    int outer = Mathf.Min(edge, edgeY), diagonal = edge + edgeY;
                    // Outside the bevel (diagonal below 7) and in the interior (outer above 5 and
                    // diagonal above 13) stay transparent, leaving a six-pixel band. For example
                    // (0,0) has diagonal 0 and is skipped, while (3,20) has outer 3 and diagonal
                    // 23 and becomes black.
                    if (diagonal < 7 || (outer > 5 && diagonal > 13)) continue;
                    // Layers from the border inward: cut, metal, beam, black, then cut again at
                    // outer 5; the diagonal terms repeat the layers along each bevel.
                    Color32 c = outer == 0 || diagonal == 7 ? cut :
                        outer == 1 || diagonal == 8 ? metal :
                        outer == 2 || diagonal == 9 ? beam :
                        outer == 5 || diagonal == 13 ? cut : black;
                    // Adds a metal line parallel to each bevel near the corners.
                    if (edge < 9 && edgeY < 9 && diagonal == 11) c = metal;
                    pixels[y * Size + x] = c;
                }
            // Bit 0 of d picks left or right and bit 1 bottom or top, placing a gem 7 pixels in at
            // each corner; frames 3 and 4 use radius 4 instead of 3.
            for (int d = 0; d < 4; d++)
                Diamond((d & 1) == 0 ? 7 : Size - 8, (d & 2) == 0 ? 7 : Size - 8, index >= 3 ? 4 : 3);
            // Frames 2 and up add a top-centre gem at (31,59), larger on frame 4.
            if (index >= 2) Diamond(Size / 2 - 1, Size - 5, index == 4 ? 6 : 4);
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            { name = "Eclipse portrait frame " + index, filterMode = FilterMode.Point,
              wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels32(pixels); t.Apply(false, true);
            return t;
        }
    }
}
