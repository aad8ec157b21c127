/*
 * Creates and runs ground zones that damage, slow, burn or heal inside a radius, either timed or
 * permanent. Spawn builds the object and an optional disc visual using either a banded FX material
 * or a fade material. Fire fields also get a point light, limited by a shared count for temporary
 * ones. Each Update fades a temporary field over its last 0.6 s and emits particles, and every 0.5
 * s applies the tick effects. Destruction at end of life releases the light slot and the material.
 * All lists the enabled fields.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    // Persistent elemental patch left behind by skills: burning ground, ice pool, etc.
    // Ticks DoT on whatever's inside. Fire is also a distant light source (shared cap).
    public class GroundField : MonoBehaviour
    {
        public Team team;
        public Unit owner;
        public float radius = 2f;
        /// <summary>
        /// Per-second damage; each 0.5 s tick deals half of it.
        /// </summary>
        public float dps;
        public float life = 4f;
        /// <summary>
        /// Used only for Frost and Water, with a floor of 0.35.
        /// </summary>
        public float slow;
        /// <summary>
        /// Countdown to the next tick; starting at 0 makes the first Update tick at once.
        /// </summary>
        public float tick;
        public bool slick;
        /// <summary>
        /// Heals only Player.I when inside the radius.
        /// </summary>
        public float healPerTick;
        public Element element;
        public bool permanent;

        /// <summary>
        /// Kept current by OnEnable and OnDisable.
        /// </summary>
        public static readonly List<GroundField> All = new List<GroundField>();
        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }
        // Spawn a glowing ground field. visualDisc false = no floor disc.
        public static GroundField Spawn(Vector3 pos, float radius, float dps, float life, Element element, Team team, Unit owner = null, bool permanent = false, bool visualDisc = true)
        {
            var go = new GameObject("Field_" + element);
            // Fixed at 0.03 so the disc sits just above the ground.
            go.transform.position = new Vector3(pos.x, 0.03f, pos.z);
            var f = go.AddComponent<GroundField>();
            f.radius = radius; f.dps = dps; f.life = life; f.element = element; f.team = team; f.owner = owner; f.permanent = permanent;
            var tint = Elements.Color(element);
            if (visualDisc)
            {
                if (!disc)
                {
                    // Built once and shared by all fields; each scales it by its own radius.
                    var db = new MeshBuilder(); db.DiscUV(1f, 20, 0f); disc = db.Build("field");
                }
                f.baseAlpha = element == Element.Fire ? 0.55f : 0.4f;
                // Banded material is used only for temporary fields once FxArt is ready, with
                // higher alpha.
                if (!permanent && FxArt.Ready)
                {
                    // temporary fields use the banded FX shader
                    f.banded = true;
                    f.baseAlpha = element == Element.Fire ? 0.85f : 0.7f;
                    f.mat = FxArt.Mat(FxArt.Field, true, 4f, 0.45f, 1.35f, 1.15f, 0f, 0.85f, false);
                    f.mat.SetColor("_BaseColor", new Color(tint.r, tint.g, tint.b, f.baseAlpha));
                }
                else
                    f.mat = Art.NewFadeMat("softdisc", new Color(tint.r * 1.6f, tint.g * 1.6f, tint.b * 1.6f, f.baseAlpha), true);
                var mf = Art.MeshObject("disc", disc, f.mat, go.transform, Vector3.zero, false);
                mf.transform.localScale = new Vector3(radius, 1, radius);
            }
            // fire fields light the world; lots of fire = lot of lights, so cap (mobile-friendly) but permanent ambience is always lit
            if (element == Element.Fire && (permanent || liveFire < (TouchControls.Active ? 2 : 3)))
            {
                // Marks the field as counted so OnDestroy gives the slot back.
                if (!permanent) { liveFire++; f.lighting = true; }
                var lg = new GameObject("glow"); lg.transform.SetParent(go.transform, false); lg.transform.localPosition = Vector3.up * 1.0f;
                f.glow = lg.AddComponent<Light>(); f.glow.type = LightType.Point; f.glow.color = tint; f.glow.range = radius * 3f;
                f.glow.intensity = 1.8f; f.glow.shadows = LightShadows.None;
            }
            return f;
        }

        private float t;
        private Light glow;
        private Material mat;
        private bool lighting;
        private bool banded;
        private float baseAlpha;
        private static int liveFire;
        private static Mesh disc;

        void Update()
        {
            float dt = Time.deltaTime; t += dt;
            if (!permanent && t >= life) { Destroy(gameObject); return; }
            // Stays 1 until the last 0.6 s, then drops linearly: life 4 at t 3.7 gives 0.5.
            float fade = permanent ? 1f : Mathf.Clamp01((life - t) / 0.6f);
            Vector3 wp = transform.position; bool hub = World.Map == MapId.Amberhold;
            if (element == Element.Fire && (hub || WorldGen.HoneyPools.Count > 0))
            {
                // temp fields only; the position hash spreads the work over 20 frames
                if (!permanent && !Ghosts.Is(owner)
                    && (Time.frameCount + Mathf.Abs((int)(wp.x * 7 + wp.z * 13))) % 20 == 0) WorldGen.Caramelize(wp, radius);
            }
            var player = Player.I;
            // permanent fields far from the player skip particles and flicker
            bool vis = !permanent || !player || (player.Pos - wp).sqrMagnitude <= 45f * 45f;
            // Particle rate: a radius-2 fire field gives 8.8 at full fade, so at 60 fps the chance
            // per frame is 8.8 * 6 / 60 = 0.88.
            float emit = radius * radius * (element == Element.Fire ? 2.2f : 0.8f) * fade;
            if (vis && Random.value < emit * dt * 6f)
            {
                var h = Random.insideUnitCircle * radius;
                var p = wp + new Vector3(h.x, 0.1f, h.y);
                if (element == Element.Fire) Fx.Fire(p, 1, 0.15f, 1.3f, 0.2f);
                else if (element == Element.Frost) Fx.Frost(p, 1, 0.2f);
                else Fx.Magic(p, Elements.Color(element), 1, 0.2f, 0.6f, 0.1f);
            }
            if (glow && vis) glow.intensity = (1.4f + Mathf.PerlinNoise(t * 6f, wp.x) * 0.9f) * fade;
            if (mat && !permanent)
            {
                // Banded alpha drops in quarters, e.g. fade 0.6 gives ceil(2.4) / 4 = 0.75, while
                // _Age rises from 0 to 0.9.
                var c = mat.GetColor("_BaseColor"); c.a = baseAlpha * (banded ? Mathf.Ceil(fade * 4) / 4f : fade);
                mat.SetColor("_BaseColor", c);
                if (banded) mat.SetFloat("_Age", (1f - fade) * 0.9f);
            }
            tick -= dt; if (tick > 0) return; tick = 0.5f;
            if (healPerTick > 0f)
            {
                // Distance is measured against the field radius plus the player's radius.
                var l = Player.I; if (l && !l.dead && (l.Pos - wp).magnitude < radius + l.radius) l.Heal(healPerTick, false);
            }
            if (dps <= 0f) return;
            Combat.Circle(transform.position, radius, team, u =>
            {
                // Unblockable damage-over-time. Fire adds a burn of 30% of dps for 1.5 s, and
                // Frost or Water slows for 0.8 s.
                var h = new Hit { amount = dps * 0.5f, source = owner, unblockable = true, isDot = true, sfx = "", element = element };
                if (element == Element.Fire) { h.burnDps = dps * 0.3f; h.burnDur = 1.5f; }
                if (element == Element.Frost || element == Element.Water) { h.slow = Mathf.Max(slow, 0.35f); h.slowDur = 0.8f; }
                u.Damage(h);
            });
        }
        /// <summary>
        /// Frees the temporary-fire light slot and destroys the per-field material.
        /// </summary>
        void OnDestroy() { if (lighting) liveFire--; if (mat) Destroy(mat); }

        // recolour this field at runtime
        public void Tint(Color c)
        {
            // Keeps the current alpha; non-banded materials are brightened 1.5 times to match the
            // Spawn tint.
            if (mat) { float a = mat.GetColor("_BaseColor").a; float k = banded ? 1f : 1.5f; mat.SetColor("_BaseColor", new Color(c.r * k, c.g * k, c.b * k, a)); }
            if (glow) glow.color = c;
        }
    }
}
