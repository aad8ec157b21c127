/*
 * Holds the shared combat model: element colors and names, the Unit base component with its
 * health, status timers and hit pipeline, and the elemental reaction rules. Damage is the single
 * entry point. It rejects ghosts, dead or invulnerable targets and overly deep recursion, then
 * Land applies map and mythic hooks, Reactions.Apply, armor, damage crediting, knockback, new
 * statuses and finally death. TickStatus counts those statuses down and feeds burn and bleed back
 * into Damage as periodic hits. Units stay in the static All list while enabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class Elements
    {
        public static Color Color(Element e)
        {
            switch (e)
            {
                case Element.Fire: return Art.Hex("ff7a2a");
                case Element.Frost: return Art.Hex("8fe0ff");
                case Element.Arcane: return Art.Hex("c07aff");
                case Element.Water: return Art.Hex("3aa8ff");
                case Element.Poison: return Art.Hex("8adf4a");
                default: return Art.Hex("ffffff");
            }
        }
        public static string Name(Element e)
        {
            switch (e)
            {
                case Element.Fire: return "Fire";
                case Element.Frost: return "Frost";
                case Element.Arcane: return "Arcane";
                case Element.Water: return "Water";
                case Element.Poison: return "Poison";
                default: return "Physical";
            }
        }
    }

    public class Unit : MonoBehaviour
    {
        /// <summary>
        /// True only while a burn or bleed tick is inside Damage. A finally block resets it, so
        /// code reached from that call can recognize periodic ticks even if an exception escapes.
        /// </summary>
        public static bool StatusTick;
        public string displayName = "?";
        public Team team;
        public int level = 1;
        public float maxHp = 100f, hp = 100f;
        public float armor;      // flat, with diminishing returns
        public bool dead;
        public bool isProp;
        public float radius = 0.5f, height = 1.7f;
        public float invuln;
        public float lastHurtTime = -99f;
        public bool elite, isBoss, rare;
        /// <summary>
        /// Status timers are in seconds and counted down by TickStatus; slowAmt is the fraction of
        /// speed removed while slowT is positive.
        /// </summary>
        public float slowT, slowAmt;
        public float rootT, stunT;
        public float burnT, burnDps, burnTick;
        public float bleedT, bleedDps, bleedTick;
        /// <summary>
        /// Credited source of the running DoTs. The latest burn or bleed hit overwrites it,
        /// whatever that hit's strength.
        /// </summary>
        public Unit dotSource;
        /// <summary>
        /// Activity source and baked flag of the strongest current burn and bleed, copied into each
        /// tick's Hit.
        /// </summary>
        private string burnActivitySource;
        private string bleedActivitySource;
        private bool burnLodeBaked;
        private bool bleedLodeBaked;
        public bool frozen;
        public float wetT;
        public float damageTakenMul = 1f;
        public Vector3 knockVel;
        public Transform visual;
        public Color flashColor = new Color(2.5f, 2.5f, 2.5f);
        public Color glowColor = Color.black;

        private float flashT;
        private bool flashing;
        private Renderer[] rends;
        private MaterialPropertyBlock mpb;
        private Transform tf;
        /// <summary>
        /// The object cast skips Unity's overloaded null check, so the Transform is fetched once
        /// and then compared as a plain reference.
        /// </summary>
        public Vector3 Pos { get { if ((object)tf == null) tf = transform; return tf.position; } }   // cached: hot in AI loops

        /// <summary>
        /// OnEnable and OnDisable keep this list in step; subclasses that override them must call
        /// base to stay registered.
        /// </summary>
        public static readonly List<Unit> All = new List<Unit>();
        protected virtual void OnEnable() => All.Add(this);
        protected virtual void OnDisable() => All.Remove(this);

        public float HpFrac => maxHp > 0f ? hp / maxHp : 0f;

        /// <summary>
        /// Must run before emission shows: until then rends is null and ApplyEmission returns at
        /// once. It searches visual if set, otherwise this object, including inactive children.
        /// </summary>
        public void CacheRenderers()
        {
            var list = new List<Renderer>();
            foreach (var r in (visual ? visual : transform).GetComponentsInChildren<Renderer>(true))
                if (r.gameObject.name != "outline" && !(r is ParticleSystemRenderer) && !(r is TrailRenderer)) list.Add(r);
            rends = list.ToArray();
            mpb = new MaterialPropertyBlock();
            ApplyEmission(glowColor);
        }
        /// <summary>
        /// Rebuilds one shared property block for color c. On Lodestar Reaches or Elysium a map
        /// rule may write its own emission. When c is black and no rule wrote anything, null
        /// removes the override and restores the material's values.
        /// </summary>
        void ApplyEmission(Color c)
        {
            if (rends == null) return;
            mpb.Clear();
            if (c != Color.black) mpb.SetColor("_EmissionColor", c);
            foreach (var r in rends)
                if (r) { bool ruled = (World.Map == MapId.LodestarReaches && LodeKit.ComposeRuleEmission(r, mpb)) || (World.Map == MapId.Elysium && ElyKit.ComposeEmission(r, mpb)); r.SetPropertyBlock(c == Color.black && !ruled ? null : mpb); }
        }
        public void Flash(float t = 0.08f) { flashT = Mathf.Max(flashT, t); }
        protected void ClearFlash()
        {
            flashT = 0f;
            if (!flashing) return;
            flashing = false;
            ApplyEmission(glowColor);
        }

        /// <summary>
        /// Stun or root stops movement outright; otherwise an active slow scales speed, so slowAmt
        /// 0.3 gives 0.7.
        /// </summary>
        public float SpeedMul => (stunT > 0 || rootT > 0) ? 0f : (slowT > 0 ? 1f - slowAmt : 1f);
        public bool Stunned => stunT > 0f;

        protected void TickStatus(float dt)
        {
            if (invuln > 0) invuln -= dt;
            if (slowT > 0) slowT -= dt;
            // Frozen lasts exactly as long as the root: when rootT runs out, the freeze ends with
            // a frost burst.
            if (rootT > 0) { rootT -= dt; if (rootT <= 0f && frozen) { frozen = false; Fx.Frost(Pos + Vector3.up * height * 0.5f, 10, radius); } }
            if (stunT > 0) stunT -= dt;
            if (burnT > 0f && !dead)
            {
                burnT -= dt; burnTick -= dt;
                if (Time.frameCount % 3 == 0) Fx.Fire(Pos + Vector3.up * height * 0.45f, 1, radius * 0.8f, 0.9f, 0.2f);
                // Ticks every 0.5 s for half the DPS, so the total per second equals burnDps; 20
                // DPS deals 10 twice a second. As a DoT, the hit skips reactions, armor and the
                // flash in Land, and the empty sfx keeps it silent.
                if (burnTick <= 0f) { burnTick = 0.5f; StatusTick = true;
                    try { Damage(new Hit { amount = burnDps * 0.5f, unblockable = true, isDot = true, sfx = "", source = dotSource, activitySource = burnActivitySource, element = Element.Fire, lodeOutgoingBaked = burnLodeBaked }); }
                    finally { StatusTick = false; } }
            }
            if (bleedT > 0f && !dead)
            {
                bleedT -= dt; bleedTick -= dt;
                if (bleedTick <= 0f) { bleedTick = 0.5f; Fx.Burst(Pos + Vector3.up * height * 0.5f, Art.Hex("c0202a"), 3, 2f, 0.1f, 0.4f, 0.6f); StatusTick = true;
                    // Same cadence as burn, but the hit carries no element.
                    try { Damage(new Hit { amount = bleedDps * 0.5f, unblockable = true, isDot = true, sfx = "", source = dotSource, activitySource = bleedActivitySource, lodeOutgoingBaked = bleedLodeBaked }); }
                    finally { StatusTick = false; } }
            }
            if (wetT > 0f)
            {
                wetT -= dt;
                if (Time.frameCount % 8 == 0) Fx.Drip(Pos + Vector3.up * height * 0.8f, radius);
            }
            if (frozen && Time.frameCount % 6 == 0)
                Fx.Magic(Pos + Vector3.up * height * 0.5f, Elements.Color(Element.Frost), 1, radius, 0.6f, 0.1f);

            // Knockback velocity decays at 28 units per second, but only 7 on ice, so pushed units
            // slide farther there.
            knockVel = Vector3.MoveTowards(knockVel, Vector3.zero, (WorldGen.OnIce(Pos) ? 7f : 28f) * dt);
            if (flashT > 0)
            {
                // Unscaled time keeps the flash length fixed even while hitstop scales game time.
                flashT -= Time.unscaledDeltaTime;
                if (!flashing) { flashing = true; ApplyEmission(flashColor); }
                if (flashT <= 0f) { flashing = false; ApplyEmission(glowColor); }
            }
        }

        public void SetGlow(Color c)
        {
            glowColor = c;
            if (!flashing) ApplyEmission(c);
        }

        /// <summary>
        /// Nested Damage calls occur, for example when steam splash damages neighbours from inside
        /// Land. Past 64 levels the hit is dropped, and only the first drop logs a warning.
        /// </summary>
        const int MaxDamageDepth = 64;
        static int damageDepth;
        static bool depthWarned;
        /// <summary>True if the hit landed.</summary>
        public virtual bool Damage(Hit h)
        {
            if (Ghosts.Is(h.source)) return false;
            if (dead || invuln > 0f) return false;
            if (damageDepth >= MaxDamageDepth)
            {
                if (!depthWarned) { depthWarned = true; Debug.LogWarning("[DrariRa] damage chain too deep, hit dropped: " + (h.source ? h.source.displayName : "?") + " -> " + displayName + " (" + h.element + ")"); }
                return false;
            }
            damageDepth++;
            try { return Land(h); }
            finally { damageDepth--; }
        }
        /// <summary>
        /// Order matters: map and mythic hooks may rewrite h first, and every reaction multiplier
        /// lands on h.amount before armor.
        /// </summary>
        bool Land(Hit h)
        {
            if (Net.SharedAdmissionHolding) return false;
            if (World.Map == MapId.LodestarReaches || LodeRule.Anywhere) LodeRule.PreHit(this, ref h);
            if (World.Map == MapId.Elysium)
            {
                ElyRule.PreHit(this, ref h);
                if (ElyRule.Refused) return false;
            }
            if (LodeMythics.Worn && team != Team.Player && h.source is Player lodeMythicPlayer) LodeMythics.OnHit(lodeMythicPlayer, this, ref h);
            if (ElyMythics.Worn && team != Team.Player && h.source is Player elyMythicPlayer) ElyMythics.OnHit(elyMythicPlayer, this, ref h);

            if (!h.isDot) Reactions.Apply(this, ref h);

            // For example, a 100 hit with damageTakenMul 1 and 120 armor becomes 100 × (1 −
            // 120/240) = 50. Rounding then a floor of 1 means a 0.3 hit still deals 1.
            float dmg = h.amount * damageTakenMul;
            if (armor > 0f && !h.isDot) dmg *= 1f - armor / (armor + 120f);
            dmg = Mathf.Max(1f, Mathf.Round(dmg));

            // Only player damage is credited, whether direct or through the player's DoT, and only
            // up to remaining HP: 50 damage on 30 HP records 30.
            if (team != Team.Player && Player.I) if (h.source == Player.I || (h.isDot && dotSource == Player.I))
            {
                Session.Dealt(Mathf.Min(dmg, Mathf.Max(0, hp))); CombatLog.Record(h, this, Mathf.Min(dmg, Mathf.Max(0, hp)));
            }

            var activityEnemy = this as Enemy;
            var activityBoss = this as Boss;
            string activitySource = Net.ActivitySourceOf(h);
            bool activityLocal = Net.ActivitySourceIsLocal(activitySource);
            if (activityEnemy) Net.BeforeActivityEnemyDamage(activityEnemy);
            if (activityBoss) Net.BeforeActivityBossDamage(activityBoss);
            float attemptedHpReductionBeforeHit = hp;
            hp -= dmg;
            if (activityEnemy) Net.AfterActivityEnemyDamage(
                activityEnemy,
                Mathf.Min(dmg, Mathf.Max(0f, attemptedHpReductionBeforeHit)),
                activityLocal, activitySource, h.isDot);
            if (World.Map == MapId.LodestarReaches || LodeRule.Anywhere) LodeRule.NoteHit(this, h);
            lastHurtTime = Time.time;
            if (!h.isDot) Flash();

            // Knockback is skipped in honey and for a player with Lodestar, and its direction is
            // flattened to the ground plane.
            if (h.knock > 0f && !WorldGen.InHoney(Pos))
                if (!(this is Player pl && pl.Lodestar))
                {
                    Vector3 kd = new Vector3(h.dir.x, 0f, h.dir.z).normalized;
                    float kn = h.knock;
                    if (LodeRule.On && (this is Player lkp && lkp.LodeWeightless || this is Enemy le && le.LodeInCurtain)) kn *= 1.6f;
                    if ((World.Map == MapId.LodestarReaches || LodeRule.Anywhere) && h.source is Player knockPlayer && this is Enemy knockEnemy)
                    {
                        if (knockPlayer.Lodestar) kn *= 1f + LiveConfig.F("lode.crownKnock", 0.30f, 0f, 1f);
                        if (kn >= 4f) LodeRule.Bend(ref kd, kn, knockEnemy, knockPlayer);
                        knockEnemy.NoteLodeKnock(h);
                    }
                    // Bosses take a tenth of the push and rare units 40 percent.
                    knockVel += kd * kn * (isBoss ? 0.1f : (rare ? 0.4f : 1f));
                }

            if (h.element == Element.Fire && (World.Map == MapId.Amberhold || WorldGen.HoneyPools.Count > 0))
                WorldGen.Caramelize(Pos, h.isDot ? 1.1f : 2.2f);

            if (h.slowDur > 0f)
            {
                // An expired slow resets its strength first, so a weak new slow cannot inherit a
                // stale strong one. A live slow keeps the longest duration and the strongest
                // amount.
                if (slowT <= 0f) slowAmt = 0f;
                slowT = Mathf.Max(slowT, h.slowDur);
                slowAmt = Mathf.Max(slowAmt, h.slow);
            }
            // Bosses ignore root and stun, and rare units get half the duration. A Frost root also
            // sets frozen, which Reactions needs for shatter.
            if (h.root > 0f && !isBoss)
            {
                rootT = Mathf.Max(rootT, h.root * (rare ? 0.5f : 1f));
                if (h.element == Element.Frost)
                {
                    frozen = true;
                    Fx.Frost(Pos + Vector3.up * height * 0.5f, 14, radius);
                    Sfx.PlayAt("ice", Pos, 0.5f);
                }
            }
            if (h.stun > 0f && !isBoss) stunT = Mathf.Max(stunT, h.stun * (rare ? 0.5f : 1f));
            if (h.burnDur > 0f)
            {
                // Duration is replaced by the newest hit's, even if shorter. DPS keeps the higher
                // value while the burn is live, and the activity source and baked flag follow the
                // strongest hit, with ties going to the newer one.
                if (burnT <= 0f) burnDps = 0f;
                if (h.burnDps >= burnDps) { burnLodeBaked = h.lodeOutgoingBaked; burnActivitySource = activitySource; }
                burnT = h.burnDur;
                burnDps = Mathf.Max(burnDps, h.burnDps);
                dotSource = h.source;
            }
            if (h.bleedDur > 0f)
            {
                if (bleedT <= 0f) bleedDps = 0f;
                if (h.bleedDps >= bleedDps) { bleedLodeBaked = h.lodeOutgoingBaked; bleedActivitySource = activitySource; }
                bleedT = h.bleedDur;
                bleedDps = Mathf.Max(bleedDps, h.bleedDps);
                dotSource = h.source;
            }

            if (h.hitstop > 0f) Juice.Hitstop(h.hitstop);
            // A null sfx plays the default hit or crit sound, an empty string stays silent, and
            // any other value is played by name.
            if (h.sfx == null) Sfx.PlayAt(h.crit ? "crit" : "hit", Pos, 0.7f);
            else if (h.sfx != "") Sfx.PlayAt(h.sfx, Pos, 0.7f);
            if (h.amount < 1e12f) Hud.DamageNumber(Pos + Vector3.up * height, dmg, h.crit, team == Team.Player, h.element, h.isDot);
            OnHurt(h, dmg);
            // Reports the HP actually lost, capped at the pre-hit HP: 30 HP hit for 50 reports 30.
            if (activityBoss) Net.AfterActivityBossDamage(
                activityBoss,
                Mathf.Max(0f, Mathf.Min(
                    attemptedHpReductionBeforeHit, attemptedHpReductionBeforeHit - hp)),
                activityLocal, activitySource, h.isDot);

            // dead is set before Die runs, so any Damage reached from Die is rejected.
            if (hp <= 0f)
            {
                hp = 0f;
                dead = true;
                Die(h.source);
            }
            return true;
        }

        /// <summary>
        /// Gains are clamped to maxHp. The green number appears only when at least 1 HP was
        /// restored.
        /// </summary>
        public void Heal(float amount, bool showText = true)
        {
            if (dead || amount <= 0f) return;
            if (World.Map == MapId.Elysium && this is Enemy ee && ee.IsEly) return;
            float before = hp;
            hp = Mathf.Min(maxHp, hp + amount);
            if (showText && hp - before >= 1f) Hud.Float(Pos + Vector3.up * height, "+" + Mathf.RoundToInt(hp - before), new Color(0.4f, 1f, 0.45f), 0.9f);
        }

        protected virtual void OnHurt(Hit h, float dmg) { }
        protected virtual void Die(Unit killer) { }
    }

    public static class Reactions
    {
        /// <summary>
        /// Rewrites the hit before armor, and multipliers stack: a 100 fire hit on a wet, frozen
        /// target becomes 150 from steam, then 300 from shatter.
        /// </summary>
        public static void Apply(Unit u, ref Hit h)
        {
            if (h.source == null || h.source.team == u.team) return;   // never react to our own side (incl. self-shove)
            if (World.Map == MapId.LodestarReaches || LodeRule.Anywhere) LodeRule.Chem(u, h.element, ref h);
            bool fromPlayer = h.source.team == Team.Player;

            switch (h.element)
            {
                case Element.Water:
                    if (u.burnT > 0f) { u.burnT = 0f; Pop(u, "EXTINGUISHED", Art.Hex("9fd8ff"), 0.9f); Fx.Steam(u.Pos + Vector3.up, 8, u.radius); }
                    u.wetT = 5f;
                    Fx.Drip(u.Pos + Vector3.up * u.height, u.radius * 2f);
                    break;

                case Element.Frost:
                    // Wet plus Frost roots for at least 1.8 s, and because the element is Frost,
                    // Land then freezes the target. A burning target instead loses the burn and
                    // takes 70 percent more. Otherwise a hit without its own slow gains a 30
                    // percent slow for 1.5 s.
                    if (u.wetT > 0f) { u.wetT = 0f; h.root = Mathf.Max(h.root, 1.8f); if (fromPlayer) Pop(u, "FROZEN!", Art.Hex("bff0ff"), 1.2f); }
                    else if (u.burnT > 0f) { u.burnT = 0f; h.amount *= 1.7f; Pop(u, "THERMAL SHOCK!", Art.Hex("ff9ad0"), 1.3f);
                        Fx.Fire(u.Pos + Vector3.up, 10, u.radius, 2f, 0.2f); Fx.Frost(u.Pos + Vector3.up, 12, u.radius);
                        Sfx.PlayAt("boom", u.Pos, 0.4f); PixelCamera.Shake(0.12f); }
                    else if (h.slowDur <= 0f) { h.slow = 0.3f; h.slowDur = 1.5f; }
                    break;

                case Element.Fire:
                    if (u.wetT > 0f)
                    {
                        u.wetT = 0f;
                        h.amount *= 1.5f;
                        Pop(u, "STEAM!", Art.Hex("e8f4ff"), 1.2f);
                        Fx.Steam(u.Pos + Vector3.up * 0.8f, 26, 1.6f);
                        Sfx.PlayAt("fire", u.Pos, 0.5f);
                        // Splash is 40 percent of the boosted amount: a 100 hit becomes 150, and
                        // neighbours within 2.4 take 60 each. Splash hits use the default element,
                        // so they cannot steam again, and they pass through Damage and count
                        // toward the depth guard.
                        float splash = h.amount * 0.4f; var src = h.source; Vector3 c = u.Pos;
                        Combat.Circle(c, 2.4f, src.team, v => { if (v != u) v.Damage(new Hit { amount = splash, source = src, dir = v.Pos - c, knock = 3f, sfx = "", unblockable = true }); });
                    }
                    break;
            }

            // A frozen, rooted target shatters on a fire hit, a crit or knock of 6 or more, but
            // never on Frost; the root ends and damage doubles.
            bool shatter = (h.element == Element.Fire || h.crit || h.knock >= 6f);
            if (u.frozen && u.rootT > 0f && shatter && h.element != Element.Frost)
            {
                u.rootT = 0f; u.frozen = false;
                h.amount *= 2f;
                Pop(u, "SHATTER!", Art.Hex("ffffff"), 1.35f);
                Fx.Frost(u.Pos + Vector3.up * u.height * 0.5f, 30, u.radius * 1.5f);
                Sfx.PlayAt("ice", u.Pos, 0.9f);
                Juice.Hitstop(0.06f);
                PixelCamera.Shake(0.2f);
            }
        }

        static void Pop(Unit u, string text, Color c, float scale)
            => Hud.Float(u.Pos + Vector3.up * (u.height + 0.7f), text, c, scale);
    }
}
