/*
 * Holds rig specifications in static tables and answers lookups by kind id, rare id, name, or the
 * base kind of a rare. Kind and rare ids map to array slots by subtracting the first id, so ids
 * outside the table give null instead of throwing. Each public accessor calls Init before reading
 * the tables. P and L build part and material-slot records from flat arguments, unpacking bit
 * flags into booleans, and Ls gathers slots from U by index.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class LodestarSpec
    {
        public const int FirstKind = 107;
        public const int LastKind = 136;
        public const int FirstRare = 35;
        public const int LastRare = 40;
        public const string Source = "spec sha1 6f1c98aee584; manifest sha1 d7f2a7a0f4e0, 37 rigs";

        /// <summary>
        /// Bit values combined in P's flags argument; for example 4 | 16 = 20 sets hasProxy and fx
        /// and leaves the other three false.
        /// </summary>
        private const int Proc = 1;
        private const int NoOutline = 2;
        private const int Box = 4;
        private const int Authored = 8;
        private const int Fx = 16;

        private static LodeRigSpec[] kinds;
        private static LodeRigSpec[] rares;
        private static LodeRigSpec[] all;
        private static System.Collections.Generic.Dictionary<string, LodeRigSpec> byName;
        private static LodeSlot[] U;
        private static System.Collections.Generic.Dictionary<string, LodePart> props;

        public static LodeRigSpec ForKind(int kindId)
        {
            Init();
            // For example kindId 110 gives index 3, while 106 gives -1 and returns null.
            int i = kindId - FirstKind;
            return i >= 0 && i < kinds.Length ? kinds[i] : null;
        }

        public static LodeRigSpec ForName(string name)
        {
            // Checked first because Dictionary.TryGetValue throws on a null key.
            if (name == null) return null;
            Init();
            LodeRigSpec spec;
            return byName.TryGetValue(name, out spec) ? spec : null;
        }

        public static LodeRigSpec ForRare(int rareId)
        {
            Init();
            int i = rareId - FirstRare;
            return i >= 0 && i < rares.Length ? rares[i] : null;
        }

        public static LodeRigSpec RareOf(int kindId)
        {
            Init();
            // Linear scan that returns the first rare whose baseKind matches, or null when none
            // does.
            for (int i = 0; i < rares.Length; i++)
                if (rares[i].baseKind == kindId) return rares[i];
            return null;
        }

        public static LodeRigSpec[] All { get { Init(); return all; } }

        private static LodePart P(string name, string parent, float jx, float jy, float jz,
            string surface, string kit, string glow, float cx, float cy, float cz, float sx, float sy, float sz,
            int flags, string stem, int count, string shape, string fbx, string[] slots, LodeSlot[] looks)
        {
            return new LodePart
            {
                name = name, parent = parent, joint = new Vector3(jx, jy, jz),
                surface = surface, kit = kit, glowHex = glow,
                proxyCenter = new Vector3(cx, cy, cz), proxySize = new Vector3(sx, sy, sz),
                procedural = (flags & Proc) != 0, noOutline = (flags & NoOutline) != 0,
                hasProxy = (flags & Box) != 0, authored = (flags & Authored) != 0, fx = (flags & Fx) != 0,
                stem = stem, count = count, shape = shape, fbx = fbx, slots = slots, looks = looks
            };
        }

        /// <summary>
        /// Flags bit 0 sets glow, bit 1 twoSided, and bits 2-3 give blend from 0 to 3, so flags 6
        /// means two-sided with blend 1. A null hex falls back to white, and a negative metallic
        /// clears hasMetal and is stored as 0.
        /// </summary>
        private static LodeSlot L(string surface, float r, float g, float b, int emit, string emitHex,
            float k, string emitTex, int flags, string liftHex, float lift, float metallic, float roughness)
        {
            return new LodeSlot
            {
                surface = surface, tint = new Color(r, g, b, 1f), emit = emit,
                emitColor = emitHex != null ? Art.Hex(emitHex) : Color.white,
                k = k, emitTex = emitTex, glow = (flags & 1) != 0, twoSided = (flags & 2) != 0,
                blend = (flags >> 2) & 3, liftColor = liftHex != null ? Art.Hex(liftHex) : Color.white,
                lift = lift, hasMetal = metallic >= 0f, metallic = Mathf.Max(0f, metallic), roughness = roughness
            };
        }

        private static LodeSlot[] Ls(params int[] ix)
        {
            LodeSlot[] slots = new LodeSlot[ix.Length];
            // Every index must lie within U, or the array access throws.
            for (int i = 0; i < ix.Length; i++) slots[i] = U[ix[i]];
            return slots;
        }
    }
}
