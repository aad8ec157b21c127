using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Procedural texture library for effects. Every gradient is computed
    /// pixel by pixel in analytic space - radius, height, angle - and shaped by
    /// a smooth value noise sampled on a coarse lattice.
    /// R = the shape gradient, G = the erode channel (the noise by default),
    /// B unused, A opaque. Every channel is read by the one FxPremul shader.
    /// </summary>
    public static class FxArt
    {
        static Shader shader; static bool looked;
        public static Shader Shader
        {
            // The lookup runs once. If the shader is missing, null is cached and Find is never
            // retried, so Ready stays false for the rest of the session.
            get { if (!looked) { looked = true; shader = Shader.Find("Jalsafen/FxPremul"); } return shader; }
        }
        public static bool Ready { get { return Shader != null; } }

        // RNG has a fixed seed so the noise is the same between runs.
        static readonly System.Random rng = new System.Random(4242);

        /// Per-tint orb shell materials, cached so that asking for the same
        /// tint again returns the same material instead of allocating a new one.
        static readonly Dictionary<Color, Material> orbShells = new Dictionary<Color, Material>();

        static Texture2D orb, puff, flame, arc, ring, trail, line, field, star, feather, shaft, wind, scorch, beam, sunBeam, sunRays, wave;

        public static Texture2D Orb
        {
            // analytic R + noise G: soft radial core
            get { if (!orb) return orb = Make("fx_orb", 16, 16, 3, true,
                (u, v, n) => { float r = Rad(u, v); return Mathf.Pow(Mathf.Clamp01(1f - r), 1.25f); },
                (u, v, n) => n); return orb; }
        }
        public static Texture2D Puff
        {
            // analytic R;  noise in G, and the noise RIDES the edge (a softer
            // per-pixel radius) instead of dimming the interior
            get { if (!puff) return puff = Make("fx_puff", 16, 16, 4, true,
                (u, v, n) => {
                    // The noise shifts the radius by up to ±22.5%, so the edge wobbles while the
                    // centre, where r is near 0, stays full.
                    float r = Rad(u, v) * (1f + (n - 0.5f) * 0.45f);
                    return Mathf.Pow(Mathf.Clamp01(1f - r), 0.8f);
                },
                (u, v, n) => n); return puff; }
        }
        public static Texture2D Flame
        {
            // tent core stretching up, the puff noise trimming its wispy tip
            get { if (!flame) return flame = Make("fx_flame", 16, 16, 4, true,
                (u, v, n) => {
                    float cy = v;
                    float wy = u - 0.5f;
                    // Below cy = 0.35 the half-width holds at 0.36. Above it, the width tapers to
                    // zero at cy = 0.97, which forms the tip.
                    float hy = cy < 0.35f ? 0.36f : 0.36f * Mathf.Pow(Mathf.Clamp01(1f - (cy - 0.35f) / 0.62f), 0.75f);
                    // This adds a vertical term only in the lower part, rounding the flame's base.
                    // At cy = 0.02, hz = 1, the edge.
                    float hz = cy < 0.35f ? (0.35f - cy) / 0.33f : 0f;
                    // The Max guard avoids dividing by zero where hy reaches 0 at the tip.
                    float r = Mathf.Sqrt(wy * wy / Mathf.Max(0.0001f, hy * hy) + hz * hz) * (1f + (n - 0.5f) * 0.3f);
                    return Mathf.Pow(Mathf.Clamp01(1f - r), 0.9f) * Mathf.Clamp01(1.1f - cy * 0.35f);
                },
                (u, v, n) => n); return flame; }
        }
        public static Texture2D Arc
        {
            get
            {
                if (!arc) return arc = Make("fx_arc", 32, 16, 6, false,
                delegate (float u, float v, float n)
                {
                    // This ramps up along u, then is cut within about the last 1/14 of u. The +
                    // 0.35 keeps a floor of 0.35 in that cutoff factor.
                    float across = Mathf.Pow(u, 0.9f) * Mathf.Clamp01((1f - u) * 14f + 0.35f);
                    // The jagged band starts at v = 0.62 and reaches full strength at v = 0.88.
                    float jag = ((v - 0.62f) / 0.26f);
                    jag = Mathf.Clamp01(jag) * Mathf.Clamp01((1f - v) * 9f);
                    return Mathf.Max((Mathf.Clamp01(v * 1.25f) * 0.72f) * Mathf.Clamp01((1f - v) * 6f), jag) * across;
                },
                (u, v, n) => n * 0.55f + u * 0.45f);
                return arc;
            }
        }
        public static Texture2D Ring
        {
            get
            {
                if (!ring) return ring = Make("fx_ring", 32, 16, 8, false,
                    delegate (float u, float v, float n)
                    {
                        // This rises with v toward a lip near v = 0.72 to 0.9. The lip is faded to
                        // zero at v = 1 so the edge texels stay dark under clamp wrapping.
                        float d = Mathf.Pow(Mathf.Clamp01(v), 1.6f) * 0.8f;
                        float lip = Mathf.Clamp01((v - 0.72f) / 0.18f) * Mathf.Clamp01((1f - v) * 12f);
                        return Mathf.Max(d * Mathf.Clamp01((1f - v) * 5f), lip) * (0.85f + n * 0.15f);
                    });
                return ring;
            }
        }
        public static Texture2D Trail
        {
            get { if (!trail) return trail = Make("fx_trail", 32, 16, 6, false,
                (u, v, n) => { return Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(v - 0.5f) * 2f), 0.85f) * Mathf.Pow(Mathf.Clamp01(1f - u), 0.7f); }); return trail; }
        }
        public static Texture2D Line
        {
            // thin horizontal band across v, lightly noised
            get { if (!line) return line = Make("fx_line", 16, 16, 4, false,
                (u, v, n) => { return Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(v - 0.5f) * 2f), 1.1f) * (0.88f + n * 0.12f); }); return line; }
        }
        public static Texture2D Field
        {
            // noisy soft fill that dims with distance, a bright rim near the edge,
            // and nothing outside the unit radius
            get { if (!field) return field = Make("fx_field", 32, 32, 6, true,
                (u, v, n) => { float r = Rad(u, v) * (1f + (n - 0.5f) * 0.08f); float h = (0.14f + 0.22f * n) * Mathf.Clamp01(1f - r * 0.3f); float c = Mathf.Clamp01((r - 0.72f) / 0.18f) * Mathf.Clamp01((1f - r) * 14f); return r <= 1f ? Mathf.Max(h, c * 0.9f) : 0f; }); return field; }
        }
        public static Texture2D Feather
        {
            get { if (!feather) return feather = Make("fx_feather", 32, 16, 5, false,
                (u, v, n) => { float q = Mathf.Clamp01((v - 0.74f) / 0.16f) * Mathf.Clamp01((1f - v) * 10f); float sq = 0.62f * Mathf.Clamp01(v * 1.6f) * Mathf.Clamp01((1f - v) * 6f); float t = u * 7f - Mathf.Floor(u * 7f); float c = (0.36f) * (0.35f + 0.65f * Mathf.Sin(t * Mathf.PI)); float blade = v < c ? 0f : 1f; return Mathf.Max(q, sq * blade) * (0.75f + 0.25f * u); }); return feather; }
        }
        /// <summary>
        /// Wave profile: a soft body rising to a noisy ridge with a bright lip,
        /// a short broken spill past the ridge, faded out at both ends of u.
        /// </summary>
        public static Texture2D Wave
        {
            get { if (!wave) return wave = Make("fx_wave", 32, 32, 6, false,
                (u, v, n) =>
                {
                    // u is extent, v thickness
                    float across = Mathf.Pow(Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI), 0.6f);
                    float ridge = 0.78f + (n - 0.5f) * 0.08f;
                    float lip = Mathf.Exp(-Mathf.Pow((v - ridge) / 0.07f, 2f));
                    float body = 0.42f * Mathf.Clamp01(v / ridge) * (0.85f + n * 0.15f);
                    // Only past the ridge, noise above 0.45 spills at 0.6 and the rest at 0.2,
                    // which breaks up the spill.
                    float below = v > ridge ? Mathf.Clamp01(1f - (v - ridge) / 0.16f) * (n > 0.45f ? 0.6f : 0.2f) : 0f;
                    return Mathf.Max(body, Mathf.Max(lip, below)) * across;
                },
                (u, v, n) => n); return wave; }
        }
        /// SUN RAYS: star-spike cross around a hot core centred at (0.5, 0.5).
        public static Texture2D SunRays
        {
            // Four power-shaped star spikes and their diagonals over a hot,
            // power-shaped core; the faintest values are cut to zero.
            get { if (!sunRays) return sunRays = Make("fx_sunrays", 64, 64, 4, false,
                (u, v, n) => { float cx = (u - 0.5f) * 2f, cy = (v - 0.5f) * 2f, d = Mathf.Sqrt(cx * cx + cy * cy), a = Mathf.Atan2(cy, cx); float ray = Mathf.Pow(Mathf.Abs(Mathf.Cos(a * 2f)), 26f) * Mathf.Pow(Mathf.Clamp01(1f - d), 1.3f); float cross = Mathf.Pow(Mathf.Abs(Mathf.Sin(a * 2f)), 34f) * Mathf.Pow(Mathf.Clamp01(1f - d * 1.6f), 1.3f); float core = Mathf.Pow(Mathf.Clamp01(1f - d * 2.1f), 1.5f); float raw = Mathf.Max(core, Mathf.Max(ray, cross * 0.85f)) * (0.95f + n * 0.05f); return Mathf.Clamp01((raw - 0.06f) / 0.94f); },
                (u, v, n) => n); return sunRays; }
        }

        // A beam along u: quick fade-in at u = 0, long tail towards u = 1,
        // gaussian across v.
        public static Texture2D SunBeam
        {
            get { if (!sunBeam) return sunBeam = Make("fx_sunbeam", 64, 16, 8, false,
                (u, v, n) => { float w = Mathf.Exp(-Mathf.Pow((Mathf.Abs(v - 0.5f) * 2f), 2f) * 4f); float front = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u / 0.06f)); float tail = Mathf.Pow(Mathf.Clamp01(1f - u), 0.55f); float raw = w * front * tail * (0.92f + n * 0.08f); return Mathf.Clamp01((raw - 0.04f) / 0.96f); },
                (u, v, n) => n); return sunBeam; }
        }

        // One straight column, bright at v = 0 and fading towards v = 1.
        public static Texture2D Beam
        {
            // the faintest values are cut to exactly zero
            get { if (!beam) return beam = Make("fx_beam", 16, 64, 6, false,
                (u, v, n) => { float a = (u - 0.5f) * 2f; float raw = Mathf.Exp(-a * a * 3.2f) * Mathf.Pow(Mathf.Clamp01(1f - v), 1.35f) * (0.9f + n * 0.1f); return Mathf.Clamp01((raw - 0.06f) / 0.94f); },
                (u, v, n) => n); return beam; }
        }
        /// The char left where fire stood: strongest at the core, ragged outline.
        public static Texture2D Scorch
        {
            get { if (!scorch) return scorch = Make("fx_scorch", 32, 32, 7, true,
                (u, v, n) => {
                    // analytic outline, noise-breaking edge
                    float r = Rad(u, v) * (1f + (n - 0.5f) * 0.5f);
                    return Mathf.Pow(Mathf.Clamp01(1f - r), 0.7f); },
                (u, v, n) => n); return scorch; }
        }
        /// Wind streaks: three thin bands across v over a soft base, travelling
        /// along u and faded out at both ends of it.
        public static Texture2D Wind
        {
            get { if (!wind) return wind = Make("fx_wind", 32, 16, 6, false,
                (u, v, n) => { float across = Mathf.Pow(Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI), 0.7f); float thin = Mathf.Clamp01(1f - Mathf.Abs(v - 0.22f) * 9f); float mid = Mathf.Clamp01(1f - Mathf.Abs(v - 0.55f) * 7f); float low = Mathf.Clamp01(1f - Mathf.Abs(v - 0.84f) * 10f); float drift = 0.3f * Mathf.Sin(Mathf.Clamp01(v) * Mathf.PI); float raw = Mathf.Max(drift, Mathf.Max(thin * (0.7f + 0.3f * n), Mathf.Max(mid, low * 0.8f))) * across; return raw; },
                (u, v, n) => n); return wind; }
        }
        public static Texture2D Shaft
        {
            // straight column, bright at v = 0 and fading towards v = 1
            get { if (!shaft) return shaft = Make("fx_shaft", 16, 64, 6, false,
                (u, v, n) => { float a = (u - 0.5f) * 2f; return Mathf.Exp(-a * a * 3.2f) * Mathf.Pow(Mathf.Clamp01(1f - v), 1.35f) * (0.9f + n * 0.1f); }); return shaft; }
        }
        public static Texture2D Star
        {
            get { if (!star) return star = Make("fx_star", 16, 16, 3, true,
                (u, v, n) => { float r = Rad(u, v) / 1.32f; return Mathf.Pow(Mathf.Clamp01(1f - r), 1.1f); }); return star; }
        }

        /// <summary>
        /// Corners return about 1.414, so shapes using 1 - r clamp to zero there.
        /// </summary>
        static float Rad(float u, float v)
        {
            // u,v in [0,1]; returns distance from centre, 0 at (0.5,0.5), 1 at the edge midpoints
            float a = (u - 0.5f) * 2f, b = (v - 0.5f) * 2f;
            // This is Euclidean distance in a [-1, 1] square.
            return Mathf.Sqrt(a * a + b * b);
        }

        // `shape` fills R; `erode` fills G and defaults to the noise itself.
        static Texture2D Make(string name, int w, int h, int cells, bool mips, System.Func<float, float, float, float> shape,
            System.Func<float, float, float, float> erode = null)
        {
            // Value noise: random values on a (cells + 1) square lattice,
            // smoothstep-interpolated between them.
            float[] vals = new float[(cells + 1) * (cells + 1)];
            // Each call draws the next values from the shared fixed-seed generator, so a texture's
            // noise depends on how many lattice values earlier textures consumed. Changing the
            // first-access order of the properties, or a lattice size, changes the noise of every
            // texture built after it.
            for (int k = 0; k < vals.Length; k++) vals[k] = (float)rng.NextDouble();
            // The mips argument is overridden here, so every texture is built without a mip chain
            // whatever the caller passes; the earlier true/false values have no effect.
            mips = false;

            var t = new Texture2D(w, h, TextureFormat.RGBA32, mips)
            { name = name };
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    // Pixel centres are sampled, so u and v stay strictly inside (0, 1). For w =
                    // 16, u runs from 0.03125 to 0.96875.
                    float u = (i + 0.5f) / w, v = (j + 0.5f) / h;
                    float cc = u * cells, cy = v * cells;
                    // The cell index is capped at cells - 1 so that ix + 1 and iy + 1 stay inside
                    // the (cells + 1)-wide lattice. Example: cells = 4 gives five lattice columns,
                    // indices 0 to 4.
                    int ix = Mathf.Min(cells - 1, (int)cc), iy = Mathf.Min(cells - 1, (int)cy);
                    float fx = cc - ix, fy = cy - iy;
                    // Smoothstep weighting (3f^2 - 2f^3) gives a zero slope at lattice points, so
                    // cell borders show no visible creases.
                    fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
                    float n00 = vals[ix + iy * (cells + 1)], n10 = vals[ix + 1 + iy * (cells + 1)];
                    float n01 = vals[ix + (iy + 1) * (cells + 1)], n11 = vals[ix + 1 + (iy + 1) * (cells + 1)];
                    float n = Mathf.Lerp(Mathf.Lerp(n00, n10, fx), Mathf.Lerp(n01, n11, fx), fy);
                    float r = Mathf.Clamp01(shape(u, v, n));
                    // channels: R shape, G erode, B unused, A opaque
                    float chG = erode != null ? erode(u, v, n) : n;
                    px[i + j * w] = new Color(r, Mathf.Clamp01(chG), 0f, 1f);
                }
            t.SetPixels(px);
            // Passing true as the second argument makes the pixel data non-readable after upload,
            // so a later GetPixels on these textures fails. SetPixels must run before this call.
            t.Apply(mips, true);
            return t;
        }

        /// <summary>Build a material over one of our textures.</summary>
        public static Material Mat(Texture2D tex, bool additive, float steps = 4f,
            float core = 0.7f, float glow = 1.6f, float body = 1f, float cool = 0.45f, float erode = 0.9f, bool vertexColour = true)
        {
            var m = new Material(Shader);
            m.name = "Fx_" + (tex ? tex.name : "white") + (additive ? "_add" : "_cover");
            m.SetTexture("_BaseMap", tex ? tex : Texture2D.whiteTexture);
            m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_UseVColor", vertexColour ? 1f : 0f);
            m.SetFloat("_Add", additive ? 1f : 0f);
            m.SetFloat("_Steps", steps);
            m.SetFloat("_Core", core);
            m.SetFloat("_Glow", glow);
            m.SetFloat("_Body", body);
            m.SetFloat("_Cool", cool);
            m.SetFloat("_Erode", erode);
            // Cover materials sit at 2990, just before the transparent queue at 3000, and additive
            // ones at 3010, so glows always draw over the cover effects.
            m.renderQueue = additive ? 3010 : 2990;
            return m;
        }
        /// <summary>
        /// ORB SHELL: an additive rim material with its tint in the material
        /// colour, cached per tint so every caller asking for the same colour
        /// gets the same material back. Returns null when the shader is missing.
        /// </summary>
        public static Material OrbShell(Color c)
        {
            if (!Ready) return null;
            // Keyed on RGB only: alpha is dropped so it never creates a new material.
            c.a = 1f;
            Material m;
            // The !m test catches a cached material that has been destroyed, such as by a scene
            // unload, and rebuilds it instead of returning a dead reference.
            if (!orbShells.TryGetValue(c, out m) || !m)
            {
                m = Shell(c, 0.72f, 1.2f, 1.9f, 0.85f);
                orbShells[c] = m;
            }
            return m;
        }

        public static Material Shell(Color tint, float fill = 0.45f, float rimPow = 1.5f,
            float glow = 1.7f, float core = 0.85f)
        {
            // glow+core: headroom past white for bloom to spread
            var m = Mat(null, true, 4f, core, glow, 1.1f, 0f, 0f, false);
            m.name = "Fx_shell";
            m.SetFloat("_Rim", 1f);
            m.SetFloat("_RimPow", rimPow);
            m.SetFloat("_RimFill", fill);
            // Under the usual Unity CullMode values, 2 culls back faces, so only the front of the
            // shell draws its rim.
            m.SetFloat("_Cull", 2f);
            m.SetColor("_BaseColor", new Color(tint.r, tint.g, tint.b, 1f));
            return m;
        }
    }
}
