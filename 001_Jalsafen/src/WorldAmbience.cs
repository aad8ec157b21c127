/*
 * Ambient world effects, each driven every frame from the shared Player.I: a pool of butterflies
 * that appear around the player in chosen zones during daylight, ice spray behind a fast-moving
 * player, a timed sway for banners near the player, and a rock that flies along an arc between two
 * points and then destroys itself. Butterflies and spray are made through static Create calls that
 * parent them under WorldGen.DynRoot. Lob objects come from Spawn and share one static mesh cache.
 * Each component limits its own work with a timer or a distance check.
 */
using UnityEngine;

namespace Jalsafen
{
    // Butterflies: a handful of tiny fluttering dots that float over the
    // given zones in daylight and flee when the player comes close. Up to 6 at a time.
    public class Butterflies : MonoBehaviour
    {
        /// <summary>
        /// Per-butterfly state. t is the body root and wl and wr are the wing pivots. anchor is the
        /// centre the flight path circles. seed sets the phase and the escape heading. life counts
        /// down seconds. flee stays zero until the fly is startled and then counts seconds since.
        /// on marks the slot as in use.
        /// </summary>
        private class Fly
        {
            public Transform t, wl, wr;
            public Vector3 anchor;
            public float seed;
            public float life;
            public float flee;
            public bool on;
        }
        /// <summary>
        /// Fixed pool. Slots are reused by toggling their GameObject, so this array's length caps
        /// how many can show.
        /// </summary>
        readonly Fly[] flies = new Fly[6];
        /// <summary>
        /// Zone names that count as habitat; assigned only in Create.
        /// </summary>
        private string[] zones;

        /// <summary>
        /// Builds the whole pool up front. Each wing hangs 0.06 out from a pivot placed 0.015 to
        /// one side, so turning the pivot about z flaps the wing. Colours cycle by i % 5, so the
        /// sixth fly reuses the first colour.
        /// </summary>
        public static void Create(params string[] zoneNames)
        {
            GameObject go = new GameObject("Butterflies");
            go.transform.SetParent(WorldGen.DynRoot, false);
            Butterflies b = go.AddComponent<Butterflies>();
            b.zones = zoneNames;
            Color[] cols = new Color[] { Art.Hex("ffe07a"), Art.Hex("f8f4ea"), Art.Hex("ffa24a"), Art.Hex("8fc8ff"), Art.Hex("f2a6c8") };
            for (int i = 0; i < b.flies.Length; i++)
            {
                Transform root = new GameObject("butterfly").transform;
                root.SetParent(go.transform, false);
                Color c = cols[i % cols.Length];
                Material wingMat = Art.Mat("white", c, new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f), 0.05f);
                HumanoidRig.Part(root, Vector3.zero, new Vector3(0.025f, 0.025f, 0.1f), Art.Mat("white", Art.Hex("3a2e2a"), null, 0.05f), false);
                // A seed in [0,50) gives each fly its own phase in the flight curves, and through
                // cos and sin its own escape heading.
                Fly fly = new Fly { t = root, seed = Random.value * 50f };
                fly.wl = HumanoidRig.Pivot("wl", root, new Vector3(-0.015f, 0f, 0f));
                fly.wr = HumanoidRig.Pivot("wr", root, new Vector3(0.015f, 0f, 0f));
                HumanoidRig.Part(fly.wl, new Vector3(-0.06f, 0f, 0f), new Vector3(0.11f, 0.01f, 0.12f), wingMat, false);
                HumanoidRig.Part(fly.wr, new Vector3(0.06f, 0f, 0f), new Vector3(0.11f, 0.01f, 0.12f), wingMat, false);
                root.gameObject.SetActive(false);
                b.flies[i] = fly;
            }
        }

        private bool InZones(Vector3 p)
        {
            // No zone counts as outside. Otherwise the zone name must exactly match one listed
            // name.
            Zone z = World.ZoneAt(p);
            if (z == null) return false;
            for (int i = 0; i < zones.Length; i++)
                if (z.name == zones[i]) return true;
            return false;
        }

        private float acc;
        private float zoneT;
        private bool inZone;

