/*
 * Builds, or reuses from the `materials` cache, the Unity material for one character surface. The
 * inputs are a texture name, an equipment slot, a `HumanoidStyle` and a `GearLook`. Texture swaps
 * for soul, awakened and era-forged gear run first, then tint, glow and alloy are chosen, and
 * every choice is folded into a string key that decides reuse. Slot-switch helpers read the item,
 * tier, dye and glow for a slot from the `GearLook`. `AwCut` and `Orn` collect boxes and prisms
 * into per-texture-channel `MeshBuilder`s, scaled about a pivot. `AwCut.Build` merges its channels
 * into one mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        static Material Surface(string texture, string slot, HumanoidStyle st, GearLook gear, bool qualityOverlay = false)
        {
            // A surface counts as living when any `bodyGlow` channel exceeds 0.001. Living
            // surfaces skip every gear remap and take their colors from the style instead.
            bool living = st.bodyGlow.maxColorComponent > 0.001f;
            bool awake = st.awakened;
            bool soul = st.soul;
            // `eq` marks held gear: only the weapon and offhand slots, and only when equipment was
            // specified.
            bool eq = gear.equipmentSpecified &&
                      (slot == "weapon" || slot == "offhand");
            Item item = SlotItem(slot, gear);
            // Era remapping applies only when gear was specified and the slot resolves to an item;
            // otherwise the era defaults to Rustic and is unused.
            bool forged = !living && gear.equipmentSpecified && item != null;
            // Era-specific remapping needs a real item. For living surfaces, or when nothing is
            // equipped, the era stays Rustic and `forged` keeps it from being used.
            GearEra era = forged ? GearStyle.EraOf(item) : GearEra.Rustic;
            // Soul variants replace Leaf and leather only on unforged, non-living surfaces. A
            // forged soul surface keeps Leaf here and is handled by the next step.
            if (soul && !forged && !living)
            {
                if (texture == Leaf)
                    texture = "ref05_cloth_soul";
                else if (texture == "ref05_leather")
                    texture = "ref05_leather_soul";
            }
            // This runs after the swap above, so soul cloth from that swap and a forged Leaf both
            // end up as `ReaperCloth20(gear)`.
            if (soul && !living &&
                (texture == "ref05_cloth_soul" || texture == Leaf))
                texture = ReaperCloth20(gear);
            bool plainCloth = false;
            // Awakened armor slots trade authored cloth, leather and hair for plain textures.
            // Purple cloth becomes Shade on the head and Cloth20 elsewhere. Leather or Shade
            // becomes Shade on feet or head and Cloth20 elsewhere. Any hair texture becomes Shade.
            if (awake && !living && slot != "weapon" && slot != "offhand")
            {
                string before = texture;
                if (texture == "ref05_cloth_purple")
                    texture = slot == "head" ? Shade : Cloth20;
                else if (texture == "ref05_leather" || texture == Shade)
                    texture = slot == "feet" || slot == "head" ? Shade : Cloth20;
                else if (texture.StartsWith("ref05_hair_",
                    StringComparison.Ordinal))
                    texture = Shade;
                // `plainCloth` is set when the awakened swap changed the texture or left it as
                // Cloth20 or Shade. For example, chest leather becomes Cloth20 and gives true.
                // Later this blocks the era remap and the glow map, and it forces a near-white
                // dye.
                plainCloth = texture != before ||
                    texture == Cloth20 || texture == Shade;
            }
            // The pre-remap name is kept so `GearStyle.PixelsFor` can pick pixels from both the
            // declared and the remapped texture.
            string declaredTexture = texture;
            if (forged && !plainCloth)
                texture = GearStyle.Remap(texture, era, eq,
                    GearStyle.Craft(item));
            bool metal = GearStyle.IsEraMetal(texture);
            bool quality = texture == "ref05_quality_steel_blue" ||
                texture == "ref05_quality_obsidian" ||
                texture == "ref05_quality_bronze";
            bool jade = texture == "ref05_quality_jade";
            bool metallic = texture == "ref05_gold" ||
                texture == "ref05_steel" || quality || metal;
            Color tint = Color.white;
            Color glow = Color.black;
            // The alloy comes from the era metal when there is one. Otherwise gold, bronze quality
            // or jade name themselves, and everything else falls back to "steel".
            string alloy = metal ? GearStyle.AlloyOf(texture)
                : texture == "ref05_gold" ? "gold"
                : texture == "ref05_quality_bronze" ? "bronze"
                : jade ? "jade" : "steel";
            var colChant = ReferenceEquipmentCatalog.PaletteDye(
                SlotDye(slot, gear));
            // Only the four armor slots have a piece item. Weapon and offhand get null here, so
            // `piece` is false for them.
            Item pieceItem = slot == "head" ? gear.helmItem
                : slot == "chest" ? gear.chestItem
                : slot == "hands" ? gear.handsItem
                : slot == "feet" ? gear.feetItem : null;
            bool piece = gear.equipmentSpecified && pieceItem != null;
            // Unknown slots give tier -1, so every `tier >= 2` test below fails for them.
            int tier = SlotTier(slot, gear);
            if (living)
            {
                // Living tint picks skin, pants or tunic color and pulls it 12% toward the accent.
                // Alpha is forced to 1 and glow is 16% of `bodyGlow`. Clearing `metallic` also
                // keeps the metal shader and the maker's finish away from living surfaces.
                tint = texture == "ref05_skin" ? st.skin
                    : texture == Shade ? st.pants : st.tunic;
                tint = Color.Lerp(tint, st.accent, 0.12f);
                tint.a = 1f;
                glow = st.bodyGlow * 0.16f;
                metallic = false;
            }
            else if (metallic)
            {
                // Plain steel on an armor piece or on tier-2+ gear takes its alloy from the dye,
                // but only when not forged, not held and not a quality overlay.
                if (texture == "ref05_steel" && !forged && !eq && !qualityOverlay &&
                    (tier >= 2 || piece))
                    alloy = CharacterArt.Alloy(colChant);
                // Higher-tier or equipped pieces get a faint 10% dye. Other metals stay untinted
                // white.
                tint = (tier >= 2 || piece)
                    ? Color.Lerp(Color.white, colChant, 0.1f) : Color.white;
                // Bronze-alloy steel is darkened by a per-channel multiply. Its image is also
                // swapped to the gold pixels further down.
                if (texture == "ref05_steel" && alloy == "bronze")
                    tint *= new Color(0.68f, 0.61f, 0.48f);
                glow = SlotGlow(slot, gear) *
                    (qualityOverlay ? 0.025f : 0.15f);
            }
            else if (piece && (texture.StartsWith("ref05_cloth_", StringComparison.Ordinal) ||
                texture == "ref05_leather" || texture == "era_rawhide" ||
                (texture == Shade && slot != "head")))
            {
                // Dye strength for cloth and leather armor comes from the era when forged, else
                // 0.42 for rawhide and 0.48 for cloth. For example, white lerped to a dye of (0.5,
                // 0, 0) at 0.42 gives (0.79, 0.58, 0.58).
                bool rawhide = texture == "ref05_leather" ||
                    texture == "era_rawhide";
                tint = Color.Lerp(Color.white, colChant,
                    forged ? GearStyle.DyeWeight(era, rawhide)
                        : rawhide ? 0.42f : 0.48f);
                if (forged && era == GearEra.Celestial && !rawhide)
                    tint = Color.Lerp(tint, Color.white, 0.35f);
                // Soul surfaces keep only 45% of the dyed offset from white.
                if (soul)
                    tint = Color.Lerp(Color.white, tint, 0.45f);
                // Plain awakened cloth replaces every earlier tint with a 5% dye, so this check
                // has to stay last in the branch.
                if (plainCloth)
                    tint = Color.Lerp(Color.white, colChant, 0.05f);
                tint.a = 1f;
                glow = SlotGlow(slot, gear) * 0.035f;
            }
            else if (texture.StartsWith("ref05_cloth_", StringComparison.Ordinal) && tier >= 2)
                // Other slots keep the authored colorways, mildly showing rarity.
                tint = Color.Lerp(Color.white, colChant, 0.08f);
            // Held weapons and offhands override the tint and glow from the branches above. Wood
            // and leather take 40% dye, other non-metals 16%, gold 12% and other metals 28%.
            if (eq && !living)
            {
                if (!metallic)
                    tint = Color.Lerp(Color.white, colChant,
                        texture == "ref05_wood" || texture == "ref05_leather"
                            ? 0.4f : 0.16f);
                else
                    tint = Color.Lerp(Color.white, colChant,
                        texture == "ref05_gold" ? 0.12f : 0.28f);
                glow = SlotGlow(slot, gear) * (metallic ? 0.025f : 0.08f);
            }
            // Quality and jade surfaces never glow, whatever the branches above chose.
            if ((quality || jade) && !living)
                glow = Color.black;
            // Lodestar surfaces discard all dye and glow.
            if (GearStyle.IsLodestarSurface(texture) && !living)
            {
                tint = Color.white;
                glow = Color.black;
            }
            // Steel tinted as a non-steel alloy shares the gold pixels. For example, steel with
            // alloy "bronze" loads the image "ref05_gold".
            string shared = metallic && texture == "ref05_steel" && alloy != "steel"
                ? "ref05_gold" : texture;
            string imagePath = forged && !plainCloth
                ? GearStyle.PixelsFor(declaredTexture, shared) : shared;
            // The key holds every input that changes the material, so two surfaces with equal key
            // parts share one instance. Finish and seam tokens are appended below when they apply.
            string key = imagePath + "|" + alloy + "|" + metallic + "|" +
                tint + "|" + glow;
            Rarity finish = Rarity.Common;
            // `ReferenceMetalFinish.Eligible` is only reached for non-living, metallic,
            // non-lodestar surfaces. Otherwise `finish` stays Common and `makers` is false.
            bool makers = !living && metallic &&
                !GearStyle.IsLodestarSurface(texture) &&
                ReferenceMetalFinish.Eligible(st, gear, slot, texture,
                    out finish);
            if (makers)
                key += ReferenceMetalFinish.CacheToken(st, finish,
                    ReferenceMetalFinish.ItemFor(gear, slot));
            // Only forged, non-plain surfaces can carry a glow map.
            string glowTex = forged && !plainCloth
                ? GearStyle.GlowMapOf(shared) : null;
            Color seam = Color.black;
            if (glowTex != null)
            {
                // Seam heat comes from era and craft. Held gear is capped at 0.6. A non-positive
                // heat drops the glow map entirely, so no seam token enters the key.
                float heat = GearStyle.SeamGlow(era, GearStyle.Craft(item));
                if (eq) heat = Mathf.Min(heat, 0.6f);
                if (heat > 0f)
                {
                    seam = GearStyle.GlowOf(era, SlotGlow(slot, gear)) * heat;
                    key += "|seam" + seam;
                }
                else glowTex = null;
                // Images whose path ends in "_s", or lodestar images ending in "_h", use their own
                // "_glow" texture instead of the era glow map.
                if (glowTex != null && imagePath.EndsWith("_s",
                    StringComparison.Ordinal))
                    glowTex = imagePath + "_glow";
                else if (glowTex != null &&
                    GearStyle.IsLodestarSurface(shared) &&
                    imagePath.EndsWith("_h", StringComparison.Ordinal))
                    glowTex = imagePath + "_glow";
            }
            // The cache is checked before the texture is loaded, so a cached material skips the
            // 32×32 check below.
            if (materials.TryGetValue(key, out Material cached)) return cached;
            var pixels = ArtAssets.Texture(imagePath);
            // Every surface image must load as exactly 32×32. Anything else throws instead of
            // building a material.
            if (!pixels || pixels.width != 32 || pixels.height != 32)
                throw new InvalidOperationException(
                    "Reference05 requires authored PNG32: " + imagePath);
            Material mat;
            // Jade builds on the steel metal base but keeps its own tint and glow.
            if (metallic || (jade && !living))
            {
                mat = new Material(Art.Metal(jade ? "steel" : alloy, tint,
                    glow));
                mat.SetTexture("_BaseMap", pixels);
                mat.SetTexture("_MainTex", pixels);
                if (quality || jade)
                {
                    // Quality and jade surfaces get fixed metalness and smoothness values. Jade
                    // falls through to metalness 0 and smoothness 0.4. `_Smoothness` and
                    // `_Glossiness` are both set with the same value.
                    float metalness = texture == "ref05_quality_steel_blue"
                        ? 0.78f
                        : texture == "ref05_quality_obsidian" ? 0.48f
                        : texture == "ref05_quality_bronze" ? 0.82f : 0f;
                    float smoothness = texture == "ref05_quality_bronze"
                        ? 0.42f : texture == "ref05_quality_jade"
                        ? 0.4f : 0.48f;
                    mat.SetFloat("_Metallic", metalness);
                    mat.SetFloat("_Smoothness", smoothness);
                    mat.SetFloat("_Glossiness", smoothness);
                }
                else if (alloy == "gold")
                {
                    mat.SetFloat("_Metallic", 0.88f);
                    mat.SetFloat("_Smoothness", 0.56f);
                    mat.SetFloat("_Glossiness", 0.56f);
                }
            }
            else mat = new Material(Art.Mat(imagePath, tint, glow, 0.05f));
            // The lodestar metal values are applied after the alloy-specific ones above, so they
            // replace them.
            if (GearStyle.IsLodestarSurface(shared) && metallic && !living)
            {
                mat.SetFloat("_Metallic", 0.62f);
                mat.SetFloat("_Smoothness", 0.2f);
                mat.SetFloat("_Glossiness", 0.2f);
            }
            // The maker's finish is applied after the base properties, so it can adjust them.
            if (makers)
                ReferenceMetalFinish.Apply(mat, shared, alloy, st, finish,
                    ReferenceMetalFinish.ItemFor(gear, slot));
            if (glowTex != null)
            {
                var glowMap = ArtAssets.Texture(glowTex);
                if (glowMap)
                {
                    // With a maker's finish, the seam color goes into `_SeamColor`. Otherwise it
                    // drives standard emission and enables the `_EMISSION` keyword. If the glow
                    // texture fails to load, nothing is set, although the key still carries the
                    // seam token.
                    mat.SetTexture("_EmissionMap", glowMap);
                    if (makers)
                        mat.SetColor("_SeamColor", seam);
                    else
                    {
                        mat.SetColor("_EmissionColor", seam);
                        mat.EnableKeyword("_EMISSION");
                    }
                }
            }
            mat.name = "Reference05|" + shared + "|" + alloy + "|" +
                (living ? "LivingShadow" : slot);
            // The material is stored under its full key, so a later call with matching inputs
            // returns this instance.
            materials[key] = mat;
            return mat;
        }


        /// <summary>
        /// Unrecognized slots resolve to null, which keeps `forged` false in `Surface`.
        /// </summary>
        static Item SlotItem(string slot, GearLook g) => slot switch
        {
            "head" => g.helmItem, "chest" => g.chestItem,
            "hands" => g.handsItem, "feet" => g.feetItem,
            "offhand" => g.offhandItem, "weapon" => g.weaponItem,
            _ => null,
        };
        /// <summary>
        /// Tier -1 for unknown slots keeps them below every tier threshold in `Surface`.
        /// </summary>
        static int SlotTier(string slot, GearLook g) => slot switch
        {
            "head" => g.helmTier, "chest" => g.chestTier,
            "hands" => g.handsTier, "feet" => g.feetTier,
            "offhand" => g.offTier, "weapon" => g.weaponTier, _ => -1,
        };
        /// <summary>
        /// White is the neutral dye: any lerp toward it leaves the tint white.
        /// </summary>
        static Color SlotDye(string slot, GearLook g) => slot switch
        {
            "head" => g.helmTint, "chest" => g.chestTint,
            "hands" => g.handsTint, "feet" => g.feetTint,
            "offhand" => g.offTint, "weapon" => g.weaponTint,
            _ => Color.white,
        };
        /// <summary>
        /// Black leaves every glow product in `Surface` at zero for unknown slots.
        /// </summary>
        static Color SlotGlow(string slot, GearLook g) => slot switch
        {
            "head" => g.helmGlow, "chest" => g.chestGlow,
            "hands" => g.handsGlow, "feet" => g.feetGlow,
            "offhand" => g.offGlow, "weapon" => g.weaponGlow, _ => Color.black,
        };

        /// <summary>
        /// Pairs a combined mesh with its channel names, plus placement values and the `spin`,
        /// `pulse` and `sway` floats.
        /// </summary>
        sealed class AwPartMesh
        {
            public Mesh mesh;
            public string[] channels;
            public Vector3 pos, rot;
            public float spin, pulse, sway;
        }

        /// <summary>
        /// Returns without creating anything when the holder or mesh is missing. Mirroring flips
        /// the new object by a negative X scale.
        /// </summary>
        internal static void bhd(GameObject holder, string name, Mesh mesh, Material m, bool mirror = false)
        {
            if (!holder || !mesh) return;
            GameObject go = Art.MeshObject(name, mesh, m, holder.transform, Vector3.zero, false);
            if (mirror)
                go.transform.localScale = new Vector3(-1f, 1f, 1f);
        }

        /// <summary>
        /// Collects geometry into one `MeshBuilder` per named channel, created the first time the
        /// channel is used. Every position is scaled by `k` about `pivot`, then shifted by `off`;
        /// sizes are scaled by `k`.
        /// </summary>
        sealed class AwCut
        {
            public float k = 1f;
            public Vector3 off;
            public Vector3 pivot;
            public Vector3 pos, rot;
            public float spin, pulse, sway;

            readonly List<string> keys = new List<string>();
            readonly List<MeshBuilder> ch = new List<MeshBuilder>();

            /// <summary>
            /// Linear name lookup keeps channels in first-use order, which becomes submesh order in
            /// `Build`. "plate" and "trim" get a UV scale of 2.4, all others 0.5.
            /// </summary>
            MeshBuilder M(string c)
            {
                int i = keys.IndexOf(c);
                if (i < 0)
                {
                    keys.Add(c);
                    ch.Add(new MeshBuilder { uvScale = c == "plate" || c == "trim" ? 2.4f : 0.5f });
                    i = keys.Count - 1;
                }
                return ch[i];
            }

            /// <summary>
            /// Snaps an angle to the nearest 22.5° multiple. For example, 30 becomes 22.5 and 35
            /// becomes 45.
            /// </summary>
            static float Sn(float a) => Mathf.Round(a / 22.5f) * 22.5f;

            /// <summary>
            /// Example: pivot (0,1,0), `k` 2 and point (1,2,0) give (0,1,0) + (1,1,0)·2 = (2,3,0),
            /// before `off` is added.
            /// </summary>
            Vector3 P(float x, float y, float z)
            {
                Vector3 v = new Vector3(x, y, z);
                return pivot + (v - pivot) * k + off;
            }

            public void B(string c, float x, float y, float z, float sx, float sy, float sz,
                float rotX = 0, float rotY = 0, float rotZ = 0)
            {
                // X and Z rotations are snapped to 22.5° steps, but Y is used as given.
                M(c).Box(P(x, y, z), new Vector3(sx, sy, sz) * k,
                    Quaternion.Euler(Sn(rotX), rotY, Sn(rotZ)));
            }
            /// <summary>
            /// Adds the box and its mirror across X = 0. The mirror negates x, Y rotation and Z
            /// rotation.
            /// </summary>
            public void P2(string c, float x, float y, float z, float sx, float sy, float sz,
                float rotX = 0, float rotY = 0, float rotZ = 0)
            {
                B(c, x, y, z, sx, sy, sz, rotX, rotY, rotZ);
                B(c, -x, y, z, sx, sy, sz, rotX, -rotY, -rotZ);
            }
            /// <summary>
            /// The prism is drawn at the origin through a temporary transform. The start angle is
            /// 22.5° for 8 sides, 45° for 4 and 90° for 3, so a flat face points forward. The
            /// transform is reset to identity afterward; without the reset, later boxes on this
            /// channel would be moved too.
            /// </summary>
            public void Pr(string c, float x, float y, float z, float r0, float r1, float h,
                int n = 8, float ex = 0, float ey = 0, float ez = 0)
            {
                MeshBuilder mb = M(c);
                mb.xf = Matrix4x4.TRS(P(x, y, z), Quaternion.Euler(ex, ey, ez), Vector3.one);
                mb.Prism(Vector3.zero, r0 * k, r1 * k, h * k, n,
                    n == 8 ? 0.3926991f : n == 4 ? 0.7853982f : n == 3 ? 1.5707964f : 0f, true);
                mb.xf = Matrix4x4.identity;
            }
            public void Pr2(string c, float x, float y, float z, float r0, float r1, float h,
                int n = 8, float ex = 0, float ey = 0, float ez = 0)
            {
                Pr(c, x, y, z, r0, r1, h, n, ex, ey, ez);
                Pr(c, -x, y, z, r0, r1, h, n, ex, -ey, -ez);
            }
            /// <summary>
            /// Approximates an elliptical band with 8 boxes at 45° steps, each turned tangent to
            /// the curve. 2·tan(22.5°) ≈ 0.828 is the side of an octagon per unit apothem. It is
            /// scaled by the ellipse's local speed, sqrt(rx²sin² + rz²cos²), and `t·0.45` is added
            /// for overlap.
            /// </summary>
            public void Ring(string c, float y, float cz, float rx, float rz, float h, float t)
            {
                float rr = Mathf.Tan(0.3926991f) * 2f;
                for (int i = 0; i < 8; i++)
                {
                    float a = i * 0.3926991f * 2f;
                    float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    float rad = rr * Mathf.Sqrt(rx * sa * rx * sa + rz * ca * rz * ca) + t * 0.45f;
                    M(c).Box(P(ca * rx, y, cz + sa * rz), new Vector3(rad, h, t) * k,
                        Quaternion.Euler(0, -a * Mathf.Rad2Deg + 90, 0f));
                }
            }
            /// <summary>
            /// Builds a rectangular frame of four boxes. Front and back span the full width plus
            /// `t`, and the sides are shortened by `t` to fit between them. For example, hx 0.2, hz
            /// 0.1 and t 0.02 give 0.42-wide fronts and 0.18-deep sides.
            /// </summary>
            public void Wrap(string c, float y, float cz, float hx, float hz, float h, float t)
            {
                B(c, 0, y, cz + hz, hx * 2 + t, h, t);
                B(c, 0, y, cz - hz, hx * 2 + t, h, t);
                B(c, hx, y, cz, t, h, hz * 2 - t);
                B(c, -hx, y, cz, t, h, hz * 2 - t);
            }

            /// <summary>
            /// Unlike `B`, the rotation here is used as given, without snapping.
            /// </summary>
            public void Bq(string c, Vector3 p, Vector3 size, Quaternion q)
            {
                M(c).Box(P(p.x, p.y, p.z), size * k, q);
            }
            /// <summary>
            /// Lays `n` segments end to end along the pitch/roll direction, each 6% longer than its
            /// step so joints overlap. Pitch and roll grow by `step` and `rollStep`, which curls
            /// the chain. Width follows `w·taper + grow`. Thickness shrinks only when taper &lt; 1;
            /// for example, taper 0.8 multiplies `t` by 0.9 per segment. The last segment uses the
            /// `tip` channel when one is given.
            /// </summary>
            public Vector3 Chain(string c, float x, float y, float z,
                float w, float t, float seg, int n, float pitch, float step = 0f,
                float roll = 0f, float taper = 1f, float grow = 0f, string tip = null,
                float rollStep = 0f)
            {
                Vector3 o = new Vector3(x, y, z);
                for (int i = 0; i < n; i++)
                {
                    Quaternion q = Quaternion.Euler(pitch, 0f, roll);
                    Vector3 dir = q * Vector3.down;
                    Bq(i == n - 1 && tip != null ? tip : c,
                        o + dir * (seg * 0.5f),
                        new Vector3(w, seg * 1.06f, t), q);
                    o += dir * seg;
                    pitch += step;
                    roll += rollStep;
                    w = w * taper + grow;
                    if (taper < 1f) t *= Mathf.Lerp(1f, taper, 0.5f);
                }
                // The returned point is in unscaled space, since `P` is applied only inside `Bq`,
                // so it can seed another `Chain` call.
                return o;  // next span starts here
            }
            /// <summary>
            /// Places `n` boxes along a circle in the XY plane, with angles measured from +Y toward
            /// +X. Each box is one nth of the arc length, widened by 12% to close gaps. For
            /// example, r 0.5 from 0° to 90° with n 3 gives boxes about 0.293 long.
            /// </summary>
            public void Arc(string c, float cx, float cy, float cz, float r,
                float a0, float a1, int n, float w, float t)
            {
                float ch = r * Mathf.Abs(a1 - a0) * Mathf.Deg2Rad / n * 1.12f;
                for (int i = 0; i < n; i++)
                {
                    float ai = Mathf.Lerp(a0, a1, (i + 0.5f) / n);
                    float rad = ai * Mathf.Deg2Rad;
                    Bq(c, new Vector3(cx + Mathf.Sin(rad) * r, cy + Mathf.Cos(rad) * r, cz),
                        new Vector3(ch, w, t), Quaternion.Euler(0, 0, -ai));
                }
            }
            /// <summary>
            /// Spaces `n` slots evenly around a horizontal ellipse, with angles from +Z normalized
            /// to (-180, 180]. Only slots whose absolute angle lies between `from` and `to` get a
            /// box. For example, n 8 with 0–90 places boxes at 0, ±45 and ±90. Box length is π(rx +
            /// rz)/n with 10% extra.
            /// </summary>
            public void ArcH(string c, float y, float cz, float rx, float rz,
                float from, float to, int n, float h, float t, float tilt = 0f)
            {
                float ln = Mathf.PI * (rx + rz) / n * 1.1f;
                for (int i = 0; i < n; i++)
                {
                    float d = i * 360f / n;
                    if (d > 180f) d -= 360f;
                    if (Mathf.Abs(d) < from - 0.01f || Mathf.Abs(d) > to + 0.01f) continue;
                    float r = d * Mathf.Deg2Rad;
                    Bq(c, new Vector3(Mathf.Sin(r) * rx, y, cz + Mathf.Cos(r) * rz),
                        new Vector3(ln, h, t), Quaternion.Euler(tilt, d, 0));
                }
            }
            /// <summary>
            /// Centers `n` diamonds (boxes turned 45° about Z) evenly across width `w`. For
            /// example, w 1 and n 4 put them at x −0.375, −0.125, 0.125 and 0.375.
            /// </summary>
            public void Zig(string c, float w, float y, float z, int n, float size,
                float t = 0.03f)
            {
                float start = -w / 2f;
                for (int i = 0; i < n; i++)
                    B(c, start + w * (i + 0.5f) / n, y, z, size, size, t, 0, 0, 45);
            }
            public void Spike(string c, float x, float y, float z, float r, float h,
                float pitch, float roll = 0f, int n = 4)
                => Pr(c, x, y, z, r, 0, h, n, pitch, 0, roll);

            /// <summary>
            /// Each channel's mesh is built in key order and combined without merging submeshes, so
            /// `channels[i]` names submesh i. With no channels, the result is null. The temporary
            /// per-channel meshes are destroyed with `Destroy` in play mode and `DestroyImmediate`
            /// otherwise.
            /// </summary>
            public Mesh Build(string name, out string[] channels)
            {
                var c = new List<CombineInstance>();
                var meshes = new List<Mesh>();
                for (int i = 0; i < keys.Count; i++)
                {
                    Mesh m = ch[i].Build(name + "_" + i);
                    meshes.Add(m);
                    c.Add(new CombineInstance { mesh = m, transform = Matrix4x4.identity });
                }
                channels = keys.ToArray();
                Mesh combined = null;
                if (c.Count > 0)
                {
                    combined = new Mesh { name = name };
                    combined.CombineMeshes(c.ToArray(), false, false);
                    combined.RecalculateBounds();
                }
                foreach (Mesh leaf in meshes)
                    if (Application.isPlaying) UnityEngine.Object.Destroy(leaf);
                    else UnityEngine.Object.DestroyImmediate(leaf);
                return combined;
            }
        }

        sealed partial class Orn
        {
            /// <summary>
            /// `side` mirrors positions across X = 0 and flips Y and Z rotations. `k` scales about
            /// `pivot`.
            /// </summary>
            public float side = 1f, k = 1f;
            public Vector3 pivot;

            /// <summary>
            /// All 24 builders are allocated up front with UV scale 2.4. The indices returned by
            /// `T` address both `ch` and `used`. The four preset names fix "#hard", "#trim",
            /// "#soft" and "#glow" at indices 0–3.
            /// </summary>
            const int Max = 24;
            readonly MeshBuilder[] ch = new MeshBuilder[Max];
            readonly bool[] used = new bool[Max];
            readonly List<string> keys = new List<string>
            {
                "#hard", "#trim", "#soft", "#glow"
            };

            public Orn()
            {
                for (int i = 0; i < Max; i++)
                    ch[i] = new MeshBuilder { uvScale = 2.4f };
            }

            public int T(string texture)
            {
                int index = keys.IndexOf(texture);
                if (index >= 0) return index;
                keys.Add(texture);
                return keys.Count - 1;
            }

            /// <summary>
            /// Scaling happens about the pivot, but mirroring happens about X = 0 and is applied
            /// after the scale.
            /// </summary>
            Vector3 M(Vector3 p)
            {
                p = pivot + (p - pivot) * k;
                p.x *= side;
                return p;
            }
            /// <summary>
            /// Negating the Y and Z Euler angles keeps a rotation consistent with the X flip in
            /// `M`.
            /// </summary>
            Quaternion R(Vector3 e)
            {
                e.y *= side;
                e.z *= side;
                return Quaternion.Euler(e);
            }

            bool poly;       // a band cylinder sits under this ornament
            Vector3 bandC;   // its center and per-axis outer scale
            float bandX, bandZ;
            public int craft;
            public bool hat;

            /// <summary>
            /// Near the band's height (within 0.32) and its outline (square-norm 0.8–1.4), pushes a
            /// point radially onto an octagon whose apothem is that square-norm. For example, a
            /// normalized corner (0.9, 0.9) has norm 1.273 and scale 0.707, giving (0.636, 0.636).
            /// A point on an axis stays where it is.
            /// </summary>
            Vector3 Rim(Vector3 p)
            {
                if (!poly || Mathf.Abs(p.y - bandC.y) > 0.32f) return p;
                float rx = (p.x - bandC.x) / bandX, rz = (p.z - bandC.z) / bandZ;
                float den = Mathf.Max(Mathf.Abs(rx), Mathf.Abs(rz));
                if (den < 0.8f || den > 1.4f) return p;
                float ang = Mathf.Atan2(rz, rx);
                float step = Mathf.PI / 4f;
                float dev = ang - Mathf.Round(ang / step) * step;
                float scale = 1f / Mathf.Cos(dev) * den / Mathf.Max(0.0001f,
                    Mathf.Sqrt(rx * rx + rz * rz));
                return new Vector3(
                    bandC.x + rx * scale * bandX, p.y, bandC.z + rz * scale * bandZ);
            }

            /// <summary>
            /// Replaces a small diamond box on the "#glow" or "#trim" channel with a gem setting.
            /// It requires `Gems20`, craft ≥ 2, a 45° turn about only Z or only X, square faces,
            /// thickness ≤ 0.04 and a seat of 0.03–0.2. If any test fails, it returns false without
            /// drawing.
            /// </summary>
            bool TryGem(int c, Vector3 center, Vector3 size, Vector3 euler)
            {
                if (!Gems20 || craft < 2 || (c != 3 && c != 1)) return false;
                bool faceZ = Mathf.Abs(euler.z - 45) < 0.5f
                    && Mathf.Abs(euler.x) < 0.5f && Mathf.Abs(euler.y) < 0.5f
                    && Mathf.Abs(size.x - size.y) < 0.002f && size.z <= 0.04f;
                bool faceX = Mathf.Abs(euler.x - 45) < 0.5f
                    && Mathf.Abs(euler.y) < 0.5f && Mathf.Abs(euler.z) < 0.5f
                    && Mathf.Abs(size.y - size.z) < 0.002f && size.x <= 0.04f;
                if (!faceZ && !faceX) return false;
                float seat = faceZ ? size.x : size.y;
                float thick = faceZ ? size.z : size.x;
                if (seat < 0.03f || seat > 0.2f) return false;
                // The gem faces outward on whichever side of the axis its center lies, and centers
                // at zero count as positive.
                float sign = faceZ ? (center.z >= 0 ? 1f : -1f)
                    : (center.x >= 0 ? 1f : -1f);
                Vector3 outD = faceZ ? new Vector3(0, 0, sign)
                    : new Vector3(sign, 0, 0);
                Vector3 axis = faceZ ? new Vector3(sign > 0 ? 90 : -90, 0, 0)
                    : new Vector3(0, 0, -90 * sign);
                float prong = seat * 0.8f;
                used[1] = true;
                // The setting base goes on the trim channel, 1.34 times the seat size. For
                // example, a seat of 0.1 gives a 0.134 square and prongs of 0.08.
                ch[1].Box(M(center), (faceZ
                    ? new Vector3(seat * 1.34f, seat * 1.34f, thick)
                    : new Vector3(thick, seat * 1.34f, seat * 1.34f)) * k,
                    R(euler));
                int p = T("#gem");
                used[p] = true;
                MeshBuilder mb = ch[p];
                // A four-sided frustum and a pointed cap are stacked outward along the face normal
                // on "#gem". The builder transform is then reset so later shapes are not moved by
                // it.
                mb.xf = Matrix4x4.TRS(M(center + outD * (thick * 0.5f)),
                    R(axis), Vector3.one);
                mb.Prism(Vector3.zero, prong * k, prong * 0.52f * k,
                    prong * 0.5f * k, 4, 0, true);
                mb.xf = Matrix4x4.TRS(M(center + outD
                    * (thick * 0.5f + prong * 0.5f)), R(axis), Vector3.one);
                mb.Prism(Vector3.zero, prong * 0.52f * k, 0,
                    prong * 0.16f * k, 4, 0, true);
                mb.xf = Matrix4x4.identity;
                int craft2 = T("#gemhi");
                used[craft2] = true;
                Vector3 dot = faceZ
                    ? new Vector3(-prong * 0.3f, prong * 0.34f, 0)
                    : new Vector3(0, prong * 0.34f, prong * 0.3f);
                // A small highlight square on "#gemhi" is offset up and to one side, just above
                // the gem surface.
                ch[craft2].Box(M(center + outD * (thick * 0.5f + prong * 0.42f) + dot),
                    (faceZ
                        ? new Vector3(prong * 0.3f, prong * 0.3f, 0.014f)
                        : new Vector3(0.014f, prong * 0.3f, prong * 0.3f)) * k,
                    R(Vector3.zero));
                return true;
            }
        }
    }
}
