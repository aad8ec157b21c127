/*
 * Builds and animates four self-contained visual effects: orbs that circle a player and follow a
 * TaoistKit's live state, an eight-sector seal mesh that flares and fades on the ground, jagged
 * lightning lines between two points, and ice shards that orbit a unit. InvokerOrbs polls
 * kit.orbs, Rank, Grand and Overload every LateUpdate, and learns of events only through Summoned
 * and Fuse. It reuses InvokeSeal.BaguaMesh for its sigil and ArcBolt.Spawn for sparks. Meshes and
 * ArcBolt materials are cached in static fields shared by every instance, and each effect destroys
 * itself when its time runs out or its target is gone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /* ------------------------------------------------------------------ */
    /*  The Three Orbs — pale motes that circle the cultivator's head.    */
    /*  They spin faster when Quickened or in Overload, trail light at    */
    /*  higher rank, and Fuse draws them into the staff tip and back.     */
    /* ------------------------------------------------------------------ */
    public class InvokerOrbs : MonoBehaviour
    {
        /// <summary>
        /// Bound once by Create; LateUpdate destroys this object as soon as the player is gone or
        /// p.kit no longer refers to this same kit.
        /// </summary>
        TaoistKit kit;
        Player p;
        readonly Transform[] orb = new Transform[3];
        readonly Transform[] halo = new Transform[3];
        readonly MeshRenderer[] coreR = new MeshRenderer[3];
        readonly MeshRenderer[] haloR = new MeshRenderer[3];
        readonly TrailRenderer[] trail = new TrailRenderer[3];
        /// <summary>
        /// Element each slot was last styled with; setting a slot to (Element)(-1) marks it for a
        /// material rebuild on the next LateUpdate.
        /// </summary>
        readonly Element[] shown = new Element[3];
        /// <summary>
        /// Per-slot summon progress, set to 1 and decayed at 3.2 per second, so the fly-in lasts
        /// about 0.31 s.
        /// </summary>
        readonly float[] pop = new float[3];
        /// <summary>
        /// fuseT is -1 while idle; Fuse sets it to 0 and LateUpdate advances it until it passes
        /// 0.30, then resets it to -1.
        /// </summary>
        float spin; float fuseT = -1f;
        Light lt; LineRenderer tri; Transform sigil; Material sigilMat, triMat;
        /// <summary>
        /// Built by the first Create and shared by every InvokerOrbs afterwards.
        /// </summary>
        static Mesh orbMesh;

        /// <summary>
        /// Builds three pivots, each holding a core and a halo, plus one point light, the triangle
        /// line and the ground sigil; LateUpdate decides what is visible each frame.
        /// </summary>
        public static InvokerOrbs Create(TaoistKit k, Player p)
        {
            var go = new GameObject("InvokerOrbs");
            var o = go.AddComponent<InvokerOrbs>();
            o.kit = k; o.p = p;
            if (!orbMesh) { var mb = new MeshBuilder(); mb.Blob(Vector3.zero, Vector3.one, 41, 0.08f, true); orbMesh = mb.Build("taoOrb"); }
            for (int i = 0; i < 3; i++)
            {
                var pivot = new GameObject("orb" + i); pivot.transform.SetParent(go.transform, false);
                o.orb[i] = pivot.transform;
                var core = Art.MeshObject("core", orbMesh, Art.UnlitMat("white", Color.white, false, false, false), pivot.transform, Vector3.zero, false);
                o.coreR[i] = core.GetComponent<MeshRenderer>();
                var h = Art.MeshObject("halo", orbMesh, Art.UnlitMat("white", Color.gray, true, true, false), pivot.transform, Vector3.zero, false);
                o.halo[i] = h.transform; o.haloR[i] = h.GetComponent<MeshRenderer>();
                // Marks every slot unstyled so the first LateUpdate assigns element materials.
                o.shown[i] = (Element)(-1);
            }
            o.lt = new GameObject("orbLight").AddComponent<Light>();
            o.lt.transform.SetParent(go.transform, false);
            o.lt.type = LightType.Point; o.lt.range = 4.5f; o.lt.shadows = LightShadows.None;
            // triangle between the three orbs
            o.tri = go.AddComponent<LineRenderer>();
            o.tri.loop = true; o.tri.positionCount = 3; o.tri.widthMultiplier = 0.022f;
            o.tri.numCapVertices = 0;
            // triMat and sigilMat belong to this instance because LateUpdate rewrites their colour
            // every frame; OnDestroy destroys both.
            o.triMat = Art.NewFadeMat("white", Color.black, true);
            o.tri.sharedMaterial = o.triMat;
            o.tri.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Starts hidden; LateUpdate turns it on only with three orbs at rank 7 or higher.
            o.tri.enabled = false;
            // the bagua sigil underfoot (rank≥3)
            o.sigilMat = Art.NewFadeMat("white", Color.black, true);
            var sg = Art.MeshObject("baguaSigil", InvokeSeal.BaguaMesh(), o.sigilMat, go.transform, Vector3.zero, false);
            o.sigil = sg.transform; sg.SetActive(false);
            return o;
        }
        /// <summary>
        /// Scales RGB by k and forces alpha to 1, letting values exceed 1; e.g. (0.8, 0.4, 0.2)
        /// with k = 1.5 becomes (1.2, 0.6, 0.3).
        /// </summary>
        static Color Hdr(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }

        public void Summoned()
        {
            // The newest orb is taken to be the last entry; with two orbs idx is 1. A count above
            // three gives idx ≥ 3, and no slot pops.
            int idx = kit.orbs.Count - 1;
            if (idx >= 0 && idx < 3) pop[idx] = 1f;                  // the new orb flies into place
            // Clears every slot, not just the new one, so all three rebuild their materials on the
            // next LateUpdate.
            for (int i = 0; i < 3; i++) shown[i] = (Element)(-1);    // restyle slot colors
        }

        /// <summary>
        /// Restarts the converge animation from zero, even if one is already running.
        /// </summary>
        public void Fuse() { fuseT = 0f; }

        void OnDestroy()
        {
            if (sigilMat) Destroy(sigilMat);
            if (triMat) Destroy(triMat);
        }

        void LateUpdate()
        {
            // The kit being replaced on the player also ends this display, so a stale display
            // never outlives its kit.
            if (!p || p.kit != kit) { Destroy(gameObject); return; }
            bool hide = p.dead || !p.visual || !p.visual.gameObject.activeInHierarchy;
            float dt = Time.deltaTime;
            int r = kit.Rank; float g = kit.Grand; bool ol = kit.Overload;
            // Angular speed in radians per second: 6 in Overload, else 5 when Quickened, else 3.2;
            // Overload wins when both hold.
            spin += dt * (ol ? 6f : (kit.Quickened ? 5f : 3.2f));
            Vector3 c = p.Pos;
            transform.position = c;
            // Base orb scale; e.g. rank 3 with Grand 0.5 gives 0.09 + 0.024 + 0.01 = 0.124.
            float size = 0.09f + 0.008f * r + g * 0.02f;
            Vector3 staff = kit.StaffTip();

            Color sum = Color.black;
            // Advanced once, before the loop, so all three orbs share the same fuse phase this
            // frame.
            if (fuseT >= 0f) { fuseT += dt; if (fuseT > 0.30f) fuseT = -1f; }
            for (int i = 0; i < 3; i++)
            {
                // Slots past the current orb count are hidden and skipped, and so add nothing to
                // the light colour.
                bool on = i < kit.orbs.Count;
                orb[i].gameObject.SetActive(on && !hide);
                if (!on || hide) continue;
                var el = kit.orbs[i];
                var col = TaoistKit.OrbColor(el);
                sum += col;

                // Materials are requested only when a slot's element changes, not every frame.
                if (shown[i] != el)
                {
                    shown[i] = el;
                    coreR[i].sharedMaterial = Art.UnlitMat("white", Hdr(Color.Lerp(col, Color.white, 0.12f), 1.5f), true, true, false);
                    haloR[i].sharedMaterial = Art.UnlitMat("white", new Color(col.r * 0.3f, col.g * 0.3f, col.b * 0.3f, 1f), true, true, false);
                    // Recolours an existing trail; a trail created below takes its colour from
                    // NeonTrail.
                    if (trail[i]) { trail[i].startColor = new Color(col.r, col.g, col.b, 1f); trail[i].endColor = new Color(col.r, col.g, col.b, 0f); }
                }
                // Created once per slot and kept; nothing here removes it if rank later drops.
                if (r >= 2 && !trail[i])     // rank 2+: motes trail light
                    trail[i] = p.NeonTrail(orb[i].gameObject, col, 0.12f + g * 0.08f, 0.22f + g * 0.15f);

                // formation: evenly spaced ring above the head
                float a = spin + i * Mathf.PI * 2f / 3f;
                float rad = 0.72f + g * 0.12f;
                // The vertical bob uses a different phase per slot (i * 2), so the orbs do not
                // rise and fall together.
                Vector3 pos = c + new Vector3(Mathf.Cos(a) * rad, 1.9f + Mathf.Sin(spin * 1.5f + i * 2f) * 0.12f, Mathf.Sin(a) * rad);
                // summon: new orb springs from staff tip
                if (pop[i] > 0f)
                {
                    // Squaring pop makes the orb leave the staff quickly and settle gently; e.g.
                    // pop 0.5 lerps 0.25 of the way toward the staff.
                    pop[i] = Mathf.Max(0f, pop[i] - dt * 3.2f);
                    pos = Vector3.Lerp(pos, staff, pop[i] * pop[i]);
                }
                // Fuse: orbs converge to the staff tip and back
                if (fuseT >= 0f)
                {
                    // f follows half a sine wave: 0 at start, 1 at 0.15 s, back to 0 at 0.30 s;
                    // the 0.85 factor stops the orbs short of the tip.
                    float f = Mathf.Sin(Mathf.Clamp01(fuseT / 0.30f) * Mathf.PI);
                    pos = Vector3.Lerp(pos, staff, f * 0.85f);
                }
                orb[i].position = pos;
                // Scale combines a small pulse, a bulge of up to +0.7 mid-summon (peaking at pop
                // 0.5), and +0.2 in Overload.
                float scale = 1f + 0.08f * Mathf.Sin(Time.time * 7f + i) + (pop[i] > 0 ? Mathf.Sin(pop[i] * Mathf.PI) * 0.7f : 0f) + (ol ? 0.2f : 0f);
                orb[i].localScale = Vector3.one * size * scale;
                halo[i].gameObject.SetActive(r >= 3 || ol);
                halo[i].localScale = Vector3.one * (1.55f + 0.18f * Mathf.Sin(Time.time * 5f + i * 1.7f) + g * 0.3f);

                // embers
                if ((Time.frameCount % 3) == i)
                {
                    if (el == Element.Fire) Fx.Fire(pos, 1, 0.04f, 0.6f, 0.12f + g * 0.06f);
                    else if (el == Element.Frost) { if (Random.value < 0.6f) Fx.Magic(pos, Color.white, 1, 0.08f, -0.3f, 0.06f); }
                    else if (Random.value < 0.1f + g * 0.15f) ArcBolt.Spawn(pos, pos + Random.insideUnitSphere * (0.35f + g * 0.3f), TaoistKit.StormC, 0.025f, 0.08f);
                }
                // With mod 5 and indices 0 to 2, the remainders 3 and 4 produce no glow, so each
                // orb glows once every five frames.
                if (r >= 5 && (Time.frameCount % 5) == i) Fx.Glow(pos, col, 1, 0.12f, 0.2f, 0.06f, 0.5f);
            }
            // Averages the colours of the visible orbs; with none, sum stays black and the light
            // is disabled.
            int n = Mathf.Min(3, kit.orbs.Count);
            if (n > 0) sum /= n;
            lt.enabled = !hide && n > 0;
            lt.transform.position = c + Vector3.up * 1.9f;
            lt.color = sum;
            lt.intensity = 0.9f + g * 0.9f + (ol ? 0.8f : 0f);

            // rank 7+ triangle
            tri.enabled = !hide && n == 3 && r >= 7;
            if (tri.enabled)
            {
                // Reads the positions written in the loop above, so the triangle matches this
                // frame's orbs.
                for (int i = 0; i < 3; i++) tri.SetPosition(i, orb[i].position);
                float k = 0.55f + 0.25f * Mathf.Sin(Time.time * 3f) + (ol ? 0.4f : 0f);
                triMat.SetColor("_BaseColor", new Color(sum.r * k, sum.g * k, sum.b * k, 1f));
            }
            // bagua sigil underfoot (rank ≥ 3)
            bool seal = !hide && r >= 3;
            sigil.gameObject.SetActive(seal);
            if (seal)
            {
                // Pinned just above y = 0 with only the player's x and z, so it stays on the floor
                // whatever the player's height.
                sigil.position = new Vector3(c.x, 0.06f, c.z);
                sigil.rotation = Quaternion.Euler(0f, Time.time * (12f + g * 18f), 0f);
                sigil.localScale = Vector3.one * (1.05f + g * 0.35f);
                var dcol = TaoistKit.OrbColor(kit.Dominant());
                // Brightness grows with Grand and pulses by ±7.5%; e.g. at Grand 0 it ranges from
                // about 0.10 to 0.12, and Overload adds 0.25.
                float k = (0.12f + g * 0.32f) * (0.85f + 0.15f * Mathf.Sin(Time.time * 2.4f)) + (ol ? 0.25f : 0f);
                sigilMat.SetColor("_BaseColor", new Color(dcol.r * k, dcol.g * k, dcol.b * k, 1f));
            }
        }
    }

    /* ------------------------------------------------------------------ */
    /*  The Bagua seal — an eight-trigram formation flaring underfoot.    */
    /*  Eight trigrams of three lines each around an inner hub ring.      */
    /* ------------------------------------------------------------------ */
    public class InvokeSeal : MonoBehaviour
    {
        /// <summary>
        /// t is time since spawn or since the last Burst; the scale moves from r0 to r1 over life.
        /// </summary>
        Material mat; Color col; float t, life, r0, r1; bool persistent, bursting;
        static Mesh bagua;

        // a double-sided flat quad from 4 corners
        static void Flat(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        { mb.Quad(a, b, c, d); mb.Quad(d, c, b, a); }

        /// <summary>
        /// Cached on first call and shared with InvokerOrbs' sigil. In unit radius, it has the
        /// outer frame at 0.9–1.0, trigram lines at 0.56–0.76 and the hub ring at 0.36–0.42.
        /// </summary>
        public static Mesh BaguaMesh()
        {
            if (bagua) return bagua;
            var mb = new MeshBuilder();
            // Trigrams: bit0 = innermost, bit2 = outermost; true = broken line.
            for (int i = 0; i < 8; i++)
            {
                // Sector i spans 45° and is offset by 22.5°, so its centre lies on the axis at (i
                // + 1) × 45° used for its lines.
                float a1 = (i * 45f + 22.5f) * Mathf.Deg2Rad, a2 = ((i + 1) * 45f + 22.5f) * Mathf.Deg2Rad;
                Vector3 o1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)), o2 = new Vector3(Mathf.Cos(a2), 0, Mathf.Sin(a2));
                // outer frame
                Flat(mb, o1 * 0.9f, o1, o2, o2 * 0.9f);
                // three lines: solid spans the full sector, broken leaves a gap around the axis
                float an = (i + 1) * 45f * Mathf.Deg2Rad;
                Vector3 ax = new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an));
                Vector3 tg = new Vector3(-ax.z, 0f, ax.x);
                for (int k = 0; k < 3; k++)
                {
                    // Bit k of i decides line k; e.g. i = 5 (binary 101) breaks the innermost and
                    // outermost lines.
                    bool broken = ((i >> k) & 1) == 1;
                    // Lines move outward and widen: radius 0.56, 0.66, 0.76 with half-widths 0.17,
                    // 0.195, 0.22.
                    float u = 0.56f + k * 0.10f, w = 0.17f + k * 0.025f, th = 0.03f;
                    Vector3 c = ax * u;
                    if (!broken) Flat(mb, c - tg * w - ax * th, c - tg * w + ax * th, c + tg * w + ax * th, c + tg * w - ax * th);
                    else
                    {
                        // A broken line is drawn as two bars from the ends to 0.2w on either side
                        // of the axis, leaving a gap 0.4w wide.
                        Flat(mb, c - tg * w - ax * th, c - tg * w + ax * th, c - tg * w * 0.2f + ax * th, c - tg * w * 0.2f - ax * th);
                        Flat(mb, c + tg * w * 0.2f - ax * th, c + tg * w * 0.2f + ax * th, c + tg * w + ax * th, c + tg * w - ax * th);
                    }
                }
            }
            // inner hub ring (16 sectors)
            for (int i = 0; i < 16; i++)
            {
                float a1 = i * 22.5f * Mathf.Deg2Rad, a2 = (i + 1) * 22.5f * Mathf.Deg2Rad;
                Vector3 o1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)), o2 = new Vector3(Mathf.Cos(a2), 0, Mathf.Sin(a2));
                Flat(mb, o1 * 0.36f, o1 * 0.42f, o2 * 0.42f, o2 * 0.36f);
            }
            bagua = mb.Build("bagua");
            return bagua;
        }

        /// <summary>
        /// One-shot seal that grows from 0.35 × radius to radius over life; Make's initial scale
        /// already equals r0, so there is no first-frame jump.
        /// </summary>
        public static InvokeSeal Spawn(Vector3 at, List<Element> orbs, Color c, float life, float radius)
        {
            var s = Make(at, c, radius);
            s.life = life; s.r0 = radius * 0.35f; s.r1 = radius;
            // element-colored accents around the hub
            if (orbs != null) for (int i = 0; i < orbs.Count && i < 3; i++)
                    Fx.Ring(at, TaoistKit.OrbColor(orbs[i]), 0.30f + i * 0.2f, 14, radius * (1.2f + i * 0.3f), true, 0.09f);
            return s;
        }
        public static InvokeSeal Persistent(Vector3 at, Color c, float radius)
        {
            // life is 99 only so k stays small; Update triggers Burst after 4 s anyway.
            var s = Make(at, c, radius); s.persistent = true; s.life = 99f; s.r0 = radius; s.r1 = radius; return s;
        }
        static InvokeSeal Make(Vector3 at, Color c, float radius)
        {
            var go = new GameObject("InvokeSeal");
            // Height is fixed at 0.07 whatever the y of at.
            go.transform.position = new Vector3(at.x, 0.07f, at.z);
            var s = go.AddComponent<InvokeSeal>(); s.col = c;
            s.mat = Art.NewFadeMat("white", Color.black, true);
            Art.MeshObject("seal", BaguaMesh(), s.mat, go.transform, Vector3.zero, false);
            go.transform.localScale = Vector3.one * radius * 0.35f;
            return s;
        }

        /// <summary>
        /// Turns any seal into a 0.35 s expansion from its current r1 to 1.4 × r1; a persistent
        /// seal has r0 = r1 = radius, so it grows from radius to 1.4 × radius.
        /// </summary>
        public void Burst() { persistent = false; bursting = true; t = 0; life = 0.35f; r0 = r1; r1 *= 1.4f; }

        void Update()
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / life);
            // Only non-persistent seals expire here; a persistent one must first pass through
            // Burst.
            if (!persistent && k >= 1f) { Destroy(gameObject); return; }
            if (persistent && t > 4f) Burst();
            // A persistent seal grows from 0.3 r0 to r0 in 0.25 s; otherwise it eases out by 1 −
            // (1 − k)², e.g. k = 0.5 gives 75% of the way to r1.
            float flare = persistent ? Mathf.Lerp(r0 * 0.3f, r0, Mathf.Clamp01(t / 0.25f)) : Mathf.Lerp(r0, r1, 1f - (1f - k) * (1f - k));
            transform.localScale = Vector3.one * flare;
            transform.rotation = Quaternion.Euler(0, t * (persistent ? 60f : 220f), 0);
            // The non-persistent fade steps through five levels, e.g. k = 0.5 gives floor(2.5)/5 =
            // 0.4, and bursting multiplies it by 1.3 instead of 0.95.
            float fade = persistent ? 0.7f + 0.3f * Mathf.Sin(t * 14f) : (bursting ? 1.3f : 0.95f) * Mathf.Floor((1f - k) * 5f) / 5f;
            mat.SetColor("_BaseColor", new Color(col.r * fade, col.g * fade, col.b * fade, 1f));
        }
        void OnDestroy() { if (mat) Destroy(mat); }
    }

    /* ------------------------------------------------------------------ */
    /*  Arc bolt (Thunder) — jagged chain-lightning between two points.   */
    /* ------------------------------------------------------------------ */
    public class ArcBolt : MonoBehaviour
    {
        /// <summary>
        /// step starts at -1 so the first Update (step 0) reshapes the bolt again after Spawn's
        /// initial Jitter.
        /// </summary>
        LineRenderer lr; Vector3 a, b; float life, t, width; int step = -1;
        Light flash;                         // only wide bolts get one
        /// <summary>
        /// Counts active flash lights across all bolts; Spawn adds one only while fewer than six
        /// exist.
        /// </summary>
        static int liveLights;
        /// <summary>
        /// One material per exact colour, shared by every bolt through sharedMaterial; entries are
        /// never removed.
        /// </summary>
        static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();

        public static void Spawn(Vector3 from, Vector3 to, Color c, float width, float life)
        {
            var go = new GameObject("ArcBolt");
            var s = go.AddComponent<ArcBolt>();
            // life is clamped to at least 0.04 s so Update never divides by zero.
            s.a = from; s.b = to; s.life = Mathf.Max(0.04f, life); s.width = width;
            s.lr = go.AddComponent<LineRenderer>();
            Material m;
            if (!mats.TryGetValue(c, out m))
            {
                if (FxArt.Ready)
                {
                    m = FxArt.Mat(FxArt.Line, true, 3f, 0.90f, 2.0f, 1.15f);
                    m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, 1f));
                    // The 1.6 widening happens both when the material is created and when it comes
                    // from the cache, so a bolt's width does not depend on whether its colour was
                    // seen before.
                    s.width = width * 1.6f;
                }
                else m = Art.UnlitMat("white", new Color(Mathf.Min(4f, c.r * 2.4f + 0.6f), Mathf.Min(4f, c.g * 2.4f + 0.6f), Mathf.Min(4f, c.b * 2.4f + 0.6f), 1f), true, true, false);
                mats[c] = m;
            }
            else if (FxArt.Ready) s.width = width * 1.6f;
            s.lr.sharedMaterial = m;
            // Two points per unit of length plus two, clamped to 4–14; e.g. a 3-unit bolt gets
            // round(6) + 2 = 8 points.
            int n = Mathf.Clamp(Mathf.RoundToInt((to - from).magnitude * 2f) + 2, 4, 14);
            s.lr.positionCount = n;
            s.lr.numCapVertices = 0;
            s.lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Tests the width argument, not the widened width, so FxArt widening never adds
            // lights.
            if (width >= 0.15f && liveLights < 6)
            {
                liveLights++;
                s.flash = new GameObject("arcLight").AddComponent<Light>();
                s.flash.transform.SetParent(go.transform, false);
                s.flash.transform.position = to + Vector3.up * 0.5f;
                s.flash.type = LightType.Point; s.flash.color = c; s.flash.range = 9f; s.flash.intensity = 5f; s.flash.shadows = LightShadows.None;
            }
            s.Jitter();
        }

        void Jitter()
        {
            Vector3 dir = (b - a);
            // up is perpendicular to the bolt; for a near-vertical or zero-length bolt the cross
            // product collapses, so Vector3.right is used instead.
            Vector3 up = Vector3.Cross(dir.normalized, Vector3.up);
            if (up.sqrMagnitude < 0.01f) up = Vector3.right;
            Vector3 side = Vector3.Cross(dir.normalized, up);
            // Jitter amplitude is 0.09 per unit of length, capped at 1.1.
            float amp = Mathf.Min(1.1f, dir.magnitude * 0.09f);
            int n = lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                float u = i / (float)(n - 1);
                Vector3 p = Vector3.Lerp(a, b, u);
                // The endpoints stay fixed, and the sine envelope puts the largest offset at the
                // middle.
                if (i > 0 && i < n - 1) p += (up * Random.Range(-1f, 1f) + side * Random.Range(-1f, 1f)) * amp * Mathf.Sin(u * Mathf.PI);
                lr.SetPosition(i, p);
            }
        }
        void Update()
        {
            t += Time.deltaTime;
            float k = 1 - t / life;
            if (k <= 0) { Destroy(gameObject); return; }
            // Reshapes 15 times per second, independent of frame rate.
            int st = Mathf.FloorToInt(t * 15f);
            if (st != step) { step = st; Jitter(); }
            // Width shrinks in thirds as k falls, and about 30% of frames flicker 40% wider.
            float w = width * (Random.value < 0.3f ? 1.4f : 1f) * Mathf.Ceil(k * 3f) / 3f;
            lr.startWidth = w; lr.endWidth = w * 0.6f;
            // Light fades quadratically; e.g. halfway through life gives 5 × 0.25 = 1.25.
            if (flash) flash.intensity = 5f * k * k;
        }
        /// <summary>
        /// Decrements only for bolts that took a light slot, so the count stays matched.
        /// </summary>
        void OnDestroy() { if (flash) liveLights--; }
    }

    /* ------------------------------------------------------------------ */
    /*  Frost Shackle — ice shards orbit a rooted foe, spinning faster    */
    /*  and flaring outward on each pulse; they shatter into frost.       */
    /* ------------------------------------------------------------------ */
    public class ShackleFx : MonoBehaviour
    {
        /// <summary>
        /// spin is the ring angle, pulse decays from 1 to 0, and grand scales shard count, size and
        /// particle rate.
        /// </summary>
        Unit u; readonly List<Transform> shards = new List<Transform>(); float spin, pulse, grand;
        static Mesh shard;

        public static ShackleFx Spawn(Unit u, float grand)
        {
            if (!shard)
            {
                var mb = new MeshBuilder();
                mb.Prism(Vector3.zero, 0.12f, 0f, 0.55f, 4, 0f);
                mb.Prism(Vector3.zero, 0.12f, 0f, -0.25f, 4, 0f);
                shard = mb.Build("shackleShard");
            }
            var go = new GameObject("FrostShackle");
            var s = go.AddComponent<ShackleFx>(); s.u = u; s.grand = grand;
            var m = Art.Mat("ice", Color.white, new Color(0.6f, 1.3f, 1.8f), 0.7f);
            // Shard count is 5 at grand 0 and 9 at grand 1.
            int n = 5 + Mathf.RoundToInt(grand * 4f);
            for (int i = 0; i < n; i++)
            {
                var sh = Art.MeshObject("shard", shard, m, go.transform, Vector3.zero, false);
                s.shards.Add(sh.transform);
            }
            go.transform.position = u.Pos;
            Fx.Frost(u.Pos + Vector3.up, 16, u.radius + 0.4f);
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f;
                // Six spikes 60° apart, just outside the unit's radius.
                IceSpike.Spawn(u.Pos + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (u.radius + 0.4f), 0.9f + grand * 0.4f, 1.6f);
            }
            return s;
        }

        public void Pulse() { pulse = 1f; }

        public void Shatter()
        {
            // Shatter bursts frost at each remaining shard, then removes the whole effect.
            foreach (var sh in shards) if (sh) { Fx.Frost(sh.position, 3, 0.1f); }
            Destroy(gameObject);
        }

        void Update()
        {
            // The effect ends itself the moment the unit is gone or dead.
            if (!u || u.dead) { Shatter(); return; }
            // A pulse adds up to 6 rad/s of spin, decaying at 3 per second (about 0.33 s).
            spin += Time.deltaTime * (1.6f + pulse * 6f);
            pulse = Mathf.Max(0f, pulse - Time.deltaTime * 3f);
            transform.position = u.Pos;
            // The ring swells by up to 0.25 during a pulse.
            float r = u.radius + 0.35f + pulse * 0.25f;
            for (int i = 0; i < shards.Count; i++)
            {
                // Shards are spaced evenly by the current count.
                float a = spin + i * Mathf.PI * 2f / shards.Count;
                var sh = shards[i];
                sh.position = u.Pos + new Vector3(Mathf.Cos(a) * r, 0.25f + 0.2f * Mathf.Sin(spin * 2f + i), Mathf.Sin(a) * r);
                sh.rotation = Quaternion.Euler(18 * Mathf.Sin(a), a * Mathf.Rad2Deg, 22);
                sh.localScale = Vector3.one * (1f + pulse * 0.4f + grand * 0.3f);
            }
            // Per-frame chance of a rising particle: 15% at grand 0, 35% at grand 1.
            if (Random.value < 0.15f + grand * 0.2f) Fx.Magic(u.Pos + Vector3.up * Random.Range(0.2f, u.height), Color.white, 1, u.radius, 0.2f, 0.06f);
        }
    }
}
