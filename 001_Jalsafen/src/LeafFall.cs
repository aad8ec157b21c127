/*
 * Animates a shared pool of small double-sided cards as falling leaves, petals and rising embers
 * around the player. Release (behind Drop, Petal and Burst) and Ember both take a free slot or
 * grow the pool up to Max; when full, Release steals a settled leaf and Ember gives up. One lazily
 * created host runs Update, which moves each slot by its state: falling leaves drift on the wind
 * and settle, settled ones expire or get kicked up by a running player, embers rise and expire,
 * and slots over 40 units away are freed. ElyTick sets Mode, which picks what ElyEmit spawns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Pooled quad leaves that tumble down and settle on the path.
    // Leaves far from the wanderer are recycled.
    public class LeafFall : MonoBehaviour
    {
        /// <summary>
        /// Hard cap on pooled slots shared by leaves, petals and embers.
        /// </summary>
        const int Max = 110;

        /// <summary>
        /// Slots are never removed; a slot with state 0 is reused.
        /// </summary>
        static readonly List<Leaf> pool = new List<Leaf>();
        static LeafFall I;
        static Mesh card, petalCard;

        /// <summary>
        /// Kite-shaped card built once: 0.11 ahead, 0.09 behind and 0.11 across its origin.
        /// </summary>
        static Mesh Card
        {
            get
            {
                if (card) return card;
                var mb = new MeshBuilder();
                var a = new Vector3(0f, 0f, 0.11f);
                var b = new Vector3(0.055f, 0f, 0f);
                var c = new Vector3(0f, 0f, -0.09f);
                var d = new Vector3(-0.055f, 0f, 0f);
                mb.Tri(a, b, c); mb.Tri(a, c, d);       // both faces so the top-down camera sees either side
                mb.Tri(c, b, a); mb.Tri(d, c, a);
                card = mb.Build("leafCard");
                return card;
            }
        }

        static Mesh PetalCard
        {
            get
            {
                if (petalCard) return petalCard;
                // slightly larger scalloped outline so the petal shape (not just tint) sells "flower"
                var mb = new MeshBuilder();
                var tip = new Vector3(0f, 0f, -0.06f);
                var ring = new[]
                {
                    new Vector3(-0.045f, 0f, -0.02f), new Vector3(-0.055f, 0f, 0.03f),
                    new Vector3(-0.03f, 0f, 0.065f), new Vector3(0f, 0f, 0.052f),
                    new Vector3(0.03f, 0f, 0.065f), new Vector3(0.055f, 0f, 0.03f),
                    new Vector3(0.045f, 0f, -0.02f)
                };
                // Fans from the tip to each pair of neighbouring ring points, 6 pairs for 7
                // points, each triangle emitted in both windings so both sides render.
                for (int i = 0; i + 1 < ring.Length; i++)
                {
                    mb.Tri(tip, ring[i], ring[i + 1]);
                    mb.Tri(ring[i + 1], ring[i], tip);
                }
                petalCard = mb.Build("petalCard");
                return petalCard;
            }
        }

        /// <summary>
        /// Creates the host whose Update animates the whole pool; every slot's object is parented
        /// under it.
        /// </summary>
        static void Ensure()
        {
            if (I) return;
            I = new GameObject("LeafFall").AddComponent<LeafFall>();
        }

        // Elysium -- LIGHT: petals drift down around the wanderer, caught by the wind (Foliage.Wind).
        // TWILIGHT: a slow, irregular rise of embers, gone with the night.

        public static int Mode;

        /// <summary>
        /// Slots currently in state 3; every path that takes an ember out of state 3 decrements it
        /// so the cap in ElyEmit stays accurate.
        /// </summary>
        static int embersLive;
        /// <summary>
        /// Fractional spawn accumulator shared by both emitting modes.
        /// </summary>
        static float elyAcc;
        static Material emberMat;

        public static void ElyTick(float night01, float t)
        {
            // Outside Elysium or with the "ely" config off, Mode 0 stops all emission.
            if (World.Map != MapId.Elysium || LiveConfig.Off("ely"))
            { Mode = 0; return; }
            // night01 above 0.5 selects embers (2), or 3 while t is in [1650, 1740), for which
            // ElyEmit spawns nothing and zeroes its accumulator; otherwise petals (1).
            Mode = night01 > 0.5f ? (t >= 1650f && t < 1740f ? 3 : 2) : 1;
            Ensure();
        }

        static void Ember(Vector3 at)
        {
            Leaf l = null;
            // Takes the first free slot or grows the pool; with the pool full the ember is simply
            // not spawned.
            foreach (var k in pool) if (k.state == 0) { l = k; break; }
            if (l == null && pool.Count < Max)
            {
                l = new Leaf();
                var go = new GameObject("leaf");
                go.transform.SetParent(I.transform, false);
                l.f = go.AddComponent<MeshFilter>();
                l.r = go.AddComponent<MeshRenderer>();
                l.r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                l.t = go.transform;
                pool.Add(l);
            }
            if (l == null) return;
            // Created on first use and shared by every ember.
            if (!emberMat) emberMat = Art.GlowMat("white", new Color(1f, 0.69f, 0.29f, 0.35f));
            l.f.sharedMesh = Card;
            l.r.sharedMaterial = emberMat;
            l.r.enabled = true;
            l.p = at;
            // irregular rise: mostly up, slight lateral drift, a spin — it's fire not ash
            l.v = new Vector3(Random.Range(-0.15f, 0.15f), 0.6f, Random.Range(-0.15f, 0.15f));
            l.axis = Random.onUnitSphere;
            l.spin = Random.Range(90f, 240f) * (Random.value < 0.5f ? -1 : 1);
            l.ang = Random.value * 360f;
            l.phase = Random.value * 6.28f;
            l.size = Random.Range(0.55f, 0.9f);
            l.state = 3;
            l.life = Random.Range(3.5f, 5f);
            l.t.localScale = Vector3.one * l.size;
            embersLive++;
        }

        void ElyEmit(float dt, Player p)
        {
            if (Mode == 0 || !p) return;
            if (Mode == 1)  // LIGHT: petals drift down around the wanderer
            {
                // At FxScale 1 this adds 3.5 per second, e.g. 0.175 in a 0.05 s frame, so a petal
                // spawns about every 0.29 s; the loop emits several if the sum passes 2.
                elyAcc += 3.5f * MobilePerf.FxScale * dt;
                while (elyAcc >= 1f)
                {
                    elyAcc -= 1f;
                    var at = p.Pos + new Vector3(Random.Range(-16f, 16f), Random.Range(3.5f, 6f), Random.Range(-16f, 16f));
                    // 35% pale cream petals, the rest a grove leaf colour picked from indices 0 to
                    // 4.
                    var col = Random.value < 0.35f ? new Color(0.949f, 0.933f, 0.886f) : WorldGen.GroveLeaf(Random.Range(0, 5));
                    Petal(at, col, Foliage.Wind * 0.8f);
                }
            }
            else if (Mode == 2)  // TWILIGHT: embers rise around the wanderer, capped by live config
            {
                // Cap from live config scaled by FxScale; e.g. 60 at scale 0.5 gives 30.
                int max = Mathf.RoundToInt(LiveConfig.F("ely.embersMax", 60f, 24f, 60f) * MobilePerf.FxScale);
                elyAcc += 15f * MobilePerf.FxScale * dt;
                while (elyAcc >= 1f)
                {
                    elyAcc -= 1f;
                    // Skipped spawns still consume the accumulator, so a full cap does not build
                    // up a burst for later.
                    if (embersLive >= max) continue;
                    Ember(p.Pos + new Vector3(Random.Range(-16f, 16f), Random.Range(0.1f, 0.5f), Random.Range(-14f, 16f)));
                }
            }
            else elyAcc = 0f;
        }

        // Snap-clear to empty (no fade).
        public static void Clear()
        {
            foreach (var l in pool)
            {
                l.state = 0;
                if (l.r) l.r.enabled = false;
            }
            embersLive = 0;
        }

        public static void Drop(Vector3 at, Color c, Vector3 push)
        { Release(at, c, push, false); }

        public static void Petal(Vector3 at, Color c, Vector3 push)
        { Release(at, c, push, true); }

        static void Release(Vector3 at, Color c, Vector3 push, bool petal)
        {
            var p = Player.I;
            // Spawning stops beyond 34 units while Update recycles at 40, so a fresh leaf is not
            // freed on its first frame.
            if (p && (p.Pos - at).sqrMagnitude > 34f * 34f) return;  // too far from the wanderer to be seen
            Ensure();
            Leaf l = null;
            foreach (var k in pool) if (k.state == 0) { l = k; break; }
            if (l == null && pool.Count < Max)
            {
                l = new Leaf();
                var go = new GameObject("leaf");
                go.transform.SetParent(I.transform, false);
                l.f = go.AddComponent<MeshFilter>();
                l.r = go.AddComponent<MeshRenderer>();
                l.r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                l.t = go.transform;
                pool.Add(l);
            }
            if (l == null)
            {
                // pool full: steal the settled one closest to expiring
                float worst = float.MaxValue;
                foreach (var k in pool)
                    if (k.state == 2 && k.life < worst) { worst = k.life; l = k; }
                // With nothing settled to steal (every slot falling or an ember) the new leaf is
                // dropped.
                if (l == null) return;
            }
            if (l.state == 3) embersLive--;
            // Forces opaque; the caller's alpha is ignored.
            c.a = 1f;
            l.f.sharedMesh = petal ? PetalCard : Card;
            float bri = Random.Range(0.95f, 1.3f);
            if (petal)
            {
                // petals keep the foliage's tint, just a hair of life (plum stays plum)
                bri = Random.Range(0.92f, 1.05f);
            }
            else
            {
                // a few leaves go sap-gold / caramel-orange / pale-yellow-green so the canopy isn't one flat colour
                float roll = Random.value;
                // Rolls split 22% gold, 12% orange and 66% yellow-green, blending 0.6, 0.55 and
                // 0.25 toward them.
                if (roll < 0.22f) c = Color.Lerp(c, new Color(0.95f, 0.78f, 0.25f), 0.6f);
                else if (roll < 0.34f) c = Color.Lerp(c, new Color(0.85f, 0.42f, 0.18f), 0.55f);
                else c = Color.Lerp(c, new Color(0.85f, 0.95f, 0.45f), 0.25f);
            }
            // Brightness scales every channel, blue slightly less, each clamped to 0..1.
            var tint = new Color(Mathf.Clamp01(c.r * bri), Mathf.Clamp01(c.g * bri), Mathf.Clamp01(c.b * bri * 0.95f));
            // quantise the tint to eighths so the foliage reads painted, not dithered.
            tint = new Color(Mathf.Round(tint.r * 8f) / 8f, Mathf.Round(tint.g * 8f) / 8f, Mathf.Round(tint.b * 8f) / 8f, 1f);
            // After rounding each channel is one of 9 values (0, 1/8 … 1); e.g. 0.53 gives 4.24,
            // rounds to 4, giving 0.5.
            l.r.sharedMaterial = Art.Mat("white", tint);
            l.r.enabled = true;
            l.p = at;
            // Start velocity is the caller's push plus jitter that may point slightly up, so a
            // leaf can lift briefly before Update pulls it down.
            l.v = push + new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(-0.1f, 0.3f), Random.Range(-0.3f, 0.3f));
            l.axis = Random.onUnitSphere;
            l.spin = Random.Range(160f, 420f) * (Random.value < 0.5f ? -1 : 1);
            l.ang = Random.value * 360f;
            l.phase = Random.value * 6.28f;
            // generous leaves so the tumbling silhouette reads, not a tiny dot
            l.size = Random.Range(1.5f, 2.2f);
            l.state = 1;
            // Unused while falling; landing gives the leaf its settled lifetime.
            l.life = 0f;
            l.t.localScale = Vector3.one * l.size;
        }

        public static void Burst(Vector3 at, Color c, int n, Vector3 push)
        {
            // Each of the n leaves starts within 0.8 units of at, with push scaled by 0.6 to 1.2
            // and jittered by up to 0.8.
            for (int i = 0; i < n; i++)
                Drop(at + Random.insideUnitSphere * 0.8f, c, push * Random.Range(0.6f, 1.2f) + Random.insideUnitSphere * 0.8f);
        }

        void Update()
        {
            // Caps a long frame at 0.05 s so a hitch cannot fling leaves far, and freezes
            // everything while time is paused (dt 0).
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            var p = Player.I;
            Vector3 wind = Foliage.Wind;
            // Horizontal direction perpendicular to the wind for sideways sway; with near-zero
            // wind it uses the cross of up and right.
            Vector3 side = Vector3.Cross(Vector3.up, wind.sqrMagnitude > 0.001f ? wind.normalized : Vector3.right);
            float tm = Time.time;
            // Only a player faster than about 1.41 units/s (squared speed over 2) kicks settled
            // leaves.
            bool runningPlayer = p && p.vel.sqrMagnitude > 2f;
            if (Mode != 0) ElyEmit(dt, p);

            for (int i = 0; i < pool.Count; i++)
            {
                var l = pool[i];
                if (l.state == 0) continue;
                // Checked before any state is handled, so far embers and falling leaves vanish
                // without finishing.
                if (p && (p.Pos - l.p).sqrMagnitude > 40f * 40f)
                {
                    if (l.state == 3) embersLive--;
                    l.state = 0; l.r.enabled = false; continue;  // far from the wanderer: recycle
                }
                if (l.state == 3)    // ELY EMBER: rises on an irregular path, then gone
                {
                    l.life -= dt;
                    if (l.life <= 0f) { l.state = 0; l.r.enabled = false; embersLive--; continue; }
                    float w = Mathf.Sin(tm * 1.7f + l.phase);
                    l.p += (l.v + side * w * 0.25f) * dt;
                    l.ang += l.spin * dt;
                    // Below 0.8 s left an ember takes the same stepped shrink as settled leaves.
                    l.t.SetPositionAndRotation(l.p, Quaternion.AngleAxis(l.ang, l.axis));
                    // flicker in its last moments: step the size down (nearest)
                    if (l.life < 0.8f) l.t.localScale = Vector3.one * l.size * (Mathf.Ceil(l.life / 0.8f * 3f) / 3f);
                }
                else if (l.state == 1)      // falling / tumbling in the wind
                {
                    // Vertical speed eases toward -0.75 at 2.2 units/s², so a leaf launched at
                    // +0.3 reaches steady descent after about 0.48 s.
                    l.v.y = Mathf.MoveTowards(l.v.y, -0.75f, 2.2f * dt);
                    // wind carries it along the stream
                    Vector3 horiz = new Vector3(l.v.x, 0f, l.v.z);
                    // Horizontal velocity eases toward 90% of the wind at 1.4 units/s².
                    horiz = Vector3.MoveTowards(horiz, wind * 0.9f, 1.4f * dt);
                    l.v.x = horiz.x; l.v.z = horiz.z;
                    float w = Mathf.Sin(tm * 2.6f + l.phase);
                    l.p += (l.v + side * w * 0.7f) * dt;
                    l.ang += l.spin * dt;
                    // The sway value also rocks the card up to 35° about X on top of its tumble.
                    Quaternion rot = Quaternion.AngleAxis(l.ang, l.axis) * Quaternion.Euler(w * 35f, 0, 0);
                    l.t.SetPositionAndRotation(l.p, rot);
                    // Landing clamps to 0.12, picks a 7 to 12 s lifetime and lays the card flat
                    // with random yaw and at most 8° roll.
                    if (l.p.y <= 0.12f)
                    {
                        l.p.y = 0.12f;
                        l.state = 2;
                        l.life = Random.Range(7f, 12f);
                        l.t.SetPositionAndRotation(l.p, Quaternion.Euler(0f, Random.value * 360f, Random.Range(-8f, 8f)));
                    }
                }
                else                        // settled: sit until the wanderer runs through
                {
                    l.life -= dt;
                    // runningPlayer already requires p to exist, so p is non-null here.
                    if (runningPlayer && (p.Pos - l.p).sqrMagnitude < 0.75f * 0.75f)
                    {
                        Vector3 away = l.p - p.Pos; away.y = 0;
                        // A leaf exactly under the player gets a random horizontal direction
                        // instead of a zero vector.
                        if (away.sqrMagnitude < 0.0001f) away = Random.insideUnitSphere;
                        away.y = 0;
                        // Kick: outward 1.5 to 2.8, upward 1.6 to 2.6, plus a quarter of the
                        // player's velocity, with a faster spin.
                        l.v = away.normalized * Random.Range(1.5f, 2.8f) + Vector3.up * Random.Range(1.6f, 2.6f) + p.vel * 0.25f;
                        // Starts the relaunched leaf above the 0.12 landing height.
                        l.p.y = 0.16f;
                        l.state = 1;
                        l.spin = Random.Range(300f, 600f) * (Random.value < 0.5f ? -1 : 1);
                        continue;
                    }
                    // Below 0.8 s left the scale steps by Ceil(life/0.8*3)/3: life 0.7 keeps full
                    // size, 0.5 gives 2/3 and 0.2 gives 1/3.
                    if (l.life <= 0f) { l.state = 0; l.r.enabled = false; continue; }
                    // flicker a little before it's gone: step the size down (nearest)
                    if (l.life < 0.8f) l.t.localScale = Vector3.one * l.size * (Mathf.Ceil(l.life / 0.8f * 3f) / 3f);
                }
            }
        }

        sealed class Leaf
        {
            public Transform t;
            public MeshRenderer r;
            public MeshFilter f;
            /// <summary>
            /// p is the simulated position, v the velocity and axis the tumble axis.
            /// </summary>
            public Vector3 p, v, axis;
            /// <summary>
            /// ang accumulates spin in degrees; life counts down for settled leaves and embers;
            /// phase offsets the sway sine.
            /// </summary>
            public float spin, ang, phase, life, size;
            public int state;     // 0 free, 1 falling, 2 settled, 3 ely-ember (lifts, flickers, fades)
        }
    }
}
