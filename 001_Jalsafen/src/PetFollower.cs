/*
 * Creates a pet object from an encoded pet code, keeps it floating beside its owner (a Player or a
 * RemotePlayer), and lets it fight only when the owner is a Player. Spawn decodes the code into a
 * definition index, star count and shiny flag, builds and tints the model, and places it above the
 * owner. Each frame Update eases the pet toward a point beside the left arm, turns it toward the
 * owner's heading or a recently targeted foe, and picks an animation. It then runs Fight inside a
 * Ghosts.Enter scope. Fight runs the heal and shot cooldowns and passes a chosen foe to Shoot,
 * whose projectile callbacks apply effects keyed by def.shot.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>The pet on your shoulder. Visible, and fights a little on its own.</summary>
    public class PetFollower : MonoBehaviour
    {
        public static PetFollower Local;
        public int code;
        public Player owner;
        public RemotePlayer remote;
        /// <summary>
        /// idx shifts the bob phase in Update; stars scale model size, damage multiplier and heals.
        /// </summary>
        int idx, stars;
        PetDef def;
        public bool shiny;
        public CubeeModel model;
        /// <summary>
        /// vel is the SmoothDamp velocity state; Update also reads its magnitude for body tilt and
        /// walk/idle choice.
        /// </summary>
        Vector3 vel, lookDir = Vector3.forward;
        /// <summary>
        /// Both cooldowns only count down inside Fight, so time spent dead or in a safe zone does
        /// not shorten them.
        /// </summary>
        float shotCd = 1.2f;
        float healCd = 5f;
        /// <summary>
        /// Returns null when the code decodes to a negative index, so callers must check the
        /// result; if both p and rp are null, the pet starts at the origin.
        /// </summary>
        public static PetFollower Spawn(int code, Player p, RemotePlayer rp)
        {
            Pets.Decode(code, out int ii, out int st, out bool sh);
            if (ii < 0) return null;
            var go = new GameObject("Pet");
            var f = go.AddComponent<PetFollower>();
            f.code = code; f.owner = p; f.remote = rp; f.idx = ii; f.stars = st; f.shiny = sh;
            f.def = Pets.All[ii];
            Transform root = p ? p.transform : rp ? rp.transform : null;
            go.transform.position = root ? root.position + Vector3.up * 1.6f : Vector3.zero;
            // Scale grows 0.03 per star, e.g. 3 stars gives 0.95 + 0.09 = 1.04; a non-ghost Player
            // gets a VipLook hue, anything else gets 0.5 if shiny or 0.
            f.model = CubeeModel.Build(go.transform, f.def.model, 0.95f + 0.03f * st,
                p && !p.ghost ? VipLook.PetHue(sh) : (sh ? 0.5f : 0f), 0.18f);
            ElementalAspect.Attach(f.model, f.def, st, sh, ElementalAspect.Mode.Follower);
            Fx.Magic(go.transform.position, f.def.glow, 18, 0.4f, 1.2f, 0.1f);
            return f;
        }
        /// <summary>
        /// Prefers the Player over the RemotePlayer, as Spawn does; once both are gone, Update
        /// destroys the pet.
        /// </summary>
        Transform Root => owner ? owner.transform : remote ? remote.transform : null;
        HumanoidRig Rig => owner ? owner.rig : (remote ? remote.Rig : null);
        /// <summary>
        /// Starts at 9 so the first fidget comes no sooner than 9 seconds after spawn.
        /// </summary>
        float fidgetT = 9f;
        void Update()
        {
            var root = Root;
            if (!root) { Destroy(gameObject); return; }
            // A zero frame time skips all movement and combat for that frame.
            float dt = Time.deltaTime; if (dt <= 0) return;
            var rig = Rig;
            Vector3 shoulder = rig && rig.armL ? rig.armL.position : root.position + Vector3.up * 1.35f;
            float bob = Mathf.Sin(Time.time * 2.3f + idx) * 0.07f;
            // Sits 0.78 to the owner's left, slightly behind, 0.42 below the shoulder, bobbing by
            // up to ±0.07.
            Vector3 want = shoulder - root.right * 0.78f - root.forward * 0.05f + Vector3.up * (-0.42f + bob);
            // Farther than 8 units away (64 squared), e.g. after a teleport, the pet snaps into
            // place instead of sweeping across the map.
            if ((transform.position - want).sqrMagnitude > 64f) transform.position = want;
            transform.position = Vector3.SmoothDamp(transform.position, want, ref vel, 0.09f);
            // face where the owner faces, or the foe it just shot at
            aimT -= dt;
            Vector3 aim = root.forward;
            // Fight sets aimT to 0.8, so for 0.8 seconds after a shot the pet faces its target
            // while that target is alive.
            if (aimT > 0f && aimAt && !aimAt.dead) aim = aimAt.Pos - transform.position;
            aim.y = 0f;
            // Frame-rate independent easing: at 60 fps the step is 1 - e^-0.2 ≈ 0.18 of the
            // remaining turn.
            if (aim.sqrMagnitude > 0.001f) lookDir = Vector3.Slerp(lookDir, aim.normalized, 1f - Mathf.Exp(-12f * dt));
            // Pitches forward 3 degrees per unit of speed, capped at 18 degrees from a speed of 6
            // upward.
            transform.rotation = Quaternion.LookRotation(lookDir) * Quaternion.Euler(Mathf.Clamp(vel.magnitude * 3f, 0, 18), 0, 0);
            if (model && !model.Busy) model.Play(vel.magnitude > 2.2f ? "walk" : "idle");
            if (model) model.speed = vel.magnitude > 2.2f ? 1.4f : 1f;
            // A remote owner never counts as fighting, so its pet's calm timer keeps growing and
            // it fidgets freely.
            bool fighting = owner ? Time.time - owner.lastCombatTime < 4f : false;
            calmT = fighting ? 0f : calmT + dt;
            fidgetT -= dt;
            // If fidgetT runs out during combat it stays at or below zero, and the fidget plays as
            // soon as 5 calm seconds pass.
            if (fidgetT <= 0 && calmT > 5f && model)
            {
                fidgetT = Random.Range(10f, 18f);
                model.PlayOnce(model.Has("emote") && Random.value < 0.5f ? "emote" : "pet");   // it hops, or twirls, for attention
            }
            // it can fight a little on its own
            if (owner) using (Ghosts.Enter(owner)) Fight(owner, dt);
        }
        float calmT;
        float aimT;
        Unit aimAt;
        /// <summary>
        /// Damage factor from rarity, stars and shininess, e.g. rarity 2, 3 stars, shiny: 0.42 ×
        /// 1.24 × 1.10 ≈ 0.57.
        /// </summary>
        float Mul => (0.28f + 0.07f * def.rarity) * (1f + 0.12f * (stars - 1)) * (shiny ? 1.10f : 1f);
        void Fight(Player p, float dt)
        {
            if (p.dead || World.InSafeZone(p.Pos)) return;
            shotCd -= dt; healCd -= dt;
            // Holy pets heal the owner only when below 95% health and in combat within 4 seconds;
            // the heal is 4% plus 1% per star, e.g. 7% at 3 stars.
            if (def.shot == "holy" && healCd <= 0 && p.hp < p.maxHp * 0.95f && Time.time - p.lastCombatTime < 4)
            {
                healCd = 10f;
                p.Heal(p.maxHp * (0.04f + 0.01f * stars), true);
                Fx.Ring(p.Pos + Vector3.up * 0.1f, def.glow, 0.4f, 24, 4f, size: 0.1f);
                Fx.Glow(p.Pos + Vector3.up, def.glow, 16, 0.6f, 1.6f, 0.12f, 1.2f);
                if (model) model.PlayOnce(model.Has("emote") ? "emote" : "pet");          // glad to help friends
            }
            // Healing does not use up the shot cooldown, so both can happen in one frame.
            if (shotCd > 0) return;
            Unit foe = Combat.Nearest(p.Pos, Team.Player, 9.5f);
            // A prop or no foe within 9.5 leaves shotCd at zero or below, so the search repeats
            // next frame.
            if (!foe || foe.isProp) return;
            shotCd = def.shot == "bomb" ? 3f : def.shot == "spore" ? 2.4f : 1.7f;
            aimAt = foe; aimT = 0.8f;
            Shoot(p, foe);
            if (model && model.Has("attack")) model.PlayOnce("attack");
        }
        static Mesh boltMesh, orbMesh;
        /// <summary>
        /// Shared meshes are built on first use and rebuilt if Unity has destroyed them.
        /// </summary>
        static Mesh BoltMesh { get { if (!boltMesh) { var b = new MeshBuilder(); b.Box(Vector3.zero, Vector3.one * 0.16f); boltMesh = b.Build("petBolt"); } return boltMesh; } }
        static Mesh OrbMesh { get { if (!orbMesh) { var b = new MeshBuilder(); b.Blob(Vector3.zero, Vector3.one * 0.11f, 23, 0.06f); orbMesh = b.Build("petOrb"); } return orbMesh; } }
        /// <summary>Each kind has its own bolt — they don't all just sting; bomb/spore are lobbed and leave a blast or a cloud where they land.</summary>
        void Shoot(Player p, Unit foe)
        {
            Vector3 from = transform.position + Vector3.up * 0.25f;
            Vector3 dir = foe.Pos - from; dir.y = 0f;
            // A foe straight above or below gives an almost zero flat direction, so the pet's
            // facing is used instead.
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            Color c = shiny ? Color.Lerp(def.glow, Art.Hex("fff0a0"), 0.5f) : def.glow;
            var go = new GameObject("petShot");
            Material orbMat = FxArt.OrbShell(c);
            // Without an orb-shell material, an unlit box at double color brightness stands in,
            // and no trail is added.
            if (orbMat)
            {
                Art.MeshObject("b", OrbMesh, orbMat, go.transform, Vector3.zero);
                p.NeonTrail(go, c, 0.12f, 0.12f);
            }
            else Art.MeshObject("b", BoltMesh, Art.UnlitMat("white", new Color(c.r * 2f, c.g * 2f, c.b * 2f)), go.transform, Vector3.zero);
            // Lobbed kinds fly slower (11 vs 17) and home weaker (60 vs 200).
            bool lobbed = def.shot == "bomb" || def.shot == "spore";
            var pr = Projectile.Spawn(go, from, dir, lobbed ? 11f : 17f, 11f, Team.Player, p);
            pr.height = from.y; go.transform.localPosition = Vector3.up * from.y;
            pr.color = c; pr.homing = lobbed ? 60f : 200f; pr.reflectable = false; pr.radius = 0.35f;
            if (def.shot == "pierce" || def.shot == "prism") pr.pierce = 2;
            // Damage is fixed at launch from the owner's weapon damage and multipliers; later
            // changes do not affect a shot in flight.
            float amt = p.WeaponDamage * p.DmgMul * Mul;
            PetDef d = def; Vector3 hitDir = dir;
            // Trail sparks spawn on even frames only, halving their count.
            pr.onTick = _ => { if (Time.frameCount % 2 == 0) Fx.Glow(_.transform.position + Vector3.up * _.height, c, 1, 0.05f, 0.2f, 0.06f, 0.3f); };
            if (lobbed)
            {
                System.Action<Vector3> boom = at =>
                {
                    if (def.shot == "bomb")
                    {
                        // Bomb blast: radius 2.4, 1.5× damage with knockback, plus burn at 15% of
                        // base per second for 2 seconds.
                        Combat.Circle(at, 2.4f, Team.Player, u =>
                            u.Damage(new Hit { amount = amt * 1.5f, source = p, dir = u.Pos - at, knock = 6f, element = Element.Fire, burnDps = amt * 0.15f, burnDur = 2f, unblockable = true, sfx = "" }));
                        ImpactFlash.Spawn(at + Vector3.up * 0.6f, Art.Hex("ff8a3a"), 2.2f, 0.18f, withLight:false);
                        Fx.Burst(at + Vector3.up * 0.5f, Art.Hex("ffb04a"), 22, 7f, 0.16f, 0.5f, up: 0.6f);
                        Fx.Ring(at + Vector3.up * 0.1f, Art.Hex("ff6a2a"), 0.4f, 26, 6f, size: 0.12f);
                        Fx.Dust(at, 10, 3f);
                        Sfx.Play("boom", 0.45f, 0.08f); PixelCamera.Shake(0.12f);
                    }
                    else
                    {
                        // Spore cloud: radius 2, 0.9× damage, bleed at 30% per second for 3
                        // seconds and a short slow.
                        Combat.Circle(at, 2f, Team.Player, u =>
                            u.Damage(new Hit { amount = amt * 0.9f, source = p, dir = u.Pos - at, element = Element.Poison, bleedDps = amt * 0.3f, bleedDur = 3f, slow = 0.25f, slowDur = 1.5f, unblockable = true, sfx = "" }));
                        Fx.Smoke(at + Vector3.up * 0.5f, 14, 1.8f, new Color(1f, 0.55f, 0.5f, 0.7f));
                        Fx.Ring(at + Vector3.up * 0.1f, c, 0.3f, 20, 3.5f, false, 0.1f);
                        Sfx.Play("magic", 0.3f, 0.2f);
                    }
                };
                // Shared by both callbacks, so a projectile that hits and then ends still bursts
                // only once, at the first point reached.
                bool blown = false;
                pr.onHit = (u, q) => { if (!blown) { blown = true; boom(q.transform.position); } q.End(); };
                pr.onEnd = q => { if (!blown) { blown = true; boom(q.transform.position); } };
            }
            else pr.onHit = (u, q) =>
            {
                // Every kind stings; they just leave different things behind.
                var h = new Hit { amount = amt, source = p, dir = hitDir, knock = 1.5f, projectile = true, element = d.el, sfx = "" };
                // Kinds not listed here, such as pierce, chain or prism, keep the plain hit and
                // get their extras below.
                switch (def.shot)
                {
                    case "burn": h.burnDps = amt * 0.30f; h.burnDur = 3f; break;
                    case "soak": h.slow = 0.30f; h.slowDur = 1.5f; break;
                    case "poison": h.bleedDps = amt * 0.25f; h.bleedDur = 3f; break;
                    case "daze": h.knock = 5f; h.stun = 0.25f; break;
                    case "clod": h.knock = 7f; break;
                    case "bog": h.bleedDps = amt * 0.2f; h.bleedDur = 3f; h.slow = 0.35f; h.slowDur = 2f; break;
                    case "sand": h.slow = 0.45f; h.slowDur = 1.5f; h.knock = 3.5f; break;
                    case "frost": h.slow = 0.35f; h.slowDur = 2f; break;
                    case "root": h.root = 0.9f; break;
                    // Berry heals the owner on every hit: 1.2% plus 0.3% per star of max health,
                    // e.g. 2.1% at 3 stars.
                    case "berry": p.Heal(p.maxHp * (0.012f + 0.003f * stars), false); Fx.Glow(p.Pos + Vector3.up, c, 3, 0.3f, 1f, 0.12f, 1.2f); break;
                    case "storm": h.stun = 0.2f; break;
                    case "amber": h.root = 0.6f; h.slow = 0.4f; h.slowDur = 2f; break;
                    case "time": h.stun = 0.3f; h.slow = 0.5f; h.slowDur = 2f; h.knock = 0f; break;
                }
                u.Damage(h);
                ImpactFlash.Spawn(u.Pos + Vector3.up * 0.7f, c, 0.7f + 0.10f * d.rarity);
                Fx.Burst(u.Pos + Vector3.up * 0.7f, c, 6, 4f, 0.1f, 0.3f, up: 0.6f);
                if (def.shot == "root") Fx.Dust(u.Pos, 6, 2f, Art.Hex("5a8a3a"));              // thorns through the ground
                // and a little something extra on some of them
                if (def.shot == "amber") Fx.Burst(u.Pos + Vector3.up * 0.3f, Art.Hex("ffaa2a"), 8, 2.5f, 0.12f, 0.5f, up: 0.6f);
                if (def.shot == "time") Fx.Ring(u.Pos + Vector3.up * 0.1f, c, 0.3f, 18, 2.4f, false, 0.08f);
                if (def.shot == "prism")
                {
                    // Arcs to the first qualifying unit in Unit.All order within 4.5 of the struck
                    // unit, not the nearest one, and only to one.
                    foreach (var o in Unit.All.ToArray())
                        if (o != u && Combat.Hostile(Team.Player, o) && !o.isProp && (o.Pos - u.Pos).sqrMagnitude <= 4.5f * 4.5f)
                        {
                            Bolt.Spawn(u.Pos + Vector3.up * 0.7f, o.Pos + Vector3.up * 0.7f, 0.05f, 0.1f);
                            o.Damage(new Hit { amount = amt * 0.6f, source = p, dir = o.Pos - u.Pos, element = Element.Arcane, sfx = "" });
                            break;
                        }
                }
                if (def.shot == "chain" || def.shot == "storm")      // or it chains between a couple of them
                {
                    // Hits up to two more units; each bolt starts at the previous target, but
                    // range is always measured from the first one.
                    int links = 0; Vector3 prev = u.Pos;
                    foreach (var o in Unit.All.ToArray())
                    {
                        if (links >= 2) break;
                        if (o == u || !Combat.Hostile(Team.Player, o) || o.isProp || (o.Pos - u.Pos).sqrMagnitude > 5f * 5f) continue;
                        links++;
                        Bolt.Spawn(prev + Vector3.up * 0.7f, o.Pos + Vector3.up * 0.7f, 0.06f, 0.12f);
                        o.Damage(new Hit { amount = amt * 0.5f, source = p, dir = o.Pos - prev, element = Element.Arcane, sfx = "" });
                        prev = o.Pos;
                    }
                }
            };
            // Muzzle sparkle at the launch point; lobbed shots also play the cast sound louder.
            Fx.Burst(from, c, 4, 3f, 0.08f, 0.2f, up: 0.6f);
            Sfx.Play("magic", lobbed ? 0.35f : 0.25f, 0.3f);
        }
    }
}
