/*
 * Ambient world dressing: lake fish that leap, stone shards orbiting a ruin, plaza pigeons that
 * scatter, night shooting stars, point-light culling and watching eyes in the dark. Each effect is
 * a MonoBehaviour that a static Create or Register call builds in code and parents under
 * WorldGen.DynRoot. Most of them do nothing when Player.I is missing or too far away, and several
 * run their logic at a fixed cadence by collecting Time.deltaTime in an acc field. Timers only
 * advance while an effect is running, so a paused effect picks up where it stopped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Occasional fish jumps keeping lakeshores alive.</summary>
    public class LakeLife : MonoBehaviour
    {
        /// <summary>
        /// nextT counts down to the next leap and gives a 2 s delay before the first one; jumpT is
        /// -1 while idle and runs from 0 to 1 during a leap.
        /// </summary>
        Vector3 center; float r; float nextT = 2f; float jumpT = -1f; Transform fish;
        Vector3 from, to;
        Color water = new Color(0.7f, 0.9f, 1f, 0.8f);

        /// <summary>
        /// Builds one fish from two boxes, a body and a thin piece behind it at z -0.26. Each box
        /// comes after its own Sub index, and the material array has two entries. The fish starts
        /// hidden and is only shown for a leap.
        /// </summary>
        public static void Create(Vector3 center, float r)
        {
            var go = new GameObject("LakeLife"); go.transform.SetParent(WorldGen.DynRoot, false);
            var l = go.AddComponent<LakeLife>(); l.center = center; l.r = r;
            var b = new MeshBuilder().Tex(16);
            b.Sub(0); b.Box(Vector3.zero, new Vector3(0.12f, 0.16f, 0.42f));
            b.Sub(1); b.Box(new Vector3(0, 0, -0.26f), new Vector3(0.04f, 0.2f, 0.14f));
            var o = b.Build("lakeFish");
            var mats = new Material[]
            {
                Art.Mat("white", Art.Hex("c8d8e0"), new Color(0.15f, 0.2f, 0.25f), 0.05f),
                Art.Mat("white", Art.Hex("e89a6a"), null, 0.05f),
            };
            var fo = Art.MeshObject("fish", o, mats, go.transform, Vector3.zero, false);
            l.fish = fo.transform; fo.SetActive(false);
        }

        void Update()
        {
            // Beyond 34 m the fish is hidden and any leap in progress is dropped. nextT does not
            // tick down while the player is away.
            if (!Player.I || (Player.I.Pos - center).sqrMagnitude > 34f * 34f)
            {
                if (fish && fish.gameObject.activeSelf) fish.gameObject.SetActive(false);
                jumpT = -1f; return;
            }
            if (jumpT >= 0f)
            {
                // A leap lasts 0.55 s; at 60 fps each frame adds about 0.03, so it takes roughly
                // 33 frames.
                jumpT += Time.deltaTime / 0.55f;
                float k = Mathf.Clamp01(jumpT);
                // The arc height is sin(kπ)·1.1, which is zero at both ends and peaks at 1.1 m
                // when k is 0.5.
                fish.position = Vector3.Lerp(from, to, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 1.1f);
                // The cos term tilts the facing from 3.5 up at take-off, through level at mid-arc,
                // to 3.5 down at entry, so the fish noses up and then dives.
                var diff = to - from + Vector3.up * (Mathf.Cos(k * Mathf.PI) * 3.5f);
                if (diff.sqrMagnitude > 0.01f) fish.rotation = Quaternion.LookRotation(diff);
                // Clamping k to 1 makes the fish finish exactly at to before the exit splash.
                if (k >= 1f)
                {
                    jumpT = -1f; fish.gameObject.SetActive(false);
                    Fx.Splash(to, 7, 2.2f); Fx.Ring(to, water, 0.25f, 12, 1.4f, false);
                }
                return;
            }
            // The countdown only runs between leaps, because the leap branch above returns first.
            // The gap is therefore timed from the end of the previous leap.
            if ((nextT -= Time.deltaTime) > 0f) return;
            nextT = Random.Range(2.5f, 6.5f);
            // The leap start is a random angle at 20–75% of the lake radius.
            float a = Random.value * Mathf.PI * 2f, rr = Random.Range(0.2f, 0.75f) * r;
            from = center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rr;
            float a2 = Random.value * Mathf.PI * 2f;
            to = from + new Vector3(Mathf.Cos(a2), 0, Mathf.Sin(a2)) * Random.Range(1.2f, 2f);
            // A hop that would land beyond 85% of the radius is mirrored back through from. For
            // example, with r = 10, from 7.5 m out and a 2 m outward hop, 9.5 > 8.5, so to becomes
            // 5.5 m out.
            if ((to - center).magnitude > r * 0.85f) to = from - (to - from);
            // Both ends sit 0.17 below the lake centre height, so the fish starts and ends under
            // the surface.
            from.y = to.y = center.y - 0.17f;
            Fx.Splash(from, 5, 2f); Fx.Ring(from, water, 0.2f, 10, 1.2f, false);
            fish.position = from; fish.gameObject.SetActive(true);
            jumpT = 0f;
        }
    }

    /// <summary>Floating stone fragments orbiting a ruin point — animated in code, one set per object.</summary>
    public class RuinShards : MonoBehaviour
    {
        /// <summary>
        /// These two lists are parallel: orbit[i] drives parts[i]. Its x is the orbit radius, y the
        /// height offset, z the start angle and w the signed angular speed in rad/s.
        /// </summary>
        readonly List<Transform> parts = new List<Transform>();
        readonly List<Vector4> orbit = new List<Vector4>();
        float acc, t;

        public static void Create(Vector3 center)
        {
            Create(center, null, null, Art.Hex("bfe8ff"), 6.5f);
        }

        public static void Create(Vector3 center, Material stone, Material rune,
            Color moteColor, float height)
        {
            var go = new GameObject("RuinShards"); go.transform.SetParent(WorldGen.DynRoot, false);
            // The root is raised by height, and the shards orbit in its local space.
            go.transform.position = center + Vector3.up * height;
            var s = go.AddComponent<RuinShards>();
            s.mote = moteColor;
            if (!stone) stone = Art.Mat("brick", Art.Hex("cfc6b6"), null, 0.05f);
            if (!rune) rune = Art.Mat("white", Art.Hex("bfe8ff"), new Color(0.55f, 0.85f, 1.3f), 0.05f);
            for (int i = 0; i < 9; i++)
            {
                // Indices 0, 3 and 6 become runes, giving three unlit runes and six outlined
                // stones.
                bool isRune = i % 3 == 0;
                var b = new MeshBuilder().Tex(32);
                if (isRune) b.Box(Vector3.zero, new Vector3(0.32f, 0.5f, 0.32f), Quaternion.Euler(45, 0, 45));
                else b.Blob(Vector3.zero, new Vector3(0.55f, 0.4f, 0.5f) * Random.Range(0.7f, 1.3f),
                        4200 + i, 0.25f, false);
                var o = Art.MeshObject(isRune ? "rune" : "stone", b.Build((isRune ? "ruinRune" : "ruinStone") + i), isRune ? rune : stone,
                    go.transform, Vector3.zero, !isRune); // runes glow (unlit), rocks catch the light + get outlines
                if (!isRune) Art.AddOutline(o, 0.04f);
                s.parts.Add(o.transform);
                // Start angles are spread 40° apart (2π/9). Speeds are 0.12–0.3 rad/s, with the
                // direction flipping between even and odd indices.
                s.orbit.Add(new Vector4(Random.Range(2.2f, 4.8f), Random.Range(-1.4f, 1.6f), i / 9f * Mathf.PI * 2f,
                    Random.Range(0.12f, 0.3f) * (i % 2 == 0 ? 1 : -1)));
            }
        }

        void Update()
        {
            // Beyond 70 m nothing advances, including t, so the orbits freeze in place.
            if (!Player.I || (Player.I.Pos - transform.position).sqrMagnitude > 70f * 70f) return;
            t += Time.deltaTime; acc += Time.deltaTime;
            // The pose updates at about 15 Hz, and any leftover time past the threshold is
            // discarded.
            if (acc < 1f / 15f) return;
            acc = 0f;
            for (int i = 0; i < parts.Count; i++)
            {
                var o = orbit[i]; float a = o.z + t * o.w;
                // Each shard bobs ±0.35 m, with the index i used as its phase.
                parts[i].localPosition = new Vector3(Mathf.Cos(a) * o.x, o.y + Mathf.Sin(t * 0.9f + i) * 0.35f, Mathf.Sin(a) * o.x);
                parts[i].localRotation = Quaternion.Euler(t * 20f + i * 40f, t * 33f + i * 25f, 0);
            }
            // A 25% chance per 15 Hz tick gives about 3.75 glowing motes per second within ±4 m.
            if (Random.value < 0.25f)
                Fx.Glow(transform.position + new Vector3(Random.Range(-4f, 4f), Random.Range(-1.5f, 1.5f), Random.Range(-4f, 4f)),
                    mote, 1, 0.05f, 0.3f, 0.07f);
        }
        /// <summary>
        /// This is the default mote colour; Create always overwrites it.
        /// </summary>
        Color mote = new Color(0.75f, 0.91f, 1f);
    }

    /// <summary>Pigeons pecking in a specific plaza — scare them and they scatter then come back.</summary>
    public class PlazaPigeons : MonoBehaviour
    {
        /// <summary>
        /// home is a bird's pecking spot, dir is the flat flight direction chosen at take-off, and
        /// phase (0–6) offsets each bird's animation.
        /// </summary>
        class Bird { public Transform t, wl, wr; public Vector3 home, dir; public float phase; }
        readonly List<Bird> birds = new List<Bird>();
        /// <summary>
        /// flyT is -1 while the flock is on the ground and otherwise counts seconds since take-off;
        /// peckT is the clock for the idle animation.
        /// </summary>
        float acc, peckT, flyT = -1f;
        bool hidden, landing; float landT;

        /// <summary>
        /// Birds are scattered at random angles in a ring between rMin and rMax around center.
        /// </summary>
        public static void Create(Vector3 center, float rMin, float rMax, int count)
        {
            var go = new GameObject("PlazaPigeons"); go.transform.SetParent(WorldGen.DynRoot, false);
            go.transform.position = center;
            var s = go.AddComponent<PlazaPigeons>();
            var body = Art.Mat("white", Art.Hex("9aa0ac"), null, 0.05f);
            var wing = Art.Mat("white", Art.Hex("7c828e"), null, 0.05f);
            var collar = Art.Mat("white", Art.Hex("6a9a8a"), null, 0.05f);
            for (int i = 0; i < count; i++)
            {
                float a = Random.value * Mathf.PI * 2f, rr = Random.Range(rMin, rMax);
                var b = new Bird { home = center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rr,
                    phase = Random.value * 6f };
                var t = new GameObject("pigeon").transform; t.SetParent(go.transform, false); t.position = b.home;
                t.rotation = Quaternion.Euler(0, Random.value * 360, 0);
                HumanoidRig.Part(t, new Vector3(0, 0.13f, 0), new Vector3(0.14f, 0.13f, 0.24f), body, false);
                HumanoidRig.Part(t, new Vector3(0, 0.24f, 0.12f), new Vector3(0.09f, 0.1f, 0.09f), collar, false);
                HumanoidRig.Part(t, new Vector3(0, 0.23f, 0.18f), new Vector3(0.03f, 0.03f, 0.05f),
                    Art.Mat("white", Art.Hex("e8b060"), null, 0.05f), false);
                // Wings hang from pivots at the body's sides, so rotating a pivot about z flaps
                // its wing.
                b.wl = HumanoidRig.Pivot("wl", t, new Vector3(-0.07f, 0.17f, 0));
                b.wr = HumanoidRig.Pivot("wr", t, new Vector3(0.07f, 0.17f, 0));
                HumanoidRig.Part(b.wl, new Vector3(-0.08f, 0, -0.02f), new Vector3(0.16f, 0.02f, 0.16f), wing, false);
                HumanoidRig.Part(b.wr, new Vector3(0.08f, 0, -0.02f), new Vector3(0.16f, 0.02f, 0.16f), wing, false);
                b.t = t; s.birds.Add(b);
            }
        }

        void Update()
        {
            if (!Player.I || (Player.I.Pos - transform.position).sqrMagnitude > 40f * 40f) return;
            float dt = Time.deltaTime;
            // flyT and landT advance every frame, before the 15 Hz gate, so flight timing stays
            // exact while the pose updates run at the lower rate.
            acc += dt; if (flyT >= 0f) flyT += dt;
            if (landing) landT += dt;
            if (acc < 1f / 15f) return;
            float step = acc; acc = 0f;
            // Scares are only checked while the flock is at rest. The first bird within 2.6 m of
            // the player, or within 5.5 m while the player moves faster than √60 ≈ 7.7 units/s,
            // launches the whole flock.
            if (flyT < 0f && !landing)
            {
                foreach (var b in birds)
                {
                    var d = Player.I.Pos - b.t.position;
                    if (d.sqrMagnitude < 2.6f * 2.6f || (d.sqrMagnitude < 5.5f * 5.5f && Player.I.vel.sqrMagnitude > 60f))
                    { TakeOff(Player.I.Pos); break; }
                }
            }
            if (flyT >= 0f)
            {
                foreach (var b in birds)
                {
                    // Flight is capped at 3 s; at that point each bird is 18 m along dir and 9.6 m
                    // up.
                    float k = Mathf.Min(flyT, 3f);
                    b.t.position = b.home + b.dir * (k * 6f) + Vector3.up * (k * 3.2f + Mathf.Sin(k * 3f + b.phase) * 0.3f);
                    // Wings flap at 26 rad/s with a 55° swing, and the two wings are mirrored.
                    float flap = Mathf.Sin(Time.time * 26f + b.phase) * 55f;
                    b.wl.localRotation = Quaternion.Euler(0, 0, -flap); b.wr.localRotation = Quaternion.Euler(0, 0, flap);
                }
                if (flyT > 3f && !hidden) { hidden = true; foreach (var b in birds) b.t.gameObject.SetActive(false); }
                // After 12 s the birds come back only once the player is more than 14 m from the
                // plaza. Otherwise they stay hidden and the check repeats every tick.
                if (hidden && flyT > 12f)
                {
                    if ((Player.I.Pos - transform.position).sqrMagnitude > 14f * 14f)
                    {
                        flyT = -1f; hidden = false; landing = true; landT = 0f;
                        foreach (var b in birds) b.t.gameObject.SetActive(true);
                    }
                }
                return;
            }
            if (landing)
            {
                float k = Mathf.Clamp01(landT / 1.6f);
                foreach (var b in birds)
                {
                    // Landing runs over 1.6 s, gliding from 6 m along dir and 4 m up straight to
                    // home. The flapping fades out with 1 - k.
                    b.t.position = Vector3.Lerp(b.home + b.dir * 6f + Vector3.up * 4f, b.home, k);
                    float flap = (1f - k) * Mathf.Sin(Time.time * 20f + b.phase) * 45f;
                    b.wl.localRotation = Quaternion.Euler(0, 0, -flap); b.wr.localRotation = Quaternion.Euler(0, 0, flap);
                }
                if (k >= 1f) landing = false;
                return;
            }
            // The pecking clock only runs while the flock rests.
            peckT += step;
            foreach (var b in birds)
            {
                float peck = Mathf.Sin(peckT * 3f + b.phase);
                // Taking Max with 0 keeps only the positive half of the sine, so birds hop up to 4
                // cm and never sink below home.
                b.t.position = b.home + Vector3.up * Mathf.Max(0f, Mathf.Sin(peckT * 7f + b.phase * 2f)) * 0.04f;
                // When peck exceeds 0.6 the bird pitches 22°. When it exceeds 0.95, 25° of yaw is
                // added on each tick, so the turn builds up while the peak lasts.
                b.t.localRotation = Quaternion.Euler(peck > 0.6f ? 22f : 0f, b.t.localEulerAngles.y + (peck > 0.95f ? 25f : 0f), 0);
            }
        }

        /// <summary>
        /// Each bird flies directly away from the scare point, flattened to the ground plane and
        /// turned by ±25°. A bird standing on the point gets a random direction. One sound plays
        /// for the whole flock.
        /// </summary>
        void TakeOff(Vector3 from)
        {
            flyT = 0f;
            foreach (var b in birds)
            {
                var d = b.home - from; d.y = 0;
                b.dir = (d.sqrMagnitude < 0.01f ? Random.insideUnitSphere : d).normalized;
                b.dir = Quaternion.Euler(0, Random.Range(-25f, 25f), 0) * new Vector3(b.dir.x, 0, b.dir.z).normalized;
                b.t.rotation = Quaternion.LookRotation(b.dir);
                Fx.Burst(b.t.position + Vector3.up * 0.15f, Art.Hex("c8ccd4"), 2, 2f, 0.05f, 0.4f, 0.6f);
            }
            Sfx.Play("dash", 0.25f, 0.08f);
        }
    }

    /// <summary>Shooting stars across the dark night sky, with rare streaks that land nearby as dropped-stars.</summary>
    public class ShootingStars : MonoBehaviour
    {
        /// <summary>
        /// a and b are the streak's start and end, k is its progress from 0 to 1 over dur seconds,
        /// and lands makes the streak finish with Land.
        /// </summary>
        class Streak { public Transform t; public Vector3 a, b; public float k, dur; public bool on, lands; }
        /// <summary>
        /// Three pooled streaks cap how many can be in flight at once.
        /// </summary>
        readonly Streak[] pool = new Streak[3];
        /// <summary>
        /// Counts down seconds until a landing streak. It only ticks while spawning is allowed, so
        /// the first landing needs 50 s of eligible night.
        /// </summary>
        float landT = 50f;
        float acc;

        public static void Create(Color col)
        {
            var go = new GameObject("ShootingStars"); go.transform.SetParent(WorldGen.DynRoot, false);
            var s = go.AddComponent<ShootingStars>();
            // The fallback material glows at three times the base colour.
            var m = FxArt.OrbShell(col) ?? Art.Mat("white", col, new Color(col.r * 3, col.g * 3, col.b * 3), 0.05f);
            for (int i = 0; i < s.pool.Length; i++)
            {
                var t = new GameObject("star").transform; t.SetParent(go.transform, false);
                // The 1.8 m tail extends along -z behind the head, so LookRotation along the
                // travel direction trails it behind.
                HumanoidRig.Part(t, new Vector3(0, 0, -0.9f), new Vector3(0.12f, 0.12f, 1.8f), m, false);
                HumanoidRig.Part(t, Vector3.zero, new Vector3(0.26f, 0.26f, 0.26f), m, false);
                t.gameObject.SetActive(false);
                s.pool[i] = new Streak { t = t };
            }
        }

        void Update()
        {
            var p = Player.I; bool night = DayNight.I && DayNight.I.Darkness > 0.45f;
            float dt = Time.deltaTime;
            // Active streaks move every frame, outside the 0.25 s gate, and finish even after
            // night ends or the player enters a safe zone.
            foreach (var st in pool)
            {
                if (!st.on) continue;
                st.k += dt / st.dur;
                var pos = Vector3.Lerp(st.a, st.b, st.k);
                st.t.position = pos; st.t.rotation = Quaternion.LookRotation(st.b - st.a);
                if (Random.value < 0.35f) Fx.Glow(pos, Art.Hex("ffe8a8"), 1, 0.1f, 0, 0.06f, 0.35f);
                if (st.k >= 1f)
                {
                    st.on = false; st.t.gameObject.SetActive(false);
                    if (st.lands) Land(st.b);
                }
            }
            acc += dt;
            if (acc < 0.25f) return;
            acc = 0f;
            // With no live player, by day or in a safe zone, nothing spawns and landT holds its
            // value.
            if (!p || p.dead || !night || World.InSafeZone(p.Pos)) return;
            bool land = (landT -= 0.25f) <= 0f;
            if (!land && Random.value > 0.05f) return; // rate scaled to the 0.25s cadence: roughly one streak every 5 seconds at night
            Streak slot = null;
            // If all three slots are busy, a due landing keeps landT at or below 0 and tries again
            // on the next tick.
            foreach (var st in pool) if (!st.on) { slot = st; break; }
            if (slot == null) return;
            // dir is the streak's flat travel direction.
            float ang = Random.value * Mathf.PI * 2f; var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
            if (land)
            {
                // Landing target: an unblocked spot outside the safe zone 9-14m away, still inside the world bounds.
                var cand = p.Pos + new Vector3(Random.Range(-1f, 1f), 0, Random.Range(-1f, 1f)).normalized * Random.Range(9f, 14f);
                cand.y = 0;
                if (World.InSafeZone(cand) || World.Blocked(cand, 0.6f) || Mathf.Abs(cand.x) > World.Half - 6f || Mathf.Abs(cand.z) > World.Half - 6f)
                { landT = 3f; return; } // retry shortly rather than wasting the slot
                // After a landing is placed, the next one is 70–110 s of eligible time away.
                landT = Random.Range(70f, 110f);
                // A landing streak drops from 22 m back along dir and 24 m up onto cand in 1.1 s.
                slot.a = cand - dir * 22f + Vector3.up * 24f; slot.b = cand; slot.dur = 1.1f; slot.lands = true;
                Hud.Float(p.Pos + Vector3.up * 2.4f, "A STAR IS FALLING!", Art.Hex("ffe08a"), 1.2f);
            }
            else
            {
                // An ordinary streak centres 20–28 m up, within ±18 m in x and 4–22 m ahead in
                // world z of the player. It is 28 m long and falls 8 m, from +3 to -5 around that
                // centre.
                var c = p.Pos + new Vector3(Random.Range(-18f, 18f), 0, Random.Range(4f, 22f)) + Vector3.up * Random.Range(20f, 28f);
                slot.a = c - dir * 14f + Vector3.up * 3f; slot.b = c + dir * 14f - Vector3.up * 5f;
                slot.dur = Random.Range(0.6f, 0.9f); slot.lands = false;
            }
            slot.k = 0; slot.on = true; slot.t.gameObject.SetActive(true);
        }

        /// <summary>
        /// Plays a flash, a ring, dust and a boom at the impact point, and shakes the camera if the
        /// player is within 18 m. It then spawns a geode flagged lucky and shows a tip.
        /// </summary>
        static void Land(Vector3 c)
        {
            ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("fff0a0"), 2.2f, 0.14f, true);
            Fx.Ring(c, Art.Hex("ffe08a"), 0.3f, 16, 8f, true, 0.12f);
            Fx.Dust(c, 14, 4f, new Color(0.85f, 0.7f, 0.55f, 0.9f));
            Sfx.Play("boom", 0.45f, 0.08f);
            if (Player.I && (Player.I.Pos - c).magnitude < 18f) PixelCamera.Shake(0.2f);
            var b = Breakable.Spawn(c, Breakable.Style.Geode); b.lucky = true;
            Hud.Tip("fallenstar", "FALLEN STAR", "Shooting stars sometimes land nearby at night. Smash the Star Geode for its coins.", "ffe08a");
        }
    }

    /// <summary>Single owner of scene-point lights - every quarter second enables only the ones near the player.</summary>
    public class LightCuller : MonoBehaviour
    {
        /// <summary>
        /// This list is static and shared by every registration; the single culler is created
        /// lazily.
        /// </summary>
        static readonly List<Light> lights = new List<Light>();
        static LightCuller inst;

        public static void Register(Light l)
        {
            if (!l) return;
            lights.Add(l);
            // A destroyed culler also fails the !inst test, so a new one is made on the next
            // registration.
            if (!inst) { var go = new GameObject("LightCuller"); go.transform.SetParent(WorldGen.DynRoot, false); inst = go.AddComponent<LightCuller>(); }
        }

        float acc;
        void Update()
        {
            acc += Time.deltaTime; if (acc < 0.25f) return; acc = 0f;
            var p = Player.I; if (!p) return;
            Vector3 pp = p.Pos;
            // Iterating backwards lets RemoveAt prune destroyed lights without skipping an entry.
            for (int i = lights.Count - 1; i >= 0; i--)
            {
                var l = lights[i];
                if (!l) { lights.RemoveAt(i); continue; }
                var d = l.transform.position - pp; d.y = 0;
                // Only horizontal distance counts. A light with range 10 stays enabled within 50
                // m.
                float cull = 40f + l.range;
                l.enabled = d.sqrMagnitude < cull * cull;
            }
        }
    }

    /// <summary>Pairs of pale eyes around the player in one zone, on dark nights — they stare, blink, and vanish when you get close.</summary>
    public class WatchingEyes : MonoBehaviour
    {
        /// <summary>
        /// life is the seconds left before a pair hides, and blinkT counts down to the next blink.
        /// </summary>
        class Pair { public Transform root, l, r; public float life, blinkT; public bool on; }
        readonly Pair[] pairs = new Pair[4];
        string zone;
        float acc;

        public static void Create(string zoneName, Color eye)
        {
            var go = new GameObject("WatchingEyes"); go.transform.SetParent(WorldGen.DynRoot, false);
            var w = go.AddComponent<WatchingEyes>(); w.zone = zoneName;
            var m = Art.Mat("white", eye, new Color(eye.r * 2.2f, eye.g * 2.2f, eye.b * 2.2f), 0.05f);
            for (int i = 0; i < w.pairs.Length; i++)
            {
                var root = new GameObject("eyes").transform; root.SetParent(go.transform, false);
                var pr = new Pair { root = root };
                pr.l = HumanoidRig.Part(root, new Vector3(-0.11f, 0, 0), new Vector3(0.08f, 0.06f, 0.02f), m, false).transform;
                pr.r = HumanoidRig.Part(root, new Vector3(0.11f, 0, 0), new Vector3(0.08f, 0.06f, 0.02f), m, false).transform;
                root.gameObject.SetActive(false);
                w.pairs[i] = pr;
            }
        }

        void Update()
        {
            // Ticks run at about 10 Hz; step is the real time elapsed, so life and blink timers
            // stay accurate.
            acc += Time.deltaTime; if (acc < 0.1f) return;
            float step = acc; acc = 0f;
            var p = Player.I;
            Zone z = p ? World.ZoneAt(p.Pos) : null;
            bool night = DayNight.I && DayNight.I.Darkness > 0.55f;
            // Whenever these conditions fail, every visible pair is hidden quietly, without the
            // startled glow.
            bool active = p && !p.dead && night && z != null && z.name == zone;
            foreach (var pr in pairs)
            {
                if (!active) { if (pr.on) Hide(pr, false); continue; }
                if (!pr.on)
                {
                    // Each hidden pair has a 4% chance per tick, about 0.4 per second, to appear
                    // 9–15 m from the player. A spot outside the zone just waits for a later roll.
                    if (Random.value > 0.04f) continue;
                    float ang = Random.value * Mathf.PI * 2f, rr = Random.Range(9f, 15f);
                    var pos = p.Pos + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * rr;
                    if (World.ZoneAt(pos) != z) continue; // must be inside this zone
                    pr.root.position = pos + Vector3.up * Random.Range(0.5f, 1.3f);
                    pr.life = Random.Range(4f, 9f); pr.blinkT = Random.Range(0.8f, 2.5f); pr.on = true;
                    pr.root.gameObject.SetActive(true);
                }
                else
                {
                    var dir = p.Pos - pr.root.position; dir.y = 0;
                    // This turns the pair's forward axis away from the player.
                    if (dir.sqrMagnitude > 0.01f) pr.root.rotation = Quaternion.LookRotation(-dir);
                    pr.life -= step; pr.blinkT -= step;
                    // Once blinkT passes 0 the eyes squash to 15% height. After another 0.15 s a
                    // new 1.2–3 s interval starts, so at 10 Hz a blink lasts one or two ticks.
                    float s = pr.blinkT < 0f ? 0.15f : 1f;
                    if (pr.blinkT < -0.15f) pr.blinkT = Random.Range(1.2f, 3f);
                    pr.l.localScale = pr.r.localScale = new Vector3(1, s, 1);
                    // The pair hides when its life runs out or the player comes within 6 m. Only
                    // the proximity case counts as startled.
                    if (pr.life <= 0f || dir.sqrMagnitude < 6f * 6f) Hide(pr, dir.sqrMagnitude < 6f * 6f);
                }
            }
        }

        void Hide(Pair pr, bool startled)
        {
            // A startled pair leaves a reddish glow burst where it vanished.
            if (startled) Fx.Glow(pr.root.position, Art.Hex("ff6a4a"), 3, 0.6f, 0.4f, 0.06f, 0.4f);
            pr.on = false; pr.root.gameObject.SetActive(false);
        }
    }
}
