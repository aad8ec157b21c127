using UnityEngine;

namespace Jalsafen
{
    [DefaultExecutionOrder(110)]
    public sealed class DoorSwallow : MonoBehaviour
    {
        /// <summary>
        /// Unsubscribing before subscribing keeps exactly one OnStatus handler on
        /// Net.ElyStatusHook, even when this runs again after a later scene load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Wire()
        {
            Net.ElyStatusHook -= OnStatus;
            Net.ElyStatusHook += OnStatus;
        }

        /// <summary>
        /// Status id that OnStatus reacts to; any other id reaching the hook is ignored.
        /// </summary>
        public const int Status = 8;

        /// <summary>
        /// Single component instance created lazily by Build; every static entry point reads and
        /// writes the swallow state through it.
        /// </summary>
        static DoorSwallow I;
        /// <summary>
        /// Swallows started in the current ElyClock cycle; CapFree zeroes it when the cycle number
        /// changes, and only Begin increments it.
        /// </summary>
        static int capUsed;

        Player hero;
        Enemy chest;
        /// <summary>
        /// True while the local hero is inside a chest; Update and LateUpdate do nothing for the
        /// local hero when it is false.
        /// </summary>
        bool on;
        /// <summary>
        /// Last seen value of stance bit 64 on a puppet chest, so only a rising edge counts as a
        /// pull-out.
        /// </summary>
        bool pullWas;
        bool fallback;
        /// <summary>
        /// Seconds left before the hero is spat out; it drops with time and with each mash press.
        /// </summary>
        float left;
        /// <summary>
        /// Countdown to the next damage tick, reloaded by 0.5 each time it fires.
        /// </summary>
        float dotT;
        float startAt;
        /// <summary>
        /// Hip height in the visual's local space, measured once in Begin, so the upside-down pose
        /// sits the hips at the chest top.
        /// </summary>
        float hipH;
        PixelSnap snap;
        Transform vis;

        /// <summary>
        /// Up to RCap remote heroes shown inside chests at once; all the r-prefixed arrays are
        /// parallel and indexed by the same slot.
        /// </summary>
        const int RCap = 4; readonly RemotePlayer[] rp = new RemotePlayer[RCap];
        readonly Enemy[] rChest = new Enemy[RCap];
        readonly Transform[] rVis = new Transform[RCap];
        readonly PixelSnap[] rSnap = new PixelSnap[RCap];
        readonly float[] rHip = new float[RCap];
        readonly float[] rT0 = new float[RCap];

        /// <summary>
        /// Time of the next remote scan; Remotes moves it 0.1 s ahead after each scan.
        /// </summary>
        float scanT;

        /// <summary>
        /// Two ring slots exist, so WantRing ignores a third chest while both slots are leased.
        /// </summary>
        const int Rings = 2;
        readonly Transform[] ringT = new Transform[Rings];
        readonly Transform[] ringFill = new Transform[Rings];
        readonly Enemy[] ringChest = new Enemy[Rings];
        readonly float[] ringUntil = new float[Rings];
        /// <summary>
        /// Seconds the local player has stood inside standChest's ring; it resets on a chest
        /// switch, on a pull or when no ring holds the player.
        /// </summary>
        float standT;
        Enemy standChest;

        // fallback body pose: classed procedural leg kick under an un-posed hero
        readonly Transform[] legA = new Transform[RCap + 1];
        /// <summary>
        /// Leg pair slot 0 is the local hero and slot i+1 is remote slot i, hence RCap + 1 entries.
        /// </summary>
        readonly Transform[] legB = new Transform[RCap + 1];
        readonly MeshRenderer[] legRA = new MeshRenderer[RCap + 1];
        readonly MeshRenderer[] legRB = new MeshRenderer[RCap + 1];

        // ---------------- build ----------------

