// Endgame Legendaries
//
// Twelve powers that reward a player who has been doing everything else:
//   • Soul Hunt         — on kill a rune chains to the nearest foe (a killing follow-up chains again)
//   • Godfall           — on kill, divine pillars smite the three nearest enemies (1s cooldown)
//   • The Hourglass     — on kill, stuns and time-locks every non-boss foe nearby (2.5s cooldown)
//   • Wyrmfire          — every 6th hit breathes a cone of scorching dragonfire
//   • Forgeheart        — every 5th hit slams a forged megaton; fire + knockback
//   • Falling Stars     — every 6th hit a marked star drops, huge crit burst
//   • Maelstrom Heart   — on kill a whirlpool spawns, pulls, then bursts
//   • The Waking Mountain— every hit cracks the earth; kills raise a ring of stone
//   • Encore            — on kill cards fire 8 ways; every 10th kill triggers a grand finale
//   • Supernova         — every 7th kill releases a radiant burst in expanding waves
//   • Thornheart        — every 4th hit roots and bleeds; kills burst into thorn vines
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Turns a player's hits and kills into area effects that play out over several frames. OnHit
    /// and OnKill each first check which powers the player holds, then run effects at once or start
    /// coroutines on the player, then pass the same hit or kill on to the other mythic classes. Hit
    /// and kill counters and cooldown timestamps are private static fields, so every player shares
    /// them. Every damaging effect finds its targets through Foes, which walks a pooled snapshot of
    /// units and returns it in a finally block.
    /// </summary>
    public static class EndgameMythics
    {
        /// <summary>
        /// Counts hits only for Falling Stars; it advances only while that power is held, because
        /// &amp;&amp; stops before the increment otherwise.
        /// </summary>
        static int hitCount;
        /// <summary>
        /// Time.time after which the next crack may play. This and the other cooldowns start at 0,
        /// so the first trigger needs Time.time above 0.
        /// </summary>
        static float crackCd;
        static int thornHits;
        static int forgeHits;
        static int wyrmHits;
        /// <summary>
        /// The only counter this class resets; the hit and kill counters here grow without bound
        /// and rely on modulo.
        /// </summary>
        static int novaCharge;
        static int encoreKills;
        /// <summary>
        /// Cooldown deadlines compared against Time.time: Hourglass 2.5s, Godfall 1s, Maelstrom
        /// 0.8s.
        /// </summary>
        static float hourCd;
        static float godCd;
        static float maelCd;

        // ----------------------------------------------------------------- dispatch
        public static void OnHit(Player p, Unit u, float dmg, bool crit)
        {
            // Unity's bool operator on the objects is false for null or destroyed instances, so
            // the dispatch stops before any counter moves.
            if (!p || !u) return;
            // Each power keeps its own counter. With Wyrmfire held, hits 6, 12, 18… breathe fire,
            // whatever the other powers do.
            if (p.Has(Power.Wyrmfire) && (++wyrmHits % 6) == 0) p.StartCoroutine(DragonBreath(p, p.WeaponDamage * 1.8f));
            if (p.Has(Power.Forgeheart) && (++forgeHits % 5) == 0) p.StartCoroutine(Hammerfall(p, u.Pos, p.WeaponDamage * 2.2f));
            // The counter advances before the dead check, so if the 4th hit lands on a dead unit,
            // it uses up that trigger without rooting anything.
            if (p.Has(Power.Thornheart) && (++thornHits % 4) == 0 && !u.dead)
            {
                Vector3 ut = u.Pos; ut.y = 0f;
                for (int i = 0; i < 6; i++)
                {
                    float a = i / 6f * Mathf.PI * 2f;
                    Fx.Glow(ut + new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a)) * 0.9f, Thorn, 2, 0.05f, 2.2f, 0.12f, 0.35f);
                }
                // Max keeps a longer root already on the unit; the bleed timer below is set to 3s
                // outright, while its rate only goes up.
                u.rootT = Mathf.Max(u.rootT, 0.7f);
                u.bleedT = 3f; u.bleedDps = Mathf.Max(u.bleedDps, p.WeaponDamage * 0.25f);
                Sfx.Play("trap", 0.25f);
            }
            // The effect gets the unit itself, not its position, so FallingStar reads where the
            // unit stands at that moment.
            if (p.Has(Power.FallingStars) && (++hitCount % 6) == 0) p.StartCoroutine(FallingStar(p, u, p.WeaponDamage * 2.5f));
            // The dmg and crit arguments are not used above; they are only passed on to these
            // handlers.
            MirrorMythics.OnHit(p, u, dmg, crit);
            AmberMythics.OnHit(p, u, dmg, crit);
            LodeMythics.OnHit(p, u, dmg, crit);
            ElyMythics.AfterHit(p, u, dmg, crit);
            // Runs on every hit, throttled to at most one crack per 0.15s; the deadline is pushed
            // forward before the visuals.
            if (p.Has(Power.WakingMountain) && Time.time > crackCd)
            {
                crackCd = Time.time + 0.15f;
                Vector3 ut = u.Pos; ut.y = 0.05f;
                for (int i = 0; i < 4; i++)
                    Fx.Glow(ut + new Vector3(Random.Range(-0.7f, 0.7f), 0f, Random.Range(-0.7f, 0.7f)), Amber, 1, 0.05f, 0.2f, 0.09f, 0.35f);
                GrassField.Impulse(ut, 1.4f, 0.5f);
            }
        }

        /// <summary>
        /// Kill dispatch. Other mythic classes run first, then the powers here, each in its own
        /// order. Cooldown-gated powers set their deadline before they start work.
        /// </summary>
        public static void OnKill(Player p, Unit u)
        {
            if (!p || !u) return;
            MirrorMythics.OnKill(p, u);
            AmberMythics.OnKill(p, u);
            LodeMythics.OnKill(p, u);
            ElyMythics.HeroKill(p, u);
            // The chain starts at 60% of the corpse's height at depth 0, so up to seven runes can
            // follow (depths 0 to 6).
            if (p.Has(Power.ReapersLantern)) p.StartCoroutine(SoulHunt(p, u.Pos + Vector3.up * u.height * 0.6f, p.WeaponDamage * 1.5f, 0));
            if (p.Has(Power.WakingMountain)) p.StartCoroutine(StoneRing(p, u.Pos, p.WeaponDamage * 1.2f));
            // Maelstrom is the only on-kill power gated by a cooldown short enough to overlap:
            // kills 0.8s apart start whirlpools that each run for 1.4s.
            if (p.Has(Power.MaelstromHeart) && Time.time > maelCd)
            {
                maelCd = Time.time + 0.8f;
                p.StartCoroutine(Maelstrom(p, u.Pos, p.WeaponDamage * 1.8f));
            }
            if (p.Has(Power.Thornheart)) BrambleBloom(p, u.Pos, p.WeaponDamage * 1.1f);
            // Hourglass fires at most once per 2.5s, on the first kill after the cooldown ends.
            if (p.Has(Power.Hourglass) && Time.time > hourCd)
            {
                hourCd = Time.time + 2.5f;
                Vector3 at = u.Pos; at.y = 0f;
                Color t = new Color(1f, 0.88f, 0.5f);
                ImpactFlash.Spawn(at + Vector3.up, t, 2.2f, 0.14f, true);
                Fx.Ring(at, t, 0.5f, 28, 9f, true);
                for (int i = 0; i < 12; i++)
                {
                    float a = i / 12f * Mathf.PI * 2f;
                    Fx.Glow(at + new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a)) * 4.5f, new Color(0.55f, 0.95f, 1f), 1, 0.05f, 0.2f, 0.12f, 1.4f);
                }
                // Bosses are skipped entirely. Others get at least 1.5s of stun, and Enemy
                // subclasses are also time-locked for 1.5s.
                foreach (Unit foe in Foes(at, 4.5f))
                    if (!foe.isBoss)
                    {
                        foe.stunT = Mathf.Max(foe.stunT, 1.5f);
                        if (foe is Enemy e) e.TimeLock(1.5f);
                    }
                Sfx.Play("magic", 0.6f);
            }
            // Godfall's 1s cooldown sets the deadline on the same line, before the pillars
            // coroutine is started.
            if (p.Has(Power.Godfall) && Time.time > godCd) { godCd = Time.time + 1f; p.StartCoroutine(DivinePillars(p, u.Pos, p.WeaponDamage * 2f)); }
            if (p.Has(Power.Encore))
            {
                p.StartCoroutine(CardFan(p, u.Pos, p.WeaponDamage * 0.6f));
                // Every kill throws a card fan. The finale comes on top of it on kills 10, 20, 30…
                // counted only while Encore is held.
                if ((++encoreKills % 10) == 0) p.StartCoroutine(GrandFinale(p, u.Pos, p.WeaponDamage * 3f));
            }
            // Charge rises only while Supernova is held. The 6th kill reaches 6 and shows the
            // ready cue in the branch below. The 7th reaches 7, resets to 0 and fires at 3.5×
            // weapon damage.
            if (p.Has(Power.Supernova) && ++novaCharge >= 7)
            {
                novaCharge = 0;
                p.StartCoroutine(Supernova(p, u.Pos, p.WeaponDamage * 3.5f));
            }
            else if (p.Has(Power.Supernova) && novaCharge == 6)
            {
                // Reached only when the charge has just become 6, so the cue appears once per
                // cycle.
                Hud.Float(p.Pos + Vector3.up * 2.6f, "SUPERNOVA READY", Art.Hex("ffe08a"), 0.9f);
                Fx.Magic(p.Pos + Vector3.up, Art.Hex("ffe08a"), 12, 0.6f, 1.5f, 0.1f);
            }
        }

        // Every 6th hit: a flame cone along the aim. Each foe in the cone burns.
        static IEnumerator DragonBreath(Player p, float dmg)
        {
            // Origin and aim are flattened to the ground. An aim shorter than 0.1 falls back to
            // the transform's forward vector.
            Vector3 o = p.Pos; o.y = 0f;
            Vector3 d = p.aimDir; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) d = p.transform.forward;
            d.Normalize();
            Color flame = new Color(1f, 0.50f, 0.12f), core = new Color(1f, 0.90f, 0.50f);
            // Holds every foe already burned by this breath, so the reach can grow across frames
            // and still hit each foe at most once.
            HashSet<Unit> hit = new HashSet<Unit>();
            Sfx.Play("fire", 0.8f); Sfx.Play("roar", 0.35f);
            float reach = 7f;
            // the breath unfurls along the aim
            for (float t = 0; t < 0.35f; t += Time.deltaTime)
            {
                // Reach grows linearly from 2 to 9 over 0.35s. At t = 0.175, for example, r = 2 +
                // 0.5 × 7 = 5.5.
                float r = 2f + t / 0.35f * reach;
                for (int i = 0; i < 6; i++)
                {
                    Vector3 off = Quaternion.Euler(0f, Random.Range(-25f, 25f), 0f) * d;
                    Fx.Glow(o + Vector3.up * 1f + off * Random.Range(1f, r), Random.value < 0.3f ? core : flame, 1, 0.1f, 0.6f, 0.2f, 0.35f);
                }
                foreach (Unit foe in Foes(o, r))
                {
                    // The cone's half-angle is 28°, a little wider than the ±25° particle spread.
                    // Foes is measured on the flat plane, but this angle test uses the foe's full
                    // position against the flat origin.
                    if (Vector3.Angle(d, foe.Pos - o) >= 28f) continue;
                    if (!hit.Add(foe)) continue;
                    foe.Damage(new Hit { amount = dmg, source = p, element = Element.Fire, knock = 4f, dir = d, sfx = "" });
                    // Burn time is set to 4s outright; the burn rate keeps whichever is higher,
                    // the old rate or 15% of the breath damage.
                    foe.burnT = 4f; foe.burnDps = Mathf.Max(foe.burnDps, dmg * 0.15f);
                }
                yield return null;
            }
            PixelCamera.Shake(0.12f);
        }

        // Every 5th hit: a white-hot megatonne slams down on the struck ground — knockback + fire.
        static IEnumerator Hammerfall(Player p, Vector3 at, float dmg)
        {
            at.y = 0f;
            Color ember = new Color(1f, 0.55f, 0.15f);
            // the hammer descends
            Vector3 top = at + Vector3.up * 9f;
            // The hammer falls from 9 units up to 0.8 above the ground in 0.18s before any damage
            // is dealt, at the point captured when the hit landed.
            for (float t = 0; t < 0.18f; t += Time.deltaTime)
            {
                Vector3 pos = Vector3.Lerp(top, at + Vector3.up * 0.8f, t / 0.18f);
                for (int i = -2; i <= 2; i++)
                    Fx.Glow(pos + new Vector3(i * 0.3f, 0f, 0f), i == 0 ? Color.white : ember, 1, 0.05f, 0f, 0.2f, 0.18f);
                yield return null;
            }
            ImpactFlash.Spawn(at + Vector3.up, ember, 2.6f, 0.14f, true);
            Fx.FireSpray(at, Vector3.up, 18, 9f, 0.3f, 0.25f);
            Fx.Ring(at, ember, 0.5f, 22, 8f, true);
            // Everything within 2.8 of the impact is struck, not just the unit that was hit, and
            // every strike is flagged as a crit.
            foreach (Unit foe in Foes(at, 2.8f))
            {
                foe.Damage(new Hit { amount = dmg, source = p, element = Element.Fire, crit = true, knock = 6f, stun = 0.35f,
                                     dir = foe.Pos - at + Vector3.up, sfx = "" });
                foe.burnT = 3f; foe.burnDps = Mathf.Max(foe.burnDps, dmg * 0.12f);
            }
            Sfx.Play("heavy", 0.7f);
            PixelCamera.Shake(0.2f);
        }

        static IEnumerator FallingStar(Player p, Unit u, float dmg)
        {
            // The impact point is fixed here. A target that moves during the 0.35s fall can leave
            // the 2.6 blast radius.
            Vector3 at = u.Pos; at.y = 0f;
            // The telegraph callback does nothing; damage comes from this coroutine after the fall
            // loop ends.
            Telegraph.Circle(at, 2.6f, 0.35f, Star, () => { }, null).cancelOnStun = false;
            // The star comes in on a slant from an offset above and behind the mark, then lerps to
            // half a unit above it.
            Vector3 top = at + new Vector3(-6f, 22f, -3f);
            for (float t = 0; t < 0.35f; t += Time.deltaTime)
            {
                Fx.Glow(Vector3.Lerp(top, at + Vector3.up * 0.5f, t / 0.35f), t < 0.2f ? Color.white : Star, 3, 0.15f, 0.1f, 0.2f, 0.4f);
                yield return null;
            }
            ImpactFlash.Spawn(at + Vector3.up, Star, 3.2f, 0.18f, true);
            Fx.Ring(at, Star, 0.5f, 26, 9f, true, 0.14f);
            Fx.Ring(at, Color.white, 0.3f, 16, 5f, true, 0.1f);
            Fx.Magic(at + Vector3.up * 0.5f, Star, 18, 2.5f, 3f, 0.1f);
            foreach (Unit foe in Foes(at, 2.6f))
                foe.Damage(new Hit { amount = dmg, source = p, element = Element.Fire, crit = true, knock = 5f, stun = 0.3f, dir = foe.Pos - at, sfx = "" });
            Sfx.Play("boom", 0.7f); Sfx.Play("crit", 0.5f, 0f);
            PixelCamera.Shake(0.28f);
            GrassField.Impulse(at, 3.5f, 1.4f);
        }

        // --- Soul Hunt: each kill sends a rune that tracks the nearest target ----
        static IEnumerator SoulHunt(Player p, Vector3 from, float dmg, int depth)
        {
            // Depth cap: hops 0 through 6 run, and the eighth call exits at once. Damage falls 10%
            // per hop, so hop 3 deals 1.5 × 0.9³ ≈ 1.09× weapon damage.
            if (depth > 6) yield break;
            // Seeding best with 11 keeps only foes whose centre is strictly under 11 away, in 3D.
            // Foes also counts a unit's radius, so it can return units this test then drops.
            Unit target = null; float best = 11f;
            foreach (Unit u in Foes(from, 11f))
            {
                float d = (u.Pos - from).magnitude;
                if (d < best) { best = d; target = u; }
            }
            ImpactFlash.Spawn(from, Soul, 1.2f, 0.1f, false);
            Fx.Magic(from, Soul, 10, 0.4f, 1.6f, 0.1f);
            if (!target) { Fx.Glow(from, SoulHot, 6, 0.5f, 2f, 0.12f, 0.6f); yield break; }
            const float dur = 0.22f;
            Vector3 a = from;
            // Flight time stretches with distance: a target 8 away takes 0.22 + 0.2 = 0.42s. The
            // rune arcs up to 2.2 units at its midpoint.
            for (float t = 0; t < dur + best * 0.025f; t += Time.deltaTime)
            {
                // The target's position is read again every frame, so the rune homes in. If the
                // target is destroyed mid-flight, the rune vanishes without a hit.
                if (!target) yield break;
                float k = t / (dur + best * 0.025f);
                Vector3 p2 = target.Pos + Vector3.up * target.height * 0.6f;
                Vector3 pos = Vector3.Lerp(a, p2, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 2.2f;
                Fx.Glow(pos, k < 0.5f ? Soul : SoulHot, 2, 0.06f, 0.1f, 0.13f, 0.35f);
                yield return null;
            }
            // A target that died from something else during the flight is not struck, and no chain
            // starts from it.
            if (!target || target.dead) yield break;
            Vector3 at = target.Pos + Vector3.up * target.height * 0.6f;
            ImpactFlash.Spawn(at, Soul, 1.8f, 0.12f, true);
            Fx.Ring(target.Pos, Soul, 0.3f, 14, 5f, true, 0.1f);
            Sfx.Play("magic", 0.45f);
            bool wasAlive = !target.dead;
            target.Damage(new Hit { amount = dmg, source = p, element = Element.Arcane, dir = at - a, knock = 2f, sfx = "" });
            // The chain carries on only when this rune's own hit made the kill. Each hop is a
            // separate coroutine started from the impact point.
            if (wasAlive && target.dead)
                p.StartCoroutine(SoulHunt(p, at, dmg * 0.9f, depth + 1));
        }

        // --- Godfall: on kill, gold pillars strike the three nearest foes one after another ------
        static IEnumerator DivinePillars(Player p, Vector3 from, float dmg)
        {
            // Copying into a list finishes the Foes enumeration at once, which releases its
            // snapshot before sorting.
            var near = new List<Unit>(Foes(from, 9f));
            // Sorted nearest first by squared distance from the kill; the three closest are taken.
            near.Sort((a, b) => (a.Pos - from).sqrMagnitude.CompareTo((b.Pos - from).sqrMagnitude));
            Color gold = new Color(1f, 0.9f, 0.55f);
            for (int i = 0; i < Mathf.Min(3, near.Count); i++)
            {
                Unit u = near[i];
                // A chosen foe that died during the 0.1s waits, for example from the previous
                // pillar's 2-unit splash, is skipped without a replacement, so fewer than three
                // pillars can fall.
                if (!u || u.dead) continue;
                Vector3 at = u.Pos; at.y = 0f;
                for (int k = 0; k < 14; k++)
                    Fx.Glow(at + Vector3.up * (k * 0.9f), k % 2 == 0 ? Color.white : gold, 2, 0.25f, -1f, 0.18f, 0.35f);
                ImpactFlash.Spawn(at + Vector3.up * 1.5f, gold, 2.6f, 0.14f, true);
                Fx.Ring(at, gold, 0.4f, 20, 7f, true);
                // Each pillar strikes every foe within 2 of the chosen one, so a foe next to two
                // chosen targets can be struck twice.
                foreach (Unit foe in Foes(at, 2f))
                    foe.Damage(new Hit { amount = dmg, source = p, element = Element.Arcane, crit = true, knock = 3f, stun = 0.3f, dir = Vector3.up, sfx = "" });
                Sfx.Play("magic", 0.6f);
                // The pillars land one after another, 0.1s apart.
                yield return new WaitForSeconds(0.1f);
            }
        }

        // --- Encore: on kill, eight cards fan out from the corpse -----------------
        static IEnumerator CardFan(Player p, Vector3 at, float dmg)
        {
            at.y = 1f;
            const int n = 8;
            Vector3[] pos = new Vector3[n], dir = new Vector3[n];
            // The random base angle varies the fan; the 8 cards are spaced 45° apart around it.
            float baseA = Random.value * 360f;
            HashSet<Unit>[] hitBy = new HashSet<Unit>[n];
            // Each card has its own hit set, so one card strikes a foe at most once, but several
            // cards can strike the same foe.
            for (int i = 0; i < n; i++) { pos[i] = at; dir[i] = Quaternion.Euler(0f, baseA + i * 45f, 0f) * Vector3.forward; hitBy[i] = new HashSet<Unit>(); }
            Sfx.Play("dash", 0.4f);
            float travelled = 0f;
            // Cards fly at 22 units per second and stop after 7 units, about 0.32s. The distance
            // is counted after the yield, so the last frame can overshoot slightly.
            while (travelled < 7f)
            {
                for (int i = 0; i < n; i++)
                {
                    pos[i] += dir[i] * 22f * Time.deltaTime;
                    Fx.Glow(pos[i], i % 2 == 0 ? CardPink : CardGold, 1, 0.02f, 0f, 0.12f, 0.18f);
                    foreach (Unit foe in Foes(pos[i], 0.6f))
                        if (hitBy[i].Add(foe))
                            foe.Damage(new Hit { amount = dmg, source = p, element = Element.Arcane, knock = 2f, dir = dir[i], sfx = "" });
                }
                yield return null;
                travelled += 22f * Time.deltaTime;
            }
        }

        // --- Grand Finale: every 10th kill, three card bursts tear open around the corpse ---
        static IEnumerator GrandFinale(Player p, Vector3 at, float dmg)
        {
            at.y = 0f;
            Hud.Float(p.Pos + Vector3.up * 2.6f, "ENCORE!", CardGold, 1f);
            // Three bursts 0.14s apart, each up to 1.5 from the corpse on both axes. Each deals a
            // third of 3× weapon damage, so a foe caught by all three takes the full amount.
            for (int i = 0; i < 3; i++)
            {
                Vector3 c = at + new Vector3(Random.Range(-1.5f, 1.5f), 0f, Random.Range(-1.5f, 1.5f));
                ImpactFlash.Spawn(c + Vector3.up * 2f, i % 2 == 0 ? CardPink : CardGold, 2.6f, 0.14f, true);
                Fx.Glow(c + Vector3.up * 2.4f, i % 2 == 0 ? CardPink : CardGold, 24, 2.4f, 1.5f, 0.14f, 0.9f);
                Fx.Ring(c, CardGold, 0.5f, 22, 9f, true);
                foreach (Unit foe in Foes(c, 4.5f))
                    foe.Damage(new Hit { amount = dmg / 3f, source = p, element = Element.Fire, crit = true, knock = 6f, dir = foe.Pos - c, sfx = "" });
                Sfx.Play("boom", 0.6f);
                PixelCamera.Shake(0.18f);
                yield return new WaitForSeconds(0.14f);
            }
        }

        // --- Thornheart: vines burst out of the corpse — roots, bleed ---
        static readonly Color Thorn = new Color(0.55f, 1f, 0.4f), Bloom = new Color(1f, 0.42f, 0.85f);
        /// <summary>
        /// Runs instantly rather than as a coroutine. It deals damage, gives a root of at least 1s
        /// and sets the bleed timer to 3s for every foe within 3.
        /// </summary>
        static void BrambleBloom(Player p, Vector3 at, float dmg)
        {
            at.y = 0f;
            ImpactFlash.Spawn(at + Vector3.up, Bloom, 1.8f, 0.12f, false);
            for (int i = 0; i < 10; i++)
            {
                float sa = i / 10f * Mathf.PI * 2f;
                Fx.Glow(at + new Vector3(Mathf.Cos(sa), 0.3f, Mathf.Sin(sa)) * 1.8f, i % 2 == 0 ? Thorn : Bloom, 2, 0.1f, 2.6f, 0.14f, 0.45f);
            }
            Fx.Ring(at, Bloom, 0.4f, 18, 6f, true);
            foreach (Unit u in Foes(at, 3f))
            {
                u.Damage(new Hit { amount = dmg, source = p, element = Element.Poison, knock = 3f, dir = u.Pos - at, sfx = "" });
                u.rootT = Mathf.Max(u.rootT, 1f);
                u.bleedT = 3f; u.bleedDps = Mathf.Max(u.bleedDps, dmg * 0.15f);
            }
            Sfx.Play("trap", 0.4f);
        }

        // --- Supernova: an expanding star burst every 7th kill ---
        static IEnumerator Supernova(Player p, Vector3 at, float dmg)
        {
            at.y = 0f;
            ImpactFlash.Spawn(at + Vector3.up * 1.2f, Color.white, 4f, 0.2f, true);
            Sfx.Play("legendary", 0.7f);
            // The opening flash comes 0.12s before any damage.
            yield return new WaitForSeconds(0.12f);
            Color gold = new Color(1f, 0.85f, 0.45f), violet = new Color(0.75f, 0.6f, 1f);
            for (int w = 0; w < 3; w++)
            {
                Fx.Ring(at, w == 1 ? violet : gold, 0.6f + w * 0.4f, 34, 12f + w * 4f, true, 0.16f);
                Fx.Magic(at + Vector3.up * 0.6f, w == 1 ? violet : gold, 16, 1.2f + w, 3f, 0.1f);
                // Only the first of the three waves deals damage, hitting foes within 7. The later
                // waves are visual, 0.08s apart.
                if (w == 0)
                {
                    foreach (Unit foe in Foes(at, 7f))
                        foe.Damage(new Hit { amount = dmg, source = p, element = Element.Arcane, crit = true, knock = 10f, stun = 0.6f,
                                             dir = foe.Pos - at + Vector3.up, sfx = "" });
                    Sfx.Play("boom", 0.9f);
                    PixelCamera.Shake(0.4f);
                    GrassField.Impulse(at, 8f, 2.5f);
                }
                yield return new WaitForSeconds(0.08f);
            }
        }

        // --- Maelstrom Heart: a whirlpool spawns, pulls foes in, then bursts ---
        static readonly Color Sea = new Color(0.25f, 0.85f, 1f);
        static IEnumerator Maelstrom(Player p, Vector3 at, float dmg)
        {
            at.y = 0f;
            Sfx.Play("water", 0.7f);
            for (float t = 0; t < 1.4f; t += Time.deltaTime)
            {
                // The spin angle rises 9 radians per second. The three arms are 2.094 ≈ 2π/3
                // radians apart.
                float sp = t * 9f;
                for (int i = 0; i < 3; i++)
                {
                    float a = sp + i * 2.094f, r = 5.5f - t * 6f + i;
                    // Radius shrinks 6 per second and wraps into [0, 5.5), so particles spiral
                    // inward and restart at the rim. At t = 1 with i = 0, r = −0.5 wraps to 5.0.
                    float rr = Mathf.Repeat(r, 5.5f);
                    Fx.Glow(at + new Vector3(Mathf.Cos(a + rr * 0.6f), 0.1f, Mathf.Sin(a + rr * 0.6f)) * rr, i == 0 ? Color.white : Sea, 1, 0.05f, 0.1f, 0.12f, 0.3f);
                }
                // Every frame, non-boss foes within 5.5 get a horizontal velocity toward the
                // centre. That adds 104 per second, or 40 for rare units. A foe exactly at the
                // centre gets a zero direction and no pull.
                foreach (Unit u in Foes(at, 5.5f))
                    if (!u.isBoss)
                    {
                        Vector3 pull = at - u.Pos; pull.y = 0f;
                        u.knockVel += pull.normalized * (u.rare ? 10f : 26f) * Time.deltaTime * 4f;
                    }
                yield return null;
            }
            ImpactFlash.Spawn(at + Vector3.up, Sea, 2.6f, 0.16f, true);
            Fx.Splash(at, 30, 9f);
            Fx.Ring(at, Sea, 0.5f, 26, 10f, true, 0.14f);
            // The burst reaches only 3 units, so foes pulled in from farther out but not yet
            // within 3 take no damage.
            foreach (Unit u in Foes(at, 3f))
                u.Damage(new Hit { amount = dmg, source = p, element = Element.Water, knock = 9f, stun = 0.5f, dir = u.Pos - at + Vector3.up, sfx = "" });
            Sfx.Play("boom", 0.6f);
            PixelCamera.Shake(0.2f);
        }

        // Every kill raises a ring of stone around the corpse, knocking nearby foes up.
        static readonly Color Amber = new Color(1f, 0.69f, 0.29f);
        static IEnumerator StoneRing(Player p, Vector3 at, float dmg)
        {
            at.y = 0f;
            // After a short delay the ring rises. The dust sits on a 2.2 radius, but damage
            // reaches 3.2 plus each foe's radius.
            yield return new WaitForSeconds(0.08f);
            for (int i = 0; i < 10; i++)
            {
                float a = i / 10f * Mathf.PI * 2f;
                Vector3 pos = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.2f;
                Fx.Dust(pos, 3, 3f, new Color(0.75f, 0.62f, 0.45f, 0.9f));
                Fx.Glow(pos + Vector3.up * 0.4f, Amber, 2, 0.2f, 2.5f, 0.14f, 0.35f);
            }
            ImpactFlash.Spawn(at + Vector3.up * 0.5f, Amber, 2f, 0.14f, false);
            Fx.Ring(at, Amber, 0.4f, 20, 7f, false);
            foreach (Unit u in Foes(at, 3.2f))
                u.Damage(new Hit { amount = dmg, source = p, element = Element.Physical, knock = 6f, stun = 0.4f, dir = u.Pos - at + Vector3.up, sfx = "" });
            Sfx.Play("heavy", 0.5f);
            PixelCamera.Shake(0.15f);
        }

        // ----------------------------------------------------------- helpers
        static IEnumerable<Unit> Foes(Vector3 c, float r)
        {
            // Snapshot gives a list that has to go back through Combat.Release.
            var all = Combat.Snapshot();
            // C# runs the finally when the loop completes or when a foreach breaks and disposes
            // the iterator. If an enumeration is left neither finished nor disposed, the snapshot
            // is not released.
            try
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Unit u = all[i];
                    // Skips destroyed, dead and non-hostile units, using the player team as the
                    // viewpoint.
                    if (!u || u.dead || !Combat.Hostile(Team.Player, u)) continue;
                    Vector3 d = u.Pos - c; d.y = 0f;
                    // Distance is measured on the ground plane and includes the unit's radius.
                    // With r = 3 and a radius of 0.5, centres up to 3.5 away count.
                    if (d.magnitude <= r + u.radius) yield return u;
                }
            }
            finally { Combat.Release(all); }
        }

        static readonly Color Soul = new Color(0.4f, 1f, 0.95f), SoulHot = new Color(0.8f, 3f, 2.8f);
        static readonly Color Star = new Color(1f, 0.85f, 0.4f);
        static readonly Color CardPink = new Color(1f, 0.35f, 0.62f), CardGold = new Color(1f, 0.83f, 0.3f);
    }
}
