using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>F.147: each Ely rung's two-slot material array. Pure table work.</summary>
    public static class ElyMats
    {
        /// <summary>F.147: ELY_MAP's palette ladder, decoding <c>"kind_"+sub</c> stems.
        ///   Returns null when there is no toon shader, no palette texture or a row fails
        ///   to build; the caller then falls through to the hand-keyed rows.</summary>
        static Material[] Palette(string sub)
        {
            if (string.IsNullOrEmpty(sub) || !CyviraToonMat.Shader) return null;
            string stem = "ely_" + sub;
            ElySpec.Rig rg; bool mine = ElySpec.TryRigByStem(stem, out rg);
            var pal = Art.Tex(mine && rg.stem == stem && !string.IsNullOrEmpty(rg.palette)
                ? rg.palette : "pal_" + stem);
            if (!pal) return null;
            float rim = mine ? rg.rim : 0.35f;
            if (!mine || !RimExempt(ref rg))
                rim = Mathf.Max(rim, LiveConfig.F("ely.rimMin", 0.35f, 0f, .6f));
            string mask = ArtAssets.Texture(stem + "_n") ? stem + "_n" : stem;
            var row = new Material[3];
            for (int i = 0; i < 3; i++)
            {
                row[i] = CyviraToonMat.Palette(i == 1 ? mask : stem, pal, i + 1, rim);
                if (!row[i]) return null;   // all-or-nothing: a bad ramp drops the whole palette
            }
            return row;
        }

        // F.150: authored rungs keep their own rim instead of the ely.rimMin floor.
        // Exempt only when the ely.rimAuthored flag is on AND the target is not a plain
        // rung in the 141–144 extension (colossus and rare rigs are exempt).
        static bool RimExempt(ref ElySpec.Rig r)
        {
            if (LiveConfig.F("ely.rimAuthored", 1f, 0f, 1f) < .5f) return false;
            return !(!r.colossus && r.rare == RareId.None && r.kind >= EnemyKind.Puffseed
                && r.kind <= EnemyKind.Mossward);
        }

        static readonly Dictionary<string, Material[]> cache = new Dictionary<string, Material[]>();
        // F.144: slot arrays memoised per surface and slot count, NOT per setup call.
        static readonly Dictionary<string, Material[][]>[] slotArrays = new Dictionary<string, Material[][]>[17];
        const int MaxSlots = 16;
        static readonly string[] RampNames =
        {
            "porcelain", "mid", "shade", "navy", "band", "gold", "trim", "bronze", "mask",
            "accent", "eye", "core", "crack", "ember", "ash", "obsidian", "paper", "glass",
            "cloth", "fur", "leaf", "moss", "stone", "wood", "metal", "silk", "petal", "shell"
        };

        /// <summary>The autoload's palette_ramp(surface, row). Unknown surfaces are porcelain.
        /// <paramref name="surface"/> may be a ramp name or, F.133 phase 2, a recipe-directive stem
        /// (obsidian_x, ash_x, glass_x) — the head selects the ramp, the rest decodes nothing.</summary>
        public static Material Get(string surface, int row = 0)
        {
            if (string.IsNullOrEmpty(surface)) surface = "porcelain";
            if (!cache.TryGetValue(surface, out var tri) || !tri[0]) { tri = Build(surface); cache[surface] = tri; }
            return tri[Mathf.Clamp(row, 0, 2)];
        }

        /// <summary>Row materials replicated <paramref name="slots"/> times: gore and every shape that
        /// appends after its base's EL_MATS are elements 3+, and a fixed three-element array is
        /// too short for them.</summary>
        internal static Material[] Rows(string surface, int row, int slots)
        {
            if (string.IsNullOrEmpty(surface)) surface = "porcelain";
            row = Mathf.Clamp(row, 0, 2); slots = Mathf.Clamp(slots, 1, MaxSlots);
            var bySurface = slotArrays[slots];
            if (bySurface == null) slotArrays[slots] = bySurface = new Dictionary<string, Material[][]>();
            if (!bySurface.TryGetValue(surface, out var rows)) { rows = new Material[3][]; bySurface[surface] = rows; }
            var r = rows[row];
            if (r == null || !r[0])
            {
                var m = Get(surface, row);
                r = new Material[slots];
                for (int i = 0; i < slots; i++) r[i] = m;
                rows[row] = r;
            }
            return r;
        }

        struct Look { public string hex; public float k; public bool metal; public string emitHex; }

        static Material[] Build(string surface)
        {
            // F.133 ph.2 P-1: the redirect SELECTS the ramp, the prefix decodes nothing.
            string stem = surface, variant = "";
            int u = surface.IndexOf('_');
            if (u > 0) { stem = surface.Substring(0, u); variant = surface.Substring(u + 1); }
            // F.147: the ELY_MAP palette ladder — palette-keyed rungs whose surface stem is
            // "kind" carry their colours in the sub ("kind_" + sub). A known sub returns
            // its ramp; an unknown one falls through to the hand-keyed rows below.
            if (stem == "kind") { var pk = Palette(variant); if (pk != null) return pk; }
            Look a, b, c;
            switch (stem)
            {
                case "mid":       a = L(""); b = L("342a3e"); c = a; break;
                case "shade":     a = L("a89ec0"); b = L("2a2232"); c = a; break;
                case "navy": case "band": a = L(""); b = L("5a5266"); c = a; break;
                case "gold": case "trim": a = M("d8a83a"); b = L(""); c = a; break;   // metal/brass
                case "bronze":    a = M("b08a5a"); b = L(""); c = a; break;
                case "obsidian":  a = L("3a3044"); b = L("3a3044"); c = a; break;     // horn/black-glass
                case "ash":       a = L("3a3044"); b = L("4e4258"); c = a; break;     // wisp/grey
                case "paper":     a = L("f2eee2"); b = L("2e2638"); c = a; break;     // pale fold
                case "cloth": case "silk": a = L(""); b = L("3a3044"); c = a; break;
                case "fur":       a = L(""); b = L("342a3e"); c = a; break;
                case "petal": case "leaf": case "moss": a = L(""); b = L("2a2232"); c = a; break;
                case "stone": case "shell": a = L(""); b = L("3a3044"); c = a; break;
                case "eye":
                {
                    // F.147: chromatic lozenge eyes: teal/blue/pearl.
                    string iris = variant == "teal" ? "4ac8c8" : variant == "blue" ? "7ab8ff"
                        : "f2ead8";
                    a = new Look { hex = iris, k = .35f, emitHex = iris };
                    b = new Look { hex = "ffd27a", k = 1.8f, emitHex = "ffd27a" };
                    c = a;
                    break;
                }
                case "core":      a = L("f2ead8"); b = new Look { hex = "ffd27a", k = 1.8f, emitHex = "ffd27a" }; c = a; break;
                // the cracked-furnace cracks: nearly all emissive.
                case "crack":     a = L(""); b = new Look { hex = "ff8a2a", k = 1.6f, emitHex = "ff8a2a" }; c = new Look { hex = "ff8a2a", k = .9f, emitHex = "ff8a2a" }; break;
                case "ember":     a = new Look { hex = "ff8a2a", k = 1.6f, emitHex = "ff8a2a" }; b = a; c = a; break;
                case "glass":     a = new Look { hex = "c8fbff", k = .6f, emitHex = "c8fbff" }; b = new Look { hex = "c8fbff", k = 1.25f, emitHex = "c8fbff" }; c = a; break;
                // F.147: accent colours per family variant; unknown variants take the pasture colours.
                case "accent":    a = L(variant == "pasture" ? "7a96ff" : variant == "flora" ? "b8e8a0"
                    : variant == "arms" ? "e0b04a" : variant == "shades" ? "b8b8e8"
                    : variant == "geometry" ? "ffd88a"
                    : variant == "meadow" ? "5a7a3a" : variant == "shallow" ? "3a5ab8"
                    : variant == "blade" ? "8a8aa0" : variant == "lotus" ? "3a7e5a"
                    : "7a96ff"); b = variant == "flora" ? L("") : variant == "shades" ? L("4e4258")
                    : variant == "geometry" ? L("")
                    : new Look { hex = variant == "pasture" ? "ffb04a" : "ff8a2a", k = 1.4f, emitHex = variant == "pasture" ? "ffb04a" : "ff8a2a" }; c = a; break;
                default:          a = L("f2ead8"); b = L("3a3044"); c = a; break;   // porcelain
            }
            string t = "ely_" + (System.Array.IndexOf(RampNames, stem) >= 0 ? stem : "porcelain");
            return new[] { Make(t, a, 0), Make(t, b, 1), Make(t, c, 2) };
        }

        static Look L(string hex) => new Look { hex = hex };
        static Look M(string hex) => new Look { hex = hex, metal = true };
        static Look E(string hex, float k) => new Look { hex = hex, k = k, emitHex = hex };

        /// <summary>A ramp row, routed through the toon graph (F.123) when it is built; the
        /// unlit path is the kit's own transcription (rigs.gd _mat), kept so a bare checkout
        /// without the toon shader still loads.</summary>
        static Material Make(string tex, Look l, int row)
        {
            var col = Art.Hex(l.hex);
            var emit = l.k > 0 ? Art.Hex(l.emitHex) * l.k : Color.black;
            var t = CyviraToonMat.Row(tex, col, row + 1, emit, 0.35f);
            return t ? t : (l.metal
                ? Art.Metal("gold", col, l.k > 0 ? (Color?)emit : null)
                : Art.Mat(tex, col, l.k > 0 ? (Color?)emit : null, 0.05f));
        }
    }

    /// <summary>F.128's pose layer over the F.114 diff — edges are additive (F.118:
    /// never replace a kind).</summary>
    public static class ElyTurnPose
    {
        // F.128: registered per-kind pose functions, indexed from kind 141; kinds without
        // one take the Default envelope.
        static readonly PoseFn[] table = new PoseFn[35];

        public delegate void PoseFn(float u, Transform root, bool toNight);

        public static void Register(EnemyKind k, PoseFn fn) { int i = (int)k - 141; if (i >= 0 && i < table.Length) table[i] = fn; }

        public static void Pose(EnemyKind k, float u, Transform root) => Pose(k, u, root, toNight: true);

        /// <summary>F.147: poses the root with the kind's registered function, or the
        /// Default envelope, then applies any per-part turn keys.</summary>
        public static void Pose(EnemyKind k, float u, Transform root, bool toNight)
        {
            if (!root || u < 0f) return;
            int i = (int)k - 141;
            var fn = i >= 0 && i < table.Length ? table[i] : null;
            if (fn != null) fn(u, root, toNight); else Default(u, root, toNight);
            if (ElySpec.TurnKeys.Length > 0) Keys(k, u, root, toNight);
        }

        /// <summary>The easing Enemy.cs applies (S21 F.09): the pose is one
        /// velocity unit from reading it, so ShowU is where the motion lives.</summary>
        public static void Apply(Enemy e, Transform root)
        {
            float u = ElyTurn.ShowU(e);
            if (u >= 0f) Pose(e.kind, u, root, ElyTurn.ShowToNight(e));
        }

        /// <summary>The default turn envelope: squash, stretch with lift and tilt, a
        /// compressing strike, an overshoot and a settle back to identity at u=1.
        /// <paramref name="toNight"/>: night runs at full drive, day at half drive.</summary>
        public static void Default(float u, Transform root, bool toNight)
        {
            float drive = toNight ? 1f : 0.5f;
            float sx, sy, dy = 0f, tilt = 0f;
            if (u < .2f)       { float e = S(u / .2f); sy = 1f - .03f * e; sx = 1f + .01f * e; }
            else if (u < .5f)  { float e = S((u - .2f) / .3f); sy = Mathf.Lerp(.97f, 1.06f, e); sx = Mathf.Lerp(1.01f, .97f, e); dy = .04f * e; tilt = Mathf.Sin(u * 160f) * e; }
            else if (u < .6f)  { float e = S((u - .5f) / .1f); sy = Mathf.Lerp(1.06f, .94f, e); sx = Mathf.Lerp(.97f, 1.04f, e); dy = .04f * (1f - e); }
            else if (u < .8f)  { float e = S((u - .6f) / .2f); sy = Mathf.Lerp(.94f, 1.05f, e); sx = Mathf.Lerp(1.04f, .985f, e); }
            else { float e = S((u - .8f) / .2f); sy = Mathf.Lerp(1.05f, 1f, e); sx = Mathf.Lerp(.985f, 1f, e); }
            // deviations scale away from neutral, so a compressing row (<1) still compresses.
            sy = 1f + (sy - 1f) * drive; sx = 1f + (sx - 1f) * drive;
            var s = root.localScale; root.localScale = new Vector3(s.x * sx, s.y * sy, s.z * sx);
            if (dy > 0f) root.localPosition += new Vector3(0f, dy * drive * Mathf.Max(.5f, s.y), 0f);
            if (tilt != 0f) root.localRotation = root.localRotation * Quaternion.Euler(0f, 0f, tilt * drive);
        }

        static float S(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        /// <summary>Free the cached part rests (RC-A.63) — a new run/level rebuilds
        /// rig children, so a Transform key must not hold a freed neighbour.</summary>
        public static void ClearCache() => rests.Clear();

        /// <summary>Per-part transform keys (Object grammar): each named part's
        /// rest transform is cached once (captured here, never read from the drive),
        /// then the key's value is applied relative to it — position add, rotation
        /// compose, scale multiply. A hold key eases in and stays; an impulse key
        /// rises and falls back to rest.</summary>
        static void Keys(EnemyKind k, float u, Transform root, bool toNight)
        {
            foreach (var key in ElySpec.TurnKeys)
            {
                if (key.kind != k || key.toNight != toNight || string.IsNullOrEmpty(key.part)) continue;
                var t = ElyKit.Find(root, key.part);
                if (!t) continue;
                if (!rests.TryGetValue(t, out var rest) || !rest.t)
                {
                    rest = new Rest { t = t, pos = t.localPosition, scale = t.localScale, rot = t.localRotation };
                    rests[t] = rest;
                }
                float drive = u <= key.u0 ? 0f : u >= key.u1 ? (key.hold ? 1f : 0f)
                    : Mathf.Sin(Mathf.InverseLerp(key.u0, key.u1, u) * (key.hold ? Mathf.PI / 2f : Mathf.PI));
                t.localPosition = rest.pos + key.move * drive;
                t.localRotation = rest.rot * Quaternion.Euler(key.rotate * drive);
                t.localScale    = rest.scale * Mathf.Lerp(1f, key.scale <= 0f ? 1f : key.scale, drive);
            }
        }

        static readonly Dictionary<Transform, Rest> rests = new Dictionary<Transform, Rest>();
        struct Rest { public Transform t; public Vector3 pos, scale; public Quaternion rot; }
    }
}
