/*
 * Attack and behaviour code for two groups of enemy kinds: the Howdah attacks and the four door
 * kinds. Each Howdah attack aims from where the enemy stands and scales its windup by
 * ElyRule.WindupMul. It then registers a Telegraph whose callback deals the damage through Combat
 * and BkHit and puts the enemy into recovery, while the attack itself sets its own cooldown slot
 * and atkCd. For the door kinds, DoorOnFace resets state when day and night change, DoorKit turns
 * that state into damage and take multipliers, and DoorFlair re-runs DoorKit on a throttled tick
 * whenever DrKitKeyNow changes. DoorStance and DoorApplyStance pack and unpack door state as bits
 * for sync, so a puppet copy mirrors what its host decides.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        /// <summary>
        /// A cone slash toward the player, larger by night: night gives range 5, arc 140 and damage
        /// multiplier 1.4, against 4.5, 120 and 1.3 by day. atkCd is the windup plus 0.5, so no new
        /// attack can start until the strike has had time to land.
        /// </summary>
        private void HowdahTusk(Player p)
        {
            // BkNight is read once, so the telegraph and the hit always use the same day or night
            // numbers.
            bool night = BkNight;
            // o and d are captured by the callback and never reassigned, so the hit lands on the
            // telegraphed cone even if the enemy moves during the windup.
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float r = night ? 5f : 4.5f;
            float ang = night ? 140f : 120f;
            float mul = night ? 1.4f : 1.3f;
            // By night the windup is 10% shorter before the rule multiplier is applied; for
            // example, a WindupMul of 1 gives 0.9 seconds.
            float b = (night ? 0.9f : 1f) * ElyRule.WindupMul(this);
            if (bkRig) bkRig.act = 1;
            tg = Telegraph.Cone(o, d, r, ang, b, BkCol, () =>
            {
                SlashFx.Spawn(o + Vector3.up * 1.5f, d, r - 0.4f, ang,
                    night ? Art.Hex("ffb04a") : Art.Hex("f2ead8"), 1f, 0.18f, 1.5f);
                // Every enemy-targetable unit in the cone goes through BkHit and is knocked back
                // along the slash direction with strength 4.
                Combat.Cone(o, d, r, ang, Team.Enemy, u => BkHit(u, mul, d, 4f));
                Snd("dash", 0.5f, 0.08f);
                // Resetting t starts the recovery timer from zero.
                st = S.Recover; t = 0f;
            });
            // Each Howdah attack writes its own cooldown slot. Tusk uses A, Trumpet and Trample
            // share B, Stomp uses C and Rain uses D.
            bkCdA = night ? 3f : 3.5f;
            atkCd = b + 0.5f;
        }

        /// <summary>
        /// A long, narrow cone (range 6, 50 degrees) with low damage (0.8) but heavy knockback (8).
        /// It reserves a heavy attack token for the length of its windup.
        /// </summary>
        private void HowdahTrumpet(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float b = 0.9f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, b);
            if (bkRig) bkRig.act = 2;
            tg = Telegraph.Cone(o, d, 6f, 50f, b, BkCol, () =>
            {
                // The ring effect is placed 2 units ahead and 2.2 units up, roughly where the
                // sound comes out.
                RingWave.Spawn(o + d * 2f + Vector3.up * 2.2f, Art.Hex("fff4d6"), 2.4f, VesselBlowTime, 0.25f, 0.3f);
                Combat.Cone(o, d, 6f, 50f, Team.Enemy, u => BkHit(u, 0.8f, d, 8f));
                Snd("roar", 0.4f, 0.08f);
                st = S.Recover; t = 0f;
            });
            bkCdB = 7f;
            atkCd = b + 0.5f;
        }

        /// <summary>
        /// A ring slam centred on the enemy's own feet, with no aim toward the player.
        /// </summary>
        private void HowdahStomp()
        {
            bool night = BkNight;
            BeginAttack(transform.forward);
            Vector3 c = Pos;
            // The centre's height is set to zero so the telegraph and the hit test sit on the
            // ground.
            c.y = 0f;
            float r = night ? 3.8f : 3.4f;
            float mul = night ? 1.6f : 1.4f;
            float b = 1.1f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, b);
            if (bkRig) bkRig.act = 4;
            tg = Telegraph.Circle(c, r, b, BkCol, () =>
            {
                ImpactFlash.Spawn(c + Vector3.up * 0.5f, night ? Art.Hex("ffb04a") : Art.Hex("fff4d6"), 1.6f, 0.12f);
                Fx.Dust(c, 18, 4.5f, Game.CurrentMapDust);
                Fx.Ring(c, Game.CurrentMapDust, r, 18, 5f);
                // The knock direction is u.Pos - c, so every unit hit is pushed outward from the
                // centre.
                Combat.Circle(c, r, Team.Enemy, u => BkHit(u, mul, u.Pos - c, 6f));
                // Partner wheels topple only if the enemy is still alive when the stomp lands.
                if (!dead) HowdahToppleWheels(c, r, mul);
                Snd("heavy", 0.7f, 0.08f);
                st = S.Recover; t = 0f;
            });
            bkCdC = night ? 7f : 8f;
            atkCd = b + 0.6f;
        }

        // Partner rule: a wheel caught in the stomp topples (stunned 2s) and takes the hit.
        private void HowdahToppleWheels(Vector3 c, float r, float mul)
        {
            // Damage is worked out once for every wheel. For example, dmg 100 with the night
            // multiplier 1.6 and a DamageMul of 1 gives 160.
            float a = dmg * mul * ElyRule.DamageMul(this);
            // The loop walks Active backwards and re-checks the bound, so it stays in range if the
            // list shrinks while the wheels are damaged.
            for (int k = Active.Count - 1; k >= 0; k--)
            {
                if (k >= Active.Count) continue;
                Enemy e = Active[k];
                if (!ElyEcoPartner(e) || e.kind != EnemyKind.Ruewheel) continue;
                Vector3 delta = e.Pos - c;
                delta.y = 0f;
                // The test is horizontal only and includes the wheel's radius. With r 3.4 and a
                // radius of 1, any wheel centre within 4.4 counts.
                if (delta.magnitude > r + e.radius) continue;
                e.RueTopple(2f);
                // The wheel is hit directly rather than through BkHit, with no knockback and with
                // this enemy's element.
                e.Damage(new Hit { amount = a, source = this, dir = delta, knock = 0f, element = def.element });
            }
        }

        /// <summary>
        /// Drops four fire circles: one on the player and up to three more, 3 units out at
        /// 120-degree steps from a random start angle.
        /// </summary>
        private void HowdahRain(Player p)
        {
            Vector3 pos = p.Pos;
            pos.y = 0f;
            BeginAttack(pos - Pos);
            // TallyWalk is the base windup, scaled by the rule multiplier.
            float b = TallyWalk * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, b);
            if (bkRig) bkRig.act = 3;
            // The fire effect rises from a height of 4.6 times the rig's scale, or 4.6 when there
            // is no rig.
            Fx.Fire(Pos + Vector3.up * 4.6f * (bkRig ? bkRig.ScaleOf : 1f), 6, 0.5f, 1.6f, 0.16f);
            float ang = UnityEngine.Random.value * 120f;
            // reloaded is shared by all four callbacks, so only the first circle to land, while
            // the enemy is alive, starts the 2-second reload and BrinkKit.
            bool reloaded = false;
            // The centre circle is always placed, so last is never null when the loop ends. tg
            // tracks the last circle placed.
            Telegraph last = null;
            for (int i = 0; i < 4; i++)
            {
                // i = 0 is the player's spot. For i = 1..3 the angle is ang, ang+120 and ang+240.
                Vector3 c = i == 0 ? pos : pos + Quaternion.Euler(0f, ang + 120f * (i - 1), 0f) * Vector3.forward * 3f;
                c.y = 0f;
                // Outer circles on unwalkable ground are skipped. The centre circle is never
                // skipped.
                if (i > 0 && !World.Walkable(c)) continue;
                last = Telegraph.Circle(c, 2.2f, b, BkCol, () =>
                {
                    ImpactFlash.Spawn(c + Vector3.up * 0.4f, Art.Hex("ffb04a"), TallyWalk, 0.1f);
                    Fx.Fire(c, 4, 0.9f, TallyWalk, 0.15f);
                    Combat.Circle(c, 2.2f, Team.Enemy, u => BkHit(u, 1f, u.Pos - c, 2f));
                    if (!reloaded && !dead)
                    {
                        reloaded = true;
                        bkReloadUntil = Time.time + 2f;
                        BrinkKit();
                        // Recovery begins only if the enemy is still winding up, so a state that
                        // has already changed is left alone.
                        if (st == S.Windup) { st = S.Recover; t = 0f; }
                    }
                });
            }
            tg = last;
            Snd("magic", 0.45f, 0.08f);
            bkCdD = 9f;
            atkCd = b + 0.4f;
        }

        /// <summary>
        /// Returns false without committing when the open lane is under 6 units (bkCdB is then set
        /// to 2 so a retry comes soon), or when qa is false and BeyondToken fails. Returns true
        /// once the charge is telegraphed.
        /// </summary>
        private bool HowdahTrample(Player p, bool qa)
        {
            Vector3 c = Pos;
            Vector3 dir = Flat(p.Pos - c);
            float len = 14f;
            // With nav safety on, the lane is shortened to the open length ahead, capped at 14.
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(c, dir, 14f, navSize));
            if (len < 6f) { bkCdB = 2f; return false; }
            if (!qa && !BeyondToken()) return false;
            BeginAttack(dir);
            float wind = TallyWalk * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, wind);
            if (bkRig) bkRig.act = 5;
            tg = Telegraph.Rect(c, dir, len, 3.2f, wind, BkCol, () =>
            {
                Combat.Rect(c, dir, len, 3.2f, Team.Enemy, u => BkHit(u, 1.6f, dir, 8f));
                // The dash covers len minus the body radius, so the body's edge stops near the end
                // of the rectangle. Max(0) keeps a short lane from producing a negative distance.
                if (!dead) StartCoroutine(BkDash(dir, Mathf.Max(0f, len - radius), EmergeDur));
                // The dust appears where the enemy stands when the dash starts.
                Fx.Dust(Pos, 14, 4f, Game.CurrentMapDust);
                Snd("heavy", 0.6f, 0.08f);
                st = S.Recover; t = 0f;
            });
            bkCdB = 8f;
            atkCd = wind + 1f;
            return true;
        }

        /// <summary>
        /// Builds the hit through BuildDealDamageHit, then forces dir. Slow is merged by taking the
        /// larger of each value. If no burn was set, burn is 15% of the hit's amount per second, so
        /// an amount of 200 burns for 30 per second. Returns false for a missing unit, and
        /// otherwise whatever u.Damage returns.
        /// </summary>
        private bool BkHit(Unit u, float mul, Vector3 dir, float knock, float slow = 0f, float slowDur = 0f, float burnSecs = 0f)
        {
            if (!u) return false;
            Hit h = BuildDealDamageHit(u, dmg * mul, dir, knock);
            h.dir = dir;
            if (slowDur > 0f) { h.slow = Mathf.Max(h.slow, slow); h.slowDur = Mathf.Max(h.slowDur, slowDur); }
            if (burnSecs > 0f)
            {
                if (h.burnDps <= 0f) h.burnDps = h.amount * 0.15f;
                h.burnDur = burnSecs;
            }
            return u.Damage(h);
        }

        /// <summary>
        /// Moves the enemy from its start toward the end point over secs, step by step through
        /// World.Move. It stops early on death, stun or a blocked move, and holds busy for the
        /// whole time. Distances of 0.01 or less end it at once, before busy is set.
        /// </summary>
        private IEnumerator BkDash(Vector3 dir, float len, float secs)
        {
            if (len <= 0.01f) yield break;
            busy = true;
            Vector3 from = Pos;
            Vector3 end = from + dir * len;
            end.y = 0f;
            // With nav safety on, the end point is clamped so the dash cannot leave navigable
            // ground.
            if (Nav.SafeOn) end = Nav.ClampTeleport(from, end, navSize, false);
            float e = 0f;
            while (e < secs && !dead && !Stunned)
            {
                e += Time.deltaTime;
                // Clamp01 makes the last frame land exactly on end even when e overshoots secs.
                Vector3 p = Vector3.Lerp(from, end, Mathf.Clamp01(e / secs));
                bool blocked;
                transform.position = World.Move(Pos, p - Pos, radius, out blocked);
                if (blocked) break;
                yield return null;
            }
            busy = false;
        }

        /// <summary>
        /// Works like BkDash but leaves busy untouched and also stops as soon as the state is no
        /// longer Windup, so it only carries the enemy during a windup.
        /// </summary>
        private IEnumerator BkSlide(Vector3 dir, float len, float secs)
        {
            Vector3 from = Pos;
            Vector3 end = from + dir * len;
            end.y = 0f;
            if (Nav.SafeOn) end = Nav.ClampTeleport(from, end, navSize, false);
            float e = 0f;
            while (e < secs && !dead && !Stunned && st == S.Windup)
            {
                e += Time.deltaTime;
                Vector3 p = Vector3.Lerp(from, end, Mathf.Clamp01(e / secs));
                bool blocked;
                transform.position = World.Move(Pos, p - Pos, radius, out blocked);
                if (blocked) break;
                yield return null;
            }
        }

        /// <summary>
        /// Closes an attack: clears busy and the rig pose, and moves to recovery only when the
        /// enemy is alive.
        /// </summary>
        private void BkEnd()
        {
            busy = false;
            if (bkRig) bkRig.act = 0;
            if (!dead) { st = S.Recover; t = 0f; }
        }

        private bool BrinkQaFire(string attack) { return false; }

        // One burn tick from the tracking fire: a quarter of the source's damage, or the fallback once it is gone.
        internal static Hit BrinkTrackTick(Enemy src, Player p, float fallback)
        {
            Hit h;
            // A live source deals a quarter of its damage, so dmg 80 gives 20. A dead or missing
            // source uses the fallback amount as given.
            if (src && !src.dead) h = src.BuildDealDamageHit(p, src.dmg * 0.25f, Vector3.zero, 0f);
            else h = new Hit { amount = fallback };
            // These fields are overwritten after building, so a tick never knocks back, cannot be
            // blocked, is always fire, and never starts a new burn of its own.
            h.knock = 0f;
            h.isDot = true;
            h.unblockable = true;
            h.element = Element.Fire;
            h.burnDps = 0f;
            h.burnDur = 0f;
            h.sfx = "";
            return h;
        }

        /// <summary>
        /// Compares the enum's underlying values, so every kind declared from SleepingCoffer
        /// through VigilStatue counts as a door.
        /// </summary>
        private bool IsDoorKind { get { return kind >= EnemyKind.SleepingCoffer && kind <= EnemyKind.VigilStatue; } }

        private Color DrCol => rare ? Telegraph.RareColor : Telegraph.EnemyColor;
        /// <summary>
        /// A door is on its night face only while it is night and it is not unturned.
        /// </summary>
        private bool DrNight => elyNight && !elyUnturned;
        /// <summary>
        /// An attack may start only when the cooldown is spent, the enemy is not busy, stunned or
        /// dawnstruck, and neither ElyRule nor ElyTurn holds it back.
        /// </summary>
        private bool DrReady => atkCd <= 0f && !busy && !Stunned && !elyDawnstruck && ElyRule.CanStartAttack(this)
                                && !ElyTurn.HoldsAttacks(this);
        private bool DrHeld => false;
        private static float SwallowMax => LiveConfig.F("ely.swallow.max", 2f, TallyWalk, 3f);

        // Stats for the four door kinds.
        private static bool DoorDef(EnemyKind k, out EnemyDef d)
        {
            // Any non-door kind yields false and a default def.
            switch (k)
            {
                case EnemyKind.SleepingCoffer: d = new EnemyDef { name = "Sleeping Coffer", arch = Archetype.Slam, hp = 2000f, dmg = 150f, speed = 6f, range = 2.6f, xp = 400f, radius = 0.9f, height = 1.1f, aggro = 4f, element = Element.Physical }; return true;
                case EnemyKind.Doorwarden: d = new EnemyDef { name = "Doorwarden", arch = Archetype.Slam, hp = 2600f, dmg = 120f, speed = 2.8f, range = 3.2f, xp = 460f, radius = 1.1f, height = 3.4f, aggro = 14f, element = Element.Arcane }; return true;
                case EnemyKind.Papercrane: d = new EnemyDef { name = "Papercrane", arch = Archetype.Hop, hp = 520f, dmg = 72f, speed = 6f, range = 2f, xp = 140f, radius = 0.5f, height = 1.4f, aggro = 15f, element = Element.Physical }; return true;
                case EnemyKind.VigilStatue: d = new EnemyDef { name = "Vigil Statue", arch = Archetype.Slam, hp = 2900f, dmg = 150f, speed = 3f, range = 3f, xp = 520f, radius = 1f, height = 2f, aggro = 14f, element = Element.Physical }; return true;
                default: d = default; return false;
            }
        }

        private static bool DoorNight(EnemyKind k, out ElyNightDef n)
        {
            // The night-face entries for the same four kinds. Speed is a ratio; for example, 15/14
            // is about 1.07 times the base speed. Any other kind returns false.
            switch (k)
            {
                case EnemyKind.SleepingCoffer: n = new ElyNightDef { name = "Hungry Chest", overlay = "ely_sleepingcoffer", speed = 1f, window = 1f, role = ElyRole.Standard, element = Element.Physical }; return true;
                case EnemyKind.Doorwarden: n = new ElyNightDef { name = "Doorwarden", overlay = "ely_doorwarden", speed = 15f / 14f, window = 1.4f, role = ElyRole.Standard, element = Element.Fire }; return true;
                case EnemyKind.Papercrane: n = new ElyNightDef { name = "Burning Crane", overlay = "ely_papercrane", speed = 17f / 12f, window = 1f, role = ElyRole.Swarm, element = Element.Fire }; return true;
                case EnemyKind.VigilStatue: n = new ElyNightDef { name = "Vigil Statue", overlay = "ely_vigilstatue", speed = 1f, window = TallyWalk, role = ElyRole.Heavy, element = Element.Physical }; return true;
                default: n = default; return false;
            }
        }

        // Per-door night take.
        private static float DoorNightTake(EnemyKind k)
        {
            // Each door reads its own config key with a default of 1. Non-door kinds fall through
            // to a neutral 1.
            switch (k)
            {
                case EnemyKind.SleepingCoffer: return LiveConfig.F("ely.coffer.nightTake", 1f, 0.8f, TallyWalk);
                case EnemyKind.Doorwarden: return LiveConfig.F("ely.door.nightTake", 1f, 0.8f, TallyWalk);
                case EnemyKind.Papercrane: return LiveConfig.F("ely.crane.nightTake", 1f, 0.8f, TallyWalk);
                case EnemyKind.VigilStatue: return LiveConfig.F("ely.statue.nightTake", 1f, 0.8f, TallyWalk);
            }
            return 1f;
        }

        // Builds the door rig. Returns false when no rig could be built.
        private bool DoorVisual(float scale)
        {
            // The door rig also becomes crig, so code using the shared rig field sees it.
            drRig = ElyRigs.BuildDoor(visual, this, kind, scale, corrupted);
            if (!drRig) return false;
            crig = drRig;
            ElyKit.PrebuildOverlays(this, ElySpec.KindStem(kind));
            // The Doorwarden keeps three seep slots, which DoorDie walks on a night death.
            if (kind == EnemyKind.Doorwarden) drSeeps = new Enemy[3];
            if (kind == EnemyKind.SleepingCoffer) DoorSwallow.Ensure();
            return true;
        }

        // Resets door state when the face changes.
        private void DoorOnFace(bool night)
        {
            // The rig pose and the short-lived flags are reset for puppets as well, so a face
            // change never leaves a hop, dash or fall mid-way.
            if (drRig) { drRig.hop = 0f; drRig.crouch = 0f; drRig.dashing = false; drRig.knock = 0f; drRig.lash = 0f; }
            drHopping = false; drRising = false; drDiving = false; drFallen = false; drShutUntil = 0f;
            switch (kind)
            {
                // Coffer is a lure: no aggro until night, so walking past is free.
                case EnemyKind.SleepingCoffer: aggroR = night ? 4f : 0f; break;
                case EnemyKind.VigilStatue: aggroR = night ? 14f : 0f; break;
            }
            // Puppets stop here and take the rest of their state from the host, so drWasNight and
            // DoorKit are not touched for them.
            if (puppet) return;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    elyDormant = true;
                    drAwake = false; drSwallowing = false;
                    drSwallowLocal = false; drSwallowHoldUntil = 0f;
                    if (!night) drStacks = 0;              // plates are per-night
                    if (st == S.Chase || st == S.Return) st = S.Idle;
                    break;
                case EnemyKind.Papercrane: drDives = 0; break;   // the dive budget is per night
                case EnemyKind.VigilStatue:
                    drWoke = false; drFrozen = false; drHalved = false; drWakeHits = 0;
                    elyDormant = !night;
                    if (!night) { if (st == S.Chase || st == S.Return) st = S.Idle; }
                    break;
            }
            // Night to day: a lone Coffer or elite Statue is taken back 0.5s later.
            if (!elyNight && drWasNight && pack == null && !rare && !DrHeld
                && (kind == EnemyKind.SleepingCoffer || (kind == EnemyKind.VigilStatue && elite)))
                drTakeBackAt = Time.time + 0.5f;
            // Recording the face lets the next call spot a night-to-day change.
            drWasNight = elyNight;
            // The multipliers are recomputed once the flags above have been reset.
            DoorKit();
        }

        // Sets the damage and take multipliers for the current door state.
        private void DoorKit()
        {
            if (puppet || !IsDoorKind) return;
            // dm scales the damage the door deals and gt scales the damage it takes.
            float dm = 1f, gt = 1f;
            bool night = DrNight;
            if (night)
            {
                float nt = DoorNightTake(kind);
                // A nightTake below 1 lowers dealt damage, and one at or above 1 raises taken
                // damage. For example, 0.8 gives dm 0.8, and 1.2 gives gt 1.2.
                if (nt < 1f) dm *= nt; else gt *= nt;
            }
            // Plates compound. With the default 0.06 and 3 stacks, dm is 0.94³, about 0.83.
            if (night && drStacks > 0) dm *= Mathf.Pow(1f - LiveConfig.F("ely.coffer.plate", 0.06f, 0f, 0.1f), drStacks);
            // Take multipliers stack by multiplying; a stun window plus a fall gives 1.5 × 1.3 =
            // 1.95.
            if (Time.time < drStunVulnUntil) gt *= 1.5f;
            if (drFallen) gt *= 1.3f;
            if (drRising) gt *= LiveConfig.F("ely.crane.rise", 1.3f, 1f, 1.6f);
            if (drFrozen) gt *= LiveConfig.F("ely.statue.frozen", 1.3f, 1f, 1.6f);
            // DoorFlair compares DrKitKeyNow against drKitKey to decide whether to call DoorKit
            // again.
            drKitKey = DrKitKeyNow;                       // set before SetKit
            ElyRule.SetKit(this, dm, gt);
        }

        /// <summary>
        /// Bit 0 is night, the stack count starts at bit 1, and the flags use 8, 16, 32 and 64. For
        /// example, night with 2 stacks and a fall gives 1 | 4 | 16 = 21.
        /// </summary>
        private int DrKitKeyNow => (DrNight ? 1 : 0) | (drStacks << 1)
            | (Time.time < drStunVulnUntil ? 8 : 0) | (drFallen ? 16 : 0) | (drRising ? 32 : 0) | (drFrozen ? 64 : 0);

        // Door state packed into stance bits for sync.
        private int DoorStance()
        {
            // Each kind has its own bit layout. Counts are capped at 3 and kept in bits 4 and 5,
            // and timed windows are sent only as on or off flags.
            int b = 0; float t = Time.time;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    // For the Coffer, bit 0 means swallowing at night and hopping by day.
                    if (DrNight ? drSwallowing : drHopping) b |= 1;
                    if (drAwake) b |= 2;
                    if (t < drPullUntil) b |= 4;
                    if (drStacks > 0) b |= 8;
                    // For example, an awake night Coffer with 2 stacks, not swallowing, gives 2 |
                    // 8 | 32 = 42.
                    b |= (Mathf.Min(3, drStacks) & 3) << 4;
                    break;
                case EnemyKind.Doorwarden:
                    if (t < drShutUntil) b |= 1;
                    if (drFallen) b |= 2;
                    b |= (Mathf.Min(3, drSeepN) & 3) << 4;
                    break;
                case EnemyKind.Papercrane:
                    if (drRising) b |= 1;
                    if (drDiving) b |= 2;
                    b |= (Mathf.Min(3, drDives) & 3) << 4;
                    break;
                case EnemyKind.VigilStatue:
                    if (drFrozen) b |= 1;
                    if (drHalved) b |= 2;
                    if (drWoke) b |= 4;
                    break;
            }
            return b;
        }

        /// <summary>
        /// Reverses DoorStance. Timed windows cannot be sent exactly, so an on flag reopens them
        /// for 0.5 seconds from now, and the refresh keeps them open.
        /// </summary>
        private void DoorApplyStance(int bits)
        {
            float t = Time.time;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    // Only the face that owns it holds it.
                    if (DrNight) { drSwallowing = (bits & 1) != 0; drHopping = false; }
                    else { drHopping = (bits & 1) != 0; drSwallowing = false; }
                    drAwake = (bits & 2) != 0;
                    drPullUntil = (bits & 4) != 0 ? t + 0.5f : 0f;
                    drStacks = (bits >> 4) & 3;
                    break;
                case EnemyKind.Doorwarden:
                    drShutUntil = (bits & 1) != 0 ? t + 0.5f : 0f;
                    drFallen = (bits & 2) != 0;
                    // The shift binds tighter than the &, so this reads bits 4 and 5 just as the
                    // Coffer line does.
                    drSeepN = bits >> 4 & 3;
                    break;
                case EnemyKind.Papercrane:
                    drRising = (bits & 1) != 0;
                    drDiving = (bits & 2) != 0;
                    drDives = bits >> 4 & 3;
                    break;
                case EnemyKind.VigilStatue:
                    drFrozen = (bits & 1) != 0;
                    drHalved = (bits & 2) != 0;
                    drWoke = (bits & 4) != 0;
                    break;
            }
        }

        // Every frame for door kinds: drive the rig flair and the behavior timers.
        private void DoorFlair(float dt)
        {
            if (!drRig) return;
            float t = Time.time;
            // Runs once per enemy: a non-rare elite or corrupted door has its glow cleared to
            // black.
            if (!drWashCleared)
            {
                drWashCleared = true;
                if (!rare && (elite || corrupted) && glowColor != Color.black) SetGlow(Color.black);
            }
            bool night = DrNight;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    // The wake, swallow and plate visuals show only on the night face.
                    drRig.wake = drAwake && night;
                    drRig.swallow = drSwallowing && night;
                    drRig.stacks = night ? drStacks : 0;
                    // Puppets ease the hop toward 1 or 0 at 3.4 per second, so a full hop takes
                    // about 0.3 seconds.
                    if (puppet) drRig.hop = Mathf.MoveTowards(drRig.hop, drHopping && !night ? 1f : 0f, dt * 3.4f);
                    if (drSwallowing && night) DoorSwallow.WantRing(this);
                    break;
                case EnemyKind.Doorwarden:
                    drRig.shut = t < drShutUntil;
                    drRig.fallen = drFallen;
                    drRig.seeps = drSeepN;
                    break;
                case EnemyKind.Papercrane:
                    drRig.rising = drRising;
                    drRig.diving = drDiving;
                    break;
                case EnemyKind.VigilStatue:
                    drRig.frozen = drFrozen;
                    drRig.halved = drHalved;
                    drRig.stand = drWoke || (!night && !elyDormant);
                    if (puppet) drRig.dashing = Velocity.sqrMagnitude > 20f;
                    break;
            }
            if (puppet) return;                                   // guest gets stance from host
            if (DrHeld) { wanderTarget = Pos; wanderT = Mathf.Max(wanderT, 0.5f); }
            // A take-back goes ahead only by day, at least 10 seconds after the last hurt, and
            // when the enemy is not winding up or busy. Otherwise it is retried one second later.
            if (drTakeBackAt >= 0f && t >= drTakeBackAt)
            {
                if (!DrNight && t - lastHurtTime >= 10f && st != S.Windup && !busy && !DrHeld)
                { drTakeBackAt = -1f; ElyEcoTakeBack(this, true); return; }
                else drTakeBackAt = t + 1f;
            }
            // These cooldowns count down every frame, including while they are already negative.
            drCdA -= dt; drCdB -= dt;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    if (!night)
                    {
                        if (!elyDormant) { elyDormant = true; }
                        if (st == S.Chase || st == S.Return) st = S.Idle;
                    }
                    else if (ElyWorks.TakeCofferSwallow(this)) CofferOpenerSwallow();
                    break;
                case EnemyKind.VigilStatue:
                    // A dormant Statue by day never chases.
                    if (!night && elyDormant)
                    {
                        if (st == S.Chase || st == S.Return) st = S.Idle;
                    }
                    else if (!night && !elyDormant && !drWoke && !busy && !DrHeld)
                    {
                        if (slowT <= 0f) slowAmt = 0f;   // take the unslowed max, don't stack
                        slowT = Mathf.Max(slowT, 0.15f); slowAmt = Mathf.Max(slowAmt, 0.5f);
                        if (st == S.Chase) st = S.Return;               // turn around and go back
                        else if (st == S.Idle) elyDormant = true;       // home: back to sleep
                    }
                    break;
            }
            // The heavier door logic runs about ten times a second rather than every frame.
            drTickT -= dt;
            if (drTickT > 0f) return;
            // Adding 0 to 0.015 seconds from the low bits of netId spreads the door ticks across
            // frames.
            drTickT = 0.1f + (netId & 3) * 0.005f;
            // DoorKit runs again only when some input to the multipliers has changed.
            if (DrKitKeyNow != drKitKey) DoorKit();
            switch (kind)
            {
                case EnemyKind.SleepingCoffer: CofferTick(night); break;
                case EnemyKind.Doorwarden: WardenTick(night); break;
                case EnemyKind.Papercrane: break;
                case EnemyKind.VigilStatue: StatueTick(night); break;
            }
        }

        /// <summary>
        /// Hands movement to each door kind's own chase. Any other kind uses the placeholder chase.
        /// </summary>
        private void DoorChase(Player t, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            if (DrHeld) { desired = Vector3.zero; spdMul = 0f; return; }   // held = rooted
            switch (kind)
            {
                case EnemyKind.SleepingCoffer: CofferChase(t, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.Doorwarden: WardenChase(t, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.Papercrane: CraneChase(t, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.VigilStatue: StatueChase(t, to, dist, dt, ref desired, ref spdMul); break;
                default: ElyPlaceholderChase(t, to, dist, dt, ref desired, ref spdMul); break;
            }
        }

        private void DoorDamage(ref Hit h)
        {
            // Only hits from a player-team source that is not a ghost count. Every branch below
            // also ignores damage over time.
            bool playerHit = h.source && h.source.team == Team.Player && !Ghosts.Is(h.source);
            float t = Time.time;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    if (playerHit && !h.isDot)
                    {
                        if (!DrNight)   // the day chest hops away when struck
                        {
                            // By day the Coffer hops directly away from the attacker, limited by
                            // drHopNext, and only if it is not already hopping or busy.
                            if (t >= drHopNext && !drHopping && !busy)
                                StartCoroutine(CofferHop(Pos - h.source.Pos));
                        }
                        else if (drSwallowing)
                        {
                            // A hit from the local player while that player holds the swallow does
                            // not pull the Coffer.
                            if (!(h.source == Player.I && DoorSwallow.HoldsLocal(this))) CofferPulled();
                        }
                        else
                        {
                            if (elyDormant) CofferWake(false);
                            drLastAct = t;
                        }
                    }
                    break;
                case EnemyKind.Doorwarden:
                    // By night, hits within 60 degrees of the Warden's facing (a dot product of at
                    // least 0.5) are counted. The count restarts after 2 seconds plus the grace,
                    // and the third hit shuts the Warden.
                    if (playerHit && !h.isDot && DrNight && t >= drShutUntil)
                    {
                        Vector3 d = h.source.Pos - Pos;
                        d.y = 0f;
                        if (d.sqrMagnitude >= 0.01f && Vector3.Dot(transform.forward, d.normalized) >= 0.5f)
                        {
                            if (t - drFrontT0 > 2f + LiveConfig.F("ely.fwdGrace", 0.15f, 0f, 0.3f)) { drFrontT0 = t; drFrontN = 0; }
                            if (++drFrontN >= 3) WardenShut();
                        }
                    }
                    break;
                case EnemyKind.VigilStatue:
                    // A frozen Statue ignores knockback.
                    if (drFrozen) h.knock = 0f;
                    if (playerHit && !h.isDot && !DrNight && !drWoke)
                    {
                        // By day, three player hits within a 6-second window wake the Statue. The
                        // window starts again from the first hit after a gap.
                        if (t - drWakeT0 > 6f) { drWakeT0 = t; drWakeHits = 0; }
                        if (++drWakeHits >= 3) StatueWakeByDay();
                    }
                    break;
            }
        }

        private bool DoorDieEarly() { return false; }

        // Death effects per door kind.
        private void DoorDie(bool credit)
        {
            bool night = DrNight;
            // c is the middle of the body and is the origin for most burst effects.
            Vector3 c = Pos + Vector3.up * height * 0.5f;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    if (night)
                    {
                        Fx.Burst(c, Art.Hex("3a3044"), 8, 3.2f, 0.1f, 0.6f, 0.5f);
                        Fx.Glow(c, Art.Hex("ffb04a"), 6, 0.5f, 1.4f, 0.08f, 0.8f);
                        Snd("thud", VesselBlowTime, 0.08f);
                        // Loot drops only on a credited night death of a Coffer that belongs to a
                        // pack.
                        if (credit && pack != null) ElyLoot.Chest(Pos + Vector3.up * 0.4f, level, true);
                    }
                    else
                    {
                        Fx.Glow(Pos + Vector3.up * 0.6f, Art.Hex("e0b04a"), 8, 0.5f, 0.9f, 0.07f, 0.7f);
                        Snd("gold", 0.25f, 0.08f);
                    }
                    break;
                case EnemyKind.Doorwarden:
                    if (night)
                    {
                        Fx.Burst(c, Art.Hex("3a3044"), 10, 3f, 0.12f, 0.6f, 0.4f);
                        Fx.Glow(c, Art.Hex("ffb04a"), 8, 0.8f, 1.6f, 0.08f, 0.9f);
                        Snd("thud", 0.4f, 0.08f); Snd("block", 0.3f, 0.08f);
                    }
                    else
                    {
                        // By day the iron crumbles into petals.
                        ElyTurnFx.Petals(Pos, radius + 0.4f, 10);
                        Snd("hit", 0.25f, 0.08f);
                    }
                    // Only the host, and only on a night death, stuns for at least one second any
                    // live seeps that this Warden made.
                    if (!puppet && night && drSeeps != null)
                        for (int i = 0; i < drSeeps.Length; i++)
                        {
                            Enemy s = drSeeps[i];
                            if (s && !s.dead && !s.puppet && s.drMaker == this) s.stunT = Mathf.Max(s.stunT, 1f);
                        }
                    break;
                case EnemyKind.Papercrane:
                    if (night)
                    {
                        Fx.Burst(c, Art.Hex("3a3044"), 6, 2f, 0.08f, 0.4f, VesselLungeTime);
                        Fx.Glow(c, Art.Hex("ff9a34"), 1, 0.1f, 1.6f, 0.07f, 1.4f);
                        Snd("fire", 0.3f, 0.08f);
                    }
                    else
                    {
                        Fx.Burst(c, Art.Hex("fbf6ea"), 4, 1.4f, 0.07f, 0.5f, -0.2f);
                        Snd("hit", VesselLungeTime, 0.08f);
                    }
                    break;
                default:
                    // VigilStatue and any other kind.
                    Fx.Burst(Pos + Vector3.up * TallyWalk, night ? Art.Hex("4e4258") : Art.Hex("c4bca8"), 12, 3f, 0.12f, 0.7f, -0.8f);
                    Fx.Dust(Pos, 12, 2.4f, new Color(0.77f, 0.74f, 0.66f, 0.8f));
                    if (night) Fx.Glow(c, Art.Hex("ffb04a"), 6, 0.6f, 1.4f, 0.08f, 0.8f);
                    Snd("thud", 0.45f, 0.08f);
                    break;
            }
        }
    }
}
