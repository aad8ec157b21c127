/*
 * Drives the props that lode enemies leave in the Lodestar Reaches, with the integer `type`
 * choosing each prop's behaviour. `ApplyNetworkAction` finds a live prop in `Slots` by caster and
 * prop wire ids and applies a networked expire (1), kick (2) or impact (3). `Damage` decides how a
 * prop reacts to a hit; a kicked type-3 prop is either sent over the network or set rolling
 * locally. `Update` expires props once they leave the map or time out, moves rolling type-3 props
 * and resolves their collisions, and applies per-type area effects to nearby units every frame,
 * with damage limited to one tick per second.
 */
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        public partial class LodeProp : Unit
        {
            /// <summary>
            /// Fixed table of 48 entries, searched linearly; null or dead entries are skipped, and
            /// a prop's slot number also serves as its bit in each enemy's `lodeCurtainsInside`
            /// mask.
            /// </summary>
            public static readonly LodeProp[] Slots = new LodeProp[48];

            static readonly Material[] materials = new Material[8];

            /// <summary>
            /// Returns false only when no live prop matches both ids; unknown actions and props
            /// that are not type 3 still return true.
            /// </summary>
            public static bool ApplyNetworkAction(int casterId, int propId, int action, Vector3 at, Vector3 dir,
                int targetEnemy, string targetHero, string activator, string runner = "")
            {
                LodeProp prop = null;
                for (int i = 0; i < Slots.Length; i++)
                {
                    LodeProp candidate = Slots[i];
                    if (candidate && !candidate.dead && candidate.CasterWireId == casterId && candidate.WireId == propId)
                    {
                        prop = candidate;
                        break;
                    }
                }
                if (!prop) return false;
                if (action == 1)
                {
                    prop.Expire(false);
                    return true;
                }
                // Kick and impact only apply to rolling type-3 props; other types ignore them and
                // leave their state unchanged.
                if (prop.type != 3) return true;
                if (action == 2)
                {
                    // The local player becomes the damage source only when this peer, under its
                    // current or a former id, did the kicking.
                    prop.trigger = activator == Net.MyId || Net.WasMine(activator) ? Player.I : null;
                    prop.kickerId = activator;
                    // `Update` counts a prop as rolling while `roll` has a squared length above 1,
                    // so a unit direction gives a speed of 10 per second.
                    prop.roll = Flat(dir) * 10f;
                    // Clearing this resumes movement for a prop that was frozen while it waited
                    // for its impact to be confirmed.
                    prop.awaitingImpact = false;
                    if (!string.IsNullOrEmpty(runner)) prop.runnerId = runner;
                    // Only x and z are synced; the prop keeps its own height.
                    prop.transform.position = new Vector3(at.x, prop.Pos.y, at.z);
                    return true;
                }
                if (action == 3)
                {
                    prop.kickerId = activator ?? "";
                    Unit target = null;
                    Enemy enemy;
                    // An enemy target needs a positive net id that is found in `ByNet` and passes
                    // `LodeRule.Known`.
                    if (targetEnemy > 0 && ByNet.TryGetValue(targetEnemy, out enemy) && LodeRule.Known(enemy))
                    {
                        if (activator == Net.MyId || Net.WasMine(activator))
                            if (Player.I) LodeRule.MachineCredit(enemy);
                        // Credit is granted before the ownership check, so an enemy that is not
                        // owned can still be credited without taking damage.
                        if (LodeRule.Owned(enemy)) target = enemy;
                    }
                    else if (!string.IsNullOrEmpty(targetHero))
                    {
                        // A hero target is damaged here only when it is this peer; any other hero
                        // id leaves `target` null.
                        if (targetHero == Net.MyId || Net.WasMine(targetHero)) target = Player.I;
                    }
                    prop.trigger = activator == Net.MyId || Net.WasMine(activator) ? Player.I : null;
                    // Ordinary enemies lose 15% of their max health (for example, maxHp 200 takes
                    // 30), while elites, rares and the player take `power`.
                    if (target) prop.Hurt(target, target is Enemy e && !e.elite && !e.rare ? e.maxHp * 0.15f : prop.power, Flat(dir), 10f);
                    // The prop expires after an impact even when no target qualified.
                    prop.Expire(false);
                    return true;
                }
                return true;
            }

            /// <summary>
            /// Returns true when the prop reacts to the hit and false when it ignores it.
            /// </summary>
            public override bool Damage(Hit h)
            {
                if (Ghosts.Is(h.source)) return false;
                if (dead || !gameObject.activeSelf) return false;
                if (type == 1)
                {
                    if (h.element == Element.Fire)
                    {
                        RemoveByHit();
                        return true;
                    }
                    return false;
                }
                if (type == 4 || type == 5 || type == 6 || type == 7) return false;
                if (type == 3 && h.source is Player)
                {
                    // The kick aims at the heaviest unit within 15, found through the caster or
                    // through `LodeRule`, and falls back to the hit direction.
                    Unit aim = caster ? caster.LodeHeaviest(15f) : LodeRule.Heaviest(Pos, 15f, this);
                    Vector3 away = aim ? Flat(aim.Pos - Pos) : Flat(h.dir);
                    // Guards against a zero vector when the aim point sits on the prop, which
                    // would otherwise normalize to nothing.
                    if (away.sqrMagnitude < .001f) away = Vector3.forward;
                    away.Normalize();
                    // In a shared session the local state is left alone and the kick is sent as
                    // action 2.
                    if (Net.LodeShared && WireId > 0 && CasterWireId > 0)
                    {
                        Net.LodePropAction(CasterWireId, WireId, 2, Pos, away, 0, "");
                        return true;
                    }
                    trigger = h.source;
                    roll = away * 10f;
                    return true;
                }
                RemoveByHit();
                return true;
            }

            /// <summary>
            /// `&amp;&amp;` binds tighter than `||`: a kicked type-3 prop affects any owned
            /// non-prop enemy, and any other prop needs a plain caster and an enemy whose `ownerId`
            /// equals `CurrentOwner`.
            /// </summary>
            bool Friendly(Enemy e) => LodeRule.Owned(e) && !e.isProp &&
                (type == 3 && (trigger is Player || !string.IsNullOrEmpty(kickerId)) ||
                !(caster && (caster.puppet || caster.illusion || caster.soulMode != SoulMode.None)) && e.ownerId == CurrentOwner);

            void Hurt(Unit u, float amount, Vector3 d, float knock, float slow = 0f)
            {
                // Skips dead units, ghosts and Player objects that are not the local player.
                if (!u || u.dead || Ghosts.Is(u) || u is Player && u != Player.I) return;
                Enemy e = u as Enemy;
                if (e && !Friendly(e)) return;
                // A kicker set as `trigger` takes the credit; only type 6 deals fire, and every
                // prop hit is unblockable.
                u.Damage(new Hit
                {
                    source = trigger ? trigger : this, amount = amount, dir = d, knock = knock, slow = slow,
                    slowDur = slow > 0f ? TallyWalk : 0f, element = type == 6 ? Element.Fire : Element.Physical, unblockable = true
                });
            }

            void Update()
            {
                if (World.Map != MapId.LodestarReaches || Time.time >= until) { Expire(true); return; }
                // The caster is resolved lazily from `ByNet` whenever it is missing.
                if (!caster && CasterWireId > 0 && ByNet.TryGetValue(CasterWireId, out Enemy mirror) && mirror && mirror.IsLode) caster = mirror;
                // Caps the step so a frame hitch can't teleport the prop: a 0.2 s frame moves a
                // roll of 10 by only 0.5.
                float dt = Mathf.Min(Time.deltaTime, .05f);
                Player p = Player.I;
                if (type == 3 && roll.sqrMagnitude > 1f)
                {
                    if (awaitingImpact) return;
                    transform.position = World.Move(Pos, roll * dt, .4f, out bool hit);
                    // The prop moves on every peer, but only where `RunsHere` holds are walls and
                    // contacts checked.
                    if (!RunsHere) return;
                    if (hit) { Expire(true); return; }
                    Unit found = null;
                    string foundPeer = "";
                    int foundEnemyNet = 0;
                    float nearest = float.MaxValue;
                    // Picks the nearest known enemy or local player whose centre lies within its
                    // radius plus 0.6, comparing squared distances.
                    for (int i = Unit.All.Count - 1; i >= 0; i--)
                    {
                        Unit u = Unit.All[i];
                        if (!u || u == this || u.isProp || u.dead || u == trigger || Ghosts.Is(u)) continue;
                        Enemy e = u as Enemy;
                        Player pl = u as Player;
                        if (e && !LodeRule.Known(e) || pl && pl != p) continue;
                        if (!e && !pl) continue;
                        float d = (u.Pos - Pos).sqrMagnitude;
                        if (d > (u.radius + .6f) * (u.radius + .6f)) continue;
                        if (d >= nearest) continue;
                        found = u;
                        nearest = d;
                        foundEnemyNet = e ? e.netId : 0;
                        foundPeer = pl ? Net.MyId : "";
                    }
                    // A remote player within 1.2 who is closer replaces the local find; the kicker
                    // is excluded so the ball doesn't hit them at once.
                    if (Net.LodeShared)
                        foreach (var kv in Net.Remotes)
                        {
                            RemotePlayer remote = kv.Value;
                            if (!remote || remote.dead || kv.Key == Net.MyId || kv.Key == kickerId) continue;
                            float d = (remote.Pos - Pos).sqrMagnitude;
                            if (d >= 1.2f * 1.2f || d >= nearest) continue;
                            found = null;
                            foundEnemyNet = 0;
                            foundPeer = kv.Key;
                            nearest = d;
                        }
                    if (found || !string.IsNullOrEmpty(foundPeer))
                    {
                        if (Net.LodeShared && WireId > 0 && CasterWireId > 0)
                        {
                            // The prop freezes until action 3 comes back through
                            // `ApplyNetworkAction`.
                            awaitingImpact = true;
                            Net.LodePropAction(CasterWireId, WireId, 3, Pos, roll, foundEnemyNet, foundPeer);
                            return;
                        }
                        if (found) Hurt(found, found is Enemy fe && !fe.elite && !fe.rare ? fe.maxHp * .15f : power, roll, 10f);
                        Expire(true);
                    }
                    return;
                }
                // Types 3, 4 and 7 have no area effect.
                if (type == 4 || type == 3 || type == 7) return;
                // `doHit` allows damage once per second; `nextHit` is pushed forward only after
                // the loop.
                bool doHit = Time.time >= nextHit;
                for (int i = Unit.All.Count - 1; i >= 0; i--)
                {
                    Unit u = Unit.All[i];
                    if (!u || u.dead || u.isProp || Ghosts.Is(u)) continue;
                    Enemy e = u as Enemy;
                    if (e && !Friendly(e)) continue;
                    Vector3 rel = u.Pos - Pos;
                    rel.y = 0f;
                    float fwd = Vector3.Dot(rel, direction), side = Mathf.Abs(Vector3.Dot(rel, Vector3.Cross(Vector3.up, direction)));
                    // With zero length the zone is a circle of radius 2; otherwise it is a strip
                    // centred on the prop, so a length of 6 covers a forward distance of -3 to 3
                    // and a half-width of 0.7 plus the unit's radius.
                    bool on = length == 0f ? rel.sqrMagnitude < 4f : Mathf.Abs(fwd) <= length * .5f && side < .7f + u.radius;
                    if (type == 0)
                    {
                        // Haste within 4 units lasts 0.3 s and is refreshed every frame while the
                        // enemy stays in range.
                        if (e && rel.sqrMagnitude < 16f) e.lodeHasteUntil = Time.time + .30f;
                    }
                    else if (type == 1)
                    {
                        // An enemy's bit is cleared when it leaves, so re-entering boosts it
                        // again.
                        if (e && !on) e.lodeCurtainsInside &= ~(1ul << slot);
                        if (!on) continue;
                        if (u is Player pl && pl == p && !pl.ghost)
                        {
                            LodeRule.Weightless(pl, VesselLungeTime);
                            pl.FreezeAscent(3f);
                            if (doHit) Hurt(pl, power * .9f, rel, 0f);
                        }
                        if (e)
                        {
                            e.lodeWeightlessUntil = Time.time + VesselLungeTime;
                            e.lodeHighwayUntil = Time.time + 3f;
                            ulong bit = 1ul << slot;
                            // On entry the knockback is multiplied by 1.6 once; the bit stops the
                            // boost repeating on later frames.
                            if ((e.lodeCurtainsInside & bit) == 0) e.knockVel *= 1.6f;
                            e.lodeCurtainsInside |= bit;
                        }
                    }
                    else if (type == 2)
                    {
                        if (!on) continue;
                        if (u == p && doHit) Hurt(u, power * .6f, rel, 0f, .3f);
                        // Enemies knocked faster than 4 per second are redirected sideways along
                        // the strip at 18.
                        if (e && e.knockVel.sqrMagnitude > 16f) e.knockVel = Vector3.Cross(Vector3.up, direction) * 18f;
                    }
                    else if (type == 5 && rel.sqrMagnitude < length * length)
                    {
                        // `-rel` points from the unit to the prop, so this pulls units in at 2.4
                        // per second; Lodestar players are exempt.
                        if (u == p || e)
                        {
                            if (u is Player q && q.Lodestar) continue;
                            u.transform.position = World.Move(u.Pos, -rel.normalized * 2.4f * dt, u.radius, out _);
                        }
                    }
                    else if (type == 6 && rel.sqrMagnitude < length * length && doHit) Hurt(u, power * VesselBlowTime, rel, 0f);
                }
                if (doHit) nextHit = Time.time + 1f;
                if (type == 2 && Time.time >= twangAt)
                {
                    twangAt = Time.time + 3f;
                    // The generation captured here makes the delayed strike do nothing if the prop
                    // has since been reused.
                    int ticket = generation;
                    // Starting at the back end makes the rectangle span `length` centred on the
                    // prop.
                    Vector3 start = Pos - direction * length * .5f;
                    Telegraph.Rect(start, direction, length, 1f, .5f, Telegraph.EnemyColor, () =>
                    {
                        if (ticket != generation || !gameObject.activeSelf || !Player.I || Player.I.ghost) return;
                        Combat.Rect(start, direction, length, 1f, Team.Enemy, u => Hurt(u, power, Vector3.Cross(Vector3.up, direction), 8f));
                    });
                }
            }
        }
    }
}
