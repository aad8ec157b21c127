using UnityEngine;

namespace Jalsafen
{
    // One enemy — chase, then either a direct swing or a telegraphed circle you must step away from.
    public partial class Enemy : Unit
    {
        // A ranged shot. Flavoured by who's firing - a toxic spore carries poison with it, a frost shot
        // stings, a fire shot ignites - and the ACTUAL MOB'S WEAPON is what it looks like: a bow looses an
        // arrow (MobProjectileArt), so "this one stabs you from range" and "this one floats at you" don't look
        // the same thing. It's still a projectile you can dodge.
        void FireOrb(Vector3 dir)
        {
            bool bowArrow = mobWeaponFit && mobWeaponFit.PrimaryKind == WeaponKind.Bow;
            Color c = corrupted ? Art.Hex("c080ff")
                : def.element == Element.Arcane || def.element == Element.Poison ? Elements.Color(def.element)
                : def.element == Element.Frost ? Elements.Color(Element.Frost)
                : def.element == Element.Fire ? Art.Hex("ff7a2a") : Art.Hex("ff9a3a");
            // A plain bow arrow gets its own neutral tint; corruption or an element keeps the
            // flavoured colour.
            if (bowArrow && def.element == Element.Physical && !corrupted)
                c = Art.Hex("c8d6e2");
            GameObject o = bowArrow ? MobProjectileArt.Arrow(c) : new GameObject("orb");
            if (!bowArrow)
            {
                // One orb mesh is built the first time and reused by every later non-arrow shot.
                if (enemyOrbMesh == null)
                {
                    MeshBuilder mb = new MeshBuilder();
                    mb.Blob(Vector3.zero, Vector3.one * 0.22f, 3, 0.10f, false);
                    enemyOrbMesh = mb.Build("orb");
                }
                Art.MeshObject("orb", enemyOrbMesh, FxArt.OrbShell(c) ?? Art.Mat("white", Color.white, new Color(c.r * 3f, c.g * 3f, c.b * 3f), 0.05f),
                    o.transform, Vector3.zero, false);
            }
            if (Player.I != null) Player.I.NeonTrail(o, c, bowArrow ? 0.12f : 0.30f, 0.15f);
            // Fire bolts travel at 11 instead of 13, giving time to step out of the burst.
            Projectile p = Projectile.Spawn(o, Pos + dir * 0.6f, dir, def.element == Element.Fire ? 11f : 13f, 13f, Team.Enemy, this);
            p.radius = 0.3f; p.height = 1f;
            // Lifts the visual one unit above the projectile's own origin.
            o.transform.localPosition = Vector3.up;
            if (bowArrow)
                MobProjectileArt.Present(p, o.transform, mobWeaponFit);
            // The element is copied before the closures so the end effect uses a fixed value.
            Element el = def.element;
            if (el == Element.Fire)
            {
                // A slow fire bolt: passes through everything, and bursts wherever it ends.
                p.onTick = (pp) => { Fx.Fire(pp.transform.position + Vector3.up, 1, 0.1f, 0.6f, 0.16f); };
                System.Action<Vector3> explode = (at) =>
                {
                    ImpactFlash.Spawn(at + Vector3.up, Elements.Color(Element.Fire), TallyWalk, 0.12f, true);
                    Fx.Fire(at + Vector3.up * 0.5f, 14, 0.8f, 2f, VesselLungeTime);
                    // The burst may resolve after this enemy has died; the visuals still play, but
                    // sound and damage need a live source.
                    if (this == null) return;
                    Snd("fire", 0.4f, 0.08f);
                    Combat.Circle(at, 1.8f, Team.Enemy, (u) => DealDamage(u, dmg, u.Pos - at, 4f));
                };
                // An empty handler keeps the bolt flying through units; damage comes only from the
                // burst in onEnd.
                p.onHit = (u, pp) => { }; // passes through; the burst waits
                p.onEnd = (pp) => explode(pp.transform.position);
            }
            else
            {
                // The projectile can outlive its shooter, so a dead enemy's shot does nothing on
                // contact.
                p.onHit = (u, pp) => { if (this != null) DealDamage(u, dmg, pp.vel, 3f); };
                p.onEnd = (pp) => Fx.Element(el, pp.transform.position + Vector3.up, 6, 0.3f);
            }
            Snd(el == Element.Frost ? "ice" : "shoot", 0.3f, 0.08f);
        }

        // A rooting ring. It is telegraphed around the caster, then it detonates.
        void FrostNova()
        {
            st = S.Windup; t = 0f; lockDir = transform.forward;
            // The centre is captured at cast time; the ring goes off where the caster stood, even
            // if it has moved since.
            Vector3 c = Pos;
            tg = Telegraph.Circle(c, 3.2f, 0.8f, Telegraph.FrostColor, () =>
            {
                Fx.Frost(c + Vector3.up * 0.5f, 26, 1.5f);
                Fx.Ring(c, Elements.Color(Element.Frost), 0.5f, 26, 6f, true);
                ImpactFlash.Spawn(c + Vector3.up, Elements.Color(Element.Frost), 1.6f, 0.15f, true);
                Snd("ice", 0.7f, 0.08f);
                Combat.Circle(c, 3.2f, Team.Enemy, (u) => u.Damage(new Hit { amount = dmg * 0.8f, source = this, root = 1f, element = Element.Frost, dir = u.Pos - c, knock = 3f }));
                // Recovery starts only when the ring detonates, so the caster stays in windup for
                // the whole telegraph.
                st = S.Recover; t = 0f;
            }, this);
            atkCd = 3f;
        }

