using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The lotus saints' ponds: one pond of radius PondR at each saint camp (the pack's centre;
    /// a rare saint's own site), built once under the dynamic root with a stone rim and pads,
    /// its water turning with the night like the map's other ponds. Saints take spots in it;
    /// other kinds find the pond of a saint near them.
    /// </summary>
    internal static class LotusProps
    {
        public const float PondR = 3.2f;

        static readonly Dictionary<Vector3Int, Transform> made = new Dictionary<Vector3Int, Transform>();
        static Transform madeRoot;
        static Mesh waterMesh, padMesh;
        static Material padMat;

        static Vector3Int Key(Vector3 c) { return new Vector3Int(Mathf.RoundToInt(c.x), 0, Mathf.RoundToInt(c.z)); }

        static Vector3 Center(Enemy e)
        {
            Vector3 c = e.rare ? e.home : ElyTurn.HomeOf(e);
            c.y = 0f;
            return c;
        }

        public static void Ensure(Enemy e)
        {
            if (!e || World.Map != MapId.Elysium || !WorldGen.DynRoot) return;
            // A new dynamic root took the old ponds with it.
            if (madeRoot != WorldGen.DynRoot) { made.Clear(); madeRoot = WorldGen.DynRoot; }
            Vector3 c = Center(e);
            Vector3Int k = Key(c);
            if (made.TryGetValue(k, out var t) && t) return;
            made[k] = Build(c);
        }

        public static void PondOf(Enemy e, out Vector3 c, out float r)
        {
            c = Center(e);
            r = PondR;
        }

        /// A saint's own spot in its pond: the first living saint of the pack stands in the
        /// middle, the others on a ring at half the radius, spread by the golden angle.
        public static Vector3 Spot(Enemy e, Vector3 c, float r)
        {
            int rank = 0;
            if (e.pack != null)
                for (int i = 0; i < e.pack.alive.Count; i++)
                {
                    Enemy m = e.pack.alive[i];
                    if (m == e) break;
                    if (m && !m.dead && m.kind == EnemyKind.LotusSaint) rank++;
                }
            else rank = e.netId & 7;
            if (rank == 0) return new Vector3(c.x, 0f, c.z);
            float a = rank * 137.5f * Mathf.Deg2Rad;
            float d = Mathf.Min(r * 0.5f, Mathf.Max(0f, r - 0.9f));
            return new Vector3(c.x + Mathf.Cos(a) * d, 0f, c.z + Mathf.Sin(a) * d);
        }

        /// The built pond nearest e within 14 m of its edge.
        public static bool SaintPond(Enemy e, out Vector3 c, out float r)
        {
            c = Vector3.zero; r = PondR;
            if (!e || madeRoot != WorldGen.DynRoot) return false;
            float best = float.MaxValue; bool found = false;
            foreach (KeyValuePair<Vector3Int, Transform> kv in made)
            {
                if (!kv.Value) continue;
                Vector3 p = kv.Value.position; p.y = 0f;
                Vector3 d = p - e.Pos; d.y = 0f;
                float m = d.sqrMagnitude;
                if (m < best && m <= (PondR + 14f) * (PondR + 14f)) { best = m; c = p; found = true; }
            }
            return found;
        }

        static Transform Build(Vector3 c)
        {
            var go = new GameObject("ElyLotusPond");
            go.transform.SetParent(WorldGen.DynRoot, false);
            go.transform.position = c + Vector3.up * 0.01f;
            if (!waterMesh) waterMesh = WaterMesh();
            if (!padMesh) padMesh = PadMesh();
            Material[] day = ElysiumArt.Set(ElysiumArt.Day, "pond", "marble");
            Material[] night = ElysiumArt.Set(ElysiumArt.Night, "pond", "marble");
            GameObject water = Art.MeshObject("pond", waterMesh, day, go.transform, Vector3.zero, false);
            ElyWorld.Face(water.GetComponent<MeshRenderer>(), day, night, c);
            padMat = padMat ? padMat : (CyviraToonMat.Prop("ely_petal", Art.Hex("9ac8a0"), Art.Hex("3a4a5a")) ?? Art.Mat("ely_petal", Art.Hex("9ac8a0"), null, 0.05f));
            Art.MeshObject("pads", padMesh, padMat, go.transform, Vector3.zero, false);
            return go.transform;
        }

        /// The water disc sunk a little into the ground and sixteen rim stones at PondR + 0.5.
        static Mesh WaterMesh()
        {
            var mb = new MeshBuilder().Tex(64);
            mb.Sub(0);
            mb.Prism(new Vector3(0f, -0.12f, 0f), PondR + 0.3f, PondR + 0.3f, 0.14f, 20, 0f, true);
            mb.Sub(1);
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f;
                mb.Box(new Vector3(Mathf.Cos(a) * (PondR + 0.5f), 0.06f, Mathf.Sin(a) * (PondR + 0.5f)),
                    new Vector3(0.8f, 0.16f, 0.45f), Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f));
            }
            return mb.Build("elyLotusPond");
        }

        /// Seven notched round pads on the water in a sunflower spiral, clear of the middle.
        static Mesh PadMesh()
        {
            var mb = new MeshBuilder().Tex(32);
            for (int i = 0; i < 7; i++)
            {
                float th = i * 2.39996f;
                float rr = 1.2f + (PondR - 1.8f) * Mathf.Sqrt((i + 0.5f) / 7f);
                Vector3 p = new Vector3(Mathf.Cos(th) * rr, 0.04f, Mathf.Sin(th) * rr);
                float pr = 0.32f + (i % 3) * 0.06f;
                // Eight wedges, the first left out for the pad's notch.
                for (int w = 1; w < 8; w++)
                {
                    float a0 = th + w * Mathf.PI / 4f, a1 = a0 + Mathf.PI / 4f;
                    mb.Tri(p, p + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * pr, p + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * pr);
                }
            }
            return mb.Build("elyLotusPads");
        }
    }
}