        static void Build()
        {
            // The object survives scene loads, so Ensure builds it only once unless it is
            // destroyed.
            var go = new GameObject("ElyDoorSwallow");
            DontDestroyOnLoad(go);
            I = go.AddComponent<DoorSwallow>();

            // Forty quads between radius 0.94 and 1 form a thin unit annulus; RingTick scales it
            // in x and z to the pull radius.
            const int seg = 40;
            var mb = new MeshBuilder();
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                var d0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                var d1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                mb.Quad(d0 * 0.94f, d0, d1, d1 * 0.94f);
            }
            var ringMesh = mb.Build("elyPullRing");
            var mf = new MeshBuilder();
            // Unit disc for the fill, scaled from the ring centre by the fill fraction in
            // RingTick.
            mf.DiscUV(1f, 28, 0f);
            var fillMesh = mf.Build("elyPullFill");
            Color c = Telegraph.PlayerColor;
            // Both materials share the player colour; the outline gets alpha 0.6 and the fill gets
            // 0.18.
            var line = Art.GlowMat("white", new Color(c.r, c.g, c.b, 0.6f));
            var fill = Art.GlowMat("white", new Color(c.r, c.g, c.b, 0.18f));
            for (int k = 0; k < Rings; k++)
            {
                var o = Art.MeshObject("elyPullRing" + k, ringMesh, line, go.transform, Vector3.zero, false);
                // The fill is raised 0.01 above the ring plane so the two surfaces do not fight
                // for depth.
                var fo = Art.MeshObject("fill", fillMesh, fill, o.transform, new Vector3(0f, 0.01f, 0f), false);
                // Rings start hidden; RingTick activates one only while its slot holds a chest.
                o.SetActive(false);
                I.ringT[k] = o.transform;
                I.ringFill[k] = fo.transform;
            }

            // The leg box is 0.7 tall, and Legs places its centre 0.35 along the leg so one end
            // sits at the hip.
            var legMesh = ElyKit.BoxMesh(new Vector3(0.14f, 0.7f, 0.14f));
            var legMat = Art.Mat("white", Color.white, smooth: 0.05f);
            // The inclusive bound builds RCap + 1 leg pairs, one for each leg slot.
            for (int s = 0; s <= RCap; s++)
            {
                var la = Art.MeshObject("elySwallowLegA" + s, legMesh, legMat, go.transform, Vector3.zero, false);
                var lb = Art.MeshObject("elySwallowLegB" + s, legMesh, legMat, go.transform, Vector3.zero, false);
                la.SetActive(false);
                lb.SetActive(false);
                I.legA[s] = la.transform;
                I.legB[s] = lb.transform;
                I.legRA[s] = la.GetComponent<MeshRenderer>();
                I.legRB[s] = lb.GetComponent<MeshRenderer>();
            }
        }

        /// <summary>
        /// Unity's object test also treats a destroyed instance as missing, which triggers a
        /// rebuild.
        /// </summary>
        public static void Ensure() { if (!I) Build(); }

        // ---------------- cap (0-3) ----------------

        public static bool CapFree()
        {
            // Starting a new cycle frees the cap without needing a timer.
            int cy = ElyClock.Cycle;
            if (capCycle != cy) { capCycle = cy; capUsed = 0; }
            // Cap from config (default 1, clamped to 0..3, rounded); a cap of 0 blocks every
            // swallow. With cap 1, the first Begin in a cycle raises capUsed to 1, and later calls
            // in that cycle return false.
            return capUsed < Mathf.RoundToInt(LiveConfig.F("ely.swallowCap", 1f, 0f, 3f));
        }

        /// <summary>
        /// Starting at int.MinValue makes the first CapFree call reset the counter.
        /// </summary>
        static int capCycle = int.MinValue;

        public static bool HoldsLocal(Enemy c)
        {
            // True only for the chest currently holding the local hero.
            return I && I.on && I.chest == c;
        }

        public static bool RemoteHeldBy(int netId)
        {
            // Net id 0 is treated as no chest, and without shared Ely state no remote can be
            // reported as held.
            if (netId == 0 || !Net.ElyShared) return false;
            foreach (var kv in Net.Remotes)
                if (ElyLight.RemoteState(kv.Key, out _, out int st, out int t, out _) && st == 1 && t == netId) return true;
            return false;
        }

        public static void WantRing(Enemy c)
        {
            // Rings exist only on the Elysium map.
            if (!c || World.Map != MapId.Elysium) return;
            Ensure();
            // No ring is shown around the chest that holds the local hero.
            if (I.on && I.chest == c) return;
            int slot = -1;
            // A chest that already has a slot only gets its 0.25 s lease renewed; otherwise the
            // first empty slot is remembered. Callers must keep asking within 0.25 s or RingTick
            // drops the ring.
            for (int k = 0; k < Rings; k++)
            {
                if (I.ringChest[k] == c) { I.ringUntil[k] = Time.time + 0.25f; return; }
                if (slot < 0 && !I.ringChest[k]) slot = k;
            }
            if (slot < 0) return; // no free slot: silently skip, never over-count
            I.ringChest[slot] = c;
            I.ringUntil[slot] = Time.time + 0.25f;
        }

        // ---------------- triggers ----------------

