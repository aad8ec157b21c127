/*
 * Builds procedural meshes for the reaper's scythe and lantern props, and fits the reaper armour
 * onto a humanoid rig. The two prop methods fill the numbered part builders from PropBuilders()
 * with boxes and prisms chosen by base art b, design d and craft level, then pass them to
 * BuildParts under a name made from those three inputs. SafeReaperGear wraps BuildReaperGear,
 * which resolves each equipped item against the catalog and gives every rig pivot one shared
 * holder for ReaperPiece to hang meshes on. ReaperPiece caches each built ornament mesh and its
 * channels under a string key, so a repeated combination reuses the first build.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        /// <summary>
        /// Each P index takes its own material, so the index a shape goes to sets its look. Higher
        /// craft levels only add or swap pieces on top of the lower ones.
        /// </summary>
        static UnityEngine.Mesh[] ScytheParts(int b, int d, int craft)
        {
            var P = PropBuilders();
            // The craft flags stack: craft 3, for example, sets acc, bloomed and ovr but not
            // glass.
            bool acc = craft >= 1, bloomed = craft >= 2;
            bool dark = d == 2, ovr = craft >= 3, glass = craft >= 4;
            // Maps design to a blade tone passed to Crescent: d 2 gives 2, d 0 gives 1, and any
            // other design, such as 1, gives 0.
            int tone = d == 2 ? 2 : (d == 0 ? 1 : 0);

            // Base 5 gets a thinner shaft (0.07 against 0.085) plus a stack of twelve alternating
            // square and 45°-turned collars from y 0.14 up to 0.14 + 11 × 0.095 = 1.185.
            if (b == 5)
            {
                P[0].Box(new Vector3(0, 0.42f, 0), new Vector3(0.07f, 2.1f, 0.07f));
                for (int i = 0; i < 12; i++)
                    P[9].Box(new Vector3(0, 0.14f + i * 0.095f, 0), new Vector3(i % 2 == 0 ? 0.12f : 0.10f, 0.045f, i % 2 == 0 ? 0.12f : 0.10f), Quaternion.Euler(0, i % 2 == 0 ? 45 : 0, 0));
            }
            else
                P[0].Box(new Vector3(0, 0.42f, 0), new Vector3(0.085f, 2.1f, 0.085f));
            // wrappings
            int turns = b == 1 ? 5 : 9;
            // Wrapping turns climb 0.085 apart from y −0.42, each twisted a further 20° and tilted
            // ±8° in turn; with nine turns the top one sits at −0.42 + 8 × 0.085 = 0.26.
            for (int i = 0; i < turns; i++)
                P[1].Box(new Vector3(0, -0.42f + i * 0.085f, 0), new Vector3(0.105f, 0.04f, 0.105f), Quaternion.Euler(0, i * 20f, i % 2 == 0 ? 8 : -8));
            // Bases 1 and 5 skip the upper diamond wrapping; every other base gets four turned
            // boxes from y 0.70 to 0.97.
            if (b != 1 && b != 5)
                for (int i = 0; i < 4; i++)
                    P[1].Box(new Vector3(0, 0.7f + i * 0.09f, 0), new Vector3(0.10f, 0.035f, 0.10f), Quaternion.Euler(0, 45, 0)); // diamond wrapping
            // bands — the bare wheat sickle keeps only the low braces it always had
            foreach (float y in b == 6 ? new[] { -0.47f, 0.05f, 0.30f, 0.62f, 0.90f, 1.06f, 1.30f } : (b == 1 ? new[] { -0.47f, 1.30f } : new[] { -0.47f, 0.05f, 0.62f, 1.06f, 1.30f }))
                P[2].Box(new Vector3(0, y, 0), new Vector3(0.115f, 0.045f, 0.115f));
            // Only an unbloomed base 1 keeps the single low band; any other base, or base 1 from
            // craft 2 up, gets the pointed butt prism and a collar instead.
            if (b == 1 && !bloomed)
                P[2].Box(new Vector3(0, -0.64f, 0), new Vector3(0.1f, 0.04f, 0.1f)); // its lone wheat band, just above the butt
            else
            {
                P[2].Prism(new Vector3(0, -0.88f, 0), 0f, 0.06f, 0.22f, 4, 0, true);
                P[2].Box(new Vector3(0, -0.62f, 0), new Vector3(0.1f, 0.05f, 0.1f));
            }
            if (b == 6)
                foreach (float y in new[] { 0.18f, 0.46f, 0.76f }) // diamond wrapping, chrome on the dirt grip
                    P[2].Box(new Vector3(0, y, 0), new Vector3(0.07f, 0.07f, 0.07f), Quaternion.Euler(45, 0, 45));
            // The crafted mid band at y 0.33 is left off base 6, whose own band list already puts
            // one at 0.30.
            if (acc && b != 6)
                P[2].Box(new Vector3(0, 0.33f, 0), new Vector3(0.11f, 0.03f, 0.11f));

            // blade
            switch (b)
            {
                case 1: // wheat sickle — the classic curve, bit up near the top
                    Crescent(P, new Vector2(0.42f, 0.92f), new Vector2(0, 1.38f), 25, 0.20f, 0.030f, 12, dark ? 2 : 0, bloomed, glass);
                    break;
                case 2: // the geared-tool sickle — a taller, truer moon of profile, outer rim toothed
                    Crescent(P, new Vector2(0.55f, 1.0f), new Vector2(0, 1.44f), -55, 0.16f, 0.02f, 18, tone, bloomed, glass);
                    break;
                case 4: // consuming cradle — a half-ring of spikes under the skull
                    var center = new Vector2(0.5f, 0.75f); var tip = new Vector2(0, 1.48f);
                    Crescent(P, center, tip, -25, 0.360f, 0.03f, 20, 0, bloomed, false);
                    // r is the blade radius from center to tip, about 0.885 here. The spikes sweep
                    // from the tip's angle a0 down to −10°, so the ring follows the blade's outer
                    // edge from its point round to just below horizontal.
                    float r = Vector2.Distance(center, tip), a0 = Mathf.Atan2(tip.y - center.y, tip.x - center.x), a1 = -10 * Mathf.Deg2Rad;
                    for (int i = 0; i < 16; i++)
                    {
                        // Each spike sits at the middle of its sixteenth of the sweep. a0 =
                        // atan2(0.73, −0.5) ≈ 124.4°, so the slices are about 8.4° wide.
                        float a = Mathf.Lerp(a0, a1, (i + 0.5f) / 16f);
                        var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        var p = center + dir * (r + 0.14f);
                        var inner = center + dir * (r + 0.075f);
                        // The width is the arc length of one slice at radius r + 0.14 plus 0.015
                        // of overlap: 1.025 × 0.1466 + 0.015 ≈ 0.165. Height tapers from 0.05 to
                        // 0.02 along the sweep. Rotating by a − 90° turns each box's local Y
                        // outward along dir.
                        P[ovr ? 6 : 2].Box(new Vector3(p.x, p.y, 0), new Vector3((r + 0.14f) * Mathf.Abs(a1 - a0) / 16f + 0.015f, Mathf.Lerp(0.05f, 0.020f, i / 15f), 0.03f), Quaternion.Euler(0, 0, a * Mathf.Rad2Deg - 90));
                        // i % 4 == 1 puts the inner braces at spikes 1, 5, 9 and 13.
                        if (i % 4 == 1)
                            P[2].Box(new Vector3(inner.x, inner.y, 0), new Vector3(0.03f, 0.1f, 0.03f), Quaternion.Euler(0, 0, a * Mathf.Rad2Deg - 90));
                        // At glass craft only spikes 5 and 11 carry gems, set 0.30 out from the
                        // center, beyond the spike tips at r + 0.14.
                        if (glass && (i == 5 || i == 11))
                        {
                            // a gem beyond the spike: two six-sided cones meeting at their bases
                            var q = center + dir * (r + 0.30f);
                            P[6].Prism(new Vector3(q.x, q.y - 0.06f, 0), 0f, 0.04f, 0.06f, 6, 0.5235988f, true);
                            P[6].Prism(new Vector3(q.x, q.y, 0), 0.04f, 0f, 0.10f, 6, 0.5235988f, true);
                        }
                    }
                    break;
                case 5: // heavy billhook — close-cropped point, a back spike to catch
                    Crescent(P, new Vector2(0.62f, 0.72f), new Vector2(0, 1.48f), 0, 0.32f, 0.025f, 18, tone, bloomed, glass);
                    // The second, smaller crescent is the back spike; its tone is 1 only when the
                    // main tone is 1 (design 0) and 0 otherwise.
                    Crescent(P, new Vector2(0.34f, 1.06f), new Vector2(0, 1.42f), 30, 0.15f, 0.02f, 10, tone == 1 ? 1 : 0, bloomed, false, -1f);
                    break;
                case 6: // the ornate nightscythe — flared, toothed
                    Crescent(P, new Vector2(0.66f, 0.68f), new Vector2(0, 1.50f), 2, 0.30f, 0.020f, 22, dark ? 2 : 0, bloomed, glass, 1.0f, true);
                    break;
                default: // all-metal sickle — squared spike above the deep curve
                    Crescent(P, new Vector2(0.60f, 0.70f), new Vector2(0, 1.46f), 6, 0.30f, 0.025f, 18, tone, bloomed, glass);
                    break;
            }
            // Bases 2 and 3 add a back spike. Design 1 gets a single four-sided prism; any other
            // design gets four boxes curving back and down.
            if (b == 2 || b == 3) // the sickle's back spike
            {
                if (d != 1)
                    for (int i = 0; i < 4; i++)
                    {
                        float f = i / 4f;
                        // With f at 0, 0.25, 0.5 and 0.75, x runs from −0.04 to −0.235 while y
                        // drops by f² × 0.18. The last box therefore sits at 1.42 − 0.101 ≈ 1.319,
                        // 0.035 tall and tilted −37.5°.
                        P[3].Box(new Vector3(-0.04f - f * 0.26f, 1.42f - f * f * 0.18f, 0), new Vector3(0.09f, Mathf.Lerp(0.11f, 0.035f, f), 0.04f), Quaternion.Euler(0, 0, -15f - f * 30));
                    }
                else if (d == 1)
                    P[4].Prism(new Vector3(-0.06f, 1.42f, 0), 0.03f, 0f, 0.16f, 4, 0.7853982f, true);
            }

            // crossguard
            if (b == 1)
            {
                P[1].Box(new Vector3(0, 1.38f, 0), new Vector3(0.12f, 0.12f, 0.12f));
                P[2].Box(new Vector3(0, 1.46f, 0), new Vector3(0.10f, 0.05f, 0.10f));
                if (acc) P[7].Prism(new Vector3(0, 1.36f, 0.07f), 0.035f, 0, 0.05f, 4, 0, true); // and on the wheat, the gilt
            }
            else if (b == 5)
            {
                P[9].Box(new Vector3(0, 1.47f, 0), new Vector3(0.17f, 0.14f, 0.16f));
                P[9].Box(new Vector3(0, 1.37f, 0.015f), new Vector3(0.11f, 0.06f, 0.12f));
                // s takes only −1 and 1, so each such loop mirrors one piece to both sides of the
                // axis.
                for (int s = -1; s <= 1; s += 2)
                    P[ovr ? 6 : PDark].Box(new Vector3(s * 0.04f, 1.47f, 0.083f), new Vector3(0.045f, 0.035f, 0.01f)); // ram's eye, lit when crafted
                if (bloomed)
                    for (int s = -1; s <= 1; s += 2)
                        P[9].Prism(new Vector3(s * 0.07f, 1.52f, 0), 0.03f, 0, 0.10f, 4, 0.7853982f, true); // goat's horns
            }
            else
            {
                P[2].Box(new Vector3(0, 1.40f, 0), new Vector3(0.17f, 0.16f, 0.15f));
                P[2].Box(new Vector3(0, 1.53f, 0), new Vector3(0.12f, 0.08f, 0.12f));
                P[2].Box(new Vector3(0, 1.40f, 0.08f), new Vector3(0.11f, 0.11f, 0.03f)); // brace plate on the front
                P[7].Prism(new Vector3(0, 1.36f, 0.095f), 0.045f, 0, 0.07f, 4, 0, true); // and its lit gem
                P[7].Prism(new Vector3(0, 1.31f, 0.095f), 0, 0.045f, 0.05f, 4, 0, true);
                // The cheek bracers are mirrored and tilted 20° inward about Z, and appear only
                // from craft 3 up.
                if (ovr)
                    for (int s = -1; s <= 1; s += 2)
                        P[2].Box(new Vector3(s * 0.11f, 1.43f, 0), new Vector3(0.05f, 0.13f, 0.04f), Quaternion.Euler(0, 0, s * -20)); // cheek bracers
            }

            // grip and butt
            if (b == 6) // the nightscythe: a ring of sixteen rivets and a chain cage
            {
                // Sixteen rivets are spaced 22.5° apart on a 0.24 circle centred at y 1.42, each
                // rotated to point outward along its own angle.
                for (int i = 0; i < 16; i++)
                {
                    float a = i * 22.5f * Mathf.Deg2Rad;
                    P[ovr ? 6 : 2].Box(new Vector3(Mathf.Cos(a) * 0.24f, 1.42f + Mathf.Sin(a) * 0.24f, -0.05f), new Vector3(0.03f, 0.10f, 0.025f), Quaternion.Euler(0, 0, i * 22.5f));
                }
                for (int r = 0; r < 5; r++) // the chain cage around the grip
                    P[8].Box(new Vector3(-0.1f, 1.30f - r * 0.05f, 0.04f), new Vector3(0.025f, 0.04f, 0.012f), Quaternion.Euler(0, r % 2 == 0 ? 0 : 90, 0));
                P[2].Prism(new Vector3(-0.1f, 0.97f, 0.04f), 0.07f, 0.03f, 0.1f, 6, 0, true); // the collar
                P[2].Box(new Vector3(-0.1f, 1.08f, 0.04f), new Vector3(0.035f, 0.02f, 0.035f));
                // The grip stays on index 8 until craft 1, when it moves to index 6.
                P[acc ? 6 : 8].Box(new Vector3(-0.1f, 0.955f, 0.04f), new Vector3(0.025f, 0.03f, 0.025f)); // the grip: chrome once crafted
            }
            else if (acc && b != 1)
            {
                for (int r = 0; r < 5; r++) // the chain cage, once crafted
                    P[8].Box(new Vector3(-0.07f, 1.30f - r * 0.05f, 0.04f), new Vector3(0.025f, 0.04f, 0.012f), Quaternion.Euler(0, r % 2 == 0 ? 0 : 90, 0));
                // The grip block beneath the crafted chain cage goes to index 9 for design 1 and
                // to index 8 otherwise.
                P[d == 1 ? 9 : 8].Box(new Vector3(-0.07f, 1.03f, 0.04f), new Vector3(0.05f, 0.06f, 0.03f));
            }
            // The mesh name encodes base, design and craft, so for example b2, d1, craft 3 is
            // named reaperScythe_b2d1c3.
            return BuildParts(P, $"reaperScythe_b{b}d{d}c{craft}");
        }

        /// <summary>Five lantern patterns — each asks for a silhouette, not just a slip of cloth.</summary>
        static UnityEngine.Mesh[] LanternParts(int b, int d, int craft)
        {
            // The craft flags stack the same way as in ScytheParts; the handle always hangs above
            // a body chosen by b.
            var P = PropBuilders();
            bool acc = craft >= 1, bloomed = craft >= 2, dark = d == 2, ovr = craft >= 3, glass = craft >= 4;
            // handle
            P[8].Box(new Vector3(0, -0.02f, 0), new Vector3(0.10f, 0.03f, 0.03f));
            // Base 4 swaps the solid rod for three chain links that alternate between 0° and 90°
            // about Y.
            if (b == 4)
                for (int i = 0; i < 3; i++)
                    P[8].Box(new Vector3(0, -0.06f - i * 0.045f, 0), new Vector3(0.03f, 0.04f, 0.012f), Quaternion.Euler(0, i % 2 == 0 ? 0 : 90, 0));
            else
                P[8].Box(new Vector3(0, -0.09f, 0), new Vector3(0.03f, 0.1f, 0.03f));
            switch (b)
            {
                case 2: // lantern of the faith
                    P[2].Prism(new Vector3(0, -0.21f, 0), 0.15f, 0, 0.16f, 6, 0, true);
                    P[2].Prism(new Vector3(0, -0.235f, 0), 0.15f, 0.15f, 0.03f, 6, 0, true);
                    P[2].Prism(new Vector3(0, -0.585f, 0), 0.15f, 0.15f, 0.035f, 6, 0, true);
                    // The arms stand at 30° plus 60° steps, so they fall between the corners of
                    // the six-sided cap rather than on them.
                    for (int i = 0; i < 6; i++) // the six chain arms, out to the rim
                    {
                        float a = (i * 60 + 30) * Mathf.Deg2Rad;
                        P[4].Box(new Vector3(Mathf.Cos(a) * 0.125f, -0.41f, Mathf.Sin(a) * 0.125f), new Vector3(0.03f, 0.34f, 0.03f), Quaternion.Euler(0, -i * 60 - 30, 0));
                    }
                    P[PGlass].Prism(new Vector3(0, -0.56f, 0), 0.10f, 0.10f, 0.32f, 6, 0, true);
                    // Design 1 adds a ring below the glow and design 2 adds two pennons; design 0
                    // adds neither.
                    if (d == 1) P[2].Prism(new Vector3(0, -0.42f, 0), 0.155f, 0.155f, 0.025f, 6, 0, true); // shade: a ring below the glow
                    else if (d == 2) // mourning bunting: two black pennons from the iron top
                        for (int s = -1; s <= 1; s += 2) P[2].Box(new Vector3(s * 0.17f, -0.27f, 0), new Vector3(0.03f, 0.07f, 0.03f));
                    if (ovr) foreach (var p in new[] { new Vector3(0.22f, -0.30f, 0), new Vector3(-0.20f, -0.42f, 0.06f), new Vector3(0.04f, -0.50f, -0.21f) })
                        P[6].Box(p, new Vector3(0.035f, 0.035f, 0.035f), Quaternion.Euler(45, 45, 0));
                    break;
                case 3: // iron cage
                    P[9].Box(new Vector3(0, -0.20f, 0), new Vector3(0.24f, 0.17f, 0.23f));
                    P[9].Box(new Vector3(0, -0.29f, 0.02f), new Vector3(0.16f, 0.05f, 0.18f)); // neck plate
                    for (int s = -1; s <= 1; s += 2)
                        P[ovr ? 6 : PDark].Box(new Vector3(s * 0.055f, -0.20f, 0.117f), new Vector3(0.06f, 0.045f, 0.01f)); // glimmer slits in the chamber
                    // Each of three tiers sets four bars around the glass, 0.075 apart vertically
                    // and shortening by 0.02 per tier: 0.22, 0.20, 0.18.
                    for (int r = 0; r < 3; r++)
                    {
                        float y = -0.35f - r * 0.075f;
                        foreach (float z in new[] { -0.10f, 0.10f })
                            P[9].Box(new Vector3(0, y, z), new Vector3(0.22f - r * 0.02f, 0.025f, 0.025f));
                        foreach (float x in new[] { -0.10f, 0.10f })
                            P[9].Box(new Vector3(x, y, 0), new Vector3(0.025f, 0.025f, 0.22f - r * 0.02f));
                    }
                    P[9].Box(new Vector3(0, -0.32f, -0.10f), new Vector3(0.04f, 0.07f, 0.03f)); // click head
                    P[9].Box(new Vector3(0, -0.55f, 0.02f), new Vector3(0.22f, 0.05f, 0.22f));
                    P[PGlass].Box(new Vector3(0, -0.43f, 0), new Vector3(0.16f, 0.2f, 0.16f));
                    if (d == 1)
                        for (int s = -1; s <= 1; s += 2)
                            P[9].Prism(new Vector3(s * 0.1f, -0.13f, 0), 0.035f, 0, 0.12f, 4, 0.7853982f, true); // fin cowl wings
                    break;
                case 4: // grave lantern (round)
                    // Each step places one rib in the XY plane, one in the YZ plane and one girdle
                    // piece in the XZ plane at y −0.38. The result is two crossing meridian rings
                    // and an equator, all on a radius of about 0.15.
                    for (int i = 0; i < 16; i++)
                    {
                        // sixteen ribs over the dome in both planes, plus a girdle ring
                        float a = i * 22.5f * Mathf.Deg2Rad, v = Mathf.Sin(a), h = Mathf.Cos(a);
                        P[4].Box(new Vector3(h * 0.15f, -0.38f + v * 0.15f, 0), new Vector3(0.025f, 0.06f, 0.025f), Quaternion.Euler(0, 0, i * 22.5f));
                        P[4].Box(new Vector3(0, -0.38f + v * 0.15f, h * 0.15f), new Vector3(0.025f, 0.06f, 0.025f), Quaternion.Euler(-i * 22.5f, 0, 0));
                        // Adding 90° to the Y rotation lays each girdle box along its tangent
                        // rather than pointing outward.
                        P[2].Box(new Vector3(h * 0.155f, -0.38f, v * 0.155f), new Vector3(0.06f, 0.025f, 0.025f), Quaternion.Euler(0, -i * 22.5f + 90, 0));
                    }
                    P[PGlass].Prism(new Vector3(0, -0.48f, 0), 0.10f, 0.10f, 0.20f, 8, 0, true);
                    P[2].Box(new Vector3(0, -0.56f, 0), new Vector3(0.14f, 0.03f, 0.03f));
                    for (int s = -1; s <= 1; s += 2)
                        P[2].Box(new Vector3(s * 0.075f, -0.53f, 0), new Vector3(0.03f, 0.06f, 0.03f), Quaternion.Euler(0, 0, s * 20));
                    break;
                default: // miner's lantern — square hood over four posts
                    P[4].Box(new Vector3(0, -0.17f, 0), new Vector3(0.10f, 0.05f, 0.10f)); // pin socket up in the hood
                    if (d == 1)
                        P[2].Prism(new Vector3(0, -0.24f, 0), 0.18f, 0.02f, 0.10f, 4, 0.7853982f, true); // hood turned 45° for shade: its low corner shields the top
                    else P[4].Box(new Vector3(0, -0.215f, 0), new Vector3(0.24f, 0.05f, 0.24f)); // ordinary miner's hood
                    // The four corner posts stand 0.1 off centre on each axis and are lowered to y
                    // −0.38 to hold the glass between hood and base.
                    foreach (var c in new[] { new Vector3(-0.1f, 0, -0.1f), new Vector3(0.1f, 0, -0.1f), new Vector3(-0.1f, 0, 0.1f), new Vector3(0.1f, 0, 0.1f) })
                        P[4].Box(c + new Vector3(0, -0.38f, 0), new Vector3(0.035f, 0.30f, 0.035f));
                    P[4].Box(new Vector3(0, -0.545f, 0), new Vector3(0.26f, 0.05f, 0.26f));
                    P[2].Box(new Vector3(0, -0.565f, 0), new Vector3(0.28f, 0.018f, 0.28f));
                    // With design 1 the top trim is left off, because the turned prism hood takes
                    // its place.
                    if (d != 1) P[2].Box(new Vector3(0, -0.215f, 0), new Vector3(0.26f, 0.018f, 0.26f));
                    P[PGlass].Box(new Vector3(0, -0.38f, 0), new Vector3(0.17f, 0.27f, 0.17f));
                    // The finial heights grow with |x|: 0.05 + 0.08 × 0.3 = 0.074, 0.065 and 0.08
                    // for the three points.
                    if (d == 2) // crown finials
                        foreach (var f in new[] { new Vector3(-0.08f, -0.60f, 0.06f), new Vector3(0.05f, -0.61f, -0.07f), new Vector3(0.10f, -0.595f, 0.09f) })
                            P[12].Box(f, new Vector3(0.03f, 0.05f + Mathf.Abs(f.x) * 0.3f, 0.03f));
                    break;
            }
            if (acc && b != 4) // hasp/cage mouth ring, chrome once crafted
                P[2].Box(new Vector3(0, -0.12f, 0), new Vector3(0.07f, 0.02f, 0.07f));
            // From craft 2 up, the loop hangs below the body: three alternating links from y −0.62
            // down to −0.71, then a turned cube at −0.76 that moves to index 6 from craft 3.
            if (bloomed)
            {
                for (int i = 0; i < 3; i++) // the hanging loop now, at the butt
                    P[8].Box(new Vector3(0, -0.62f - i * 0.045f, 0), new Vector3(0.025f, 0.04f, 0.012f), Quaternion.Euler(0, i % 2 == 0 ? 0 : 90, 0));
                // the hanging loop's iron ring
                P[ovr ? 6 : 2].Box(new Vector3(0, -0.76f, 0), new Vector3(0.05f, 0.05f, 0.05f), Quaternion.Euler(45, 0, 45));
            }
            // Twelve bars, 30° apart on a 0.2 circle at y −0.1, each turned to lie along the
            // circle.
            if (glass) // crowned in pale glass: the recast hang, fit once crafted
                for (int i = 0; i < 12; i++)
                {
                    float a = i * 30 * Mathf.Deg2Rad;
                    P[6].Box(new Vector3(Mathf.Cos(a) * 0.2f, -0.1f, Mathf.Sin(a) * 0.2f), new Vector3(0.05f, 0.015f, 0.015f), Quaternion.Euler(0, -i * 30 + 90, 0));
                }
            // Named like the scythe, for example reaperLantern_b4d2c4.
            return BuildParts(P, $"reaperLantern_b{b}d{d}c{craft}");
        }

        /// <summary>
        /// If building fails partway, every pivot may already hold some gear. The catch removes
        /// those pieces so the plain look shows instead of a half-built kit.
        /// </summary>
        static void SafeReaperGear(HumanoidRig r, HumanoidStyle st, GearLook g)
        {
            try { BuildReaperGear(r, st, g); }
            catch (System.Exception e)
            {
                // Only the seven rig pivots are searched. A missing pivot fails the Unity bool
                // test and is skipped.
                foreach (var parent in new[] { r.head, r.torso, r.hips, r.armL, r.armR, r.legL, r.legR })
                {
                    if (!parent) continue;
                    // Walking children from last to first keeps the remaining indices valid while
                    // matches are removed.
                    for (int i = parent.childCount - 1; i >= 0; i--)
                        if (parent.GetChild(i).name == "ReaperGear") Object.Destroy(parent.GetChild(i).gameObject);
                }
                // Restoring the head model is itself guarded, so a second failure here cannot stop
                // the warning below from being logged.
                try
                {
                    if (ReaperHeadReplaced20(st, g))
                        Attach("ref05_soulreaper_head", r.head, st.scale, st, g, "head");
                }
                catch (System.Exception) { }
                ReaperGearFailed("garb", e);
            }
        }
        static void ReaperGearFailed(string what, System.Exception e)
        {
            // The static flag lets only the first failure log a warning; later failures return
            // silently.
            if (reaperGearWarned) return;
            reaperGearWarned = true;
            Debug.LogWarning("[ReaperGear] " + what + " fell back to the plain look: " + e);
        }

        // ── reaper kit ───
        static void BuildReaperGear(HumanoidRig r, HumanoidStyle st, GearLook g)
        {
            // Nothing is built unless equipment is specified and the body glow has no channel
            // above 0.001.
            if (!g.equipmentSpecified || st.bodyGlow.maxColorComponent > 0.001f) return;
            var holders = new System.Collections.Generic.List<GameObject>();
            // Returns the holder already parented to this pivot, or creates and records one. Chest
            // and gloves on the same arm therefore share one holder.
            GameObject On(Transform pivot)
            {
                foreach (var h in holders) if (h.transform.parent == pivot) return h;
                var created = RigidContainer(pivot, "ReaperGear", st.scale);
                holders.Add(created);
                return created;
            }
            // Skips a null item or a missing pivot. The chest item is resolved once per body part
            // it drapes over, with part and side telling the builders which piece to make.
            void Piece(Transform pivot, Item item, Slot slot, string part, float side)
            {
                if (item == null || !pivot) return;
                var spec = ReferenceEquipmentCatalog.Resolve(item, PlayerClass.Soulreaper, slot);
                if (!spec.Present) return;   // no standing model for this id: no row, nothing inferred
                ReaperPiece(On(pivot), item, spec, slot, part, side, st, g);
            }
            Piece(r.head, g.helmItem, Slot.Helm, "head", 1);
            Piece(r.torso, g.chestItem, Slot.Chest, "torso", 1);
            Piece(r.hips, g.chestItem, Slot.Chest, "hips", 1);  // draping skirt: the mantle descends to the thighs
            Piece(r.armL, g.chestItem, Slot.Chest, "arm", -1); Piece(r.armR, g.chestItem, Slot.Chest, "arm", 1);
            Piece(r.armL, g.handsItem, Slot.Gloves, "arm", -1); Piece(r.armR, g.handsItem, Slot.Gloves, "arm", 1);
            Piece(r.legL, g.feetItem, Slot.Boots, "leg", -1); Piece(r.legR, g.feetItem, Slot.Boots, "leg", 1);
            // Outlines are added only after every piece is in place, once per holder.
            foreach (var h in holders) AddOrnamentOutline(h);
        }

        /// <summary>
        /// Builds one ornament for one item on one body part, then attaches it under the holder
        /// with its materials and an item binding.
        /// </summary>
        static void ReaperPiece(GameObject holder, Item item, ReferenceEquipmentSpec spec, Slot slot, string part, float side, HumanoidStyle st, GearLook g)
        {
            int craft = GearStyle.Craft(item);
            // Base art and design come from the equipment spec; the design clamps into 0..2.
            int b = spec.BaseIndex, d = Mathf.Clamp(spec.Design, 0, 2);
            GearEra era = spec.Era;
            bool skin = IsReaperSkinItem(item);
            // The variant mapping applies when the overhaul is on and the garment is NOT a material skin
            // (skins keep their own base-art palette).
            bool r20 = (Reaper20On || skin) && (slot == Slot.Helm || slot == Slot.Chest);
            // The remap runs before the cache key is made, so cached meshes are keyed by the
            // remapped b and d.
            if (r20 && !skin) ReaperVariant20(ref b, ref d, era);
            // The ward cloak replaces only the chest pieces, on a shroud-powered item or when the ward is forced on.
            bool ward = r20 && !skin && slot == Slot.Chest &&
                        (item.power == Power.GravewardShroud || reaperWard20);
            // Every input that changes geometry is in the key, for example
            // "reaper|Chest|arm|-1|b2|d1|…", ending in "|skin", "|r20w", "|r20" or nothing, so
            // differing builds never share a mesh.
            string key = "reaper|" + slot + "|" + part + "|" + side + "|b" + b + "|d" + d + "|" + era + "|" + craft
                             + (r20 ? (skin ? "|skin" : (ward ? "|r20w" : "|r20")) : "");
            // A null result is cached too, so a combination that builds no mesh is not rebuilt on
            // every call.
            if (!ornamentMeshes.TryGetValue(key, out var mesh))
            {
                var o = new Orn { side = side };
                // Crowns20 is static and is switched on only for the variant path. Restoring it in
                // the finally keeps a thrown builder from leaving it on for later calls.
                bool crownsSaved = Crowns20;
                if (r20) { o.craft = craft; Crowns20 = true; }    // reuse the dark-room soft-aureole path
                try
                {
                    switch (slot)
                    {
                        case Slot.Helm: if (r20) Hood20(o, b, d, craft, era, skin); else ReaperHood(o, b, d, craft, era); break;
                        case Slot.Chest: if (r20) Mantle20(o, part, b, d, craft, era, ward, skin); else ReaperMantle(o, part, b, d, craft, era); break;
                        case Slot.Gloves: ReaperGrip(o, b, d, craft, era); break;
                        case Slot.Boots: ReaperTread(o, b, d, craft, era); break;
                    }
                }
                finally { Crowns20 = crownsSaved; }
                // Build returns the channel layout alongside the mesh; the layout is stored only
                // for a real mesh, because it is keyed by the mesh itself.
                mesh = o.Build(key, out var chans);
                ornamentMeshes[key] = mesh;
                if (mesh) ornamentChannels[mesh] = chans;
            }
            if (!mesh) return;
            var channels = ornamentChannels[mesh];
            string slotName = SlotString(slot);
            // The glow colour is worked out per slot and passed with the channels so the materials
            // can be made for this era, slot and craft.
            var mats = ChannelMaterials(channels, era, slotName, st, g, ReaperGlow(slotName, g), craft);
            var obj = Art.MeshObject("Ornament", mesh, mats, holder.transform);
            obj.AddComponent<ReferenceItemVisual>().Bind(item, slot, key);
        }

        /// <summary>Reaper kit glow — from the rendered effect. Only a glow above 0.05 in its
        /// brightest channel tints the kit, normalised to full strength; otherwise the kit's teal.</summary>
        static Color ReaperGlow(string slot, GearLook g)
        {
            // For example, a glow of (0.2, 0.1, 0) has a maximum of 0.2 and becomes (1, 0.5, 0,
            // 1). A glow of (0.04, 0.02, 0) is below the threshold and gives Teal.
            var c = SlotGlow(slot, g);
            if (c.maxColorComponent > 0.05f)
            {
                float m = c.maxColorComponent;
                return new Color(c.r / m, c.g / m, c.b / m, 1);
            }
            return SoulreaperKit.Teal;
        }

        // ── shared geometry vocabulary ───────────────────────────────────────
        /// <summary>A ring of n boxes around the center, each a little longer than its arc so neighbours overlap.</summary>
        static void HaloRing(Orn o, int c, Vector3 center, float r, float h, float t, int n = 16)
        {
            // Each box is 10% longer than its share of the circle. With r 0.2 and n 16, that is 2π
            // × 0.2 / 16 × 1.1 ≈ 0.086.
            float len = Mathf.PI * 2 * r / n * 1.10f;
            for (int i = 0; i < n; i++)
            {
                float a = i * 360f / n;
                // Rotating by a about Z lays each box's long Y side along the tangent at its
                // angle.
                o.Box(c, center + new Vector3(Mathf.Cos(a * Mathf.Deg2Rad) * r, Mathf.Sin(a * Mathf.Deg2Rad) * r, 0),
                    new Vector3(h, len, t), new Vector3(0, 0, a));
            }
        }
        /// <summary>
        /// Places alternating wide and narrow links from a to b inclusive; n is at least 1, so both
        /// ends always get a link.
        /// </summary>
        static void ChainLine(this Orn o, int c, Vector3 a, Vector3 b, int glowEvery = 0)
        {
            var d = b - a;
            // Links fall about 0.052 apart; a 0.26 span gives n = 5 and six links.
            int n = Mathf.Max(1, Mathf.RoundToInt(d.magnitude / 0.052f));
            // The angle uses only x and y, so any z difference between the ends does not tilt the
            // links.
            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            for (int i = 0; i <= n; i++)
            {
                var p = Vector3.Lerp(a, b, (float)i / n);
                // With glowEvery 3, links 2, 5, 8 and so on take channel 3; at 0 every link keeps
                // channel c.
                int cc = glowEvery > 0 && i % glowEvery == glowEvery - 1 ? 3 : c;
                o.Box(cc, p,
                    i % 2 == 0 ? new Vector3(0.0598f, 0.028f, 0.012f) : new Vector3(0.0494f, 0.020f, 0.030f),
                    new Vector3(0, 0, ang));
            }
        }
    }
}
