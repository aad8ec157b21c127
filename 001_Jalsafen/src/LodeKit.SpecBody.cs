/*
 * LodeRigSpec holds a rig's fixed description, and LodeBody ties that spec to the transforms built
 * from it. A body keeps names, pivots and the spec's parts as parallel arrays, so index i in each
 * stands for the same part. Get resolves an address by exact name, then by group stem, then by a
 * trimmed stem. IndexOf and Chain use exact names only, and the blockout helpers go through Get.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>Resting description of one star's rig.</summary>
    public class LodeRigSpec
    {
        public int kind;
        public string name;
        public float radius, height;
        public LodePart[] parts;
        public string[] palette;
        public string coreHex;
        public int rareId, baseKind;
        public string area, family;
        public string group;
        public string stem;
        public float rigScale = 1f;
    }

    /// <summary>The runtime handle on a built body.</summary>
    public class LodeBody
    {
        public Transform root;
        /// <summary>
        /// Read together with names by index: names[i] addresses pivots[i].
        /// </summary>
        public Transform[] pivots;
        public string[] names;
        public LodeRigSpec spec;
        public bool authored;
        public float scale;
        public int variant;
        public LodeGlowSlot[] glows;
        public Transform crownStar;
        public bool ascended;

        public Transform Get(string part)
        {
            if (names == null || part == null) return null;
            for (int i = 0; i < names.Length; i++) if (names[i] == part) return pivots[i];
            // A group address names every part of one kind; the group comes from the spec.
            if (spec != null)
            {
                // Only parts whose count is not 1 act as groups, and the loop stops at the shorter
                // of the parts and pivots arrays.
                for (int i = 0; i < spec.parts.Length && i < pivots.Length; i++)
                    if (spec.parts[i].count != 1 && LodeKit.StemMatch(part, spec.parts[i].stem))
                        return pivots[i];
            }
            // No exact part and no group: drop a trailing `..` and the level digits before it,
            // then return the first named part that shares that stem.
            int dot = part.IndexOf("..", System.StringComparison.Ordinal);
            int stemEnd = dot >= 0 ? dot : part.Length;
            while (stemEnd > 0 && part[stemEnd - 1] >= '0' && part[stemEnd - 1] <= '9') stemEnd--;
            // An address made only of digits, or one starting with "..", leaves no stem.
            if (stemEnd <= 0) return null;
            for (int i = 0; i < names.Length; i++)
                if (names[i] != null && names[i].Length > stemEnd
                    && string.CompareOrdinal(names[i], 0, part, 0, stemEnd) == 0
                    && LodeKit.StemMatch(names[i], names[i].Substring(0, stemEnd))) return pivots[i];
            return null;
        }

        /// <summary>Exact part scene address lookup. No stem or level fallback.</summary>
        public int IndexOf(string part)
        {
            if (names == null || part == null) return -1;
            for (int i = 0; i < names.Length; i++) if (names[i] == part) return i;
            return -1;
        }

        /// <summary>All levels of a branching sub-shell, root-outward.</summary>
        public Transform[] Chain(string stem)
        {
            var result = new List<Transform>(8);
            if (names == null || string.IsNullOrEmpty(stem)) return result.ToArray();
            // Probes stem0, stem1 and so on, stopping at the first missing level or after 64, so a
            // gap hides every deeper level.
            for (int k = 0; k < 64; k++)
            {
                int index = IndexOf(stem + k);
                if (index < 0) break;
                result.Add(pivots[index]);
            }
            return result.ToArray();
        }

        public bool HasBlockout(string part)
        {
            var t = Get(part);
            // True only when the part resolves and has a direct child named "blockout".
            return t && t.Find("blockout");
        }

        public void ClearBlockout(string part)
        {
            var t = Get(part);
            if (!t) return;
            int index = -1;
            for (int i = 0; i < pivots.Length; i++) if (pivots[i] == t) { index = i; break; }
            // For a procedural part, a child named after the part's fbx field is removed too; the
            // part's index is found by matching its pivot.
            string emptied = index >= 0 && spec != null && index < spec.parts.Length && spec.parts[index].procedural ? spec.parts[index].fbx : null;
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var c = t.GetChild(i);
                if (c.name == "blockout" || c.name == "lens" || (emptied != null && c.name == emptied))
                    Object.Destroy(c.gameObject);
            }
        }
    }
}
