/*
 * Runs the Ranger's bow kit: Init fills the ability slots, Fire dispatches slots 0, 3, 4 and 5,
 * the charge hooks drive Power Shot, and the dash and counter hooks cover Vault and Counter
 * Volley. Hunter's Mark ties several members together. A Power Shot hit sets marked and markT
 * through Mark, CritChanceExtra reads them, Tick counts them down and moves the marker, and OnKill
 * claims the reward. A Vault sets p.dashEndTime, which opens a 0.4 s window in which slot 0 fires
 * Snipe instead of Quick Shot. DashStart sets foxShots, which QuickShot then spends. The bow
 * affinity is captured in chargeAff when a charge starts and is used and cleared on release.
 */
using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Ranger: ranged, kiting, control.</summary>
    public class RangerKit : ClassKit
    {
        public override PlayerClass Class => PlayerClass.Ranger;
        public override string Title => "Ranger";
        public override string Role => "Ranged · Kiting · Control";
        public override string Lore => "A hunter of the Lumen woods. Strikes from afar, slips away with a vault, and pins foes with thorn traps.";
        public override WeaponKind Weapon => WeaponKind.Bow;
        public override OffhandKind Offhand => OffhandKind.Quiver;
        public override Color HitColor => Art.Hex("c8e6ff");
        public override float BasicMoveMul => 0.8f;

        public override HumanoidStyle Style => new HumanoidStyle
        {
            skin = Art.Hex("f1c9a5"), tunic = Art.Hex("3f7a45"), pants = Art.Hex("5a4632"), accent = Art.Hex("2c5a3a"),
            hair = Art.Hex("6a3a20"), head = HeadKind.Hood, cape = true, scale = 1f, softCorners = true, reference05 = true
        };

        /// <summary>
        /// Number of triple-arrow Quick Shots still owed. DashStart sets it to 3 when the Fox Cloak
        /// power is held, and each QuickShot spends one.
        /// </summary>
        int foxShots;

        // Hunter's Mark: Power Shot marks a foe (+25% crit from you), killing the marked foe
        // refunds half Power Shot's cooldown and 20 energy.
        Unit marked;
        /// <summary>
        /// Seconds of mark remaining. Mark sets it to 6, Tick lowers it, and CritChanceExtra only
        /// grants the bonus while it is above zero.
        /// </summary>
        float markT;
        /// <summary>
        /// Marker built once on the first Mark and then reused. Tick only moves it, scales it and
        /// toggles it on or off.
        /// </summary>
        Transform markVis;

        /// <summary>
        /// Slot indices matter elsewhere: Fire switches on them, and OnKill halves a[1].cdLeft.
        /// Slot 1 must therefore stay Power Shot.
        /// </summary>
        public override void Init()
        {
            a[0] = Ab("Quick Shot", "LMB", "arrow", Art.Hex("c8e6ff"), "Fire a swift arrow. Hold to keep shooting.", 0f, 0.16f, 0.20f);
            a[0].scalesWithAttackSpeed = true;
            // The mark text is appended to desc after Ab builds the entry, so it reads as a second
            // paragraph under the base description.
            a[1] = Ab("Power Shot", "RMB", "charged", Art.Hex("7fd8ff"), "Hold to charge a piercing arrow that grows stronger, longer and faster.", 4.5f, 0f, 0.25f); a[1].desc += "\nHits at half charge or more apply HUNTER'S MARK: +25% crit chance against it; killing it refunds half the cooldown and 20 energy."; a[1].charge = true;
            a[1].exCost = 25; a[1].exDesc = "EX (Shift): the arrow explodes on every enemy it pierces.";
            a[2] = Ab("Vault", "Space", "roll", Art.Hex("b6ffb0"), "Quick invulnerable dash that looses a Parting Shot (3 arrows). Attack right after it for an instant SNIPE (piercing, always crits).", 4.5f, 0.15f, 0.20f);
            a[2].exCost = 25; a[2].exDesc = "EX (Shift+Space): GRAPPLE ARROW - zip to the enemy you hit and kick it (stun), or to wherever the arrow lands. Attack after it for a Snipe.";
            a[3] = Ab("Volley", "Q", "fan", Art.Hex("ffe08a"), "Fire a fan of 7 arrows.", 6f, 0.2f, 0.25f);
            a[3].exCost = 25; a[3].exDesc = "EX (Shift): 13 frost-tipped arrows that slow.";
            a[4] = Ab("Thorn Trap", "E", "trap", Art.Hex("d6a36a"), "Throw a trap that roots and wounds enemies.", 9f, 0.15f, 0.20f);
            a[4].exCost = 25; a[4].exDesc = "EX (Shift): three traps in a line.";
            a[5] = Ab("Phoenix", "R", "rain", Art.Hex("ff5ae0"), "ULTIMATE: loose a phoenix of living light that tears through every enemy in its path, scorches a trail into the ground and explodes at the end.\nYour BOW shapes it: its element sets the colour and the trail (fire burns, frost freezes, water soaks, storm crackles, none = plasma) and its rarity sets the power and size. Mythic bows send it back for a second pass.", 18f, 0.35f, 0.3f);
            a[5].energyCost = 100;
            a[6] = Ab("Counter Volley", "F", "shield", Art.Hex("ffd34a"), "Defensive stance: if struck, negate the hit and answer with 3 piercing arrows.", 8f, 0.15f, 0.20f);
        }

        /// <summary>
        /// The Ranger has no windup effect.
        /// </summary>
        public override void OnWindup(int slot, bool ex, float dur) { }

        /// <summary>
        /// Applies or refreshes Hunter's Mark. Re-marking the current target skips the floating
        /// text and sound and just resets the timer to 6 s.
        /// </summary>
        void Mark(Unit u)
        {
            // The text sits 0.6 above the unit's height, so it scales with tall enemies.
            if (marked != u) { Hud.Float(u.Pos + Vector3.up * (u.height + 0.6f), "MARKED", Art.Hex("ff5a4a"), 0.8f); Sfx.Play("trap", 0.4f, 0.08f); }
            marked = u; markT = 6f;
            if (!markVis)
            {
                var root = new GameObject("HuntersMark");
                // Uses the shell material when FxArt has loaded and falls back to a plain emissive
                // material otherwise.
                Material m = FxArt.Ready
                    ? FxArt.Shell(Art.Hex("ff5a4a"), 0.6f, 1.3f, 1.9f, 0.85f)
                    : Art.Mat("white", Art.Hex("ff5a4a"), new Color(3f, 0.6f, 0.4f), 0.05f);
                // Four ticks spaced 90° apart on a 0.45 ring. The yaw of -ang+90 points each box's
                // long z axis outward. For i=0 the tick sits at (0.45,0,0) with yaw 90°, so its
                // length runs along x. For i=1 it sits at (0,0,0.45) with yaw 0°, so its length
                // runs along z.
                for (int i = 0; i < 4; i++)
                {
                    float ang = i * Mathf.PI / 2f;
                    var mb = new MeshBuilder();
                    mb.Box(Vector3.zero, new Vector3(0.08f, 0.08f, 0.3f));
                    Art.MeshObject("tick", mb.Build("markTick"), m, root.transform, new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.45f, false).transform.localRotation = Quaternion.Euler(0f, -ang * Mathf.Rad2Deg + 90f, 0f);
                }
                markVis = root.transform;
            }
        }

        /// <summary>
        /// Adds 0.25 crit chance only against the currently marked unit while its timer runs. A
        /// null target or any other unit gets 0.
        /// </summary>
        public override float CritChanceExtra(Unit target) { return target != null && target == marked && markT > 0 ? 0.25f : 0f; }

        /// <summary>
        /// Draws the Ranger's hit sparks, plus extra layers as p.Prowess rises.
        /// </summary>
        public override void HitFx(Unit u, Vector3 at, Vector3 dir, bool crit, float power)
        {
            // Flattens the hit direction. If it is nearly vertical (squared length 0.01 or less),
            // it uses the player's facing instead so the spray still has a direction.
            Vector3 flat = dir; flat.y = 0; flat = flat.sqrMagnitude > 0.01f ? flat.normalized : p.transform.forward;
            Vector3 front = at + flat * Mathf.Max(0.2f, u.radius * 0.8f);
            // Particle count is 3 + round(power×4). For example, power 1 gives 7 particles and
            // power 0.5 gives 5.
            Fx.Spray(front, flat + Vector3.up * 0.15f, Art.Hex("e6f4ff"), 3 + Mathf.RoundToInt(power * 4), 9 + power * 4f, 0.20f, 0.06f, 0.22f);
            // Nature affinity: a faint green puff at the strike.
            if (Random.value < 0.6f) Fx.Glow(at, Art.Hex("b6ffb0"), 1, 0.1f, 0.6f, 0.07f, 0.45f);
            if (crit) Fx.Ring(at - Vector3.up * (u.height * 0.55f), Art.Hex("e6fbff"), 0.2f, 10, 3f, hot: false, size: 0.08f);
            float prowess = p.Prowess;
            // Below 0.3 prowess only the base sparks show. From 0.3 an affinity glow is added, and
            // from 0.6 a second spray is added too.
            if (prowess < 0.3f) return;
            Affinity aff = p.Aff;
            Fx.Glow(at, aff.glow, 1 + Mathf.RoundToInt(prowess * 3), 0.25f, 1.0f, 0.08f, 0.5f);
            if (prowess >= 0.6f) Fx.Spray(front, flat, aff.glow, 2 + Mathf.RoundToInt(power * 3), 11f, 0.15f, 0.07f, 0.25f);
        }

        /// <summary>
        /// Claims the mark. Killing any unit other than the marked one does nothing here.
        /// </summary>
        public override void OnKill(Unit u)
        {
            if (u != marked) return;
            // Halves the remaining Power Shot cooldown, so 3 s left becomes 1.5 s. Energy gains 20
            // but caps at 100, so 90 becomes 100.
            a[1].cdLeft *= 0.5f; p.energy = Mathf.Min(100f, p.energy + 20f);
            Hud.Float(p.Pos + Vector3.up * 2.6f, "MARK CLAIMED", Art.Hex("ff9a7a"), 0.9f);
            // Clearing the mark stops CritChanceExtra and a later OnKill from matching this unit
            // again.
            ImpactFlash.Spawn(u.Pos + Vector3.up, Art.Hex("ff5a4a"), 1.4f, 0.14f, false); marked = null; markT = 0f;
        }

        public override void Tick(float dt)
        {
            // markT may go slightly below zero. Every reader only checks whether it is above zero.
            if (markT > 0) markT -= dt;
            // The marker shows only while the unit exists, is alive and the timer is running.
            var showMark = marked && !marked.dead && markT > 0;
            // In the last 1.5 s the marker blinks between 1.0 and 0.7 scale, with markT×6 wrapping
            // every 1/6 s. Its size is max(0.8, radius×1.4), so radius 1 gives 1.4. Rotation steps
            // 15° six times per second instead of spinning smoothly.
            if (markVis) { markVis.gameObject.SetActive(showMark); if (showMark) { markVis.position = marked.Pos + Vector3.up * (marked.height + 0.35f); float blink = markT < 1.5f && Mathf.Repeat(markT * 6, 1f) < 0.5f ? 0.7f : 1f; markVis.localScale = Vector3.one * blink * Mathf.Max(0.8f, marked.radius * 1.4f); markVis.rotation = Quaternion.Euler(0, Mathf.Floor(Time.time * 6) * 15f, 0); } }
            // Dropping the reference once the mark lapses or the foe dies means OnKill will not
            // treat that unit as marked.
            if (!showMark) marked = null;
            // Vault wake: a glow trails the weapon tip for a moment after the dash.
            if (Time.time - p.dashEndTime < 0.4f && p.rig && p.rig.weaponTip && Time.frameCount % 2 == 0)
                Fx.Glow(p.rig.weaponTip.position, Art.Hex("ffe08a"), 2, 0.1f, 0.4f, 0.1f, 0.3f);
        }

        /// <summary>
        /// Quick Shot colour. It stays pale blue below 0.35 prowess, then blends toward the bow's
        /// glow by (prowess−0.35)×0.7. For example, prowess 1 blends about 45%.
        /// </summary>
        Color ShotColor
        {
            get { float prowess = p.Prowess; return prowess < 0.35f ? Art.Hex("c8e6ff") : Color.Lerp(Art.Hex("c8e6ff"), p.Aff.glow, (prowess - 0.35f) * 0.7f); }
        }

        public override void Fire(int slot, bool ex)
        {
            // Only slots 0, 3, 4 and 5 are handled here.
            switch (slot)
            {
                case 0:
                    // Within 0.4 s of a dash ending, a left click becomes Snipe.
                    if (Time.time - p.dashEndTime < 0.4f) Snipe(); else QuickShot();
                    break;
                // Aim is read once per call and copied into each coroutine. With Eternal Rain, the
                // second volley fires 0.25 s later in the same direction even if the player turns.
                case 3: p.StartCoroutine(Volley(ex, Aim, 0f)); if (p.Has(Power.EternalRain)) p.StartCoroutine(Volley(ex, Aim, 0.25f)); break;  // Eternal Rain: the volley returns
                case 4: Traps(ex); break;
                case 5: Phoenix.Cast(p, Aim); break;
            }
        }

        void QuickShot()
        {
            // The Gale power lets Quick Shot arrows pierce two enemies.
            int pierce = p.Has(Power.Gale) ? 2 : 0;
            if (foxShots > 0)
            {
                foxShots--;
                // Fox shots fan three green arrows at −12°, 0° and +12°. Each hits at 0.85 instead
                // of the normal 1.0.
                for (int i = -1; i <= 1; i++)
                    p.ShootArrow(Quaternion.Euler(0, i * 12f, 0) * Aim, 27, 15, Art.Hex("b6ffb0"), 1.0f, pierce,
                        (u, pr) => p.HitEnemy(u, 0.85f, pr.vel, 2.2f, Element.Physical, false, 0, 0, 0, 0, 0, 3f, 0, true));
            }
            else p.ShootArrow(Aim, 27, 15, ShotColor, 1.0f, pierce, (u, pr) => p.HitEnemy(u, 1.0f, pr.vel, 2.2f, Element.Physical, false, 0, 0, 0, 0, 0, 4f, 0, true));
            Fx.Spray(Chest + Aim * 0.6f, Aim, Art.Hex("c8e6ff"), 3, 6f, 0.3f, 0.08f, 0.15f);
            Sfx.Play("shoot", 0.55f, 0.08f);
            // Pushes the player back slightly against the aim with each shot.
            p.vel -= Aim * 0.8f; if (p.rig) p.rig.recoil = 0.7f;
        }

        /// <summary>
        /// chargeAff holds the bow affinity captured when a Power Shot charge begins. fullPinged
        /// makes the full-charge cue play once per charge.
        /// </summary>
        Affinity chargeAff; bool fullPinged;

        public override void OnChargeStart(int slot, bool ex)
        {
            // Only slot 1 charges.
            if (slot != 1) return;
            chargeAff = Affinity.For(p); fullPinged = false;
        }

        /// <summary>
        /// Runs every frame while charging, where c is the charge fraction from 0 to 1. It draws
        /// sparks that tighten as c grows, then the element's own effect.
        /// </summary>
        public override void OnChargeTick(int slot, float c)
        {
            var aff = chargeAff;
            // A default affinity has a null adj, which means OnChargeStart did not capture one. In
            // that case it is fetched now and stored.
            if (aff.adj == null) aff = chargeAff = Affinity.For(p);
            // Sparks collapsing inward onto the arrow, then the bow's own element adds its effect.
            Vector3 tip = p.rig && p.rig.weaponTip ? p.rig.weaponTip.position : Chest + Aim * 0.6f;
            Vector3 str = p.rig && p.rig.bowString ? p.rig.bowString.position : Chest + Aim * 0.7f;
            if (Time.frameCount % 2 == 0)
            {
                // Sparks spawn on a sphere that shrinks from 1.6 to 0.5 with charge. At c=0.5 the
                // radius is 1.05.
                float dist = Mathf.Lerp(1.6f, 0.5f, c);
                Vector3 from = str + Random.onUnitSphere * dist;
                Fx.Spray(from, (str - from).normalized, Random.value < 0.4f ? aff.core : aff.glow, 1, 3 + c * 6f, 0.03f, 0.06f + c * 0.04f, 0.25f);
            }
            // Storm and plasma override the element. They get codes 9 and 8, and any other bow
            // uses its element's numeric value.
            int kind = aff.storm ? 9 : (aff.plasma ? 8 : (int)aff.el);
            switch (kind)
            {
                case 1: // Fire: small embers streaming back off the forming arrow
                    if (Random.value < 0.25f + c * 0.5f) Fx.Fire(str, 1, 0.12f + c * 0.15f, 0.8f, 0.10f + c * 0.08f);
                    break;
                case 2: // Frost: cold shards gathering
                    if (Random.value < 0.15f + c * 0.35f) Fx.Frost(str, 1, 0.2f + c * 0.3f);
                    break;
                case 4: // Water: a wisp of mist circling the arrow
                    if (Time.frameCount % 3 == 0)
                    {
                        float t = Time.time * 9;
                        Fx.Glow(str + new Vector3(Mathf.Cos(t), Mathf.Sin(t * 0.7f) * 0.5f, Mathf.Sin(t)) * (0.5f - c * 0.25f), aff.glow, 1, 0.02f, 0, 0.08f, 0.35f);
                    }
                    break;
                case 9: // Storm: at higher charge, faint arcs crackling at the draw
                    if (c > 0.25f && Random.value < 0.08f + c * 0.15f) Bolt.Spawn(tip + Random.insideUnitSphere * 0.5f, str, 0.05f + c * 0.05f, 0.08f);
                    break;
                case 8: // Plasma: two glows orbiting the arrow
                    if (Time.frameCount % 2 == 0)
                        for (int i = 0; i < 2; i++)
                        {
                            float ang = Time.time * (i == 0 ? 11 : -8) + i * 3;
                            float rad = Mathf.Lerp(0.7f, 0.25f, c);
                            Vector3 side = Vector3.Cross(Vector3.up, Aim).normalized;
                            Fx.Glow(str + (side * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang)) * rad, i == 0 ? aff.glow : aff.deep, 1, 0.01f, 0, 0.07f, 0.25f);
                        }
                    break;
                default: // Nature: leaf sparkle gathering
                    if (c > 0.3f && Time.frameCount % 2 == 0) Fx.Magic(str, aff.glow, 1, 0.15f + c * 0.3f, -0.5f, 0.08f);
                    break;
            }
            // Uses 0.999 rather than 1 so a charge that tops out fractionally short still counts
            // as full.
            if (c >= 0.999f && !fullPinged)
            {
                fullPinged = true;
                Hud.Tip("affinity", "Weapon affinity", "Your bow shapes your shots and your ultimate: its element sets the colour and effect, its rarity sets the power.", "ff5ae0");
                ImpactFlash.Spawn(str, aff.core, 0.9f * aff.size, 0.10f, false);
                Fx.Ring(str - Vector3.up * 0.9f, aff.glow, 0.3f, 16, 4f, hot: false, size: 0.08f);
                Sfx.Play("charge", 0.45f, 0.08f);
            }
        }

        /// <summary>
        /// Fires the charged Power Shot. It pierces up to 999 enemies, and its damage, size and
        /// effects scale with c.
        /// </summary>
        public override void ReleaseCharge(int slot, float c, bool ex)
        {
            // A full charge hits harder and finishes in a burst; with Hawk's Eye it always crits.
            bool full = c >= 0.999f;
            bool hawk = full && p.Has(Power.HawkEye);
            // Uses the affinity captured at charge start and then resets it to default, so the
            // next charge captures afresh.
            var aff = chargeAff.adj != null ? chargeAff : Affinity.For(p); chargeAff = default;
            // Affinity: the bow's power raises the damage.
            float coef = (1.3f + 2.7f * c) * Mathf.Lerp(1f, aff.power, 0.6f);
            Element el = aff.el;
            Color col = full ? Color.Lerp(aff.glow, aff.core, 0.5f) : aff.glow;
            // Declared outside the hit callback, so every enemy this piercing arrow hits shares
            // one storm chain budget through ElementOnHit.
            int chains = 0;
            var shot = p.ShootArrow(Aim, 28 + 18 * c, 14 + 7 * c, col, 1.2f + c * 0.8f, 999,
                (u, b) =>
                {
                    // Props and dead units are never marked. Each new hit at half charge or more
                    // moves the mark to that unit.
                    if (c >= 0.5f && !u.dead && !u.isProp) Mark(u); // Hunter's Mark on a 50%+ charge
                    bool frost = el == Element.Frost && !aff.storm;
                    p.HitEnemy(u, coef, b.vel, 4f + 9f * c * (el == Element.Water ? 1.5f : 1f), el, hawk, full ? 0.07f : 0.02f, hawk ? 1 : 0, frost & full ? 1 : 0, frost ? 0.45f : 0, frost ? 2f : 0, 6f, 0, true);
                    // Water soaks the target for a while.
                    if (el == Element.Water && !p.ghost) u.wetT = Mathf.Max(u.wetT, 4f);
                    ElementOnHit(aff, u, c, full, ref chains);
                    // The EX burst happens at each pierced enemy. It hits others within 2.6 but
                    // not the enemy the arrow struck.
                    if (ex)
                    {
                        Vector3 at = u.Pos;
                        ImpactFlash.Spawn(at + Vector3.up, Art.Hex("7fd8ff"), 1.8f, 0.15f, true);
                        Fx.Ring(at, Art.Hex("7fd8ff"), 0.5f, 20, 6f, hot: true, size: 0.16f);
                        Combat.Circle(at, 2.6f, Team.Player, v => { if (v != u) p.HitEnemy(v, 0.9f, v.Pos - at, 5f, Element.Physical, false, 0, 0, 0, 0, 0, 3f, 0, true); });
                        Sfx.Play("boom", 0.4f);
                    }
                });
            // Hit radius grows from 0.45 at no charge to 0.70 at full charge.
            shot.radius = 0.45f + c * 0.25f;
            // The trail picks fire or frost particles only for plain fire or frost bows. Storm,
            // plasma and other elements get affinity glows.
            shot.onTick = b =>
            {
                Vector3 pos = b.transform.position + Vector3.up * 1.15f;
                if (aff.el == Element.Fire && !aff.storm && !aff.plasma) { if (Random.value < 0.5f + c * 0.4f) Fx.Fire(pos, 1, 0.1f, 0.6f, 0.12f); }
                else if (aff.el == Element.Frost && !aff.storm) { if (Random.value < 0.4f) Fx.Frost(pos, 1, 0.2f); }
                else if (Random.value < 0.4f + c * 0.4f) Fx.Glow(pos, Random.value < 0.5f ? aff.glow : aff.deep, 1, 0.08f, 0.2f, 0.1f, 0.4f);
            };
            Sfx.Play(full ? "crit" : "shoot", 0.8f); PixelCamera.Shake(0.1f + c * 0.25f);
            ImpactFlash.Spawn(Chest + Aim * 0.8f, col, 0.6f + c, 0.12f, full);
            if (full) Fx.Spray(Chest + Aim * 0.8f, Aim, aff.core, 16, 10f, 0.35f, 0.12f, 0.4f);
            // Recoil grows with charge, from 2 to 6 along the aim.
            p.vel -= Aim * (2f + 4f * c); if (p.rig) p.rig.recoil = 0.8f + c * 0.6f;
        }

        // ---- Weapon-element aspect on a Power Shot hit ----
        void ElementOnHit(Affinity a, Unit u, float c, bool full, ref int chains)
        {
            // Returns early if the struck unit has already been destroyed.
            if (!u) return;
            Vector3 center = u.Pos + Vector3.up * u.height * 0.6f;
            if (a.storm)
            {
                // A full charge allows 4 chains and a partial charge allows 2. The count persists
                // across the arrow's hits, so later pierced enemies may chain nothing.
                int maxChains = full ? 4 : 2;
                foreach (var e in Enemy.Active)
                {
                    if (chains >= maxChains) return;
                    if (!e || e.dead || e == u) continue;
                    // Only enemies within 6 units of the struck unit can be chained.
                    if ((e.Pos - u.Pos).magnitude > 6f) continue;
                    chains++;
                    Bolt.Spawn(center, e.Pos + Vector3.up * e.height * 0.6f, 0.12f, 0.14f);
                    p.HitEnemy(e, 0.6f * a.power, e.Pos - u.Pos, 2f, Element.Arcane, false, 0, 0.25f, 0, 0, 0, 3f, 0, true);
                }
            }
            else if (a.plasma)
            {
                // Plasma bursts only at half charge or more. The radius is 1.4+c, so 2.4 at full
                // charge, and the burst skips the struck unit.
                if (c >= 0.5f)
                {
                    ImpactFlash.Spawn(center, a.glow, 0.9f + c * 0.6f, 0.1f, false);
                    Combat.Circle(u.Pos, 1.4f + c, Team.Player, v =>
                    {
                        if (v != u) p.HitEnemy(v, 0.5f * a.power, v.Pos - u.Pos, 3f, Element.Arcane, false, 0, 0, 0, 0, 0, 3f, 0, true);
                    });
                }
            }
            else if (a.el == Element.Fire && full)
            {
                Fx.Fire(center, 8, 0.6f, 1.6f, 0.22f);
                // This fire burst does not exclude u, so the struck unit is hit again by the
                // flames.
                Combat.Circle(u.Pos, 2.4f, Team.Player, v => p.HitEnemy(v, 0.7f * a.power, v.Pos - u.Pos, 4f, Element.Fire, false, 0, 0, 0, 0, 0, 3f, 0, true));
            }
            else if (a.el == Element.Frost && full) Fx.Frost(center, 12, 0.8f);
            else if (a.el == Element.Water) Fx.Burst(center, a.glow, 8, 5f, size: 0.1f, life: 0.4f, up: 0.6f);
        }

        /// <summary>
        /// Fires one fan of arrows after an optional delay. Eternal Rain uses the delay for its
        /// repeat.
        /// </summary>
        IEnumerator Volley(bool ex, Vector3 dir, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            int count = ex ? 13 : 7; float spread = ex ? 70f : 50f;
            Color col = ex ? Elements.Color(Element.Frost) : Art.Hex("ffe08a");
            for (int i = 0; i < count; i++)
            {
                // Spreads the arrows evenly from −spread/2 to +spread/2. With 7 arrows over 50°,
                // they fall 8.33° apart from −25° to +25°. The EX version puts 13 arrows over 70°,
                // about 5.83° apart. count−1 is never zero here.
                float ang = -spread / 2f + (spread * i / (count - 1));
                p.ShootArrow(Quaternion.Euler(0, ang, 0) * dir, 24, 11, col, 0.9f, 0,
                    (u, b) => p.HitEnemy(u, 0.75f, b.vel, 3f, ex ? Element.Frost : Element.Physical, false, 0, 0, 0, ex ? 0.4f : 0, ex ? 2f : 0, 2f, 0, true));
            }
            Sfx.Play("shoot", 0.8f); Sfx.Play("dash", 0.3f);
            ImpactFlash.Spawn(Chest + dir * 0.8f, col, 1f, 0.1f, false); PixelCamera.Shake(0.15f);
            p.vel -= dir * 3f; if (p.rig) p.rig.recoil = 1.2f;
        }

        /// <summary>
        /// Live traps from this kit, oldest first. Throw keeps it at five or fewer.
        /// </summary>
        readonly System.Collections.Generic.List<Trap> traps = new System.Collections.Generic.List<Trap>();

        void Traps(bool ex)
        {
            // Traps land at the aim point, limited by AimPoint to 9 units.
            Vector3 target = AimPoint(9f);
            Vector3 fwd = target - p.Pos; fwd.y = 0;
            if (ex)
            {
                // The EX throw places three traps 1.8 apart along the line perpendicular to the
                // throw. (fwd.z, 0, −fwd.x) is fwd rotated 90° on the ground plane.
                for (int i = -1; i <= 1; i++) Throw(target + new Vector3(fwd.normalized.z, 0, -fwd.normalized.x) * i * 1.8f);
            }
            else Throw(target, normal: true);
            Sfx.Play("dash", 0.3f);
        }

        void Throw(Vector3 at, bool normal = false)
        {
            // Drops entries whose trap objects have already been destroyed, so the cap counts only
            // live traps.
            traps.RemoveAll(t => t == null);
            // Destroys the oldest trap when five already exist. Each EX trap passes through here,
            // so the cap holds across all three.
            if (traps.Count >= 5) { Object.Destroy(traps[0].gameObject); traps.RemoveAt(0); }
            // Resolves the landing spot through World.Resolve before spawning.
            Vector3 spot = World.Resolve(at, 0.3f);
            traps.Add(Trap.Spawn(p, p.Pos + Vector3.up * 1.2f, spot));
            if (normal) Net.RequestDepthsPvpTrap(p, spot);
        }

        /// <summary>
        /// Fire rain over a 4.6-radius circle. It waits for the telegraph to report completion
        /// before any damage.
        /// </summary>
        IEnumerator Rain(Vector3 c)
        {
            bool done = false;
            Telegraph.Circle(c, 4.6f, 0.45f, Telegraph.PlayerColor, () => done = true);
            Sfx.Play("charge", 0.6f);
            Fx.FireSpray(Chest, Vector3.up, 20, 12, 0.2f, 0.22f);
            while (!done) yield return null;
            // Five waves, each 0.12 s of falling sparks followed by a damage pulse and a 0.28 s
            // pause. That is about 2 s in total after the telegraph.
            for (int wave = 0; wave < 5; wave++)
            {
                for (int i = 0; i < 26; i++)
                {
                    var off = Random.insideUnitCircle * 4.6f;
                    Fx.FireSpray(c + new Vector3(off.x, 7 + Random.value * 2, off.y), Vector3.down, 1, 26f, 0.05f, 0.14f);
                }
                yield return new WaitForSeconds(0.12f);
                Combat.Circle(c, 4.6f, Team.Player, u => p.HitEnemy(u, 0.95f, u.Pos - c, 1.5f, Element.Fire, false, 0, 0, 0, 0.3f, 1f, 1f, 0, true));
                Fx.Ring(c, Art.Hex("ff9a5a"), 4.14f, 24, 1f, hot: true, size: 0.12f);
                for (int i = 0; i < 4; i++) { var off = Random.insideUnitCircle * 4.6f; ImpactFlash.Spawn(c + new Vector3(off.x, 0.3f, off.y), Art.Hex("ff9a5a"), 0.6f, 0.1f, i == 0); }
                Sfx.Play("hit", 0.6f, 0.2f); PixelCamera.Shake(0.18f);
                yield return new WaitForSeconds(0.28f);
            }
        }

        /// <summary>EX vault: a grapple arrow (rope visual); zip to the target and kick it.</summary>
        public override bool CustomDash(bool ex)
        {
            // Returns false for a normal Vault and true for the EX grapple.
            if (!ex) return false;
            Vector3 dir = p.aimDir; dir.y = 0; dir.Normalize();
            // Captured by both callbacks so that only the first event fires Zip. That event is
            // either the first enemy hit or the arrow's end.
            bool hooked = false;
            Sfx.Play("shoot", 0.9f);
            p.rig.Play(Pose.Throw, 0.2f);
            p.ShootArrow(dir, 48, 13, Art.Hex("b6ffb0"), 1.2f, 0, (u, b) =>
            {
                if (hooked) return;
                hooked = true;
                // Stops just short of the enemy, backing off by both radii plus 0.2 so the bodies
                // do not overlap.
                Zip(u.Pos - dir * (u.radius + p.radius + 0.2f), u);
            }).onEnd += b =>
            {
                if (hooked) return;
                hooked = true;
                Zip(b.transform.position, null);
            };
            return true;
        }

        /// <summary>
        /// Zips the player to a point over a short channel, then kicks the target if it is still
        /// close.
        /// </summary>
        void Zip(Vector3 to, Unit target)
        {
            // A PvP root cancels the zip before it starts and also freezes it on any later step.
            if (p.DepthsPvpRooted) return;
            // The endpoint is flattened and passed through World.DashBody24, and so is every step
            // of the channel.
            to.y = 0; to = World.DashBody24(p.Pos, to, p.radius);
            Vector3 from = p.Pos; Vector3 d = to - from; d.y = 0;
            // A grapple zip is fast, whatever the distance.
            float dur = Mathf.Clamp(d.magnitude / 32f, 0.08f, 0.35f);
            if (d.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(d);
            Color rope = Art.Hex("b6ffb0");
            Sfx.Play("dash", 0.8f);
            p.StartChannel(dur, 0, true, t =>
            {
                if (p.DepthsPvpRooted) return;
                p.transform.position = World.DashBody24(p.Pos, Vector3.Lerp(from, to, t), p.radius);
                // Rope taut to the target, trailing glow.
                var start = p.Pos + Vector3.up * 1.2f; var end = to + Vector3.up * 1.1f;
                // Five glow points spaced evenly between the player and the destination.
                for (int i = 0; i <= 4; i++) Fx.Glow(Vector3.Lerp(start, end, i / 4f), rope, 1, 0.02f, 0, 0.07f, 0.12f);
            }, () =>
            {
                // Stamps dashEndTime at arrival, so the Snipe window opens after the zip.
                Fx.Dust(p.Pos, 8, 3f, Game.CurrentMapDust); p.dashEndTime = Time.time;
                // Kicks only if the target survived and is within both radii plus 1 of where the
                // player ended up.
                if (target && !target.dead && (target.Pos - p.Pos).sqrMagnitude < (target.radius + p.radius + 1f) * (target.radius + p.radius + 1f))
                {
                    p.rig.Play(Pose.Thrust, 0.2f);
                    p.HitEnemy(target, 1.4f, d, 10, Element.Physical, false, 0.07f, 0.8f, 0, 0, 0, 3f, 0, true);
                    ImpactFlash.Spawn(target.Pos + Vector3.up, rope, 1.5f, 0.13f, true);
                    Sfx.Play("heavy", 0.7f); PixelCamera.Kick(d, 0.3f);
                }
            });
        }

        /// <summary>
        /// Runs when a normal Vault begins.
        /// </summary>
        public override void DashStart(Vector3 dir)
        {
            // Parting Shot: three arrows loosed as the Ranger vaults.
            if (p.Has(Power.FoxCloak)) foxShots = 3;
            // Parting Shot: three weak green arrows at −10°, 0° and +10°.
            for (int i = -1; i <= 1; i++)
                p.ShootArrow(Quaternion.Euler(0, i * 10f, 0) * Aim, 26, 12, Art.Hex("b6ffb0"), 0.85f, 0,
                    (u, pr) => p.HitEnemy(u, 0.6f, pr.vel, 2f, Element.Physical, false, 0, 0, 0, 0, 0, 2f, 0, true));
            Sfx.Play("shoot", 0.5f);
        }

        /// <summary>After a Vault: instantly shoot up close. Piercing, always crits.</summary>
        void Snipe()
        {
            // Always crits and pierces up to 999 enemies, with a 2.2 coefficient. Fire only calls
            // it inside the post-dash window.
            var shot = p.ShootArrow(Aim, 46, 20, Art.Hex("e6fbff"), 1.6f, 999,
                (u, b) => p.HitEnemy(u, 2.2f, b.vel, 7f, Element.Physical, true, 0.06f, 0, 0, 0, 0, 6f, 0, true));
            shot.radius = 0.55f; // a thicker arrow
            shot.onTick = b => Fx.Magic(b.transform.position + Vector3.up * 1.15f, Art.Hex("e6fbff"), 2, 0.15f, 0, 0.1f);
            ImpactFlash.Spawn(Chest + Aim * 0.9f, Art.Hex("e6fbff"), 1.4f, 0.12f, true);
            Fx.Spray(Chest + Aim * 0.8f, Aim, Art.Hex("e6fbff"), 14, 10f, 0.3f, 0.12f, 0.4f);
            Hud.Float(p.Pos + Vector3.up * 2.5f, "SNIPE!", Art.Hex("e6fbff"), 1f);
            Sfx.Play("crit", 0.8f); PixelCamera.Shake(0.2f); PixelCamera.Kick(-Aim, 0.2f);
            // Heavier recoil than Quick Shot: 3 against 0.8.
            p.vel -= Aim * 3f;
        }

        /// <summary>
        /// Runs during the dash, drawing a green eddy every other frame.
        /// </summary>
        public override void DashTick(float t)
        {
            // A green eddy follows the vault.
            if (Time.frameCount % 2 == 0) Fx.Magic(p.Pos + Vector3.up * 0.9f, Art.Hex("b6ffb0"), 2, 0.3f, 0.2f, 0.1f);
        }

        /// <summary>
        /// Gold glow while the counter stance is up.
        /// </summary>
        public override void CounterStart() { p.SetGlow(new Color(1.2f, 0.9f, 0.2f)); }

        /// <summary>
        /// Runs when the counter stance is struck: it fires three piercing arrows back at the
        /// attacker.
        /// </summary>
        public override void Riposte(Unit attacker, Hit h)
        {
            p.CounterFeedback(Art.Hex("ffd34a"), "COUNTER!");
            Vector3 toAttacker = attacker.Pos - p.Pos; toAttacker.y = 0;
            // If the attacker stands on the player, it falls back to the aim direction so
            // LookRotation gets a non-zero vector.
            if (toAttacker.sqrMagnitude < 0.01f) toAttacker = Aim;
            p.transform.rotation = Quaternion.LookRotation(toAttacker);
            for (int i = -1; i <= 1; i++)
            {
                // Three arrows 8° apart, each piercing two enemies and always critting.
                Vector3 shotDir = Quaternion.Euler(0, i * 8f, 0) * toAttacker.normalized;
                p.ShootArrow(shotDir, 30, 16, Art.Hex("ffd34a"), 1.3f, 2,
                    (u, pr) => p.HitEnemy(u, 2.2f, pr.vel, 6f, Element.Physical, true, 0.05f, 0.6f, 0, 0, 0, 4f, 0, true));
            }
        }
    }
}