        // An imp never stands and fights - it winks out and reappears further away from you.
        void ImpBlink(Player target)
        {
            blinkCd = 5f;
            Vector3 away = Pos - target.Pos; away.y = 0;
            // Up to 50 degrees either side of straight away, 6 units out.
            Vector3 q = Pos + Quaternion.Euler(0, Random.Range(-50f, 50f), 0) * away.normalized * 6f;
            // The destination is clamped to navigation first, then pushed out of world geometry
            // for this enemy's radius.
            if (Nav.SafeOn) q = Nav.ClampTeleport(Pos, q, navSize, false);
            q = World.Resolve(q, radius);

            Fx.Fire(Pos + Vector3.up, 12, 0.5f, 2f, VesselLungeTime);
            ImpactFlash.Spawn(Pos + Vector3.up, Elements.Color(Element.Fire), 0.8f, 0.1f, false);
            transform.position = q;
            Fx.Fire(Pos + Vector3.up, 12, 0.5f, 2f, VesselLungeTime);
            Snd("teleport", 0.4f, 0.08f);
        }

        // Builds the hit for an enemy swing, applying every damage modifier (empower, the Elysium rule,
        // the level gap in the later maps, pack fury) plus the element's and affix's on-hit effects.
        Hit BuildDealDamageHit(Unit u, float amount, Vector3 dir, float knock, float stun = 0f)
        {
            // Modifiers multiply together, e.g. 10 empowered with fury 1.2 gives 10 × 1.3 × 1.2 =
            // 15.6.
            if (empowerT > 0f) amount *= 1.3f;
            if (World.Map == MapId.Elysium && IsEly)
                amount *= ElyRule.DamageMul(this);
            // The level gap only applies from map index 11 on, and only when the player is below
            // this enemy's level.
            if ((int)World.Map >= 11 && u is Player up && up.level < level)
                amount *= LodeDealLevelFactor(level, up.level);
            var f = PackFury;
            if (f > 1f)
            {
                amount *= f;
                // The tip only appears once fury reaches 1.36.
                if (f >= 1.36f && u is Player) Hud.Tip("packfury", "PACK FURY", "In the endgame regions monsters hit harder for every ally standing near them (up to +60%). Never let a pack close in around you - split it, kite it, or blow it up.", "ff5a4a");
            }
            Hit h = new Hit { amount = amount, source = this, dir = dir, knock = knock, stun = stun, element = def.element };
            if (affix == "Frozen" || def.element == Element.Frost) { h.slow = 0.45f; h.slowDur = 1.5f; }
            // Burn uses the fully modified amount: a 20 hit burns for 3 per second over 3 seconds.
            if (def.element == Element.Fire) { h.burnDps = amount * 0.15f; h.burnDur = 3f; } // a fiery hit lights you up
            if (kind == EnemyKind.Yeti && rareId == RareId.Yorrik) h.root = 0.8f;
            return h;
        }

        // The single exit for every enemy melee hit: in the lode, a hit this enemy's telegraph is resolving
        // is re-dealt for the target; otherwise the full Hit is built and dealt directly.
        void DealDamage(Unit u, float amount, Vector3 dir, float knock, float stun = 0f)
        {
            Hit? resolving = Telegraph.ResolvingLodeHit;
            // Deferred only when the telegraph now resolving belongs to this enemy and is flagged
            // for lode dealing; any other hit goes through the normal builder.
            bool deferred = IsLode && resolving != null && resolving.Value.source == this && resolving.Value.lodeDealDamage;
            Hit h = deferred ? LodeDealForTarget(resolving.Value, level, u) : BuildDealDamageHit(u, amount, dir, knock, stun);
            // The caller's direction overrides whatever direction the resolving telegraph hit
            // carried, so knockback points away from this swing.
            h.dir = dir;
            // The drain heal below uses the pre-modifier base for a deferred hit and the fully
            // modified amount otherwise.
            amount = deferred ? h.lodeDamageBase : h.amount;

            // A deferred hit skips the builder, so the pack fury tip has to be raised here for it
            // too.
            if (deferred && PackFury >= 1.36f && u is Player) Hud.Tip("packfury", "PACK FURY", "In the endgame regions monsters hit harder for every ally standing near them (up to +60%). Never let a pack close in around you - split it, kite it, or blow it up.", "ff5a4a");

            if (u.Damage(h))
            {
                // Drain only happens when Damage reports the hit landed; a vampire heals 40% of
                // the amount, e.g. 50 damage heals 20.
                if (affix == "Vampiric" || vampire) { Heal(amount * 0.4f, true); Fx.Glow(Pos + Vector3.up, Art.Hex("ff3a5a"), 6, 0.5f, TallyWalk, 0.12f, TallyWalk); }
                if (vampire && u is Player) Hud.Tip("vampslime", "VAMPIRE SLIME", "It drinks back a share of every hit it lands on you. Burst it down fast, or keep out of its reach.", "ff3a5a");
                if (affix == "Frozen") Fx.Frost(u.Pos + Vector3.up, 8, 0.5f);
            }
        }
    }
}
