using System;
using UnityEngine;

namespace Jalsafen
{
    // Pass 22 — the EMOTE plates, remade as real illustrations instead of "a dot on
    // a ring". Still splat art (flat, no lighting), baked once and cached.
    //   Chest   = a small TREASURE scene with a world-firing burst to match tier.
    //   Currency= a raised gold coin with a radiant star, a glowing pearl XP gem,
    //             a green drop gem with a bright core.
    //   Reward title ribbon, hatched pose stance, rarity crests (pass-22 badges),
    //   a rotating aura, a crown and a crescent moon. Every one animates its own
    //   few frames — the value is the motion out in the world, not a static thumbnail.
    public static class PassSplat22
    {
        /// <summary>
        /// Every frame is rasterised at this square size, so all scene coordinates below sit in the
        /// 0..48 range.
        /// </summary>
        public const int S = 48;
        public const int Frames = 12;
        public const float Fps = 8f;

        static readonly string[] Kinds = { "chest0", "chest1", "chest2", "chest3", "gold", "xp", "drop", "title", "pose", "crest", "aura", "crown", "moon", "crest1", "crest2", "crest3", "crest4", "crest5" };
        static readonly Texture2D[][] cache = new Texture2D[Kinds.Length][];

        public static Texture2D Icon(string kind, float time)
        {
            // An unknown kind falls back to the plain "crest" slot instead of throwing, so callers
            // always get a texture.
            int si = Array.IndexOf(Kinds, kind);
            if (si < 0) si = Array.IndexOf(Kinds, "crest");
            // Frames are built lazily on first request and kept for the life of the process; later
            // calls only index the cached array.
            if (cache[si] == null)
            {
                var frames = new Texture2D[Frames];
                for (int f = 0; f < Frames; f++)
                {
                    // Build clears the shared splat list and redraws the scene at phase f/12, so
                    // Raster must run straight after it, before any other kind is built.
                    Build(Kinds[si], f / (float)Frames);
                    frames[f] = EmoteArt21.Raster(S, "pass22 " + Kinds[si], false);
                }
                cache[si] = frames;
            }
            // Repeat wraps time into 0..12 frames, and negative times wrap too; at 8 fps the loop
            // lasts 1.5 s, so time 2.0 gives 16 mod 12, which is frame 4.
            return cache[si][(int)Mathf.Repeat(time * Fps, Frames)];
        }

        // ---------------------------------------------------------- primitives
        static void Slab(float x0, float y0, float x1, float y1, Color c, float z = 0, float dome = 0, int kind = 2)
        {
            // Near-opaque cover: a keyline slab reads as chunky pixel art, not a stamp.
            int cols = Mathf.Max(1, Mathf.RoundToInt((x1 - x0) / 1.9f));
            // Grid pitch is about 1.9 units with dots of radius 2.1, so neighbouring dots overlap
            // and no gaps show; a slab 28 wide gives 15 columns.
            int rows = Mathf.Max(1, Mathf.RoundToInt((y1 - y0) / 1.9f));
            // Inclusive bounds put dots on both edges, and Max(1, ...) keeps rows nonzero so the
            // division below never divides by zero.
            for (int r = 0; r <= rows; r++)
                for (int i = 0; i <= cols; i++)
                {
                    float t = r / (float)rows;
                    // Dome lifts depth along a half-sine from top to bottom row, peaking mid-slab,
                    // which gives the slab a rounded top edge.
                    EmoteArt21.Dot(Mathf.Lerp(x0, x1, i / (float)cols), Mathf.Lerp(y0, y1, t), 2.1f, c, 1f, z + dome * Mathf.Sin(t * Mathf.PI), kind);
                }
        }

