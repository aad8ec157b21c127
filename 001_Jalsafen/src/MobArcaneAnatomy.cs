/*
 * Converts an enemy's visual hierarchy into layered mesh anatomy. Build looks for one of several
 * rig components under the visual and picks the first found in a fixed priority order. It then
 * disables the original through a MobArtBatch, attaches a MobArcaneArtRig and hands both to one
 * species builder. Each builder finds named transforms in the source rig, works out a uniform
 * scale s from one of them, and emits Wedge, Box and Blob shapes onto those transforms or onto new
 * Pivot transforms. It registers each moving Pivot with the rig through Add. Build then seals the
 * rig and finishes the batch, which reports how the triangle and draw counts changed.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // Replaces rigid primitive mob silhouettes with mesh anatomy. Every mesh remains a child of
    // a movable joint, joined to neighbouring structures with overlap. The original renderers are
    // disabled but kept in the prefab so simulation/rarity/aura code has stable visual endpoints.
    public static class MobArcaneAnatomy
    {
        /// <summary>
        /// Depth-first search that includes inactive objects and the root itself, returning the
        /// first transform whose name matches exactly. It returns null when no name matches, but
        /// callers read fields such as localPosition straight off the result, so every name they
        /// ask for must exist under the rig.
        /// </summary>
        static Transform Find(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>
        /// Looks only at direct children and matches by position, not by name. A squared distance
        /// below 0.000001 means the child lies within 0.001 units of the expected point. A missing
        /// child throws rather than returning null, so a rig with a moved attachment fails loudly
        /// at build time.
        /// </summary>
        static Transform ChildAt(Transform root, Vector3 local)
        {
            foreach (Transform c in root)
                if (Vector3.SqrMagnitude(c.localPosition - local) < 0.000001f) return c;
            throw new InvalidOperationException("Expected source attachment missing under " + root.name + " at " + local);
        }

        /// <summary>
        /// Shorthand for the "cloth" base with a hex colour, a null third argument and 0.05 as the
        /// last value. Solid is the same call with the "white" base.
        /// </summary>
        static Material Cloth(string hex) => Art.Mat("cloth", Art.Hex(hex), null, .05f);
        static Material Solid(string hex) => Art.Mat("white", Art.Hex(hex), null, .05f);
        /// <summary>
        /// Passes the colour scaled by k as Art.Mat's third argument. With the default k of .65
        /// that argument is 65% of the base colour, and the golem core uses .9 to bring it closer
        /// to the full colour.
        /// </summary>
        static Material Glow(string hex, float k = .65f)
        {
            var c = Art.Hex(hex);
            return Art.Mat("white", c, c * k, .05f);
        }

        /// <summary>
        /// Returns false, with both deltas left at zero, when nothing should be built. On true the
        /// deltas come from batch.Finish after the chosen builder has run.
        /// </summary>
        public static bool Build(Enemy enemy, Transform visual, out int triangleDelta, out int drawDelta)
        {
            triangleDelta = drawDelta = 0;
            // Every lookup includes inactive children, so a rig on a disabled object still selects
            // its builder.
            var bird = visual.GetComponentInChildren<BirdRig>(true);
            var golem = visual.GetComponentInChildren<FloatGolemRig>(true);
            var tree = visual.GetComponentInChildren<TreantRig>(true);
            var eye = visual.GetComponentInChildren<EyeRig>(true);
            var crystal = visual.GetComponentInChildren<CrystalRig>(true);
            var moth = visual.GetComponentInChildren<MothRig>(true);
            var mask = visual.GetComponentInChildren<MaskRig>(true);
            var serpent = visual.GetComponentInChildren<SerpentRig>(true);
            var slime = visual.GetComponentInChildren<SlimeRig>(true);
            var wisp = visual.GetComponentInChildren<WispRig>(true);
            // Any SlimeRig under the visual ends the build here, even when other rig components
            // are also present.
            if (slime) return false;
            // When none of the known rigs is present, the visual is returned untouched and no
            // batch or rig component is created.
            if (!bird && !golem && !tree && !eye && !crystal && !moth && !mask &&
                !serpent && !slime && !wisp) return false;

            // The batch is created only after a rig has been found, so the early returns above
            // never disable the original meshes.
            var batch = new MobArtBatch(visual);
            batch.DisableOriginal();
            // The art rig is added to the visual's own GameObject, not to the rig child that the
            // builders decorate.
            var rig = visual.gameObject.AddComponent<MobArcaneArtRig>();
            rig.DesignName = enemy.kind + " / original articulated anatomy";

            // Only one builder runs. If a visual carries several rigs, the first match in this
            // chain wins: bird, golem, treant, eye, crystal, moth, mask, serpent, slime, wisp.
            if (bird) BuildBird(enemy.kind, bird.transform, batch, rig);
            else if (golem) BuildGolem(enemy.kind, golem.transform, batch, rig);
            else if (tree) BuildTree(enemy.kind, tree.transform, batch, rig);
            else if (eye) BuildEye(eye.transform, batch, rig);
            else if (crystal) BuildCrystal(enemy.kind, crystal.transform, batch, rig);
            else if (moth) BuildMoth(moth.transform, batch, rig);
            else if (mask) BuildMask(mask.transform, batch, rig);
            else if (serpent) BuildSerpent(enemy.kind, serpent, batch, rig);
            else if (slime) BuildSlime(enemy, slime, batch, rig);
            else if (wisp) BuildWisp(enemy.kind, wisp, batch, rig);
            // Seal comes after the builder has made all of its Add calls, so the rig's joint list
            // is complete before the batch is finished.
            rig.Seal();
            // Finish fills the two out parameters that Build reports to its caller.
            batch.Finish(out triangleDelta, out drawDelta, true, 8, 1200);
            return true;
        }

        #region Body rigs
        /// <summary>
        /// Every offset and size is authored for a root height of 1.4 and multiplied by s. If the
        /// root sits at y 2.8, s is 2 and the whole bird doubles.
        /// </summary>
        static void BuildBird(EnemyKind kind, Transform original, MobArtBatch b, MobArcaneArtRig r)
        {
            float s = Find(original, "root").localPosition.y / 1.4f;
            var body = Find(original, "body"); var head = Find(original, "head");
            var tail = Find(original, "tail");
            bool drake = kind == EnemyKind.CinderDrake, roc = kind == EnemyKind.CarrionRoc;
            // Three palettes are chosen by kind: CinderDrake, CarrionRoc, and every other bird
            // kind sharing the third.
            var feather = Art.Mat(drake ? "obsidian" : "fur", Art.Hex(drake ? "8d3830" : roc ? "5c4030" : "687fa9"));
            var wing = Cloth(drake ? "b34c31" : roc ? "322a33" : "3e527c");
            var belly = Solid(drake ? "e6b77d" : roc ? "d4c4a2" : "e2edf9");
            var eyeGlow = Glow(drake ? "ff9f42" : roc ? "e3b661" : "92e6ff");
            // The drake body is wider and longer than the others (.62 by 1.03 against .55 by .86
            // before scaling).
            b.Wedge(body, new Vector3(0, 0, -.06f) * s, new Vector3(drake ? .62f : .55f, .52f, drake ? 1.03f : .86f) * s, .7f, feather, shade:true);
            b.Wedge(body, new Vector3(0, -.12f, .2f) * s, new Vector3(.38f, .27f, .46f) * s, .8f, belly, shade:true);
            b.Wedge(head, Vector3.zero, new Vector3(drake ? .4f : .34f, .35f, drake ? .51f : .36f) * s, .8f, feather, shade:true);
            b.Wedge(head, new Vector3(0, -.05f, drake ? .34f : .22f) * s, new Vector3(drake ? .31f : .13f, drake ? .4f : .29f, .14f) * s, .3f, belly, new Vector3(drake?90:112,0,0), true);
            // The jaw is a new pivot below the front of the head, so its box moves with the joint
            // rather than with the head alone. It is registered as a Jaw joint with 1 as the extra
            // argument.
            var jaw = b.Pivot("jaw", head, new Vector3(0, -.11f, .1f) * s);
            b.Box(jaw, new Vector3(0, -.025f, .17f) * s, new Vector3(drake ? .27f : .12f, .07f, .35f) * s, belly, shade:true);
            r.Add(jaw, MobArcaneArtRig.JointKind.Jaw, 1);
            // The loop runs twice, side -1 for the left and +1 for the right. Every mirrored x
            // offset and z or y rotation is multiplied by side.
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(head, new Vector3(side * .145f,.065f,.19f) * s, new Vector3(.08f,.055f,.055f) * s, eyeGlow);
                b.Box(head, new Vector3(side * .15f,.12f,.11f) * s, new Vector3(.14f,.045f,.14f) * s, wing, new Vector3(0,0,side*-17));
                // Crest / ear tufts.
                if (drake) b.Wedge(head, new Vector3(side * .17f,.29f,-.14f)*s, new Vector3(.11f,.44f,.13f)*s,.15f,belly,new Vector3(-28,0,side*-22),true);
                else for(int i=0;i<(roc?2:3);i++) b.Wedge(head,new Vector3(side*(.065f+i*.045f),.22f+i*.035f,-.08f-i*.06f)*s,new Vector3(.07f,.28f+i*.05f,.09f)*s,.1f,roc?wing:belly,new Vector3(-34,0,side*-18),true);
                // The wing membrane hangs from the source wing transform, and the finger or
                // feather pivots hang from its "tip" child, so the tips follow the wing and can
                // also fan independently.
                var wingPivot = Find(original, side < 0 ? "wingL" : "wingR"); var wingTip=Find(wingPivot,"tip");
                b.Wedge(wingPivot, new Vector3(side*.30f,0,.015f)*s, new Vector3(.70f,.085f,.40f)*s,.8f, feather,new Vector3(0,side*-8,0),true);
                if (drake)
                {
                    // Drakes get four webbed fingers. Each pivot steps .105 back along z, and the
                    // yaw -20+i*18 gives -20, -2, 16 and 34 degrees for i 0 to 3. Each finger adds
                    // a membrane wedge plus a bone box.
                    for (int i = 0; i < 4; i++)
                    {
                        var finger = b.Pivot("wingFinger" + side + "_" + i, wingTip, new Vector3(side * .02f, 0, .12f - i * .105f) * s);
                        // The wedge is rolled side*-90 degrees about z, so its height axis lies
                        // along the wing span, and it lengthens by .06 per finger.
                        b.Wedge(finger, new Vector3(side * (.25f + i * .035f), 0, -.08f) * s, new Vector3(.035f, .65f + i*.06f, .20f)*s, .28f, wing, new Vector3(0,side * (-20 + i * 18), side * -90), true);
                        b.Box(finger, new Vector3(side * .27f, .025f, .03f) * s, new Vector3(.61f, .045f, .05f) * s, belly, new Vector3(0, side * (-20 + i*18), 0), true);
                        r.Add(finger, MobArcaneArtRig.JointKind.Fan, side, i);
                    }
                }
                else
                {
                    // Other birds get five primaries spaced .07 apart with yaw -20+i*13, running
                    // from -20 to 32 degrees. The last one (i==4) uses the belly material instead
                    // of the wing material.
                    for (int i = 0; i < 5; i++)
                    {
                        var feathertip = b.Pivot("primary" + side + "_" + i, wingTip, new Vector3(side * .03f, 0, .14f - i*.07f) * s);
                        b.Wedge(feathertip, new Vector3(side * (.24f + i * .035f), 0, -.07f) * s, new Vector3(.055f, .58f+i*.05f, .16f)*s,.3f,
                            i==4?belly:wing, new Vector3(0,side*(-20+i*13),side*-90),true);
                        r.Add(feathertip, MobArcaneArtRig.JointKind.Fan, side, i);
                    }
                }
                // Each leg gets a shin box centred half its length below the joint, plus three toe
                // wedges at x -.06, 0 and .06 that are pitched 90 degrees to point forward.
                var leg = Find(original, side < 0 ? "legL" : "legR");
                b.Box(leg, new Vector3(0,-.19f,0) * s, new Vector3(.08f, .38f, .08f) * s, belly, shade:true);
                for (int i = -1; i <= 1; i++) b.Wedge(leg, new Vector3(i * .06f, -.38f, .08f) * s, new Vector3(.05f,.23f,.04f) * s, .2f, belly, new Vector3(90,0,0),true);
            }
            // Three tail feathers at x -.1, 0 and .1 are yawed -18, 0 and 18 degrees. They are
            // pitched -90 so they extend behind the tail joint.
            for (int i = -1; i <= 1; i++)
                b.Wedge(tail, new Vector3(i*.1f,0,-.32f)*s, new Vector3(drake?.17f:.14f, drake?.9f:.65f,.05f)*s,.2f,wing,new Vector3(-90,i*18,0),true);
        }

        /// <summary>
        /// The scale reference is the torso height over 1.7. Five golem kinds are told apart, and
        /// all others share the rock body with the final colour in each ternary.
        /// </summary>
        static void BuildGolem(EnemyKind kind, Transform original, MobArtBatch b, MobArcaneArtRig r)
        {
            var torso = Find(original, "torso"); float s = torso.localPosition.y / 1.7f;
            var head = Find(original, "head"); var core = Find(original, "core");
            bool forge = kind == EnemyKind.ForgeGolem, clock = kind == EnemyKind.ClockworkSentinel;
            bool orrery = kind == EnemyKind.OrreryWarden, chrono = kind == EnemyKind.ChronoSentry;
            bool halo = kind == EnemyKind.HaloSentinel;
            // Forge uses iron. Clockwork, chrono and orrery kinds share bronze, and only the rock
            // material's colour differs between halo and the rest.
            var stone = forge ? Art.Metal("iron", Art.Hex("51434b")) : clock || chrono || orrery ? Art.Metal("bronze",Art.Hex("c49a5b")) : Art.Mat("rock", Art.Hex(halo?"dbd9bf":"687a97"));
            var trim = Art.Metal(halo||clock?"gold":"iron", Art.Hex(halo||clock?"f2d58a":forge?"b59a7d":"aab8c7"));
            var dark = Cloth("242a3a");
            var coreGlow = Glow(forge?"ff8b39":clock?"67eed5":chrono?"f8d894":halo?"ffedb1":orrery?"bd91ff":"90dfff", .9f);
            // The core blob is emitted for every golem kind before the torso variant is chosen.
            b.Blob(core, Vector3.zero, Vector3.one * .27f*s,813,coreGlow,.06f,true);
            // The orrery torso is two crossed rings, tilted 0 and 62 degrees, with no solid mass,
            // which leaves the core visible between them.
            if (orrery)
            {
                Ring(b, torso, s, .70f, .045f, trim, 0);
                Ring(b, torso, s, .61f, .045f, stone, 62f);
                for (int i = 0; i < 3; i++)
                {
                    // All three planet pivots start at the torso origin. Their Orbital joints
                    // receive the index i and the scale s, and the planets grow by .025 per index
                    // (.11, .135, .16). The middle planet reuses the core material.
                    var planet = b.Pivot("planet" + i, torso, Vector3.zero);
                    b.Blob(planet, Vector3.zero, Vector3.one * (.11f+.025f*i)*s, 912+i, i==1?coreGlow:stone,.06f,true);
                    r.Add(planet, MobArcaneArtRig.JointKind.Orbital, 1, i, s);
                }
            }
            else if (chrono)
            {
                // Faceted hourglass spans.
                b.Wedge(torso, Vector3.up * .28f*s, new Vector3(.7f,.58f,.47f)*s,.45f,stone,shade:true);
                // Rotating the lower copy 180 degrees about x flips the upper wedge, giving two
                // tapered halves that meet at the torso centre.
                b.Wedge(torso, Vector3.down * .28f*s, new Vector3(.7f,.58f,.47f)*s,.45f,stone,new Vector3(180,0,0),true);
                for (int side = -1; side <= 1; side += 2) b.Box(torso, new Vector3(side*.4f,0,0)*s,new Vector3(.1f,1.28f,.12f)*s,trim,shade:true);
                // Sand/time core visibly passes through the torso.
                b.Box(torso,new Vector3(0,0,.26f)*s,new Vector3(.05f,.57f,.045f)*s,coreGlow,shade:true);
            }
            else
            {
                // The outer faceted mass stops at the arm roots so the reactor does not bleed
                // through a free-floating sphere; the core remains visible between thick plates.
                b.Wedge(torso, Vector3.zero, new Vector3(forge ? 1.1f : .98f, .99f, .66f) * s, halo ? .7f : 1.18f, stone, shade:true);
                // This core panel sits at z .35 on the front face of the torso wedge. The forge
                // bars and clock ring below are placed just in front of it, at z .405 and .4 to
                // .45.
                b.Box(torso, new Vector3(0,.06f,.35f)*s, new Vector3(.52f,.4f,.075f)*s,coreGlow,shade:true);
                if (forge)
                {
                    // Five vertical bars at x -.2 to .2 in steps of .1 are laid over the core
                    // panel.
                    for (int i=-2;i<=2;i++) b.Box(torso,new Vector3(i*.1f,.06f,.405f)*s,new Vector3(.045f,.49f,.055f)*s,dark,shade:true);
                }
                else if (clock)
                {
                    // The clock face ring is tilted 90 degrees so it faces forward. Its offset is
                    // added before scaling, so it is given in unscaled units.
                    Ring(b,torso,s,.29f,.05f,trim,90,new Vector3(0,.03f,.4f));
                    b.Box(torso,new Vector3(.055f,.08f,.45f)*s,new Vector3(.06f,.3f,.04f)*s,dark,new Vector3(0,0,-30),true);
                }
                else for (int side = -1; side <= 1; side += 2) b.Box(torso,new Vector3(side*.38f,-.08f,.38f)*s,new Vector3(.12f,.68f,.12f)*s,trim,new Vector3(0,0,side*17),shade:true);
            }
            // Halo heads are taller and use .72 as the wedge argument where the others use 1.08.
            b.Wedge(head, Vector3.zero, new Vector3(halo?.5f:.58f,halo?.53f:.4f,.43f)*s, halo?.72f:1.08f, stone,shade:true);
            b.Box(head,new Vector3(0,.025f,.24f)*s,new Vector3(.38f,.06f,.05f)*s, coreGlow);
            // Halo gets a flat ring above the head. Forge attaches two stacked boxes per side to
            // the torso, not the head, and every other kind gets a single crest wedge on the head.
            if (halo) Ring(b, head, s, .43f, .045f, trim, 0, new Vector3(0,.42f,0));
            else if (forge) for (int side = -1; side <= 1; side += 2)
                {
                    // These boxes sit high on the torso (y .78 and 1.14) and behind it (z -.25),
                    // with the thinner trim box capping the taller stone box.
                    b.Box(torso,new Vector3(side*.32f,.78f,-.25f)*s,new Vector3(.17f,.7f,.18f)*s,stone,shade:true);
                    b.Box(torso,new Vector3(side*.32f,1.14f,-.25f)*s,new Vector3(.21f,.06f,.21f)*s,trim,shade:true);
                }
            else b.Wedge(head,new Vector3(0,.31f,-.04f)*s,new Vector3(.15f,.31f,.17f)*s,.15f,trim,shade:true);
            for (int side = -1; side <= 1; side += 2)
            {
                // Each fist gets a stone block, three knuckle boxes at x -.18, 0 and .18, and a
                // glowing strip across the front.
                var fist = Find(original, side < 0 ? "fistL" : "fistR");
                b.Wedge(fist, Vector3.zero, new Vector3(forge?.79f:.64f,.59f,.63f)*s,.85f,stone,shade:true);
                for(int i=-1;i<=1;i++) b.Box(fist,new Vector3(i*.18f,.15f,.3f)*s,new Vector3(.14f,.21f,.12f)*s,trim,shade:true);
                b.Box(fist,new Vector3(0,-.06f,.34f)*s,new Vector3(.45f,.04f,.05f)*s,coreGlow,shade:true);
                // Shoulder plates are separate pivots rather than shapes on the torso, so the
                // FloatPlate joint can move them away from the body using the side and s it is
                // given.
                var shoulder = b.Pivot("shoulderPlate"+side, torso, new Vector3(side*.62f,.43f,0)*s);
                b.Wedge(shoulder, Vector3.zero,new Vector3(halo?.50f:.37f,halo?.65f:.31f,.44f)*s,.3f,halo?trim:stone,new Vector3(0,0,side*-22),true);
                r.Add(shoulder,MobArcaneArtRig.JointKind.FloatPlate,side,0,s);
            }
            // Every transform named "debris" gets a small blob. i0 counts them, so each blob
            // receives a different number from 920 upward in the order GetComponentsInChildren
            // returns.
            int i0=0; foreach (var d in original.GetComponentsInChildren<Transform>(true)) if (d.name=="debris")
                {
                    b.Blob(d, Vector3.zero, Vector3.one*.09f*s, 920+i0++,stone,.06f,true);
                }
        }

        /// <summary>
        /// The trunk height over .55 gives the scale. BloomMother and VineLasher change the palette
        /// and the canopy, and every other treant takes the last branch.
        /// </summary>
        static void BuildTree(EnemyKind kind, Transform original, MobArtBatch b, MobArcaneArtRig r)
        {
            var trunk = Find(original, "trunk"); float s = trunk.localPosition.y/.55f; var canopy=Find(original,"canopy");
            bool bloom=kind==EnemyKind.BloomMother, vine=kind==EnemyKind.VineLasher;
            var bark=Art.Mat("wood",Art.Hex(bloom?"726244":vine?"40503b":"635044"));
            var leaf=Art.Mat("leaves",Art.Hex(bloom?"5e9160":vine?"46784e":"497956"));
            var petal=Cloth("d68da6"); var seed=Glow(bloom?"ffe7ac":vine?"a4f29a":"6cf2d1");
            var face=Solid("192f29");
            // The trunk wedge is centred at y .8 and is 1.8 tall, so it reaches from about -.1 to
            // 1.7 before scaling. VineLasher trunks are narrower.
            b.Wedge(trunk, new Vector3(0,.8f,0)*s, new Vector3(vine?.57f:.96f,1.8f,.76f)*s,.6f,bark,shade:true);
            for(int side=-1;side<=1;side+=2)
            {
                // Each side places a dark eye socket with a glow box in front of it (z .39 then
                // .424), a horn wedge, an arm wedge and a three-twig hand.
                b.Box(trunk,new Vector3(side*.2f,1.38f,.39f)*s,new Vector3(.22f,.17f,.055f)*s,face,new Vector3(0,0,side*18));
                b.Box(trunk,new Vector3(side*.19f,1.37f,.424f)*s,new Vector3(.09f,.065f,.045f)*s,seed);
                b.Wedge(trunk,new Vector3(side*.3f,1.75f,-.1f)*s,new Vector3(.19f,.9f,.22f)*s,.12f,bark,new Vector3(15,0,side*-28),true);
                var arm=Find(original, side<0?"armL":"armR");
                b.Wedge(arm,new Vector3(side*.3f,-.16f,0)*s,new Vector3(.74f,.2f,.24f)*s,.7f,bark,new Vector3(0,0,side*-28),true);
                // The hand pivot sits at the far end of the arm wedge and is registered as a Fan
                // joint, so all three twigs below it move together.
                var hand=b.Pivot("branchHand"+side,arm,new Vector3(side*.61f,-.4f,0)*s);
                r.Add(hand,MobArcaneArtRig.JointKind.Fan,side);
                for (int i=-1;i<=1;i++)
                    b.Wedge(hand,new Vector3(side*.17f,-.12f,i*.12f)*s,new Vector3(.41f,.08f,.07f)*s,.12f,bark,new Vector3(0,i*24,side*-38),true);
            }
            b.Box(trunk,new Vector3(0,1.1f,.4f)*s,new Vector3(.3f,.07f,.055f)*s,face);
            if(bloom)
            {
                b.Blob(canopy,Vector3.zero,new Vector3(.65f,.27f,.65f)*s,1061,seed,.06f,true);
                // Seven petals are evenly spaced at 360/7, about 51.4 degrees apart. Each pivot is
                // placed by rotating the offset (0,-.1,.32) around y by its angle a.
                for(int i=0;i<7;i++){float a=i*360f/7f;var p=b.Pivot("petal"+i,canopy,Quaternion.Euler(0,a,0)*new Vector3(0,-.1f,.32f)*s);
                 // The pivot's own rotation is set directly so that the petal faces outward along
                 // the same angle and tips 12 degrees. Each petal is its own Petal joint, given
                 // index i.
                 p.localRotation=Quaternion.Euler(-12,a,0); b.Wedge(p,new Vector3(0,.04f,.45f)*s,new Vector3(.55f,1.05f,.15f)*s,.3f,petal,new Vector3(90,0,0),true);r.Add(p,MobArcaneArtRig.JointKind.Petal,1,i);}
            }
            else if(vine)
            {
                b.Wedge(canopy,Vector3.down*.24f*s,new Vector3(.48f,.62f,.46f)*s,.2f,leaf,shade:true);
                // Three vines hang in chains of three segments. Each new pivot is parented to the
                // previous one, so bending a root joint carries the whole vine with it.
                for(int n=0;n<3;n++)
                {
                    // parent is reset to the canopy at the start of each vine and moved forward to
                    // the newest pivot after each segment.
                    var parent=canopy;
                    for(int j=0;j<3;j++)
                    {
                        // Each vine starts at the canopy underside and its root segment is wider than
                        // the pivot radius; subsequently segments only overlap the preceding end.
                        var p=b.Pivot("vine"+n+"_"+j,parent,new Vector3(j==0?(n-1)*.3f:0,j==0?.06f:-.32f,j==0?-.1f:0)*s);
                        // Segment width drops by .03 per link (.15, .12, .09), so the vines taper
                        // toward their tips.
                        b.Wedge(p,Vector3.down*.16f*s,new Vector3(.15f-j*.03f,.36f,.13f)*s,.7f,leaf,shade:true);
                        // The first Fan argument, n-1, gives the vines -1, 0 and 1, matching their
                        // x offsets of -.3, 0 and .3 at the canopy. The second argument is the
                        // segment depth j.
                        r.Add(p,MobArcaneArtRig.JointKind.Fan,n-1,j);parent=p;
                    }
                }
            }
            else
            {
                // The canopy's lower edge is under the skull so the two assets do not float apart.
                b.Blob(canopy,new Vector3(0,-.2f,-.14f)*s,new Vector3(.77f,.45f,.69f)*s,1063,leaf,.15f,true);
                // Two bark horns rise from the canopy edges, mirrored by side in both position and
                // roll.
                for(int side=-1;side<=1;side+=2) b.Wedge(canopy,new Vector3(side*.61f,.1f,-.14f)*s,
                    new Vector3(.17f,.95f,.18f)*s,.08f,bark,new Vector3(18,0,side*-28),true);
            }
            // Each transform named "rootLeg" gets one forward-pitched bark wedge, however many
            // there are.
            foreach(var leg in original.GetComponentsInChildren<Transform>(true)) if(leg.name=="rootLeg")
                    b.Wedge(leg,new Vector3(0,-.27f,.25f)*s,new Vector3(.28f,.3f,.85f)*s,.4f,bark,new Vector3(35,0,0),true);
        }

        /// <summary>
        /// The root height over 1.9 gives the scale.
        /// </summary>
        static void BuildEye(Transform original, MobArtBatch b, MobArcaneArtRig r)
        {
            var eye=Find(original,"eye"); float s=Find(original,"root").localPosition.y/1.9f;
            var sclera=Art.Mat("plaster",Art.Hex("e4d4e9")); var lid=Art.Mat("fur",Art.Hex("59345e"));
            var pupil=Solid("1b122a"); var glow=Glow("ff8fe9");
            b.Blob(eye,Vector3.zero,new Vector3(.62f,.54f,.48f)*s,1101,sclera,.03f,true);
            // Iris and pupil are found by their exact positions on the eye's z axis (.56*s and
            // .6*s), which ties the scale derived from root back to the source layout. A mismatch
            // makes ChildAt throw.
            var iris=ChildAt(eye,new Vector3(0,0,.56f)*s); var pup=ChildAt(eye,new Vector3(0,0,.6f)*s);
            b.Box(iris,Vector3.zero,new Vector3(.42f,.4f,.085f)*s,glow);
            b.Wedge(pup,Vector3.zero,new Vector3(.14f,.3f,.07f)*s,.4f,pupil);
            for(int side=-1;side<=1;side+=2)
            {
                // The upper and lower lids are pivots at y ±.38 above and below the centre. The
                // lower one is rolled 180 degrees so the two wedges face each other, and each is a
                // Lid joint given side and s.
                var lids=b.Pivot("eyeLid"+side,eye,new Vector3(0,side*.38f,.17f)*s);
                b.Wedge(lids,Vector3.zero,new Vector3(.88f,.15f,.55f)*s,.7f,lid,new Vector3(0,0,side==-1?180:0),true);
                r.Add(lids,MobArcaneArtRig.JointKind.Lid,side,0,s);
                // Gaze anchors join into the organic eyelid masses.
                b.Wedge(eye,new Vector3(side*.47f,.36f,-.1f)*s,new Vector3(.16f,.51f,.17f)*s,.12f,lid,new Vector3(-20,0,side*-25),true);
            }
            // Tendril segments are taken in hierarchy order, and j counts 0 to 4 before repeating.
            // For the eighth "seg" found, j is 7 mod 5 = 2 and its width is .17-.05 = .12. Every
            // fifth segment (j==4) also gets a glowing tip box.
            int si=0; foreach(var seg in original.GetComponentsInChildren<Transform>(true)) if(seg.name=="seg")
                {
                    int j=si++%5;
                    b.Wedge(seg,Vector3.down*.14f*s,new Vector3(.17f-j*.025f,.30f,.16f-j*.023f)*s,.65f,lid,shade:true);
                    if(j==4) b.Box(seg,new Vector3(0,-.22f,.04f)*s,new Vector3(.055f,.09f,.055f)*s,glow,shade:true);
                }
        }

        /// <summary>
        /// The body height over 1.5 gives the scale. HourglassGolem uses bronze and an hourglass
        /// body, and every other crystal kind uses the ice material and a faceted shard body.
        /// </summary>
        static void BuildCrystal(EnemyKind kind, Transform original, MobArtBatch b, MobArcaneArtRig r)
        {
            var body=Find(original,"body"); var crown=Find(original,"crown"); float s=body.localPosition.y/1.5f;
            bool hourglass=kind==EnemyKind.HourglassGolem;
            // In the ice material, the third Art.Mat argument is a second colour scaled to 15%.
            var ice=hourglass?Art.Metal("bronze",Art.Hex("bb9c60")):Art.Mat("ice",Art.Hex("a38ac9"),Art.Hex("71359b")*.15f,.7f);
            var glow=Glow(hourglass?"fbe5a0":"ff9edc");
            var loop=Cloth(hourglass?"504938":"423252");
            // Like the chrono golem, two wedges are mirrored about x, framed by two side posts and
            // a glowing centre column. A ring on the crown replaces the floating shards.
            if(hourglass)
            {
                b.Wedge(body,Vector3.up*.33f*s,new Vector3(.81f,.70f,.71f)*s,.28f,ice,shade:true);
                b.Wedge(body,Vector3.down*.33f*s,new Vector3(.81f,.70f,.71f)*s,.28f,ice,new Vector3(180,0,0),true);
                for(int side=-1;side<=1;side+=2) b.Box(body,new Vector3(side*.49f,0,0)*s,new Vector3(.13f,1.60f,.17f)*s,loop,shade:true);
                b.Box(body,Vector3.zero,new Vector3(.06f,.70f,.07f)*s,glow,shade:true);
                Ring(b,crown,s,.37f,.06f,ice,0);
            }
            else
            {
                b.Wedge(body, new Vector3(0,.25f,0)*s, new Vector3(.75f,1.50f,.65f)*s, .08f, ice, shade:true);
                // Five facets are placed every 72 degrees around y. Each one is yawed to its own
                // angle and pitched 28 degrees.
                for(int i=0;i<5;i++)
                {
                    // The facets are snapped back to the body's central seam, so the composite
                    // still reads as one solved shard rather than a show of loose polygons.
                    float a=i*72; b.Wedge(body,Quaternion.Euler(0,a,0)*new Vector3(0,.04f,.43f)*s,
                        new Vector3(.24f,.95f,.27f)*s,.08f,ice,new Vector3(28,a,0),true);
                }
                // The glow blob sits low on the front of the shard at z .39.
                b.Blob(body,new Vector3(0,-.1f,.39f)*s,Vector3.one*.17f*s,1128,glow,.06f,true);
                // Three crown shards are placed 120 degrees apart at radius .25. As FloatPlate
                // joints they receive index i and the scale s.
                for (int i = 0; i < 3; i++)
                {
                    var sh = b.Pivot("crownShard" + i, crown, Quaternion.Euler(0, i * 120, 0) * new Vector3(0, 0, .25f) * s);
                    b.Wedge(sh, Vector3.up * .2f * s, new Vector3(.1f, .48f, .13f) * s, .08f, ice, shade:true);
                    r.Add(sh, MobArcaneArtRig.JointKind.FloatPlate, 1, i, s);
                }
            }
            // A single pass covers both leg parts: transforms named "leg" get a thigh wedge
            // pitched -25 degrees, and transforms named "shin" get a long shin plus a foot box.
            // Hourglass legs are thicker in both cases.
            foreach(var leg in original.GetComponentsInChildren<Transform>(true)) if(leg.name=="leg") b.Wedge(leg,new Vector3(0,.14f,.43f)*s,new Vector3(hourglass?.23f:.15f,.19f,.91f)*s,
                    .6f, ice,new Vector3(-25,0,0), true);
            else if(leg.name=="shin")
            {
                // The shin wedge is centred .62 below its joint and is 1.32 tall, so it ends near
                // -1.28, where the foot box is placed.
                b.Wedge(leg,Vector3.down*.62f*s,new Vector3(hourglass?.2f:.13f,1.32f,.16f)*s,.7f, ice, shade:true);
                // The foot box sits at the end of the shin wedge, and its loop material matches
                // the hourglass side posts.
                b.Box(leg,new Vector3(0,-1.28f,.07f)*s,new Vector3(.25f,.12f,.3f)*s,loop,shade:true);
            }
        }

        /// <summary>
        /// The root height over 1.6 gives the scale.
        /// </summary>
        static void BuildMoth(Transform original, MobArtBatch b, MobArcaneArtRig r)
        {
            float s=Find(original,"root").localPosition.y/1.6f; var body=Find(original,"body");
            var fur=Art.Mat("fur",Art.Hex("ac9b87")); var wing=Cloth("5b827e"); var glow=Glow("c1ffe3");
            var night=Solid("2c424d");
            b.Blob(body,Vector3.zero,new Vector3(.27f,.25f,.62f)*s,1181,fur,.06f,true);
            // Two glow blobs at x ±.13 share the number 1182 and pass false as the last argument,
            // where the body blob passes true.
            for(int i=-1;i<=1;i+=2) b.Blob(body,new Vector3(i*.13f,.12f,.5f)*s,Vector3.one*.105f*s,1182,glow,.06f,false);
            // The four wing names drive the side and tier. Any name containing "L" is left (-1),
            // and a trailing "2" marks the lower, shorter pair.
            foreach(var name in new[]{"wingL","wingR","wingL2","wingR2"})
            {
                // wp is used without a null check, so all four wing transforms must exist.
                var wp=Find(original,name); int side=name.Contains("L")?-1:1; bool lower=name.EndsWith("2");
                var tip=b.Pivot("mothTip"+name,wp,new Vector3(side*.45f,0,0)*s);
                // The outer half of each wing is a pivot .45 out along x. The Fan joint receives
                // the side, a tier of 0 or 2 and a final 1.
                r.Add(tip,MobArcaneArtRig.JointKind.Fan,side,lower?2:0,1);
                b.Wedge(wp,new Vector3(side*.25f,0,0)*s,new Vector3(.045f,.6f,lower?.55f:.78f)*s,.6f,wing,new Vector3(0,side*12,-side*90),true);
                b.Wedge(tip,new Vector3(side*.32f,0,-.1f)*s,new Vector3(.04f,.75f,lower?.66f:.82f)*s,.25f,wing,new Vector3(0,side*-10,-side*90),true);
                b.Box(tip,new Vector3(side*.22f,.026f,.02f)*s,new Vector3(.24f,.015f,.25f)*s,night,new Vector3(0,45,0));
                b.Box(tip,new Vector3(side*.22f,.039f,.02f)*s,new Vector3(.12f,.012f,.13f)*s,glow,new Vector3(0,45,0));
            }
            // Each antenna is a rolled stalk box with four cross bars that step outward by .035
            // and upward by .07.
            foreach(var an in new[]{"antL","antR"})
            {
                var a=Find(original,an); int side=an=="antL"?-1:1;
                b.Box(a,new Vector3(side*.08f,.22f,.05f)*s,new Vector3(.035f,.45f,.04f)*s,fur,new Vector3(15,0,-side*24),true);
                // The bar x offsets are mirrored by side, while their y steps are the same on both
                // antennae.
                for (int i=0;i<4;i++)b.Box(a,new Vector3(side*(.08f+i*.035f),.12f+i*.07f,.07f)*s,new Vector3(.17f,.025f,.055f)*s,fur,shade:true);
            }
        }

        /// <summary>
        /// The root height over 1.8 gives the scale. The face is built on the source "mask"
        /// transform and the mandible on its "jaw" transform, so any motion of that jaw transform
        /// carries the lower shapes.
        /// </summary>
        static void BuildMask(Transform original, MobArtBatch b, MobArcaneArtRig r)
        {
            var mask=Find(original,"mask"); var jaw=Find(original,"jaw"); float s=Find(original,"root").localPosition.y/1.8f;
            var porcelain=Art.Mat("plaster",Art.Hex("e1dcd4")); var ribbon=Cloth("38294f"); var glow=Glow("be9dff");
            var face=Solid("21172f");
            // Each side gets a dark eye slot, a glow box in front of it, a vertical glow streak
            // below it, and a horn wedge.
            b.Wedge(mask,new Vector3(0,.06f,0)*s,new Vector3(.92f,1.05f,.31f)*s,.66f,porcelain,shade:true);
            for(int side=-1;side<=1;side+=2){
                b.Box(mask,new Vector3(side*.2f,.12f,.18f)*s,new Vector3(.22f,.13f,.045f)*s,face,new Vector3(0,0,side*15));
                b.Box(mask,new Vector3(side*.2f,.12f,.21f)*s,new Vector3(.065f,.075f,.03f)*s,glow);
                b.Box(mask,new Vector3(side*.21f,-.06f,.19f)*s,new Vector3(.035f,.23f,.035f)*s,glow);
                b.Wedge(mask,new Vector3(side*.28f,.61f,-.04f)*s,new Vector3(.16f,.5f,.19f)*s,.08f,porcelain,new Vector3(-15,0,side*-30),true);
            }
            // The lower half swings like a fractured bird-skull mandible.
            b.Wedge(jaw,new Vector3(0,-.04f,.03f)*s,new Vector3(.58f,.25f,.26f)*s,.65f,porcelain,shade:true);
            b.Box(jaw,new Vector3(0,-.01f,.18f)*s,new Vector3(.36f,.055f,.035f)*s,face);
            // Ribbon segments are decorated in hierarchy order, and j cycles through 0 to 5. Width
            // shrinks by .025 each step, and the sixth of each group (j==5) uses the glow
            // material.
            int si=0;foreach(var seg in original.GetComponentsInChildren<Transform>(true)) if(seg.name=="seg")
                {
                    // For example, the ninth "seg" gives j = 8 mod 6 = 2 and a width of .22-.05 =
                    // .17.
                    int j=si++%6;
                    b.Wedge(seg,new Vector3(0,0,-.12f)*s,new Vector3(.22f-j*.025f,.27f,.035f)*s,.7f,j==5?glow:ribbon,new Vector3(-90,0,0),true);
                }
        }

        /// <summary>
        /// The SerpentRig's head field is read directly, and its height over .46 gives the scale.
        /// LanternAngler and MireLurker change the materials and the head extras.
        /// </summary>
        static void BuildSerpent(EnemyKind kind, SerpentRig original, MobArtBatch b, MobArcaneArtRig r)
        {
            // The head's height sets the scale for every body segment too.
            var head=original.head; float s=head.localPosition.y/.46f;
            bool ang=kind==EnemyKind.LanternAngler, mire=kind==EnemyKind.MireLurker;
            var scale=Art.Mat(ang?"fur":mire?"wood":"obsidian",Art.Hex(ang?"244b59":mire?"596b43":"49343f"));
            var belly=Solid(ang?"91bcb3":mire?"bbc57c":"d98d4d"); var lure=Glow(ang?"7dffe0":mire?"b5f480":"ffbc62");
            var face=Solid("20272c");
            // Any transform whose name starts with "seg", except those containing "Mesh", is a
            // body segment. i counts them in hierarchy order.
            int i=0; foreach (var seg in original.GetComponentsInChildren<Transform>(true))
                if(seg.name.StartsWith("seg") && !seg.name.Contains("Mesh"))
                {
                    // w already includes s, so the width terms below use w alone while the height
                    // terms still multiply by s. Width falls by .065 per segment: .8, .735, .67
                    // and so on.
                    float w=(.8f-i*.065f)*s;
                    // Each scale intentionally extends past the pivot radius into the previous scale.
                    b.Wedge(seg,Vector3.up*.2f*s,new Vector3(w,.48f*s,w*.9f),.85f,scale,shade:true);
                    // The belly plate is placed at w*.47 along z, so it follows the tapering
                    // width.
                    b.Box(seg,new Vector3(0,.23f*s,w*.47f),new Vector3(w*.6f,.28f*s,.045f*s),belly,shade:true);
                    i++;
                }
            // The angler's head is wider (.89) but shorter (.83) than the others (.68 and .94).
            b.Wedge(head,new Vector3(0,.1f,.13f)*s,new Vector3(ang?.89f:.68f,.39f,ang?.83f:.94f)*s,.7f,scale,shade:true);
            b.Box(head,new Vector3(0,-.03f,.46f)*s,new Vector3(.48f,.15f,.09f)*s,face);
            // The hollow barrel body remains behind this top mandible; overlapping prevents a
            // black trench from opening when the strike peak reaches full drop.
            var jaw=b.Pivot("serpentJaw",head,new Vector3(0,-.07f,-.06f)*s);
            // The lower jaw pivot sits slightly below and behind the head origin, and it is
            // registered as a Jaw joint in the same way as the bird's.
            r.Add(jaw,MobArcaneArtRig.JointKind.Jaw,1);
            b.Wedge(jaw,new Vector3(0,-.04f,.32f)*s,new Vector3(.55f,.13f,.78f)*s,.7f,belly,shade:true);
            // Per side this adds an eye glow box and a downward fang wedge. Non-angler kinds also
            // get a horn, which uses the scale material on MireLurker and the belly material
            // otherwise.
            for(int side=-1;side<=1;side+=2){
                b.Box(head,new Vector3(side*.25f,.22f,.34f)*s,new Vector3(.1f,.075f,.06f)*s,lure);
                b.Wedge(head,new Vector3(side*.2f,-.04f,.49f)*s,new Vector3(.06f,.22f,.08f)*s,.06f,belly,new Vector3(180,0,0),true);
                if(!ang) b.Wedge(head,new Vector3(side*.3f,.4f,-.1f)*s,new Vector3(.13f,.45f,.17f)*s,.1f,
                    mire?scale:belly,new Vector3(-25,0,side*-20),true);
            }
            if(ang)
            {
                // The lure is a pivot on top of the head with a stalk, a forward crossbar and a
                // glowing bulb. As a Fan joint, all three move together.
                var a=b.Pivot("anglerLure",head,new Vector3(0,.25f,0)*s);
                b.Box(a,new Vector3(0,.34f,.07f)*s,new Vector3(.045f,.7f,.05f)*s,scale,new Vector3(15,0,0),true);
                b.Box(a,new Vector3(0,.63f,.24f)*s,new Vector3(.05f,.06f,.37f)*s,scale,shade:true);
                b.Blob(a,new Vector3(0,.56f,.43f)*s,Vector3.one*.14f*s,1234,lure,.06f,true);
                r.Add(a,MobArcaneArtRig.JointKind.Fan,1);
            }
            else if(mire)
            {
                // fan out the two ribbon-like frill masses along the side of the neck
                for(int side=-1;side<=1;side+=2){
                    // Each frill is a pivot behind and beside the head, rolled so its broad face
                    // points sideways. It is a Fan joint given side.
                    var frill=b.Pivot("mireFrill"+side,head,new Vector3(side*.30f,.07f,-.15f)*s);
                    b.Wedge(frill,new Vector3(side*.18f,.04f,-.1f)*s,new Vector3(.06f,.46f,.59f)*s,.2f,belly,
                        new Vector3(0,side*20,-side*90),true);
                    r.Add(frill,MobArcaneArtRig.JointKind.Fan,side);
                }
            }
        }

        /// <summary>
        /// The scale s stays 1 unless a left back eye is found.
        /// </summary>
        static void BuildSlime(Enemy enemy, SlimeRig original, MobArtBatch b, MobArcaneArtRig r)
        {
            var kind=enemy.kind; var body=original.body; float s=1;
            // Only the detached back eyes are sampled here; the key/fill eyes stay on body.
            Transform leftEye=null,rightEye=null;
            // Back eyes are body children in front of the centre (z > .01) whose y/z ratio matches
            // one fixed value within .001. A child at x = 0 is neither left nor right.
            foreach(Transform c in body)
                if(c.localPosition.z>.01f && Mathf.Abs(c.localPosition.y/c.localPosition.z-1.2222223f)<.001f)
                {
                    if(c.localPosition.x<0)leftEye=c;else if(c.localPosition.x>0)rightEye=c;
                }
            // When leftEye is found, s is its height over .55. The right eye does not affect the
            // scale.
            if(leftEye)s=leftEye.localPosition.y/.55f;
            bool toad=kind==EnemyKind.BogToad,spore=kind==EnemyKind.Sporeling,magma=kind==EnemyKind.MagmaSlime,shard=kind==EnemyKind.Shard;
            // Kinds other than these four keep the colour stored on the SlimeRig.
            var color=toad?Art.Hex("749758"):spore?Art.Hex("5fcbb1"):magma?Art.Hex("ef7e36"):shard?Art.Hex("b49bdf"):original.goo;
            // The third argument is the colour scaled to 35% for magma and to 12% otherwise, and
            // magma also uses the obsidian base.
            var goo=Art.Mat(magma?"obsidian":"white",color,color*(magma?.35f:.12f),.45f);
            var cream=Solid(toad?"cbd597":"ecf7e5"); var face=Solid("26313a");
            // Shard, Sporeling and the remaining kinds each get a different body. Shard is an
            // angular wedge with two side crystals, Sporeling is a wedge with a separate cap
            // pivot, and the rest get a single blob.
            if(shard){
                b.Wedge(body,new Vector3(0,.43f,0)*s,new Vector3(.78f,.86f,.73f)*s,.17f,goo,shade:true);
                for(int side=-1;side<=1;side+=2)b.Wedge(body,new Vector3(side*.36f,.4f,-.08f)*s,new Vector3(.21f,.65f,.22f)*s,.08f,cream,new Vector3(0,0,-side*28),true);
            }else if(spore){
                b.Wedge(body,new Vector3(0,.32f,0)*s,new Vector3(.55f,.58f,.46f)*s,.7f,goo,shade:true);
                // The cap is a separate overlapping dome.
                var cap=b.Pivot("sporeCap",body,Vector3.up*.63f*s);
                b.Blob(cap,Vector3.zero,new Vector3(.64f,.24f,.55f)*s,1251,Art.Mat("cloth",Art.Hex("cf91ac"),null,.05f),.06f,true);
                r.Add(cap,MobArcaneArtRig.JointKind.FloatPlate,1,0,s);
                for(int i=-1;i<=1;i++)b.Box(cap,new Vector3(i*.24f,.19f,.03f)*s,new Vector3(.12f,.035f,.12f)*s,cream,shade:true);
            }else
                b.Blob(body,new Vector3(0,toad?.35f:.40f,0)*s,new Vector3(toad?.61f:.54f,toad?.32f:.43f,toad?.56f:.51f)*s,1252+(int)kind,goo,.04f,true);
            for(int side=-1;side<=1;side+=2)
            {
                // e is the eye position in body space. Toads set their eyes wider and higher on
                // bulging blobs.
                var e=new Vector3(side*(toad?.29f:.16f),toad?.65f:.51f,toad?.28f:.46f)*s;
                if(toad)
                {
                    // After the toad's bulge is placed, e moves forward by .14*s, so the pupil box
                    // sits on the front of the bulge rather than inside it.
                    b.Blob(body,e,Vector3.one*.16f*s,1258,cream,.06f,true);e.z+=.14f*s;
                }
                // When the matching back eye exists, the pupil is parented to it and its offset is
                // made relative to that transform by subtracting the eye's local position.
                // Otherwise it is placed on the body at e.
                var parentEye=side<0?leftEye:rightEye;
                b.Box(parentEye?parentEye:body,parentEye?e-parentEye.localPosition:e,new Vector3(.09f,toad?.12f:.14f,.035f)*s,face,shade:true);
                // Magma gets two glow streaks per side, each built with its own Glow call.
                if(magma) for(int i=0;i<2;i++)b.Box(body,new Vector3(side*(.31f+.05f*i),.38f+.16f*i,.24f)*s,
                        new Vector3(.08f,.24f,.08f)*s,Glow("ffcf60"),new Vector3(0,0,side*30),true);
                if(toad){
                    // The Toad's authored hind-leg springs are visible but deliberately join into top hips.
                    var leg=b.Pivot("toadHindLeg"+side,body,new Vector3(side*.43f,.19f,-.21f)*s);
                    b.Wedge(leg,new Vector3(side*.08f,-.04f,0)*s,new Vector3(.30f,.24f,.41f)*s,.6f,goo,shade:true);
                    b.Box(leg,new Vector3(side*.07f,-.13f,.23f)*s,new Vector3(.31f,.08f,.40f)*s,goo,shade:true);
                    r.Add(leg,MobArcaneArtRig.JointKind.Leg,side);
                }
            }
            b.Box(body,new Vector3(0,toad?.32f:.32f,toad?.52f:.50f)*s,new Vector3(toad?.38f:.13f,.035f,.025f)*s,face,shade:true);
            // Any rareId other than RareId.None adds a gold spike on top of the body, whatever the
            // slime kind.
            if(enemy.rareId!=RareId.None) b.Wedge(body,new Vector3(0,.9f,0)*s,new Vector3(.15f,.3f,.16f)*s,.1f,
                Art.Metal("gold",Art.Hex("f3d483")),shade:true);
        }

        /// <summary>
        /// The core height over 1.3 gives the scale. BalloonBomber, CometWisp and IceWisp are told
        /// apart, and other kinds use the default facet body.
        /// </summary>
        static void BuildWisp(EnemyKind kind, WispRig original, MobArtBatch b, MobArcaneArtRig r)
        {
            var core=original.core; float s=core.localPosition.y/1.3f;
            bool balloon=kind==EnemyKind.BalloonBomber, comet=kind==EnemyKind.CometWisp, ice=kind==EnemyKind.IceWisp;
            var luminance=Glow(balloon?"f2bd5c":comet?"9ee5ff":ice?"62bdf2":"ffe7a2");
            var cloth=Cloth(balloon?"b94c65":"7887ad");
            var dark=Solid("283045");
            // The balloon hangs a separate basket pivot .56 below the core, with two glowing cords
            // between them. The basket swings as a Fan joint.
            if(balloon)
            {
                b.Blob(core,Vector3.up*.2f*s,new Vector3(.48f,.59f,.43f)*s,1301,cloth,.06f,true);
                for(int side=-1;side<=1;side+=2)b.Box(core,new Vector3(side*.25f,-.31f,0)*s,
                    new Vector3(.025f,.5f,.025f)*s,luminance,shade:true);
                var basket=b.Pivot("balloonBasket",core,Vector3.down*.56f*s);
                b.Wedge(basket,Vector3.zero,new Vector3(.47f,.31f,.37f)*s,1.1f,Art.Mat("wood",Art.Hex("986740")),shade:true);
                b.Blob(basket,Vector3.up*.13f*s,Vector3.one*.14f*s,1302,dark,.06f,true);
                r.Add(basket,MobArcaneArtRig.JointKind.Fan,1);
            }
            else if(comet)
            {
                // The comet head is pitched 40 degrees, and the three tails behind it use the same
                // pitch.
                b.Wedge(core,Vector3.zero,new Vector3(.48f,.86f,.44f)*s,.15f,luminance,new Vector3(40,0,0),true);
                for(int i=0;i<3;i++)
                {
                    // The tails sit at x -.13, 0 and .13. The Fan arguments (i-1, i) give them
                    // sides -1, 0 and 1 and indices 0 to 2.
                    var tail=b.Pivot("cometTail"+i,core,new Vector3((i-1)*.13f,-.3f,-.12f)*s);
                    b.Wedge(tail,new Vector3(0,-.27f,-.2f)*s,new Vector3(.13f,.77f,.14f)*s,.08f,cloth,new Vector3(40,0,0),true);
                    r.Add(tail,MobArcaneArtRig.JointKind.Fan,i-1,i);
                }
            }
            else
            {
                // A narrow-tipped crystal facet set, not a revolving hula-hoop diamond silhouette.
                b.Wedge(core,Vector3.zero,new Vector3(.43f,ice?1:.65f,.40f)*s,.08f,luminance,shade:true);
                // Ice wisps keep only the tall central facet. Other kinds add five facets spaced
                // 72 degrees around the z axis, each rolled back by its own angle.
                if(!ice)for(int i=0;i<5;i++) b.Wedge(core,Quaternion.Euler(0,0,i*72)*new Vector3(0,.24f,0)*s,
                        new Vector3(.15f,.5f,.16f)*s,.08f,luminance,new Vector3(0,0,-i*72),true);
            }
            // Every transform named "shard" gets a small wedge, and balloon shards are flatter
            // (.11 tall against .30).
            foreach(var sh in original.GetComponentsInChildren<Transform>(true)) if(sh.name=="shard")
                {
                    b.Wedge(sh,Vector3.zero,new Vector3(.12f,balloon?.11f:.30f,.13f)*s,.08f,luminance,shade:true);
                }
        }
        #endregion

        /// <summary>
        /// Lays twelve boxes around a circle of the given radius, centred on offset in the parent's
        /// space, and then scales the whole ring by s.
        /// </summary>
        static void Ring(MobArtBatch b,Transform parent,float s,float radius,float thickness,Material material,float tilt,Vector3 offset=default)
        {
            // tilt rotates the ring plane about x: 0 keeps it horizontal, and 90 stands it upright
            // facing z.
            var towardAxis=Quaternion.Euler(tilt,0,0);
            // Twelve steps of 30 degrees. Each box is radius*.53 long, a little more than the arc
            // it covers (2π/12 ≈ .524 of the radius), so neighbouring boxes overlap slightly.
            for (int i=0;i<12;i++)
            {
                // Conventional polar angles keep the torus coplanar. A second yaw is left off so the
                // cubes' square x/z footprints tangentially meet the ring instead of opening gaps.
                float a=i*30*Mathf.Deg2Rad;Vector3 dir=towardAxis*new Vector3(Mathf.Sin(a)*radius,0,Mathf.Cos(a)*radius)+offset;
                // Yawing each box by its own angle i*30 turns its x axis to (cos a, 0, -sin a),
                // which is perpendicular to the radial direction (sin a, 0, cos a), so every box
                // lies tangent to the circle before the tilt is applied.
                b.Box(parent,dir*s,new Vector3(radius*.53f,thickness,thickness)*s,material,(towardAxis*Quaternion.Euler(0,i*30,0)).eulerAngles,true);
            }
        }
    }
}
