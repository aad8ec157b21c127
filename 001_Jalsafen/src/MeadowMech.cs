using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>The bodies the meadow kinds spawn as mechanics (seedlings, puffs), counted by
    /// area so a camp cannot flood the ground.</summary>
    public static class MeadowMech
    {
        static readonly List<Enemy> alive = new List<Enemy>();

        public static void Add(Enemy e) { if (e && !alive.Contains(e)) alive.Add(e); }

        /// Living mechanics within r of at; dead and destroyed ones are dropped on the way.
        public static int AliveNear(Vector3 at, float r)
        {
            int n = 0; float r2 = r * r;
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                Enemy e = alive[i];
                if (!e || e.dead) { alive.RemoveAt(i); continue; }
                Vector3 d = e.Pos - at; d.y = 0f;
                if (d.sqrMagnitude <= r2) n++;
            }
            return n;
        }
    }
}
