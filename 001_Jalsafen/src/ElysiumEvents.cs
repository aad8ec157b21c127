/*
 * Provides the visuals for Elysium events: flat ground decals that telegraph an area or a path,
 * the parade puppet figures and road lantern posts, and a lantern object that lives for a limited
 * time. ElyEvArt builds its textures, meshes and material sets on first use and keeps them in
 * static fields. Each getter checks whether the Unity object still exists, so anything destroyed
 * is rebuilt the next time it is asked for. A decal comes from Make hidden and with zero alpha;
 * Disc or Lane shows and places it each time they are called, and Hide turns it off.
 * ElyParadeLantern places a lantern mesh, registers an ElyLight for its lifetime, counts down and
 * shrinks away, and removes that light when it is destroyed.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    // Shared Elysium event pieces: telegraph decals, parade art, road lantern.
    static class ElyEvArt
    {
        /// <summary>
        /// Property id looked up once and reused by Disc and Lane each time they set a decal's
        /// colour.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Unity's null check also fails for destroyed objects, so each getter below builds its
        /// value again whenever it has been lost.
        /// </summary>
        static Texture2D fill, rim, lane;
        static Mesh disc, quad, postMesh;
        static Material[] lit, unlit;

        // unit telegraph art, generated once
        static float Rad(int x, int y, int n) { float h = n * 0.5f; float dx = x + 0.5f - h, dy = y + 0.5f - h; return Mathf.Sqrt(dx * dx + dy * dy); }
        /// <summary>
        /// Rad is the distance from a texel's centre to the texture centre. Texel (64,64) gives
        /// about 0.7 and is opaque; texel (0,64) gives about 63.5, past 62.7, and is clear.
        /// </summary>
        static Texture2D Fill => fill ? fill : (fill = Art.MakeTex("ely_evt_fill", 128, 128, (x, y) => new Color(1f, 1f, 1f, Rad(x, y, 128) <= 62.7f ? 1f : 0f)));
        /// <summary>
        /// A ring only about one texel wide, lying just outside the edge of Fill's disc.
        /// </summary>
        static Texture2D Rim => rim ? rim : (rim = Art.MakeTex("ely_evt_rim", 128, 128, (x, y) => { float r = Rad(x, y, 128); return new Color(1f, 1f, 1f, r > 62.7f && r <= 63.9f ? 1f : 0f); }));
        /// <summary>
        /// The outermost texels are fully opaque and the inside is 0.4 alpha, giving a lane a solid
        /// outline over a faint body.
        /// </summary>
        static Texture2D LaneTex => lane ? lane : (lane = Art.MakeTex("ely_evt_lane", 32, 64, (x, y) => { float e = x == 0 || x == 31 || y == 0 || y == 63 ? 1f : 0.4f; return new Color(1f, 1f, 1f, e); }));
        static Mesh DiscMesh
        {
            get
            {
                if (!disc)
                {
                    var db = new MeshBuilder();
                    db.DiscUV(1f, 48);
                    disc = db.Build("elyEvtDisc");
                }
                return disc;
            }
        }
        static Mesh QuadMesh
        {
            get
            {
                if (!quad)
                {
                    var qb = new MeshBuilder();
                    // Spans x from -0.5 to 0.5 and z from 0 to 1, so x scale sets a width centred
                    // on the path and z scale sets a length that starts at the transform.
                    qb.QuadUV(new Vector3(-0.5f, 0, 0), new Vector3(-0.5f, 0, 1), new Vector3(0.5f, 0, 1), new Vector3(0.5f, 0, 0),
                        new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                    quad = qb.Build("elyEvtQuad");
                }
                return quad;
            }
        }

        /// <summary>
        /// on records whether the decal is showing, so Disc and Lane call SetActive only when it
        /// changes.
        /// </summary>
        public sealed class Decal { public Transform t; public Material m; public bool on; }

        /// <summary>
        /// isLane takes priority over ring. The texture is set under both property names, and the
        /// material starts fully transparent until a colour is given.
        /// </summary>
        public static Decal Make(string name, bool ring = false, bool isLane = false)
        {
            var tex = isLane ? LaneTex : (ring ? Rim : Fill);
            var m = Art.NewFadeMat("white", new Color(1f, 1f, 1f, 0f), false);
            m.SetTexture("_BaseMap", tex);
            m.SetTexture("_MainTex", tex);
            var go = Art.MeshObject(name, isLane ? QuadMesh : DiscMesh, m, WorldGen.DynRoot, Vector3.zero, false);
            var r = go.GetComponent<MeshRenderer>();
            if (r) r.receiveShadows = false;
            go.SetActive(false);
            return new Decal { t = go.transform, m = m, on = false };
        }

        // world-space circular decal
        public static void Disc(Decal d, Vector3 c, float radius, float y, Color col)
        {
            // A null decal or one whose object was destroyed is ignored.
            if (d == null || !d.t) return;
            if (!d.on) { d.on = true; d.t.gameObject.SetActive(true); }
            d.t.position = new Vector3(c.x, y, c.z);
            d.t.rotation = Quaternion.identity;
            // Only x and z are scaled by radius; the decal stays flat at height y.
            d.t.localScale = new Vector3(radius, 1f, radius);
            d.m.SetColor(BaseColorId, col);
        }

        // directed lane, from -> from+dir*length
        public static void Lane(Decal d, Vector3 from, Vector3 dir, float length, float width, float y, Color col)
        {
            if (d == null || !d.t) return;
            // Lanes of 0.05 or shorter are hidden instead of drawn.
            if (length <= 0.05f) { Hide(d); return; }
            if (!d.on) { d.on = true; d.t.gameObject.SetActive(true); }
            // The direction is flattened onto the ground; if nothing is left, for example a
            // straight-up vector, world forward is used.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            d.t.position = new Vector3(from.x, y, from.z);
            d.t.rotation = Quaternion.LookRotation(dir);   // mesh runs 0..1 along +z
            // From the origin with dir (3,5,4), length 10 and width 2, dir becomes (3,0,4), and
            // the 2-wide lane runs 10 units towards (6,0,8).
            d.t.localScale = new Vector3(width, 1f, length);
            d.m.SetColor(BaseColorId, col);
        }

        /// <summary>
        /// Returns early unless on is set, so hiding a decal that is already hidden does nothing.
        /// </summary>
        public static void Hide(Decal d) { if (d == null || !d.on) return; d.on = false; if (d.t) d.t.gameObject.SetActive(false); }

        // two shared material sets; rebuilt if a scene swap dropped them
        static bool MatsOk(Material[] a) { if (a == null) return false; for (int i = 0; i < a.Length; i++) if (!a[i]) return false; return true; }
        /// <summary>
        /// If any entry in either set is gone, both sets are built again. Unlit differs from Lit
        /// only in slot 2, where paper replaces core.
        /// </summary>
        static void EnsureMats() { if (MatsOk(lit) && MatsOk(unlit)) return; var a = ElyMats.Get("obsidian"); var b = ElyMats.Get("paper", 0); var c = ElyMats.Get("core"); var d = ElyMats.Get("ember"); lit = new[] { a, b, c, d }; unlit = new[] { a, b, b, d }; }
        public static Material[] Lit { get { EnsureMats(); return lit; } }
        public static Material[] Unlit { get { EnsureMats(); return unlit; } }


        // cached parade figure meshes, one per type
        static readonly Mesh[] figure = new Mesh[5];
        /// <summary>
        /// The quick check looks only at the first and last puppet and post; if any of those is
        /// missing, every missing slot is filled. The arrays must not be empty, types must be at
        /// least as long as puppets, and postR must be as long as posts. New objects start
        /// inactive: puppets use Lit and posts use Unlit.
        /// </summary>
        public static void EnsureParade(GameObject[] puppets, int[] types, GameObject[] posts, MeshRenderer[] postR)
        {
            if ((bool)puppets[0] && (bool)puppets[puppets.Length - 1] && (bool)posts[0] && (bool)posts[posts.Length - 1]) return;
            EnsureMats();
            for (int i = 0; i < puppets.Length; i++)
                if (!puppets[i])
                {
                    var f = Art.MeshObject("Parade figure", Figure(types[i]), lit, WorldGen.DynRoot, Vector3.zero, false);
                    f.SetActive(false); puppets[i] = f;
                }
            for (int i = 0; i < posts.Length; i++)
                if (!posts[i])
                {
                    var p = Art.MeshObject("Parade road lantern", PostMesh, unlit, WorldGen.DynRoot, Vector3.zero, false);
                    // The renderer is cached at the same index so callers can reach a post's
                    // renderer directly.
                    p.SetActive(false); posts[i] = p; postR[i] = p.GetComponent<MeshRenderer>();
                }
        }

        // the parade's road lantern: an iron post with a glass box that glows
        // on its own material.
        public static Mesh PostMesh
        {
            // Sub-mesh 0 is the iron parts, 2 the glass, 1 the roof and base plate, and 3 the
            // flame tip. With Lit the glass gets the core material; with Unlit it gets paper.
            get
            {
                if (postMesh) return postMesh;
                var m = new MeshBuilder();
                m.Tex(32);
                m.Sub(3); m.Sub(0); m.Box(new Vector3(0f, 0.05f, 0f), new Vector3(0.34f, 0.10f, 0.34f));                      // foot
                m.Box(new Vector3(0f, 0.85f, 0f), new Vector3(0.08f, 1.60f, 0.08f));                                          // post
                m.Box(new Vector3(0.17f, 1.62f, 0f), new Vector3(0.40f, 0.05f, 0.05f));                                       // arm
                m.Sub(2); m.Box(new Vector3(0.32f, 1.28f, 0f), new Vector3(0.30f, 0.42f, 0.30f));                             // glass (glows)
                m.Sub(1); m.Box(new Vector3(0.32f, 1.51f, 0f), new Vector3(0.36f, 0.05f, 0.36f));                             // roof
                m.Box(new Vector3(0.32f, 1.05f, 0f), new Vector3(0.34f, 0.04f, 0.34f));                                       // base plate
                m.Sub(3); m.Box(new Vector3(0.32f, 0.98f, 0f), new Vector3(0.04f, 0.10f, 0.04f));                             // flame tip
                return postMesh = m.Build("elyParadePost");
            }
        }

        // shared pair of legs for the two-legged puppets
        static void Legs(MeshBuilder mb, float x, float h)
        {
            // x is half the gap between the legs and h their height. Each leg is centred at h/2,
            // so its bottom rests on y 0.
            mb.Sub(0);
            for (int i = -1; i <= 1; i += 2)
            {
                mb.Box(new Vector3(i * x, h * 0.5f, 0f), new Vector3(0.12f, h, 0.12f));          // leg
                mb.Box(new Vector3(i * x, 0.03f, 0.06f), new Vector3(0.16f, 0.06f, 0.26f));      // foot forward
            }
        }

        /// <summary>
        /// An out-of-range type is clamped, so -3 uses figure 0 and 9 uses figure 4. Each type's
        /// mesh is built once and then reused.
        /// </summary>
        static Mesh Figure(int type)
        {
            type = Mathf.Clamp(type, 0, figure.Length - 1);
            if (figure[type]) return figure[type];
            var b = new MeshBuilder();
            b.Tex(32);
            b.Sub(3); b.Sub(0);
            // After clamping, the default branch only ever builds type 4.
            switch (type)
            {
                case 0:   // two legs, boxy body with collar and cape
                    Legs(b, 0.16f, 0.90f);
                    b.Sub(2); b.Box(new Vector3(0f, 1.36f, 0f), new Vector3(0.66f, 0.80f, 0.66f));        // body
                    b.Sub(1); b.Box(new Vector3(0f, 0.93f, 0f), new Vector3(0.74f, 0.08f, 0.74f));        // collar
                    b.Box(new Vector3(0f, 1.79f, 0f), new Vector3(0.74f, 0.08f, 0.74f));                  // shoulder cape
                    b.Sub(0); b.Box(new Vector3(0f, 1.92f, 0f), new Vector3(0.22f, 0.18f, 0.22f));        // head
                    b.Sub(3);
                    for (int i = -1; i <= 1; i += 2) b.Box(new Vector3(i * 0.13f, 1.44f, 0.335f), new Vector3(0.13f, 0.05f, 0.02f)); // lenses
                    break;
                case 1:   // pole with plume claws and a coat
                    b.Sub(0); b.Box(new Vector3(0f, 0.04f, 0f), new Vector3(0.30f, 0.08f, 0.30f));        // base
                    b.Box(new Vector3(0f, 1.10f, 0f), new Vector3(0.08f, 2.10f, 0.08f));                  // pole
                    for (int i = -1; i <= 1; i += 2)
                        b.Box(new Vector3(i * 0.25f, 2.50f, 0f), new Vector3(0.08f, 0.34f, 0.08f), Quaternion.Euler(0, 0, -i * 22f)); // plume claws
                    b.Sub(1); b.Box(new Vector3(0f, 2.06f, 0.02f), new Vector3(0.62f, 0.74f, 0.14f));     // coat
                    for (int i = -1; i <= 1; i += 2)
                        b.Box(new Vector3(i * 0.20f, 1.50f, 0.06f), new Vector3(0.06f, 0.50f, 0.02f));    // coattails
                    b.Sub(3);
                    for (int i = -1; i <= 1; i += 2) b.Box(new Vector3(i * 0.14f, 2.13f, 0.095f), new Vector3(0.14f, 0.05f, 0.02f)); // eyes
                    b.Box(new Vector3(0f, 1.87f, 0.095f), new Vector3(0.22f, 0.04f, 0.02f));              // brow bar
                    break;
                case 2:   // stilt with a ring of prongs
                    b.Sub(0); b.Box(new Vector3(0f, 0.43f, 0f), new Vector3(0.12f, 0.86f, 0.12f));        // stilt
                    b.Box(new Vector3(0f, 0.03f, 0.06f), new Vector3(0.20f, 0.06f, 0.30f));               // foot forward
                    b.Box(new Vector3(0f, 1.32f, 0f), new Vector3(0.06f, 0.95f, 0.06f));                  // neck
                    // Eight triangles fan from a peak at 2.16 down to a ring of radius 0.95 at
                    // 1.74 on sub-mesh 1. A second fan, wound the other way towards 1.80, gives
                    // the underside on sub-mesh 0.
                    const int seg = 8;                                                                    // prongs around the top
                    for (int q = 0; q < seg; q++)
                    {
                        float a0 = q * Mathf.PI * 2f / seg, a1 = (q + 1) * Mathf.PI * 2f / seg;
                        Vector3 p0 = new Vector3(Mathf.Sin(a0) * 0.95f, 1.74f, Mathf.Cos(a0) * 0.95f);
                        Vector3 p1 = new Vector3(Mathf.Sin(a1) * 0.95f, 1.74f, Mathf.Cos(a1) * 0.95f);
                        b.Sub(1); b.Tri(new Vector3(0f, 2.16f, 0f), p0, p1);
                        b.Sub(0); b.Tri(new Vector3(0f, 1.80f, 0f), p1, p0);
                    }
                    b.Sub(3); b.Box(new Vector3(0f, 1.86f, 0.66f), new Vector3(0.18f, 0.10f, 0.03f), Quaternion.Euler(-22f, 0f, 0f));  // mask
                    break;
                case 3:   // two legs, clockwork torso with arms
                    Legs(b, 0.18f, 0.82f);
                    b.Sub(0); b.Box(new Vector3(0f, 1.20f, 0f), new Vector3(0.76f, 0.62f, 0.62f));        // clockwork torso
                    for (int i = -1; i <= 1; i += 2)
                        b.Box(new Vector3(i * 0.48f, 1.25f, 0.12f), new Vector3(0.05f, 0.42f, 0.05f), Quaternion.Euler(30f, 0f, i * 18f)); // arms
                    b.Sub(1);
                    for (int i = -1; i <= 1; i += 2) b.Box(new Vector3(i * 0.40f, 1.20f, 0f), new Vector3(0.04f, 0.56f, 0.56f));          // side panels
                    b.Sub(3);
                    for (int i = -1; i <= 1; i += 2) b.Box(new Vector3(i * 0.13f, 1.30f, 0.315f), new Vector3(0.10f, 0.06f, 0.02f));      // eyes
                    b.Box(new Vector3(0f, 1.52f, 0f), new Vector3(0.78f, 0.04f, 0.64f));                  // brow
                    break;
                default:  // four legs carrying a barrel and cushion
                    b.Sub(0);
                    for (int ix = -1; ix <= 1; ix += 2) for (int iz = -1; iz <= 1; iz += 2)
                            b.Box(new Vector3(ix * 0.42f, 0.40f, iz * 0.58f), new Vector3(0.10f, 0.80f, 0.10f));  // four legs
                    for (int i = -1; i <= 1; i += 2)
                        b.Box(new Vector3(i * 0.56f, 0.98f, 0f), new Vector3(0.08f, 0.08f, 2.50f));            // crossbar
                    b.Box(new Vector3(0f, 1.42f, 0f), new Vector3(0.90f, 0.84f, 1.16f));                       // barrel
                    b.Box(new Vector3(0f, 1.90f, 0f), new Vector3(1.08f, 0.12f, 1.36f));                       // cushion
                    b.Sub(1);
                    for (int i = -1; i <= 1; i += 2) b.Box(new Vector3(i * 0.46f, 1.46f, 0f), new Vector3(0.02f, 0.46f, 0.66f));  // side panels
                    b.Box(new Vector3(0f, 1.46f, 0.585f), new Vector3(0.50f, 0.46f, 0.02f));                   // front panel
                    b.Sub(2); b.Box(new Vector3(0f, 2.10f, 0f), new Vector3(0.18f, 0.26f, 0.18f));             // head
                    b.Sub(3);
                    for (int ix = -1; ix <= 1; ix += 2) for (int iz = -1; iz <= 1; iz += 2)
                        b.Box(new Vector3(ix * 0.50f, 1.78f, iz * 0.64f), new Vector3(0.05f, 0.14f, 0.05f));    // lights, four corners
                    break;
            }
            return figure[type] = b.Build("elyParadeFigure" + type);
        }
    }

    // a lit lantern on the road: Elysium only, removed when the map changes or
    // its time runs out. Registers a light for its lifetime.
    public sealed class ElyParadeLantern : MonoBehaviour
    {
        /// <summary>
        /// Seconds of life remaining; set by Create.
        /// </summary>
        float left;
        /// <summary>
        /// -1 means no light is registered, so OnDestroy has nothing to remove.
        /// </summary>
        int lightId = -1;     // ElyLight slot
        /// <summary>
        /// Does nothing off the Elysium map or when the dynamic root is missing. The same lifetime
        /// drives the Update countdown and the light's until time on ElyClock.
        /// </summary>
        public static void Create(Vector3 at)
        {
            if (World.Map != MapId.Elysium || !WorldGen.DynRoot) return;
            float glass = LiveConfig.F("ely.parade.lantern", 60f, 30f, 90f);
            // Placed at ground level (y 0) whatever height at has; only the effects use the given
            // height.
            var o = Art.MeshObject("Parade Lantern", ElyEvArt.PostMesh, ElyEvArt.Lit, WorldGen.DynRoot, new Vector3(at.x, 0f, at.z), false);
            var l = o.AddComponent<ElyParadeLantern>();
            l.left = glass;
            l.lightId = ElyLight.Add(new ElyLightSrc
            {
                kind = ElyLightKind.Parade, pos = new Vector3(at.x, 0f, at.z),
                radius = LiveConfig.F("ely.parade.lanternR", 5f, 3f, 6f), from = 0.0, until = ElyClock.Now() + glass
            });
            Fx.Glow(at + Vector3.up * 1.3f, Art.Hex("ffd27a"), 6, 0.4f, 1.6f, 0.12f, 1.2f);
            Sfx.PlayAt("magic", at, 0.3f, 0.08f);
        }
        void Update()
        {
            // The lantern is removed as soon as the map is no longer Elysium or its time runs out.
            // In its last 1.2 s it shrinks linearly, so 0.6 s left gives half size, never below
            // 0.05.
            left -= Time.deltaTime;
            if (World.Map != MapId.Elysium || left <= 0f) { Destroy(gameObject); return; }
            if (left < 1.2f) transform.localScale = Vector3.one * Mathf.Max(0.05f, left / 1.2f);
        }
        void OnDestroy()
        {
            // Resetting to -1 ensures the light is removed only once.
            if (lightId >= 0) ElyLight.Remove(lightId);
            lightId = -1;
        }
    }
}
