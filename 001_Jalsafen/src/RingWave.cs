/*
 * Draws a flat expanding ring, optionally turned to face the camera, using a fixed set of 24
 * reusable objects. Spawn and Burst take the next slot round-robin from Take and call Begin. Each
 * frame, Update advances time and Apply picks one of eight prebuilt ring meshes, scales it to the
 * current radius and writes colour and age through one shared property block. Take hands out slots
 * without checking whether they are still playing, so a 25th concurrent wave restarts the oldest.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Expanding XZ ring on a pooled radial-strip mesh, MPB-tinted like the other
    /// pooled effects: zero allocation in steady state.</summary>
    public class RingWave : MonoBehaviour
    {
        // inner-hole/outer-edge ratios of the prebuilt ring meshes
        static readonly float[] ratios = { 0.5f, 0.62f, 0.72f, 0.8f, 0.85f, 0.89f, 0.92f, 0.945f };
        static readonly Mesh[] meshes = new Mesh[8];
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int AgeId = Shader.PropertyToID("_Age");
        const int PoolSize = 24;
        static RingWave[] pool;
        static int next;
        static Material mat;
        static MaterialPropertyBlock mpb;

        MeshFilter mf;
        MeshRenderer mr;
        float t, life, r0, r1, thick;
        Color col;
        bool facing, unscaled;

        static Mesh RingMesh(int k)
        {
            // Meshes are built lazily for each ratio index and then cached in the static array.
            if (meshes[k]) return meshes[k];
            var b = new MeshBuilder();
            int seg = 48;
            float rr = ratios[k];   // inner-hole ratio
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                float u0 = (float)i / seg, u1 = (float)(i + 1) / seg;
                var d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                var d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                // The outer radius is 1, so the transform scale equals the world radius; v runs
                // from 0 at the inner edge to 1 at the outer edge.
                b.QuadUV(d0 * rr, d0, d1, d1 * rr,
                    new Vector2(u0, 0), new Vector2(u0, 1), new Vector2(u1, 1), new Vector2(u1, 0));
            }
            meshes[k] = b.Build("ringWave" + k);
            return meshes[k];
        }

        static RingWave Take()
        {
            // Returning null here makes both Spawn and Burst silently do nothing.
            if (!FxArt.Ready) return null;
            // The whole pool is rebuilt when its first object has been destroyed.
            if (pool == null || !pool[0])
            {
                mat = FxArt.Mat(FxArt.Ring, true, 4f, 0.75f, 1.8f, 1.1f, 0.55f, 0.95f, false);
                mpb = new MaterialPropertyBlock();
                pool = new RingWave[PoolSize];
                var host = new GameObject("RingWaves"); DontDestroyOnLoad(host);
                for (int i = 0; i < PoolSize; i++)
                {
                    var o = new GameObject("wave");
                    o.transform.SetParent(host.transform, false);
                    var w = o.AddComponent<RingWave>();
                    w.mf = o.AddComponent<MeshFilter>();
                    w.mr = o.AddComponent<MeshRenderer>();
                    w.mr.sharedMaterial = mat;
                    w.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    w.mr.receiveShadows = false;
                    w.mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    w.mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    o.SetActive(false);
                    pool[i] = w;
                }
            }
            var r = pool[next]; next = (next + 1) % PoolSize; return r;
        }

        /// <summary>Waterfront ring: starts small, expands to <paramref name="radius"/> over
        /// <paramref name="life"/>, thickness held roughly constant.</summary>
        public static void Spawn(Vector3 pos, Color c, float radius, float life = 0.42f,
            float thickness = 0.32f, float startRadius = 0.15f)
        {
            var w = Take(); if (!w) return;
            // Raised 0.06 above the given position.
            w.Begin(new Vector3(pos.x, pos.y + 0.06f, pos.z), c, startRadius, radius, life, thickness, false, false);
        }

        /// <summary>Shockwave for big hits: fast, thicker, faces the camera and ignores hit-stop.</summary>
        public static void Burst(Vector3 pos, Color c, float radius, float life = 0.3f)
        {
            var w = Take(); if (!w) return;
            // Example: radius 4.6 starts at 1.38 and asks for thickness 0.736, which is clamped to
            // 0.6.
            w.Begin(pos, c, radius * 0.3f, radius, life, Mathf.Clamp(radius * 0.16f, 0.18f, 0.6f), true, true);
        }

        void Begin(Vector3 pos, Color c, float from, float to, float lifeS, float thickness, bool face, bool realTime)
        {
            transform.position = pos;
            col = c;
            r0 = Mathf.Max(0.05f, from);
            // These floors keep the radius positive, force at least 0.1 of growth, and stop life
            // from being a tiny divisor.
            r1 = Mathf.Max(r0 + 0.1f, to);
            life = Mathf.Max(0.08f, lifeS);
            thick = Mathf.Max(0.06f, thickness);
            facing = face; unscaled = realTime;
            t = 0;
            transform.rotation = Quaternion.identity;
            gameObject.SetActive(true);
            Apply(0f);
        }

        void Apply(float p)
        {
            // Ease-out radius: at p = 0.5, e ≈ 0.78, so most of the growth happens early.
            float e = 1f - Mathf.Pow(1f - p, 2.2f);
            float rad = Mathf.Lerp(r0, r1, e);
            // Keeps thickness roughly constant by choosing the mesh whose inner ratio is nearest 1
            // − thick/rad; thick 0.32 at radius 1.6 wants 0.8, which picks index 3.
            float want = 1f - Mathf.Clamp01(thick / rad);
            int best = 0;
            float bd = 9f;
            for (int i = 0; i < ratios.Length; i++)
            {
                float d = Mathf.Abs(ratios[i] - want);
                if (d < bd) { bd = d; best = i; }
            }
            mf.sharedMesh = RingMesh(best);
            transform.localScale = new Vector3(rad, 1f, rad);
            // Tips the XZ ring upright into the camera's plane.
            if (facing && PixelCamera.I) transform.rotation = PixelCamera.I.rot * Quaternion.Euler(90, 0, 0);
            // Four alpha steps, rounding up: 1, 0.75, 0.5, 0.25.
            float band = Mathf.Ceil((1f - p) * 4f) / 4f;
            mpb.SetColor(BaseColorId, new Color(col.r, col.g, col.b, band * Mathf.Clamp01(col.a)));
            mpb.SetFloat(AgeId, p * 0.85f);
            mr.SetPropertyBlock(mpb);
        }

        void Update()
        {
            // Bursts use unscaled time, so they keep playing through hit-stop; plain rings follow
            // the time scale.
            t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
            float p = t / life;
            // Deactivating is enough to free the slot, since Take cycles by index.
            if (p >= 1f) { gameObject.SetActive(false); return; }
            Apply(p);
        }
    }
}