        static void Plate(float cx, float cy, float rx, float ry, Color c, float z = 0)
        {
            // A generous ellipse of plates with at most a sliver of light showing —
            // these carry dark ink and must read SOLID, never as transparency.
            int n = (int)(Mathf.Max(rx, ry) / 1.7f) + 1;
            // The ellipse test is shrunk 1.2 units so dot radii stay inside the nominal outline;
            // the 0.1 floor avoids dividing by zero on tiny plates.
            float ax = Mathf.Max(0.1f, rx - 1.2f), ay = Mathf.Max(0.1f, ry - 1.2f);
            for (int r = -n; r <= n; r++)
                for (int i = -n; i <= n; i++)
                {
                    float dx = i * 1.7f, dy = r * 1.7f;
                    // Keeps only grid points inside the ellipse; rx = ry gives a disc.
                    if ((dx / ax) * (dx / ax) + (dy / ay) * (dy / ay) > 1f) continue;
                    EmoteArt21.Dot(cx + dx, cy + dy, 1.9f, c, 1, z, 2);
                }
        }

        // ------------------------------------------------------------ the scenes
        static void Build(string kind, float t)
        {
            // The splat buffer is shared, so it has to be emptied or the previous frame's scene
            // would bleed into this one.
            EmoteArt21.Clear();
            // ph spans one full turn over the 12 frames, so any sin(ph) motion loops with no seam.
            float ph = t * Mathf.PI * 2;
            Color gold = Art.Hex("f0b93a"), glint = Art.Hex("ffe89a"), wood = Art.Hex("a86a1c");

            if (kind.StartsWith("chest"))
            {
                // The tier is the last character of the kind, so "chest0".."chest3" map to 0..3;
                // any other digit would index past the four-entry tables.
                int tier = kind[kind.Length - 1] - '0';
                Color band = Art.Hex(new[] { "9a6236", "3f74e0", "8450ea", "e07a26" }[tier]);
                Color bandLight = Color.Lerp(band, Color.white, .2f);
                Color bandDark = Color.Lerp(band, Color.black, .42f);
                Color shadow = Color.Lerp(band, Color.black, .7f);
                Color jewel = Art.Hex(new[] { "8affc0", "8ad8ff", "ff7ad8", "c9a0ff" }[tier]);
                float rise = Mathf.Sin(ph) * .5f;      // the box lifts and settles
                float glow = .5f + .5f * Mathf.Sin(ph * 2);
                // Ground shadow, then the straps, then the box body.
                Slab(10, 10 + rise, 38, 18.5f + rise, bandLight, -1, 2.6f, 2);
                Slab(11.5f, 19 + rise, 36.5f, 21.5f + rise, shadow, -2, 0, 1);
                // Drawing order matters here: shadow and straps go down at negative depth before
                // the box body at positive depth.
                EmoteArt21.Seg(9.5f, 9.6f + rise, 38.5f, 9.6f + rise, 1.3f, 1.3f, gold, 1.5f, 1.2f, 1.2f, 0);
                for (int s = 0; s < 2; s++)
                {
                    float x = s == 0 ? 15 : 33;
                    EmoteArt21.Seg(x, 10 + rise, x, 18.5f + rise, 1.4f, 1.4f, gold, 1.6f, 2, 1, 0);
                }
                // The lock plate glows under the lid and throws a warm burst.
                EmoteArt21.Oval(24, 23.5f, 7, 3.2f, Art.Hex("fff2b0"), .8f + glow * .12f, -1.5f, 1);
                // Coins heaped just under the lid.
                float[] cxs = { 16.5f, 24, 31.5f, 20.5f, 27.5f }, cys = { 25.2f, 23.6f, 25.2f, 26.4f, 26.4f };
                for (int k = 0; k < 5; k++)
                    Plate(cxs[k], cys[k], 4.6f, 2.4f, k % 2 == 0 ? glint : gold, 1 + k * .1f);
                EmoteArt21.Dot(29.5f, 22.6f, 1.7f, jewel, 2.2f, 2.4f, 0);   // the lock gem
                Slab(10, 28.5f, 38, 40, bandDark, 1.6f, 0, 2);
                Slab(13.5f, 31, 34.5f, 38, band, 2.2f, 0, 2);
                EmoteArt21.Seg(9.5f, 28, 38.5f, 28, 1.5f, 1.5f, gold, 1.6f, 3, 3, 0);
                EmoteArt21.Seg(9.5f, 40.4f, 38.5f, 40.4f, 1.2f, 1.2f, wood, 1.5f, 2.4f, 2.4f, 0);
                for (int s = 0; s < 2; s++)
                {
                    float x = s == 0 ? 10 : 38;
                    EmoteArt21.Seg(x, 28, x, 40, 1.7f, 1.7f, gold, 1.7f, 3, 3, 0);
                }
                EmoteArt21.Dot(24, 31.5f, 3.2f, glint, 2.2f, 4.2f, 0);
                EmoteArt21.Dot(24, 31.8f, 1.4f, jewel, 3.2f, 5, 1);
                // BURST: rays from the sealed box + a firing star at the tier tint.
                EmoteArt21.Spin(-.3f + Mathf.Sin(ph) * .08f, .16f, 24, 27);
                EmoteArt21.sparkColor = Art.Hex("fff6c8");
                // Sparks step through four positions, one per quarter loop, and each frame shows
                // the current one plus the next.
                int q = (int)(t * 4) % 4;
                int[] sxs = { 14, 33, 24, 38 }, sys = { 6, 4, 3, 9 };
                EmoteArt21.Spark(sxs[q], sys[q], 1);
                EmoteArt21.Spark(sxs[(q + 1) % 4], sys[(q + 1) % 4], 0);
            }
            else if (kind == "gold")
            {
                // ONE coin, seen edge-on then swinging flat — not a scatter of dots.
                Color dark = Art.Hex("7a4a12");
                for (int p = 0; p < 2; p++)
                {
                    float ex = p == 0 ? 13.5f : 34.5f, ey = p == 0 ? 38.5f : 39.2f;
                    Plate(ex, ey + 1.8f, 7.4f, 3.2f, dark, -1);
                    Plate(ex, ey, 7.4f, 3.2f, gold, 0);
                    Plate(ex, ey, 4.2f, 1.5f, glint, .5f);
                }
                // Records where the coin's splats begin so the Spin below turns only the big coin,
                // leaving the two flat coins at the bottom still.
                int ci = EmoteArt21.SplatCount;
                Plate(25, 22.9f, 9.8f, 9.8f, dark, 2.0f);
                Plate(24, 22, 9.8f, 9.8f, gold, 4f);
                for (int k = 0; k < 16; k++)
                {
                    float ang = k * Mathf.PI * 2f / 16f;
                    EmoteArt21.Dot(24 + Mathf.Cos(ang) * 6.6f, 22 + Mathf.Sin(ang) * 6.6f, .7f, wood, 2.4f, 4.8f, 1);
                }
                for (int k = 0; k < 4; k++)
                {
                    float ang = k * Mathf.PI / 2f - Mathf.PI / 2;
                    EmoteArt21.Seg(24, 22, 24 + Mathf.Cos(ang) * 4f, 22 + Mathf.Sin(ang) * 4f, 1.3f, .45f, glint, 2.2f, 5.6f, 5, 1);
                }
                EmoteArt21.Spin(Mathf.Sin(ph) * .7f, .08f, 24, 22, ci);   // a real 3D-ish flip
                // Sparks only appear when the flip is near its peak, roughly the top 20% of the
                // swing.
                if (Mathf.Sin(ph) > .8f) { EmoteArt21.Spark(14, 12, 1); EmoteArt21.Spark(35, 15, 0); }
            }
            else if (kind == "crown")
            {
                // A body-worn feature — arcs and dust RISE up, never down the figure.
                Color pu = Art.Hex("8a3fff"), lav = Art.Hex("c9a0ff");
                float glow = .5f + .5f * Mathf.Sin(ph * 2);
                Slab(11, 28, 37, 35.5f, gold, 2f, 1.6f, 2);                       // bright band
                EmoteArt21.Seg(10.5f, 36.4f, 37.5f, 36.4f, 1.4f, 1.4f, wood, 1.5f, 2.2f, 2.2f, 0);
                EmoteArt21.Seg(10.5f, 27.4f, 37.5f, 27.4f, 1.1f, 1.1f, glint, 1.6f, 3.2f, 3.2f, 0);
                float[] xs = { 11.5f, 17.5f, 24, 30.5f, 36.5f }, ys = { 17.5f, 21.5f, 12.5f, 21.5f, 17.5f };
                for (int s = 0; s < 5; s++)
                {
                    EmoteArt21.Seg(xs[s], 28, xs[s], ys[s] + 1.6f, s == 2 ? 3f : 2.6f, 1f, gold, 1f, 2, 1.2f, 0);
                    EmoteArt21.Dot(xs[s], ys[s], s == 2 ? 1.9f : 1.6f, glint, 1.6f, 2.6f, 0);
                }
                string[] gems = { "ff5a7a", "8a3fff", "5ad8ff" };
                for (int g = 0; g < 3; g++) EmoteArt21.Dot(15.5f + g * 8.5f, 31.8f, 1.9f, Art.Hex(gems[g]), 2.6f, 4.4f, 0);
                // Sparkle risen high over the crown (away from the head at y<17).
                float[] kx = { 25.5f, 22.8f, 26, 22.5f, 25.2f, 23 }, ky = { 15.5f, 20, 24.5f, 29, 33, 36 };
                // Six points give five joined segments; k+1 reaches the last point, so the loop
                // must stop at 5.
                for (int k = 0; k < 5; k++)
                    EmoteArt21.Seg(kx[k], ky[k], kx[k + 1], ky[k + 1], .95f, .95f, Color.Lerp(pu, lav, glow), 3f, 5, 5, 1);
                EmoteArt21.Spin(Mathf.Sin(ph) * .42f, .14f, 24, 26);
                EmoteArt21.sparkColor = lav;
                if (glow > .8f) { EmoteArt21.Spark(27, 12, 1); EmoteArt21.Spark(20, 23, 0); }
            }
            else if (kind == "moon")
            {
                // Resident custom reward art: a proper crescent moon with stars.
                Color deep = Art.Hex("d07a3c"), mid = Art.Hex("ffc890"), light = Art.Hex("a06bff");
                float crRx = 12.6f, crRy = 10.4f, cut = 6.6f, by = -3.2f;
                // Sample a 17x17 grid at 1.8 pitch; keep points inside the big disc and outside
                // the offset disc to carve the crescent.
                for (int i = -8; i <= 8; i++)
                    for (int jr = -8; jr <= 8; jr++)
                    {
                        float dx = jr * 1.8f, dy = i * 1.8f;
                        bool big = dx * dx + dy * dy <= crRx * crRx;
                        bool hole = (dx - cut) * (dx - cut) + (dy - by) * (dy - by) < crRy * crRy;
                        if (big && !hole)
                            EmoteArt21.Dot(23 + dx, 25 + dy, 2f, deep, 1, Mathf.Sqrt(Mathf.Max(0f, 13.5f * 13.5f - dx * dx - dy * dy)) * .55f, 2);
                    }
                EmoteArt21.Oval(14.5f, 21.5f, 2, 3.2f, mid, 1.3f, 8, 1);   // lit belly
                EmoteArt21.Dot(27.5f, 36.2f, 2, light, 2.6f, 6, 0);         // a moon-star
                EmoteArt21.Spin(Mathf.Sin(ph) * .45f, .10f, 23, 25);
                bool pulse = Mathf.Sin(ph) > 0;
                EmoteArt21.Spark(34, 14, pulse ? 1 : 0);
                EmoteArt21.Spark(38, 24, pulse ? 0 : 1);
            }
            else if (kind == "xp" || kind == "drop")
            {
                // ONE pearl, unmistakable: a real sphere with a hard crescent lit
                // face, a bright equatorial band, and a polar highlight — not a
                // flat disc of plates. The rim reads as relief, the rest is
                // gloss, which is what sells "pearl" at splat scale.
                Color b = Art.Hex(kind == "xp" ? "3f8cff" : "35c46a");
                Color spark = Color.Lerp(b, Color.white, .55f);
                EmoteArt21.Ball(24, 30, 12f, b);
                float w = Mathf.Sin(ph) * 1.2f;
                EmoteArt21.Seg(15, 26 + w, 33, 26 - w, 1.2f, 1.2f, spark, 1.8f, 9, 9, 1);   // equator
                EmoteArt21.Seg(24, 8.5f, 24, 19, 3.3f, 3.6f, spark, 1f, 3, 4, 0);            // pole down
                EmoteArt21.Seg(20.5f, 14.5f, 27.5f, 14.5f, 1.3f, 1.3f, gold, 1.8f, 5, 5, 0);
                EmoteArt21.Oval(24, 7, 3.2f, 2.2f, Art.Hex("a9743f"), 1.2f, 3.4f, 0);
                // Rising motes drifting up the lit side, reading as "collected".
                for (int k = 0; k < 3; k++)
                {
                    // The three motes are offset by a third of the loop each, so one is always
                    // rising; y wraps from 1 back to 0 as a mote restarts at the bottom.
                    float y = Mathf.Repeat(t + k * .33f, 1f);
                    EmoteArt21.Dot(20 + k * 4 + Mathf.Sin(ph + k) * .8f, 37 - y * 9f, .9f * (1 - y * .4f), Color.white, 2.4f * (1 - y * .5f), 10, 1);
                }
                if (kind == "xp")
                {
                    // Small facets on the lit cap sell the "gem".
                    EmoteArt21.Seg(19.5f, 33.5f, 24, 29.5f, .9f, .9f, Color.white, 2.4f, 9.6f, 9.8f, 1);
                    EmoteArt21.Seg(24, 29.5f, 28.5f, 33.5f, .9f, .9f, Color.white, 2.4f, 9.8f, 9.6f, 1);
                }
                else
                {
                    EmoteArt21.Dot(24, 32, 2.2f, glint, 2.4f, 9.8f, 1);   // bright core
                }
                EmoteArt21.Spin(Mathf.Sin(ph) * .28f, .10f, 24, 28);
                EmoteArt21.sparkColor = spark;
                EmoteArt21.Spark(33, 20, 1);
            }
            else if (kind == "title")
            {
                // A scroll ribbon that unfurls and furls — wax seal, split rolls.
                Color cream = Art.Hex("f3e9cf"), roll = Art.Hex("c9b98f");
                float sway = Mathf.Sin(ph) * .8f;
                Slab(12, 16, 36, 33, cream, 1, 1.6f, 2);
                for (int s = 0; s < 2; s++)                                   // the two rolls
                {
                    // The rolls sway in opposite directions, which makes the ribbon look as if it
                    // is furling.
                    float x = s == 0 ? 10.5f : 37.5f, dir = s == 0 ? -1 : 1;
                    EmoteArt21.Seg(x, 14.5f + sway * dir, x, 34.5f + sway * dir, 2.6f, 2.6f, roll, 1.2f, 3.4f, 3.4f, 0);
                }
                // "Title lines" the ribbon is about.
                EmoteArt21.Seg(16, 21.5f, 32, 21.5f, .9f, .9f, Art.Hex("3a2a5a"), 2.6f, 3.4f, 3.4f, 1);
                EmoteArt21.Seg(18, 26.5f, 30, 26.5f, .8f, .8f, Art.Hex("8a7a5a"), 2.6f, 3.4f, 3.4f, 1);
                Plate(24, 38, 4.2f, 4.2f, Art.Hex("c0392b"), 3f);            // wax seal
                EmoteArt21.Dot(24, 38, 1.3f, glint, 2.4f, 4.4f, 1);
                EmoteArt21.Spin(Mathf.Sin(ph) * .3f, .10f, 24, 26);
                EmoteArt21.sparkColor = glint;
                EmoteArt21.Spark(38, 11, 1);
            }
            else if (kind == "pose")
            {
                // A hatched figure takes its pose: head, torso, two arms, two legs.
                Color skin = Art.Hex("ffd9a8"), body = Art.Hex("8a5cf0"), trim = Art.Hex("4a2f9a");
                float bob = Mathf.Sin(ph) * .8f;
                EmoteArt21.Ball(24, 12.5f - bob * .3f, 5.6f, skin);
                EmoteArt21.Seg(24, 19, 24, 29, 4.2f, 3.6f, body, 1, 2, 1.6f, 0);
                EmoteArt21.Seg(20, 21, 12.5f, 16 - bob, 1.9f, 1.5f, body, 1, 1.4f, .4f, 0);
                EmoteArt21.Seg(28, 21, 34.5f, 27, 1.9f, 1.5f, body, 1, 1.4f, .4f, 0);
                EmoteArt21.Seg(22, 30, 19, 41, 2.1f, 1.8f, trim, 1, 1, .6f, 0);
                EmoteArt21.Seg(26, 30, 30, 41, 2.1f, 1.8f, trim, 1, 1, .6f, 0);
                EmoteArt21.Spin(Mathf.Sin(ph) * .35f, 0, 24, 26);
                EmoteArt21.sparkColor = glint;
                EmoteArt21.Spark(11, 11 - bob, 1);
                EmoteArt21.Spark(38, 9, 0);
            }
            else if (kind.StartsWith("crest"))
            {
                // A pass badge: an arched plate with its tier colour and a jewel.
                int tier = kind.Length > 5 ? kind[5] - '0' : 0;
                Color tint = Art.Hex(new[] { "6a3fd0", "1f9a6a", "c0392b", "2a8ad0", "c9781e", "c84a9a" }[tier]);
                for (int row = 0; row < 18; row++)
                {
                    float y = 9 + row * 1.8f;
                    float v = row / 17f;
                    // Rows are full width down to 45% of the height, then taper to a point; rows
                    // narrower than 1 are skipped.
                    float half = v < .45f ? 13.5f : 13.5f * (1 - Mathf.Pow((v - .45f) / .55f, 1.6f));
                    if (half < 1f) continue;
                    EmoteArt21.Seg(24 - half, y, 24 + half, y, 2f, 2f, gold, 1, 1, 1, 2);                      // gold keyline
                    // The tint only goes on where the row is wide enough to leave a 3.2-unit gold
                    // border on each side.
                    if (half > 4.5f) EmoteArt21.Seg(24 - half + 3.2f, y, 24 + half - 3.2f, y, 1.9f, 1.9f, tint, 1.6f, 2.2f, 2.2f, 2);  // tier tint
                }
                EmoteArt21.Ball(24, 21, 5.4f, glint);
                EmoteArt21.Spin(Mathf.Sin(ph) * .4f, .1f, 24, 24);
                EmoteArt21.Spark(27 + Mathf.Sin(ph) * 2, 17, 1);
            }
            else
            {
                // An aura: a pulsing orb with orbiting motes and a central flare.
                Color hi = Art.Hex("a06bff"), core = Art.Hex("f0d0ff");
                EmoteArt21.Ball(24, 24, 9.5f, hi);                 // the aura's own light
                for (int k = 0; k < 4; k++)
                {
                    float ang = ph * .5f + k * Mathf.PI / 2;
                    EmoteArt21.Seg(24, 24, 24 + Mathf.Cos(ang) * 8, 24 + Mathf.Sin(ang) * 8, 1, .4f, core, 1.6f, 9.5f, 5, 1);
                }
                for (int k = 0; k < 10; k++)
                {
                    float ang = ph + k * Mathf.PI / 5;
                    // The motes orbit on a flattened 16x6.5 ellipse; depth follows sin, so the
                    // near half of the orbit draws over the orb.
                    EmoteArt21.Dot(24 + Mathf.Cos(ang) * 16, 24 + Mathf.Sin(ang) * 6.5f, 1f, glint, 1.2f, Mathf.Sin(ang) * 6, 0);
                }
                EmoteArt21.Spin(Mathf.Sin(ph) * .4f, .25f, 24, 24);
                EmoteArt21.Spark(19, 18, 1);
            }
        }
    }
}
