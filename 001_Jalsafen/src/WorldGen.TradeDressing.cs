/*
 * Generates static decorative meshes for a city: trade props and hanging signs in front of shop
 * houses, cathedral façade and tower detail, and four avenue strips. The small helpers (WallBeam,
 * Diamond, SmallWindow, CathedralDetail) only add boxes and prisms to a MeshBuilder the caller
 * passes in. TradeDressing creates its own builder and hands it to BuildTrim, then adds an emitter
 * and a sign through CitySign. Each builder call goes to whichever submesh was last picked with
 * Sub, so the Sub index must be set before the shapes it colours. Sub indices select entries in
 * the material array passed when the mesh is built.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        /// <summary>
        /// Builds a flat beam on the outer side of c: len runs along `along`, t runs along
        /// `outward`, and the centre moves t/2 outward so the inner face sits on c. Absolute
        /// components keep the size positive whatever the vector signs. The size is only right for
        /// axis-aligned directions. Example: along (1,0,0), outward (0,0,-1), len 2, h 0.3, t 0.1
        /// gives size (2, 0.3, 0.1) centred at c + (0, 0, -0.05).
        /// </summary>
        static void WallBeam(MeshBuilder mb, Vector3 c, Vector3 along, Vector3 outward, float len, float h, float t)
        {
            Vector3 s = new Vector3(Mathf.Abs(along.x) * len + Mathf.Abs(outward.x) * t, h, Mathf.Abs(along.z) * len + Mathf.Abs(outward.z) * t);
            mb.Box(c + outward * (t / 2f), s);
        }
        /// <summary>
        /// Draws the outline of a diamond with horizontal half-width rx and vertical half-height ry
        /// as four slats, one per edge.
        /// </summary>
        static void Diamond(MeshBuilder mb, Vector3 c, Vector3 along, Vector3 outward, float rx, float ry)
        {
            // Edge length from one horizontal tip to the vertical tip; the slat gets 0.08 extra so
            // neighbouring slats overlap at the corners.
            float r = Mathf.Sqrt(rx * rx + ry * ry);
            for (int a = -1; a <= 1; a += 2) for (int d = -1; d <= 1; d += 2)
            {
                // The midpoint of the edge between tip (a*rx, 0) and tip (0, d*ry) is (a*rx/2,
                // d*ry/2). The whole diamond sits 0.04 proud of the wall.
                Vector3 p = c + Vector3.up * (d * ry / 2f) + along * (a * rx / 2f) + outward * 0.04f;
                // This is the direction of that edge. LookRotation makes it the slat's local Y, so
                // the long side of the box follows the edge while its local Z faces outward.
                Vector3 up = -a * rx * along + d * ry * Vector3.up;
                mb.Box(p, new Vector3(0.09f, r + 0.08f, 0.05f), Quaternion.LookRotation(outward, up));
            }
        }
        /// <summary>
        /// Builds a framed window on a wall whose outward normal is n. The layers step out along n
        /// (0.01, 0.035, 0.06) so coplanar faces never coincide. Because q turns local sizes into
        /// world axes, width lies along the wall for axis-aligned n.
        /// </summary>
        static void SmallWindow(MeshBuilder mb, Vector3 c, Vector3 n, float w, float h, bool shard = false)
        {
            Quaternion q = Quaternion.LookRotation(-n, Vector3.up);
            mb.Sub(7);
            mb.Box(c + n * 0.01f, q * (new Vector3(w + 0.18f, h + 0.18f, 0.05f)).Abs());
            mb.Sub(5);
            mb.Box(c + n * 0.035f, q * (new Vector3(w, h, 0.04f)).Abs());
            mb.Sub(3);
            mb.Box(c + n * 0.06f, q * (new Vector3(0.05f, h, 0.03f)).Abs());
            mb.Box(c + n * 0.06f, q * (new Vector3(w, 0.05f, 0.03f)).Abs());
            mb.Sub(7);
            // A sill 0.1 below the pane's lower edge, deeper (0.14) than the other layers so it
            // projects from the wall.
            mb.Box(c + n * 0.06f + Vector3.down * (h / 2f + 0.1f), q * (new Vector3(w + 0.26f, 0.08f, 0.14f)).Abs());
            if (shard)
            {
                mb.Sub(7);
                // The optional shard is a cube spun 45° about the facing axis so it reads as a
                // diamond above the frame.
                mb.Box(c + n * 0.02f + Vector3.up * (h / 2f + 0.22f), new Vector3(0.28f, 0.28f, 0.28f), q * Quaternion.Euler(0f, 0f, 45f));
            }
        }

        /// <summary>
        /// Adds props for one shop trade in front of a house of width w and depth d. The props are
        /// placed in the house's local space and positioned and turned by p and yaw when built.
        /// Submesh slots map to the mats array below: 0 timber, 1 iron, 2 glowing, 3–5 the three
        /// cloths, 6 dark stone, 7 crystal, 8 leaves.
        /// </summary>
        static void TradeDressing(Vector3 p, Quaternion q, float yaw, float w, float d, float top, float roofH, CityTrade trade, int idx)
        {
            MeshBuilder mb = new MeshBuilder().Tex(32);
            // z of the house front face. Props stand 0.95 in front of it.
            float b = -d / 2f;
            // Places the props to the right of centre. Example: w 6 gives x = 0.71 + (3 − 1.27)/2
            // = 1.575.
            Vector3 c = new Vector3(0.71f + (w / 2f - 1.27f) / 2f, 0f, b - 0.95f);
            // Emblem colour for the sign. Every case of the switch replaces it, including the
            // default.
            Color emblem = Art.Hex("ffd34a");
            switch (trade)
            {
                case CityTrade.Smith:
                    mb.Sub(0); mb.Prism(c + new Vector3(0f, 0f, 0f), 0.32f, 0.3f, 0.45f, 8, 0f);
                    mb.Sub(1); mb.Box(c + new Vector3(0f, 0.58f, 0f), new Vector3(0.62f, 0.2f, 0.26f)); mb.Box(c + new Vector3(0.38f, 0.6f, 0f), new Vector3(0.22f, 0.12f, 0.14f));
                    mb.Box(c + new Vector3(0f, 0.47f, 0f), new Vector3(0.3f, 0.12f, 0.2f));
                    mb.Sub(0); mb.Prism(c + new Vector3(-0.85f, 0f, 0.1f), 0.3f, 0.3f, 0.62f, 8, 0f);
                    // Two thin iron rings on the second prism, plus a handle tilted 20° sticking
                    // out of it.
                    mb.Sub(1); mb.Prism(c + new Vector3(-0.85f, 0.2f, 0.1f), 0.32f, 0.32f, 0.06f, 8, 0f, false); mb.Prism(c + new Vector3(-0.85f, 0.48f, 0.1f), 0.32f, 0.32f, 0.06f, 8, 0f, false); mb.Box(c + new Vector3(-0.85f, 0.95f, 0.1f), new Vector3(0.05f, 0.7f, 0.05f), Quaternion.Euler(0f, 0f, 20f));
                    emblem = Art.Hex("d8e0f0");
                    break;
                case CityTrade.Baker:
                    mb.Sub(6);
                    mb.Prism(c + new Vector3(0f, 0f, 0.1f), 0.62f, 0.62f, 0.5f, 8, 0f);
                    mb.Prism(c + new Vector3(0f, 0.5f, 0.1f), 0.62f, 0.4f, 0.35f, 8, 0f);
                    mb.Prism(c + new Vector3(0f, 0.85f, 0.1f), 0.4f, 0.05f, 0.25f, 8, 0f);
                    // A glowing slab on the oven's front side (z −0.5), using the emissive slot 2.
                    mb.Sub(2); mb.Box(c + new Vector3(0f, 0.42f, -0.5f), new Vector3(0.42f, 0.32f, 0.06f));
                    mb.Sub(0); mb.Prism(c + new Vector3(-0.95f, 0f, 0f), 0.3f, 0.36f, 0.32f, 8, 0f);
                    // Three loaves with seeds 700–702, offset 0.12 in x and alternating 0 / 0.1 in
                    // z so they do not line up.
                    mb.Sub(3); for (int i = 0; i < 3; i++) mb.Blob(c + new Vector3(-1.05f + i * 0.12f, 0.38f, -0.04f + (i % 2) * 0.1f), new Vector3(0.16f, 0.1f, 0.1f), 700 + i, 0.1f, false);
                    emblem = Art.Hex("f0c070");
                    break;
                case CityTrade.Alchemist:
                    mb.Sub(0); mb.Box(c + new Vector3(0f, 0.5f, 0.15f), new Vector3(1.1f, 1f, 0.08f)); mb.Box(c + new Vector3(0f, 0.45f, 0.02f), new Vector3(1.1f, 0.05f, 0.26f)); mb.Box(c + new Vector3(0f, 0.85f, 0.02f), new Vector3(1.1f, 0.05f, 0.26f));
                    Color[] vials = new Color[] { Art.Hex("ff5a8a"), Art.Hex("6affd0"), Art.Hex("b48cff") };
                    // Two rows of three vials (y 0.58 and 0.98) resting on the two shelf boards.
                    // Each column takes one of cloth slots 3–5 through i % 3.
                    for (int i = 0; i < 6; i++) { mb.Sub(3 + (i % 3)); mb.Box(c + new Vector3(-0.4f + (i % 3) * 0.4f, i < 3 ? 0.58f : 0.98f, 0.02f), new Vector3(0.14f, 0.22f, 0.14f)); }
                    // The steam is placed at the roof top (top + roofH) and at −0.15·w, not
                    // relative to c, so it rises from the roof rather than from the shelf.
                    mb.Sub(7); Vector3 steam = new Vector3(-w * 0.15f, top + roofH - 0.05f, 0f);
                    mb.Prism(steam, 0.2f, 0f, 1.1f, 5, 0.3f);
                    mb.Prism(steam + new Vector3(0.3f, -0.15f, 0.1f), 0.14f, 0f, 0.75f, 5, 1f);
                    mb.Prism(steam + new Vector3(-0.28f, -0.2f, -0.06f), 0.12f, 0f, 0.6f, 5, 2f);
                    emblem = Art.Hex("b48cff");
                    break;
                case CityTrade.Weaver:
                    mb.Sub(0); mb.Box(c + new Vector3(-0.8f, 0.9f, 0f), new Vector3(0.1f, 1.8f, 0.1f)); mb.Box(c + new Vector3(0.8f, 0.9f, 0f), new Vector3(0.1f, 1.8f, 0.1f)); mb.Box(c + new Vector3(0f, 1.74f, 0f), new Vector3(1.75f, 0.06f, 0.06f));
                    // Three hanging cloths in slots 3–5, each 0.12 shorter than the last and
                    // tilted −3°, 0° and +3°.
                    for (int i = 0; i < 3; i++) { mb.Sub(3 + i); mb.Box(c + new Vector3(-0.52f + i * 0.52f, 1.25f, 0f), new Vector3(0.44f, 0.95f - i * 0.12f, 0.03f), Quaternion.Euler(0f, 0f, (i - 1) * 3f)); }
                    emblem = Art.Hex("ff9ab0");
                    break;
                case CityTrade.Jeweler:
                    mb.Sub(6); mb.Box(c + new Vector3(0f, 0.45f, 0f), new Vector3(0.6f, 0.9f, 0.6f)); mb.Box(c + new Vector3(0f, 0.92f, 0f), new Vector3(0.72f, 0.06f, 0.72f));
                    mb.Sub(7); mb.Prism(c + new Vector3(0f, 0.95f, 0f), 0.16f, 0f, 0.6f, 6, 0f); mb.Prism(c + new Vector3(0f, 0.95f, 0f), 0.16f, 0.16f, 0.001f, 6, 0f);
                    mb.Sub(1);
                    // Four posts on the diagonals (45°, 135°, …) at radius 0.3 carry the
                    // four-sided canopy above.
                    for (int i = 0; i < 4; i++) { float a2 = i * Mathf.PI / 2f + Mathf.PI / 4f; mb.Box(c + new Vector3(Mathf.Cos(a2) * 0.3f, 1.25f, Mathf.Sin(a2) * 0.3f), new Vector3(0.04f, 0.6f, 0.04f)); }
                    mb.Prism(c + new Vector3(0f, 1.55f, 0f), 0.46f, 0.05f, 0.25f, 4, Mathf.PI / 4f);
                    emblem = Art.Hex("8ff3ff");
                    break;
                case CityTrade.Herbalist:
                    mb.Sub(6); mb.Prism(c + new Vector3(-0.45f, 0f, 0f), 0.3f, 0.36f, 0.42f, 8, 0f); mb.Prism(c + new Vector3(0.45f, 0f, 0.1f), 0.26f, 0.3f, 0.36f, 8, 0f);
                    mb.Sub(8); mb.Blob(c + new Vector3(-0.45f, 0.62f, 0f), new Vector3(0.38f, 0.32f, 0.38f), 711, 0.25f, false); mb.Blob(c + new Vector3(0.45f, 0.55f, 0.1f), new Vector3(0.32f, 0.28f, 0.32f), 712, 0.25f, false);
                    // Four drying bundles hang under the eaves, 0.45 in front of the façade and
                    // 0.28 apart, starting at −0.35·w. Each is a leaf box with a short timber
                    // string above it. Like the steam, they use house coordinates rather than c.
                    for (int i = 0; i < 4; i++) { mb.Sub(8); mb.Box(new Vector3(-w * 0.35f + i * 0.28f, top - 0.5f, b - 0.45f), new Vector3(0.12f, 0.4f, 0.12f)); mb.Sub(0); mb.Box(new Vector3(-w * 0.35f + i * 0.28f, top - 0.25f, b - 0.45f), new Vector3(0.03f, 0.18f, 0.03f)); }
                    emblem = Art.Hex("8aff8a");
                    break;
                default:
                    mb.Sub(0); mb.Box(c + new Vector3(0f, 0.5f, 0f), new Vector3(0.12f, 1f, 0.12f)); mb.Box(c + new Vector3(0f, 1.05f, 0f), new Vector3(0.6f, 0.06f, 0.44f), Quaternion.Euler(-20f, 0f, 0f)); mb.Box(c + new Vector3(0f, 0.03f, 0f), new Vector3(0.44f, 0.06f, 0.44f));
                    mb.Sub(3); mb.Box(c + new Vector3(0f, 1.11f, 0f), new Vector3(0.5f, 0.04f, 0.34f), Quaternion.Euler(-20f, 0f, 0f));
                    mb.Sub(0); mb.Prism(c + new Vector3(-0.8f, 0f, 0.1f), 0.28f, 0.3f, 0.55f, 8, 0f);
                    mb.Sub(3); for (int i = 0; i < 4; i++) mb.Box(c + new Vector3(-0.88f + (i % 2) * 0.16f, 0.65f, 0.02f + (i / 2) * 0.16f), new Vector3(0.08f, 0.36f, 0.08f), Quaternion.Euler(i * 6f, 0f, i * 5f));
                    emblem = Art.Hex("f4ecd8");
                    break;
            }
            // Slots 3–5 take these cloths. The Baker and Scribe replace only the first colour. The
            // Scribe has no case of its own, so it gets default props with a pale cloth.
            Color[] cloths = new Color[] { Art.Hex("8a5aa8"), Art.Hex("d8b24a"), Art.Hex("4a8a9a") };
            if (trade == CityTrade.Baker) cloths[0] = Art.Hex("d8a060");
            if (trade == CityTrade.Scribe) cloths[0] = Art.Hex("f2e8cc");
            Material[] mats = new Material[]
            {
                cityTimber, cityIron,
                Art.Mat("white", Art.Hex("ffb35a"), new Color(2.2f, 1f, 0.3f), 0.05f),
                Art.Mat("cloth", cloths[0], null, 0.05f), Art.Mat("cloth", cloths[1], null, 0.05f), Art.Mat("cloth", cloths[2], null, 0.05f),
                cityStoneDark, cityCrystal,
                Art.Mat("leaves", Art.Hex("6aa858"), null, 0.05f),
            };
            // Skips mesh and object creation when no shape was added.
            if (mb.VertexCount > 0) BuildTrim(mb, mats, p, yaw, "trade");
            // Registers a ground circle at the props in world space (p + q·local). Radius is 0.9
            // centred on c for the Weaver's wide loom, otherwise 0.75 centred 0.4 to the left.
            World.AddCircle(p + q * (c + new Vector3(trade == CityTrade.Weaver ? 0f : -0.4f, 0f, 0f)), trade == CityTrade.Weaver ? 0.9f : 0.75f);
            if (trade == CityTrade.Smith || trade == CityTrade.Baker)
            {
                GameObject em = new GameObject("TradeEmbers");
                em.transform.SetParent(DynRoot, false);
                // The emitter sits 0.6 above c. For the Baker it moves 0.4 toward the glowing oven
                // mouth.
                em.transform.position = p + q * (c + new Vector3(0f, 0.6f, trade == CityTrade.Baker ? -0.4f : 0f));
                AmbientEmitter ae = em.AddComponent<AmbientEmitter>();
                // Bakers emit at rate 3, smiths at rate 5.
                ae.kind = 1; ae.radius = 0.15f; ae.rate = trade == CityTrade.Baker ? 3f : 5f;
            }
            // The sign hangs at the front-left corner, 2.15 up and just in front of the façade.
            CitySign(p + q * new Vector3(-w / 2f + 0.15f, 2.15f, b - 0.05f), yaw, trade, emblem);
        }
        /// <summary>
        /// Builds the mesh and wraps it in a static object under Root, turned about Y by yaw.
        /// </summary>
        static GameObject BuildTrim(MeshBuilder mb, Material[] mats, Vector3 pos, float yaw, string name)
        {
            Mesh m = mb.Build(name);
            // Passes only as many materials as the mesh has submeshes. Example: 9 trade materials
            // on an 8-submesh mesh keep only the first 8.
            Material[] used = new Material[Mathf.Min(mats.Length, m.subMeshCount)];
            System.Array.Copy(mats, used, used.Length);
            GameObject go = Art.MeshObject(name, m, used, Root, pos, true);
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            go.isStatic = true;
            return go;
        }
        /// <summary>
        /// Builds a hanging sign: an iron arm and brace, a timber board, a plaster panel, and a
        /// trade emblem in slot 3. The emblem is lit with 35 % of its own colour.
        /// </summary>
        static void CitySign(Vector3 p, float yaw, CityTrade trade, Color emblem)
        {
            MeshBuilder mb = new MeshBuilder().Tex(16);
            mb.Sub(0);
            mb.Box(new Vector3(0f, 0.38f, -0.42f), new Vector3(0.05f, 0.05f, 0.9f));
            mb.Box(new Vector3(0f, 0.2f, -0.12f), new Vector3(0.04f, 0.4f, 0.04f), Quaternion.Euler(-45f, 0f, 0f));
            mb.Box(new Vector3(0f, 0.3f, -0.62f), new Vector3(0.03f, 0.14f, 0.03f));
            mb.Sub(1);
            mb.Box(new Vector3(0f, 0f, -0.62f), new Vector3(0.07f, 0.56f, 0.66f));
            mb.Sub(2);
            mb.Box(new Vector3(0f, 0f, -0.62f), new Vector3(0.09f, 0.46f, 0.56f));
            mb.Sub(3);
            // Puts the emblem 0.05 toward −X, out past the 0.09-thick panel (half-thickness
            // 0.045), so it shows on that face.
            float eg = -0.05f;
            switch (trade)
            {
                case CityTrade.Smith: mb.Box(new Vector3(eg, 0.02f, -0.62f), new Vector3(0.04f, 0.1f, 0.34f)); mb.Box(new Vector3(eg, -0.08f, -0.62f), new Vector3(0.04f, 0.1f, 0.16f)); break;
                case CityTrade.Baker: mb.Box(new Vector3(eg, 0f, -0.62f), new Vector3(0.04f, 0.16f, 0.34f), Quaternion.Euler(15f, 0f, 0f)); break;
                case CityTrade.Alchemist: mb.Box(new Vector3(eg, -0.05f, -0.62f), new Vector3(0.04f, 0.2f, 0.22f)); mb.Box(new Vector3(eg, 0.1f, -0.62f), new Vector3(0.04f, 0.12f, 0.08f)); break;
                case CityTrade.Weaver: mb.Box(new Vector3(eg, 0f, -0.62f), new Vector3(0.04f, 0.2f, 0.2f), Quaternion.Euler(45f, 0f, 0f)); break;
                case CityTrade.Jeweler: mb.Box(new Vector3(eg, 0f, -0.62f), new Vector3(0.04f, 0.22f, 0.22f), Quaternion.Euler(45f, 0f, 0f)); break;
                case CityTrade.Herbalist: mb.Box(new Vector3(eg, 0f, -0.62f), new Vector3(0.04f, 0.24f, 0.1f), Quaternion.Euler(30f, 0f, 0f)); mb.Box(new Vector3(eg, 0.02f, -0.66f), new Vector3(0.04f, 0.1f, 0.2f), Quaternion.Euler(-30f, 0f, 0f)); break;
                default: mb.Box(new Vector3(eg, 0f, -0.62f), new Vector3(0.04f, 0.26f, 0.2f)); mb.Box(new Vector3(eg - 0.01f, 0f, -0.62f), new Vector3(0.04f, 0.24f, 0.02f)); break;
            }
            // Yaw is used as is because the sign arm is modelled along -Z, the way the house front
            // faces, so it sticks out perpendicular to the house front.
            Build(mb, new Material[] { cityIron, cityTimber, Art.Mat("plaster", Art.Hex("f4ecd8"), null, 0.05f), Art.Mat("white", emblem, emblem * 0.35f, 0.05f) }, p, yaw, "citySign", false);
        }

        /// <summary>
        /// Adds cathedral façade, side and tower detail to the caller's builder. W is the nave
        /// width, L the length along Z, Hn the eaves height, and tw the tower centre offset.
        /// </summary>
        static void CathedralDetail(MeshBuilder mb, float W, float L, float Hn, Vector3 tw)
        {
            // The entrance façade lies 0.4 in front of the −Z end. Most façade pieces sit a little
            // further out so their layers do not coincide.
            float n = -L / 2f - 0.4f;
            mb.Sub(0);
            for (int s = -1; s <= 1; s += 2)
                mb.Box(new Vector3(s * (W / 2f + 0.05f), 5.2f, n - 0.18f), new Vector3(0.7f, 10.4f, 0.36f));
            mb.Sub(5);
            mb.Box(new Vector3(0f, 3.75f, n - 0.12f), new Vector3(W + 1.1f, 0.22f, 0.3f));
            mb.Box(new Vector3(0f, 8.55f, n - 0.12f), new Vector3(W + 1.1f, 0.22f, 0.3f));
            mb.Box(new Vector3(0f, Hn + 0.05f, 0f), new Vector3(W + 0.36f, 0.24f, L + 0.2f));
            mb.Box(new Vector3(0f, 10.66f, -L / 2f - 0.2f), new Vector3(0.6f, 0.14f, 0.6f));
            mb.Sub(7);
            mb.Prism(new Vector3(0f, 10.72f, -L / 2f - 0.2f), 0.22f, 0f, 1.1f, 4, Mathf.PI / 4f);
            mb.Sub(5);
            for (int s = -1; s <= 1; s += 2)
            {
                mb.Box(new Vector3(s * 1.32f, 1.75f, n - 0.12f), new Vector3(0.36f, 3.3f, 0.3f));
                // Two bars tilted ±32° meet above the jambs to form a pointed door arch.
                mb.Box(new Vector3(s * 0.68f, 3.85f, n - 0.12f), new Vector3(1.75f, 0.3f, 0.3f), Quaternion.Euler(0f, 0f, -s * 32f));
            }
            mb.Sub(3);
            mb.Box(new Vector3(0f, 3.72f, n - 0.05f), new Vector3(0.56f, 0.56f, 0.05f), Quaternion.Euler(0f, 0f, 45f));
            mb.Sub(7);
            mb.Box(new Vector3(0f, 4.4f, n - 0.22f), new Vector3(0.26f, 0.26f, 0.1f), Quaternion.Euler(0f, 0f, 45f));
            mb.Sub(5);
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8f;
                // The rose window ring: 16 blocks every 22.5° at radius 1.36 around y 6.9. Each
                // block is turned a + 90° so it runs along the circle.
                mb.Box(new Vector3(Mathf.Cos(a) * 1.36f, 6.9f + Mathf.Sin(a) * 1.36f, n - 0.1f), new Vector3(0.58f, 0.22f, 0.2f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + 90f));
            }
            mb.Box(new Vector3(0f, 6.9f, n - 0.14f), new Vector3(0.36f, 0.36f, 0.1f), Quaternion.Euler(0f, 0f, 45f));
            mb.Sub(6);
            // Four bars 45° apart make eight spokes across the rose.
            for (int i = 0; i < 4; i++) mb.Box(new Vector3(0f, 6.9f, n - 0.08f), new Vector3(2.5f, 0.07f, 0.05f), Quaternion.Euler(0f, 0f, i * 45f));
            for (int s = -1; s <= 1; s += 2)
                for (int b = 0; b < 3; b++)
                {
                    // Three windows per side, spread from 2.75 inside each end. Example: L 20
                    // gives z −7.25, 0, 7.25.
                    float az = -L / 2f + 2.75f + b * (L - 5.5f) / 2f;
                    float ex = s * (W / 2f + 0.08f);
                    mb.Sub(5);
                    mb.Box(new Vector3(ex, 4.6f, az - 0.64f), new Vector3(0.14f, 3.4f, 0.2f));
                    mb.Box(new Vector3(ex, 4.6f, az + 0.64f), new Vector3(0.14f, 3.4f, 0.2f));
                    mb.Box(new Vector3(ex, 2.94f, az), new Vector3(0.22f, 0.14f, 1.5f));
                    mb.Box(new Vector3(ex, 6.42f, az), new Vector3(0.14f, 0.66f, 0.66f), Quaternion.Euler(45f, 0f, 0f));
                    mb.Sub(6);
                    mb.Box(new Vector3(s * (W / 2f + 0.07f), 4.6f, az), new Vector3(0.05f, 3.2f, 0.06f));
                    mb.Box(new Vector3(s * (W / 2f + 0.07f), 3.85f, az), new Vector3(0.05f, 0.06f, 1.1f));
                    mb.Box(new Vector3(s * (W / 2f + 0.07f), 5.35f, az), new Vector3(0.05f, 0.06f, 1.1f));
                }
            for (int s = -1; s <= 1; s += 2)
                for (int b = 0; b < 4; b++)
                {
                    // Four pinnacles per side from 1.4 inside each end. Example: L 20 gives z
                    // −8.6, −2.87, 2.87, 8.6.
                    float az = -L / 2f + 1.4f + b * (L - 2.8f) / 3f;
                    Vector3 c = new Vector3(s * (W / 2f + 0.3f), 5.85f, az);
                    mb.Sub(1);
                    mb.Prism(c, 0.3f, 0f, 0.95f, 4, Mathf.PI / 4f);
                    mb.Sub(7);
                    mb.Prism(c + Vector3.up * 0.82f, 0.07f, 0f, 0.32f, 4, Mathf.PI / 4f);
                }
            mb.Sub(5);
            mb.Box(tw + new Vector3(0f, 7f, 0f), new Vector3(3f, 0.22f, 3f));
            mb.Box(tw + new Vector3(0f, 11.3f, 0f), new Vector3(3f, 0.22f, 3f));
            for (int s = -1; s <= 1; s += 2)
            {
                // Each face of the tower gets a belfry opening: two jambs 1.24 apart and a 45°
                // diamond above them, once per side pair on the Z faces and once on the X faces.
                mb.Box(tw + new Vector3(-0.62f, 12.6f, s * 1.45f), new Vector3(0.2f, 2f, 0.12f));
                mb.Box(tw + new Vector3(0.62f, 12.6f, s * 1.45f), new Vector3(0.2f, 2f, 0.12f));
                mb.Box(tw + new Vector3(0f, 13.7f, s * 1.45f), new Vector3(0.62f, 0.62f, 0.12f), Quaternion.Euler(0f, 0f, 45f));
                mb.Box(tw + new Vector3(s * 1.45f, 12.6f, -0.62f), new Vector3(0.12f, 2f, 0.2f));
                mb.Box(tw + new Vector3(s * 1.45f, 12.6f, 0.62f), new Vector3(0.12f, 2f, 0.2f));
                mb.Box(tw + new Vector3(s * 1.45f, 13.7f, 0f), new Vector3(0.12f, 0.62f, 0.62f), Quaternion.Euler(45f, 0f, 0f));
            }
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    // A pinnacle on each of the four tower corners at height 14.4.
                    Vector3 c = tw + new Vector3(sx * 1.42f, 14.4f, sz * 1.42f);
                    mb.Sub(0);
                    mb.Box(c + Vector3.up * 0.25f, new Vector3(0.42f, 0.5f, 0.42f));
                    mb.Sub(1);
                    mb.Prism(c + Vector3.up * 0.5f, 0.26f, 0f, 1f, 4, Mathf.PI / 4f);
                    mb.Sub(7);
                    mb.Prism(c + Vector3.up * 1.42f, 0.07f, 0f, 0.32f, 4, Mathf.PI / 4f);
                }
        }

        /// <summary>
        /// Lays four paved avenues running out from the centre, one per 90° yaw. Each runs along
        /// local +Z from 7.3 to H + 0.8, so H must exceed 6.5 for a positive length.
        /// </summary>
        static void CityAvenues(float H)
        {
            for (int q = 0; q < 4; q++)
            {
                MeshBuilder mb = new MeshBuilder().Tex(32);
                // Example: H 30 gives len 23.5 and cz 19.05, so the strip spans z 7.3 to 30.8.
                float len = H + 0.8f - 7.3f;
                float cz = 7.3f + len / 2f;
                mb.Sub(0);
                mb.Box(new Vector3(0f, 0.015f, cz), new Vector3(4.8f, 0.03f, len));
                mb.Sub(1);
                // A centre stripe, raised slightly (0.022 against 0.015) so it draws above the
                // paving.
                mb.Box(new Vector3(0f, 0.022f, cz), new Vector3(0.34f, 0.03f, len));
                mb.Sub(2);
                // Kerbs at ±2.51 sit just outside the 4.8-wide paving (edge 2.4 plus half the 0.22
                // kerb width).
                for (int s = -1; s <= 1; s += 2) mb.Box(new Vector3(s * 2.51f, 0.04f, cz), new Vector3(0.22f, 0.08f, len));
                Build(mb, new Material[] { cityFlag, cityFlagDark, cityTrim }, Vector3.zero, q * 90f, "avenue", false);
            }
        }
    }
}
