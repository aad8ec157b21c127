/*
 * Shows a short camera-facing star burst at a hit point, optionally lit by a point light. Spawn
 * reuses an instance from a static stack or builds one with Create, then sets its colour, size and
 * light. Update grows the star, steps its alpha down and dims the light until its life ends, and
 * Recycle then pushes it back. The shared live and lit counters must drop exactly once per spawn,
 * so Recycle checks its active flag and OnDestroy covers instances destroyed mid-flight.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Pooled star flash on impact. Recycled instances keep their own halo and core
    /// materials, and a capped number of point lights supplies the real glow.</summary>
    public class ImpactFlash : MonoBehaviour
    {
        static readonly Stack<ImpactFlash> pool = new Stack<ImpactFlash>();
        static Mesh star;
        Material core, halo;
        Light light;
        float t, life, size;
        Color col;
        bool lighting, active, banded;
        static int live, lit;
        // Real lights are costly; with touch controls active fewer of them are allowed.
        static int MaxLit => TouchControls.Active ? 3 : 6;
        // above this radius a banded flash also fires a RingWave burst and its own star size is compressed
        const float MaxStar = 2.3f;

        /// <summary>
        /// Builds the star once and caches it: 16 triangles, 22.5 degrees apart, whose tips
        /// alternate between radius 1.0 and radius 0.38, each written as a quad with two vertices
        /// at the centre.
        /// </summary>
        static Mesh Star()
        {
            if (star) return star;
            var b = new MeshBuilder();
            int n = 8;   // 16 points: a chunky burst
            for (int i = 0; i < n * 2; i++)
            {
                float a = i * Mathf.PI / n, a2 = (i + 1) * Mathf.PI / n;
                float rr = i % 2 == 0 ? 1.0f : 0.38f, rr2 = (i + 1) % 2 == 0 ? 1.0f : 0.38f;
                var p1 = new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, 0);
                var p2 = new Vector3(Mathf.Cos(a2) * rr2, Mathf.Sin(a2) * rr2, 0);
                b.QuadUV(Vector3.zero, p1, p2, Vector3.zero, new Vector2(0.5f, 0.5f), Vector2.one, Vector2.one, new Vector2(0.5f, 0.5f));
                // The same triangle with reversed winding, so the star is visible from either
                // side.
                b.QuadUV(Vector3.zero, p2, p1, Vector3.zero, new Vector2(0.5f, 0.5f), Vector2.one, Vector2.one, new Vector2(0.5f, 0.5f));
            }
            star = b.Build("impactStar");
            return star;
        }

        public static void Spawn(Vector3 pos, Color c, float size = 0.7f, float life = 0.13f, bool withLight = true)
        {
            // hard cap total flashes in flight — bursts can stack dozens per second
            if (live > 40) return;
            // The cap check still passes with 40 live, so at most 41 flashes run at once. Popped
            // entries that were destroyed while pooled compare false and are skipped.
            ImpactFlash f = null;
            while (pool.Count > 0 && !f) f = pool.Pop();
            if (!f) f = Create();
            f.transform.position = pos;
            // a big flash would read as a rotating disc — add a RingWave shockwave and keep the star small
            if (f.banded && size > MaxStar)
            {
                RingWave.Burst(pos, c, size * 1.15f, Mathf.Max(0.22f, life * 1.6f));
                // Example: size 4 fires a RingWave of radius 4.6 and shrinks the star to 2.3 + 1.7
                // × 0.15 = 2.555.
                size = MaxStar + (size - MaxStar) * 0.15f;
            }
            f.col = c; f.life = life; f.size = size; f.t = 0;
            f.Colour(1f, 0f);
            // A light is attached only while fewer than MaxLit flashes already hold one; its range
            // grows with size but stops at 9.
            f.lighting = withLight && lit < MaxLit;
            if (f.lighting)
            {
                lit++;
                f.light.color = c; f.light.range = Mathf.Min(size * 6f, 9f); f.light.intensity = 4f;
            }
            f.light.enabled = f.lighting;
            // Matches the 0.4 × size scale that Update computes at p = 0, so the first frame does
            // not jump.
            f.transform.localScale = Vector3.one * size * 0.4f;
            f.active = true;
            live++;
            f.gameObject.SetActive(true);
        }

        /// <summary>QA probe: live, lit and pooled counts.</summary>
        public static string QaState() => "live=" + live + " lit=" + lit + " pooled=" + pool.Count;

        static ImpactFlash Create()
        {
            var o = new GameObject("Impact");
            var f = o.AddComponent<ImpactFlash>();
            // FxArt readiness at creation fixes this instance's banded or plain mode for every
            // later reuse.
            f.banded = FxArt.Ready;
            if (f.banded)
            {
                f.halo = FxArt.Mat(FxArt.Star, true, 4f, 0.65f, 1.7f, 1.1f, 0.5f, 0.7f, false);
                f.core = FxArt.Mat(FxArt.Star, true, 3f, 0.9f, 2.1f, 1.2f, 0.4f, 0.4f, false);
            }
            else
            {
                f.halo = Art.NewFadeMat("white", Color.white, true);
                f.core = Art.NewFadeMat("white", Color.white, true);
                f.halo.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                f.core.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            }
            Art.MeshObject("halo", Star(), f.halo, o.transform, Vector3.zero, false);
            var c = Art.MeshObject("core", Star(), f.core, o.transform, Vector3.zero, false);
            c.transform.localScale = Vector3.one * 0.45f;
            // The 22.5 degree turn places the core's points between the halo's points.
            c.transform.localRotation = Quaternion.Euler(0, 0, 22.5f);
            f.light = o.AddComponent<Light>();
            f.light.type = LightType.Point;
            f.light.shadows = LightShadows.None;
            f.light.enabled = false;
            return f;
        }

        void Recycle()
        {
            // Without this guard, a second call would decrement live and lit twice for one spawn.
            if (!active) return;
            active = false;
            live--;
            if (lighting) { lit--; lighting = false; }
            if (light) light.enabled = false;
            gameObject.SetActive(false);
            pool.Push(this);
        }

        void Colour(float a, float p)
        {
            if (banded)
            {
                halo.SetColor("_BaseColor", new Color(col.r, col.g, col.b, a));
                // The core is pulled 60 percent toward white, so pure red becomes (1, 0.6, 0.6).
                core.SetColor("_BaseColor", new Color(Mathf.Lerp(col.r, 1f, 0.6f), Mathf.Lerp(col.g, 1f, 0.6f), Mathf.Lerp(col.b, 1f, 0.6f), a));
                halo.SetFloat("_Age", p);
                core.SetFloat("_Age", p);
                return;
            }
            halo.SetColor("_BaseColor", new Color(col.r * 3f, col.g * 3f, col.b * 3f, a));
            core.SetColor("_BaseColor", new Color(4f, 4f, 4f, a));
        }

        void Update()
        {
            var cam = PixelCamera.I;
            // Banded flashes snap their roll in 22.5 degree steps 15 times a second; plain flashes
            // spin smoothly at 400 degrees a second.
            if (cam) transform.rotation = cam.rot * Quaternion.Euler(0, 0, banded ? Mathf.Floor(t * 15f) * 22.5f : t * 400f);
            // Unscaled time keeps the flash running even when the time scale is lowered or zero.
            t += Time.unscaledDeltaTime;
            float p = t / life;
            if (p >= 1) { Recycle(); return; }
            float grow = Mathf.Lerp(0.4f, 1.2f, Mathf.Sqrt(p)) * size;
            transform.localScale = Vector3.one * grow;
            // stepped fade: whole-step alphas, never a smooth ease.
            Colour(banded ? Mathf.Ceil((1f - p) * 4f) / 4f : Mathf.Floor((1f - p) * 4f) / 4f, p);
            // The light fades linearly from 4 to 0. Banded alpha rounds up (1, 0.75, 0.5, 0.25).
            // Plain alpha rounds down, so it is 0.75 after the first frame and 0 in the last
            // quarter.
            if (lighting) light.intensity = 4f * (1f - p);
        }

        void OnDestroy()
        {
            // A flash destroyed while active never reaches Recycle, so the shared counters are
            // corrected here.
            if (active) { live--; if (lighting) lit--; }
            if (core) Destroy(core);
            if (halo) Destroy(halo);
        }
    }
}
