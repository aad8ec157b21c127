/*
 * Builds the Soulreaper scythe and lantern meshes and attaches them, with materials, under a
 * holder transform. ReaperMeshes fills the shared default meshes once. BuildReaperScythe and
 * BuildReaperLantern call it first, then try an item-specific prop through TryReaperProp and fall
 * back to the default meshes if that fails. BuildReaperProp resolves the item to a spec and caches
 * part-mesh arrays in reaperProps under a string key. It then asks PropMaterial for each part's
 * material by part index. Crescent writes a blade arc into those same indices: 3 blade, 4 spine, 5
 * edge, 6 runes.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        // -------- Reference-05: soul gear --------
        private static void ReaperMeshes()
        {
            // reaperHaft is the first mesh assigned below, so a non-null value means this method
            // has already run and every caller reuses the same static meshes.
            if (reaperHaft) return;
            // The default gear: a wooden haft with rings, a gold collar with a soul gem, and a
            // scythe blade in a gentle curve.
            var h = new MeshBuilder();                 // wooden handle, the holder's local y
            h.Box(new Vector3(0f, 0.42f, 0f), new Vector3(0.085f, 2.10f, 0.085f));
            reaperHaft = h.Build("reaperHaft");

            var tr = new MeshBuilder();                // wraps down the grip
            for (int i = 0; i < 9; i++)
            {
                // Nine bands run from y -0.42 up to 0.26; each is turned 20° further around the
                // haft and tilted ±8° alternately, so the wrap looks spiral.
                float yy = -0.42f + i * 0.085f;
                tr.Box(new Vector3(0f, yy, 0f), new Vector3(0.105f, 0.04f, 0.105f), Quaternion.Euler(0f, i * 20f, i % 2 == 0 ? 8f : -8f));
            }
            // A second group of four bands sits at y 0.70, 0.79, 0.88 and 0.97, each turned 45°.
            for (int i = 0; i < 4; i++)
                tr.Box(new Vector3(0f, 0.70f + i * 0.09f, 0f), new Vector3(0.10f, 0.035f, 0.10f), Quaternion.Euler(0f, 45f, 0f));
            reaperTrim = tr.Build("reaperWraps");

            var g = new MeshBuilder();                 // rings
            foreach (float y in new[] { -0.47f, 0.05f, 0.62f, 1.06f, 1.30f })
                g.Box(new Vector3(0f, y, 0f), new Vector3(0.115f, 0.045f, 0.115f));
            g.Prism(new Vector3(0f, -0.88f, 0f), 0f, 0.06f, 0.22f, 4, 0f, true);   // butt spike
            g.Box(new Vector3(0f, -0.62f, 0f), new Vector3(0.10f, 0.05f, 0.10f));
            reaperRings = g.Build("reaperRings");

            var bl = new MeshBuilder();                // steel blade
            var edge = new MeshBuilder();              // honed edge
            var spine = new MeshBuilder();             // dark back spine
            var runes = new MeshBuilder();             // small rune marks up the blade
            // A crescent sweeping up and back, built with box segments along an arc.
            Vector2 c = new Vector2(0.6f, 0.70f);      // arc center, up and to the right of the haft top
            Vector2 top = new Vector2(0f, 1.46f);      // where the blade meets the haft
            float r = Vector2.Distance(c, top);
            float a0 = Mathf.Atan2(top.y - c.y, top.x - c.x);
            // The arc runs from about 128° down to 6°, a sweep of about 122°, and ends near x
            // 1.56, y 0.80.
            float a1 = 6f * Mathf.Deg2Rad;
            int seg = 18;
            for (int i = 0; i < seg; i++)
            {
                // ta and tb are the segment's end fractions; t, their midpoint, drives width and
                // the tooth and rune cut-offs, while each box sits at the mid-angle.
                float ta = i / (float)seg, tb = (i + 1) / (float)seg;
                float t = (ta + tb) * 0.5f;
                float ang0 = Mathf.Lerp(a0, a1, ta), ang1 = Mathf.Lerp(a0, a1, tb);
                float ang = (ang0 + ang1) * 0.5f;
                // Width tapers from 0.30 to 0.025, and the 0.8 power makes it narrow faster early:
                // the first segment (t ≈ 0.028) is already about 0.284 wide.
                float wid = Mathf.Lerp(0.30f, 0.025f, Mathf.Pow(t, 0.8f));
                // Arc length per segment is r·Δangle ≈ 0.968 × 0.118 ≈ 0.114; the extra 0.02 lets
                // neighbouring boxes overlap so no gaps show along the curve.
                float len = r * Mathf.Abs(ang1 - ang0) + 0.02f;
                // Subtracting 90° turns the box's x axis onto the tangent of the circle at this
                // angle.
                Quaternion rot = Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg - 90f);
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                // Centering at r - wid/2 puts the outer face on the circle and the steel inside
                // it, so the sharp side faces the center c.
                Vector2 mid = c + dir * (r - wid * 0.5f);                                  // steel mass
                bl.Box(new Vector3(mid.x, mid.y, 0f), new Vector3(len, wid, 0.045f), rot);
                // The edge strip sits on the inner face of the steel and is slightly thicker in z
                // than the blade, so it shows on both sides.
                Vector2 e2 = c + dir * (r - wid + 0.014f);                                 // honed edge
                edge.Box(new Vector3(e2.x, e2.y, 0f), new Vector3(len, 0.030f, 0.058f), rot);
                Vector2 s2 = c + dir * (r + 0.012f);                                       // back spine
                spine.Box(new Vector3(s2.x, s2.y, 0f), new Vector3(len, 0.04f, 0.066f), rot);
                // With 18 segments this places six teeth, at i = 1, 3, 5, 7, 9 and 11; i = 13 has
                // t = 0.75 and is cut off.
                if (i % 2 == 1 && t < 0.68f)                                               // teeth
                    spine.Box(new Vector3(c.x + dir.x * (r + 0.05f), c.y + dir.y * (r + 0.05f), 0f),
                              new Vector3(0.05f, 0.075f, 0.05f), Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg - 45f));
                // Spacers fall on i = 1, 4, 7, 10 and 13. Each is a pair at z ±0.026, just outside
                // the 0.045-thick blade, and its height is capped at 0.09 or 45% of the width.
                if (i % 3 == 1 && t < 0.80f)                                               // rune spacer
                {
                    float ht = Mathf.Min(0.09f, wid * 0.45f);
                    Vector2 rp = c + dir * (r - wid * 0.55f);
                    runes.Box(new Vector3(rp.x, rp.y, 0.026f), new Vector3(0.045f, ht, 0.012f), rot);
                    runes.Box(new Vector3(rp.x, rp.y, -0.026f), new Vector3(0.045f, ht, 0.012f), rot);
                }
            }
            // With t = 0, 0.25, 0.5 and 0.75, the wraps step left to x -0.235 and drop to y ≈
            // 1.32, tilting more each step. They go into the blade builder, so they share its
            // material.
            for (int i = 0; i < 4; i++)                // wraps that hold the blade on the haft
            {
                float t = i / 4f;
                Vector2 p = new Vector2(-0.04f - t * 0.26f, 1.42f - t * t * 0.18f);
                bl.Box(new Vector3(p.x, p.y, 0f), new Vector3(0.09f, Mathf.Lerp(0.11f, 0.035f, t), 0.04f),
                       Quaternion.Euler(0f, 0f, -15f - t * 30f));
            }
            reaperBlade = bl.Build("reaperBlade");
            reaperEdge = edge.Build("reaperEdge");
            reaperSpine = spine.Build("reaperSpine");
            reaperRunes = runes.Build("reaperRunes");

            var co = new MeshBuilder();                // gold collar at the base of the blade
            co.Box(new Vector3(0f, 1.40f, 0f), new Vector3(0.170f, 0.160f, 0.150f));
            co.Box(new Vector3(0f, 1.53f, 0f), new Vector3(0.12f, 0.08f, 0.12f));
            co.Box(new Vector3(0f, 1.40f, 0.08f), new Vector3(0.11f, 0.11f, 0.03f));
            // The collar mesh is stored in the field named reaperGem; the gem itself goes into
            // reaperSoulGem.
            reaperGem = co.Build("reaperCollar");

            var sg = new MeshBuilder();                // the soul gem, front center of the collar
            sg.Prism(new Vector3(0f, 1.36f, 0.095f), 0.045f, 0f, 0.07f, 4, 0f, true);
            sg.Prism(new Vector3(0f, 1.31f, 0.095f), 0f, 0.045f, 0.05f, 4, 0f, true);
            reaperSoulGem = sg.Build("reaperSoulGem");

            var ch = new MeshBuilder();                // a short chain links the gem to the haft
            for (int i = 0; i < 5; i++)
                ch.Box(new Vector3(-0.07f, 1.30f - i * 0.05f, 0.04f), new Vector3(0.025f, 0.04f, 0.012f),
                       Quaternion.Euler(0f, i % 2 == 0 ? 0f : 90f, 0f));
            ch.Box(new Vector3(-0.07f, 1.03f, 0.04f), new Vector3(0.05f, 0.06f, 0.03f));
            reaperChain = ch.Build("reaperChain");

            // The lantern is built downward from the holder's origin: the hook sits at the top and
            // the base plate lowest, at y -0.545.
            var fr = new MeshBuilder();                // lantern frame: hook, cap, corner posts, base
            fr.Box(new Vector3(0f, -0.02f, 0f), new Vector3(0.10f, 0.03f, 0.03f));
            fr.Box(new Vector3(0f, -0.09f, 0f), new Vector3(0.03f, 0.10f, 0.03f));
            fr.Box(new Vector3(0f, -0.17f, 0f), new Vector3(0.10f, 0.05f, 0.10f));
            fr.Box(new Vector3(0f, -0.215f, 0f), new Vector3(0.24f, 0.05f, 0.24f));
            foreach (Vector3 corner in new[] { new Vector3(-0.1f, 0f, -0.1f), new Vector3(0.1f, 0f, -0.1f),
                                               new Vector3(-0.1f, 0f, 0.1f), new Vector3(0.1f, 0f, 0.1f) })
                fr.Box(corner + new Vector3(0f, -0.38f, 0f), new Vector3(0.035f, 0.30f, 0.035f));
            fr.Box(new Vector3(0f, -0.545f, 0f), new Vector3(0.26f, 0.05f, 0.26f));
            lanternFrame = fr.Build("lanternFrame");

            var lt = new MeshBuilder();                // lantern trim bands
            lt.Box(new Vector3(0f, -0.215f, 0f), new Vector3(0.26f, 0.018f, 0.26f));
            lt.Box(new Vector3(0f, -0.565f, 0f), new Vector3(0.28f, 0.018f, 0.28f));
            lanternTrim = lt.Build("lanternTrim");

            var lg = new MeshBuilder();
            // The glass core is centered at y -0.38, like the corner posts, so it fills the space
            // between them.
            lg.Box(new Vector3(0f, -0.38f, 0f), new Vector3(0.17f, 0.27f, 0.17f));   // glass core
            lanternGlass = lg.Build("lanternGlass");

            var lf = new MeshBuilder();
            lf.Prism(new Vector3(0f, -0.47f, 0f), 0.055f, 0f, 0.20f, 4, 0f, true);  // the flame
            lanternFlame = lf.Build("lanternFlame");
        }

        /// <summary>
        /// Places two eye boxes at x ±0.10 on the head, scales the object uniformly by s, and adds
        /// the ReaperEyeGlow component to it.
        /// </summary>
        private static void BuildReaperEyes(Transform head, float s)
        {
            var b = new MeshBuilder();
            foreach (float x in new[] { -0.10f, 0.10f })
                b.Box(new Vector3(x, 0.245f, 0.172f) * 1f, new Vector3(0.085f, 0.045f, 0.020f));
            var go = Art.MeshObject("soulEyes", b.Build("reaperEyes"),
                                    Art.Mat("white", Art.Hex("9a3cff"), Art.Hex("8a2cff") * 1.15f, 0.05f), head);
            go.transform.localScale = Vector3.one * s;
            go.AddComponent<ReaperEyeGlow>();
        }

        private static void BuildReaperScythe(Transform holder, HumanoidStyle st, GearLook g)
        {
            ReaperMeshes();
            // A weapon glow whose channels are all at or below 0.001 counts as unset, and the
            // Soulreaper teal is used instead.
            Color glow = g.weaponGlow.maxColorComponent > 0.001f ? g.weaponGlow : SoulreaperKit.Teal;
            // An item-specific scythe is tried only when equipment was specified and a weapon item
            // exists; if it throws, the default meshes below are used.
            if (g.equipmentSpecified && g.weaponItem != null &&
                TryReaperProp(holder, g.weaponItem, Slot.Weapon, st, g, glow))
                return;
            // Without an item the dye is a fixed grey-brown. The wood leans 12% toward the dye and
            // the blade 10%, so the dye only tints them.
            Color dye = g.weaponItem != null ? g.weaponItem.dye : Art.Hex("8a7a6a");
            Color soul = Art.Hex("9a3cff");
            Art.MeshObject("haft", reaperHaft, Art.Mat("wood", Color.Lerp(Art.Hex("2e211c"), dye, 0.12f), null, 0.05f), holder);
            Art.MeshObject("wraps", reaperTrim, Art.Mat("leather", Art.Hex("26303a"), null, 0.05f), holder);
            Art.MeshObject("rings", reaperRings, Art.Metal("gold", Color.white, null), holder);
            Art.MeshObject("blade", reaperBlade, Art.Metal("steel", Color.Lerp(Art.Hex("9aa6b2"), dye, 0.1f), glow * 0.04f), holder);
            Art.MeshObject("spine", reaperSpine, Art.Metal("steel", Art.Hex("4a525e"), null), holder);
            // The edge is 60% of the way from white toward the glow and emits strongly, while the
            // blade emits only 4% of the glow.
            Art.MeshObject("edge", reaperEdge, Art.Mat("white", Color.Lerp(Color.white, glow, 0.6f), glow * 0.85f, 0.05f), holder);
            Art.MeshObject("runes", reaperRunes, Art.Mat("white", glow, glow * 1.1f, 0.05f), holder);
            Art.MeshObject("collar", reaperGem, Art.Metal("gold", Color.white, null), holder);
            Art.MeshObject("soulGem", reaperSoulGem, Art.Mat("white", soul, soul * 1.4f, 0.05f), holder);
            Art.MeshObject("chain", reaperChain, Art.Metal("steel", Art.Hex("7a8490"), null), holder);
        }

        private static void BuildReaperLantern(Transform holder, HumanoidStyle st, GearLook g)
        {
            ReaperMeshes();
            // The holder's scale is multiplied rather than set, so each call on the same holder
            // enlarges it by another 1.4×.
            holder.localScale *= 1.4f;
            // A set off-hand glow is blended 35% into teal rather than replacing it, so the
            // lantern keeps a teal cast.
            Color glow = g.offGlow.maxColorComponent > 0.001f
                ? Color.Lerp(SoulreaperKit.Teal, g.offGlow, 0.35f)
                : SoulreaperKit.Teal;      // the off-hand glow tints the lantern light
            // STRUCTURE + FITTINGS (GOLD) + GLASS + FLAME.
            if (!g.equipmentSpecified || g.offhandItem == null ||
                !TryReaperProp(holder, g.offhandItem, Slot.Offhand, st, g, glow))
            {
                Art.MeshObject("frame", lanternFrame, Art.Mat("metal", Art.Hex("2c3438"), null, 0.05f), holder);
                Art.MeshObject("trim", lanternTrim, Art.Metal("gold", Color.white, null), holder);
                Art.MeshObject("glass", lanternGlass, LanternGlass(glow, 0.35f), holder);
            }
            // The flame and its SoulLanternFlame animator are added whether the item prop or the
            // default frame was built, and both receive the same glow.
            var flame = Art.MeshObject("flame", lanternFlame, LanternFlame(glow), holder);
            var anim = holder.gameObject.AddComponent<SoulLanternFlame>();
            anim.flame = flame.transform; anim.color = glow;
        }

        // ======================================================== SCYTHE + LANTERN, OWNED SHAPES
        private static bool TryReaperProp(Transform holder, Item item, Slot slot, HumanoidStyle st,
                                          GearLook g, Color glow)
        {
            // Returns true only when the whole prop was built without throwing.
            try { BuildReaperProp(holder, item, slot, st, g, glow); return true; }
            catch (Exception e)
            {
                // Child objects created before the exception are removed so a half-built prop does
                // not sit beside the fallback meshes. Unity's Destroy takes effect later in the
                // frame, so childCount stays fixed during this loop.
                for (int i = holder.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(holder.GetChild(i).gameObject);
                ReaperGearFailed("prop " + slot, e);
                return false;
            }
        }

        private static void BuildReaperProp(Transform holder, Item item, Slot slot, HumanoidStyle st,
                                            GearLook g, Color glow)
        {
            ReferenceEquipmentSpec spec = ReferenceEquipmentCatalog.Resolve(item, PlayerClass.Soulreaper, slot);
            bool weapon = slot == Slot.Weapon;
            // Without a catalog entry the base index defaults to 1 and the era comes from the
            // item. The design is clamped to 0–2 in either case.
            int baseIdx = spec.Present ? spec.BaseIndex : 1;
            int design = Mathf.Clamp(spec.Design, 0, 2);
            int craft = GearStyle.Craft(item);
            GearEra era = spec.Present ? spec.Era : GearStyle.EraOf(item);
            // The key holds only what shapes the meshes, for example "scythe|1|0|2". The era only
            // picks materials, which are rebuilt on every call, so it stays out of the key.
            string key = (weapon ? "scythe|" : "lantern|") + baseIdx + "|" + design + "|" + craft;
            Mesh[] parts;
            if (!reaperProps.TryGetValue(key, out parts))
            {
                parts = weapon ? ScytheParts(baseIdx, design, craft) : LanternParts(baseIdx, design, craft);
                reaperProps[key] = parts;
            }
            string slotName = weapon ? "weapon" : "offhand";
            // A null entry means that part had no geometry, because BuildParts leaves empty
            // builders unbuilt, so no object is made for it.
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] != null)
                    Art.MeshObject(PropPartNames[i], parts[i], PropMaterial(i, era, craft, slotName, st, g, glow), holder);
            // Two specific powers get extra pieces on top of the cached parts, and only while
            // Reaper20On is set.
            if (Reaper20On && (item.power == Power.ReapersCrescent || item.power == Power.DrownedLantern))
                ReaperUnique20(holder, item, era, craft, slotName, st, g, glow);
        }

        private static Material PropMaterial(int part, GearEra era, int craft, string slot, HumanoidStyle st,
                                             GearLook g, Color glow)
        {
            // The era's integer value indexes the per-era texture arrays.
            int e = (int)era;
            Color lg = era == GearEra.Lodestar ? GearStyle.EraGlow(era) : Art.Hex("9a3cff");
            switch (part)
            {
                case 0: return Surface(ReaperHaftTex[e], slot, st, g);
                // The two earliest eras (values 0 and 1) use rope; later eras use soul leather.
                case 1: return Surface(e <= 1 ? "era_rope" : "ref05_leather_soul", slot, st, g);
                case 2: return Surface(ReaperRingTex[e], slot, st, g);
                case 3: return Surface(ReaperEdgeTex[e], slot, st, g);
                // The same index 4 is the spine on a scythe and the frame on a lantern.
                case 4: return Surface(slot == "weapon" ? ReaperSpineTex[e] : LanternFrameTex[e], slot, st, g);
                // Edge emission grows with craft: craft 0 gives 0.30 × glow, and craft 2 gives
                // 0.66 × glow.
                case 5: return Art.Mat("white", Color.Lerp(Color.white, glow, 0.6f), glow * (0.30f + 0.18f * craft), 0.05f);
                case 6: return Art.Mat("white", glow, glow * (0.70f + 0.15f * craft), 0.05f);
                // This part glows purple except in the Lodestar era, which uses that era's glow.
                // Intensity is 1.6 at craft 3 or more, 1 at craft 1–2, and 0.35 otherwise.
                case 7: return Art.Mat("white", lg, lg * (craft >= 3 ? 1.6f : craft >= 1 ? 1f : 0.35f), 0.05f);
                case 8: return Surface(ReaperChainTex[e], slot, st, g);
                case 9: return Surface(ReaperBoneTex[e], slot, st, g);
                case 10: return Surface(Shade, slot, st, g);
                // The default lantern passes 0.35 here; props pass 0.25 + 0.06 × craft, so craft 0
                // gives 0.25 and craft 2 gives 0.37.
                case 11: return LanternGlass(glow, 0.25f + 0.06f * craft);
                default: return Surface(Cloth20, slot, st, g);
            }
        }

        /// <summary>
        /// Builds one mesh per part index, named key_partName; an index whose builder has no
        /// vertices stays null. m needs at least PCount entries.
        /// </summary>
        private static Mesh[] BuildParts(MeshBuilder[] m, string key)
        {
            Mesh[] outv = new Mesh[PCount];
            for (int i = 0; i < PCount; i++) if (m[i].VertexCount > 0) outv[i] = m[i].Build(key + "_" + PropPartNames[i]);
            return outv;
        }

        /// <summary>
        /// Returns PCount fresh, empty builders, one per part index.
        /// </summary>
        private static MeshBuilder[] PropBuilders()
        {
            MeshBuilder[] m = new MeshBuilder[PCount];
            for (int i = 0; i < PCount; i++) m[i] = new MeshBuilder();
            return m;
        }

        // ---------------- SCYTHE CROWN ----------------
        private static void Crescent(MeshBuilder[] m, Vector2 c, Vector2 top, float endDeg,
                                     float w0, float w1, int seg, int teeth, bool runes, bool myth,
                                     float sx = 1f, bool windows = false)
        {
            float r = Vector2.Distance(c, top);
            float a0 = Mathf.Atan2(top.y - c.y, top.x - c.x), a1 = endDeg * Mathf.Deg2Rad;
            for (int i = 0; i < seg; i++)
            {
                float ta = i / (float)seg, tb = (i + 1) / (float)seg, t = (ta + tb) * 0.5f;
                float ang0 = Mathf.Lerp(a0, a1, ta), ang1 = Mathf.Lerp(a0, a1, tb);
                float ang = (ang0 + ang1) * 0.5f;
                float wid = Mathf.Lerp(w0, w1, Mathf.Pow(t, 0.8f));
                float len = r * Mathf.Abs(ang1 - ang0) + 0.02f;
                float deg = ang * Mathf.Rad2Deg;
                Quaternion rot = Quaternion.Euler(0f, 0f, sx * (deg - 90f));
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                // Captures c, dir and sx from the current segment, so it gives a point at radius
                // rr on this segment's mid-angle, with x mirrored by sx.
                Vector3 At(float rr)
                {
                    Vector2 p = c + dir * rr;
                    return new Vector3(p.x * sx, p.y, 0f);
                }
                // OSSUARY: window gaps remove blade strips down the crown.
                bool ossuary = windows && t > 0.16f && t < 0.66f && i % 3 != 0;
                if (!ossuary)
                    m[3].Box(At(r - wid * 0.5f), new Vector3(len, wid, 0.045f), rot);
                m[5].Box(At(r - wid + 0.014f), new Vector3(len, 0.030f, 0.058f), rot);
                m[4].Box(At(r + 0.012f), new Vector3(len, 0.04f, 0.066f), rot);
                if (teeth == 1 && i % 2 == 1 && t < 0.68f)                       // FLESH HOOK: doubled teeth
                    m[4].Box(At(r + 0.05f), new Vector3(0.05f, 0.075f, 0.05f), Quaternion.Euler(0f, 0f, sx * (deg - 45f)));
                // Spiky teeth stand on every third segment, farther out (r + 0.085) and taller
                // than the hook teeth. Teeth mode 0 adds none.
                if (teeth == 2 && i % 3 == 1 && t < 0.70f)                       // OSSUARY: tall spike teeth
                    m[4].Box(At(r + 0.085f), new Vector3(0.040f, 0.130f, 0.040f), rot);
                // Runes are left off window segments, since there is no blade there to carry them.
                if (runes && !ossuary && i % 3 == 1 && t < 0.80f)                // BLOOD RUNES
                {
                    float ht = Mathf.Min(0.09f, wid * 0.45f);
                    Vector3 rp = At(r - wid * 0.55f);
                    m[6].Box(rp + Vector3.forward * 0.026f, new Vector3(0.045f, ht, 0.012f), rot);
                    m[6].Box(rp - Vector3.forward * 0.026f, new Vector3(0.045f, ht, 0.012f), rot);
                }
                if (myth)
                {
                    // MERIDIAN: a seam along the spine, two stars on the mid-span.
                    m[6].Box(At(r + (teeth == 2 ? 0.16f : 0.10f)), new Vector3(len * 0.75f, 0.018f, 0.020f), rot);
                    // Integer division picks two segment indices for the stars; an index outside 0
                    // to seg-1 places no star.
                    if (i == seg * 3 / PDark || i == seg * 6 / PDark)
                    {
                        Vector3 sp = At(r + (teeth == 2 ? 0.27f : 0.21f));
                        // Each star is two six-sided prisms, one placed 0.06 below the other.
                        m[6].Prism(sp + new Vector3(0f, -0.06f, 0f), 0f, 0.04f, 0.06f, 6, Mathf.PI / 6f, true);
                        m[6].Prism(sp, 0.04f, 0f, 0.10f, 6, Mathf.PI / 6f, true);
                    }
                }
            }
        }
    }
}
