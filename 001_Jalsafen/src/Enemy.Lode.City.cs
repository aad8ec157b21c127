/*
 * Implements attacks and reactions for several enemy kinds. Attack coroutines set busy, lay a
 * telegraph whose callback deals the damage and sets a local flag, and wait on that flag. They
 * stop waiting if the telegraph disappears, the enemy stops being live or the enemy is stunned,
 * and then hand off to LodeFinish. A forge routine lets nearby Crucibler partners pool their
 * lodeBank at an anvil to spawn an Ironclad. CityStance packs per-kind state into bits and
 * CityApplyStance unpacks them, so both must keep the same bit layout.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        /// <summary>
        /// Three swings fanned around the facing at i*80-80 degrees, so -80, 0 and +80 for i = 0,
        /// 1, 2. Each rect is centred 1.5 units out from the starting position along its swing. The
        /// first warning lasts 1s and later ones 0.3s.
        /// </summary>
        private System.Collections.IEnumerator LodePendulum()
        {
            busy = true; Vector3 o = Pos;
            Vector3 facing = Player.I ? Flat(Player.I.Pos - Pos) : transform.forward;
            BeginAttack(facing);
            for (int i = 0; i < 3 && LodeLive && !Stunned; i++)
            {
                Vector3 d = Quaternion.Euler(0, i * 80 - 80, 0) * facing;
                Vector3 c = o + d * 1.5f;
                bool done = false;
                // done is set before the LodeLive check so the wait loop ends even when the
                // callback skips its damage. Partners within 5 units of the centre (25 is 5
                // squared) take the smaller 0.42 hit.
                tg = Telegraph.Rect(c, d, 4, 2.2f, i == 0 ? 1f : 0.3f, TgColor,
                    () => { done = true; if (!LodeLive) return; LodeWorldState.Stamp(c, 3, LodeStamp.Starburst, 25); Combat.Rect(c, d, 4, 2.2f, Team.Enemy, u => LodeHit(u, 1.4f, d, 14, 0, 0));
                        for (int j = Active.Count - 1; j >= 0; j--) { Enemy e = Active[j]; if (!LodePartner(e) || (e.Pos - c).sqrMagnitude >= 25f) continue; LodeHit(e, 0.42f, d, 14, 0, 0); } }, this,
                    lodeHit: LodeAttackHit(1.4f, 14, 0, 0, 0, false, d));
                while (!done && tg && LodeLive && !Stunned) yield return null;
                // A swing that never fired, because its telegraph vanished or the enemy was
                // stunned, skips all remaining swings.
                if (!done) break;
            }
            // Completed and cut-short pendulums both count. Every second one resets the counter
            // and opens a 2s window that CityStance reports as bit 2.
            lodeMode = 0; lodeSwings++; if (lodeSwings >= 2) { lodeSwings = 0; lodeExpose = Time.time + 2f; }
            LodeFinish(2);
        }

        /// <summary>
        /// Three 3.5-radius pulses, each re-centred on wherever the enemy stands when it is laid,
        /// with 0.5s warning apiece.
        /// </summary>
        private System.Collections.IEnumerator LodeGyro()
        {
            busy = true; BeginAttack(transform.forward);
            for (int i = 0; i < 3 && LodeLive && !Stunned; i++)
            { bool done = false; Vector3 c = Pos; tg = Telegraph.Circle(c, 3.5f, 0.5f, TgColor, () => { done = true; if (LodeLive) LodeArea(c, 3.5f, .7f, 4, 0, 0); }, this, lodeHit: LodeAttackHit(.7f, 4, 0, 0));
                while (!done && tg && LodeLive && !Stunned) yield return null;
                if (!done) break; }
            LodeFinish(2);
        }

        /// <summary>
        /// A hidden Underhang takes only 30% of the hit and is revealed, stepping 1.5 units forward
        /// through LodeSafe. An idle Gimbal hit with knock of 4 or more cancels the knockback and
        /// rolls sideways instead. Cross(up, dir) gives the horizontal perpendicular, and netId
        /// parity fixes which side each enemy rolls to.
        /// </summary>
        private void CityDamage(ref Hit h)
        {
            if (kind == EnemyKind.Underhang && lodeHidden) { h.amount *= .3f; lodeHidden = false; transform.position = LodeSafe(Pos + transform.forward * 1.5f); }
            if (kind == EnemyKind.Gimbal && h.knock >= 4 && !busy) { Unit who = h.source; Vector3 d = Vector3.Cross(Vector3.up, Flat(h.dir)) * ((netId & 1) == 0 ? 1 : -1); h.knock = 0; StartCoroutine(LodeGimbalRoll(d, who)); }
        }

        /// <summary>
        /// Roll length is the open distance along d up to 10. Partners in the lane take 12% of
        /// their max hp as an unblockable stun, credited to whoever caused the roll.
        /// </summary>
        private System.Collections.IEnumerator LodeGimbalRoll(Vector3 d, Unit instigator)
        {
            Vector3 o = Pos; float len = Nav.OpenLength(o, d, 10, Nav.SizeOf(radius)); busy = true; BeginAttack(d); bool fired = false;
            tg = Telegraph.Rect(o, d, len, 2.2f, .35f, TgColor, () => { if (!LodeLive || Stunned) return; fired = true; Combat.Rect(o, d, len, 2.2f, Team.Enemy, u => LodeHit(u, 1f, d, 8, 0, 0));
                // Lane test: the projection onto d must lie strictly between 0 and len, and the
                // sideways offset must be under 1.1 plus the partner's radius, which is half the
                // 2.2 width.
                for (int i = Active.Count - 1; i >= 0; i--) { Enemy e = Active[i]; if (!LodePartner(e)) continue; Vector3 f = e.Pos - o; if (Vector3.Dot(f, d) <= 0 || Vector3.Dot(f, d) >= len || Mathf.Abs(Vector3.Dot(f, Vector3.Cross(Vector3.up, d))) >= 1.1f + e.radius) continue; e.Damage(new Hit { source = instigator, amount = e.maxHp * .12f, stun = 1, dir = d, unblockable = true }); }
                // LodeFinish is called only when the roll never fired. Once it fires, this
                // coroutine leaves the ending to the LodeTravel started here.
                StartCoroutine(LodeTravel(o, o + d * len, 1)); }, this, lodeHit: LodeAttackHit(1, 8, 0, 0, 0, false, d));
            while (!fired && tg && LodeLive && !Stunned) yield return null; if (!fired) LodeFinish(2);
        }
        private void CityFlair(float dt)
        {
            if (!LodeLive) return;
            // An acolyte whose chosen target died forgets it and pushes lodeUntil 2s ahead.
            if (lodeChosenTarget && lodeChosenTarget.dead && kind == EnemyKind.PlumbAcolyte) { lodeChosenTarget = null; lodeUntil = Time.time + 2; }
            if (kind == EnemyKind.Underhang && lodeHidden && !busy)
            {
                // The target lip point advances every 2s (time * 0.5) through 12 entries. netId &
                // 7 offsets the index so hidden Underhangs spread out, and dt is capped at 0.05
                // per step.
                int i = Mathf.FloorToInt(Time.time * .5f + (netId & 7)) % 12; Vector3 to = lodeLip[i];
                transform.position = World.Move(Pos, Flat(to - Pos) * speed * .3f * Mathf.Min(dt, .05f), radius, out _);
            }
            if (kind == EnemyKind.Crucibler)
            {
                // A forge member whose leader is gone or dead is released here, since the leader's
                // loop will no longer free it.
                if (lodeMode == 3 && (!lodeForgeBy || lodeForgeBy.dead)) { lodeMode = 0; lodeForgeBy = null; LodeFinish(2); }
                if (!busy && !Stunned)
                {
                    Vector3 anvil = LodeWorks.NearestAnvil(Pos);
                    if ((anvil - Pos).sqrMagnitude <= 36 && LodeForgeBank(anvil) >= Mathf.RoundToInt(LiveConfig.F("lode.forgeMotes", 6, 3, 12))) StartCoroutine(LodeForge(anvil));
                }
            }
        }

        /// <summary>
        /// Sums lodeBank over idle, unstunned, uncrewed Crucibler units that are this enemy or a
        /// partner and stand within 6 units of the anvil.
        /// </summary>
        private int LodeForgeBank(Vector3 anvil)
        {
            int n = 0; for (int i = 0; i < Active.Count; i++) { Enemy c = Active[i]; if (!c || c.dead || c.kind != EnemyKind.Crucibler || c != this && !LodePartner(c) || c.Stunned || c.busy || c.lodeForgeBy || (c.Pos - anvil).sqrMagnitude > 36) continue; n += c.lodeBank; }
            return n;
        }

        private System.Collections.IEnumerator LodeForge(Vector3 anvil, float remaining = 0)
        {
            if (lodeCrew == null) lodeCrew = new Enemy[8]; int count = 0;
            for (int i = 0; i < Active.Count && count < lodeCrew.Length; i++)
            {
                Enemy c = Active[i];
                // Unlike LodeForgeBank, members already recruited by this same leader are accepted
                // again. At most 8 fit in lodeCrew.
                if (!c || c.dead || c.kind != EnemyKind.Crucibler || c != this && !LodePartner(c) || c.Stunned || c.busy || c.lodeForgeBy && c.lodeForgeBy != this || (c.Pos - anvil).sqrMagnitude > 36) continue;
                lodeCrew[count++] = c; c.lodeForgeBy = this; c.lodeMode = 3; c.busy = true; c.BeginAttack(anvil - c.Pos);
            }
            // A positive remaining caps the duration at 6s; otherwise the lode.forge setting is
            // used. With no recruits the loop never runs.
            float elapsed = 0, total = remaining > 0 ? Mathf.Min(6, remaining) : LiveConfig.F("lode.forge", 6, 2, 15); lodeForgeEnds = Time.time + total; lodeForgeAnvil = anvil; bool valid = count > 0;
            var mark = Telegraph.Circle(anvil, 3, total, TgColor);
            while (elapsed < total && LodeLive && valid)
            {
                // The forge fails as soon as any crew member dies, is stunned, stops being a
                // partner, is taken by another leader or drifts past 6 units.
                for (int i = 0; i < count; i++) { Enemy c = lodeCrew[i]; if (c && !c.dead && (c == this || LodePartner(c)) && !c.Stunned && c.lodeForgeBy == this && (c.Pos - anvil).sqrMagnitude <= 36) continue; valid = false; break; }
                elapsed += Time.deltaTime; yield return null;
            }
            if (mark) Destroy(mark.gameObject);
            // Example: need 6 with crew banks 4 and 3 gives s = 7, so an Ironclad spawns with
            // surplus 1 and both banks reset to 0. If the spawn fails, the banks are kept.
            if (elapsed >= total && LodeLive && valid) { int s = 0, need = Mathf.RoundToInt(LiveConfig.F("lode.forgeMotes", 6, 3, 12)); for (int i = 0; i < count; i++) s += lodeCrew[i].lodeBank; if (s >= need && LodeSpawn(EnemyKind.Ironclad, anvil, 0, Mathf.Max(0, s - need))) for (int i = 0; i < count; i++) lodeCrew[i].lodeBank = 0; }
            // Only crew still pointing at this leader are released. Every slot is cleared
            // regardless, so no references stay in lodeCrew.
            for (int i = 0; i < count; i++) { Enemy c = lodeCrew[i]; if (c && c.LodeOwner && c.lodeForgeBy == this) { c.lodeForgeBy = null; c.lodeMode = 0; c.LodeFinish(2); } lodeCrew[i] = null; }
            if (LodeOwner) lodeForgeEnds = 0;
        }


        private bool CityDieEarly() { return LodeGone(); }

        private void CityDie(bool credit) { if (kind == EnemyKind.Crucibler && LodeOwner) LodeProp.Make(this, 6, Pos, Vector3.forward, 2.5f, 4, false); }

        /// <summary>
        /// Puppet copies read the networked flag instead of their own stun state.
        /// </summary>
        public bool LodeCrucibleOpen => kind == EnemyKind.Crucibler && (puppet ? lodeWireCrucibleOpen : !Stunned);

        /// <summary>
        /// Counterpoise: bit 1 is mode 1, bit 2 is exposed. Underhang: bit 1 is hidden. Crucibler:
        /// bit 1 is open, bit 2 is forging or crewed.
        /// </summary>
        private int CityStance() { return kind == EnemyKind.Counterpoise ? (lodeMode == 1 ? 1 : 0) | (Time.time < lodeExpose ? 2 : 0) : kind == EnemyKind.Underhang ? lodeHidden ? 1 : 0 : kind == EnemyKind.Crucibler ? (LodeCrucibleOpen ? 1 : 0) | (lodeMode == 3 || lodeForgeBy ? 2 : 0) : 0; }

        /// <summary>
        /// Crucibler bit 2 restores only lodeMode 3; lodeForgeBy is not rebuilt from the bits.
        /// </summary>
        private void CityApplyStance(int bits) { if (kind == EnemyKind.Counterpoise) { lodeMode = (bits & 1) != 0 ? 1 : 0; LodeWireLease(ref lodeExpose, (bits & 2) != 0); } if (kind == EnemyKind.Underhang) lodeHidden = (bits & 1) != 0; if (kind == EnemyKind.Crucibler) { lodeWireCrucibleOpen = (bits & 1) != 0; lodeMode = (bits & 2) != 0 ? 3 : 0; } }

        private void CityEco(float dt)
        {
            if (kind != EnemyKind.Underhang || !lodeHidden) return;
            Enemy prey = LodeHeavy(3, (EnemyKind)(-1), false);
            // A hidden Underhang eats the light prey that LodeHeavy(3, ...) returns, but only if
            // its LodeRule weight is 1 or less.
            if (prey && LodeRule.Weight(prey) <= 1) LodeEat(prey, .1f, 1);
        }
    }
}
