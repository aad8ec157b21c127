/*
 * Picks one of fifteen outfit recipes by `style` and emits its pieces as calls on the six `AwCut`
 * builders passed in (`T`, `H`, `C`, `A`, `L` and `F`), naming colours by string keys such as
 * "main", "trim" or "glow". Each branch first makes its unconditional calls, then runs separate
 * if-blocks for `t >= 1`, `t >= 2` and `t >= 3`. None of these is an else, so a higher `t` keeps
 * every lower-tier piece and adds more on top. A final `m > 0` block adds an `AwKiRibbons` call on
 * `C` and an `AwDisc` call on `F`. `str`, `discStr` and `glow` are computed once from `m` and `t`
 * before the switch and are shared by all branches.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        // Chest, hip, cape, arm, leg and aura parts for one outfit style, by tier and energy level.
        private static void AwChestCut(int style, int t, int gr, int m,
            AwCut T, AwCut H, AwCut C, AwCut A, AwCut L, AwCut F)
        {
            // Grows by 0.1 per unit of `m`: m = 1 gives 0.9 and m = 2 gives 1.0. It is computed
            // even when `m` is zero or negative, but every read of it sits inside an `m > 0`
            // block, so those values never reach a call.
            float str = 0.8f + 0.1f * m;
            // Grows by 0.04 per unit of `m`: m = 1 gives 0.54 and m = 2 gives 0.58. Cases 2 and 14
            // pass it scaled by 0.9 and case 11 by 0.8; the other branches pass it unchanged.
            float discStr = 0.5f + 0.04f * m;
            // Null below tier 3. Cases 7, 12 and 13 pass `glow` directly from their unconditional
            // calls (`AwCape`, `AwCape`, `AwTails`), so at tiers 0 to 2 they hand on null rather
            // than a colour key. Case 6 reads `glow` only inside its `t >= 3` block, where it is
            // always "glow".
            string glow = t >= 3 ? "glow" : null;
            // Any `style` not matched by cases 1 to 14, including 0 and negative values, falls
            // through to the default recipe at the end.
            switch (style)
            {
                case 1:
                    // Tomoe shrine miko.
                    float mk = t >= 3 ? -0.74f : -0.6f;
                    AwJacket(T, "main", 0f, 0.16f, 0.6f);
                    AwLapels(T, t >= 1 ? "alt" : "shade", 0.13f, 0.5f, 0.08f, 0.36f);
                    // Tier 3 changes three collar arguments together, from 0.17/12/0.33 to
                    // 0.26/22/0.36. The last argument stays 50 at every tier.
                    AwCollar(T, t >= 1 ? "alt" : "main", t >= 3 ? 0.26f : 0.17f, t >= 3 ? 22f : 12f, t >= 3 ? 0.36f : 0.33f, 50f);
                    // The fourth argument is 0 at tier 0 and 0.34 from tier 1. The colour switches
                    // from "shade" to "alt" at the same threshold.
                    AwSash(H, t >= 1 ? "alt" : "shade", 0.1f, t >= 1 ? 0.34f : 0f, -1f);
                    AwSkirtBell(H, "main", -0.02f, mk, 3, 0.13f, 18f, 118f);
                    AwHemFlames(H, t >= 3 ? "glow" : "alt", mk - 0.01f, 0.6f, 18f, 0.2f, 118f);
                    AwTails(C, "main", 0.1f, 0.1f - mk, 3, 0.36f, tailCurl: 4f, tailSpread: 6f, ribbonColor: t >= 3 ? "glow" : "alt");
                    AwBack(C, "main", 0.68f, 0.62f, 0.08f, -0.265f);
                    AwBell(A, "main", 0.5f, 0.14f, t >= 1 ? "alt" : null);
                    if (t >= 2)
                    {
                        AwShoulders(T, "main", 0.24f);
                        T.P2("trim", 0.5f, 0.58f, 0.06f, 0.05f, 0.05f, 0.62f);
                        T.Pr("trim", 0f, 0.5f, 0.37f, 0.08f, 0.08f, 0.04f, 8, 90f);
                    }
                    if (t >= 3)
                    {
                        T.P2("glow", 0.2f, 0.36f, 0.392f, 0.03f, 0.5f, 0.02f, rotZ: -22.5f);
                        // Its y of 0.78 and z of -0.34 place this arc on `C` above the `AwBack`
                        // piece, which sits at 0.68 height.
                        C.Arc("alt", 0f, 0.78f, -0.34f, 0.52f, -60f, 60f, 5, 0.16f, 0.04f); // sacred bell at the nape
                    }
                    if (m > 0)
                    {
                        // The last flag is true only from m = 2. The ribbon count is `1 + m / 2`
                        // with integer division, so m = 1 and m = 2 give 1 and 2, and m = 3 still
                        // gives 2.
                        AwDisc(F, 0, discStr, m >= 2);
                        AwKiRibbons(C, 1 + m / 2, str);
                    }
                    break;
                case 2:
                    // Yui sweet-blue idol: two-tone cross, striped pants,
                    // rose down the front.
                    AwJacket(T, "main", 0f, 0f, 0.6f);
                    AwCross(T, "shade", "alt");
                    // The stem and the flower head share x 0.015 and z 0.012. The four petals in
                    // the loop below are offset from that same x.
                    A.B("alt", 0.015f, -0.05f, 0.012f, 0.32f, 0.2f, 0.37f); // rose stem
                    A.B("main", 0.015f, 0.06f, 0.012f, 0.37f, 0.06f, 0.42f); // rose
                    // The four iterations cover every sign combination once. `i < 2` picks the x
                    // offset -0.17 and even `i` picks the z offset -0.19. This yields (-0.155,
                    // -0.19), (-0.155, 0.19), (0.185, -0.19) and (0.185, 0.19): a square centred
                    // on the rose's x of 0.015.
                    for (int i = 0; i < 4; i++)
                    {
                        A.Pr("main", 0.015f + (i < 2 ? -0.17f : 0.17f), 0.04f, 0.012f + (i % 2 == 0 ? -0.19f : 0.19f), 0.08f, 0f, 0.16f, 4, 180f);
                    }
                    AwPants(L, "main", 1, "alt");
                    AwTrunk(H, "main");
                    // The sash length jumps from 0.36 to 0.62 only at tier 3. Tiers 1 and 2 keep
                    // the base value.
                    AwSash(H, "alt", 0.12f, t >= 3 ? 0.62f : 0.36f, -1f);
                    if (t >= 1)
                    {
                        A.B("alt", 0f, -0.31f, 0.012f, 0.32f, 0.1f, 0.39f);
                    }
                    if (t >= 2)
                    {
                        H.Pr("trim", 0f, 0.04f, 0.37f, 0.09f, 0.09f, 0.04f, 8, 90f);
                        A.B("trim", 0f, -0.31f, 0.012f, 0.34f, 0.035f, 0.41f); // rose thorns
                        T.P2("trim", 0.34f, 0.58f, 0.06f, 0.04f, 0.04f, 0.58f);
                    }
                    if (t >= 3)
                    {
                        T.B("glow", 0.165f, 0.4f, 0.386f, 0.03f, 0.52f, 0.02f, rotZ: -22.5f);
                        AwStream(C, "alt", 3, 0.13f, 0.22f, 70f, -14f);
                        C.P2("glow", 0.3f, 0.78f, -0.2f, 0.1f, 0.34f, 0.04f, rotX: -12f, rotZ: -22.5f);
                    }
                    if (m > 0)
                    {
                        // This style uses a larger ribbon base (`2 + m / 2`, so m = 1 gives 2) and
                        // raises `str` by 15%: m = 1 gives 0.9 × 1.15 = 1.035. `AwDisc` gets no
                        // fourth argument here, unlike most branches.
                        AwKiRibbons(C, 2 + m / 2, str * 1.15f);
                        AwDisc(F, 2, discStr * 0.9f);
                    }
                    break;
                case 3:
                    // Rikka rocker biker (amber).
                    AwJacket(T, "main", 0f, 0f, 0.6f);
                    AwCross(T, "shade", "white");
                    AwBell(A, "main", 0.56f, 0.2f, t >= 1 ? "shade" : null);
                    AwSash(H, t >= 1 ? "alt" : "shade", 0.1f, 0f, -1f);
                    AwSkirtBell(H, "main", -0.02f, -0.58f, 3, 0.1f, 0f, 180f);
                    AwTails(C, "main", 0f, 0.5f, 2, 0.34f, tailCurl: 6f, tailSpread: 6f);
                    // Stud size and ring radius both step up only at tier 3. Both are read only
                    // inside the stud loop, which itself runs only from tier 1.
                    float segR = t >= 3 ? 0.12f : 0.095f;
                    float rR = t >= 3 ? 0.37f : 0.33f;
                    if (t >= 1)
                    {
                        for (int s = 0; s < 12; s++) // studs around the cuffs and collar
                        {
                            // Twelve studs at π/6 apart make one full turn. `a` in radians matches
                            // the `s * 30f` rotation in degrees passed below, so each stud is
                            // turned to its place on the ring.
                            float a = s * Mathf.PI / 6f;
                            float x = Mathf.Sin(a) * rR;
                            // The ring is stretched 2% in y and lifted 0.03. With rR = 0.33, s = 0
                            // gives y = 0.3666 and s = 6 gives y = -0.3066.
                            float y = 0.03f + Mathf.Cos(a) * rR * 1.02f;
                            // Studs whose y passes 0.16 are pulled down by 1.2 times the excess.
                            // Traced for s = 0 at rR = 0.33: y = 0.3666, so topY = 0.72 - 0.248 =
                            // 0.472, and the centre passed is 0.472 - 0.0475 ≈ 0.425. For s = 6, y
                            // is negative and topY stays 0.72.
                            float topY = 0.72f - (y > 0.16f ? (y - 0.16f) * 1.2f : 0f);
                            // The colour test checks the glow rule first. At tier 3, studs 0, 3, 6
                            // and 9 glow, and the tier-2 trim rule is never reached for studs 0
                            // and 6. At tier 2 only studs 0 and 6 are "trim", and all others are
                            // "wood".
                            T.Pr(t >= 3 && s % 3 == 0 ? "glow" : t >= 2 && s % 6 == 0 ? "trim" : "wood",
                                x, topY - segR * 0.5f, y, segR * 0.55f, segR * 0.55f, segR, 8, 0f, s * 30f, 0f);
                        }
                    }
                    if (t >= 2)
                    {
                        H.Pr("trim", 0f, 0.04f, 0.37f, 0.08f, 0.08f, 0.04f, 8, 90f);
                        A.B("trim", 0.015f, -0.47f, 0.012f, 0.56f, 0.03f, 0.6f); // wallet chain
                    }
                    if (t >= 3)
                    {
                        AwHemFlames(H, "glow", -0.6f, 0.57f, 0f, 0.12f, 180f);
                        A.B("glow", 0.015f, -0.43f, 0.012f, 0.57f, 0.03f, 0.61f);
                    }
                    if (m > 0)
                    {
                        AwKiRibbons(C, 1 + m / 2, str);
                        // This branch always passes true for the disc flag once `m > 0`, unlike
                        // cases 1 and 4, which need m >= 2.
                        AwDisc(F, 0, discStr, true);
                    }
                    break;
                case 4:
                    // Ritsu rebel biker (deep red).
                    AwJacket(T, "main", 0f, 0.26f, 0.6f);
                    AwLapels(T, "shade", 0.19f, 0.56f, 0.1f, 0.34f);
                    T.B("white", 0f, 0.3f, 0.338f, 0.3f, 0.5f, 0.02f);
                    // The same call appears at y 0.035 on `H` and at 0.06 with smaller sizes on
                    // `T`. Removing either leaves the matching band on only one of the two
                    // builders.
                    H.Wrap("alt", 0.08f, 0.035f, 0.39f, 0.305f, 0.26f, 0.05f);
                    T.Wrap("alt", 0.1f, 0.06f, 0.34f, 0.3f, 0.2f, 0.04f);
                    AwSash(H, "dark", 0.07f, 0.3f, 1f);
                    AwSkirtBell(H, "main", -0.06f, -0.62f, 3, 0.12f, 22f, 115f);
                    AwTails(C, "main", 0.06f, 0.7f, 3, 0.34f, tailCurl: 6f, tailSpread: 6f);
                    AwBell(A, "main", 0.44f, 0.1f, null);
                    AwPants(L, "dark", 0, null);
                    if (t >= 1)
                    {
                        T.B("dark", -0.4f, 0.44f, 0.012f, 0.07f, 0.12f, 0.44f); // wallet chain
                        // It is tied to the same tier-1 gate as the box above at x -0.4. The chain
                        // starts at x -0.44, just beside that box.
                        T.Chain("dark", -0.44f, 0.4f, -0.1f, 0.08f, 0.03f, 0.14f, 2, 20f, step: 10f, roll: -8f);
                    }
                    if (t >= 2)
                    {
                        H.P2("trim", 0.1f, 0.08f, 0.365f, 0.05f, 0.2f, 0.03f);
                        T.P2("trim", 0.34f, 0.58f, 0.06f, 0.04f, 0.04f, 0.58f);
                        T.B("trim", 0.42f, 0.12f, -0.12f, 0.07f, 0.09f, 0.5f, rotX: 22.5f); // swallowtail
                    }
                    if (t >= 3)
                    {
                        // Its -0.64 start, 22 and 115 arguments track the skirt bell of this
                        // branch (-0.62, 22, 115). If the skirt bell values change, these should
                        // move with them.
                        AwHemFlames(H, "glow", -0.64f, 0.6f, 22f, 0.13f, 115f);
                        T.P2("glow", 0.245f, 0.34f, 0.392f, 0.03f, 0.56f, 0.02f, rotZ: -22.5f);
                        AwStream(C, "dark", 3, 0.13f, 0.22f, 55f, -9f);
                    }
                    if (m > 0)
                    {
                        AwKiRibbons(C, 2 + m / 2, str);
                        // As in case 1, the disc flag turns on only at m >= 2, while the ribbon
                        // count follows `2 + m / 2`.
                        AwDisc(F, 2, discStr, m >= 2);
                    }
                    break;
                case 5:
                    // Anna chunin darkness.
                    float bR = t >= 3 ? 1.36f : 1.02f + 0.05f * gr;
                    AwJacket(T, "dark", 0f, 0f, 0.6f);
                    AwPants(L, "dark", 0, null);
                    AwTrunk(H, "dark");
                    T.P2("shade", 0.1f, 0.47f, 0.37f, 0.1f, 0.3f, 0.03f, rotZ: -22.5f);
                    C.P2("main", 0.34f, 0.665f, -0.06f, 0.56f, 0.07f, 0.56f, rotZ: -11.25f); // clip
                    AwCape(C, "main", 0.92f, bR, 4, 0.06f, 5f, 4f, t >= 3 ? "glow" : null);
                    // The two chains are mirror images: x ±0.62 and roll ±9 with all other
                    // arguments equal. Editing one side without the other breaks the symmetry.
                    C.Chain("main", 0.62f, 0.6f, -0.08f, 0.22f, 0.26f, 0.3f, 2, 4f, step: 6, roll: 9, taper: 1.05f);
                    C.Chain("main", -0.62f, 0.6f, -0.08f, 0.22f, 0.26f, 0.3f, 2, 4f, step: 6, roll: -9, taper: 1.05f);
                    // `PDark` is passed where other `ArcH` calls in this file pass a literal
                    // segment count (8 or 12). Case 10 and case 9 reuse it in the same position.
                    C.ArcH("main", 0.8f, -0.06f, 0.36f, 0.36f, 70f, 180f, PDark, 0.22f, 0.05f, 16f); // hood ribs
                    AwSash(H, t >= 1 ? "alt" : "shade", 0.09f, 0f, -1f);
                    if (t >= 1)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            T.P2("trim", 0.12f, 0.5f - i * 0.15f, 0.372f, 0.06f, 0.06f, 0.03f);
                        }
                        C.P2("alt", 0.66f, 0.04f, -0.1f, 0.25f, 0.07f, 0.29f); // palm tassel
                    }
                    if (t >= 2)
                    {
                        C.P2("trim", 0.5f, 0.72f, -0.06f, 0.3f, 0.04f, 0.4f, rotZ: -11.25f); // brass hem band
                    }
                    if (t >= 3)
                    {
                        C.ArcH("trim", 0.93f, -0.06f, 0.385f, 0.385f, 70f, 180f, PDark, 0.04f, 0.06f, 16f); // orange edge rim
                        // The third size argument is derived from the cape size and divided by the
                        // count of 3. At tier 3, bR = 1.36, so it is (1.36 - 0.1) / 3 = 0.42.
                        C.Chain("alt", 0f, 0.6f, -0.25f, 0.8f, 0.02f, (bR - 0.1f) / 3f, 3, 5f, step: 4, taper: 1.0f, grow: 0.06f); // palm seam
                    }
                    if (m > 0)
                    {
                        AwDisc(F, 0, discStr, true);
                        AwKiRibbons(C, 1 + m / 2, str);
                    }
                    break;
                case 6:
                    // Saki discipline weave: straw halter.
                    AwJacket(T, "main", 0f, 0f, 0.6f);
                    AwCross(T, "shade", "white");
                    AwBell(A, "main", 0.46f, 0.16f, null);
                    AwPants(L, "alt", 2, null);
                    H.Wrap("alt", -0.16f, 0.035f, 0.39f, 0.305f, 0.44f, 0.04f);
                    AwSash(H, "white", 0.1f, 0.26f, -1f);
                    if (t >= 1)
                    {
                        AwShoulders(T, "straw", 0.2f);
                        // The cape appears only from tier 1, and its second size argument grows
                        // 0.1 per tier: t = 1 gives 0.6 and t = 3 gives 0.8.
                        AwCape(C, "straw", 0.8f, 0.5f + 0.1f * t, 3, 0.05f, 8f, 6f);
                    }
                    if (t >= 2)
                    {
                        T.Pr("trim", -0.2f, 0.56f, 0.37f, 0.08f, 0.08f, 0.04f, 8, 90f);
                        H.P2("trim", 0.1f, 0.04f, 0.37f, 0.06f, 0.12f, 0.03f);
                        L.B("trim", 0f, -0.66f, 0f, 0.47f, 0.03f, 0.51f);
                    }
                    if (t >= 3)
                    {
                        // Inside the tier-3 block, `glow` is always "glow", so this stream never
                        // receives null.
                        AwStream(C, "alt", 4, 0.15f, 0.24f, 62f, -10f, glow);
                        T.B("glow", 0.165f, 0.4f, 0.386f, 0.03f, 0.52f, 0.02f, rotZ: -22.5f);
                        L.B("glow", 0f, -0.62f, 0f, 0.47f, 0.03f, 0.51f);
                    }
                    if (m > 0)
                    {
                        AwKiRibbons(C, 2 + m / 2, str);
                        AwDisc(F, 2, discStr, false);
                    }
                    break;
                case 7:
                    // Mio duchess (white idol anchor).
                    float cpR = t >= 3 ? 1.4f : 1f + 0.05f * gr;
                    AwJacket(T, "main", 0f, 0f, 0.6f);
                    AwPants(L, "main", 0, null);
                    AwTrunk(H, "main");
                    T.B("shade", 0f, 0.34f, 0.368f, 0.04f, 0.56f, 0.02f); // necklace
                    A.B("alt", 0f, -0.64f, 0.03f, 0.3f, 0.17f, 0.3f); // belt bow
                    L.B("alt", 0f, -0.5f, 0f, 0.34f, 0.08f, 0.36f); // bow tail
                    AwSash(H, "dark", 0.09f, 0f, -1f);
                    H.Pr(t >= 2 ? "trim" : "alt", 0f, 0.04f, 0.365f, 0.1f, 0.1f, 0.05f, 8, 90f); // centre C
                    // Passes `glow`, so below tier 3 the last argument is null.
                    AwCape(C, "white", 0.7f, cpR, 5, 0.09f, 8f, 6f, glow);
                    C.P2("white", 0.3f, 0.66f, -0.2f, 0.16f, 0.08f, 0.2f); // back bow
                    if (t >= 1)
                    {
                        AwScarf(T, "white", 0.13f);
                    }
                    if (t >= 2)
                    {
                        C.P2("trim", 0.3f, 0.7f, -0.16f, 0.12f, 0.05f, 0.12f);
                        A.B("trim", 0f, -0.54f, 0.03f, 0.32f, 0.035f, 0.32f);
                        L.B("trim", 0f, -0.45f, 0f, 0.36f, 0.03f, 0.38f);
                    }
                    if (t >= 3)
                    {
                        AwCollar(T, "white", 0.24f, 20f, 0.37f, 70f);
                        // Divided by the chain count of 4: cpR = 1.4 gives (1.4 - 0.1) / 4 =
                        // 0.325.
                        C.Chain("glow", 0f, 0.5f, -0.3f, 0.08f, 0.02f, (cpR - 0.1f) / 4f, 4, 9f, step: 6f);
                    }
                    if (m > 0)
                    {
                        AwKiRibbons(C, 2 + m / 2, str);
                        AwDisc(F, 0, discStr, true);
                    }
                    break;
                case 8:
                    // Noa lancer (character plate, straw scarf, green mono).
                    T.B("plate", 0f, 0.38f, 0.355f, 0.6f, 0.46f, 0.05f);
                    T.B("plate", 0f, 0.38f, -0.235f, 0.6f, 0.46f, 0.05f);
                    T.P2("plate", 0.335f, 0.38f, 0.06f, 0.05f, 0.46f, 0.56f);
                    T.B("plate", 0f, 0.2f, 0.37f, 0.46f, 0.1f, 0.05f, rotX: -11f);
                    AwShoulders(T, "plate");
                    for (int i = 0; i < 3; i++)
                    {
                        T.B("main", 0f, 0.26f + i * 0.13f, 0.386f, 0.56f, 0.035f, 0.02f);
                    }
                    // The colour switches to "straw" from tier 1, matching the straw pieces added
                    // unconditionally just below.
                    H.Wrap(t >= 1 ? "straw" : "shade", 0.05f, 0.035f, 0.4f, 0.315f, 0.12f, 0.09f);
                    H.P2("straw", 0.2f, 0.14f, -0.4f, 0.3f, 0.14f, 0.1f, rotZ: 22.5f);
                    H.Pr("straw", 0f, 0f, -0.4f, 0.09f, 0.09f, 0.14f, 8);
                    // The two chains mirror each other: x ±0.1 and roll ±6.
                    H.Chain("straw", -0.1f, -0.02f, -0.4f, 0.09f, 0.06f, 0.2f, 2, 6f, step: 6, roll: 6);
                    H.Chain("straw", 0.1f, -0.02f, -0.4f, 0.09f, 0.06f, 0.2f, 2, 6f, step: 6, roll: -6);
                    AwSkirtBell(H, "plate", -0.04f, -0.42f, 2, 0.08f, 20f, 180f, "main");
                    // `spR` scales the arm pieces' positions and lengths at tier 3. `sp` sets how
                    // many pairs are drawn: 2 at tier 0 and 3 from tier 1.
                    float spR = t >= 3 ? 1.25f : 1f;
                    int sp = t >= 1 ? 3 : 2;
                    for (int i = 0; i < sp; i++)
                    {
                        // Each pass adds a "plate" box and, offset by +0.07 in x and -0.06 in y, a
                        // thinner coloured one that glows at tier 3. Traced for t = 3 and i = 2: x
                        // = 0.13 + 2 × 0.055 × 1.25 = 0.2675, y = 0.08 - 0.35 = -0.27, and length
                        // (0.46 + 0.08) × 1.25 = 0.675.
                        A.B("plate", 0.13f + i * 0.055f * spR, 0.08f - i * 0.14f * spR, 0.012f,
                            0.3f, 0.05f, (0.46f + i * 0.04f) * spR, rotZ: -22.5f);
                        A.B(t >= 3 ? "glow" : "main", 0.2f + i * 0.055f * spR, 0.02f - i * 0.14f * spR, 0.012f, 0.14f, 0.03f, (0.44f + i * 0.04f) * spR, rotZ: -22.5f);
                    }
                    if (t >= 2)
                    {
                        // Position and length are scaled by `spR` so this trim stays at the end of
                        // the arm pieces when tier 3 stretches them.
                        A.B("trim", 0.3f * spR, -0.36f * spR, 0.012f, 0.08f, 0.04f, 0.56f * spR, rotZ: -22.5f);
                        T.B("trim", 0f, 0.6f, 0.384f, 0.62f, 0.04f, 0.03f); // gold V trim
                        T.Pr("trim", 0f, 0.42f, 0.38f, 0.09f, 0.09f, 0.04f, 8, 90f);
                    }
                    if (t >= 3)
                    {
                        // The tier-3 group sits around y 1.6 on `C`, well above every other piece
                        // in this branch. All four of its calls share z near -0.34.
                        C.B("wood", 0.22f, 0.86f, -0.34f, 0.06f, 1.56f, 0.06f);
                        C.Chain("main", -0.02f, 1.6f, -0.34f, 0.42f, 0.03f, 0.24f, 3, 0f, step: 4f);
                        C.Chain("glow", -0.25f, 1.6f, -0.335f, 0.04f, 0.035f, 0.24f, 3, 0f, step: 4f);
                        C.B("alt", -0.02f, 1.62f, -0.34f, 0.5f, 0.06f, 0.05f);
                    }
                    if (m > 0)
                    {
                        AwKiRibbons(C, 2 + m / 2, str);
                        AwDisc(F, 0, discStr, true);
                    }
                    break;
                case 9:
                    // Chiaki cool prince.
                    AwJacket(T, "main", 0.24f, 0.12f, 0.6f);
                    AwLapels(T, "shade", 0.12f, 0.3f, 0.09f, 0.47f);
                    T.B("white", 0f, 0.3f, 0.338f, 0.56f, 0.5f, 0.02f);
                    T.P2("dark", 0.2f, 0.36f, 0.35f, 0.05f, 0.6f, 0.03f); // suspenders diag
                    T.B("dark", 0f, 0.3f, 0.352f, 0.62f, 0.05f, 0.03f);
                    T.B("dark", 0f, 0.13f, 0.352f, 0.62f, 0.05f, 0.03f);
                    AwCap(A, "main", 0.34f, "shade");
                    AwPants(L, "white", 0, null);
                    AwTrunk(H, "white");
                    L.B("dark", 0f, -0.2f, 0f, 0.33f, 0.05f, 0.35f); // buckle straps
                    L.B("dark", 0f, -0.4f, 0f, 0.33f, 0.05f, 0.35f);
                    AwSash(H, "dark", 0.08f, 0f, -1f);
                    // The cape size grows 0.08 per tier, from 0.52 at t = 0 to 0.76 at t = 3. At
                    // tier 3, a second, larger `AwCape` call is added below as well.
                    AwCape(C, "alt", 0.78f, 0.52f + 0.08f * t, 3, 0.05f, 9f, 7f);
                    C.P2("alt", 0.34f, 0.66f, -0.1f, 0.34f, 0.06f, 0.5f, rotZ: -22.5f); // nape clip
                    if (t >= 1)
                    {
                        H.P2("shade", 0.42f, -0.14f, 0f, 0.1f, 0.3f, 0.34f); // side cutout dark panels
                    }
                    if (t >= 2)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            T.P2("trim", 0.2f, 0.3f - i * 0.17f, 0.37f, 0.08f, 0.08f, 0.03f);
                        }
                        T.Pr("trim", 0f, 0.62f, 0.34f, 0.07f, 0.07f, 0.04f, 8, 90f);
                    }
                    if (t >= 3)
                    {
                        // This is a second cape call, not a replacement. At tier 3 both the
                        // 0.78/0.76 cape and this 0.86/1.1 one are emitted.
                        AwCape(C, "alt", 0.86f, 1.1f, 4, 0.08f, 10f, 7f, "glow");
                        C.ArcH("alt", 0.8f, -0.04f, 0.36f, 0.36f, 80f, 180f, PDark, 0.22f, 0.05f, 14f);
                        T.P2("glow", 0.2f, 0.36f, 0.37f, 0.02f, 0.6f, 0.02f);
                    }
                    if (m > 0)
                    {
                        AwKiRibbons(C, 2 + m / 2, str);
                        AwDisc(F, 2, discStr, m >= 2);
                    }
                    break;
                case 10:
                    // Keisuke ninja.
                    AwJacket(T, "main", 0.08f, 0.3f, 0.6f);
                    AwLapels(T, "shade", 0.2f, 0.46f, 0.08f, 0.36f);
                    T.B("white", 0f, 0.2f, 0.338f, 0.34f, 0.3f, 0.02f);
                    AwCap(A, "main", 0.1f, null);
                    AwSash(H, "alt", 0.14f, 0.5f, 1f);
                    AwTrunk(H, "dark");
                    L.B("dark", 0f, -0.2f, 0f, 0.34f, 0.42f, 0.36f);
                    L.B("white", 0f, -0.43f, 0f, 0.37f, 0.08f, 0.39f);
                    if (t >= 1)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            T.P2("trim", 0.2f, 0.5f - i * 0.13f, 0.372f, 0.05f, 0.05f, 0.03f);
                        }
                    }
                    if (t >= 2)
                    {
                        H.Pr("trim", 0f, 0.04f, 0.37f, 0.09f, 0.09f, 0.04f, 8, 90f);
                        A.B("trim", 0.015f, -0.03f, 0.012f, 0.36f, 0.03f, 0.4f); // gold dot
                        T.P2("trim", 0.34f, 0.58f, 0.06f, 0.04f, 0.04f, 0.58f);
                    }
                    // The calls in this block repeat case 5's clip, shoulder chains and brass band
                    // with the same numbers, so this style reaches that silhouette only at tier 3.
                    // A change made to one branch's numbers is not carried over to the other.
                    if (t >= 3)
                    {
                        C.P2("dark", 0.34f, 0.665f, -0.06f, 0.56f, 0.07f, 0.56f, rotZ: -11.25f);
                        AwCape(C, "dark", 0.92f, 1.3f, 4, 0.07f, 6f, 5f, "glow");
                        C.Chain("dark", 0.62f, 0.6f, -0.08f, 0.22f, 0.26f, 0.3f, 2, 4f, step: 6, roll: 9, taper: 1.05f);
                        C.Chain("dark", -0.62f, 0.6f, -0.08f, 0.22f, 0.26f, 0.3f, 2, 4f, step: 6, roll: -9, taper: 1.05f);
                        C.P2("trim", 0.5f, 0.72f, -0.06f, 0.3f, 0.04f, 0.4f, rotZ: -11.25f);
                        C.ArcH("alt", 0.78f, -0.06f, 0.37f, 0.37f, 70f, 180f, PDark, 0.16f, 0.1f, 10f);
                    }
                    if (m > 0)
                    {
                        AwKiRibbons(C, 1 + m / 2, str);
                        AwDisc(F, 0, discStr, true);
                    }
                    break;
                case 11:
                    // Taishi mech pilot (glowing chest oracle).
                    AwJacket(T, "dark", 0f, 0f, 0.6f);
                    AwPants(L, "dark", 0, null);
                    AwTrunk(H, "dark");
                    T.B("main", 0f, 0.5f, 0.385f, 0.5f, 0.16f, 0.09f, rotX: -22.5f); // chunky collar
                    T.B("main", 0f, 0.38f, 0.38f, 0.36f, 0.14f, 0.06f);
                    T.B("alt", 0f, 0.26f, 0.368f, 0.26f, 0.1f, 0.03f);
                    // Colour is the only thing that changes with tier here: "alt" at tier 0 and
                    // "glow" from tier 1.
                    T.B(t >= 1 ? "glow" : "alt", 0f, 0.46f, 0.44f, 0.12f, 0.12f, 0.02f, rotZ: 45f); // pilot glyph diamond
                    T.ArcH("main", 0.7f, 0f, 0.34f, 0.35f, 0f, 180f, 8, 0.09f, 0.07f, 10f);
                    // The two `Pr` calls differ in x (0.34 vs 0.36), radius and length, giving a
                    // smaller "alt" ring on top of the "main" one. The tier-2 trim ring adds a
                    // third at x 0.2.
                    A.Pr("main", 0.34f, 0f, 0.012f, 0.2f, 0.2f, 0.3f, 8, 0f, 0f, 90f);
                    A.Pr("alt", 0.36f, 0f, 0.012f, 0.13f, 0.13f, 0.34f, 8, 0f, 0f, 90f);
                    T.B("main", 0f, 0.42f, -0.33f, 0.44f, 0.34f, 0.2f, 0f, 0f, 0f); // plate
                    T.Pr2("dark", 0.12f, 0.26f, -0.35f, 0.07f, 0.1f, 0.12f, 8, 180f, 0f, 0f);
                    T.B("alt", 0f, 0.58f, -0.34f, 0.3f, 0.06f, 0.22f, rotX: 22.5f);
                    L.B("main", 0f, -0.44f, 0.09f, 0.32f, 0.17f, 0.22f, rotX: -11f); // booted skirt panel
                    H.ArcH("main", 0f, 0.035f, 0.45f, 0.4f, 40f, 140f, 12, 0.16f, 0.05f, -10f); // codpiece hem arc
                    if (t >= 1)
                    {
                        A.B("glow", 0.37f, -0f, 0.012f, 0.02f, 0.1f, 0.1f);
                        L.B("alt", 0.16f, -0.25f, 0f, 0.02f, 0.34f, 0.14f); // side stripes
                    }
                    if (t >= 2)
                    {
                        T.P2("trim", 0.2f, 0.42f, 0.41f, 0.04f, 0.22f, 0.02f); // panel hinge lines
                        A.Pr("trim", 0.2f, 0f, 0.012f, 0.215f, 0.215f, 0.03f, 8, 0f, 0f, 90f);
                        T.B("trim", 0f, 0.6f, -0.38f, 0.46f, 0.03f, 0.1f); // brace bar
                    }
                    if (t >= 3)
                    {
                        // Four chains form two mirrored pairs at x ±0.34 with roll ±26. The glow
                        // pair sits at z -0.47, slightly behind the main pair at -0.42, with
                        // thinner size arguments.
                        T.Chain("main", 0.34f, 0.5f, -0.42f, 0.2f, 0.07f, 0.3f, 3, 150f, 10f, 26f, 0.8f, 0f);
                        T.Chain("main", -0.34f, 0.5f, -0.42f, 0.2f, 0.07f, 0.3f, 3, 150f, 10f, -26f, 0.8f, 0f);
                        T.Chain("glow", 0.34f, 0.5f, -0.47f, 0.05f, 0.03f, 0.3f, 3, 150f, 10f, 26f, 0.8f, 0f);
                        T.Chain("glow", -0.34f, 0.5f, -0.47f, 0.05f, 0.03f, 0.3f, 3, 150f, 10f, -26f, 0.8f, 0f);
                    }
                    if (m > 0)
                    {
                        // It emits `2 + m / 2` mirrored pairs, alternating "glow2" on even `i` and
                        // "glow" on odd `i`, each stepping 0.1 outward. Traced for m = 2: three
                        // pairs (six chains). For i = 2: x = ±0.62, angle 128 - 44 = 84, roll ±72,
                        // length 0.26 + 0.06 = 0.32.
                        for (int i = 0; i < 2 + m / 2; i++)
                        {
                            T.Chain(i % 2 == 0 ? "glow2" : "glow", 0.42f + i * 0.1f, 0.46f, -0.46f, 0.16f, 0.03f, 0.26f + 0.03f * m, 3,
                                128f - i * 22f, 6f, 40f + i * 16f, 0.78f);
                            T.Chain(i % 2 == 0 ? "glow2" : "glow", -0.42f - i * 0.1f, 0.46f, -0.46f, 0.16f, 0.03f, 0.26f + 0.03f * m, 3,
                                128f - i * 22f, 6f, -40f - i * 16f, 0.78f);
                        }
                        // This branch uses no `AwKiRibbons` call; the loop above takes that role,
                        // and the disc gets only 80% of `discStr`.
                        AwDisc(F, 2, discStr * 0.8f);
                    }
                    break;
                case 12:
                    // Seto shogun.
                    float shR = t >= 3 ? 1.36f : 1f;
                    T.B("plate", 0f, 0.46f, 0.36f, 0.58f, 0.3f, 0.06f);
                    T.B("plate", 0f, 0.27f, 0.355f, 0.4f, 0.14f, 0.05f, rotX: -11f); // waist ribbon
                    T.B("plate", 0f, 0.4f, -0.235f, 0.6f, 0.42f, 0.05f);
                    T.P2("plate", 0.335f, 0.42f, 0.06f, 0.05f, 0.36f, 0.56f); // tasseled side pieces
                    AwShoulders(T, "plate");
                    T.ArcH("plate", 0.7f, 0f, 0.34f, 0.35f, 0f, 180f, 8, 0.09f, 0.06f, 12f); // hood
                    T.B("trim", 0f, 0.46f, 0.395f, 0.2f, 0.2f, 0.03f, rotZ: 45f); // sun glyph
                    // It is the inner, smaller diamond on top of the trim one (0.13 vs 0.2, z
                    // 0.415 vs 0.395), and it turns "glow" from tier 1.
                    T.B(t >= 1 ? "glow" : "alt", 0f, 0.46f, 0.415f, 0.13f, 0.13f, 0.03f, rotZ: 45f);
                    A.B("plate", 0.1f, 0.07f, 0.012f, 0.38f, 0.08f, 0.5f, rotZ: -22.5f); // sleeve strap
                    A.B("plate", 0.22f, -0.05f, 0.012f, 0.3f, 0.07f, 0.44f, rotZ: -22.5f);
                    AwSkirtBell(H, "plate", 0f, -0.3f, 2, 0.07f, 20f, 180f);
                    // Passes `glow`, so the last argument is null below tier 3.
                    AwCape(C, "main", 0.6f, shR, 4, 0.08f, 7f, 6f, glow);
                    L.B("plate", 0f, -0.44f, 0.1f, 0.32f, 0.15f, 0.2f, rotX: -11f); // bustled back
                    if (t >= 1)
                    {
                        A.B("plate", 0.34f, 0.22f, 0.012f, 0.06f, 0.28f, 0.4f, rotZ: -22.5f); // clasp bar
                    }
                    if (t >= 2)
                    {
                        A.B("trim", 0.33f, -0.12f, 0.012f, 0.08f, 0.03f, 0.46f, rotZ: -22.5f); // chain mail band
                        A.B("trim", 0.4f, 0.34f, 0.012f, 0.05f, 0.08f, 0.42f, rotZ: -22.5f);
                        C.P2("trim", 0.24f, 0.66f, -0.25f, 0.13f, 0.13f, 0.05f, rotZ: 45f); // sun disc
                        H.Pr("trim", 0f, -0.02f, 0.43f, 0.08f, 0.08f, 0.04f, 8, 90f); // waist sash band
                    }
                    if (t >= 3)
                    {
                        // These two chains share every angle and taper argument; only x, z and
                        // size differ. The glow copy is offset 0.03 in x and -0.04 in z.
                        A.Chain("plate", 0.36f, 0.3f, -0.02f, 0.34f, 0.05f, 0.22f, 3, 160f, step: 6f, roll: 30f, taper: 0.78f);
                        A.Chain("glow", 0.39f, 0.3f, -0.06f, 0.05f, 0.03f, 0.22f, 3, 160f, step: 6f, roll: 30f, taper: 0.78f);
                    }
                    if (m > 0)
                    {
                        AwDisc(F, 2, discStr, true);
                        AwKiRibbons(C, 1 + m / 2, str);
                    }
                    break;
                case 13:
                    // Rina dreamer (teal-green).
                    AwJacket(T, "main", 0f, 0.32f, 0.6f);
                    AwLapels(T, "shade", 0.22f, 0.58f, 0.09f, 0.33f);
                    T.B("white", 0f, 0.26f, 0.338f, 0.34f, 0.34f, 0.02f);
                    // Three thin "shade" strips are stacked 0.1 apart, from y 0.16 to 0.36, in
                    // front of the "white" box at z 0.338.
                    for (int ln = 0; ln < 3; ln++)
                    {
                        T.B("shade", 0f, 0.16f + ln * 0.1f, 0.35f, 0.34f, 0.025f, 0.01f); // pleat stripe trims
                    }
                    AwCollar(T, "main", 0.2f, 14f, 0.34f, 55f);
                    AwSkirtBell(H, "main", 0f, -0.72f, 4, 0.15f, 31f, 112f);
                    // Passes `glow` as the ribbon colour, which is null below tier 3.
                    AwTails(C, "main", 0.1f, 0.86f, 4, 0.36f, tailCurl: 4f, tailSpread: 5f, ribbonColor: glow);
                    AwBack(C, "main", 0.68f, 0.62f, 0.08f, -0.265f);
                    AwBell(A, "main", 0.46f, 0.08f, null);
                    AwPants(L, "dark", 1, "dark");
                    AwTrunk(H, "dark");
                    if (t >= 1)
                    {
                        T.B("alt", -0.4f, 0.44f, 0.012f, 0.06f, 0.12f, 0.44f); // wallet chain
                        // At tier 0 this branch has no `AwSash` call at all; tier 1 adds one.
                        AwSash(H, "white", 0.12f, 0f, -1f);
                    }
                    if (t >= 2)
                    {
                        for (int si = 0; si < 4; si++)
                        {
                            T.P2("trim", 0.2f, 0.52f - si * 0.14f, 0.372f, 0.05f, 0.05f, 0.03f);
                        }
                        A.B("trim", 0.015f, -0.36f, 0.012f, 0.44f, 0.035f, 0.48f); // buckle strap
                    }
                    if (t >= 3)
                    {
                        // Five glow pieces zigzag down `C`: x alternates -0.07/0.07 and rotation
                        // ±45 with each step. They descend 0.13 per step, from y 0.46 to -0.06.
                        for (int i = 0; i < 5; i++)
                        {
                            C.B("glow", i % 2 == 0 ? -0.07f : 0.07f, 0.46f - i * 0.13f, -0.292f, 0.2f, 0.07f, 0.03f, rotZ: i % 2 == 0 ? 45 : -45);
                        }
                        AwHemFlames(H, "glow", -0.74f, 0.64f, 30f, 0.12f, 112f);
                    }
                    if (m > 0)
                    {
                        AwKiRibbons(C, 2 + m / 2, str);
                        AwDisc(F, 0, discStr, false);
                    }
                    break;
                case 14:
                    // Haru dark cross.
                    AwJacket(T, "dark", 0f, 0f, 0.6f);
                    AwCross(T, "dark", "white");
                    T.P2("white", 0.06f, 0.5f, 0.37f, 0.03f, 0.3f, 0.02f, rotZ: -22.5f);
                    AwBell(A, "dark", 0.5f, 0.18f, null);
                    AwPants(L, "dark", 2, null);
                    H.Wrap("dark", -0.16f, 0.035f, 0.39f, 0.305f, 0.44f, 0.04f);
                    AwSash(H, "white", 0.11f, 0.3f, -1f);
                    if (t >= 1)
                    {
                        T.B("alt", -0.36f, 0.5f, 0.012f, 0.05f, 0.16f, 0.3f); // wallet clip
                        T.Chain("alt", 0.1f, 0.62f, -0.26f, 0.09f, 0.03f, 0.5f, 2, 30f, roll: 0f); // tie chain
                    }
                    if (t >= 2)
                    {
                        H.P2("trim", 0.1f, 0.04f, 0.37f, 0.06f, 0.13f, 0.03f);
                        A.B("trim", 0.015f, -0.42f, 0.012f, 0.53f, 0.03f, 0.57f); // belt edge
                    }
                    // Tier 3 adds the collar, skirt bell, hem flames, tails and back in dark
                    // tones, pieces other branches emit unconditionally. Their arguments follow
                    // case 13's skirt and flame values with different depths.
                    if (t >= 3)
                    {
                        AwCollar(T, "dark", 0.22f, 18f, 0.36f, 60f);
                        AwSkirtBell(H, "dark", -0.06f, -0.7f, 3, 0.16f, 31f, 112f);
                        AwHemFlames(H, "dark", -0.72f, 0.64f, 30f, 0.16f, 112f);
                        AwTails(C, "dark", 0.1f, 0.9f, 4, 0.37f, tailCurl: 6f, tailSpread: 6f, ribbonColor: "alt"); // tail-clip hem
                        AwBack(C, "dark", 0.68f, 0.62f, 0.08f, -0.265f);
                        T.B("glow", 0.165f, 0.4f, 0.386f, 0.03f, 0.52f, 0.02f, rotZ: -22.5f);
                        C.P2("alt", 0.34f, -0.1f, -0.3f, 0.03f, 0.9f, 0.03f); // cape tie
                    }
                    if (m > 0)
                    {
                        // Ribbon strength is raised 10%: m = 1 gives 0.9 × 1.1 = 0.99.
                        AwKiRibbons(C, 2 + m / 2, str * 1.1f);
                        AwDisc(F, 0, discStr * 0.9f, false);
                    }
                    break;
                default:
                    // Pale wool with dark cape and skirt.
                    float capeR = t >= 3 ? 1.24f : 0.9f + 0.04f * gr;
                    AwJacket(T, "dark", 0f, 0f, 0.6f);
                    AwPants(L, "dark", 1, "white");
                    AwTrunk(H, "dark");
                    AwSash(H, "white", 0.1f, 0f, -1f);
                    T.P2("main", 0.26f, 0.33f, 0.385f, 0.18f, 0.58f, 0.04f); // shawl drape
                    T.P2("main", 0.21f, 0.625f, 0.06f, 0.34f, 0.065f, 0.64f, rotZ: -22.5f); // shawl edge
                    AwLapels(T, "alt", 0.16f, 0.5f, 0.06f, 0.36f);
                    // `sg` colours the first dart row and the `AwBell` trim, switching both from
                    // "alt" to "glow" at tier 3 in one place.
                    string sg = t >= 3 ? "glow" : "alt";
                    AwCape(C, "main", 0.74f, capeR, 4, 0.05f, 5f, 5f);
                    // Two rows of darts across the cape back.
                    for (int ring = 0; ring < 2; ring++)
                    {
                        for (int i = 0; i < 4 - ring; i++)
                        {
                            // Both rows are centred on x = 0: row 0 at -0.27, -0.09, 0.09, 0.27
                            // and row 1 at -0.18, 0, 0.18. Y and z are tied to `capeR`. At capeR =
                            // 0.9, row 0 sits at y = 0.7 - 0.9 + 0.06 = -0.14, z = -0.468, and row
                            // 1 at y = 0.06. A larger cape pushes both rows lower and further
                            // back.
                            C.Pr(ring == 0 ? sg : "alt", -0.27f + ring * 0.09f + i * 0.18f,
                                0.7f - capeR + 0.06f + ring * 0.2f, -0.36f - (capeR - ring * 0.2f) * 0.12f,
                                0.1f, 0f, 0.17f, 4, 8f);
                        }
                    }
                    AwBell(A, "main", 0.5f, 0.2f, sg);
                    AwSkirtBell(H, "main", -0.04f, -0.34f, 2, 0.08f, 31f, 115f, "alt");
                    if (t >= 1)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            T.B("trim", 0f, 0.5f - i * 0.14f, 0.372f, 0.06f, 0.06f, 0.03f); // amber button row
                        }
                    }
                    if (t >= 2)
                    {
                        // The trim pieces here use the same waist-band and front-pin calls that
                        // cases 2, 3 and 10 make at tier 2, with this branch's own offsets.
                        H.Pr("trim", 0f, 0.04f, 0.37f, 0.09f, 0.09f, 0.04f, 8, 90f); // amber waist band
                        T.P2("trim", 0.365f, 0.56f, 0.06f, 0.03f, 0.04f, 0.64f, rotZ: 0f); // amber front pin
                    }
                    if (t >= 3)
                    {
                        T.P2("glow", 0.165f, 0.33f, 0.41f, 0.03f, 0.58f, 0.02f);
                        AwStream(C, "main", 3, 0.14f, 0.22f, 70f, -12f, "glow");
                    }
                    if (m > 0)
                    {
                        AwKiRibbons(C, 2 + m / 2, str);
                        // The disc mode is 1 here, a value no other branch passes. The flag stays
                        // false at every `m`.
                        AwDisc(F, 1, discStr, false);
                    }
                    break;
            }
        }
    }
}
