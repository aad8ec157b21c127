/*
 * Visual and combat components spawned by the amber powers. AmberCocoon builds a faceted,
 * flat-shaded shell mesh around the player, then grows it in and spins it while following the
 * player. The shell is removed by Burst, or after its duration plus half a second. RoyalBee is a
 * timed companion: Release spawns it with a crown and wings and keeps at most six alive. Each
 * frame a bee picks a target near its owner, flies toward it with smoothed velocity and stings it
 * on a cooldown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public class AmberCocoon : MonoBehaviour
    {
        /// <summary>
        /// t is seconds since creation. dur only sets the fallback lifetime.
        /// </summary>
        Player hero; float dur, t;
        Transform model;
        public static AmberCocoon Create(Player p, float dur)
        {
            var go = new GameObject("AmberCocoon");
            var shell = go.AddComponent<AmberCocoon>();
            shell.hero = p; shell.dur = dur;
            var mb = new MeshBuilder();
            mb.Sub(3);
            // Fixed light direction used to bake shading into the four submesh materials.
            Vector3 lig = new Vector3(-0.45f, 0.75f, -0.50f).normalized;
            // Lathe profile where x is height and y is ring radius, so the shell starts and ends
            // in a point at heights 0 and 2.9.
            Vector2[] profile = { new Vector2(0f, 0), new Vector2(0.40f, 0.95f), new Vector2(1.40f, 1.05f), new Vector2(2.30f, 0.75f), new Vector2(2.90f, 0) };
            for (int b = 0; b + 1 < profile.Length; b++)
                for (int i = 0; i < 7; i++)
                {
                    // Each ring is rotated half a segment further than the one below it (b * 0.5),
                    // which staggers the seven quads per band into a twisted, faceted look.
                    float a0 = (i + b * 0.5f) / 7f * Mathf.PI * 2f;
                    float a1 = (i + 1 + b * 0.5f) / 7f * Mathf.PI * 2f;
                    float a2 = (i + (b + 1) * 0.5f) / 7f * Mathf.PI * 2f;
                    float a3 = (i + 1 + (b + 1) * 0.5f) / 7f * Mathf.PI * 2f;
                    Vector3 p0 = new Vector3(Mathf.Cos(a0) * profile[b].y, profile[b].x, Mathf.Sin(a0) * profile[b].y);
                    Vector3 p1 = new Vector3(Mathf.Cos(a1) * profile[b].y, profile[b].x, Mathf.Sin(a1) * profile[b].y);
                    Vector3 p2 = new Vector3(Mathf.Cos(a2) * profile[b + 1].y, profile[b + 1].x, Mathf.Sin(a2) * profile[b + 1].y);
                    Vector3 p3 = new Vector3(Mathf.Cos(a3) * profile[b + 1].y, profile[b + 1].x, Mathf.Sin(a3) * profile[b + 1].y);
                    System.Action<Vector3, Vector3, Vector3> tri = (a, bb, c) => {
                        // The face normal is dotted with the light, remapped from -1..1 to 0..1,
                        // then quantised. For example, lit 0.6 falls in the 0.55 to 0.78 band and
                        // goes to submesh 2.
                        float lit = Vector3.Dot(Vector3.Cross(bb - a, c - a).normalized, lig) * .5f + .5f;
                        mb.Sub(lit < .30f ? 0 : lit < .55f ? 1 : lit < .78f ? 2 : 3);
                        mb.Tri(a, bb, c);
                    };
                    // Rings with zero radius collapse to a point, so bands touching a tip emit one
                    // triangle instead of two.
                    if (profile[b].y < 0.001f) tri(p0, p2, p3);
                    else if (profile[b + 1].y < 0.001f) tri(p0, p2, p1);
                    else { tri(p0, p2, p3); tri(p0, p3, p1); }
                }
            // Materials are listed darkest to lightest in submesh order, all semi-transparent
            // amber shades.
            shell.model = Art.MeshObject("amberCocoon", mb.Build("amberCocoon"), new[] {
                Art.UnlitMat("white", new Color(0.62f, .26f, .03f, .5f), true),
                Art.UnlitMat("white", new Color(0.86f, .44f, .06f, .5f), true),
                Art.UnlitMat("white", new Color(1f, .66f, .16f, .45f), true),
                Art.UnlitMat("white", new Color(1f, .86f, .50f, .45f), true) }, go.transform).transform;
            // Starts tiny so that Update can grow it in.
            shell.model.localScale = Vector3.one * 0.05f;
            return shell;
        }
        public void Burst()
        {
            if (model) Fx.Burst(model.position + Vector3.up * 1.4f, new Color(1f, .70f, .20f), 30, 9f, 0.14f, 0.7f, 0.6f);
            // Removes the cocoon at once; without this call it lingers until dur + 0.5 s.
            Destroy(gameObject);
        }
        void Update()
        {
            if (!hero || hero.dead) { Destroy(gameObject); return; }
            t += Time.deltaTime;
            transform.position = hero.Pos;
            // Ease-out cubic over 0.35 s. At t 0.175, gr is 0.5 and grow is 0.875, so the scale is
            // about 0.88 before the 2% pulse.
            float gr = Mathf.Clamp01(t / 0.35f); 
            float grow = 1f - Mathf.Pow(1f - gr, 3f);
            if (model) { model.localScale = Vector3.one * Mathf.Lerp(0.05f, 1f, grow) * (1f + Mathf.Sin(t * 10f) * 0.02f); model.localRotation = Quaternion.Euler(0, t * 20f, 0); }
            if (t > dur + 0.5f) Destroy(gameObject);
        }
    }

    public class RoyalBee : MonoBehaviour
    {
        /// <summary>
        /// Registry used to cap the number of live bees. Destroyed bees compare as null and are
        /// pruned before counting.
        /// </summary>
        static readonly List<RoyalBee> live = new List<RoyalBee>();
        /// <summary>
        /// Created on the first release and shared by all bees.
        /// </summary>
        static Material[] mats; static Material wingMat;
        Player hero; float stingCd;
        float seed, life = 8f;
        Unit prey; Transform wl, wr;
        Vector3 vel;
        public static void Release(Player p, Vector3 at)
        {
            // With six bees alive, the oldest is destroyed to make room, so a seventh release
            // replaces the first.
            live.RemoveAll(b => !b); if (live.Count >= 6) { Destroy(live[0].gameObject); live.RemoveAt(0); }
            if (mats == null)
            {
                mats = new[] { HiveKit.Fur(Art.Hex("f6c453")), Art.Mat("white", Art.Hex("24160c"), null, .05f) };
                wingMat = Art.UnlitMat("white", new Color(1f, .98f, .90f, .55f), true);
            }
            var go = new GameObject("RoyalBee");
            go.transform.position = at + Vector3.up * 1.4f;
            var b = go.AddComponent<RoyalBee>();
            b.hero = p; b.seed = Random.value * 10f;
            var body = Art.MeshObject("bee", SwarmColossusRig.BeeMesh(), mats, go.transform).transform;
            body.localScale = Vector3.one * 2.4f;
            // The crown is parented to the scaled body, so its offset is in the body's unscaled
            // units.
            Art.MeshObject("crown", CrownMesh(), Art.Metal("gold", Art.Hex("f6d070")), body, new Vector3(0, .08f, .10f));
            var m = new MeshBuilder();
            m.Box(new Vector3(.20f, 0, 0), new Vector3(.40f, .01f, .16f));
            var wm = m.Build("royalBeeWing");
            // Both wings share one mesh. The left wing is mirrored by a negative x scale, so the
            // box, which is offset to +x, extends the other way.
            b.wl = Art.MeshObject("wl", wm, wingMat, go.transform, new Vector3(0, .20f, 0)).transform; b.wl.localScale = new Vector3(-1, 1, 1);
            b.wr = Art.MeshObject("wr", wm, wingMat, go.transform, new Vector3(0, .20f, 0)).transform;
            live.Add(b);
            Fx.Glow(at + Vector3.up * 1.4f, new Color(1f, .85f, .40f), 6, 0.3f, 0.6f, 0.1f, 0.5f);
            Sfx.Play("magic", 0.2f, 0.25f);
        }
        static Mesh crown;
        static Mesh CrownMesh()
        {
            // Built once and cached for all bees.
            if (crown) return crown;
            var m = new MeshBuilder();
            m.Prism(Vector3.zero, .05f, .05f, .02f, 6);
            for (int i = 0; i < 6; i++)
            {
                float a = i * 60f * Mathf.Deg2Rad;
                // Six small spikes on a 0.045 radius ring around the hexagonal base.
                m.Prism(new Vector3(Mathf.Cos(a) * .045f, .02f, Mathf.Sin(a) * .045f), .012f, 0f, .04f, 4);
            }
            crown = m.Build("beeCrown"); return crown;
        }
        void Update()
        {
            if (!hero || hero.dead) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            life -= dt; stingCd -= dt;
            if (life <= 0f)
            {
                Fx.Glow(transform.position, new Color(1f, .85f, .40f), 4, 0.2f, 0.6f, 0.08f, 0.4f);
                Destroy(gameObject); return;
            }
            // Retargets when the prey is gone, is dead, or is more than 14 units (196 squared)
            // from the owner. The search covers 12 units around the owner.
            if (!prey || prey.dead || (prey.Pos - hero.Pos).sqrMagnitude > 196f) prey = Combat.Nearest(hero.Pos, Team.Player, 12f);
            Vector3 tp;
            if (prey)
            {
                // Circles the prey at 60% of its height, just outside its radius. The seed keeps
                // separate bees out of phase.
                tp = prey.Pos + Vector3.up * (prey.height * 0.6f)
                   + new Vector3(Mathf.Sin(Time.time * 6f + seed), 0.3f, Mathf.Cos(Time.time * 5f + seed)) * (prey.radius + 0.6f);
            }
            else
            {
                // With no prey, the bee orbits the owner at radius 1.8, bobbing around height 1.8.
                float ang = Time.time * 1.8f + seed;
                tp = hero.Pos + new Vector3(Mathf.Cos(ang) * 1.8f, 1.8f + Mathf.Sin(Time.time * 3f + seed) * 0.3f, Mathf.Sin(ang) * 1.8f);
            }
            // Desired velocity is six times the offset to the target. Blending by 1 - exp(-8 dt)
            // makes the smoothing independent of frame rate.
            vel = Vector3.Lerp(vel, (tp - transform.position) * 6f, 1f - Mathf.Exp(-dt * 8f));
            transform.position += vel * dt;
            // Faces horizontal travel only. The tiny up component avoids a zero look vector when
            // the motion is purely vertical.
            if (vel.sqrMagnitude > .1f) transform.rotation = Quaternion.LookRotation(new Vector3(vel.x, 0, vel.z).normalized + Vector3.up * .001f);
            float fl = Mathf.Sin(Time.time * 70f) * 40f;
            if (wl) wl.localRotation = Quaternion.Euler(0, 0, -fl);
            if (wr) wr.localRotation = Quaternion.Euler(0, 0, fl);
            // Sting range is the prey's radius plus 1.2 from the aim point, compared as squared
            // distances.
            if (prey && stingCd <= 0f && (prey.Pos + Vector3.up * prey.height * 0.6f - transform.position).sqrMagnitude < (prey.radius + 1.2f) * (prey.radius + 1.2f))
            {
                stingCd = 0.7f;
                prey.Damage(new Hit { amount = hero.WeaponDamage * 0.6f, source = hero, dir = prey.Pos - transform.position, element = Element.Poison, knock = 0.5f, sfx = "" });
                Fx.Burst(transform.position, new Color(1f, .85f, .40f), 4, 3f, 0.07f, 0.25f, 0.6f);
            }
        }
    }
}