        static void OnStatus(Player p, int s, float secs)
        {
            if (s != Status || !p || World.Map != MapId.Elysium) return;
            Enemy best = null;
            // 25 is a squared distance, so only coffers within 5 units are picked. The loop keeps
            // the strictly nearest living SleepingCoffer, so the first one found wins a tie.
            float bd = 25f;
            var act = Enemy.Active;
            for (int i = 0; i < act.Count; i++)
            {
                Enemy e = act[i];
                if (!e || e.dead || e.kind != EnemyKind.SleepingCoffer) continue;
                float d = (e.Pos - p.Pos).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            if (best) Begin(p, best);
        }

        public static bool Begin(Player p, Enemy c)
        {
            // Only the local, living, non-ghost player can be swallowed, and only while the Ely
            // rule is on.
            if (!p || p.dead || p.ghost || p != Player.I || !c || c.dead || World.Map != MapId.Elysium || !ElyRule.On)
                return false;
            if (ElyWorks.HoldsHero(p)) return false; // hero already carried by its own source
            // Hero states 1 and 2 block a new swallow until their timer runs out.
            if ((p.elyHeroState == 1 || p.elyHeroState == 2) && Time.time < p.elyHeroUntil) return false;
            Ensure();
            if (I.on) return false; // one swallow at a time
            if (!CapFree()) return false;
            // A chest that already shows a remote hero inside cannot take the local one.
            for (int k = 0; k < RCap; k++)
                if (I.rp[k] && I.rChest[k] == c) return false; // that chest already has a hero in it
            // When TakeDisable refuses, the player sees RESIST and no cap is used.
            if (!ElyRule.TakeDisable(p))
            {
                if (!ElyRule.Quiet) Hud.Float(p.Pos + Vector3.up * 2.4f, "RESIST", Art.Hex("a8b0c8"), 0.6f);
                return false;
            }
            // The cap is spent only after every check has passed.
            capUsed++;

            // Time to stay inside: default 2 s, clamped to 1.2..3.
            float maxS = LiveConfig.F("ely.swallow.max", 2f, 1.2f, 3f);
            // The beacon lasts one second longer than the swallow; Update renews it before it runs
            // out.
            p.ElySetHeroState(1, c.netId, maxS + 1f);
            I.hero = p;
            I.chest = c;
            I.on = true;
            I.left = maxS;
            I.dotT = 0.5f;
            I.startAt = Time.time;
            // pullWas starts from the bit's current value, so a bit that is already set at the
            // start does not end the swallow at once.
            I.pullWas = c.puppet && (c.ElyStanceIn & 64) != 0;
            I.vis = p.visual;
            I.snap = I.vis ? I.vis.GetComponent<PixelSnap>() : null;
            I.hipH = HipHeight(p.rig, I.vis);
            // A pose setting below 0.5 selects fallback mode: the body is hidden and separate leg
            // boxes kick instead.
            I.fallback = LiveConfig.F("ely.swallow.pose", 1f, 0f, 1f) < 0.5f;
            if (I.fallback && I.vis) I.vis.gameObject.SetActive(false);

            if (!ElyRule.Quiet)
                Hud.Callout(p.Pos + Vector3.up * 2.6f, "SWALLOWED!", Art.Hex("ffd27a"), 1.2f);
            ElyTips.Want("ely_swallow", "SWALLOWED!", "Swallowed! Mash attack to wriggle free - or a friend can pull you out.", "ffd27a");
            Sfx.PlayAt("squelch", c.Pos, 0.5f, 0.08f);
            return true;
        }

        public static void EndLocal(bool pulled)
        {
            // An external end always requests the spit-out placement; pulled only changes the
            // callout and what the chest is told.
            if (I && I.on) I.End(true, pulled);
        }

        static float HipHeight(HumanoidRig rig, Transform vis)
        {
            // With no rig, hips or visual, 0.9 is used; otherwise the hips' local height is
            // clamped to 0.5..1.6.
            if (!rig || !rig.hips || !vis) return 0.9f;
            return Mathf.Clamp(vis.InverseTransformPoint(rig.hips.position).y, 0.5f, 1.6f);
        }

        // ---------------- local swallow ----------------

        void Update()
        {
            if (!on) return;
            Player h = hero;
            Enemy c = chest;
            // Losing the hero or leaving the map ends the swallow without moving the hero.
            if (!h || h.dead || h != Player.I || World.Map != MapId.Elysium) { End(false, false); return; }
            // Spit is requested, but End places the hero only while the chest object still exists.
            if (!c || c.dead) { End(true, false); return; } // boss died or left first: spit out naturally

            // For puppet chests the pull-out is read from stance bit 64; a change from 0 to 1 ends
            // the swallow as pulled.
            if (c.puppet)
            {
                bool pull = (c.ElyStanceIn & 64) != 0;
                if (pull && !pullWas) { End(true, true); return; }
                pullWas = pull;
            }

            float dt = Time.deltaTime;
            Vector3 pos = c.Pos;
            pos.y = h.Pos.y;                 // follow the boss on xz, keep own height
            h.transform.position = pos;
            // The stun is renewed every frame; End clears it only if it is still at most 0.15.
            h.stunT = Mathf.Max(h.stunT, 0.12f); // no class takes over the body

            if (GameInput.LMBDown || GameInput.RMBDown || GameInput.Down(GameInput.K.Space))
            {
                // Each press removes the mash amount (default 0.15 s). With maxS 2 and about six
                // presses a second, 1.9 s drains per second, so escape comes after about 1.05 s
                // instead of 2.
                left -= LiveConfig.F("ely.swallow.mash", 0.15f, 0.05f, 0.3f);
                Fx.Burst(c.Pos + Vector3.up * 1.2f, Art.Hex("fff4d6"), 2, 1.6f, 0.05f, 0.3f, 0.2f);
            }

            dotT -= dt;
            if (dotT <= 0f)
            {
                dotT += 0.5f;
                // Default tick is 2% of max hp every 0.5 s. The floor keeps damage from taking hp
                // below about 1.5. Example: maxHp 100, hp 3, damageTakenMul 1 gives dot 2, floor
                // 1.5 and amount 1.5. At hp below 2.5 the floor is under 1, so no tick is applied.
                float dot = h.maxHp * LiveConfig.F("ely.swallow.dot", 0.02f, 0f, 0.05f);
                float floor = h.hp - 1.5f;
                if (floor >= 1f && dot > 0f)
                {
                    float amt = Mathf.Min(dot, floor / Mathf.Max(0.01f, h.damageTakenMul));
                    h.Damage(new Hit { amount = amt, source = c, isDot = true, unblockable = true, element = Element.Physical, sfx = "" });
                }
            }

            // Real time drains left as well, so without presses the swallow lasts maxS seconds.
            left -= dt;
            if (left <= 0f) { End(true, false); return; }

            // refresh the beacon so the boss keeps the exemption through crossfades
            if (h.elyHeroUntil - Time.time < 0.5f)
                h.ElySetHeroState(1, c.netId, left + 0.8f);
        }

        /// <summary>
        /// State is cleared first, so Update and LateUpdate stop treating the hero as swallowed
        /// even if the steps below fail. Legs in slot 0 are hidden in both pose modes.
        /// </summary>
        void End(bool spit, bool pulled)
        {
            Player h = hero;
            Enemy c = chest;
            on = false;
            hero = null;
            chest = null;
            RestorePose(vis, snap, fallback);
            HideLegs(0);
            vis = null;
            snap = null;

            if (h)
            {
                h.ElySetHeroState(0, 0, 0f);
                if (h.stunT <= 0.15f) h.stunT = 0f; // only clear our own tiny stun
            }

            if (spit && h && !h.dead && c)
            {
                // safe edge: project out along the boss's facing
                Vector3 fwd = c.transform.forward; fwd.y = 0f;
                // A flat or zero facing falls back to world forward before normalising.
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                // Target is chest radius + 1.1 ahead, then clamped by navigation when enabled,
                // snapped to a walkable point (search argument 60), resolved for the hero radius,
                // and kept at the hero's own height.
                Vector3 target = c.Pos + fwd.normalized * (c.radius + 1.1f);
                if (Nav.SafeOn) target = Nav.ClampTeleport(c.Pos, target, NavSize.S, false);
                target = World.Resolve(World.NearestWalkable(target, 60), h.radius);
                target.y = h.Pos.y;
                h.transform.position = target;
                // A short invulnerability of at least 0.35 s follows the spit-out.
                h.invuln = Mathf.Max(h.invuln, 0.35f);
                Fx.Burst(target + Vector3.up * 1f, Art.Hex("fff4d6"), 6, 2.4f, 0.07f, 0.4f, 0.3f);
                Sfx.PlayAt("squelch", target, 0.4f, 0.08f);
            }
            if (pulled && h && !ElyRule.Quiet)
                Hud.Callout(h.Pos + Vector3.up * 2.6f, "PULLED OUT!", Telegraph.PlayerColor, 1.2f);

            // Only non-puppet chests are told the swallow ended, and whether it was a pull.
            if (c && !c.puppet) c.DoorSwallowEnded(pulled);
        }

        // ---------------- pose ----------------

        static void RestorePose(Transform v, PixelSnap s, bool wasFallback)
        {
            if (v)
            {
                // Only the visual's rotation and the snap offset are reset; the rig's leg and arm
                // rotations set by Pose are left as they are.
                v.localRotation = Quaternion.identity;
                // The visual is re-enabled only when fallback mode hid it.
                if (wasFallback && !v.gameObject.activeSelf) v.gameObject.SetActive(true);
            }
            if (s) s.offset = Vector3.zero;
        }

        void LateUpdate()
        {
            float now = Time.time;
            // LateUpdate poses after the frame's other updates, so the swallow pose is not
            // overwritten until the next frame.
            if (on && hero && chest)
            {
                // A rebuilt body gets the old visual restored and the new one adopted, and the new
                // one is hidden in fallback mode.
                if (vis != hero.visual) // body rebuilt under us
                {
                    RestorePose(vis, snap, fallback);
                    vis = hero.visual;
                    snap = vis ? vis.GetComponent<PixelSnap>() : null;
                    if (fallback && vis) vis.gameObject.SetActive(false);
                }
                if (fallback) Legs(0, chest, hero.cls, startAt, Classed(hero));
                else Pose(vis, snap, hero.rig, chest, hero.cls, hipH, startAt);
            }
            // Remote heroes and rings are updated every frame, whether or not the local hero is
            // swallowed.
            Remotes(now);
            RingTick(now);
        }

        /// <summary>
        /// Fallback legs use the class trail colour, or white when there is no kit.
        /// </summary>
        static Color Classed(Player p) { return p && p.kit != null ? p.kit.TrailColor : Color.white; }

        // class-coded fallback kick: gives every pilot something recognisable to do
        static void ClassKick(PlayerClass c, out float deg, out float hz, out float hip)
        {
            // deg is the kick amplitude in degrees, hz the kicks per second, and hip a factor on
            // the measured hip height; unlisted classes use the default row.
            switch (c)
            {
                case PlayerClass.Warrior:     deg = 24f; hz = 2.4f; hip = 1.0f; break;
                case PlayerClass.Duelist:     deg = 44f; hz = 3.8f; hip = 1.0f; break;
                case PlayerClass.Taoist:      deg = 30f; hz = 2.8f; hip = 0.92f; break;
                case PlayerClass.Soulreaper:  deg = 28f; hz = 2.3f; hip = 0.92f; break;
                case PlayerClass.Awakened:    deg = 40f; hz = 3.4f; hip = 1.0f; break;
                default:                      deg = 36f; hz = 3.2f; hip = 1.0f; break;
            }
        }

        static void Pose(Transform v, PixelSnap s, HumanoidRig rig, Enemy c, PlayerClass cls, float hipH, float t0)
        {
            if (!v || !c) return;
            ClassKick(cls, out float deg, out float hz, out float hip);
            // Chest top is 85% of the chest height, at least 0.6; a height-2 chest gives 1.7.
            float top = Mathf.Max(0.6f, c.height * 0.85f);
            if (s)
            {
                Vector3 o = Vector3.up * (top + hipH * hip);
                Vector3 prev = s.offset;
                s.offset = o;
                // The visual is moved by the change in offset, so applying the same offset each
                // frame does not stack.
                if ((o - prev).sqrMagnitude > 1e-6f) v.position += o - prev;
            }
            // Chest yaw followed by a 180 degree flip about X turns the hero upside down, facing
            // the same way as the chest.
            v.rotation = Quaternion.Euler(0f, c.transform.eulerAngles.y, 0f) * Quaternion.Euler(180f, 0f, 0f);
            if (!rig) return;
            // Sine kick with the legs in opposite phase; a Duelist swings ±44 degrees 3.8 times a
            // second, timed from when the swallow began.
            float kick = Mathf.Sin((Time.time - t0) * hz * 6.2832f) * deg;
            if (rig.legL) rig.legL.localRotation = Quaternion.Euler(kick, 0f, 0f);
            if (rig.legR) rig.legR.localRotation = Quaternion.Euler(-kick, 0f, 0f);
            // arms down: the class Animate pass is stopped during the swallow, so stamp rest
            if (rig.armL) rig.armL.localRotation = Quaternion.Euler(175f, 0f, 12f);
            if (rig.armR) rig.armR.localRotation = Quaternion.Euler(175f, 0f, -12f);
        }

        void Legs(int slot, Enemy c, PlayerClass cls, float t0, Color col)
        {
            // Slots outside 0..RCap are ignored, matching the size of the leg arrays.
            if (!c || slot < 0 || slot > RCap) return;
            ClassKick(cls, out float deg, out float hz, out _);
            float kick = Mathf.Sin((Time.time - t0) * hz * 6.2832f) * deg;
            Vector3 hip = c.Pos + Vector3.up * Mathf.Max(0.6f, c.height * 0.85f);
            Quaternion yaw = Quaternion.Euler(0f, c.transform.eulerAngles.y, 0f);
            for (int s = 0; s < 2; s++)
            {
                Transform leg = s == 0 ? legA[slot] : legB[slot];
                var rend = s == 0 ? legRA[slot] : legRB[slot];
                if (!leg) continue;
                if (!leg.gameObject.activeSelf)
                {
                    leg.gameObject.SetActive(true);
                    // The class colour is applied only when a leg is activated, so a leg keeps the
                    // colour it got when it was first shown.
                    rend.sharedMaterial = Art.Mat("white", col, smooth: 0.05f);
                }
                Quaternion r = yaw * Quaternion.Euler(s == 0 ? kick : -kick, 0f, 0f);
                // Legs sit 0.12 left and right of the chest top, each rotated by its kick, with
                // the box centre 0.35 along the leg.
                leg.SetPositionAndRotation(hip + yaw * new Vector3(s == 0 ? -0.12f : 0.12f, 0f, 0f) + r * new Vector3(0f, 0.35f, 0f), r);
            }
        }

        void HideLegs(int slot)
        {
            // The activeSelf checks avoid redundant SetActive calls.
            if (slot < 0 || slot > RCap) return;
            if (legA[slot] && legA[slot].gameObject.activeSelf) legA[slot].gameObject.SetActive(false);
            if (legB[slot] && legB[slot].gameObject.activeSelf) legB[slot].gameObject.SetActive(false);
        }

        // ---------------- remote swallows ----------------

        void Remotes(float now)
        {
            // scan has its own gate: per-tick chest targeting must not get heavier
            if (now >= scanT) { scanT = now + 0.1f; Scan(now); }

            // The pose mode is read again every frame, so a config change switches every remote
            // body between legs and pose.
            bool fb = LiveConfig.F("ely.swallow.pose", 1f, 0f, 1f) < 0.5f;
            for (int i = 0; i < RCap; i++)
            {
                RemotePlayer p = rp[i];
                if (!p)
                {
                    // An empty slot that still has a stored visual is released once, which
                    // restores that visual.
                    if (rVis[i]) ReleaseRemote(i);
                    continue;
                }
                Enemy c = rChest[i];
                // A remote is released as soon as its chest dies or goes away, or the player dies,
                // without waiting for the next scan.
                if (!c || c.dead || p.dead) { ReleaseRemote(i); continue; }

                Transform v = p.VisualRoot;
                if (v != rVis[i])
                {
                    // Restoring with wasFallback true re-enables a visual that fallback mode may
                    // have hidden.
                    RestorePose(rVis[i], rSnap[i], true);
                    rVis[i] = v;
                    rSnap[i] = v ? v.GetComponent<PixelSnap>() : null;
                }
                if (fb)
                {
                    if (v && v.gameObject.activeSelf) v.gameObject.SetActive(false);
                    // Remote slot i draws with leg slot i+1, because leg slot 0 belongs to the
                    // local hero.
                    Legs(i + 1, c, p.cls, rT0[i], p.ClassColor);
                }
                else
                {
                    Pose(v, rSnap[i], p.Rig, c, p.cls, rHip[i], rT0[i]);
                }
            }
        }

        void Scan(float now)
        {
            bool eff = Net.ElyShared;
            for (int i = 0; i < RCap; i++)
            {
                if (!rp[i]) continue;
                // A slot is dropped when shared state is off, the remote no longer reports state
                // 1, or its target no longer matches the stored chest's net id.
                if (!eff || !ElyLight.RemoteState(rp[i].id, out _, out int st, out int t, out _)
                    || st != 1 || !rChest[i] || rChest[i].netId != t) ReleaseRemote(i);
            }
            if (!eff) return;
            foreach (var kv in Net.Remotes)
            {
                RemotePlayer p = kv.Value;
                if (!p || p.dead) continue;
                bool have = false;
                for (int i = 0; i < RCap; i++) if (rp[i] == p) { have = true; break; }
                // Only remotes not yet shown, in state 1, and targeting a living SleepingCoffer
                // found by net id are added.
                if (have || !ElyLight.RemoteState(kv.Key, out _, out int st, out int t, out _)
                    || st != 1 || !Enemy.ByNet.TryGetValue(t, out Enemy c)
                    || !c || c.dead || c.kind != EnemyKind.SleepingCoffer) continue;
                // The remote takes the first empty slot; when all RCap slots are busy it is
                // skipped and retried on the next scan.
                for (int i = 0; i < RCap; i++)
                {
                    if (rp[i]) continue;
                    rp[i] = p;
                    rChest[i] = c;
                    rT0[i] = now;
                    rVis[i] = p.VisualRoot;
                    rSnap[i] = rVis[i] ? rVis[i].GetComponent<PixelSnap>() : null;
                    rHip[i] = HipHeight(p.Rig, rVis[i]);
                    break;
                }
            }
        }

        void ReleaseRemote(int i)
        {
            // rHip and rT0 are left as they were; Scan overwrites them when the slot is reused.
            RestorePose(rVis[i], rSnap[i], true);
            HideLegs(i + 1);
            rp[i] = null;
            rChest[i] = null;
            rVis[i] = null;
            rSnap[i] = null;
        }

        // ---------------- signal ring ----------------

        void RingTick(float now)
        {
            Player me = Player.I;
            // Time needed in the ring to pull: default 1.5 s, clamped to 1..2.5.
            float need = LiveConfig.F("ely.ring", 1.5f, 1f, 2.5f);
            bool any = false;
            for (int k = 0; k < Rings; k++)
            {
                Enemy c = ringChest[k];
                // The slot is freed when the lease runs out, the chest dies, the map changes or
                // the chest holds the local hero.
                if (!c || c.dead || now >= ringUntil[k] || World.Map != MapId.Elysium || on && chest == c)
                {
                    ringChest[k] = null;
                    if (ringT[k] && ringT[k].gameObject.activeSelf) ringT[k].gameObject.SetActive(false);
                    continue;
                }
                // Pull radius is the chest radius plus pullR (default 1.6); the unit ring is
                // scaled to it in x and z.
                float rad = c.radius + LiveConfig.F("ely.coffer.pullR", 1.6f, 1f, 2.5f);
                if (!ringT[k].gameObject.activeSelf) ringT[k].gameObject.SetActive(true);
                Vector3 p = c.Pos;
                p.y = 0.05f;
                ringT[k].SetPositionAndRotation(p, Quaternion.identity);
                ringT[k].localScale = new Vector3(rad, 1f, rad);
                float fill = 0f;
                // A player who is swallowed, dead or a ghost cannot fill a ring.
                if (me && !me.dead && !me.ghost && !on)
                {
                    Vector3 d = me.Pos - c.Pos;
                    d.y = 0f;
                    if (d.sqrMagnitude <= rad * rad)
                    {
                        any = true;
                        // Moving to a different chest restarts the timer. With need 1.5, standing
                        // 0.75 s shows a half-filled disc.
                        if (standChest != c) { standChest = c; standT = 0f; }
                        standT += Time.deltaTime;
                        fill = Mathf.Clamp01(standT / need);
                        // The timer restarts after each pull, so standing still pulls again every
                        // need seconds.
                        if (standT >= need) { standT = 0f; Pull(c, me); }
                    }
                }
                // Scale is kept at least 0.001 so the transform never collapses to zero; only the
                // chest being stood on shows a fill.
                ringFill[k].localScale = Vector3.one * Mathf.Max(0.001f, standChest == c ? fill : 0f);
            }
            // Leaving every ring forgets the progress.
            if (!any) { standT = 0f; standChest = null; }
        }

        static void Pull(Enemy c, Player p)
        {
            if (!c || c.dead || !p) return;
            Vector3 d = c.Pos - p.Pos;
            d.y = 0f;
            // One point of damage with no knockback, pointed from the player toward the chest, or
            // world forward when they overlap.
            c.Damage(new Hit { amount = 1f, source = p, dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                               knock = 0f, sfx = "" });
        }
    }

