/*
 * Draws a wedge-shaped slash smear that sweeps slightly around its origin and fades in four steps,
 * and also cuts foliage in the slash area. Spawn first calls Foliage.Cut, at most once per frame
 * for nearby origins. When FxArt is ready, Spawn configures the next of 40 round-robin pooled
 * objects, and Apply animates their scale, yaw and colour through one shared property block.
 * Otherwise Spawn builds a one-off object with its own two materials, which Update fades and then
 * destroys, and OnDestroy frees those materials. Arc meshes are cached per degree width.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>2D wedge sweeping around the character. Pooled + per-instance MPB colour so only
    /// builds ever allocate.</summary>
    public class SlashFx : MonoBehaviour
    {
        Material mat, coreMat;
        float t, life;
        Color col;
        float sweep, startYaw;
        static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int AgeId = Shader.PropertyToID("_Age");
        const int PoolSize = 40;
        static SlashFx[] pool;
        static int next;
        static Material smear;
        static MaterialPropertyBlock mpb;
        static Vector3 cutAt;
        static int cutFrame = -1;
        MeshFilter mf;
        MeshRenderer mr;
        bool pooled;
        Vector3 baseScale;

        static Mesh Arc(int deg)
        {
            // Cached per width. For example, 90 degrees gives max(6, 9) = 9 segments, while 30
            // degrees gives 6.
            if (meshes.TryGetValue(deg, out var m)) return m;
            var b = new MeshBuilder();
            int seg = Mathf.Max(6, deg / 10);
            // Starting at −deg/2 centres the wedge on local +Z, the transform's forward.
            float a0 = -deg / 2f * Mathf.Deg2Rad;
            for (int i = 0; i < seg; i++)
            {
                float p0 = a0 + deg * Mathf.Deg2Rad * i / seg, p1 = a0 + deg * Mathf.Deg2Rad * (i + 1) / seg;
                // radial strip tapering toward the far end; v runs inner (0) to outer (1)
                float ro0 = Mathf.Lerp(0.85f, 0.55f, (float)i / seg), ro1 = Mathf.Lerp(0.85f, 0.55f, (float)(i + 1) / seg);
                var d0 = new Vector3(Mathf.Sin(p0), 0, Mathf.Cos(p0));
                var d1 = new Vector3(Mathf.Sin(p1), 0, Mathf.Cos(p1));
                b.QuadUV(d0 * ro0, d0, d1, d1 * ro1,
                    new Vector2(i / (float)seg, 0), new Vector2(i / (float)seg, 1), new Vector2((i + 1) / (float)seg, 1), new Vector2((i + 1) / (float)seg, 0));
                // back face so dash blades (facing away from camera) keep their smear
                b.QuadUV(d1 * ro1, d1, d0, d0 * ro0,
                    new Vector2((i + 1) / (float)seg, 0), new Vector2((i + 1) / (float)seg, 1), new Vector2(i / (float)seg, 1), new Vector2(i / (float)seg, 0));
            }
            m = b.Build("arc" + deg);
            meshes[deg] = m;
            return m;
        }

        static void EnsurePool()
        {
            // The pool is built once; if its objects are later destroyed, it is rebuilt only
            // through the check in Spawn.
            if (pool != null) return;
            smear = FxArt.Mat(FxArt.Arc, true, 4f, 0.8f, 1.9f, 1.15f, 0.55f, 1.05f, false);
            mpb = new MaterialPropertyBlock();
            pool = new SlashFx[PoolSize];
            var host = new GameObject("SlashPool");
            DontDestroyOnLoad(host);
            for (int i = 0; i < PoolSize; i++)
            {
                var o = new GameObject("Slash");
                o.transform.SetParent(host.transform, false);
                var s = o.AddComponent<SlashFx>();
                s.pooled = true;
                s.mf = o.AddComponent<MeshFilter>();
                s.mr = o.AddComponent<MeshRenderer>();
                s.mr.sharedMaterial = smear;
                s.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                s.mr.receiveShadows = false;
                s.mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                s.mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                o.SetActive(false);
                pool[i] = s;
            }
        }

        /// <summary>Spawn a wedge at <paramref name="origin"/>; dir is planar (y ignored), side -1 mirrors the wedge.
        /// Brief expand-then-settle scale + short eased sweep read as motion without ever
        /// approaching the wedge's own angular width in a single frame.</summary>
        /// <param name="tilt">Degrees around the blade's forward axis.</param>
        public static SlashFx Spawn(Vector3 origin, Vector3 dir, float radius, float arcDeg, Color c,
            float side = 1f, float life = 0.16f, float height = 1f, float tilt = 0f)
        {
            // Height comes from its own argument, so the direction is flattened; a near-zero
            // direction falls back to world forward.
            dir.y = 0; if (dir.sqrMagnitude < 1e-3f) dir = Vector3.forward;
            var o = new Vector3(origin.x, 0, origin.z);
            if (cutFrame != Time.frameCount || (cutAt - o).sqrMagnitude > 0.25f)   // one clip per attack, not per blade
            {
                // Blades from the same attack share a frame and lie within 0.5 units, so only the
                // first one cuts: 5 percent wider than the wedge's radius and 20 degrees broader,
                // capped at 360.
                cutFrame = Time.frameCount; cutAt = o;
                Foliage.Cut(o, radius * 1.05f, dir, Mathf.Min(360f, arcDeg + 20f));
            }
            if (FxArt.Ready)
            {
                EnsurePool();
                var s = pool[next]; next = (next + 1) % PoolSize;
                // A destroyed pooled object causes the whole pool to be rebuilt, and slot 0 is
                // used.
                if (!s) { pool = null; EnsurePool(); s = pool[0]; }
                s.transform.position = new Vector3(origin.x, height, origin.z);
                s.transform.rotation = Quaternion.LookRotation(dir.normalized) * Quaternion.Euler(0f, 0f, tilt);
                // A negative side gives a negative x scale, which mirrors the wedge.
                s.baseScale = new Vector3(radius * side, 1f, radius);
                s.transform.localScale = s.baseScale;
                // The width is rounded to tens and clamped to 10–360, so 73 degrees uses the 70
                // degree mesh and the cache stays small.
                s.mf.sharedMesh = Arc(Mathf.Clamp(Mathf.RoundToInt(arcDeg / 10f) * 10, 10, 360));
                s.life = Mathf.Max(0.04f, life);
                s.col = c;
                // The sweep is 20 degrees of yaw, with its sign taken from side.
                s.sweep = side * 20f;
                s.t = 0f;
                // The yaw after tilt is applied is the base that Apply adds the sweep to.
                s.startYaw = s.transform.eulerAngles.y;
                s.gameObject.SetActive(true);
                s.Apply(0f);
                return s;
            }

            // Without FxArt, a throwaway object with two additive materials of its own is built
            // and destroyed when its life ends.
            var go = new GameObject("Slash");
            go.transform.position = new Vector3(origin.x, height, origin.z);
            go.transform.rotation = Quaternion.LookRotation(dir.normalized) * Quaternion.Euler(0f, 0f, tilt);
            go.transform.localScale = new Vector3(radius * side, 1f, radius);
            var sl = go.AddComponent<SlashFx>();
            sl.life = life; sl.col = c;
            sl.sweep = side * 20f;
            sl.mat = Art.NewFadeMat("white", new Color(c.r * 2.2f, c.g * 2.2f, c.b * 2.2f, 0.9f), true);
            sl.mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            var mesh = Arc(Mathf.RoundToInt(arcDeg / 10f) * 10);
            Art.MeshObject("arc", mesh, sl.mat, go.transform, Vector3.zero, false);
            sl.coreMat = Art.NewFadeMat("white", new Color(3.2f, 3.2f, 3.2f, 0.9f), true);
            sl.coreMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            // The core copy is raised 0.01 and scaled to 94 percent so it sits inside the outer
            // smear.
            var core = Art.MeshObject("arcCore", mesh, sl.coreMat, go.transform, new Vector3(0, 0.01f, 0), false);
            core.transform.localScale = new Vector3(0.94f, 1f, 0.94f);
            sl.startYaw = go.transform.eulerAngles.y;
            return sl;
        }

        void Apply(float p)
        {
            // Cubic ease-out: at p = 0.5 the sweep is 87.5 percent complete.
            float eo = 1f - (1f - p) * (1f - p) * (1f - p);   // ease-out sweep
            // Scale rises from 0.94 to 1.06 over the first fifth of life, then settles back to 1.
            float scaleP = p < 0.2f ? Mathf.Lerp(0.94f, 1.06f, p / 0.2f) : Mathf.Lerp(1.06f, 1f, (p - 0.2f) / 0.8f);
            transform.localScale = new Vector3(baseScale.x * scaleP, 1f, baseScale.z * scaleP);
            var e = transform.eulerAngles;
            e.y = startYaw + sweep * eo;
            transform.eulerAngles = e;
            // band-quantized brightness, matching ImpactFlash/RingWave: four alpha steps only.
            float band = Mathf.Min(1f, Mathf.Ceil((1f - p) * 4f) / 4f * 1.25f);
            // With the 1.25 boost and the cap at 1, the alpha steps are 1, 0.9375, 0.625 and
            // 0.3125.
            mpb.SetColor(BaseColorId, new Color(col.r, col.g, col.b, band * Mathf.Clamp01(col.a)));
            mpb.SetFloat(AgeId, p);
            mr.SetPropertyBlock(mpb);
        }

        void Update()
        {
            // Scaled time, so slashes pause with the time scale, unlike ImpactFlash.
            t += Time.deltaTime;
            float p = t / life;
            if (pooled)
            {
                if (p >= 1f) { gameObject.SetActive(false); return; }
                Apply(p); return;
            }
            if (p >= 1f) { Destroy(gameObject); return; }
            // Only the first frame is at 0.9; after that the alpha is 0.675, then 0.45, 0.225, and
            // 0 in the last quarter.
            float a = Mathf.Floor((1f - p) * 4f) / 4f * 0.9f;   // four-step alpha ladder: sparkles that blink, not fade
            mat.SetColor("_BaseColor", new Color(col.r * 2.6f, col.g * 2.6f, col.b * 2.6f, a));
            coreMat.SetColor("_BaseColor", new Color(3.2f, 3.2f, 3.2f, a * 0.7f));
            var e = transform.eulerAngles;
            // The fallback sweep is linear, not eased.
            e.y = startYaw + sweep * p;
            transform.eulerAngles = e;
        }

        void OnDestroy()
        {
            // Only fallback slashes own materials; pooled ones share a single material, so both
            // checks skip.
            if (mat) Destroy(mat);
            if (coreMat) Destroy(coreMat);
        }
    }
}
