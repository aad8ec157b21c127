/*
 * Holds lookup tables of enemy rig geometry and reads them by enemy kind, rare id or prefab stem,
 * then samples pose, pivot and part tracks stored as flat float arrays. Rig arrays are built
 * lazily: each rig lookup calls InitRigs when rigs is null, so callers need no setup step. Kind
 * stems are cached per slot on first request. The sampling methods take a rig by ref and compute
 * offsets into its arrays, where each pose or pivot sample uses nine floats (position, Euler
 * angles, scale).
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Optional generated enemy geometry: rigs per enemy kind, rare rigs and a
    /// single Colossus rig, with part, pivot and socket tables.
    /// </summary>
    public static partial class ElySpec
    {
        public const int Version = 243;
        public const string Source = "spec sha1 dad5cf81a192; manifest sha1 76be2e73f3fc; 43 rigs";
        public const int KindCount = 35, RigCount = 35, RareRigCount = 7;
        public const bool HasColossus = true;

        public const int GroupBoth = 0;
        public const int GroupDay = 1;
        public const int GroupNight = 2;
        /// <summary>
        /// Tracks hold 21 samples over u from 0 to 1, so adjacent samples are 1/20 apart in u.
        /// </summary>
        public const int TrackSamples = 21;

        static string[] stems;
        static TurnKey[] turnKeys;
        static Rig[] rigs;
        static Rig[] rareRigs;
        static Rig colossusRig;

        // ---------------------- part table ------------------------------------
        public static int PartCount { get { return parts.Length; } }
        public static Part PartAt(int i) { return parts[i]; }
        /// <summary>
        /// Linear scan that returns the first part whose key matches exactly; a null or empty key
        /// returns false without scanning.
        /// </summary>
        public static bool TryPart(string key, out Part p)
        {
            if (!string.IsNullOrEmpty(key))
                for (int i = 0; i < parts.Length; i++) if (parts[i].key == key) { p = parts[i]; return true; }
            p = default(Part); return false;
        }

        // Prefab stems are kind-named.
        public static string KindStem(EnemyKind k)
        {
            // Kinds from Puffseed (the first Elysium kind) onward map to slots 0..KindCount-1. Kinds outside that range get
            // an empty stem rather than an exception.
            int i = (int)k - (int)EnemyKind.Puffseed;
            if (i < 0 || i >= KindCount) return "";
            if (stems == null) stems = new string[KindCount];
            // The ??= pattern builds each stem string once and reuses it afterwards, e.g. Puffseed
            // gives slot 0 and the stem "ely_puffseed".
            return stems[i] ?? (stems[i] = "ely_" + k.ToString().ToLowerInvariant());
        }

        // ---------------------- labels -----------------------------------------
        public static bool IsNightKey(string key) { return Group(key, 'n'); }
        public static bool IsDayOnlyKey(string key) { return Group(key, 'd'); }
        // Source labels live at first/middle tokens: `part_n_x` and `part_n`.
        static bool Group(string key, char g)
        {
            if (string.IsNullOrEmpty(key)) return false;
            // A key matches when g is its first token, as in "n_x", or appears between two
            // underscores, as in "part_n_x". Keys of length 2 or less never match.
            if (key.Length > 2 && key[0] == g && key[1] == '_') return true;
            for (int i = 0; i + 2 < key.Length; i++)
                if (key[i] == '_' && key[i + 1] == g && key[i + 2] == '_') return true;
            return false;
        }

        public static TurnKey[] TurnKeys
        {
            get
            {
                // An empty array replaces null, so callers can iterate the result without a null
                // check.
                if (turnKeys == null) turnKeys = new TurnKey[0];
                return turnKeys;
            }
        }

        static Part P(string key, string parent, string surface, float cx,
            float cy, float cz, float sx, float sy, float sz, bool night)
        {
            return new Part { key = key, parent = parent, surface = surface,
                pos = new Vector3(cx, cy, cz), size = new Vector3(sx, sy, sz), night = night };
        }

        // ---------------------- rig lookup -------------------------------------
        public static bool TryRig(EnemyKind k, out Rig r)
        {
            // Only a null rigs triggers InitRigs, and TryRareRig, TryColossusRig and TryRigByStem
            // test that same field rather than their own arrays.
            if (rigs == null) InitRigs();
            int i = (int)k - (int)EnemyKind.Puffseed;
            // Out-of-range kinds and slots whose Valid is false both return false with a default
            // Rig.
            if (i >= 0 && i < rigs.Length && rigs[i].Valid) { r = rigs[i]; return true; }
            r = default(Rig); return false;
        }

        public static bool TryRareRig(RareId id, out Rig r)
        {
            if (rigs == null) InitRigs();
            // Rare ids are offsets from Thistlemane (the first Elysium rare) into rareRigs.
            int i = (int)id - (int)RareId.Thistlemane;
            if (i >= 0 && i < rareRigs.Length && rareRigs[i].Valid) { r = rareRigs[i]; return true; }
            r = default(Rig); return false;
        }

        /// <summary>The single Colossus body.</summary>
        public static bool TryColossusRig(out Rig r)
        {
            if (rigs == null) InitRigs();
            r = colossusRig;
            return r.Valid;
        }

        /// <summary>Resolve a stem, including a variant stem (`ely_X_n` ->
        /// the base rig). Searches kind rigs, then rare rigs, then the
        /// Colossus rig.</summary>
        public static bool TryRigByStem(string stem, out Rig r)
        {
            if (rigs == null) InitRigs();
            if (!string.IsNullOrEmpty(stem))
            {
                // Kind rigs are searched first, so a stem owned by a kind rig wins over a rare or
                // Colossus rig with the same stem.
                for (int i = 0; i < rigs.Length; i++)
                    if (rigs[i].Valid && Owns(ref rigs[i], stem)) { r = rigs[i]; return true; }
                for (int i = 0; i < rareRigs.Length; i++)
                    if (rareRigs[i].Valid && Owns(ref rareRigs[i], stem)) { r = rareRigs[i]; return true; }
                if (colossusRig.Valid && Owns(ref colossusRig, stem)) { r = colossusRig; return true; }
            }
            r = default(Rig); return false;
        }
        static bool Owns(ref Rig r, string stem)
        {
            if (r.stem == stem) return true;
            // A variant is the base stem plus an underscore and exactly one character:
            // "ely_puffseed" owns "ely_puffseed_n" but not "ely_puffseed_nx".
            return stem.Length == r.stem.Length + 2
                && stem.StartsWith(r.stem + "_",
                    System.StringComparison.Ordinal);
        }

        // ---------------------- decoding ----------------------------------------
        public static void SamplePose(ref Rig r, int pose, int pi,
            out Vector3 pos, out Vector3 euler, out Vector3 scale)
        {
            // poseTrack is laid out as pose, then pivot, then nine floats. For example, with 4
            // pivots, pose 2 and pivot 1 start at ((2*4)+1)*9 = 81.
            int o = ((pose * r.pivots.Length) + pi) * 9;
            float[] q = r.poseTrack;
            pos = new Vector3(q[o], q[o + 1], q[o + 2]);
            euler = new Vector3(q[o + 3], q[o + 4], q[o + 5]);
            scale = new Vector3(q[o + 6], q[o + 7], q[o + 8]);
        }

        public static void SamplePivot(ref Rig r, int pi, float u,
            out Vector3 pos, out Vector3 euler, out Vector3 scale)
        {
            int t = TrackSamples;
            // Clamping keeps f within 0..20. Capping i0 at 19 keeps the next sample in range: at
            // u=1, f=20, i0=19 and a=1, which gives the last sample exactly.
            float f = Mathf.Clamp01(u) * (t - 1);
            int i0 = Mathf.Min(t - 2, (int)f);
            float a = f - i0;
            // pivotTrack holds 21 samples of nine floats per pivot, so o1 is the same field in the
            // next sample.
            int o = (pi * t + i0) * 9;
            int o1 = o + 9;
            float[] q = r.pivotTrack;
            pos = new Vector3(Mathf.Lerp(q[o], q[o1], a), Mathf.Lerp(q[o + 1], q[o1 + 1], a), Mathf.Lerp(q[o + 2], q[o1 + 2], a));
            euler = new Vector3(Mathf.Lerp(q[o + 3], q[o1 + 3], a), Mathf.Lerp(q[o + 4], q[o1 + 4], a), Mathf.Lerp(q[o + 5], q[o1 + 5], a));
            scale = new Vector3(Mathf.Lerp(q[o + 6], q[o1 + 6], a), Mathf.Lerp(q[o + 7], q[o1 + 7], a), Mathf.Lerp(q[o + 8], q[o1 + 8], a));
        }

        public static float SamplePart(ref Rig r, int pa, float u)
        {
            int t = TrackSamples;
            float f = Mathf.Clamp01(u) * (t - 1);
            int i0 = Mathf.Min(t - 2, (int)f);
            float a = f - i0;
            // partTrack holds one float per sample and 21 per part. For example, pa=2 and u=0.275
            // give f=5.5, i0=5, a=0.5 and o=47, which averages entries 47 and 48.
            int o = pa * t + i0;
            return Mathf.Lerp(r.partTrack[o], r.partTrack[o + 1], a);
        }

        // ---------------------- rows --------------------------------------------
        static Pivot V(string name, string parent, float x, float y, float z,
            float freq, float damp)
        {
            return new Pivot { name = name, parent = parent,
                joint = new Vector3(x, y, z), freq = freq, damp = damp };
        }
        static PartInfo I(string key, string pivot, int group, bool noOutline,
            int tris, float x0, float y0, float z0, float x1, float y1, float z1,
            float hull, string surface)
        {
            // min and max take the two corner triples in argument order, with no reordering.
            return new PartInfo { key = key, pivot = pivot, group = group,
                noOutline = noOutline, tris = tris,
                min = new Vector3(x0, y0, z0), max = new Vector3(x1, y1, z1),
                hull = hull, surface = surface };
        }
        static Socket S(string name, string pivot, float x, float y, float z)
        {
            return new Socket { name = name, pivot = pivot,
                pos = new Vector3(x, y, z) };
        }
    }
}
