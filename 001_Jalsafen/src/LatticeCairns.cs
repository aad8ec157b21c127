using UnityEngine;

namespace Jalsafen
{
    // Returned (pure lattice) crystals folding into a standing cairn — the mirror of the fall. Last quest step,
    // one-shot: the caller hands over the four crystals' rest poses and the cairn's place, we fly them home and
    // drop the shapes into a little stack at the pyre. Tinted by the cairn's finish row. A small pool so another
    // confirmation never cancels one still folding unseen. Lives under WorldGen.DynRoot.
    public sealed class LatticeCairns : MonoBehaviour
    {
        static readonly string[] keys = { "ely_cairnwyrm_cube0","ely_cairnwyrm_cube1","ely_cairnwyrm_cube2","ely_cairnwyrm_head" };
        static readonly Vector3[] pile   = { new(0f,0.55f,0f), new(0.85f,0.45f,-0.3f), new(-0.6f,0.38f,0.55f), new(0.15f,1.32f,0.08f) };
        static readonly Vector3[] pileRot = { new(0,18,0), new(8,-30,22), new(-12,50,-18), new(14,36,9) };

        const int Pool = 6;
        static LatticeCairns I;

        readonly Transform[][] cubes = new Transform[Pool][];
        readonly Renderer[][] rends = new Renderer[Pool][];
        readonly int[][] subs = new int[Pool][];                    // sub-materials kept per shape (1 for the fallback)
        readonly bool[][] authored = new bool[Pool][];              // shape is a pack mesh, not the blocky stand-in
        readonly Vector3[][] p0 = new Vector3[Pool][], p1 = new Vector3[Pool][];
        readonly Quaternion[][] q0 = new Quaternion[Pool][], q1 = new Quaternion[Pool][];
        readonly float[] age = new float[Pool];
        readonly bool[] on = new bool[Pool];
        int next;

        public static void Spawn(Vector3[] fromPos, Quaternion[] fromRot, Vector3 centre, float yaw, int row, float scale)
        {
            if (World.Map != MapId.Elysium || !WorldGen.DynRoot || fromPos == null || fromRot == null) return;
            // A pool under an older DynRoot is dropped and rebuilt, so pooled shapes never outlive
            // the root they were built under.
            if (!I || I.transform.parent != WorldGen.DynRoot)
            {
                if (I) Destroy(I.gameObject);
                var go = new GameObject("ElyLatticeCairns");
                go.transform.SetParent(WorldGen.DynRoot, false);
                I = go.AddComponent<LatticeCairns>();
                I.Build();
            }
            I.Begin(fromPos, fromRot, centre, yaw, row, scale);
        }

        void Build()
        {
            for (int s = 0; s < Pool; s++)
            {
                cubes[s] = new Transform[4]; rends[s] = new Renderer[4]; subs[s] = new int[4]; authored[s] = new bool[4];
                p0[s] = new Vector3[4]; p1[s] = new Vector3[4]; q0[s] = new Quaternion[4]; q1[s] = new Quaternion[4];
                for (int i = 0; i < 4; i++)
                {
                    GameObject go;
                    // the same pack-built shapes the pillars wear — the restored cairn stacks the original forms
                    if (ArtAssets.TryMesh(keys[i], out var m))
                    {
                        // Treats a mesh reporting zero sub-meshes as having one, so there is
                        // always at least one material.
                        int n = Mathf.Max(1, m.subMeshCount);
                        go = Art.MeshObject(keys[i], m, ElyMats.Rows("kind_cairnwyrm", 0, n), transform, Vector3.zero);
                        subs[s][i] = n; authored[s][i] = true;
                    }
                    else
                    {
                        // blocky stand-in when the pack mesh is absent
                        float e = i == 0 ? 1.1f : i == 1 ? 0.9f : i == 2 ? 0.7f : 0.6f;
                        go = Art.MeshObject(keys[i], ElyKit.BoxMesh(Vector3.one * e), ElyMats.Get("stone"), transform, Vector3.zero);
                        subs[s][i] = 1;
                    }
                    Art.AddOutline(go);
                    // Pooled shapes start hidden and are shown only by Begin.
                    go.SetActive(false);
                    cubes[s][i] = go.transform; rends[s][i] = go.GetComponent<Renderer>();
                }
            }
        }

        void Begin(Vector3[] fromPos, Quaternion[] fromRot, Vector3 centre, float yaw, int row, float scale)
        {
            // Slots are reused round-robin. A seventh call within 9.6 s takes over the oldest
            // slot, which may still be folding.
            int s = next; next = (next + 1) % Pool;
            var yr = Quaternion.Euler(0f, yaw, 0f);
            // The cairn is placed at ground height zero, whatever height the caller passed.
            centre.y = 0f;
            for (int i = 0; i < 4; i++)
            {
                var t = cubes[s][i];
                if (!t) continue;
                var r = rends[s][i];
                if (r)
                {
                    // sub-material count matched to each shape's own (the spire head may be a different count
                    // than its rows); resolved at call time with the requested row
                    if (!authored[s][i]) r.sharedMaterial = ElyMats.Get("stone", row);
                    else if (subs[s][i] > 1) r.sharedMaterials = ElyMats.Rows("kind_cairnwyrm", row, subs[s][i]);
                    else r.sharedMaterial = ElyMats.Get("kind_cairnwyrm", row);
                }
                // fromPos and fromRot are read at indices 0 to 3, so both need at least four
                // entries.
                p0[s][i] = fromPos[i]; q0[s][i] = fromRot[i];
                // Stack offsets scale with the shapes, then turn with the site's yaw. For example,
                // with scale 2 the head sits 2.64 above centre.
                p1[s][i] = centre + yr * (pile[i] * scale);
                q1[s][i] = yr * Quaternion.Euler(pileRot[i]);
                t.position = p0[s][i]; t.rotation = q0[s][i]; t.localScale = Vector3.one * scale;
                t.gameObject.SetActive(true);
            }
            age[s] = 0f; on[s] = true;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            for (int s = 0; s < Pool; s++)
            {
                if (!on[s]) continue;
                float a = (age[s] += dt);
                // Smoothstep over the first 0.6 s, so the flight eases in and out. At a = 0.3 s, p
                // = 0.5 and e = 0.5.
                float p = Mathf.Clamp01(a / 0.6f); float e = p * p * (3f - 2f * p);
                float fade = a > 8.6f ? Mathf.Clamp01((a - 8.6f) / 1.0f) : 0f;   // last beat: the stack settles down out of the light
                for (int i = 0; i < 4; i++)
                {
                    var t = cubes[s][i];
                    if (!t) continue;
                    var pos = Vector3.Lerp(p0[s][i], p1[s][i], e);
                    // Arc height peaks at 0.5 mid-flight and shrinks as e grows. Each later
                    // crystal lifts 0.08 of p behind the one before. From a = 8.6 s the whole
                    // stack sinks, reaching 1.1 lower at 9.6 s.
                    pos.y += Mathf.Sin(Mathf.PI * Mathf.Clamp01(p * 1.2f - i * 0.08f)) * 0.5f * (1f - e * 0.5f) - fade * 1.1f;
                    t.position = pos;
                    t.rotation = Quaternion.Slerp(q0[s][i], q1[s][i], e);
                }
                // The slot frees itself once the sink completes, and its shapes stay hidden until
                // Begin reuses them.
                if (a > 9.6f)
                {
                    on[s] = false;
                    for (int i = 0; i < 4; i++) if (cubes[s][i]) cubes[s][i].gameObject.SetActive(false);
                }
            }
        }
    }
}