    // Ely ecosystem governance: the meal rate cap and the periodic timers.
    // Rate caps never delete meals - a denied meal waits for the first free slot.
    public sealed class ElyEcoWindow
    {
        // 6 recent meals per habitat area, 8 areas
        public const int Areas = 8;
        public const int MaxRate = 6;
        /// <summary>
        /// Six timestamps per area in one flat array; area a owns entries a*6 to a*6+5.
        /// </summary>
        readonly double[] ring = new double[Areas * MaxRate];
        public int Granted, Denied;

        public ElyEcoWindow()
        {
            Reset();
        }

        public void Reset()
        {
            // Negative infinity marks an unused entry, which never falls inside the one-second
            // window.
            for (int i = 0; i < ring.Length; i++) ring[i] = double.NegativeInfinity;
            Granted = Denied = 0;
        }

        /// <summary>
        /// Out-of-range areas all share the last area's bucket.
        /// </summary>
        static int Area(int a) { return a >= 0 && a < Areas ? a : Areas - 1; }

        // meals landed in this area inside the last second
        public int Used(int area, double now)
        {
            int b = Area(area) * MaxRate, n = 0;
            double cut = now - 1.0;
            // Only timestamps strictly later than now - 1 count.
            for (int i = 0; i < MaxRate; i++) if (ring[b + i] > cut) n++;
            return n;
        }

