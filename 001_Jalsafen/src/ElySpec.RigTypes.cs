/*
 * Plain data structs nested in ElySpec describe an enemy rig: a Rig holds arrays of Pivot,
 * PartInfo and Socket entries. Those entries refer to pivots and parents by string name rather
 * than by object reference. The only behaviour is Rig.Valid.
 */
using UnityEngine;

namespace Jalsafen {
    public static partial class ElySpec {
        public struct Rig {
            public EnemyKind kind;
            public RareId rare;
            public bool colossus, nightOnly;
            public string stem, nightName, atlas, palette, surface;
            public float radius, heightDay, heightNight;
            public float window, flash, rim;
            public int budget, tris, trisNightOverlays;
            public Pivot[] pivots;
            public PartInfo[] parts;
            public Socket[] sockets;
            public float[] pivotTrack, partTrack;
            public string[] poseNames;
            public float[] poseTrack;
            /// <summary>
            /// A default(Rig) has every field zero or null, so a null stem marks an entry that was
            /// never filled in.
            /// </summary>
            public bool Valid { get { return stem != null; } }
        }

        public struct Pivot {
            /// <summary>
            /// The hierarchy is expressed by name strings, so renaming a pivot means updating every
            /// parent and pivot field that names it.
            /// </summary>
            public string name, parent;
            public Vector3 joint;
            public float freq, damp;
        }

        public struct PartInfo {
            public string key, pivot;
            public int group;
            public bool noOutline;
            public int tris;
            public Vector3 min, max;
            public float hull;
            public string surface;
        }

        /// <summary>
        /// Like parts, a socket is tied to its pivot by name.
        /// </summary>
        public struct Socket { public string name, pivot; public Vector3 pos; }

        public struct TurnKey {
            public EnemyKind kind;
            public string part;
            public float u0, u1;
            public Vector3 move, rotate;
            public float scale;
            public bool hold, toNight;
        }

        public struct Part {
            public string key, parent, surface;
            public Vector3 pos, size;
            public bool night;
        }
    }
}
