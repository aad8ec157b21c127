using UnityEngine;

namespace Jalsafen
{
    /// <summary>A caught Elemental out in the world. It spawns unshared at first (just you see it) and later mirrors to other
    /// players on the map. Wild ones have no AI authority on every client: the owner simulates, non-owner
    /// replicas follow network state and mirror hits back so the owner's copy dies once.</summary>
    public class WildPet : Unit
    {
        public static readonly System.Collections.Generic.List<WildPet> Live = new();
        public int idx;
        public bool shiny, calm;
        CubeeModel model;
        Vector3 home, goal, vel;
        float fleeT, goalT, life = 160f, fxT;
        bool seen;

        // ----- multiplayer -----
        public int wid;                 // stable id shared by everyone seeing this Elemental (0 = single player)
        public string wOwner = "";
        bool wReplica;                  // true on non-owners: never simulated here
        float wNetAt = -1f;             // last owner update (Time.time)
        Vector3 wNetPos;
        float wNetYaw;
        bool replicaHit;                // re-entrancy guard while registering a hit on a replica

        public static readonly System.Collections.Generic.Dictionary<int, WildPet> ByWid = new();

        protected override void OnEnable() { base.OnEnable(); Live.Add(this); }
        protected override void OnDisable() { base.OnDisable(); Live.Remove(this); }

        public static WildPet Spawn(int idx, bool shiny, Vector3 at, int lvl)
        {
            var d = Pets.All[idx];
            var go = new GameObject("WildPet " + d.model);
            go.transform.position = at;
            var w = go.AddComponent<WildPet>();
            w.idx = idx; w.shiny = shiny; w.home = at; w.goal = at;
            w.team = Team.Enemy; w.level = lvl;
            w.displayName = (shiny ? "Shiny " : "") + d.name;
            // Example: rarity 2 gives 70 × LifeScale(lvl) × 1.8.
            w.maxHp = w.hp = 70f * Enemy.LifeScale(lvl) * (1f + 0.4f * d.rarity);
            w.armor = lvl * 2; w.radius = 0.6f; w.height = 1.1f;
            var vis = new GameObject("Visual"); vis.transform.SetParent(go.transform, false);
            w.visual = vis.transform;
            w.model = CubeeModel.Build(vis.transform, d.model, 1.25f, shiny ? 0.5f : 0f, 0.22f);
            // The model build can fail; the half-made object is destroyed and callers must handle
            // null.
            if (!w.model) { Destroy(go); return null; }
            ElementalAspect.Attach(w.model, d, 1, shiny, ElementalAspect.Mode.Wild);
            w.CacheRenderers();
            Fx.Magic(at + Vector3.up * 0.6f, d.glow, 24, 0.7f, 1.6f);
            Fx.Ring(at + Vector3.up * 0.05f, d.glow, 0.3f, 20, 3f, true);
            return w;
        }

