/*
 * Builds a small jewellery mesh for an item under a parent transform, using two materials: submesh
 * 0 is metal and submesh 1 is gem. Build takes the era, hash and craft tier from the item and
 * creates both materials through Surface. It then picks one shape builder: LimiterRing,
 * PrayerBeads, Ring or Amulet. Each shape builder switches submesh with Sub before adding boxes,
 * prisms or blobs, and Stone writes into whichever submesh is current. Every material and mesh
 * created here is added to owned, and the finished mesh is attached under parent with shadow
 * casting off.
 */
namespace Jalsafen
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;

    public static class Jewel16
    {
        public static void Build(Item item, Transform parent, Shader shader, List<Object> owned)
        {
            // v, the item hash, picks shape variants; craft picks how much detail and how big a
            // stone.
            var era = GearStyle.EraOf(item); int v = ItemLook16.Hash(item); int craft = GearStyle.Craft(item);
            // Metal material is era-decorated; its gems are the piece's own gems.
            var metal = Surface(shader, owned, GearStyle.TrimOf(era), MetalTint(era, item), GearStyle.Metal(era) ? 1f : 0.2f, 0f);
            Color gemCol = ItemLook16.AuraColor(item);
            // Plain physical items with no power show their rarity colour instead of the aura
            // colour; common and lower get a fixed colour.
            if (item.power == Power.None && item.ElementOf == Element.Physical) gemCol = item.rarity <= Rarity.Common ? Art.Hex("8a8f9c") : Loot.RarityColor(item.rarity);
            var gem = Surface(shader, owned, null, gemCol, 0f, 0.9f);
            // Glow strength follows the craft tier: none below 1, 0.3 at tiers 1 and 2, 0.55 from
            // 3.
            gem.SetColor("_Glow", gemCol * (craft >= 3 ? 0.55f : craft >= 1 ? 0.3f : 0f));

            var mb = new MeshBuilder();
            // The two power items override the colours set by Surface and ignore era, hash and
            // craft. The limiter ring also swaps in a white base texture so no era trim texture
            // shows through.
            if (item.power == Power.LimiterRing)
            {
                metal.SetTexture("_BaseMap", Texture2D.whiteTexture); metal.SetColor("_BaseColor", Art.Hex("5a6070")); metal.SetFloat("_Metal", 1f);
                gem.SetColor("_BaseColor", Art.Hex("ff3b4e")); gem.SetColor("_Glow", Art.Hex("ff3b4e") * 0.7f);
                LimiterRing(mb);
            }
            else if (item.power == Power.WanderingBeads)
            {
                metal.SetColor("_BaseColor", Art.Hex("c49a62")); metal.SetFloat("_Metal", 0.15f);
                gem.SetColor("_BaseColor", Art.Hex("b48cff")); gem.SetColor("_Glow", Art.Hex("b48cff") * 0.45f);
                PrayerBeads(mb);
            }
            else if (item.slot == Slot.Ring) Ring(mb, v, craft, era);
            else Amulet(mb, v, craft, era);

            // The materials array order must match the submesh indices: metal for Sub(0), gem for
            // Sub(1).
            var mesh = mb.Build("icon16 jewel");
            owned.Add(mesh);
            var ug = Art.MeshObject("jewel", mesh, new[] { metal, gem }, parent, Vector3.zero, false);
            ug.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// Some eras blend the item's dye into a base colour at 12–20%. Others return a fixed
        /// colour and ignore the dye. Eras not listed, such as Lodestar, take the default.
        /// </summary>
        internal static Color MetalTint(GearEra era, Item item)
        {
            Color dye = item.dye;
            switch (era)
            {
                case GearEra.Rustic: return Color.Lerp(Art.Hex("b08a5e"), dye, 0.15f);
                case GearEra.Hunter: return Color.Lerp(Art.Hex("e6d6b0"), dye, 0.12f);
                case GearEra.Wilds: return Art.Hex("efe4cc");
                case GearEra.Arcane: return Color.Lerp(Art.Hex("9fd8d0"), dye, 0.2f);
                case GearEra.Forged: return Art.Hex("d6dce6");
                case GearEra.Noble: return Art.Hex("ffd56a");
                case GearEra.Celestial: return Art.Hex("f2ecff");
                default: return Art.Hex("b6a6d8");          // a cool lilac
            }
        }

        // One painted surface.
        static Material Surface(Shader shader, List<Object> owned, string texture, Color colour, float metal, float gem)
        {
            var m = new Material(shader) { name = "icon16 jewel", hideFlags = HideFlags.HideAndDontSave };
            owned.Add(m);
            // A texture is set only when a name is given and it loads; otherwise the shader's own
            // default _BaseMap stays.
            Texture2D t = texture != null ? ArtAssets.Texture(texture) : null;
            if (t) m.SetTexture("_BaseMap", t);
            // Alpha is forced to 1 so the alpha of a dye or aura colour cannot leak into the
            // surface.
            colour.a = 1f;
            m.SetColor("_BaseColor", colour); m.SetFloat("_Metal", metal); m.SetFloat("_Gem", gem);
            return m;
        }

        // ---- the ring ---------------------------------------------------------------------------------------------
        static void Ring(MeshBuilder mb, int v, int craft, GearEra era)
        {
            // The band is made of 18 segments placed every 20 degrees around a circle of radius R
            // in the XY plane.
            mb.Sub(0);
            // Shank values other than 1, 2 and 3 give the single-box round band.
            int shank = v % 4;                                   // round, chased, beaded, seal
            const float R = 0.42f;
            float t = craft >= 3 ? 0.095f : 0.08f;               // the band's thickness
            for (int i = 0; i < 18; i++)
            {
                float a = i * Mathf.PI * 2f / 18f;
                // With segments every 20 degrees, only i = 4 (80 degrees) and i = 5 (100 degrees)
                // fall within 22 degrees of the top, so craft 1 and up drops exactly those two.
                if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 90f)) < 22f && craft >= 1) continue;   // the gap the stone sits in
                Vector3 o = new Vector3(Mathf.Cos(a) * R, Mathf.Sin(a) * R, 0f);
                var rot = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg);
                // The beaded shank alternates fat and thin segments, scaled by 1.15 and 0.85.
                float fat = shank == 2 ? (i % 2 == 0 ? 1.15f : 0.85f) : 1f;
                if (shank == 1)   // chased: two rails side by side
                {
                    mb.Box(o + rot * new Vector3(0f, 0f, -0.045f), new Vector3(t * 0.7f, 0.16f, t * 0.55f) * fat, rot);
                    mb.Box(o + rot * new Vector3(0f, 0f, 0.045f), new Vector3(t * 0.7f, 0.16f, t * 0.55f) * fat, rot);
                }
                else mb.Box(o, new Vector3(t, 0.17f, 0.14f) * fat, rot);
            }
            // The bezel sits over the split where the band opens at the top.
            Vector3 bez = new Vector3(0f, R + 0.06f, 0f);
            // Craft 0 gets the plate and stops here, with no cup and no stone. A seal shank at
            // craft 1 or 2 gets the plate and then still gets the cup and stone.
            if (craft <= 0 || shank == 3 && craft <= 2)
            {
                // A flat plate with a cap on it: the plain thing.
                mb.Box(bez, new Vector3(0.3f, 0.1f, 0.22f));
                mb.Box(bez + new Vector3(0f, 0.06f, 0f), new Vector3(0.2f, 0.03f, 0.15f));
                if (craft <= 0) return;
            }
            // The bezel: a low cup, so the stone is held rather than stuck on.
            mb.Box(bez + new Vector3(0f, -0.02f, 0f), new Vector3(0.24f, 0.07f, 0.2f));
            // Four prongs are set at 45, 135, 225 and 315 degrees on an ellipse 0.12 wide and 0.1
            // deep.
            if (craft >= 2)
            {
                for (int i = 0; i < 4; i++)
                {
                    float a = Mathf.PI * 0.25f + i * Mathf.PI / 2f;
                    mb.Box(bez + new Vector3(Mathf.Cos(a) * 0.12f, 0.1f, Mathf.Sin(a) * 0.1f), new Vector3(0.04f, 0.14f, 0.04f));
                }
            }
            if (craft >= 4)
            {
                // Filigree: small spikes standing off the bezel, like thorns of a little crown.
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3f;
                    // The tilt axis turns with a, so each of the six spikes leans a different way.
                    var rr = Quaternion.Euler(Mathf.Sin(a) * 18f, 0f, -Mathf.Cos(a) * 18f);
                    mb.Box(bez + new Vector3(Mathf.Cos(a) * 0.2f, 0.2f, Mathf.Sin(a) * 0.16f), new Vector3(0.035f, 0.2f, 0.035f), rr);
                }
            }
            // The stone. Its size grows with the craft tier.
            mb.Sub(1);
            float s = craft >= 4 ? 0.2f : craft == 3 ? 0.17f : craft == 2 ? 0.14f : 0.11f;
            // The stone is raised by 0.1 + 0.4 * s above the bezel; at craft 4, s = 0.2 gives
            // 0.18.
            Stone(mb, bez + new Vector3(0f, 0.1f + s * 0.4f, 0f), s, craft);
            // Side stones are 45% of the main stone's size and are always cut at craft 2, so they
            // get 6 facets.
            if (craft >= 3) { Stone(mb, bez + new Vector3(-0.2f, -0.04f, 0f), s * 0.45f, 2); Stone(mb, bez + new Vector3(0.2f, -0.04f, 0f), s * 0.45f, 2); }
        }

        // ---- the amulet -------------------------------------------------------------------------------------------
        static void Amulet(MeshBuilder mb, int v, int craft, GearEra era)
        {
            mb.Sub(0);
            // The chain: small links dropping from the neck to the crown of the fitting.
            Vector3 crown = new Vector3(0f, -0.12f, 0f);
            // For each side, 7 links run from the shoulder at x = ±0.46 down toward the crown. f
            // covers 0 to 1 inclusive, so both end links land exactly on those points.
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < 7; i++)
                {
                    float f = i / 6f;
                    Vector3 at = Vector3.Lerp(new Vector3(side * 0.46f, 0.62f, 0f), crown + new Vector3(side * 0.05f, 0.14f, 0f), f);
                    // The droop is zero at both ends and reaches 0.05 at the middle link, i = 3.
                    at.y -= Mathf.Sin(f * Mathf.PI) * 0.05f;                  // the catenary droop
                    // Links alternate between 45 and 90 degrees of roll.
                    mb.Box(at, new Vector3(0.055f, 0.055f, 0.055f), Quaternion.Euler(0f, 0f, 45f + i % 2 * 45f));
                }
            // The fitting body, of the era's forms.
            int child = v / 4 % 3;
            var body = crown + new Vector3(0f, -0.14f, 0f);
            switch (era)
            {
                case GearEra.Rustic: case GearEra.Hunter: case GearEra.Wilds:
                    if (child == 0) { mb.Prism(body + new Vector3(0, -0.2f, 0), 0f, 0.08f, 0.32f, 6, 0f); mb.Box(body + new Vector3(0, 0.1f, 0), new Vector3(0.14f, 0.06f, 0.1f)); }
                    else mb.Prism(body - new Vector3(0, 0.06f, 0.03f), 0.2f, 0.2f, 0.06f, 8, Mathf.PI / 8f);
                    break;
                case GearEra.Arcane:
                    mb.Box(body, new Vector3(0.3f, 0.38f, 0.06f)); mb.Box(body + new Vector3(0, 0.22f, 0), new Vector3(0.12f, 0.06f, 0.06f));
                    break;
                case GearEra.Noble:
                    mb.Prism(body - new Vector3(0, 0.03f, 0.03f), 0.2f, 0.2f, 0.06f, 12, 0f);   // a star-edged roundel
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI / 4f;
                        mb.Box(body + new Vector3(Mathf.Cos(a) * 0.27f, Mathf.Sin(a) * 0.27f, 0f), new Vector3(0.05f, 0.1f, 0.04f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg - 90f));
                    }
                    break;
                // Forged, and any era not named here, falls through to the default fitting.
                case GearEra.Celestial: case GearEra.Lodestar: // a crossed cruciform medallion
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * Mathf.PI / 2f;
                        mb.Box(body + new Vector3(Mathf.Cos(a) * 0.14f, Mathf.Sin(a) * 0.14f, 0f), new Vector3(0.09f, 0.26f, 0.05f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + 90f));
                    }
                    break;
                default:
                    // The plain fitting: a disc, or for one variant a ring of rays.
                    if (child == 2)
                        for (int i = 0; i < 9; i++)
                        {
                            // Nine rays are spread from 0.5 to 5.8 radians, leaving an open arc of
                            // about 0.98 radians on the +X side.
                            float a = Mathf.Lerp(0.5f, 5.8f, i / 8f);
                            mb.Box(body + new Vector3(Mathf.Cos(a) * 0.2f, Mathf.Sin(a) * 0.2f, 0f), new Vector3(0.08f, 0.1f, 0.06f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg));
                        }
                    else mb.Prism(body - new Vector3(0f, 0.03f, 0.03f), 0.2f, 0.2f, 0.06f, 10, 0f);
                    break;
            }
            // At craft 4 and up, six spikes ring the fitting at radius 0.34, offset 30 degrees
            // from the axes.
            if (craft >= 4)
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3f + Mathf.PI / 6f;
                    mb.Box(body + new Vector3(Mathf.Cos(a) * 0.34f, Mathf.Sin(a) * 0.34f, 0f), new Vector3(0.04f, 0.12f, 0.04f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg - 90f));
                }
            // The stone, in its cap.
            if (craft <= 0) return;
            // This is reached only at craft 1 and up, so a craft 0 amulet has no gem submesh
            // geometry.
            mb.Sub(1);
            float s = craft >= 4 ? 0.16f : craft == 3 ? 0.14f : craft == 2 ? 0.11f : 0.09f;
            // The stone is pushed 0.06 forward in z so it sits in front of the fitting.
            Stone(mb, body + new Vector3(0f, 0f, 0.06f), s, craft);
        }

        // ---- the apparatus, recognisable as itself ----------------------------------------------------------------
        static void LimiterRing(MeshBuilder mb)
        {
            // A plated band with three gaps, a cap over the top, and locking tabs set in the gaps.
            mb.Sub(0);
            const float R = 0.42f;
            // There are 20 segments at 18 degrees each; the three skipped indices leave gaps that
            // the tabs below fill.
            for (int i = 0; i < 20; i++)
            {
                if (i == 2 || i == 9 || i == 15) continue;    // the gaps the locking tabs pass through
                float a = i * Mathf.PI * 2f / 20f;
                mb.Box(new Vector3(Mathf.Cos(a) * R, Mathf.Sin(a) * R, 0f), new Vector3(0.12f, 0.15f, 0.18f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg));
            }
            mb.Box(new Vector3(0f, R + 0.06f, 0f), new Vector3(0.3f, 0.12f, 0.24f));
            mb.Box(new Vector3(0f, R + 0.13f, 0.02f), new Vector3(0.2f, 0.03f, 0.2f));

            mb.Sub(1);   // the locking tabs, in the gem's colour
            // Each gap gets two gem-coloured pieces: a tab in the band and a small spur further
            // out at R + 0.1.
            foreach (int gap in new[] { 2, 9, 15 })
            {
                float a = gap * Mathf.PI * 2f / 20f;
                mb.Box(new Vector3(Mathf.Cos(a) * R, Mathf.Sin(a) * R, 0f), new Vector3(0.05f, 0.14f, 0.1f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + 18f));
                mb.Box(new Vector3(Mathf.Cos(a) * (R + 0.1f), Mathf.Sin(a) * (R + 0.1f), 0f), new Vector3(0.03f, 0.08f, 0.04f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg - 25f));
            }
            mb.Box(new Vector3(0f, R + 0.145f, 0.05f), new Vector3(0.12f, 0.03f, 0.1f));   // the window edge
        }

        static void PrayerBeads(MeshBuilder mb)
        {
            // A mala: a ring of beads, every sixth one set apart in the gem's colour, and a tassel hanging below.
            const int n = 22;
            for (int i = 0; i < n; i++)
            {
                // The half-step offset keeps any bead off the exact top and bottom of the ring.
                float a = (i + 0.5f) * Mathf.PI * 2f / n;
                // The ring is centred at y = 0.14 and is slightly taller (0.44) than wide (0.4).
                Vector3 o = new Vector3(Mathf.Sin(a) * 0.4f, 0.14f + Mathf.Cos(a) * 0.44f, 0f);
                // i % 6 == 2 picks beads 2, 8, 14 and 20, which makes four larger beads in the gem
                // colour.
                bool apart = i % 6 == 2;
                mb.Sub(apart ? 1 : 0);
                mb.Blob(o, Vector3.one * (apart ? 0.1f : 0.085f), 5, 0.05f);
            }
            var at = new Vector3(0f, -0.36f, 0f);        // the tassel, at the bottom of the ring
            mb.Sub(1);
            mb.Blob(at, Vector3.one * 0.14f, 6, 0.05f);
            mb.Sub(0);
            mb.Box(at + new Vector3(0f, -0.14f, 0f), new Vector3(0.1f, 0.06f, 0.1f));
            // Three strands hang side by side, fanned at −9, 0 and 9 degrees.
            for (int i = -1; i <= 1; i++) mb.Box(at + new Vector3(i * 0.045f, -0.28f, 0f), new Vector3(0.035f, 0.22f, 0.035f), Quaternion.Euler(0f, 0f, i * 9f));
        }

        // A stone: a round blob at low craft, a faceted cut above it.
        static void Stone(MeshBuilder mb, Vector3 at, float size, int craft)
        {
            // Craft 0 and 1 give a round blob.
            if (craft <= 1) { mb.Blob(at, Vector3.one * size, 5, 0.05f); return; }
            // Cut stones get 8 facets at craft 4 and up, and 6 otherwise.
            int seg = craft >= 4 ? 8 : 6;
            // Both prisms use the same segment count and angle offset so the facets of the
            // pavilion and table line up.
            mb.Prism(at - new Vector3(0f, size * 0.55f, 0f), 0f, size, size * 0.55f, seg, Mathf.PI / seg);        // the pavilion
            mb.Prism(at, size, size * 0.45f, size * 0.4f, seg, Mathf.PI / seg);                                    // the table
        }
    }
}
