/*
 * Runs the player's death and respawn flow and launches the player's bolts and arrows; also holds
 * an ability record and a small stepped animator. On a normal death, Die runs PresentDefeat for
 * the shared state reset and effects, marks a surviving ordinary killer as nemesis, records
 * telemetry and takes a share of gold, which a living killer enemy steals or which is dropped as
 * an echo. DropGearOnDeath then rolls a loss for each equipped item, and the character is saved. A
 * depths PvP loss only marks the player dead before PresentDefeat, with no gold or gear loss.
 * PresentDefeat sets respawnT to 5; Respawn later clears status timers, moves the player to
 * World.Spawn and plays the beam coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Plain data for one ability slot. Ready turns true once cdLeft reaches zero or below, so a
    /// negative leftover still counts as ready.
    /// </summary>
    public class Ability
    {
        public string name, key, desc;
        public float cooldown, cdLeft, cdTotal, windup, recover;
        public int energyCost;
        public bool scalesWithAttackSpeed;
        public bool Ready => cdLeft <= 0;
        public bool charge;
        /// <summary>
        /// ChargeFrac divides chargeT by this value, so with 1.1 a 0.55s hold reads as 0.5.
        /// </summary>
        public float maxCharge = 1.1f;
        public string exDesc;
        public int exCost;
        public string icon = "arrow";
        public Color color = Color.white;
    }

    public partial class Player : Unit
    {
        /// <summary>
        /// A value of -1 means no current or buffered slot; ChargeFrac returns 0 while cur is
        /// negative, and PresentDefeat sets bufSlot back to -1.
        /// </summary>
        int cur = -1, bufSlot = -1;
        readonly HashSet<Unit> trampled = new HashSet<Unit>();
        readonly HashSet<Unit> boonZapped = new HashSet<Unit>();
        public Inventory inv = new Inventory();
        public float dashEndTime = -99;
        public Vector3 aimDir = Vector3.forward;
        public float lastCombatTime = -99;
        public int[] talents = { -1, -1, -1, -1, -1, -1 };
        public int[] renownKills = new int[24];
        public int[] renownFlags = new int[24];
        public int[] beastKills = new int[Mastery.Kinds];
        public readonly HashSet<int> codex = new HashSet<int>();
        public int[] pets = new int[Pets.Count];
        public int activePet = -1;
        public string restedDay = "";
        public float lastKillT = -99;
        public int flaskCharges = 3;
        public float flaskUsedAt = -99;
        float dashStartTime = -9;
        int lastCastSlot = -1;
        int lastStyleSlot = -1;
        int nextMilestone = 10;
        readonly List<float> killTimes = new List<float>();
        public int dashExtra = 1;
        public float dashExtraTotal = 1f;
        readonly List<InitialOpponent> initialOpponents = new List<InitialOpponent>(16);
        float exemptRecoveryUntil = -99;
        int affFrame = -999;
        float lungeAt = -9;
        public readonly List<HitRecord> recentHits = new List<HitRecord>();
        public readonly List<Item> lastLost = new List<Item>();
        public readonly List<Item> deathDrops = new List<Item>();
        public static readonly string[] RankNames = { "", "D", "C", "B", "A", "S" };
        public struct ComboTagLine { public string text; public Color color; public float t; }
        public static readonly List<ComboTagLine> ComboTags = new List<ComboTagLine>();
        public static float ComboEndAt = -9;
        static readonly Dictionary<Color, Material> lightBodies = new Dictionary<Color, Material>();
        static readonly Dictionary<int, Mesh> floaterMeshes = new Dictionary<int, Mesh>();
        static readonly Dictionary<int, Mesh> boltMeshes = new Dictionary<int, Mesh>();
        /// <summary>
        /// Arrow meshes are cached by scale times 100, rounded.
        /// </summary>
        static readonly Dictionary<int, Mesh> arrowMeshes = new Dictionary<int, Mesh>();

        public struct HitRecord { public string from; public float amount; public Element el; public float t; public bool dot; }
        struct InitialOpponent { public Enemy enemy; public float at; }
        public enum State { Free, Windup, Recover, Charging, Dashing, Countering, Channel }

        /// <summary>
        /// Scales round to a hundredth before lookup, so 1.234 and 1.236 both map to key 123 or 124
        /// and share a mesh. A cached entry whose Unity object was destroyed compares equal to null
        /// and is rebuilt. Submesh 0 is the shaft, 1 the head and 2 the fletching, in the same
        /// order as the three materials ShootArrow passes.
        /// </summary>
        static Mesh ArrowMesh(float scale)
        {
            int key = Mathf.RoundToInt(scale * 100f);
            if (arrowMeshes.TryGetValue(key, out Mesh mesh) && mesh != null) return mesh;
            var mb = new MeshBuilder();
            mb.Sub(0);
            mb.Box(new Vector3(0f, 0f, -0.1f) * scale, new Vector3(0.05f, 0.05f, 0.75f) * scale);
            mb.Sub(1);
            // The prism is rotated 90 degrees about X so its axis runs along the shaft. The
            // identity reset right after keeps the fletching boxes unrotated.
            mb.xf = Matrix4x4.TRS(new Vector3(0f, 0f, 0.26f * scale), Quaternion.Euler(90f, 0f, 0f), Vector3.one);
            mb.Prism(Vector3.zero, 0.09f * scale, 0f, 0.22f * scale, 4, 0.7853982f, true);
            mb.xf = Matrix4x4.identity;
            mb.Sub(2);
            mb.Box(new Vector3(0f, 0.05f, -0.45f) * scale, new Vector3(0.02f, 0.1f, 0.18f) * scale);
            mb.Box(new Vector3(0.05f, 0f, -0.45f) * scale, new Vector3(0.1f, 0.02f, 0.18f) * scale);
            mesh = mb.Build("arrow");
            arrowMeshes[key] = mesh;
            return mesh;
        }

        public Projectile Bolt(Vector3 dir, float speed, float range, Color c, float size, int pierce, System.Action<Unit, Projectile> onHit, Element el = Element.Arcane)
        {
            // Clearing y before Normalize keeps every shot flat on the ground plane, so an aim
            // that points down still gives full horizontal speed.
            dir.y = 0f;
            dir.Normalize();
            var vis = new GameObject("BoltVis");
            // If OrbShell gives nothing, a white material is used whose emission is the colour
            // tripled, to make it glow.
            Art.MeshObject("core", BoltMesh(size), FxArt.OrbShell(c) ?? Art.Mat("white", Color.white, new Color(c.r * 3f, c.g * 3f, c.b * 3f), 0.05f), vis.transform, Vector3.zero, false);
            NeonTrail(vis, c, size * 1.6f, 0.18f);
            Projectile proj = Projectile.Spawn(vis, Pos + dir * 0.6f, dir, speed, range, Team.Player, this, null, 0f, null);
            // The hit radius is tied to size with the same 1.6 factor as the trail width, so a
            // bigger bolt also hits a wider area.
            proj.radius = size * 1.6f;
            proj.height = 1.15f;
            proj.pierce = pierce;
            // The visual is lifted to 1.15, the same value as proj.height, so the mesh sits at the
            // height used for collision.
            vis.transform.localPosition = Vector3.up * 1.15f;
            var pose = rig != null ? rig.GetComponent<ReferenceWeaponPose>() : null;
            if (pose != null) pose.PresentBolt(proj, vis.transform);
            proj.onHit = onHit;
            // Fire spawns particles on every tick, Frost on about half of ticks, and every other
            // element on about 60%.
            proj.onTick = p =>
            {
                Vector3 at = p.transform.position + Vector3.up * 1.15f;
                if (el == Element.Fire) Fx.Fire(at, 1, size * 0.6f, 0.8f, size * 1.2f);
                else if (el == Element.Frost) { if (Random.value < 0.5f) Fx.Frost(at, 1, size); }
                else if (Random.value < 0.6f) Fx.Magic(at, c, 1, size, 0.2f, size * 0.7f);
            };
            proj.onEnd = p =>
            {
                ImpactFlash.Spawn(p.transform.position + Vector3.up * 1.1f, c, 0.6f, 0.1f, false);
                Fx.Element(el, p.transform.position + Vector3.up * 1.1f, 6, 0.3f);
            };
            return proj;
        }

        public Projectile ShootArrow(Vector3 dir, float speed, float range, Color glow, float scale, int pierce, System.Action<Unit, Projectile> onHit)
        {
            dir.y = 0f;
            dir.Normalize();
            Item weapon = inv != null ? inv.Equipped(Slot.Weapon) : null;
            // A weapon power pulls the glow 35% toward that power's colour; white glow with a pure
            // red power gives (1, 0.65, 0.65).
            if (weapon != null && weapon.power != 0) glow = Color.Lerp(glow, Loot.Def(weapon.power).color, 0.35f);
            var vis = new GameObject("ArrowVis");
            // The material order matches the submeshes from ArrowMesh: wood for the shaft, bright
            // emission for the head, half that for the fletching.
            Art.MeshObject("arrow", ArrowMesh(scale), new[] {
                Art.Mat("wood", Art.Hex("c49060"), null, 0.05f),
                Art.Mat("white", glow, new Color(glow.r * 3f, glow.g * 3f, glow.b * 3f), 0.05f),
                Art.Mat("white", glow, new Color(glow.r * 1.5f, glow.g * 1.5f, glow.b * 1.5f), 0.05f)
            }, vis.transform, Vector3.zero, false);
            NeonTrail(vis, glow, 0.14f * scale, 0.12f);
            Projectile proj = Projectile.Spawn(vis, Pos + dir * 0.5f, dir, speed, range, Team.Player, this, null, 0f, null);
            proj.pierce = pierce;
            proj.radius = 0.32f * scale;
            proj.height = 1.15f;
            vis.transform.localPosition = Vector3.up * 1.15f;
            var pose = rig != null ? rig.GetComponent<ReferenceWeaponPose>() : null;
            if (pose != null) pose.PresentArrow(proj, vis.transform, scale);
            proj.onHit = onHit;
            proj.onEnd = p => Fx.Burst(p.transform.position + Vector3.up * 1.1f, glow, 4, 3f, 0.1f, 0.3f, 0.6f);
            // The ember trail is attached only when the player deals fire damage or has Ember;
            // otherwise onTick is left as it is.
            if (FirePct > 0f || Has(Power.Ember))
            {
                proj.onTick = p =>
                {
                    if (Random.value < 0.5f) Fx.Fire(p.transform.position + Vector3.up * 1.15f, 1, 0.05f, 0.6f, 0.1f);
                };
            }
            return proj;
        }

        protected override void Die(Unit killer)
        {
            PresentDefeat();
            Hud.Log("You were slain" + (killer != null ? " by " + killer.displayName : "") + ".", Art.Hex("ff5a4a"));
            // The flask count is taken before any reset, for use after respawn.
            flaskAtDeath = flaskCharges;
            var foe = killer as Enemy;
            // Only a living, ordinary enemy becomes the nemesis, and the mark lasts 180 seconds.
            if (foe != null && !foe.dead && !foe.isBoss && !foe.puppet)
            {
                nemesis = foe;
                nemesisUntil = Time.time + 180f;
            }
            // The name falls back from the killer, to the newest recentHits entry, to "the wilds".
            lastKiller = killer != null ? killer.displayName : recentHits.Count > 0 ? recentHits[recentHits.Count - 1].from : "the wilds";
            string cause = killer is Enemy ? ((Enemy)killer).kind.ToString() : killer is Boss ? "Colossus" : "Environment";
            cause = cause + ":" + metricHitElement + (metricHitDot ? ":dot" : "");
            Telemetry.Record("death", 1, cause, null, null, null);
            // The fraction comes from LiveConfig with 0.1 as the default. At 0.1, 257 gold loses
            // floor(25.7) = 25; below 10 gold the floor is 0 and nothing is taken.
            int lost = Mathf.FloorToInt(inv.gold * LiveConfig.F("death.gold", 0.1f, 0f, 0.5f));
            if (lost > 0)
            {
                inv.gold -= lost;
                Telemetry.Record("death_gold_lost", lost, "death_echo", null, null, null);
                var thief = killer as Enemy;
                // This check differs from the nemesis check: illusions and props are excluded,
                // puppets are not. Any other killer leaves the gold as a pickup where the player
                // fell.
                if (thief != null && !thief.dead && !thief.isBoss && !thief.illusion && !thief.isProp)
                {
                    thief.StealEcho(lost);
                    pendingRevenge = thief.displayName;
                }
                else
                {
                    LootDrop.SpawnGold(Pos, lost, "death_echo", lost);
                    Hud.Log("Your echo (" + lost + " gold) lies where you fell.", Art.Hex("ffd34a"));
                }
            }
            // Gear is dropped before SaveChar, so the saved character already reflects the losses.
            DropGearOnDeath();
            Online.SaveChar();
        }

        /// <summary>
        /// The dead/ghost guard turns repeat calls into no-ops. The PvP path clears the hit log and
        /// death drops and takes no gold or gear.
        /// </summary>
        internal void ConfirmDepthsPvpDefeat(string rivalName)
        {
            if (dead || ghost) return;
            dead = true;
            hp = 0f;
            recentHits.Clear();
            deathDrops.Clear();
            lastKiller = string.IsNullOrEmpty(rivalName) ? "PvP" : rivalName;
            flaskAtDeath = flaskCharges;
            PresentDefeat();
        }

        /// <summary>
        /// Shared by both death paths. It clears pending PvP attack data, input buffering and
        /// action state, then plays the death effects.
        /// </summary>
        void PresentDefeat()
        {
            depthsPvpAttack = default(Net.DepthsPvpAttack);
            depthsPvpChargeOpen = false;
            state = State.Free;
            bufSlot = -1;
            bufUntil = 0f;
            if (rig != null) rig.deadPose = true;
            Boons.Clear("you fell");
            Session.Death();
            if (World.Map == MapId.Elysium) ElyOnDeath();
            VipFx.Death(Pos);
            // This 5 matches the "5s" in the banner below; change both together.
            respawnT = 5f;
            SetGlow(Color.black);
            Sfx.Play("die", 1f, 0f);
            Juice.SlowMo(0.8f, 0.3f);
            ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("ff5a4a"), 2f, 0.2f, true);
            Fx.Burst(Pos + Vector3.up * 0.8f, Art.Hex("3a1a24"), 24, 6f, 0.14f, 0.6f, 0.6f);
            Fx.Dust(Pos, 14, 3f, Game.CurrentMapDust);
            if (aura != null) aura.enabled = false;
            PixelCamera.Punch(0.12f, 1.2f);
            Hud.Banner("YOU DIED", "Respawning at the waystone in 5s...", Art.Hex("ff5a4a"));
        }

        /// <summary>
        /// A hit merges into the newest record when it has the same source name and the same dot
        /// flag within 1 second. Two 10-damage hits 0.4s apart become one record of 20. Because t
        /// is refreshed on each merge, a steady stream keeps merging into one entry.
        /// </summary>
        void RecordHit(Hit h, float taken)
        {
            if (taken <= 0f) return;
            // Damage over time with no source is named by its element; any other sourceless hit is
            // "the environment".
            string who = h.source != null ? h.source.displayName
                : h.isDot ? (h.element == Element.Fire ? "Burning" : h.element == Element.Poison ? "Poison" : "Bleeding")
                : "the environment";
            if (recentHits.Count > 0)
            {
                HitRecord last = recentHits[recentHits.Count - 1];
                if (last.from == who && last.dot == h.isDot && Time.time - last.t < 1f)
                {
                    last.amount += taken;
                    last.t = Time.time;
                    recentHits[recentHits.Count - 1] = last;
                    return;
                }
            }
            recentHits.Add(new HitRecord { from = who, amount = taken, el = h.element, t = Time.time, dot = h.isDot });
            // The log is capped at 12 entries by dropping the oldest.
            if (recentHits.Count > 12) recentHits.RemoveAt(0);
        }

        void DropGearOnDeath()
        {
            // Entries are pruned once LootDrop.Lies no longer holds for them, so lastLost tracks
            // only items still on the ground.
            lastLost.RemoveAll(it => !LootDrop.Lies(it));
            deathDrops.Clear();
            // Losses are gathered first, because removing entries from inv.equipped while
            // iterating it would break the enumeration.
            var drops = new List<Item>();
            foreach (KeyValuePair<Slot, Item> kv in inv.equipped)
            {
                Item it = kv.Value;
                if (it == null) continue;
                // Each item is rolled on its own: Mythic 30%, Legendary 20%, Rare 12%, Magic 6%,
                // anything else 3%.
                float chance = it.rarity == Rarity.Mythic ? 0.3f : it.rarity == Rarity.Legendary ? 0.2f : it.rarity == Rarity.Rare ? 0.12f : it.rarity == Rarity.Magic ? 0.06f : 0.03f;
                if (kv.Key == Slot.Weapon && it.rarity == Rarity.Common) chance = 0f;
                if (Random.value < chance) drops.Add(it);
            }
            if (drops.Count == 0) return;
            // The callback is detached while gear is removed and spawned, and restored afterward;
            // stats and visuals are then rebuilt once.
            System.Action onChanged = inv.onChanged;
            inv.onChanged = null;
            int n = 0;
            foreach (Item it in drops)
            {
                lastLost.Add(it);
                deathDrops.Add(it);
                // The item is removed by its own slot field, which is assumed to match the
                // dictionary key it was found under.
                inv.equipped.Remove(it.slot);
                Telemetry.Record("death_item_lost", 1, "death", it, null, null);
                // Each drop is 2.1 radians further around a circle of radius 1.2, so three items
                // land at about 0, 120 and 241 degrees.
                float ang = n++ * 2.1f;
                // The restoring flag is set only around this one spawn call.
                LootDrop.restoring = true;
                LootDrop.SpawnItem(Pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 1.2f, it, true, "loot");
                LootDrop.restoring = false;
                Hud.Log("You dropped " + it.name + " where you fell!", it.Color);
            }
            // A lost weapon is replaced with the class starter weapon, so the player still has a
            // weapon afterward.
            if (!inv.equipped.ContainsKey(Slot.Weapon)) inv.equipped[Slot.Weapon] = Loot.StarterWeapon(cls);
            inv.onChanged = onChanged;
            RecalcStats();
            RebuildVisual();
            Hud.Banner("YOU DIED", drops.Count + (drops.Count == 1 ? " item lies" : " items lie") + " where you fell - go get them back!", Art.Hex("ff5a4a"));
        }

        public float RespawnIn => respawnT;

        /// <summary>
        /// Clears every status timer and the hit log, refills hp, sets energy to 30 and grants 2
        /// seconds of invulnerability at World.Spawn.
        /// </summary>
        public void Respawn()
        {
            dead = false;
            recentHits.Clear();
            hp = maxHp;
            energy = 30f;
            invuln = 2f;
            shield = 0f;
            depthsRootUntil = 0f;
            burnT = 0f;
            bleedT = 0f;
            slowT = 0f;
            rootT = 0f;
            stunT = 0f;
            frozen = false;
            wetT = 0f;
            transform.position = World.Spawn;
            if (rig != null) rig.Revive();
            // The camera is snapped to the spawn point so it does not glide across the map from
            // the death spot.
            if (PixelCamera.I != null) PixelCamera.I.SnapTo(transform.position);
            Fx.Glow(Pos, Art.Hex("8ff3ff"), 40, 1f, 3f, 0.12f, 1.2f);
            Sfx.Play("levelup", 0.5f, 0.08f);
            StartCoroutine(RespawnBeam());
            if (rig != null)
            {
                rig.squash = 1f;
                // Squashing the rig with a landT window plays a landing bounce on arrival.
                landT = 0.5f;
            }
            if (aura != null)
            {
                aura.enabled = true;
                aura.Ignite();
            }
            Hud.Callout(Pos + Vector3.up * 3f, "RISE AGAIN", Art.Hex("8ff3ff"), 1.6f);
            // The stolen-echo banner is shown once, then pendingRevenge is cleared.
            if (pendingRevenge != null)
            {
                Hud.Banner("YOUR ECHO WAS STOLEN", pendingRevenge + " carries it - follow the cyan beam", Art.Hex("6ae8ff"));
                pendingRevenge = null;
            }
        }

        /// <summary>
        /// A small squash when picking something up, applied only in the Free state so it does not
        /// interrupt attacks or dashes.
        /// </summary>
        public void PickupDip()
        {
            if (rig != null && state == State.Free)
            {
                rig.squash = 0.7f;
                landT = 0.14f;
            }
        }

        /// <summary>
        /// Time advances by a fixed 0.03 per step, not by real elapsed time. The body narrows and
        /// stretches as t grows: at t = 0.3 the scale is (0.82, 1.24, 0.82). Scale is reset to one
        /// at the end.
        /// </summary>
        public IEnumerator Dissolve(Color c)
        {
            if (rig != null) rig.Play(Pose.Raise, 0.5f, 1f, -1f);
            float t = 0f;
            while (t < 0.45f)
            {
                for (int i = 0; i < 4; i++)
                    Fx.Glow(Pos + new Vector3(Random.Range(-0.35f, 0.35f), Random.Range(0.1f, 2f), Random.Range(-0.35f, 0.35f)), c, 1, 0.02f, 3.5f, 0.1f, 0.6f);
                if (visual != null) visual.localScale = new Vector3(1f - t * 0.6f, 1f + t * 0.8f, 1f - t * 0.6f);
                yield return new WaitForSeconds(0.03f);
                t += 0.03f;
            }
            if (visual != null) visual.localScale = Vector3.one;
        }

        IEnumerator RespawnBeam()
        {
            Color c = Art.Hex("8ff3ff");
            // Glows move down from 8 units above the player toward the feet, three per step every
            // 0.02s, and end in a flash and a ring.
            for (float h = 8f; h > 0.2f; h -= 0.6f)
            {
                for (int i = 0; i < 3; i++)
                    Fx.Glow(Pos + new Vector3(Random.Range(-0.25f, 0.25f), h, Random.Range(-0.25f, 0.25f)), c, 1, 0.02f, -1f, 0.12f, 0.5f);
                yield return new WaitForSeconds(0.02f);
            }
            ImpactFlash.Spawn(Pos + Vector3.up, c, 2.4f, 0.22f, true);
            Fx.Ring(Pos, c, 0.4f, 28, 8f, true, 0.16f);
        }

        /// <summary>
        /// Heals 2% of max hp per gold pickup with Vagrant Purse, for example 10 at 500 max hp.
        /// </summary>
        public void OnGoldPickup() { if (Has(Power.VagrantPurse)) Heal(maxHp * 0.02f, false); }
        public bool IsCasting => state == State.Windup || state == State.Charging;
        public float ChargeFrac => state != State.Charging || cur < 0 ? 0 : Mathf.Clamp01(chargeT / abilities[cur].maxCharge);
        public int CurrentSlot => cur;
        public int LastCastSlot => lastCastSlot;
        int elyEmSynced = -1; float elyDisableReady = -99;
        float elySendT = -99;
        int elyLoadSerial = -1;
        int elySeenDeaths = -1, elySentR = -1, elySentS = -1;
        int elyTurnedCycle = int.MinValue, elyCampExitCycle = int.MinValue, elyConvertedCycle = int.MinValue, elyUnturnedCycle = int.MinValue;
        float ghostSpeed = 1f;
    }

    /// <summary>
    /// Moves the transform in stepped motion, picked by mode. Set offsets the start time by 1.7
    /// times the parameter, so instances with different parameters move out of step with each
    /// other.
    /// </summary>
    public class MythicMotion : MonoBehaviour
    {
        int mode;
        float k;
        float t;

        public void Set(int m, float param)
        {
            mode = m;
            k = param;
            t = param * 1.7f;
        }

        void Update()
        {
            t += Time.deltaTime;
            // Time is snapped to 1/15 s steps, which gives choppy motion; t = 0.1 gives
            // floor(1.5)/15, about 0.067.
            float step = Mathf.Floor(t * 15f) / 15f;
            switch (mode)
            {
                // Mode 0 orbits at radius 0.65 around a height of 1.35 with a slight bob. Mode 1
                // swings yaw scaled by k. Mode 2 hovers above and behind with a sway. Any other
                // mode leaves the transform alone.
                case 0:
                    transform.localPosition = new Vector3(Mathf.Cos(step * 2.4f) * 0.65f, 1.35f + Mathf.Sin(step * 3f) * 0.08f, Mathf.Sin(step * 2.4f) * 0.65f);
                    break;
                case 1:
                    transform.localRotation = Quaternion.Euler(0f, k * (25f + Mathf.Sin(step * 6f) * 20f), 0f);
                    break;
                case 2:
                    transform.localPosition = new Vector3(0f, 2.15f + Mathf.Sin(step * 2f) * 0.07f, -0.45f);
                    transform.localRotation = Quaternion.Euler(0f, Mathf.Sin(step * 1.3f) * 15f, 0f);
                    break;
            }
        }
    }
}