        void Update()
        {
            if (dead) return;
            float dt = Time.deltaTime;
            // A zero or negative step also skips the network send and AI below.
            if (dt <= 0f) return;   // no time passed: don't tick status or life
            TickStatus(dt);
            var d = Pets.All[idx];
            var player = Player.I;
            float distToP = player ? Vector3.Distance(player.Pos, Pos) : 99f;
            if (wReplica) { ReplicaTick(dt, d, player, distToP); return; }
            SendState();
            if (!seen && player && distToP < 18f)
            {
                seen = true;
                Hud.Callout(Pos + Vector3.up * 2.2f, (shiny ? "SHINY " : "WILD ") + d.name.ToUpperInvariant() + "!", shiny ? Art.Hex("fff0a0") : Pets.RarityColor[d.rarity], 1.3f);
                Sfx.Play("magic", 0.4f, 0.4f);
                Hud.Tip("wildpet", "A wild Elemental!", "Elementals roam the wilds now and then. Defeat one for a 10% chance to tame it (every miss raises the next chance). It will float at your side, fight with you and grant a bonus.", "8ff3ff");
            }

            life -= dt;
            // Expiry waits until the player is over 14 m away so the pet never vanishes in view.
            if (life <= 0f && distToP > 14f) { Escape(); return; }

            // who to flee from: the hero or any nearby remote hero, whichever is closest
            Vector3 threat = player ? player.Pos : Pos;
            float threatD = distToP;
            // Remote heroes count as threats too, so the owner's pet flees whichever player is
            // closest.
            foreach (var rp in Net.Remotes.Values)
                if (rp && !rp.dead)
                {
                    float rd = Vector3.Distance(rp.Pos, Pos);
                    if (rd < threatD) { threatD = rd; threat = rp.Pos; }
                }
            fleeT -= dt; goalT -= dt;
            Vector3 target;
            // A threat inside 4.5 m re-arms a 1.2 s flee burst; fleeing stops once the threat is
            // beyond 30 m.
            if (threatD < 4.5f && fleeT <= 0f) fleeT = 1.2f;
            if (fleeT > 0f && threatD < 30f)
            {
                Vector3 away = Pos - threat; away.y = 0f;
                // With the threat directly on top, a random horizontal direction avoids
                // normalizing a zero vector.
                if (away.sqrMagnitude < 0.01f) away = Random.insideUnitSphere;
                away.y = 0f;
                // The sideways term weaves the flight path; adding idx to the phase keeps pets out
                // of step.
                target = (away.normalized + Vector3.Cross(Vector3.up, away.normalized) * Mathf.Sin(Time.time * 1.7f + idx) * 0.5f).normalized * 4.4f;
            }
            else
            {
                // A new wander point within 6 m of home is picked when the timer runs out or the
                // goal is reached.
                if (goalT <= 0f || (goal - Pos).sqrMagnitude < 0.5f)
                {
                    goalT = Random.Range(2.5f, 5f);
                    var off = Random.insideUnitCircle * 6f;
                    goal = home + new Vector3(off.x, 0f, off.y);
                }
                var toG = goal - Pos; toG.y = 0f;
                target = toG.sqrMagnitude > 0.3f ? toG.normalized * 1.5f : Vector3.zero;
            }
            target *= SpeedMul;

            // Overrides both modes after targets are computed; life is refilled each frame.
            if (calm) { target = Vector3.zero; life = 999f; }  // calm: stand still and never slip away
            vel = Vector3.MoveTowards(vel, target, 14f * dt);
            var next = Pos + (vel + knockVel) * dt;
            next.y = 0f;
            transform.position = World.Resolve(next, radius);
            if (vel.sqrMagnitude > 0.05f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(new Vector3(vel.x, 0f, vel.z)), 540f * dt);

            if (model)
            {
                if (!model.Busy) model.Play(vel.magnitude > 0.6f ? "walk" : "idle");
                model.speed = Mathf.Lerp(1f, 1.6f, Mathf.Clamp01(vel.magnitude / 4.4f));
            }
            fxT -= dt;
            if (fxT <= 0f)
            {
                // Example: rarity 2 gives 0.35 - 0.12 = 0.23 s between glows.
                fxT = shiny ? 0.12f : 0.35f - 0.06f * d.rarity;
                var c = shiny ? Art.Hex("fff0a0") : d.glow;
                Fx.Glow(Pos + Vector3.up * 0.8f + Random.insideUnitSphere * 0.5f, c, 1, 0.1f, 0.8f, 0.07f, 0.8f);
            }
        }

        protected override void OnHurt(Hit h, float dmg)
        {
            fleeT = 3.5f;
            if (model && Random.value < 0.25f && model.Has("pet")) model.PlayOnce("pet", "walk");
        }

        protected override void Die(Unit killer)
        {
            // On a replica, base.Damage can reach Die; revive at the 1 hp sliver instead so only
            // the owner's copy dies and OnNetGone removes this one.
            if (replicaHit) { hp = 1f; dead = false; return; }
            if (Shared) Net.WildGone(wid, true);
            var d = Pets.All[idx];
            Fx.Magic(Pos + Vector3.up * 0.6f, d.glow, 30, 0.8f, 2f);
            Fx.Burst(Pos + Vector3.up * 0.6f, Color.white, 12, 5f, 0.1f, 0.4f);
            if (Participated) Pets.OnWildKilled(this);   // only whoever dealt damage gets the catch chance
            Destroy(gameObject);
        }

