/*
 * Relic actives for the player, plus a thrown spike trap. Relics.TryUse picks the active relic,
 * checks the one cooldown stored on the player, and runs that relic's power. It sets the cooldown
 * and plays the banner, slow motion and sound only when the power reports success. Timed powers
 * run as coroutines on the player; the others act inside the call. Trap animates a throw arc,
 * arms, then waits for a nearby unit and hits an area around its landing point. BeamMesh and
 * CelestialRite keep built meshes in static fields so later casts reuse them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Thrown spike trap: arcs to its spot, arms, and bursts on the first enemy that comes near.</summary>
    public class Trap : MonoBehaviour
    {
        /// <summary>
        /// owner deals the damage when the trap fires. from and to are the arc endpoints; Spawn
        /// flattens to onto y = 0.
        /// </summary>
        Player owner; Vector3 from, to;
        /// <summary>
        /// t counts seconds from spawn and is never reset, so the 22s life includes the 0.45s
        /// flight.
        /// </summary>
        float t, armT = 0.45f, life = 22f;
        /// <summary>
        /// fired blocks a second burst during the 0.05s delay before the object is destroyed.
        /// </summary>
        bool armed, fired;
        Transform spikes;

        /// <summary>
        /// Submesh 0 is a flat base disc. Submesh 1 holds eight spikes on a 0.35 ring plus a taller
        /// centre spike. The two materials are listed in the same order as the submeshes.
        /// </summary>
        public static Trap Spawn(Player owner, Vector3 from, Vector3 to)
        {
            var go = new GameObject("Trap");
            var r = go.AddComponent<Trap>();
            // The target is flattened to the ground; Update also lerps y toward 0, so the trap
            // lands exactly at y = 0.
            r.owner = owner; r.from = from; r.to = new Vector3(to.x, 0f, to.z);
            go.transform.position = from;
            var mb = new MeshBuilder().Tex(16);
            mb.Sub(0); mb.Prism(Vector3.zero, 0.5f, 0.5f, 0.08f, 8, 0f, true);
            mb.Sub(1);
            for (int i = 0; i < 8; i++)
            {
                // The angle steps by 45 degrees: i = 2 gives PI/2, which puts a spike at (0, 0.05,
                // 0.35).
                float a = i * Mathf.PI / 4f;
                mb.Prism(new Vector3(Mathf.Cos(a) * 0.35f, 0.05f, Mathf.Sin(a) * 0.35f), 0.07f, 0f, 0.3f, 4, 0f, true);
            }
            mb.Prism(new Vector3(0f, 0.05f, 0f), 0.1f, 0f, 0.35f, 4, 0f, true);
            var so = Art.MeshObject("trap", mb.Build("trap"), new[] { Art.Mat("wood", Art.Hex("8a6a4a"), null, .05f), Art.Mat("metal", Art.Hex("d0d4dc"), new Color(.4f, .9f, .3f), .05f) }, go.transform);
            Art.AddOutline(so);
            // spikes is the whole mesh object. It spins during flight and twitches while armed.
            r.spikes = so.transform;
            return r;
        }

        void Update()
        {
            t += Time.deltaTime;
            if (!armed)
            {
                // k is flight progress from 0 to 1. At t = 0.225, k = 0.5.
                float k = Mathf.Clamp01(t / armT);
                // A straight lerp plus a sine hump that is zero at both ends. At k = 0.5, y is
                // from.y/2 + 1.4.
                var p = Vector3.Lerp(from, to, k); p.y = Mathf.Lerp(from.y, 0f, k) + Mathf.Sin(k * Mathf.PI) * 1.4f;
                transform.position = p;
                // 540 degrees is one and a half turns over the flight.
                spikes.localRotation = Quaternion.Euler(0f, k * 540f, 0f);
                // Arming happens on the frame k reaches 1. The return means detection starts on
                // the next frame.
                if (k >= 1f) { armed = true; Fx.Dust(to, 6, 1.5f); Sfx.Play("trap", .4f, .08f); }
                return;
            }
            if (fired) return;
            // The lifetime check comes before detection, so after 22s the trap disappears without
            // firing.
            if (t > life) { Destroy(gameObject); return; }
            // sin(t*4) > 0.9 holds for a short part of each ~1.57s cycle, giving a brief 0.04 hop.
            spikes.localPosition = new Vector3(0f, Mathf.Sin(t * 4f) > .9f ? .04f : 0f, 0f);
            // Detection radius 1.3 is smaller than the 2.1 damage radius, so the burst can also
            // hit units beyond the trigger.
            var en = Combat.Nearest(to, Team.Player, 1.3f, null);
            if (en)
            {
                fired = true;
                Sfx.Play("trap", .8f, .08f);
                ImpactFlash.Spawn(to + Vector3.up * .4f, Art.Hex("b6ffb0"), 1.2f, .14f);
                Fx.Burst(to + Vector3.up * .3f, Art.Hex("d6a36a"), 18, 6f, .14f, .5f, .6f);
                Fx.Ring(to, Art.Hex("b6ffb0"), .5f, 18, 5f, true, .16f);
                PixelCamera.Shake(.15f);
                // If the owner is gone, the effects still play but no damage is dealt.
                if (owner) Combat.Circle(to, 2.1f, Team.Player, u => owner.HitEnemy(u, 1.3f, u.Pos - to, 0f, Element.Physical, false, .03f, 0f, 1.8f, 0f, 0f, 5f, .3f, true));
                Destroy(gameObject, .05f);
            }
        }
    }

    /// <summary>Relic actives: the selected equipped relic fires its power on one shared cooldown.</summary>
    public static class Relics
    {
        /// <summary>
        /// This fixed slot order decides which relic counts as first when the preferred one is not
        /// equipped.
        /// </summary>
        static readonly Slot[] order = { Slot.Weapon, Slot.Helm, Slot.Amulet, Slot.Boots, Slot.Chest, Slot.Gloves, Slot.Ring, Slot.Offhand };

        /// <summary>Picked relic if equipped, else the first equipped relic.</summary>
        public static Power Active(Player p)
        {
            if (!p || p.inv == null) return Power.None;
            Power first = Power.None;
            foreach (var s in order)
            {
                var it = p.inv.Equipped(s);
                if (!Loot.IsRelic(it)) continue;
                // With no preference, the first relic found in scan order wins at once. Otherwise
                // only a matching relic returns early. Example: preferred relic not equipped,
                // relics in Helm and Ring gives Helm's power.
                if (p.preferredRelic == Power.None || it.power == p.preferredRelic) return it.power;
                if (first == Power.None) first = it.power;
            }
            return first;
        }

        public static bool TrySelect(Player p, Item item)
        {
            // Selection succeeds only for a relic equipped in its own slot. Reselecting the
            // current choice returns true without saving.
            if (!p || p.inv == null || !Loot.IsRelic(item) || p.inv.Equipped(item.slot) != item) return false;
            if (p.preferredRelic == item.power) return true;
            p.preferredRelic = item.power;
            // Only the local player's choice is persisted.
            if (p == Player.I) Online.SaveChar();
            return true;
        }

        public static void TryUse(Player p)
        {
            var pw = Active(p);
            // Failure feedback only; the cooldown is left untouched.
            if (pw == Power.None) { Hud.Float(p.Pos + Vector3.up * 2.4f, "NO RELIC", Art.Hex("a09880")); return; }
            // CeilToInt rounds up, so 0.2s remaining shows as "1s".
            if (p.relicCd > 0f) { Hud.Float(p.Pos + Vector3.up * 2.4f, Mathf.CeilToInt(p.relicCd) + "s", Art.Hex("c8c0b0")); return; }
            var def = Loot.Def(pw);
            bool ok = true;
            switch (pw)
            {
                case Power.RelicDawnstring: p.StartCoroutine(Sunpiercer(p)); break;
                case Power.RelicUndyingCrown: Undying(p); break;
                case Power.RelicAbyssHeart: BlackHole(p, p.aimPoint); break;
                case Power.RelicWorldsplitter: p.StartCoroutine(FaultLine(p)); break;
                case Power.RelicEclipseFang: p.StartCoroutine(ThousandCuts(p)); break;
                case Power.RelicHeavensAxis: p.StartCoroutine(CelestialRite(p)); break;
                case Power.RelicRiftwalkers: RiftStep(p); break;
                case Power.HeartOfAmber: p.StartCoroutine(AmberMythics.AmberSeal(p)); break;
                case Power.RelicEyeOfInstant: p.StartCoroutine(InstantRelic.Use(p)); break;
                // Only this case and the default one can report failure. They show DORMANT and
                // charge no cooldown. Coroutine powers always count as success here, even if they
                // later find nothing to hit.
                case Power.RelicTurningGate: ok = ElyMythics.TryRelic(p);
                    if (!ok) Hud.Float(p.Pos + Vector3.up * 2.4f, "DORMANT", Art.Hex("a09880")); break;
                default:
                    ok = LodeMythics.TryRelic(p);
                    if (!ok) Hud.Float(p.Pos + Vector3.up * 2.4f, "DORMANT", Art.Hex("a09880"));
                    break;
            }
            if (!ok) return;
            // Cooldown reduction counts at half strength. Example: skillCd 60 with Cdr 0.4 gives
            // 60 * 0.8 = 48s; Cdr 1 halves the cooldown.
            p.relicCd = def.skillCd * (1f - p.Cdr * 0.5f);
            Hud.Ultimate(def.skill.ToUpperInvariant(), Loot.RelicColor);
            Juice.SlowMo(.3f, .3f);
            Sfx.Play("legendary", .7f, .05f);
        }

        static float WeaponHit(Player p) { return p.WeaponDamage * p.DmgMul; }

        /// <summary>A short charge, then a 32m sunbeam along the aim that burns every enemy in its line
        /// and leaves a trail of burning ground.</summary>
        static IEnumerator Sunpiercer(Player p)
        {
            // Aim is flattened to the ground plane. If it is shorter than 0.1, the player's facing
            // is used.
            var dir = p.aimDir; dir.y = 0f; if (dir.sqrMagnitude < .01f) dir = p.transform.forward; dir.Normalize();
            Vector3 from = p.Pos + dir * 0.6f;
            var sun = Art.Hex("fff4c8"); var gold = Art.Hex("ffc24a");
            Telegraph.Rect(from, dir, 32f, 2.6f, .55f, gold, null, p);
            // Max keeps any longer invulnerability already running. 0.7s covers the 0.55s charge
            // and the start of the beam.
            p.invuln = Mathf.Max(p.invuln, .7f);
            float t = 0f;
            // The glow spawn spread shrinks from 1.4 to 0 across the charge. t grows after the
            // yield, so the first frame uses t = 0.
            while (t < .55f) { Fx.Glow(p.Pos + Vector3.up * 1.2f + dir * .7f + Random.insideUnitSphere * 1.4f * (1 - t / .55f), sun, 2, .05f, .1f, .12f, .3f); yield return null; t += Time.deltaTime; }
            var root = new GameObject("Sunpiercer"); root.transform.position = from + Vector3.up * 1.2f;
            root.transform.rotation = Quaternion.LookRotation(dir);
            // banded selects the FxArt shader path. It also changes beam widths and the UV layout
            // in BeamMesh.
            bool banded = FxArt.Ready;
            Material coreMat, haloMat;
            if (banded)
            {
                coreMat = FxArt.Mat(FxArt.SunBeam, true, 4f, 0.95f, 2.1f, 1.15f, 0f, 0.8f);
                coreMat.SetColor("_BaseColor", new Color(1f, 0.96f, 0.84f, 1f));
                haloMat = FxArt.Mat(FxArt.SunBeam, true, 5f, 0.15f, 1f, 0.72f, 0f, 0.8f);
                haloMat.SetColor("_BaseColor", new Color(gold.r, gold.g * 0.82f, gold.b * 0.5f, 1f));
            }
            else
            {
                coreMat = Art.NewGlowMat("lightshaft", new Color(2.2f, 2.1f, 1.8f, 1f));
                haloMat = Art.NewGlowMat("lightshaft", new Color(gold.r * 0.9f, gold.g * 0.75f, gold.b * 0.4f, 1f));
            }
            // These 2s delayed destroys remove the beam objects even if the coroutine ends before
            // its own cleanup at about 0.9s.
            Object.Destroy(root, 2f);
            Object.Destroy(coreMat, 2f);
            Object.Destroy(haloMat, 2f);
            var core = Art.MeshObject("core", BeamMesh(32f, banded ? 0.45f : 0.5f, banded), coreMat, root.transform).transform;
            var halo = Art.MeshObject("halo", BeamMesh(32f, banded ? 1.05f : 1.4f, banded), haloMat, root.transform).transform;
            var l = new GameObject("light").AddComponent<Light>(); l.transform.SetParent(root.transform, false);
            // The light sits 11.2 along the beam's local forward axis, inside the 32m length.
            l.transform.localPosition = new Vector3(0f, 0f, 11.2f); l.type = LightType.Point; l.color = gold; l.range = 22f; l.intensity = 6f;
            Sfx.Play("boom"); Sfx.Play("charge", .8f);
            PixelCamera.Shake(.6f); PixelCamera.Punch(.14f, .4f);
            ImpactFlash.Spawn(from + Vector3.up * 1.2f, sun, 4f, .3f);
            // Each enemy is tested once: the offset is projected onto dir, kept if 0 ≤ d ≤ 32, and
            // the sideways distance must be within 1.3 + radius. Example: 10m along, 1.5m off,
            // radius 0.4 → 1.5 ≤ 1.7, hit.
            foreach (Enemy e in Enemy.Active)
            {
                if (!e || e.dead) continue;
                var o = e.Pos - from; o.y = 0f;
                float d = Vector3.Dot(o, dir);
                if (d < 0f || d > 32f) continue;
                if ((o - dir * d).magnitude > 1.3f + e.radius) continue;
                p.HitEnemy(e, 9f, dir, knock: 10f, Element.Fire, true, .08f, .6f, 0f, 0f, 0f, 3f, 0f, true);
                ImpactFlash.Spawn(e.Pos + Vector3.up * e.height * .6f, sun, 1.6f, .14f, false);
                Fx.Burst(e.Pos + Vector3.up * e.height * .6f, gold, 14, 9f, .14f, .5f, 1.0f);
            }
            // Fields are placed at 2, 4.4, … 30.8 (13 fields), each using 0.6 of WeaponHit.
            for (float g = 2f; g < 32f; g += 2.4f) { var gf = GroundField.Spawn(from + dir * g, 1.2f, WeaponHit(p) * .6f, 3.5f, Element.Fire, Team.Player, p); if (gf) gf.Tint(gold); }
            t = 0f;
            while (t < .9f)
            {
                float k = t / .9f;
                // Width rises from 0.3 to 1.25 in the first 12% (about 0.11s), then falls to 0.05.
                float s = k < .12f ? Mathf.Lerp(.3f, 1.25f, k / .12f) : Mathf.Lerp(1.25f, .05f, (k - .12f) / .88f);
                // z stays 1 so the beam keeps its full 32m length while thinning.
                core.localScale = new Vector3(s, s, 1f); halo.localScale = new Vector3(s * 1.1f, s * 1.1f, 1f);
                if (banded)
                {
                    coreMat.SetFloat("_Age", k * .8f);
                    haloMat.SetFloat("_Age", k * .9f);
                }
                l.intensity = 6f * (1f - k);
                if (Random.value < .8f) Fx.Glow(from + dir * Random.Range(0f, 32f) + Vector3.up * Random.Range(.6f, 1.8f), Random.value < .5f ? sun : gold, 1, .3f, 1.2f, .12f, .8f);
                yield return null; t += Time.deltaTime;
            }
            Object.Destroy(root);
            Object.Destroy(coreMat);
            Object.Destroy(haloMat);
        }

        /// <summary>
        /// Cache keyed by length, half-width and banded; the two fixed widths per path keep it
        /// small.
        /// </summary>
        static readonly Dictionary<(float len, float hw, bool banded), Mesh> beamMeshes = new Dictionary<(float len, float hw, bool banded), Mesh>();
        /// <summary>A cross of two long quads with UVs along the whole length for scroll. One mesh
        /// per dimension set.</summary>
        static Mesh BeamMesh(float len, float hw, bool banded)
        {
            var key = (len, hw, banded);
            // The Unity truthiness check rebuilds an entry whose mesh has been destroyed.
            if (beamMeshes.TryGetValue(key, out var cached) && cached) return cached;
            var mb = new MeshBuilder();
            for (int i = 0; i < 2; i++)
            {
                // i = 0 spreads the quad on x, and i = 1 spreads it on y, forming a cross that
                // shows width from any roll.
                Vector3 sx = i == 0 ? new Vector3(hw, 0f, 0f) : new Vector3(0f, hw, 0f);
                Vector3 l0 = -sx, r0 = sx, r1 = sx + Vector3.forward * len, l1 = -sx + Vector3.forward * len;
                if (banded)
                {
                    // Each plane gets a second quad with reversed winding so it renders from both
                    // sides. In the banded layout, u runs along the length and v across it.
                    mb.QuadUV(l0, l1, r1, r0, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f));
                    mb.QuadUV(r0, r1, l1, l0, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 0f));
                }
                else
                {
                    // In the non-banded layout, v runs along the length and u across it.
                    mb.QuadUV(l0, l1, r1, r0, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                    mb.QuadUV(r0, r1, l1, l0, new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0));
                }
            }
            var m = mb.Build("relicBeam" + len + hw);
            beamMeshes[key] = m;
            return m;
        }

        static void Undying(Player p)
        {
            var gold = Art.Hex("ffd98a");
            // Four seconds of invulnerability, half of max HP healed, a 7m knockback blast, then a
            // 4s halo.
            p.invuln = Mathf.Max(p.invuln, 4f);
            p.Heal(p.maxHp * .5f, true);
            ImpactFlash.Spawn(p.Pos + Vector3.up, Art.Hex("fff4d0"), 4f, .3f);
            Fx.Ring(p.Pos + Vector3.up * .1f, gold, .6f, 44, 12f, true, .2f);
            Fx.Glow(p.Pos + Vector3.up, gold, 40, 1.2f, 3f, .14f, 1.4f);
            PixelCamera.Shake(.5f);
            Sfx.Play("levelup", .9f);
            Combat.Circle(p.Pos, 7f, Team.Player, u => p.HitEnemy(u, 5f, u.Pos - p.Pos, 12f, Element.Arcane, false, .06f, 1f, 0f, 0f, 0f, 3f, 0f, true));
            p.StartCoroutine(Halo(p, gold));
        }

        static IEnumerator Halo(Player p, Color gc)
        {
            var halo = new GameObject("UndyingHalo");
            Art.MeshObject("ring", AuraFx.RingMesh(20, .55f, .07f), Art.UnlitMat("white", new Color(gc.r * 1.4f, gc.g * 1.4f, gc.b * 1.4f, 1f), true, true, false), halo.transform);
            // Ends after 4s, or sooner if the player is destroyed or dies; then the halo object is
            // removed.
            for (float t = 0f; t < 4f && p && !p.dead; t += Time.deltaTime)
            {
                halo.transform.position = p.Pos + Vector3.up * (2.35f + Mathf.Sin(t * 4f) * .06f);
                // Rotation moves in ticks: 15 steps a second of 8 degrees each, or 120 degrees per
                // second.
                halo.transform.rotation = Quaternion.Euler(0f, Mathf.Floor(t * 15f) * 8f, 0f);
                if (Random.value < .3f) Fx.Glow(p.Pos + Vector3.up * Random.Range(.3f, 2f) + Random.insideUnitSphere * .5f, gc, 1, .1f, 1.2f, .1f, .7f);
                yield return null;
            }
            Object.Destroy(halo);
        }

        static void BlackHole(Player p, Vector3 at)
        {
            at.y = 0f;
            // The target is clamped to 16 from the player. The Singularity component then runs the
            // effect with the given arguments.
            if ((at - p.Pos).magnitude > 16f) at = p.Pos + (at - p.Pos).normalized * 16f;
            var go = new GameObject("BlackHole");
            go.transform.position = at;
            var g = go.AddComponent<Singularity>();
            g.Init(p, 3f, 8.5f, 6f, 1f);
        }

        /// <summary>Rock spikes erupt in a wavering line out to 20m along the aim, burning each foe once.</summary>
        static IEnumerator FaultLine(Player p)
        {
            var dir = p.aimDir; dir.y = 0f; if (dir.sqrMagnitude < .01f) dir = p.transform.forward; dir.Normalize();
            if (p.rig) p.rig.Play(Pose.Overhead, .5f, 1f, -1f);
            // A 0.15s wind-up with the overhead pose before anything erupts.
            yield return new WaitForSeconds(.15f);
            var ember = Art.Hex("ffb06a");
            var rock = Art.Mat("rock", Art.Hex("6a5a4a"), new Color(.5f, .18f, .04f), .05f);
            ImpactFlash.Spawn(p.Pos + dir + Vector3.up * .3f, ember, 3f, .25f);
            PixelCamera.Shake(.6f); Sfx.Play("boom"); Sfx.Play("heavy", .9f);
            // Circles of radius 2.1 spaced 1.25 apart overlap, so this set limits each unit to one
            // hit.
            var struck = new HashSet<Unit>();
            // s runs 1.5, 2.75, … 19: 15 steps at 0.045s each, about 0.68s in total.
            for (float s = 1.5f; s <= 20f; s += 1.25f)
            {
                // A sideways wobble of up to ±0.5, driven by a sine of the distance, makes the
                // line waver.
                var z = p.Pos + dir * s + Vector3.Cross(Vector3.up, dir) * (Mathf.Sin(s * 1.3f) * 0.5f);
                for (int k = 0; k < 3; k++) RiseSpike.Spawn(z + Random.insideUnitSphere * .8f, rock, Random.Range(1.2f, 2.4f), 1.1f);
                Fx.Dust(z, 6, 3f, Game.CurrentMapDust); Fx.Fire(z + Vector3.up * .2f, 2, .5f, 1.4f, .16f);
                Combat.Circle(z, 2.1f, Team.Player, u =>
                {
                    if (!struck.Add(u)) return;
                    p.HitEnemy(u, 6f, dir, 6f, Element.Fire, false, .06f, 1.1f, 0f, 0f, 0f, 3f, 0f, true);
                    Fx.Burst(u.Pos + Vector3.up, ember, 10, 8f, .12f, .5f, 1.4f);
                });
                // Repeat(s, 5) < 1.3 matches only s = 5.25, 10.25 and 15.25 (remainder 0.25),
                // giving three shakes.
                if (Mathf.Repeat(s, 5f) < 1.3f) { PixelCamera.Shake(.15f); Sfx.Play("hit", .6f, .2f); }
                GrassField.Impulse(z, 2.5f, 1f);
                yield return new WaitForSeconds(.045f);
            }
        }

        /// <summary>Blink to the ten nearest foes within 14m and slash each, then return and cut every
        /// survivor once more. Invulnerable while blinking.</summary>
        static IEnumerator ThousandCuts(Player p)
        {
            var shade = Art.Hex("b48cff");
            var edge = Art.Hex("f0e8ff");
            var all = new List<Unit>();
            // Candidates are live, non-prop enemies within 14m. They are sorted nearest first and
            // capped at ten.
            foreach (Enemy e in Enemy.Active) if (e && !e.dead && !e.isProp && (e.Pos - p.Pos).magnitude < 14f) all.Add(e);
            all.Sort((x, y) => (x.Pos - p.Pos).sqrMagnitude.CompareTo((y.Pos - p.Pos).sqrMagnitude));
            if (all.Count > 10) all.RemoveRange(10, all.Count - 10);
            // No cooldown is refunded: this break happens before the first yield, and TryUse still
            // charges the cooldown.
            if (all.Count == 0) { Hud.Float(p.Pos + Vector3.up * 2.4f, "NO TARGETS", shade); yield break; }
            var home = p.Pos;
            // Invulnerability scales with target count. Ten targets give 1.2s, longer than the 10
            // × 0.07 + 0.12 = 0.82s of waits.
            p.invuln = Mathf.Max(p.invuln, .3f + all.Count * .09f);
            Juice.SlowMo(.4f, .4f);
            Afterimage.Spawn(p.visual, shade, .4f);
            foreach (Unit u in all)
            {
                // Targets killed earlier in the pass are skipped here but stay in the list; the
                // second pass re-checks them.
                if (!u || u.dead) continue;
                var from = p.Pos;
                // Stand radius + 0.6 short of the target, on the line from where the player
                // currently is.
                var stand = World.BodyLanding24(u.Pos - (u.Pos - from).normalized * (u.radius + 0.6f), from, p.radius); p.transform.position = stand;
                // The tiny forward term keeps LookRotation off a zero vector when the stand point
                // is directly over the target.
                p.transform.rotation = Quaternion.LookRotation(new Vector3(u.Pos.x - stand.x, 0f, u.Pos.z - stand.z).normalized + Vector3.forward * .0001f);
                Afterimage.Spawn(p.visual, shade, .3f);
                SlashFx.Spawn(u.Pos, (u.Pos - from).normalized, 1.4f, 140f, edge, 1f, .12f, u.height * .6f, Random.Range(-40f, 40f));
                p.HitEnemy(u, 3.2f, u.Pos - from, 3f, Element.Arcane, true, .04f, .4f, 0f, 0f, 0f, 0f, .6f, true);
                ImpactFlash.Spawn(u.Pos + Vector3.up * u.height * .6f, edge, 1.2f, .08f, false);
                Sfx.Play("crit", .6f, .15f);
                yield return new WaitForSeconds(.07f);
            }
            // After all the blinks, the player returns to the starting point.
            p.transform.position = World.BodyLanding24(home, p.Pos, p.radius);
            Afterimage.Spawn(p.visual, shade, .4f);
            yield return new WaitForSeconds(.12f);
            foreach (Unit u in all)
            {
                // The finishing cut hits every survivor, with knockback pointing away from home.
                if (u && !u.dead) { SlashFx.Spawn(u.Pos, Vector3.forward, 1.8f, 300f, shade, 1f, 0.16f, u.height * .6f); p.HitEnemy(u, 2f, u.Pos - home, 5f, Element.Arcane, false, .03f, 0f, 0f, 0f, 0f, 3f, 0f, true); }
            }
            PixelCamera.Shake(.4f);
            Sfx.Play("boom", .8f);
        }

        /// <summary>
        /// One orb mesh per element slot, built on first use and reused afterward.
        /// </summary>
        static readonly Mesh[] celOrbs = new Mesh[5];

        /// <summary>Five elemental orbs circle you for 6s, taking turns firing a bolt of their element
        /// at the nearest foe within 12m.</summary>
        static IEnumerator CelestialRite(Player p)
        {
            var els = new[] { Element.Fire, Element.Frost, Element.Arcane, Element.Water, Element.Poison };
            var orbs = new Transform[5];
            for (int i = 0; i < 5; i++)
            {
                Color c = Elements.Color(els[i]);
                // The seed 77 + i gives each slot its own blob shape.
                if (!celOrbs[i]) { var g = new MeshBuilder(); g.Blob(Vector3.zero, Vector3.one * .32f, 77 + i, .08f, false); celOrbs[i] = g.Build("celOrb" + i); }
                // Falls back to an unlit material at doubled colour when FxArt.OrbShell returns
                // null.
                var go = Art.MeshObject("celestialOrb", celOrbs[i], FxArt.OrbShell(c) ?? Art.UnlitMat("white", new Color(c.r * 2f, c.g * 2f, c.b * 2f, 1f), false, false, false), null, p.Pos);
                p.NeonTrail(go, c, .3f, .25f);
                var l = go.AddComponent<Light>(); l.type = LightType.Point; l.color = c; l.range = 4f; l.intensity = 1.6f;
                orbs[i] = go.transform;
            }
            ImpactFlash.Spawn(p.Pos + Vector3.up * 1.4f, Art.Hex("fff0c8"), 3f, .25f);
            Sfx.Play("magic");
            float shotT = 0f;
            // Runs for 6s or until the player is gone or dead.
            for (float t = 0f; t < 6f && p && !p.dead; t += Time.deltaTime)
            {
                for (int i = 0; i < 5; i++)
                {
                    // Orbs sit 72 degrees apart on a 1.8 radius circle, turning 2.2 rad/s and
                    // bobbing ±0.25.
                    float a = t * 2.2f + i * Mathf.PI * 2f / 5f;
                    orbs[i].position = p.Pos + new Vector3(Mathf.Cos(a) * 1.8f, 1.6f + Mathf.Sin(t * 3f + i) * .25f, Mathf.Sin(a) * 1.8f);
                }
                shotT -= Time.deltaTime;
                if (shotT <= 0f)
                {
                    // shotT starts at 0, so the first shot fires on the first frame. After that,
                    // shots come about every 0.22s.
                    shotT = .22f;
                    // The firing orb comes from elapsed time, not a counter. At t = 0.45, k = 2
                    // (Arcane); an uneven frame can skip a turn.
                    int k = Mathf.FloorToInt(t / .22f) % 5;
                    // best starts at 144 (12 squared), so only enemies within 12m of the player
                    // qualify. The nearest to the player is chosen, not the nearest to the orb.
                    Unit target = null; float best = 12f * 12f;
                    foreach (Enemy e in Enemy.Active)
                    {
                        if (!e || e.dead || e.isProp) continue;
                        float d2 = (e.Pos - p.Pos).sqrMagnitude;
                        if (d2 < best) { best = d2; target = e; }
                    }
                    if (target)
                    {
                        Vector3 from = orbs[k].position; var dirv = target.Pos - from; dirv.y = 0f;
                        var el = els[k];
                        // Frost bolts pass 0.4 in a hit slot that the other elements leave at
                        // zero.
                        var b = p.Bolt(dirv, 22f, 13f, Elements.Color(el), .22f, 0,
                            (u, pr) => p.HitEnemy(u, 1.1f, pr.vel, 3f, el, false, 0f, 0f,
                                el == Element.Frost ? .4f : 0f, 0f, 0f, 0f, 0f, true), el);
                        // The bolt is moved to the firing orb's point on the ground.
                        if (b) b.transform.position = new Vector3(from.x, 0f, from.z);
                    }
                }
                yield return null;
            }
            // Each remaining orb flashes and is destroyed once the loop ends.
            foreach (var o in orbs) if (o) { ImpactFlash.Spawn(o.position, Color.white, 1f, .1f, false); Object.Destroy(o.gameObject); }
        }

        /// <summary>Blink up to 13m toward the aim and leave a pulling rift where you stood.</summary>
        static void RiftStep(Player p)
        {
            Vector3 a = p.Pos;
            Vector3 to = p.aimPoint; to.y = 0f;
            // The blink is clamped to 13, then adjusted by World.BodyLanding24 using the start
            // point and player radius.
            if ((to - a).magnitude > 13f) to = a + (to - a).normalized * 13f;
            to = World.BodyLanding24(to, a, p.radius);
            Afterimage.Spawn(p.visual, Art.Hex("8ff3ff"), .4f);
            ImpactFlash.Spawn(a + Vector3.up, Art.Hex("8ff3ff"), 2.4f, .2f);
            p.transform.position = to;
            p.invuln = Mathf.Max(p.invuln, .6f);
            ImpactFlash.Spawn(to + Vector3.up, Art.Hex("e8fbff"), 2.4f, .2f);
            Sfx.Play("teleport");
            PixelCamera.Shake(.3f);
            var go = new GameObject("RiftTear");
            // The rift is placed at the departure point a, not at the landing spot.
            go.transform.position = a;
            var g = go.AddComponent<Singularity>();
            g.Init(p, 2.2f, 7f, 4f, .75f, Art.Hex("6ae8ff"));
        }
    }
}
