/*
 * Keeps the player's rift blessings (boons) as a level per boon and turns them into combat
 * effects. Offer builds a draft of up to three choices and sets Choosing, and Pick raises the
 * chosen boon one level and ends the draft. After that, combat and movement code calls the hooks
 * (OnHit, OnKill, OnDashStart, OnDashTick, OnDamaged), and these read the levels and change unit
 * status timers. Tick runs once per frame for the local player: it auto-picks during multiplayer
 * drafts, counts down the chain-lightning cooldown and emits the aura particles. All state is
 * static and shared, and Clear resets it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public static class Boons {
    /// <summary>
    /// Maps each boon to its level. A boon that is absent has level 0, and Level reports it that
    /// way.
    /// </summary>
    static readonly Dictionary<BoonId, int> owned = new Dictionary<BoonId, int>();
    /// <summary>
    /// The current draft. Pick indexes into it, and it is emptied by Pick, Clear and each new
    /// Offer.
    /// </summary>
    public static readonly List<BoonId> offer = new List<BoonId>();
    public static bool Choosing;
    /// <summary>
    /// chainCd limits how often chain lightning can trigger: Chain sets it to 0.12 s and Tick
    /// counts it down. auraT is the countdown to the next aura particle.
    /// </summary>
    static float chainCd, auraT;

    /// <summary>
    /// Any patron not listed falls to the gold default.
    /// </summary>
    public static Color PatronColor(Patron p) {
        switch (p) {
            case Patron.Ember: return Art.Hex("ff7a2a");
            case Patron.Rime: return Art.Hex("8fe0ff");
            case Patron.Tide: return Art.Hex("3aa8ff");
            case Patron.Storm: return Art.Hex("e0d0ff");
            case Patron.Thorn: return Art.Hex("8ae04a");
            default: return Art.Hex("ffd34a");
        }
    }

    /// <summary>
    /// A definition with patron equal to patron2 is a single-patron boon. A definition whose two
    /// patrons differ is a duo.
    /// </summary>
    public struct Def { public BoonId id; public Patron patron, patron2; public string name, desc; public int maxLv; }

    /// <summary>
    /// Any id without its own case, Bog Rot among them, falls to the default and gets the Bog Rot
    /// duo definition.
    /// </summary>
    public static Def Get(BoonId id) {
        switch (id) {
            case BoonId.KindlingStrikes: return D(id, Patron.Ember, "Kindling Strikes", "Your hits ignite enemies: burn for 25% of the hit over 3s per level.", 3);
            case BoonId.PhoenixDash: return D(id, Patron.Ember, "Phoenix Dash", "Dashing leaves a trail of fire. Higher levels burn hotter.", 3);
            case BoonId.Frostbite: return D(id, Patron.Rime, "Frostbite", "Hits chill (slow). 12% chance per level to freeze the target for 1s.", 3);
            case BoonId.GlacialAegis: return D(id, Patron.Rime, "Glacial Aegis", "Each dash grants an ice shield worth 6% of max life per level.", 3);
            case BoonId.Undertow: return D(id, Patron.Tide, "Undertow", "Hits soak enemies (Wet). +15% damage per level to Wet enemies.", 3);
            case BoonId.HealingRain: return D(id, Patron.Tide, "Healing Rain", "Kills heal you for 3% of max life per level.", 3);
            case BoonId.ChainLightning: return D(id, Patron.Storm, "Chain Lightning", "25% chance on hit to arc to 2 nearby enemies for 40% damage (+1 target per level).", 3);
            case BoonId.StaticStep: return D(id, Patron.Storm, "Static Step", "Your dash zaps every enemy you pass for 80% weapon damage per level.", 3);
            case BoonId.Venom: return D(id, Patron.Thorn, "Venom", "Hits poison: a stacking 20% weapon damage per second per level, for 4s.", 3);
            case BoonId.BrambleHide: return D(id, Patron.Thorn, "Bramble Hide", "Enemies that hit you take 120% weapon damage per level in thorns.", 3);
            case BoonId.Steamstorm: return Duo(id, Patron.Ember, Patron.Rime, "Steamstorm", "DUO - Hitting a burning enemy with a chilling blow erupts in scalding steam around it.");
            case BoonId.ConductiveWaters: return Duo(id, Patron.Tide, Patron.Storm, "Conductive Waters", "DUO - Lightning always arcs from Wet enemies and reaches 3 more targets.");
            case BoonId.Wildfire: return Duo(id, Patron.Ember, Patron.Thorn, "Wildfire", "DUO - When a burning or poisoned enemy dies, its fire and venom leap to nearby foes.");
            case BoonId.IceStorm: return Duo(id, Patron.Rime, Patron.Storm, "Ice Storm", "DUO - Lightning that strikes a frozen enemy shatters it for triple damage.");
            default: return Duo(id, Patron.Tide, Patron.Thorn, "Bog Rot", "DUO - Wet enemies take double damage from poison and burning.");
        }
    }
    static Def D(BoonId id, Patron p, string n, string d, int max) { return new Def { id = id, patron = p, patron2 = p, name = n, desc = d, maxLv = max }; }
    /// <summary>
    /// Duos are capped at level 1, so once owned they never appear in a draft again.
    /// </summary>
    static Def Duo(BoonId id, Patron a, Patron b, string n, string d) { return new Def { id = id, patron = a, patron2 = b, name = n, desc = d, maxLv = 1 }; }

    public static int Level(BoonId id) { int v; return owned.TryGetValue(id, out v) ? v : 0; }
    public static bool Has(BoonId id) { return Level(id) > 0; }
    public static IEnumerable<KeyValuePair<BoonId, int>> Owned { get { return owned; } }
    public static int Count { get { return owned.Count; } }

    static bool HasPatron(Patron p) {
        // Only single-patron boons count here, because a duo's two patrons differ. Owning a duo
        // therefore never unlocks another duo.
        foreach (var kv in owned) { Def d = Get(kv.Key); if (d.patron == p && d.patron2 == p) return true; }
        return false;
    }

    public static void Clear(string reason) {
        // With a null reason, or with nothing owned, the reset happens without a log line.
        if (owned.Count > 0 && reason != null) Hud.Log("Your rift blessings fade (" + reason + ").", Art.Hex("b48cff"));
        owned.Clear();
        Choosing = false;
        offer.Clear();
    }

    /// <summary>
    /// Tick uses these to time the multiplayer auto-pick from the moment a shared draft was first
    /// seen.
    /// </summary>
    static bool choosingShared;
    static float offeredAt;

    /// <summary>Offers up to three blessings: (maybe) one duo you have the parts for, then single-patron picks.</summary>
    public static void Offer() {
        List<BoonId> singles = new List<BoonId>();
        List<BoonId> duos = new List<BoonId>();
        foreach (BoonId id in System.Enum.GetValues(typeof(BoonId))) {
            Def d = Get(id);
            // Maxed boons leave the pool. A duo is only eligible when the player owns a single
            // boon of each of its patrons.
            if (Level(id) >= d.maxLv) continue;
            if (d.patron != d.patron2) { if (HasPatron(d.patron) && HasPatron(d.patron2)) duos.Add(id); }
            else singles.Add(id);
        }
        offer.Clear();
        // There is a 75% chance that slot 0 is a random eligible duo, and the singles fill the
        // rest.
        if (duos.Count > 0 && Random.value < 0.75f) offer.Add(duos[Random.Range(0, duos.Count)]);
        // Each pass removes one entry from singles, so the loop ends after at most that many
        // passes, even when fewer than three can be offered.
        while (offer.Count < 3 && singles.Count > 0) {
            int i = Random.Range(0, singles.Count);
            // favour upgrading blessings already owned
            if (Level(singles[i]) == 0 && owned.Count > 2 && Random.value < 0.3f) {
                BoonId half = singles.Find(b => Level(b) > 0 && !offer.Contains(b));
                // Find returns default(BoonId) when nothing matches, so the swap is guarded by
                // checking that the found entry is owned and still in the pool.
                if (Level(half) > 0 && singles.Contains(half)) i = singles.IndexOf(half);
            }
            if (!offer.Contains(singles[i])) offer.Add(singles[i]);
            singles.RemoveAt(i);
        }
        // With an empty pool, Choosing is left as it was and no sound plays.
        if (offer.Count == 0) return;
        Choosing = true;
        Sfx.Play("legendary", 0.5f, 0);
    }

    public static void Pick(int i) {
        // Out-of-range indices and calls made while no draft is open are ignored.
        if (!Choosing || i < 0 || i >= offer.Count) return;
        BoonId id = offer[i];
        // The first pick gives level 1, and a second pick of the same boon gives level 2.
        owned[id] = Level(id) + 1;
        Choosing = false;
        offer.Clear();
        Def d = Get(id);
        Player p = Player.I;
        Color c = PatronColor(d.patron);
        // The visuals need a live player, but the level change above happens anyway.
        if (p) {
            ImpactFlash.Spawn(p.Pos + Vector3.up, c, 2.4f, 0.25f, true);
            Fx.Ring(p.Pos, c, 0.5f, 28, 8f, true, 0.16f);
            // A duo gets a second, wider ring in its other patron's color.
            if (d.patron != d.patron2) Fx.Ring(p.Pos, PatronColor(d.patron2), 0.8f, 28, 10f, true, 0.16f);
            Fx.Glow(p.Pos + Vector3.up, c, 24, 0.6f, 2.5f, 0.12f, 1.2f);
            Hud.Callout(p.Pos + Vector3.up * 3f, d.name + (Level(id) > 1 ? " LV" + Level(id) : ""), c, 1.4f);
        }
        Sfx.Play("levelup", 0.6f, 0);
    }

    // queries used by combat -------------------------------------------------

    static float W(Player p) { return p.WeaponDamage * p.DmgMul; }

    /// <summary>Extra damage multiplier on a struck unit (Undertow).</summary>
    public static float DamageMul(Unit u) {
        // Undertow at level 2 on a Wet unit gives 1 + 0.15 × 2 = 1.3.
        float m = 1f;
        if (u && u.wetT > 0) m *= 1f + 0.15f * Level(BoonId.Undertow);
        return m;
    }

    /// <summary>Called after the player's hit lands. Applies the on-hit status effects.</summary>
    public static void OnHit(Player p, Unit u, float dmg, bool crit) {
        if (owned.Count == 0 || !u || u.dead) return;
        int lv;
        if ((lv = Level(BoonId.KindlingStrikes)) > 0) {
            bool wasBurning = u.burnT > 0;
            u.burnT = 3f;
            // Burn is refreshed to 3 s and keeps the stronger value. A 60-damage hit at level 3
            // gives 60 × 0.25 × 3 / 3 = 15 per second, or 45 over 3 s.
            u.burnDps = Mathf.Max(u.burnDps, dmg * 0.25f * lv / 3f);
            u.dotSource = p;
            if (!wasBurning) Fx.Fire(u.Pos + Vector3.up * 0.6f, 4, 0.3f, 1f, 0.2f);
        }
        if ((lv = Level(BoonId.Frostbite)) > 0) {
            // Kindling Strikes runs first, so a burn applied by this same hit already counts for
            // Steamstorm.
            bool wasBurning = u.burnT > 0;
            u.slowT = Mathf.Max(u.slowT, 1.5f);
            u.slowAmt = Mathf.Max(u.slowAmt, 0.3f);
            // Level 3 freezes 36% of the time. Bosses never freeze, and rare units are rooted for
            // only 0.5 s.
            if (!u.isBoss && Random.value < 0.12f * lv) {
                u.rootT = Mathf.Max(u.rootT, u.rare ? 0.5f : 1.0f);
                u.frozen = true;
                Fx.Frost(u.Pos + Vector3.up, 10, u.radius);
            }
            if (wasBurning && Has(BoonId.Steamstorm)) Steam(p, u.Pos);
        }
        if ((lv = Level(BoonId.Undertow)) > 0) {
            u.wetT = Mathf.Max(u.wetT, 3f);
        }
        if ((lv = Level(BoonId.Venom)) > 0) {
            // Undertow has already set wetT on this hit, so Bog Rot's doubling applies on the
            // first Venom hit when Undertow is owned.
            float per = W(p) * 0.2f * lv * ((Has(BoonId.BogRot) && u.wetT > 0) ? 2f : 1f);
            u.bleedT = 4f;
            // Each hit adds half of per, up to 4 × per. With per = 10, hits stack 5, 10, 15 … and
            // stop at 40.
            u.bleedDps = Mathf.Min(u.bleedDps + per * 0.5f, per * 4f);
            u.dotSource = p;
            if (Random.value < 0.3f) Fx.Smoke(u.Pos + Vector3.up * 0.5f, 2, 0.3f, new Color(0.45f, 0.85f, 0.25f, 0.6f));
        }
        // While a unit is Wet and burning, each hit grows its burn by 2%, up to half of W. A burn
        // already above that cap is left unchanged.
        if (Has(BoonId.BogRot) && u.wetT > 0 && u.burnT > 0) u.burnDps = Mathf.Max(u.burnDps, Mathf.Min(u.burnDps * 1.02f, W(p) * 0.5f));
        // Wet targets always arc when Conductive Waters is owned. Otherwise the chance is 25%, and
        // both cases wait for the cooldown. Level 1 gives 2 jumps, and Conductive Waters adds 3.
        if ((lv = Level(BoonId.ChainLightning)) > 0 && chainCd <= 0) {
            bool conductive = Has(BoonId.ConductiveWaters) && u.wetT > 0;
            if (conductive || Random.value < 0.25f) {
                chainCd = 0.12f;
                Chain(p, u, dmg * 0.4f, 1 + lv + (conductive ? 3 : 0));
            }
        }
    }

    /// <summary>
    /// Hops greedily to the nearest living enemy within 6 units (36 is the squared distance) of the
    /// last unit struck. It never hits a unit twice, including the origin, and it stops early when
    /// nothing is in range.
    /// </summary>
    static void Chain(Player p, Unit from, float dmg, int jumps) {
        HashSet<Unit> hit = new HashSet<Unit> { from };
        Unit cur = from;
        for (int i = 0; i < jumps; i++) {
            Unit best = null;
            float bd = 36f;
            foreach (Unit u in Unit.All) {
                if (!u || u.dead || u.team != Team.Enemy || u.isProp || hit.Contains(u)) continue;
                float d = (u.Pos - cur.Pos).sqrMagnitude;
                if (d < bd) { bd = d; best = u; }
            }
            if (!best) break;
            hit.Add(best);
            Bolt(cur.Pos + Vector3.up, best.Pos + Vector3.up);
            float d2 = dmg;
            // Ice Storm triples the damage on a frozen unit and clears its frozen flag, so it
            // shatters only once.
            if (best.frozen && Has(BoonId.IceStorm)) {
                d2 *= 3f;
                best.frozen = false;
                Fx.Frost(best.Pos + Vector3.up, 20, best.radius + 0.4f);
                Hud.Float(best.Pos + Vector3.up * (best.height + 0.5f), "SHATTER", Art.Hex("bff0ff"), 0.8f);
            }
            best.Damage(new Hit { amount = d2, source = p, element = Element.Arcane, sfx = "", dir = best.Pos - cur.Pos, knock = 2f });
            cur = best;
        }
        Sfx.Play("magic", 0.35f, 0.2f);
    }

    static void Bolt(Vector3 a, Vector3 b) {
        // a quick jittery line of short-lived motes
        Color c = PatronColor(Patron.Storm);
        // Gives about two segments per unit of length, with at least 3. The two endpoints are
        // never jittered.
        int segs = Mathf.Max(3, Mathf.RoundToInt((b - a).magnitude * 2f));
        for (int k = 0; k <= segs; k++) {
            Vector3 p = Vector3.Lerp(a, b, k / (float)segs) + (k > 0 && k < segs ? UnityEngine.Random.insideUnitSphere * 0.25f : Vector3.zero);
            Fx.Glow(p, c, 1, 0.01f, 0f, 0.1f, 0.18f);
        }
        ImpactFlash.Spawn(b, c, 0.6f, 0.08f, false);
    }

    static void Steam(Player p, Vector3 at) {
        Fx.Steam(at + Vector3.up * 0.5f, 18, 1.4f);
        ImpactFlash.Spawn(at + Vector3.up, Color.white, 1.2f, 0.12f, false);
        // Hits everything Combat.Circle selects within 2.6 units for 60% of W.
        Combat.Circle(at, 2.6f, Team.Player, v => v.Damage(new Hit { amount = W(p) * 0.6f, source = p, element = Element.Water, sfx = "", dir = v.Pos - at, knock = 4f }));
    }

    /// <summary>Called when an enemy dies; applies Healing Rain and Wildfire.</summary>
    public static void OnKill(Player p, Unit u) {
        // Healing Rain heals 3% of max life per level on every kill.
        if (owned.Count == 0 || !u) return;
        int lv;
        if ((lv = Level(BoonId.HealingRain)) > 0) { p.Heal(p.maxHp * 0.03f * lv, true); Fx.Drip(p.Pos + Vector3.up * 2f, 0.4f); }
        if (Has(BoonId.Wildfire) && (u.burnT > 0 || u.bleedT > 0)) {
            // These values are copied before the callback runs, so the spread uses the dead unit's
            // DoT strength, and a target keeps the stronger of its own and the spread value.
            float burn = u.burnDps, venom = u.bleedDps;
            Fx.FireSpray(u.Pos, Vector3.up, 10, 6f, 0.4f, 0.2f);
            Combat.Circle(u.Pos, 4f, Team.Player, v => {
                if (burn > 0) { v.burnT = 3f; v.burnDps = Mathf.Max(v.burnDps, burn); v.dotSource = p; }
                if (venom > 0) { v.bleedT = 4f; v.bleedDps = Mathf.Max(v.bleedDps, venom); v.dotSource = p; }
                Fx.Fire(v.Pos + Vector3.up * 0.5f, 3, 0.3f, 1f, 0.2f);
            });
        }
    }

    // movement-driven ---------------------------------------------------------

    public static void OnDashStart(Player p) {
        int lv;
        // The shield is set to the larger of the current shield and the new one, so dashing again
        // does not stack it.
        if ((lv = Level(BoonId.GlacialAegis)) > 0) {
            p.shield = Mathf.Max(p.shield, p.maxHp * 0.06f * lv);
            Fx.Frost(p.Pos + Vector3.up, 10, 0.6f);
        }
    }

    public static void OnDashTick(Player p, HashSet<Unit> zapped) {
        int lv;
        // A fire field is dropped only every third frame, which spaces out the trail.
        if ((lv = Level(BoonId.PhoenixDash)) > 0 && Time.frameCount % 3 == 0)
            GroundField.Spawn(p.Pos, 1.1f, W(p) * 0.35f * lv, 3f, Element.Fire, Team.Player, p, false, true);
        if ((lv = Level(BoonId.StaticStep)) > 0) {
            Combat.Circle(p.Pos, 1.6f, Team.Player, u => {
                // The caller's set lets each unit be zapped at most once for as long as that set
                // is kept.
                if (!zapped.Add(u)) return;
                Bolt(p.Pos + Vector3.up, u.Pos + Vector3.up);
                u.Damage(new Hit { amount = W(p) * 0.8f * lv, source = p, element = Element.Arcane, sfx = "magic", dir = u.Pos - p.Pos, knock = 3f });
            });
        }
    }

    // damage taken --------------------------------------------------------------

    static bool thorning;

    /// <summary>A hit landed on the player; Bramble Hide answers with thorns.</summary>
    public static void OnDamaged(Player p, Unit attacker) {
        // This blocks re-entry: if damaging the attacker leads back into OnDamaged, no second
        // thorn hit fires. The finally block resets the flag even if Damage throws.
        if (thorning) return;
        int lv;
        // The player's own damage never triggers thorns.
        if ((lv = Level(BoonId.BrambleHide)) > 0 && attacker && !attacker.dead && attacker != (Unit)p) {
            thorning = true;
            try { attacker.Damage(new Hit { amount = W(p) * 1.2f * lv, source = p, element = Element.Poison, sfx = "", dir = attacker.Pos - p.Pos, knock = 4f }); }
            finally { thorning = false; }
            Fx.Burst(attacker.Pos + Vector3.up, PatronColor(Patron.Thorn), 8, 5f, 0.14f, 0.5f, 0.6f);
        }
    }

    /// <summary>Call once per frame for the local player only.</summary>
    public static void Tick(Player p, float dt) {
        // Ghosts skip all of Tick, including the chain cooldown.
        if (p && p.ghost) return;
        // In an online session with remote players, the drafting player is kept invulnerable.
        // Unscaled time is used so the auto-pick still fires when the time scale is changed.
        if (Choosing && p && Net.Connected && Net.Remotes.Count > 0) {
            if (!choosingShared) { choosingShared = true; offeredAt = Time.unscaledTime; }
            // everyone else is fighting; don't get skewered mid-draft
            p.invuln = Mathf.Max(p.invuln, 0.2f);
            // When the configured time runs out, a random offer is picked.
            if (Time.unscaledTime - offeredAt > LiveConfig.F("boons.autopick", 12f, 4f, 60f)) Pick(Random.Range(0, offer.Count));
        } else choosingShared = false;
        // cooldowns
        chainCd -= dt;
        if (owned.Count == 0 || !p) return;
        // a faint aura of the active boons, a few particles a second
        auraT -= dt;
        // Every 0.25 s one randomly chosen owned boon emits a glow that circles the player at
        // radius 0.8. A duo uses either of its two colors.
        if (auraT <= 0) {
            auraT = 0.25f;
            int n = 0;
            // A dictionary cannot be indexed, so the loop counts up to the chosen position.
            int pick = Random.Range(0, owned.Count);
            foreach (var kv in owned) {
                if (n++ == pick) {
                    Def d = Get(kv.Key);
                    float a = Time.time * 3f;
                    Fx.Glow(p.Pos + new Vector3(Mathf.Cos(a), 0.4f, Mathf.Sin(a)) * 0.8f, PatronColor(Random.value < 0.5f ? d.patron : d.patron2), 1, 0.02f, 1.5f, 0.07f, 0.6f);
                }
            }
        }
    }
}
}
