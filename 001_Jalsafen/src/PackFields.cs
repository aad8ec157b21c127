using UnityEngine;

namespace Jalsafen
{
    /*
     * One vector for every wolf in a pack. They share a target, so there are
     * at most a few distinct goals on the mask at any moment, and the same
     * goals recur frame after frame. So a flow field per goal. A wolf then
     * costs an array read.
     */
    public static class PackFields
    {
        // Several goals can need a field the same frame; a slot is only reused
        // once it has gone unread for half a second.
        const int Slots = 8;
        static readonly byte[][] field = new byte[Slots][];
        static readonly int[] key = new int[Slots];
        static readonly float[] used = new float[Slots];
        static int[] queue;
        static int size;

        // At most one field is built per frame, and no more than one every 0.1 s.
        static int builtFrame = -1;
        static float builtAt = -99f;

        // East, west, north, south, then the four bends.
        static readonly int[] dx8 = { 1, -1, 0, 0, 1, 1, -1, -1 };
        static readonly int[] dz8 = { 0, 0, 1, -1, 1, -1, 1, -1 };

        public static void Clear()
        {
            // -1 marks a slot as free, so the next missing goal takes it first.
            for (int i = 0; i < Slots; i++) { key[i] = -1; used[i] = -99f; }
            builtAt = -99f;
        }

        // The direction a wolf at p should take to reach home. False where there is
        // no field to read: no mask yet, no cell under either point, no field built
        // for the goal yet, or a cell the goal cannot be reached from.
        public static bool Dir(Vector3 home, Vector3 p, out Vector3 dir)
        {
            dir = Vector3.zero;
            int mn = World.MaskN;
            if (mn <= 0) return false;
            int goal = World.MaskIndex(home.x, home.z);
            int start = World.MaskIndex(p.x, p.z);
            if (goal < 0 || start < 0) return false;

            // A new mask size makes every field the wrong length, so all slots are dropped and the
            // queue is resized to hold every cell once.
            if (size != mn * mn) { size = mn * mn; for (int i = 0; i < Slots; i++) { field[i] = null; key[i] = -1; } queue = new int[size]; }

            int k = -1;
            for (int i = 0; i < Slots; i++)
                if (key[i] == goal && field[i] != null) { k = i; break; }
            if (k < 0)
            {
                // A wolf that cannot reach this cell still asks for it on every
                // frame, and a field is a flood-fill of the whole mask. Let the
                // caller go the way it already has gone.
                float now = Time.time;
                if (builtFrame == Time.frameCount || now - builtAt < 0.1f) return false;

                float oldest = now - 0.5f;
                for (int i = 0; i < Slots; i++)
                {
                    if (key[i] < 0 || field[i] == null) { k = i; break; }
                    // Among slots unread for over half a second, the one read longest ago is
                    // taken. If every slot was read more recently, k stays -1 and nothing is
                    // built.
                    if (used[i] < oldest) { oldest = used[i]; k = i; }
                }
                if (k < 0) return false;
                builtFrame = Time.frameCount; builtAt = now;
                if (field[k] == null) field[k] = new byte[size];
                Build(field[k], goal, mn);
                key[k] = goal;
            }
            used[k] = Time.time;
            int c = field[k][start];
            // 254 is the goal cell itself and 255 a cell the flood never reached; neither one
            // names a neighbour to step to.
            if (c >= 8) return false;

            int x = start % mn, z = start / mn;
            float cell = 2f, half = World.Half;
            // Aim at the centre of the neighbouring cell in direction c, not at the goal. Cells
            // are 2 units wide and the mask starts at -Half, so with Half 50, x 3 and c 0 (east)
            // the target x is -50 + 4.5 * 2 = -41.
            Vector3 to = new Vector3(-half + (x + dx8[c] + 0.5f) * cell, 0f, -half + (z + dz8[c] + 0.5f) * cell);
            dir = to - p; dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return false;
            dir.Normalize();
            return true;
        }

        // Breadth-first from the goal over the passable cells. f[cell] is the way
        // out of the cell toward the goal: the neighbour it was reached from.
        // 254 marks the goal, 255 a cell never reached.
        static void Build(byte[] f, int goal, int mn)
        {
            for (int i = 0; i < f.Length; i++) f[i] = 255;
            int head = 0, tail = 0;
            f[goal] = 254;
            queue[tail++] = goal;
            while (head < tail)
            {
                int at = queue[head++];
                int x = at % mn, z = at / mn;
                for (int d = 0; d < 8; d++)
                {
                    int nx = x + dx8[d], nz = z + dz8[d];
                    if (nx < 0 || nz < 0 || nx >= mn || nz >= mn) continue;
                    int to = nz * mn + nx;
                    // Every cell is queued at most once, because it stops being 255 the moment it
                    // is queued. So a queue of size cells never overflows.
                    if (f[to] != 255 || !World.MaskOpen(nx, nz)) continue;
                    // a wolf does not cut the corner of a fence
                    if (d >= 4 && (!World.MaskOpen(x + dx8[d], z) || !World.MaskOpen(x, z + dz8[d]))) continue;
                    // The cell was reached from at by step d, so its way back toward the goal is
                    // the reverse step.
                    f[to] = (byte)Opposite(d);
                    queue[tail++] = to;
                }
            }
        }

        static int Opposite(int k)
        {
            // Each direction's index maps to its reverse in dx8/dz8, e.g. 4 (+1,+1) to 7 (-1,-1).
            switch (k) { case 0: return 1; case 1: return 0; case 2: return 3; case 3: return 2; case 4: return 7; case 5: return 6; case 6: return 5; default: return 4; }
        }
    }
}