        // grant and record one meal; false = rate cap full, caller waits
        public bool Take(int area, double now, int rate)
        {
            // Rate is clamped to 1..MaxRate, since one area can remember only MaxRate meals.
            if (rate < 1) rate = 1; else if (rate > MaxRate) rate = MaxRate;
            area = Area(area);
            if (Used(area, now) >= rate) { Denied++; return false; }
            int b = area * MaxRate, slot = b;
            // The new meal replaces the oldest timestamp in the area. Example at rate 3: meals at
            // 0.1, 0.4 and 0.8 make a request at 1.0 fail, but at 1.2 the cut is 0.2, two meals
            // count, and the 0.1 entry is replaced.
            for (int i = 1; i < MaxRate; i++) if (ring[b + i] < ring[slot]) slot = b + i;
            ring[slot] = now;
            Granted++;
            return true;
        }

        // the larger of the per-fish kindGap and the per-habitat floorGap
        public static double MealGap(double kindGap, double floorGap)
        {
            // On a tie floorGap is returned, which has the same value.
            return kindGap > floorGap ? kindGap : floorGap;
        }

        public static bool MealReady(double lastMeal, double now, double gap)
        {
            // Ready once at least gap seconds have passed since the last meal.
            return now - lastMeal >= gap;
        }

        // de-synchronised periodic timer: subtracts dt, fires once
        // when it reaches 0 and then adds period back
        public static bool Step(ref float timer, float dt, float period)
        {
            // Example: timer 0.1, dt 0.3, period 1 gives -0.2, fires, and leaves 0.8.
            timer -= dt;
            if (timer > 0f) return false;
            timer += period;
            // When dt spans several periods the timer still fires once, then restarts at half a
            // period; timer 0.1, dt 2.5, period 1 gives -1.4, which is reset to 0.5.
            if (timer < 0f) timer = period * 0.5f;
            return true;
        }

