/*
 * Creates short-lived combat visuals and one slowing ability around a Player. ArsenalFx toggles or
 * flashes named pieces of the player's visual. Each MonoBehaviour here is made through its static
 * Spawn, which builds meshes and materials with MeshBuilder and Art and fills the private fields
 * that its Update or LateUpdate then reads every frame. The objects end themselves after a fixed
 * time, when their owner is gone, or, for the sun disc, once its size and target weight both reach
 * zero. PetalStorm and InstantRelic find enemies through Combat.InRange: the storm damages them
 * through the owner's HitEnemy, and the relic coroutine raises their slow timers for as long as it
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Jalsafen
{
    public static class ArsenalFx
    {
        /// <summary>
        /// Searches the visual's children, inactive ones too, and sets every renderer on an object
        /// named piece, plus any "outline" object whose direct parent is named piece, so a piece
        /// and its outline turn on or off together. It does nothing if the player or its visual is
        /// missing.
        /// </summary>
        public static void Show(Player p, string piece, bool on)
        {
            if (!p || !p.visual) return;
            foreach (Renderer r in p.visual.GetComponentsInChildren<Renderer>(true))
                if (r.gameObject.name == piece || (r.gameObject.name == "outline" && r.transform.parent && r.transform.parent.name == piece)) r.enabled = on;
        }

        /// <summary>
        /// Spawns a glow and a flash at the bounds centre of every renderer named piece. Outline
        /// children are not matched here, so each piece pulses once.
        /// </summary>
        public static void Pulse(Player p, string piece, Color c)
        {
            if (!p || !p.visual) return;
            foreach (Renderer r in p.visual.GetComponentsInChildren<Renderer>(true))
                if (r.gameObject.name == piece)
                {
                    Fx.Glow(r.bounds.center, c, 4, 0.08f, 0.5f, 0.09f, 0.3f);
                    ImpactFlash.Spawn(r.bounds.center, c, 0.35f, 0.06f, false);
                }
        }
    }

    // A glowing sun disc with slowly rotating rays that hangs behind the bearer's upper back, easing its
    // size toward weight and removing itself once both have dropped to zero.
    public class SunAtBack : MonoBehaviour
    {
        /// <summary>
        /// Target size factor that callers set. Spawn leaves it at 0, so a caller must raise it
        /// before the first LateUpdate, or the object destroys itself at once.
        /// </summary>
        public float weight;
        Player owner;
        Transform disc, rays;
        Material core, ray;
        /// <summary>
        /// Current eased size that actually scales the transform.
        /// </summary>
        float shown;

        public static GameObject Spawn(Player p)
        {
            GameObject g = new GameObject("SunAtBack");
            SunAtBack s = g.AddComponent<SunAtBack>();
            s.owner = p;
            s.core = Art.NewGlowMat("white", Art.Hex("ffb43a") * 0.85f);
            s.ray = Art.NewGlowMat("white", Art.Hex("ffe08a") * 0.75f);
            MeshBuilder mb = new MeshBuilder();
            // Each of the 20 slices is added with both windings so the disc shows from either
            // face.
            const int seg = 20; const float r = 0.46f;
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2 / seg, a1 = (i + 1) * Mathf.PI * 2 / seg;
                mb.Tri(Vector3.zero, new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0) * r, new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0) * r);
                mb.Tri(Vector3.zero, new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0) * r, new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0) * r);
            }
            s.disc = Art.MeshObject("sunDisc", mb.Build("awSunDisc"), s.core, g.transform, Vector3.zero, false).transform;
            // faint rotating rays: 12 thin spokes radiating from the centre
            mb = new MeshBuilder();
            int rays_n = 12;
            for (int i = 0; i < rays_n; i++)
            {
                float a = i * Mathf.PI * 2 / rays_n;
                // Spokes begin at 0.48, just outside the 0.46 disc, and are 0.18 wide at the base;
                // even spokes reach 0.92 and odd ones 0.72.
                float w = 0.09f, len = (i % 2 == 0) ? 0.92f : 0.72f;
                Vector3 d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0), perp = new Vector3(-d.y, d.x, 0);
                mb.Tri(d * 0.48f + perp * w, d * len, d * 0.48f - perp * w);
                mb.Tri(d * 0.48f - perp * w, d * len, d * 0.48f + perp * w);
            }
            s.rays = Art.MeshObject("sunRays", mb.Build("awSunRays"), s.ray, g.transform, Vector3.zero, false).transform;
            return g;
        }
        void LateUpdate()
        {
            if (!owner || !owner.rig || !owner.rig.torso) { Destroy(gameObject); return; }
            // Eases at 3 units per second: rising from 0 to a weight of 1 takes about 0.33 s, and
            // falling back takes the same.
            shown = Mathf.MoveTowards(shown, weight, Time.deltaTime * 3f);
            // Both values must be zero, so a weight set back to 0 first shrinks the disc to
            // nothing before it is removed.
            if (shown <= 0f && weight <= 0f) { Destroy(gameObject); return; }
            float k = owner.transform.lossyScale.y;
            // The torso forward is flattened, and if it is almost vertical (horizontal length at
            // most 0.1) the owner's forward is used instead.
            Vector3 back = owner.rig.torso.forward; back.y = 0;
            back = back.sqrMagnitude > 0.01f ? back.normalized : owner.transform.forward;
            // Sits 0.55 above and 0.5 behind the torso, both scaled by the owner's height scale k.
            transform.position = owner.rig.torso.position + Vector3.up * 0.55f * k - back * 0.5f * k;
            PixelCamera pc = PixelCamera.I;
            // Faces along the pixel camera's view when one exists, otherwise along -back.
            transform.rotation = (pc && pc.cam) ? Quaternion.LookRotation(pc.cam.transform.forward, Vector3.up)
                                : Quaternion.LookRotation(-back, Vector3.up);
            // The sine pulse keeps the factor between 0.8 and 1.0, which is then multiplied by the
            // eased size.
            transform.localScale = Vector3.one * k * (0.9f + 0.1f * Mathf.Sin(Time.time * 5f)) * shown;
            // Spins the rays at 30 degrees per second, one turn every 12 s.
            if (rays) rays.localRotation = Quaternion.Euler(0, 0, Time.time * 30f);
        }
        /// <summary>
        /// Both materials are made per instance in Spawn, so they are destroyed with the object.
        /// </summary>
        void OnDestroy() { if (core) Destroy(core); if (ray) Destroy(ray); }
    }
    // A small steel weight tossed upward that tumbles down, lands with dust and a ground crack,
    // and is removed after four seconds.
    public class FallingWeight : MonoBehaviour
    {
        Vector3 vel; float t; bool landed;

        public static void Spawn(Vector3 at)
        {
            GameObject g = new GameObject("FallingWeight");
            g.transform.position = at;
            MeshBuilder mb = new MeshBuilder();
            mb.Box(Vector3.zero, new Vector3(0.24f, 0.12f, 0.24f));
            mb.Box(new Vector3(0, 0.07f, 0), new Vector3(0.18f, 0.03f, 0.18f));
            Art.AddOutline(Art.MeshObject("weight", mb.Build("awFallingWeight"), Art.Metal("steel", Art.Hex("6a7080")), g.transform, Vector3.zero, false), 0.05f);
            FallingWeight fw = g.AddComponent<FallingWeight>();
            // Upward speed 1.6 against gravity 22 reaches the top of the arc after about 0.07 s.
            // The horizontal drift is up to 1.2 per axis.
            fw.vel = new Vector3(Random.Range(-1.2f, 1.2f), 1.6f, Random.Range(-1.2f, 1.2f));
            g.transform.rotation = Quaternion.Euler(Random.Range(-20f, 20f), Random.Range(0f, 360f), Random.Range(-20f, 20f));
        }
        void Update()
        {
            float dt = Time.deltaTime; t += dt;
            if (!landed)
            {
                vel.y -= 22f * dt;
                transform.position += vel * dt;
                transform.Rotate(vel.z * 60f * dt, 0, -vel.x * 60f * dt, Space.World);          // a little tumble tied to the throw
                if (transform.position.y <= 0.06f)                                              // hits the floor — stop where it lands and leave a crack
                {
                    landed = true; transform.position = new Vector3(transform.position.x, 0.06f, transform.position.z);
                    // Keeps only the yaw, so the weight rests flat on the ground.
                    transform.rotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
                    Fx.Dust(transform.position, 8, 1.2f, Game.CurrentMapDust);
                    GroundMark.Crack(transform.position, 0.6f);
                }
            }
            // The 4 s count starts at spawn, so flight time is part of the lifetime.
            if (t > 4f) Destroy(gameObject);
        }
    }

    // Petal storm: eight petals orbit out from a point and back in, hitting each enemy once on the
    // way out and once more on the way back.
    public class PetalStorm : MonoBehaviour
    {
        Player owner; float coef; float t; Element el; Color c;
        List<Transform> petals = new List<Transform>();
        /// <summary>
        /// One set per half of the flight: an enemy can be hit at most once going out and once
        /// coming back.
        /// </summary>
        HashSet<Unit> outHit = new HashSet<Unit>(), backHit = new HashSet<Unit>();
        const float Dur = 0.9f;
        public static void Spawn(Player p, Vector3 centre, float coef, Element el, Color c)
        {
            GameObject g = new GameObject("PetalStorm");
            g.transform.position = new Vector3(centre.x, 0, centre.z);
            PetalStorm ps = g.AddComponent<PetalStorm>();
            ps.owner = p; ps.coef = coef; ps.el = el; ps.c = c;
            MeshBuilder mb = new MeshBuilder();
            mb.Prism(Vector3.zero, 0f, 0.17f, 0.22f, 4, 45f * Mathf.Deg2Rad, true);
            mb.Prism(new Vector3(0, 0.22f, 0), 0.17f, 0f, 0.38f, 4, 45f * Mathf.Deg2Rad, true);
            Mesh petal = mb.Build("awPetal");
            // One material is shared by all eight petals.
            Material pm = AwakenedFx.Shell(c, 0.55f);
            for (int i = 0; i < 8; i++)
            {
                Transform t = Art.MeshObject("petal", petal, pm, g.transform, Vector3.zero, false).transform;
                ps.petals.Add(t);
            }
            Sfx.Play("magic", 0.4f, 0.08f);
        }
        void Update()
        {
            t += Time.deltaTime;
            float k = t / Dur;
            // The storm also ends early if the owner is destroyed.
            if (k >= 1f || !owner) { Destroy(gameObject); return; }
            // The radius runs 0.4 at k=0, 4.0 at k=0.5 and back to 0.4 at k=1.
            float radius = Mathf.Sin(k * Mathf.PI) * 3.6f + 0.4f;
            // 540 degrees over the flight, so the ring makes one and a half turns.
            float spin = k * 540f;
            // The switch to the second hit set happens at peak radius, when the petals turn
            // inward.
            bool back = k > 0.5f;
            for (int i = 0; i < petals.Count; i++)
            {
                // Petals are spaced 45 degrees apart.
                float a = (i * 45f + spin) * Mathf.Deg2Rad;
                // Height bobs between 0.85 and 1.15.
                Vector3 pos = transform.position + new Vector3(Mathf.Cos(a) * radius, 1f + Mathf.Sin(a * 2f + t * 6f) * 0.15f, Mathf.Sin(a) * radius);
                petals[i].position = pos;
                petals[i].rotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a))) * Quaternion.Euler(90f, 0, 0);
                // Odd and even petals glow on alternate frames, which halves the glow spawns.
                if (Time.frameCount % 2 == i % 2) Fx.Glow(pos, c, 1, 0.03f, 0.3f, 0.08f, 0.3f);
                var hitSet = back ? backHit : outHit;
                foreach (Unit en in Combat.InRange(pos, Team.Player, 0.7f))
                    if (en && !en.dead && hitSet.Add(en))
                    {
                        // Knockback points from the storm's centre toward the enemy.
                        owner.HitEnemy(en, coef, en.Pos - transform.position, 0.6f, el,
                            false, 0.01f, 0f, 0f, 0f, 0f, 0.5f, 0f, true);
                        ImpactFlash.Spawn(pos, c, 0.4f, 0.05f, false);
                    }
            }
        }
    }
    // A translucent after-image of the owner's visual, left standing at a point and fading out over its life.
    public class StepEcho : MonoBehaviour
    {
        float life, t;
        Material m;
        Mesh mesh;
        /// <summary>
        /// A static list reused by every Spawn and cleared at the start, which avoids a new
        /// allocation per echo.
        /// </summary>
        static readonly List<CombineInstance> parts = new List<CombineInstance>();

        public static void Spawn(Transform visual, Vector3 at, Quaternion facing, Color c, float life)
        {
            if (!visual) return;
            parts.Clear();
            // Bake every enabled, readable mesh except outlines into one mesh in the visual's local space.
            Matrix4x4 map = visual.worldToLocalMatrix;
            foreach (MeshFilter f in visual.GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                // Meshes that cannot be read on the CPU are skipped because CombineMeshes needs
                // their data; outline objects are skipped by name.
                if (!f.sharedMesh || !r || !r.enabled
                    || !f.sharedMesh.isReadable || f.gameObject.name.EndsWith("outline")) continue;
                // Each submesh is added separately, then merged into one so a single material
                // covers the whole echo.
                for (int s = 0; s < f.sharedMesh.subMeshCount; s++)
                    parts.Add(new CombineInstance { mesh = f.sharedMesh, subMeshIndex = s, transform = map * f.transform.localToWorldMatrix });
            }
            // If nothing could be baked, no echo object is created.
            if (parts.Count == 0) return;
            GameObject g = new GameObject("StepEcho");
            // Only x and z come from at; the height comes from the visual.
            g.transform.position = new Vector3(at.x, visual.position.y, at.z);
            g.transform.rotation = facing;
            g.transform.localScale = visual.lossyScale;
            StepEcho e = g.AddComponent<StepEcho>();
            e.life = life;
            e.mesh = new Mesh { name = "awStepEcho", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 }; // the echo alone can exceed 65535 vertices
            e.mesh.CombineMeshes(parts.ToArray(), true, true);
            // Uses the FxArt shell when FxArt is ready, and the AwakenedFx shell otherwise.
            e.m = FxArt.Ready
                ? FxArt.Shell(c, 0.2f, 1.6f, 1.6f, 0.7f)
                : AwakenedFx.Shell(c, 0.2f);
            Art.MeshObject("echo", e.mesh, e.m, g.transform, Vector3.zero, false);
            Fx.Glow(g.transform.position + Vector3.up, c, 8, 0.4f, 0.8f, 0.12f, 1.2f);
        }
        void Update()
        {
            t += Time.deltaTime;
            // Life is treated as at least 0.05 s, so a life of 0 still shows the echo briefly and
            // avoids dividing by zero.
            float k = t / Mathf.Max(0.05f, life);
            if (k >= 1f) { Destroy(gameObject); return; }
            transform.localScale = transform.localScale;
            // The rim fill fades linearly from 0.2 to 0, for example 0.1 at half life. This
            // applies only to the FxArt material.
            if (m && FxArt.Ready) m.SetFloat("_RimFill", Mathf.Lerp(0.2f, 0f, k));
            // Sparkles appear on every other frame during the last quarter of the life.
            if (k > 0.75f && Time.frameCount % 2 == 0)
                Fx.Glow(transform.position + Vector3.up * Random.Range(0.3f, 1.8f),
                        Art.Hex("8ff3ff"), 1, 0.03f, 0.6f, 0.05f, 0.3f);
        }
        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
            if (m && FxArt.Ready) Destroy(m);
        }
    }
    // Instant: the active — a flash and an expanding ground ring, then enemies around the bearer
    // are slowed for a configurable duration.
    public static class InstantRelic
    {
        /// <summary>
        /// A coroutine, so it must be started with StartCoroutine. Its slowing lasts for dur
        /// seconds of frame time.
        /// </summary>
        public static IEnumerator Use(Player p)
        {
            float dur = LiveConfig.F("aw.instant", 1.5f, 0.5f, 4f);    // one data-layer knob
            float radius = 14f;
            Color ki = Art.Hex("a46bff");
            // flash in the hero's face, then an expanding ring on the ground while everything in it visibly slows
            if (p.rig && p.rig.head) ImpactFlash.Spawn(p.rig.head.position + p.transform.forward * 0.25f + Vector3.up * 0.3f, Color.white, 1.4f, 0.12f, true);
            // The ring is given twice the 14-unit radius.
            RingWave.Spawn(new Vector3(p.Pos.x, 0.05f, p.Pos.z), ki, radius * 2f, 0.4f, 0.35f, 0.5f);
            // HUD quiet and impact frame are shown only for the local player, Player.I.
            if (p == Player.I) { HudAwakenedFx.Quiet(dur); HudAwakenedFx.ImpactFrame(0.05f, Color.white); }
            Sfx.Play("magic", 0.8f, 0.08f); Sfx.Play("ui", 0.4f, 0.08f);
            // The loop stops early if the player is destroyed or dies.
            for (float t = 0; t < dur && p && !p.dead; t += Time.deltaTime)
            {
                foreach (Unit u in Combat.InRange(p.Pos, Team.Player, radius))
                {
                    if (!u || u.dead) continue;
                    // Each frame the slow timer is raised to at least 0.25 s, so the slow lingers
                    // about a quarter second after an enemy leaves the ring or the effect ends.
                    // Max keeps any larger values already set.
                    u.slowT = Mathf.Max(u.slowT, 0.25f); u.slowAmt = Mathf.Max(u.slowAmt, 0.7f);
                    // Each affected unit glows once every 12 frames.
                    if (Time.frameCount % 12 == 0) Fx.Glow(u.Pos + Vector3.up * u.height * 0.6f, ki, 1, 0.04f, 0.3f, 0.06f, 0.3f);
                }
                yield return null;
            }
        }
    }
}
