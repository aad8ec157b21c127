/*
 * Adds the Coil family of enemies: a stat table, per-kind chase and attack choices, damage and
 * per-frame hooks, death drops and stance bits. Coilsprouts discharge in a chain. Each discharge
 * spends the sprout, triggers other partner sprouts within 5 units and feeds stacks to nearby
 * Dynamo Oxen. A Rodtender can replant the pods that unspent sprouts leave behind. LodeEco runs
 * family eco work on staggered quarter-second ticks, and LodeEcoLease caps such work per zone per
 * second.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        /// <summary>
        /// Returns false with a default def for any kind outside this family.
        /// </summary>
        private static bool CoilDef(EnemyKind k, out EnemyDef d) { switch (k) {
            case EnemyKind.Coilsprout: d=new EnemyDef{name="Coilsprout",arch=Archetype.Hop,hp=400,dmg=160,speed=7.5f,range=1.6f,xp=150,radius=.5f,height=1,aggro=15,element=Element.Arcane};return true;
            case EnemyKind.Rodtender: d=new EnemyDef{name="Rodtender",arch=Archetype.Support,hp=1900,dmg=90,speed=3.8f,range=10,xp=380,radius=.8f,height=2.6f,aggro=14,element=Element.Arcane};return true;
            case EnemyKind.GalvanicHeron: d=new EnemyDef{name="Galvanic Heron",arch=Archetype.Ranged,hp=1600,dmg=112,speed=5,range=13,xp=360,radius=.7f,height=3,aggro=15,element=Element.Arcane};return true;
            case EnemyKind.DynamoOx: d=new EnemyDef{name="Dynamo Ox",arch=Archetype.Slam,hp=3600,dmg=145,speed=3.6f,range=3,xp=560,radius=1.4f,height=2.6f,aggro=13,element=Element.Arcane};return true;
            } d=default; return false; }
        private static bool CoilOwns(EnemyKind k) { return FamilyOf(k) == LodeFamily.Coil; }
        private bool CoilVisual(float scale) { return LodeBuildRig(scale); }

        private void CoilChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // The Heron kites at 11 to 13 units and the Rodtender at 7 to 10; the other kinds
            // close to attackRange.
            desired = kind == EnemyKind.GalvanicHeron ? Kite(to, dist, 11, 13, dt, ref spdMul) : kind == EnemyKind.Rodtender ? Kite(to, dist, 7, 10, dt, ref spdMul) : Approach(to, dist, attackRange, dt, ref spdMul);
            // Each Dynamo Ox stack adds 6% speed, so 5 stacks give 1.3x. No attack is chosen while
            // atkCd is running.
            if (kind == EnemyKind.DynamoOx) spdMul *= 1 + .06f * lodeStacks; if (atkCd > 0) return;
            switch (kind)
            {
                case EnemyKind.Coilsprout:
                    // A sprout within 2.6 units that is not yet spent (mode 2) and gets a token
                    // becomes primed (mode 1), then discharges when the 0.8s circle resolves.
                    if (dist < 2.6f && lodeMode != 2 && LodeToken(false, .8f)) { lodeMode = 1; BeginAttack(to);
                        tg = Telegraph.Circle(Pos, 2.2f, .8f, TgColor,
                            () => LodeDischarge(), this,
                            lodeHit: LodeAttackHit(1, 3, 0, 0)); }
                    break;
                case EnemyKind.Rodtender:
                    if (dist < 3.5f) LodeCone(p, 3, 90, .6f, .9f, 2, 0);
                    else if (lodeCd <= 0) { lodeCd = 3; LodeProp.Make(this, 0, LodeSafe(Pos + Flat(to) * 3), Vector3.forward, 3, 8, false); LodeFinish(1); }
                    break;
                // The Heron prefers the heaviest unit within 14, falling back to the player. The
                // 6s-cooldown lane needs range RmWideAfter plus the target's radius and an open
                // line. A lane crossing a rod adds the split lightning.
                case EnemyKind.GalvanicHeron: Unit w = LodeHeaviest(14); if (!w) w = p;
                    if (lodeCd <= 0 && (w.Pos - Pos).sqrMagnitude <= (RmWideAfter + w.radius) * (RmWideAfter + w.radius) && Nav.LineOpen(Pos, w.Pos, NavSize.S, !World.MaskBlocksShots, true)) { lodeCd = 6; LodeLane(w, RmWideAfter, 1.4f, .8f, TallyWalk, 3, false); if (LodeProp.CrossesRod(Pos, Flat(w.Pos - Pos), RmWideAfter)) StartCoroutine(LodeSplitLightning(w.Pos)); }
                    else if (dist <= 13 + p.radius && Nav.LineOpen(Pos, p.Pos, NavSize.S, !World.MaskBlocksShots, true)) LodeBolt(p, 22, .5f, 1, 1);
                    break;
                case EnemyKind.DynamoOx:
                    // Stacks reset only when the state has entered Windup, so a 5-stack slam that
                    // does not start keeps its stacks and is retried.
                    if (lodeStacks >= 5) { LodeCircle(Pos, 5, .8f, 1.3f, 6, 0); if (st == Enemy.S.Windup) lodeStacks = 0; }
                    else if (dist < 4) LodeCone(p, 3.5f, 80, .7f, TallyWalk, 10, 0);
                    else if (dist <= 14 + p.radius && Nav.LineOpen(Pos, p.Pos, navSize, false, true)) LodeLane(p, 14, 2.6f, .9f, 1.4f, 8, true);
                    break;
            }
        }

        private System.Collections.IEnumerator LodeSplitLightning(Vector3 target)
        {
            Vector3 o = Pos, d = Flat(target - o);
            // s takes only -1 and +1, giving two rays at -20 and +20 degrees, laid together. The
            // yield break exists only so this is an iterator.
            for (int s = -1; s <= 1; s += 2) { Vector3 ray = Quaternion.Euler(0, s * 20, 0) * d;
                Telegraph.Rect(o, ray, RmWideAfter, 1.4f, .8f, TgColor,
                    () => { if (LodeLive) Combat.Rect(o, ray, RmWideAfter, 1.4f, Team.Enemy, u => LodeHit(u, TallyWalk, ray, 3, 0, 0)); }, this,
                    lodeHit: LodeAttackHit(TallyWalk, 3, 0, 0, 0, false, ray)); }
            yield break;
        }

        private void LodeDischarge()
        {
            // A lode hit already resolving for this sprout is reused. Otherwise a fresh hit is
            // built and the telegraph is mirrored over Net before resolving locally.
            if (!LodeLive || lodeMode == 2) return; System.Nullable<Hit> ordered = Telegraph.ResolvingLodeHit; bool done = ordered.HasValue && ordered.Value.source == this; Hit h = done ? ordered.Value : LodeAttackHit(1, 3, 0, 0);
            if (!done) Net.MirrorTelegraph(0, Pos, Vector3.forward, 2.2f, 0, 0, 0, 0, h.amount, TgColor, this, h, true);
            Telegraph.ResolveLode(h, LodeDischargeCore);
        }

        private void LodeDischargeCore()
        {
            // Setting mode 2 first marks the sprout spent, so chained discharges cannot re-enter
            // it.
            if (!LodeLive || lodeMode == 2) return; lodeMode = 2;
            LodeArea(Pos, 2.2f, 1, 3, 1, 0);
            Unit a = LodeHeaviest(6); Hit h; System.Nullable<Hit> ordered = Telegraph.ResolvingLodeHit; h = ordered ?? LodeAttackHit(1, 3, 0, 0);
            // When Net.LodeArc returns false, a reduced local hit is dealt to the heaviest unit
            // within 6 instead.
            if (a && !Net.LodeArc(this, h, a)) LodeHit(a, .5f, a.Pos - Pos, 1, 0, 0);
            // Partners within 5 units react: unspent sprouts discharge in turn, and Oxen gain 2
            // stacks, capped at 5.
            for (int i = Active.Count - 1; i >= 0; i--) if (LodePartner(Active[i]) && (Active[i].Pos - Pos).sqrMagnitude <= 25)
            { if (Active[i].kind == EnemyKind.Coilsprout && Active[i].lodeMode != 2) Active[i].LodeDischarge(); if (Active[i].kind == EnemyKind.DynamoOx) Active[i].lodeStacks = Mathf.Min(5, Active[i].lodeStacks + 2); }
            selfDestruct = true; hp = 0; dead = true; Die(this);
        }

        private void CoilDamage(ref Hit h)
        {
            // An Arcane hit on an Ox holding 3 or more stacks clears them and stuns it for at
            // least 2.5s. It also lays a 5-radius blast at its position, passing null where other
            // calls pass this.
            if (kind == EnemyKind.DynamoOx && h.element == Element.Arcane && lodeStacks >= 3)
            { lodeStacks = 0; stunT = Mathf.Max(stunT, 2.5f); Vector3 c=Pos;
              Telegraph.Circle(c, 5, .8f, TgColor,
                    () => { if (LodeLive) LodeArea(c, 5, 1.3f, 7, 1, 0); }, null,
                    lodeHit: LodeAttackHit(1.3f, 7, 0, 0, 0, true)); }
        }

        private void CoilFlair(float dt)
        {
            if (!LodeLive) return;
            // A primed sprout that gets stunned drops the same pod prop as an unspent death and is
            // absorbed instead of discharging.
            if (kind == EnemyKind.Coilsprout && lodeMode == 1 && Stunned) { LodeProp.Make(this, 4, Pos, Vector3.forward, .6f, 20, false); LodeAbsorb(); return; }
            // An Ox gains at most one stack every 2s while its squared velocity exceeds
            // VesselLungeTime.
            if (kind == EnemyKind.DynamoOx) { if (Velocity.sqrMagnitude > VesselLungeTime && lodeCd2 <= 0) { lodeCd2 = 2; lodeStacks = Mathf.Min(5, lodeStacks + 1); } }
            if (kind == EnemyKind.Rodtender && lodeCd3 <= 0 && LodeWorks.TryMonsterUse(this, 0)) { lodeCd3 = 10; if (atkCd <= 0) LodeCircle(Pos, 4, .7f, 1, 4, 0); }
        }

        private bool CoilDieEarly() { return LodeGone(); }

        private void CoilDie(bool credit)
        {
            // Only an unspent sprout leaves a pod; these are the props that CoilEco and
            // LodeReplant pick up.
            if (kind == EnemyKind.Coilsprout && lodeMode != 2) LodeProp.Make(this, 4, Pos, Vector3.forward, .6f, 20, false);
            if (kind == EnemyKind.Rodtender) LodeProp.ClearOwner(this, 0);
        }

        /// <summary>
        /// Ox stacks of 0 to 5 fit in 3 bits; CoilApplyStance masks with 7 and caps at 5.
        /// </summary>
        private int CoilStance() { return kind == EnemyKind.DynamoOx ? Mathf.Clamp(lodeStacks, 0, 5) : kind == EnemyKind.Coilsprout && lodeMode == 1 ? 1 : 0; }

        private void CoilApplyStance(int bits) { if (kind == EnemyKind.DynamoOx) lodeStacks = Mathf.Min(5, bits & 7); if (kind == EnemyKind.Coilsprout) lodeMode = (bits & 1) != 0 ? 1 : 0; }

        private void CoilEco(float dt)
        {
            if (kind != EnemyKind.Rodtender || busy || lodeCd2 > 0) return;
            // An idle Rodtender looks for a pod at most once every 8s and channels a replant on
            // it.
            LodeProp p = LodeProp.Find(this, 4, 8); if (!p) return; lodeCd2 = 8; StartCoroutine(LodeReplant(p));
        }

        private System.Collections.IEnumerator LodeReplant(LodeProp pod)
        {
            // The ticket snapshot detects the pod being recycled mid-channel. The 4s channel
            // aborts if the pod is gone, inactive or reticketed, or the Rodtender is stunned.
            busy = true; BeginAttack(pod.Pos - Pos); float t0 = 0; int ticket = pod.Ticket;
            while (t0 < 4 && LodeLive && pod && pod.gameObject.activeSelf && pod.Ticket == ticket && !Stunned) { t0 += Time.deltaTime; yield return null; }
            // LodeFinish runs whether or not the replant succeeded.
            if (t0 >= 4 && pod && pod.gameObject.activeSelf && pod.Ticket == ticket && LodeLive && !Stunned && LodeSpawn(EnemyKind.Coilsprout, pod.Pos)) pod.Expire(true); LodeFinish(1);
        }

        private static bool LodeEcoLease(Vector3 at)
        {
            // The first six zones get their own slots; any other zone, or none, shares slot 6.
            Zone z = World.ZoneAt(at); int zone = 6; for (int i = 0; i < World.Zones.Count && i < 6; i++) if (ReferenceEquals(World.Zones[i], z)) { zone = i; break; }
            if (Time.time - lodeEcoWindow[zone] >= 1) { lodeEcoWindow[zone] = Time.time; lodeEcoUsed[zone] = 0; }
            // Example: with lode.ecoRate at 3, a fourth call in the same zone within one second
            // returns false.
            if (lodeEcoUsed[zone] >= Mathf.RoundToInt(LiveConfig.F("lode.ecoRate", 3, 1, 6))) return false; lodeEcoUsed[zone]++; return true; }

        private void LodeEco(float dt)
        {
            // Eco runs only within 40 units (1600 squared) of a live, non-ghost player.
            if (!LodeLive || !Player.I || Player.I.ghost || (Player.I.Pos - Pos).sqrMagnitude > 1600) return;
            // The first tick is staggered by netId & 3: 0.0625, 0.125, 0.1875 or 0.25 seconds.
            if (lodeEcoT < 0) lodeEcoT = .25f * ((netId & 3) + 1) * .25f;
            lodeEcoT -= dt; if (lodeEcoT > 0) return; lodeEcoT = .25f; LodeFamilyEco(.25f);
        }

        private bool LodeEcoHold(float dt) { return false; }

        /// <summary>
        /// Clears all 7 zone slots and the shared prop and plumb registries.
        /// </summary>
        public static void LodeEcoReset() { for (int i = 0; i < 7; i++) { lodeEcoWindow[i] = 0; lodeEcoUsed[i] = 0; lodeSpawnQueued[i] = 0; } LodeProp.Clear(); LodePlumb.Clear(); }
    }
}
