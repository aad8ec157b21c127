using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>A great blade that slides down from the sky toward a telegraph ring at a spot in the wild.
    /// When the warning runs out it strikes the ground: the player inside the ring takes heavy arcane damage,
    /// and (unless this is a replica) enemies inside are hit for most of their health, rare ones far less.
    /// Bosses and training dummies are spared.</summary>
    public class GodSword : MonoBehaviour
    {
        Vector3 to;
        float t;
        float warn;
        float dmg;
        bool struck;
        /// <summary>
        /// This field initializer reads ReplicaSpawn when AddComponent runs, so it keeps the value
        /// from the moment of spawning.
        /// </summary>
        public bool replica = WorldEvents.ReplicaSpawn;

        public static void Spawn(Vector3 at, float warn, float dmg)
        {
            // Flattening to y = 0 puts the ring, the strike point and the flat distance checks all
            // on the ground plane.
            at.y = 0;
            var go = new GameObject("GodSword");
            go.transform.SetParent(WorldGen.DynRoot, true);
            var sw = go.AddComponent<GodSword>();
            sw.to = at; sw.warn = warn; sw.dmg = dmg;
            // cancelOnStun is false so a stun cannot remove the warning ring. The empty callback
            // leaves the hit itself to Strike.
            Telegraph.Circle(at, 1.8f, warn, Art.Hex("ffe08a"), () => { }).cancelOnStun = false; // onDone handled by the sword itself
            var metal = Art.Mat("metal", Art.Hex("e8c860"), new Color(0.8f, 0.6f, 0.15f));
            var glow = Art.Mat("white", Art.Hex("fff4d0"), new Color(1.6f, 1.5f, 1f));
            var mb = new MeshBuilder().Tex(16);
            mb.Sub(1); mb.Box(new Vector3(0, 3.5f, 0), new Vector3(0.9f, 7f, 0.18f));
            mb.Prism(new Vector3(0, -0.1f, 0), 0.45f, 0.01f, 0.6f, 4); // diamond point
            mb.Sub(0); mb.Box(new Vector3(0, 7.2f, 0), new Vector3(3.0f, 0.45f, 0.45f));
            mb.Box(new Vector3(0, 8.3f, 0), new Vector3(0.35f, 2.0f, 0.35f)); // hilt
            mb.Blob(new Vector3(0, 9.5f, 0), Vector3.one * 0.5f, 77, 0.04f);
            var vis = Art.MeshObject("sword", mb.Build("godSword"), new[] { metal, glow }, go.transform, Vector3.zero, true);
            // This start height is close to the Update curve at t = 0 (29.4), so the first frame
            // does not visibly jump.
            go.transform.position = at + Vector3.up * 30;
            go.transform.rotation = Quaternion.Euler(0, Random.value * 180, 0);
        }

        void Update()
        {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / warn);
            // The blade height eases in by p cubed, so it starts slowly and speeds up as it falls.
            // At p = 0 it sits 29.4 above the spot, at p = 0.5 about 25.65, and at p = 1 it is 0.6
            // below ground so the point looks buried.
            transform.position = to + Vector3.up * (-0.6f + (1 - p * p * p) * 30);
            // The struck flag makes the hit land exactly once, on the first frame where t reaches
            // warn.
            if (!struck && t >= warn) { struck = true; Strike(); }
            // Two seconds after the strike the blade sinks at 6 units per second. It is destroyed
            // 0.8 s later, about 4.8 units down.
            if (t > warn + 2f) transform.position += Vector3.down * Time.deltaTime * 6;
            if (t > warn + 2.8f) Destroy(gameObject);
        }

        void Strike()
        {
            var p = Player.I;
            ImpactFlash.Spawn(to + Vector3.up, Art.Hex("fff4d0"), 2.6f);
            Fx.Ring(to, Art.Hex("ffe08a"), 0.5f, 20, 8);
            Fx.Dust(to, 12, 4, (Color?)new Color(0.9f, 0.86f, 0.78f, 0.9f));
            Sfx.Play("heavy", 0.6f);
            if (p && (p.Pos - to).magnitude < 14) PixelCamera.Shake(0.15f);
            // ToArray iterates over a copy, so units that die or despawn during Damage do not
            // disturb the loop.
            foreach (var u in Unit.All.ToArray())
            {
                if (!u || u.dead || u.isBoss || u is TrainingDummy) continue;
                var to2 = u.Pos - to; to2.y = 0;
                // The reach is the 1.8 telegraph radius plus half the unit's radius, measured
                // flat. A unit of radius 1 is hit within 2.3.
                if (to2.magnitude > 1.8f + u.radius * 0.5f) continue;
                // With dmg 30 the player takes 45. A normal enemy with maxHp 200 takes 150 (60%
                // plus dmg), and a rare one takes 12 (6%).
                if (u == p) p.Damage(new Hit { amount = dmg * 1.5f, element = Element.Arcane, dir = to2, knock = 8, stun = 0.4f,
                    unblockable = true, sfx = "" });
                else if (!replica && u.team == Team.Enemy)
                    u.Damage(new Hit { amount = u.rare ? u.maxHp * 0.06f : u.maxHp * 0.6f + dmg, source = p, element = Element.Arcane,
                        dir = to2 + Vector3.up, knock = 9, stun = 1f, unblockable = true, sfx = "" });
            }
        }
    }

    /// <summary>A forge hammer that drops from the sky onto a point, rests there briefly, then rises away.</summary>
    public class HammerDrop : MonoBehaviour
    {
        Vector3 to;
        float t, dur;
        public static void Spawn(Vector3 at, float dur)
        {
            var go = new GameObject("HammerDrop");
            go.transform.SetParent(WorldGen.DynRoot, true);
            var h = go.AddComponent<HammerDrop>();
            h.to = at; h.dur = dur;
            go.transform.position = at + Vector3.up * 24;
            var mb = new MeshBuilder().Tex(16);
            mb.Sub(0); mb.Box(Vector3.zero, new Vector3(3.4f, 1.6f, 2.2f));          // head
            mb.Prism(new Vector3(0, 0.8f, 0), 0.3f, 0.3f, 18f, 6);                  // haft
            mb.Sub(1); mb.Box(new Vector3(0, -0.85f, 0), new Vector3(3.2f, 0.12f, 2f)); // glowing strike edge
            Art.MeshObject("hammer", mb.Build("forgeHammer"),
                new[] { Art.Mat("metal", Art.Hex("3a3438")), Art.Mat("white", Art.Hex("ffb04a"), new Color(2.4f, 0.9f, 0.15f)) },
                go.transform, Vector3.zero, true);
            go.transform.rotation = Quaternion.Euler(0, Random.value * 180, 0);
        }
        void Update()
        {
            t += Time.deltaTime;
            var p = Mathf.Clamp01(t / dur);
            // The head eases in by p squared and rests 0.8 above the target once p reaches 1.
            transform.position = to + Vector3.up * (0.8f + (1 - p * p) * 24);       // speeds up as it falls
            // After a 0.35 s rest, an upward offset is added on top of the resting height. It
            // grows with the time past the rest, at 180 times elapsed times deltaTime.
            if (t > dur + 0.35f) transform.position += Vector3.up * (t - dur - 0.35f) * 30 * Time.deltaTime * 6; // then rises into the sky
            // The hammer is removed 1.2 s after landing, which gives it 0.85 s of rising.
            if (t > dur + 1.2f) Destroy(gameObject);
        }
    }

    /// <summary>A lantern on a post that wards a circle of radius R while a world event runs.
    /// It burns out after a short time, flickering in its last seconds.</summary>
    public class WardLantern : MonoBehaviour
    {
        public const float R = 3.6f;
        static readonly List<WardLantern> All = new List<WardLantern>();
        /// <summary>
        /// Sixteen seconds is the longest the ward lasts. Update also ends it as soon as
        /// WorldEvents.Running goes false.
        /// </summary>
        float life = 16f;              // seconds; ends early when the world event stops
        Transform flame;

        /// <summary>True when the point lies inside any lantern's ward circle (flat distance).</summary>
        public static bool Protects(Vector3 p)
        {
            // The check skips entries whose lantern object has already been destroyed but not yet
            // removed from the list.
            foreach (var l in All) if (l)
            {
                var d = p - l.transform.position; d.y = 0;
                if (d.magnitude < R) return true;
            }
            return false;
        }

        public static void Spawn(Vector3 at)
        {
            var go = new GameObject("WardLantern");
            go.transform.position = at;
            go.transform.SetParent(WorldGen.DynRoot, true);
            var l = go.AddComponent<WardLantern>();
            var gold = Art.Hex("d8ffb0");
            MeshBuilder mb = new MeshBuilder().Tex(16);    // post + cap
            mb.Prism(Vector3.zero, 0.08f, 0.06f, 1.6f, 5);
            mb.Box(new Vector3(0, 1.6f, 0), new Vector3(0.4f, 0.06f, 0.4f));
            Art.MeshObject("post", mb.Build("wardPost"), Art.Mat("wood"), go.transform, Vector3.zero, true);
            MeshBuilder fm = new MeshBuilder();
            fm.Blob(Vector3.zero, new Vector3(0.22f, 0.3f, 0.22f), 77, 0.05f);
            l.flame = Art.MeshObject("flame", fm.Build("wardFlame"),
                FxArt.OrbShell(gold) ?? Art.Mat("white", gold, new Color(1.6f, 3f, 1.2f)), go.transform,
                Vector3.up * 1.9f, false).transform;
            var lt = go.AddComponent<Light>();
            // The light reaches 2.2 times the ward radius, about 7.9 units, so its glow spills
            // past the warded circle.
            lt.type = LightType.Point; lt.color = gold; lt.range = R * 2.2f; lt.intensity = 2.4f; lt.shadows = LightShadows.None;
            Fx.Ring(at, gold, R, 30, 0.5f, false);     // the ward's edge
            Fx.Glow(at + Vector3.up * 1.9f, gold, 14, 0.5f, 1.2f, 0.12f, 1.2f);
            Sfx.Play("magic", 0.4f);
            All.Add(l);
        }

        void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0 || !WorldEvents.Running)
            {
                // The lantern leaves the list before Destroy so Protects stops counting it this
                // frame. OnDestroy removes it again, which is harmless if it is already gone.
                All.Remove(this);
                Fx.Glow(transform.position + Vector3.up * 1.9f, Art.Hex("d8ffb0"), 10, 0.4f, 1f, 0.12f, 1.2f);
                Destroy(gameObject);
                return;
            }
            // Pulsing scale is rounded to eighths for a stepped look. In the last 3 s it switches
            // between 0.6 and 1 every quarter second as a burn-out flicker.
            flame.localScale = Vector3.one * (Mathf.Round((1 + Mathf.Sin(Time.time * 7) * 0.12f) * 8f) / 8f)
                * (life < 3 ? (Mathf.Floor(life * 4) % 2 == 0 ? 0.6f : 1f) : 1f);
            if (Random.value < 0.6f)
            {
                float a = Random.value * 6.2831854f;
                Fx.Glow(transform.position + new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * R, Art.Hex("d8ffb0"),
                    1, 0.05f, 0.3f, 0.08f, 0.6f);      // embers along the ward's edge
            }
        }

        void OnDestroy() { All.Remove(this); }
    }

    /// <summary>A glowing blossom that lives a few seconds. When the player touches it, it heals, restores
    /// energy and grants haste; on a soul night it also frosts nearby enemies, and with void bloom it
    /// blasts them with arcane damage. Then it is gone.</summary>
    public class SpiritBlossom : MonoBehaviour
    {
        float life = 12f;   // seconds before it closes unclaimed
        Transform bud;

        public static void Spawn(Vector3 at)
        {
            var go = new GameObject("SpiritBlossom");
            go.transform.position = at;
            go.transform.SetParent(WorldGen.DynRoot, true);
            var b = go.AddComponent<SpiritBlossom>();
            var col = WorldEvents.BloomColor;
            MeshBuilder mb = new MeshBuilder();
            if (WorldEvents.SoulNight)
            {   // the soul-night flower: a rotated-cube orb on stacked stem pieces
                mb.Box(new Vector3(0, 0.45f, 0), new Vector3(0.30f, 0.30f, 0.30f), Quaternion.Euler(45, 0, 45));
                mb.Box(new Vector3(0, 0.72f, 0), new Vector3(0.16f, 0.22f, 0.16f), Quaternion.Euler(0, 45f, 0));
                mb.Box(new Vector3(0, 0.90f, 0), new Vector3(0.07f, 0.14f, 0.07f), Quaternion.Euler(0, 45f, 0));
            }
            else
            {   // five rotated-square petals around a stem
                for (int i = 0; i < 5; i++)
                {
                    float a = i * Mathf.PI * 2f / 5f;
                    mb.Box(new Vector3(Mathf.Cos(a) * 0.28f, 0.35f, Mathf.Sin(a) * 0.28f), new Vector3(0.22f, 0.05f, 0.38f),
                        Quaternion.Euler(-20, -a * Mathf.Rad2Deg + 90, 0));
                }
                mb.Box(new Vector3(0, 0.18f, 0), new Vector3(0.05f, 0.36f, 0.05f));
            }
            // The orb shell is only requested on a soul night. Otherwise, or if it comes back
            // null, an emissive material at 2.2 times the bloom colour is used.
            var orb = WorldEvents.SoulNight ? FxArt.OrbShell(col) : null;
            b.bud = Art.MeshObject("bud", mb.Build("blossom"),
                orb ? orb : Art.Mat("white", col, new Color(col.r * 2.2f, col.g * 2.2f, col.b * 2.2f)), go.transform,
                Vector3.zero, false).transform;
            var lt = go.AddComponent<Light>();
            lt.type = LightType.Point; lt.color = col; lt.range = 4f; lt.intensity = 1.5f; lt.shadows = LightShadows.None;
            Fx.Glow(at + Vector3.up * 0.3f, col, 12, 0.6f, 1.5f, 0.12f, 1.2f);
            Sfx.Play("magic", 0.25f);
        }

        void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0)
            {   // unclaimed: it closes
                Destroy(gameObject);
                return;
            }
            // spins in steps; pops open quickly and shrinks in steps over its last two seconds
            bud.localRotation = Quaternion.Euler(0, Mathf.Floor(Time.time * 8) * 6, 0);
            // The bud opens fully 1/3 s after spawning. In its last two seconds the scale steps in
            // eighths, from 1.375 just under 2 s down to 0.5 near zero.
            float growth = Mathf.Min(1f, (12f - life) * 3f) * (life < 2f ? Mathf.Floor(life * 4) / 8f + 0.5f : 1f);
            bud.localScale = Vector3.one * growth;
            if (Random.value < 0.15f) Fx.Glow(transform.position + Vector3.up * 0.4f, WorldEvents.BloomColor, 1, 0.4f, 0.8f, 0.08f, 1.2f);
            // blessing
            var p = Player.I;
            // A touch counts within 1.3 units. Until then Update returns here, so none of the
            // blessing below runs.
            if (!p || p.dead || (p.Pos - transform.position).magnitude > 1.3f) return;
            // Heals 15% of max health, capped at max. With 200 max health, 170 becomes 200 rather
            // than 200 + 30.
            p.hp = Mathf.Min(p.maxHp, p.hp + p.maxHp * 0.15f);
            // Energy is capped at 100.
            p.energy = Mathf.Min(100f, p.energy + 25f);
            // Max keeps a longer haste that is already running instead of cutting it to 4 s.
            p.hasteBuffT = Mathf.Max(p.hasteBuffT, 4f);
            Hud.Float(p.Pos + Vector3.up * 2.4f, "+BLOOM", WorldEvents.BloomColor, 0.9f);
            if (WorldEvents.SoulNight)      // on a soul night it also frosts enemies around it
            {
                foreach (var u in Unit.All.ToArray())
                {
                    if (!u || u.dead || u.isProp || u.team != Team.Enemy) continue;
                    var d = u.Pos - transform.position;
                    if (d.magnitude > 4.5f) continue;
                    // Frost damage scales with player level, so level 10 deals 30. Rare enemies
                    // are stunned for 0.6 s instead of 1.6 s.
                    u.Damage(new Hit { amount = 10f + p.level * 2f, source = p, element = Element.Frost,
                        dir = Vector3.up, stun = u.rare ? 0.6f : 1.6f, sfx = "" });
                    Fx.Frost(u.Pos + Vector3.up * 0.6f, 6, 0.5f);
                }
                Hud.Float(transform.position + Vector3.up * 1.6f, "SOUL FREED", WorldEvents.BloomColor, 0.9f);
            }
            // This is checked separately from SoulNight, so both blasts can fire from one touch.
            if (WorldEvents.VoidBloom)
            {
                // At level 10, dmg is 60. Normal enemies take 120 and rare ones take 60.
                float dmg = 20f + p.level * 4f;
                foreach (var u in Unit.All.ToArray())
                {
                    if (!u || u.dead || u.isProp || u.team != Team.Enemy) continue;
                    var d = u.Pos - transform.position;
                    if (d.magnitude > 4.5f) continue;
                    u.Damage(new Hit { amount = u.rare ? dmg : dmg * 2f, source = p, element = Element.Arcane,
                        dir = u.Pos - transform.position + Vector3.up, knock = 6, stun = 0.4f, sfx = "" });
                }
                Fx.Magic(transform.position + Vector3.up * 0.5f, WorldEvents.BloomColor, 18, 4f, 1.5f);
            }
            ImpactFlash.Spawn(transform.position + Vector3.up * 0.5f, WorldEvents.BloomColor, 1.4f, 0.15f, false);
            Fx.Ring(transform.position, WorldEvents.BloomColor, 0.4f, 16, 4, false, 0.16f);
            Sfx.Play("magic", 0.6f);
            // Destroying the blossom right after its effects means each blossom blesses only once.
            Destroy(gameObject);
        }
    }
}
