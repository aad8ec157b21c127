/*
 * Gives a spellcaster enemy a mirror-image trick and defines how totem and self-destructing
 * enemies look and behave. MirrorImage spawns three one-hit decoys around the player and may swap
 * the caster onto one of their spots. BuildTotem picks either the element post or, from
 * StarfallWastes onward, BuildLateTotem's per-world icon; both leave the floating gem in totemGem.
 * TotemTick reads totemGem each frame to animate it, and drives its once-a-second ally buff and
 * the fire totem's four-second flare through the pulseT and pyreT timers. Detonate resolves an
 * area blast sized by BlastR.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// An enemy: a Unit with an AI state machine.
    /// </summary>
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Puts three decoys on a ring 5 to 8 units from the target and may move the caster onto
        /// one of them, so the player cannot tell which is real.
        /// </summary>
        void MirrorImage(Player target)
        {
            Hud.Float(Pos + Vector3.up * (height + 0.8f), "MIRROR IMAGE",
                      Art.Hex("d8a8ff"), 1.1f);
            Snd("teleport", 0.8f);
            // Slot 0 holds the caster's own position so that the swap index below can mean staying
            // put.
            var spots = new List<Vector3> { Pos };
            for (int i = 0; i < 3; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                Vector3 p = target.Pos + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a))
                          * UnityEngine.Random.Range(5f, 8f);
                // Each decoy position is pulled back by Nav.ClampTeleport when safe navigation is
                // on, then passed through World.Resolve with the caster's radius.
                if (Nav.SafeOn) p = Nav.ClampTeleport(target.Pos, p, NavSize.S);
                p = World.Resolve(p, radius);
                spots.Add(p);
                // Decoys copy the caster's display name, rare scale and half its glow so they read
                // as the same enemy. With 1 hp, 40% of its damage and no xp, they cost one hit to
                // clear and give no reward.
                var e = Spawn(EnemyKind.Wraith, p, level, false, false);
                e.illusion = true;
                e.illusionLife = RmWideAfter;
                e.maxHp = e.hp = 1;
                e.dmg = dmg * 0.4f;
                e.xpValue = 0;
                e.displayName = displayName;
                if (e.visual) e.visual.localScale = Vector3.one * Rare(rareId).scale;
                e.SetGlow(Rare(rareId).glow * 0.5f);
                // Aggro is called at once so the decoys act immediately instead of waiting in an
                // idle state.
                e.Aggro();
                Fx.Magic(p + Vector3.up, Art.Hex("b48cff"), 16, 0.6f, 1.5f);
            }
            // Swap: every illusion is a potential seat (index 0 = "stay planted").
            int swap = UnityEngine.Random.Range(0, 4);
            // Random.Range on ints excludes the upper bound, so swap is 0 to 3: a 1-in-4 chance of
            // staying and a 1-in-4 chance for each decoy spot.
            if (swap > 0)
            {
                Fx.Magic(Pos + Vector3.up, Art.Hex("b48cff"), 20, 0.6f, 1.5f);
                // The caster takes that decoy's spot while the decoy stays there too, and the
                // caster's old spot in spots[0] is left empty.
                transform.position = spots[swap];
                ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("b48cff"), 1.4f,
                                  0.14f, false);
            }
        }
        /// <summary>
        /// Builds the early totem: a hexagonal post, four outward-tilted fangs, a globe, a glowing
        /// gem and a point light, all parented to visual.
        /// </summary>
        void BuildTotem()
        {
            // Late-world totems reflect their lands; the early totems keep the
            // elemental post.
            if ((int)World.Map >= (int)MapId.StarfallWastes)
            { BuildLateTotem(); return; }
            // Frost, fire and poison use their element colour; any other element falls back to one
            // fixed colour. TotemTick repeats this same choice for its pulse effects.
            Element e = def.element;
            Color c = e == Element.Frost ? Elements.Color(Element.Frost)
                    : e == Element.Fire ? Elements.Color(Element.Fire)
                    : e == Element.Poison ? Elements.Color(Element.Poison)
                    : Art.Hex("ff5a3a");
            var m = new MeshBuilder().Tex(32);
            // Sub selects the submesh, and the material array passed to MeshObject is indexed the
            // same way: submesh 0 gets the element-dependent stone or wood, submesh 1 gets
            // plaster.
            m.Sub(0);                                        // post (material 0: wood/rock)
            m.Prism(Vector3.zero, 0.32f, 0.26f, 1.9f, 6, 0, true);
            // Frost: glyph ring in a layered iced base; fire/poison: fanged column.
            if (e == Element.Frost)
                m.Prism(new Vector3(0, 0.25f, 0), 0.62f, 0.62f, EmergeDur, 8, 0, true);
            // Four fangs at 90-degree steps around a 0.38 radius. Each is tilted 25 degrees
            // outward through the sin/cos of its own angle; for i = 0 the angle is 0, so the box
            // sits at x = 0.38 with a roll of -25 degrees.
            for (int i = 0; i < 4; i++)
            {
                float ga = i * Mathf.PI / 2f;
                m.Box(new Vector3(Mathf.Cos(ga) * 0.38f, 1.55f, Mathf.Sin(ga) * 0.38f),
                      new Vector3(0.12f, 0.5f, 0.12f),
                      Quaternion.Euler(Mathf.Sin(ga) * 25f, 0, -Mathf.Cos(ga) * 25f));
            }
            m.Sub(1);                                        // globe (material 1: plaster)
            m.Blob(new Vector3(0, 2.05f, 0), new Vector3(0.3f, 0.3f, 0.3f), 33, 0.15f, false);
            // Frost posts use frostrock and fire posts obsidian; poison and every other element
            // use wood.
            string wmat = e == Element.Frost ? "frostrock"
                        : (e == Element.Fire ? "obsidian" : "wood");
            var tot = Art.MeshObject("totem", m.Build("totem" + e), new[]
            {
                Art.Mat(wmat),
                Art.Mat("plaster", Art.Hex("e8dcc0"), null, 0.05f),
            }, visual, Vector3.zero);
            Art.AddOutline(tot, 0.04f);
            var gem = new MeshBuilder();
            gem.Blob(Vector3.zero, new Vector3(0.18f, 0.26f, 0.18f), 34, 0.05f, false);
            // The gem is a separate mesh so TotemTick can spin and bob it alone. Its emission is
            // three times the base colour, so it glows above the rest of the totem.
            totemGem = Art.MeshObject("gem", gem.Build("totemGem"),
                Art.Mat("white", c, new Color(c.r * 3f, c.g * 3f, c.b * 3f), 0.05f), visual,
                Vector3.up * 2.55f, false).transform;
            // The light is added to the visual object itself, takes the gem's colour and casts no
            // shadows.
            var l = visual.gameObject.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = 6f;
            l.intensity = 1.6f;
            l.shadows = LightShadows.None;
        }

        /// <summary>Per-world late totems (Starfall onward): an icon of the
        /// land, in its accent colour, that does not convert the kind's element tag.</summary>
        void BuildLateTotem()
        {
            // Each case fills the stem submesh 0 and the icon submesh 1, then sets mw, mg and
            // gemC. Every branch, default included, assigns all three before the shared gem and
            // light code runs.
            var m = new MeshBuilder().Tex(32);
            Material mw, mg;                                 // stem / globe materials
            Color gemC;
            switch (World.Map)
            {
                case MapId.StarfallWastes:
                    m.Sub(0); m.Prism(Vector3.zero, 0.42f, 0.12f, 2.6f, 4, Mathf.PI / 4f, true);
                    m.Sub(1);                                // meteor shards
                    for (int i = 0; i < 4; i++)
                    {
                        float ga = i * Mathf.PI / 2f;
                        m.Box(new Vector3(Mathf.Cos(ga) * 0.5f, 0.15f, Mathf.Sin(ga) * 0.5f),
                              new Vector3(0.22f, 0.3f, 0.22f));
                    }
                    mw = Art.Mat("ice", Art.Hex("d0c8e0"), new Color(0.15f, 0.12f, 0.25f), 0.8f);
                    mg = Art.Mat("rock", Art.Hex("9a8e80")); gemC = Art.Hex("ffe08a"); break;
                case MapId.GloomrootHollow:
                    m.Sub(0); m.Prism(Vector3.zero, 0.22f, 0.16f, 1.6f, 6, 0, true);
                    m.Sub(1);                                // tangled fungal cap
                    for (int i = 0; i < 5; i++)
                    {
                        float ga = i * 1.26f;
                        m.Blob(new Vector3(Mathf.Cos(ga) * 0.32f, 1.5f + (i % 2) * 0.25f,
                                           Mathf.Sin(ga) * 0.32f),
                               Vector3.one * (0.26f + (i % 3) * 0.06f), 70 + i, 0.12f, false);
                    }
                    mw = Art.Mat("plaster", Art.Hex("b8c8b0"));
                    mg = Art.Mat("cloth", Art.Hex("4a8a70"), new Color(0.05f, 0.35f, 0.25f), 0.05f);
                    gemC = Art.Hex("b0ffe0"); break;
                case MapId.StormspireHeights:
                    m.Sub(0); m.Prism(Vector3.zero, 0.3f, 0.18f, 2.4f, 4, 0, true);
                    m.Sub(1);                                // humming rings
                    for (int i = 0; i < 3; i++)
                        m.Prism(new Vector3(0, 0.6f + i * 0.6f, 0), 0.42f - i * 0.06f,
                                0.42f - i * 0.06f, 0.08f, 8, 0, true);
                    mw = Art.Mat("metal", Art.Hex("6a7080"));
                    mg = Art.Mat("metal", Art.Hex("a8b0c0"), new Color(0.1f, 0.2f, 0.4f), 0.05f);
                    gemC = Art.Hex("bfe8ff"); break;
                case MapId.FallenHeaven:                     // a lone broken star on a gold plinth
                    m.Sub(0); m.Prism(Vector3.zero, 0.6f, 0.5f, 1.2f, 8, 0, true);
                    m.Sub(1);
                    // Ten spokes are spaced by tenths of a turn and i == 3 is skipped, so nine
                    // spokes remain and the star looks broken. Each spoke is yawed by its own
                    // angle so it points outward.
                    for (int i = 0; i < 10; i++)
                    {
                        if (i == 3) continue;
                        float ga = i / 10f * Mathf.PI * 2f;
                        m.Box(new Vector3(Mathf.Cos(ga) * 0.7f, 2f, Mathf.Sin(ga) * 0.7f),
                              new Vector3(0.14f, 0.14f, 0.45f),
                              Quaternion.Euler(0, -ga * Mathf.Rad2Deg, 0));
                    }
                    mw = Art.Mat("rock", Art.Hex("f0e8dc"));
                    mg = Art.Mat("white", Art.Hex("ffe08a"), new Color(2.2f, 1.9f, 0.7f), 0.05f);
                    gemC = Art.Hex("ffe08a"); break;
                case MapId.WyrmspinePeaks:
                    m.Sub(0); m.Prism(Vector3.zero, 0.55f, 0.45f, 1.6f, 6, 0, true);
                    m.Sub(1);                                // a dragon's skull
                    m.Blob(new Vector3(0, 1.9f, 0), new Vector3(0.55f, 0.45f, 0.7f), 87, 0.08f, false);
                    m.Prism(new Vector3(-0.35f, 2.1f, 0), 0.08f, 0.01f, 0.6f, 4, 0, true);
                    m.Prism(new Vector3(0.35f, 2.1f, 0), 0.08f, 0.01f, 0.6f, 4, 0, true);
                    mw = Art.Mat("rock", Art.Hex("5a5a62"));
                    mg = Art.Mat("rock", Art.Hex("e8dcc0"), new Color(0.8f, 0.3f, 0.05f), 0.05f);
                    gemC = Art.Hex("ff7a2a"); break;
                case MapId.HellforgeBastion:                 // altar with a forge-crown cap
                    m.Sub(0); m.Box(new Vector3(0, 0.45f, 0), new Vector3(1.1f, 0.9f, 0.9f));
                    m.Sub(1);
                    m.Box(new Vector3(0, 1.05f, 0), new Vector3(1.5f, 0.3f, 0.6f));
                    m.Box(new Vector3(0.85f, 1.05f, 0), new Vector3(0.4f, 0.18f, 0.3f));
                    mw = Art.Mat("rock", Art.Hex("5a4a48"));
                    mg = Art.Mat("metal", Art.Hex("3a3438"), new Color(1.8f, 0.6f, 0.08f), 0.05f);
                    gemC = Art.Hex("ff7a2a"); break;
                case MapId.SandsOfAeon:                      // an hourglass of gold sand
                    m.Sub(0);
                    m.Prism(Vector3.zero, 0.6f, 0.5f, 1.3f, 6, 0, true);
                    m.Prism(new Vector3(0, 1.3f, 0), 0.9f, 0.9f, 0.12f, 12, 0, true);
                    m.Sub(1);
                    // m.xf is a transform applied to the shapes added after it. It is reset to
                    // identity once the tilted sand box is built, or later shapes would inherit
                    // the 35-degree tilt.
                    m.xf = Matrix4x4.TRS(new Vector3(0, 1.42f, 0), Quaternion.Euler(0, 0, -35),
                                         Vector3.one);
                    m.Box(new Vector3(0, 0.5f, 0), new Vector3(0.08f, 1f, 0.3f));
                    m.xf = Matrix4x4.identity;
                    mw = Art.Mat("rock", Art.Hex("d8c08a"));
                    mg = Art.Mat("white", Art.Hex("ffe08a"), new Color(2f, 1.6f, 0.5f), 0.05f);
                    gemC = Art.Hex("ffe08a"); break;
                case MapId.MidnightCarnival:                 // a jester's-cap box on a carnival frame
                    m.Sub(0); m.Box(new Vector3(0, 0.6f, 0), new Vector3(1.2f, 1.2f, 0.8f));
                    m.Sub(1);
                    for (int i = 0; i < 5; i++)              // cap points
                        m.Prism(new Vector3(-0.44f + i * SquashDur, TallyWalk, 0),
                                0.08f, 0.08f, 0.5f + i * 0.15f, 6, 0, true);
                    m.Blob(new Vector3(0, 2.2f, 0), Vector3.one * 0.26f, 85, 0.05f, false);  // bell
                    mw = Art.Mat("wood", Art.Hex("8a2a3a"));
                    mg = Art.Mat("metal", Art.Hex("e8c860"), new Color(0.4f, 0.3f, 0.06f), 0.05f);
                    gemC = Art.Hex("d86aff"); break;
                case MapId.ThornheartJungle:                 // a heart pierced by four spears
                    m.Sub(0); m.Prism(Vector3.zero, 0.6f, 0.45f, 1.8f, 7, 0, true);
                    // Angles of 1.57 rad put the four spears roughly a quarter turn apart. Each
                    // spear is placed and tilted 50 degrees through xf, so the prism itself is
                    // built at the origin.
                    for (int i = 0; i < 4; i++)
                    {
                        float ga = i * 1.57f;
                        m.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(ga) * 0.45f, 0.9f,
                                             Mathf.Sin(ga) * 0.45f),
                             Quaternion.Euler(Mathf.Sin(ga) * 50f, 0, -Mathf.Cos(ga) * 50f),
                             Vector3.one);
                        m.Prism(Vector3.zero, 0.08f, 0.01f, 0.6f, 4, 0, true);
                    }
                    // The reset must come before the heart is added, or the heart would take the
                    // last spear's tilt and offset.
                    m.xf = Matrix4x4.identity;
                    m.Sub(1); m.Blob(new Vector3(0, 2f, 0), new Vector3(0.6f, 0.35f, 0.6f),
                                     83, 0.1f, false);       // the heart
                    mw = Art.Mat("bark", Art.Hex("4a3a24"));
                    mg = Art.Mat("white", Art.Hex("ff6ad8"), new Color(1.6f, 0.3f, 1.2f), 0.05f);
                    gemC = Art.Hex("ff6ad8"); break;
                case MapId.StarweaveObservatory:             // an armillary sphere
                    m.Sub(0);
                    for (int i = 0; i < 3; i++)
                    {
                        // Steps of 2.094 rad give three legs about a third of a turn apart, each
                        // leaning 15 degrees.
                        float ga = i * 2.094f;
                        m.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(ga) * 0.4f, 0, Mathf.Sin(ga) * 0.4f),
                             Quaternion.Euler(Mathf.Sin(ga) * 15f, 0, -Mathf.Cos(ga) * 15f),
                             Vector3.one);
                        m.Prism(Vector3.zero, 0.07f, 0.05f, 2f, 5, 0, true);
                    }
                    m.xf = Matrix4x4.identity;
                    m.Sub(1); m.Prism(new Vector3(0, 2f, 0), 0.5f, 0.5f, 0.12f, 12, 0, true);
                    mw = Art.Mat("metal", Art.Hex("b89a50"), new Color(0.2f, 0.15f, 0.04f), 0.05f);
                    mg = Art.Mat("white", Art.Hex("e8e0ff"), new Color(1.2f, 1.1f, 2.4f), 0.05f);
                    gemC = Art.Hex("b8a8ff"); break;
                case MapId.TidewreckShoals:                  // a salvaged mast with a spiral horn
                    m.Sub(0); m.Prism(Vector3.zero, 0.22f, 0.18f, 2.6f, 6, 0, true);
                    m.Box(new Vector3(0.4f, 2.4f, 0), new Vector3(1f, 0.14f, 0.14f));  // mast yard
                    m.Sub(1); m.Blob(new Vector3(0.75f, 1.8f, 0), new Vector3(0.36f, 0.46f, 0.36f),
                                     81, 0.06f, false);      // conch crystal
                    mw = Art.Mat("wood", Art.Hex("5a4030"));
                    mg = Art.Mat("metal", Art.Hex("3aa8a0"), new Color(0.1f, 0.5f, 0.5f), 0.05f);
                    gemC = Art.Hex("3ad8e8"); break;
                case MapId.SleepingGiants:                   // an alarm bell on a stone hill
                    m.Sub(0); m.Prism(Vector3.zero, 0.65f, 0.4f, 2.4f, 5, 0, true);
                    m.Sub(1); m.Box(new Vector3(0, 1.4f, 0.42f), new Vector3(0.4f, 0.7f, 0.1f));
                    mw = Art.Mat("rock", Art.Hex("8a8478"));
                    mg = Art.Mat("white", Art.Hex("ffb04a"), new Color(1.2f, 0.6f, 0.1f), 0.05f);
                    gemC = Art.Hex("ffb04a"); break;
                case MapId.HollowcrownNecropolis:            // a skull flame in a bell jar
                    m.Sub(0); m.Prism(Vector3.zero, 0.55f, 0.45f, 1.2f, 6, 0, true);
                    m.Prism(new Vector3(0, 1.2f, 0), 0.3f, 0.3f, 0.5f, 6, 0, true);
                    m.Sub(1);
                    m.Prism(new Vector3(0, 1.7f, 0), 0.35f, 0.75f, 0.45f, 8, 0, true);  // jar
                    mw = Art.Mat("rock", Art.Hex("d8d4c8"));
                    mg = Art.Mat("metal", Art.Hex("3a4048"), new Color(0.05f, 0.3f, 0.3f), 0.05f);
                    gemC = Art.Hex("5ff0e0"); break;
                case MapId.PetalfallShrines:                 // a red torii with a jade gem
                    m.Sub(0);
                    m.Prism(new Vector3(-0.6f, 0, 0), 0.12f, 0.1f, 2.3f, 6, 0, true);
                    m.Prism(new Vector3(0.6f, 0, 0), 0.12f, 0.1f, 2.3f, 6, 0, true);
                    m.Box(new Vector3(0, 2.3f, 0), new Vector3(1.6f, 0.16f, 0.24f));
                    m.Sub(1); m.Blob(new Vector3(0, 1.55f, 0), new Vector3(0.38f, 0.5f, 0.38f),
                                     77, 0.06f, false);      // shrine gem
                    mw = Art.Mat("wood", Art.Hex("d8403a"));
                    mg = Art.Mat("metal", Art.Hex("c89a5a"), new Color(0.2f, 0.12f, 0.04f), 0.05f);
                    gemC = Art.Hex("ffc0d8"); break;
                case MapId.AurumSanctum:                     // a stela with an awakened star
                    m.Sub(0);
                    m.Prism(Vector3.zero, 0.5f, 0.42f, 1.6f, 8, 0, true);
                    m.Prism(new Vector3(0, 1.6f, 0), 0.75f, 0.75f, 0.14f, 12, 0, true);
                    m.Sub(1); m.Box(new Vector3(0, 2.05f, 0), new Vector3(0.08f, 0.8f, 0.5f));
                    mw = Art.Mat("plaster", Art.Hex("ece4d4"));
                    mg = Art.Mat("metal", Art.Hex("e8b84a"), new Color(0.4f, 0.28f, 0.06f), 0.05f);
                    gemC = Art.Hex("ffe08a"); break;
                default:                                    // an obsidian slab with an inlaid glyph
                    m.Sub(0); m.Box(new Vector3(0, 1.2f, 0), new Vector3(0.8f, 2.4f, 0.4f));
                    m.Sub(1);
                    m.Box(new Vector3(0, 1.2f, 0.21f), new Vector3(0.06f, 2f, 0.02f));
                    m.Box(new Vector3(0.18f, 1.6f, 0.21f), new Vector3(0.3f, 0.05f, 0.02f));
                    mw = Art.Mat("obsidian", Art.Hex("4a4458"), new Color(0.05f, 0.02f, 0.08f), 0.05f);
                    mg = Art.Mat("white", Art.Hex("d8c8f0"), new Color(0.9f, 0.7f, 1.2f), 0.05f);
                    gemC = Art.Hex("d8c8f0"); break;
            }
            // The mesh name includes the map so each world's totem mesh is named distinctly; mw
            // and mg fill submeshes 0 and 1 in order.
            Art.AddOutline(Art.MeshObject("totem", m.Build("lateTotem" + World.Map), new[] { mw, mg }, visual, Vector3.zero), 0.04f);
            var gemL = new MeshBuilder();
            gemL.Blob(Vector3.zero, new Vector3(0.18f, 0.26f, 0.18f), 34, 0.05f, false);
            // Same gem as the early totem but with twice the base colour as emission instead of
            // three times, and a dimmer light below.
            totemGem = Art.MeshObject("gem", gemL.Build("totemGem"),
                Art.Mat("white", gemC, new Color(gemC.r * 2f, gemC.g * 2f, gemC.b * 2f), 0.05f), visual,
                Vector3.up * 2.55f, false).transform;
            var lb = visual.gameObject.AddComponent<Light>();
            lb.type = LightType.Point;
            lb.color = gemC;
            lb.range = 6f;
            lb.intensity = 1.3f;
            lb.shadows = LightShadows.None;
        }
        /// <summary>
        /// Runs the totem each frame. It stays rooted, animates its gem, and only acts while the
        /// target is within 16 units.
        /// </summary>
        void TotemTick(float dt, Player target)
        {
            // Velocity and knockback are cleared every tick, so hits can never shove the totem.
            vel = Vector3.zero; knockVel = Vector3.zero;
            if (totemGem)                               // sparse steps, the world's one float
            {
                // Floor(Time.time * 8) changes the yaw only eight times a second, which gives
                // stepped rather than smooth rotation.
                totemGem.localRotation = Quaternion.Euler(0, Mathf.Floor(Time.time * 8f) * RmWideAfter, 0);
                // Round(sin * 2) is one of -2 to 2, so after dividing by 16 the gem sits at one of
                // five heights between 2.425 and 2.675.
                totemGem.localPosition = Vector3.up * (2.55f + Mathf.Round(Mathf.Sin(Time.time * 3f) * 2f) / 16f);
            }

            bool near = target && (target.Pos - Pos).magnitude < 16f;
            // Once the target leaves range the totem drops to Idle and skips its pulse and flare
            // timers. When the target comes back, Aggro fires again.
            if (!near) { st = S.Idle; return; }
            if (st == S.Idle) Aggro();
            Element el = def.element;
            Color c = el == Element.Frost ? Elements.Color(Element.Frost)
                    : el == Element.Fire ? Elements.Color(Element.Fire)
                    : el == Element.Poison ? Elements.Color(Element.Poison)
                    : Art.Hex("ff5a3a");
            // pulseT is reset to 1 second after each pulse, so allies are buffed once per second
            // while the target stays in range.
            pulseT -= dt;                               // one readable beat per second
            if (pulseT <= 0)
            {
                pulseT = 1f;
                Fx.Ring(Pos, c, 0.5f, 18, 7.5f);
                Snd(el == Element.Frost ? "ice" : (el == Element.Poison ? "water"
                    : el == Element.Physical ? "heavy" : "fire"), 0.2f);
                // Buffs every live non-totem enemy within 8 units. Frost sets wardT, and every
                // other element sets empowerT and raises howlT to at least 1.3. At 1.3 seconds the
                // buff outlasts the one-second beat, so it never lapses between pulses.
                foreach (var e in Enemy.Active)             // the circle's gift
                {
                    if (e == this || e.dead || e.kind == EnemyKind.Totem) continue;
                    if ((e.Pos - Pos).magnitude > 8f) continue;
                    if (el == Element.Frost) e.wardT = 1.3f;
                    else { e.empowerT = 1.3f; e.howlT = Mathf.Max(e.howlT, 1.3f); }
                    // Six small sparks at k/5 = 0, 0.2 and so on up to 1 trace a line from the
                    // totem's top to each buffed enemy.
                    for (int k = 0; k <= 5; k++)
                        Fx.Magic(Vector3.Lerp(Pos + Vector3.up * 2.4f,
                                 e.Pos + Vector3.up * e.height, k / 5f),
                                 c, 1, 0.05f, 0.2f);
                }
            }
            // Only fire totems flare: every 4 seconds a 5-radius telegraph resolves into a
            // damaging blast.
            if (el == Element.Fire)                     // a flare erupts around the totem
            {
                pyreT -= dt;
                if (pyreT <= 0)
                {
                    pyreT = 4f;
                    // The position is captured when the telegraph starts, and the callback returns
                    // early if the totem died before it resolved.
                    Vector3 at = Pos;
                    Telegraph.Circle(at, 5f, 1.1f, TgColor, () =>
                    {
                        if (dead) return;
                        ImpactFlash.Spawn(at + Vector3.up * 2f, c, 1.8f, 0.15f);
                        Fx.Ring(at, c, 1f, 30, 9f, true);
                        Fx.Fire(at, 24, 4f, 2f, 0.2f);
                        Snd("fire", 0.6f);
                        Combat.Circle(at, 5f, Team.Enemy, u =>
                            DealDamage(u, dmg, u.Pos - at, 7f));
                    }, this);
                }
            }
        }
        /// <summary>
        /// Elite blasts reach 3.4 units, normal ones 2.8.
        /// </summary>
        float BlastR { get { return elite ? 3.4f : 2.8f; } }

        /// <summary>
        /// Blows the unit up. Fire shoots up flames, and every other element leaves a slowing
        /// poison ground field sized from the blast radius. Every unit in range is then hit.
        /// </summary>
        void Detonate(bool byPlayer)
        {
            Color c = Elements.Color(def.element);
            Vector3 p = Pos;
            float r = BlastR;
            ImpactFlash.Spawn(p + Vector3.up, c, 2.4f, 0.2f);
            if (def.element == Element.Fire)
            {
                Fx.FireSpray(p, Vector3.up, 30, 10f, 0.4f, 0.3f);
                Snd("fire", 0.6f);
            }
            else
            {
                Fx.Smoke(p + Vector3.up * 0.6f, 24, 1.4f,
                         new Color(0.45f, 0.85f, 0.25f, 0.7f));
                var f = GroundField.Spawn(p, r * 0.7f, dmg * 0.3f, 4f, Element.Poison, Team.Enemy, this);
                f.slow = 0.4f;
            }
            Fx.Ring(p, c, 0.5f, 24, 7f);
            Fx.Burst(p + Vector3.up * 0.4f, c, 20, 8f, 0.14f, 0.5f, 0.6f);
            Snd("boom", 0.7f);

            // Hits on other enemies are credited to the player when one exists.
            Player me = Player.I;
            if (me && (me.Pos - p).magnitude < 14f) PixelCamera.Shake(0.3f);
            // The unit list is copied with ToArray before the loop, because Damage may change
            // Unit.All while it is being walked.
            foreach (var u in Unit.All.ToArray())
            {
                if (!u || u.dead || u == this) continue;
                if (u is TrainingDummy) continue;
                // Distance is measured flat on the ground and compared with the blast radius plus
                // the target's radius. With r = 2.8 and a 0.5-radius unit, a hit lands up to 3.3
                // units away.
                Vector3 d = u.Pos - p; d.y = 0;
                if (d.magnitude > r + u.radius) continue;
                bool foe = u.team == Team.Enemy;
                // A detonation set off by the player hurts only enemies. Otherwise it also hits
                // the player and other non-enemy units, for 2x damage instead of the 2.5x that
                // enemies take.
                if (byPlayer && !foe) continue;
                var h = new Hit { amount = foe ? dmg * 2.5f : dmg * 2f, dir = d, knock = 8f,
                                  element = def.element, sfx = "" };
                // Fire adds a burn of a quarter of dmg per second for 3 seconds; every other
                // element adds a 0.5 slow for 2.5 seconds.
                if (def.element == Element.Fire) { h.burnDps = dmg * 0.25f; h.burnDur = 3f; }
                else { h.slow = 0.5f; h.slowDur = 2.5f; }
                // Enemy victims name the player as the source when a player exists, so those kills
                // are credited to the player.
                h.source = foe && me ? (Unit)me : this;
                u.Damage(h);
            }
        }
    }
}
