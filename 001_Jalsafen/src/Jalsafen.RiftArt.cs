/*
 * Supplies the part tables, materials and meshes used to draw the four Rift enemy kinds as
 * hierarchies of authored parts. Spec and ModelKey pick a kind's part table and model folder.
 * TierOf turns a level into the armour tier that gates which table rows apply, and Surface and
 * CoreMat turn each row's slot names into materials. PartMesh loads a kind's model from Resources
 * on first use and finds a part's mesh by transform name. Hull derives an outline mesh from a part
 * mesh, leaving out submeshes whose slot Lit reports as glowing. All state is static and kept in
 * per-process caches, and failed model, mesh and hull lookups are cached as null so they are not
 * retried.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Maps the Rift enemy kinds to their authored per-part models (Resources/JalsafenArt/Models/),
    // the colour-role surfaces their parts are painted with, and the baked outline hulls.

    public static class RiftArt
    {
        /// <summary>
        /// Public height and reach values, one pair per Rift kind; being const, they are copied
        /// into any assembly that reads them, so a change reaches callers only when those are
        /// recompiled.
        /// </summary>
        public const float HeightBastion = 2.890f, ReachBastion = 1.377f;
        public const float HeightMaw = 1.652f, ReachMaw = 1.106f;
        public const float HeightHerald = 2.822f, ReachHerald = 1.292f;
        public const float HeightExecutioner = 3.608f, ReachExecutioner = 1.345f;

        /// <summary>
        /// Sizes coreMats. CoreMat clamps to the literal 7 and divides by 7, and CoreStepOf
        /// multiplies by 7, so they line up with this count only while it stays 8.
        /// </summary>
        const int CoreSteps = 8;

        /// <summary>
        /// A shared tint exposed to callers; the "violet" surface in Surface is built from its own
        /// values and does not read this field.
        /// </summary>
        public static readonly Color Violet = new Color(0.72f, 0.45f, 1f);

        // ---- specs: [part, parent, rest position, armor tier gate, material slots, six measured values] ----
        public static RiftPart[] Spec(EnemyKind k)
        {
            // Hands back the static array itself rather than a copy, so a change a caller makes to
            // it is seen by every later caller for that kind; kinds other than the four Rift kinds
            // get null.
            switch (k)
            {
                case EnemyKind.RiftBastion: return SpecBastion;
                case EnemyKind.RiftMaw: return SpecMaw;
                case EnemyKind.RiftHerald: return SpecHerald;
                case EnemyKind.RiftExecutioner: return SpecExecutioner;
                default: return null;
            }
        }
        /// <summary>
        /// The returned key doubles as the folder name under Resources/JalsafenArt/Models and as
        /// the prefix of cached part ids, so both must agree with the authored files.
        /// </summary>
        public static string ModelKey(EnemyKind k)
        {
            switch (k)
            {
                case EnemyKind.RiftBastion: return "rift_bastion";
                case EnemyKind.RiftMaw: return "rift_maw";
                case EnemyKind.RiftHerald: return "rift_herald";
                case EnemyKind.RiftExecutioner: return "rift_executioner";
                // Any other kind yields null, and PartMesh returns null at once for a null or
                // empty key, without loading or caching anything.
                default: return null;
            }
        }

        /// <summary>
        /// Each boundary is the lowest level of the next tier: 29 gives 0, 30 gives 1, 60 gives 2,
        /// 90 gives 3, 140 gives 4, and 193 or higher gives 5; zero and negative levels give 0. The
        /// result runs 0 to 5, the same range as the gates in the part tables.
        /// </summary>
        public static int TierOf(int level) =>
            level < 30 ? 0 : level < 60 ? 1 : level < 90 ? 2 : level < 140 ? 3 : level < 193 ? 4 : 5;

        /// <summary>
        /// Rows follow the layout given above Spec. Each row's parent is named by an earlier row,
        /// and the first row hangs from root. Every tier-gated row is prefixed tN_ with gate N, and
        /// it repeats its parent's rest position so it shares that pivot. Slot names are keys for
        /// Surface, and a part's slot count is what Hull compares with the authored mesh's submesh
        /// count.
        /// </summary>
        static readonly RiftPart[] SpecBastion = new RiftPart[]
        {
            new RiftPart("body", "root", 0f, 1.037f, -0.051f, 0, new string[] { "navy", "gold", "stone", "dark", "ivory" }, 0f, 0.4802f, 0.0595f, 1.7232f, 1.2665f, 0.731f),
            new RiftPart("core", "body", 0f, 1.6235f, 0.119f, 0, new string[] { "core" }, 0.0203f, -0.0085f, 0f, 0.3844f, 0.578f, 0.4042f),
            new RiftPart("head", "body", 0f, 2.108f, -0.034f, 0, new string[] { "ivory", "dark", "core", "navy" }, 0f, 0.323f, 0.1095f, 0.884f, 0.918f, 0.5119f),
            new RiftPart("legR", "body", 0.323f, 1.02f, -0.051f, 0, new string[] { "navy", "ivory", "stone" }, 0.0325f, -0.4945f, 0.136f, 0.5217f, 1.0511f, 0.7226f),
            new RiftPart("legL", "body", -0.323f, 1.02f, -0.051f, 0, new string[] { "navy", "ivory", "stone" }, -0.0325f, -0.4945f, 0.136f, 0.5217f, 1.0511f, 0.7226f),
            new RiftPart("armR", "body", 0.714f, 1.972f, -0.0425f, 0, new string[] { "ivory", "navy" }, -0.0085f, -0.1525f, 0.0193f, 0.809f, 0.9425f, 0.7976f),
            new RiftPart("shield", "armR", 0.816f, 1.615f, 0.34f, 0, new string[] { "ivory", "navy", "violet" }, -0.0042f, -0.1743f, 0.2697f, 1.1305f, 1.6065f, 0.4544f),
            new RiftPart("armL", "body", -0.714f, 1.955f, -0.0425f, 0, new string[] { "stone" }, -0.0144f, -0.1568f, 0f, 0.7023f, 0.8175f, 0.6906f),
            new RiftPart("axe", "armL", -0.884f, 1.445f, 0.119f, 0, new string[] { "gold", "navy", "ivory" }, -0.0362f, 0.255f, 0.2975f, 0.3103f, 1.377f, 0.731f),
            new RiftPart("t1_armR", "armR", 0.714f, 1.972f, -0.0425f, 1, new string[] { "ice" }, -0.0068f, 0.4377f, -0.035f, 0.4722f, 0.3995f, 0.2826f),
            new RiftPart("t1_armL", "armL", -0.714f, 1.955f, -0.0425f, 1, new string[] { "ice" }, -0.0845f, 0.3867f, -0.035f, 0.2457f, 0.3655f, 0.2485f),
            new RiftPart("t1_legR", "legR", 0.323f, 1.02f, -0.051f, 1, new string[] { "ice" }, 0.069f, -0.425f, 0.3226f, 0.1434f, 0.34f, 0.1451f),
            new RiftPart("t1_legL", "legL", -0.323f, 1.02f, -0.051f, 1, new string[] { "ice" }, -0.069f, -0.425f, 0.3226f, 0.1434f, 0.34f, 0.1451f),
            new RiftPart("t1_shield", "shield", 0.816f, 1.615f, 0.34f, 1, new string[] { "ice" }, 0.2592f, 0.221f, 0.374f, 0.3485f, 0.51f, 0.0382f),
            new RiftPart("t2_armR", "armR", 0.714f, 1.972f, -0.0425f, 2, new string[] { "navy", "star" }, 0.0071f, 0.442f, -0.0425f, 0.8472f, 0.816f, 0.765f),
            new RiftPart("t2_shield", "shield", 0.816f, 1.615f, 0.34f, 2, new string[] { "ivory" }, 0f, 0.5823f, 0.2765f, 1.2238f, 0.3995f, 0.2037f),
            new RiftPart("t2_head", "head", 0f, 2.108f, -0.034f, 2, new string[] { "star" }, 0f, 0.6332f, -0.0217f, 0.204f, 0.4335f, 0.2037f),
            new RiftPart("t3_armR", "armR", 0.714f, 1.972f, -0.0425f, 3, new string[] { "gold" }, -0.0014f, 0.3537f, 0.0078f, 0.9104f, 0.281f, 0.8114f),
            new RiftPart("t3_armL", "armL", -0.714f, 1.955f, -0.0425f, 3, new string[] { "gold" }, 0.0035f, 0.2957f, -0.0007f, 0.7547f, 0.2167f, 0.7283f),
            new RiftPart("t3_body", "body", 0f, 1.037f, -0.051f, 3, new string[] { "ember" }, 0f, 0.918f, 0.4377f, 0.68f, 0.289f, 0.0425f),
            new RiftPart("t3_shield", "shield", 0.816f, 1.615f, 0.34f, 3, new string[] { "gold" }, 0f, -0.0595f, 0.34f, 1.122f, 1.275f, 0.068f),
            new RiftPart("t3_head", "head", 0f, 2.108f, -0.034f, 3, new string[] { "gold" }, 0f, 0.6035f, 0.017f, 0.085f, 0.374f, 0.255f),
            new RiftPart("t3_axe", "axe", -0.884f, 1.445f, 0.119f, 3, new string[] { "ember" }, 0.1444f, 0.5737f, 0.3145f, 0.0595f, 0.5865f, 0.527f),
            new RiftPart("t4_armR", "armR", 0.714f, 1.972f, -0.0425f, 4, new string[] { "thorn" }, 0.1321f, 0.493f, -0.0439f, 0.6877f, 0.476f, 0.1643f),
            new RiftPart("t4_armL", "armL", -0.714f, 1.955f, -0.0425f, 4, new string[] { "thorn" }, -0.1041f, 0.3868f, -0.035f, 0.4888f, 0.3485f, 0.15f),
            new RiftPart("t4_body", "body", 0f, 1.037f, -0.051f, 4, new string[] { "thorn" }, 0f, 1.2495f, -0.4718f, 1.157f, 0.493f, 0.4505f),
            new RiftPart("t4_legR", "legR", 0.323f, 1.02f, -0.051f, 4, new string[] { "thorn" }, 0.0513f, -0.2047f, 0.476f, 0.1357f, 0.1715f, 0.238f),
            new RiftPart("t4_legL", "legL", -0.323f, 1.02f, -0.051f, 4, new string[] { "thorn" }, -0.0513f, -0.2047f, 0.476f, 0.1357f, 0.1715f, 0.238f),
            new RiftPart("t4_shield", "shield", 0.816f, 1.615f, 0.34f, 4, new string[] { "thorn" }, 0f, -0.102f, 0.6035f, 0.204f, 0.204f, 0.357f),
            new RiftPart("t5_armR", "armR", 0.714f, 1.972f, -0.0425f, 5, new string[] { "amber" }, 0.017f, 0.3995f, 0.017f, 0.867f, 0.646f, 0.7736f),
            new RiftPart("t5_armL", "armL", -0.714f, 1.955f, -0.0425f, 5, new string[] { "amber" }, -0.051f, 0.4165f, 0.017f, 0.867f, 0.646f, 0.7736f),
            new RiftPart("t5_head", "head", 0f, 2.108f, -0.034f, 5, new string[] { "navy", "lode" }, 0f, 0.816f, -0.004f, 1.0804f, 0.782f, 0.297f),
            new RiftPart("t5_shield", "shield", 0.816f, 1.615f, 0.34f, 5, new string[] { "gold", "navy" }, 0f, -0.051f, 0.4601f, 1.207f, 1.241f, 0.2104f),
            new RiftPart("t5_legR", "legR", 0.323f, 1.02f, -0.051f, 5, new string[] { "gold" }, 0.051f, -0.578f, 0.34f, 0.3824f, 0.4504f, 0.085f),
            new RiftPart("t5_legL", "legL", -0.323f, 1.02f, -0.051f, 5, new string[] { "gold" }, -0.051f, -0.578f, 0.34f, 0.3824f, 0.4504f, 0.085f),
        };

        /// <summary>
        /// The four leg rows share the same measured values, with the x entries negated on the rows
        /// ending in L. The rows t3_jaw and t5_jaw differ only in name and gate.
        /// </summary>
        static readonly RiftPart[] SpecMaw = new RiftPart[]
        {
            new RiftPart("body", "root", 0f, 0.784f, -0.175f, 0, new string[] { "stone", "navy", "violet", "dark" }, 0f, 0.329f, 0.0333f, 1.19f, 1.078f, 1.4735f),
            new RiftPart("core", "body", 0f, 0.784f, 0.714f, 0, new string[] { "core" }, 0.0134f, 0.042f, 0f, 0.2533f, 0.308f, 0.2662f),
            new RiftPart("skull", "body", 0f, 1.015f, 0.35f, 0, new string[] { "navy", "ivory", "core" }, 0f, 0.2002f, 0.2354f, 1.414f, 0.6496f, 0.7893f),
            new RiftPart("jaw", "body", 0f, 0.714f, 0.49f, 0, new string[] { "ivory" }, 0f, -0.175f, 0.259f, 1.288f, 0.518f, 0.532f),
            new RiftPart("legFR", "body", 0.504f, 0.819f, 0.287f, 0, new string[] { "navy", "ivory", "stone" }, 0.2218f, -0.3473f, 0.2805f, 0.7605f, 0.9434f, 0.8949f),
            new RiftPart("legHR", "body", 0.504f, 0.819f, -0.672f, 0, new string[] { "navy", "ivory", "stone" }, 0.2218f, -0.3473f, 0.2805f, 0.7605f, 0.9434f, 0.8949f),
            new RiftPart("legFL", "body", -0.504f, 0.819f, 0.287f, 0, new string[] { "navy", "ivory", "stone" }, -0.2218f, -0.3473f, 0.2805f, 0.7605f, 0.9434f, 0.8949f),
            new RiftPart("legHL", "body", -0.504f, 0.819f, -0.672f, 0, new string[] { "navy", "ivory", "stone" }, -0.2218f, -0.3473f, 0.2805f, 0.7605f, 0.9434f, 0.8949f),
            new RiftPart("t1_skull", "skull", 0f, 1.015f, 0.35f, 1, new string[] { "ice" }, 0f, 0.595f, 0.4186f, 0.9122f, 0.448f, 0.1538f),
            new RiftPart("t2_skull", "skull", 0f, 1.015f, 0.35f, 2, new string[] { "star" }, 0f, 0.595f, 0.3937f, 0.21f, 0.448f, 0.2064f),
            new RiftPart("t2_body", "body", 0f, 0.784f, -0.175f, 2, new string[] { "star" }, 0f, 0.749f, -0.0786f, 0.252f, 0.462f, 0.2479f),
            new RiftPart("t3_jaw", "jaw", 0f, 0.714f, 0.49f, 3, new string[] { "gold" }, 0f, -0.2415f, 0.245f, 1.12f, 0.105f, 0.532f),
            new RiftPart("t3_skull", "skull", 0f, 1.015f, 0.35f, 3, new string[] { "ember", "gold" }, 0f, 0.441f, 0.238f, 1.484f, 0.224f, 0.714f),
            new RiftPart("t4_skull", "skull", 0f, 1.015f, 0.35f, 4, new string[] { "thorn" }, 0f, 0.581f, 0.595f, 0.7512f, 0.336f, 0.322f),
            new RiftPart("t5_skull", "skull", 0f, 1.015f, 0.35f, 5, new string[] { "amber", "lode" }, 0f, 0.623f, 0.2379f, 0.98f, 0.392f, 0.3922f),
            new RiftPart("t5_jaw", "jaw", 0f, 0.714f, 0.49f, 5, new string[] { "gold" }, 0f, -0.2415f, 0.245f, 1.12f, 0.105f, 0.532f),
        };

        /// <summary>
        /// The body row has no slots and all six measured values at zero; every other row hangs
        /// from body, halo or pendC, each of which appears earlier in the table.
        /// </summary>
        static readonly RiftPart[] SpecHerald = new RiftPart[]
        {
            new RiftPart("body", "root", 0f, 1.615f, 0f, 0, new string[0], 0f, 0f, 0f, 0f, 0f, 0f),
            new RiftPart("halo", "body", 0f, 1.6745f, 0f, 0, new string[] { "navy", "edge", "stone", "ivory", "gold", "violet" }, 0f, 0.0935f, -0.0467f, 1.921f, 2.108f, 0.3061f),
            new RiftPart("core", "body", 0f, 1.6235f, 0.0298f, 0, new string[] { "core", "violet", "navy" }, -0.0219f, 0.0255f, 0.0229f, 0.4194f, 1.088f, 0.4196f),
            new RiftPart("pendR", "body", 0.629f, 0.9095f, -0.085f, 0, new string[] { "dark", "stone", "violet" }, 0.0085f, -0.238f, 0.0123f, 0.357f, 0.918f, 0.2626f),
            new RiftPart("pendC", "body", 0f, 0.8415f, -0.102f, 0, new string[] { "dark", "navy", "violet" }, 0f, -0.3103f, 0.0123f, 0.391f, 1.0625f, 0.2626f),
            new RiftPart("pendL", "body", -0.6375f, 0.9435f, -0.085f, 0, new string[] { "dark", "ivory", "violet" }, -0.0127f, -0.204f, 0.0123f, 0.3825f, 0.85f, 0.2626f),
            new RiftPart("gripR", "body", 1.105f, 1.445f, 0.085f, 0, new string[] { "navy", "violet", "ivory" }, 0.0213f, -0.1062f, 0.0688f, 0.3315f, 0.6375f, 0.3333f),
            new RiftPart("gripL", "body", -1.105f, 1.224f, 0.1275f, 0, new string[] { "navy", "violet", "ivory" }, -0.0255f, -0.1062f, 0.0688f, 0.323f, 0.6375f, 0.3331f),
            new RiftPart("satR", "body", 0.935f, 2.2695f, -0.17f, 0, new string[] { "stone" }, 0.0979f, 0.119f, 0.0044f, 0.2121f, 0.238f, 0.2038f),
            new RiftPart("satL", "body", -0.9265f, 1.8445f, -0.1445f, 0, new string[] { "stone" }, -0.0702f, 0.0978f, -0.0044f, 0.1706f, 0.1955f, 0.1867f),
            new RiftPart("satB", "body", -0.408f, 2.567f, -0.3145f, 0, new string[] { "stone" }, -0.0088f, 0.0765f, -0.0044f, 0.1585f, 0.153f, 0.1596f),
            new RiftPart("t1_halo", "halo", 0f, 1.6745f, 0f, 1, new string[] { "ice" }, -0.384f, 1.0113f, -0.0444f, 1.102f, 0.6123f, 0.174f),
            new RiftPart("t1_pendC", "pendC", 0f, 0.8415f, -0.102f, 1, new string[] { "ice" }, 0f, -0.6078f, 0.1109f, 0.153f, 0.2975f, 0.1527f),
            new RiftPart("t2_halo", "halo", 0f, 1.6745f, 0f, 2, new string[] { "star" }, 0.0035f, -0.6307f, -0.0595f, 2.5182f, 1.1348f, 0.187f),
            new RiftPart("t3_halo", "halo", 0f, 1.6745f, 0f, 3, new string[] { "gold" }, 0.1506f, 0.0935f, -0.0468f, 1.7558f, 2.244f, 0.2551f),
            new RiftPart("t3_pendC", "pendC", 0f, 0.8415f, -0.102f, 3, new string[] { "ember" }, 0f, -0.357f, 0.1275f, 0.119f, 0.374f, 0.0255f),
            new RiftPart("t4_halo", "halo", 0f, 1.6745f, 0f, 4, new string[] { "thorn" }, -0.0084f, -0.4168f, -0.0595f, 2.5072f, 1.8523f, 0.17f),
            new RiftPart("t5_halo", "halo", 0f, 1.6745f, 0f, 5, new string[] { "amber", "gold" }, 0.5822f, 0.3952f, -0.0467f, 0.9266f, 2.1505f, 0.34f),
            new RiftPart("t5_pendC", "pendC", 0f, 0.8415f, -0.102f, 5, new string[] { "lode" }, 0f, -0.5015f, 0f, 0.51f, 0.867f, 0.17f),
        };

        /// <summary>
        /// Here core hangs from blade, the knees from their leg rows and the elbows from their arm
        /// rows, two levels below body. Each parent row still comes before its children. The rows
        /// t3_blade and t5_blade differ only in name and gate.
        /// </summary>
        static readonly RiftPart[] SpecExecutioner = new RiftPart[]
        {
            new RiftPart("body", "root", 0f, 2.788f, -0.0164f, 0, new string[] { "navy", "stone", "ivory" }, -0.0041f, 0.082f, -0.0195f, 2.009f, 0.82f, 0.5514f),
            new RiftPart("crown", "body", -0.041f, 3.1816f, -0.0328f, 0, new string[] { "stone", "violet" }, 0.0833f, 0.2132f, -0.0205f, 1.1815f, 0.4264f, 0.246f),
            new RiftPart("blade", "body", 0f, 2.7552f, 0.0656f, 0, new string[] { "navy", "edge", "violet", "dark" }, -0.0082f, -0.3198f, 0.0358f, 1.1152f, 1.2628f, 0.2439f),
            new RiftPart("core", "blade", 0f, 2.7224f, 0.2214f, 0, new string[] { "core" }, 0.0133f, 0.0082f, 0f, 0.2522f, 0.41f, 0.2652f),
            new RiftPart("head", "body", 0.7462f, 3.0422f, 0.1558f, 0, new string[] { "navy", "ivory", "core" }, -0.0082f, 0.0246f, 0.1099f, 0.3444f, 0.41f, 0.3182f),
            new RiftPart("legR", "body", 0.779f, 2.6486f, -0.0287f, 0, new string[] { "navy", "stone" }, 0f, -0.6888f, 0.0369f, 0.492f, 1.6236f, 0.4674f),
            new RiftPart("kneeR", "legR", 0.8528f, 1.23f, 0f, 0, new string[] { "navy", "ivory", "violet", "dark", "stone" }, -0.0082f, -0.5002f, 0.1538f, 0.4756f, 1.4596f, 0.7339f),
            new RiftPart("legL", "body", -0.779f, 2.6486f, 0.0984f, 0, new string[] { "navy", "stone" }, 0f, -0.6888f, 0.0369f, 0.492f, 1.6236f, 0.4674f),
            new RiftPart("kneeL", "legL", -0.8528f, 1.23f, 0.1271f, 0, new string[] { "navy", "stone", "violet", "dark" }, 0.0082f, -0.5002f, 0.1538f, 0.4756f, 1.4596f, 0.7339f),
            new RiftPart("armR", "body", 0.902f, 2.624f, 0.0164f, 0, new string[] { "navy", "stone" }, 0.1558f, -0.2877f, 0.0344f, 0.5532f, 0.7886f, 0.3476f),
            new RiftPart("elbowR", "armR", 1.2136f, 1.9926f, 0.1066f, 0, new string[] { "navy", "stone", "ivory" }, -0.1066f, -0.4305f, 0.1391f, 0.4756f, 0.9922f, 0.4925f),
            new RiftPart("armL", "body", -0.902f, 2.624f, -0.0328f, 0, new string[] { "navy", "ivory" }, -0.1558f, -0.2877f, 0.0344f, 0.5532f, 0.7886f, 0.3476f),
            new RiftPart("elbowL", "armL", -1.2136f, 1.9926f, 0.0574f, 0, new string[] { "navy", "stone", "ivory" }, 0.1066f, -0.4305f, 0.1391f, 0.4756f, 0.9922f, 0.4925f),
            new RiftPart("t1_body", "body", 0f, 2.788f, -0.0164f, 1, new string[] { "ice" }, 0f, 0.2952f, -0.0349f, 2.0664f, 0.4264f, 0.2583f),
            new RiftPart("t1_kneeR", "kneeR", 0.8528f, 1.23f, 0f, 1, new string[] { "ice" }, 0.0256f, 0.1066f, 0.3327f, 0.1078f, 0.3772f, 0.1091f),
            new RiftPart("t1_kneeL", "kneeL", -0.8528f, 1.23f, 0.1271f, 1, new string[] { "ice" }, -0.0256f, 0.1066f, 0.3327f, 0.1078f, 0.3772f, 0.1091f),
            new RiftPart("t2_crown", "crown", -0.041f, 3.1816f, -0.0328f, 2, new string[] { "star" }, -0.1024f, 0.3321f, -0.0151f, 0.5964f, 0.5494f, 0.2075f),
            new RiftPart("t2_body", "body", 0f, 2.788f, -0.0164f, 2, new string[] { "star" }, 0f, 0.246f, 0.2624f, 0.492f, 0.2624f, 0.041f),
            new RiftPart("t2_armR", "armR", 0.902f, 2.624f, 0.0164f, 2, new string[] { "star" }, 0.2952f, -0.041f, 0.0735f, 0.2624f, 0.246f, 0.1637f),
            new RiftPart("t2_armL", "armL", -0.902f, 2.624f, -0.0328f, 2, new string[] { "star" }, -0.2952f, -0.041f, 0.1226f, 0.2624f, 0.246f, 0.1637f),
            new RiftPart("t3_blade", "blade", 0f, 2.7552f, 0.0656f, 3, new string[] { "gold" }, -0.0082f, -0.7216f, -0.1066f, 1.1152f, 0.4592f, 0.0369f),
            new RiftPart("t3_body", "body", 0f, 2.788f, -0.0164f, 3, new string[] { "ember" }, 0.0082f, 0.287f, 0.2624f, 1.7548f, 0.3116f, 0.0328f),
            new RiftPart("t3_crown", "crown", -0.041f, 3.1816f, -0.0328f, 3, new string[] { "gold" }, 0f, 0.0164f, -0.0082f, 1.066f, 0.082f, 0.1804f),
            new RiftPart("t3_kneeR", "kneeR", 0.8528f, 1.23f, 0f, 3, new string[] { "gold" }, 0f, 0.0984f, 0.2747f, 0.246f, 0.1148f, 0.0492f),
            new RiftPart("t3_kneeL", "kneeL", -0.8528f, 1.23f, 0.1271f, 3, new string[] { "gold" }, 0f, 0.0984f, 0.2747f, 0.246f, 0.1148f, 0.0492f),
            new RiftPart("t4_armR", "armR", 0.902f, 2.624f, 0.0164f, 4, new string[] { "thorn" }, 0.4264f, -0.1394f, -0.0171f, 0.5248f, 0.4756f, 0.1473f),
            new RiftPart("t4_armL", "armL", -0.902f, 2.624f, -0.0328f, 4, new string[] { "thorn" }, -0.4264f, -0.1394f, 0.0321f, 0.5248f, 0.4756f, 0.1473f),
            new RiftPart("t4_body", "body", 0f, 2.788f, -0.0164f, 4, new string[] { "thorn" }, 0f, 0.5494f, -0.3563f, 1.3008f, 0.574f, 0.2714f),
            new RiftPart("t5_body", "body", 0f, 2.788f, -0.0164f, 5, new string[] { "amber" }, -0.0164f, -0.0615f, -0.0348f, 2.0992f, 0.533f, 0.6191f),
            new RiftPart("t5_crown", "crown", -0.041f, 3.1816f, -0.0328f, 5, new string[] { "gold", "lode" }, 0f, 0.3198f, 0.0164f, 1.066f, 0.7052f, 0.2788f),
            new RiftPart("t5_kneeR", "kneeR", 0.8528f, 1.23f, 0f, 5, new string[] { "amber" }, 0f, -0.0287f, 0.2665f, 0.4264f, 0.5822f, 0.082f),
            new RiftPart("t5_kneeL", "kneeL", -0.8528f, 1.23f, 0.1271f, 5, new string[] { "amber" }, 0f, -0.0287f, 0.2665f, 0.4264f, 0.5822f, 0.082f),
            new RiftPart("t5_blade", "blade", 0f, 2.7552f, 0.0656f, 5, new string[] { "gold" }, -0.0082f, -0.7216f, -0.1066f, 1.1152f, 0.4592f, 0.0369f),
        };

        // ---------------------------------------------------------------- surfaces (one cached material per colour role)

        static readonly Dictionary<string, Material> surfaces = new Dictionary<string, Material>();

        /// <summary>
        /// Returns one material per slot name, built on first request and reused afterwards. Every
        /// caller asking for the same key shares that instance, so changing its properties changes
        /// all parts painted with that slot.
        /// </summary>
        public static Material Surface(string key)
        {
            // The Unity truth test also rejects a cached material that has since been destroyed,
            // so it gets rebuilt instead of a dead object being returned.
            if (surfaces.TryGetValue(key, out var m) && m) return m;
            switch (key)
            {
                case "navy": m = Art.Mat("lode_magnetite", Art.Hex("8c9ad8"), null, 0.05f); break;
                case "stone": m = Art.Mat("lode_slate", Art.Hex("b4c0dc"), null, 0.05f); break;
                case "ivory": m = Art.Mat("lode_ivory", Color.white, null, 0.05f); break;
                case "edge": m = Art.Mat("lode_iron", Art.Hex("c8d8f0"), null, 0.05f); break;
                case "gold": m = Art.Metal("gold", Art.Hex("f2c75e")); break;
                // Lit decides hull inclusion by key alone, not by which entries here pass a third
                // colour: ice, thorn, amber and lode pass one but still count as unlit.
                case "violet": m = Art.Mat("era_runestone", Art.Hex("c8a8ff"), new Color(0.45f, 0.15f, 0.9f), 0.05f); break;
                // The core slot reuses glow step 4, so Surface("core") and CoreMat(4) return the
                // same material instance.
                case "core": m = CoreMat(4); break;
                case "dark": m = Art.Mat("white", Art.Hex("0e0b18"), null, 0.05f); break;
                case "ice": m = Art.Mat("ice", Art.Hex("d8f4ff"), new Color(0.08f, 0.22f, 0.32f), 0.05f); break;
                case "star": m = Art.Mat("era_crystal", Art.Hex("e8d0ff"), new Color(0.55f, 0.42f, 1.05f), 0.05f); break;
                case "ember": m = Art.Mat("obsidian", Color.white, new Color(1.6f, 0.55f, 0.12f), 0.05f); break;
                case "thorn": m = Art.Mat("obsidian", Art.Hex("8a3a6a"), new Color(0.9f, 0.12f, 0.5f), 0.05f); break;
                case "amber": m = Art.Mat("era_aurum", Art.Hex("ffb040"), new Color(0.35f, 0.16f, 0.02f), 0.05f); break;
                case "lode": m = Art.Mat("lode_magnetite", Art.Hex("c0c8d8"), new Color(0.22f, 0.32f, 0.5f), 0.05f); break;
                // Any unrecognised key, including a misspelt slot name, gets this grey material,
                // which is then cached under that key like a known one.
                default: m = Art.Mat("white", Art.Hex("6a6680"), null, 0.05f); break;
            }
            surfaces[key] = m;
            return m;
        }

        // glowing slots; they stay out of the outline hull
        public static bool Lit(string key) => key == "core" || key == "violet" || key == "star" || key == "ember";

        // 8 HDR glow steps for the core, brighter with each step.
        static readonly Color CoreHdr = new Color(1.25f, 0.55f, 2.6f);
        /// <summary>
        /// Filled lazily by CoreMat, with one entry per glow step, indexed 0 to CoreSteps - 1.
        /// </summary>
        static readonly Material[] coreMats = new Material[CoreSteps];

        /// <summary>
        /// Builds or reuses the unlit material for one glow step. The step is clamped first, so -3
        /// gives step 0 and 12 gives step 7.
        /// </summary>
        public static Material CoreMat(int step)
        {
            step = Mathf.Clamp(step, 0, 7);
            var m = coreMats[step];
            if (!m)
            {
                // The colour scales CoreHdr by a factor that runs linearly from 0.55 at step 0 to
                // 2.1 at step 7. For step 4, 4/7 ≈ 0.571 and the boost is 0.55 + 1.55 × 0.571 ≈
                // 1.436. The colour is then about (1.80, 0.79, 3.73), with alpha fixed at 1.
                float boost = Mathf.Lerp(0.55f, 2.1f, step / 7f);
                m = coreMats[step] = Art.UnlitMat("white", new Color(CoreHdr.r * boost, CoreHdr.g * boost, CoreHdr.b * boost, 1f));
            }
            return m;
        }
        /// <summary>
        /// Maps a glow in 0..1 onto the eight steps: 0.6 × 7 = 4.2 rounds to 4, values above 1
        /// clamp to 7 and negatives to 0. Mathf.RoundToInt sends exact halves such as 3.5 to the
        /// even neighbour, here 4.
        /// </summary>
        public static int CoreStepOf(float glow) => Mathf.Clamp(Mathf.RoundToInt(glow * 7f), 0, 7);

        // ---------------------------------------------------------------- authored meshes (lazy part lookup)

        static readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by "modelKey/part"; a null value records a part that could not be found.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Set after the first missing-part warning, so only one such warning is logged per run,
        /// naming whichever id missed first.
        /// </summary>
        static bool warned;

        // one shared, dimmer runestone material for a dead core
        static Material coreDead;
        /// <summary>
        /// Built on first read and cached; the Unity truth test means a destroyed instance is
        /// recreated on the next read.
        /// </summary>
        public static Material CoreDead => coreDead
            ? coreDead
            : (coreDead = Art.Mat("era_runestone", Art.Hex("6a4a9a"),
                new Color(0.25f, 0.06f, 0.5f), 0.05f));

        /// <summary>
        /// Looks up the authored mesh for one part of one kind. For example, key "rift_maw" and
        /// part "jaw" give id "rift_maw/jaw" and load the Resources path
        /// "JalsafenArt/Models/rift_maw" once. The result is the asset's sharedMesh, so editing it
        /// changes it for every user.
        /// </summary>
        public static Mesh PartMesh(string key, string part)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // The caches are checked first, so a repeat call costs one dictionary lookup even when
            // the earlier search failed.
            string id = key + "/" + part;
            if (meshes.TryGetValue(id, out Mesh m)) return m;
            // A failed load is stored as null too, so Resources.Load runs at most once per key
            // whether or not the model exists.
            if (!models.TryGetValue(key, out var model))
            {
                model = Resources.Load<GameObject>("JalsafenArt/Models/" + key);
                models[key] = model;
            }
            m = null;
            if (model)
            {
                // The part is found by transform name anywhere under the model, so part names must
                // match node names in the authored hierarchy; a matching node without a MeshFilter
                // counts as missing.
                var t = Find(model.transform, part);
                var mf = t ? t.GetComponent<MeshFilter>() : null;
                if (mf) m = mf.sharedMesh;
            }
            if (!m && !warned) { warned = true; Debug.LogWarning("[Riven] authored part missing: " + id + " (the box stands in)"); }
            // A part missing now stays null for the rest of the run, even if the asset becomes
            // loadable later.
            meshes[id] = m;   // cache the miss too
            return m;
        }

        // ---- outline shells: triangles pushed outward along smoothed per-position vertex normals

        static readonly Dictionary<string, Mesh> hulls = new Dictionary<string, Mesh>();

        // One fused outline hull per mesh, built once from every submesh whose slot is not lit,
        // with normals smoothed per position so the seams between parts close. Null when the mesh
        // is missing, unreadable, or its submeshes do not match the slots.
        public static Mesh Hull(string id, Mesh m, string[] slots, float thickness)
        {
            // A cached entry is reused if it is a live mesh or a recorded null; a mesh that Unity
            // has destroyed fails both tests and is rebuilt. Only the id is the key, so the slots
            // and thickness of the first call decide the hull that later calls receive.
            if (hulls.TryGetValue(id, out var got) && (got || object.ReferenceEquals(got, null))) return got;
            got = null;
            // This needs CPU-readable mesh data and exactly one slot name per submesh, because
            // slot s decides whether submesh s is kept. Any mismatch leaves the result null, and
            // that null is cached.
            if (m && m.isReadable && slots != null && m.subMeshCount == slots.Length)
            {
                var tris = new List<int>();
                // Triangles keep their original vertex indices, so the whole vertex array is
                // carried over. Vertices used only by lit submeshes are moved too, but no kept
                // triangle references them.
                for (int s = 0; s < m.subMeshCount; s++) if (!Lit(slots[s])) tris.AddRange(m.GetTriangles(s));
                // If every submesh is lit there is nothing to outline, and the cached result is
                // null.
                if (tris.Count > 0)
                {
                    var V = m.vertices;
                    var N = m.normals;
                    if (N == null || N.Length != V.Length)   // face normals accumulated when authored without normals
                    {
                        N = new Vector3[V.Length];
                        // The i + 2 test skips any trailing partial triple. Only triangles from
                        // kept submeshes add to the normals, so vertices used only by lit ones
                        // keep a zero normal.
                        for (int i = 0; i + 2 < tris.Count; i += 3)
                        {
                            // The cross product is not normalised; its length is twice the
                            // triangle's area, so larger faces pull a shared vertex's normal
                            // further toward their own direction.
                            var f = Vector3.Cross(V[tris[i + 1]] - V[tris[i]], V[tris[i + 2]] - V[tris[i]]);
                            N[tris[i]] += f; N[tris[i + 1]] += f; N[tris[i + 2]] += f;
                        }
                    }
                    // smooth per position (weld key = rounded model position)
                    var smooth = new Dictionary<Vector3Int, Vector3>(V.Length);
                    for (int i = 0; i < V.Length; i++)
                    {
                        // Scaling by 10000 and rounding merges positions closer than about 0.0001
                        // units. For example, x values 0.12341 and 0.12344 both give 1234 and
                        // share one sum, so seam vertices duplicated with different normals add
                        // into the same entry.
                        var c = Vector3Int.RoundToInt(V[i] * 10000f);
                        smooth.TryGetValue(c, out var sum);
                        smooth[c] = sum + N[i];
                    }
                    var outV = new Vector3[V.Length];
                    for (int i = 0; i < V.Length; i++)
                    {
                        // Each vertex moves along the summed normal of its position rather than
                        // its own, so coincident copies move together and the shell stays closed
                        // across hard edges.
                        smooth.TryGetValue(Vector3Int.RoundToInt(V[i] * 10000f), out var sum);
                        // When opposite normals at one position cancel to near zero, the vertex
                        // falls back to its own normal; if that is also near zero, the vertex
                        // stays where it is.
                        if (sum.sqrMagnitude < 1e-6f) sum = N[i];
                        // Because the direction is normalised first, every vertex moves by the
                        // same thickness, measured in the mesh's local units.
                        outV[i] = V[i] + (sum.sqrMagnitude > 1e-8f ? sum.normalized : Vector3.zero) * thickness;
                    }
                    got = new Mesh { name = "RiftOutline_" + id };
                    // 16-bit indices can address at most 65535 vertices, so larger source meshes
                    // switch to 32-bit indices before the triangle indices are assigned.
                    if (V.Length > 65000) got.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    // Only positions and triangles are set, so the hull has no normals, UVs or
                    // submeshes. Bounds are recalculated because the shell pushed outward is
                    // larger than the source mesh.
                    got.vertices = outV; got.triangles = tris.ToArray(); got.RecalculateBounds();
                }
            }
            hulls[id] = got;
            return got;
        }

        /// <summary>
        /// Depth-first search that checks a node before its children, in child order, and returns
        /// the first transform whose name matches exactly. If two nodes share a name, the one
        /// reached first in that order wins, and the model root itself can match.
        /// </summary>
        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) { var f = Find(t.GetChild(i), name); if (f) return f; }
            return null;
        }
    }
}