        public static float FirstDelay(int phase, float period)
        {
            // Only the low four bits of phase matter, giving 16 steps; phase 0 waits period/16 and
            // phase 15 waits a full period.
            return period * (((phase & 15) + 1) / 16f); // in (0, period]
        }
    }

    // Ecosystem stat ledger: three additive modifiers with source dedup and expiry.
    // Set clamps each amount to [0..0.5]; Sum clamps the total to the caller's cap.
    public sealed class ElyEcoLedger
    {
        public const int Stats = 3;
        public const int Slots = 4;
        /// <summary>
        /// Four slots per stat in flat arrays; stat s owns entries s*4 to s*4+3.
        /// </summary>
        readonly int[] key = new int[Stats * Slots];
        readonly float[] amount = new float[Stats * Slots];
        readonly double[] until = new double[Stats * Slots];

        public ElyEcoLedger() { Clear(); }

        public void Clear()
        {
            for (int i = 0; i < key.Length; i++)
            {
                // Cleared slots hold key int.MinValue and an expiry of negative infinity, so they
                // count as free and add nothing to Sum.
                key[i] = int.MinValue;
                amount[i] = 0f;
                until[i] = double.NegativeInfinity;
            }
        }

        public void Set(int stat, int source, float amt, double untilT, double now)
        {
            // Unknown stats are ignored without a write.
            if (stat < 0 || stat >= Stats) return;
            if (amt < 0f) amt = 0f; else if (amt > 0.5f) amt = 0.5f;
            int b = stat * Slots, slot = -1, free = -1, oldest = b;
            for (int i = 0; i < Slots; i++)
            {
                int k = b + i;
                if (key[k] == source) { slot = k; break; }
                // A slot counts as free once its expiry is at or before now, even if it still
                // holds an old source.
                if (free < 0 && until[k] <= now) free = k;
                if (until[k] < until[oldest]) oldest = k;
            }
            // Example: with no matching source and no expired slot, the slot with the smallest
            // until is overwritten.
            if (slot < 0) slot = free >= 0 ? free : oldest;   // dedup, then first free, then earliest expiry
            key[slot] = source;
            amount[slot] = amt;
            until[slot] = untilT;
        }

        // summed live bonuses for one stat, clamped to the cap
        public float Sum(int stat, double now, float cap)
        {
            if (stat < 0 || stat >= Stats) return 0f;
            float s = 0f;
            int b = stat * Slots;
            // Only entries expiring after now are summed; with 0.3 and 0.5 live and a cap of 0.6,
            // Sum returns 0.6.
            for (int i = 0; i < Slots; i++) if (until[b + i] > now) s += amount[b + i];
            return s < cap ? s : cap;
        }
    }
}
