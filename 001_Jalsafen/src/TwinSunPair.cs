/*
 * Spawns up to three orbiting pairs of glowing spheres around a player that damage nearby enemies
 * for six seconds unless refreshed. Raise is the only entry point: it prunes destroyed pairs from
 * the shared static list, then either refreshes the oldest pair or builds a new one, lazily
 * creating shared meshes and materials through EnsureArt before Sun builds the two children.
 * Update advances the orbit, pulses and fades the pair, and every 0.4 seconds calls Burn at both
 * positions, while LateUpdate only turns and scales the corona and ray quads. A pair destroys
 * itself when its bearer is gone or dead, or when its life runs out.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    // -- TWIN SUNS -- two extra suns orbit the bearer each with its own colour.
    // The gold sun and its pale reflection trail fire and arcane, light the way and
    // scorch what they pass. Stacking is capped at three live pairs.
    public class TwinSunPair : MonoBehaviour
    {
        /// <summary>
        /// Static registry shared by every pair; destroyed entries stay in it until Raise prunes
        /// them, and its count sets each new pair's index.
        /// </summary>
        static readonly List<TwinSunPair> live = new List<TwinSunPair>();
        static readonly Color SunGold = new Color(1.0f, 0.74f, 0.28f);
        static readonly Color SunWhite = new Color(1.0f, 0.95f, 0.78f);
        static readonly Color MoonPale = new Color(0.70f, 0.84f, 1.0f);
        static readonly Color MoonWhite = new Color(0.90f, 0.96f, 1.0f);

        Player hero;
        Transform a, b;
        Transform aGlow, bGlow, aRays, bRays;   // corona billboards, orbital ray sprites
        /// <summary>
        /// life counts down from 6 seconds, angle is the orbit angle in degrees, and tick is the
        /// time until the next damage pulse; tick starts at 0, so the first Update deals damage at
        /// once.
        /// </summary>
        float life = 6f, angle, tick;
        /// <summary>
        /// Position in live at creation; it offsets start angle, radius, height, speed and
        /// animation phase.
        /// </summary>
        int index;

        public static void Raise(Player p)
        {
            // Unity's bool check on a destroyed object is false, so this drops pairs that expired
            // or lost their bearer before the cap is counted.
            live.RemoveAll(x => !x);
            // At the cap no pair is created; the oldest surviving entry, live[0], gets its life
            // reset to 6 seconds instead.
            if (live.Count >= 3) { live[0].life = 6f; return; }
            EnsureArt();
            var go = new GameObject("TwinSuns");
            var ts = go.AddComponent<TwinSunPair>();
            ts.hero = p;
            ts.index = live.Count;
            // For example, the second live pair has index 1 and starts 60 degrees ahead.
            ts.angle = ts.index * 60f;
            ts.a = ts.Sun("sun", true, out ts.aGlow, out ts.aRays);
            ts.b = ts.Sun("reflection", false, out ts.bGlow, out ts.bRays);
            // Place reads hero, a and b, so it must run after both Sun calls.
            ts.Place();
            live.Add(ts);
            ImpactFlash.Spawn(p.Pos + Vector3.up * 1.2f, new Color(1f, 0.9f, 0.6f), 1.2f, 0.1f, false);
            Sfx.Play("magic", 0.3f, 0.2f);
        }

        /// <summary>
        /// Shared by all pairs: gold and pale are the plain materials used when FxArt is not ready,
        /// and the eight below are the layered set used when it is.
        /// </summary>
        static Material gold, pale;
        static Material goldBody, goldCore, goldCorona, goldRays;
        static Material paleBody, paleCore, paleCorona, paleRays;
        static Mesh sunMesh, glowQuad;

        // sets a material's base hue to the sun's colour, fully opaque
        static Material Tinted(Material m, Color c)
        {
            m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, 1f));
            return m;
        }

        /// <summary>
        /// Each mesh is checked on its own, while the materials are gated by goldBody in the FxArt
        /// branch and by gold otherwise, so one branch's set can exist without the other's.
        /// </summary>
        static void EnsureArt()
        {
            if (!sunMesh)
            {
                var mb = new MeshBuilder();
                mb.Blob(Vector3.zero, Vector3.one * 0.26f, 1919, 0.08f, true); // the readable star
                sunMesh = mb.Build("twinSun");
            }
            if (!glowQuad)
            {
                var mb = new MeshBuilder();
                // Unit quad centred on the origin in the XY plane with UVs spanning 0 to 1, shared
                // by the corona and ray billboards.
                mb.QuadUV(new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                          new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                          new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                glowQuad = mb.Build("twinSunGlow");
            }
            if (FxArt.Ready)
            {
                if (goldBody) return;
                // body = baked star, clean gold/pale, dim to a readable round source
                goldBody = FxArt.Shell(SunGold, 0.7f, 1.25f, 1.9f, 0.9f);
                goldCore = FxArt.Shell(SunWhite, 0.95f, 1.0f, 2.1f, 1f);
                goldCorona = Tinted(FxArt.Mat(FxArt.Orb, true, 4f, 0.35f, 1.2f, 0.95f, 0f, 0f, false), SunGold);
                goldRays = Tinted(FxArt.Mat(FxArt.SunRays, true, 4f, 0.55f, 1.35f, 1f, 0f, 0f, false), new Color(1f, 0.82f, 0.4f));
                paleBody = FxArt.Shell(MoonPale, 0.35f, 1.5f, 1.7f, 0.75f);
                paleCore = FxArt.Shell(MoonWhite, 0.85f, 1.0f, 1.8f, 0.9f);
                paleCorona = Tinted(FxArt.Mat(FxArt.Orb, true, 4f, 0.25f, 1.0f, 0.8f, 0f, 0f, false), MoonPale);
                paleRays = Tinted(FxArt.Mat(FxArt.SunRays, true, 4f, 0.4f, 1.15f, 0.85f, 0f, 0f, false), new Color(0.78f, 0.88f, 1f));
                return;
            }
            if (gold) return;
            gold = Art.Mat("white", new Color(1.0f, 0.86f, 0.50f), new Color(2.4f, 1.8f, 0.7f), 0.05f);
            pale = Art.Mat("ice", new Color(0.86f, 0.93f, 1.0f), new Color(1.2f, 1.5f, 2.2f), 0.9f);
        }

        /// <summary>
        /// real selects the gold materials and trail colour, false the pale ones; without FxArt
        /// only a body is built and glow and rays stay null, which LateUpdate detects through
        /// aGlow.
        /// </summary>
        Transform Sun(string name, bool real, out Transform glow, out Transform rays)
        {
            var t = new GameObject(name).transform;
            t.SetParent(transform, false);
            glow = null; rays = null;
            if (!FxArt.Ready)
            {
                Art.MeshObject("body", sunMesh, real ? gold : pale, t, Vector3.zero, false);
                return t;
            }
            Art.MeshObject("body", sunMesh, real ? goldBody : paleBody, t, Vector3.zero, false);
            Art.MeshObject("core", sunMesh, real ? goldCore : paleCore, t, Vector3.zero, false).transform.localScale = Vector3.one * 0.45f;
            var gl = Art.MeshObject("corona", glowQuad, real ? goldCorona : paleCorona, t, Vector3.zero, false);
            var ry = Art.MeshObject("rays", glowQuad, real ? goldRays : paleRays, t, Vector3.zero, false);
            glow = gl.transform; rays = ry.transform;
            if (hero) hero.NeonTrail(t.gameObject, real ? SunGold : MoonPale, real ? 0.30f : 0.22f, real ? 0.24f : 0.18f);
            return t;
        }

        void Place()
        {
            // For example, index 1 gives an orbit radius of 3.1 at 1.35 above the hero.
            float rad = 2.4f + index * 0.7f;
            float r = angle * Mathf.Deg2Rad;
            Vector3 c = hero.Pos + Vector3.up * (1.1f + index * 0.25f);
            Vector3 off = new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r)) * rad;
            a.position = c + off;
            b.position = c - off; // diametrically opposite: sun and reflection
        }

        void LateUpdate()
        {
            // billboard the corona to the camera, spin the rays, breathe the whole thing
            if (!aGlow) return;
            var cam = PixelCamera.I ? PixelCamera.I.cam : null;
            if (!cam) return;
            var face = cam.transform.rotation;
            float t = Time.time;
            // Two summed sines keep breathe between 0.90 and 1.10.
            float breathe = 1f + 0.06f * Mathf.Sin(t * 23f + index * 3f) + 0.04f * Mathf.Sin(t * 37f);
            aGlow.rotation = face; bGlow.rotation = face;
            aGlow.localScale = Vector3.one * 1.15f * breathe;
            bGlow.localScale = Vector3.one * 0.95f * (1f + 0.05f * Mathf.Sin(t * 17f + 1.3f));
            aRays.rotation = face * Quaternion.Euler(0f, 0f, t * 40f + index * 25f);
            // Negated angle makes the reflection's rays spin opposite to the sun's.
            bRays.rotation = face * Quaternion.Euler(0f, 0f, -t * 40f - index * 25f);
            aRays.localScale = Vector3.one * 2.4f * breathe;
            bRays.localScale = Vector3.one * 1.9f;
        }

        void Update()
        {
            if (!hero || hero.dead) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            life -= dt;
            if (life <= 0f)
            {
                Fx.Glow(a.position, new Color(1f, 0.86f, 0.5f), 6, 0.2f, 0.6f, 0.1f, 0.4f);
                Fx.Glow(b.position, new Color(0.86f, 0.93f, 1f), 6, 0.2f, 0.6f, 0.1f, 0.4f);
                Destroy(gameObject);
                return;
            }
            // Later pairs orbit more slowly: index 0 turns 220 degrees per second, index 2 turns
            // 160.
            angle += dt * (220f - index * 30f);
            Place();
            float pulse = 1f + Mathf.Sin(Time.time * 9f + index) * 0.12f;
            // pulse ranges from 0.88 to 1.12; Clamp01(life * 2) shrinks both suns to zero over the
            // last half second, so life 0.25 gives half size.
            a.localScale = b.localScale = Vector3.one * pulse * Mathf.Clamp01(life * 2f);
            // On roughly half of the frames, a small spark is left at each sun.
            if (Random.value < 0.5f)
            {
                Fx.Glow(a.position, new Color(1f, 0.8f, 0.4f), 1, 0.05f, 0.1f, 0.09f, 0.25f);
                Fx.Glow(b.position, new Color(0.8f, 0.9f, 1f), 1, 0.05f, 0.1f, 0.09f, 0.25f);
            }
            tick -= dt;
            if (tick > 0f) return;
            tick = 0.4f;
            // Each sun deals half the hero's weapon damage per pulse.
            float dmg = hero.WeaponDamage * 0.5f;
            Burn(a.position, dmg, Element.Fire);
            Burn(b.position, dmg, Element.Arcane);
        }

        void Burn(Vector3 at, float dmg, Element el)
        {
            // Height is flattened so the reach test works in the ground plane only.
            at.y = 0f;
            // Iterating a snapshot means any change to Unit.All during Damage leaves this loop
            // intact.
            foreach (var e in Unit.All.ToArray())
            {
                if (!e || e.dead || e.team != Team.Enemy || e.isProp) continue;
                Vector3 d = e.Pos - at; d.y = 0f;
                // Reach is 1.1 plus the target's radius; a target with radius 0.5 is hit within
                // 1.6.
                if (d.magnitude > 1.1f + e.radius) continue;
                var h = new Hit { amount = dmg, source = hero, dir = d, knock = 1f, element = el, sfx = "" };
                // Fire hits also add a burn of 10% of the hit per second for 1.5 seconds.
                if (el == Element.Fire) { h.burnDps = dmg * 0.1f; h.burnDur = 1.5f; }
                e.Damage(h);
            }
        }
    }
}
