/*
 * Short-lived visual effects for combat skills, each a MonoBehaviour that builds its own meshes,
 * materials and lights, then animates itself and destroys itself from Update. Meshes that never
 * change (the funnel, the pillar planes and the spike) are built once into static fields and
 * shared by every instance. Materials that are tinted each frame are made per instance and
 * destroyed with it. Several effects snap their scale or brightness to quarters or sixths instead
 * of easing smoothly. When FxArt.Ready is set, the cyclone and the pillar use FxArt materials and
 * fade through the alpha of _BaseColor; otherwise they use fade materials and darken the RGB
 * instead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // ---- Cyclone Orb: spinning wind funnel; grand adds lightning arcs ----
    public class CycloneFx : MonoBehaviour
    {
        /// <summary>
        /// Adds itself to the parent object and parents both funnel meshes to it, so Release later
        /// detaches the whole group. grand scales both funnels: grand 1 gives 1.45, and the inner
        /// funnel is narrowed to 0.6 and stretched to 1.1 of that.
        /// </summary>
        public static CycloneFx Build(Transform parent, float grand)
        {
            var cx = parent.gameObject.AddComponent<CycloneFx>();
            cx.grand = grand;
            // The two FxArt materials are created separately even though their settings match,
            // because Update tints each one differently.
            if (FxArt.Ready) { cx.banded = true; cx.mo = FxArt.Mat(FxArt.Wind, true, 3f, 0.7f, 1.6f, 1.1f, 0f, 0f); cx.mi = FxArt.Mat(FxArt.Wind, true, 3f, 0.7f, 1.6f, 1.1f, 0f, 0f); }
            else { cx.mo = Art.NewFadeMat("white", new Color(0.55f, 0.8f, 1f, 1f), true); cx.mi = Art.NewFadeMat("white", new Color(0.75f, 0.55f, 1f, 1f), true); }
            cx.outer = Art.MeshObject("funnel", Funnel(), cx.mo, parent).transform;
            cx.inner = Art.MeshObject("funnelIn", Funnel(), cx.mi, parent).transform;
            float sc = 1f + grand * 0.45f;
            cx.outer.localScale = Vector3.one * sc; cx.inner.localScale = new Vector3(0.6f, 1.1f, 0.6f) * sc;
            return cx;
        }
        /// <summary>
        /// Shared by every cyclone; it is built on the first Build call and never rebuilt.
        /// </summary>
        static Mesh funnel;
        // Funnel frustum: coarse band of quads rotating
        static Mesh Funnel()
        {
            if (funnel) return funnel;
            var b = new MeshBuilder();
            int bands = 4;
            // Four bands, each 0.8 high, with the radius growing by 0.32 per band from 0.25 to
            // 1.53 at the top, so the funnel widens upward over 3.2 units.
            for (int k = 0; k < bands; k++)
            {
                float h1 = k * 0.8f, h2 = (k + 1) * 0.8f;
                float r1 = 0.25f + k * 0.32f, r2 = 0.25f + (k + 1) * 0.32f;
                for (int s = 0; s < 10; s++)
                {
                    // Skips one slot in three, offset per band, to leave gaps: the bands keep 7,
                    // 7, 6 and 7 of their 10 slots, 27 in all.
                    if ((s + k) % 3 == 2) continue;
                    // Each panel covers three quarters of its 36 degree slot; the 0.4 rad offset
                    // per band and the 0.5 rad shift of the top edge twist the funnel.
                    float a1 = s * Mathf.PI * 2f / 10f + k * 0.4f, a2 = (s + 0.75f) * Mathf.PI * 2f / 10f + k * 0.4f;
                    Vector3 p1 = new Vector3(Mathf.Cos(a1) * r1, h1, Mathf.Sin(a1) * r1), p2 = new Vector3(Mathf.Cos(a2) * r1, h1, Mathf.Sin(a2) * r1);
                    Vector3 p3 = new Vector3(Mathf.Cos(a1 + 0.5f) * r2, h2, Mathf.Sin(a1 + 0.5f) * r2), p4 = new Vector3(Mathf.Cos(a2 + 0.5f) * r2, h2, Mathf.Sin(a2 + 0.5f) * r2);
                    var u00 = new Vector2(0, 0); var u10 = new Vector2(1, 0); var u01 = new Vector2(0, 1); var u11 = new Vector2(1, 1);
                    b.QuadUV(p1, p3, p4, p2, u00, u01, u11, u10);
                    // The same corners in reverse winding, so each panel shows from both sides.
                    b.QuadUV(p2, p4, p3, p1, u10, u11, u01, u00);
                }
            }
            funnel = b.Build("cyclone");
            return funnel;
        }
        Transform outer, inner;
        float t;
        float grand;
        Material mo, mi;
        /// <summary>
        /// Below zero means still attached; Release sets it to 0 and Update counts it up from
        /// there.
        /// </summary>
        float release = -1f;
        bool banded;
        public void Release()
        {
            // Detach, then swell and fade out
            release = 0f;
            // Keeps the world pose, so the funnel stays where it was instead of following its old
            // parent.
            transform.SetParent(null, true);
        }
        void Update()
        {
            t += Time.deltaTime;
            // The funnels counter-rotate, the outer one at 720 degrees a second and the inner one
            // at 900 the other way.
            if (outer) outer.localRotation = Quaternion.Euler(0, -t * 720f, 0);
            if (inner) inner.localRotation = Quaternion.Euler(0, t * 900f, 0);
            Vector3 p = transform.position;
            // Every other frame one mote spirals up. Its height loops from 0 to 3 each second and
            // its radius widens with height like the funnel, reaching 1.35 at height 3.
            if (Time.frameCount % 2 == 0)
            {
                float a = t * 14f;
                float hh = Mathf.Repeat(t * 3f, 3f);
                Fx.Magic(p + new Vector3(Mathf.Cos(a) * (0.3f + hh * 0.35f), hh, Mathf.Sin(a) * (0.3f + hh * 0.35f)), Color.white, 1, 0.05f, 1.2f, 0.1f);
                // Only grand above 0.5 adds lightning, with a 30% chance per emitting frame of an
                // arc between two points 1 to 3 above the centre.
                if (grand > 0.5f && Random.value < 0.3f) ArcBolt.Spawn(p + Vector3.up * (1f + Random.value * 2f), p + Vector3.up * (1f + Random.value * 2f) + Random.insideUnitSphere * 1.2f, TaoistKit.StormC, 0.04f, 0.08f);
            }
            float alpha = 1f;
            if (release >= 0f)
            {
                release += Time.deltaTime;
                // Over 0.4 seconds alpha falls from 1 to 0 while the whole effect swells to about
                // 1.4 times its size.
                alpha = Mathf.Clamp01(1f - release / 0.4f);
                transform.localScale = Vector3.one * (1f + release);
                if (release > 0.4f) { Destroy(gameObject); return; }
            }
            // Twin-tone wind flicker
            float fade = 0.65f * (0.85f + 0.15f * Mathf.Sin(t * 20f)) * alpha;
            if (banded)
            {
                // Quantizes to quarters. At full alpha fade/0.65 stays between 0.7 and 1, so the
                // flicker only snaps between 0.75 and 1; during release it steps down through 0.5
                // and 0.25.
                float ba = Mathf.Ceil(Mathf.Clamp01(fade / 0.65f) * 4f) / 4f;
                if (mo) mo.SetColor("_BaseColor", new Color(0.55f, 0.8f, 1f, ba));
                if (mi) mi.SetColor("_BaseColor", new Color(0.75f, 0.55f, 1f, ba * 0.9f));
            }
            else
            {
                // Without FxArt the fade materials dim by darkening the colour, and alpha stays at
                // 1.
                if (mo) mo.SetColor("_BaseColor", new Color(0.55f * fade, 0.8f * fade, 1f * fade, 1));
                if (mi) mi.SetColor("_BaseColor", new Color(0.75f * fade, 0.55f * fade, 1f * fade, 1));
            }
        }
        /// <summary>
        /// Only the two materials are destroyed here; the funnel mesh is static and shared.
        /// </summary>
        void OnDestroy() { if (mo) Destroy(mo); if (mi) Destroy(mi); }
    }

    // ---- Sun Pillar: three crossed beams + yellow-white core, 0.55s decay ----
    public class SunPillar : MonoBehaviour
    {
        Material outer, core;
        float t;
        float size;
        float r;
        static Mesh planes;
        bool banded;
        /// <summary>
        /// Must be called right after AddComponent, since Update uses the materials it creates. The
        /// shared mesh is three double-sided quads, each 2 wide and 30 high, set 60 degrees apart
        /// and scaled on x and z only: the outer beams to 0.75 of radius times size, the core to
        /// 0.25.
        /// </summary>
        public void Init(float radius, float sz)
        {
            r = radius; size = sz;
            if (!planes)
            {
                var b = new MeshBuilder();
                for (int i = 0; i < 3; i++)
                {
                    var q = Quaternion.Euler(0, i * 60f, 0);
                    Vector3 a = q * new Vector3(-1, 0, 0), c = q * new Vector3(1, 0, 0);
                    b.QuadUV(a, a + Vector3.up * 30f, c + Vector3.up * 30f, c, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                    b.QuadUV(c, c + Vector3.up * 30f, a + Vector3.up * 30f, a, new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0));
                }
                planes = b.Build("sunPlanes");
            }
            if (FxArt.Ready)
            {
                banded = true;
                outer = FxArt.Mat(FxArt.Shaft, true, 4f, 0.6f, 1.7f, 1.15f, 0f, 0.8f);
                core = FxArt.Mat(FxArt.Shaft, true, 3f, 0.9f, 2.1f, 1.2f, 0f, 0.6f);
                // Starts the banded materials at full strength and zero age.
                Shade(1f);
            }
            else
            {
                outer = Art.NewFadeMat("white", new Color(2.4f, 1.7f, 0.6f, 1), true);
                core = Art.NewFadeMat("white", new Color(3f, 2.8f, 2.2f, 1), true);
            }
            Art.MeshObject("pillar", planes, outer, transform).transform.localScale = new Vector3(r * 0.75f * size, 1f, r * 0.75f * size);
            Art.MeshObject("core", planes, core, transform).transform.localScale = new Vector3(r * 0.25f * size, 1f, r * 0.25f * size);
            var lt = gameObject.AddComponent<Light>();
            lt.type = LightType.Point; lt.color = Art.Hex("ffe08a"); lt.range = 10f * size; lt.intensity = 6f;
            transform.position += Vector3.up * 0.02f;
        }
        void Update()
        {
            t += Time.deltaTime;
            const float Life = 0.55f;
            // s runs from 1 to 0 over the 0.55 second life, and bs snaps it to quarters: at t 0.2,
            // s is 0.64 and bs is 0.75.
            float s = 1f - t / Life;
            if (s <= 0f) { Destroy(gameObject); return; }
            // Shrink and fade in steps while slowly turning
            float bs = Mathf.Ceil(s * 4f) / 4f;
            // Width shrinks to 0.55 at the last step while the height stays the same, and the
            // pillar turns 90 degrees a second.
            transform.localScale = new Vector3(0.4f + 0.6f * bs, 1, 0.4f + 0.6f * bs);
            transform.rotation = Quaternion.Euler(0, t * 90f, 0);
            if (banded) Shade(bs);
            else { outer.SetColor("_BaseColor", new Color(2.4f * bs, 1.7f * bs, 0.6f * bs, 1)); core.SetColor("_BaseColor", new Color(3f * bs, 2.8f * bs, 2.2f * bs, 1)); }
            var lt = GetComponent<Light>();
            // The light follows the same steps, from intensity 6 down to 1.5.
            if (lt) lt.intensity = 6f * bs;
            if (Random.value < 0.6f) Fx.Fire(transform.position + Random.insideUnitSphere * r * 0.4f, 2, 0.2f, 4f, 0.24f);
        }
        // Shader age rises as the pillar fades
        void Shade(float s)
        {
            outer.SetColor("_BaseColor", new Color(1f, 0.71f, 0.25f, s));
            outer.SetFloat("_Age", 1f - s);
            core.SetColor("_BaseColor", new Color(1f, 0.93f, 0.74f, s));
            core.SetFloat("_Age", (1f - s) * 0.8f);
        }
        void OnDestroy() { if (outer) Destroy(outer); if (core) Destroy(core); }
    }

    // ---- Ember Stone: fire sprite orbiting its owner, shooting homing bolts at nearby foes ----
    public class EmberWarden : MonoBehaviour
    {
        Player owner;
        TaoistKit kit;
        float angle, life, shotT, power, grand, born;
        static readonly Color C = Art.Hex("ff7a2a");
        readonly List<Transform> cinders = new List<Transform>();
        static Material wardenCore, wardenHalo;
        /// <summary>
        /// Builds a free-standing object rather than a child of the owner; Update places it on its
        /// orbit each frame. The first shot is staggered by the starting angle, so angle pi waits
        /// about 0.71 seconds and wardens at different angles do not fire together.
        /// </summary>
        public static EmberWarden Spawn(Player owner, float angle, float power, float life, float grand, TaoistKit kit)
        {
            var go = new GameObject("EmberWarden");
            var w = go.AddComponent<EmberWarden>();
            w.owner = owner; w.kit = kit; w.angle = angle; w.power = power; w.life = life; w.grand = grand;
            w.shotT = 0.4f + angle * 0.1f;
            float sc = 1f + grand * 0.4f;
            var core = new MeshBuilder();
            core.Blob(Vector3.zero, new Vector3(0.26f, 0.36f, 0.26f) * sc, 5, 0.15f);
            // The FxArt shell materials are made once and shared by all wardens; without FxArt,
            // each warden gets its own fallback material.
            if (FxArt.Ready && !wardenCore) { wardenCore = FxArt.Shell(Art.Hex("ffd24a"), 0.7f, 1.2f, 1.9f, 0.85f); wardenHalo = FxArt.Shell(new Color(1f, 0.38f, 0.08f), 0.2f, 1.6f, 1.5f, 0.5f); }
            Art.MeshObject("core", core.Build("warden"), wardenCore ? wardenCore : Art.Mat("white", Art.Hex("ffd24a"), new Color(3f, 1.4f, 0.3f), 0.05f), go.transform);
            var halo = new MeshBuilder();
            halo.Blob(Vector3.zero, new Vector3(0.42f, 0.55f, 0.42f) * sc, 6, 0.1f);
            Art.MeshObject("halo", halo.Build("wardenHalo"), wardenHalo ? wardenHalo : Art.UnlitMat("white", new Color(0.8f, 0.3f, 0.06f, 1), true, true), go.transform);
            // Cinders share one mesh and material; grand adds more
            int n = 2 + Mathf.RoundToInt(grand * 3f);
            var cm = new MeshBuilder();
            cm.Prism(Vector3.zero, 0.07f, 0f, 0.2f, 4);
            var mesh = cm.Build("cinder");
            var mat = FxArt.OrbShell(new Color(1f, 0.45f, 0.12f)) ?? Art.UnlitMat("white", new Color(3.0f, 1.2f, 0.3f, 1));
            for (int i = 0; i < n; i++) w.cinders.Add(Art.MeshObject("cinder", mesh, mat, go.transform).transform);
            var l = go.AddComponent<Light>(); l.type = LightType.Point; l.color = C; l.range = 5f; l.intensity = 1.8f; l.shadows = LightShadows.None;
            go.transform.position = owner.Pos + Vector3.up * 1.6f;
            w.born = Time.time;
            ImpactFlash.Spawn(go.transform.position, C, 1f, 0.12f);
            return w;
        }
        public void Dismiss()
        {
            ImpactFlash.Spawn(transform.position, C, 0.8f, 0.1f);
            Fx.Fire(transform.position, 8, 0.2f, 1.5f, 0.2f);
            Destroy(gameObject);
        }
        void Update()
        {
            // The warden vanishes without the dismissal burst if its owner is gone, is dead, or
            // has switched kit.
            if (!owner || owner.dead || owner.kit != kit) { Destroy(gameObject); return; }
            life -= Time.deltaTime;
            if (life <= 0f) { Dismiss(); return; }
            angle += Time.deltaTime * 2.2f;
            // rise eases the orbit height from 0 to 1.7 over 0.3 seconds after spawn, and a bob of
            // up to 0.2 is added on top.
            float rise = Mathf.Clamp01((Time.time - born) / 0.3f);
            transform.position = owner.Pos + new Vector3(Mathf.Cos(angle) * 1.7f, 1.7f * rise + Mathf.Sin(Time.time * 3f + angle) * 0.2f, Mathf.Sin(angle) * 1.7f);
            // Cinders orbit and tumble around the core
            for (int i = 0; i < cinders.Count; i++)
            {
                // Cinders are spread evenly in phase, so 4 cinders sit a quarter turn apart.
                float a = Time.time * 6f + i * Mathf.PI * 2f / cinders.Count;
                cinders[i].localPosition = new Vector3(Mathf.Cos(a) * 0.45f, Mathf.Sin(a * 1.3f) * 0.15f, Mathf.Sin(a) * 0.45f);
                cinders[i].localRotation = Quaternion.Euler(a * 90f, a * 57f, 0);
            }
            if (Random.value < 0.8f) Fx.Fire(transform.position, 1, 0.1f, 0.8f, 0.16f + grand * 0.06f);
            shotT -= Time.deltaTime;
            if (shotT > 0f) return;
            // The timer resets before the target search, so with no foe in range the next check
            // waits another 0.85 seconds.
            shotT = 0.85f;
            // Fire a homing bolt at the nearest foe within 9m
            var tgt = Combat.Nearest(transform.position, Team.Player, 9f);
            if (!tgt) return;
            // Flattened to the ground plane so the bolt flies level.
            Vector3 dir = tgt.Pos - transform.position; dir.y = 0;
            var b = owner.Bolt(dir, 18f, 11f, C, 0.14f + grand * 0.04f, 0, (u, bb) =>
            {
                // Each hit deals 0.42 of power. Only a landed hit while the owner has the Phoenix
                // Staff gets a 25% chance of an upward fire spray.
                if (owner.HitEnemy(u, 0.42f * power, bb.vel, 1f, Element.Fire, false, 0f, 0f, 0f, 0.25f, 1.2f, 1f, 0f, true) && owner.Has(Power.PhoenixStaff) && Random.value < 0.25f)
                    Fx.FireSpray(u.Pos + Vector3.up, Vector3.up, 6, 5f, 0.6f, 0.18f);
            }, Element.Fire);
            // The bolt starts at ground height, directly under the warden.
            b.transform.position = new Vector3(transform.position.x, 0, transform.position.z);
            b.homing = 200f;
        }
    }

    // ---- Ice Spike: ice spike growing out of the ground ----
    public class IceSpike : MonoBehaviour
    {
        float t;
        float h;
        float life = 1.1f;
        static Mesh mesh;
        /// <summary>
        /// The shared mesh is 1 unit tall, so the y scale set in Update equals the spike height in
        /// world units. Each spike sits at ground level with a random yaw and up to 12 degrees of
        /// tilt, and starts flattened to 0.01.
        /// </summary>
        public static void Spawn(Vector3 at, float height, float life = 1.1f)
        {
            if (!mesh)
            {
                var b = new MeshBuilder();
                b.Prism(Vector3.zero, 0.28f, 0f, 1f, 5);     // thick base
                b.Prism(new Vector3(0.22f, 0f, 0.1f), 0.16f, 0f, 0.6f, 4); // side spur
                mesh = b.Build("iceSpike");
            }
            var go = new GameObject("IceSpike");
            go.transform.position = new Vector3(at.x, 0f, at.z);
            go.transform.rotation = Quaternion.Euler(Random.Range(-12f, 12f), Random.value * 360f, Random.Range(-12f, 12f));
            var s = go.AddComponent<IceSpike>();
            s.h = height; s.life = life;
            var obj = Art.MeshObject("spike", mesh, Art.Mat("ice", Art.Hex("bfe6ff"), new Color(0.1f, 0.32f, 0.6f), 0.7f), go.transform);
            Art.AddOutline(obj, 0.04f);
            go.transform.localScale = new Vector3(1, 0.01f, 1);
        }
        void Update()
        {
            t += Time.deltaTime;
            // The spike grows over 0.08 seconds, holds until life, then shrinks over 0.3 seconds,
            // never going below 0.01.
            float s = t < 0.08f ? t / 0.08f : t > life ? Mathf.Max(0.01f, 1f - (t - life) / 0.3f) : 1f;
            // Cut in steps so it visibly grows and recedes instead of floating in
            transform.localScale = new Vector3(1, Mathf.Floor(s * 6f) / 6f * h + 0.01f, 1);
            // Destroyed 0.05 seconds after the shrink bottoms out.
            if (t > life + 0.35f) Destroy(gameObject);
        }
    }

    // ---- Orb mote: tiny glowing point arcing from a spot to its target ----
    public class OrbMote : MonoBehaviour
    {
        Vector3 from;
        Transform to;
        float t, dur;
        Color c;
        /// <summary>
        /// The mote mesh and material are built on each spawn; the trail is added only when a local
        /// Player instance exists.
        /// </summary>
        public static void Spawn(Vector3 from, Transform to, Color c, float dur)
        {
            var go = new GameObject("OrbMote");
            var m = go.AddComponent<OrbMote>();
            m.from = from; m.to = to; m.dur = dur; m.c = c;
            go.transform.position = from;
            var b = new MeshBuilder();
            b.Blob(Vector3.zero, Vector3.one * 0.14f, 5, 0.05f);
            Art.MeshObject("mote", b.Build("orbMote"), Art.Mat("white", Color.white, new Color(c.r * 3, c.g * 3, c.b * 3), 0.05f), go.transform);
            if (Player.I) Player.I.NeonTrail(go, c, 0.25f, 0.1f);
        }
        void Update()
        {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / dur);
            // Slight arc over its flight
            Vector3 target = to ? to.position : from;
            Vector3 mid = (from + target) * 0.5f + Vector3.up * 0.6f;
            // The nested lerps form a quadratic Bezier curve whose control point is 0.6 above the
            // midpoint.
            Vector3 a = Vector3.Lerp(from, mid, p), b = Vector3.Lerp(mid, target, p);
            transform.position = Vector3.Lerp(a, b, p);
            // On arrival, after dur seconds, a flash goes off at the target.
            if (p >= 1f) { ImpactFlash.Spawn(target, c, 0.7f, 0.08f); Destroy(gameObject); }
        }
    }
}
