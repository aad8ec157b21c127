/*
 * Keeps a fixed set of world-space particle systems, built once by Init, and feeds them single
 * particles on demand; nothing here runs per frame. Init picks one of two looks from FxArt.Ready:
 * textured sprite materials with extra weather and rain layers, or additive and soft cube meshes.
 * Make builds each layer with emission off, so particles appear only through Emit or the direct
 * emits in Weather. The public effect methods shape positions, velocities, colors, sizes and
 * lifetimes, and some hand part of the work to VisualFx, ImpactFlash, RingWave or Debris. Particle
 * emits made before Init are dropped, since Emit skips unset systems.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    // Procedural particle FX, all from code. One-shots and dozens of live effects stay cheap.
    public static class Fx
    {
        /// <summary>
        /// One shared system per layer, created in Init. weather and rain are only built in sprite
        /// mode and stay null otherwise; Weather routes to dust in that case so neither is touched.
        /// </summary>
        static ParticleSystem sparks, glow, dust, fire, magic, smoke, weather, rain;
        /// <summary>
        /// Mesh for cube-mode particles; also serves as the already-initialized flag tested at the
        /// top of Init.
        /// </summary>
        static Mesh cube;
        static bool sprites;   // soft painted sprites instead of additive cube points

        /// <summary>
        /// Builds one persistent layer. It reads cube and sprites, so Init must set both before the
        /// first call. A null overLife leaves color constant over life, a null size gives a linear
        /// shrink from full size to nothing, drag 0 leaves drag unset, and stretch only matters in
        /// sprite mode.
        /// </summary>
        static ParticleSystem Make(string name, float gravity, Material mat, Gradient overLife = null, int max = 4000, AnimationCurve size = null, float drag = 0f, bool stretch = false)
        {
            var go = new GameObject(name);
            // Layers outlive scene loads, so the one-time guard in Init stays valid across scenes.
            Object.DontDestroyOnLoad(go);
            var ps = go.AddComponent<ParticleSystem>();
            // Start from a stopped, empty system before any module is changed.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            // World space keeps emitted particles where they were spawned, wherever this object
            // sits.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Negative values make a layer drift upward, as with fire, dust and smoke.
            main.gravityModifier = gravity;
            main.startSpeed = 0f;
            main.startLifetime = 1f;
            main.startRotation3D = !sprites;       // cube points tumble; sprites carry a per-emit 2D roll
            var emission = ps.emission;
            // With emission and shape off, particles come only from explicit Emit calls that
            // supply each particle's position and velocity.
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var vel = ps.sizeOverLifetime;
            vel.enabled = true;
            // A multiplier of 1 times this curve scales each particle's start size by its
            // normalized age.
            vel.size = new ParticleSystem.MinMaxCurve(1f, size ?? AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            // Speeds above the limit of 40 are damped back toward it, which caps very fast emits.
            lim.dampen = 0.08f;
            lim.limit = 40f;
            if (drag > 0f)   // over-life drag so particles decelerate instead of all punching outward
            { lim.drag = drag; lim.multiplyDragByParticleSize = false; lim.multiplyDragByParticleVelocity = false; }
            if (overLife != null)
            {
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(overLife);
            }
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (sprites)
            {
                r.renderMode = stretch ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
                r.alignment = ParticleSystemRenderSpace.View;
                if (stretch) { r.velocityScale = 0.045f; r.lengthScale = 1.6f; r.cameraVelocityScale = 0f; }
                // Position, color, UV and age percent are the per-vertex data handed to the sprite
                // material's shader.
                r.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
                    { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV, ParticleSystemVertexStream.AgePercent });
                // Keeps far sprites from shrinking below a small fraction of the screen.
                r.minParticleSize = 0.0025f;
            }
            else
            { r.renderMode = ParticleSystemRenderMode.Mesh; r.mesh = cube; }
            // Assigned by reference, so layers built from one material (dust and smoke) all use
            // that single material.
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();   // always simulating: no Update branches, just decaying/recycled particles
            return ps;
        }

        /// <summary>
        /// Builds a curve from flat time,value pairs; integer halving drops an odd trailing value.
        /// Example: Curve(0, 1, 1, 0.15) gives two keys, full size at birth easing to 0.15 at
        /// death. Every key's tangents are smoothed with weight 0.
        /// </summary>
        static AnimationCurve Curve(params float[] tv)   // time,value pairs, eased
        {
            var keys = new Keyframe[tv.Length / 2];
            for (int i = 0; i < keys.Length; i++) keys[i] = new Keyframe(tv[i * 2], tv[i * 2 + 1]);
            var c = new AnimationCurve(keys);
            for (int i = 0; i < keys.Length; i++) c.SmoothTangents(i, 0f);
            return c;
        }

        /// <summary>
        /// times must be at least as long as cols, and aTimes at least as long as alphas, since
        /// each is indexed by the other's position.
        /// </summary>
        static Gradient Grad(Color[] cols, float[] times, float[] alphas, float[] aTimes)
        {
            var g = new Gradient();
            var ck = new GradientColorKey[cols.Length];
            for (int i = 0; i < cols.Length; i++) ck[i] = new GradientColorKey(cols[i], times[i]);
            var ak = new GradientAlphaKey[alphas.Length];
            for (int i = 0; i < alphas.Length; i++) ak[i] = new GradientAlphaKey(alphas[i], aTimes[i]);
            g.SetKeys(ck, ak);
            // Blend mode interpolates between keys, so colors and alpha fade smoothly from one
            // key time to the next.
            g.mode = GradientMode.Blend;
            return g;
        }

        public static void Init()
        {
            // cube is set on the first call, so later calls return at once and no layer is built
            // twice.
            if (cube) return;
            var mb = new MeshBuilder();           // unit cube used as tumbling point-like particles
            mb.Box(Vector3.zero, Vector3.one);
            cube = mb.Build("fxcube");
            // Chosen once; every later emit branches on this flag.
            sprites = FxArt.Ready;
            // Sprite mode builds its own materials and layers, weather and rain included, and
            // skips everything below.
            if (sprites) { InitSprites(); return; }
            var add = new Material(Art.ParticleUnlit);
            // Channel values above 1 push the additive glow brighter than plain white.
            add.SetColor("_BaseColor", new Color(2.4f, 2.4f, 2.4f, 1f));
            add.SetTexture("_BaseMap", Art.Tex("white"));
            Art.MakeTransparent(add, additive: true);
            // Set after MakeTransparent so this source blend is the one left on the material.
            add.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);

            // Alpha holds full for the first half of life, drops to 0.6 by 0.78 and ends at 0.25.
            // Color stays white so each particle's start color shows through.
            var hot = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f }, new[] { 1f, 0.6f, 0.25f }, new[] { 0.5f, 0.78f, 1f });
            // Sparks and glow share this material and fade; they differ only in gravity, so sparks
            // fall and glow floats.
            sparks = Make("FX_Sparks", 1.6f, add, hot);
            glow = Make("FX_Glow", 0f, add, hot);
            var soft = new Material(Art.ParticleUnlit);
            soft.SetColor("_BaseColor", Color.white);
            soft.SetTexture("_BaseMap", Art.Tex("white"));
            Art.MakeTransparent(soft, additive: false);
            // No gradient here, so dust and smoke keep their start color and alpha for their whole
            // life while the default curve shrinks them.
            dust = Make("FX_Dust", -0.05f, soft);
            smoke = Make("FX_Smoke", -0.08f, soft);
            var flame = new Material(Art.ParticleUnlit);
            flame.SetColor("_BaseColor", new Color(2.6f, 2.6f, 2.6f, 1f));
            flame.SetTexture("_BaseMap", Art.Tex("white"));
            Art.MakeTransparent(flame, additive: true);
            // Fire gets a larger 6000-particle pool and a color ramp over life. The ramp
            // multiplies the start color, which Fire and FireSpray pass as white, so the ramp
            // alone sets the hue.
            fire = Make("FX_Fire", -0.35f, flame, Grad(
                new[] { Art.Hex("fff6c8"), Art.Hex("ffd24a"), Art.Hex("ff8a1e"), Art.Hex("e0361a"), Art.Hex("5a1a14") },
                new[] { 0f, 0.15f, 0.4f, 0.65f, 0.85f }, new[] { 1f, 1f, 0f }, new[] { 0f, 0.7f, 1f }), 6000);
            var art = new Material(Art.ParticleUnlit);
            art.SetColor("_BaseColor", new Color(2.2f, 2.2f, 2.2f, 1f));
            art.SetTexture("_BaseMap", Art.Tex("white"));
            Art.MakeTransparent(art, additive: true);
            magic = Make("FX_Magic", 0f, art, Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f }, new[] { 1f, 1f, 0f }, new[] { 0f, 0.6f, 1f }));
        }

        static void InitSprites()
        {
            // Same alpha fade as cube mode, so sparks and glow dim the same way in both looks.
            var hot = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f }, new[] { 1f, 0.6f, 0.25f }, new[] { 0.5f, 0.78f, 1f });
            // Sparks: bright streaks that launch fast, drag to a nice stretched length, glint and fade.
            sparks = Make("FX_Sparks", 1.6f, FxArt.Mat(FxArt.Orb, true, 3f, 0.85f, 1.8f, 1.1f, 0.5f, 0.5f, true), hot,
                size: Curve(0f, 1f, 0.6f, 0.95f, 1f, 0.15f), drag: 2.2f, stretch: true);
            // Glow: softer, gentle drag, billboarded pools of radiance (embers, motes, aura).
            glow = Make("FX_Glow", 0f, FxArt.Mat(FxArt.Orb, true, 4f, 0.8f, 1.6f, 1f, 0.45f, 0.8f, true), hot,
                size: Curve(0f, 0.35f, 0.12f, 1f, 0.6f, 0.9f, 1f, 0.2f), drag: 1.1f);
            // Softened alpha so overlapping cubes don't read as hard squares.
            var soft = FxArt.Mat(FxArt.Puff, false, 3f, 0.18f, 1f, 1f, 0.3f, 0.85f, true);
            // Dust puffs billow outward, decelerate, swell and thin to a warm beige that fades.
            var dustCol = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f }, new[] { 1f, 0.65f, 0.35f, 0f }, new[] { 0.35f, 0.65f, 0.9f, 1f });
            // Dust and smoke share the soft puff material; only their gradients, size curves and
            // drag differ.
            dust = Make("FX_Dust", -0.05f, soft, dustCol, size: Curve(0f, 0.7f, 1f, 1.3f), drag: 1.2f);
            // Smoke (poison clouds): cool lavender billows with a bright v-shaped fade-in so they stay visible.
            var smokeCol = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f }, new[] { 0.6f, 1f, 0.6f, 0.3f, 0f }, new[] { 0.08f, 0.45f, 0.7f, 0.9f, 1f });
            smoke = Make("FX_Smoke", -0.08f, soft, smokeCol, size: Curve(0f, 0.6f, 1f, 1.5f), drag: 0.6f);
            // Fire: soft flames darting up as cheap fire-breath and torch fire, with a bright launch.
            fire = Make("FX_Fire", -0.35f, FxArt.Mat(FxArt.Flame, true, 4f, 0.55f, 1.5f, 1.05f, 0.35f, 0.75f, true), Grad(
                new[] { Art.Hex("fff6c8"), Art.Hex("ffd24a"), Art.Hex("ff8a1e"), Art.Hex("e0361a"), Art.Hex("5a1a14") },
                new[] { 0.1f, 0.25f, 0.5f, 0.7f, 0.85f }, new[] { 1f, 1f, 0f }, new[] { 0f, 0.7f, 1f }), 6000,
                Curve(0f, 0.75f, 0.2f, 1f, 1f, 0.45f), 0.4f);
            // Magic: soft motes of light that rise, swell and spiral out, airy drag so they hang a moment.
            magic = Make("FX_Magic", 0f, FxArt.Mat(FxArt.Orb, true, 4f, 0.8f, 1.7f, 1.05f, 0.4f, 0.85f, true), Grad(
                new[] { Color.white, Color.white }, new[] { 0f, 1f }, new[] { 1f, 1f, 0f }, new[] { 0f, 0.6f, 1f }),
                size: Curve(0f, 0.4f, 0.12f, 1f, 1f, 0.3f), drag: 0.8f);
            // Weather: wide soft billows that haze over the play space; snow sifts down slowly, rain drops fast.
            var shower = Grad(new[] { Color.white, Color.white }, new[] { 0f, 1f }, new[] { 1f, 0.6f, 0f }, new[] { 0.8f, 0.93f, 1f });
            // A constant size curve keeps weather puffs at full size for their whole life instead
            // of the default shrink.
            weather = Make("FX_Weather", 0f, FxArt.Mat(FxArt.Puff, false, 3f, 0.2f, 1f, 1f, 0f, 0f, true), shower, 2500,
                Curve(0f, 1f, 1f, 1f));
            var shaft = FxArt.Mat(FxArt.Orb, false, 3f, 0.25f, 1f, 1f, 0f, 0f, true);   // crisp small orb, stretched into a droplet shaft
            // Rain is a stretch layer with no drag, so streak length follows fall speed.
            rain = Make("FX_Rain", 0f, shaft, shower, 2500, Curve(0f, 1f, 1f, 1f), 0f, true);
            // Overrides, for this layer only, the stretch values Make set (0.045 and 1.6).
            var rs = rain.GetComponent<ParticleSystemRenderer>();
            rs.velocityScale = 0.06f; rs.lengthScale = 1f;   // droplets streak down to speed-limited thin shafts
        }

        /// <summary>
        /// Sends one particle into a layer. A null or destroyed layer returns quietly, which covers
        /// emits before Init. In sprite mode each layer rescales the given size, and sparks, glow
        /// and magic also scale velocity; any other layer takes the last branch with a random roll.
        /// Example: a spark of size 0.1 at speed 5 leaves at size 0.145 and speed 6.5. Cube
        /// particles instead get a random 3D tumble to match startRotation3D in Make.
        /// </summary>
        static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, Color c, float size, float life)
        {
            if (!ps) return;
            var ep = new ParticleSystem.EmitParams { position = pos, velocity = vel, startColor = c, startSize = size, startLifetime = life };
            if (sprites)
            {
                // each layer scales its sprite on its own: sparks and motes also fly a little faster,
                // and puffs get a random roll so a cloud doesn't read as one repeated shape
                if (ps == sparks) { ep.startSize = size * 1.45f; ep.velocity = vel * 1.3f; }
                else if (ps == glow || ps == magic) { ep.startSize = size * 1.7f; ep.velocity = vel * 1.12f; }
                else if (ps == fire) ep.startSize = size * 1.55f;
                else { ep.startSize = size * 1.35f; ep.rotation = Random.value * 360f; }
            }
            else ep.rotation3D = new Vector3(Random.value * 360f, Random.value * 360f, Random.value * 360f);
            ps.Emit(ep, 1);
        }

        /// <summary>Steam must not fog up your own body: scale puffs down while the hero stands in them.</summary>
        static float HeroClear(Vector3 pos, float radius)
        {
            // Only the horizontal gap counts. Example: the hero 1.5 from the center of a
            // radius-0.5 cloud gives 1.0, under 1.2, so 0.55; at 2.0 away it gives 1.5 and so 1.
            // Cube mode, or no hero, always gives 1.
            var h = Player.I;
            if (!sprites || !h) return 1f;
            Vector2 gap = new Vector2(pos.x - h.Pos.x, pos.z - h.Pos.z);
            return gap.magnitude - radius < 1.2f ? 0.55f : 1f;
        }

        public static void Burst(Vector3 pos, Color c, int count, float speed = 6f, float size = 0.14f, float life = 0.5f, float up = 0.6f)
        {
            for (int i = 0; i < count; i++)
            {
                // Biases the direction upward: y becomes |y|·up + 0.2, so it is at least 0.2 and
                // normalizing never starts from a zero vector. With up 0.6, y lands between 0.2
                // and 0.8 before normalizing.
                Vector3 d = Random.insideUnitSphere; d.y = Mathf.Abs(d.y) * up + 0.2f;
                // Speed, size and life each take their own random factor, so a burst never reads
                // as uniform.
                Emit(sparks, pos, d.normalized * speed * Random.Range(0.4f, 1f), c, size * Random.Range(0.6f, 1.2f), life * Random.Range(0.6f, 1.1f));
            }
        }

        public static void Spray(Vector3 pos, Vector3 dir, Color c, int count, float speed, float spread = 0.5f, float size = 0.12f, float life = 0.4f)
        {
            for (int i = 0; i < count; i++)
            {
                // Spreads around dir by a random offset scaled by spread. With spread 0, every
                // particle flies exactly along dir.
                Vector3 d = (dir.normalized + Random.insideUnitSphere * spread).normalized;
                Emit(sparks, pos, d * speed * Random.Range(0.5f, 1f), c, size * Random.Range(0.6f, 1.2f), life * Random.Range(0.6f, 1.1f));
            }
        }

        public static void Glow(Vector3 pos, Color c, int count, float radius, float rise = 1.2f, float size = 0.12f, float life = 1.2f)
        {
            for (int i = 0; i < count; i++)
            {
                // Spawns in the upper half of the sphere, squashed to half height, so motes start
                // at or above pos.
                Vector3 o = Random.insideUnitSphere * radius; o.y = Mathf.Abs(o.y) * 0.5f;
                Emit(glow, pos + o, new Vector3(Random.Range(-0.3f, 0.3f), rise * Random.Range(0.5f, 1.2f), Random.Range(-0.3f, 0.3f)),
                    c, size, life * Random.Range(0.7f, 1.2f));
            }
        }

        public static void Fire(Vector3 pos, int count, float radius, float rise = 1.6f, float size = 0.2f)
        {
            for (int i = 0; i < count; i++)
            {
                // A flatter start volume than Glow. Lifetimes ignore the parameters and stay
                // between 0.35 and 0.75.
                Vector3 o = Random.insideUnitSphere * radius; o.y = Mathf.Abs(o.y) * 0.3f;
                Emit(fire, pos + o, new Vector3(Random.Range(-0.4f, 0.4f), rise * Random.Range(0.6f, 1.3f), Random.Range(-0.4f, 0.4f)),
                    Color.white, size * Random.Range(0.6f, 1.3f), Random.Range(0.35f, 0.75f));
            }
        }

        public static void FireSpray(Vector3 pos, Vector3 dir, int count, float speed, float spread = 0.6f, float size = 0.22f)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 d = (dir.normalized + Random.insideUnitSphere * spread).normalized;
                Emit(fire, pos, d * speed * Random.Range(0.4f, 1f), Color.white, size * Random.Range(0.6f, 1.3f), Random.Range(0.3f, 0.6f));
            }
        }

        public static void Frost(Vector3 pos, int count, float radius)
        {
            Color snow = Art.Hex("d8f6ff"), ice = Art.Hex("6ac8ff");
            for (int i = 0; i < count; i++)
            {
                Vector3 o = Random.insideUnitSphere; o.y = Mathf.Abs(o.y) + 0.2f;
                Emit(sparks, pos + Random.insideUnitSphere * radius * 0.5f, o.normalized * Random.Range(2f, 5f),
                    Random.value < 0.5f ? snow : ice, Random.Range(0.08f, 0.18f), Random.Range(0.3f, 0.6f));
                // Only even indices add a snow mote, so count 5 gives 5 shards and 3 motes.
                if (i % 2 == 0)
                    Emit(magic, pos + Random.insideUnitSphere * radius, new Vector3(0f, Random.Range(0.1f, 0.6f), 0f),
                        snow, 0.08f, Random.Range(0.5f, 1f));
            }
        }

        public static void Magic(Vector3 pos, Color c, int count = 12, float radius = 0.5f, float rise = 0.6f, float size = 0.1f)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 o = Random.insideUnitSphere * radius;
                Emit(magic, pos + o, new Vector3(Random.Range(-0.4f, 0.4f), rise * Random.Range(0.3f, 1.2f), Random.Range(-0.4f, 0.4f)),
                    c, size * Random.Range(0.6f, 1.4f), Random.Range(0.4f, 0.9f));
            }
        }

        public static void Steam(Vector3 pos, int count, float radius)
        {
            float clear = 0.6f * HeroClear(pos, radius);   // thins to 0.33 alpha where the hero stands in it
            for (int i = 0; i < count; i++)
            {
                Vector3 o = Random.insideUnitSphere * radius;
                Emit(smoke, pos + o, new Vector3(Random.Range(-0.8f, 0.8f), Random.Range(0.8f, 2f), Random.Range(-0.8f, 0.8f)),
                    new Color(0.92f, 0.95f, 1f, clear), Random.Range(0.3f, 0.6f), Random.Range(0.6f, 1.2f));
            }
        }

        public static void Smoke(Vector3 pos, int count, float radius, Color? c = null)
        {
            // Default color at 0.75 alpha. The next line scales alpha, so near the hero it becomes
            // 0.75 × 0.55 ≈ 0.41.
            Color col = (c ?? new Color(0.25f, 0.24f, 0.3f, 0.75f));
            col.a *= HeroClear(pos, radius);
            for (int i = 0; i < count; i++)
            {
                Vector3 o = Random.insideUnitSphere * radius; o.y = Mathf.Abs(o.y) * 0.4f;
                Emit(smoke, pos + o, new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(0.2f, 0.9f), Random.Range(-0.5f, 0.5f)),
                    col, Random.Range(0.4f, 0.8f), Random.Range(0.8f, 1.6f));
            }
        }

        public static void Drip(Vector3 pos, float radius)
        {
            // One drip per third of a unit of radius, at least one: radius 1 gives 3 and radius
            // 0.1 still gives 1.
            int n = Mathf.Max(1, Mathf.RoundToInt(radius * 3f));
            for (int i = 0; i < n; i++)
            {
                Vector3 o = Random.insideUnitSphere * radius;
                Emit(sparks, pos + o, new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(0.5f, 2f), Random.Range(-0.5f, 0.5f)),
                    Art.Hex("5ab8ff"), 0.08f, 0.45f);
            }
        }

        public static void Element(Element e, Vector3 pos, int count, float radius)
        {
            // Large bursts first ask VisualFx for a trail, sized radius·1.8 capped at 1.7. Only
            // when that returns true is the particle count cut by 30%, so 20 becomes 14.
            if (count >= 16 && radius >= 0.4f && VisualFx.Trail(e, pos + Vector3.up * 0.2f, Mathf.Min(1.7f, radius * 1.8f), 0.28f))
                count = Mathf.Max(1, Mathf.RoundToInt(count * 0.7f));
            switch (e)
            {
                // count / 2 is integer division, so count 1 adds no sparks.
                case Jalsafen.Element.Fire: Fire(pos, count, radius, 2f); Burst(pos, Art.Hex("ffb04a"), count / 2, 5f); break;
                case Jalsafen.Element.Frost: Frost(pos, count, radius); break;
                // Drip gets double the radius, so it spawns about six drips per unit of the given
                // radius.
                case Jalsafen.Element.Water: Drip(pos, radius * 2f); Burst(pos, Art.Hex("3aa8ff"), count, 4f); break;
                case Jalsafen.Element.Arcane: Magic(pos, Elements.Color(e), count, radius, 1.5f, 0.14f); break;
                // count / 3 + 1 keeps at least one smoke puff even for tiny counts.
                case Jalsafen.Element.Poison: Magic(pos, Elements.Color(e), count, radius, 0.8f, 0.12f); Smoke(pos, count / 3 + 1, radius, new Color(0.45f, 0.75f, 0.25f, 0.6f)); break;
                // Physical and any other element get plain white sparks.
                default: Burst(pos, Color.white, count, 5f); break;
            }
        }

        /// <summary>
        /// The result of VisualFx.Impact picks the flash path: false falls back to ImpactFlash with
        /// the same size, time and flag. That same result then decides whether the particle counts
        /// are thinned.
        /// </summary>
        public static void Hit(Vector3 pos, Color c, Element e, float power)
        {
            // One soft three-phase element flash makes every impact readable without filling the arena with white.
            bool visual = VisualFx.Impact(e, pos, c, 0.45f + power * 0.75f, 0.1f + power * 0.06f, power > 0.35f);
            if (!visual) ImpactFlash.Spawn(pos, c, 0.45f + power * 0.75f, 0.1f + power * 0.06f, power > 0.35f);
            // When the element flash shows, lean the spark and element counts down so it stays readable.
            int sparkN = 5 + Mathf.RoundToInt(power * 14f), elemN = 4 + Mathf.RoundToInt(power * 10f);
            // Worked example, power 0.5: sparkN is 12 and elemN is 9; when the visual flash
            // showed, this line cuts them to 8 and 6.
            if (visual) { sparkN = Mathf.Max(3, Mathf.RoundToInt(sparkN * 0.7f)); elemN = Mathf.Max(2, Mathf.RoundToInt(elemN * 0.7f)); }
            // At power 0.5 the sparks fly at 6.5 with size 0.13, and the element radius below is
            // 0.4.
            Burst(pos, c, sparkN, 4f + power * 5f, 0.1f + power * 0.06f);
            if (e != Jalsafen.Element.Physical) Element(e, pos, elemN, 0.25f + power * 0.3f);
            // Pebbles appear only from power 0.55 up, dropped at ground height y = 0 under the
            // hit.
            if (power >= 0.55f) Debris.Pebbles(new Vector3(pos.x, 0f, pos.z), 2 + Mathf.RoundToInt(power * 3f), 0.45f + power * 0.3f);
        }

        public static void Splash(Vector3 pos, int count, float speed)
        {
            // Two glow layers: a wide tinted one, then a white core at half the count that rises
            // 30% faster.
            Glow(pos + Vector3.up * 0.2f, new Color(0.55f, 0.95f, 1f), count, 0.6f, speed, 0.11f, 0.55f);
            Glow(pos + Vector3.up * 0.3f, Color.white, Mathf.Max(1, count / 2), 0.4f, speed * 1.3f, 0.08f, 0.4f);
            // A non-hot ring in this pale color has a channel spread of 0.15, under the 0.22 cut,
            // so it stays on the dust layer and never spawns a RingWave.
            Ring(pos, new Color(0.85f, 1f, 1f), 0.4f, Mathf.Max(8, count), speed * 0.9f, false, 0.12f);
        }

        public static void Ring(Vector3 pos, Color c, float radius, int count, float outSpeed = 3f, bool hot = true, float size = 0.16f)
        {
            // Hot rings must read as contained radiance on a grey floor: pastels go soft, saturated colors stay crisp.
            ParticleSystem ps = hot ? glow : dust;
            // Saturation is the max channel minus the min channel. Example: (1, 0.55, 0.2) scores
            // 0.8 and moves to glow, while (0.85, 1, 1) scores 0.15 and stays on dust.
            if (!hot && sprites && c.maxColorComponent - Mathf.Min(c.r, Mathf.Min(c.g, c.b)) > 0.22f)
            { ps = glow; c.a *= 0.85f; }   // colored ground flash: one group, same payload, far cheaper
            // Only in sprite mode, on the glow layer, with 20 or more particles.
            if (sprites && ps == glow && count >= 20)
            {
                // Flat shockwave ring that expands to a fixed radius and fades: the telegraph that makes
                // incoming AoE damage readable in time to move. The particle ring thins to a fill underneath.
                RingWave.Spawn(new Vector3(pos.x, pos.y, pos.z), c, radius + outSpeed * 0.42f, 0.42f,
                    Mathf.Clamp(size * 2.4f, 0.22f, 0.55f), Mathf.Max(0.1f, radius));
                // Keeps 40% of the particles, at least 6: 32 becomes 13.
                count = Mathf.Max(6, Mathf.RoundToInt(count * 0.4f));
            }
            for (int i = 0; i < count; i++)
            {
                // Angles are evenly spaced. Each particle starts on the circle 0.1 above pos,
                // moves straight outward with a small lift and lives 0.5.
                float a = i * Mathf.PI * 2f / count;
                Vector3 d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Emit(ps, pos + d * radius + Vector3.up * 0.1f, d * outSpeed + Vector3.up * 0.4f, c, size, 0.5f);
            }
        }

        /// <summary>A blast of radius r: a flash, fire at the heart, a hot ring at the edge and the
        /// ground's dust thrown out; the counts grow with the size of the blast.</summary>
        public static void Explode(Vector3 pos, float r, Color dust)
        {
            // Example, r = 5: flash size 3, 21 fire particles within radius 2, a hot ring of 32 at
            // radius 2.5 moving outward at 10, and 23 dust puffs at speed 6.
            ImpactFlash.Spawn(pos + Vector3.up * 0.6f, new Color(1f, 0.62f, 0.24f), Mathf.Max(0.8f, r * 0.6f), 0.14f);
            Fire(pos + Vector3.up * 0.4f, Mathf.RoundToInt(6 + r * 3f), r * 0.4f, 2f, 0.24f);
            Ring(pos, new Color(1f, 0.55f, 0.2f), r * 0.5f, Mathf.RoundToInt(12 + r * 4f), r * 2f);
            Dust(pos, Mathf.RoundToInt(8 + r * 3f), r * 1.2f, dust);
        }

        public static void Dust(Vector3 pos, int count, float speed = 1.5f, Color? col = null)
        {
            Color c = col ?? new Color(0.82f, 0.76f, 0.62f, 0.7f);
            for (int i = 0; i < count; i++)
            {
                // Velocity is not normalized, so puffs from deep in the sphere move slower than
                // those near its edge. The squashed y keeps them low.
                Vector3 d = Random.insideUnitSphere; d.y = Mathf.Abs(d.y) * 0.4f;
                Emit(dust, pos + Vector3.up * 0.1f, d * speed, c, Random.Range(0.18f, 0.32f), Random.Range(0.35f, 0.6f));
            }
        }

        public static void Weather(Vector3 pos, Color c, float fall, float size)
        {
            // Default life of 4 seconds.
            Weather(pos, c, fall, size, 4f);
        }
        public static void Weather(Vector3 pos, Color c, float fall, float size, float life)
        {
            var vel = new Vector3(Random.Range(-0.6f, 0.6f), -fall, Random.Range(-0.6f, 0.6f));
            // Keeps life at least 0.1 so a zero or negative life never reaches the system.
            life = Mathf.Max(0.1f, life);
            // Cube mode has no weather or rain layers, so flakes go to dust through Emit.
            if (!sprites) { Emit(dust, pos, vel, c, size, life); return; }
            // Sprite mode emits directly, bypassing the per-layer scaling in Emit.
            var ep = new ParticleSystem.EmitParams { position = pos, velocity = vel, startColor = c, startLifetime = life };
            // A fall of 5 or more counts as rain: fall 8 goes to the rain streaks, while fall 1.5
            // goes to the weather puffs with a random roll.
            bool rainy = fall >= 5f;
            ep.startSize = rainy ? size * 0.8f : size * 1.3f;   // drops: the stretched streaks carry the shower, keep the orbs crisp and small
            if (!rainy) ep.rotation = Random.value * 360f;
            (rainy ? rain : weather).Emit(ep, 1);
        }
    }
}
