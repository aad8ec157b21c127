/*
 * Supplies and draws square mission portraits. Missions 1, 2, 4 and 5 are cropped from one atlas
 * and missions 0, 3 and 6 from a second atlas, each only once that atlas has loaded as a square of
 * at least 512 px. Otherwise a per-mission texture or generated icon is drawn inside a
 * procedurally baked stone frame. A mystery card uses its own texture, or the fourth crop of the
 * second atlas when that texture is missing. Loaded and baked textures are cached in statics
 * behind resolved flags, and Reset clears that cache when play starts.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class ActivitiesMissionArt
    {
        /// <summary>
        /// Procedural frame and completion tick, both baked on first use by EnsureFrame and
        /// destroyed in Reset.
        /// </summary>
        private static Texture2D frame;
        private static Texture2D check;
        /// <summary>
        /// Per-mission icon cache, indexed 0 to 6 like MissionIcon's clamped argument.
        /// </summary>
        private static readonly Texture[] icons = new Texture[7];
        /// <summary>
        /// Set before loading, so a missing resource is tried once and then served by the fallback
        /// icon instead of reloading on every call.
        /// </summary>
        private static readonly bool[] resolved = new bool[7];
        private static readonly string[] resources =
        {
            "", "mission_monsters", "mission_elites", "",
            "mission_rift", "mission_event", "mission_gear",
        };

        // Atlas des portraits des missions 1, 2, 4 et 5 (image carrée 1254 px).
        private static Texture2D referenceAtlas;
        /// <summary>
        /// Separate from the texture field so that a failed load, which leaves the field null, is
        /// not retried.
        /// </summary>
        private static bool referenceResolved;
        public static Texture2D ReferencePortraitAtlas
        {
            get
            {
                if (!referenceResolved)
                {
                    referenceAtlas = Resources.Load<Texture2D>(
                        "JalsafenArt/Activities/mission-portraits-selected");
                    referenceResolved = true;
                }
                return referenceAtlas;
            }
        }
        public static bool ReferencePortraitsReady
        {
            get
            {
                var atlas = ReferencePortraitAtlas;
                // A missing atlas fails the implicit Unity bool check. A non-square or small image
                // also disables the atlas path, so those missions fall back to framed icons.
                return atlas && atlas.width == atlas.height && atlas.width >= 512;
            }
        }
        public static bool UsesReferencePortrait(int mission) =>
            (mission == 1 || mission == 2 || mission == 4 || mission == 5)
            && ReferencePortraitsReady;

        private static Texture2D supplementalAtlas;
        private static bool supplementalResolved;
        public static Texture2D SupplementalPortraitAtlas
        {
            get
            {
                if (!supplementalResolved)
                {
                    supplementalAtlas = Resources.Load<Texture2D>(
                        "JalsafenArt/Activities/mission-portraits-complementary");
                    supplementalResolved = true;
                }
                return supplementalAtlas;
            }
        }
        /// <summary>
        /// Pixel rectangles measured from the image's top-left, in the order missions 0, 3, 6 and
        /// then the mystery fallback.
        /// </summary>
        private static readonly Rect[] SupplementalCrops =
        {
            new Rect(46f, 38f, 568f, 568f), new Rect(640f, 39f, 568f, 568f),
            new Rect(45f, 618f, 568f, 568f), new Rect(641f, 618f, 568f, 568f),
        };
        public static bool SupplementalPortraitsReady
        {
            get
            {
                var atlas = SupplementalPortraitAtlas;
                return atlas && atlas.width == atlas.height && atlas.width >= 512
                    && SupplementalCrops[0].width > 0f;
            }
        }
        public static bool AllMissionPortraitsReady =>
            ReferencePortraitsReady && SupplementalPortraitsReady;
        public static bool AllPortraitsReady => AllMissionPortraitsReady;
        public static bool UsesSupplementalPortrait(int mission) =>
            (mission == 0 || mission == 3 || mission == 6) && SupplementalPortraitsReady;
        /// <summary>
        /// The supplemental check comes first, but the two mission sets do not overlap, so at most
        /// one atlas applies. Null means the mission is drawn through the framed-icon path.
        /// </summary>
        public static Texture2D MissionAtlas(int mission) =>
            UsesSupplementalPortrait(mission) ? SupplementalPortraitAtlas
                : UsesReferencePortrait(mission) ? ReferencePortraitAtlas : null;
        public static Rect MissionUV(int mission) =>
            UsesSupplementalPortrait(mission) ? SupplementalPortraitUV(mission)
                : UsesReferencePortrait(mission) ? ReferencePortraitUV(mission)
                : new Rect(0f, 0f, 1f, 1f);

        public static Rect SupplementalPortraitUV(int mission)
        {
            // Missions 0, 3 and 6 map to crops 0 to 2; any other value, including the mystery
            // fallback's own call, selects crop 3.
            int index = mission == 0 ? 0 : mission == 3 ? 1 : mission == 6 ? 2 : 3;
            return SupplementalUV(index);
        }

        private static Rect SupplementalUV(int index)
        {
            if (!SupplementalPortraitAtlas) return default(Rect);
            var crop = SupplementalCrops[index];
            // Converts a top-left pixel crop to Unity's bottom-left UV space using the fixed 1254
            // px size. Example: (46, 38, 568, 568) becomes x ≈ 0.037, y = 1 − 606/1254 ≈ 0.517,
            // and width and height ≈ 0.453.
            return new Rect(crop.x / 1254f, 1f - crop.yMax / 1254f,
                crop.width / 1254f, crop.height / 1254f);
        }

        public static Rect ReferencePortraitUV(int mission)
        {
            Rect crop;
            switch (mission)
            {
                case 1: crop = new Rect(52f, 40f, 560f, 560f); break;
                case 2: crop = new Rect(643f, 40f, 560f, 560f); break;
                case 4: crop = new Rect(51f, 623f, 560f, 560f); break;
                case 5: crop = new Rect(644f, 623f, 560f, 560f); break;
                default: return new Rect(0f, 0f, 1f, 1f);
            }
            // Same conversion as SupplementalUV, applied to 560 px crops.
            return new Rect(crop.x / 1254f, 1f - crop.yMax / 1254f,
                crop.width / 1254f, crop.height / 1254f);
        }

        private static Texture2D mysteryElemental;
        private static bool mysteryResolved;

        // Source de l'onglet Mystérieux ; à défaut, le dernier portrait de
        // l'atlas complémentaire est utilisé.
        private static Texture2D MysteryAsset
        {
            get
            {
                if (!mysteryResolved)
                {
                    mysteryElemental = Resources.Load<Texture2D>("JalsafenArt/Activities/elemental-mystery");
                    mysteryResolved = true;
                }
                return mysteryElemental;
            }
        }
        /// <summary>
        /// Relies on UnityEngine.Object's implicit bool conversion, which is false for null or
        /// destroyed textures.
        /// </summary>
        public static bool MysteryElementalReady => MysteryAsset;
        public static bool MysteryReady => MysteryElementalReady;
        public static Texture2D MysteryElementalTexture
        {
            get
            {
                if (MysteryAsset) return MysteryAsset;
                if (SupplementalPortraitsReady) return SupplementalPortraitAtlas;
                return null;
            }
        }

        public static Rect MysteryElementalUV
        {
            get
            {
                // Uses the whole dedicated image when it exists. Otherwise it uses the fourth
                // crop, which SupplementalUV returns as an all-zero Rect if that atlas is also
                // missing.
                return MysteryAsset ? new Rect(0f, 0f, 1f, 1f) : SupplementalUV(3);
            }
        }

        // Réinitialise tous les statiques, y compris un Texture2D détruit lors d'une
        // entrée/sortie de Play Mode sans domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Only the two baked textures are owned here and destroyed. Loaded resources are only
            // dropped, and the flags are cleared so every asset is looked up again.
            if (frame) Object.Destroy(frame);
            if (check) Object.Destroy(check);
            check = null;
            frame = null;
            referenceAtlas = null; referenceResolved = false;
            supplementalAtlas = null; supplementalResolved = false;
            mysteryElemental = null; mysteryResolved = false;
            for (int i = 0; i < 7; i++)
            {
                icons[i] = null;
                resolved[i] = false;
            }
        }

        public static Texture MissionIcon(int index)
        {
            // Out-of-range indices are clamped, so −1 behaves like mission 0 and 9 like mission 6.
            index = Mathf.Clamp(index, 0, 6);
            if (UsesSupplementalPortrait(index)) return SupplementalPortraitAtlas;
            if (UsesReferencePortrait(index)) return ReferencePortraitAtlas;
            // Mission 0 is never cached and follows the current player's class, using class 0 when
            // there is no player instance.
            if (index == 0)
                return Icons.Portrait((PlayerClass)(Player.I ? (int)Player.I.cls : 0));
            if (!resolved[index])
            {
                resolved[index] = true;
                if (index == 3)
                {
                    icons[index] = Resources.Load<Texture2D>("JalsafenArt/Npcs/ilsa_portrait");
                }
                else
                {
                    icons[index] = Resources.Load<Texture2D>(
                        "JalsafenArt/Activities/Missions/" + resources[index]);
                }
                // If loading fails, a tinted ability, element or item icon is generated instead.
                // That result is cached like a loaded texture.
                if (!icons[index])
                    icons[index] = index == 6 ? Icons.Item(new Item { slot = Slot.Weapon, rarity = Rarity.Rare,
                            tier = 2, forClass = PlayerClass.Warrior,
                            dye = Art.Hex("d9d6d2") }, PlayerClass.Warrior)
                        : index == 5 ? Icons.Ability("sword", Art.Hex("e7b65c"))
                        : index == 4 ? Icons.ElementIcon(Element.Arcane)
                        : Icons.Ability(index == 1 ? "berserk" : "shield", Art.Hex("b991e3"));
            }
            return icons[index];
        }

        public static void Draw(Rect rect, int mission, bool complete)
        {
            // Drawing happens only in the Repaint pass, and an empty or negative rect draws
            // nothing.
            if (rect.width <= 0f || rect.height <= 0f
                || Event.current.type != EventType.Repaint) return;

            Color old = GUI.color;
            // The portrait is always square, centred in the given rect. Example: a 120×90 rect
            // becomes a 90×90 square starting 15 px in from the left.
            float squareSize = Mathf.Min(rect.width, rect.height);
            rect = new Rect(rect.center.x - squareSize * .5f,
                rect.center.y - squareSize * .5f, squareSize, squareSize);
            // Measurements are designed for a 90 px card, so one unit is a 90th of the square's
            // side.
            float unit = Mathf.Min(rect.width, rect.height) / 90f;

            // Un atlas fournit son propre fond et son propre cadre : aucun
            // cadre procédural n'est alors ajouté par-dessus.
            var supplementalAtlas = MissionAtlas(mission);
            if (supplementalAtlas)
            {
                GUI.DrawTextureWithTexCoords(
                    rect,
                    supplementalAtlas,
                    MissionUV(mission));
                if (complete) DrawComplete(rect, unit, old);
                GUI.color = old;
                return;
            }

            // The framed path needs the baked frame, so it is built here before the first use
            // below.
            EnsureFrame();

            // The icon is inset by 5 units on every side so that it sits inside the frame's opaque
            // border.
            Rect iconRect = new Rect(rect.x + 5f * unit, rect.y + 5f * unit,
                rect.width - 10f * unit, rect.height - 10f * unit);
            GUI.color = new Color(old.r, old.g, old.b, old.a);
            var icon = MissionIcon(mission);
            if (icon)
            {
                // Mission 3 draws only a sub-rectangle of its texture, stretched to fill the
                // square inset.
                if (mission == 3)
                    GUI.DrawTextureWithTexCoords(iconRect, icon,
                        new Rect(.28f, .48f, .66f, .44f));
                else GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleAndCrop, true);
            }
            // Drawn after the icon so that the frame's border and clipped corners cover the icon's
            // edges.
            GUI.DrawTexture(rect, frame, ScaleMode.StretchToFill, true);
            if (complete) DrawComplete(rect, unit, old);
            GUI.color = old;
        }

        // Carte mystérieuse : le fond et le cadre sont dans la même image.
        // Retourne false si la source manque.
        public static bool DrawMysteryElemental(Rect rect, bool complete = false)
        {
            var asset = MysteryElementalTexture;
            if (!asset || rect.width <= 0f || rect.height <= 0f
                || Event.current.type != EventType.Repaint) return false;
            float squareSize = Mathf.Min(rect.width, rect.height);
            rect = new Rect(rect.center.x - squareSize * .5f,
                rect.center.y - squareSize * .5f, squareSize, squareSize);
            Color old = GUI.color;
            GUI.DrawTextureWithTexCoords(rect, asset, MysteryElementalUV, true);
            // Same unit scale as Draw, so the tick matches on both card types.
            if (complete) DrawComplete(rect, squareSize / 90f, old);
            GUI.color = old;
            return true;
        }

        private static void DrawComplete(Rect rect, float unit, Color old)
        {
            EnsureFrame();
            // Coche teintée, déportée vers le coin inférieur droit.
            float checkSize = 23f * unit;
            // Multiplies the caller's colour by the teal tint and keeps its alpha, so a faded card
            // gets an equally faded tick.
            GUI.color = new Color(old.r * Teal.r, old.g * Teal.g, old.b * Teal.b, old.a);
            // The 23-unit tick overhangs the card by 2 units to the right and below. With unit = 1
            // on a 0–90 card, it spans 69 to 92 on each axis.
            GUI.DrawTexture(new Rect(rect.xMax - checkSize + 2f * unit,
                rect.yMax - checkSize + 2f * unit, checkSize, checkSize),
                check, ScaleMode.StretchToFill, true);
        }

        private static readonly Color Ink = Art.Hex("eee2c9");
        private static readonly Color Teal = Art.Hex("85ded1");

        private static void EnsureFrame()
        {
            // Both textures are rebuilt together if either is missing, for example after Reset
            // destroyed them.
            if (frame && check) return;
            var px = new Color32[96 * 96];
            Color dark = Art.Hex("0b0d16"), grey = Art.Hex("6b7087"), purple = Art.Hex("282c40"), lip = Art.Hex("b4b1be");
            for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
            {
                // edge is the pixel's distance to the nearest border, from 0 on the outer ring to
                // 47 at the centre.
                int edge = Mathf.Min(x, y, 95 - x, 95 - y);
                // d is the smallest Manhattan distance to any of the four corners, which produces
                // diagonal cuts at each corner.
                int d = Mathf.Min(x + y, x + (96 - 1 - y), 95 - x + y, 190 - x - y);
                // Pixels within 7 of a corner stay transparent, which chamfers the frame's
                // corners.
                if (d < 7) continue;
                Color c = Color.clear;
                // The bands run from the outside in: a dark outline, a two-tone bevel split along
                // the x = y diagonal, a light lip, and a dark inner line. Pixels from edge 7
                // inward stay clear so the icon shows through.
                if (edge < 2 || d < 9) c = dark;
                else if (edge < 4 || d < 11) c = x < y ? grey : purple;
                else if (edge < 5) c = x < y ? lip : purple;
                else if (edge < 7) c = dark;
                // Adds two short light strokes inside the bevel band: rows 91–93 across columns
                // 8–20, and columns 2–4 across rows 75–87.
                if (edge >= 2 && edge <= 4 && ((x >= 8 && x <= 20 && y >= 91) || (x <= 4 && y >= 75 && y <= 87)))
                    c = Ink;
                px[x + y * 96] = c;
            }
            frame = Bake("Activities portrait stone frame", px, 96);
            var p = new Color32[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                float dx = x - 15.5f, dy = y - 15.5f;
                // Pastille sombre sous la coche.
                if (dx * dx + dy * dy < 225f) p[x + y * 32] = new Color(.025f,.09f,.1f,1);
                // The two 5-pixel-thick strokes, from (7,16) down to (14,9) and from (13,10) up to
                // (25,22), form the tick. Pixels outside the radius-15 disc stay fully
                // transparent.
                if ((x >= 7 && x <= 14 && Mathf.Abs(y - (23 - x)) <= 2)
                    || (x >= 13 && x <= 25 && Mathf.Abs(y - (x - 3)) <= 2))
                    p[x + y * 32] = Color.white;
            }
            check = Bake("Activities portrait complete", p, 32);
        }

        private static Texture2D Bake(string name, Color32[] pixels, int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.name = name; t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
            // The baked texture is not saved with scenes and is made unreadable after its upload
            // to the GPU. Point filtering keeps the pixel art sharp at any size.
            t.hideFlags = HideFlags.DontSave; t.SetPixels32(pixels); t.Apply(false, true);
            return t;
        }
    }
}
