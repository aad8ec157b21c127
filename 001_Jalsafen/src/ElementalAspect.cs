using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// A per-species elemental aspect shown around a pet's head. It is made of a voxel crest on
    /// the head bone, orbiting pieces, optional sparkle motes, a colour aura and a ground sigil,
    /// all scaled by rarity and stars. At the top tier the pupils glow too.
    /// Data-driven: LookOf maps the species id to a shape, glow colour and path, and a generic
    /// shard covers any unknown species.
    /// </summary>
    public sealed class ElementalAspect : MonoBehaviour
    {
        /// <summary>QA hook. When > 0, Attach uses this instead of the pet's own star count so
        /// every species' five-star aspect can be captured without grinding.</summary>
        public static int QaStars;

        const float U = 0.0234375f;                        // shared art unit
        const float kOrbit = 2.4f;                         // orbiter scale

        Look look;
        Mode mode;
        CubeeModel model;
        int rarity;
        int stars;
        bool shiny;
        Transform[] orbiters;
        Transform[] motes;
        float[] seeds;
        Transform sigil;
        Vector3 center;
        Vector3 haloAt;
        float radius;
        Vector3 lastPos;
        float breathAcc;
        float trailAcc;
        Color glowCol;

        enum Path { Ring, Swirl, Flutter, Halo }
        enum Breath { None, Rise, Fall, Drift }

        /// <summary>Where/how this aspect should sit: the follower model, a wild ambient
        /// companion, or the big reveal + loot-screen hero.</summary>
        public enum Mode { Follower, Wild, Stage }

        /// <summary>One aspect's identity. headTop is where its base sits above the head bone's
        /// origin; half is the half-extent in units that crest parts clamp to.</summary>
        sealed class Look
        {
            public Color main, accent, glow;
            public string orbit;                           // orbiter mesh kind
            public Path path = Path.Ring;
            public float orbitSpeed = 1f;                  // time multiplier for all animation
            public Breath breath = Breath.Rise;            // direction of the emitted glow particles
            public float headTop;                          // base height above head-bone origin
            public float half = 8f;                        // crest clamp half-extent, units
        }

        /// <summary>Hand-tuned look per species id.
        /// Anything unknown folds to a generic white shard with a white glow.</summary>
        static Look LookOf(string id)
        {
            switch (id)
            {
                case "grass":
                    return new Look { main = Art.Hex("ff8ac8"), accent = Art.Hex("4fa83a"),
                        glow = Art.Hex("ffe060"), orbit = "leaf", path = Path.Ring, headTop = 0.477f };
                case "stone":
                    return new Look { main = Art.Hex("5d5a66"), accent = Art.Hex("8f8a9e"),
                        glow = Art.Hex("a98cff"), orbit = "pebble", path = Path.Ring,
                        orbitSpeed = 0.55f, breath = Breath.Fall, headTop = 0.377f };
                case "water":
                    return new Look { main = Art.Hex("2a8fe0"), accent = Art.Hex("e8fbff"),
                        glow = Art.Hex("5ce0ff"), orbit = "droplet", path = Path.Halo,
                        breath = Breath.Fall, headTop = 0.187f };
                case "fire":
                    return new Look { main = Art.Hex("e8501e"), accent = Art.Hex("ffa52a"),
                        glow = Art.Hex("ffe45a"), orbit = "ember", path = Path.Swirl,
                        orbitSpeed = 1.3f, headTop = 0.363f };
                case "skeleton":
                    return new Look { main = Art.Hex("efe6cc"), accent = Art.Hex("b8ad92"),
                        glow = Art.Hex("6af0ff"), orbit = "bone", path = Path.Ring,
                        orbitSpeed = 0.8f, breath = Breath.Drift, headTop = 0.187f };
                case "tnt":
                    return new Look { main = Art.Hex("3a2a22"), accent = Art.Hex("8a8a90"),
                        glow = Art.Hex("ffb030"), orbit = "spark", path = Path.Flutter,
                        orbitSpeed = 1.6f, headTop = 0.187f };
                case "evil":
                    return new Look { half = 10.4f, main = Art.Hex("2a1530"), accent = Art.Hex("5a2468"),
                        glow = Art.Hex("d04aff"), orbit = "rune", path = Path.Halo,
                        orbitSpeed = 0.7f, breath = Breath.Fall, headTop = 0.295f };
                case "good":
                    return new Look { main = Art.Hex("fffaf0"), accent = Art.Hex("e8d8a8"),
                        glow = Art.Hex("ffc83a"), orbit = "feather", path = Path.Halo,
                        orbitSpeed = 0.5f, headTop = 0.187f };
                case "plains":
                    return new Look { half = 9.4f, main = Art.Hex("ffffff"), accent = Art.Hex("5aa83a"),
                        glow = Art.Hex("ffd84a"), orbit = "seed", path = Path.Flutter,
                        orbitSpeed = 0.6f, breath = Breath.Drift, headTop = 0.477f };
                case "swamp":
                    return new Look { half = 8.7f, main = Art.Hex("3f8a3a"), accent = Art.Hex("ff9ac8"),
                        glow = Art.Hex("d8ff5a"), orbit = "firefly", path = Path.Flutter,
                        orbitSpeed = 0.8f, breath = Breath.Drift, headTop = 0.207f };
                case "desert":
                    return new Look { half = 11f, main = Art.Hex("e8902a"), accent = Art.Hex("f4d48a"),
                        glow = Art.Hex("ffd060"), orbit = "sand", path = Path.Swirl,
                        orbitSpeed = 2.2f, breath = Breath.Drift, headTop = 0.431f };
                case "mushroom":
                    return new Look { half = 10.7f, main = Art.Hex("f2ece0"), accent = Art.Hex("8a6a5a"),
                        glow = Art.Hex("5af0e0"), orbit = "spore", path = Path.Flutter,
                        orbitSpeed = 0.45f, headTop = 0.407f };
                case "savanna":
                    return new Look { half = 15.5f, main = Art.Hex("e8a02a"), accent = Art.Hex("b85a1a"),
                        glow = Art.Hex("ffd84a"), orbit = "sun", path = Path.Ring,
                        orbitSpeed = 0.9f, headTop = 0.332f };
                case "snow":
                    return new Look { main = Art.Hex("f4fbff"), accent = Art.Hex("9ad8ff"),
                        glow = Art.Hex("6ad8ff"), orbit = "flake", path = Path.Ring,
                        orbitSpeed = 0.5f, breath = Breath.Fall, headTop = 0.338f };
                case "jungle":
                    return new Look { half = 8.8f, main = Art.Hex("d03aa0"), accent = Art.Hex("2f8a2a"),
                        glow = Art.Hex("ffe45a"), orbit = "butterfly", path = Path.Flutter,
                        orbitSpeed = 0.7f, breath = Breath.Drift, headTop = 0.313f };
                case "lush":
                    return new Look { half = 13f, main = Art.Hex("ff7ac8"), accent = Art.Hex("4aa84a"),
                        glow = Art.Hex("ff9ae0"), orbit = "petal", path = Path.Ring,
                        orbitSpeed = 0.7f, breath = Breath.Drift, headTop = 0.311f };
                case "echo":
                    return new Look { half = 12.3f, main = Art.Hex("1f2a6a"), accent = Art.Hex("3a4aa8"),
                        glow = Art.Hex("9aa4ff"), orbit = "note", path = Path.Ring,
                        orbitSpeed = 0.8f, headTop = 0.438f };
                case "prism":
                    return new Look { half = 8f, main = Art.Hex("9a5cf2"), accent = Art.Hex("f1e6ff"),
                        glow = Art.Hex("c890ff"), orbit = "shard", path = Path.Ring,
                        orbitSpeed = 0.6f, headTop = 0.331f };
                case "storm":
                    return new Look { half = 10.4f, main = Art.Hex("7a849e"), accent = Art.Hex("eef2fb"),
                        glow = Art.Hex("ffe14a"), orbit = "zap", path = Path.Flutter,
                        orbitSpeed = 1.3f, breath = Breath.Fall, headTop = 0.319f };
                case "amber":
                    return new Look { half = 8f, main = Art.Hex("4a2a14"), accent = Art.Hex("ffaa2a"),
                        glow = Art.Hex("ffc84a"), orbit = "bee", path = Path.Flutter,
                        orbitSpeed = 0.9f, breath = Breath.Drift, headTop = 0.344f };
                case "hourglass":
                    return new Look { half = 8f, main = Art.Hex("e0b04a"), accent = Art.Hex("6a4228"),
                        glow = Art.Hex("ffd27a"), orbit = "cog", path = Path.Ring,
                        orbitSpeed = 0.5f, breath = Breath.Drift, headTop = 0.231f };
                default:           // unknown species — generic white shard
                    return new Look { main = Color.white, accent = Color.gray,
                        glow = Color.white, orbit = "spark", path = Path.Ring, headTop = 0.187f };
            }
        }

        // ---- factory ------------------------------------------------------------------------

        public static ElementalAspect Attach(CubeeModel model, PetDef def, int stars, bool shiny, Mode mode)
        {
            // Returns null only when the model is missing or there is no definition; a failure
            // inside Build is logged and the partly built component is still returned, so callers
            // get a live aspect with whatever pieces were made before the throw.
            if (!model || def == null) return null;
            ElementalAspect a = model.gameObject.AddComponent<ElementalAspect>();
            a.model = model;
            a.mode = mode;
            a.rarity = def.rarity;
            // The QA override wins whenever it is positive, and either source is clamped to 1..5,
            // so a zero or negative star count still behaves as one star and anything above five
            // as five.
            a.stars = Mathf.Clamp(QaStars > 0 ? QaStars : stars, 1, 5);
            a.shiny = shiny;
            // The species id is taken from the definition's model field; an id not in LookOf
            // yields the generic look, and BuildCrest then adds no parts for it, so unknown
            // species get orbiters but no crest.
            a.look = LookOf(def.model);                    // data-driven: unknown ids take the generic shape
            // Shiny pets move 55% of the way from the species glow toward a pale gold; this
            // blended colour feeds every glow, mote, aura and sigil material, while Tint only
            // shifts the solid colours by 25%.
            a.glowCol = shiny ? Color.Lerp(a.look.glow, Art.Hex("fff0a0"), 0.55f) : a.look.glow;
            // Build runs after every field above is set, since it reads look, rarity, stars, mode
            // and glowCol.
            try { a.Build(def.model); }
            catch (System.Exception e) { Debug.LogWarning("[ElementalAspect] " + def.model + ": " + e.Message); }
            return a;
        }

        // ---- build --------------------------------------------------------------------------

        void Build(string id)
        {
            Transform head = model.Bone("head");
            Transform me = model.transform;
            // The crest base is the point headTop above the head bone, expressed in the model
            // root's space so orbiters, which are parented to the root, can use its height;
            // without a head bone a fixed 0.6 stands in.
            Vector3 baseLocal = head ? me.InverseTransformPoint(head.TransformPoint(0f, look.headTop, 0f))
                                     : new Vector3(0f, 0.6f, 0f);
            // Skull centre in root space; orbits, motes and the aura all sit on this height.
            float headY = head ? me.InverseTransformPoint(head.position).y : 0.42f;      // skull centre
            center = new Vector3(0f, headY, 0f);
            // Wider-crested species get a larger orbit so pieces clear the crest: 0.5 for the
            // widest, 0.48, 0.45, then 0.42 for the rest.
            radius  = (id == "lush" || id == "savanna" || id == "echo") ? 0.5f
                    : (id == "prism" || id == "storm") ? 0.48f
                    : (id == "hourglass") ? 0.45f : 0.42f;                              // orbit radius
            // Halo orbits and the top of the Swirl rise sit 0.14 above the crest base, not above
            // the skull centre.
            haloAt  = new Vector3(0f, baseLocal.y + 0.14f, 0f);                          // paths ride above the base

            // 1) crest: solid parts + dark outline + glowing parts
            if (head)
            {
                // Crest meshes are cached per id, so every pet of a species shares one set of
                // meshes.
                CrestMeshes cm = BuildCrest(id);
                // Any of the three crest meshes can be null: a crest made only of glow boxes has
                // no solid or outline, and an unknown id has none at all.
                if (cm.solid != null)
                    Art.MeshObject("aspectCrest", cm.solid, new[]
                    {
                        Art.Mat("white", Tint(look.main), smooth: 0.95f),
                        Art.Mat("white", Tint(look.accent), smooth: 0.95f),
                    }, head, Vector3.zero);
                // The outline object is named "outline", the same name the pupil pass below skips.
                if (cm.outline != null) Art.MeshObject("outline", cm.outline, Art.Outline, head, Vector3.zero);
                if (cm.glow != null)
                    Art.MeshObject("aspectGlow", cm.glow, GlowMat(glowCol, 1.1f), head, Vector3.zero);
            }

            // 2) orbiters: rarity and stars add extra pieces
            int n = 2 + rarity + (stars >= 3 ? 1 : 0) + (stars >= 5 ? 1 : 0);            // 3/4/5 at rarity 1/2/3
            // Swirl pieces fade in and out over their life, so three more are added to keep the
            // spiral looking full.
            if (look.path == Path.Swirl) n += 3;                                         // embers spark
            Mesh orb = OrbitMesh(look.orbit);
            bool orbGlow = IsGlowOrbit(look.orbit);
            // Glow kinds use a single FX material; the others use two sub-mesh materials, matching
            // the two sub-meshes OrbitMesh always closes with.
            var orbMats = orbGlow
                ? new[] { LightMat(glowCol, 1.3f) }
                : new[] { Art.Mat("white", Tint(look.main), smooth: 0.95f),
                          Art.Mat("white", Tint(look.accent), smooth: 0.95f) };
            orbiters = new Transform[n];
            seeds = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Orbiters are parented to the model root, not the head bone, so their paths are
                // in root space and do not follow head animation.
                GameObject o = Art.MeshObject("aspectOrbit", orb, orbMats, me, center);
                o.transform.localScale = Vector3.one * kOrbit;
                orbiters[i] = o.transform;
                // Seeds are spread evenly over 0..1 by index, with a small per-species jitter of
                // at most 0.13 so species do not share identical phases; for n = 4 the bases are
                // 0, 0.25, 0.5 and 0.75.
                seeds[i] = (float)i / n + Hash(id, i) * 0.13f;
            }

            // 3) sparkle motes around the head for rarity 2+ or 5-star
            if (rarity >= 2 || stars >= 5)
            {
                // Six to eight motes for rarity 1..3; a five-star pet below rarity 2 gets 5 +
                // rarity.
                int count = 5 + rarity;
                motes = new Transform[count];
                // The mote cube is cached under its key, so the size given here only takes effect
                // the first time it is built.
                Mesh moteMesh = Cube("mote", 2.2f);
                for (int i = 0; i < count; i++)
                {
                    GameObject mObj = Art.MeshObject("aspectMote", moteMesh, LightMat(glowCol, 1.1f), me, center);
                    motes[i] = mObj.transform;
                }
            }

            // 4) colour aura — three crossed vertical quads around the head
            if (rarity >= 2 || stars >= 5)
            {
                // Rarity 3 gets a stronger aura than rarity 2 or a five-star lower rarity.
                Material aura = AuraMat(glowCol, rarity >= 3 ? 0.55f : 0.38f);
                for (int i = 0; i < 3; i++)
                {
                    GameObject ao = Art.MeshObject("aspectAura", VerticalQuad(), aura, me, center);
                    // Three quads at 0, 60 and 120 degrees give six evenly spaced faces, so the
                    // aura reads from any viewing angle.
                    ao.transform.localRotation = Quaternion.Euler(0f, i * 60f, 0f);
                    // Scaled to 2.6 times the orbit radius, so the aura quad is wider than the
                    // orbit diameter.
                    ao.transform.localScale = Vector3.one * (radius * 2.6f);
                }
            }

            // 5) ground sigil ring for rarity 1+ or 3-star
            if (rarity >= 1 || stars >= 3)
            {
                Mesh sq = Quad();
                GameObject s = Art.MeshObject("aspectSigil", sq, SigilMat(glowCol),
                    me, new Vector3(0f, mode == Mode.Follower ? 0.06f : 0.015f, 0f));   // just above the ground
                s.transform.localScale = Vector3.one * (mode == Mode.Follower ? 0.9f : 1.15f);
                sigil = s.transform;
            }

            // 6) rarity 3 / 5-star: glint the eyes
            if (rarity >= 3 || stars >= 5)
            {
                // Pupil renderers get a brighter glow than the crest; bones that are absent are
                // skipped.
                foreach (string e in new[] { "left_pupil", "right_pupil" })
                {
                    Transform t = model.Bone(e);
                    if (!t) continue;
                    foreach (MeshRenderer r in t.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        // Outline children are left with their own material so the pupil keeps its
                        // dark edge.
                        if (r.gameObject.name == "outline") continue;          // keep the dark edge intact
                        r.sharedMaterial = GlowMat(glowCol, 2.2f);
                    }
                }
            }
            // Seeds the trail distance in Breathe so the first frame does not count a jump from
            // the origin.
            lastPos = transform.position;
        }

        /// <summary>Shiny toggle: aspect pushed toward warm gold.</summary>
        Color Tint(Color c)
        {
            if (!shiny) return c;
            return Color.Lerp(c, Art.Hex("ffe9a0"), 0.25f);
        }

        /// <summary>
        /// Deterministic string hash mapped into 0..1 in steps of 1/1023; unchecked lets the
        /// multiply wrap. The same id and index always give the same value, so orbit phases are
        /// stable across runs.
        /// </summary>
        static float Hash(string s, int i)
        {
            unchecked
            {
                int h = 17;
                foreach (char ch in s) h = h * 31 + ch;
                h = h * 31 + i * 7919;
                // Masking to the low ten bits after the xor keeps the value in 0..1023 even when h
                // is negative, so the result never goes below 0 or above 1.
                return ((h ^ (h >> 13)) & 1023) / 1023f;
            }
        }

        // ---- materials + shared meshes (cached by colour / key) ------------------------------

        static Material LightMat(Color c, float k)
        {
            // Falls back to the plain glow material when the FX shell is not available.
            if (!FxArt.Ready) return GlowMat(c, k);
            // The cache key holds only the colour, so the strength k does not change which FX
            // material is returned; the `!l` check rebuilds an entry whose material has been
            // destroyed.
            string key = "L|" + c;      // FX shell material, slightly whitened, cached per colour
            if (!glowMats.TryGetValue(key, out Material l) || !l)
            {
                l = FxArt.Shell(Color.Lerp(c, Color.white, 0.12f), 0.70f, 1.2f, 1.9f, 0.85f);
                glowMats[key] = l;
            }
            return l;
        }

        static Material GlowMat(Color c, float k)
        {
            // Keyed by colour and strength, so a crest glow at 1.1 and a pupil glow at 2.2 of the
            // same colour are separate materials sharing one dictionary with LightMat under a
            // distinct prefix.
            string key = c + "|" + k;
            if (!glowMats.TryGetValue(key, out Material m))
            {
                // Albedo is whitened by 12%, and emission is the colour scaled by 0.75 times k; at
                // k = 2.2 the emission is 1.65 times the colour.
                m = new Material(Art.Mat("white", Color.Lerp(c, Color.white, 0.12f), c * k * 0.75f, 0.05f));
                m.name = "AspectGlow|" + key;
                glowMats[key] = m;
            }
            return m;
        }

        /// <summary>Ground ring: a generated ring texture on an unlit transparent material
        /// lying just above the ground, tinted by the glow colour. Spun in LateUpdate.
        /// Shared per glow colour.</summary>
        static Material SigilMat(Color c)
        {
            if (sigilMats.TryGetValue(c, out Material m)) return m;
            const int res = 64;
            Texture2D tex = Art.MakeTex("aspectSigil", res, res, (x, y) =>
            {
                // Measured from the pixel-grid centre 31.5, so the 64-pixel ring is symmetric.
                float dx = x - (res - 1) / 2f, dy = y - (res - 1) / 2f;     // offset from the texture centre
                float dist = Mathf.Sqrt(dx * dx + dy * dy), ang = Mathf.Atan2(dy, dx);
                float w = 0f;
                // Bands are in pixels from the centre; the outer band ends at 30.5, just inside
                // the 31.5 edge, so the ring never touches the texture border.
                if (dist > 28.5f && dist < 30.5f) w = 1f;                    // outer band
                else if (dist > 24.5f && dist < 25.6f) w = 0.7f;             // inner ring
                else if (dist > 25.6f && dist < 28.5f)                       // 12 graduation ticks between
                {
                    // Angle is mapped from -pi..pi onto 0..12 sectors; only the middle 30% of each
                    // sector is lit, which leaves twelve short ticks with gaps between them.
                    int tick = Mathf.FloorToInt((ang + Mathf.PI) / (Mathf.PI * 2f) * 12f);
                    float local = (ang + Mathf.PI) / (Mathf.PI * 2f) * 12f - tick;
                    if (local > 0.35f && local < 0.65f) w = 0.85f;
                }
                else if (dist < 24.5f)                                       // three crossing spokes
                {
                    for (int k = 0; k < 3; k++)
                    {
                        float a = k * Mathf.PI / 3f;
                        // Distance of the pixel from a line through the centre at angle a; under
                        // 0.9 pixels marks a spoke. Three lines 60 degrees apart give six arms,
                        // cut off at radius 22.
                        if (Mathf.Abs(dx * Mathf.Sin(a) - dy * Mathf.Cos(a)) < 0.9f && dist < 22f)
                            w = Mathf.Max(w, 0.45f);
                    }
                    if (dist > 9f && dist < 10.2f) w = Mathf.Max(w, 0.6f);   // inner hub ring
                }
                // Brightness is carried in alpha as well as colour, so unlit pixels are fully
                // transparent.
                return new Color(w, w, w, w);
            });
            m = new Material(Art.Unlit);
            m.name = "AspectSigil|" + c;
            m.SetTexture("_BaseMap", tex);
            // Both the URP and built-in property names are set, so the material works whichever
            // name the unlit shader reads.
            m.SetTexture("_MainTex", tex);
            // The tint is dimmed to 85%, with alpha forced to 1 so transparency comes only from
            // the texture.
            Color bc = c * 0.85f; bc.a = 1f;
            m.SetColor("_BaseColor", bc);
            m.SetColor("_Color", bc);
            Art.MakeTransparent(m, true);
            sigilMats[c] = m;
            return m;
        }

        /// <summary>Colour aura: a radial gradient texture, bright at the centre and falling
        /// quadratically to zero, quantized to five steps, on an unlit transparent material
        /// tinted by the glow colour times strength. Cached per colour and strength.</summary>
        static Material AuraMat(Color c, float strength)
        {
            // The strength is packed into the alpha of the key, so the same colour at two
            // strengths caches two materials.
            Color key = new Color(c.r, c.g, c.b, strength);
            if (auraMats.TryGetValue(key, out Material m)) return m;
            Texture2D tex = Art.MakeTex("aspectAura", 32, 32, (x, y) =>
            {
                // Coordinates are normalized so the edge midpoints are at distance 1 and corners
                // beyond it clamp to zero, giving a round gradient inside the square.
                float fx = (x - 15.5f) / 15.5f, fy = (y - 15.5f) / 15.5f;
                float d = Mathf.Sqrt(fx * fx + fy * fy);
                float f = Mathf.Clamp01(1f - d);                 // linear falloff, squared below
                // The squared falloff is snapped to fifths: at d = 0.5, f = 0.5, f² = 0.25, 1.25
                // rounds to 1, giving 0.2.
                float v = Mathf.Round(f * f * 5f) / 5f;         // five-step quantization
                return new Color(v, v, v, v);
            });
            m = new Material(Art.Unlit);
            m.name = "AspectAura|" + key;
            m.SetTexture("_BaseMap", tex);
            m.SetTexture("_MainTex", tex);
            Color bc = c * strength; bc.a = 1f;                 // dimmed by strength
            m.SetColor("_BaseColor", bc);
            m.SetColor("_Color", bc);
            Art.MakeTransparent(m, true);
            auraMats[key] = m;
            return m;
        }

        /// <summary>Unit vertical quad, double-sided (four tris), in the XY plane.</summary>
        static Mesh VerticalQuad()
        {
            if (meshCache.TryGetValue("vquad", out Mesh m)) return m;
            m = new Mesh { name = "aspectVQuad" };
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0)
            };
            m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            // The second pair of triangles repeats the first with reversed winding so the quad
            // shows from both sides.
            m.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals(); m.RecalculateBounds();
            meshCache["vquad"] = m;
            return m;
        }

        /// <summary>Unit quad in the XZ plane (4 verts), single-sided, at y=0.</summary>
        static Mesh Quad()
        {
            if (meshCache.TryGetValue("quad", out Mesh m)) return m;
            m = new Mesh { name = "aspectQuad" };
            m.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f),
                new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f)
            };
            m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            // Winding 0,1,2 over these XZ points faces up, so the ring is visible from above and
            // hidden from below.
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };      // recalc normals gives the +Y up-face
            m.RecalculateNormals(); m.RecalculateBounds();
            meshCache["quad"] = m;
            return m;
        }

        /// <summary>Cube of edge size * U at the origin. One mesh per distinct key (cached).</summary>
        static Mesh Cube(string key, float size)
        {
            if (meshCache.TryGetValue("cube|" + key, out Mesh m)) return m;
            MeshBuilder b = new MeshBuilder();
            b.Box(Vector3.zero, Vector3.one * size * U);
            m = b.Build("aspect_" + key);
            meshCache["cube|" + key] = m;
            return m;
        }

        // ---- meshes -------------------------------------------------------------------------

        static readonly Dictionary<string, Mesh> meshCache = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Material> glowMats = new Dictionary<string, Material>();
        static readonly Dictionary<Color, Material> sigilMats = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> auraMats = new Dictionary<Color, Material>();
        static readonly Dictionary<string, CrestMeshes> crestCache = new Dictionary<string, CrestMeshes>();

        /// <summary>
        /// Any field may be null when the species has no parts of that kind.
        /// </summary>
        struct CrestMeshes { public Mesh solid, glow, outline; }

        /// <summary>Crest mesh builder. Part positions are clamped into the head box (half-extent
        /// sideways, up to the head top) and whatever lies beyond is pushed out by K. Solid parts
        /// also get a slightly larger outline box.</summary>
        sealed class Vox
        {
            /// <summary>
            /// Offsets beyond the clamp box and default part sizes are both scaled by K; a crest
            /// part can pass its own k instead to keep its size unstretched, such as 1 for the
            /// skeleton frame.
            /// </summary>
            const float K = 1.7f;                      // scale for offsets beyond the clamp box and part sizes
            readonly float topU, half;                 // topU = unit-space height of the head top
            readonly MeshBuilder solid = new MeshBuilder(), glow = new MeshBuilder(), outline = new MeshBuilder();
            bool any, anyGlow;
            public Vox(float topU, float half) { this.topU = topU; this.half = half; }

            Vector3 Out(Vector3 p)                     // anchor-to-box: clamp into the head plane
            {
                // The vertical clamp runs from -8 units up to the head top, while sideways it uses
                // the species' half-extent.
                Vector3 a = new Vector3(Mathf.Clamp(p.x, -half, half), Mathf.Clamp(p.y, -8f, topU), Mathf.Clamp(p.z, -half, half));
                // A point inside the box is unchanged; the part beyond is pushed 1.7 times as far.
                // With half = 8, x = 10 becomes 8 + 2 × 1.7 = 11.4.
                return a + (p - a) * K;
            }
            public void S(int sub, float x, float y, float z, float w, float h, float d,
                float rz = 0f, float rx = 0f, float ry = 0f, float k = K)
            {
                Quaternion q = Quaternion.Euler(rx, ry, rz);
                Vector3 at = Out(new Vector3(x, y, z)) * U, sz = new Vector3(w, h, d) * k * U;
                solid.Sub(sub).Box(at, sz, q); any = true;
                // The outline box is 0.9 units larger on every axis, which adds 0.45 per side, and
                // it ignores the sub-mesh index so one dark material covers all solid parts.
                outline.Box(at, sz + Vector3.one * (U * 0.9f), q);         // dark edge shell
            }
            public void G(float x, float y, float z, float w, float h, float d,
                float rz = 0f, float rx = 0f, float ry = 0f)
            {
                glow.Box(Out(new Vector3(x, y, z)) * U, new Vector3(w, h, d) * K * U, Quaternion.Euler(rx, ry, rz));
                anyGlow = true;
            }
            public CrestMeshes Build(string key)
            {
                CrestMeshes c = new CrestMeshes();
                // Calling Sub(1) before Build makes sure the solid mesh has a second sub-mesh even
                // when every part used 0, matching the two materials applied in Build.
                if (any) { solid.Sub(1); c.solid = solid.Build(key + "_solid"); c.outline = outline.Build(key + "_outline"); }
                if (anyGlow) c.glow = glow.Build(key + "_glow");
                return c;
            }
        }

        static CrestMeshes BuildCrest(string id)
        {
            // Looks and shapes are resolved per id, so a crest built once is reused for every
            // later pet of that species.
            if (crestCache.TryGetValue(id, out CrestMeshes cached)) return cached;
            Look d = LookOf(id);
            // headTop is in world-scale units, so dividing by U gives the clamp top in art units;
            // for "grass", 0.477 / 0.0234375 ≈ 20.4.
            Vox v = new Vox(d.headTop / U, d.half);
            switch (id)
            {
                case "grass":
                    // flower: stem, two leaves, petals round a glowing centre
                    v.S(1, 5f, 10.5f, 1f, 1, 5f, 1, 0, 0, 0, 1.7f);             // stem
                    v.S(1, 6.5f, 10f, 1f, 2.5f, 1, 1, 22.5f, 0, 0, 1.7f);       // leaves
                    v.S(1, 3.5f, 11f, 1f, 2.5f, 1, 1, -22.5f, 0, 0, 1.7f);
                    v.S(0, 7f, 14f, 1f, 2, 1.6f, 2, 0, 0, 0, 1.7f);             // petals
                    v.S(0, 3f, 14f, 1f, 2, 1.6f, 2, 0, 0, 0, 1.7f);
                    v.S(0, 5f, 16f, 1f, 2, 1.6f, 2, 0, 0, 0, 1.7f);
                    v.S(0, 5f, 14f, 3f, 2, 1.6f, 2, 0, 0, 0, 1.7f);
                    v.S(0, 5f, 14f, -1f, 2, 1.6f, 2, 0, 0, 0, 1.7f);
                    v.G(5f, 14f, 1f, 2.2f, 2.2f, 2.2f);                         // glowing centre
                    break;
                case "stone":
                    // slab on the head with a glowing crystal spire and side crystals
                    v.S(0, 0,  0f + 16.8f, 0f, 7, 1.6f, 6, 0, 0, 0, 1.7f);      // slab
                    v.G(0f, 21f, 0f, 2.6f, 7f, 2.6f);                           // spire shaft
                    v.G(0f, 25f, 0f, 1.4f, 1.6f, 1.4f);                         // spire tip
                    v.G(3.6f, 19.2f, 0.8f, 2.2f, 4.6f, 2.2f, -22.5f);           // side crystals
                    v.G(-3.6f, 19.2f, 0.8f, 2.2f, 4.6f, 2.2f, 22.5f);
                    v.G(0f, 18.6f, -2.8f, 1.8f, 3.6f, 1.8f, 0, -22.5f);         // back crystal
                    break;
                case "water":
                    // glowing bubble + reflection + droplet
                    v.G(0, 14f, 0, 4.4f, 4.4f, 4.4f);                           // bubble
                    v.S(1, -0.9f, 15.2f, 2.3f, 1.2f, 1.2f, 0.6f, 0, 0, 0, 1.7f); // glossy reflection
                    v.G(0, 10.6f, 0, 1f, 1.2f, 1);                              // droplet upper
                    v.G(0f, 9f, 0, 0.8f, 0.8f, 0.8f);                           // droplet tip
                    break;
                case "fire":
                    // two flame pillars leaning outward with glowing tips
                    for (int g = -1; g <= 1; g += 2)
                    {
                        v.S(0, g * 7.5f,  8.5f, 0, 2.4f, 3f, 2.4f, 0, 0, 0, 1.7f);     // base
                        v.S(1, g * 8.6f, 11.5f, 0, 2, 3f, 2, -g * 22.5f, 0, 0, 1.7f);
                        v.G(g * 9.6f, 14.2f, 0, 1.6f, 2.8f, 1.6f, -g * 22.5f, 0, 0); // glow flicker
                    }
                    break;
                case "skeleton":
                    // square bone frame, four corner posts, glowing core
                    v.S(0, 0, 8.6f, 7.4f, 16, 1.4f, 1.4f, 0, 0, 0, 1f);
                    v.S(0, 0, 8.6f, -7.4f, 16, 1.4f, 1.4f, 0, 0, 0, 1f);
                    v.S(0, 7.4f, 8.6f, 0, 1.4f, 1.4f, 13.4f, 0, 0, 0, 1f);
                    v.S(0, -7.4f, 8.6f, 0, 1.4f, 1.4f, 13.4f, 0, 0, 0, 1f);
                    for (int g = -1; g <= 1; g += 2)          // corner posts
                        for (int i = -1; i <= 1; i += 2)
                            v.S(1, g * 7.2f, 11f, i * 7.2f, 1.4f, 3f, 1.4f, 0, 0, 0, 1.7f);
                    v.G(0, 9.6f, 8.4f, 2.2f, 2.2f, 1f, 45f);                    // front gem
                    v.G(0, 11f, 0, 2, 2.4f, 2);                                 // core column
                    v.G(0, 13.4f, 0, 1.2f, 1.6f, 1.2f);
                    break;
                case "tnt":
                    // bent fuse on a cap with a glowing spark
                    v.S(0, 0, 9.2f, 0, 1.2f, 2.4f, 1.2f, 0, 0, 0, 1.7f);        // fuse
                    v.S(0, 0.9f, 11.3f, 0, 1.2f, 2f, 1.2f, -22.5f, 0, 0, 1.7f);
                    v.S(0, 2f, 12.8f, 0, 1.1f, 1.4f, 1.1f, -45f, 0, 0, 1.7f);
                    v.S(1, 0, 8.4f, 0, 3, 0.8f, 3, 0, 0, 0, 1.7f);              // cap
                    v.G(2.8f, 14f, 0, 2, 2, 2, 45f);                            // spark
                    v.G(2.8f, 16f, 0, 0.7f, 1.4f, 0.7f);
                    v.G(4.6f, 14f, 0, 1.4f, 0.7f, 0.7f);
                    v.G(1f, 14f, 0, 1.4f, 0.7f, 0.7f);
                    break;
                case "evil":
                    // twin horns with glowing runes and a violet gem
                    for (int g = -1; g <= 1; g += 2)
                    {
                        v.S(0, g * 6.4f, 13f, 0, 2.4f, 3f, 2.4f, 0, 0, 0, 1.7f);          // horn base
                        v.S(1, g * 8.2f, 15.4f, 0, 2, 2.6f, 2, -g * 22.5f, 0, 0, 1.7f);   // tilted prong
                        v.G(g * 9.4f, 17.4f, 0, 1.4f, 2, 1.4f, -g * 45f, 0, 0);           // glowing rune mote
                    }
                    v.G(0f, 17f, 2f, 2.6f, 2.6f, 2.6f, 45f, 0, 45f);            // violet crest gem
                    break;
                case "good":
                    // mirrored feather wings behind the head
                    v.S(0, -6f, 3f, -9, 6, 2f, 1.2f, -22.5f, 0, 0, 1.7f);   // left wing (tilted, clamps)
                    v.S(0, -8.4f, 6.4f, -9.2f, 6f, 2f, 1.2f, -45f, 0, 0, 1.7f);
                    v.S(1, -9.4f, 10f, -9.4f, 4.4f, 1.8f, 1.2f, -67.5f, 0, 0, 1.7f); // bright feather tip
                    v.G(-9.8f, 12.4f, -9.4f, 1.2f, 1.2f, 1f, 0, 0, 0);        // gold tip glint
                    v.S(0, 6f, 3f, -9, 6, 2f, 1.2f, 22.5f, 0, 0, 1.7f);
                    v.S(0, 8.4f, 6.4f, -9.2f, 6f, 2f, 1.2f, 45f, 0, 0, 1.7f);
                    v.S(1, 9.4f, 10f, -9.4f, 4.4f, 1.8f, 1.2f, 67.5f, 0, 0, 1.7f);
                    v.G(9.8f, 12.4f, -9.4f, 1.2f, 1.2f, 1f, 0, 0, 0);
                    break;
                case "plains":
                    // four-flower bloom wreath at the corners of the head
                    for (int g = -1; g <= 1; g += 2)
                        for (int i = -1; i <= 1; i += 2)
                        {
                            float bx = g * 6.5f, zl = i * 6.5f;
                            v.S(0, bx, 9.2f, zl, 3.4f, 0.9f, 1.1f);              // petal bar along x
                            v.S(0, bx, 9.2f, zl, 1.1f, 0.9f, 3.4f);              // petal bar along z
                            v.G(bx, 9.8f, zl, 1.2f, 1.2f, 1.2f, 0, 0, 0);        // glowing centre
                        }
                    break;
                case "swamp":
                    // thin frond mat, moss crown, wisp
                    v.S(0, 0,  9.4f, 0, 15f, 0.9f, 15f, 0, 0, 0, 1.08f);    // frond mat
                    v.S(0, -5.6f, 9.4f, 6.6f, 3f, 0.9f, 2f, 0, 0, 0, 1.08f); // side frond
                    v.S(1, 3f, 11.2f, 2f, 2.6f, 2.4f, 2.6f, 0, 0, 0, 1.7f);   // moss crown mass
                    v.S(1, 4.6f, 11f, 2f, 1.2f, 2f, 1.6f, -22.5f, 0, 0, 1.7f);
                    v.S(1, 1.4f, 11f, 2f, 1.2f, 2f, 1.6f, 22.5f, 0, 0, 1.7f);
                    v.G(3f, 12.9f, 2f, 1.2f, 1.2f, 1.2f, 0, 0, 0);            // wisp above the crown
                    break;
                case "desert":
                    // ring of twelve sun rays behind the head, alternating colours, glowing tips on every other ray
                    for (int i = 0; i < 12; i++)
                    {
                        float a = i * 30f, r = a * Mathf.Deg2Rad;
                        // Rays sit on a circle of radius 9.5 around a point 4 units up and 9.6
                        // units back, so the ring stands behind the head; i = 3 (90°) lands at x =
                        // 9.5, y = 4.
                        Vector3 o = new Vector3(Mathf.Sin(r), Mathf.Cos(r), 0) * 9.5f + new Vector3(0, 4f, -9.6f);
                        // Each ray is rolled by its own angle so it points outward from the
                        // circle; odd rays use the accent sub-mesh.
                        v.S(i % 2 != 0 ? 1 : 0, o.x, o.y, o.z, 1.6f, 4f, 1, -a, 0, 0, 1.7f);   // ray
                        if (i % 2 == 0)
                        {
                            Vector3 t = new Vector3(Mathf.Sin(r), Mathf.Cos(r), 0) * 12.4f + new Vector3(0, 4f, -9.6f);
                            v.G(t.x, t.y, t.z, 1.2f, 1.2f, 1, -a, 0, 0); // glowing ray tip
                        }
                    }
                    break;
                case "mushroom":
                    // three small mushrooms with glowing caps
                    Vector3[] spots = { new Vector3(5f, 17.4f, 2f), new Vector3(-4f, 17.4f, -3f), new Vector3(1f, 17.4f, 5f) };
                    for (int i = 0; i < spots.Length; i++)
                    {
                        Vector3 s = spots[i];
                        v.S(0, s.x, s.y + 1f, s.z, 1f, 2f, 1f);
                        v.G(s.x, s.y + 2.6f, s.z, 3, 1.4f, 3, 0, 0, 0);
                    }
                    break;
                case "savanna":
                    // ring of fourteen spikes behind the head, alternating colours, glowing tips on every other spike
                    for (int i = 0; i < 14; i++)
                    {
                        float ang = i * 360f / 14f, r = ang * Mathf.Deg2Rad;
                        // 360/14 gives about 25.7 degrees between spikes; tips on even spikes sit
                        // 3.2 units further out than the spike centres.
                        Vector3 p = new Vector3(Mathf.Sin(r), Mathf.Cos(r), 0) * 11f + new Vector3(0, 1f, -9.6f);
                        v.S(i % 2 == 0 ? 0 : 1, p.x, p.y, p.z, 2.2f, 5f, 1.2f, -ang, 0, 0, 1.7f);
                        if (i % 2 == 0)
                        {
                            Vector3 q = new Vector3(Mathf.Sin(r), Mathf.Cos(r), 0) * 14.2f + new Vector3(0, 1f, -9.6f);
                            v.G(q.x, q.y, q.z, 1.4f, 1.4f, 1, -ang, 0, 0);  // glowing spike tip
                        }
                    }
                    break;
                case "snow":
                    // thin ice band, glowing icicle peaks, tilted highlight
                    v.S(0, 0, 14.9f, 0, 14f, 1.2f, 2.0f, 0, 0, 0, 1.1f);   // ice band (thin)
                    float[] peak = { 3f, 5f, 7.5f, 5f, 3f };
                    for (int i = 0; i < 5; i++)               // icicle peaks
                        v.G(-6f + i * 3f, 15.5f + peak[i] * 0.5f, 0, 1.8f, peak[i], 1.8f, 0, 0, 0);
                    v.S(1, 0f,  15.6f, 1.2f, 2.2f, 2.2f, 0.6f, 45f, 0, 0, 1.7f); // highlight
                    break;
                case "jungle":
                    // small shield with a gem on one side, hanging vine with leaves on the other
                    v.S(0, -5f, 14.6f, 2f, 3f, 1.2f, 1.6f, 22.5f, 0, 0, 1.7f);  // shield top
                    v.S(0, -6.6f, 13.6f, 2f, 1.6f, 2.6f, 1.6f, 0, 0, 0, 1.7f);  // shield sides
                    v.S(0, -3.4f, 13.6f, 2f, 1.6f, 2.6f, 1.6f, 0, 0, 0, 1.7f);
                    v.S(0, -5f, 12.4f, 3.4f, 1.6f, 1.6f, 1.6f, 0, 0, 0, 1.7f);  // shield boss
                    v.G(-5f, 13.8f, 2.6f, 1.2f, 1.2f, 1.2f, 0, 0, 0);         // gem
                    for (int i = 0; i < 6; i++)               // hanging vine
                        v.S(1, 8.6f, 6f - i * 2.2f, 3f - i % 2 * 0.6f, 1, 2.4f, 1, 0, 0, 0, 1.7f);
                    v.S(1, 9.8f, 2.4f, 3f, 2, 1, 1.4f, -22.5f, 0, 0, 1.7f);      // vine leaves
                    v.S(1, 9.8f, -3f, 2.4f, 2, 1, 1.4f, -22.5f, 0, 0, 1.7f);
                    break;
                case "lush":
                    // two leaves leaning inward, glowing blossoms, small top brace
                    v.S(1, -4.5f, 14f, 0, 5f, 1, 2.4f, 22.5f, 0, 0, 1.7f);
                    v.S(1, 4.5f, 14f, 0, 5f, 1, 2.4f, -22.5f, 0, 0, 1.7f);
                    v.G(-2.6f, 15f, 1, 2.6f, 2.6f, 2.6f, 0, 0, 0);            // blossom glow
                    v.G(0.2f, 16.4f, -1, 2.8f, 2.8f, 2.8f, 0, 0, 0);          // centre high glow
                    v.G(2.8f, 15f, 1.4f, 2.4f, 2.4f, 2.4f, 0, 0, 0);
                    v.S(0, 0.2f, 18.4f, -1f, 0.8f, 1.6f, 0.8f, 0, 0, 0, 1.7f);   // top brace
                    break;
                case "echo":
                    // side panels with thin glowing strips
                    for (int g = -1; g <= 1; g += 2)
                    {
                        v.S(0, g * 12.9f, 9.4f, 0, 1.6f, 4.4f, 4.4f, 0, 0, 0, 1.2f);
                        v.G(g * 13.9f, 9.4f, 0, 0.6f, 2.6f, 2.6f, 0, 0, 0);
                    }
                    break;
                case "prism":
                    // glowing star tip + two side glints
                    v.G(0, 19.9f, 0, 1.2f, 1.2f, 1.2f, 45f, 0, 0);            // crest star tip
                    for (int i = -1; i <= 1; i += 2)
                        v.G(i * 8.4f, -1, 0, 0.5f, 1.4f, 1.4f, 45f, 0, 0);
                    break;
                case "storm":
                    // zig-zag lightning bolt (glow only)
                    v.G(3.4f, 14.2f, 0, 0.9f, 2.2f, 0.9f, -30f, 0, 0);
                    v.G(2.4f, 15.8f, 0, 0.9f, 1.8f, 0.9f, 30f, 0, 0);
                    break;
                case "hourglass":
                    // glowing top gem + twin side dials
                    v.G(0, 11.5f, 0, 1.2f, 1.2f, 1.2f, 45f, 0, 0);
                    for (int g = -1; g <= 1; g += 2)
                        v.G(g * 8f, 4.3f, 0, 0.5f, 1.2f, 1.2f, 0, 0, 0);
                    break;
            }
            // Cached even when empty, so unknown ids are not rebuilt on every attach.
            cached = v.Build("aspect_" + id);
            crestCache[id] = cached;
            return cached;
        }

        // ---- orbit meshes (hand-shaped per kind) ---------------------------------------------

        /// <summary>Orbiter kinds that render with the glow/FX material; the others use the
        /// species' main and accent colours.</summary>
        static bool IsGlowOrbit(string kind)
        {
            switch (kind)
            {
                case "ember": case "spark": case "spore": case "flake": case "shard":
                case "rune": case "note": case "firefly": case "droplet": case "sun": case "zap":
                    return true;
                default: return false;
            }
        }

        static Mesh OrbitMesh(string kind)
        {
            if (meshCache.TryGetValue("orbit|" + kind, out Mesh m)) return m;
            MeshBuilder b = new MeshBuilder();
            switch (kind)
            {
                case "leaf":            // leaf: a blade with a smaller lobe
                    Add(1, 0, 0, 0, 3.0f, 0.6f, 1.6f, 0);
                    Add(1, 1.6f, 0, 0, 1.0f, 0.6f, 0.8f, 0);
                    break;
                case "pebble":          // a rounded stone with a lit facet
                    Add(0, 0, 0, 0, 2.2f, 1.8f, 2.0f, 0);
                    Add(1, 0.4f, 0.6f, 0.3f, 1.2f, 0.8f, 1.0f, 0);
                    break;
                case "droplet":         // bubble + tapered droplet
                    Add(0, 0, 0, 0, 1.6f, 1.6f, 1.6f, 0);
                    Add(0, 0, 1.3f, 0, 0.8f, 1.2f, 0.8f, 0);
                    break;
                case "ember":           // small cube
                    Add(0, 0, 0, 0, 1.4f, 1.4f, 1.4f, 0);
                    break;
                case "bone":            // bone: shaft with two cross bars
                    Add(0, 0, 0, 0, 0.8f, 3.6f, 0.8f, 0);
                    Add(0, 0, 1.9f, 0, 1.6f, 0.8f, 0.8f, 0);
                    Add(0, 0, -1.9f, 0, 1.6f, 0.8f, 0.8f, 0);
                    break;
                case "spark":           // tumbling ignition nub
                    Add(0, 0, 0, 0, 1.0f, 1.0f, 1.0f, 45f);
                    break;
                case "rune":            // tilted tile + a glyph bar
                    Add(0, 0, 0, 0, 2.2f, 2.2f, 0.5f, 45f);
                    Add(0, 0, 0, 0, 0.8f, 3.4f, 0.6f, 0);
                    break;
                case "feather":         // single slim plume vane
                    Add(0, 0, 0, 0, 1.2f, 4.0f, 0.5f, 0);
                    Add(1, 0, -1.6f, 0, 0.5f, 1.4f, 0.6f, 0);   // slim calamus nub
                    break;
                case "seed":            // a drifting puff-seed: plumed top, stalk below
                    Add(0, 0, 0.8f, 0, 2.0f, 0.5f, 2.0f, 0);
                    Add(1, 0, -0.4f, 0, 0.4f, 2.0f, 0.4f, 0);
                    break;
                case "firefly":         // glow nub
                    Add(0, 0, 0, 0, 1.1f, 1.1f, 1.1f, 0);
                    break;
                case "sand":            // single sand grain
                    Add(0, 0, 0, 0, 0.8f, 0.8f, 0.8f, 0);
                    break;
                case "spore":           // tilted spore
                    Add(0, 0, 0, 0, 1.2f, 1.2f, 1.2f, 45f);
                    break;
                case "sun":             // tilted sun nub
                    Add(0, 0, 0, 0, 1.6f, 1.6f, 1.6f, 45f);
                    break;
                case "flake":           // snowflake: four crossing bars
                    Add(0, 0, 0, 0, 3.2f, 0.6f, 0.6f, 0);
                    Add(0, 0, 0, 0, 0.6f, 3.2f, 0.6f, 0);
                    Add(0, 0, 0, 0, 2.4f, 0.6f, 0.6f, 45);
                    Add(0, 0, 0, 0, 2.4f, 0.6f, 0.6f, -45);
                    break;
                case "butterfly":       // butterfly: two flat angled wings + body (flutter flaps it)
                    Add(0, -1.3f, 0, 0, 2.2f, 0.4f, 2.6f, 22.5f);
                    Add(0, 1.3f, 0, 0, 2.2f, 0.4f, 2.6f, -22.5f);
                    Add(1, 0, 0, 0, 0.5f, 0.5f, 2.4f, 0);
                    break;
                case "petal":           // small petal
                    Add(0, 0, 0, 0, 2.0f, 0.5f, 1.2f, 0);
                    Add(0, 0.8f, 0, 0, 0.8f, 0.5f, 0.8f, 0);
                    break;
                case "note":            // musical note
                    Add(0, 0, 0, 0, 1.6f, 1.3f, 0.7f, 0);       // note head
                    Add(0, 0.7f, 1.8f, 0, 0.5f, 3f, 0.5f, 0);   // stem right
                    Add(0, 1.4f, 3.1f, 0, 1.4f, 0.5f, 0.5f, -22.5f); // tilted flag
                    break;
                case "shard":           // diamond shard
                    Add(0, 0, 0, 0, 1.0f, 2.6f, 1, 0);
                    Add(0, 0, 1.8f, 0, 0.5f, 1f, 0.5f, 0);
                    Add(0, 0, -1.8f, 0, 0.5f, 1f, 0.5f, 0);
                    break;
                case "zap":             // zig-zag lightning bolt
                    Add(0, -0.3f, 0.9f, 0, 0.5f, 1.6f, 0.5f, -30f);
                    Add(0, 0.3f, -0.3f, 0, 0.5f, 1.4f, 0.5f, 30f);
                    Add(0, -0.2f, -1.4f, 0, 0.5f, 1.2f, 0.5f, -30f);
                    break;
                case "bee":             // bee: body, dark band, head, leg strip
                    Add(1, 0, 0, 0, 1.8f, 1.2f, 1.2f, 0);       // gold body
                    Add(0, 0.1f, 0, 0, 0.5f, 1.3f, 1.3f, 0);    // dark band
                    Add(0, 1.1f, 0, 0, 0.6f, 0.9f, 0.9f, 0);    // head
                    Add(1, 0, 0.9f, 0, 0.5f, 0.5f, 1.6f, 0);    // leg strip
                    break;
                case "cog":             // cog with four teeth
                    Add(0, 0, 0, 0, 1.4f, 1.4f, 0.6f, 0);       // cog face
                    Add(1, 0, 1.1f, 0, 0.6f, 0.7f, 0.6f, 0);    // teeth
                    Add(1, 0, -1.1f, 0, 0.6f, 0.7f, 0.6f, 0);
                    Add(1, 1.1f, 0, 0, 0.7f, 0.6f, 0.6f, 0);
                    Add(1, -1.1f, 0, 0, 0.7f, 0.6f, 0.6f, 0);
                    break;
                default:                // unknown — small cube
                    Add(0, 0, 0, 0, 1.0f, 1.0f, 1.0f, 0);
                    break;
            }
            // Sub(1) ensures a second sub-mesh exists before Build, so the two-material orbiter
            // setup always matches.
            b.Sub(1);
            m = b.Build("aspectOrbit_" + kind);
            meshCache["orbit|" + kind] = m;
            return m;

            void Add(int sub, float x, float y, float z, float w, float h, float d, float rz)
            {
                // Orbiter parts are sized in U only, without K; the orbiter object is scaled by
                // kOrbit instead.
                b.Sub(sub).Box(new Vector3(x, y, z) * U, new Vector3(w, h, d) * U, Quaternion.Euler(0, 0, rz));
            }
        }

        // ---- animation -----------------------------------------------------------------------

        void LateUpdate()
        {
            // Stage aspects use unscaled time so they keep animating while the game is paused or
            // slowed; orbitSpeed scales every motion below.
            float t = (mode == Mode.Stage ? Time.unscaledTime : Time.time) * look.orbitSpeed;
            if (orbiters != null)
                for (int i = 0; i < orbiters.Length; i++)
                {
                    Transform o = orbiters[i];
                    // Skips orbiters that have been destroyed elsewhere rather than throwing.
                    if (!o) continue;
                    float s = seeds[i];              // base seed offset so orbiters are scattered apart
                    float ang = s * Mathf.PI * 2f;   // phase offset
                    Vector3 pos; Quaternion rot;
                    switch (look.path)
                    {
                        case Path.Swirl:    // ember spirals: rises from the rim, radius grows, scale fades in/out
                        {
                            // Each ember loops its life every 1/0.45 ≈ 2.2 seconds of scaled time,
                            // offset by its seed so they do not rise together.
                            float pr = Mathf.Repeat(t * 0.45f + s, 1f);        // life progress 0..1
                            float a2 = ang + t * 2.6f;
                            float rr = radius * (0.55f + 0.5f * pr);
                            // The rise runs from 0.08 above the root, not from the skull centre,
                            // up to 0.1 above the halo height.
                            pos = new Vector3(Mathf.Cos(a2) * rr, 0.08f + pr * (haloAt.y + 0.1f), Mathf.Sin(a2) * rr);
                            float env = Mathf.Sin(pr * Mathf.PI);              // fade in/out over life
                            // Scale never drops below 15%, so an ember at the start or end of its
                            // life is small but not zero.
                            o.localScale = Vector3.one * kOrbit * Mathf.Max(0.15f, env);
                            rot = Quaternion.Euler(t * 160f + s * 90f, t * 110f, 0f);
                        } break;
                        case Path.Flutter:  // lazy wandering loops around the head
                        {
                            // Frequencies differ per seed, so flutter paths never line up.
                            float fx = 1.1f + s * 0.9f, fy = 1.7f + s * 1.3f, fz = 0.9f + s;
                            pos = center + new Vector3(Mathf.Sin(t * fx + ang) * radius * 1.05f,
                                                       Mathf.Sin(t * fy + ang * 1.7f) * 0.22f + 0.05f,
                                                       Mathf.Cos(t * fz + ang) * radius * 0.9f);
                            // The heading follows the x and z derivative of the position, so
                            // pieces face the way they move; near-zero motion falls back to
                            // identity to avoid a degenerate LookRotation.
                            Vector3 dir = new Vector3(Mathf.Cos(t * fx + ang) * fx, 0f, -Mathf.Sin(t * fz + ang) * fz);
                            rot = dir.sqrMagnitude > 1e-3f ? Quaternion.LookRotation(dir) : Quaternion.identity;
                            if (look.orbit == "butterfly")     // wing wobble via local-x squish
                                o.localScale = new Vector3(0.35f + 0.65f * Mathf.Abs(Mathf.Sin(Time.time * 14f + ang)), 1f, 1f) * kOrbit;
                        } break;
                        case Path.Halo:     // small circle above the head
                        {
                            float a3 = ang + t * 0.9f;
                            pos = haloAt + new Vector3(Mathf.Cos(a3) * 0.25f,
                                                       Mathf.Sin(t * 2f + ang * 2f) * 0.02f,
                                                       Mathf.Sin(a3) * 0.25f);
                            // Each piece turns to face along its circle; feathers are also tipped
                            // 70 degrees so they lie along the halo.
                            rot = Quaternion.Euler(0f, -a3 * Mathf.Rad2Deg, 0f)
                                * Quaternion.Euler(look.orbit == "feather" ? 70f : 0f, 0f, 0f);
                        } break;
                        default:            // Ring: circle around the skull centre
                        {
                            float a4 = ang + t * 1.1f;
                            pos = center + new Vector3(Mathf.Cos(a4) * radius,
                                                       Mathf.Sin(t * 1.6f + ang * 3f) * 0.08f,
                                                       Mathf.Sin(a4) * radius);
                            rot = Quaternion.Euler(t * 90f + s * 180f, t * 140f, s * 60f);
                        } break;
                    }
                    o.localPosition = pos;           // local to the model root
                    o.localRotation = rot;
                }
            // sparkle motes: a close parade around the skull
            if (motes != null)
                for (int i = 0; i < motes.Length; i++)
                {
                    // Motes circle opposite to the orbiters, evenly spaced, 78% of the orbit
                    // radius out and 0.12 below the skull centre.
                    float ang = -t * 1.6f + i * Mathf.PI * 2f / motes.Length;
                    motes[i].localPosition = center + new Vector3(Mathf.Cos(ang) * radius * 0.78f,
                        -0.12f + Mathf.Sin(t * 3f + i) * 0.05f, Mathf.Sin(ang) * radius * 0.78f);
                }
            // sigil ring: slow turn + pulse
            if (sigil)
            {
                sigil.localRotation = Quaternion.Euler(0f, t * 25f, 0f);
                float pulse = 1f + Mathf.Sin(t * 2.2f) * 0.04f;
                // The base scale must match the one set in Build, otherwise the ring jumps on the
                // first frame.
                sigil.localScale = Vector3.one * (mode == Mode.Follower ? 0.9f : 1.15f) * pulse;
            }
            // Particles are skipped on stage, where time may be paused.
            if (mode != Mode.Stage) Breathe();       // stage aspects emit no particles
        }

        /// <summary>Periodically emits a glow particle in the aspect's colour above the head,
        /// more often for higher rarity and shiny pets, and leaves a colour trail while moving
        /// for rarity 2+.</summary>
        void Breathe()
        {
            float dt = Time.deltaTime;
            // No emission while paused or on a zero-length frame, which also leaves lastPos
            // untouched.
            if (dt <= 0f) return;
            Vector3 p = transform.position;
            Vector3 diff = p - lastPos;
            lastPos = p;
            // The x scale of the model stands in for its size, so particle offsets grow with
            // larger pets.
            float liftScale = transform.lossyScale.x;

            // The accumulator rises by 1.2 + 0.8 per rarity point, plus 1 when shiny, each second;
            // it fills at 1, so rarity 2 shiny emits about every 1 / 3.8 ≈ 0.26 s.
            breathAcc += dt * (1.2f + rarity * 0.8f + (shiny ? 1f : 0f));
            // With Breath.None the accumulator keeps growing but never emits.
            if (breathAcc >= 1f && look.breath != Breath.None)
            {
                breathAcc = 0f;
                Vector3 at = p + Vector3.up * center.y * liftScale + Random.insideUnitSphere * 0.35f * liftScale;
                // Rise, Fall and Drift map to upward, downward and slow upward velocities.
                float vy = look.breath == Breath.Rise ? 1.1f : look.breath == Breath.Fall ? -0.7f : 0.25f;
                Fx.Glow(at, shiny ? Art.Hex("fff0a0") : glowCol, 1, 0.10f, vy, 0.06f, 0.9f);
            }
            // Movement under 0.04 units in a frame does not count toward the trail, so jitter in
            // place leaves no smear.
            if (rarity >= 2 && diff.sqrMagnitude > 0.0016f)      // smear of the aspect colour
            {
                trailAcc += diff.magnitude;
                // One trail particle is left for about every 0.35 units travelled; the remainder
                // is dropped on reset.
                if (trailAcc > 0.35f)
                {
                    trailAcc = 0f;
                    Fx.Glow(p + Vector3.up * center.y * liftScale, glowCol, 1, 0.05f, 0.1f, 0.07f, 0.5f);
                }
            }
        }
    }
}
