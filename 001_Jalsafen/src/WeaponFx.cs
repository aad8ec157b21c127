/*
 * Two components spawn particle effects every frame around equipment. WeaponFx emits particles
 * that depend on the weapon's element, at a rate set by its tier and rank, and adds a shimmer for
 * legendary ranks. AuraFx builds ground-ring geometry in Start, then animates it in LateUpdate.
 * Objects whose HumanoidRig has a ReferenceWeaponPose get the layered hero composition, and all
 * others get glow rings. Ring rotation, colour and scale change in quantized 15 Hz steps, while
 * dust motes come from fractional accumulators. Meshes live in static caches shared by every
 * instance, but each instance owns its materials and destroys them in OnDestroy.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Setup is expected to be called before the first LateUpdate. Until then tier and rank stay 0,
    /// which gives the base rate of 6 particles per second.
    /// </summary>
    public class WeaponFx : MonoBehaviour
    {
        Element element;
        Color color;
        int tier;
        /// <summary>Legendary rank: 0 disables the shimmer; 1 adds occasional
        /// glints and an orbit particle; 2 and up glint more often and add more
        /// orbit particles.</summary>
        int rank;
        /// <summary>
        /// Seconds left until the next glint. A ranked weapon's first flash comes 1.5 s after it
        /// starts.
        /// </summary>
        float glintT = 1.5f;
        /// <summary>
        /// acc holds the fractional number of particles owed. orbit is the orbit angle in radians
        /// and grows without bound.
        /// </summary>
        float acc, orbit;
        /// <summary>
        /// Position from the previous frame, used to estimate how fast the blade is moving.
        /// </summary>
        Vector3 lastPos;

        public void Setup(Element e, Color c, int t, int legendaryRank = 0)
        {
            element = e;
            color = c;
            tier = t;
            rank = legendaryRank;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // The spawn rate is 6 × (1 + tier + rank) per second. For example, tier 2 and rank 1
            // give 24/s, so at 60 fps acc gains about 0.4 per frame and a particle appears every
            // two to three frames. A long frame pays off its whole debt at once.
            acc += dt * (6f + tier * 6f + rank * 6f);
            Vector3 basePos = transform.position;
            // Each whole unit in acc spawns exactly one particle, and the fraction left over
            // carries into the next frame.
            while (acc >= 1f)
            {
                acc -= 1f;
                switch (element)
                {
                    case Element.Fire:
                        Fx.Fire(basePos, 1, 0.08f, 1.2f, 0.12f);
                        break;
                    case Element.Frost:
                        Fx.Magic(basePos, Elements.Color(Element.Frost), 1, 0.1f, 0.3f, 0.08f);
                        break;
                    case Element.Water:
                        // Water splits evenly at random between a drip and a small magic mote.
                        if (Random.value < 0.5f) Fx.Drip(basePos, 0.05f);
                        else Fx.Magic(basePos, Elements.Color(Element.Water), 1, 0.1f, 0.2f, 0.08f);
                        break;
                    case Element.Poison:
                        Fx.Smoke(basePos, 1, 0.05f, new Color(0.45f, 0.85f, 0.25f, 0.5f));
                        break;
                    case Element.Arcane:
                        Fx.Glow(basePos, Elements.Color(Element.Arcane), 1, 0.12f, 0.4f, 0.07f, 0.5f);
                        break;
                    // Elements without their own case use the colour passed to Setup.
                    default:
                        Fx.Magic(basePos, color, 1, 0.1f, 0.5f, 0.08f);
                        break;
                }
            }

            // Legendary shimmer: an occasional ImpactFlash, a tiny particle
            // orbiting the blade, and a motion trail when the fighter moves fast.
            if (rank <= 0) return;
            glintT -= dt;
            if (glintT <= 0f)
            {
                // Rank 2 and above glint every 0.9–1.4 s, and rank 1 every 1.8–2.6 s. Each
                // interval is rerolled after a flash.
                glintT = rank >= 2 ? Random.Range(0.9f, 1.4f) : Random.Range(1.8f, 2.6f);
                // The flash colour is the weapon colour blended 30% of the way into white.
                ImpactFlash.Spawn(basePos, Color.Lerp(Color.white, color, 0.3f),
                    rank >= 2 ? 0.55f : 0.4f, 0.09f);
            }
            // At 6 rad/s one orbit takes about 1.05 s.
            orbit += dt * 6f;
            // Orbit particles are emitted only every third frame, so their density depends on
            // frame rate.
            if (Time.frameCount % 3 == 0)
                for (int i = 0; i < rank; i++)
                {
                    // Each extra particle is offset by π, so with rank 2 the two particles sit on
                    // opposite sides of the blade.
                    float a = orbit + i * Mathf.PI;
                    // The circle has radius 0.22 in XZ. The height bobs at 0.7 times the orbit
                    // frequency, with half the radius as amplitude.
                    Fx.Glow(basePos + new Vector3(Mathf.Cos(a), Mathf.Sin(a * 0.7f) * 0.5f, Mathf.Sin(a)) * 0.22f,
                        i == 1 ? Color.white : color, 1, 0.01f, 0, 0.06f, 0.25f);
                }
            // The Max keeps a zero deltaTime from dividing by zero.
            Vector3 vel = (basePos - lastPos) / Mathf.Max(1e-4f, dt);
            // Above 9 units per second, each frame has a 60% chance of spraying a trail along the
            // direction of motion.
            if (vel.magnitude > 9f && Random.value < 0.6f)
                Fx.Spray(basePos, vel.normalized, color, 1, 3f, 0.4f, 0.07f, 0.25f);
            lastPos = basePos;
        }
    }

    /// <summary>
    /// The public fields are read in Start, so they must be assigned before the component's first
    /// frame.
    /// </summary>
    public class AuraFx : MonoBehaviour
    {
        public Color color, color2;
        /// <summary>
        /// Scales the dust-mote rate. In the hero path only the first 4 count.
        /// </summary>
        public int count = 1;
        public bool mythic;
        /// <summary>
        /// acc is the mote accumulator, and a is a phase that grows at 4 rad/s.
        /// </summary>
        float acc, a;
        float ignite = 1f; // progressive ring bloom-in
        /// <summary>
        /// stepAcc times the 15 Hz animation steps, and ringAng is in degrees. flare decays toward
        /// 0 at 2.5/s and can exceed 1 if Flare is given a larger k.
        /// </summary>
        float stepAcc, ringAng, pulse, flare;
        float boundedHelixAcc;
        bool boundedEquipment;

        // The equipment aura rings share a 16-segment / radius-0.72 and an
        // 8-segment / radius-0.45 mesh. Cached by (segments, radius, square
        // size); assignment only ever rebinds a material. Hero auras keep their
        // own dial/rune art.
        static readonly System.Collections.Generic.Dictionary<(int, float, float), Mesh> ringMeshes
            = new System.Collections.Generic.Dictionary<(int, float, float), Mesh>();
        /// <summary>
        /// Built on first use by a non-hero aura and then reused by every later one.
        /// </summary>
        static Mesh equipmentOuterRing, equipmentInnerRing;

        /// <summary>
        /// A cached mesh counts only while Unity reports the object alive, so a destroyed mesh is
        /// rebuilt and replaces its entry. Keys match on exact float values.
        /// </summary>
        public static Mesh RingMesh(int n, float r, float sq)
        {
            if (ringMeshes.TryGetValue((n, r, sq), out Mesh cached) && cached) return cached;
            var built = BuildRingMesh(n, r, sq);
            ringMeshes[(n, r, sq)] = built;
            Jalsafen.HumanoidRig.KeepForSession(built);
            return built;
        }

        /// <summary>
        /// Lays n flat squares around a circle, and every fourth square is 1.8 times larger. With n
        /// = 16 that gives four big markers at 0°, 90°, 180° and 270°.
        /// </summary>
        static Mesh BuildRingMesh(int n, float r, float sq)
        {
            var m = new MeshBuilder();
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2 / n;
                var p = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                float s = i % 4 == 0 ? sq * 1.8f : sq;
                m.Quad(p + new Vector3(-s, 0, -s), p + new Vector3(-s, 0, s),
                       p + new Vector3(s, 0, s), p + new Vector3(s, 0, -s));
            }
            return m.Build("auraRing" + n);
        }

        // A hero aura is a composition, not a recolour: a soft radial pool glow
        // under the figure and a decorated ring orbiting its feet, additive so
        // no shadow is disturbed.
        static Texture2D radialTex;

        /// <summary>
        /// The texture is created once, on first request.
        /// </summary>
        static Texture2D Radial()
        {
            if (radialTex) return radialTex;
            radialTex = Art.MakeTex("auraRadial", 32, 32, (x, y) =>
            {
                // A quantized radial fade: intensity falls off from the centre
                // to the rim in hard steps.
                var c = new Vector2(x - 15.5f, y - 15.5f).magnitude / 15.5f;
                // c is the distance from the centre, normalized so the rim is 1. Near the centre
                // (1 − c) × 4 + 0.5 floors to 4, giving 1. At c = 0.5 it gives 0.5, and outside
                // the circle it gives 0.
                float band = c >= 1f ? 0f : Mathf.Floor((1f - c) * 4f + 0.5f) / 4f;
                float v = band;
                // Squaring the bands 1, 0.75, 0.5, 0.25 gives intensities 1, 0.5625, 0.25 and
                // 0.0625.
                return new Color(v * v, v * v, v * v, v * v);
            }, true);
            // Point filtering keeps the band edges hard instead of blending them.
            radialTex.filterMode = FilterMode.Point;
            return radialTex;
        }

        /// <summary>
        /// Each segment is a triangle drawn as a quad with p2 repeated. The UVs map the XZ span
        /// from −r to r onto 0–1, so the radial texture fills the disc.
        /// </summary>
        static Mesh Disc(float r, int seg)
        {
            var m = new MeshBuilder();
            for (int i = 0; i < seg; i++)
            {
                float a1 = i * Mathf.PI * 2 / seg, a2 = (i + 1) * Mathf.PI * 2 / seg;
                var p1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * r;
                var p2 = new Vector3(Mathf.Cos(a2), 0, Mathf.Sin(a2)) * r;
                m.QuadUV(Vector3.zero, p2, p2, p1,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f + p2.x / (2 * r), 0.5f + p2.z / (2 * r)),
                    new Vector2(0.5f + p2.x / (2 * r), 0.5f + p2.z / (2 * r)), new Vector2(0.5f + p1.x / (2 * r), 0.5f + p1.z / (2 * r)));
            }
            return m.Build("auraPool");
        }

        // Flat annulus in the XZ plane: crisp because geometry replaces a
        // blurry soft-disc texture.
        static Mesh Band(float r, float w, int seg, string name)
        {
            var m = new MeshBuilder();
            for (int i = 0; i < seg; i++)
            {
                float a1 = i * Mathf.PI * 2 / seg, a2 = (i + 1) * Mathf.PI * 2 / seg;
                var o1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                var o2 = new Vector3(Mathf.Cos(a2), 0, Mathf.Sin(a2));
                m.Quad(o1 * (r - w), o2 * (r - w), o2 * (r + w), o1 * (r + w));
            }
            return m.Build(name);
        }

        // `n` small diamonds at radius r: the rune/shard ornaments.
        static Mesh Diamonds(float r, int n, float len, float wid, float phase, string name)
        {
            var m = new MeshBuilder();
            for (int i = 0; i < n; i++)
            {
                float a = phase + i * Mathf.PI * 2 / n;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var tan = new Vector3(-dir.z, 0, dir.x);
                var c = dir * r;
                m.Quad(c - dir * len, c + tan * wid, c + dir * len, c - tan * wid);
            }
            return m.Build(name);
        }

        /// <summary>
        /// The texture is set under both property names so the shader finds it under whichever name
        /// it uses. A null texture leaves the material untextured.
        /// </summary>
        static Material Additive(Texture tex, Color c)
        {
            var m = Art.NewFadeMat("white", c, true);
            if (tex) { m.SetTexture("_BaseMap", tex); m.SetTexture("_MainTex", tex); }
            return m;
        }

        /// <summary>
        /// Restarts the bloom-in from zero scale and fires a full flare.
        /// </summary>
        public void Ignite() { ignite = 0f; Flare(1f); }

        /// <summary>
        /// A burst happens only when k exceeds the current flare by more than 0.2, and it makes
        /// round(4 + 8k) attempts, so k = 1 gives 12. flare then keeps the maximum, so repeating
        /// the same k does nothing until flare has decayed.
        /// </summary>
        public void Flare(float k)
        {
            // Rising edges stir a burst of dust motes.
            if (k > flare + 0.2f)
                for (int i = 0; i < Mathf.RoundToInt(4 + k * 8); i++)
                {
                    var rig = GetComponent<HumanoidRig>();
                    // On rigs with a ReferenceWeaponPose, each mote must get a slot from
                    // ReferenceEquipmentFx, and a refused slot is skipped.
                    if (rig && rig.GetComponent<ReferenceWeaponPose>() != null &&
                        !ReferenceEquipmentFx.TryBudget(transform.position)) continue;
                    float th = Random.value * 6.28f;
                    Fx.Magic(transform.position + new Vector3(Mathf.Cos(th), 0.1f, Mathf.Sin(th)) * 0.7f,
                        i % 3 == 0 ? color2 : color, 1, 0.05f, 2.2f, 0.08f);
                }
            flare = Mathf.Max(flare, k);
        }

        /// <summary>
        /// Meshes are static and shared, and are built only the first time. Materials are created
        /// per instance so each hero can be tinted on its own.
        /// </summary>
        void BuildHero()
        {
            if (!heroPool) heroPool = Disc(1.05f, 24);
            if (!heroBand) heroBand = Band(0.80f, 0.022f, 40, "auraBand");
            if (!heroRunes) heroRunes = Diamonds(0.80f, 4, 0.075f, 0.045f, Mathf.PI / 4, "auraRunes");
            if (!heroInnerBand) heroInnerBand = Band(0.50f, 0.016f, 28, "auraInnerBand");
            if (!heroShards) heroShards = Diamonds(0.50f, 6, 0.09f, 0.04f, 0f, "auraShards");
            // This starting tint lasts only until the first 15 Hz step in HeroUpdate overwrites
            // it.
            poolMat = Additive(Radial(), color * 0.30f);
            pool = Art.MeshObject("auraPool", heroPool, poolMat, transform, Vector3.up * 0.02f, false).transform;

            var rig = GetComponent<HumanoidRig>();

            if (rig && rig.Weapon == WeaponKind.Scythe)
            {
                // Scythe: a bespoke sigil pair — two concentric circles,
                // counter-rotating.
                color2 = SoulSigil.Partner(color2);
                ringMat = Additive(SoulCircleArt.OuterSmall, color * 0.9f);
                ring = new GameObject("auraDial").transform;
                ring.SetParent(transform, false);
                ring.localPosition = Vector3.up * 0.035f;
                Art.MeshObject("dial", SoulCircleArt.Quad, ringMat, ring, Vector3.zero, false)
                    .transform.localScale = Vector3.one * 1.5f;
                innerMat = Additive(SoulCircleArt.InnerSmall, color2 * 1.1f);
                inner = new GameObject("auraStar").transform;
                inner.SetParent(transform, false);
                inner.localPosition = Vector3.up * 0.04f;
                Art.MeshObject("star", SoulCircleArt.Quad, innerMat, inner, Vector3.zero, false)
                    .transform.localScale = Vector3.one * 1.5f;
                return;
            }

            // The plain hero ring is untextured geometry, tinted through its material colour.
            ringMat = Additive(null, color * 0.9f);
            ring = Art.MeshObject("auraRing", heroBand, ringMat, transform, Vector3.up * 0.035f, false).transform;
            runeMat = Additive(null, Color.Lerp(color, Color.white, 0.35f) * 1.3f);
            // The runes are parented to the ring, so they inherit its rotation and scale.
            Art.MeshObject("auraRunes", heroRunes, runeMat, ring, Vector3.up * 0.004f, false); // rotates with the band
            if (mythic)
            {
                innerMat = Additive(null, color2 * 1.1f);
                inner = Art.MeshObject("auraInner", heroInnerBand, innerMat, transform, Vector3.up * 0.04f, false).transform;
                Art.MeshObject("auraShards", heroShards, innerMat, inner, Vector3.up * 0.004f, false); // signature shards, counter-rotating
            }
        }

        /// <summary>
        /// The outer ring turns 3° per step, which at 15 Hz is 45° per second, while the inner ring
        /// counter-turns 1.5 times as fast.
        /// </summary>
        void HeroUpdate(float dt)
        {
            a += dt * 4f;
            pulse += dt * 2.2f; // a calm breath, not the 3 Hz ground-ring wink
            flare = Mathf.MoveTowards(flare, 0f, dt * 2.5f);
            stepAcc += dt;
            // Resetting to 0 rather than subtracting allows at most one step per frame.
            if (stepAcc >= 1f / 15f)
            {
                stepAcc = 0f;
                ringAng += 3f;
                if (ring) ring.localRotation = Quaternion.Euler(0, ringAng, 0);
                if (inner) inner.localRotation = Quaternion.Euler(0, -ringAng * 1.5f, 0);
                // 4-step quantized breath + flare.
                float beat = Mathf.Floor((0.5f + Mathf.Sin(pulse) * 0.5f) * 4f) / 4f;
                float kq = Mathf.Floor(flare * 4f) / 4f;
                ignite = Mathf.Min(1f, ignite + 1f / 7f); // ~0.15s quantized bloom-in
                // Tracing ig: ignite = 1/7 gives about 0.18, 4/7 gives about 0.65, 6/7 gives about
                // 0.89, and 1 gives exactly 1.
                float ig = ignite < 1f ? ignite * (1.3f - 0.3f * ignite) : 1f; // gentle overshoot
                // Mythic's pool rides brighter; the plain ring keeps a dimmer wash.
                if (poolMat) poolMat.SetColor("_BaseColor", color * ((mythic ? 0.62f : 0.48f) + 0.14f * beat + kq * 0.35f) * ig);
                if (ringMat) ringMat.SetColor("_BaseColor", color * (0.75f + 0.25f * beat + kq) * ig);
                if (innerMat) innerMat.SetColor("_BaseColor", color2 * (0.9f + 0.3f * (1f - beat) + kq) * ig);
                if (ring) ring.localScale = Vector3.one * (1f + kq * 0.25f) * ig;
                if (pool) pool.localScale = Vector3.one * (1f + kq * 0.2f) * ig;
                if (inner) inner.localScale = Vector3.one * (1f + kq * 0.35f) * ig;
            }
            // Dust motes: sparse, bounded by the aura's own timer and the budget.
            if (!ReferenceEquipmentFx.NearViewer(transform.position))
            { acc = boundedHelixAcc = 0; return; }
            // The rate is 4/s, or 7/s for mythic auras, plus min(count, 4). The cap of 1.5 limits
            // the loop to at most one mote per frame.
            acc = Mathf.Min(1.5f, acc + dt * (mythic ? 7f : 4f) + dt * Mathf.Min(count, 4));
            while (acc >= 1f)
            {
                acc -= 1f;
                if (ReferenceEquipmentFx.TryBudget(transform.position))
                {
                    float th = Random.value * 6.28f;
                    var p = transform.position + new Vector3(Mathf.Cos(th), 0.06f, Mathf.Sin(th)) * 0.72f;
                    Fx.Glow(p, Random.value < 0.3f ? color2 : color, 1, 0.02f, mythic ? 1.3f : 1f, 0.06f, mythic ? 1.3f : 1.1f);
                }
            }
            if (mythic)
            {
                // Capped at 1, this gives one helix pair every 0.4 s at most.
                boundedHelixAcc = Mathf.Min(1f, boundedHelixAcc + dt * 2.5f);
                if (boundedHelixAcc >= 1f)
                {
                    boundedHelixAcc -= 1f;
                    // up is a sawtooth from 0 to 2 units with a period of about 0.5 s, so the pair
                    // climbs and then snaps back down.
                    float up = Mathf.Repeat(a * 0.5f, 1f) * 2f;
                    for (int k = 0; k < 2; k++)
                    {
                        if (!ReferenceEquipmentFx.TryBudget(transform.position)) continue;
                        // The two glows are π apart and circle at radius 0.5.
                        float u = a * 2.5f + k * Mathf.PI;
                        Fx.Glow(transform.position + new Vector3(Mathf.Cos(u) * 0.5f, 0.2f + up, Mathf.Sin(u) * 0.5f),
                            k == 0 ? color : color2, 1, 0.01f, 0.2f, 0.07f, 0.4f);
                    }
                }
            }
        }

        Transform ring, inner;
        Material ringMat, innerMat;
        Transform pool;
        Material poolMat;
        Material runeMat;

        // Shared meshes (one per hero read, not one per wearer).
        static Mesh heroPool, heroBand, heroRunes, heroInnerBand, heroShards;
        /// <summary>
        /// Set once in Start. When true, LateUpdate hands the whole frame to HeroUpdate.
        /// </summary>
        bool hero;

        void Start()
        {
            var rig = GetComponent<HumanoidRig>();
            boundedEquipment = rig && rig.GetComponent<ReferenceWeaponPose>() != null;
            hero = boundedEquipment;
            if (hero) { BuildHero(); return; }
            // The RGB channels are doubled for a bright glow, and alpha starts at 0.5.
            ringMat = Art.NewGlowMat("white", new Color(color.r * 2f, color.g * 2f, color.b * 2f, 0.5f));
            if (!equipmentOuterRing) equipmentOuterRing = RingMesh(16, 0.72f, 0.04f);
            ring = Art.MeshObject("auraRing", equipmentOuterRing, ringMat, transform, Vector3.up * 0.04f, false).transform;
            if (mythic)
            {
                innerMat = Art.NewGlowMat("white", new Color(color2.r * 2.2f, color2.g * 2.2f, color2.b * 2.2f, 0.6f));
                if (!equipmentInnerRing) equipmentInnerRing = RingMesh(8, 0.45f, 0.035f);
                inner = Art.MeshObject("auraInner", equipmentInnerRing, innerMat, transform, Vector3.up * 0.05f, false).transform;
            }
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (hero) { HeroUpdate(dt); return; }
            if (boundedEquipment && !ReferenceEquipmentFx.NearViewer(transform.position))
            { acc = boundedHelixAcc = 0; return; }
            a += dt * 4f;
            // The pulse runs at 3 rad/s, faster than the hero's 2.2 rad/s.
            pulse += dt * 3f;
            flare = Mathf.MoveTowards(flare, 0f, dt * 2.5f);
            stepAcc += dt;
            if (stepAcc >= 1f / 15f)
            {
                stepAcc = 0f;
                // 6° per step at 15 Hz makes 90° per second.
                ringAng += 6f;
                if (ring) ring.localRotation = Quaternion.Euler(0, ringAng, 0);
                if (inner) inner.localRotation = Quaternion.Euler(0, -ringAng * 1.6f, 0);
                // The additive ground line breathes on a 4-step quantize instead
                // of a continuous sine wink.
                float beat = Mathf.Floor((0.75f + Mathf.Sin(pulse) * 0.25f) * 4f) / 4f;
                float kq = Mathf.Floor(flare * 4f) / 4f;
                if (ringMat)
                    ringMat.SetColor("_BaseColor",
                        new Color(color.r * (2f + kq * 2f), color.g * (2f + kq * 2f), color.b * (2f + kq * 2f),
                            0.35f + 0.25f * beat + kq * 0.3f));
                ignite = Mathf.Min(1f, ignite + 1f / 7f); // ~0.15s quantized seal bloom-in
                float ig = ignite < 1f ? ignite * (1.3f - 0.3f * ignite) : 1f;
                if (ring) ring.localScale = Vector3.one * (0.95f + 0.05f * beat + kq * 0.35f) * ig;
                if (inner && ignite < 1f) inner.localScale = Vector3.one * ig;
                if (inner) inner.localScale = Vector3.one * (1f + kq * 0.5f);
            }
            // Steady mote rate, scaled by count.
            acc += dt * (boundedEquipment ? 6f : 8f + count * 4f);
            if (boundedEquipment) acc = Mathf.Min(acc, 1f); // at most one mote spawn per frame
            while (acc >= 1f)
            {
                acc -= 1f;
                if (!boundedEquipment || ReferenceEquipmentFx.TryBudget(transform.position))
                {
                    // Adding the phase a and the leftover acc spreads successive motes, and a
                    // random full turn scatters them.
                    float th = a + acc * 3f + Random.value * 6.28f;
                    var p = transform.position + new Vector3(Mathf.Cos(th), 0.05f, Mathf.Sin(th)) * 0.65f;
                    Fx.Magic(p, Random.value < 0.3f ? color2 : color, 1, 0.05f, 1.4f + count * 0.15f, 0.07f);
                }
            }

            bool helixBeat = false;
            if (boundedEquipment && mythic)
            {
                boundedHelixAcc = Mathf.Min(1f, boundedHelixAcc + dt * 2f);
                if (boundedHelixAcc >= 1f) { boundedHelixAcc -= 1f; helixBeat = true; }
            }
            if (mythic)
            {
                // Bounded auras emit the helix on their own 2/s timer, and the others every third
                // frame.
                if (boundedEquipment ? helixBeat : Time.frameCount % 3 == 0)
                {
                    float up = Mathf.Repeat(a * 0.5f, 1f) * 2f;
                    for (int k = 0; k < 2; k++)
                    {
                        if (boundedEquipment && !ReferenceEquipmentFx.TryBudget(transform.position)) continue;
                        float u = a * 2.5f + k * Mathf.PI;
                        Fx.Glow(transform.position + new Vector3(Mathf.Cos(u) * 0.5f, 0.2f + up, Mathf.Sin(u) * 0.5f),
                            k == 0 ? color : color2, 1, 0.01f, 0.2f, 0.07f, 0.4f);
                    }
                    // A gilded spark leaps off the aura now and then.
                    if (!boundedEquipment && Random.value < 0.08f)
                        ImpactFlash.Spawn(transform.position + Vector3.up * Random.Range(0.6f, 2f) +
                            Random.insideUnitSphere * 0.5f, color2, 0.35f, 0.08f);
                }
            }
        }

        /// <summary>
        /// Only the per-instance materials are destroyed. The static meshes stay shared.
        /// </summary>
        void OnDestroy() { if (ringMat) Destroy(ringMat); if (innerMat) Destroy(innerMat); if (poolMat) Destroy(poolMat); if (runeMat) Destroy(runeMat); }
    }
}
