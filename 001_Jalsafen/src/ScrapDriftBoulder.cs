/*
 * Two pieces of Lodestar Reaches physics live here. ScrapDriftBoulder is made by Create, which
 * builds one blob mesh shared by all boulders. Each boulder waits out its delay, then each frame
 * steers on the ground plane toward the heaviest unit near it, or else the hero, moving through
 * World.Move. It damages the hero and enemies it overlaps, and it dies when blocked, once delay
 * plus 5 seconds pass, or when its hero or map is no longer valid. BodySweep24 is a set of static
 * 2D tests on the XZ plane. It sweeps a moving point against circles and boxes, narrowing a shared
 * ref time to the earliest hit and returning that hit's outward normal.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// A scrap boulder that waits out its delay, then rolls toward the heaviest nearby unit
    /// (or the hero), striking each body once and breaking up when it is blocked.
    /// </summary>
    public sealed class ScrapDriftBoulder : MonoBehaviour
    {
        static Mesh mesh;
        Player hero;
        float time, delay, damage;
        Vector3 travel;
        /// <summary>
        /// These are the IDs of bodies already hit, so each body is struck at most once per
        /// boulder. Once all 64 entries are used, Mark refuses any new body.
        /// </summary>
        readonly int[] struck = new int[64];
        int strikeCount;

        public static void Create(Vector3 at, Player hero, float delay, float damage)
        {
            if (!mesh)
            {
                MeshBuilder m = new MeshBuilder();
                m.Blob(Vector3.zero, Vector3.one * 0.9f, 709, 0.30f);
                mesh = m.Build("Scrap drift boulder");
            }
            GameObject go = Art.MeshObject("Scrap Drift", mesh, Art.Mat("metal", Art.Hex("7a7480")),
                WorldGen.DynRoot, at + Vector3.up * 0.9f, true);
            ScrapDriftBoulder boulder = go.AddComponent<ScrapDriftBoulder>();
            boulder.hero = hero; boulder.delay = delay; boulder.damage = damage;
            Sfx.PlayAt("heavy", at, 0.35f, 0.08f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            time += dt;
            // The delay plus 5 seconds caps the boulder's whole life, including the wait.
            if (!hero || hero.dead || hero.ghost || World.Map != MapId.LodestarReaches ||
                time > delay + 5f || LiveConfig.Off("lode"))
            {
                Destroy(gameObject);
                return;
            }
            if (time < delay) return;

            // Movement and contact work at ground height; the 0.9 lift is added back only for the
            // drawn position.
            Vector3 p = transform.position; p.y = 0f;
            Unit target = LodeRule.Heaviest(p, 20f);
            Vector3 want = (target ? target.Pos : hero.Pos) - p; want.y = 0f;
            if (want.sqrMagnitude > 0.01f)
                travel = Vector3.RotateTowards(travel.sqrMagnitude > 0.01f ? travel : want.normalized,
                    want.normalized, dt * 1.6f, 1f);
            // Within 6 units of the target, since 36 is 6 squared, it speeds up from 4.5 to 7.
            float speed = want.sqrMagnitude < 36f ? 7f : 4.5f;
            bool blocked; Vector3 next = World.Move(p, travel.normalized * speed * dt, 0.9f, out blocked);
            transform.position = next + Vector3.up * 0.9f;
            transform.Rotate(Vector3.Cross(Vector3.up, travel), speed * dt * 57f, Space.World);
            if (blocked)
            {
                Fx.Dust(next, 8, 2f, Game.CurrentMapDust);
                Destroy(gameObject);
                return;
            }
            // The hero takes base damage unless standing in a safe zone. Enemies take three times
            // that, unblockable.
            if (!World.InSafeZone(hero.Pos))
            {
                Vector3 sep = hero.Pos - next;
                if (sep.sqrMagnitude < (hero.radius + 0.9f) * (hero.radius + 0.9f) && Mark(hero))
                    hero.Damage(new Hit { amount = damage, element = Element.Physical, dir = travel, knock = 6f });
            }
            // The snapshot list goes back through Release in finally, even if a Damage call
            // throws.
            List<Unit> all = Combat.Snapshot();
            try
            {
                for (int i = 0; i < all.Count; i++)
                {
                    if (!(all[i] is Enemy e) || !e || e.dead || e.puppet || e.illusion || e.soulMode != SoulMode.None) continue;
                    Vector3 sep = e.Pos - next;
                    if (sep.sqrMagnitude > (e.radius + 0.9f) * (e.radius + 0.9f) || !Mark(e)) continue;
                    e.Damage(new Hit { amount = damage * 3f, element = Element.Physical,
                        dir = travel, knock = 6f, unblockable = true });
                }
            }
            finally { Combat.Release(all); }
        }

        bool Mark(Unit u)
        {
            // Bodies are identified by GetHashCode, so the once-per-body rule rests on that value.
            int id = u.GetHashCode();
            for (int i = 0; i < strikeCount; i++) if (struck[i] == id) return false;
            if (strikeCount >= struck.Length) return false;
            struck[strikeCount++] = id;
            return true;
        }
    }

    /// <summary>Continuous tests for discs swept against a static oriented box.</summary>
    public static class BodySweep24
    {
        const double Epsilon = 1e-7;

        public static bool Circle(float x, float z, float dx, float dz,
            float cx, float cz, float radius, ref float time, ref float nx, ref float nz)
        {
            // This solves for the fraction t of the move at which the point reaches the circle.
            // For example, a start of (-2,0) moving (4,0) against a unit circle at the origin
            // gives a=16, b=-8, c=3, h=16 and t=0.25. The contact is at (-1,0), which gives the
            // normal (-1,0).
            double localX = x - cx, localZ = z - cz;
            double a = (double)dx * dx + (double)dz * dz;
            if (a < Epsilon) return false;
            double b = localX * dx + localZ * dz;
            double c = localX * localX + localZ * localZ - (double)radius * radius;
            // A non-negative b means the point is not closing on the centre, so no hit is
            // reported.
            if (b >= 0f) return false;
            double h = b * b - a * c;
            if (h < 0f) return false;
            double t = (-b - System.Math.Sqrt(h)) / a;
            // The test keeps only hits inside this move and no later than the best hit already
            // found in time. A start inside the circle yields a negative root and is rejected.
            if (t < -Epsilon || t > time || t > 1.0) return false;
            t = System.Math.Max(0.0, t);
            double contactX = localX + dx * t, contactZ = localZ + dz * t;
            double length = System.Math.Sqrt(contactX * contactX + contactZ * contactZ);
            if (length < Epsilon) return false;
            time = (float)t; nx = (float)(contactX / length); nz = (float)(contactZ / length);
            return true;
        }

        static bool Rectangle(float x, float z, float dx, float dz, float hx, float hz,
            ref float time, ref float nx, ref float nz)
        {
            double enter = double.NegativeInfinity, exit = double.PositiveInfinity;
            float axisX = 0f, axisZ = 0f;
            if (System.Math.Abs(dx) < Epsilon)
            {
                if (x < -hx || x > hx) return false;
            }
            else
            {
                // This is the slab method: each axis gives entry and exit times. The latest entry
                // picks the face hit, and the sign makes its normal point outward.
                double first = (-hx - x) / dx, second = (hx - x) / dx;
                float sign = -1f;
                if (first > second) { double q = first; first = second; second = q; sign = 1f; }
                if (first > enter) { enter = first; axisX = sign; axisZ = 0f; }
                exit = System.Math.Min(exit, second);
            }
            if (System.Math.Abs(dz) < Epsilon)
            {
                if (z < -hz || z > hz) return false;
            }
            else
            {
                double first = (-hz - z) / dz, second = (hz - z) / dz;
                float sign = -1f;
                if (first > second) { double q = first; first = second; second = q; sign = 1f; }
                if (first > enter) { enter = first; axisX = 0f; axisZ = sign; }
                exit = System.Math.Min(exit, second);
            }
            // A hit requires overlapping slab intervals and an entry within 0 to 1 that beats the
            // current time.
            if (enter > exit || enter < -Epsilon || enter > time || enter > 1.0 || exit < 0.0)
                return false;
            // Moving along or away from the entry face is not an incoming hit.
            if (dx * axisX + dz * axisZ >= 0f) return false;
            time = (float)System.Math.Max(0.0, enter); nx = axisX; nz = axisZ;
            return true;
        }

        public static bool Box(float x, float z, float dx, float dz, float cx, float cz,
            float hx, float hz, float cos, float sin, float radius,
            ref float time, ref float nx, ref float nz)
        {
            float localX = x - cx, localZ = z - cz;
            float sx = localX * cos - localZ * sin, sz = localX * sin + localZ * cos;
            float rdx = dx * cos - dz * sin, rdz = dx * sin + dz * cos;
            float lnx = 0f, lnz = 0f; bool hit = false;
            // A disc against a box equals a point against the box grown by the radius. That shape
            // is built from two widened rectangles plus a circle at each of the four corners, all
            // sharing time, so the earliest hit wins.
            hit |= Rectangle(sx, sz, rdx, rdz, hx + radius, hz, ref time, ref lnx, ref lnz);
            hit |= Rectangle(sx, sz, rdx, rdz, hx, hz + radius, ref time, ref lnx, ref lnz);
            for (int dirX = -1; dirX <= 1; dirX += 2)
                for (int dirZ = -1; dirZ <= 1; dirZ += 2)
                    hit |= Circle(sx, sz, rdx, rdz, dirX * hx, dirZ * hz, radius,
                        ref time, ref lnx, ref lnz);
            // The local normal is rotated back by the transpose of the rotation used at the start.
            if (hit) { nx = lnx * cos + lnz * sin; nz = -lnx * sin + lnz * cos; }
            return hit;
        }

        public static bool OverlapsBox(float x, float z, float cx, float cz, float hx, float hz,
            float cos, float sin, float radius)
        {
            float localX = x - cx, localZ = z - cz;
            float rx = localX * cos - localZ * sin, rz = localX * sin + localZ * cos;
            // dx and dz give the gap from the disc centre to the box along each local axis, zero
            // inside it. The result is an overlap only when the disc is strictly within the
            // radius, less Epsilon, so mere touching does not count.
            float dx = System.Math.Max(0f, System.Math.Abs(rx) - hx);
            float dz = System.Math.Max(0f, System.Math.Abs(rz) - hz);
            return (double)dx * dx + (double)dz * dz < (double)radius * radius - Epsilon;
        }
    }
}
