/*
 * Builds the 3D model for one enemy under the `visual` transform. The shape comes from `kind`, and
 * colours, size and extra pieces are adjusted from `rareId`, `corrupted`, `vampire` and `level`.
 * BuildVisual first asks BeyondVisual whether to stop. Otherwise the switch hands colours from
 * Art.Hex, materials from Art.Mat and a size to one rig builder and stores the result in one of
 * sr, wr, hr, spr, ser, crig or wsp; the others are not touched here. Some kinds then attach extra
 * meshes or parts to bones of the rig just built, or set fields such as hover or body localScale
 * on it, so those steps must come after the Build call.
 */
using UnityEngine;
namespace Jalsafen {
    public partial class Enemy : Unit {
    /// <summary>
    /// In most cases scale multiplies the size, either directly or through a per-kind factor such
    /// as 0.9f or 1.45f. Vagrant ignores it, and Salamander's body localScale is overwritten with
    /// fixed values, so each new kind has to settle on its own whether scale applies.
    /// </summary>
    void BuildVisual(float scale) {
        // When BeyondVisual returns true for this scale, nothing is built and none of the rig
        // fields is assigned in this call.
        if (BeyondVisual(scale)) return;
        // There is no default branch, so a kind without a case below builds nothing and leaves
        // every rig field as it was. Switch sections share one scope in C#. Locals declared
        // without braces, such as plainTint, tint and loot, therefore block those names in every
        // other section, and the braced cases keep their locals private.
        switch (kind) {
            case EnemyKind.Slime:
                // Three plain tints chosen by level band. The array is built on every Slime call,
                // even when a rare, corrupted or vampire look later ignores tint.
                var plainTint = new[] { Art.Hex("6ad66a"), Art.Hex("5ac0e0"), Art.Hex("e0c05a") };
                // Integer division groups levels in pairs before clamping. Levels 1 and 2 give 0,
                // levels 3 and 4 give 1, and level 5 and above clamp to 2; for example, level 7
                // gives (7-1)/2 = 3, clamped to 2, the third tint. Level 0 gives -1/2 = 0, because
                // C# truncates toward zero, and any negative result is raised to 0 by Clamp.
                var tint = plainTint[Mathf.Clamp((level - 1) / 2, 0, 2)];
                // The checks run in a fixed order. A Glimmerback rare keeps its gold look even
                // when it is also corrupted or vampire, and corrupted wins over vampire. Only the
                // final plain branch uses the level tint, and it passes null for the second colour
                // with 0f beside it.
                if (rareId == RareId.Glimmerback) sr = SlimeRig.Build(visual, Art.Hex("ffd34a"), scale, 0.60f, true, Art.Hex("ffe58a"), 0.7f, SlimeLook.King);
                else if (corrupted) sr = SlimeRig.Build(visual, Art.Hex("a060e0"), scale, 0.30f, true, Art.Hex("34126a"), 0.3f, SlimeLook.Dark);
                else if (vampire) sr = SlimeRig.Build(visual, Art.Hex("9a1034"), scale, VesselBlowTime, true, Art.Hex("3c0612"), 0.25f, SlimeLook.Vampire);
                else sr = SlimeRig.Build(visual, tint, scale, 0.25f, true, null, 0f, SlimeLook.Plain);
                break;
            // MagmaSlime reuses the slime rig with fixed colours and the unmodified scale.
            case EnemyKind.MagmaSlime: sr = SlimeRig.Build(visual, Art.Hex("ff6a1a"), scale, 0.90f, true, Art.Hex("ffc850"), 1.3f, SlimeLook.Plain); break;
            // Shard is built at 90% of scale with its own fixed colours.
            case EnemyKind.Shard: sr = SlimeRig.Build(visual, Art.Hex("b48cff"), scale * 0.9f, 0.25f, true, Art.Hex("8a5ae0"), 0.6f, SlimeLook.Plain); break;
            // The body colour is chosen corrupted first, then Greymaw, then the default grey. The
            // last argument depends only on Greymaw, so a corrupted Greymaw gets the corrupted
            // body with the red extra colour. The (Color?)null cast makes both branches of the
            // last conditional a nullable Color.
            case EnemyKind.Wolf: wr = WolfRig.Build(visual, corrupted ? Art.Hex("4a3a6a") : rareId == RareId.Greymaw ? Art.Hex("4a4448") : Art.Hex("6e6a72"), Art.Hex("b8b0a8"), scale, rareId == RareId.Greymaw ? Art.Hex("ff3a2a") : (Color?)null); break;
            // FrostWolf passes fixed colours and the unmodified scale. GaleHound, VoidStalker and
            // several later wolf-rig kinds follow the same form with their own size factor.
            case EnemyKind.FrostWolf: wr = WolfRig.Build(visual, Art.Hex("e0ecf8"), Art.Hex("a8c8e8"), scale, Art.Hex("6ae0ff")); break;
            case EnemyKind.BogToad:
                // BogToad uses the slime rig enlarged to 1.25 of scale and passes false as the
                // boolean argument, where every Slime variant passes true. It then hangs eye parts
                // on sr.body, which therefore has to exist first.
                sr = SlimeRig.Build(visual, Art.Hex("6a8a4a"), scale * 1.25f, 0.15f, false, null, 0f, SlimeLook.Plain);
                // e takes -1 and then 1, which mirrors each eye across the body's centre at x =
                // -0.28 and x = +0.28 before scaling.
                for (int e = -1; e <= 1; e += 2) {
                    // Positions and sizes are both multiplied by scale, so the eyes stay in
                    // proportion with the body built from scale * 1.25f.
                    HumanoidRig.Part(sr.body, new Vector3(e * 0.28f, 0.82f, 0.25f) * scale, Vector3.one * VesselLungeTime * scale, Art.Mat("white", Art.Hex("f0e8a0"), null, 0.05f), true);
                    // The dark part sits slightly higher than the pale one (0.84 against 0.82) and
                    // at depth VesselBlowTime instead of 0.25, and it is passed false where the
                    // pale part is passed true.
                    HumanoidRig.Part(sr.body, new Vector3(e * 0.28f, 0.84f, VesselBlowTime) * scale, new Vector3(0.08f, 0.12f, 0.03f) * scale, Art.Mat("white", Art.Hex("1a1a10"), null, 0.05f), false);
                }
                break;
            case EnemyKind.GoblinBomber: {
                    // Corruption swaps only the skin colour, and the rest of the bomber style is
                    // fixed. The size is carried by the style's own scale, 0.74 of scale.
                    hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 0.74f * scale, skin = corrupted ? Art.Hex("8a6ab0") : Art.Hex("8aae4a"), tunic = Art.Hex("5a3a2a"), pants = Art.Hex("3a2a20"), accent = Art.Hex("ff8a2a"), hair = Art.Hex("2a2a2a"), ears = true, head = HeadKind.Hood, weapon = WeaponKind.None });
                    // The satchel is parented to hr.torso, so it can only be built after hr has
                    // been assigned by the line above.
                    var sack = new MeshBuilder();
                    sack.Blob(Vector3.zero, new Vector3(0.4f, 0.4f, VesselBlowTime), 62, 0.15f, true);
                    // The offset given to MeshObject is local to the torso and, unlike BogToad's
                    // parts, is not multiplied by scale. MeshObject returns the created object,
                    // which goes straight into Art.AddOutline with 0.04f.
                    Art.AddOutline(Art.MeshObject("satchel", sack.Build("satchel"), Art.Mat("leather", Art.Hex("4a3a2a"), null, 0.05f), hr.torso, new Vector3(0, VesselBlowTime, -0.35f), true), 0.04f);
                    // Three bombs sit side by side on the torso's back (z = -0.38): b = 0, 1 and 2
                    // puts them at x = -0.15, 0 and 0.15.
                    for (int b = 0; b < 3; b++) {
                        var bMesh = new MeshBuilder();
                        // Each bomb gets its own MeshBuilder and its own integer argument, 63 + b,
                        // giving 63, 64 and 65.
                        bMesh.Blob(Vector3.zero, Vector3.one * 0.13f, 63 + b, 0.05f, false);
                        Art.MeshObject("bomb", bMesh.Build("bombMini"), Art.Mat("white", Art.Hex("2a2a30"), null, 0.05f), hr.torso, new Vector3(-0.15f + b * 0.15f, 0.62f, -0.38f), false);
                        // Each bomb also gets a small part 0.12 above it (y 0.74 against 0.62) at
                        // the same x. Its material takes a Color rather than null as the third Mat
                        // argument.
                        HumanoidRig.Part(hr.torso, new Vector3(-0.15f + b * 0.15f, 0.74f, -0.38f), new Vector3(0.03f, 0.08f, 0.03f), Art.Mat("white", Art.Hex("ffb04a"), new Color(2.5f, TallyWalk, VesselLungeTime), 0.05f), false);
                    }
                    break;
                }
            // GoblinArcher follows the bomber's pattern, with corruption changing only the skin,
            // at 0.72 of scale with a Bow.
            case EnemyKind.GoblinArcher: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 0.72f * scale, skin = corrupted ? Art.Hex("8a6ab0") : Art.Hex("7cae4a"), tunic = Art.Hex("6a4a30"), pants = Art.Hex("4a3a2a"), accent = Art.Hex("8a2a2a"), hair = Art.Hex("2a2a2a"), ears = true, weapon = WeaponKind.Bow }); break;
            case EnemyKind.Vagrant:
                // Vagrant's style scale is the literal 0.62f, not multiplied by scale, so this
                // enemy's size ignores the scale argument. Its style also leaves weapon unset.
                hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 0.62f, skin = Art.Hex("93b84a"), tunic = Art.Hex("7d5cb8"), pants = Art.Hex("3b3152"), accent = Art.Hex("ffd34a"), hair = Art.Hex("2a2a2a"), ears = true });
                var loot = new MeshBuilder();
                // The sack's mesh is a single blob given integer argument 61.
                loot.Blob(Vector3.zero, new Vector3(0.45f, 0.5f, 0.4f), 61, 0.15f, true);
                // The sack hangs behind the torso at z = -0.45 and is outlined like the satchel.
                // Its leather material passes a Color as the third argument, where the satchel
                // passes null.
                Art.AddOutline(Art.MeshObject("sack", loot.Build("sack"), Art.Mat("leather", Art.Hex("c8a050"), new Color(0.8f, 0.6f, 0.1f), 0.05f), hr.torso, new Vector3(0, 0.4f, -0.45f), true), 0.04f);
                break;
            // Brute, like the goblins, swaps only the skin colour when corrupted.
            case EnemyKind.Brute: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.45f * scale, skin = corrupted ? Art.Hex("7a5aa0") : Art.Hex("6f8f5a"), tunic = Art.Hex("5a3a2a"), pants = Art.Hex("3a3040"), accent = Art.Hex("8a6a3a"), hair = Art.Hex("1a1a1a"), horns = true, pads = true, weapon = WeaponKind.Club }); break;
            case EnemyKind.Rimeguard:
                // Rimeguard passes a GearLook as a second argument to HumanoidRig.Build. Every
                // GearLook in this method sets chestTier, handsTier and feetTier to -1 and sets
                // aura and chestGlow to Color.black, so a new geared kind should follow that
                // pattern.
                hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.25f * scale, skin = Art.Hex("8aa8c8"), tunic = Art.Hex("ffffff"), pants = Art.Hex("6a7a9a"), accent = Art.Hex("6ae0ff"), hair = Art.Hex("e8f4ff"), head = HeadKind.Bald, pads = true, bodyTex = "frostrock", bodyGlow = new Color(0.1f, VesselBlowTime, 0.6f), weapon = WeaponKind.Sword, offhand = OffhandKind.Shield },
                    new GearLook { helmTier = 2, helmTint = Art.Hex("cfeaff"), helmGlow = new Color(0.3f, TallyWalk, 2.0f), chestTier = -1, handsTier = -1, feetTier = -1, weaponTier = 1, weaponTint = Art.Hex("bfe8ff"), weaponGlow = new Color(0.3f, 1.0f, 1.8f), weaponElement = Element.Frost, offTier = 3, offTint = Art.Hex("cfeaff"), offGlow = new Color(0.4f, 1.4f, 2.4f), aura = Color.black, chestGlow = Color.black });
                break;
            case EnemyKind.Yeti:
                // horns is true only for the Yorrik rare, which also gets the crown below.
                hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.5f * scale, skin = Art.Hex("c8d8ec"), tunic = Art.Hex("eef4fb"), pants = Art.Hex("dce8f4"), accent = Art.Hex("9ab8d8"), hair = Art.Hex("ffffff"), head = HeadKind.Hair, horns = rareId == RareId.Yorrik, bodyTex = "fur", weapon = WeaponKind.None });
                if (rareId == RareId.Yorrik) {
                    var crown = new MeshBuilder();
                    // Five blobs sit on a ring of radius SquashDur. c * 1.26 radians gives 0,
                    // 1.26, 2.52, 3.78 and 5.04, which is close to 2π/5 apart, so the points
                    // spread nearly evenly around the head. Each blob gets integer argument 70 +
                    // c.
                    for (int c = 0; c < 5; c++) crown.Blob(new Vector3(Mathf.Cos(c * 1.26f) * SquashDur, 0.12f, Mathf.Sin(c * 1.26f) * SquashDur), new Vector3(0.05f, 0.16f, 0.05f), 70 + c, 0.1f, false);
                    // The crown is parented to hr.head 0.75 up, and neither its offset nor its
                    // blob sizes are multiplied by scale.
                    Art.MeshObject("iceCrown", crown.Build("crown"), Art.Mat("ice", Color.white, new Color(0.6f, 1.6f, 2.4f), 0.05f), hr.head, new Vector3(0, 0.75f, 0), false);
                }
                break;
            case EnemyKind.ObsidianBrute: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.45f * scale, skin = Art.Hex("2a2030"), tunic = Art.Hex("ffffff"), pants = Art.Hex("ffffff"), accent = Art.Hex("ff6a1a"), hair = Art.Hex("1a1a1a"), horns = true, pads = true, bodyTex = "obsidian", bodyGlow = new Color(0.60f, 0.15f, 0.03f), weapon = WeaponKind.Club }); break;
            // hover is written on the rig that Build has just returned, so the assignment has to
            // follow the Build call. Wraith, FireImp, Banshee, SeraphKnight, Oracle, SandWraith,
            // Puppeteer, AstralSeer and Siren all do this, with their own values.
            case EnemyKind.Wraith: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.0f * scale, skin = Art.Hex("d8c8f0"), tunic = Art.Hex("3a2a5a"), pants = Art.Hex("2a1e40"), accent = Art.Hex("b48cff"), hair = Art.Hex("f0e8ff"), head = HeadKind.Mask, robe = true, scarf = true, bodyGlow = new Color(0.25f, 0.1f, 0.5f), weapon = WeaponKind.None }); hr.hover = 0.45f; break;
            // FireImp is the only humanoid here with both horns and ears set, and it hovers at
            // 0.6.
            case EnemyKind.FireImp: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 0.75f * scale, skin = Art.Hex("e0402a"), tunic = Art.Hex("8a1a1a"), pants = Art.Hex("4a1010"), accent = Art.Hex("ffb04a"), hair = Art.Hex("2a0a0a"), horns = true, ears = true, bodyGlow = new Color(0.5f, 0.1f, 0.02f), weapon = WeaponKind.None }); hr.hover = 0.6f; break;
            case EnemyKind.GlacierGolem: {
                    // The golem style scale is 1.5 * scale, and the spine offsets below multiply
                    // by the same 1.5f * scale to line up with it.
                    hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.5f * scale, skin = Art.Hex("cfe0f4"), tunic = Art.Hex("ffffff"), pants = Art.Hex("ffffff"), accent = Art.Hex("8fe0ff"), hair = Art.Hex("ffffff"), head = HeadKind.Bald, pads = true, bodyTex = "frostrock", bodyGlow = new Color(0.15f, 0.4f, 0.7f), weapon = WeaponKind.None });
                    // This ice material is created once and shared by all five spines.
                    var iceM = Art.Mat("ice", Color.white, new Color(0.4f, TallyWalk, 2.0f), 0.6f);
                    for (int f = 0; f < 5; f++) {
                        var sp = new MeshBuilder();
                        // f % 2 * 0.3f binds as (f % 2) * 0.3f, so even spines are 0.5 tall and
                        // odd ones 0.8. For f = 0 to 4 the heights are 0.5, 0.8, 0.5, 0.8, 0.5.
                        sp.Prism(Vector3.zero, 0.12f, 0f, 0.5f + f % 2 * 0.3f, 5, 0f, true);
                        // x runs from -0.3 to 0.3 in steps of 0.15 before the 1.5 * scale factor.
                        // Even spines tilt -30° about x and odd ones -45°, and all fan about z by
                        // (f - 2) * 12, giving -24, -12, 0, 12 and 24 degrees. The object
                        // MeshObject returns is used only to set this rotation.
                        Art.MeshObject("iceSpine", sp.Build("golemSpine"), iceM, hr.torso, new Vector3(-0.3f + f * 0.15f, 0.7f, -0.2f) * 1.5f * scale, false).transform.localRotation = Quaternion.Euler(-30 - (f % 2) * 15, 0, (f - 2) * 12);
                    }
                    break;
                }
            // After WolfRig.Build, wr.body.localScale is replaced by a fixed vector that does not
            // include scale, which discards whatever scale Build gave the body. The ridge part
            // added afterwards to wr.body does use scale for its position and size.
            case EnemyKind.Salamander: wr = WolfRig.Build(visual, Art.Hex("3a1a14"), Art.Hex("ff7a2a"), scale * 0.9f, Art.Hex("ffd04a")); wr.body.localScale = new Vector3(0.8f, EmergeDur, 1.35f); HumanoidRig.Part(wr.body, new Vector3(0f, 0.32f, 0.1f) * scale, new Vector3(0.10f, 0.12f, 0.8f) * scale, Art.Mat("white", Art.Hex("ff9a3a"), new Color(2.6f, 1.0f, VesselLungeTime), 0.05f), false); break;
            case EnemyKind.Boar: {
                    // Boar uses the wolf rig enlarged to 1.15 of scale, then adds tusks to wr.head
                    // and a strip to wr.body.
                    wr = WolfRig.Build(visual, Art.Hex("6a4a32"), Art.Hex("a08060"), scale * 1.15f, Art.Hex("ff4a2a"));
                    // The tusk material is made once and shared by both tusks.
                    var tusk = Art.Mat("white", Art.Hex("f0e6c8"), null, 0.05f);
                    // The two tusks mirror each other: x = -0.15 with a z-rotation of 20, and x =
                    // 0.15 with -20, both tipped -30 about x. Part's return value gives access to
                    // the transform for setting the rotation.
                    HumanoidRig.Part(wr.head, new Vector3(-0.15f, -0.08f, 0.5f) * scale, new Vector3(0.06f, VesselLungeTime, 0.06f) * scale, tusk, false).transform.localRotation = Quaternion.Euler(-30, 0, 20);
                    HumanoidRig.Part(wr.head, new Vector3(0.15f, -0.08f, 0.5f) * scale, new Vector3(0.06f, VesselLungeTime, 0.06f) * scale, tusk, false).transform.localRotation = Quaternion.Euler(-30, 0, -20);
                    // A long, thin fur part, 0.9 deep, runs along the top of wr.body.
                    HumanoidRig.Part(wr.body, new Vector3(0f, 0.3f, 0.1f) * scale, new Vector3(0.12f, 0.15f, 0.9f) * scale, Art.Mat("fur", Art.Hex("3a2a1a"), null, 0.05f), false);
                    break;
                }
            case EnemyKind.Shaman: {
                    var shamanStyle = new HumanoidStyle { scale = 0.8f * scale, skin = Art.Hex("b8c890"), tunic = Art.Hex("5a4a3a"), pants = Art.Hex("3a3028"), accent = Art.Hex("8adf4a"), hair = Art.Hex("2a2a2a"), head = HeadKind.Bald, robe = true, weapon = WeaponKind.Staff };
                    // shamanStyle goes to Build with a GearLook that, unlike Rimeguard's, also
                    // sets helmTier to -1 and helmGlow and offGlow to black. It names a Poison
                    // element for the staff.
                    hr = HumanoidRig.Build(visual, shamanStyle, new GearLook { weaponTier = 1, weaponTint = Art.Hex("8a6a4a"), weaponGlow = new Color(0.6f, 1.6f, 0.3f), weaponElement = Element.Poison, helmTier = -1, chestTier = -1, handsTier = -1, feetTier = -1, aura = Color.black, offGlow = Color.black, helmGlow = Color.black, chestGlow = Color.black });
                    var cap = new MeshBuilder();
                    // Both the cap blob's size and its 0.45 offset on hr.head are multiplied by
                    // scale, unlike the yeti crown.
                    cap.Blob(Vector3.zero, new Vector3(0.42f, SquashDur, 0.42f) * scale, 71, 0.1f, true);
                    Art.MeshObject("cap", cap.Build("mushroomCap"), Art.Mat("cloth", Art.Hex("c0302a"), new Color(VesselLungeTime, 0.02f, 0.01f), 0.05f), hr.head, new Vector3(0f, 0.45f, 0f) * scale, true);
                    for (int d = 0; d < 5; d++) {
                        // Five dots sit at d * 1.25 radians, that is 0, 1.25, 2.5, 3.75 and 5.0.
                        // Because 1.25 is just short of 2π/5, the gap from the last dot back to
                        // the first is slightly larger, about 1.28.
                        float a = d * 1.25f;
                        // The dots sit on a ring of radius SquashDur * scale, 0.58 up on the head,
                        // above the cap's own offset.
                        HumanoidRig.Part(hr.head, new Vector3(Mathf.Cos(a) * SquashDur, 0.58f, Mathf.Sin(a) * SquashDur) * scale, new Vector3(0.07f, 0.04f, 0.07f) * scale, Art.Mat("white", Color.white, null, 0.05f), false);
                    }
                    break;
                }
            // IceSpider and Spiderling share the spider rig and the same second colour. Spiderling
            // has a different body colour and is built at 0.45 of the size.
            case EnemyKind.IceSpider: spr = SpiderRig.Build(visual, Art.Hex("cfe0f4"), Art.Hex("6ae0ff"), scale); break;
            case EnemyKind.Spiderling: spr = SpiderRig.Build(visual, Art.Hex("a8c0dc"), Art.Hex("6ae0ff"), scale * 0.45f); break;
            // LavaSerpent passes null for both materials, while MireLurker and LanternAngler
            // supply their own.
            case EnemyKind.LavaSerpent: ser = SerpentRig.Build(visual, scale, null, null); break;
            case EnemyKind.MireLurker: ser = SerpentRig.Build(visual, scale * 0.9f, Art.Mat("fur", Art.Hex("4a5a3a"), null, 0.05f), Art.Mat("white", Art.Hex("b0ff6a"), new Color(0.6f, 1.8f, 0.3f), 0.05f)); break;
            // Totem is the only case that does not call a rig builder directly, and BuildTotem is
            // called without the scale argument.
            case EnemyKind.Totem: BuildTotem(); break;
            // GlassScorpion reuses the spider rig, and corruption changes only its body colour.
            case EnemyKind.GlassScorpion: spr = SpiderRig.Build(visual, corrupted ? Art.Hex("6a3a9a") : Art.Hex("c8b0f0"), Art.Hex("ffd0ff"), scale * 0.95f); break;
            // The Solaris rare changes only the wisp colour.
            case EnemyKind.StarWisp: wsp = WispRig.Build(visual, rareId == RareId.Solaris ? Art.Hex("fff0a0") : Art.Hex("ffe08a"), scale); break;
            case EnemyKind.DuneStalker: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 0.98f * scale, skin = Art.Hex("c8a070"), tunic = Art.Hex("6a4a8a"), pants = Art.Hex("3a2a4a"), accent = Art.Hex("ffd06a"), hair = Art.Hex("2a2030"), head = HeadKind.Mask, scarf = true, cape = true, weapon = WeaponKind.Dagger, offhand = OffhandKind.Dagger }); break;
            // Sporeling is a slime-rig kind at 0.72 of scale with no second colour, like the plain
            // Slime.
            case EnemyKind.Sporeling: sr = SlimeRig.Build(visual, Art.Hex("4ad0b0"), scale * 0.72f, 0.7f, true, null, 0f, SlimeLook.Plain); break;
            // RootHorror, VineLasher and BloomMother share TreantRig with different colours. They
            // all assign crig, as do the bird, floating-golem, moth, mask, eye and crystal rigs.
            case EnemyKind.RootHorror: crig = TreantRig.Build(visual, Art.Hex("4a3a2a"), Art.Hex("3a6a50"), Art.Hex("6affc0"), scale * 1.1f); break;
            case EnemyKind.LanternAngler: ser = SerpentRig.Build(visual, scale, Art.Mat("fur", Art.Hex("1a3a4a"), null, 0.05f), Art.Mat("white", Art.Hex("6affe0"), new Color(0.4f, 1.8f, 1.4f), 0.05f)); break;
            case EnemyKind.ThunderHarpy: crig = BirdRig.Build(visual, Art.Hex("5a6a9a"), Art.Hex("3a4a7a"), Art.Hex("8fd8ff"), scale * 1.1f); break;
            // FloatGolemRig takes a full material from Art.Mat first rather than a plain colour.
            // StormGolem, ClockworkSentinel, HaloSentinel, ForgeGolem, ChronoSentry and
            // OrreryWarden vary only that material, the second colour and the size factor.
            case EnemyKind.StormGolem: crig = FloatGolemRig.Build(visual, Art.Mat("rock", Art.Hex("6a7088"), null, 0.05f), Art.Hex("8fd8ff"), scale * 1.05f); break;
            case EnemyKind.GaleHound: wr = WolfRig.Build(visual, Art.Hex("b8c0d0"), Art.Hex("e8f0f8"), scale, Art.Hex("8fd8ff")); break;
            case EnemyKind.VoidStalker: wr = WolfRig.Build(visual, Art.Hex("2a1a3a"), Art.Hex("5a3a7a"), scale, Art.Hex("ff4aff")); break;
            case EnemyKind.GlowMoth: crig = MothRig.Build(visual, Art.Hex("8a7a6a"), Art.Hex("7a9a8a"), Art.Hex("b0ffe0"), scale * 1.1f); break;
            case EnemyKind.EchoPhantom: crig = MaskRig.Build(visual, Art.Hex("e8e0d8"), Art.Hex("4a3a6a"), Art.Hex("b8a0ff"), scale); break;
            case EnemyKind.RiftWeaver: crig = EyeRig.Build(visual, Art.Hex("e8e0f0"), Art.Hex("ff4aff"), Art.Hex("5a2a6a"), scale); break;
            case EnemyKind.ShardHorror: crig = CrystalRig.Build(visual, Art.Hex("b090e0"), Art.Hex("ff8aff"), scale * 1.15f); break;
            // The Ankharos rare changes only the metal colour inside the golem material.
            case EnemyKind.ClockworkSentinel: crig = FloatGolemRig.Build(visual, Art.Mat("metal", rareId == RareId.Ankharos ? Art.Hex("f0c050") : Art.Hex("c8963a"), new Color(0.3f, VesselLungeTime, 0.04f), 0.05f), Art.Hex("ffd34a"), scale * 1.1f); break;
            case EnemyKind.GildedLancer: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.05f * scale, skin = Art.Hex("c89a6a"), tunic = Art.Hex("d8a840"), pants = Art.Hex("5a4428"), accent = Art.Hex("3fd8c8"), hair = Art.Hex("2a2018"), head = HeadKind.Mask, cape = true, pads = true, weapon = WeaponKind.Sword, offhand = OffhandKind.Shield }, new GearLook { weaponTier = 3, weaponTint = Art.Hex("f0c860"), weaponGlow = new Color(1.6f, 1.1f, 0.3f), weaponElement = Element.Fire, helmTier = -1, chestTier = -1, handsTier = -1, feetTier = -1, aura = Color.black, offGlow = Color.black, helmGlow = Color.black, chestGlow = Color.black }); break;
            case EnemyKind.SunPriest: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 0.98f * scale, skin = Art.Hex("b88a5a"), tunic = Art.Hex("f0e8d8"), pants = Art.Hex("d8b860"), accent = Art.Hex("ffd34a"), hair = Art.Hex("e8e0d0"), head = HeadKind.Hood, robe = true, weapon = WeaponKind.Staff, offhand = OffhandKind.Orb }); break;
            case EnemyKind.GildedScarab: spr = SpiderRig.Build(visual, Art.Hex("d8a840"), Art.Hex("3fd8c8"), scale * EmergeDur); break;
            case EnemyKind.OniWarden: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.45f * scale, skin = Art.Hex("c84a3a"), tunic = Art.Hex("3a2a2a"), pants = Art.Hex("2a2a30"), accent = Art.Hex("ffd34a"), hair = Art.Hex("1a1a1a"), head = HeadKind.Bald, horns = true, pads = true, weapon = WeaponKind.Club }); break;
            // The Akane rare swaps only the body colour.
            case EnemyKind.FoxSpirit: wr = WolfRig.Build(visual, rareId == RareId.Akane ? Art.Hex("f0e8f0") : Art.Hex("e8803a"), Art.Hex("fff0e0"), scale * 0.95f, Art.Hex("ffd34a")); break;
            case EnemyKind.InkShade: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.0f * scale, skin = Art.Hex("2a2a34"), tunic = Art.Hex("1a1a22"), pants = Art.Hex("1a1a22"), accent = Art.Hex("8a8ab0"), hair = Art.Hex("0a0a0e"), head = HeadKind.Mask, cape = true, scarf = true, weapon = WeaponKind.Dagger, offhand = OffhandKind.Dagger }); break;
            case EnemyKind.MirrorMonk: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.0f * scale, skin = Art.Hex("d8b090"), tunic = Art.Hex("f0e8e0"), pants = Art.Hex("c83a3a"), accent = Art.Hex("ffd34a"), hair = Art.Hex("2a2020"), head = HeadKind.Bald, robe = true, weapon = WeaponKind.Staff }); break;
            case EnemyKind.GraveKnight: {
                    // mv is computed once and drives three differences for the MorVael rare: a
                    // cape, helm tier 4 instead of 2, and a different helm tint.
                    bool mv = rareId == RareId.MorVael;
                    hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.3f * scale, skin = Art.Hex("d8d4c8"), tunic = Art.Hex("2a3038"), pants = Art.Hex("1e2228"), accent = Art.Hex("5ff0e0"), hair = Art.Hex("e8e4d8"), head = HeadKind.Bald, pads = true, cape = mv, bodyGlow = new Color(0.05f, 0.3f, 0.3f), weapon = WeaponKind.Sword, offhand = OffhandKind.Shield },
                        new GearLook { helmTier = mv ? 4 : 2, helmTint = mv ? Art.Hex("e8c860") : Art.Hex("8a9098"), helmGlow = new Color(VesselLungeTime, 1.4f, 1.3f), chestTier = -1, handsTier = -1, feetTier = -1, weaponTier = 2, weaponTint = Art.Hex("a8b0b8"), weaponGlow = new Color(VesselLungeTime, TallyWalk, 1.1f), weaponElement = Element.Frost, offTier = 3, offTint = Art.Hex("6a7078"), offGlow = new Color(VesselLungeTime, TallyWalk, 1.1f), aura = Color.black, chestGlow = Color.black });
                    break;
                }
            // Banshee, like Wraith, pairs a robe and scarf with a mask and hovers at 0.6.
            case EnemyKind.Banshee: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.05f * scale, skin = Art.Hex("e8f4f4"), tunic = Art.Hex("b8e0e0"), pants = Art.Hex("8ac8c8"), accent = Art.Hex("5ff0e0"), hair = Art.Hex("f4ffff"), head = HeadKind.Mask, robe = true, scarf = true, bodyGlow = new Color(VesselLungeTime, 0.6f, 0.6f), weapon = WeaponKind.None }); hr.hover = 0.6f; break;
            case EnemyKind.Soulbinder: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.02f * scale, skin = Art.Hex("b8b0a8"), tunic = Art.Hex("2a2234"), pants = Art.Hex("1e1a26"), accent = Art.Hex("5ff0e0"), hair = Art.Hex("d8d0c8"), head = HeadKind.Hood, robe = true, weapon = WeaponKind.Staff, offhand = OffhandKind.Orb }); break;
            // The Gorrath rare changes only the skin colour.
            case EnemyKind.StoneGiant: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.85f * scale, skin = rareId == RareId.Gorrath ? Art.Hex("b8a888") : Art.Hex("9a9488"), tunic = Art.Hex("6a5a48"), pants = Art.Hex("4a4038"), accent = Art.Hex("ffb04a"), hair = Art.Hex("5a6a48"), head = HeadKind.Bald, pads = true, bodyTex = "rock", bodyGlow = new Color(0.4f, 0.18f, 0.02f), weapon = WeaponKind.Club }); break;
            case EnemyKind.SteppeLancer: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.05f * scale, skin = Art.Hex("c89a70"), tunic = Art.Hex("a83a2a"), pants = Art.Hex("5a4030"), accent = Art.Hex("ffd34a"), hair = Art.Hex("2a2018"), head = HeadKind.Hair, pads = true, scarf = true, weapon = WeaponKind.Staff }); break;
            case EnemyKind.CarrionRoc: crig = BirdRig.Build(visual, Art.Hex("5a4030"), Art.Hex("3a2a20"), Art.Hex("ffb04a"), scale * 1.35f); break;
            case EnemyKind.Runeweaver: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.02f * scale, skin = Art.Hex("b88a68"), tunic = Art.Hex("3a4a6a"), pants = Art.Hex("2a3048"), accent = Art.Hex("ffb04a"), hair = Art.Hex("d8d0c0"), head = HeadKind.Hood, robe = true, weapon = WeaponKind.Staff, offhand = OffhandKind.Orb }); break;
            // The Aurelion rare is built at 1.15 instead of 1.08 of scale and gets helm tier 4
            // instead of 3. Its GearLook also fills the off-hand slot with offTier -1 and offGlow
            // black, even though the style sets no offhand.
            case EnemyKind.SeraphKnight: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = (rareId == RareId.Aurelion ? 1.15f : 1.08f) * scale, skin = Art.Hex("f0e8e0"), tunic = Art.Hex("f4f0e8"), pants = Art.Hex("c8b880"), accent = Art.Hex("ffe08a"), hair = Art.Hex("fff4d0"), head = HeadKind.Mask, cape = true, bodyGlow = new Color(0.6f, EmergeDur, 0.3f), weapon = WeaponKind.Staff },
                new GearLook { helmTier = rareId == RareId.Aurelion ? 4 : 3, helmTint = Art.Hex("ffe08a"), helmGlow = new Color(1.6f, 1.4f, 0.6f), chestTier = -1, handsTier = -1, feetTier = -1, weaponTier = 3, weaponTint = Art.Hex("fff4d0"), weaponGlow = new Color(2f, 1.8f, 0.8f), weaponElement = Element.Arcane, offTier = -1, offTint = Color.white, offGlow = Color.black, aura = Color.black, chestGlow = Color.black }); hr.hover = 0.3f; break;
            case EnemyKind.HaloSentinel: crig = FloatGolemRig.Build(visual, Art.Mat("rock", Art.Hex("f0e8dc"), null, 0.05f), Art.Hex("ffe08a"), scale * 1.25f); break;
            case EnemyKind.Penitent: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 0.95f * scale, skin = Art.Hex("c8c0b8"), tunic = Art.Hex("6a6058"), pants = Art.Hex("4a4440"), accent = Art.Hex("ffe08a"), hair = Art.Hex("2a2420"), head = HeadKind.Hood, robe = true, bodyGlow = new Color(0.5f, 0.45f, VesselLungeTime), weapon = WeaponKind.None }); break;
            case EnemyKind.Oracle: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.1f * scale, skin = Art.Hex("e8e0f0"), tunic = Art.Hex("b8a8e8"), pants = Art.Hex("8a7ac8"), accent = Art.Hex("ffe08a"), hair = Art.Hex("f4f0ff"), head = HeadKind.Hood, robe = true, scarf = true, bodyGlow = new Color(0.5f, 0.45f, 0.8f), weapon = WeaponKind.Staff, offhand = OffhandKind.Orb }); hr.hover = 0.5f; break;
            case EnemyKind.DrakeRider: wr = WolfRig.Build(visual, Art.Hex("8a2a2a"), Art.Hex("e8b860"), scale * 1.35f, Art.Hex("ffb04a")); break;
            // The Ignaroth rare changes only the skin colour.
            case EnemyKind.Scalebreaker: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.6f * scale, skin = rareId == RareId.Ignaroth ? Art.Hex("c84a2a") : Art.Hex("6a7a5a"), tunic = Art.Hex("3a2a24"), pants = Art.Hex("2a2420"), accent = Art.Hex("ffb04a"), hair = Art.Hex("1a1a1a"), head = HeadKind.Bald, horns = true, pads = true, bodyTex = "rock", bodyGlow = new Color(0.5f, 0.15f, 0.03f), weapon = WeaponKind.Club }); break;
            case EnemyKind.EmberWhelp: wr = WolfRig.Build(visual, Art.Hex("c84a2a"), Art.Hex("ffd08a"), scale * 0.75f, Art.Hex("ffe04a")); break;
            case EnemyKind.WyrmCultist: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.02f * scale, skin = Art.Hex("c8a080"), tunic = Art.Hex("8a1a1a"), pants = Art.Hex("3a1a1a"), accent = Art.Hex("ffd34a"), hair = Art.Hex("1a1010"), head = HeadKind.Hood, robe = true, weapon = WeaponKind.Staff, offhand = OffhandKind.Orb }); break;
            case EnemyKind.ForgeGolem: crig = FloatGolemRig.Build(visual, Art.Mat("metal", Art.Hex("3a3438"), new Color(0.6f, VesselLungeTime, 0.04f), 0.05f), Art.Hex("ff7a2a"), scale * TallyWalk); break;
            // The Vulkhar rare uses TallyWalk as its size factor instead of 1.1 and gets helm tier
            // 4 instead of 2.
            case EnemyKind.HammerWarden: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = (rareId == RareId.Vulkhar ? TallyWalk : 1.1f) * scale, skin = Art.Hex("b8805a"), tunic = Art.Hex("3a3034"), pants = Art.Hex("2a2428"), accent = Art.Hex("ff7a2a"), hair = Art.Hex("c83a1a"), head = HeadKind.Bald, pads = true, bodyGlow = new Color(0.4f, 0.12f, 0.02f), weapon = WeaponKind.Club },
                new GearLook { helmTier = rareId == RareId.Vulkhar ? 4 : 2, helmTint = Art.Hex("5a4a48"), helmGlow = new Color(TallyWalk, 0.4f, 0.05f), chestTier = -1, handsTier = -1, feetTier = -1, weaponTier = 3, weaponTint = Art.Hex("4a4448"), weaponGlow = new Color(1.6f, 0.5f, 0.06f), weaponElement = Element.Fire, offTier = -1, offTint = Color.white, offGlow = Color.black, aura = Color.black, chestGlow = Color.black }); break;
            case EnemyKind.CinderDrake: crig = BirdRig.Build(visual, Art.Hex("8a2a1a"), Art.Hex("5a1a10"), Art.Hex("ffb04a"), scale * 1.4f); break;
            case EnemyKind.SlagPriest: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.05f * scale, skin = Art.Hex("8a5a4a"), tunic = Art.Hex("3a2a2a"), pants = Art.Hex("2a1a1a"), accent = Art.Hex("ff7a2a"), hair = Art.Hex("1a1010"), head = HeadKind.Hood, robe = true, bodyGlow = new Color(0.6f, VesselLungeTime, 0.04f), weapon = WeaponKind.Staff, offhand = OffhandKind.Orb }); break;
            // The Aeonarch rare changes only the rock colour.
            case EnemyKind.ChronoSentry: crig = FloatGolemRig.Build(visual, Art.Mat("rock", rareId == RareId.Aeonarch ? Art.Hex("f0d890") : Art.Hex("d8c08a"), null, 0.05f), Art.Hex("ffe08a"), scale * 1.15f); break;
            case EnemyKind.SandWraith: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.05f * scale, skin = Art.Hex("d8c08a"), tunic = Art.Hex("b89a60"), pants = Art.Hex("8a7040"), accent = Art.Hex("ffe08a"), hair = Art.Hex("f0e0b0"), head = HeadKind.Hood, robe = true, scarf = true, bodyGlow = new Color(0.4f, 0.32f, 0.1f), weapon = WeaponKind.Dagger }); hr.hover = 0.3f; break;
            case EnemyKind.HourglassGolem: crig = CrystalRig.Build(visual, Art.Hex("e8d8a8"), Art.Hex("8ff3ff"), scale * 1.05f); break;
            case EnemyKind.EchoBlade: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.0f * scale, skin = Art.Hex("c8a878"), tunic = Art.Hex("2a5a6a"), pants = Art.Hex("1a3a4a"), accent = Art.Hex("8ff3ff"), hair = Art.Hex("e8f4ff"), head = HeadKind.Mask, scarf = true, weapon = WeaponKind.Sword, offhand = OffhandKind.Dagger }); break;
            case EnemyKind.Jester: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 0.95f * scale, skin = Art.Hex("f0e8f0"), tunic = Art.Hex("8a3ab8"), pants = Art.Hex("ffd34a"), accent = Art.Hex("ff4a8a"), hair = Art.Hex("2a1a3a"), head = HeadKind.Mask, scarf = true, weapon = WeaponKind.Dagger, offhand = OffhandKind.Dagger }); break;
            // MarionetteKnight's GearLook gives its shield an off-hand tier of 2 with its own tint
            // and glow.
            case EnemyKind.MarionetteKnight: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.3f * scale, skin = Art.Hex("d8b888"), tunic = Art.Hex("8a2a3a"), pants = Art.Hex("3a2a2a"), accent = Art.Hex("ffd34a"), hair = Art.Hex("2a1a10"), head = HeadKind.Bald, pads = true, weapon = WeaponKind.Sword, offhand = OffhandKind.Shield },
                new GearLook { helmTier = 3, helmTint = Art.Hex("e8c860"), helmGlow = new Color(0.6f, 0.4f, 0.1f), chestTier = -1, handsTier = -1, feetTier = -1, weaponTier = 2, weaponTint = Art.Hex("d8d0c8"), weaponGlow = new Color(0.8f, 0.3f, 1f), weaponElement = Element.Arcane, offTier = 2, offTint = Art.Hex("8a2a3a"), offGlow = new Color(0.6f, VesselLungeTime, 0.8f), aura = Color.black, chestGlow = Color.black }); break;
            case EnemyKind.BalloonBomber: wsp = WispRig.Build(visual, Art.Hex("ff5a6a"), scale * 1.15f); break;
            // The cape appears only for the Grinwick rare, and every Puppeteer hovers at 0.4.
            case EnemyKind.Puppeteer: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.12f * scale, skin = Art.Hex("e8e0f0"), tunic = Art.Hex("2a1a3a"), pants = Art.Hex("1a102a"), accent = Art.Hex("d86aff"), hair = Art.Hex("f0e8ff"), head = HeadKind.Hood, robe = true, cape = rareId == RareId.Grinwick, bodyGlow = new Color(0.4f, 0.1f, 0.5f), weapon = WeaponKind.Staff }); hr.hover = 0.4f; break;
            case EnemyKind.VineLasher: crig = TreantRig.Build(visual, Art.Hex("4a3a24"), Art.Hex("3aa84a"), Art.Hex("ff4ad8"), scale * 1.1f); break;
            case EnemyKind.SporeStrider: spr = SpiderRig.Build(visual, Art.Hex("5a8a3a"), Art.Hex("d8ff4a"), scale * 1.0f); break;
            // The Veridia rare changes only the second colour.
            case EnemyKind.BloomMother: crig = TreantRig.Build(visual, Art.Hex("5a3a4a"), rareId == RareId.Veridia ? Art.Hex("ff6ad8") : Art.Hex("e85ab0"), Art.Hex("ffe04a"), scale * 0.95f); break;
            case EnemyKind.MantisReaver: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.1f * scale, skin = Art.Hex("6ac85a"), tunic = Art.Hex("3a8a3a"), pants = Art.Hex("2a5a2a"), accent = Art.Hex("e8ff6a"), hair = Art.Hex("1a3a1a"), head = HeadKind.Mask, pads = true, weapon = WeaponKind.Sword, offhand = OffhandKind.Dagger }); break;
            case EnemyKind.StarHunter: wr = WolfRig.Build(visual, Art.Hex("2a2a5a"), Art.Hex("e8e8ff"), scale * 0.95f, Art.Hex("ffe08a")); break;
            // The Astrolos rare changes only the metal colour.
            case EnemyKind.OrreryWarden: crig = FloatGolemRig.Build(visual, Art.Mat("metal", rareId == RareId.Astrolos ? Art.Hex("e8c860") : Art.Hex("b89a50"), new Color(0.3f, SquashDur, 0.05f), 0.05f), Art.Hex("b8a8ff"), scale * 1.15f); break;
            case EnemyKind.CometWisp: wsp = WispRig.Build(visual, Art.Hex("ffb04a"), scale * 1.1f); break;
            // AstralSeer's hover height is VesselBlowTime rather than a literal.
            case EnemyKind.AstralSeer: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.05f * scale, skin = Art.Hex("c8b8f0"), tunic = Art.Hex("2a2a5a"), pants = Art.Hex("1a1a3a"), accent = Art.Hex("ffe08a"), hair = Art.Hex("f0e8ff"), head = HeadKind.Hood, robe = true, bodyGlow = new Color(0.3f, 0.25f, 0.7f), weapon = WeaponKind.Staff, offhand = OffhandKind.Orb }); hr.hover = VesselBlowTime; break;
            case EnemyKind.ShellbackCrab: spr = SpiderRig.Build(visual, Art.Hex("d85a3a"), Art.Hex("3ad8e8"), scale * 1.25f); break;
            case EnemyKind.SandShark: wr = WolfRig.Build(visual, Art.Hex("5a7a8a"), Art.Hex("e8f0f0"), scale * 1.1f, Art.Hex("3ad8e8")); break;
            // Siren sets no weapon but carries an Orb offhand.
            case EnemyKind.Siren: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = 1.05f * scale, skin = Art.Hex("8ad8c8"), tunic = Art.Hex("2a8a9a"), pants = Art.Hex("1a6a7a"), accent = Art.Hex("ffe08a"), hair = Art.Hex("e8f4f0"), head = HeadKind.Hair, robe = true, scarf = true, bodyGlow = new Color(0.1f, 0.5f, EmergeDur), weapon = WeaponKind.None, offhand = OffhandKind.Orb }); hr.hover = 0.5f; break;
            // The Brinemaw rare changes both the size factor (1.1 against 1.0) and the skin
            // colour.
            case EnemyKind.Corsair: hr = HumanoidRig.Build(visual, new HumanoidStyle { scale = (rareId == RareId.Brinemaw ? 1.1f : 1.0f) * scale, skin = rareId == RareId.Brinemaw ? Art.Hex("6a9a8a") : Art.Hex("c8966a"), tunic = Art.Hex("2a3a5a"), pants = Art.Hex("3a2a20"), accent = Art.Hex("ffd34a"), hair = Art.Hex("2a1a10"), head = HeadKind.StrawHat, scarf = true, weapon = WeaponKind.Bow }); break;
            case EnemyKind.BoneCrawler: spr = SpiderRig.Build(visual, Art.Hex("e0d8c4"), Art.Hex("5ff0e0"), scale * 0.85f); break;
            case EnemyKind.Blastcap: spr = SpiderRig.Build(visual, Art.Hex("6a8a3a"), Art.Hex("b6ff4a"), scale * 0.6f); break;
            case EnemyKind.CinderTick: spr = SpiderRig.Build(visual, Art.Hex("3a2a2a"), Art.Hex("ff7a1a"), scale * 0.6f); break;
            // In the final case, the Shardmother rare swaps the wisp colour. Any kind not listed
            // above leaves the switch with nothing built.
            case EnemyKind.IceWisp: wsp = WispRig.Build(visual, rareId == RareId.Shardmother ? Art.Hex("c07aff") : Art.Hex("8fe0ff"), scale); break;
        }
    }
}}
