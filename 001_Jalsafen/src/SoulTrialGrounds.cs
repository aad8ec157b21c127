/*
 * Runs the Soul Trial arena while a trial is active on the Hollowcrown Necropolis map. On the
 * first eligible frame, Build picks open ground, moves the player there, clears nearby enemies and
 * dresses the area with props. After that, Update keeps the player alive and fenced inside a 16m
 * ring each frame, and calls SpawnWave whenever the previous wave is gone. Walking into the exit
 * point ends the trial, and once the trial flag drops the component destroys itself. OnDestroy
 * then removes the props, every SoulSigil in the scene and any surviving wave enemies, while
 * GardenFlame animates each brazier's flame and light.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Jalsafen {
    /// <summary>The Soul Trial's arena: a soul garden cleared of other enemies, with cycling waves and a portal out.</summary>
    public class SoulTrialGrounds : MonoBehaviour {
        /// <summary>
        /// Arena centre, chosen once by FindGround; the exit, braziers, graves, enemy sweep and
        /// leash radius are all measured from it.
        /// </summary>
        Vector3 center;
        /// <summary>
        /// Set on the first eligible frame so Build runs only once per component.
        /// </summary>
        bool built;
        /// <summary>
        /// waveT counts down only while no wave enemies remain, so the first wave arrives 2s after
        /// the arena is built and later ones 3s after each clear; wave counts spawned waves and
        /// indexes Waves cyclically.
        /// </summary>
        float waveT = 2f; int wave;
        /// <summary>
        /// Enemies of the current wave; the periodic sweep spares these, and an empty list is what
        /// triggers the next wave.
        /// </summary>
        readonly List<Enemy> waveMobs = new List<Enemy>();
        /// <summary>
        /// Scenery owned by this arena, destroyed in OnDestroy.
        /// </summary>
        readonly List<GameObject> props = new List<GameObject>();
        /// <summary>
        /// Leash radius around center; the braziers at 15.5m sit just inside it.
        /// </summary>
        const float Radius = 16f;
        /// <summary>
        /// Six rosters that repeat after the sixth, with enemy level taken from the player at spawn
        /// time.
        /// </summary>
        static readonly EnemyKind[][] Waves = { new[] { EnemyKind.Wolf, EnemyKind.Wolf, EnemyKind.Wolf, EnemyKind.Wolf }, new[] { EnemyKind.Brute, EnemyKind.Brute, EnemyKind.GoblinArcher, EnemyKind.GoblinArcher },
            new[] { EnemyKind.GoblinBomber, EnemyKind.GoblinBomber, EnemyKind.Boar, EnemyKind.Wolf }, new[] { EnemyKind.Yeti, EnemyKind.FrostWolf, EnemyKind.FrostWolf },
            new[] { EnemyKind.GlacierGolem, EnemyKind.Shaman, EnemyKind.GoblinArcher }, new[] { EnemyKind.StoneGiant, EnemyKind.GraveKnight, EnemyKind.Banshee } };
        void Update() {
            var p = Player.I;
            // Checked before the map test, so the arena tears itself down as soon as the trial
            // flag clears, even while traveling.
            if (!Game.Trial) { Destroy(gameObject); return; }
            if (!p || Game.Traveling || World.Map != MapId.HollowcrownNecropolis) return;
            if (!built) Build(p);
            // Reapplied every frame: invulnerability never drops below 1s and health never below
            // 60% of max, so the player cannot die here; energy gains 9 per second up to 100.
            p.invuln = Mathf.Max(p.invuln, 1f);
            p.hp = Mathf.Max(p.hp, p.maxHp * 0.6f);
            p.energy = Mathf.Min(100f, p.energy + 9f * Time.deltaTime);
            // Pins the clock to the same evening hour every frame.
            if (DayNight.I) DayNight.I.hour = 20.4f;
            // Flattened so height differences do not count toward the leash distance.
            var off = p.Pos - center; off.y = 0f;
            if (off.magnitude > Radius) {
                // Puts the player back 0.5m inside the edge along the same direction, e.g.
                // standing 18m east of center lands them 15.5m east.
                p.transform.position = World.Resolve(center + off.normalized * (Radius - 0.5f), p.radius);
                // Throttled to one message every 30 frames while the player keeps pushing against
                // the edge.
                if (Time.frameCount % 30 == 0) Hud.Float(p.Pos + Vector3.up * 2.7f, "THE SOUL GARDEN ENDS HERE", SoulreaperKit.Teal, 0.85f);
            }
            // Must match the gate position built in Dress, 11m forward of center.
            var exit = center + Vector3.forward * 11f;
            var d = p.Pos - exit;
            // Within 1.6m of the exit (compared squared) the trial ends, and returning skips the
            // rest of this frame.
            if (d.sqrMagnitude < 1.6f * 1.6f) { SoulTrial.End(); return; }
            // Once per second, destroys every non-wave enemy within 70m of center, iterating a
            // copy of the active list.
            if ((sweepT -= Time.deltaTime) <= 0f) {
                sweepT = 1f;
                foreach (var e in Enemy.Active.ToArray())
                    if (e && !waveMobs.Contains(e)) {
                        d = e.Pos - center;
                        if (d.sqrMagnitude < 70f * 70f) Destroy(e.gameObject);
                    }
            }
            // Drops destroyed or dead entries so the count reaches zero once the wave is beaten.
            waveMobs.RemoveAll(e => !e || e.dead);
            if (waveMobs.Count == 0) {
                // Spawns when the countdown expires, then resets it to 3s for the gap after the
                // next clear.
                if ((waveT -= Time.deltaTime) <= 0f) { SpawnWave(p); waveT = 3f; }
            }
            if ((ambT -= Time.deltaTime) <= 0f) {
                ambT = 0.12f;
                // Every 0.12s a glow appears at a random angle and a distance between 3m and the
                // radius, teal about four times in five, violet otherwise.
                float a = Random.value * Mathf.PI * 2f, rr = Random.Range(3f, Radius);
                Fx.Glow(center + new Vector3(Mathf.Cos(a) * rr, 0.2f, Mathf.Sin(a) * rr), Random.value < 0.8f ? SoulreaperKit.Teal : SoulreaperKit.Violet, 1, 0.2f, 1.4f, 0.09f, 2.2f);
            }
        }
        /// <summary>
        /// Both countdowns start at zero, so the sweep and the first glow fire on the first active
        /// frame.
        /// </summary>
        float sweepT, ambT;
        void SpawnWave(Player p) {
            // The roster cycles with the wave count: wave 6 reuses roster 0, and wave 9 reuses
            // roster 3.
            var list = Waves[wave % Waves.Length];
            // The later waves of each cycle lead with an ELITE.
            bool elites = wave % Waves.Length >= 3;
            for (int i = 0; i < list.Length; i++) {
                // Spreads the roster evenly on a 9m ring rotated 0.9 rad per wave, e.g. the four
                // wolves of wave 0 stand at 0°, 90°, 180° and 270°.
                float a = wave * 0.9f + i * Mathf.PI * 2f / list.Length;
                var at = World.NearestWalkable(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 9f, 60);
                // Level is two below the player's but never below 1, so a level-2 player faces
                // level-1 enemies; only the first enemy of an elite wave is elite.
                var e = Enemy.Spawn(list[i], at, Mathf.Max(1, p.level - 2), elites && i == 0);
                waveMobs.Add(e);
                SoulSigil.Spawn(at, 1.4f, SoulreaperKit.Violet, 0.8f, true, 1.2f);
            }
            // Incremented after spawning so the announced wave number is one-based.
            wave++;
            Hud.Float(p.Pos + Vector3.up * 3.3f, "WAVE " + wave, SoulreaperKit.Violet);
        }
        void Build(Player p) {
            built = true;
            center = FindGround();
            // The player starts 3m back from center, on the side away from the exit, and the
            // camera is snapped to the new position.
            p.transform.position = World.Resolve(center + Vector3.back * 3f, p.radius);
            if (PixelCamera.I) PixelCamera.I.SnapTo(p.Pos);
            // Clears a wider 80m radius once at build time; the per-second sweep then keeps 70m
            // clear.
            foreach (var e in Enemy.Active.ToArray()) if (e && (e.Pos - center).sqrMagnitude < 80f * 80f) Destroy(e.gameObject);
            // Only a SoulreaperKit player receives the three starting souls, with indices 0, 1 and
            // 2.
            if (p.kit is SoulreaperKit k) { k.AddSoul(EnemyKind.Wolf, 0, p.Pos, true); k.AddSoul(EnemyKind.Brute, 1, p.Pos, true); k.AddSoul(EnemyKind.Yeti, 2, p.Pos, true); }
            Dress();
            Hud.Log("The Soul Garden: waves keep coming, you cannot die and energy refills. Walk into the portal to leave.", SoulreaperKit.Teal);
            TrainingDummy.Spawn(World.Resolve(center + new Vector3(-6f, 0f, -6f), 0.6f));
            TrainingDummy.Spawn(World.Resolve(center + new Vector3(6f, 0f, -6f), 0.6f));
        }
        /// <summary>Open ground away from spawn and safe zones: the zone centre with the most unblocked tiles around it.</summary>
        Vector3 FindGround() {
            var spawn = World.Spawn;
            var best = spawn; float bestScore = -1f;
            // Score every zone centre by how many unblocked tiles sit on rings 6–17m out.
            foreach (var z in World.Zones) {
                var c = z.center;
                // Skips zone centres that are unwalkable, inside a safe zone or within 40m of
                // spawn.
                if (!World.Walkable(c) || World.InSafeZone(c) || (c - spawn).magnitude < 40f) continue;
                int open = 0;
                // 24 angles at 15° steps times the radii 6, 11.5 and 17m give up to 72 sample
                // points per zone.
                for (int ay = 0; ay < 24; ay++) {
                    float a = ay * Mathf.PI / 12f;
                    for (float r = 6f; r <= 17f; r += 5.5f) {
                        var q = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                        if (World.Walkable(q) && !World.Blocked(q, 0.5f)) open++;
                    }
                }
                // E.g. 60 open points at 100m from spawn score 60 − 2 = 58.
                float score = open - (c - spawn).magnitude * 0.02f;   // prefer the open pocket CLOSER to spawn when both are open
                if (score > bestScore) { bestScore = score; best = c; }
            }
            // A non-negative best means some zone qualified; otherwise a ring scan around spawn
            // takes over.
            if (bestScore >= 0f) return best;
            // Rings run from 34m to 114m in 8m steps with 20 angles each, and each candidate
            // counts how many of 16 points 14m out are walkable. The first fully open candidate
            // returns at once; otherwise the highest count wins.
            for (float r = 34f; r <= 120f; r += 8f)
                for (int ay = 0; ay < 20; ay++) {
                    float a = ay * Mathf.PI * 2f / 20f;
                    var c = spawn + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    if (!World.Walkable(c) || World.InSafeZone(c)) continue;
                    int open = 0;
                    for (int s = 0; s < 16; s++) { float b = s * Mathf.PI / 8f; if (World.Walkable(c + new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)) * 14f)) open++; }
                    if (open > bestScore) { bestScore = open; best = c; }
                    if (open >= 16) return c;
                }
            return best;
        }
        /// <summary>
        /// Shared across instances and built once, from the FxArt shell when it is ready or a plain
        /// emissive material otherwise.
        /// </summary>
        static Material gardenFlameMat;
        void Dress() {
            var stone = Art.Mat("rock", Art.Hex("6a707e"), null, 0.05f);
            var dark = Art.Mat("rock", Art.Hex("3c414c"), null, 0.05f);
            if (!gardenFlameMat) gardenFlameMat = FxArt.Ready ? FxArt.Shell(SoulreaperKit.Teal, 0.5f, 1.3f, 1.8f, 0.85f)
                : Art.Mat("white", SoulreaperKit.Teal, SoulreaperKit.Teal * 0.9f, 0.05f);
            var fireMat = gardenFlameMat;
            // The very long duration keeps these sigils alive until OnDestroy removes them.
            SoulSigil.Spawn(center, 6f, SoulreaperKit.Teal, 1e9f, true, 0.55f);
            SoulSigil.Spawn(center, 3.6f, SoulreaperKit.Violet, 1e9f, true, 0.45f);
            // Soul-braziers on a wide ring, gravestones scattered, and the exit framed by an arch.
            var brazier = new MeshBuilder();
            brazier.Box(new Vector3(0f, 0.35f, 0f), new Vector3(0.9f, 0.7f, 0.9f));
            brazier.Box(new Vector3(0f, 0.95f, 0f), new Vector3(0.55f, 0.5f, 0.55f));
            brazier.Box(new Vector3(0f, 1.25f, 0f), new Vector3(0.95f, 0.14f, 0.95f));
            var brazierMesh = brazier.Build("gardenBrazier");
            var flameMesh = new MeshBuilder();
            flameMesh.Prism(Vector3.zero, 0.28f, 0f, 0.8f, 4, 0f, true);
            var flameM = flameMesh.Build("gardenFlame");
            // Eight braziers at 45° steps, 15.5m from center.
            for (int i = 0; i < 8; i++) {
                float a = i * Mathf.PI / 4f;
                var pos = World.Resolve(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 15.5f, 0.5f);
                var b = Art.MeshObject("brazier", brazierMesh, stone, null, pos);
                var f = Art.MeshObject("soulFire", flameM, fireMat, b.transform, new Vector3(0f, 1.35f, 0f), false);
                // Each brazier gets its own flicker component and point light.
                var flame = b.AddComponent<GardenFlame>(); flame.Setup(f.transform, SoulreaperKit.Teal);
                props.Add(b);
            }
            for (int i = 0; i < 14; i++) {
                // Fourteen graves at about 25.7° steps between 9m and 13.5m out; unwalkable spots
                // are skipped, so fewer may appear.
                float a = i * Mathf.PI * 2f / 14f + 0.2f, r = Random.Range(9f, 13.5f);
                var pos = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                if (!World.Walkable(pos)) continue;
                var mb = new MeshBuilder();
                float w = Random.Range(0.6f, 0.9f), h = Random.Range(0.8f, 1.3f);
                mb.Box(new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h, 0.22f));
                mb.Box(new Vector3(0f, h, 0f), new Vector3(w * 0.7f, 0.18f, 0.24f));
                mb.Box(new Vector3(0f, 0.08f, 0.25f), new Vector3(w + 0.2f, 0.16f, 0.5f));
                // Every third grave (indices 0, 3, 6, 9 and 12) uses the darker stone.
                var g = Art.MeshObject("grave", mb.Build("gardenGrave"), i % 3 == 0 ? dark : stone, null, pos);
                // The Atan2 yaw turns each grave toward the arena centre, with a small random tilt
                // on the other two axes.
                g.transform.rotation = Quaternion.Euler(Random.Range(-6f, 6f), Mathf.Atan2(center.x - pos.x, center.z - pos.z) * Mathf.Rad2Deg, Random.Range(-8f, 8f));
                props.Add(g);
            }
            var gate = World.Resolve(center + Vector3.forward * 11f, 1f);
            var arch = new MeshBuilder();
            arch.Box(new Vector3(-1.4f, 1.6f, 0f), new Vector3(0.6f, 3.2f, 0.6f));
            arch.Box(new Vector3(1.4f, 1.6f, 0f), new Vector3(0.6f, 3.2f, 0.6f));
            arch.Box(new Vector3(0f, 3.35f, 0f), new Vector3(3.6f, 0.5f, 0.7f));
            var archObj = Art.MeshObject("exitArch", arch.Build("gardenArch"), dark, null, gate);
            props.Add(archObj);
            var portal = SoulGateFx.Build(gate);
            portal.transform.localScale = new Vector3(1.25f, 1.25f, 1.25f);
            props.Add(portal);
            SoulSigil.Spawn(gate, 1.8f, SoulreaperKit.Pale, 1e9f, true, 1f);
            var lampGo = new GameObject("exitLight"); lampGo.transform.position = gate + Vector3.up * 1.6f;
            var l = lampGo.AddComponent<Light>(); l.type = LightType.Point; l.color = SoulreaperKit.Pale; l.range = 7f; l.intensity = 2f; l.shadows = LightShadows.None;
            props.Add(lampGo);
        }
        void OnDestroy() {
            foreach (var g in props) if (g) Destroy(g);
            // Removes every SoulSigil in the scene, including the portal and wave-spawn sigils.
            foreach (var sg in FindObjectsByType<SoulSigil>()) if (sg) Destroy(sg.gameObject);
            foreach (var e in waveMobs) if (e) Destroy(e.gameObject);
        }
    }

    public class GardenFlame : MonoBehaviour {
        /// <summary>
        /// t drives the flicker; the random start offset set in Setup keeps the braziers out of
        /// step.
        /// </summary>
        Transform flame; Color col; Light lamp; float t;
        public void Setup(Transform f, Color c) {
            flame = f; col = c;
            var lg = new GameObject("brazierLight"); lg.transform.SetParent(transform, false); lg.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            lamp = lg.AddComponent<Light>(); lamp.type = LightType.Point; lamp.color = c; lamp.range = 7.5f; lamp.intensity = 1.6f; lamp.shadows = LightShadows.None;
            t = Random.value * 10f;
        }
        void Update() {
            t += Time.deltaTime;
            // The two sines sum to a value in [-2, 2], and doubling and adding 4 maps that to [0,
            // 8]. Floor over 8 therefore gives nine steps, so f ranges from 0.8 to 1.0.
            float f = 0.8f + 0.2f * Mathf.Floor((Mathf.Sin(t * 8f) + Mathf.Sin(t * 12.3f)) * 2f + 4f) / 8f;
            // Rounding f*8 (6.4 to 8) to whole steps leaves flame heights of 0.9, 1.05 or 1.2,
            // giving a blocky flicker.
            if (flame) flame.localScale = new Vector3(1f, Mathf.Round(f * 8f) / 8f * 1.2f, 1f);
            // The light follows the same signal, between 1.68 and 1.8.
            if (lamp) lamp.intensity = 1.2f + f * 0.6f;
            // On about one frame in three, an ember glow appears above the flame.
            if (Random.value < 0.35f) Fx.Glow(transform.position + Vector3.up * 1.7f, col, 1, 0.2f, 1.6f, 0.1f, 0.7f);
        }
    }
}