        void Escape()
        {
            if (Shared && !wReplica) Net.WildGone(wid, false);
            var d = Pets.All[idx];
            Fx.Magic(Pos + Vector3.up * 0.6f, d.glow, 20, 0.6f, 2f);
            Hud.Log("The " + d.name + " slipped away...", Art.Hex("a8b8d8"));
            Destroy(gameObject);
        }

        // ===== multiplayer =====
        static bool Shared => Net.Connected && Net.RoomPv >= 3;

        public bool IsReplica => wReplica;

        float lastLocalHit = -999f;
        /// <summary>
        /// Outside shared play every kill counts; when shared, a local hit within the last 30 s is
        /// required.
        /// </summary>
        bool Participated => !Shared || Time.time - lastLocalHit < 30f;

        void OnDestroy() { if (wid != 0) ByWid.Remove(wid); }

        /// <summary>Called right after Spawn when this pet should be mirrored to other players on the map.</summary>
        public void Share()
        {
            if (!Shared) return;
            // Ids come from the shared enemy id counter; 0 means unshared and is never registered.
            wid = Enemy.NextNetId();
            wOwner = Net.MyId ?? "";
            ByWid[wid] = this;
            wSendT = 0f;
        }

        float wSendT;
        void SendState()
        {
            // Throttled to one state message per 0.2 s using unscaled time, so it keeps sending
            // when time scale changes.
            if (!Shared || wid == 0 || wReplica) return;
            wSendT -= Time.unscaledDeltaTime;
            if (wSendT > 0f) return;
            wSendT = 0.2f;
            Net.WildState(wid, idx, shiny, level, Pos, transform.eulerAngles.y, hp, maxHp);
        }

        public static void OnNetState(string owner, int id, int species, bool isShiny, int lvl, Vector3 at, float yaw, float hpv, float mh)
        {
            // Species outside the Pets table are dropped before Spawn indexes Pets.All with them.
            if (id == 0 || species < 0 || species >= Pets.Count) return;
            // A destroyed entry still in the map fails the Unity null test and is respawned as a
            // fresh replica.
            if (!ByWid.TryGetValue(id, out var w) || !w)
            {
                w = Spawn(species, isShiny, at, lvl);
                if (!w) return;
                w.wid = id; w.wOwner = owner ?? ""; w.wReplica = true;
                ByWid[id] = w;
            }
            // Runs after the spawn branch, so a state echo for a pet this client owns is ignored
            // rather than moving it.
            if (!w.wReplica) return;   // this client owns it - the owner state must not move it
            w.wOwner = owner ?? w.wOwner;
            w.wNetPos = at; w.wNetYaw = yaw; w.wNetAt = Time.time;
            if (mh > 0f) w.maxHp = mh;
            // Hp is floored at 1 so a replica never reaches zero from state alone; death comes
            // only through OnNetGone.
            if (!w.dead) w.hp = Time.time < w.hpHoldUntil
                ? Mathf.Min(w.hp, Mathf.Max(1f, hpv))
                : Mathf.Max(1f, hpv);
        }

        public static void OnNetGone(int id, bool killed)
        {
            // Only replicas react; the owner already ran its own Die or Escape and destroyed
            // itself.
            if (!ByWid.TryGetValue(id, out var w) || !w || !w.wReplica) return;
            var d = Pets.All[w.idx];
            Fx.Magic(w.Pos + Vector3.up * 0.6f, d.glow, killed ? 30 : 20, 0.8f, 2f);
            if (killed)
            {
                Fx.Burst(w.Pos + Vector3.up * 0.6f, Color.white, 12, 5f, 0.1f, 0.4f);
                // Only a client that dealt damage in the last 30 s gets the catch roll.
                if (w.Participated) Pets.OnWildKilled(w);
            }
            Destroy(w.gameObject);   // gone for everyone; local kills already Destroy'd the owner's copy
        }

