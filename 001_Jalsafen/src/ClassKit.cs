/*
 * Abstract base for a player class kit: each kit must supply its catalog entries, Init, Fire and
 * Riposte, and inherits neutral tuning (multipliers of 1, bonuses of 0), no-op hooks, a default
 * dash, and helpers that read the owning player. Subclasses override only what differs. The
 * helpers build abilities, clamp the aim to a range, and spawn a slash echo scaled by the player's
 * prowess.
 */
using UnityEngine;

namespace Jalsafen
{
    /// Base class behaviour. Everything here defaults to "plain" so a kit only
    /// states what is different about it.
    public abstract class ClassKit
    {
        /// <summary>
        /// Helpers, the counter end hook and the aim properties read this field without a null
        /// check, so it must be set before any of them run.
        /// </summary>
        public Player p;

        // Catalog
        public abstract PlayerClass Class { get; }
        public abstract string Title { get; }
        public abstract string Role { get; }
        public abstract string Lore { get; }
        public abstract HumanoidStyle Style { get; }
        public abstract WeaponKind Weapon { get; }
        public abstract OffhandKind Offhand { get; }

        public abstract void Init();
        public abstract void Fire(int slot, bool ex);
        public abstract void Riposte(Unit attacker, Hit h);

        public virtual Color HitColor { get { return Color.white; } }
        public virtual Color CounterColor { get { return Art.Hex("ffd34a"); } }
        public virtual Color TrailColor { get { return Art.Hex("e8f4ff"); } }

        public virtual Ability ExtraSlot { get { return null; } }
        public virtual bool KeepsExFlag(int slot) { return false; }
        public virtual bool ManagesCooldown(int slot) { return false; }

        // Tuning
        /// Everything above base. Kept flat and compounded in Player.
        public virtual float HpMul { get { return 1f; } }
        public virtual float ArmorBonus { get { return 0f; } }
        public virtual float CritBonus { get { return 0f; } }
        public virtual float MoveBonus { get { return 0f; } }
        public virtual float EnergyMul { get { return 1f; } }
        /// Scales every hit landed on this player. 1 is normal.
        public virtual float DamageTakenMul { get { return 1f; } }
        /// Scales outgoing damage. 1 is normal.
        public virtual float DamageMul { get { return 1f; } }
        /// Scales every swing's cadence. 1 is normal.
        public virtual float AttackSpeedMul { get { return 1f; } }
        public virtual float MoveMulExtra { get { return 1f; } }
        public virtual float BasicMoveMul { get { return 0.55f; } }
        public virtual float CounterMoveMul { get { return 0.2f; } }
        public virtual float CounterTime { get { return 0.75f; } }
        public virtual bool BasicCancelsOwnRecovery { get { return false; } }
        /// Extra crit chance on one target, rolled per hit.
        public virtual float CritChanceExtra(Unit target) { return 0f; }

        // Status line. Null when nothing is worth saying.
        public virtual string Status { get { return null; } }

        public virtual void Tick(float dt) { }

        // Hooks
        public virtual bool CanStart(int slot, bool ex) { return true; }
        public virtual bool InstantSlot(int slot) { return false; }
        public virtual void Instant(int slot, bool ex) { }
        public virtual void OnWindup(int slot, bool ex, float dur) { }
        public virtual void OnChargeStart(int slot, bool ex) { }
        public virtual void OnChargeTick(int slot, float c) { }
        public virtual void ReleaseCharge(int slot, float c, bool ex) { }

        public virtual DashInfo Dash()
        {
            // Invulnerability lasts 0.28, which outlasts the 0.2 movement by 0.08.
            return new DashInfo { distance = 7.2f, time = 0.2f, invuln = 0.28f };
        }
        public virtual void DashStart(Vector3 dir) { }
        public virtual bool CustomDash(bool ex) { return false; }
        public virtual void DashTick(float p01) { }
        public virtual void DashEnd() { }
        public virtual void OnBlink(Vector3 from, Vector3 to) { }

        public virtual void CounterStart() { }
        /// <summary>
        /// Resets the glow to black whether or not the counter succeeded; overrides that skip the
        /// base call leave the glow as they set it.
        /// </summary>
        public virtual void CounterEnd(bool success) { p.SetGlow(Color.black); }

        public virtual void OnHitDealt(Unit u, bool crit) { }
        public virtual void HitFx(Unit u, Vector3 at, Vector3 dir, bool crit, float power) { }
        public virtual int CastVariant(int slot) { return 0; }
        public virtual void GhostVariant(int slot, int variant) { }
        public virtual void OnKill(Unit u) { }
        public virtual void OnDamaged(float amount) { }
        public virtual void OnPerfectDodge(Unit from) { }
        public virtual int ExtraDashCharges { get { return 0; } }

        // Helpers
        protected Vector3 Aim { get { return p.aimDir; } }

        /// <summary>
        /// Measures the aim offset on the horizontal plane only, then caps its length at maxRange.
        /// </summary>
        protected Vector3 AimPoint(float maxRange)
        {
            Vector3 d = p.aimPoint - p.Pos;
            d.y = 0f;
            // Out of range, this returns the player's position plus the capped offset. For
            // example, with the player at the origin, an aim point of (10,0,0) and maxRange 6, it
            // returns (6,0,0). The player's own height is kept here.
            if (d.magnitude > maxRange) return p.Pos + d.normalized * maxRange;
            // In range, it returns the raw aim point with its height forced to 0.
            return new Vector3(p.aimPoint.x, 0f, p.aimPoint.z);
        }

        protected Vector3 Chest { get { return p.Pos + Vector3.up * 1.1f; } }

        protected void EchoArc(Vector3 o, Vector3 dir, float radius, float deg, float side, float tilt = 0f, float height = 1f)
        {
            float prowess = p.Prowess;
            // Below 0.45 prowess there is no echo at all.
            if (prowess < 0.45f) return;
            Affinity aff = p.Aff;
            // The echo starts 0.15 behind the origin along dir. Its radius scales by 0.86 plus 0.1
            // times prowess, so prowess 1 gives 0.96 of the radius. Its lifetime is 0.2 plus 0.08
            // times prowess, and its height is 0.94 of the height passed in.
            SlashFx.Spawn(o - dir.normalized * 0.15f, dir, radius * (0.86f + prowess * 0.1f), deg, aff.glow, side, 0.2f + prowess * 0.08f, height * 0.94f, tilt);
        }

        protected static Ability Ab(string name, string key, string icon, Color col, string desc, float cd = 0f, float windup = 0.15f, float recover = 0.2f)
        {
            // With the defaults, an ability has no cooldown, a 0.15 windup and a 0.2 recovery.
            return new Ability { name = name, key = key, icon = icon, color = col, desc = desc, cooldown = cd, windup = windup, recover = recover };
        }

        /// Energy buttons: basic, charge, dodge, dash, ex, ex charge, [opener]
        public readonly Ability[] a = new Ability[7];
    }
}
