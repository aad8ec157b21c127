/*
 * Builds the walkable ground mesh for the Ely grid, a set of small prop generators, and the Ely
 * camp. BuildElyGround reads one class byte per 2 m cell from elyCls. It skips class 2, sinks
 * class 3, and writes quads into MeshBuilders grouped into 8x8-cell chunks, then turns each chunk
 * into one static object with materials matched to its compacted submeshes. Each Kit method
 * appends seeded boxes, prisms, blobs or leaf clouds to a MeshBuilder the caller owns, switching
 * slots with Sub so the caller can map each slot to a material. BuildElyCamp places a ring of
 * posts, lights and the camp's other set pieces.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public static partial class WorldGen {

static bool BuildElyGround() {
    // Returns false and builds nothing while QaElyToy.On is set or elyCls is null; returns true
    // once every non-empty chunk has been turned into an object.
    if (QaElyToy.On || elyCls == null) return false;
    // One ground material and one texture width per floor index 0..12; each material gets its own
    // seed, e.g. floor 2 uses 7301 + 2*29 = 7359.
    var mats = new Material[13];
    var etw = new int[13];
    for (int f = 0; f < 13; f++) {
        mats[f] = TerrainArt.Ground(Art.Mat(ElyFloorIds[f]), 7301 + f * 29);
        var tf = Art.Tex(ElyFloorIds[f]);
        // A floor with no texture falls back to a width of 128, so every later Tex call gets a
        // value.
        etw[f] = tf != null ? tf.width : 128;
    }
    // The grid is EN by EN cells of 2 m each, starting at -World.Half on both axes, and elyCls is
    // read row by row as z * EN + x.
    int EN = elyN;
    var chunks = new Dictionary<int, MeshBuilder>();   // 8x8-cell chunks, keyed x/8*1000 + z/8
    for (int z = 0; z < EN; z++) for (int x = 0; x < EN; x++) {
        int ci = z * EN + x;
        byte cls = elyCls[ci];
        // Class 2 cells get no ground at all and are also ignored as neighbours in the border test
        // below.
        if (cls == 2) continue;
        float x0 = -World.Half + x * 2f, z0 = -World.Half + z * 2f;
        Vector3 center = new Vector3(x0 + 1f, 0f, z0 + 1f);
        // Chunk key example: cell x=19, z=42 gives 2*1000 + 5 = 2005; keys stay distinct while z/8
        // stays under 1000.
        int key = x / 8 * 1000 + z / 8;
        if (!chunks.TryGetValue(key, out MeshBuilder mb)) chunks[key] = mb = new MeshBuilder();
        int fl = ElyFloorAt(center);
        // Class 3 cells sit 0.45 below the rest and never take the ragged border path.
        float y = cls == 3 ? -.45f : 0f;
        bool border = false;   // a walkable neighbour with a different floor type
        if (cls != 3) {
            // Checks the +x, -x, +z and -z neighbours in that order, stopping at the first one
            // that differs; neighbours off the grid are skipped.
            for (int r = 0; r < 4 && !border; r++) {
                int nx = x + (r == 0 ? 1 : r == 1 ? -1 : 0);
                int nz = z + (r == 2 ? 1 : r == 3 ? -1 : 0);
                if (nx < 0 || nz < 0 || nx >= EN || nz >= EN) continue;
                byte nc = elyCls[nz * EN + nx];
                if (nc != 2 && nc != 3 && ElyFloorAt(CellCenter(nx, nz)) != fl) border = true;
            }
        }
        // For a class 3 cell, ElyLipCell gets the first chance to write it; if that returns false,
        // the cell falls through to a plain flat quad at the sunken height.
        if (cls == 3 && ElyLipCell(mb, ci, x0, z0, y, fl, etw[fl])) continue;
        if (!border) {
            // The texture width is set from etw for the floor's slot before each quad, so UV scale
            // follows that floor's texture.
            mb.Sub(fl).Tex(etw[fl]);
            // A whole cell is one 2x2 quad, corners wound (x0,z0), (x0,z0+2), (x0+2,z0+2),
            // (x0+2,z0).
            mb.Quad(new Vector3(x0, y, z0), new Vector3(x0, y, z0 + 2f), new Vector3(x0 + 2f, y, z0 + 2f), new Vector3(x0 + 2f, y, z0));
        } else {
            // Border cell: 4x4 half-metre quads, each picking its floor at a jittered point so the cut is ragged
            for (int u = 0; u < 4; u++) for (int v = 0; v < 4; v++) {
                // p is the centre of one half-metre sub-quad: u=0 gives x0+0.25, u=3 gives
                // x0+1.75.
                Vector3 p = new Vector3(x0 + (u + .5f) * .5f, 0f, z0 + (v + .5f) * .5f);
                // Hash inputs are world half-metre indices rather than cell-local ones, so a given
                // sub-quad always gets the same jitter no matter which cell draws it.
                int hx = Mathf.FloorToInt(p.x / .5f), hz = Mathf.FloorToInt(p.z / .5f);
                // The jitter is the hash minus .5, scaled by .6 on x and z only, so the point
                // where the floor is sampled wobbles while the quad stays on its grid.
                Vector3 jit = new Vector3(Art.Hash(hx, hz, 7371) - .5f, 0f, Art.Hash(hx, hz, 7372) - .5f) * .6f;
                int sf = ElyFloorAt(p + jit);
                // On borders, floor 4 is drawn as floor 3, and in class 0 cells floor 1 is
                // replaced by the cell's own floor.
                if (sf == 4) sf = 3;
                if (cls == 0 && sf == 1) sf = fl;
                mb.Sub(sf).Tex(etw[sf]);
                float qx = x0 + u * .5f, qz = z0 + v * .5f;
                mb.Quad(new Vector3(qx, 0f, qz), new Vector3(qx, 0f, qz + .5f), new Vector3(qx + .5f, 0f, qz + .5f), new Vector3(qx + .5f, 0f, qz));
            }
        }
    }
    // One static GameObject is made per chunk that received any vertices; empty chunks are
    // skipped.
    foreach (var kv in chunks) {
        MeshBuilder mb = kv.Value;
        if (mb.VertexCount == 0) continue;
        mb.Sub(13);
        // Compact returns the mesh and a name for each kept submesh, and materials are looked up
        // by those names, so the material array stays in the same order as the submeshes.
        var mesh = Compact(mb.Build("elyGround" + kv.Key), ElyGroundSubs(), out string[] subs);
        var used = new Material[subs.Length];
        for (int s = 0; s < subs.Length; s++) used[s] = ElyGroundMat(mats, subs[s]);
        Art.MeshObject("ElyGround" + kv.Key, mesh, used, Root, Vector3.zero, false).isStatic = true;
    }
    return true;
}

    /// <summary>
    /// Stem count is 3 + floor(Hh*2.99); an Hh of .5 gives 4 stems. Slot 0 is the stems, 1 the
    /// florets, 2 the lily spray, 3 the gold dots and 4 the shafts.
    /// </summary>
    static void KitAsphodel(MeshBuilder mb, int seed, bool lily) {
        int st = 3 + Mathf.FloorToInt(Hh(seed, 1, 11) * 2.99f);
        for (int i = 0; i < st; i++) {
            // Each stem gets its own angle, a radius from .08 upward and a height from .55 upward,
            // each driven by a separate salt.
            float a = Hh(seed, i, 12) * Mathf.PI * 2f, r = .08f + Hh(seed, i, 13) * .28f, h = .55f + Hh(seed, i, 14) * .4f;
            Vector3 b = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            // Multiplying the angle in radians by 57 gives roughly degrees, so the lean's yaw
            // follows the stem's place around the clump.
            Quaternion lean = Quaternion.Euler(Hh(seed, i, 15) * 14f - 7f, a * 57f, Hh(seed, i, 16) * 14f - 7f);
            mb.Sub(0); mb.Box(b + Vector3.up * h * .5f, new Vector3(.05f, h, .05f), lean);            // dark green stem, leaning
            // The tip is the stem's top rotated by the lean, so the flowers follow the stem's
            // tilt.
            Vector3 tip = b + lean * (Vector3.up * h);
            // With lily set, only stem 0 gets the cross spray in slot 2; all other stems take
            // florets in slot 1.
            mb.Sub(lily && i == 0 ? 2 : 1);
            if (lily && i == 0) {   // THE BLOOMING STEM — white cross spray
                mb.Box(tip + Vector3.up * .05f, new Vector3(.22f, .1f, .22f), Quaternion.Euler(0, 45, 0));
                mb.Box(tip + Vector3.up * .12f, new Vector3(.12f, .08f, .12f));
            } else {
                for (int k = 0; k < 3; k++) {   // white florets: tiny crosses ringing the tip
                    mb.Box(tip - Vector3.up * (.1f * k), Vector3.one * (.17f - k * .035f), Quaternion.Euler(0, 45 * k, 0));
                }
                mb.Sub(3); mb.Box(tip + Vector3.up * .1f, Vector3.one * .07f);   // gold center dot
            }
        }
        // Three shafts spaced 2.1 radians apart plus a seeded offset, at radius .18, each rolled
        // 18 degrees.
        mb.Sub(4); for (int s = 0; s < 3; s++) { float a = s * 2.1f + Hh(seed, s, 17); mb.Box(new Vector3(Mathf.Cos(a) * .18f, .08f, Mathf.Sin(a) * .18f), new Vector3(.42f, .04f, .12f), Quaternion.Euler(0, a * 57f, 18)); } // faint shafts
    }
    static void KitHedge(MeshBuilder mb, int seed) {
        // Mound radius R starts at 1.5 and height H at .95, both widened by Hh.
        float R = 1.5f + Hh(seed, 2, 21) * .6f, H = .95f + Hh(seed, 2, 22) * .35f;
        mb.Sub(6);
        for (int b = 0; b < 5; b++) { // gold supports vanishing INTO the mound — roots, not a scaffold on top
            float a = b * 1.26f + Hh(seed, b, 26) * .8f;
            Vector3 tip = new Vector3(Mathf.Cos(a) * R * .5f, H * (.6f + Hh(seed, b, 27) * .3f), Mathf.Sin(a) * R * .42f);
            // Each support is centred at half of tip, as long as tip, and turned from up toward
            // tip, so it runs from the origin to tip.
            mb.Box(tip * .5f, new Vector3(.06f, tip.magnitude, .06f), Quaternion.FromToRotation(Vector3.up, tip));
        }
        Vector3 c = new Vector3(0, H * .5f, 0);   // body under the pools
        LeafCloud(mb, c, new Vector3(R * .9f, H * .62f, R * .78f), c - Vector3.up * H * .3f, 150, seed, .3f, 0, 0, 1, -1, -1, 0, true, .25f);
        // Three blooms at 90% of the mound height on a ring of .3R, each with its own stem in slot
        // 6 under the flower boxes in slot 2.
        for (int z = 0; z < 3; z++) {   // waist-level blooms on stems
            float a = Hh(seed, z, 23) * Mathf.PI * 2f;
            Vector3 o = new Vector3(Mathf.Cos(a) * R * .3f, H * .9f, Mathf.Sin(a) * R * .3f);
            mb.Sub(6); mb.Box(o + Vector3.up * .25f, new Vector3(.05f, .5f, .05f));     // each has a stem — no floating
            mb.Sub(2); mb.Box(o + Vector3.up * .55f, Vector3.one * .16f, Quaternion.Euler(0, 45, 0)); mb.Box(o + Vector3.up * .45f, Vector3.one * .12f);
        }
        mb.Sub(3); for (int p = 0; p < 4; p++) { float a = Hh(seed, p, 24) * Mathf.PI * 2f; mb.Box(new Vector3(Mathf.Cos(a) * R * .45f, H * (.5f + Hh(seed, p, 25) * .4f), Mathf.Sin(a) * R * .4f), Vector3.one * .1f); }   // small flowers peep through
    }
    static void KitWallStub(MeshBuilder mb, int seed) {   // a broken wall stub — tilted, capped
        // The wall block rolls between -2 and +2 degrees about z, while the cap above it stays
        // level.
        mb.Sub(4); mb.Box(new Vector3(0, .4f, 0), new Vector3(1.6f, .8f, .5f), Quaternion.Euler(0, 0, Hh(seed, 3, 31) * 4 - 2));
        mb.Box(new Vector3(.1f, .86f, 0), new Vector3(1.2f, .14f, .6f));
    }
    static void KitCypress(MeshBuilder mb, int seed, float h) {   // column trunk, spire, two leaf clouds
        mb.Sub(5); mb.Prism(Vector3.zero, .22f, .16f, h * .35f, 6, seed);                            // column trunk, wider at root
        mb.Sub(0); mb.Sub(5); mb.Prism(new Vector3(0, h * .35f, 0), .14f, .03f, h * .6f, 6, seed);   // cypress spire
        Vector3 c = new Vector3(0, h * .42f, 0);
        LeafCloud(mb, c, new Vector3(.85f, h * .36f, .85f), c, 110, seed, .3f, 0, 0, 1, -1, -1, 0, true, .3f);
        c = new Vector3(.04f, h * .74f, 0);
        // The upper cloud uses seed+1 so it doesn't repeat the lower cloud's pattern; the two sit
        // at .42h and .74h.
        LeafCloud(mb, c, new Vector3(.55f, h * .3f, .55f), c - Vector3.up, 80, seed + 1, .28f, 0, 1, 1, -1, -1, 0, true, .3f);
    }
    static void KitBlades(MeshBuilder mb, int seed, bool big) {
        // A big call draws one blade; otherwise 3 + floor(Hh*2.99) blades, e.g. 4 for an Hh of .5.
        int n = big ? 1 : 3 + Mathf.FloorToInt(Hh(seed, 4, 41) * 2.99f);
        for (int i = 0; i < n; i++) {
            // A big blade stands at the centre, 3.2 tall and .42 wide; small ones sit on a ring of
            // radius .2 to .8 with height from 1.
            float a = Hh(seed, i, 42) * Mathf.PI * 2f, r = big ? 0f : .2f + Hh(seed, i, 43) * .6f, h = big ? 3.2f : 1f + Hh(seed, i, 44) * .7f;
            float w = big ? .42f : .16f;
            Quaternion lean = Quaternion.Euler(Hh(seed, i, 45) * 28 - 14, a * 57f, Hh(seed, i, DN) * 28 - 14);
            // Blade bases start .15 below ground level.
            Vector3 b = new Vector3(Mathf.Cos(a) * r, -.15f, Mathf.Sin(a) * r);
            // Every part's offset is rotated by the lean, so they stack along the blade axis; with
            // w=.16 the grip centre sits h+.264 up and the pommel h+.548.
            mb.Sub(0); mb.Box(b + lean * new Vector3(0, h * .5f, 0), new Vector3(w, h, w * .18f), lean);   // blade
            mb.Sub(1); mb.Box(b + lean * new Vector3(0, h + .04f, 0), new Vector3(w * 3.2f, w * .4f, w * .5f), lean);   // SILVER QUILLON
            mb.Sub(3); mb.Box(b + lean * new Vector3(0, h + .04f + w * 1.4f, 0), new Vector3(w * .55f, w * 2.4f, w * .55f), lean);   // golden grip above the bar
            mb.Sub(1); mb.Box(b + lean * new Vector3(0, h + .1f + w * 2.8f, 0), Vector3.one * w * .8f, lean);   // pommel
        }
        if (big) { mb.Sub(4); mb.Blob(new Vector3(0, .1f, 0), new Vector3(1f, .35f, 1f), seed, .25f, false); }   // mound under the big blade
    }
    static void KitShield(MeshBuilder mb, int seed) {   // standing shield with a boss
        // The shield pitches between 70 and 85 degrees and takes any yaw.
        Quaternion q = Quaternion.Euler(70 + Hh(seed, 5, 51) * 15, Hh(seed, 5, 52) * 360, 0);
        mb.Sub(2); mb.Box(new Vector3(0, .12f, 0), new Vector3(.9f, 1.1f, .08f), q);
        // The boss is pushed .05 along the shield's rotated z, so it sits on the face however the
        // shield is turned.
        mb.Sub(0); mb.Box(new Vector3(0, .12f, 0) + q * new Vector3(0, 0, .05f), new Vector3(.3f, .3f, .06f), q);
    }
    static void KitPanel(MeshBuilder mb, int seed, float y) {   // a tilted panel: plate, four frame bars, a centre gem
        // Tilt runs ±15 degrees on x and ±10 on z with any yaw; the plate side r runs from 1 to
        // 1.8.
        Quaternion q = Quaternion.Euler(Hh(seed, 6, 61) * 30 - 15, Hh(seed, 6, 62) * 360, Hh(seed, 6, 63) * 20 - 10);
        float r = 1f + Hh(seed, 6, 64) * .8f;
        Vector3 c = Vector3.up * y;
        mb.Sub(0); mb.Box(c, new Vector3(r, r, .12f), q);
        mb.Sub(1);
        // Frame bars sit r/2 from the centre in the panel's own frame via q, and are .1 longer
        // than r so they overlap at the corners.
        mb.Box(c + q * new Vector3(0, r * .5f, 0), new Vector3(r + .1f, .08f, .16f), q);
        mb.Box(c + q * new Vector3(0, -r * .5f, 0), new Vector3(r + .1f, .08f, .16f), q);
        mb.Box(c + q * new Vector3(r * .5f, 0, 0), new Vector3(.08f, r, .16f), q);
        mb.Box(c + q * new Vector3(-r * .5f, 0, 0), new Vector3(.08f, r, .16f), q);
        mb.Sub(2);
        mb.Box(c, new Vector3(.18f, .18f, .2f), q * Quaternion.Euler(0, 0, 45));
    }
    static void KitDoorFrame(MeshBuilder mb, int seed) {   // the door: pillars, a lintel, a leaf swung open inside
        mb.Sub(0);
        mb.Box(new Vector3(-1, 1.3f, 0), new Vector3(.45f, 2.6f, .45f));
        mb.Box(new Vector3(1, 1.3f, 0), new Vector3(.45f, 2.6f, .45f));
        mb.Box(new Vector3(0, 2.75f, 0), new Vector3(2.6f, .3f, .55f));
        mb.Sub(1);
        // The open leaf's yaw runs from -35 down to -65 degrees with Hh.
        mb.Box(new Vector3(MirrorSea, 1.15f, .45f), new Vector3(.95f, 2.2f, .08f), Quaternion.Euler(0, -35 - Hh(seed, 7, 71) * 30, 0));
        mb.Sub(3); mb.Blob(new Vector3(.4f, .15f, -.3f), new Vector3(.5f, .25f, .4f), seed, .3f, false);
        mb.Sub(4); mb.Box(new Vector3(0, 2.95f, 0), new Vector3(.5f, .12f, .5f));
    }
    static void KitLionDog(MeshBuilder mb, int seed) {   // a small lion: blocky, arched back, hackles
        mb.Sub(4);
        mb.Box(new Vector3(0, .35f, 0), new Vector3(1f, .7f, 1f));          // body
        mb.Box(new Vector3(0, .95f, -.1f), new Vector3(.55f, .55f, .8f));   // arched back hump
        mb.Box(new Vector3(0, 1.35f, .25f), new Vector3(.5f, .45f, .45f));  // head
        mb.Box(new Vector3(0, 1.62f, .25f), new Vector3(.62f, .12f, .52f)); // hackles spine
        mb.Box(new Vector3(.2f, .75f, .32f), new Vector3(.14f, .3f, .14f)); // legs
        mb.Box(new Vector3(-.2f, .75f, .32f), new Vector3(.14f, .3f, .14f));
        mb.Sub(3); mb.Box(new Vector3(0, .72f, -.48f), new Vector3(1.02f, .05f, .1f)); // collar
    }
    static void KitStreetLamp(MeshBuilder mb, int seed) {   // a small gas lamp: post, arm, lit bulb
        mb.Sub(1);
        mb.Box(new Vector3(0, 1.4f, 0), new Vector3(.16f, 2.8f, .16f));     // post
        mb.Box(new Vector3(.35f, 2.75f, 0), new Vector3(.7f, .1f, .1f));    // arm
        mb.Sub(5); mb.Box(new Vector3(.6f, 2.4f, 0), new Vector3(.36f, .5f, .36f)); // EMISSIVE gas ball
        // The bracket takes a seeded yaw of 0 to 90 degrees and a fixed 12 degree roll.
        mb.Sub(2); mb.Box(new Vector3(-.3f, 2.1f, .1f), new Vector3(.3f, .06f, .18f), Quaternion.Euler(0, Hh(seed, 8, 81) * 90, 12)); // bracket
        mb.Sub(0); mb.Box(new Vector3(0, .1f, 0), new Vector3(.5f, .2f, .5f));  // plinth
    }
    static void KitWell(MeshBuilder mb, int seed) {   // a well: brick ring, lip, two posts and a lintel
        mb.Sub(0);
        // Ten-sided ring whose radius narrows from 1 to .95 over its .8 height; the lip prism sits
        // on top at .8.
        mb.Prism(Vector3.zero, 1f, .95f, .8f, 10, 0, true);            // brick ring (cone — tapers a little)
        mb.Sub(3); mb.Prism(new Vector3(0, .8f, 0), .98f, .98f, .06f, 10, 0, true);    // the lip — a flat rim on top
        mb.Sub(1);
        mb.Box(new Vector3(-.85f, 1.3f, 0), new Vector3(.14f, 1.4f, .14f));   // two posts
        mb.Box(new Vector3(.85f, 1.3f, 0), new Vector3(.14f, 1.4f, .14f));
        mb.Box(new Vector3(0, 2f, 0), new Vector3(1.9f, .14f, .14f));         // lintel
        mb.Box(new Vector3(.1f, 1.45f, 0), new Vector3(.28f, .3f, .28f));     // hanging bucket
    }
    static void KitRubble(MeshBuilder mb, int seed) {   // scattered fallen stones
        mb.Sub(0);
        for (int i = 0; i < 3; i++) {
            // Three stones, each at a seeded angle and at most .8 from the centre, yawed to face
            // outward and rolled up to 12 degrees.
            float a = Hh(seed, i, 91) * 6.28f, r = Hh(seed, i, 92) * .8f;
            mb.Box(new Vector3(Mathf.Cos(a) * r, .15f, Mathf.Sin(a) * r), new Vector3(.5f + Hh(seed, i, 93) * .5f, .3f, .4f),
                Quaternion.Euler(0, a * 57, Hh(seed, i, 94) * 12));
        }
        mb.Sub(3); mb.Blob(new Vector3(.3f, .05f, .2f), new Vector3(.4f, .12f, .3f), seed, .3f, false); // marble chips
    }
    static void KitCart(MeshBuilder mb, int seed) {   // a tipped cart: bed, pole, disc wheels, a bar on a raiser
        mb.Sub(2); mb.Box(new Vector3(0, .55f, 0), new Vector3(2.4f, .25f, 1.3f), Quaternion.Euler(0, 0, 8)); // cart bed
        mb.Box(new Vector3(-1.25f, .3f, .4f), new Vector3(.1f, .6f, .1f));                // the cart pole
        mb.Box(new Vector3(1.6f, .2f, 0), new Vector3(1.2f, .1f, .1f), Quaternion.Euler(0, 20, -12));
        mb.Sub(4);
        // The two wheels sit at different heights and depths, which matches the tipped bed.
        mb.Prism(new Vector3(.7f, .45f, .72f), .45f, .45f, .1f, 10, 0);       // wheels
        mb.Prism(new Vector3(-.5f, .05f, -.9f), .45f, .45f, .1f, 10, 0);
        mb.Sub(3); mb.Box(new Vector3(0, 1.35f, 0), new Vector3(2.2f, .08f, .08f), Quaternion.Euler(0, 0, 8)); // headbar
        mb.Box(new Vector3(-.9f, 1f, 0), new Vector3(.08f, .8f, .08f));                  // raiser
    }
    static void KitOrgan(MeshBuilder mb, int seed) {   // an organ: case, keys line, upright pipes
        mb.Sub(0);
        mb.Box(new Vector3(0, .45f, 0), new Vector3(2.6f, .9f, 1.1f));       // the case
        mb.Sub(1);
        mb.Box(new Vector3(0, .92f, 0), new Vector3(2.7f, .06f, 1.2f));      // keys line
        mb.Sub(4);
        // Seven pipes spaced .35 apart from x=-1.05 to +1.05, all standing on the case top at .9.
        for (int i = 0; i < 7; i++) {    // pipes — some randomly cut short
            // Height traced for i=3: 1.2 + sin(1.8)*.6 + .9 ≈ 2.68, or ≈1.98 when Hh is below .2
            // and .7 is cut off.
            float h = 1.2f + Mathf.Sin(i * .6f) * .6f + (i == 3 ? .9f : 0) - (Hh(seed, i, 101) < .2f ? .7f : 0);
            mb.Prism(new Vector3(-1.05f + i * .35f, .9f, 0), .13f, .13f, h, 6);
        }
        mb.Sub(3); mb.Box(new Vector3(0, 2.6f, 0), new Vector3(.5f, .12f, .12f));
    }
    static void KitReeds(MeshBuilder mb, int seed) {   // a clump of pale reeds: thin leaning stalks
        mb.Sub(0);
        // Stalk count is 5 + floor(Hh*4); an Hh of .5 gives 7.
        int n = 5 + Mathf.FloorToInt(Hh(seed, 9, 111) * 4);
        for (int i = 0; i < n; i++) {
            float a = Hh(seed, i, 112) * 6.28f, r = Hh(seed, i, 113) * .45f, h = .7f + Hh(seed, i, 114) * .7f;
            // Each stalk is centred at half its height so its base rests on the ground, and it
            // tilts up to ±8 degrees on x and z.
            mb.Box(new Vector3(Mathf.Cos(a) * r, h * .5f, Mathf.Sin(a) * r), new Vector3(.05f, h, .05f),
                Quaternion.Euler(Hh(seed, i, 115) * 16 - 8, 0, Hh(seed, i, 116) * 16 - 8));
        }
    }
    /// <summary>
    /// The caller picks both submesh slots and the height y, so the same pad can be used in
    /// different meshes.
    /// </summary>
    static void KitLilyPad(MeshBuilder mb, int seed, int padSub, int flowerSub, float y) {   // a lily pad, maybe with a flower
        float sz = .5f + Hh(seed, 10, 121) * .4f;
        mb.Sub(padSub);
        mb.Prism(new Vector3(0, y, 0), sz, sz, .03f, 8, Hh(seed, 10, 122));   // flat disc pad
        // A flower is added only when this salt's Hh is below .4.
        if (Hh(seed, 10, 123) < .4f) {
            mb.Sub(flowerSub);
            mb.Box(new Vector3(.1f, y + .1f, 0), new Vector3(.22f, .14f, .22f), Quaternion.Euler(0, 45, 0));
            mb.Box(new Vector3(.1f, y + .18f, 0), new Vector3(.12f, .1f, .12f));
        }
    }
    static void KitStoneLantern(MeshBuilder mb, int seed) {   // a stone lantern: base, pillar, chamber, roof. ~2m.
        mb.Sub(0);
        mb.Box(new Vector3(0, .15f, 0), new Vector3(.6f, .3f, .6f));         // base
        mb.Box(new Vector3(0, .75f, 0), new Vector3(.22f, .9f, .22f));       // pillar
        mb.Box(new Vector3(0, 1.3f, 0), new Vector3(.5f, .35f, .5f));        // lantern chamber
        // The four-sided prism is turned by a quarter pi so the pyramid roof lines up with the
        // square chamber.
        mb.Prism(new Vector3(0, 1.48f, 0), .5f, .05f, .35f, 4, Mathf.PI * .25f);  // roof (pyramid)
        mb.Sub(5); mb.Box(new Vector3(0, .32f, 0), new Vector3(.64f, .05f, .64f));  // emissive slab
    }

static void BuildElyCamp() {
    Vector3 c = MapLayout.ElyCamp;
    // Of the 24 positions on a 14.5 radius, 15-45 degrees (3) and 210-330 degrees (9) are skipped,
    // leaving 12 candidates.
    for (int i = 0; i < 24; i++) {   // ring of posts every 15 degrees, with two open arcs
        float deg = i * 15f;
        if (deg > 200f && deg < 335f) continue;
        if (deg > 10f && deg < 60f) continue;
        float r = deg * Mathf.Deg2Rad;
        Vector3 p = c + new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r)) * 14.5f;
        // A post is skipped unless World.Walkable holds at its spot, so fewer than 12 may appear.
        if (!World.Walkable(p)) continue;
        // Each post is a separate builder: shaft and cap in slot 0, block in slot 2, pointed top
        // in slot 1.
        MeshBuilder mb = new MeshBuilder().Tex(32);
        mb.Sub(0);
        mb.Prism(Vector3.zero, .34f, .28f, 2.4f, 8, 0, true);
        mb.Prism(new Vector3(0, 2.4f, 0), .4f, .4f, .12f, 8, 0, true);
        mb.Sub(2); mb.Box(new Vector3(0, 2.72f, 0), new Vector3(.36f, .42f, .36f));
        mb.Sub(1); mb.Prism(new Vector3(0, 2.93f, 0), .32f, 0f, .3f, 4, Mathf.PI * .25f, true);
        ElyProp(mb, 12, p, 0f, "elyCampPost", true);
        // A .45 radius circle is registered at the spot of every post actually placed.
        World.AddCircle(p, .45f);
    }
    // Four lights 2.6 above the ground, two by the camp and two in front of the inn, each with
    // range 10 and created at intensity 0.
    foreach (Vector3 lp in new[] { c + V(9.5f, 11f), c + V(13f, 6f), MapLayout.ElyInn + V(-3.2f, -4.6f), MapLayout.ElyInn + V(3.2f, -4.6f) })
        AddLight(lp + Vector3.up * 2.6f, Art.Hex("c8fbff"), 10f, Root, true).intensity = 0f;
    BuildLanternHouse(MapLayout.ElyInn);
    BuildVesperStatues();
    BuildVesperBell(MapLayout.ElyVesperBell);
    BuildPond(MapLayout.ElyVesperPond, 6f, "elyVesperPond");
    // The camp gets a point of interest 20 units up and a map mark carrying its x and z plus the
    // values 14 and 9.
    pois.Add(new Vector3(c.x, 20f, c.z));
    mapMarks.Add(new Vector4(c.x, c.z, 14f, 9f));
}
}
}
