/*
 * Draws the art for item tooltips with Unity's immediate-mode GUI: a nine-sliced ornate frame with
 * rarity-coloured rails, inset panels, a segmented quality bar, and small icons for stats and
 * powers. Every texture is made in code the first time it is needed. The nested Raster class fills
 * polygons and rings on a 2×-supersampled buffer and averages it down into a point-filtered
 * texture. The results are cached in static fields and in the glyph dictionary until Reset
 * destroys them. Each public draw call does nothing outside Repaint events, and it puts GUI.color
 * back after tinting.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public static class ItemTooltipArt01 {
        /// <summary>
        /// Glyph textures keyed by shape and built on demand by GlyphTexture. An entry whose
        /// texture has been destroyed fails Unity's bool check there and is rebuilt.
        /// </summary>
        private static readonly Dictionary<Glyph, Texture2D> glyphs = new();
        /// <summary>
        /// Palette used to tint the white-and-grey glyphs in StatIcon. Muted darkens empty quality
        /// cells, and RailShadow is blended into the darker frame rails.
        /// </summary>
        private static readonly Color Ivory = Art.Hex("e8e2d7");
        private static readonly Color Gold = Art.Hex("f9d776");
        private static readonly Color Violet = Art.Hex("c08bff");
        private static readonly Color Ice = Art.Hex("9bdcff");
        private static readonly Color Green = Art.Hex("a4e7ab");
        private static readonly Color Muted = Art.Hex("535d78");
        private static readonly Color RailShadow = Art.Hex("191528");
        private static readonly Color Fire = Art.Hex("ffad61");
        /// <summary>
        /// Lazily built shared textures. Each is null until the first Frame, Inset or Quality call
        /// that needs it.
        /// </summary>
        private static Texture2D frame;
        private static Texture2D inset;
        private static Texture2D segment;

        /// <summary>
        /// Unity calls this at subsystem registration, before the first scene loads. Static caches
        /// from an earlier play session are destroyed here instead of being reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() {
            Release(frame); Release(inset); Release(segment);
            foreach (Texture2D texture in glyphs.Values) Release(texture);
            glyphs.Clear();
            // The fields are cleared because Destroy only takes effect later in play mode. Without
            // this, a draw in the same frame could still pick up the dying texture instead of
            // building a new one.
            segment = inset = frame = null;
        }

        private static void Release(Texture2D texture) {
            // Unity's bool conversion is false for both null and already destroyed textures, so
            // either one is skipped.
            if (!texture) return;
            // Object.Destroy cannot be used outside play mode, so edit-mode cleanup falls back to
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(texture);
            else Object.DestroyImmediate(texture);
        }

        /// <summary>
        /// Gate shared by every public draw method. Outside OnGUI (Event.current null), during
        /// Layout or input events, or for an empty rect or zero alpha, nothing is drawn and no
        /// texture is built.
        /// </summary>
        private static bool Paint(Rect r, float alpha) =>
            Event.current != null && Event.current.type == EventType.Repaint && r.width > 0f && r.height > 0f && alpha > 0f;

        /// <summary>
        /// Draws a solid rectangle by tinting Unity's white texture. The tint is multiplied into
        /// the current GUI.color, so a fade set by the caller still applies.
        /// </summary>
        private static void Quad(Rect r, Color tint, float alpha) {
            if (r.width <= 0f || r.height <= 0f) return;
            Color old = GUI.color;
            try {
                // The caller's alpha scales the tint's own alpha. For example, rarity alpha 1
                // drawn with alpha .85 gives .85, and alpha values above 1 are clamped.
                tint.a *= Mathf.Clamp01(alpha);
                GUI.color = old * tint;
                GUI.DrawTexture(r, Texture2D.whiteTexture);
            } finally {
                // Restoring in finally keeps a thrown exception from leaving the tint on later GUI
                // drawing.
                GUI.color = old;
            }
        }

        /// <summary>
        /// ScaleToFit keeps the texture's aspect. The 32×32 glyphs therefore stay square and
        /// centred inside a non-square rect, and the final true turns on alpha blending.
        /// </summary>
        private static void Draw(Rect r, Texture2D texture, Color tint, float alpha) {
            if (!texture || r.width <= 0f || r.height <= 0f) return;
            Color old = GUI.color;
            try {
                tint.a *= Mathf.Clamp01(alpha);
                GUI.color = old * tint;
                GUI.DrawTexture(r, texture, ScaleMode.ScaleToFit, true);
            } finally {
                GUI.color = old;
            }
        }

        /// <summary>
        /// Nine-slice draw. sourceBorder is measured in texels of the texture and displayBorder in
        /// screen pixels, so corners keep a fixed on-screen size while edges and centre stretch.
        /// </summary>
        private static void Slice(Rect r, Texture2D texture, float sourceBorder, float displayBorder,
            Color tint, float alpha) {
            // Each border is capped at 45% of the rect, so the middle band keeps at least 10%. For
            // example, Frame's 24 px border on a 40 px tall rect becomes 18 px, leaving a 4 px
            // centre.
            float x = Mathf.Min(displayBorder, r.width * .45f), y = Mathf.Min(displayBorder, r.height * .45f);
            // Border as a fraction of the texture. The 40-texel frame border on the 160-texel
            // frame is .25.
            float u = sourceBorder / texture.width, v = sourceBorder / texture.height;
            Color old = GUI.color;
            try {
                tint.a *= Mathf.Clamp01(alpha);
                GUI.color = old * tint;
                for (int row = 0; row < 3; row++) {
                    for (int column = 0; column < 3; column++) {
                        float left = column == 0 ? r.x : column == 1 ? r.x + x : r.xMax - x;
                        float top = row == 0 ? r.y : row == 1 ? r.y + y : r.yMax - y;
                        float width = column == 1 ? r.width - x * 2f : x;
                        float height = row == 1 ? r.height - y * 2f : y;
                        if (width <= 0f || height <= 0f) continue;
                        Rect target = new(left, top, width, height);
                        float source = column == 0 ? 0f : column == 1 ? u : 1f - u;
                        // Texture coordinates start at the bottom, so the top screen row (row 0)
                        // samples the band from 1-v to 1. This matches Raster.Build, which writes
                        // raster row 0 into the top texture row.
                        float sourceTop = row == 0 ? 1f - v : row == 1 ? v : 0f;
                        GUI.DrawTextureWithTexCoords(target, texture, new Rect(source, sourceTop,
                            column == 1 ? 1f - u * 2f : u, row == 1 ? 1f - v * 2f : v), true);
                    }
                }
            } finally {
                GUI.color = old;
            }
        }

        /// <summary>
        /// Draws the nine-sliced frame, then four 1–1.5 px rails in the rarity colour. The left
        /// side gets a shadow rail and a brighter rail beside it; the top gets a bright rail and
        /// the bottom a shadow rail. Each rail stays `shelf` pixels away from the corners so it
        /// doesn't cross the ornaments.
        /// </summary>
        public static void Frame(Rect rect, Color rarity, float alpha = 1f) {
            if (!Paint(rect, alpha)) return;
            if (!frame) frame = BuildFrame();
            Slice(rect, frame, 40f, 24f, Color.white, alpha);
            // For example, a 60 px tall rect gives shelf = min(24, 18) = 18, so the left rails are
            // 60 − 36 = 24 px long.
            float shelf = Mathf.Min(24f, rect.height * .30f);
            // The shadow colour is 45% of the way from the rarity colour to RailShadow.
            Color shadowRarity = Color.Lerp(rarity, RailShadow, .45f);
            Quad(new Rect(rect.x + 4f, rect.y + shelf, 1.5f, Mathf.Max(0f, rect.height - shelf * 2f)), shadowRarity, alpha);
            Quad(new Rect(rect.x + 5.5f, rect.y + shelf, 1f, Mathf.Max(0f, rect.height - shelf * 2f)), rarity, alpha * .85f);
            Quad(new Rect(rect.x + shelf, rect.y + 4.5f, Mathf.Max(0f, rect.width - shelf * 2f), 1f), rarity, alpha * .70f);
            Quad(new Rect(rect.x + shelf, rect.yMax - 5f, Mathf.Max(0f, rect.width - shelf * 2f), 1f), shadowRarity, alpha);
        }

        /// <summary>
        /// Smaller bevelled panel. It is a 32×32 octagon with 5-texel cut corners, sliced with
        /// 7-texel source borders shown at 6 px, plus a faint accent line just under its top edge.
        /// </summary>
        public static void Inset(Rect rect, Color accent, float alpha = 1f) {
            if (!Paint(rect, alpha)) return;
            if (!inset) {
                Raster r = new(32, 32);
                // Polygons are drawn outer to inner and each one overwrites the last, which leaves
                // nested 1-texel outline bands.
                r.Polygon(Art.Hex("080d1a"), 0, 5, 5, 0, 27, 0, 32, 5, 32, 27, 27, 32, 5, 32, 0, 27);
                r.Polygon(Art.Hex("807197"), 1, 5, 5, 1, 27, 1, 31, 5, 31, 27, 27, 31, 5, 31, 1, 27);
                r.Polygon(Art.Hex("13162a"), 2, 6, 6, 2, 26, 2, 30, 6, 30, 26, 26, 30, 6, 30, 2, 26);
                r.Rect(3, 3, 26, 1, Art.Hex("28233d"));
                inset = r.Build("Inset");
            }
            Slice(rect, inset, 7f, 6f, Color.white, alpha);
            // The accent line starts 7 px in from each side so it stays clear of the corner cuts.
            // It is drawn at 45% of the caller's alpha.
            Quad(new Rect(rect.x + 7f, rect.y + 1f, Mathf.Max(0f, rect.width - 14f), 1f), accent, alpha * .45f);
        }

        /// <summary>
        /// Segmented bar showing quality from 0 to 1. Every cell is first drawn as a dark empty
        /// slot; the coloured part is then drawn over the left of each cell, up to the fill level.
        /// </summary>
        public static void Quality(Rect rect, float quality, Color color, float alpha = 1f) {
            if (!Paint(rect, alpha)) return;
            // Non-finite input would make the fill maths below non-finite, so it counts as 0.
            if (float.IsNaN(quality) || float.IsInfinity(quality)) quality = 0f;
            quality = Mathf.Clamp01(quality);
            // About one cell per 12 px, held between 5 and 24 cells. For a 100 px bar: 8 cells,
            // gap min(3, 2.5) = 2.5, and cell width (100 − 17.5) / 8 = 10.3125.
            int cells = Mathf.Clamp(Mathf.FloorToInt(rect.width / 12f), 5, 24);
            float gap = Mathf.Min(3f, rect.width / cells * .2f);
            float width = (rect.width - gap * (cells - 1)) / cells;
            if (!segment) {
                // The cell has a grey border, a white body, and lighter and darker bands at top
                // and bottom. The white body lets the tint colour show as given.
                Raster r = new(12, 12);
                r.Rect(0, 0, 12, 12, new Color(.33f, .36f, .46f));
                r.Rect(1, 1, 10, 10, Color.white);
                r.Rect(1, 1, 10, 2, new Color(.88f,.88f,.88f));
                r.Rect(1, 9, 10, 2, new Color(.63f,.63f,.63f));
                segment = r.Build("QualityCell");
            }
            for (int i = 0; i < cells; i++) {
                Rect cell = new(rect.x + i * (width + gap), rect.y, width, rect.height);
                Color old = GUI.color;
                try {
                    // The empty slot is Muted scaled to 48% brightness, at the caller's alpha.
                    GUI.color = old * new Color(Muted.r * .48f, Muted.g * .48f, Muted.b * .48f, alpha);
                    GUI.DrawTexture(cell, segment, ScaleMode.StretchToFill, true);
                    // Fill for cell i is the part of quality × cells that reaches it. At quality
                    // .55 with 8 cells that is 4.4: cells 0–3 are full, cell 4 is 40% full, and
                    // the rest stay empty.
                    float fill = Mathf.Clamp01(quality * cells - i);
                    // `continue` inside try still runs the finally block, so GUI.color is restored
                    // for empty cells too.
                    if (fill <= 0f) continue;
                    Color shown = color; shown.a *= Mathf.Clamp01(alpha); GUI.color = old * shown;
                    // The drawn width and the U range are both cut to `fill`. The partial cell
                    // shows the left part of the segment instead of a squashed whole.
                    GUI.DrawTextureWithTexCoords(new Rect(cell.x, cell.y, cell.width * fill, cell.height),
                        segment, new Rect(0, 0, fill, 1), true);
                } finally {
                    GUI.color = old;
                }
            }
        }

        /// <summary>
        /// Fire, frost and arcane stats first try the element icon from Icons. If that returns a
        /// live texture it is drawn untinted, and the method returns.
        /// </summary>
        public static void StatIcon(Rect rect, Stat stat, float alpha = 1f) {
            if (!Paint(rect, alpha)) return;
            if (stat is Stat.FireDamage or Stat.FrostDamage or Stat.ArcaneDamage) {
                Texture2D element = Icons.ElementIcon(stat == Stat.FireDamage ? Element.Fire
                    : stat == Stat.FrostDamage ? Element.Frost : Element.Arcane);
                if (element) { Draw(rect, element, Color.white, alpha); return; }
            }
            // Maps each stat to a glyph and a tint. WeaponDamage keeps the Ivory default,
            // LifeOnHit and HpRegen share HeartPlus, and unlisted stats get a violet Crystal. The
            // element cases here are only reached when no element icon was available.
            Glyph glyph; Color color = Ivory; switch (stat) {
                case Stat.WeaponDamage: glyph = Glyph.Crossed; break;
                case Stat.DamagePct: glyph = Glyph.Sword; color = Gold; break;
                case Stat.AttackSpeed: glyph = Glyph.Arrow; color = Gold; break;
                case Stat.CritChance: glyph = Glyph.Star; color = Gold; break;
                case Stat.CritDamage: glyph = Glyph.Burst; color = Gold; break;
                case Stat.MaxHp: glyph = Glyph.Heart; color = Green; break;
                case Stat.Armor: glyph = Glyph.Shield; color = Ice; break;
                case Stat.MoveSpeed: glyph = Glyph.Boot; color = Green; break;
                case Stat.Cdr: glyph = Glyph.Clock; color = Ice; break;
                case Stat.LifeOnHit: glyph = Glyph.HeartPlus; color = Green; break;
                case Stat.EnergyGain: glyph = Glyph.Bolt; color = Ice; break;
                case Stat.HpRegen: glyph = Glyph.HeartPlus; color = Green; break;
                case Stat.FireDamage: glyph = Glyph.Fire; color = Fire; break;
                case Stat.FrostDamage: glyph = Glyph.Frost; color = Ice; break;
                case Stat.ArcaneDamage: glyph = Glyph.Arcane; color = Violet; break;
                case Stat.GoldFind: glyph = Glyph.Coin; color = Gold; break;
                default: glyph = Glyph.Crystal; color = Violet; break;
            }
            Draw(rect, GlyphTexture(glyph), color, alpha);
        }

        /// <summary>
        /// Picks a glyph for a power. Several powers share a glyph, Power.None draws nothing, and
        /// any power not listed falls through to Crystal.
        /// </summary>
        public static void PowerIcon(Rect rect, Power power, Color accent, float alpha = 1f) {
            if (!Paint(rect, alpha) || power == Power.None) return;
            Glyph glyph = power switch {
                Power.Stormcaller or Power.Skybreaker => Glyph.Bolt,
                Power.EternalRain => Glyph.Rain,
                Power.Gale or Power.HawkEye or Power.FoxCloak or Power.RelicDawnstring => Glyph.Arrow,
                Power.Ember or Power.WarlordCleaver or Power.PhoenixStaff or Power.CinderwingMantle
                    or Power.MoltenGrip or Power.SerpentCoil or Power.Sunforge or Power.Wyrmfire => Glyph.Fire,
                Power.Skaterunners or Power.FrozenCrown or Power.WeaversSilk or Power.AvalancheCore
                    or Power.WintersBite => Glyph.Frost,
                Power.TidecallerOrb or Power.GulpsGullet or Power.LeviathanTide => Glyph.Wave,
                Power.Windwalker or Power.WhirlingGauntlets or Power.RelicRiftwalkers or Power.RelicAbyssHeart
                    or Power.MaelstromHeart => Glyph.Spiral,
                Power.AlchemistsCharm or Power.VanguardPhial or Power.RelicUndyingCrown => Glyph.HeartPlus,
                Power.GildedCrown or Power.VagrantPurse => Glyph.Coin,
                Power.RoyalJellyFang => Glyph.Honey,
                Power.HivequeenCrown => Glyph.Bee,
                Power.RelicHeavensAxis or Power.Godfall or Power.TwinSuns => Glyph.Sun,
                Power.Stylebound or Power.FallingStars => Glyph.Star,
                Power.Eclipse or Power.Perfectionist or Power.SkragsFuse or Power.Supernova => Glyph.Burst,
                Power.Hourglass => Glyph.Clock,
                Power.Thornheart => Glyph.Root,
                Power.Earthbreaker or Power.RelicWorldsplitter or Power.WakingMountain or Power.Forgeheart
                    => Glyph.Hammer,
                Power.Executioner or Power.TwinFangs or Power.LotusPetals or Power.RelicEclipseFang
                    or Power.Encore => Glyph.Crossed,
                Power.OathBulwark => Glyph.Shield,
                Power.ReapersLantern or Power.ReapersCrescent or Power.DrownedLantern or Power.GravewardShroud
                    => Glyph.Soul,
                Power.Shadowweave or Power.MirrorVeil or Power.NarcissaFace => Glyph.Mirror,
                Power.Moorbreaker => Glyph.Hammer,
                Power.UndertowMantle => Glyph.Wave,
                Power.RelicCoilgrove => Glyph.Bolt,
                Power.BorealisVeil => Glyph.Frost,
                Power.UpturnedCrown or Power.MeridianNeedle => Glyph.Star,
                Power.LeviathanSpine => Glyph.Soul,
                Power.PruningShears => Glyph.Shears,
                Power.GlasshuskMantle => Glyph.Glass,
                Power.BrimstoneCovenant => Glyph.Brand,
                Power.StillwaterStep => Glyph.Lotus,
                Power.PenumbraRing => Glyph.Penumbra,
                Power.RelicTurningGate => Glyph.Gate,
                Power.DawnwardHalo => Glyph.Feather,
                Power.BothHoursLantern => Glyph.Lantern,
                _ => Glyph.Crystal,
            };
            // The accent colour is moved 30% toward white, so dark accents still read on the
            // frame. For example, an accent red of .2 becomes .2 + .3 × .8 = .44.
            Draw(rect, GlyphTexture(glyph), Color.Lerp(accent, Color.white, .3f), alpha);
        }

        /// <summary>
        /// 160×160 frame: four nested octagons with 18-texel cut corners, one highlight row near
        /// the top and one near the bottom, four mirrored corner ornaments, and two gem shapes.
        /// Frame slices it with 40-texel borders, so the cut corners and most of each ornament fall
        /// in the unstretched corner cells.
        /// </summary>
        private static Texture2D BuildFrame() {
            Raster r = new(160, 160);
            r.Polygon(Art.Hex("070914"), 0, 18, 18, 0, 142, 0, 160, 18, 160, 142, 142, 160, 18, 160, 0, 142);
            r.Polygon(Art.Hex("8c849b"), 2, 19, 19, 2, 141, 2, 158, 19, 158, 141, 141, 158, 19, 158, 2, 141);
            r.Polygon(Art.Hex("33364d"), 4, 20, 20, 4, 140, 4, 156, 20, 156, 140, 140, 156, 20, 156, 4, 140);
            r.Polygon(Art.Hex("0c1323"), 7, 22, 22, 7, 138, 7, 153, 22, 153, 138, 138, 153, 22, 153, 7, 138);
            // These rows span x 40–120, inside the middle slice, so they stretch along the edges.
            r.Rect(40, 6, 80, 1, Art.Hex("51445d"));
            r.Rect(40, 153, 80, 1, Art.Hex("25283f"));
            // Ornaments are drawn after the octagons because Raster overwrites pixels; drawing
            // them first would let the octagons cover them.
            Corner(r, false, false); Corner(r, true, false); Corner(r, false, true); Corner(r, true, true);
            // Gems are placed in absolute coordinates near the top-right and bottom-left corners
            // without mirroring, so only those two corners carry them.
            r.Polygon(Art.Hex("40225f"), 145, 9, 156, 18, 154, 31, 145, 22);
            r.Polygon(Art.Hex("c17aff"), 146, 10, 154, 18, 151, 22, 145, 20);
            r.Polygon(Art.Hex("f1d8ff"), 146, 10, 148, 18, 145, 20);
            r.Polygon(Art.Hex("7650c4"), 148, 18, 154, 18, 151, 27, 145, 20);
            r.Polygon(Art.Hex("c17aff"), 8, 135, 15, 142, 15, 150, 6, 144);
            r.Polygon(Art.Hex("f1d8ff"), 8, 135, 10, 143, 6, 144);
            return r.Build("Frame");
        }

        /// <summary>
        /// The ornament is written in top-left coordinates, and the Mirror flags reflect it into
        /// the other corners. The flags are cleared at the end because every later Polygon call on
        /// this Raster would otherwise be mirrored too.
        /// </summary>
        private static void Corner(Raster r, bool right, bool bottom) {
            r.MirrorX = right; r.MirrorY = bottom;
            r.Polygon(Art.Hex("171522"), 1,24, 24,1, 43,1, 39,11, 28,11, 12,28, 12,40, 3,46, 1,40);
            r.Polygon(Art.Hex("b5a6ac"), 3,24, 24,3, 40,3, 37,9, 26,9, 9,27, 9,39, 4,43);
            r.Polygon(Art.Hex("fff3da"), 3,24, 24,3, 31,3, 24,9, 9,25, 9,29);
            r.Polygon(Art.Hex("dbcec1"), 9,25, 24,9, 28,12, 14,28, 9,39);
            r.Polygon(Art.Hex("8f8192"), 28,9, 37,9, 33,15, 26,15, 24,9);
            r.Polygon(Art.Hex("f0e4d0"), 24,3, 40,3, 37,9, 28,9);
            r.Polygon(Art.Hex("5a5367"), 13,29, 16,26, 15,35, 9,42, 9,39);
            r.MirrorX = r.MirrorY = false;
        }

        /// <summary>
        /// Returns the cached texture, or draws a new one. Shapes use white and a light grey
        /// `shade`, so the tint from Draw sets the colour while the grey parts read as shading. The
        /// few fixed dark colours stay dark whatever the tint.
        /// </summary>
        private static Texture2D GlyphTexture(Glyph key) {
            if (glyphs.TryGetValue(key, out Texture2D cached) && cached) return cached;
            Raster r = new(32, 32);
            Color white = Color.white;
            Color shade = new(.67f,.70f,.78f);
            switch (key) {
                case Glyph.Sword:
                case Glyph.Crossed:
                    r.Polygon(white, 7, 22, 23, 4, 28, 3, 27, 9, 11, 25);
                    r.Line(6, 19, 14, 27, 3f, shade);
                    r.Line(5, 28, 9, 24, 4f, white);
                    if (key == Glyph.Crossed) {
                        r.Polygon(shade, 23, 22, 7, 4, 3, 3, 4, 9, 20, 25);
                        r.Line(18, 27, 26, 19, 3f, white);
                        r.Line(23, 24, 27, 28, 4f, shade);
                    }
                    break;
                case Glyph.Star:
                case Glyph.Burst:
                case Glyph.Sun:
                    // Number of tips per shape: Star 6, Sun 8, Burst 9. Vertices alternate between
                    // an outer radius of 14 and an inner radius of 7 (5 for Burst, giving sharper
                    // spikes). This gives 2 × points vertices, or points × 4 floats.
                    int points = key == Glyph.Sun ? 8 : key == Glyph.Star ? 6 : 9;
                    float[] star = new float[points * 4];
                    for (int d = 0; d < points * 2; d++) {
                        // Starting at −π/2 puts the first tip straight up, because raster y grows
                        // downward. For example, the Star's 12 vertices are 30° apart.
                        float angle = d * Mathf.PI / points - Mathf.PI / 2f;
                        float radius = (d & 1) == 0 ? 14f : (key == Glyph.Burst ? 5f : 7f);
                        star[d * 2] = 16 + Mathf.Cos(angle) * radius;
                        star[d * 2 + 1] = 16 + Mathf.Sin(angle) * radius;
                    }
                    r.Polygon(white, star);
                    if (key == Glyph.Sun) r.Disc(16, 16, 6f, shade);
                    break;
                case Glyph.Heart:
                case Glyph.HeartPlus:
                    r.Polygon(white, 3, 9, 7, 5, 12, 5, 16, 9, 20, 5, 25, 5, 29, 9, 29, 16, 16, 28, 3, 16);
                    r.Polygon(shade, 16, 12, 20, 8, 26, 8, 26, 16, 16, 25);
                    // HeartPlus adds a 13-texel plus over the lower-right of the heart, running
                    // past the 32-texel edge where the Raster clamps it.
                    if (key == Glyph.HeartPlus) { r.Rect(22, 18, 4, 13, white); r.Rect(18, 22, 13, 4, white); }
                    break;
                case Glyph.Shield:
                    r.Polygon(white, 4, 4, 16, 7, 28, 4, 27, 20, 16, 29, 5, 20);
                    r.Polygon(shade, 16, 10, 25, 8, 24, 19, 16, 25);
                    break;
                case Glyph.Boot:
                    r.Polygon(white, 10,3, 23,3, 22,20, 29,24, 29,29, 5,29, 4,24, 10,19);
                    r.Rect(5,26,24,3,shade);
                    break;
                case Glyph.Clock:
                    r.Ring(16,16,12,3,white); r.Line(16,7,16,16,3f,white); r.Line(16,16,22,20,3f,shade);
                    r.Polygon(white, 2,5, 11,4, 5,13);
                    break;
                case Glyph.Bolt:
                    r.Polygon(white, 19,2, 6,18, 14,18, 10,30, 27,11, 18,12);
                    r.Polygon(shade, 18,12, 27,11, 15,22, 17,16, 11,16);
                    break;
                case Glyph.Coin:
                    r.Polygon(white, 9,3, 23,3, 29,9, 29,23, 23,29, 9,29, 3,23, 3,9);
                    r.Ring(16,16,9,2,shade); r.Polygon(shade, 16,8, 22,16, 16,24, 10,16);
                    break;
                case Glyph.Crystal:
                case Glyph.Arcane:
                    r.Polygon(white, 16,2, 28,15, 17,30, 4,16);
                    r.Polygon(shade, 16,2, 18,15, 17,30, 28,15);
                    if (key == Glyph.Arcane) r.Polygon(new Color(.28f,.22f,.40f), 16,9, 22,16, 16,23, 10,16);
                    break;
                case Glyph.Fire:
                    r.Polygon(white, 16,2, 18,11, 23,7, 22,15, 28,16, 27,24, 22,29, 10,29, 4,23,
                        5,16, 10,11, 10,18, 15,13);
                    r.Polygon(shade, 17,14, 21,24, 17,29, 12,25);
                    break;
                case Glyph.Frost:
                    // Six spokes, 60° apart, each 14 texels long. A 6-texel barb branches from 62%
                    // along each spoke at the spoke angle plus 2 radians.
                    for (int d = 0; d < 6; d++) {
                        float a = d * Mathf.PI / 3f;
                        Vector2 end = new(16 + Mathf.Cos(a) * 14, 16 + Mathf.Sin(a) * 14);
                        r.Line(16,16,end.x,end.y,2.6f,white);
                        Vector2 branch = Vector2.Lerp(new Vector2(16,16), end, .62f);
                        r.Line(branch.x,branch.y,end.x + Mathf.Cos(a + 2) * 6,
                            end.y + Mathf.Sin(a + 2) * 6,2,white);
                    }
                    break;
                case Glyph.Rain:
                    // Three rain streaks 9 texels apart, each a white upper stroke and a shaded
                    // lower stroke with a small triangular tip.
                    for (int d = 0; d < 3; d++) {
                        r.Line(4+d*9,8,10+d*9,16,2.4f,white);
                        r.Polygon(white,5+d*9,16,10+d*9,16,10+d*9,11);
                        r.Line(3+d*9,18,9+d*9,26,2.4f,shade);
                        r.Polygon(shade,4+d*9,26,9+d*9,26,9+d*9,21);
                    }
                    break;
                case Glyph.Arrow:
                    r.Line(4,26,25,6,4,white);
                    r.Polygon(white,15,4, 29,3, 28,17);
                    r.Line(3,17,12,8,2.4f,shade); r.Line(12,29,22,19,2.4f,shade);
                    break;
                case Glyph.Wave:
                    r.Polygon(white,2,18, 7,10, 16,6, 24,8, 28,14, 20,11, 13,12, 11,18,
                        18,22, 28,20, 31,24, 20,28, 9,26);
                    r.Line(3,29,27,29,2,shade);
                    break;
                case Glyph.Spiral:
                    // 28 short segments, each turning .27 rad and shrinking the radius by .36. The
                    // spiral goes from radius 14 to 3.92 over 7.56 rad, about 1.2 turns.
                    for (int d = 0; d < 28; d++) {
                        float a = d * .27f, b = (d + 1) * .27f, ra = 14f - d * .36f, rb = 14f - (d + 1) * .36f;
                        r.Line(16 + Mathf.Cos(a) * ra, 16 + Mathf.Sin(a) * ra,
                            16 + Mathf.Cos(b) * rb, 16 + Mathf.Sin(b) * rb, 3, white);
                    }
                    break;
                case Glyph.Hammer:
                    r.Line(8,28,21,12,6,shade);
                    r.Polygon(white,8,7, 15,1, 30,13, 24,20);
                    r.Polygon(shade,24,20, 30,13, 30,17, 25,23);
                    break;
                case Glyph.Shears:
                    r.Polygon(white,13,18, 23,3, 26,2, 25,5, 16,19);
                    r.Polygon(shade,19,18, 9,3, 6,2, 7,5, 16,19);
                    r.Disc(16,18,2,white); r.Ring(10,25,5,2,white); r.Ring(22,25,5,2,shade);
                    break;
                case Glyph.Glass:
                    r.Polygon(white,16,2, 27,9, 25,24, 16,30, 7,24, 5,9);
                    r.Polygon(shade,16,2, 16,30, 7,24, 5,9);
                    r.Line(11,8,20,20,1.6f,new Color(.28f,.22f,.40f));
                    break;
                case Glyph.Brand:
                    r.Rect(12,8,8,19,shade);
                    r.Polygon(white,16,1, 21,8, 19,12, 13,12, 11,8);
                    r.Rect(8,26,16,4,white); r.Polygon(white,16,14, 20,19, 16,24, 12,19);
                    break;
                case Glyph.Lotus:
                    r.Polygon(shade,4,12, 14,18, 14,26, 7,22);
                    r.Polygon(shade,28,12, 18,18, 18,26, 25,22);
                    r.Polygon(white,16,4, 21,16, 16,26, 11,16);
                    r.Line(4,29,28,29,2,shade);
                    break;
                case Glyph.Penumbra:
                    r.Ring(16,16,13,3,white); r.Disc(16,16,9,shade);
                    r.Disc(19,14,8,new Color(.20f,.18f,.30f));
                    break;
                case Glyph.Gate:
                    r.Rect(6,8,5,22,white); r.Rect(21,8,5,22,white); r.Rect(3,4,26,5,white);
                    r.Rect(11,11,10,19,shade);
                    break;
                case Glyph.Feather:
                    r.Polygon(white,26,3, 28,8, 13,24, 8,24);
                    r.Polygon(shade,26,3, 8,24, 6,19, 20,6);
                    r.Line(27,4,4,28,2,white);
                    break;
                case Glyph.Lantern:
                    r.Ring(16,6,4,2,shade);
                    r.Rect(9,9,14,3,white); r.Rect(10,12,6,13,white); r.Rect(16,12,6,13,shade);
                    r.Rect(9,25,14,3,white);
                    r.Polygon(new Color(.28f,.22f,.40f),16,15, 18,19, 16,22, 14,19);
                    break;
                case Glyph.Root:
                    r.Line(16,29,16,7,4,white);
                    r.Line(16,18,5,9,3,white); r.Line(16,20,28,11,3,white); r.Line(16,10,23,4,3,white);
                    r.Polygon(white,2,5, 11,7, 8,14); r.Polygon(shade,24,5, 30,7, 26,14);
                    break;
                case Glyph.Soul:
                    r.Polygon(white,8,7, 16,3, 24,7, 27,15, 24,22, 27,29, 19,25, 16,29, 12,25, 6,29, 8,21, 5,15);
                    r.Rect(10,12,4,4,new Color(.25f,.30f,.40f)); r.Rect(19,12,4,4,new Color(.25f,.30f,.40f));
                    break;
                case Glyph.Mirror:
                    r.Polygon(white,8,3, 24,3, 28,8, 28,25, 24,29, 8,29, 4,25, 4,8);
                    r.Polygon(shade,10,6, 22,6, 25,10, 25,23, 22,26, 10,26, 7,23, 7,10);
                    r.Line(10,21,22,9,2.4f,white);
                    break;
                case Glyph.Bee:
                    r.Polygon(white,15,15, 7,3, 2,5, 3,14, 11,19);
                    r.Polygon(shade,17,15, 25,3, 30,5, 29,14, 21,19);
                    r.Polygon(white,12,12, 20,12, 24,20, 20,28, 16,31, 12,28, 8,20);
                    r.Rect(10,19,12,3,shade); r.Rect(12,25,8,2,shade);
                    break;
                case Glyph.Honey:
                    r.Polygon(white,9,3, 23,3, 30,16, 23,29, 9,29, 2,16);
                    r.Polygon(shade,11,7, 21,7, 26,16, 21,25, 11,25, 6,16);
                    r.Polygon(white,16,10, 21,18, 19,22, 13,22, 11,18);
                    break;
            }
            // The texture is cached even if no case drew anything. A Glyph without a case would
            // therefore stay a transparent icon until Reset.
            Texture2D result = r.Build(key.ToString()); glyphs[key] = result; return result;
        }

        /// <summary>
        /// Drawing canvas in texture-sized logical units with y pointing down. Every shape
        /// overwrites the samples it covers without blending. AA × AA samples per pixel are
        /// averaged in Build, which softens edges even though the texture uses point filtering.
        /// </summary>
        private sealed class Raster {
            private const int AA = 2;
            private readonly int width, height, highWidth, highHeight;
            private readonly Color32[] pixels;
            public bool MirrorX, MirrorY;
            public Raster(int width, int height) {
                this.width = width; this.height = height;
                highWidth = width * AA; highHeight = height * AA;
                pixels = new Color32[highWidth * highHeight];
            }
            public void Rect(float x, float y, float w, float h, Color color)
                => Polygon(color, x,y, x+w,y, x+w,y+h, x,y+h);
            /// <summary>
            /// Fills a polygon with the even-odd rule, testing each sample centre inside the
            /// clamped bounding box. Fewer than three vertices draws nothing, and an odd trailing
            /// coordinate is ignored.
            /// </summary>
            public void Polygon(Color color, params float[] coordinates) {
                int n = coordinates.Length / 2; if (n < 3) return;
                float minX = width, minY = height, maxX = 0, maxY = 0;
                for (int i = 0; i < n; i++) {
                    // Mirroring rewrites the coordinate array in place. This is harmless for the
                    // params arrays built at each call, but a caller passing its own array would
                    // get it modified.
                    if (MirrorX) coordinates[i * 2] = width - coordinates[i * 2];
                    if (MirrorY) coordinates[i * 2 + 1] = height - coordinates[i * 2 + 1];
                    minX = Mathf.Min(minX, coordinates[i * 2]); maxX = Mathf.Max(maxX, coordinates[i * 2]);
                    minY = Mathf.Min(minY, coordinates[i * 2 + 1]); maxY = Mathf.Max(maxY, coordinates[i * 2 + 1]);
                }
                Color32 paint = color;
                for (int y = Mathf.Clamp(Mathf.FloorToInt(minY * AA), 0, highHeight);
                     y < Mathf.Clamp(Mathf.CeilToInt(maxY * AA), 0, highHeight); y++) {
                    for (int x = Mathf.Clamp(Mathf.FloorToInt(minX * AA), 0, highWidth);
                         x < Mathf.Clamp(Mathf.CeilToInt(maxX * AA), 0, highWidth); x++) {
                        // Sample centre in logical units. At AA = 2, sample column 5 sits at x =
                        // 2.75.
                        float px = (x + .5f) / AA, py = (y + .5f) / AA;
                        bool inside = false;
                        for (int i = 0, j = n - 1; i < n; j = i++) {
                            float xi = coordinates[i * 2], yi = coordinates[i * 2 + 1];
                            float xj = coordinates[j * 2], yj = coordinates[j * 2 + 1];
                            // The straddle test is only true when the edge spans py, so yj − yi is
                            // never zero in the division.
                            if (((yi > py) != (yj > py)) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
                        }
                        if (inside) pixels[y * highWidth + x] = paint;
                    }
                }
            }
            /// <summary>
            /// Draws a segment as a quad `thickness` wide with square ends flush with the
            /// endpoints. If both endpoints are the same, the direction normalizes to zero and the
            /// quad collapses, so nothing is drawn.
            /// </summary>
            public void Line(float x0, float y0, float x1, float y1, float thickness, Color color) {
                Vector2 d = new Vector2(x1 - x0, y1 - y0).normalized;
                float nx = -d.y * thickness * .5f, ny = d.x * thickness * .5f;
                Polygon(color, x0+nx,y0+ny, x1+nx,y1+ny, x1-nx,y1-ny, x0-nx,y0-ny);
            }
            /// <summary>
            /// With thickness equal to radius the inner radius is 0, so the whole disc is filled.
            /// </summary>
            public void Disc(float cx, float cy, float radius, Color color) => Ring(cx, cy, radius, radius, color);
            public void Ring(float cx, float cy, float radius, float thickness, Color color) {
                Color32 paint = color;
                float inner = Mathf.Max(0f, radius - thickness);
                for (int y = Mathf.Max(0, Mathf.FloorToInt((cy - radius) * AA));
                    y < Mathf.Min(highHeight, Mathf.CeilToInt((cy + radius) * AA)); y++) {
                    for (int x = Mathf.Max(0, Mathf.FloorToInt((cx - radius) * AA));
                        x < Mathf.Min(highWidth, Mathf.CeilToInt((cx + radius) * AA)); x++) {
                        float px = (x + .5f) / AA - cx, py = (y + .5f) / AA - cy, distance = px * px + py * py;
                        // Squared distances avoid a square root. A sample is painted when it lies
                        // between the inner and outer radius, both boundaries included.
                        if (distance <= radius * radius && distance >= inner * inner) pixels[y * highWidth + x] = paint;
                    }
                }
            }
            /// <summary>
            /// Reduces each AA × AA block to one pixel. Colour is averaged with each sample
            /// weighted by its alpha, and alpha is the plain mean; for example, two opaque white
            /// samples out of four give white at alpha 127. Fully empty blocks stay transparent
            /// black.
            /// </summary>
            public Texture2D Build(string name) {
                Color32[] output = new Color32[width * height];
                for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
                    float alpha = 0f, red = 0f, green = 0f, blue = 0f;
                    for (int yy = 0; yy < AA; yy++) for (int xx = 0; xx < AA; xx++) {
                        Color32 sample = pixels[(y * AA + yy) * highWidth + x * AA + xx];
                        alpha += sample.a; red += sample.r * sample.a; green += sample.g * sample.a; blue += sample.b * sample.a;
                    }
                    // Output rows are flipped because row 0 of a Texture2D is the bottom, while
                    // raster row 0 is the top.
                    if (alpha > 0f) output[(height - 1 - y) * width + x] =
                        new Color32((byte)(red / alpha), (byte)(green / alpha), (byte)(blue / alpha), (byte)(alpha / (AA * AA)));
                }
                // Point filtering with clamped edges and no mipmaps keeps the small pixel art
                // sharp and stops slices bleeding across the border. HideAndDontSave keeps these
                // textures out of scenes and scene unloading, which is why Reset destroys them
                // explicitly.
                Texture2D result = new(width, height, TextureFormat.RGBA32, false, false) {
                    name = "Item tooltip 01 / " + name, hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, anisoLevel = 0,
                };
                // Apply with makeNoLongerReadable true uploads the pixels and drops the CPU-side
                // copy, so these textures cannot be read or edited afterward.
                result.SetPixels32(output); result.Apply(false, true); return result;
            }
        }

        /// <summary>
        /// Shapes GlyphTexture can draw; StatIcon and PowerIcon pick one of these for each stat or
        /// power.
        /// </summary>
        private enum Glyph {
            Sword, Crossed, Star, Burst, Heart, Shield, Boot, Clock, HeartPlus, Bolt, Coin, Crystal,
            Fire, Frost, Arcane, Rain, Arrow, Wave, Spiral, Sun, Hammer, Root, Soul, Mirror, Bee, Honey,
            Shears, Glass, Brand, Lotus, Penumbra, Gate, Feather, Lantern,
        }
    }
}