        void Update()
        {
            Player p = Player.I;
            bool daylight = DayNight.I != null && DayNight.I.Darkness < 0.45f;
            zoneT -= Time.deltaTime;
            if (zoneT <= 0f)   // zone check is a linear scan — rate-limit it
            {
                // Rechecked every 0.25 s, so zone membership can lag by up to a quarter second.
                zoneT = 0.25f;
                inZone = p != null && InZones(p.Pos);
            }
            // should gates both spawning and staying. When it turns false, every active fly is
            // hidden on that frame.
            bool should = p != null && daylight && inZone;
            float dt = Time.deltaTime;
            acc += dt;
            for (int i = 0; i < flies.Length; i++)
            {
                Fly fl = flies[i];
                if (!fl.on)
                {
                    if (!should) continue;
                    // spawn rarely and far
                    if (Random.value > 0.01f) continue;
                    // The candidate anchor lies on a ring 5 to 12 units from the player. If it
                    // falls outside the zones, the attempt is dropped rather than moved.
                    float ang = Random.value * Mathf.PI * 2f;
                    float dist = Random.Range(5f, 12f);
                    fl.anchor = p.Pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist;
                    if (!InZones(fl.anchor)) continue;
                    fl.life = Random.Range(10f, 22f);
                    fl.flee = 0f;
                    fl.on = true;
                    fl.t.gameObject.SetActive(true);
                    continue;
                }
                fl.life -= dt;
                // p is non-null past the !should test, because should requires it. Squared
                // distances avoid a square root, so 26 * 26 means 26 units from the anchor.
                if (!should || fl.life <= 0f || (p.Pos - fl.anchor).sqrMagnitude > 26f * 26f)
                {
                    fl.on = false;
                    fl.t.gameObject.SetActive(false);
                    continue;
                }
                // Startled within 2.5 units. Setting 0.01 marks flee as started, so the block
                // below begins counting it up.
                if (fl.flee <= 0f && (p.Pos - fl.t.position).sqrMagnitude < 2.5f * 2.5f)
                    fl.flee = 0.01f;
                float t = Time.time + fl.seed;
                // Wander path: ±1.6 sideways and ±0.9 in depth, and height 0.9 to 1.4 from the
                // rectified bob.
                Vector3 pos = fl.anchor + new Vector3(Mathf.Sin(t * 0.7f) * 1.6f, 0.9f + Mathf.Abs(Mathf.Sin(t * 2.3f)) * 0.5f, Mathf.Sin(t * 1.4f) * 0.9f);
                if (fl.flee > 0f)
                {
                    fl.flee += dt;
                    // The flee offset grows linearly. After 1 s it is 3 units along the seed
                    // heading and 2.5 up. Past 3 s, life is zeroed so the next frame despawns the
                    // fly.
                    pos += new Vector3(Mathf.Cos(fl.seed), 0f, Mathf.Sin(fl.seed)) * fl.flee * 3f + Vector3.up * fl.flee * 2.5f;
                    if (fl.flee > 3f) fl.life = 0f;
                }
                Vector3 prev = fl.t.position;
                fl.t.position = pos;
                Vector3 move = pos - prev;
                // The fly faces its travel direction flattened to horizontal. It keeps its forward
                // when motion is nearly vertical, so LookRotation never gets a zero vector.
                if (move.sqrMagnitude > 0.0001f)
                    fl.t.rotation = Quaternion.LookRotation(new Vector3(move.x, 0f, move.z).sqrMagnitude > 0.0001f ? new Vector3(move.x, 0f, move.z) : fl.t.forward);
                float w = 20f + Mathf.Abs(Mathf.Sin(t * 18f)) * 60f;   // lazy flap
                // w runs from 20 to 80 degrees, and opposite signs fold the two wings
                // symmetrically.
                fl.wl.localRotation = Quaternion.Euler(0f, 0f, w);
                fl.wr.localRotation = Quaternion.Euler(0f, 0f, -w);
            }
        }
    }

    // Skating across the pond: ice shaving flies up behind.
    public class IceSkateSpray : MonoBehaviour
    {
        private float t;
        public static void Create()
        {
            GameObject go = new GameObject("IceSkateSpray");
            go.transform.SetParent(WorldGen.DynRoot, false);
            go.AddComponent<IceSkateSpray>();
        }
        void Update()
        {
            Player p = Player.I;
            if (p == null || p.dead) return;
            t -= Time.deltaTime;
            if (t > 0f) return;
            // The timer resets before the ice and speed test, so a failed test still waits 0.07 s.
            t = 0.07f;
            // sqrMagnitude 20 means a speed of about 4.47. Because of this guard, normalizing
            // below never sees a zero vector.
            if (!WorldGen.OnIce(p.Pos) || p.vel.sqrMagnitude < 20f) return;
            Vector3 behind = -p.vel.normalized;
            Fx.Burst(p.Pos + behind * 0.35f + Vector3.up * 0.08f, Art.Hex("e8f4ff"), 2, 1.8f, 0.06f, 0.30f, 0.45f);
            // About one tick in four also leaves frost a little further back.
            if (Random.value < 0.25f) Fx.Frost(p.Pos + behind * 0.4f, 1, 0.3f);
        }
    }

    // Banner sway: gentle wave along the cloth; stronger in gusts. Only while near the player.
    public class BannerSway : MonoBehaviour
    {
        private float acc;
        private float seed;
        void Start() { seed = Random.value * 20f; }
        void Update()
        {
            Player p = Player.I;
            // Beyond 45 units nothing updates and acc does not grow, so the banner holds its last
            // pose.
            if (p == null || (p.Pos - transform.position).sqrMagnitude > 45f * 45f) return;
            acc += Time.deltaTime;
            if (acc < 1f / 15f) return;   // ≤15 Hz
            // acc is reset to zero, not reduced, so leftover time is dropped and updates stay at
            // or below 15 Hz.
            acc = 0f;
            float t = Time.time + seed;
            // gust is 0.6 while the slow sine is negative and up to 1.4 at its peak. For example,
            // yaw can reach 18 * 1.4 = 25.2 degrees.
            float gust = 0.6f + Mathf.Max(0f, Mathf.Sin(t * 0.35f)) * 0.8f;
            transform.localRotation = Quaternion.Euler(Mathf.Sin(t * 3.1f) * 6f * gust, Mathf.Sin(t * 1.7f) * 18f * gust, Mathf.Sin(t * 4.3f) * 4f * gust);
        }
    }

    // Lob: a rock flung along an arc from one point to another.
    public class Lob : MonoBehaviour
    {
        Vector3 from, to; float t, dur, arc; Transform rock;
        /// <summary>
        /// Shared by all Lob instances and keyed by size bucket * 8 + variant. Keys can't collide
        /// because variant is under 8.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Mesh> rocks = new System.Collections.Generic.Dictionary<int, Mesh>();
        public static void Spawn(Vector3 from, Vector3 to, float dur, Material mat, float size, float arc = 5f)
        {
            GameObject go = new GameObject("Lob");
            Lob l = go.AddComponent<Lob>(); l.from = from; l.to = to; l.dur = dur; l.arc = arc;
            l.rock = Art.MeshObject("rock", RockMesh(size), mat, go.transform, Vector3.zero, true).transform;
            go.transform.position = from;
        }
        static Mesh RockMesh(float size)   // rock meshes are cached per size and variant — build once
        {
            // Size is bucketed in steps of 0.05 and clamped to 1..60. For example, size 0.37 gives
            // 7.4, rounded to 7, so the rock is scaled 0.35. variant picks one of five shapes.
            int key = Mathf.Clamp(Mathf.RoundToInt(size * 20f), 1, 60), variant = Random.Range(0, 5);
            Mesh m;
            // The && m test rebuilds a cached mesh that has been destroyed, since Unity objects
            // that are destroyed compare as false.
            if (rocks.TryGetValue(key * 8 + variant, out m) && m) return m;
            MeshBuilder mb = new MeshBuilder();
            mb.Blob(Vector3.zero, Vector3.one * (key / 20f), 101 + variant * 37, 0.25f, false);
            m = mb.Build("lob");
            rocks[key * 8 + variant] = m;
            return m;
        }
        void Update()
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / dur);
            // The lift is sin(k * pi) * arc: zero at both ends and the full arc at k = 0.5, so the
            // rock lands exactly on to.
            transform.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * arc;
            // The rock turns in 30-degree steps, 12 per second on x and 8 per second on y, which
            // makes a choppy tumble.
            rock.localRotation = Quaternion.Euler(Mathf.Floor(t * 12f) * 30f, Mathf.Floor(t * 8f) * 30f, 0f);
            // The rock has already been placed at to on the frame it is destroyed.
            if (k >= 1f) Destroy(gameObject);
        }
    }
}
