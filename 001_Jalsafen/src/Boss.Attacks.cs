/*
 * Runs the boss's attack coroutines, its damage filtering and phase changes, and its death
 * sequence. Slam, RockRain, Quake, Charge and Summon each set busy, show a telegraph whose
 * callback or timer starts the impact, apply area damage through Combat.Circle, and finish with
 * EndAttack and a recovery delay. Shards spawned by Summon go into adds, and LateUpdate heals the
 * boss while any of them live. Damage vets and clamps each hit before the base class applies it,
 * and OnHurt then wakes a dormant boss or starts the phase-2 or phase-3 attack once HP falls under
 * 66% or 33%. Die stops every coroutine and starts DeathRoutine, which scatters rubble and grants
 * rewards only to the local player if they took part.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
    public partial class Boss : Unit
    {
        List<Floater> floaters = new List<Floater>();
        List<Transform> orbiters = new List<Transform>();
        /// <summary>
        /// Shard enemies from Summon. Each one removes itself through onDeath, and LateUpdate also
        /// prunes null or dead entries before healing the boss once per entry.
        /// </summary>
        List<Enemy> adds = new List<Enemy>();

        // --- multiplayer ownership ---

        public string netOwner = "";
        float claimAt = -99f;
        float netAt = -1f;
        /// <summary>
        /// Set in Damage only when a local player-team source lands a hit. Hits carried by a remote
        /// hand never update it.
        /// </summary>
        float lastLocalHit = -999f;
        float netHeardU = -1f;
        string targetId = "";
        /// <summary>
        /// Seeded with a constant, so a new instance always produces the same sequence of values.
        /// </summary>
        System.Random dice = new System.Random(1);

        /// <summary>
        /// Ranges from 1 to 3 and sets how much each attack does: Slam repeats 1, 2 or 3 times,
        /// Quake fires that many waves, RockRain drops 9 + 4·phase rocks (13, 17 or 21), and Summon
        /// calls 3 shards, or 5 in phase 3.
        /// </summary>
        public int phase = 1;
        int lastAttack = -1;
        float strideT = 0.3f, strideSide = 1;

        List<GameObject> rubble = new List<GameObject>();
        readonly List<EmberBrazier> braziers = new List<EmberBrazier>();
        Transform[] plates = new Transform[3];
        int halForceFace = -1, halSpinDir = 1;
        float halDomeHoldsAt = -99;
        float halRemoteSeenAt = -1;
        float halClampFloatAt = -99;
        readonly Vector3[] halSanctum = new Vector3[3];
        float halSanctumR = 2.5f;
        readonly int[] halStakeCracks = new int[3], halStakeOwn = new int[3];
        float halOfferHitAt = -99, halOffFloatAt = -99;
        int halOfferCycle = int.MinValue;
        readonly List<Telegraph> halTgs = new List<Telegraph>(40);
        readonly Vector3[] halMarks = new Vector3[8];
        float halLastClockT = -1; int halLastBeat = -1, halNoonLight = -1;
        readonly HalcyonProp[] halBraziers = new HalcyonProp[4];
        readonly Vector3[] halBrazierPos = new Vector3[4];
        readonly Transform[] halFlames = new Transform[4];
        readonly Renderer[] halFlameRends = new Renderer[4];
        readonly GameObject[] halPourRings = new GameObject[4];
        readonly bool[] halFlameOn = new bool[4];
        readonly bool[] halBrazierNight = new bool[4];
        readonly HalcyonProp[] halStakes = new HalcyonProp[3];
        readonly GameObject[] halStakeCrack = new GameObject[9];
        readonly GameObject[] halSanctumGo = new GameObject[3];
        float meridianExposeMultiplier = 1.5f;
        readonly float[] meridianRingLife = new float[3];
        readonly List<Enemy> meridianCouriers = new List<Enemy>(3);
        readonly MeridianSatellite[] meridianSatellites = new MeridianSatellite[3];
        readonly LineRenderer[] meridianChains = new LineRenderer[4];

        /// <summary>
        /// Each slam picks up the player's current mark again, so later slams in the chain follow a
        /// moving target. With Speed 1 in phase 2 there are two slams, each with about a 1.05 s
        /// telegraph and a 0.35 s recovery pose.
        /// </summary>
        IEnumerator Slam(Player p)
        {
            busy = true;
            int count = phase == 3 ? 3 : phase == 2 ? 2 : 1;
            for (int i = 0; i < count; i++)
            {
                // When p is null the dead check is skipped, and the loop depends on HasMark alone.
                if (!HasMark(p) || (p && p.dead)) break;
                Vector3 at = Mark(p);
                Vector3 to = at - Pos;
                to.y = 0;
                // If the mark is within 0.1 units horizontally, the turn is skipped and the
                // current facing is kept, so LookRotation never gets a near-zero vector.
                if (to.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(to);
                bool done = false;
                float time = 1.05f * Speed;
                // cancelOnStun is false so a stun does not cancel this telegraph. The wait loop
                // below ends only when the callback sets done.
                Telegraph.Circle(at, 3.3f, time, TgCol, () => done = true, this).cancelOnStun = false;
                float t = 0;
                while (!done)
                {
                    // The arm lift ramps from 0 to 1 over the telegraph's duration, so the slam
                    // lands as the circle completes.
                    raise = Mathf.Clamp01(t / time);
                    // Glows are spawned every other frame, which halves the particle count.
                    if (Time.frameCount % 2 == 0)
                    {
                        Fx.Glow(armL.TransformPoint(new Vector3(0, -2.3f, 0.2f)), accent, 1, 0.3f, 0.6f, 0.12f, 0.3f);
                        Fx.Glow(armR.TransformPoint(new Vector3(0, -2.3f, 0.2f)), accent, 1, 0.3f, 0.6f, 0.12f, 0.3f);
                    }
                    yield return null;
                    t += Time.deltaTime;
                }
                raise = 0;
                slamPose = 1;
                GroundMark.Crack(at, 3.6f, null, 4f);
                var mat = Art.Mat(element == Element.Frost ? "frostrock" : element == Element.Fire ? "obsidian" : "rock");
                for (int k = 0; k < 5; k++)
                {
                    // The five debris rocks are spaced 72 degrees apart, and the whole ring is
                    // rotated by a random angle between 0 and 1 radian.
                    float a = k * Mathf.PI * 2 / 5 + Random.value;
                    Lob.Spawn(at + Vector3.up * 0.3f,
                        at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(2.8f, 4.2f),
                        Random.Range(0.45f, 0.7f), mat, Random.Range(0.18f, 0.32f), Random.Range(1.5f, 2.6f));
                }
                Fx.Dust(at, 22, 5, Game.CurrentMapDust);
                Fx.Burst(at + Vector3.up * 0.3f, accent, 26, 9, 0.22f);
                Fx.Ring(at, accent, 0.8f, 32, 9, true, 0.16f);
                ImpactFlash.Spawn(at + Vector3.up * 0.5f, accent, 2.6f, 0.2f, true);
                if (element == Element.Frost)
                {
                    for (int k = 0; k < 8; k++)
                    {
                        float a = k * Mathf.PI / 4;
                        IceSpike.Spawn(at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 2.6f, 0.9f, 1.1f);
                    }
                }
                if (element == Element.Fire)
                {
                    Fx.Fire(at, 30, 2, 3, 0.2f);
                    GroundField.Spawn(at, 2.6f, 25 * DmgMul, 4, Element.Fire, Team.Enemy, this, false, true);
                }
                Sfx.Play("boom", 1f, 0.08f);
                PixelCamera.Shake(0.55f);
                // The damage radius of 3.3 matches the telegraph circle. Frost slams also add a
                // 0.6 root to each hit.
                Combat.Circle(at, 3.3f, Team.Enemy, u =>
                {
                    var hit = MakeHit(46 * DmgMul, u.Pos - at, 10, false, 0.06f);
                    if (element == Element.Frost) hit.root = 0.6f;
                    u.Damage(hit);
                });
                yield return new WaitForSeconds(0.35f);
                slamPose = 0;
            }
            EndAttack(1.4f);
        }

        IEnumerator RockRain(Player p)
        {
            busy = true;
            raise = 0.6f;
            Sfx.Play("roar", 0.6f, 0.08f);
            // For example, phase 3 gives 21 rocks dropped 0.09 s apart. A rock that is skipped
            // below also skips its wait, so skipped spots add no delay.
            int n = 9 + phase * 4;
            Material rockMat = element == Element.Frost
                ? Art.Mat("ice", Color.white, new Color(0.3f, 0.6f, 0.9f), 0.05f)
                : element == Element.Fire
                    ? Art.Mat("obsidian", Color.white, new Color(0.9f, 0.25f, 0.04f), 0.05f)
                    : Art.Mat("rock", Color.Lerp(Art.Hex("9a92b0"), accent, 0.15f), null, 0.05f);
            for (int i = 0; i < n; i++)
            {
                if (!HasMark(p)) break;
                Vector2 off = Dcircle() * 8f;
                // The first rock always lands exactly on the mark. Later ones are scattered up to
                // 8 units around it.
                if (i == 0) off = Vector2.zero;
                // The falling Lob and the telegraph share this duration, so each rock lands just
                // as its circle resolves.
                float dur = Dr(1.1f, 1.7f) * Speed;
                Vector3 mark = Mark(p);
                Vector3 at = new Vector3(mark.x + off.x, 0, mark.z + off.y);
                // Any spot more than 16 units from the arena center is dropped, so near the edge
                // fewer rocks fall than n.
                if ((at - center).magnitude > 16f) continue;
                Lob.Spawn(at + new Vector3(Random.Range(-2f, 2f), 16, Random.Range(-2f, 2f)), at, dur, rockMat,
                    Random.Range(0.45f, 0.7f), 0.4f);
                Telegraph.Circle(at, 1.9f, dur, TgCol, () =>
                {
                    GroundMark.Crack(at, 1.9f, null, 2.5f);
                    ImpactFlash.Spawn(at + Vector3.up * 0.4f, accent, 1.1f, 0.12f, false);
                    if (element == Element.Fire)
                    {
                        Fx.Fire(at, 14, 0.8f, 2.5f, 0.2f);
                        GroundField.Spawn(at, 1.4f, 18 * DmgMul, 2.5f, Element.Fire, Team.Enemy, this, false, true);
                    }
                    else if (element == Element.Frost)
                    {
                        Fx.Frost(at + Vector3.up * 0.4f, 14, 0.8f);
                        IceSpike.Spawn(at, 0.8f, 1.1f);
                    }
                    else Fx.Burst(at + Vector3.up * 0.3f, Art.Hex("9a92b0"), 14, 6, 0.2f);
                    Fx.Dust(at, 6, 2.5f, Game.CurrentMapDust);
                    Sfx.Play("hit", 0.5f, 0.3f);
                    // The camera shakes only when the local player is within 12 units of the
                    // impact.
                    if (Player.I && (Player.I.Pos - at).magnitude < 12f) PixelCamera.Shake(0.12f);
                    Combat.Circle(at, 1.9f, Team.Enemy, u => u.Damage(MakeHit(28 * DmgMul, u.Pos - at, 4, true, 0)));
                }, null).cancelOnStun = false;
                yield return new WaitForSeconds(0.09f);
            }
            raise = 0;
            EndAttack(1.6f);
        }

        IEnumerator Quake()
        {
            busy = true;
            // Every wave comes from the boss's own position, so the inner 3.2-radius hit always
            // covers the ground right around the boss.
            int waves = phase == 3 ? 3 : phase == 2 ? 2 : 1;
            bool done = false;
            Telegraph.Circle(Pos, 3.2f, 0.9f * Speed, TgCol, () => done = true, this).cancelOnStun = false;
            float t = 0;
            while (!done)
            {
                // The raise pose ramps over a fixed 0.9 s, independent of Speed, and is clamped at
                // 1 while the telegraph is still running.
                raise = Mathf.Clamp01(t / 0.9f);
                yield return null;
                t += Time.deltaTime;
            }
            for (int w = 0; w < waves; w++)
            {
                raise = 0;
                slamPose = 1;
                // Each later wave reaches one unit farther, starting at 8.5. Arcane bosses send a
                // Physical shockwave.
                Shockwave.Spawn(Pos, 8.5f + w, HalArenaR, 34 * DmgMul, this, accent,
                    element == Element.Arcane ? Element.Physical : element);
                ImpactFlash.Spawn(Pos + Vector3.up, accent, 3, 0.2f, true);
                Fx.Dust(Pos, 18, 5, Game.CurrentMapDust);
                PixelCamera.Shake(0.4f);
                Combat.Circle(Pos, 3.2f, Team.Enemy, u => u.Damage(MakeHit(30 * DmgMul, u.Pos - Pos, 12, true, 0)));
                yield return new WaitForSeconds(0.25f);
                slamPose = 0;
                if (w < waves - 1)
                {
                    raise = 1;
                    bool next = false;
                    // The wind-up between waves is at least 0.6 s. Unlike the first wait, this
                    // loop also stops if the boss dies.
                    Telegraph.Circle(Pos, 3.2f, Mathf.Max(0.6f, 0.75f * Speed), TgCol, () => next = true, this)
                        .cancelOnStun = false;
                    while (!next && !dead) yield return null;
                }
            }
            EndAttack(1.8f);
        }

        IEnumerator Charge(Player p)
        {
            busy = true;
            // Without a mark, the boss charges straight ahead. A direction shorter than 0.1 units
            // also falls back to forward, so normalizing never divides by near-zero.
            Vector3 dir = HasMark(p) ? Mark(p) - Pos : transform.forward;
            dir.y = 0;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
            transform.rotation = Quaternion.LookRotation(dir);
            float len = 15;
            bool done = false;
            // The lane covers the 15-unit dash plus the body radius. Its width is at least 3.4, or
            // the body diameter plus 0.8 if that is wider.
            Telegraph.Rect(Pos, dir, len + radius, Mathf.Max(3.4f, (radius + 0.4f) * 2), 1.1f * Speed, TgCol,
                () => done = true, this).cancelOnStun = false;
            float t = 0;
            while (!done)
            {
                // The boss leans back over a fixed 1.1 s wind-up, reaching at most -0.5.
                lean = -Mathf.Clamp01(t / 1.1f) * 0.5f;
                if (Time.frameCount % 5 == 0) Fx.Dust(Pos - dir * 1.5f, 3, 3, Game.CurrentMapDust);
                yield return null;
                t += Time.deltaTime;
            }
            ImpactFlash.Spawn(head.position, Color.Lerp(Color.white, accent, 0.3f), 1.6f, 0.15f, false);
            lean = 1;
            Sfx.Play("roar", 0.7f, 0.08f);
            bool hit = false, crashed = false;
            Vector3 start = Pos;
            float trail = 0;
            t = 0;
            // The dash covers 15 units in 0.45 s, about 33 units per second.
            while (t < 0.45f)
            {
                // Each position is computed from the start point and elapsed time, not added frame
                // by frame, so the path stays straight at any frame rate.
                Vector3 next = start + dir * len * (t / 0.45f);
                // If the next step would leave the 14.5-unit radius around the center, the boss
                // stops there and counts it as crashing into the wall.
                if ((next - center).magnitude > 14.5f)
                {
                    crashed = true;
                    break;
                }
                // Shove other enemies aside out of the charge lane
                foreach (var e in Enemy.Active)
                {
                    if (!e || e.dead) continue;
                    Vector3 off = e.Pos - Pos;
                    off.y = 0;
                    float reach = radius + e.radius + 0.5f;
                    if (off.sqrMagnitude < reach * reach)
                    {
                        Vector3 side = Vector3.Cross(Vector3.up, dir);
                        if (Vector3.Dot(side, off) < 0) side = -side;
                        // Each enemy in the boss's path is pushed sideways away from the lane,
                        // plus half as much forward, at strength 14.
                        e.knockVel += (side + dir * 0.5f) * 14;
                    }
                }
                transform.position = next;
                walk = 1;
                walkPhase += Time.deltaTime * Mathf.PI / 0.22f;
                if (Time.frameCount % 2 == 0) Fx.Dust(Pos, 3, 3, Game.CurrentMapDust);
                trail += Time.deltaTime;
                // The fire and frost trails share the timer, so each drops a hazard about every
                // 0.08 s while dashing.
                if (element == Element.Fire && trail > 0.08f)
                {
                    trail = 0;
                    GroundField.Spawn(Pos, 1.3f, 18 * DmgMul, 3, Element.Fire, Team.Enemy, this, false, true);
                }
                if (element == Element.Frost && trail > 0.08f)
                {
                    trail = 0;
                    IceSpike.Spawn(Pos + Random.insideUnitSphere * 1.2f, 0.7f, 1.1f);
                }
                var pl = Player.I;
                // hit holds whatever Damage returned, so a hit that does not land is tried again
                // on later frames, and a landed one is never repeated. Only Player.I is checked.
                if (!hit && pl && (pl.Pos - Pos).magnitude < radius + pl.radius + 0.4f)
                {
                    hit = pl.Damage(MakeHit(52 * DmgMul, dir + Vector3.Cross(Vector3.up, dir) * 0.5f, 14, false, 0.07f));
                    if (hit) PixelCamera.Shake(0.6f);
                }
                yield return null;
                t += Time.deltaTime;
            }
            lean = 0;
            // A wall crash dazes the boss for 2.2 s if the charge missed, or if the fight is
            // shared and remote players are present, even when the local player was hit.
            if (crashed && ((Shared && Net.Remotes.Count > 0) || !hit))
            {
                PixelCamera.Shake(0.7f);
                Sfx.Play("boom", 1f, 0.08f);
                Sfx.Play("heavy", 0.8f, 0.08f);
                Fx.Dust(Pos + dir * 2, 30, 6, Game.CurrentMapDust);
                Fx.Burst(Pos + Vector3.up * 2 + dir * 2, Art.Hex("c8b8a0"), 30, 10, 0.2f);
                ImpactFlash.Spawn(Pos + Vector3.up * 2 + dir * 2, Color.white, 3, 0.25f, true);
                Hud.Banner("DAZED!", TheName + " crashed into the arena wall - strike now!", Art.Hex("ffd34a"));
                t = 0;
                while (t < 2.2f && !dead)
                {
                    slamPose = 0.6f;
                    lean = -0.3f;
                    if (Time.frameCount % 4 == 0)
                    {
                        float a = Time.time * 6;
                        Fx.Glow(head.position + Vector3.up * 0.8f + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.9f,
                            Art.Hex("ffe08a"), 1, 0.05f, 0, 0.12f, 0.3f);
                    }
                    yield return null;
                    t += Time.deltaTime;
                }
                slamPose = 0;
                lean = 0;
                // The shorter 0.8 s recovery follows the daze, compared with 1.5 s after a normal
                // charge.
                EndAttack(0.8f);
                yield break;
            }
            PixelCamera.Shake(0.25f);
            Fx.Burst(Pos + Vector3.up, accent, 16, 6, 0.14f);
            EndAttack(1.5f);
        }

        IEnumerator Summon()
        {
            busy = true;
            raise = 1;
            Sfx.Play("roar", 0.8f, 0.08f);
            Hud.Banner("RUNE SHARDS!", "Destroy the shards before they heal the " + displayName, accent);
            yield return new WaitForSeconds(0.8f);
            // Shards are spaced evenly on a 12-unit ring around the arena center, and Dv shifts
            // the starting angle.
            int count = phase == 3 ? 5 : 3;
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2 / count + Dv();
                Vector3 at = center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 12;
                Fx.Glow(at, accent, 20, 0.6f, 3, 0.12f, 1.2f);
                ImpactFlash.Spawn(at + Vector3.up, accent, 1.2f, 0.14f, false);
                // A Replica plays the glow and flash but spawns no shards, so its adds list stays
                // empty.
                if (Replica) continue;
                Enemy e = Enemy.Spawn(EnemyKind.Shard, at, baseLevel - 1, false, false, RareId.None);
                // The shard removes itself from adds when it dies, so the heal in LateUpdate stops
                // counting it.
                e.onDeath = x => adds.Remove(x);
                adds.Add(e);
                e.Aggro();
            }
            raise = 0;
            yield return new WaitForSeconds(0.4f);
            EndAttack(1.2f);
        }

        void LateUpdate()
        {
            // The reflection is synced before the fight-state check, so it also runs outside the
            // fight.
            if (twofold) SyncReflection();
            if (st != S.Fight) return;
            // Living shards heal the boss
            adds.RemoveAll(a => a == null || a.dead);
            if (adds.Count > 0)
            {
                // Healing is 0.4% of max HP per second for each live shard, capped at maxHp. For
                // example, 3 shards on a 10000-HP boss restore 120 HP per second.
                hp = Mathf.Min(maxHp, hp + adds.Count * maxHp * 0.004f * Time.deltaTime);
                if (Time.frameCount % 20 == 0)
                    foreach (var e in adds)
                        Fx.Magic(e.Pos + Vector3.up, accent, 1, 0.2f, 2, 0.1f);
            }
        }

        /// <summary>
        /// The checks run in order: ghost sources are rejected, sealed amber absorbs the hit, and
        /// the meridian and halcyon handlers can veto it or change h by reference before any
        /// clamping.
        /// </summary>
        public override bool Damage(Hit h)
        {
            if (Ghosts.Is(h.source))
                return false;
            ObserveSharedLoot();
            // Sealed: nothing connects.
            if (amberHeart && amberSealed) { SealedHit(h); return false; }
            if (meridian && !MeridianDamage(ref h)) return false;
            if (halcyon && !HalcyonDamage(ref h)) return false;
            if (h.source && !Net.IsRemoteHand(h.source) && h.source.team == Team.Player)
                lastLocalHit = Time.time;
            if (amberHeart && st == S.Fight && !Replica)
                HitAmberPlate(ref h);
            // Below phase 3 a single blow can't carry the boss past its next phase threshold.
            bool sandbag = !dead && !h.isDot && phase < 3 && h.amount > 0;
            if (sandbag)
            {
                // The floor sits 1% of max HP below the phase threshold, so a capped blow still
                // crosses it and OnHurt starts the phase change. For example, phase 1 with maxHp
                // 1000 gives a floor of 650.
                float floorHp = maxHp * (phase == 1 ? 0.66f : 0.33f) - maxHp * 0.01f;
                // taken estimates the multiplier applied to the hit from damageTakenMul and armor.
                // With 120 armor and a multiplier of 1 it is 0.5, and the 0.0001 floor keeps the
                // division finite.
                float taken = Mathf.Max(0.0001f, damageTakenMul *
                    (armor > 0 ? 1f - armor / (armor + 120f) : 1f));
                float room = Mathf.Max(1f, hp - floorHp);
                // For example, with hp 700, floor 650 and taken 0.5, room is 50, so a 200 hit is
                // cut to 100 raw, or 50 after mitigation. Room is never below 1, so a hit always
                // does some damage.
                if (h.amount * taken > room) h.amount = room / taken;
            }
            // Both replica and normal hits reach this point only after the phase clamp has been
            // applied.
            if (Replica) return ReplicaDamage(h);
            return base.Damage(h);
        }

        protected override void OnHurt(Hit h, float d)
        {
            if (replicaHit) return;
            // A solo fight re-tunes upward to a higher-level player while keeping the same HP
            // fraction, then plays the awaken sequence. A shared fight wakes straight away with no
            // re-tune.
            if (st == S.Dormant)
            {
                var pl = Player.I;
                if (!Shared)
                {
                    // Re-tune to a higher-level player before awakening, keeping the HP fraction.
                    if (pl && pl.level > level)
                    {
                        float frac = HpFrac;
                        Retune(pl.level);
                        hp = maxHp * frac;
                    }
                    StartCoroutine(Awaken());
                }
                else Wake(pl);
            }
            // Only the instance where RunsHere is true starts phase changes, and a meridian boss
            // that is still stunned defers them.
            if (!RunsHere) return;
            if (meridian && Time.time < meridianStunUntil)
                return;
            // HP under 66% in phase 1, or under 33% in phase 2, starts the matching phase attack.
            // The clamp in Damage ensures one blow moves the boss only one phase.
            if (phase == 1 && HpFrac < 0.66f) RunAttack(AtkPhase2, null);
            else if (phase == 2 && HpFrac < 0.33f) RunAttack(AtkPhase3, null);
        }

        IEnumerator PhaseChange(int np)
        {
            // Meridian and halcyon bosses use their own phase sequences, and this one is skipped
            // entirely.
            if (meridian)
            {
                yield return MeridianPhase(np);
                yield break;
            }
            if (halcyon)
            {
                yield return HalcyonPhase(np);
                yield break;
            }
            // The phase is set before the animation plays, and 2.2 s of invulnerability covers the
            // roughly 0.95 s stagger and rise.
            phase = np;
            invuln = 2.2f;
            staggers++;
            float t = 0;
            while (t < 0.6f)
            {
                slamPose = Mathf.Clamp01(t / 0.25f);
                lean = 0.4f;
                if (Time.frameCount % 3 == 0) { Fx.Burst(core.position, accent, 3, 4, 0.1f); Fx.Dust(Pos + Random.insideUnitSphere * 2, 2, 2.5f, Game.CurrentMapDust); }
                yield return null;
                t += Time.deltaTime;
            }
            t = 0;
            while (t < 0.35f)
            {
                slamPose = 1f - t / 0.35f;
                lean = -0.3f;
                raise = t / 0.35f;
                yield return null;
                t += Time.deltaTime;
            }
            slamPose = 0; lean = 0; raise = 0;
            staggers = Mathf.Max(0, staggers - 1);
            // FeelsIt only gates slow motion, the roar, camera shake and the banners. The flash,
            // core recolor and shockwave always play.
            bool feel = FeelsIt;
            if (feel)
            {
                Juice.SlowMo(0.5f, 0.35f);
                Sfx.Play("roar", 1f, 0f);
                PixelCamera.Shake(0.6f);
            }
            ImpactFlash.Spawn(Pos + Vector3.up * 2, accent, 4, 0.3f, true);
            if (np == 2 && feel) Hud.Banner("PHASE 2", TheName + " summons rune shards!", accent);
            if (np == 3)
            {
                if (feel) Hud.Banner("PHASE 3 · FURY", "Its core is collapsing!", Art.Hex("ff5a4a"));
                SetCore(Art.Hex("ff4a3a"), new Color(4, 0.6f, 0.3f));
            }
            // This shockwave deals a flat 20 damage and is not scaled by DmgMul.
            Shockwave.Spawn(Pos, 10, HalArenaR, 20, this, np == 3 ? Art.Hex("ff5a4a") : accent,
                element == Element.Arcane ? Element.Physical : element);
            // A phase-2 boss summons shards almost at once, while phase 3 waits 8 seconds.
            summonT = np == 2 ? 0.5f : 8f;
            yield return null;
        }

        protected override void Die(Unit killer)
        {
            ObserveSharedLoot();
            // A hit that went through a replica must not kill the boss, so it is revived at 1 HP.
            if (replicaHit)
            {
                hp = 1;
                dead = false;
                return;
            }
            // For example, baseLevel 10 gives 1600 + 1200 = 2800 base XP before the social and
            // battle-pass bonuses.
            int xp = SocialBonuses.CombatXp(1600 + baseLevel * 120);
            xp += BattlePassClient.CombatXpBonus(xp);
            // The map, version and player are captured before the state is cleared, so
            // DeathRoutine rewards the context of the kill.
            var prevMap = World.Map;
            int bossVersion = World.Map == MapId.Elysium ? 3 : 2;
            if (Shared && RunsHere)
                Net.BossKilled();
            st = S.Dead;
            if (meridian)
                ClearMeridianTransient();
            // This stops any attack or phase coroutine still running. DeathRoutine is started
            // afterward, so it keeps running.
            StopAllCoroutines();
            staggers = 0;
            busy = false;
            // Unscaled time keeps the death slow motion from changing the respawn delay.
            respawnAt = Time.unscaledTime + RespawnSecs;
            ClearShards();
            StartCoroutine(DeathRoutine(xp, Player.I, prevMap, bossVersion));
        }

        /// <summary>
        /// The delay equals the matching Lob's flight time, so the rubble appears as the fragment
        /// lands. Each mesh gets a random seed, so every piece has a different shape.
        /// </summary>
        IEnumerator PlaceRubble(Vector3 at, float delay, float size, Material mat)
        {
            yield return new WaitForSeconds(delay);
            var mesh = new MeshBuilder().Tex(32);
            mesh.Blob(Vector3.zero, Vector3.one * size, Random.Range(0, 999), 0.3f);
            GameObject o = Art.MeshObject("rubble", mesh.Build("bossRubble"), mat, WorldGen.DynRoot,
                at + Vector3.up * size * 0.4f);
            o.transform.rotation = Random.rotation;
            Art.AddOutline(o, 0.04f);
            rubble.Add(o);
            Fx.Dust(at, 6, 2.5f, Game.CurrentMapDust);
            Sfx.Play("heavy", 0.3f, 0.2f);
        }

        IEnumerator DeathRoutine(int rewardXp, Player rewardPlayer, MapId rewardSourceMap, int rewardVersion)
        {
            bool feel = FeelsIt;
            if (feel)
            {
                Juice.SlowMo(1.2f, 0.25f);
                Sfx.Play("roar", 1f, 0f);
            }
            // Crumble: bursts, lifting fragments falling away
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = Pos + Vector3.up * Random.Range(1f, 4f) + Random.insideUnitSphere * 1f;
                Fx.Burst(p, coreColor, 20, 8, 0.2f);
                ImpactFlash.Spawn(p, accent, 1.8f, 0.14f, i % 2 == 0);
                if (feel) { Sfx.Play("boom", 0.6f, 0.08f); PixelCamera.Shake(0.4f); }
                lift.localPosition = new Vector3(0, -0.15f * (i + 1), 0);
                lift.localRotation = Quaternion.Euler(4f * (i + 1), 0, (i % 2 == 0 ? 1 : -1) * 2f * i);
                yield return new WaitForSeconds(0.18f);
            }
            // The lift crashes down, fragments shower the arena
            var mat = Art.Mat(element == Element.Frost ? "frostrock" : element == Element.Fire ? "obsidian" : "rock");
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2 / 12 + Random.value * 0.4f;
                Vector3 land = Pos + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(3f, 8f);
                // Landing spots past 15 units from the center are pulled back to 14.5, so rubble
                // stays inside the arena.
                if ((land - center).magnitude > 15f)
                    land = center + (land - center).normalized * 14.5f;
                float dur = Random.Range(0.6f, 1.0f);
                float size = Random.Range(0.35f, 0.75f);
                Lob.Spawn(Pos + Vector3.up * Random.Range(1.5f, 4f), land, dur, mat, size, Random.Range(3f, 6f));
                StartCoroutine(PlaceRubble(land, dur, size, mat));
            }
            lift.localPosition = Vector3.zero;
            lift.localRotation = Quaternion.identity;
            Fx.Ring(Pos, Art.Hex("ffe08a"), 1, 40, 10, true, 0.16f);
            Fx.Glow(Pos, Art.Hex("ffe08a"), 80, 3, 5, 0.16f, 2f);
            ImpactFlash.Spawn(Pos + Vector3.up * 2, Art.Hex("ffe08a"), 5, 0.35f, true);
            visual.gameObject.SetActive(false);
            // Rewards go only to the player who was local when the boss died. A player who did not
            // take part gets only a log line and leaves early, so the variant hooks and
            // Game.OnBossKilled are skipped for them.
            if (rewardPlayer && Player.I == rewardPlayer)
            {
                if (!Participated)
                {
                    Hud.Log("Other heroes defeated the " + displayName + ". It will return in 2:30.",
                        Art.Hex("ffe08a"));
                    yield break;
                }
                Hud.Banner("VICTORY!", TheName + " has been defeated", Art.Hex("ffe08a"));
                Hud.Log("You defeated the " + displayName + "! It will return in 2:30.", Art.Hex("ffe08a"));
                if (Player.I) Player.I.GainXpFromSource(rewardXp, rewardSourceMap, rewardVersion);
                // The drop runs inside the activity loot scope, using the shared-loot state that
                // was observed on earlier hits.
                using (Net.ActivityLootScope("boss", 0, null, SharedLootObserved))
                    Loot.DropFrom(Pos, level, 2, 1f, false, true);
                if (amberHeart) AmberSealDue();
                if (meridian) MeridianKilled();
                if (halcyon) HalcyonKilled();
                Game.OnBossKilled();
            }
        }
    }
}
