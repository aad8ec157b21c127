using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Elysium alive: petals drift from the grove trees, dove flocks cross the valley by day
    /// and crows circle overhead at night, the boughs sway with the island's wind.
    /// After dark a hero flame, a blessing beam and a darkness vignette follow the player.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class ElyLife21 : MonoBehaviour
    {
        static ElyLife21 instance;
        Light flame;
        Transform bless;               // blessing: god-ray shaft + gather pool + motes
        Transform pool;
        Material shaftOuter, shaftCore, poolMat, moteMat;
        float petalAcc;
        float flicker, flickerT;               // the flame breathes: candle, not spotlight
        float smoothNight;                     // night as a living curve, never a step
        static readonly int DarkId = Shader.PropertyToID("_ElyDark");
        static readonly int BeamId = Shader.PropertyToID("_ElyBeam");

        readonly Flight[] flights = new Flight[2];
        readonly Transform[] motes = new Transform[10];

        public static void Ensure()
        {
            if (instance) return;
            instance = new GameObject("ElyLife21").AddComponent<ElyLife21>();
        }

        Mesh bodyMesh, wingMesh;
        Material dove, doveWing, crow, crowEye;

        void OnDestroy()
        {
            // Zeroing the globals here keeps the darkness and beam from lingering on screen after
            // this object is gone.
            Shader.SetGlobalVector(DarkId, Vector4.zero);
            Shader.SetGlobalVector(BeamId, Vector4.zero);
            if (shaftOuter) Destroy(shaftOuter);
            if (shaftCore) Destroy(shaftCore);
            if (poolMat) Destroy(poolMat);
            if (moteMat) Destroy(moteMat);
            if (instance == this) instance = null;
            // Birds own their meshes/materials (shared with nothing else) — their GameObjects
            // die with this one; the meshes are tiny and one-per-scene.
        }

        void Start()
        {
            // a dove seen close: round body, a head, a beak and a forked tail;
            // the wings are separate meshes so they can beat.
            MeshBuilder bb = new MeshBuilder().Tex(32);
            bb.Box(new Vector3(0f, 0f, 0f), new Vector3(0.16f, 0.14f, 0.42f));   // chest + belly
            bb.Box(new Vector3(0f, 0.03f, 0.25f), new Vector3(0.12f, 0.12f, 0.14f)); // head
            bb.Box(new Vector3(0f, -0.01f, 0.35f), new Vector3(0.05f, 0.04f, 0.1f)); // beak
            bb.Box(new Vector3(0f, 0.02f, -0.3f), new Vector3(0.2f, 0.03f, 0.2f));   // forked tail
            bodyMesh = bb.Build("elyBirdBody");
            MeshBuilder wb = new MeshBuilder().Tex(32);
            wb.Box(new Vector3(0.24f, 0f, 0f), new Vector3(0.44f, 0.03f, 0.26f));   // wing span
            wb.Box(new Vector3(0.52f, 0f, -0.03f), new Vector3(0.2f, 0.025f, 0.18f)); // wing tip flick
            wingMesh = wb.Build("elyBirdWing");
            dove = Art.Mat("white", Art.Hex("f6f1e6"), null, 0.05f);
            doveWing = Art.Mat("white", Art.Hex("e6dcc4"), null, 0.05f);
            crow = Art.Mat("white", Art.Hex("17121c"), null, 0.05f);
            crowEye = Art.Mat("white", Art.Hex("ff7a1e"), Art.Hex("ff7a1e") * 2f, 0.05f);
            for (int i = 0; i < flights.Length; i++)
            {
                // Flights are staggered at 4 s and 13 s, so the two flocks never set off together.
                flights[i] = new Flight { wait = 4f + i * 9f };
                int n = i == 0 ? 6 : 4;       // a larger first flock, a smaller second
                for (int k = 0; k < n; k++) flights[i].birds.Add(MakeBird(k));
            }
            GameObject fo = new GameObject("ElyHeroFlame"); fo.transform.SetParent(transform, false);
            flame = fo.AddComponent<Light>();
            flame.type = LightType.Point;
            flame.shadows = LightShadows.None;   // a soft fill light, it casts no shadows
            flame.color = Art.Hex("ffd58a");
            flame.range = 11f;                    // the flame pushes night back and finds edges
            flame.intensity = 0f;
            flame.enabled = false;
            BuildBlessing();
        }

        void BuildBlessing()
        {
            // Without FxArt, bless stays null; Blessing checks for that and returns, while the
            // flame goes on without it.
            if (!FxArt.Ready) return;   // bare machine: the hero flame still stands alone
            bless = new GameObject("ElyBlessing").transform;
            bless.SetParent(transform, false);
            // one upright quad, both faces; the shader does the beam pattern
            MeshBuilder s = new MeshBuilder();
            Vector3 sl = new Vector3(-1f, 0f, 0f), sr = new Vector3(1f, 0f, 0f);
            // The second quad winds the other way so the shaft shows from both sides without
            // relying on culling settings.
            s.QuadUV(sl, sl + Vector3.up, sr + Vector3.up, sr,
                     new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            s.QuadUV(sr, sr + Vector3.up, sl + Vector3.up, sl,
                     new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0f));
            Mesh shaftMesh = s.Build("elyBlessShaft");
            shaftOuter = FxArt.Mat(FxArt.Shaft, true, 14f, 0.2f, 1.1f, 1f);
            shaftCore = FxArt.Mat(FxArt.Shaft, true, 14f, 0.35f, 1.2f, 1f);
            Art.MeshObject("shaftOuter", shaftMesh, shaftOuter, bless);
            Art.MeshObject("shaftCore", shaftMesh, shaftCore, bless);
            // the lit floor where remembrances gather
            MeshBuilder disc = new MeshBuilder();
            disc.DiscUV(1f, 20);
            poolMat = FxArt.Mat(FxArt.Orb, true, 12f, 0.25f, 1.1f, 1f);
            pool = Art.MeshObject("pool", disc.Build("elyBlessPool"), poolMat, transform).transform;
            // motes: unlit additive quads lifting through the beam
            moteMat = FxArt.Mat(FxArt.Orb, true, 3f, 0.8f, 2f, 1.2f, 0f, 0.3f);
            moteMat.SetColor("_BaseColor", new Color(1f, 0.9f, 0.6f, 1f));
            MeshBuilder mq = new MeshBuilder();
            mq.QuadUV(new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                      new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                      new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            Mesh moteMesh = mq.Build("elyBlessMote");
            for (int i = 0; i < motes.Length; i++)
                motes[i] = Art.MeshObject("mote", moteMesh, moteMat, bless).transform;
            bless.gameObject.SetActive(false);
            pool.gameObject.SetActive(false);
        }

        void Blessing(Player p, float n)
        {
            if (!bless) return;
            // Below 0.03 the beam, pool and motes are switched off entirely, and SetActive is
            // called only when the state actually changes.
            bool on = n > 0.03f;
            // Pool sits under this transform, not under bless, so it has to be toggled alongside.
            if (bless.gameObject.activeSelf != on) { bless.gameObject.SetActive(on); pool.gameObject.SetActive(on); }
            if (!on) return;
            float t = Time.time, b = n * LiveConfig.F("ely.bless", 1f, 0f, 1.5f);
            // Flicker runs 0.86 to 1.08, so (flicker - 1) * 0.3 adds -0.042 to +0.024 on top of
            // the 0.80 to 0.96 sine breath; beam, shaft and pool all share this factor.
            float fb = 0.88f + Mathf.Sin(t * 1.7f) * 0.08f + (flicker - 1f) * 0.3f;
            bless.position = p.Pos + Vector3.up * 0.05f;
            // yaw-only billboarding: billboard the way you face, never the pitch
            Camera cam = PixelCamera.I ? PixelCamera.I.cam : Camera.main;
            float yaw = cam ? cam.transform.eulerAngles.y : 0f;
            // Only the camera yaw is copied, so the quad keeps standing upright; the fixed -4
            // degree roll leans the shaft slightly.
            bless.rotation = Quaternion.Euler(0f, yaw, -4f);
            shaftOuter.SetColor("_BaseColor", new Color(1f, 0.84f, 0.5f, 0.16f * b * fb));
            shaftCore.SetColor("_BaseColor", new Color(1f, 0.95f, 0.8f, 0.2f * b * fb));
            pool.position = p.Pos + Vector3.up * 0.06f;
            float pr = 3.3f * (0.96f + Mathf.Sin(t * 1.1f) * 0.04f);
            pool.localScale = new Vector3(pr, 1f, pr);
            poolMat.SetColor("_BaseColor", new Color(1f, 0.85f, 0.5f, 0.14f * b * fb));
            for (int i = 0; i < motes.Length; i++)
            {
                // Each mote climbs at 0.22, 0.27 or 0.32 of a cycle per second and starts offset
                // by i * 0.137, so the ten motes never rise in lockstep; Repeat wraps them back to
                // the floor.
                float rise = Mathf.Repeat(t * (0.22f + (i % 3) * 0.05f) + i * 0.137f, 1f);
                float ang = i * 2.4f + t * 0.4f, rad = 0.35f + (i % 4) * 0.22f;
                motes[i].localPosition = new Vector3(Mathf.Cos(ang) * rad, 0.2f + rise * 3.4f,
                                                     Mathf.Sin(ang) * rad);
                // Sin(rise * PI) is zero at the bottom and top of the climb, so motes swell and
                // fade instead of popping; Max keeps the scale above zero.
                float sz = 0.11f * Mathf.Sin(rise * Mathf.PI) * (0.7f + (i % 2) * 0.5f);
                motes[i].localScale = Vector3.one * Mathf.Max(0.001f, sz);
                if (cam) motes[i].rotation = cam.transform.rotation;
            }
        }

        Bird MakeBird(int i)
        {
            Transform t = new GameObject("elyBird").transform;
            t.SetParent(transform, false);
            // Birds pair off on alternate sides: i = 0,1 sit at ±0.9, i = 2,3 at ±2.0 and i = 4,5
            // at ±3.1, while lag runs 0, 1.2, 1.2, 2.4, 2.4, 3.6, forming a V behind the leader.
            Bird b = new Bird { t = t, phase = i * 1.7f, side = (i % 2 == 0 ? 1f : -1f) * (0.9f + (i / 2) * 1.1f),
                                lag = ((i + 1) / 2) * 1.2f };
            GameObject bodyD = Art.MeshObject("body", bodyMesh, dove, t);
            GameObject bodyN = Art.MeshObject("bodyNight", bodyMesh, crow, t);
            // The eye strip reuses the body mesh, squashed to a thin sliver at the head.
            GameObject eyes = Art.MeshObject("eyes", bodyMesh, crowEye, t, new Vector3(0f, 0.05f, 0.26f));
            eyes.transform.localScale = new Vector3(0.85f, 0.25f, 0.2f);
            b.wingL = new GameObject("wingL").transform; b.wingL.SetParent(t, false);
            b.wingL.localPosition = new Vector3(0.07f, 0.04f, 0f);
            b.wingR = new GameObject("wingR").transform; b.wingR.SetParent(t, false);
            b.wingR.localPosition = new Vector3(-0.07f, 0.04f, 0f);
            // A negative x scale mirrors the left wing mesh to make the right wing.
            b.wingR.localScale = new Vector3(-1f, 1f, 1f);
            GameObject wL = Art.MeshObject("w", wingMesh, doveWing, b.wingL);
            GameObject wR = Art.MeshObject("w", wingMesh, doveWing, b.wingR);
            GameObject wLn = Art.MeshObject("wn", wingMesh, crow, b.wingL);
            GameObject wRn = Art.MeshObject("wn", wingMesh, crow, b.wingR);
            b.day = new Renderer[] { bodyD.GetComponent<MeshRenderer>(), wL.GetComponent<MeshRenderer>(), wR.GetComponent<MeshRenderer>() };
            b.night = new Renderer[] { bodyN.GetComponent<MeshRenderer>(), eyes.GetComponent<MeshRenderer>(), wLn.GetComponent<MeshRenderer>(), wRn.GetComponent<MeshRenderer>() };
            // Birds start hidden; Birds switches them on only when their flight launches.
            t.gameObject.SetActive(false);
            return b;
        }

        sealed class Bird
        {
            public Transform t, wingL, wingR;
            public Renderer[] day, night;
            public float phase, side, lag;
        }
        sealed class Flight
        {
            public readonly List<Bird> birds = new List<Bird>();
            public Vector3 from, to;
            public float t, dur, wait, height;
            public bool circling;
            public float angle, radius;
        }

        void LateUpdate()
        {
            Player p = Player.I;
            if (World.Map != MapId.Elysium || !p)
            {
                Shader.SetGlobalVector(DarkId, Vector4.zero);
                Shader.SetGlobalVector(BeamId, Vector4.zero);
                // Leaving the map destroys this object; OnDestroy then clears the globals and the
                // static instance, so Ensure can build a new one later.
                if (World.Map != MapId.Elysium) Destroy(gameObject);
                return;
            }
            float dt = Time.deltaTime;
            float night = Mathf.Clamp01(ElyWorld.LocalNight01);
            // smoothNight moves at most half a unit per second, so a full swing from 0 to 1 (or
            // back) takes two seconds whatever the frame rate.
            smoothNight = Mathf.MoveTowards(smoothNight, night, dt * (1f / 2f)); // ~2s morph
            bool indoors = WorldGen.InDungeon(p.Pos);
            Petals(p, dt, night, indoors);
            Birds(p, dt, night, indoors);
            Dark(p, dt, indoors);
            Boughs(p);
        }

        // Grove boughs near the player sway with the live Foliage.Gust signal: a stronger
        // gust, a wider sway, each tree on its own phase.
        void Boughs(Player p)
        {
            List<Transform> bs = WorldGen.ElyBoughs;
            float amp = LiveConfig.F("ely.boughSway", 2.2f, 0f, 6f) * (0.6f + Foliage.Gust * 1.6f);
            float t = Time.time;
            for (int i = 0; i < bs.Count; i++)
            {
                Transform b = bs[i];
                if (!b) continue;
                Vector3 bp = b.parent.position;
                float dx = bp.x - p.Pos.x, dz = bp.z - p.Pos.z;
                // 900 is 30 squared: only boughs within 30 units of the player are moved.
                if (dx * dx + dz * dz > 900f) continue; // only the island you're on
                // 2.399 rad is close to the golden angle, so neighbouring trees land far apart in
                // phase.
                float s = i * 2.399f; // golden: each tree flutters on its own breath
                b.localRotation = Quaternion.Euler(
                    Mathf.Sin(t * 1.3f + s) * amp,
                    Mathf.Sin(t * 0.7f + s * 1.7f) * amp * 1.4f,
                    Mathf.Cos(t * 1.05f + s * 0.6f) * amp);
            }
        }

        // petals only shed themselves near the player, from real living trees
        void Petals(Player p, float dt, float night, bool indoors)
        {
            if (night > 0.35f || indoors || WorldGen.ElyGrove.Count == 0) { petalAcc = 0f; return; }
            // the gust lifts and flings the petals: strong wind, more blossom loosed
            float rate = dt * LiveConfig.F("ely.grovePetals", 5f, 0f, 14f) * MobilePerf.FxScale * (1f + Foliage.Gust * 1.5f);
            petalAcc += rate;
            int guard = 0;
            // At most six petals a frame, so a long frame cannot dump a backlog in one go;
            // whatever is left stays in petalAcc.
            while (petalAcc >= 1f && guard++ < 6)
            {
                petalAcc -= 1f;
                Vector4 g = WorldGen.ElyGrove[Random.Range(0, WorldGen.ElyGrove.Count)];
                // Grove entries are packed as x = world x, y = world z, z = canopy height, w =
                // leaf kind.
                float dx = g.x - p.Pos.x, dz = g.y - p.Pos.z;
                // A petal drawn for a far-off tree is used up and not retried, so fewer petals
                // fall the smaller the share of trees within 24 units.
                if (dx * dx + dz * dz > 24f * 24f) continue;        // only shed near YOU
                Vector2 r = UnityEngine.Random.insideUnitCircle * 1.6f;
                // born in the canopy of the grove tree it falls from
                LeafFall.Petal(new Vector3(g.x + r.x, g.z * Random.Range(0.75f, 1.05f), g.y + r.y),
                               WorldGen.GroveLeaf((int)g.w), Foliage.Wind * 0.9f);
            }
        }

        // dove flocks cross the valley by day; at night crows take the sky instead — real
        // bodies, not icons.
        void Birds(Player p, float dt, float night, bool indoors)
        {
            // at night the flock circles overhead instead of crossing
            bool circling = night > 0.5f;
            for (int i = 0; i < flights.Length; i++)
            {
                Flight f = flights[i];
                if (f.wait > 0f)
                {
                    f.wait -= dt;
                    // The timer keeps running down while indoors or in a safe zone, so the flock
                    // launches on the first frame the player is clear of both.
                    if (f.wait > 0f || indoors || World.InSafeZone(p.Pos)) continue;
                    // Day or night is fixed at launch and held for the whole flight; a change of
                    // night mid-flight does not switch the look.
                    f.circling = circling;
                    f.t = 0f;
                    // Flocks fly roughly downwind, within about ±0.5 rad; in near-still air they
                    // fall back to +x.
                    Vector3 wind = Foliage.Wind.sqrMagnitude > 0.01f ? Foliage.Wind.normalized : Vector3.right;
                    float a = Mathf.Atan2(wind.z, wind.x) + Random.Range(-0.5f, 0.5f);
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 side = new Vector3(-dir.z, 0f, dir.x) * Random.Range(-6f, 6f);
                    f.height = circling ? Random.Range(8.5f, 10.5f) : Random.Range(6.5f, 9f);
                    // The crossing runs 60 units through the player's position at launch, shifted
                    // sideways by up to 6.
                    f.from = p.Pos - dir * 30f + side;
                    f.to = p.Pos + dir * 30f + side;
                    f.dur = circling ? Random.Range(16f, 24f) : Random.Range(6.5f, 9f); // a long vigil
                    f.radius = Random.Range(10f, 13f);
                    f.angle = Random.value * Mathf.PI * 2f;
                    foreach (Bird b in f.birds)
                    {
                        b.t.gameObject.SetActive(true);
                        foreach (Renderer r in b.day) r.enabled = !circling;
                        foreach (Renderer r in b.night) r.enabled = circling;
                    }
                    if (circling && Random.value < 0.5f) Sfx.Play("rare", 0.12f, 0.2f);
                }
                f.t += dt;
                // f.dur is always at least 6.5, so this division never hits zero.
                float u = f.t / f.dur;
                if (u >= 1f)
                {
                    foreach (Bird b in f.birds) b.t.gameObject.SetActive(false);
                    // Crows come back sooner, every 6 to 14 s, than doves, every 12 to 26 s.
                    f.wait = circling ? Random.Range(6f, 14f) : Random.Range(12f, 26f);
                    continue;
                }
                foreach (Bird b in f.birds)
                {
                    Vector3 pos; Vector3 flap;
                    if (f.circling)
                    {
                        // come in from a wide ring, tighten around the player, widen again
                        // before leaving
                        float ring = 1f + Mathf.Pow(Mathf.Abs(u * 2f - 1f), 3f) * 3f;
                        float ang = f.angle + f.t * 0.55f - b.lag * 0.22f;
                        pos = p.Pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (f.radius * ring + b.side * 0.5f)
                              + Vector3.up * (f.height + Mathf.Sin(f.t * 0.9f + b.phase) * 0.6f);
                        flap = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    }
                    else
                    {
                        // from and to share height and differ by 60 units, so normalizing is never
                        // given a zero vector.
                        flap = (f.to - f.from).normalized;
                        Vector3 perp = new Vector3(-flap.z, 0f, flap.x);
                        pos = Vector3.Lerp(f.from, f.to, u) - flap * b.lag
                              + perp * b.side + Vector3.up * (f.height + Mathf.Sin(f.t * 1.7f + b.phase) * 0.35f);
                    }
                    b.t.position = pos;
                    b.t.rotation = Quaternion.LookRotation(flap, Vector3.up) *
                                   Quaternion.Euler(0f, 0f, f.circling ? -18f : Mathf.Sin(f.t * 1.1f + b.phase) * 8f);
                    // SNAPPED wing-beats at a LOW rate, out of step per bird by its phase;
                    // crossing birds glide now and then.
                    float step = Mathf.Floor((f.t * (f.circling ? 5.5f : 9f) + b.phase) * 2f) / 2f;
                    // Crossing birds glide at a flat 8 degrees whenever this slow sine is above
                    // 0.55, about a fifth of the time.
                    float span = !f.circling && Mathf.Sin(f.t * 0.8f + b.phase * 2f) > 0.55f
                                 ? 8f : Mathf.Sin(step * Mathf.PI) * 48f; // a glide, or the beat
                    b.wingL.localRotation = Quaternion.Euler(0f, 0f, span);
                    b.wingR.localRotation = Quaternion.Euler(0f, 0f, -span);
                }
            }
        }

        // Night around the player: the hero flame lights the way, and the shader globals
        // carry the player's screen position for the darkness vignette and the beam.
        // Indoors the flame is off and there is nothing to feed the shaders.
        void Dark(Player p, float dt, bool indoors)
        {
            float n = indoors ? 0f : smoothNight;
            flickerT -= dt;
            // A new flicker value is drawn only every 0.09 s and held in between, so the flame
            // steps about eleven times a second rather than jittering every frame.
            if (flickerT <= 0f) { flickerT = 0.09f; flicker = UnityEngine.Random.Range(0.86f, 1.08f); }
            // Widens with p.dl: at dl = 250 the factor is 2, doubling both the light range (13 to
            // 26) and the vignette's clear radius.
            float night = 1f + p.dl * (1f / 250f); // remembrance lifts what your light can touch
            bool lit = n > 0.02f;
            flame.enabled = lit;
            if (lit)
            {
                flame.transform.position = p.Pos + Vector3.up * 2.4f;
                flame.intensity = LiveConfig.F("ely.flame", 6.5f, 0f, 12f) * n * flicker;
                flame.range = 13f * night;
            }
            Blessing(p, n);
            Camera cam = PixelCamera.I ? PixelCamera.I.cam : Camera.main;
            // no camera or no night yet: clear the shader globals
            if (!cam || n <= 0.001f) { Shader.SetGlobalVector(DarkId, Vector4.zero); Shader.SetGlobalVector(BeamId, Vector4.zero); return; }
            // the beam is anchored at the player's chest in viewport space
            Vector3 bv = cam.WorldToViewportPoint(p.Pos + Vector3.up * 0.9f);
            Shader.SetGlobalVector(BeamId, new Vector4(bv.x, bv.y, 0.05f,
                LiveConfig.F("ely.bless", 1f, 0f, 1.5f) * n * (0.92f + (flicker - 1f) * 0.4f)));
            Vector3 v = cam.WorldToViewportPoint(p.Pos + Vector3.up * 1.0f);
            // the clear radius widens with the flame's reach and breathes with its flicker
            Shader.SetGlobalVector(DarkId, new Vector4(
                v.x, v.y,
                0.47f * night * (0.97f + (flicker - 1f) * 0.25f),
                LiveConfig.F("ely.dark", 0.82f, 0f, 1f) * n));
        }
    }
}
