/*
 * Spawns small decorative creatures, builds their meshes from blobs and boxes, and moves them
 * every frame; it also runs a pooled footprint decal system. Critter.Spawn chooses a look and a
 * speed from the map: a chicken, a classic per-map animal, or a later styled family through
 * StyleFor and BuildLate. Update then moves ground walkers itself and hands the winged styles to
 * UpdateFlier. Each critter keeps its spawn point as home, picks wander targets around it, and
 * reacts to Player.I when the player comes close. Footprints creates itself on the first Stamp and
 * reuses a fixed ring of quads, each with its own material whose alpha Update steps down.
 */
using UnityEngine;

namespace Jalsafen
{
    // Small ambient animals and chickens. Visuals only. They wander within a few metres of where they
    // spawned and shy away from the player.
    public class Critter : MonoBehaviour
    {
        /// <summary>
        /// body is a child of the critter's root, so hops, bobs, tilts and hiding move only the
        /// visuals while the root holds the logical ground position used for distances.
        /// </summary>
        Transform body;
        /// <summary>
        /// home is the spawn point and the centre of every wander target; target is the current
        /// goal on the ground plane; vel is used only by a flushed flier.
        /// </summary>
        Vector3 home, target, vel;
        /// <summary>
        /// phase accumulates time and drives the stepped walk, bob and wing cycles; idleT counts
        /// down the pause before a new wander target is picked.
        /// </summary>
        float hopT, idleT, phase;
        bool fleeing;
        MapId map;
        float speed;
        bool chicken;
        int style;                          // CritterStyles.*
        Transform wingL, wingR;             // flapping wings of the flying families
        /// <summary>
        /// airT is seconds since a flier took off; awayT is the minimum hidden time before it may
        /// land again.
        /// </summary>
        float airT, awayT;
        bool flying;
        const float LandOut = 30f;
        /// <summary>
        /// Reports any map that StyleFor names, without the MapId cutoff that Spawn applies before
        /// using a family.
        /// </summary>
        public static bool Lives(MapId map) { return StyleFor(map) != CritterStyles.None; }
        static int StyleFor(MapId map)
        {
            switch (map)
            {
                case MapId.TidewreckShoals: return CritterStyles.Crabs;
                case MapId.ThornheartJungle: case MapId.SandsOfAeon: return CritterStyles.Brushers;
                case MapId.PetalfallShrines: case MapId.SleepingGiants: return CritterStyles.BellJellies;
                case MapId.GloomrootHollow: case MapId.HollowcrownNecropolis: return CritterStyles.Fireflies;
                default: return CritterStyles.None;
            }
        }

