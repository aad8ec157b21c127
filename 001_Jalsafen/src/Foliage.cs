using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    /// <summary>
    /// Life for the plants:
    ///  - Grass is cut by attack sweeps and grows back; it bows away from
    ///    anyone walking through it.
    ///  - Trees and bushes sway in the wind, with a whole-plant rustle when you
    ///    brush past; now and then a leaf drifts off.
    /// One driver walks the registered lists at ~15 Hz — no per-blade Update.
    /// </summary>
    public class Foliage : MonoBehaviour
    {
        private class Item
        {
            public Transform t;
            public Quaternion baseRot;
            public int kind;            // 0 grass, 1 tree, 2 broadleaf tree, 3 bush
            public float h;
            public float phase;
            public float bump;          // brief shake > 0 (0..1, decays)
            public float tilt;          // lean angle (0..90)
            public float grown = 1f;    // field grass: 0 cut .. 1 grown
            public float regrowAt;
            public Vector3 tiltAxis;
            public Vector3 baseScale;
            public Color leaf;
        }

        private static readonly List<Item> grass = new();
        private static readonly List<Item> trees = new(); // trees + bushes
        private static readonly List<Vector3> walkers = new();
        private static readonly List<Material> leafMats = new(); // canopies rustled as one
        private static Foliage driver;
        private float acc;

        public static void Clear()
        {
            grass.Clear(); trees.Clear(); LeafFall.Clear(); shadowsDirty = true; leafMats.Clear();
        }

        /// Foliage material the gusts should rustle.
        public static void RegisterLeaves(Material m)
        {
            if (m && !leafMats.Contains(m)) leafMats.Add(m);
        }

        /// _BaseMap offset stepped a few units → leaves visibly rustle on a gust.
        private static void Rustle(float time)
        {
            float amp = 0.7f + gust * 1.4f;   // texels
            float freq = 1.6f + gust * 2.6f;
            for (int i = 0; i < leafMats.Count; i++)
            {
                Material m = leafMats[i]; if (!m) continue;
                float ph = i * 1.93f;
                // The offset is rounded to whole steps and divided by 32, a step in UV units. The
                // canopy texture therefore jumps by whole texels on a 32-texel map instead of
                // smearing. The phase i * 1.93 keeps each material out of step with the others.
                float u = Mathf.Round(Mathf.Sin(time * freq + ph) * amp) / 32f;
                float v = Mathf.Round(Mathf.Sin(time * freq * 0.63f + ph * 2.3f) * amp * 0.5f) / 32f;
                m.SetTextureOffset("_BaseMap", new Vector2(u, v));
            }
        }

        // ---- wind (one calm breeze across the whole world) ----
        private static float gust;        // 0..1 stronger-gust factor
        private static float gustLeft;
        private static float gustT = 8f;

        /// 0..1 — handy for a wind mote or a swaying flag to join in.
        public static float Gust => gust;

        /// The current wind. Everything that should agree on which way the air is
        /// moving — the drifting motes, the tufts, a banner — asks here, so a
        /// gust that bends the grass also pushes the motes and sways the flag.
        public static Vector3 Wind
        {
            get
            {
                // The wind direction turns slowly: a full circle takes 2π/0.013, about 483 s.
                // Strength runs from 0.5 when calm to 1.9 at a full gust.
                float a = Time.time * 0.013f;
                return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (0.5f + gust * 1.4f);
            }
        }

        /// Register at build; spawns the driver on first use.
        public static void Add(GameObject go, int kind, float height, Color leaf)
        {
            if (!go) return;
            if (!driver) driver = new GameObject("Foliage").AddComponent<Foliage>();
            Item it = new Item
            {
                t = go.transform,
                baseRot = go.transform.rotation,
                baseScale = go.transform.localScale,
                kind = kind,
                h = height,
                phase = Random.value * 6.28f,
                leaf = leaf
            };
            (kind == 0 ? grass : trees).Add(it);
            // Any new tree or bush marks the shadows for a rebuild. The next driver Update then
            // rebuilds both shadow meshes in one go.
            if (kind != 0) shadowsDirty = true;
            if (kind != 0)
            {
                // Register for occlusion so the fade shader dithers them when the
                // player is behind them (whole plant — blades are too small)
                float rf = kind == 3 ? 1.3f : kind == 2 ? 2f : 1.7f;
                // The occlusion radius grows with the x scale only. Plants are assumed to be
                // scaled evenly.
                Occlusion.Register(go, height, rf * go.transform.localScale.x);
            }
        }

        /// Attack sweep: cut any grass inside `radius` of `at`; trees and bushes
        /// inside get shaken (trees shed clippings and leaves). `arcDeg` limits it
        /// to a cone around `dir` — the slash only cuts what's IN FRONT.
        public static void Cut(Vector3 at, float radius, Vector3 dir,
                               float arcDeg = 360f)
        {
            Player pl = Player.I;
            if (!pl || radius <= 0.1f) return;
            Vector3 off = at - pl.Pos; off.y = 0f;
            if (off.sqrMagnitude > 30f * 30f) return; // not this area

            // A partial sweep only cuts within a cone of `dir` — otherwise a slash
            // off to one side would mow a whole circle either side of you.
            dir.y = 0f;
            // A near-zero direction falls back to a full circle, because it cannot be normalised
            // into a usable cone.
            bool conical = arcDeg < 359f && dir.sqrMagnitude > 0.001f;
            if (conical) dir.Normalize();
            float cosLimit = Mathf.Cos(arcDeg * 0.5f * Mathf.Deg2Rad);

            float r2 = radius * radius;
            float time = Time.time;
            int burst = 0;

            for (int i = 0; i < grass.Count; i++)
            {
                Item g = grass[i];
                // Tufts still under half grown are skipped, so a regrowing patch is not cut again.
                // Its regrow timer is therefore not restarted.
                if (!g.t || g.grown < 0.5f) continue;
                Vector3 d = g.t.position - at; d.y = 0f;
                float dist2 = d.sqrMagnitude;
                if (dist2 > r2) continue;
                // Tufts within 0.3 units of the sweep centre are always cut, whatever their
                // direction. This also keeps the division by sqrt(dist2) away from zero.
                if (conical && dist2 > 0.3f * 0.3f
                    && Vector3.Dot(d / Mathf.Sqrt(dist2), dir) < cosLimit) continue;
                g.grown = 0f;
                g.regrowAt = time + Random.Range(14f, 22f);
                g.t.localScale = new Vector3(g.baseScale.x, g.baseScale.y * 0.2f,
                                             g.baseScale.z);
                // Only the first 6 cut tufts throw flakes, which caps the debris from a wide
                // sweep. burst still counts every cut.
                if (burst++ < 6)
                    Debris.Flakes(g.t.gameObject, g.t.position, 4,
                                  (conical ? dir : d.normalized) * 2.5f);
            }

            // Trees get an extra 1.2 units of reach, because their trunk position sits at the
            // centre of a wider crown.
            float tr = radius + 1.2f;
            float tr2 = tr * tr;
            for (int i = 0; i < trees.Count; i++)
            {
                Item tr0 = trees[i];
                // A tree still shaking above 0.4 is not hit again, so repeated sweeps do not
                // restart its shake or shed more clippings and leaves on every swing.
                if (!tr0.t || tr0.bump > 0.4f) continue;
                Vector3 d = tr0.t.position - at; d.y = 0f;
                if (d.sqrMagnitude > tr2) continue;
                tr0.bump = 1f;
                Color lc = tr0.leaf; lc.a = 1f;
                if (tr0.kind != 3)   // bushes are cut with grass — a shrub bursting
                                     // into leaf-coloured clouds read as too much
                    Debris.Clippings(tr0.t.position + Vector3.up * tr0.h * 0.7f, 1.1f,
                                     new[] { lc, lc * 0.8f, Color.Lerp(lc, Color.white, 0.25f) },
                                     7, d.normalized * 1.5f, 0.3f);
                if (FallsLeaves(tr0))
                    LeafFall.Burst(tr0.t.position + Vector3.up * tr0.h * 0.75f, lc,
                                   6, d.normalized * 1.2f);
            }

            // tall field grass bows as the blade passes
            GrassField.Mow(conical ? at + dir * radius * 0.55f : at,
                           conical ? radius * 0.62f : radius,
                           (conical ? dir : Vector3.zero) * 2f);
        }

        private void Update()
        {
            acc += Time.deltaTime;
            // The plant logic runs at about 15 Hz. dt is the whole time gathered since the last
            // pass, so regrowth and decay stay tied to real time even at uneven frame rates.
            if (acc < 1f / 15f) return;
            float dt = acc;
            acc = 0f;
            Player pl = Player.I;
            // Without a player, nothing updates: no regrowth, no gust timing and no shadow
            // rebuild.
            if (!pl) return;
            Vector3 pp = pl.Pos;
            bool running = pl.vel.sqrMagnitude > 1f;
            float time = Time.time;

            // ---- grass regrowth ----
            for (int i = 0; i < grass.Count; i++)
            {
                Item g = grass[i];
                if (g.grown >= 1f || !g.t) continue;
                // A cut tuft keeps its 0.2 stub height until regrowAt, which is 14 to 22 s after
                // the cut.
                if (time < g.regrowAt) continue;
                g.grown = Mathf.Min(1f, g.grown + dt * 1.5f);
                // grows in three steps, chunked
                float step = Mathf.Ceil(g.grown * 3f) / 3f;
                float s = 0.2f + 0.8f * step;
                g.t.localScale = new Vector3(g.baseScale.x, g.baseScale.y * s, g.baseScale.z);
            }

            // ---- grass: rub and spring back ----
            walkers.Clear();
            walkers.Add(pp);
            foreach (Enemy e in Enemy.Active)
                if (e && !e.dead && e.Velocity.sqrMagnitude >= 1f
                    && (e.Pos - pp).sqrMagnitude < 16f * 16f)
                    walkers.Add(e.Pos);

            bool wavy = EnvLook.On("tufts");   // hi-fi: tufts ride the breeze
            Vector3 wind = Wind;
            Vector3 windDir = wind.sqrMagnitude > 0.001f ? wind.normalized : Vector3.right;
            Vector3 axis = Vector3.Cross(Vector3.up, windDir);  // perpendicular → real sway
            float breezeAmp = 0.6f + gust * 1.4f;               // gust → wider sway

            for (int i = 0; i < grass.Count; i++)
            {
                Item g = grass[i];
                if (!g.t) continue;
                Vector3 p = g.t.position;
                // A far tuft is skipped only once it has stood back up, so a tuft left leaning as
                // the player walks off still finishes springing back.
                if ((p - pp).sqrMagnitude > 18f * 18f && g.tilt <= 0.5f) continue;

                // gentle shared breeze, a little different in phase per tuft
                float breeze = wavy
                    ? Mathf.Round((Mathf.Sin(time * 1.3f - Vector3.Dot(p, windDir) * 0.35f) * 0.5f
                                   + 0.5f) * breezeAmp) * 4f   // stepped in 4° notches
                    : 0f;
                // Starts from the player's offset, so the player always counts as a walker. The
                // loop begins at index 1 because walkers[0] is the player.
                Vector3 rel = p - pp; rel.y = 0f;
                // the nearest walker decides which way the tuft bows
                for (int k = 1; k < walkers.Count; k++)
                {
                    Vector3 d = p - walkers[k]; d.y = 0f;
                    if (d.sqrMagnitude < rel.sqrMagnitude) rel = d;
                }
                float d2 = rel.sqrMagnitude;

                // Beyond 2 units with no lean left, the tuft only follows the breeze. The walker
                // lean below runs only inside that radius or while a lean is still settling.
                if (d2 > 2f * 2f && g.tilt <= 0.5f)
                {
                    // bump doubles as the last breeze angle written for a calm tuft, so an
                    // unchanged notch skips the rotation write. Grass never uses bump as a shake.
                    if (breeze != g.bump)
                    {
                        g.bump = breeze;
                        g.t.rotation = Quaternion.AngleAxis(breeze, axis) * g.baseRot;
                    }
                    continue;
                }

                float target = 0f;
                if (d2 < 1.4f)
                {
                    // A full 40° lean right on top of a walker falls to 0 at 1.2 units. The d2 <
                    // 1.4 gate (about 1.18 units) ends just short of that, so target stays
                    // positive whenever it runs. Example: 0.6 units away gives (1 - 0.5) * 40 =
                    // 20°.
                    target = (1f - Mathf.Sqrt(d2) / 1.2f) * 40f;
                    if (target > 0f)
                        g.tiltAxis = Vector3.Cross(Vector3.up,
                            rel.sqrMagnitude > 0.0001f ? rel.normalized : Vector3.forward);
                }

                // spring open at once, stand back up slowly
                g.tilt = target > g.tilt ? target
                                          : Mathf.MoveTowards(g.tilt, 0f, 90f * dt);

                // run across: a little push of colour at the crushed blade —
                // the trodden strip reads in colour, not only in the lean
                if (target > 20f && running && Random.value < 0.08f)
                    Fx.Glow(g.t.position + Vector3.up * 0.2f, g.leaf, 1, 0.1f, 0.4f,
                            0.05f, 0.5f);

                // lean in 8° steps, on top of the breeze
                g.t.rotation = Quaternion.AngleAxis(Mathf.Round(g.tilt / 8f) * 8f,
                                                    g.tiltAxis)
                            * Quaternion.AngleAxis(breeze, axis)
                            * g.baseRot;
                // -1 is never a breeze angle, which is always 0 or above, so the next calm pass
                // always sees a change and lays the plain breeze rotation back over the walker
                // lean.
                g.bump = -1f; // remember we're driven by the walker
            }

            // ---- gusts: every 12-25 s a wind rolls over the world; tufts lie
            //      over in step and the trees share one breeze, wide and strong
            gustT -= dt;
            // When the timer expires, the next gust is scheduled and a 2.5 to 4 s gust starts.
            // QaGust sets the timer to 0, so the gust begins on the next tick.
            if (gustT <= 0f)
            {
                gustT = Random.Range(12f, 25f);
                gustLeft = Random.Range(2.5f, 4f);
            }
            // A gust ramps up at 1.5 per second, so it reaches full strength in about 0.67 s. It
            // then fades out at 0.7 per second, taking about 1.4 s from full.
            if (gustLeft > 0f) { gustLeft -= dt; gust = Mathf.MoveTowards(gust, 1f, dt * 1.5f); }
            else gust = Mathf.MoveTowards(gust, 0f, dt * 0.7f);

            Vector3 windT = Wind;
            float breezeW = 1f + gust * 1.6f;
            Vector3 axT = Vector3.Cross(Vector3.up, windT.sqrMagnitude > 0.001f
                                        ? windT.normalized : Vector3.right);

            for (int i = 0; i < trees.Count; i++)
            {
                Item tr = trees[i];
                if (!tr.t) continue;
                Vector3 rel = tr.t.position - pp; rel.y = 0f;
                float d2 = rel.sqrMagnitude;
                if (d2 > 30f * 30f) continue;

                // Anyone near drives the RUSTLE — a trampled bush must keep
                // shivering, not freeze between walkings-past.
                bool brushed = d2 < 1.8f * 1.8f && running;
                for (int k = 1; k < walkers.Count && !brushed; k++)
                {
                    Vector3 wv = tr.t.position - walkers[k]; wv.y = 0f;
                    brushed = wv.sqrMagnitude < 1.8f * 1.8f;
                }

                // A new brush is taken only once the earlier shake has decayed below 0.3. Standing
                // in a bush therefore sheds four leaves about every 0.44 s, not every tick.
                if (brushed && tr.bump < 0.3f)
                {
                    tr.bump = 1f;
                    // a few leaves drift off when walked past
                    for (int k = 0; k < 4; k++) Leaf(tr, rel.normalized * 0.8f);
                }
                // decay — even with no walker near, so a bush settles
                tr.bump = Mathf.Max(0f, tr.bump - dt * 1.6f);

                float strength = tr.kind == 3 ? 0.8f
                               : tr.kind == 2 ? 1.2f : 1.6f;   // bushes sway least
                float sway = (Mathf.Sin(time * 1.1f + tr.phase) * strength
                            + Mathf.Sin(time * 2.7f + tr.phase * 1.7f) * 0.5f) * breezeW
                           + gust * strength * 1.2f;            // gust leans them over
                float shake = Mathf.Sin(time * 22f + tr.phase) * 6f * tr.bump;
                // Rounding to half-degree steps keeps small sway changes from rewriting the
                // rotation with near-identical values.
                float a = Mathf.Round((sway + shake) * 2f) / 2f; // half-degree steps
                tr.t.rotation = Quaternion.AngleAxis(a, axT)
                              * Quaternion.Euler(shake * 0.3f, 0f, 0f)
                              * tr.baseRot;

                if (d2 < 18f * 18f
                    && Random.value < (tr.kind == 3 ? 0.002f : 0.006f) * (1f + gust * 5f))
                    Leaf(tr, Vector3.zero); // the occasional falling leaf; gusts shed more
            }

            if (shadowsDirty) BuildShadows();
        }

        /// Whether a plant sheds real leaves: plain trees always, broadleaf trees
        /// except where they are evergreen (Frostfang / Stormspire / Wyrmspine),
        /// bushes never.
        private static bool FallsLeaves(Item tr)
        {
            if (tr.kind == 1) return true;                        // plain trees
            if (tr.kind != 2) return false;                       // bushes: no
            MapId m = World.Map;
            return m != MapId.Frostfang && m != MapId.StormspireHeights
                && m != MapId.WyrmspinePeaks;
        }

        private static void Leaf(Item tr, Vector3 push)
        {
            Vector3 o = tr.t.position + new Vector3(Random.Range(-1f, 1f),
                tr.h * Random.Range(0.6f, 0.95f), Random.Range(-1f, 1f));
            Color c = tr.leaf; c.a = 1f;          // leaves hold their OWN colour
                                                  // through the fall
            if (tr.kind == 3 && World.Map == MapId.Emberfall)
            {
                // an ashwood's "leaf" is a fleck of burnt bark: rise, fade
                Fx.Glow(o, c, 1, 0.1f, 0.8f, 0.07f, 1.5f);
                return;
            }
            if (FallsLeaves(tr)) { LeafFall.Drop(o, c, push); return; }
            // evergreens shed needles/snow instead
            Fx.Weather(o, new Color(c.r, c.g, c.b, 0.95f),
                       tr.kind == 2 && World.Map == MapId.Frostfang ? 1.4f : 0.7f, 0.09f);
        }

        /// World position of the n-th living tree of `kind` inside the central
        /// ±95 area (zero when none).
        public static Vector3 TreeAt(int kind, int n)
        {
            int k = 0;
            foreach (Item tr in trees)
            {
                if (!tr.t || tr.kind != kind) continue;
                // Only trees inside ±95 on x and z are counted. A Vector3.zero result is the same
                // as no match, so a tree that really stands at the origin cannot be told apart
                // from none.
                if (Mathf.Abs(tr.t.position.x) >= 95f || Mathf.Abs(tr.t.position.z) >= 95f) continue;
                if (k++ == n) return tr.t.position;
            }
            return Vector3.zero;
        }

        /// QA hook: roll a gust over the world right now, so a wind enchantment
        /// or a leaf burst can be shown without waiting out the real schedule.
        public static void QaGust() { gustT = 0f; }

        /// Something else (a sword) sets the tree it touched rustling at once.
        public static void Poke(Vector3 at)
        {
            Item nearest = null;
            float best = 1.6f * 1.6f;
            for (int i = 0; i < trees.Count; i++)
            {
                Item tr = trees[i];
                if (!tr.t) continue;
                Vector3 d = tr.t.position - at; d.y = 0f;
                float d2 = d.sqrMagnitude;
                if (d2 < best) { best = d2; nearest = tr; }
            }
            // A tree already shaking above 0.5 ignores the poke. 0.8 is below Cut's 1, so a poke
            // shakes less than a sweep.
            if (nearest == null || nearest.bump > 0.5f) return;
            nearest.bump = 0.8f;
            if (FallsLeaves(nearest))
            {
                // a proper burst needs a proper number — two leaves off a tree
                // read as nothing happening
                Color c = nearest.leaf; c.a = 1f;
                LeafFall.Burst(nearest.t.position + Vector3.up * nearest.h * 0.7f,
                               c, 4, Vector3.zero);
            }
            else for (int i = 0; i < 3; i++) Leaf(nearest, Vector3.zero);
        }

        // ============ CONTACT SHADOWS ============
        // Each thing that stands on the ground should meet it in the shade it
        // throws. A flat quad per tree or bush, at ground+3.5cm, all in one
        // mesh. Rebuilt only when trees are added or the lists are cleared.
        private static GameObject shadowGo;
        private static Material shadowMat;
        private static bool shadowsDirty;

        /// The contact shadow/sun-blob texture: a smoothstep disc in four stepped
        /// tones, dithered by a 2x2 ordered offset.
        /// Default rgb = black at the chosen alpha; whiteInk = white at the
        /// chosen alpha. Premultiplied rgb = white * alpha: the same disc as
        /// light added to the grass through a ONE/ONE blend — the sun dappling
        /// through a canopy.
        public static Texture2D ShadowTex(bool premultipliedLight = false,
                                          bool whiteInk = false)
        {
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                          { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                            name = "treeContactShadow" };
            Color[] px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                float u = (x + 0.5f) / 32f * 2f - 1f, v = (y + 0.5f) / 32f * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                float f = Mathf.Clamp01(1f - r);
                f *= f * (3f - 2f * f);                  // smoothstep falloff
                // 2x2 ordered offset: neighbouring texels round at different
                // thresholds, so the steps dissolve into each other
                float bayer = ((x & 1) * 2 + (y & 1)) / 4f; // 0 .. 3/4
                // Rounding f*4 plus an offset of 0..3/4 gives tones 0, 1/4, 1/2, 3/4 or 1.
                // Example: f = 0.3 gives 1.2+bayer, which floors to 1/4 on texels with offset
                // 0..1/2 and to 1/2 on the texel with offset 3/4. Near the centre f*4+0.75 can
                // reach 4.75, which floors back to 1.
                f = Mathf.Floor(f * 4f + bayer) / 4f; // stepped gradient, dithered
                f = Mathf.Clamp01(f);                            // the stamp cannot exceed peak strength
                px[y * 32 + x] = premultipliedLight
                    ? new Color(f, f, f, f)
                    : whiteInk ? new Color(1f, 1f, 1f, f) : new Color(0f, 0f, 0f, f);
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        private static void BuildShadows()
        {
            shadowsDirty = false;
            // Both the shadow mesh and the sun-fleck mesh are rebuilt from scratch. Materials are
            // made once and kept, so an ao look change made after creation does not reach the
            // shadow alpha.
            if (shadowGo) Destroy(shadowGo);
            if (trees.Count == 0) { if (dappleGo) Destroy(dappleGo); return; }
            if (!shadowMat)
            {
                shadowMat = new Material(Art.Unlit) { name = "treeContactShadow" };
                Texture2D tx = ShadowTex();
                shadowMat.SetTexture("_BaseMap", tx);
                shadowMat.SetTexture("_MainTex", tx);
                // cool dark ink; lighter when the ambient-occlusion look is on
                Color sc = new Color(0.04f, 0.05f, 0.08f,
                                     EnvLook.On("ao") ? 0.25f : 0.42f);
                shadowMat.SetColor("_BaseColor", sc);
                shadowMat.SetColor("_Color", sc);
                Art.MakeTransparent(shadowMat);          // blend, no depth write
                // Queue 2460 sits just before the 2470 flecks, so the light is added on top of the
                // shadow.
                shadowMat.renderQueue = 2460;
            }
            MeshBuilder mb = new MeshBuilder();
            foreach (Item tr in trees)
            {
                if (!tr.t) continue;
                Vector3 p = tr.t.position;
                p.y = 0.035f;                             // just above the ground
                float r = (tr.kind == 3 ? 0.9f : tr.kind == 2 ? 1.6f : 2f)
                        * tr.t.localScale.x;
                mb.QuadUV(p + new Vector3(-r, 0, r), p + new Vector3(r, 0, r),
                          p + new Vector3(r, 0, -r), p + new Vector3(-r, 0, -r),
                          new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0));
            }
            shadowGo = Art.MeshObject("TreeContactShadows", mb.Build("treeShadows"), shadowMat,
                                      null, Vector3.zero, false);
            shadowGo.GetComponent<MeshRenderer>().receiveShadows = false;

            // ---- sun flecks: light through a tree's crown ----
            // A dark disc alone still reads as a stain, so each tree answers
            // with a small cloudlet of bright discs, their strength riding the
            // day (LateUpdate).
            if (dappleGo) Destroy(dappleGo);
            if (!dappleMat)
            {
                dappleMat = new Material(Art.Unlit) { name = "treeSunFlecks" };
                Texture2D tx = ShadowTex(premultipliedLight: true); // white, weak falloff
                dappleMat.SetTexture("_BaseMap", tx);
                dappleMat.SetTexture("_MainTex", tx);
                Art.MakeTransparent(dappleMat, additive: true);
                // premultiplied: the stamp's own rgb is its strength
                dappleMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                dappleMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                dappleMat.renderQueue = 2470;   // just over the shadow quads: flecks ride the dark
            }
            MeshBuilder dm = new MeshBuilder();
            foreach (Item tr in trees)
            {
                if (!tr.t || tr.kind != 1) continue;   // plain trees only
                Vector3 ctr = tr.t.position; ctr.y = 0.045f;
                float size = tr.t.localScale.x;
                // The seed comes from position, so a tree's flecks keep the same layout on every
                // rebuild. Stepping by 2.39996 rad spreads the five discs around the trunk.
                int seed = Mathf.RoundToInt(ctr.x * 73.1f + ctr.z * 37.7f);
                for (int k = 0; k < 5; k++)
                {
                    // discs of stamped radial light: fixed offsets in radius
                    float ang = Mathf.Repeat(seed * 0.618f + k * 2.39996f, 6.2832f);
                    float rad = (0.35f + Mathf.Repeat(seed * 0.31f + k * 0.77f, 1f) * 1.1f) * size;
                    Vector3 o = ctr + new Vector3(Mathf.Cos(ang) * rad, 0, Mathf.Sin(ang) * rad);
                    float r = (0.18f + Mathf.Repeat(seed * 0.17f + k * 0.53f, 1f) * 0.16f) * size;
                    dm.QuadUV(o + new Vector3(-r, 0, r), o + new Vector3(r, 0, r),
                              o + new Vector3(r, 0, -r), o + new Vector3(-r, 0, -r),
                              new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0));
                }
            }
            dappleGo = Art.MeshObject("TreeSunFlecks", dm.Build("treeSunFlecks"), dappleMat,
                                      null, Vector3.zero, false);
            dappleGo.GetComponent<MeshRenderer>().receiveShadows = false;
        }

        private static GameObject dappleGo;
        private static Material dappleMat;

        /// The sun flecks BREATHE with the canopy — part of the wind system
        /// (LateUpdate, after the day/night has set the day).
        private void LateUpdate()
        {
            if (!dappleMat) return;
            float day = DayNight.I ? 1f - DayNight.I.Darkness : 1f;
            // the flecks answer the same gusts that sway the canopy: a small
            // shimmer that grows with the wind
            float move = 0.82f + 0.18f * Mathf.Sin(Time.time * (1.3f + gust * 2.5f))
                       * (0.5f + gust);
            // The flecks are off until day passes about 0.21 and reach full strength around 0.93
            // day. The final 0.5 halves the result. Example: day 1 and move 1 give s = 0.5.
            float s = Mathf.Clamp01(day * 1.4f - 0.3f) * move * 0.5f;  // enough to show
            // rgb IS the light: lit by day, gone at night, a warm white
            Color lc = new Color(1.00f * s, 0.92f * s, 0.65f * s, 1f);
            dappleMat.SetColor("_BaseColor", lc);
            dappleMat.SetColor("_Color", lc);
        }
    }

    /// Throws fountain droplets at 30 per second while the player is within
    /// 30 units.
    public class FountainSpray : MonoBehaviour
    {
        private float acc;

        private void Update()
        {
            Player pl = Player.I;
            if (!pl || (pl.Pos - transform.position).sqrMagnitude > 30f * 30f) return;
            // acc keeps the fractional part of a droplet between frames, so the 30/s rate holds at
            // any frame rate. While the player is away, acc stops growing.
            acc += Time.deltaTime * 30f;               // 30 droplets/s
            while (acc >= 1f)
            {
                acc -= 1f;
                float a = Random.value * 6.28f;
                // centre jet, OUTWARD only: gravity then carries spent
                // drops aside and away
                Vector3 dir = new Vector3(Mathf.Cos(a) * 0.35f, 1f,
                                          Mathf.Sin(a) * 0.35f);
                Fx.Spray(transform.position, dir, new Color(0.7f, 0.9f, 1f),
                         1, 3.2f, 0.1f, 0.07f, 0.7f);
            }
            // a lazy ring, settling the droplets at the base pool
            if (Random.value < 0.15f)
                Fx.Ring(transform.position - Vector3.up * 1.85f + new Vector3(
                            Random.Range(-1.5f, 1.5f), 0f, Random.Range(-1.5f, 1.5f)),
                        new Color(0.75f, 0.9f, 1f, 0.7f), 0.1f, 6, 1f, false, 0.05f);
        }
    }
}
