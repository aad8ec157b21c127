/*
 * Bundles one named part's parent name, joint position, tier, slot names and the boxC/boxS
 * vectors; the constructor packs nine loose floats into three vectors.
 */
using UnityEngine;

namespace Jalsafen
{
    public struct RiftPart
    {
        public string name, parent;
        public Vector3 joint;
        public int tier;
        public string[] slots;
        public Vector3 boxC, boxS;
        public RiftPart(string name, string parent, float x, float y, float z, int tier, string[] slots, float cx, float cy, float cz, float sx, float sy, float sz)
        {
            this.name = name; this.parent = parent;
            // slots keeps the caller's array itself, so later edits to that array show here.
            joint = new Vector3(x, y, z); this.tier = tier; this.slots = slots;
            boxC = new Vector3(cx, cy, cz); boxS = new Vector3(sx, sy, sz);
        }
    }
}
