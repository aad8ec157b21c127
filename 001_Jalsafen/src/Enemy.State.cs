using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    // Enemy helpers the attack parts share: damage by a multiplier, area hits around a point, the
    // placeholder melee of kinds no family owns, burst fire, and the rares' movement.
    public partial class Enemy
    {
        /// The placeholder attacks' damage: this enemy's own hit (BuildDealDamageHit adds every
        /// modifier), dealt as the enemy team's.
        float DmgFrom => dmg;
        const Team FromEnemy = Team.Enemy;
        /// Knockback of the rares' lane strikes.
        const float ErKnock = 4f;
        /// Burst shots still owed after the first (burst shooters fire in threes).
        int burstOfThree;

        /// <summary>This enemy's damage times mul.</summary>
        float Dmg(float mul) => dmg * mul;

        /// <summary>Hits every hostile of the enemy team within r of c, pushed away from c. Plain
        /// hits go through DealDamage; unblockable or rooting ones are built and dealt directly.</summary>
        void DamageNear(Vector3 c, float r, float amount, float knock, bool unblockable, float stun, float root)
        {
            Combat.Circle(c, r, Team.Enemy, u =>
            {
                Vector3 dir = u.Pos - c; dir.y = 0f;
                if (!unblockable && root <= 0f) { DealDamage(u, amount, dir, knock, stun); return; }
                Hit h = BuildDealDamageHit(u, amount, dir, knock, stun);
                h.unblockable = unblockable;
                h.root = Mathf.Max(h.root, root);
                u.Damage(h);
            });
        }

        /// <summary>A placeholder slam: every unit of the attacker's foes within r of c takes the
        /// hit with the given hitstop, pushed away from c.</summary>
        void MeleeRadial(Vector3 c, float r, float hitstop, float amount, Team attacker)
        {
            Combat.Circle(c, r, attacker, u =>
            {
                Vector3 dir = u.Pos - c; dir.y = 0f;
                Hit h = BuildDealDamageHit(u, amount, dir, 4f);
                h.hitstop = Mathf.Max(h.hitstop, hitstop);
                u.Damage(h);
            });
        }

        /// <summary>A placeholder lunge: the body travels the lane from o over 0.2 s, then everything
        /// in the lane takes the hit with the given hitstop, pushed along it.</summary>
        IEnumerator MeleeRect(Vector3 o, Vector3 d, float len, float width, float hitstop, float amount, Team attacker)
        {
            Vector3 to = o + d * Mathf.Max(0f, len - radius);
            for (float t = 0f; t < 0.2f; t += Time.deltaTime)
            {
                if (!this || dead) yield break;
                transform.position = Vector3.Lerp(o, to, t / 0.2f);
                yield return null;
            }
            if (!this || dead) yield break;
            transform.position = to;
            Combat.Rect(o, d, len, width, attacker, u =>
            {
                Hit h = BuildDealDamageHit(u, amount, d, 3f);
                h.hitstop = Mathf.Max(h.hitstop, hitstop);
                u.Damage(h);
            });
        }

        /// <summary>The rest of a burst: n more shots, gap seconds apart, then recovery.</summary>
        IEnumerator Bursts(System.Action fire, int n, float gap)
        {
            for (int i = 0; i < n; i++)
            {
                yield return new WaitForSeconds(gap);
                if (dead) yield break;
                fire();
            }
            burstOfThree = 0;
            st = S.Recover; t = 0;
        }

        /// <summary>The cog rain's lane direction: across the line to the nearest hero, or the
        /// facing when none is near.</summary>
        Vector3 ErCogDir()
        {
            var p = Player.I;
            Vector3 to = p ? p.Pos - Pos : transform.forward;
            to.y = 0f;
            if (to.sqrMagnitude < 0.01f) to = transform.forward;
            return Vector3.Cross(Vector3.up, to.normalized);
        }

        /// <summary>Myriad lays its four unclaimed blades round itself once, by day; a puppet copy
        /// never adds one.</summary>
        void MyriadLay()
        {
            erLaid = true;
            if (dead || puppet) return;
            for (int s = 0; s < 4; s++)
            {
                float a = (s * 90f + 45f) * Mathf.Deg2Rad;
                Vector3 p = Pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (radius + 3f);
                p.y = 0f;
                ElyPlantedBlades.Plant(netId, s, p, s * 90f + 45f, this, true);
            }
        }

        /// <summary>Thistlemane's night signature, opened at half health and again every 20 s:
        /// it roars the court alight, and eight fires ring it, each landing a beat after the
        /// last, each leaving a burning patch.</summary>
        IEnumerator ThistleBurnt()
        {
            erHalfDue = false;
            erCourtNext = Time.time + 20f;
            busy = true;
            BeginAttack(transform.forward);
            float wm = ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, 2f * wm);
            if (erRig) erRig.roar = 1f;
            Vector3 o = Pos;
            float ring = radius + 5f;
            Telegraph last = null;
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                Vector3 c = ErClamp(o, o + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring);
                last = Telegraph.Circle(c, 2.4f, (1.2f + 0.1f * k) * wm, ErCol, () =>
                {
                    Fx.Fire(c + Vector3.up * 0.3f, Mathf.Max(3, Mathf.RoundToInt(8f * MobilePerf.FxScale)), TallyWalk, 1.4f, 0.14f);
                    Combat.Circle(c, 2.4f, Team.Enemy, u => ErHit(u, 1.2f, u.Pos - c, 3f));
                    GroundField.Spawn(c, 1.8f, dmg * 0.2f, 4f, Element.Fire, Team.Enemy, this);
                }, this);
            }
            tg = last;
            Snd("roar", 0.6f, 0.08f);
            while (last && !dead && !Stunned) yield return null;
            ErEnd();
        }

        // The rares whose own moves are not in this build walk in like any foe; their fights run
        // from ErTick and ElyRareDamage.
        void RiverChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
            => desired = Approach(to, dist, attackRange, dt, ref spdMul);
        void MyriadChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
            => desired = Approach(to, dist, attackRange, dt, ref spdMul);
        void StillChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
            => desired = Approach(to, dist, attackRange, dt, ref spdMul);

        /// <summary>Penumbra's disc does the fighting (PenumbraLocal): it holds still while it hides
        /// a hero or has one inside half its disc, else drifts after the hero at half pace.</summary>
        void PenumbraChase(Player p, float dist, ref Vector3 desired, ref float spdMul)
        {
            if (erHiding || dist <= ErDiscR * 0.5f) { desired = Vector3.zero; return; }
            Vector3 to = p.Pos - Pos; to.y = 0f;
            desired = to.sqrMagnitude > 0.0001f ? to.normalized : Vector3.zero;
            spdMul *= 0.5f;
        }
    }
}