        public static void Spawn(Vector3 at, MapId map) { Spawn(at, map, false); }
        /// <summary>
        /// Builds a complete critter under WorldGen.DynRoot: a root with this component and a body
        /// child holding the mesh and eyes. The map switch sets fur and speed first; a chicken and
        /// every styled family then set their own speed, so the switch value survives only for the
        /// classic builds.
        /// </summary>
        public static void Spawn(Vector3 at, MapId map, bool isChicken)
        {
            var go = new GameObject("Critter");
            go.transform.position = at; go.transform.SetParent(WorldGen.DynRoot, true);
            var c = go.AddComponent<Critter>();
            c.home = at; c.target = at; c.map = map;
            // A random start delay keeps critters spawned together from all choosing their first
            // wander target on the same frame.
            c.idleT = Random.Range(0.5f, 3f);
            c.chicken = isChicken;
            c.body = new GameObject("body").transform; c.body.SetParent(go.transform, false);
            var mb = new MeshBuilder().Tex(16);
            var eye = Art.Mat("white", Art.Hex("1a1418"));
            Material fur;
            switch (map)
            {
                case MapId.Frostfang: fur = Art.Mat("fur", Art.Hex("f4f8ff")); c.speed = 7; break;
                case MapId.Emberfall: fur = Art.Mat("obsidian", Color.white, new Color(1.2f, 0.4f, 0.05f)); c.speed = 5; break;
                case MapId.SunkenMire: fur = Art.Mat("leaves", Art.Hex("6a9a4a")); c.speed = 5.5f; break;
                default: fur = Art.Mat("fur", Art.Hex("b89a7a")); c.speed = 7; break;
            }
            if (isChicken)
            {
                // The chicken mesh uses three submeshes, matched in order to the three materials
                // passed below: 0 for the body, head and tail, 1 for the comb, 2 for the beak and
                // legs.
                mb.Sub(0);
                mb.Blob(new Vector3(0f, 0.22f, 0f), new Vector3(0.20f, 0.18f, 0.26f), 85, 0.1f);   // body
                mb.Blob(new Vector3(0f, 0.42f, 0.14f), new Vector3(0.11f, 0.12f, 0.11f), 86, 0.05f);   // head
                mb.Box(new Vector3(0f, 0.32f, -0.20f), new Vector3(0.08f, 0.16f, 0.10f), Quaternion.Euler(-30f, 0, 0)); // tail
                mb.Sub(1);
                mb.Box(new Vector3(0f, 0.55f, 0.14f), new Vector3(0.04f, 0.07f, 0.10f));   // comb
                mb.Sub(2);
                mb.Box(new Vector3(0f, 0.42f, 0.27f), new Vector3(0.05f, 0.04f, 0.07f));   // beak
                mb.Box(new Vector3(-0.05f, 0.06f, 0f), new Vector3(0.03f, 0.12f, 0.03f));   // legs
                mb.Box(new Vector3(0.05f, 0.06f, 0f), new Vector3(0.03f, 0.12f, 0.03f));
                Art.AddOutline(Art.MeshObject("mesh", mb.Build("chicken"), new[] { Art.Mat("fur", Art.Hex("f4f0e8")), Art.Mat("white", Art.Hex("d83a2a")), Art.Mat("white", Art.Hex("f0b030")) },
                    c.body), 0.02f);
                HumanoidRig.Part(c.body, new Vector3(-0.06f, 0.45f, 0.20f), new Vector3(0.025f, 0.025f, 0.02f), eye);
                HumanoidRig.Part(c.body, new Vector3(0.06f, 0.45f, 0.20f), new Vector3(0.025f, 0.025f, 0.02f), eye);
                // Chickens walk slower than any map default and return before the family logic, so
                // their style stays None and Update treats them as ground walkers.
                c.speed = 3.5f;
                return;
            }
            // Styled families apply only to maps ordered at or after SunkenMire in MapId. Earlier
            // maps keep the classic builds below even if StyleFor names a family for them, so
            // reordering MapId changes which maps get them.
            c.style = map < MapId.SunkenMire ? CritterStyles.None : StyleFor(map);
            // BuildLate builds its own mesh and its own speed on the existing body, so the classic
            // builder mb prepared above goes unused on this path.
            if (c.style != CritterStyles.None) { c.BuildLate(); return; }
            if (map == MapId.Emberfall)
            {
                mb.Blob(new Vector3(0f, 0.10f, 0f), new Vector3(0.22f, 0.12f, 0.30f), 81, 0.1f);    // armadillo
                // s takes -1 and 1 to mirror the parts on both sides; i spaces three bands 0.08 m
                // apart along the body, from z -0.08 to 0.08.
                for (int s = -1; s <= 1; s += 2)
                    for (int i = 0; i < 3; i++)
                        mb.Box(new Vector3(s * 0.14f, 0.04f, -0.08f + i * 0.08f), new Vector3(0.12f, 0.02f, 0.02f));
            }
            else if (map == MapId.SunkenMire)
            {
                mb.Blob(new Vector3(0f, 0.12f, 0f), new Vector3(0.22f, 0.14f, 0.24f), 82, 0.1f);     // frog
                mb.Box(new Vector3(-0.08f, 0.24f, 0.08f), new Vector3(0.06f, 0.06f, 0.06f));
                mb.Box(new Vector3(0.08f, 0.24f, 0.08f), new Vector3(0.06f, 0.06f, 0.06f));
            }
            else
            {
                mb.Blob(new Vector3(0f, 0.16f, 0f), new Vector3(0.20f, 0.18f, 0.28f), 83, 0.1f);     // fox / wolf body
                mb.Blob(new Vector3(0f, 0.30f, 0.16f), new Vector3(0.13f, 0.12f, 0.13f), 84, 0.08f);
                mb.Box(new Vector3(-0.05f, 0.45f, 0.13f), new Vector3(0.04f, 0.18f, 0.03f));  // ears
                mb.Box(new Vector3(0.05f, 0.45f, 0.13f), new Vector3(0.04f, 0.18f, 0.03f));
                mb.Box(new Vector3(0f, 0.18f, -0.15f), new Vector3(0.08f, 0.08f, 0.06f) * 1.0f); // tail
            }
            Art.AddOutline(Art.MeshObject("mesh", mb.Build("critter" + map), fur, c.body), 0.02f);
            // The Emberfall build has no eyes; SunkenMire eyes sit lower and further back than the
            // fox-and-wolf head.
            if (map != MapId.Emberfall)
            {
                HumanoidRig.Part(c.body, new Vector3(-0.06f, map == MapId.SunkenMire ? 0.26f : 0.33f, map == MapId.SunkenMire ? 0.10f : 0.27f), new Vector3(0.03f, 0.03f, 0.02f), eye);
                HumanoidRig.Part(c.body, new Vector3(0.06f, map == MapId.SunkenMire ? 0.26f : 0.33f, map == MapId.SunkenMire ? 0.10f : 0.27f), new Vector3(0.03f, 0.03f, 0.02f), eye);
            }
        }

