/*
 * Builds flower-bed and mortar props at Elysium camp homes, one per rounded spot, and hands
 * Mochihare a side at their camp's mortar. Ensure is called per enemy: it checks the kind, tests
 * mortar camps against Spawner.Packs, and caches each built Transform in a dictionary keyed by the
 * home's rounded x and z. Mortar reads that same cache, so it returns false until Ensure has built
 * the mortar at that home. Meshes and materials are built once and reused.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
internal static class MeadowProps
{
    static readonly Dictionary<Vector3Int, Transform> made = new Dictionary<Vector3Int, Transform>();
    static Transform madeRoot;
    static Mesh bedMesh;
    static Mesh mortarMesh;
    static Material kerbMat, flowerMat, mortarMat;
    static Vector3Int Key(Vector3 c) { return new Vector3Int(Mathf.RoundToInt(c.x), 0, Mathf.RoundToInt(c.z)); }

    public static void Ensure(Enemy e)
    {
        if (!e || World.Map != MapId.Elysium || !WorldGen.DynRoot) return;
        // Cached props belong to the previous root; clearing the cache lets each spot be built
        // again under the new one.
        if (madeRoot != WorldGen.DynRoot) { made.Clear(); madeRoot = WorldGen.DynRoot; }
        bool bed = e.kind == EnemyKind.Mossward;
        if (!bed && e.kind != EnemyKind.Mochihare) return;
        Vector3 c = ElyTurn.HomeOf(e); c.y = 0f;
        if (!bed && !MortarCamp(c)) return;
        // Mortars use y=1 in the key so that a bed and a mortar at the same rounded spot keep
        // separate entries. For example, home (10.4, 0, -3.6) keys to (10,0,-4) for a bed and
        // (10,1,-4) for a mortar.
        Vector3Int k = Key(c) + (bed ? Vector3Int.zero : new Vector3Int(0, 1, 0));
        // A key whose Transform was destroyed tests false here, so its prop is rebuilt.
        if (made.TryGetValue(k, out var t) && t) return;
        made[k] = Build(c, bed);
    }

    static bool MortarCamp(Vector3 c)
    {
        var list = Spawner.Packs;
        for (int i = 0; i < list.Count; i++)
        {
            var pk = list[i];
            // Only a pack whose center is within one unit of the home counts, and the first such
            // pack decides the result.
            if ((pk.center - c).sqrMagnitude > 1f || pk.kinds == null) continue;
            int n = 0; bool heavy = false;
            for (int g = 0; g < pk.kinds.Length; g++)
            {
                if (pk.kinds[g] == EnemyKind.Mochihare) n++;
                if (pk.kinds[g] == EnemyKind.Mossward) heavy = true;
            }
            // For example, kinds {Mochihare, Mochihare} qualify, while {Mochihare, Mochihare,
            // Mossward} or a lone Mochihare do not.
            return n >= 2 && !heavy;
        }
        return false;
    }

    /// Whether a Mochihare gets a slot at its camp's mortar, and on which side:
    /// only the first two living Mochihare of the pack do.
    public static bool Mortar(Enemy e, Vector3 home, out Vector3 at, out int side)
    {
        at = home; at.y = 0f; side = 0;
        if (!made.TryGetValue(Key(at) + new Vector3Int(0, 1, 0), out var t) || !t) return false;
        // Without a pack, side is the low bit of netId and a slot is always granted.
        if (e.pack == null) { side = e.netId & 1; return true; }
        int k = 0;
        for (int i = 0; i < e.pack.alive.Count; i++)
        {
            var m = e.pack.alive[i];
            if (!m || m.dead || m.kind != EnemyKind.Mochihare) continue;
            // side is this enemy's rank among living Mochihare in alive order, so the third one,
            // with k=2, gets no slot.
            if (m == e) { side = k; return k < 2; }
            k++;
        }
        return false;
    }

    static Transform Build(Vector3 c, bool bed)
    {
        var go = new GameObject(bed ? "ElyMosswardBed" : "ElyMortar");
        go.transform.SetParent(WorldGen.DynRoot, false);
        go.transform.position = c + Vector3.up * 0.01f;
        if (bed)
        {
            if (!bedMesh) bedMesh = BedMesh();
            // Materials are made once and cached; if CyviraToonMat.Prop gives null, a plain
            // Art.Mat of the same color is used instead.
            kerbMat = kerbMat ? kerbMat : (CyviraToonMat.Prop("ely_stone", Art.Hex("d8cfbc"), Art.Hex("3a3044")) ?? Art.Mat("ely_stone", Art.Hex("d8cfbc"), null, 0.05f));
            flowerMat = flowerMat ? flowerMat : (CyviraToonMat.Prop("ely_petal", Art.Hex("f2ead8"), Art.Hex("5a5266")) ?? Art.Mat("ely_petal", Art.Hex("f2ead8"), null, 0.05f));
            // The material order matches submesh 0 for the kerbstones and submesh 1 for the
            // flowers.
            Art.MeshObject("bed", bedMesh, new[] { kerbMat, flowerMat }, go.transform, Vector3.zero, false);
        }
        else
        {
            if (!mortarMesh) mortarMesh = MortarMesh();
            mortarMat = mortarMat ? mortarMat : (CyviraToonMat.Prop("ely_stone", Art.Hex("a89ec0"), Art.Hex("3a3044")) ?? Art.Mat("ely_stone", Art.Hex("a89ec0"), null, 0.05f));
            Art.AddOutline(Art.MeshObject("mortar", mortarMesh, mortarMat, go.transform, Vector3.zero, true), 0.04f);
        }
        return go.transform;
    }

    /// Fourteen kerbstones in a ring of radius four, then thirty flowers in a
    /// sunflower spiral inside it: a stem and three crossed petals each.
    static Mesh BedMesh()
    {
        var mb = new MeshBuilder().Tex(32);
        mb.Sub(0);
        for (int g = 0; g < 14; g++)
        {
            float a = g * Mathf.PI * 2f / 14f;
            // Rotating by 90 degrees minus the angle turns each box's long x side along the
            // tangent, so the stones line the ring.
            mb.Box(new Vector3(Mathf.Cos(a) * 4f, 0.10f, Mathf.Sin(a) * 4f), new Vector3(1.55f, 0.2f, 0.32f),
                   Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f));
        }
        mb.Sub(1);
        for (int i = 0; i < 30; i++)
        {
            // 2.39996 radians is the golden angle. With a square-root radius, the flowers spread
            // evenly from about 0.99 at i=0 to about 3.58 at i=29, inside the kerb at 4.
            float th = i * 2.39996f;
            float rr = 0.6f + 3f * Mathf.Sqrt((i + 0.5f) / 30f);
            var p = new Vector3(Mathf.Cos(th) * rr, 0.09f, Mathf.Sin(th) * rr);
            mb.Box(p, new Vector3(0.05f, 0.18f, 0.05f), Quaternion.Euler(0f, th * 40f, 0f));
            // Three petals set 60 degrees apart cross into a six-pointed star atop the 0.18-high
            // stem.
            for (int k = 0; k < 3; k++)
                mb.Box(p + Vector3.up * 0.10f, new Vector3(0.24f, 0.03f, 0.08f),
                       Quaternion.Euler(0f, th * 40f + k * 60f, 0f));
        }
        return mb.Build("elyBed");
    }

    /// A stone mortar: a squat octagonal frustum with a rim on top.
    static Mesh MortarMesh()
    {
        var mb = new MeshBuilder().Tex(32);
        mb.Prism(Vector3.zero, 0.55f, 0.45f, 0.45f, 8, 22.5f, true);
        mb.Prism(new Vector3(0f, 0.45f, 0f), 0.62f, 0.62f, 0.08f, 8, 22.5f, true);
        return mb.Build("elyMortar");
    }
}
}
