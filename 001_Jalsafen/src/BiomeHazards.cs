/*
 * Runs the timed environmental hazards of each map and the per-frame effects some of them leave
 * behind. Tick is the driver: each frame it updates the Gloomroot lantern, then, on a hazard map
 * with a living hero outside travel, class choice and dungeons, counts down the two shared timers
 * nextA and nextB and starts the current map's hazard when one reaches zero outside a safe zone.
 * Most hazards place a Telegraph whose callback deals the damage when it expires; the multi-stage
 * ones run as coroutines on the hero. State persists in statics between frames: the timers, the
 * gust, two rift slots, the honey pools, and the Elysium cloud and doze slots. Damage everywhere
 * scales through Dmg, and ElyDozeHit is the public hook that changes a Hit as it is dealt.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
    // Biome hazards: small timed events that make each map feel alive.
    public static class BiomeHazards
    {
        /// <summary>
        /// Seconds until the current map's primary (A) and secondary (B) hazard. All maps share
        /// them, so time left over on one map carries to the next. Reset puts them back to 4 and 6,
        /// so the first events come a few seconds in.
        /// </summary>
        static float nextA = 4f, nextB = 6f;

        // Amberhold honeydrip: the hive's amber falls once or twice, and the pools it leaves age.
        static readonly List<Vector4> drips = new List<Vector4>();   // x, z, r, expiry
        /// <summary>
        /// Coroutine started by Tick on Amberhold. It aims one drop, or two with 35% chance, near
        /// where the hero is heading. Each drop gets its own coroutine, so the 0.35 s wait only
        /// staggers the launches and does not wait for the first drop to land.
        /// </summary>
        static IEnumerator HoneyDrip(Player p)
        {
            // 0.35 is the chance of a double drip.
            int n = Random.value < 0.35f ? 2 : 1;
            for (int k = 0; k < n; k++)
            {
                // Leads the hero by 0.8 s of velocity, then adds up to 4 units of jitter on each
                // axis. At 5 u/s the aim point sits 4 units ahead, give or take the jitter.
                Vector3 c = p.Pos + p.vel * 0.8f + new Vector3(Random.Range(-4f, 4f), 0, Random.Range(-4f, 4f));
                // Height is zeroed before the point is snapped to the nearest walkable spot and
                // passed through World.Resolve with 0.5.
                c.y = 0; c = World.Resolve(World.NearestWalkable(c), 0.5f);
                // Uses yield break, not continue, so a first drop aimed into a safe zone also
                // cancels the second.
                if (World.InSafeZone(c)) yield break;
                // Damage is sampled at the landing spot when the drop is launched, not when it
                // lands.
                p.StartCoroutine(OneDrip(c, Dmg(c)));
                yield return new WaitForSeconds(0.35f);    // the second drop lands on the warning, not under it
            }
        }
        /// <summary>
        /// One drop: it falls for 1.15 s onto a 2.1 radius warning, then splashes and spills a
        /// honey pool. The pool is also recorded in drips so AmberStuckTick can find it. Only the
        /// hero is hurt, for 0.6 of the damage inside 0.7 of the radius (1.47 units).
        /// </summary>
        static IEnumerator OneDrip(Vector3 c, float d)
        {
            const float r = 2.1f, life = 1.15f;
            // The warning and the fall share `life`, so the drop lands exactly when the circle
            // expires.
            Telegraph.Circle(c, r, life, Art.Hex("ffb040"));
            // The falling drop is a plain scene object owned by this coroutine and destroyed after
            // the loop.
            var drop = new GameObject("HoneyDrop").transform;
            drop.position = c + Vector3.up * 14f;
            var m = new MeshBuilder(); m.Blob(Vector3.zero, new Vector3(0.38f, 0.55f, 0.38f), 7301, 0.08f, true);
            Art.MeshObject("drop", m.Build("honeyDrop"), WorldGen.HoneyMaterial, drop);
            Hud.Tip("honeydrip", "Honey Drip", "Honey drips from the hive's roof. Its pools slow you - and if you stand still in one for 2 seconds it hardens into amber around you. Keep moving!", "ffb040");
            // Time.deltaTime steps the fall, so its timing follows real frames.
            for (float t = 0; t < life; t += Time.deltaTime)
            {
                // f runs from 0 to 1 over the fall.
                float f = t / life;
                // Height eases with f*f, so the fall speeds up. At half time the drop is still at
                // lerp(14, 0.4, 0.25) = 10.6. Scale stretches to (0.8, 1.6, 0.8) at impact. The
                // `if (drop)` guard skips moving a drop that was destroyed early.
                if (drop) { drop.position = c + Vector3.up * Mathf.Lerp(14f, 0.4f, f * f); drop.localScale = new Vector3(1f - f * 0.2f, 1f + f * 0.6f, 1f - f * 0.2f); }
                yield return null;
            }
            // Unity objects test false once destroyed, so the drop is only destroyed if it still
            // exists.
            if (drop) Object.Destroy(drop.gameObject);
            Fx.Burst(c + Vector3.up * 0.3f, Art.Hex("f6b13a"), 14, 5f, 0.12f, 0.5f, 1f);
            Fx.Ring(c, Art.Hex("ffc060"), 0.5f, 16, 4f, false, 0.1f);
            Sfx.PlayAt("squelch", c, 0.7f, 0.08f);
            // Pool lifetime comes from the LiveConfig knob amber.drippool, called with 10, 2 and
            // 30.
            float secs = LiveConfig.F("amber.drippool", 10f, 2f, 30f);
            // The visual pool from WorldGen and the drips entry share the same centre, radius and
            // duration.
            WorldGen.SpillHoney(c, r, secs);
            // Packs the pool as (x, z, radius, expiry). AmberStuckTick reads y as the z coordinate
            // and z as the radius.
            drips.Add(new Vector4(c.x, c.z, r, Time.time + secs));
            // The hit ring is 70% of the warning radius, so standing on the warning's rim is
            // spared.
            HurtIfInside(c, r * 0.7f, d * 0.6f, Element.Physical, 2, 0);
        }
        // The honey you are already standing in. Walking out of a pool is the counterplay: the
        // ramp only charges while the pool is under you and you are not moving with intent.
        static float stuckT, stuckMsgT;
        /// <summary>
        /// Counts how long the hero stands still in a live honey pool. While in a pool and still,
        /// stuckT grows by dt. Otherwise it decays at twice that rate down to 0. A warning shows
        /// after 0.8 s, and at 2 s the hero is encased. Example: 1.5 s still, then 0.5 s walking,
        /// leaves 1.5 − 1.0 = 0.5, so 1.5 s more stillness is needed. Tick calls this on every
        /// Amberhold frame, even in safe zones.
        /// </summary>
        static void AmberStuckTick(Player p, float dt, bool safe)
        {
            // Drops pools whose expiry has passed before testing, so a pool that has dried no
            // longer counts.
            drips.RemoveAll(q => q.w < Time.time);
            bool inPool = false;
            // A safe or dead hero never counts as in a pool, so stuckT only decays then.
            if (!safe && !p.dead)
                foreach (var q in drips)
                {
                    float dx = p.Pos.x - q.x, dz = p.Pos.z - q.y;
                    // Both tests must agree: inside a recorded drip circle (q.y holds z, q.z holds
                    // the radius), and WorldGen still reporting honey at the hero's feet.
                    if (dx * dx + dz * dz < q.z * q.z && WorldGen.InHoney(p.Pos)) { inPool = true; break; }
                }
            // sqrMagnitude < 1 means speed under 1 u/s. Dashing never counts as standing still.
            bool still = p.vel.sqrMagnitude < 1f && !p.IsDashing;
            stuckT = inPool && still ? stuckT + dt : Mathf.Max(0f, stuckT - dt * 2f);
            // The warning needs more than 0.8 s of charge, and stuckMsgT limits it to once per 1.5
            // s.
            if (inPool && still && stuckT > 0.8f && Time.time > stuckMsgT)
            {
                stuckMsgT = Time.time + 1.5f;
                Hud.Float(p.Pos + Vector3.up * 2.6f, "THE HONEY HARDENS - MOVE!", Art.Hex("ffb040"), 0.8f);
            }
            // Below 2 s of charge nothing more happens this frame.
            if (stuckT < 2f) return;
            // The charge is cleared before the punishment, so the next encasing needs another full
            // 2 s.
            stuckT = 0f;
            // Damage is sampled at the hero's own position.
            float d = Dmg(p.Pos);
            // Max keeps any longer stun already running.
            p.stunT = Mathf.Max(p.stunT, 1.4f);
            // Unblockable, aimed straight up, for 0.8 of the zone damage.
            p.Damage(new Hit { amount = d * 0.8f, dir = Vector3.up, unblockable = true, sfx = "ice" });
            AmberCocoon.Create(p, 1.4f);
            Hud.Float(p.Pos + Vector3.up * 2.8f, "ENCASED IN AMBER!", Art.Hex("ffb040"), 1f);
            Sfx.Play("seal", 0.6f, 0.05f);
            PixelCamera.Shake(0.15f);
        }

        // Elysium's drift cloud: pollen by day, cinders at night.
        //
        // Every knob is LiveConfig (`ely.drift`, `ely.drift.heroBurn`, `ely.drift.slow`,
        // `ely.drift.doze`, `ely.drift.vuln`, `ely.drift.burn`). Two clouds may drift at once.
        //
        // Lanterns clear it: a cloud that drifts into placed light fades out.
        const int   ElyCloudCap  = 6;
        /// <summary>
        /// Size of the ring of enemies remembered for dozing.
        /// </summary>
        const int   ElyDozeCap   = 48;
        /// <summary>
        /// Cloud radius in world units, used for effects, drawing and ElyInPollen.
        /// </summary>
        const float ElyCloudR    = 4f;
        /// <summary>
        /// Seconds a cloud drifts before it starts to fade.
        /// </summary>
        const float ElyCloudLife = 10f;
        /// <summary>
        /// Seconds of fade-in. Alpha ramps as age / 0.6.
        /// </summary>
        const float ElyCloudIn   = 0.6f;
        /// <summary>
        /// Seconds of fade-out after fading starts. The slot is freed when this runs out.
        /// </summary>
        const float ElyCloudOut  = 0.5f;
        /// <summary>
        /// Drift speed along the wind in units per second. Over a 10 s life a cloud moves 12 units.
        /// </summary>
        const float ElyCloudSpeed = 1.2f;

        // Enemy -> the time it may next be dozed, and whether a fresh doze is armed.
        // A ring of 48 slots: when it wraps, an old enemy is forgotten and may be dozed again.
        static readonly Enemy[] elyDozed  = new Enemy[ElyDozeCap];
        /// <summary>
        /// Time each enemy was last dozed. Set to -99 when a slot is taken, so the 8 s cooldown
        /// passes at once.
        /// </summary>
        static readonly float[] elyDozeAt = new float[ElyDozeCap];
        /// <summary>
        /// Time each doze ends. ElyDozeHit grants the bonus up to 1 s after this.
        /// </summary>
        static readonly float[] elyDozeUntil = new float[ElyDozeCap];
        /// <summary>
        /// Whether the enemy's next qualifying hit earns the vulnerability bonus.
        /// </summary>
        static readonly bool[]  elyDozeArmed = new bool[ElyDozeCap];
        /// <summary>
        /// Ring cursor: the next slot handed to an enemy that has none.
        /// </summary>
        static int  elyDozeNext;
        /// <summary>
        /// Number of true entries in elyDozeArmed. Every change to a flag adjusts this count too,
        /// so ElyDozeHit can skip its scan when it is zero.
        /// </summary>
        static int  elyDozeArmedN;
        /// <summary>
        /// Set the first time clouds form and never cleared, even by Reset, so the tip is requested
        /// once.
        /// </summary>
        static bool elyDriftTipped;

        /// <summary>
        /// Coroutine started by Tick on Elysium. It forms one cloud, and with 40% chance a second
        /// one kept away from the first, then steps both every frame until each has faded. It
        /// checks ElyDriftAllowed only here at the start. Once running, ElyCloudStep applies its
        /// own stop conditions, and those do not include the show windows.
        /// </summary>
        static IEnumerator ElyDrift(Player p)
        {
            if (!ElyDriftAllowed(p)) yield break;
            // -1 means no slot was free or no valid spot was found.
            int a = ElyCloudForm(p, -1);
            // If the first cloud failed, a is -1, so the second is placed with no spot to avoid.
            int b = Random.value < 0.4f ? ElyCloudForm(p, a) : -1;
            // Nothing formed, so the tip is not spent.
            if (a < 0 && b < 0) yield break;
            if (!elyDriftTipped)
            {
                elyDriftTipped = true;
                ElyTips.Want("ely_drift", "POLLEN AND CINDERS",
                    "By day golden pollen drifts over the fields: monsters inside doze for a moment and take more from your next blow, and you slow a little. At night the same cloud burns as cinders: everything inside smoulders. Lure them in. Lanterns clear it.",
                    "ffe08a");
            }
            // Runs until both clouds report they have faded.
            while (a >= 0 || b >= 0)
            {
                float dt = Time.deltaTime;
                // A finished cloud's index is set to -1 so it is not stepped again.
                if (a >= 0 && !ElyCloudStep(a, p, dt)) a = -1;
                if (b >= 0 && !ElyCloudStep(b, p, dt)) b = -1;
                yield return null;
            }
        }

        public static void QaElyDrift(string v) { }

        // The show-case windows of the calendar, kept clear of drift.
        static bool ElyShowNow() {
            // Reads ElyClock.T.
            float t = ElyClock.T;
            // Two half-open windows, [975, 1065) and [1680, 1740) in ElyClock.T units, during
            // which no drift starts.
            return (t >= 975f && t < 1065f) || (t >= 1680f && t < 1740f);
        }
        /// <summary>
        /// Drift starts only on Elysium with a living, non-ghost hero, the elydrift switch not off,
        /// and outside the show windows.
        /// </summary>
        static bool ElyDriftAllowed(Player p) {
            // The show-case windows stay clear for the drama.
            return (World.Map == MapId.Elysium && p && !p.dead && !p.ghost
                    && !LiveConfig.Off("elydrift") && !ElyShowNow());
        }

        /// <summary>
        /// Squared horizontal distance, ignoring y. Callers compare it with r*r to avoid a square
        /// root.
        /// </summary>
        static float ElyFlat2(Vector3 d) { return d.x * d.x + d.z * d.z; }

        // No cloud on unwalkable ground, in safety, in sanctuary or lantern light,
        // or near the arena while a boss fight is on.
        static bool ElyCloudPlaceOk(Vector3 c)
        {
            // Any of these blocks the spot, both when a cloud forms and at each of its half-second
            // checks.
            if (!World.Walkable(c) || World.InSafeZone(c) || ElyWorldState.Sanctuary(c)
                || ElyLight.InPlacedLight(c))
                return false;
            // While the boss is engaged, no cloud may form or remain within 32 units of the arena
            // centre.
            if (Boss.I && Boss.I.Engaged
                && ElyFlat2(c - WorldGen.ArenaCenter) < 32f * 32f)
                return false;
            // All checks passed.
            return true;
        }

        // Small slot pool of drifting clouds.
        class ElyCloud
        {
            /// <summary>
            /// True while the slot holds a cloud. ElyCloudForm may still reclaim it if the cloud
            /// stopped being stepped.
            /// </summary>
            public bool live;
            /// <summary>
            /// Cinder cloud when true, pollen when false. It can flip during the cloud's life.
            /// </summary>
            public bool night;
            /// <summary>
            /// Once set it is never cleared for this cloud. The cloud only fades out from here.
            /// </summary>
            public bool fading;
            /// <summary>
            /// Current centre, with y at 0. It moves along wind every step.
            /// </summary>
            public Vector3 c;
            /// <summary>
            /// Unit horizontal drift direction, fixed at formation.
            /// </summary>
            public Vector3 wind;
            /// <summary>
            /// Seconds since formation. Drives fade-in and the 10 s lifetime.
            /// </summary>
            public float age;
            /// <summary>
            /// Seconds spent fading. At 0.5 the slot is freed.
            /// </summary>
            public float fadeT;
            /// <summary>
            /// Countdown to the next half-second check, where day/night, placement and effects are
            /// handled.
            /// </summary>
            public float checkT;
            /// <summary>
            /// Countdown to the next ambient glow particle.
            /// </summary>
            public float fxT;
            /// <summary>
            /// Frame of the last step. A cloud not stepped for more than 5 frames is treated as
            /// abandoned by ElyCloudForm and ElyInPollen.
            /// </summary>
            public int frame;
            /// <summary>
            /// Decal for the cloud's filled disc. It is made on first draw and hidden when the slot
            /// is freed.
            /// </summary>
            public ElyEvArt.Decal fill;
            /// <summary>
            /// Decal for the cloud's outline ring.
            /// </summary>
            public ElyEvArt.Decal rim;
        }

        /// <summary>
        /// Slots are filled lazily by ElyCloudForm and reused, never removed.
        /// </summary>
        static readonly ElyCloud[] elyClouds = new ElyCloud[ElyCloudCap];

        // Takes a free slot (or one whose drift stopped stepping) and places a cloud upwind of
        // the hero, away from the cloud in `avoid`. Returns the slot or -1.
        static int ElyCloudForm(Player p, int avoid)
        {
            // A live cloud last stepped before this frame is abandoned, for example if its
            // coroutine stopped along with the hero.
            int since = Time.frameCount - 5;
            int slot = -1;
            for (int i = 0; i < ElyCloudCap; i++)
            {
                ElyCloud k = elyClouds[i];
                if (k == null) elyClouds[i] = k = new ElyCloud();
                // Takes the first slot that is empty or abandoned.
                if (!k.live || k.frame < since)
                {
                    // An abandoned cloud still shows its decals, so they are hidden before the
                    // slot is reused.
                    if (k.live) { ElyEvArt.Hide(k.fill); ElyEvArt.Hide(k.rim); k.live = false; }
                    slot = i;
                    break;
                }
            }
            // All six slots hold clouds that are still being stepped.
            if (slot < 0) return -1;
            // Wind is flattened to the ground plane. Near-zero wind falls back to a fixed diagonal
            // so Normalize has a direction.
            Vector3 wind = Foliage.Wind; wind.y = 0;
            if (wind.sqrMagnitude < 0.0001f) wind = new Vector3(-0.7f, 0, -0.7f);
            wind.Normalize();
            // Up to 8 random spots are tried. The slot was already cleared above, so failing
            // leaves it free.
            for (int tries = 0; tries < 8; tries++)
            {
                // The direction is within ±70° of straight upwind, so the wind carries the cloud
                // back toward the hero's starting spot.
                Vector3 upwind = Quaternion.Euler(0, Random.Range(-70f, 70f), 0) * -wind;
                // 10 to 16 units out. At 1.2 u/s, a cloud placed 12 units upwind reaches the
                // hero's old spot just as its 10 s life ends.
                Vector3 c = p.Pos + upwind * Random.Range(10f, 16f); c.y = 0;
                if (!ElyCloudPlaceOk(c)) continue;
                // Keeps the second cloud's centre at least 7 units from the first.
                if (avoid >= 0 && elyClouds[avoid] != null && ElyFlat2(c - elyClouds[avoid].c) < 7f * 7f) continue;
                ElyCloud k = elyClouds[slot];
                k.live = true;
                k.fading = false;
                k.c = c;
                k.wind = wind;
                k.age = 0f;
                k.fadeT = 0f;
                k.checkT = 0f;
                k.fxT = 0f;
                // Stamped now so the new cloud is not immediately seen as abandoned.
                k.frame = Time.frameCount;
                // Day or night is judged at the cloud's own position, and only while ElyRule.On
                // holds.
                k.night = ElyRule.On && ElyClock.Night(c);
                return slot;
            }
            return -1;
        }

        // One frame of a drifting cloud. False once it has faded out.
        static bool ElyCloudStep(int i, Player p, float dt)
        {
            // Advances one cloud one frame and returns false once its fade-out is done and the
            // slot is freed. Drift and drawing happen every frame, but rule checks and effects
            // happen only every 0.5 s.
            ElyCloud k = elyClouds[i];
            if (k == null || !k.live) return false;
            k.frame = Time.frameCount;
            k.age += dt;
            k.c += k.wind * (ElyCloudSpeed * dt);
            // Leaving Elysium, losing the hero, or switching elydrift off starts a fade rather
            // than removing the cloud at once.
            bool gone = World.Map != MapId.Elysium || !p || p.dead || p.ghost || LiveConfig.Off("elydrift");
            if (!k.fading && (gone || k.age >= ElyCloudLife)) k.fading = true;
            // checkT starts at 0, so the first step checks and applies effects immediately. After
            // that it runs twice a second. A fading cloud neither checks nor applies effects.
            if (!k.fading && (k.checkT -= dt) <= 0f)
            {
                k.checkT = 0.5f;
                bool night = ElyRule.On && ElyClock.Night(k.c);
                // Cinders that find daylight start fading with a puff of smoke.
                if (k.night && !night)
                {
                    // cinders at dawn just go out
                    k.fading = true;
                    Fx.Smoke(k.c + Vector3.up * 0.4f, 4, 2.4f, Art.Hex("8a82a0"));
                }
                else if (!k.night && night)
                {
                    // pollen at dusk catches fire
                    k.night = true;
                    RingWave.Spawn(k.c + Vector3.up * 0.1f, Art.Hex("ff9a34"), ElyCloudR, 0.4f, 0.22f, 0.4f);
                    Sfx.PlayAt("fire", k.c, 0.35f, 0.08f);
                }
                // The cloud may have drifted onto blocked ground, into light or sanctuary, or near
                // an engaged boss. Any of these starts the fade.
                if (!k.fading && !ElyCloudPlaceOk(k.c)) k.fading = true;
                // Effects are applied only on a check step, so damage and doze happen at 0.5 s
                // intervals.
                if (!k.fading) ElyCloudApply(k, p);
            }
            // fadeT only grows while fading.
            if (k.fading) k.fadeT += dt;
            // Fade-in times fade-out. Example: age 0.3 gives 0.5, and while fading with fadeT 0.25
            // that is halved again to 0.25.
            float alpha = Mathf.Clamp01(k.age / ElyCloudIn) * (k.fading ? Mathf.Clamp01(1f - k.fadeT / ElyCloudOut) : 1f);
            ElyCloudDraw(k, alpha, dt);
            // After 0.5 s of fading the decals are hidden and the slot is freed for reuse.
            if (k.fading && k.fadeT >= ElyCloudOut)
            {
                ElyEvArt.Hide(k.fill);
                ElyEvArt.Hide(k.rim);
                k.live = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Draws the cloud as two ground discs, fill and rim, at the given alpha, and now and then
        /// emits a glow particle.
        /// </summary>
        static void ElyCloudDraw(ElyCloud k, float alpha, float dt)
        {
            // The decal is remade if it was never made or its object is gone.
            if (k.fill == null || !k.fill.t) k.fill = ElyEvArt.Make("Drift cloud", false, false);
            if (k.rim == null || !k.rim.t) k.rim = ElyEvArt.Make("Drift rim", true, false);
            Color fill = k.night ? Art.Hex("4e4258") : Art.Hex("ffe08a");
            Color rim = k.night ? Art.Hex("ff8a2a") : Art.Hex("fff0b8");
            // Pollen fill peaks at 0.2 alpha, cinder fill at 0.12. The rim peaks at 0.5 for pollen
            // and 0.7 for cinders.
            fill.a = (k.night ? 0.12f : 0.2f) * alpha;
            rim.a = (k.night ? 0.7f : 0.5f) * alpha;
            ElyEvArt.Disc(k.fill, k.c, ElyCloudR, 0.055f, fill);
            ElyEvArt.Disc(k.rim, k.c, ElyCloudR, 0.065f, rim);
            // Short-circuit: while fading, the particle countdown is not even decremented, so a
            // fading cloud emits nothing.
            if (k.fading || (k.fxT -= dt) > 0f) return;
            // The interval scales inversely with FxScale clamped to 0.35–1. FxScale 0.5 gives a
            // 0.5 s gap, and any value at or below 0.35 gives about 0.71 s.
            k.fxT = 0.25f / Mathf.Clamp(MobilePerf.FxScale, 0.35f, 1f);
            // Particles appear within 3.6 units of the centre, inside the 4 unit disc.
            Vector2 o = Random.insideUnitCircle * 3.6f;
            Fx.Glow(k.c + new Vector3(o.x, 0.3f, o.y), k.night ? Art.Hex("ff9a34") : Art.Hex("ffe08a"), 1, 0.15f, k.night ? 1.4f : 0.5f, 0.09f, 1.6f);
        }

        // By day the hero is slowed and monsters doze; at night everything inside smoulders.
        static void ElyCloudApply(ElyCloud k, Player p)
        {
            // The hero is spared inside a safe zone, but enemies there are still affected.
            if (!World.InSafeZone(p.Pos))
            {
                // Reach is the cloud radius plus half the hero's radius.
                float r = ElyCloudR + p.radius * 0.5f;
                if (ElyFlat2(p.Pos - k.c) <= r * r)
                {
                    if (k.night)
                        p.Damage(new Hit { amount = Mathf.Max(1f, p.maxHp * LiveConfig.F("ely.drift.heroBurn", 0.005f, 0f, 0.01f) * 0.5f), isDot = true, unblockable = true, element = Element.Physical, sfx = "" });
                    else
                    {
                        // If no slow is running, the leftover amount is cleared so an expired
                        // stronger slow does not carry over.
                        if (p.slowT <= 0f) p.slowAmt = 0f;
                        // 0.6 s outlasts the 0.5 s gap between checks, so the slow holds without
                        // gaps while the hero stays inside.
                        p.slowT = Mathf.Max(p.slowT, 0.6f);
                        // Max keeps a stronger slow from another source.
                        p.slowAmt = Mathf.Max(p.slowAmt, LiveConfig.F("ely.drift.slow", 0.15f, 0f, 0.3f));
                    }
                }
            }
            // Enemy burn fraction from the LiveConfig knob ely.drift.burn, called with 0.02, 0 and
            // 0.04.
            float burn = LiveConfig.F("ely.drift.burn", 0.02f, 0f, 0.04f);
            float now = Time.time;
            // The unit list comes from Combat.Snapshot. The finally block hands it back through
            // Combat.Release even if a damage call throws.
            List<Unit> units = Combat.Snapshot();
            try
            {
                for (int i = 0; i < units.Count; i++)
                {
                    Enemy e = units[i] as Enemy;
                    // Skips the dead, puppets, bosses, illusions, and any enemy whose soulMode is
                    // set.
                    if (!e || e.dead || e.puppet || e.isBoss || e.illusion || e.soulMode != SoulMode.None) continue;
                    // Enemies count from cloud radius plus half their own radius, like the hero.
                    float r = ElyCloudR + e.radius * 0.5f;
                    // Out of reach.
                    if (ElyFlat2(e.Pos - k.c) > r * r) continue;
                    if (k.night)
                        e.Damage(new Hit { amount = Mathf.Max(1f, e.maxHp * burn * 0.5f), isDot = true, unblockable = true, element = Element.Physical, sfx = "" });
                    else
                        ElyDoze(e, now);
                }
            }
            finally
            {
                Combat.Release(units);
            }
        }

        /// <summary>
        /// Finds the enemy's slot, or gives it the slot under the ring cursor. Eviction forgets the
        /// previous occupant, clears its armed flag and keeps the count in step. At 48 slots, the
        /// 49th new enemy takes the first enemy's slot.
        /// </summary>
        static int ElyDozeSlot(Enemy e)
        {
            for (int i = 0; i < ElyDozeCap; i++)
                if (elyDozed[i] == e) return i;
            // The cursor wraps with modulo, so eviction is strictly oldest-assigned first.
            int s = elyDozeNext;
            elyDozeNext = (elyDozeNext + 1) % ElyDozeCap;
            if (elyDozeArmed[s]) { elyDozeArmed[s] = false; elyDozeArmedN--; }
            elyDozed[s] = e;
            // -99 puts the last doze far in the past, so the cooldown check lets the new enemy
            // doze at once.
            elyDozeAt[s] = -99f;
            elyDozeUntil[s] = -99f;
            return s;
        }

        /// <summary>
        /// Dozes one enemy: it is stunned for the doze time, its next qualifying hit is armed for
        /// the bonus, and a "Zz" floats above it.
        /// </summary>
        static void ElyDoze(Enemy e, float now)
        {
            // Every call claims a slot, even one that ends in the cooldown return.
            int slot = ElyDozeSlot(e);
            // 8 s cooldown per enemy, measured from the start of its last doze. Checks every 0.5 s
            // while it stays in pollen return here until then.
            if (now - elyDozeAt[slot] < 8f) return;     // a bloom is a beat of dazed, not a routine
            float secs = LiveConfig.F("ely.drift.doze", 2f, 1f, 3f)
                         * (e.rare ? 0.5f : 1f);        // rares doze for half as long
            // Start and end are stored for the cooldown and for the bonus window in ElyDozeHit.
            elyDozeAt[slot] = now;
            elyDozeUntil[slot] = now + secs;
            // Re-dozing an already armed enemy leaves the count unchanged.
            if (!elyDozeArmed[slot]) { elyDozeArmed[slot] = true; elyDozeArmedN++; }
            // Max never shortens a longer stun from elsewhere.
            e.stunT = Mathf.Max(e.stunT, secs);
            // The thing everyone actually sees: you made it stop.
            Hud.Float(e.Pos + Vector3.up * (e.height + 0.3f), "Zz", Art.Hex("fff0b8"), 0.8f);
        }

        // The reward, taken at the damage funnel so a blade and a bolt earn it alike.
        // DoT ticks are excluded, or a cloud would spend a doze on your poison ticking.
        public static void ElyDozeHit(Enemy e, ref Hit h)
        {
            // When nothing is armed, the function returns after one compare.
            if (elyDozeArmedN <= 0) return;              // the quiet common case costs a compare
            // Null enemies, damage-over-time ticks and hits of zero or less never spend the armed
            // bonus.
            if (!e || h.isDot || h.amount <= 0f) return;
            // Linear scan of the 48 slots. Only an armed slot belonging to this enemy matches.
            for (int i = 0; i < ElyDozeCap; i++)
                if (elyDozeArmed[i] && elyDozed[i] == e)
                {
                    // Spend it. A blow that lands after the window is plain again.
                    elyDozeArmed[i] = false;
                    // The flag and count are cleared together, so the count stays in step with the
                    // flags.
                    elyDozeArmedN--;
                    float now = Time.time;
                    // A hit more than 1 s after the doze ended still spends the bonus but gets no
                    // multiplier.
                    if (now > elyDozeUntil[i] + 1f) return;
                    // Multiplier from the LiveConfig knob ely.drift.vuln, called with 1.25, 1 and
                    // 1.5. A 40 damage hit at 1.25 becomes 50.
                    h.amount *= LiveConfig.F("ely.drift.vuln", 1.25f, 1f, 1.5f); // the bloom's reward

                    // Wake it: cancel the freeze the cloud asked for if the stun is still the cloud's own.
                    float dozeRest = elyDozeUntil[i] - now;
                    // The stun is cleared only if no more than the doze's remaining time (plus
                    // 0.05) is left on it. Example: doze ends in 1.2 s and stunT is 1.18, so it is
                    // cleared. With stunT 3 from another source it is kept.
                    if (dozeRest > 0f && e.stunT <= dozeRest + 0.05f)
                        e.stunT = 0f;
                    return;
                }
        }

        // Whether a point stands in a live daytime pollen cloud.
        public static bool ElyInPollen(Vector3 p)
        {
            // Pollen exists only on Elysium.
            if (World.Map != MapId.Elysium) return false;
            // Uses the same 5 frame freshness rule as ElyCloudForm, so abandoned clouds do not
            // count.
            int since = Time.frameCount - 5;
            for (int i = 0; i < ElyCloudCap; i++)
            {
                ElyCloud k = elyClouds[i];
                // Only live daytime clouds that are not fading count. Cinders and fading pollen
                // are excluded.
                if (k != null && k.live && !k.night && !k.fading && k.frame >= since)
                {
                    float dx = p.x - k.c.x, dz = p.z - k.c.z;
                    // The plain cloud radius, with no unit radius added, unlike ElyCloudApply.
                    if (dx * dx + dz * dz <= ElyCloudR * ElyCloudR) return true;
                }
            }
            // No qualifying cloud covers the point.
            return false;
        }

        // Lodestar Reaches: scrap boulders roll in from the edge toward the heaviest thing nearby.
        static IEnumerator ScrapDrift(Player p)
        {
            // Sends one to three scrap boulders from random directions toward the heaviest unit
            // near each start, or at the hero if there is none. Each launch is 0.18 s after the
            // last.
            if (!p || p.dead || p.ghost || LiveConfig.Off("lode")) yield break;
            // The integer Random.Range excludes its upper bound, so count is 1, 2 or 3.
            int count = Random.Range(1, 4);
            for (int i = 0; i < count; i++)
            {
                // Any compass direction.
                Vector3 dir = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
                // The start is 14 to 18 units out, snapped to walkable ground (with 60) and
                // resolved with 1.
                Vector3 from = World.Resolve(World.NearestWalkable(p.Pos + dir * Random.Range(14f, 18f), 60), 1f);
                // Searches within 20 units of the start point, not of the hero.
                Unit target = LodeRule.Heaviest(from, 20f, null);
                // The aim is flattened to the ground.
                Vector3 to = (target ? target.Pos : p.Pos) - from; to.y = 0;
                // The lane warning runs to 5 units past the target, capped at 24 units. A target
                // 12 away gives a 17 unit lane, 1.8 wide, for 1 s.
                Telegraph.Rect(from, to.normalized, Mathf.Min(24f, to.magnitude + 5f), 1.8f, 1f, Telegraph.EnemyColor);
                // The boulder's damage is sampled at its start point.
                ScrapDriftBoulder.Create(from, p, 1f, Dmg(from));
                yield return new WaitForSeconds(0.18f);
            }
        }

        // Mirrormere: the lake focuses the sun to a point, then the spot flashes white-hot.
        static Mesh lensDisc;
        /// <summary>
        /// Coroutine for Mirrormere. A lens disc shrinks onto a spot near the hero's path over 1.6
        /// s, then flashes. The flash hits the hero for 0.9 of the damage plus a burn, and units
        /// found by Combat.Circle for 1.8 plus stun and a longer burn.
        /// </summary>
        static IEnumerator Sunflash(Player p)
        {
            // Leads the hero by 0.9 s of velocity, with up to 3 units of jitter.
            Vector3 c = p.Pos + p.vel * 0.9f + new Vector3(Random.Range(-3f, 3f), 0, Random.Range(-3f, 3f));
            // Snapped to walkable ground (with 60) and resolved with 0.5.
            c.y = 0; c = World.Resolve(World.NearestWalkable(c, 60), 0.5f);
            // A spot in a safe zone cancels the whole flash.
            if (World.InSafeZone(c)) yield break;
            // Damage is fixed at the start, so it does not change during the charge.
            float d = Dmg(c);
            var lens = new GameObject("Sunflash").transform;
            lens.position = c + Vector3.up * 0.06f;
            // The disc mesh is built once and kept in the static lensDisc for every later flash.
            if (!lensDisc)
            {
                var m = new MeshBuilder(); m.DiscUV(1f, 28, 0f);
                lensDisc = m.Build("sunLens");
            }
            // This material's colour is changed every frame, and it is destroyed after the flash.
            Material discMat = Art.NewGlowMat("softdisc", new Color(1f, 0.9f, 0.6f, 0.35f));
            Transform disc = Art.MeshObject("lens", lensDisc, discMat, lens).transform;
            Material coreMat = Art.GlowMat("softdisc", new Color(1f, 0.97f, 0.85f, 0.6f));
            Transform core = Art.MeshObject("lensCore", lensDisc, coreMat, lens, Vector3.up * 0.01f).transform;
            Telegraph.Circle(c, 2.2f, 1.6f, Art.Hex("ffe8a0"));
            Hud.Tip("sunflash", "Sunflash", "The lake focuses the sun like a lens: when the light tightens to a point the salt flashes white-hot. Step out - and lead monsters in, it scorches them.", "ffe8a0");
            Sfx.Play("charge", 0.35f, 0.08f);
            // Over the 1.6 s charge the outer disc shrinks from 7.5 to 2.2, the hit radius. The
            // core grows from 0.4 to 1.54 and the alpha rises from 0.18 to 0.55. SmoothStep slows
            // both ends.
            for (float t = 0; t < 1.6f; t += Time.deltaTime)
            {
                float f = Mathf.SmoothStep(0f, 1f, t / 1.6f);
                if (disc) disc.localScale = Vector3.one * Mathf.Lerp(7.5f, 2.2f, f);
                if (core) core.localScale = Vector3.one * Mathf.Lerp(0.4f, 1.54f, f * f);
                if (discMat) discMat.SetColor("_BaseColor", new Color(1f, 0.9f, 0.6f, Mathf.Lerp(0.18f, 0.55f, f)));
                // The chance of a glow rises from 0.3 to 0.8 per frame, and the glows move in from
                // 6 to 2.2 units as the light tightens.
                if (Random.value < 0.3f + f * 0.5f)
                    Fx.Glow(c + new Vector3(Random.Range(-1f, 1f), 0.1f, Random.Range(-1f, 1f)) * Mathf.Lerp(6f, 2.2f, f), Art.Hex("fff0c0"), 1, 0.05f, 0.4f, 0.08f, 0.4f);
                yield return null;
            }
            // The lens object, with its disc and core, is destroyed, along with the per-flash disc
            // material.
            Object.Destroy(lens.gameObject);
            Object.Destroy(discMat);
            ImpactFlash.Spawn(c + Vector3.up * 0.8f, Art.Hex("fff4d8"), 3f, 0.2f, true);
            Fx.Ring(c, Art.Hex("ffe8a0"), 0.4f, 24, 8f, true, 0.12f);
            for (int k = 0; k < 6; k++) Fx.Glow(c + Vector3.up * (0.3f + k * 1.4f), Color.white, 2, 0.15f, 1.5f, 0.14f, 0.45f);
            Fx.Fire(c + Vector3.up * 0.2f, 10, 2.2f * 0.8f, 1.2f, 0.2f);
            Sfx.Play("magic", 0.6f, 0.08f);
            Sfx.Play("fire", 0.35f, 0.08f);
            // The hero is read fresh from Player.I at the moment of the flash.
            Player pl = Player.I;
            if (pl && !pl.dead)
            {
                Vector3 to = pl.Pos - c; to.y = 0;
                // Reach is 2.2 plus half the hero's radius, on the flattened offset.
                if (to.magnitude <= 2.2f + pl.radius * 0.5f)
                {
                    // Fire for 0.9 of the damage, a 0.4 slow for 1.4 s, and a burn of 0.1 × damage
                    // per second for 2 s.
                    pl.Damage(new Hit { amount = d * 0.9f, element = Element.Fire, dir = to, knock = 2f, slow = 0.4f, slowDur = 1.4f, burnDps = d * 0.1f, burnDur = 2f });
                    Hud.Float(pl.Pos + Vector3.up * 2.6f, "DAZZLED", Art.Hex("ffe8a0"), 0.9f);
                    PixelCamera.Shake(0.12f);
                }
            }
            // Units passed to the Combat.Circle callback take twice the hero's burn rate for 3 s
            // and a 0.6 s stun.
            Combat.Circle(c, 2.2f, Team.Player, u => u.Damage(new Hit { amount = d * 1.8f, element = Element.Fire, dir = u.Pos - c, knock = 2f, stun = 0.6f, burnDps = d * 0.2f, burnDur = 3f }));
        }

        /// <summary>
        /// Clears the timers, the gust, and both rifts, destroying any rift ring still present. It
        /// leaves honey pools, the amber charge, Elysium clouds, doze slots and the lantern as they
        /// are.
        /// </summary>
        public static void Reset()
        {
            nextA = 4f; nextB = 6f;
            gustWarn = -1f; gustLeft = 0f;
            for (int i = 0; i < rifts.Length; i++)
            {
                if (rifts[i] != null && rifts[i].ring) Object.Destroy(rifts[i].ring.gameObject);
                rifts[i] = null;
            }
        }

        // Hazard damage scales with the zone's top level (or the hero's level outside zones).
        static float Dmg(Vector3 p)
        {
            // Hazard level is the zone's top level. Outside any zone it is the hero's level, or 30
            // with no hero.
            Zone z = World.ZoneAt(p);
            int lvl = z != null ? z.maxLvl : Player.I ? Player.I.level : 30;
            // Linear in level: level 20 gives 15 + 90 = 105, and level 30 gives 150.
            return 15f + lvl * 4.5f;
        }

        /// <summary>
        /// Hurts only the hero, and only when alive and outside a safe zone. Reach is r plus half
        /// the hero's radius, on the flattened distance. Knockback defaults to 4 and stun to 0.
        /// </summary>
        static void HurtIfInside(Vector3 c, float r, float dmg, Element el, float knock = 4f, float stun = 0f)
        {
            Player p = Player.I;
            if (!p || p.dead || World.InSafeZone(p.Pos)) return;
            Vector3 d = p.Pos - c; d.y = 0;
            if (d.magnitude <= r + p.radius * 0.5f)
                p.Damage(new Hit { amount = dmg, element = el, dir = d, knock = knock, stun = stun });
        }

        /// <summary>
        /// Called once per frame with dt. The map switch picks at most one hazard per timer per
        /// frame, and each firing sets that timer to a fresh random interval.
        /// </summary>
        public static void Tick(float dt)
        {
            Player p = Player.I;
            // Relies on MapId order: every map at or after StarfallWastes counts as a hazard map.
            bool hazardMap = World.Map >= MapId.StarfallWastes;
            // Runs before the early return, so the lantern also switches off when the hero is gone
            // or the map changes.
            UpdateLantern(p);
            // While travelling, choosing a class or in a dungeon, the timers freeze and the
            // per-frame hazard ticks do not run.
            if (!hazardMap || !p || p.dead || Game.Traveling || Game.ChoosingClass || WorldGen.InDungeon(p.Pos)) return;
            bool safe = World.InSafeZone(p.Pos);
            // The timers keep counting in safe zones, but firing needs !safe. A timer that runs
            // out there waits at zero or below and fires on the first frame outside.
            nextA -= dt;
            nextB -= dt;
            switch (World.Map)
            {
                case MapId.StarfallWastes:
                    // Starfall Wastes: a meteor every 2.8 to 5.5 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(2.8f, 5.5f); Meteor(p); }
                    break;
                case MapId.GloomrootHollow:
                    // Gloomroot Hollow: a spore bloom every 4 to 7 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(4f, 7f); SporeBloom(p); }
                    break;
                case MapId.StormspireHeights:
                    // Stormspire Heights: a lightning strike every 2.2 to 4.5 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(2.2f, 4.5f); Lightning(p); }
                    // A new gust is announced only when none is pending (gustWarn < 0), every 9 to
                    // 14 s.
                    if (!safe && nextB <= 0 && gustWarn < 0) { nextB = Random.Range(9f, 14f); GustWarn(p); }
                    // TickGust runs even in safe zones, so a gust already under way keeps pushing
                    // there.
                    TickGust(p, dt);
                    break;
                case MapId.ShatteredRift:
                    // Shattered Rift: a new rift every 7 to 11 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(7f, 11f); OpenRift(p); }
                    // A floor collapse every 5 to 8 s.
                    if (!safe && nextB <= 0) { nextB = Random.Range(5f, 8f); Collapse(p); }
                    // Open rifts keep pulling and hurting even while the hero is in a safe zone.
                    TickRifts(p, dt);
                    break;
                case MapId.AurumSanctum:
                    // Aurum Sanctum: a volley of three sun lances every 5 to 8 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(5f, 8f); SunLances(p); }
                    break;
                case MapId.PetalfallShrines:
                    // Petalfall Shrines: a line of petal blades every 6 to 9 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(6f, 9f); PetalBlades(p); }
                    break;
                case MapId.HollowcrownNecropolis:
                    // Hollowcrown Necropolis: grave hands every 6 to 9 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(6f, 9f); GraveHands(p); }
                    break;
                case MapId.SleepingGiants:
                    // Sleeping Giants: a footfall every 8 to 12 s, the longest interval here.
                    if (!safe && nextA <= 0) { nextA = Random.Range(8f, 12f); Footfall(p); }
                    break;
                case MapId.TidewreckShoals:
                    // Tidewreck Shoals: a rogue wave every 7 to 10 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(7f, 10f); RogueWave(p); }
                    break;
                case MapId.StarweaveObservatory:
                    // Coroutine hazards run on the hero's component, so Unity stops them with it.
                    if (!safe && nextA <= 0) { nextA = Random.Range(7f, 10f); p.StartCoroutine(Starlines(p)); }
                    break;
                case MapId.ThornheartJungle:
                    // Thornheart Jungle: a thornburst every 6 to 9 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(6f, 9f); Thornburst(p); }
                    break;
                case MapId.MidnightCarnival:
                    // Midnight Carnival: a spotlight every 7 to 10 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(7f, 10f); p.StartCoroutine(Spotlight(p)); }
                    break;
                case MapId.SandsOfAeon:
                    // Sands of Aeon: falling ruins every 6 to 9 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(6f, 9f); FallingRuins(p); }
                    break;
                case MapId.HellforgeBastion:
                    // Hellforge Bastion: magma vents every 6 to 9 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(6f, 9f); MagmaVents(p); }
                    break;
                case MapId.WyrmspinePeaks:
                    // Wyrmspine Peaks: a rockslide every 7 to 10 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(7f, 10f); p.StartCoroutine(Rockslide(p)); }
                    break;
                case MapId.FallenHeaven:
                    // Fallen Heaven: a volley of light lances every 7 to 10 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(6f, 9f); p.StartCoroutine(LightLances(p)); }
                    break;
                case MapId.Mirrormere:
                    // Mirrormere: a sunflash every 7 to 10 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(7f, 10f); p.StartCoroutine(Sunflash(p)); }
                    break;
                case MapId.Amberhold:
                    // Amberhold: a honey drip every 6 to 9 s.
                    if (!safe && nextA <= 0) { nextA = Random.Range(6f, 9f); p.StartCoroutine(HoneyDrip(p)); }
                    // Runs every frame on this map, safe or not, so the amber charge can decay in
                    // safety.
                    AmberStuckTick(p, dt, safe);
                    break;
                case MapId.LodestarReaches:
                    if (!safe && nextA <= 0)
                    {
                        // 10 to 16 s scaled by the lode.drift knob over 13. A knob of 13 leaves it
                        // unchanged, and 26 doubles it to 20 to 32 s.
                        nextA = Random.Range(10f, 16f) * LiveConfig.F("lode.drift", 13f, 6f, 30f) / 13f;
                        p.StartCoroutine(ScrapDrift(p));
                    }
                    break;
                case MapId.Elysium:
                    if (!safe && nextA <= 0 && !LiveConfig.Off("elydrift"))
                    {
                        // Interval is the ely.drift knob times 0.8 to 1.2. A knob of 15 gives 12
                        // to 18 s. Runs can overlap, because a cloud lasts about 10.5 s.
                        nextA = LiveConfig.F("ely.drift", 15f, 6f, 30f) * Random.Range(0.8f, 1.2f);
                        p.StartCoroutine(ElyDrift(p));
                    }
                    break;
            }
        }

        // Starfall Wastes: a meteor arcs in and lands on the warning.
        static void Meteor(Player p)
        {
            // Aims 0.7 s ahead of the hero with up to 6 units of jitter. The spot is resolved but
            // not snapped to walkable ground.
            Vector3 c = p.Pos + p.vel * 0.7f + new Vector3(Random.Range(-6f, 6f), 0, Random.Range(-6f, 6f));
            // World.Resolve is applied with 0.5.
            c.y = 0; c = World.Resolve(c, 0.5f);
            float d = Dmg(c);
            // The impact happens in the telegraph's callback, after 1.25 s.
            Telegraph.Circle(c, 2.4f, 1.25f, Art.Hex("ffd06a"), () =>
            {
                ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ffe08a"), 2.6f, 0.18f, true);
                Fx.Ring(c, Art.Hex("ffd06a"), 0.5f, 22, 9f, true, 0.14f);
                Fx.Burst(c + Vector3.up * 0.5f, Art.Hex("e0c8ff"), 22, 9f, 0.12f, 0.6f, 1.2f);
                Fx.Dust(c, 12, 5f, Game.CurrentMapDust);
                // Only the hero takes the impact: full damage, fire, knock 6.
                HurtIfInside(c, 2.4f, d, Element.Fire, 6);
                // The crater burns on afterwards.
                GroundField.Spawn(c, 1.6f, d * 0.12f, 4f, Element.Fire, Team.Enemy, null, false, true);
                Sfx.Play("boom", 0.6f, 0.08f);
                PixelCamera.Shake(0.2f);
                GrassField.Impulse(c, 3f, 1.2f);   // flattens grass out from the impact
            });
            // The lobbed meteor flies for the same 1.25 s as the warning, so it lands as the
            // callback fires. It starts 8 units west, 22 up and 6 north of the target.
            Lob.Spawn(c + new Vector3(-8f, 22f, 6f), c, 1.25f,
                Art.Mat("white", Art.Hex("fff0b0"), new Color(3f, 2.4f, 1f), 0.05f), 0.5f);
        }

        // Aurum Sanctum: three thin gold lances beside the hero (nearly parallel = narrow hit)
        static void SunLances(Player p)
        {
            // Picks a random ground axis and lines up three 2 radius circles along it, 3.4 apart.
            // Neighbours overlap by 0.6. They fire at 1.0, 1.28 and 1.56 s, so the lances land in
            // order along the axis.
            float a = Random.value * Mathf.PI * 2;
            Vector3 side = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            // The middle lance leads the hero by 0.4 s of velocity.
            Vector3 mid = p.Pos + p.vel * 0.4f; mid.y = 0;
            float d = Dmg(mid);
            for (int i = -1; i <= 1; i++)
            {
                // i runs -1, 0, 1, giving offsets of -3.4, 0 and +3.4.
                Vector3 c = World.Resolve(mid + side * (i * 3.4f), 0.5f);
                Telegraph.Circle(c, 2f, 1f + (i + 1) * 0.28f, Art.Hex("ffe08a"), () =>
                {
                    ImpactFlash.Spawn(c + Vector3.up, Art.Hex("fff0b0"), 2.2f, 0.16f, true);
                    Fx.Ring(c, Art.Hex("ffd34a"), 0.4f, 18, 7f, true, 0.12f);
                    for (int k = 0; k < 6; k++) Fx.Glow(c + Vector3.up * (k * 2.5f), Art.Hex("fff0b0"), 2, 0.2f, -2f, 0.12f, 0.5f);
                    // The hero takes 0.85 of the damage with knock 3.
                    HurtIfInside(c, 2f, d * 0.85f, Element.Fire, 3);
                    // Units found by Combat.Circle take 1.6 of the damage with knock 3.
                    Combat.Circle(c, 2f, Team.Player, u => u.Damage(new Hit { amount = d * 1.6f, element = Element.Fire, dir = u.Pos - c, knock = 3 }));
                    Sfx.Play("magic", 0.45f, 0.08f);
                    PixelCamera.Shake(0.1f);
                });
            }
        }

        // Petalfall Shrines: a line of glowing petal blades across the path; monsters caught in it bleed
        static void PetalBlades(Player p)
        {
            // Lays a 16 unit line centred 0.3 s ahead of the hero, along a random direction. After
            // 1.15 s it cuts the hero and makes the units it catches bleed.
            float a = Random.value * Mathf.PI * 2;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            Vector3 start = p.Pos + p.vel * 0.3f; start.y = 0;
            // a0 is the line's start, 8 units back, so the line is centred on the predicted spot.
            Vector3 a0 = start - dir * 8f;
            float d = Dmg(start);
            // The warning is 2 units wide.
            Telegraph.Rect(a0, dir, 16f, 2f, 1.15f, Art.Hex("ff9ac8"), () =>
            {
                for (int k = 0; k <= 16; k += 2) Fx.Glow(a0 + dir * k + Vector3.up * 0.8f, Art.Hex("ffc0d8"), 3, 0.4f, 0.6f, 0.1f, 0.5f);
                Player pl = Player.I;
                if (pl && !pl.dead)
                {
                    Vector3 d2 = pl.Pos - a0; d2.y = 0;
                    float along = Vector3.Dot(d2, dir);
                    // The hero is hit when strictly between 0 and 16 along the line and within 1
                    // unit plus half their radius of it.
                    if (along > 0 && along < 16 && (d2 - dir * along).magnitude < 1f + pl.radius * 0.5f)
                        pl.Damage(new Hit { amount = d * 0.8f, element = Element.Physical, dir = dir, knock = 2 });
                }
                // Units are found with 1.1 radius circles at 1, 3, …, 15 along the line. Each hit
                // sets bleed to 3 s and keeps the higher of the old and new rates.
                for (int k = 1; k <= 15; k += 2) Combat.Circle(a0 + dir * k, 1.1f, Team.Player, u => { u.Damage(new Hit { amount = d * 0.6f, element = Element.Physical, dir = dir, knock = 1f }); u.bleedT = 3f; u.bleedDps = Mathf.Max(u.bleedDps, d * 0.12f); });
                Sfx.Play("hit", 0.5f, 0.08f);
            });
        }

        // Hollowcrown Necropolis: hands burst from graves around you
        static void GraveHands(Player p)
        {
            // Opens three graves: one 0.5 s ahead of the hero and two within 4.5 units of it. They
            // fire at 1.1, 1.25 and 1.4 s, each rooting whoever stands on it.
            Vector3 c0 = p.Pos + p.vel * 0.5f; c0.y = 0;
            float d = Dmg(c0);
            for (int i = 0; i < 3; i++)
            {
                // The first grave always sits on the predicted spot.
                Vector3 c = i == 0 ? c0 : c0 + new Vector3(Random.Range(-4.5f, 4.5f), 0, Random.Range(-4.5f, 4.5f));
                Telegraph.Circle(c, 1.5f, 1.1f + i * 0.15f, Art.Hex("5ff0e0"), () =>
                {
                    Fx.Dust(c, 10, 2.2f, new Color(0.85f, 0.82f, 0.74f, 0.9f));
                    Fx.Glow(c + Vector3.up * 0.6f, Art.Hex("5ff0e0"), 6, 0.6f, 1.4f, 0.1f, 0.5f);
                    Player pl = Player.I;
                    // The hero check uses the full 3D offset, against 1.5 plus half their radius.
                    if (pl && !pl.dead && (pl.Pos - c).magnitude < 1.5f + pl.radius * 0.5f)
                        pl.Damage(new Hit { amount = d * 0.6f, element = Element.Frost, dir = Vector3.up, root = 1.1f });
                    // Units take 0.5 of the damage, and their root runs at least 2 s.
                    Combat.Circle(c, 1.5f, Team.Player, u => { u.Damage(new Hit { amount = d * 0.5f, element = Element.Frost, dir = Vector3.up }); u.rootT = Mathf.Max(u.rootT, 2f); });
                    Sfx.Play("trap", 0.4f, 0.08f);
                });
            }
            Hud.Tip("gravehands", "GRAVE HANDS", "Teal circles are opening graves - the hands hold whoever stands there. Lure monsters onto them!", "ffe08a");
        }

        // Sleeping Giants: the ground shakes, then a giant foot lands on the shadow.
        // A safe square step if you mind your feet; lure monsters under it if you can.
        static void Footfall(Player p)
        {
            // A single large strike, radius 4.2, slightly ahead of the hero. The camera shakes at
            // once as the warning, and the foot lands after 1.8 s.
            Vector3 c = p.Pos + p.vel * 0.6f + new Vector3(Random.Range(-2.5f, 2.5f), 0, Random.Range(-2.5f, 2.5f));
            c.y = 0; float d = Dmg(c);
            PixelCamera.Shake(0.12f);
            Telegraph.Circle(c, 4.2f, 1.8f, Art.Hex("ffb04a"), () =>
            {
                ImpactFlash.Spawn(c + Vector3.up, Art.Hex("e8c890"), 3f, 0.16f, false);
                Fx.Dust(c, 34, 7f, new Color(0.75f, 0.6f, 0.4f, 0.9f));
                Fx.Ring(c, Art.Hex("e8d0a0"), 0.6f, 28, 9f, false, 0.16f);
                // The hero takes 0.9 of the damage, knock 9 and a 0.5 s stun.
                HurtIfInside(c, 4.2f, d * 0.9f, Element.Physical, 9, 0.5f);
                // Units take 1.2 of the damage, knock 8 and a 1 s stun.
                Combat.Circle(c, 4.2f, Team.Player, u => u.Damage(new Hit { amount = d * 1.2f, element = Element.Physical, dir = u.Pos - c, knock = 8, stun = 1f }));
                Sfx.Play("boom", 0.9f, 0.08f);
                PixelCamera.Shake(0.45f);
            });
            Hud.Tip("footfall", "GIANT FOOTFALL", "When the ground shakes, a giant foot is coming down on the amber circle. Get out - or lure monsters under it.", "ffe08a");
        }

        // Tidewreck Shoals: a rogue wave rolls in - a fast wide surge along one axis that knocks you
        // off your feet and soaks the monsters it catches.
        static void RogueWave(Player p)
        {
            // A 24 unit surge along a random direction, centred 0.4 s ahead of the hero. After 1.4
            // s it hurls the hero and soaks the enemies it catches.
            float ang = Random.value * Mathf.PI * 2;
            Vector3 dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            Vector3 mid = p.Pos + p.vel * 0.4f; mid.y = 0;
            Vector3 start = mid - dir * 12f;          // it roars through the spot you stood in
            float d = Dmg(mid);
            // Drawn 4.2 wide. Hits are tested within 2.1 of the centre line.
            Telegraph.Rect(start, dir, 24f, 4.2f, 1.4f, Art.Hex("3ad8e8"), () =>
            {
                for (int k = 0; k <= 24; k += 2) Fx.Splash(start + dir * k, 6, 4f);
                Player pl = Player.I;
                if (pl && !pl.dead)
                {
                    Vector3 d2 = pl.Pos - start; d2.y = 0;
                    float along = Vector3.Dot(d2, dir);
                    // The hero counts within 2.1 plus half their radius, strictly inside the
                    // lane's length.
                    if (along > 0 && along < 24 && (d2 - dir * along).magnitude < 2.1f + pl.radius * 0.5f)
                        pl.Damage(new Hit { amount = d * 0.9f, element = Element.Water, dir = dir, knock = 12 });
                }
                // Loops over a copy of Unit.All, so changes to the collection during the hits do
                // not disturb the loop.
                foreach (var u in Unit.All.ToArray())
                {
                    // Only living non-boss enemies are tested.
                    if (!u || u.dead || u.team != Team.Enemy || u.isBoss) continue;
                    Vector3 d2 = u.Pos - start; d2.y = 0;
                    float along = Vector3.Dot(d2, dir);
                    // Enemies count with their full radius, not half, so they are caught a little
                    // further out than the hero.
                    if (along > 0 && along < 24 && (d2 - dir * along).magnitude < 2.1f + u.radius)
                    {
                        // Enemies take 1.2 of the damage and knock 14. The source is the hero.
                        u.Damage(new Hit { amount = d * 1.2f, element = Element.Water, dir = dir, knock = 14, source = pl });
                        // Wet for at least 4 s.
                        u.wetT = Mathf.Max(u.wetT, 4f);
                    }
                }
                Sfx.Play("water", 0.8f, 0.08f);
                PixelCamera.Shake(0.18f);
            });
            Hud.Tip("roguewave", "ROGUE WAVES", "A wide teal lane means surf is coming through. Step out sideways - monsters caught in it get hurled and soaked.", "ffe08a");
        }

        // Gloomroot Hollow: sickly spore bloom around you that leaves a poison patch
        static void SporeBloom(Player p)
        {
            // Centred up to 5 units from the hero's current spot, with no velocity lead. After 1.4
            // s it puffs and leaves poison ground.
            Vector3 c = p.Pos + new Vector3(Random.Range(-5f, 5f), 0, Random.Range(-5f, 5f)); c.y = 0;
            float d = Dmg(c);
            Telegraph.Circle(c, 2.8f, 1.4f, Elements.Color(Element.Poison), () =>
            {
                Fx.Smoke(c + Vector3.up * 0.5f, 24, 2.8f, new Color(0.4f, 0.95f, 0.75f, 0.7f));
                // The hero takes 0.6 of the damage as poison, knock 1.
                HurtIfInside(c, 2.8f, d * 0.6f, Element.Poison, 1);
                // A 2.6 radius poison field lasts 5 s at 0.18 of the damage.
                GroundField.Spawn(c, 2.6f, d * 0.18f, 5f, Element.Poison, Team.Enemy, null, false, true);
                Sfx.Play("splash", 0.4f, 0.08f);
            });
        }

        // Stormspire Heights: lightning volleys and random wind gusts that shove you
        static void Lightning(Player p)
        {
            // Leads 0.5 s, with up to 5 units of jitter. The 1.9 radius warning lasts 0.95 s.
            Vector3 c = p.Pos + p.vel * 0.5f + new Vector3(Random.Range(-5f, 5f), 0, Random.Range(-5f, 5f));
            c.y = 0; float d = Dmg(c);
            Telegraph.Circle(c, 1.9f, 0.95f, Art.Hex("8fd8ff"), () =>
            {
                // The bolt is only visual. It starts 30 units up, up to 3 units off, and ends just
                // above the spot.
                Bolt.Spawn(c + Vector3.up * 30 + new Vector3(Random.Range(-3f, 3f), 0, Random.Range(-3f, 3f)), c + Vector3.up * 0.1f, 0.35f, 0.3f);
                ImpactFlash.Spawn(c + Vector3.up, Art.Hex("e0f4ff"), 2.2f, 0.14f, true);
                Fx.Ring(c, Art.Hex("8fd8ff"), 0.4f, 16, 7f, true, 0.12f);
                // The hero takes full damage as Arcane, knock 3 and a 0.4 s stun.
                HurtIfInside(c, 1.9f, d, Element.Arcane, 3, 0.4f);
                Sfx.Play("crit", 0.5f, 0.08f);
                Sfx.Play("heavy", 0.4f, 0.08f);
                PixelCamera.Shake(0.15f);
            });
        }
        /// <summary>
        /// Seconds of warning left before the gust. -1 means none pending, the state Tick checks
        /// before announcing another.
        /// </summary>
        static float gustWarn = -1f;
        /// <summary>
        /// Horizontal unit direction of the current gust.
        /// </summary>
        static Vector3 gustDir;
        /// <summary>
        /// Seconds of push left in the current gust.
        /// </summary>
        static float gustLeft;
        /// <summary>
        /// Announces a gust in a random direction. TickGust turns it into 0.9 s of push after 1.1 s
        /// of warning.
        /// </summary>
        static void GustWarn(Player p)
        {
            float a = Random.value * Mathf.PI * 2;
            gustDir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            gustWarn = 1.1f;
            Hud.Callout(p.Pos + Vector3.up * 3f, "GUST INCOMING!", Art.Hex("c8e0ff"), 1.1f);
        }
        /// <summary>
        /// Runs every Stormspire frame. First it counts the warning down with dust blowing in from
        /// 6 units upwind. Then it adds 30 × dt per frame to the hero's knockVel in gustDir, about
        /// 27 units of velocity over the 0.9 s before whatever damping knockVel has.
        /// </summary>
        static void TickGust(Player p, float dt)
        {
            if (gustWarn > 0)
            {
                gustWarn -= dt;
                if (Random.value < 0.5f) Fx.Dust(p.Pos - gustDir * 6f + new Vector3(Random.Range(-4f, 4f), 0.6f, Random.Range(-4f, 4f)), 1, 3f, new Color(0.9f, 0.95f, 1f, 0.6f));
                // The warning ends: it is marked as none pending, so Tick may schedule the next
                // one, and the push starts.
                if (gustWarn <= 0) { gustWarn = -1f; gustLeft = 0.9f; Sfx.Play("dash", 0.6f, 0.08f); }
            }
            if (gustLeft > 0)
            {
                gustLeft -= dt;
                // A dash ignores the push.
                if (!p.IsDashing) p.knockVel += gustDir * 30f * dt;
                for (int i = 0; i < 3; i++) Fx.Dust(p.Pos + new Vector3(Random.Range(-8f, 8f), Random.Range(0.3f, 2f), Random.Range(-8f, 8f)), 1, 7f, new Color(0.9f, 0.95f, 1f, 0.6f));
                GrassField.Impulse(p.Pos + gustDir * 2f, 6f, 0.5f);   // the gust bends grass where you stand
            }
        }

        // Shattered Rift: a swirling rift opens and pulls you in; the floor also collapses ahead of you
        class Rift { public Vector3 c; public float life; public Transform ring; public Light light; }
        /// <summary>
        /// Two fixed rift slots.
        /// </summary>
        static Rift[] rifts = new Rift[2];

        /// <summary>
        /// Opens a rift 6 to 9 units from the hero, lasting 6 s, with a glowing ring and a point
        /// light. If both slots are taken nothing happens, and the timer has already been reset.
        /// </summary>
        static void OpenRift(Player p)
        {
            int slot = rifts[0] == null ? 0 : rifts[1] == null ? 1 : -1;
            if (slot < 0) return;
            float a = Random.value * Mathf.PI * 2;
            Vector3 c = p.Pos + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(6f, 9f); c.y = 0;
            Rift r = new Rift { c = c, life = 6f };
            // Colour components above 1 are passed to UnlitMat.
            Material m = Art.UnlitMat("white", new Color(2.4f, 0.6f, 2.8f, 0.8f), true);
            // The ring object carries the point light, so destroying the ring also removes the
            // light.
            r.ring = Art.MeshObject("riftWell", AuraFx.RingMesh(16, 2.2f, 0.08f), m, null, c + Vector3.up * 0.05f).transform;
            r.light = r.ring.gameObject.AddComponent<Light>(); r.light.type = LightType.Point; r.light.color = Art.Hex("c86aff"); r.light.range = 10f; r.light.intensity = 3f;
            rifts[slot] = r;
            Hud.Callout(c + Vector3.up * 2f, "RIFT", Art.Hex("ff6aff"), 0.9f);
            Sfx.Play("teleport", 0.4f, 0.08f);
        }
        /// <summary>
        /// Ages each rift and animates it. It pulls the hero within 8 units and hurts them within
        /// 1.5. A rift ends when its life runs out or its ring is gone.
        /// </summary>
        static void TickRifts(Player p, float dt)
        {
            for (int i = 0; i < rifts.Length; i++)
            {
                Rift r = rifts[i]; if (r == null) continue;
                r.life -= dt;
                if (r.life <= 0 || !r.ring)
                {
                    // The flash plays only if the ring still exists.
                    if (r.ring) { ImpactFlash.Spawn(r.c + Vector3.up, Art.Hex("ff6aff"), 1.6f, 0.12f, false); Object.Destroy(r.ring.gameObject); }
                    rifts[i] = null; continue;
                }
                // spin pixel-stepped (15 deg quanta), idle bob stays smooth
                r.ring.rotation = Quaternion.Euler(0, Mathf.Floor(Time.time * 120f / 15f) * 15f, 0);
                // Scale pulses ±15%.
                r.ring.localScale = Vector3.one * (1f + 0.15f * Mathf.Sin(Time.time * 6f));
                if (Random.value < 0.5f) Fx.Magic(r.c + new Vector3(Random.Range(-5f, 5f), 0.3f, Random.Range(-5f, 5f)), Art.Hex("c86aff"), 1, 0.05f, 0.4f, 0.08f);
                Vector3 d = r.c - p.Pos; d.y = 0;
                float dist = d.magnitude;
                // The pull grows linearly toward the centre: at 4 units it adds 13 units per
                // second of velocity, and at 8 units nothing. A dash ignores it.
                if (dist < 8f && !p.IsDashing) p.knockVel += d.normalized * (1f - dist / 8f) * 26f * dt;   // the rift sucks you in
                // Damage applies on frames divisible by 15, so the rate follows frame rate: 4 hits
                // a second at 60 fps, each 0.3 of the damage.
                if (dist < 1.5f && Time.frameCount % 15 == 0) p.Damage(new Hit { amount = Dmg(r.c) * 0.3f, element = Element.Arcane, sfx = "" });
            }
        }

        // The floor caves in along the way you are heading.
        static void Collapse(Player p)
        {
            // A 4.5 by 3.6 patch caves in where the hero is heading. It starts 2 units behind the
            // predicted 0.4 s position and fires after 1.1 s.
            Vector3 c = p.Pos + p.vel * 0.4f; c.y = 0;
            // Faster than about 0.7 u/s, the hero's own heading is used. Otherwise world forward.
            Vector3 dir = p.vel.sqrMagnitude > 0.5f ? p.vel.normalized : Vector3.forward;
            float d = Dmg(c);
            Vector3 start = c - dir * 2f;
            Telegraph.Rect(start, dir, 4.5f, 3.6f, 1.1f, Art.Hex("b04aff"), () =>
            {
                Vector3 h = c + dir * 0.25f;
                Fx.Magic(h + Vector3.up * 0.3f, Art.Hex("b04aff"), 30, 2f, -1.2f, 0.1f);
                ImpactFlash.Spawn(h + Vector3.up * 0.5f, Art.Hex("6a2aa0"), 2f, 0.15f, false);
                Player pl = Player.I;
                if (pl && !pl.dead)
                {
                    Vector3 d2 = pl.Pos - start; d2.y = 0;
                    float along = Vector3.Dot(d2, dir);
                    // across is the signed distance from the centre line, using the right-hand
                    // perpendicular to dir.
                    float across = Vector3.Dot(d2, Vector3.Cross(Vector3.up, dir));
                    // The box test does not add the hero's radius: 0 to 4.5 along and 1.8 either
                    // side.
                    if (along >= 0 && along <= 4.5f && Mathf.Abs(across) <= 1.8f)
                        pl.Damage(new Hit { amount = d * 1.1f, element = Element.Arcane, dir = Vector3.up, stun = 0.5f });
                }
                Sfx.Play("boom", 0.5f, 0.08f);
                PixelCamera.Shake(0.2f);
            });
        }

        // Gloomroot Hollow: a soft point light follows the hero.
        static Light lantern;
        /// <summary>
        /// Created once on first need and kept afterwards. It is lit only while a hero exists on
        /// Gloomroot Hollow, and merely disabled elsewhere.
        /// </summary>
        static void UpdateLantern(Player p)
        {
            bool on = p && World.Map == MapId.GloomrootHollow;
            if (on && !lantern)
            {
                var go = new GameObject("HeroLantern");
                lantern = go.AddComponent<Light>();
                lantern.type = LightType.Point; lantern.color = Art.Hex("fff0c8");
                lantern.range = 11f; lantern.intensity = 2.2f;
                // Casts no shadows.
                lantern.shadows = LightShadows.None;
            }
            if (lantern)
            {
                lantern.enabled = on;
                if (on)
                {
                    // Held 2.4 units above the hero each frame.
                    lantern.transform.position = p.Pos + Vector3.up * 2.4f;
                    // subtle flicker via perlin
                    lantern.intensity = 2f + 0.25f * Mathf.PerlinNoise(Time.time * 3f, 0.2f);
                }
            }
        }

        // Midnight Carnival: a spotlight follows you, locks, and a cannon fires on it.
        static IEnumerator Spotlight(Player p)
        {
            // Coroutine for Midnight Carnival. For 1.6 s a ring of light eases after the hero,
            // then locks. A 0.7 s blast warning follows, and the shot hits the hero and the units
            // found by Combat.Circle, 2.3 s after start.
            const float loadSec = 1.6f;
            Vector3 c = p.Pos;
            for (float t = 0; t < loadSec; t += Time.deltaTime)
            {
                // Stops if the hero is destroyed or dies during the chase.
                if (!p || p.dead) yield break;
                // Eases toward the hero by dt × 3.5 of the gap each frame, about 6% at 60 fps, so
                // a moving hero can outrun it.
                c = Vector3.Lerp(c, p.Pos, Time.deltaTime * 3.5f); c.y = 0;
                // The 8 glows are drawn every other frame.
                if ((Time.frameCount % 2) == 0)
                {
                    const float ringR = 2.2f;
                    for (int k = 0; k < 8; k++)
                    {
                        // The ring turns 3 radians per second of charge.
                        float b = k / 8f * Mathf.PI * 2 + t * 3f;
                        Fx.Glow(c + new Vector3(Mathf.Cos(b), 0.1f, Mathf.Sin(b)) * ringR,
                            Art.Hex("fff4c8"), 1, 0.02f, 0f, 0.1f, 0.12f);
                    }
                }
                yield return null;
            }
            // Damage is sampled where the light locked.
            float d = Dmg(c);
            const float blastR = 2.3f;
            Telegraph.Circle(c, blastR, 0.7f, Art.Hex("ffd34a"), () =>
            {
                ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ffd34a"), 2.2f, 0.12f, true);
                Fx.Glow(c + Vector3.up * 1.4f, Art.Hex("ff4a8a"), 16, 1.6f, 3f, 0.12f, 0.7f);
                Fx.Glow(c + Vector3.up * 1.4f, Art.Hex("8ff3ff"), 12, 1.6f, 3f, 0.12f, 0.7f);
                // The hero takes 1.1 of the damage as fire, knock 7 and a 0.3 s stun.
                HurtIfInside(c, blastR, d * 1.1f, Element.Fire, 7f, 0.3f);
                // Units take 1.4 of the damage with knock 8. The source is the hero.
                Combat.Circle(c, blastR, Team.Player, u => u.Damage(new Hit { amount = d * 1.4f, element = Element.Fire, dir = u.Pos - c, knock = 8f, source = Player.I }));
                Sfx.Play("boom", 0.6f, 0.08f);
            }).cancelOnStun = false;
            Hud.Tip("spotlight", "SPOTLIGHT", "When a spotlight starts following you, keep moving: it locks and a cannon fires on it.", "ffe08a");
        }

        // Thornheart Jungle: brambles erupt around you; they bleed and snare.
        static void Thornburst(Player p)
        {
            // Four bramble circles, radius 1.7: the first 0.6 s ahead of the hero, the others
            // within 5 units. They erupt at 1.0, 1.12, 1.24 and 1.36 s.
            Vector3 c0 = p.Pos + p.vel * 0.6f; c0.y = 0;
            float d = Dmg(c0);
            for (int i = 0; i < 4; i++)
            {
                Vector3 c = i == 0 ? c0 : c0 + new Vector3(Random.Range(-5f, 5f), 0, Random.Range(-5f, 5f));
                Telegraph.Circle(c, 1.7f, 1f + i * 0.12f, Art.Hex("8aff6a"), () =>
                {
                    for (int k = 0; k < 6; k++) Fx.Glow(c + new Vector3(Random.Range(-1.2f, 1.2f), 0.3f, Random.Range(-1.2f, 1.2f)), Art.Hex("6ac84a"), 1, 0.05f, 1.6f, 0.12f, 0.4f);
                    Player pl = Player.I;
                    // The hero check uses the full 3D offset, against 1.7 plus half their radius.
                    if (pl && !pl.dead && (pl.Pos - c).magnitude < 1.7f + pl.radius * 0.5f)
                        pl.Damage(new Hit { amount = d * 0.6f, element = Element.Physical, dir = Vector3.up, bleedDps = d * 0.12f, bleedDur = 3f, root = 0.6f });
                    Combat.Circle(c, 1.7f, Team.Player, u =>
                    {
                        u.Damage(new Hit { amount = d * 0.8f, element = Element.Physical, dir = Vector3.up, source = pl });
                        // Units are rooted at least 1.2 s.
                        u.rootT = Mathf.Max(u.rootT, 1.2f);
                        u.bleedT = 3f;
                        // Bleed keeps the higher rate, and its timer resets to 3 s.
                        u.bleedDps = Mathf.Max(u.bleedDps, d * 0.15f);
                    });
                    Sfx.Play("trap", 0.35f, 0.08f);
                }).cancelOnStun = false;
            }
            Hud.Tip("thornburst", "THORNBURST", "Green circles are brambles about to erupt: they bleed and snare. Monsters get caught too.", "ffe08a");
        }

        // Starweave Observatory: a constellation forms around you and its lines ignite in turn.
        static IEnumerator Starlines(Player p)
        {
            // Coroutine for Starweave Observatory. Four stars circle the hero's starting spot, and
            // the four edges of the loop they make fire in turn. Each edge is a 1.2 wide lane that
            // fires 1.1 s after it appears. The edges are started 0.35 s apart, so they fire at
            // 1.1, 1.45, 1.8 and 2.15 s.
            Vector3 o = p.Pos; o.y = 0;
            Vector3[] stars = new Vector3[4];
            float a0 = Random.value * Mathf.PI * 2f;
            for (int i = 0; i < 4; i++)
            {
                // Roughly 90° apart, each turned up to 0.4 rad.
                float a = a0 + i * Mathf.PI * 0.5f + Random.Range(-0.4f, 0.4f);
                // 4 to 7 units from the centre, which stays where the hero was at the start.
                stars[i] = o + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(4f, 7f);
            }
            foreach (var s in stars) Fx.Glow(s + Vector3.up * 0.4f, Art.Hex("ffe08a"), 8, 0.3f, 0.4f, 0.14f, 2f);
            float d = Dmg(o);
            for (int i = 0; i < 4; i++)
            {
                Vector3 start = stars[i];
                // Modulo 4 joins the last star back to the first, closing the loop.
                Vector3 dir = stars[(i + 1) % 4] - start;
                float len = dir.magnitude;
                // The length is floored at 0.01 before dividing, so two coincident stars cannot
                // divide by zero.
                dir /= Mathf.Max(0.01f, len);
                Telegraph.Rect(start, dir, len, 1.2f, 1.1f, Art.Hex("ffe08a"), () =>
                {
                    for (int k = 0; k <= 8; k++) Fx.Glow(start + dir * (len * k / 8f) + Vector3.up * 0.6f, Art.Hex("ffe08a"), 2, 0.1f, 0.4f, 0.12f, 0.4f);
                    Player pl = Player.I;
                    if (pl && !pl.dead)
                    {
                        Vector3 d2 = pl.Pos - start; d2.y = 0;
                        float along = Vector3.Dot(d2, dir);
                        // The hero counts within 0.6 plus half their radius of the edge. The push
                        // is sideways to the edge.
                        if (along > 0 && along < len && (d2 - dir * along).magnitude < 0.6f + pl.radius * 0.5f)
                            pl.Damage(new Hit { amount = d * 0.8f, element = Element.Arcane, dir = Vector3.Cross(Vector3.up, dir), knock = 4 });
                    }
                    foreach (var u in Unit.All.ToArray())
                    {
                        if (!u || u.dead || u.team != Team.Enemy || u.isBoss) continue;
                        Vector3 d2 = u.Pos - start; d2.y = 0;
                        float along = Vector3.Dot(d2, dir);
                        // Enemies count with their full radius and take 1.2 of the damage. Bosses
                        // are skipped.
                        if (along > 0 && along < len && (d2 - dir * along).magnitude < 0.6f + u.radius)
                            u.Damage(new Hit { amount = d * 1.2f, element = Element.Arcane, source = pl, dir = Vector3.Cross(Vector3.up, dir), knock = 4 });
                    }
                    Sfx.Play("magic", 0.35f, 0.08f);
                }).cancelOnStun = false;
                yield return new WaitForSeconds(0.35f);
            }
            Hud.Tip("starlines", "STARLINES", "A constellation forms around you and its lines ignite one after another. Step across a line right after it fires.", "ffe08a");
        }

        // Wyrmspine Peaks rockslide: a stone lane ahead of you rolls boulders down its whole
        // length, 3 waves.
        static readonly List<Unit> rollBuf = new List<Unit>();
        /// <summary>
        /// Coroutine for Wyrmspine Peaks. A 20 unit lane, 2.6 wide, centred 0.5 s ahead of the
        /// hero, warns for 1.2 s. Then three boulders roll its length at 34 units per second, about
        /// 0.6 s each, with 0.25 s gaps. The second telegraph, 2.4 s long, roughly spans the
        /// rolling.
        /// </summary>
        static IEnumerator Rockslide(Player p)
        {
            float ang = Random.value * Mathf.PI * 2f;
            Vector3 dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            Vector3 base0 = p.Pos + p.vel * 0.5f; base0.y = 0;
            float lane = 20f, width = 2.6f;
            Vector3 start = base0 - dir * (lane * 0.5f);
            float d = Dmg(base0);
            // Two phases: the lane greys first and stays greyed the whole slide.
            Telegraph.Rect(start, dir, lane, width, 1.2f, Art.Hex("c8b8a8"), () => { }).cancelOnStun = false;
            Hud.Tip("rockslide", "ROCKSLIDE", "A grey lane means boulders are about to roll down it, one after another. Step out of the lane.", "ffe08a");
            yield return new WaitForSeconds(1.2f);
            // Drawn again, 2.4 s long, for the rolling phase.
            Telegraph.Rect(start, dir, lane, width, 2.4f, Art.Hex("c8b8a8"), () => { }).cancelOnStun = false;
            for (int wave = 0; wave < 3; wave++)
            {
                // A fresh set each wave: each unit is hit at most once per boulder, but can be hit
                // by all three.
                var hitSet = new HashSet<Unit>();
                // The boulder advances 34 × dt per frame, so at 60 fps it covers the lane in about
                // 36 frames.
                for (float t = 0; t < lane; t += 34f * Time.deltaTime)
                {
                    Vector3 c = start + dir * t;
                    Fx.Dust(c, 2, 2.5f, new Color(0.6f, 0.58f, 0.56f, 0.9f));
                    // rollBuf is a shared static buffer. It is refilled every frame and iterated
                    // with no yield inside, so overlapping rockslides do not disturb each other.
                    rollBuf.Clear();
                    rollBuf.AddRange(Unit.All);
                    foreach (var u in rollBuf)
                    {
                        // Skips bosses and training dummies.
                        if (!u || u.dead || u.isBoss || u is TrainingDummy) continue;
                        if (hitSet.Contains(u)) continue;
                        Vector3 dd = u.Pos - c; dd.y = 0;
                        // Hit reach is 1.3 plus half the unit's radius around the boulder's
                        // current point.
                        if (dd.magnitude > 1.3f + u.radius * 0.5f) continue;
                        // Any unit in reach is marked. Units that are neither the hero nor enemies
                        // are marked but take no damage.
                        hitSet.Add(u);
                        // The hero takes 0.8 of the damage, with knock 8 and a 0.3 s stun.
                        if (u == p) p.Damage(new Hit { amount = d * 0.8f, element = Element.Physical, dir = dir + Vector3.up, knock = 8f, stun = 0.3f });
                        else if (u.team == Team.Enemy) u.Damage(new Hit { amount = d * 1.3f, element = Element.Physical, dir = dir + Vector3.up, knock = 10f, stun = 0.6f, source = Player.I });
                    }
                    yield return null;
                }
                Sfx.Play("heavy", 0.5f, 0.08f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        // Hellforge Bastion: vents erupt one after another around you: flame burst + a burn patch.
        static void MagmaVents(Player p)
        {
            // Four vents, radius 1.8: the first on the predicted spot, the others 2.5 to 6 units
            // around it. They erupt at 1.0, 1.25, 1.5 and 1.75 s, each with a flame burst and 3 s
            // of burning ground.
            Vector3 c0 = p.Pos + p.vel * 0.5f; c0.y = 0;
            float d = Dmg(c0);
            for (int i = 0; i < 4; i++)
            {
                float ang = Random.value * Mathf.PI * 2;
                // Each vent after the first picks its own random angle.
                Vector3 c = i == 0 ? c0 : c0 + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * Random.Range(2.5f, 6f);
                Telegraph.Circle(c, 1.8f, 1f + i * 0.25f, Art.Hex("ff7a2a"), () =>
                {
                    Fx.FireSpray(c, Vector3.up, 24, 12f, 0.3f, 0.3f);
                    ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ffb04a"), 1.8f, 0.1f, false);
                    Player pl = Player.I;
                    // The hero check uses the full 3D offset, against 1.8 plus half their radius.
                    if (pl && !pl.dead && (pl.Pos - c).magnitude < 1.8f + pl.radius * 0.5f)
                        pl.Damage(new Hit { amount = d * 0.9f, element = Element.Fire, dir = Vector3.up, knock = 4, burnDps = d * 0.1f, burnDur = 3f });
                    // Units take 1.2 of the damage. Their burn timer resets to 3 s and keeps the
                    // higher rate.
                    Combat.Circle(c, 1.8f, Team.Player, u => { u.Damage(new Hit { amount = d * 1.2f, element = Element.Fire, dir = Vector3.up, source = pl }); u.burnT = 3f; u.burnDps = Mathf.Max(u.burnDps, d * 0.12f); });
                    // The fire field is 1.5 across at 0.15 of the damage for 3 s, on Team.Enemy.
                    GroundField.Spawn(c, 1.5f, d * 0.15f, 3f, Element.Fire, Team.Enemy, null, false, true);
                    Sfx.Play("fire", 0.45f, 0.08f);
                }).cancelOnStun = false;
            }
            Hud.Tip("magmavents", "MAGMA VENTS", "Orange circles are vents about to erupt one after another - and they leave the ground burning.", "ffe08a");
        }
        // Sands of Aeon: blocks drop from the frozen ruins onto gold circles.
        static void FallingRuins(Player p)
        {
            // Three blocks drop: one 0.7 s ahead of the hero, two within 5 units. They land at
            // 1.2, 1.4 and 1.6 s.
            Vector3 c0 = p.Pos + p.vel * 0.7f; c0.y = 0;
            float d = Dmg(c0);
            for (int i = 0; i < 3; i++)
            {
                Vector3 c = i == 0 ? c0 : c0 + new Vector3(Random.Range(-5f, 5f), 0, Random.Range(-5f, 5f));
                // The same delay drives both the falling block and its warning, so they land
                // together.
                float lead = 1.2f + i * 0.2f;
                // The class name is qualified because this class's own Meteor method would
                // otherwise hide the type.
                Jalsafen.Meteor.Spawn(c, lead);
                Telegraph.Circle(c, 1.8f, lead, Art.Hex("ffe08a"), () =>
                {
                    ImpactFlash.Spawn(c + Vector3.up, Art.Hex("e8c890"), 2f, 0.12f, false);
                    Fx.Dust(c, 18, 5f, new Color(0.85f, 0.72f, 0.45f, 0.9f));
                    // The hero's reach is 1.8, and the units' radius is slightly larger at 1.9.
                    HurtIfInside(c, 1.8f, d * 1f, Element.Physical, 6, 0.4f);
                    Combat.Circle(c, 1.9f, Team.Player, u => u.Damage(new Hit { amount = d * 1.4f, element = Element.Physical, dir = u.Pos - c, knock = 6, stun = 0.6f, source = Player.I }));
                    Sfx.Play("boom", 0.6f, 0.08f);
                    // The shake is skipped when the hero is 12 or more units away.
                    if (Player.I && (Player.I.Pos - c).magnitude < 12f) PixelCamera.Shake(0.2f);
                }).cancelOnStun = false;
            }
            Hud.Tip("fallingruins", "FALLING RUINS", "The ruins here hang in frozen time - when a gold circle appears, a block is about to drop on it.", "ffe08a");
        }

        // Fallen Heaven: three light lanes fire one after another.
        static IEnumerator LightLances(Player p)
        {
            // Coroutine for Fallen Heaven. Three parallel lanes, 24 long and 2.4 apart, are
            // centred on the point 0.4 s ahead of the hero. They are started 0.45 s apart and fire
            // 1 s after each start: at 1.0, 1.45 and 1.9 s.
            float ang = Random.value * Mathf.PI * 2f;
            Vector3 dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            // side is perpendicular to the lanes. It sets their spacing and the sideways knock.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 mid = p.Pos + p.vel * 0.4f; mid.y = 0;
            float d = Dmg(mid);
            Hud.Tip("lightlances", "LIGHT LANCES", "Three gold lanes fire one after another. Watch which one is next and step between them.", "ffe08a");
            for (int i = -1; i <= 1; i++)
            {
                // Each lane starts 12 units back, so the lanes are centred on mid.
                Vector3 start = mid + side * (i * 2.4f) - dir * 12f;
                Telegraph.Rect(start, dir, 24f, 1.4f, 1f, Art.Hex("ffe08a"), () =>
                {
                    for (int k = 0; k <= 24; k += 2) Fx.Glow(start + dir * k + Vector3.up * 0.8f, Art.Hex("fff4d0"), 2, 0.1f, 0.4f, 0.12f, 0.35f);
                    Player pl = Player.I;
                    if (pl && !pl.dead)
                    {
                        Vector3 d2 = pl.Pos - start; d2.y = 0;
                        float along = Vector3.Dot(d2, dir);
                        // The hero counts within 0.7 plus half their radius of the lane. Every
                        // lane knocks toward the same side.
                        if (along > 0 && along < 24 && (d2 - dir * along).magnitude < 0.7f + pl.radius * 0.5f)
                            pl.Damage(new Hit { amount = d * 0.9f, element = Element.Arcane, dir = side, knock = 4 });
                    }
                    // also hits enemies in the lane
                    foreach (var u in Unit.All.ToArray())
                    {
                        // Only living non-boss enemies are tested. A copy of Unit.All is used for
                        // the loop.
                        if (!u || u.dead || u.team != Team.Enemy || u.isBoss) continue;
                        Vector3 d2 = u.Pos - start; d2.y = 0;
                        float along = Vector3.Dot(d2, dir);
                        // Enemies count with their full radius and take 1.3 of the damage.
                        if (along > 0 && along < 24 && (d2 - dir * along).magnitude < 0.7f + u.radius)
                            u.Damage(new Hit { amount = d * 1.3f, element = Element.Arcane, source = pl, dir = side, knock = 4 });
                    }
                    Sfx.Play("magic", 0.4f, 0.08f);
                }).cancelOnStun = false;
                // The pause that staggers the three lanes.
                yield return new WaitForSeconds(0.45f);
            }
        }
    }
}