        // The later families (CritterStyles): crabs, brushers, winged bell-jellies and glowing fireflies.
        void BuildLate()
        {
            // Runs only from Spawn once style is set and not None, and sets speed, which overrides
            // the value Spawn chose from the map. Any style not matched by the first three cases
            // falls into the default build.
            var mb = new MeshBuilder().Tex(16);
            var eye = Art.Mat("white", Art.Hex("1a1418"));
            Material fur;
            Color tint;
            switch (style)
            {
                case CritterStyles.Crabs:
                {
                    tint = Art.Hex("e0603a");
                    fur = Art.Mat("white", tint); speed = 5f;
                    mb.Blob(new Vector3(0f, 0.09f, 0f), new Vector3(0.24f, 0.10f, 0.18f), 87, 0.1f);       // shell, flat
                    for (int s = -1; s <= 1; s += 2)
                    {
                        mb.Box(new Vector3(s * 0.13f, 0.08f, 0.15f), new Vector3(0.10f, 0.06f, 0.09f),
                            Quaternion.Euler(0f, s * 20f, 0f));                                  // pincers, raised
                        for (int i = 0; i < 3; i++)
                            mb.Box(new Vector3(s * 0.17f, 0.035f, -0.06f + i * 0.06f), new Vector3(0.12f, 0.025f, 0.025f),
                                Quaternion.Euler(0f, 0f, s * -25f));                             // legs, splayed
                        mb.Box(new Vector3(s * 0.05f, 0.17f, 0.08f), new Vector3(0.025f, 0.08f, 0.025f)); // eyestalks
                    }
                    break;
                }
                case CritterStyles.Brushers:
                {
                    tint = map == MapId.ThornheartJungle ? Art.Hex("5aa040") : Art.Hex("c8a060");  // moss / sand
                    fur = Art.Mat("white", tint); speed = 9f;
                    mb.Blob(new Vector3(0f, 0.06f, 0f), new Vector3(0.12f, 0.06f, 0.30f), 88, 0.1f);       // beetle, long and low
                    mb.Blob(new Vector3(0f, 0.07f, 0.20f), new Vector3(0.09f, 0.06f, 0.10f), 89, 0.08f);    // head
                    mb.Box(new Vector3(0f, 0.04f, -0.32f), new Vector3(0.05f, 0.035f, 0.30f));   // tail
                    // The four legs lie at the corners formed by s and i; the yaw s*i*LandOut
                    // turns front and back legs on each side in opposite directions, 30 degrees
                    // each.
                    for (int s = -1; s <= 1; s += 2)
                        for (int i = -1; i <= 1; i += 2)                                          // four legs, splayed
                            mb.Box(new Vector3(s * 0.10f, 0.025f, i * 0.09f), new Vector3(0.09f, 0.025f, 0.03f),
                                Quaternion.Euler(0f, s * i * LandOut, 0f));
                    break;
                }
                case CritterStyles.BellJellies:
                {
                    tint = map == MapId.PetalfallShrines ? Art.Hex("ece4ea") : Art.Hex("8a6a4a");
                    fur = Art.Mat("fur", tint); speed = 3f;
                    mb.Blob(new Vector3(0f, 0.13f, 0f), new Vector3(0.10f, 0.09f, 0.14f), 90, 0.08f);       // body
                    mb.Blob(new Vector3(0f, 0.22f, 0.09f), new Vector3(0.07f, 0.07f, 0.07f), 91, 0.06f);    // head
                    mb.Box(new Vector3(0f, 0.15f, -0.13f), new Vector3(0.06f, 0.025f, 0.10f), Quaternion.Euler(-15, 0, 0));
                    break;
                }
                default: // Fireflies
                {
                    tint = map == MapId.GloomrootHollow ? Art.Hex("9affe8") : Art.Hex("cffff6");
                    fur = Art.Mat("white", tint, tint * 0.5f); speed = 2.5f;                      // emissive — self-lit
                    mb.Blob(new Vector3(0f, 0f, 0f), new Vector3(0.04f, 0.04f, 0.09f), 92, 0.05f);
                    break;
                }
            }
            // The mesh name joins style and map, so each family and tint pair is built under its
            // own name.
            Art.AddOutline(Art.MeshObject("mesh", mb.Build("critter" + style + "_" + map), fur, body, Vector3.zero, style != CritterStyles.Fireflies), 0.02f);
            if (style == CritterStyles.BellJellies)
            {
                var beak = Art.Mat("white", Art.Hex("f0b030"));
                HumanoidRig.Part(body, new Vector3(0f, 0.215f, 0.16f), new Vector3(0.025f, 0.020f, 0.05f), beak);
                HumanoidRig.Part(body, new Vector3(-0.035f, 0.24f, 0.12f), new Vector3(0.02f, 0.02f, 0.015f), eye);
                HumanoidRig.Part(body, new Vector3(0.035f, 0.24f, 0.12f), new Vector3(0.02f, 0.02f, 0.015f), eye);
            }
            else if (style == CritterStyles.Brushers)
            {
                HumanoidRig.Part(body, new Vector3(-0.04f, 0.09f, 0.24f), new Vector3(0.02f, 0.02f, 0.02f), eye);
                HumanoidRig.Part(body, new Vector3(0.04f, 0.09f, 0.24f), new Vector3(0.02f, 0.02f, 0.02f), eye);
            }
            else if (style == CritterStyles.Crabs)
            {
                HumanoidRig.Part(body, new Vector3(-0.05f, 0.22f, 0.08f), new Vector3(0.03f, 0.03f, 0.03f), eye);
                HumanoidRig.Part(body, new Vector3(0.05f, 0.22f, 0.08f), new Vector3(0.03f, 0.03f, 0.03f), eye);
            }
            // This treats styles ordered at or above BellJellies in CritterStyles as winged; the
            // same comparison in Update routes them to UpdateFlier.
            if (style >= CritterStyles.BellJellies)
            {
                // Wings hang from two pivots beside the body so they can flap.
                bool glow = style == CritterStyles.Fireflies;
                Material mwing = glow
                    ? Art.Mat("white", Color.Lerp(tint, Color.white, 0.3f), tint * 0.35f)
                    : Art.Mat("fur", Color.Lerp(tint, Color.black, 0.15f));
                var size = glow ? new Vector3(0.16f, 0.012f, 0.12f) : new Vector3(0.14f, 0.012f, 0.09f);
                float up = glow ? 0f : 0.15f;
                wingL = new GameObject("wingL").transform; wingL.SetParent(body, false);  wingL.localPosition = new Vector3(-0.03f, up, 0f);
                wingR = new GameObject("wingR").transform; wingR.SetParent(body, false);  wingR.localPosition = new Vector3(0.03f, up, 0f);
                // Each wing box is offset by half its width from its pivot, so a z-axis rotation
                // of the pivot swings the wing about its inner edge beside the body.
                HumanoidRig.Part(wingL, new Vector3(-size.x * 0.5f, 0f, 0f), size, mwing);
                HumanoidRig.Part(wingR, new Vector3(size.x * 0.5f, 0f, 0f), size, mwing);
                if (glow)
                {
                    // Fireflies hover 1.1 m up from the start, and UpdateFlier bobs around that
                    // height.
                    body.localPosition = Vector3.up * 1.1f;
                    target = home;
                }
            }
        }
        /// <summary>
        /// Handles both winged styles. Fireflies drift and hover forever and never flee. The other
        /// winged styles hop near home, take off when the player comes within FlushRange, fly off,
        /// hide, and later land back at home. wingT counts fifteenths of a second since phase
        /// began, so wingT % 2 flips the wing pose every 1/15 s.
        /// </summary>
        void UpdateFlier(Player p, Vector3 pos, float pd, float dt)
        {
            phase += dt; float wingT = Mathf.Floor(phase * 15f);
            if (style == CritterStyles.Fireflies)
            {
                // Shown only in the hollow or once it is dark enough.
                bool dark = map == MapId.GloomrootHollow || !DayNight.I || DayNight.I.Darkness > DarkThreshold;
                if (body.gameObject.activeSelf != dark) body.gameObject.SetActive(dark);
                if (!dark) return;
                idleT -= dt;
                // A new target comes either when the timer runs out or when the firefly is within
                // 0.2 m of the old target (0.04 squared).
                if (idleT <= 0f || (target - pos).sqrMagnitude < 0.04f)
                {
                    idleT = Random.Range(1.2f, 2.5f);
                    // Within 3 m of the player, the new target is pushed 3 m further along the
                    // player-to-firefly direction, so the swarm drifts away without a separate
                    // flee state.
                    var shrink = pd < 3f ? (pos - p.Pos).normalized * 3f : Vector3.zero;
                    var o = Random.insideUnitCircle * 3f;
                    target = home + new Vector3(o.x, 0, o.y) + shrink;
                }
                var d0 = target - pos; d0.y = 0;
                // Movement is clamped to speed*dt per frame; at speed 2.5 and 60 fps that is about
                // 0.042 m. The 0.0001 guard skips LookRotation on a near-zero vector.
                if (d0.sqrMagnitude > 0.0001f) { transform.position = pos + Vector3.ClampMagnitude(d0, speed * dt); transform.rotation = Quaternion.LookRotation(d0); }
                // The sine is rounded to quarter steps. For example, a sine of 0.6 times 4 gives
                // 2.4, which rounds to 2, so 0.5*0.35 = 0.175 and the body sits at 1.275 m.
                body.localPosition = Vector3.up * (1.1f + Mathf.Round(Mathf.Sin(phase * 1.7f) * 4f) / 4f * 0.35f);         // stepped hover bob
                float fa = wingT % 2f < 1f ? 55 : -10;
                wingL.localRotation = Quaternion.Euler(0, 0, fa); wingR.localRotation = Quaternion.Euler(0, 0, -fa);
            }
            else if (flying)
            {
                awayT -= dt;
                // While hidden, the root already sits at home; landing waits for both the awayT
                // timer and the player being more than RespawnRange from home.
                if (!body.gameObject.activeSelf)                                // folded up and waiting out of sight
                {
                    if (awayT <= 0f && (p.Pos - home).sqrMagnitude > RespawnRange * RespawnRange) Land();
                    return;
                }
                airT += dt;
                transform.position = pos + vel * dt;
                // The body climbs at 3.2 m/s and is capped at BodyLift, so it reaches 5 m after
                // about 1.56 s, just before StillTime at 1.8 s hides it.
                body.localPosition = Vector3.up * Mathf.Min(BodyLift, airT * 3.2f);
                float fa = wingT % 2f < 1f ? 70 : -35;
                wingL.localRotation = Quaternion.Euler(0, 0, fa); wingR.localRotation = Quaternion.Euler(0, 0, -fa);
                if (airT > StillTime)
                {
                    body.gameObject.SetActive(false);
                    transform.position = home;                                  // hidden, waits at home
                }
            }
            else
            {
                // pd is the root-to-player distance from Update, so flushing starts within 4.5 m
                // of the critter itself.
                if (pd < FlushRange)
                {
                    flying = true; airT = 0f;
                    awayT = Random.Range(8f, 14f);                              // how long before landing is possible at all
                    var away = pos - p.Pos; away.y = 0;
                    // The flight heads away from the player, turned by up to 40 degrees either
                    // way, at 6 m/s. If the player stands on the critter, the away vector is
                    // degenerate and world forward is used instead.
                    vel = Quaternion.Euler(0, Random.Range(-40f, 40f), 0) * (away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward) * 6f;
                    transform.rotation = Quaternion.LookRotation(vel);
                    return;
                }
                var d = target - pos; d.y = 0;
                if (d.magnitude < 0.2f)
                {
                    idleT -= dt;
                    // While idle, the body pitches by LandOut, 30 degrees, for 2 of every 9 wing
                    // steps, a short dip roughly every 0.6 s.
                    body.localRotation = Quaternion.Euler(wingT % 9f < 2 ? LandOut : 0f, 0, 0);
                    body.localPosition = Vector3.zero;
                    if (idleT <= 0f)
                    {
                        idleT = Random.Range(1.5f, 4f);
                        var o = Random.insideUnitCircle * 3f;
                        // The hopping wander stays within 3 m of home, tighter than the 5 m of the
                        // ground walkers.
                        target = World.Resolve(home + new Vector3(o.x, 0, o.y), 0.2f);
                    }
                    return;
                }
                transform.position = World.Resolve(pos + d.normalized * speed * dt, 0.2f);
                transform.rotation = Quaternion.LookRotation(d);
                body.localRotation = Quaternion.identity;
                // The hop height changes only 7.5 times a second. Step n gives |sin(n*1.867)|*0.06
                // m, so step 1 lifts about 0.057 m.
                body.localPosition = Vector3.up * (Mathf.Abs(Mathf.Sin(Mathf.Floor(phase * 15f / 2f) * 2f / 15f * 14f)) * 0.06f);
            }
        }
        const float DarkThreshold = 0.35f;
        const float RespawnRange = 30f;     // m — inside this the player has not gotten clear yet
        const float FlushRange = 4.5f;
        const float BodyLift = 5f;          // m — how high a spooked bell-jelly climbs off the ground
        const float StillTime = 1.8f;       // s — how long it flies before folding up out of sight
        /// <summary>
        /// Resets a flier to its grounded state at home with the body shown and the wings folded.
        /// Update calls it when the player is more than 45 m away, and UpdateFlier calls it when
        /// the timer and range checks pass.
        /// </summary>
        void Land()
        {
            flying = false; transform.position = home; target = home;
            body.gameObject.SetActive(true); body.localPosition = Vector3.zero; body.localRotation = Quaternion.identity;
            wingL.localRotation = Quaternion.identity; wingR.localRotation = Quaternion.identity;
        }
        void Update()
        {
            var p = Player.I; if (!p) return;
            // pd is measured from the root, which sits at home while a flier is hidden.
            var pos = transform.position; float pd = (p.Pos - pos).magnitude;
            // Past 45 m nothing animates. A hidden flier lands at once here, even if its awayT
            // timer has not run out.
            if (pd > 45f)
            {
                if (flying && !body.gameObject.activeSelf) Land();
                return;
            }
            float dt = Time.deltaTime;
            if (style >= CritterStyles.BellJellies) { UpdateFlier(p, pos, pd, dt); return; }
            // Fleeing starts only when not already fleeing, so the flee target is chosen once and
            // not re-aimed each frame. Chickens wait until the player is within 2.5 m; others flee
            // at 5 m.
            if (pd < (chicken ? 2.5f : 5f) && !fleeing)
            {
                fleeing = true;
                Vector3 away = pos - p.Pos; away.y = 0;
                // The flee target is 7 to 11 m away from the player, turned up to 35 degrees, and
                // passed through World.Resolve like every other ground target.
                target = World.Resolve(pos + Quaternion.Euler(0f, Random.Range(-35f, 35f), 0f) * away.normalized * Random.Range(7f, 11f), 0.3f);
                if (map == MapId.Emberfall && Random.value < 0.5f)
                    Fx.Glow(pos + Vector3.up * 0.2f, Art.Hex("ff8a3a"), 3, 0.2f, 0.8f, 0.12f, 1.2f);
            }
            var d = target - pos; d.y = 0;
            // Reaching the target within 0.3 m ends a flee; the critter then pauses for idleT
            // before wandering again.
            if (d.magnitude < 0.3f)
            {
                fleeing = false; idleT -= dt;
                if (idleT <= 0f)
                {
                    idleT = Random.Range(1.5f, 4f);
                    // Wander targets fall within a 5 m disk around home, not around the current
                    // position, so a fled critter drifts back home.
                    var o = Random.insideUnitCircle * 5f;
                    target = World.Resolve(home + new Vector3(o.x, 0, o.y), 0.3f);
                }
                body.localPosition = Vector3.zero;
                return;
            }
            // Wandering uses 35% of speed; at speed 7 that is 2.45 m/s against 7 m/s when fleeing.
            float v = fleeing ? speed : speed * 0.35f;
            transform.position = World.Resolve(pos + d.normalized * v * dt, 0.3f);
            // For crabs, the look direction is the cross of up and the motion, 90 degrees to the
            // right of travel, so they move sideways toward their left.
            transform.rotation = Quaternion.LookRotation(style == CritterStyles.Crabs ? Vector3.Cross(Vector3.up, d) : d);
            phase += dt * (fleeing ? 12f : 7f);
            // Phase is snapped to steps of 0.8. For example, phase 1.9 gives floor(2.375) = 2, so
            // slot is 1.6, and a non-low critter rises |sin(1.6)|*0.18, about 0.18 m.
            float slot = Mathf.Floor(phase * 15f / 12f) * 12f / 15f;    // stepped walk cycle
            float h = map == MapId.Emberfall || style == CritterStyles.Crabs || style == CritterStyles.Brushers
                ? 0.01f * Mathf.Sin(slot * 20f)
                : Mathf.Abs(Mathf.Sin(slot)) * (map == MapId.SunkenMire ? 0.25f : 0.18f);
            body.localPosition = Vector3.up * h;
            // The body pitches with its height; 0.18 m gives -10.8 degrees, so each hop leans the
            // critter.
            body.localRotation = Quaternion.Euler(-h * 60f, 0, 0);
        }
    }

