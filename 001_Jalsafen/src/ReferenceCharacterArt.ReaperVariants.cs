/*
 * Builds Soulreaper gear geometry out of box, band, spike and column primitives that are added to
 * an `Orn` builder, with materials given as texture indices from `o.T` or as literal small ints.
 * `ReaperTread` picks boot parts from a base index, a design index and a craft tier. The "20"
 * properties and `ReaperVariant20` decide when the alternate look applies and remap base and
 * design to a palette slot. The small extension helpers (`Bx`, `Sx`, `Oct`, `Flame20`, `FatChain`
 * and others) compose single boxes into mirrored, bevelled or stacked shapes for the hood and head
 * builders. `ReaperUnique20` builds a per-power, per-era ornament mesh once, caches it, and then
 * attaches it to a holder.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        /// <summary>
        /// Adds boot geometry to `o`. `b` selects the base shape: 1 to 4 have their own cases, and
        /// any other value takes the default case. `d` selects a design detail within that base,
        /// and `craft` adds tier extras on top.
        /// </summary>
        static void ReaperTread(Orn o, int b, int d, int craft, GearEra era)
        {
            int cl = o.T("ref05_cloth_soul"), dk = o.T(Shade), lea = o.T("ref05_leather_soul");
            int bn = o.T(ReaperBoneTex[(int)era]), cd = o.T(ReaperCordTex[(int)era]), ch = o.T(ReaperChainTex[(int)era]);
            // The tiers are cumulative thresholds, so craft 3 turns on the mastered, crucible and
            // signature extras together. Craft 0 or below adds none of them.
            bool mastered = craft >= 1, crucible = craft >= 2, signature = craft >= 3, masterpiece = craft >= 4;
            // For bases 1, 4 and the default, `d == 0` adds no design detail. For bases 2 and 3,
            // any `d` other than 0 or 1 falls into the final else branch, including values above
            // 2.
            switch (b) {
                case 1:
                    o.Box(cl, new Vector3(0, -0.665f, 0.015f), new Vector3(0.27f, 0.035f, 0.29f), new Vector3(0, 0, 22.5f));
                    o.Box(cl, new Vector3(0, -0.705f, 0.06f), new Vector3(0.27f, 0.03f, 0.33f), new Vector3(0, 0, -22.5f));
                    if (d == 1) { o.Box(cl, new Vector3(0.13f, -0.7f, -0.06f), new Vector3(0.02f, 0.1f, 0.05f)); o.Box(dk, new Vector3(0.13f, -0.72f, 0.02f), new Vector3(0.02f, 0.08f, 0.04f)); }
                    else if (d == 2) { o.Box(cd, new Vector3(0, -0.672f, 0.13f), new Vector3(0.18f, 0.012f, 0.03f), new Vector3(0, 45, 0)); o.Box(cd, new Vector3(0, -0.672f, 0.13f), new Vector3(0.18f, 0.012f, 0.03f), new Vector3(0, -45, 0)); }
                    if (mastered) o.Box(1, new Vector3(0, -0.735f, 0.238f), new Vector3(0.18f, 0.04f, 0.012f));
                    if (crucible) o.Box(cd, new Vector3(0.135f, -0.665f, 0.03f), new Vector3(0.02f, 0.05f, 0.1f));
                    if (signature) o.Box(3, new Vector3(0.13f, -0.735f, 0.12f), new Vector3(0.008f, 0.03f, 0.03f));
                    break;
                case 2:
                    o.Band(0, new Vector3(0, -0.655f, 0.015f), 0.135f, 0.145f, 0.06f, 0.025f);
                    o.Box(0, new Vector3(0, -0.73f, 0.225f), new Vector3(0.23f, 0.08f, 0.07f));
                    o.Box(0, new Vector3(0, -0.68f, 0.12f), new Vector3(0.21f, 0.025f, 0.13f));
                    if (d == 0) o.Box(1, new Vector3(0, -0.685f, 0.225f), new Vector3(0.04f, 0.015f, 0.07f));
                    else if (d == 1) o.Spike(0, new Vector3(0.15f, -0.655f, 0.015f), new Vector3(0, 0, -90), 0.07f, 0.04f);
                    else o.Box(0, new Vector3(0, -0.7f, 0.17f), new Vector3(0.21f, 0.05f, 0.06f));
                    if (mastered) o.Band(1, new Vector3(0, -0.62f, 0.015f), 0.14f, 0.15f, 0.015f, 0.02f);
                    if (crucible) o.Box(0, new Vector3(0, -0.72f, -0.1f), new Vector3(0.2f, 0.09f, 0.03f));
                    if (signature) o.Box(3, new Vector3(0, -0.73f, 0.262f), new Vector3(0.035f, 0.035f, 0.006f), new Vector3(0, 0, 45));
                    break;
                case 3:
                    o.Box(lea, new Vector3(0, -0.695f, 0.12f), new Vector3(0.27f, 0.035f, 0.07f));
                    o.Box(lea, new Vector3(0, -0.72f, -0.02f), new Vector3(0.27f, 0.03f, 0.24f));
                    o.Column(1, new Vector3(0, -0.72f, -0.09f), new Vector3(-90, 0, 0), 0.12f, 0.035f, 0.02f);
                    if (d == 0) o.Box(1, new Vector3(0, -0.72f, -0.22f), new Vector3(0.012f, 0.07f, 0.07f), new Vector3(45, 0, 0));
                    else if (d == 1) o.Box(1, new Vector3(0, -0.69f, -0.15f), new Vector3(0.02f, 0.08f, 0.06f));
                    else {
                        o.Box(1, new Vector3(0, -0.72f, -0.22f), new Vector3(0.012f, 0.07f, 0.07f), new Vector3(45, 0, 0));
                        o.Box(1, new Vector3(0, -0.72f, -0.22f), new Vector3(0.012f, 0.08f, 0.025f));
                        o.Box(1, new Vector3(0, -0.72f, -0.22f), new Vector3(0.012f, 0.025f, 0.08f));
                    }
                    if (mastered) o.Box(1, new Vector3(0.137f, -0.695f, 0.12f), new Vector3(0.015f, 0.05f, 0.05f));
                    if (crucible) o.Box(lea, new Vector3(0, -0.655f, 0.015f), new Vector3(0.27f, 0.03f, 0.29f));
                    if (signature) o.Box(3, new Vector3(0, -0.72f, -0.22f), new Vector3(0.016f, 0.025f, 0.025f));
                    break;
                case 4:
                    // Places three spikes at x = -0.07, 0 and 0.07. The middle spike (i == 0) is
                    // longer, 0.11 against 0.09.
                    for (int i = -1; i <= 1; i++) o.Spike(bn, new Vector3(i * 0.07f, -0.745f, 0.225f), new Vector3(90, 0, 0), i == 0 ? 0.11f : 0.09f, 0.045f);
                    o.Box(bn, new Vector3(0.13f, -0.69f, 0.02f), new Vector3(0.03f, 0.05f, 0.05f), new Vector3(45, 0, 0));
                    o.Box(bn, new Vector3(0, -0.668f, 0.13f), new Vector3(0.18f, 0.012f, 0.16f));
                    if (d == 1) o.Spike(bn, new Vector3(0, -0.72f, -0.09f), new Vector3(-90, 0, 0), 0.1f, 0.05f);
                    else if (d == 2) { o.Spike(bn, new Vector3(0.13f, -0.66f, 0.02f), new Vector3(0, 0, -67.5f), 0.06f, 0.03f); o.Spike(bn, new Vector3(0, -0.66f, 0.15f), new Vector3(67.5f, 0, 0), 0.06f, 0.03f); }
                    if (mastered) o.Box(1, new Vector3(0, -0.735f, 0.232f), new Vector3(0.22f, 0.02f, 0.012f));
                    if (crucible) o.Box(bn, new Vector3(0.125f, -0.64f, 0), new Vector3(0.02f, 0.2f, 0.04f));
                    if (signature) o.Box(3, new Vector3(0.146f, -0.69f, 0.02f), new Vector3(0.006f, 0.02f, 0.02f));
                    break;
                default:
                    o.Band(dk, new Vector3(0, -0.635f, 0.015f), 0.135f, 0.15f, 0.05f, 0.02f);
                    // Each pass adds one stud at the front row, one at the back row and one on the
                    // side at z offset i·0.09, so the loop yields nine studs in all.
                    for (int i = -1; i <= 1; i++) { o.Box(dk, new Vector3(i * 0.08f, -0.67f, 0.165f), new Vector3(0.04f, 0.04f, 0.02f)); o.Box(dk, new Vector3(i * 0.08f, -0.67f, -0.135f), new Vector3(0.04f, 0.04f, 0.02f)); o.Box(dk, new Vector3(0.135f, -0.67f, 0.015f + i * 0.09f), new Vector3(0.02f, 0.04f, 0.04f)); }
                    o.Box(1, new Vector3(0, -0.73f, 0.226f), new Vector3(0.2f, 0.06f, 0.025f));
                    if (d == 1) { o.Box(cl, new Vector3(0.15f, -0.64f, -0.02f), new Vector3(0.02f, 0.04f, 0.14f), new Vector3(22.5f, 0, 0)); o.Box(cl, new Vector3(0.15f, -0.6f, -0.05f), new Vector3(0.02f, 0.035f, 0.11f), new Vector3(45, 0, 0)); }
                    else if (d == 2) ChainLine(o, ch, new Vector3(0.14f, -0.64f, 0.06f), new Vector3(0.14f, -0.74f, 0.06f), 0);
                    if (mastered) o.Box(1, new Vector3(0.15f, -0.635f, 0.015f), new Vector3(0.012f, 0.03f, 0.03f));
                    if (crucible) o.Band(cl, new Vector3(0, -0.6f, 0.015f), 0.14f, 0.155f, 0.04f, 0.02f);
                    if (signature) o.Band(3, new Vector3(0, -0.655f, 0.015f), 0.139f, 0.154f, 0.008f, 0.006f);
                    break;
            }
            // Runs after the switch, so the masterpiece column is added whatever the base is.
            if (masterpiece) o.Column(3, new Vector3(0, -0.72f, -0.11f), new Vector3(-45, 0, 0), 0.14f, 0.05f, 0);
        }

        /// <summary>
        /// The setter stores an override in `reaper20Set`. Until one is set, the value comes from
        /// the live config key instead, and it stays true unless that key is switched off.
        /// </summary>
        public static bool Reaper20 { get { return reaper20Set ?? !LiveConfig.Off("items20.reaper"); } set { reaper20Set = value; } }
        /// <summary>
        /// Needs either `Reaper20` or `Mythic20`, and it can still be vetoed by its own "reaper20"
        /// config key.
        /// </summary>
        static bool Reaper20On { get { return (Reaper20 || Mythic20) && !LiveConfig.Off("reaper20"); } }
        public static bool Reaper20Active { get { return Reaper20On; } }

        /// <summary>
        /// Overwrites `b` and `d` only when `reaperMap20` is 0 or more. A value of -2 is first
        /// normalised to -1, and either negative value leaves the caller's values untouched.
        /// </summary>
        static void ReaperVariant20(ref int b, ref int d, GearEra era)
        {
            if (reaperMap20 == -2) reaperMap20 = -1;
            if (reaperMap20 < 0) return;
            // Adds the era offset and wraps it into 15 slots, which are 5 bases times 3 designs.
            // For example, era 3 with map 9 gives idx 12, so b = 12 % 5 + 1 = 3 and d = 12 / 5 =
            // 2.
            int idx = ((int)era + reaperMap20) % 15;
            b = idx % 5 + 1;
            d = idx / 5;
        }

        static bool ReaperHeadReplaced20(HumanoidStyle st, GearLook g)
        {
            // Any visible body glow blocks the replacement before the skin and equipment checks
            // run.
            if (st.bodyGlow.maxColorComponent > 0.001f) return false;
            if (reaperSkinNow != ReaperSkin.None) return true;
            // Without the feature flag, specified equipment and a helm item, the head is kept.
            // Otherwise the answer depends on whether the catalog resolves the helm for the
            // Soulreaper helm slot.
            if (!Reaper20On || !g.equipmentSpecified || g.helmItem == null) return false;
            return ReferenceEquipmentCatalog.Resolve(g.helmItem, PlayerClass.Soulreaper, Slot.Helm).Present;
        }

        static string ReaperCloth20(GearLook g)
        {
            // An active skin decides the cloth before any equipment checks.
            if (reaperSkinNow != ReaperSkin.None) return ReaperSkinCloth(reaperSkinNow);
            if (!Reaper20On || !g.equipmentSpecified || g.chestItem == null) return "ref05_cloth_soul";
            // This power has a fixed cloth and skips the catalog and the palette.
            if (g.chestItem.power == Power.GravewardShroud) return "ref05_cloth_purple";
            ReferenceEquipmentSpec spec = ReferenceEquipmentCatalog.Resolve(g.chestItem, PlayerClass.Soulreaper, Slot.Chest);
            if (!spec.Present) return "ref05_cloth_soul";
            // `d` is clamped to 0–2 here, and `b` is clamped to 1–5 at the lookup, so the palette
            // index always lands in 0–14. For example, b = 4 and d = 1 give (4 − 1)·3 + 1 = 10.
            int b = spec.BaseIndex, d = Mathf.Clamp(spec.Design, 0, 2);
            ReaperVariant20(ref b, ref d, spec.Era);
            return ReaperPalette20[(Mathf.Clamp(b, 1, 5) - 1) * 3 + d];
        }

        /// <summary>
        /// The trailing arguments go in as rotation (rx, 0, zRot). Note the parameter order: `zRot`
        /// comes before `rx`.
        /// </summary>
        static void Bx(this Orn o, int c, float x, float y, float z, float sx, float sy, float sz, float zRot = 0, float rx = 0) { o.Box(c, new Vector3(x, y, z), new Vector3(sx, sy, sz), new Vector3(rx, 0, zRot)); }
        /// <summary>
        /// Draws the box twice, with `o.side` set to 1 and then to -1. It then puts back the
        /// caller's `side`, so later unmirrored calls are unaffected.
        /// </summary>
        static void Sx(this Orn o, int c, float x, float y, float z, float sx, float sy, float sz, float zRot = 0, float rx = 0)
        { float s = o.side; o.side = 1; Bx(o, c, x, y, z, sx, sy, sz, zRot, rx); o.side = -1; Bx(o, c, x, y, z, sx, sy, sz, zRot, rx); o.side = s; }
        static void SCol(Orn o, int c, Vector3 at, Vector3 euler, float len, float w0, float w1)
        { float s = o.side; o.side = 1; o.Column(c, at, euler, len, w0, w1); o.side = -1; o.Column(c, at, euler, len, w0, w1); o.side = s; }

        /// <summary>
        /// Overlaps three boxes so that the footprint reads as a box with chamfered corners. For
        /// example, w = 0.6, h = 0.24, dz = 0.4 and bv = 0.14 give boxes of 0.6×0.24×0.12,
        /// 0.32×0.236×0.4 and 0.488×0.232×0.288. The slightly smaller heights keep the top and
        /// bottom faces out of a shared plane.
        /// </summary>
        static void Oct(this Orn o, int c, float x, float y, float z, float w, float h, float dz, float bv)
        {
            Bx(o, c, x, y, z, w, h, dz - bv * 2, 0, 0);
            Bx(o, c, x, y, z, w - bv * 2, h - 0.004f, dz, 0, 0);
            Bx(o, c, x, y, z, w - bv * 0.8f, h - 0.008f, dz - bv * 0.8f, 0, 0);
        }

        /// <summary>
        /// Stacks three shrinking boxes that together span from `y` to about `y + h`. The middle
        /// and top boxes are nudged in x by +0.1w and -0.05w, which gives the flame its uneven
        /// outline.
        /// </summary>
        static void Flame20(this Orn o, int c, float x, float y, float z, float h, float w)
        {
            Bx(o, c, x, y + h * 0.2f, z, w, h * 0.4f, w, 0, 0);
            Bx(o, c, x + w * 0.1f, y + h * 0.55f, z, w * 0.66f, h * 0.34f, w * 0.66f, 0, 0);
            Bx(o, c, x - w * 0.05f, y + h * 0.84f, z, w * 0.36f, h * 0.3f, w * 0.36f, 0, 0);
        }

        /// <summary>
        /// The body box is centred at h/2 with height h, so it runs from `y` to `y + h`. The lit
        /// flame box then sits just above it.
        /// </summary>
        static void Candle20(Orn o, int wax, float x, float y, float z, float h, bool lit)
        {
            Bx(o, wax, x, y + 0.015f, z, 0.13f, 0.03f, 0.13f, 0, 0);
            Bx(o, wax, x, y + h * 0.5f, z, 0.08f, h, 0.08f, 0, 0);
            if (lit) Bx(o, 3, x, y + h + 0.045f, z, 0.055f, 0.09f, 0.055f, 0);
        }

        /// <summary>
        /// Spaces links about 0.085 apart, with at least one interval, and places n+1 links
        /// including both ends. For example, a length of 0.34 gives n = 4 and 5 links. Only the x
        /// and y of the span set the z rotation, so links on a span along z are not turned to
        /// follow it.
        /// </summary>
        static void FatChain(this Orn o, int c, Vector3 a, Vector3 b, int glowEvery = 0)
        {
            Vector3 dlt = b - a;
            int n = Mathf.Max(1, Mathf.RoundToInt(dlt.magnitude / 0.085f));
            float rz = Mathf.Atan2(dlt.y, dlt.x) * Mathf.Rad2Deg;
            for (int i = 0; i <= n; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, (float)i / n);
                // With `glowEvery` = 2, links 1, 3, … use material 3 instead of `c`. A value of 0
                // or less keeps every link in `c`.
                int mat = glowEvery > 0 && i % glowEvery == glowEvery - 1 ? 3 : c;
                // Even and odd links alternate between a wide, flat size and a narrower, deeper
                // one, which gives the interlocking look.
                bool even = i % 2 == 0;
                o.Box(mat, p, even ? new Vector3(0.0935f, 0.06f, 0.04f) : new Vector3(0.0765f, 0.045f, 0.07f), new Vector3(0, 0, rz));
            }
        }

        /// <summary>
        /// Builds the body, then places the head and beak toward +z and the tail toward -z, all
        /// offset from (x, y, z).
        /// </summary>
        static void Crow20(this Orn o, int dark, int beak, float x, float y, float z)
        {
            Bx(o, dark, x, y + 0.08f, z, 0.15f, 0.14f, 0.26f, 0, 0);
            Bx(o, dark, x, y + 0.2f, z + 0.12f, 0.11f, 0.11f, 0.11f, 0, 0);
            Bx(o, beak, x, y + 0.19f, z + 0.21f, 0.05f, 0.05f, 0.09f, 0, 0);
            Bx(o, dark, x, y + 0.06f, z - 0.19f, 0.1f, 0.05f, 0.14f, 0, 0);
        }

        /// <summary>
        /// Reads `p` as groups of (x, y, z, size). Each group becomes a mirrored cube, with its
        /// position scaled by `k` and its size scaled by √k. For example, k = 4 multiplies
        /// positions by 4 and sizes by 2.
        /// </summary>
        static void Steps20(Orn o, int c, int tip, Vector3 root, float k, float[] p)
        {
            float sk = Mathf.Sqrt(k);
            // A trailing group with fewer than four values is skipped. The test `i + 7 >=
            // p.Length` is true only for the last complete group, which gets the `tip` material.
            for (int i = 0; i + 3 < p.Length; i += 4)
                Sx(o, i + 7 >= p.Length ? tip : c, root.x + p[i] * k, root.y + p[i + 1] * k, root.z + p[i + 2] * k,
                   p[i + 3] * sk, p[i + 3] * sk, p[i + 3] * sk);
        }

        /// <summary>
        /// Layers bevelled shells for the hood and adds mirrored side panels. The dark box at z
        /// 0.15 sits just behind the front edge pieces at z 0.17–0.19.
        /// </summary>
        static void Cowl20(Orn o, int cloth, int dark, bool peak)
        {
            Oct(o, cloth, 0, 0.12f, -0.12f, 0.60f, 0.24f, 0.40f, 0.14f);
            Oct(o, cloth, 0, 0.40f, -0.13f, 0.68f, 0.37f, 0.44f, 0.15f);
            Bx(o, cloth, 0, 0.40f, -0.36f, 0.30f, 0.30f, 0.05f);
            Sx(o, cloth, 0.27f, 0.30f, 0.17f, 0.12f, 0.58f, 0.22f);
            Sx(o, cloth, 0.235f, 0.30f, 0.30f, 0.07f, 0.5f, 0.05f);
            Bx(o, cloth, 0, 0.52f, 0.19f, 0.46f, 0.12f, 0.30f);
            Bx(o, cloth, 0, 0.60f, 0.10f, 0.38f, 0.05f, 0.30f);
            Bx(o, cloth, 0, 0.05f, 0.17f, 0.50f, 0.10f, 0.24f);
            Bx(o, dark, 0, 0.28f, 0.15f, 0.48f, 0.38f, 0.02f);
            // The peak adds pieces that move back and then drop, from y 0.79 down to 0.50 as z
            // goes to -0.52, forming a hanging tip. Without a peak, one flat bevelled cap closes
            // the top.
            if (peak)
            {
                Oct(o, cloth, 0, 0.64f, -0.10f, 0.52f, 0.10f, 0.46f, 0.14f);
                Oct(o, cloth, 0, 0.73f, -0.17f, 0.34f, 0.10f, 0.32f, 0.10f);
                Bx(o, cloth, 0, 0.79f, -0.30f, 0.20f, 0.10f, 0.20f);
                Bx(o, cloth, 0, 0.75f, -0.43f, 0.13f, 0.10f, 0.14f);
                Bx(o, cloth, 0, 0.64f, -0.50f, 0.11f, 0.14f, 0.11f);
                Bx(o, cloth, 0, 0.50f, -0.52f, 0.09f, 0.16f, 0.09f, 0, 0);
            }
            else
            {
                Oct(o, cloth, 0, 0.62f, -0.10f, 0.56f, 0.06f, 0.50f, 0.10f);
            }
        }

        /// <summary>
        /// Centres the main block between `y0` and `y1` and expects `y1` to be above `y0`, because
        /// a reversed pair gives a negative height. A narrower block sits just below `y0`, and
        /// `dome` adds two narrowing layers above `y1`.
        /// </summary>
        static void Head20(Orn o, int c, float w, float y0, float y1, bool dome)
        {
            float h = y1 - y0;
            Oct(o, c, 0, y0 + h * 0.5f, -0.10f, w, h, 0.53f, 0.15f);
            Oct(o, c, 0, y0 - 0.03f, -0.10f, w - 0.18f, 0.07f, 0.40f, 0.12f);
            if (dome)
            {
                Oct(o, c, 0, y1 + 0.03f, -0.10f, w - 0.16f, 0.07f, 0.42f, 0.13f);
                Oct(o, c, 0, y1 + 0.09f, -0.11f, w - 0.36f, 0.06f, 0.28f, 0.08f);
            }
        }

        static void ReaperUnique20(Transform holder, Item item, GearEra era, int craft, string slot, HumanoidStyle st, GearLook g, Color glow)
        {
            // The cache key holds only the power and the era. Craft therefore does not change the
            // geometry; it only reaches the materials through `ChannelMaterials`.
            string ky = "reaper20|unique|" + item.power + "|" + era;
            Mesh m;
            if (!ornamentMeshes.TryGetValue(ky, out m))
            {
                string[] sch; Orn o = new Orn();
                int ei = (int)era;
                int gl = o.T("#energy:#glow");
                int bn = o.T(ReaperBoneTex[ei]);
                int dk = o.T(Shade);
                // Era indices of 4 and above switch to iron textures, with Lodestar getting its
                // own. Lower eras use the per-era chain table.
                int ch = o.T(ei >= 4 ? (era == GearEra.Lodestar ? "lode_iron" : "era_iron") : ReaperChainTex[ei]);
                if (item.power == Power.ReapersCrescent)
                {
                    int ed = o.T(ReaperEdgeTex[ei]);
                    // Each triple is (x, y, size) for one blade segment, and the sizes shrink from
                    // 0.17 to 0.06 along the arc.
                    float[] sc = { -0.10f, 1.50f, 0.17f, -0.25f, 1.50f, 0.15f, -0.39f, 1.45f, 0.13f, -0.50f, 1.36f, 0.11f, -0.57f, 1.25f, 0.09f, -0.60f, 1.14f, 0.06f };
                    for (int i = 0; i < sc.Length; i += 3) o.Box(ed, new Vector3(sc[i], sc[i + 1], 0), new Vector3(sc[i + 2], sc[i + 2] * 0.85f, 0.05f));
                    // Starts at the second segment, so the first segment gets no thin strip. Each
                    // strip sits half a segment size above that segment's centre.
                    for (int i = 3; i < sc.Length; i += 3) o.Box(3, new Vector3(sc[i] + 0.01f, sc[i + 1] + sc[i + 2] * 0.5f, 0), new Vector3(sc[i + 2] * 0.7f, 0.025f, 0.056f));
                    o.Box(gl, new Vector3(0, 1.43f, 0), new Vector3(0.17f, 0.17f, 0.11f), new Vector3(0, 0, 45));
                    ChainLine(o, ch, new Vector3(-0.30f, 1.40f, 0), new Vector3(-0.30f, 1.20f, 0));
                    Skull(o, bn, 3, dk, new Vector3(-0.30f, 1.10f, 0), 0.12f);
                }
                else
                {
                    int oxh = o.T("lode_oxhide");
                    o.Box(ch, new Vector3(0, -0.74f, 0), new Vector3(0.06f, 0.22f, 0.06f));
                    o.Box(ch, new Vector3(0, -0.86f, 0), new Vector3(0.28f, 0.06f, 0.06f));
                    o.Box(ch, new Vector3(0.13f, -0.80f, 0), new Vector3(0.06f, 0.10f, 0.06f));
                    o.Box(ch, new Vector3(-0.13f, -0.80f, 0), new Vector3(0.06f, 0.10f, 0.06f));
                    o.Box(bn, new Vector3(0.10f, -0.17f, 0.08f), new Vector3(0.09f, 0.07f, 0.09f));
                    o.Box(bn, new Vector3(-0.09f, -0.20f, -0.07f), new Vector3(0.08f, 0.06f, 0.08f));
                    o.Box(bn, new Vector3(0.02f, -0.14f, -0.10f), new Vector3(0.06f, 0.06f, 0.06f));
                    o.Box(oxh, new Vector3(0.17f, -0.46f, 0.02f), new Vector3(0.04f, 0.42f, 0.09f));
                    o.Box(oxh, new Vector3(-0.17f, -0.40f, -0.03f), new Vector3(0.04f, 0.30f, 0.09f));
                    o.Box(oxh, new Vector3(0, -0.50f, 0.17f), new Vector3(0.09f, 0.34f, 0.04f));
                    o.Box(gl, new Vector3(0.05f, -0.98f, 0), new Vector3(0.05f, 0.09f, 0.05f));
                    o.Box(gl, new Vector3(-0.08f, -1.08f, 0.03f), new Vector3(0.04f, 0.07f, 0.04f));
                    o.Box(gl, new Vector3(0.17f, -0.72f, 0.02f), new Vector3(0.045f, 0.08f, 0.045f));
                }
                m = o.Build(ky, out sch);
                // The result is stored even when `m` tests false, so a failed build is not retried
                // on later calls. In that case no channel list is recorded.
                ornamentMeshes[ky] = m;
                if (m) ornamentChannels[m] = sch;
            }
            // Runs for both cached and freshly built meshes, and adds nothing when there is no
            // mesh.
            if (!m) return;
            Art.MeshObject("Unique20", m, ChannelMaterials(ornamentChannels[m], era, slot, st, g, glow, craft), holder, Vector3.zero, false);
        }

    }
}