        void ReplicaTick(float dt, PetDef d, Player p, float dp)
        {
            if (!seen && p && dp < 18f)
            {
                seen = true;
                Hud.Callout(Pos + Vector3.up * 2.2f, (shiny ? "SHINY " : "WILD ") + d.name.ToUpperInvariant() + "!", shiny ? Art.Hex("fff0a0") : Pets.RarityColor[d.rarity], 1.3f);
                Sfx.PlayAt("magic", Pos, 0.4f, 0.4f);
            }
            // The owner went silent and is no longer in the room: the host takes over from the last mirrored state.
            if (wNetAt > 0f && Time.time - wNetAt > 1.5f && !Net.Remotes.ContainsKey(wOwner) && Net.IsHost)
            {
                wReplica = false; wOwner = Net.MyId ?? ""; home = Pos; goal = Pos;
                life = Mathf.Max(life, 60f); wSendT = 0f;
                return;
            }
            // A replica that hears nothing for 10 s and is not taken over removes itself, so stale
            // copies do not linger.
            if (wNetAt > 0f && Time.time - wNetAt > 10f) { Destroy(gameObject); return; }

            var prev = Pos;
            if (wNetAt > 0f)
            {
                var err = wNetPos - Pos; err.y = 0f;
                var lerped = Vector3.Lerp(Pos, wNetPos, 1f - Mathf.Exp(-8f * dt));
                // Small drift is smoothed with frame-rate independent lerp (about 1 - e^-0.13 ≈
                // 12% per 60 fps frame); a gap over 8 m snaps straight to the owner's position.
                transform.position = err.magnitude > 8f
                    ? wNetPos
                    : lerped;
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0f, wNetYaw, 0f), 540f * dt);
            }
            // Speed is derived from how far the replica actually moved this frame, since it keeps
            // no velocity of its own.
            float v = dt > 0f ? (Pos - prev).magnitude / dt : 0f;
            if (model)
            {
                if (!model.Busy) model.Play(v > 0.6f ? "walk" : "idle");
                model.speed = Mathf.Lerp(1f, 1.6f, Mathf.Clamp01(v / 4.4f));
            }
            fxT -= dt;
            if (fxT <= 0f)
            {
                fxT = shiny ? 0.12f : 0.35f - 0.06f * d.rarity;
                Fx.Glow(Pos + Vector3.up * 0.8f + Random.insideUnitSphere * 0.5f, shiny ? Art.Hex("fff0a0") : d.glow, 1, 0.1f, 0.8f, 0.07f, 0.8f);
            }
        }

        // Owners take hits like any other Unit. Replicas forward local hits to the owner (status ticks excepted),
        // apply them locally down to a 1 hp sliver and wait for the owner to report the death.
        public override bool Damage(Hit h)
        {
            // Hits sourced from a ghost are ignored entirely and do not mark participation.
            if (Ghosts.Is(h.source)) return false;
            // Remote players' hands are excluded so a mirrored hit is never forwarded again or
            // counted as local participation.
            bool fromMe = h.source && !Net.IsRemoteHand(h.source) && h.source.team == Team.Player;
            if (fromMe) lastLocalHit = Time.time;
            if (!wReplica) return base.Damage(h);
            if (dead || invuln > 0f) return false;   // mirrored invulnerability rule - same as Unit.Damage
            // Only hits from this client's own player are forwarded, and periodic status ticks are
            // left out, so each hit reaches the owner once.
            if (fromMe && !(h.isDot && StatusTick)) Net.WildHit(wOwner, wid, h);
            replicaHit = true;
            bool r;
            // The finally clears the guard even if base.Damage throws, otherwise a later real
            // death would be swallowed by Die.
            try { r = base.Damage(h); } finally { replicaHit = false; }
            if (hp < 1f) { hp = 1f; dead = false; }
            // For 0.5 s after a local hit, OnNetState keeps the lower of local and reported hp, so
            // an owner snapshot sent before the hit arrived cannot heal the bar back up.
            hpHoldUntil = Time.time + 0.5f;   // refuse the owner's higher state snapshots until the hit reaches it
            return r;
        }

        float hpHoldUntil;

        /// <summary>A hit relayed from another client on a wild Elemental this client owns: apply it to the owner's copy.</summary>
        public static void OnNetHit(int id, Hit h)
        {
            if (ByWid.TryGetValue(id, out var w) && w && !w.wReplica && !w.dead) w.Damage(h);
        }
    }

    /// <summary>The physical thing a tamed Elemental leaves behind: a beacon the owner walks over to claim.
    /// It is claimed automatically after a while, or when the owner leaves the map.</summary>
    public class PetCore : MonoBehaviour
    {
        Player owner;
        int heroId;
        string accountToken;
        int idx;
        bool shiny;
        MapId map;
        Vector3 from, to;
        float t, life;
        Transform shell;
        CubeeModel model;
        bool taken;

        public static void Spawn(Player owner, Vector3 at, int idx, bool shiny)
        {
            var go = new GameObject("PetCore");
            var c = go.AddComponent<PetCore>();
            c.owner = owner; c.heroId = Online.CharId; c.accountToken = Online.Token; c.idx = idx; c.shiny = shiny; c.map = World.Map;
            var off = Random.insideUnitCircle.normalized * 1.4f;
            c.from = at; c.to = World.Resolve(at + new Vector3(off.x, 0f, off.y), 0.3f);
            go.transform.position = at;
            var d = Pets.All[idx];
            var g = shiny ? Art.Hex("fff0a0") : Pets.RarityColor[d.rarity];
            c.shell = new GameObject("shell").transform;
            c.shell.SetParent(go.transform, false);
            c.model = CubeeModel.Build(c.shell, d.model, 0.6f, shiny ? 0.5f : 0f, 0.5f);
            // A plain glowing box beam is the fallback when the shared beacon shaft is not built.
            if (!LootDrop.BeaconShaft(go.transform, g, 4.4f, 0.16f, 0.42f))
            {
                var mb = new MeshBuilder();
                mb.Box(Vector3.up * 2.2f, new Vector3(0.18f, 4.4f, 0.18f));
                Art.MeshObject("beam", mb.Build("petBeam"), Art.GlowMat("white", new Color(g.r, g.g, g.b, 0.35f)), go.transform);
            }
            ImpactFlash.Spawn(at + Vector3.up, g, 2.4f, 0.3f);
            Fx.Ring(at + Vector3.up * 0.1f, g, 0.4f, 30, 5f, true, 0.12f);
            Hud.Callout(at + Vector3.up * 2.6f, "TAMED!", g, 1.6f);
            Sfx.Play("levelup", 0.5f, 0.3f);
            Juice.Hitstop(0.05f);
        }

        void Update()
        {
            var p = Player.I;
            // The beacon belongs to one hero and account; switching either, or losing the player,
            // drops it without granting.
            if (!p || p != owner || Online.CharId != heroId || Online.Token != accountToken) { Destroy(gameObject); return; }
            if (World.Map != map)
            {
                // Leaving the map grants the pet at once so it is never lost.
                if (p && !taken) Pets.Grant(p, idx, shiny);
                Destroy(gameObject);
                return;
            }
            float dt = Time.deltaTime;
            t += dt; life += dt;
            float f = Mathf.Clamp01(t / 0.6f);
            var p2 = Vector3.Lerp(from, to, f);
            p2.y = Mathf.Sin(f * Mathf.PI) * 1.6f;
            transform.position = p2;
            if (shell)
            {
                shell.localPosition = Vector3.up * (0.5f + Mathf.Sin(life * 2.5f) * 0.12f);
                shell.localRotation = Quaternion.Euler(0f, life * 90f, 0f);
            }
            if (Random.value < 0.3f) Fx.Glow(transform.position + Vector3.up * 0.7f + Random.insideUnitSphere * 0.4f, Pets.All[idx].glow, 1, 0.1f, 1f, 0.07f, 0.8f);
            // Claiming waits until the 0.6 s arc lands; then walking within 2.6 m (6.76 = 2.6²) or
            // 12 s of life claims it.
            if (!p || p.dead || taken || f < 1f) return;
            if ((p.Pos - transform.position).sqrMagnitude < 6.76f || life > 12f)
            {
                // Set before granting so no later path grants a second time.
                taken = true;
                var d = Pets.All[idx];
                if (shell) PickupFly.Launch(shell, p, shiny ? Art.Hex("fff0a0") : d.glow, Pets.LootRarity(d.rarity));
                Pets.Grant(p, idx, shiny);
                Destroy(gameObject);
            }
        }
    }

    /// <summary>Weapon affinity: the element and theme colours derived from a weapon's power or its elemental damage
    /// stats, plus a tier-based power and size scale. Elementless ordinary gear (no fire/frost/arcane rider) stays plasma.</summary>
    public struct Affinity
    {
        public Element el;
        public bool storm, plasma;
        public int tier;
        public Color core, glow, deep;
        public float power, size;
        public string adj;

        static readonly float[] Power = { 1f, 1.12f, 1.28f, 1.50f, 1.80f };
        static readonly float[] Size = { 1f, 1.08f, 1.18f, 1.32f, 1.50f };

        public static Affinity For(Player p)
            => ForWeapon(p && p.inv != null ? p.inv.Equipped(Slot.Weapon) : null);

        /// <summary>Theme/element for an arbitrary weapon item (equipped or a replica snapshot) - same derivation
        /// <see cref="For"/> uses for a player's held main hand.</summary>
        public static Affinity ForWeapon(Item w)
        {
            // Rarity is clamped to 0..4 to match the five-entry Power and Size tables; no weapon
            // counts as tier 0.
            var a = new Affinity { tier = w != null ? Mathf.Clamp((int)w.rarity, 0, 4) : 0 };
            a.power = Power[a.tier];
            a.size = Size[a.tier];
            var pw = (Jalsafen.Power)(w != null ? (int)w.power : 0);
            if (pw == Jalsafen.Power.Stormcaller || pw == Jalsafen.Power.Skybreaker) { a.el = Element.Arcane; a.storm = true; }
            else if (pw == Jalsafen.Power.Sunforge || pw == Jalsafen.Power.PhoenixStaff || pw == Jalsafen.Power.WarlordCleaver) a.el = Element.Fire;
            else if (pw == Jalsafen.Power.WintersBite) a.el = Element.Frost;
            else if (pw == Jalsafen.Power.LeviathanTide || pw == Jalsafen.Power.TidecallerOrb) a.el = Element.Water;
            else
            {
                // No elemental power: take the strongest of the fire/frost/arcane damage stats (ties favour fire,
                // then frost); an item with none of the three falls back to plasma.
                float fDmg = w != null ? w.Get(Stat.FireDamage) : 0f;
                float fDmg2 = w != null ? w.Get(Stat.FrostDamage) : 0f;
                float fDmg3 = w != null ? w.Get(Stat.ArcaneDamage) : 0f;
                // No damage of any kind gives the plasma theme, which keeps Arcane as its element.
                if (fDmg <= 0f && fDmg2 <= 0f && fDmg3 <= 0f) { a.el = Element.Arcane; a.plasma = true; }
                else a.el = fDmg >= fDmg2 && fDmg >= fDmg3 ? Element.Fire : fDmg2 >= fDmg3 ? Element.Frost : Element.Arcane;
            }
            if (a.storm)
            {
                a.core = Art.Hex("f4fbff"); a.glow = Art.Hex("8fd8ff"); a.deep = Art.Hex("4a7aff");
                a.adj = "Storm";
            }
            else if (a.plasma)
            {
                // Pink plasma theme for weapons without an elemental damage type.
                a.core = Art.Hex("fff0ff"); a.glow = Art.Hex("ff5ae0"); a.deep = Art.Hex("5ae8ff");
                a.adj = "Plasma";
            }
            else switch (a.el)
            {
                case Element.Fire:  a.core = Art.Hex("fff4c0"); a.glow = Art.Hex("ff8a2a"); a.deep = Art.Hex("ff3a1a"); a.adj = "Inferno"; break;
                case Element.Frost: a.core = Art.Hex("ffffff"); a.glow = Art.Hex("8fe8ff"); a.deep = Art.Hex("3aa8ff"); a.adj = "Glacial"; break;
                case Element.Water: a.core = Art.Hex("e8fbff"); a.glow = Art.Hex("3ac8ff"); a.deep = Art.Hex("1a6aff"); a.adj = "Tidal"; break;
                default:             a.core = Art.Hex("fff0ff"); a.glow = Art.Hex("c07aff"); a.deep = Art.Hex("7a4aff"); a.adj = "Arcane"; break;
            }
            // Only the top tier gets the Ascendant prefix.
            if (a.tier >= 4) a.adj = "Ascendant " + a.adj;
            return a;
        }

        /// <summary>Scale a theme colour into an opaque HDR emission colour.</summary>
        public static Color Hdr(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, 1f);
    }
}