    // Fading footprints, pooled in a ring of quads.
    public class Footprints : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by the first Stamp; if the object is destroyed, the next Stamp builds a
        /// fresh pool.
        /// </summary>
        static Footprints I;
        const int Max = 48;
        readonly Transform[] prints = new Transform[Max];
        /// <summary>
        /// Each print owns a material so each can fade on its own; OnDestroy releases them.
        /// </summary>
        readonly Material[] mats = new Material[Max];       // one fade material per print
        readonly float[] born = new float[Max];
        int next;
        const float Life = 5f;

        public static void Stamp(Vector3 pos, Quaternion rot, Color c)
        {
            // Build must run before the first Put, because Put indexes the prints and mats arrays
            // that Build fills.
            if (!I) { var go = new GameObject("Footprints"); I = go.AddComponent<Footprints>(); I.Build(); }
            I.Put(pos, rot, c);
        }
        void Build()
        {
            var d = new MeshBuilder();
            d.Quad(new Vector3(-0.08f, 0, -0.13f), new Vector3(-0.08f, 0, 0.13f), new Vector3(0.08f, 0, 0.13f), new Vector3(0.08f, 0, -0.13f));
            var mesh = d.Build("footprint");
            for (int i = 0; i < Max; i++)
            {
                // Every material starts fully transparent, and every print starts inactive with
                // born at -99, so the first Update skips them all.
                mats[i] = Art.NewFadeMat("white", new Color(0, 0, 0, 0), false);
                var o = Art.MeshObject("print", mesh, mats[i], transform, Vector3.zero, false);
                o.SetActive(false); prints[i] = o.transform; born[i] = -99f;
            }
        }
        void Put(Vector3 pos, Quaternion rot, Color c)
        {
            // next walks the ring. With Max at 48, the 49th stamp reuses slot 0 and restarts the
            // oldest print, whatever its age.
            int i = next; next = (next + 1) % Max;
            prints[i].gameObject.SetActive(true);
            // Only the stamp's x and z are used; prints sit at a fixed height of 0.02 m.
            prints[i].SetPositionAndRotation(new Vector3(pos.x, 0.02f, pos.z), rot);
            // The colour is written under both _BaseColor and _Color, so either colour property
            // name on the material receives it. The fade in Update reads and writes only
            // _BaseColor.
            mats[i].SetColor("_BaseColor", c); mats[i].SetColor("_Color", c);
            born[i] = Time.time;
        }
        void Update()
        {
            for (int i = 0; i < Max; i++)
            {
                if (!prints[i].gameObject.activeSelf) continue;
                float age = Time.time - born[i];
                // Prints older than Life are switched off; a later Put reactivates them.
                if (age > Life) { prints[i].gameObject.SetActive(false); continue; }
                var col = mats[i].GetColor("_BaseColor");
                float a = 1f - age / Life;
                // The alpha drops in four steps and never exceeds 0.45. At an age of 1 s, a is
                // 0.8, floor(3.2) gives 3, and 3/4*0.45 = 0.3375; in the last 1.25 s the alpha
                // reaches 0.
                col.a = Mathf.Floor(a * 4f) / 4f * 0.45f;              // 4-step fade
                mats[i].SetColor("_BaseColor", col);
            }
        }
        /// <summary>
        /// The pool owns the materials it created in Build, so it destroys them with itself.
        /// </summary>
        void OnDestroy() { foreach (var m in mats) if (m) Destroy(m); }
    }
}
