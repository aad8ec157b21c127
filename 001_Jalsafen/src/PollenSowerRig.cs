/*
 * Builds and animates two procedural flying creatures whose bodies are trees of pivot transforms
 * carrying boxes, blob meshes, chains and wings. Each static Build method creates the GameObject,
 * adds the rig component, assembles the hierarchy at the given scale and stores the transforms it
 * will later move. Each Animate override runs per frame and turns inherited state such as cast
 * preparation, strike weight, flinch, local velocity and death progress into targets for damped
 * Spring values, which then pose the stored transforms. Death and, for the bee mount, the
 * unmounted state are handled as separate branches that return early.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    /// Pollen Sower — a round fluffy dandelion sphere with petal spokes that open while it prepares, glowing pollen puffs and buzzing wings.
    public class PollenSowerRig : FluidRig
    {
        /// <summary>
        /// The petal array is fixed at six because both Build and Animate loop over exactly six and
        /// place each petal 60 degrees apart around Y.
        /// </summary>
        Transform[] petals = new Transform[6];
        Transform body, head, wingL, wingR;
        /// <summary>
        /// Puff count is chosen in Build, fourteen, and Animate loops over the array's actual
        /// length.
        /// </summary>
        Transform[] puffs;
        Chain[] legs = new Chain[4];
        /// <summary>
        /// Per-rig springs smooth the hover height, pitch, roll, petal opening and the flinch
        /// recoil; each is stepped once per frame in Animate.
        /// </summary>
        Spring bob, tilt, roll, open, recoil;
        /// <summary>
        /// Holds this rig's own copy of the glow material so the emission pulse written in Animate
        /// only changes this creature.
        /// </summary>
        Material pollen;
        /// <summary>
        /// seed offsets the sine-based bob and wing buzz so several sowers don't move in lockstep;
        /// spin accumulates the body's yaw in degrees.
        /// </summary>
        float seed, spin;

        public static PollenSowerRig Build(Transform parent, Color petal, float scale = .9f)
        {
            var go = new GameObject("PollenSowerRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<PollenSowerRig>();
            r.s = scale;
            float sc = scale;
            // A random phase in [0, 5) radians, fixed for the rig's lifetime.
            r.seed = UnityEngine.Random.value * 5f;
            Material fluff = HiveKit.Fur(Art.Hex("fff4d8")), fluff2 = HiveKit.Fur(Art.Hex("f8e090")),
                     pet = Art.Mat("cloth", petal, new Color(petal.r * .1f, petal.g * .08f, petal.b * .14f), .05f),
                     petShade = Art.Mat("cloth", Color.Lerp(petal, Color.white, .45f), null, .05f),
                     stem = HiveKit.Chitin(Art.Hex("2a1a0e")), eye = HiveKit.Eye(), wing = HiveKit.WingMat();
            // new Material copies the shared glow material, keeping the per-frame emission edits
            // local to this instance.
            r.pollen = new Material(HiveKit.GlowM(Art.Hex("ffe070"), 1.4f));
            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            // The body pivot sits 1.7 units up before scale, matching the 1.7 rest height that
            // Animate's bob and death lerps use.
            r.body = CreatureRig.Pivot(r.root, Vector3.up * 1.7f * sc, "body");
            var m = new MeshBuilder().Tex(32);
            m.Blob(Vector3.zero, new Vector3(.62f, .56f, .62f) * sc, 9701, .12f);
            Art.MeshObject("fluff", m.Build("sowerFluff"), fluff, r.body, Vector3.zero, true);
            r.puffs = new Transform[14];
            for (int i = 0; i < r.puffs.Length; i++)
            {
                // Forces the puff direction into the upper part of the sphere: y becomes
                // |y|*.8+.1, so always between .1 and .9 before normalising.
                var dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * .8f + .1f;
                r.puffs[i] = Box(r.body, dir.normalized * .6f * sc, Vector3.one * UnityEngine.Random.Range(.12f, .2f) * sc,
                    i % 3 == 0 ? r.pollen : i % 2 == 0 ? fluff2 : fluff);
            }
            for (int i = 0; i < 6; i++)
            {
                // Each petal pivot is placed by rotating the offset (0, -.28, .42) by i*60 degrees
                // around Y, ringing the lower front edge of the fluff ball.
                var p = CreatureRig.Pivot(r.body, Quaternion.Euler(0f, i * 60f, 0f) * new Vector3(0f, -.28f, .42f) * sc, "petal" + i);
                // The pivot's base yaw must equal its placement angle, because Animate rebuilds
                // localRotation each frame as this same yaw times a pitch.
                p.localRotation = Quaternion.Euler(0f, i * 60f, 0f);
                Box(p, new Vector3(0f, -.28f, .08f) * sc, new Vector3(.34f, .6f, .05f) * sc, i % 2 == 0 ? pet : petShade, true);
                r.petals[i] = p;
            }
            r.head = CreatureRig.Pivot(r.body, new Vector3(0f, .12f, .58f) * sc, "head");
            Box(r.head, Vector3.zero, new Vector3(.3f, .26f, .2f) * sc, stem, true);
            HiveKit.Eyes(r.head, new Vector3(.13f, .04f, .05f), .16f, sc, eye);
            for (int i = 0; i < 3; i++)
                Box(r.head, new Vector3(0f, -.14f - i * .05f, .1f + i * .04f) * sc, new Vector3(.04f, .06f, .04f) * sc, pet, false).localRotation = Quaternion.Euler(i * 30f, 0f, 0f);
            for (int i = 0; i < 4; i++)
            {
                // Legs sit at 45, 135, 225 and 315 degrees on a radius of .3, so none lies on the
                // front or side axes.
                float a = (i * 90f + 45f) * Mathf.Deg2Rad;
                r.legs[i] = Chain.Build(r.body, new Vector3(Mathf.Cos(a) * .3f, -.45f, Mathf.Sin(a) * .3f) * sc, 3, .28f * sc, new Vector3(.04f, 0f, .04f) * sc, new[] { stem }, false, 1.3f);
            }
            r.wingL = HiveKit.Wing(r.body, new Vector3(-.2f, .45f, -.1f), .6f, .28f, -1, sc, wing);
            r.wingR = HiveKit.Wing(r.body, new Vector3(.2f, .45f, -.1f), .6f, .28f, 1, sc, wing);
            return r;
        }

        protected override void Animate(float dt)
        {
            // A dt of zero or less skips posing and calls Prewarm instead.
            if (dt <= 0f) { Prewarm(); return; }
            Track(dt);
            if (deadPose)
            {
                // Death progress reaches 1 after .8 seconds of deathT; the squared q makes the
                // fall start slow and speed up.
                float q = Mathf.Clamp01(deathT / .8f);
                body.localPosition = new Vector3(0f, Mathf.Lerp(1.7f, .5f, q * q), 0f) * s;
                for (int i = 0; i < puffs.Length; i++)
                    puffs[i].localPosition *= 1f + dt * 2f * (1f - q);
                for (int i = 0; i < 6; i++)
                    petals[i].localRotation = Quaternion.Euler(0f, i * 60f, 0f) * Quaternion.Euler(-60f * q, 0f, 0f);
                return;
            }
            // Opening target is the larger of the clamped cast value and Preparation, so either
            // source opens the petals.
            float ch = Mathf.Max(Mathf.Clamp01(cast), Preparation), strike = StrikeWeight;
            float o = open.Step(ch, 3f, .5f, dt);
            // Kicks the recoil spring on every frame where flinch is above .95; the spring then
            // returns toward zero.
            if (flinch > .95f) recoil.Kick(-50f);
            float recv = recoil.Step(0f, 3f, .35f, dt);
            // Bob target is 1.7 plus a ±.15 sine sway plus up to .25 extra lift when fully open;
            // the result is multiplied by s below.
            float bb = bob.Step(1.7f + Mathf.Sin(t * 1.6f + seed) * .15f + o * .25f, 2f, .5f, dt);
            body.localPosition = new Vector3(0f, bb, 0f) * s;
            // Yaw spins at 12 degrees per second when closed and stops once o reaches 1.
            spin += 12f * (1f - o) * dt;
            // Pitch follows forward velocity times 3, clamped to -14..18 degrees, plus the recoil;
            // roll follows sideways velocity, clamped to ±16.
            body.localRotation = Quaternion.Euler(tilt.Step(Mathf.Clamp(lvel.z * 3f, -14f, 18f) + recv, 1.6f, .45f, dt),
                spin, roll.Step(Mathf.Clamp(-lvel.x * 3f, -16f, 16f), 1.6f, .45f, dt));
            // Breathing squashes Y against X by ±3 percent while strike weight widens X and Z by
            // up to 12 percent.
            body.localScale = new Vector3(1f + Mathf.Sin(t * 2.2f) * .03f + strike * .12f, 1f - Mathf.Sin(t * 2.2f) * .03f, 1f + strike * .12f);
            for (int i = 0; i < 6; i++)
                petals[i].localRotation = Quaternion.Euler(0f, i * 60f, 0f) * Quaternion.Euler(Mathf.Lerp(8f, -75f, o) + Mathf.Sin(t * 2f + i) * 5f, 0f, 0f);
            for (int i = 0; i < puffs.Length; i++)
                puffs[i].localScale = Vector3.one * s * (.16f + Mathf.Sin(t * 3f + i) * .02f);
            for (int i = 0; i < legs.Length; i++)
                legs[i].Drive(Mathf.Clamp(lvel.z * 6f, -20f, 40f) + 10f, (i % 2 == 0 ? -1 : 1) * 10f, 6f, 2f, t + i * .7f, dt, .32f);
            head.localRotation = Quaternion.Euler(Mathf.Sin(t * .9f) * 8f, Mathf.Sin(t * .6f) * 20f, 0f);
            HiveKit.Buzz(wingL, wingR, t + seed, .8f, 12f);
            // Emission factor is 1 + 1.8*o ±.2, so about 1 when closed and up to 3 when fully
            // open.
            if (pollen) pollen.SetColor("_EmissionColor", new Color(1.4f, 1.1f, .3f) * (1f + o * 1.8f + Mathf.Sin(t * 3f) * .2f));
        }
    }

    /// Bumblerider — an enormous plated bee mount carrying a lancer; once unmounted, the bee collapses and the rider fights on foot with blades.
    public class BumbleriderRig : FluidRig
    {
        public static BumbleriderRig Build(Transform parent, Color fur, Color plate, float scale = 1f)
        {
            var go = new GameObject("BumbleriderRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<BumbleriderRig>();
            r.s = scale;
            float sc = scale;
            // loaded starts true so the rig begins mounted; Animate treats its later change to
            // false as the dismount.
            r.loaded = true;
            Material d = HiveKit.Fur(fur), black = HiveKit.Fur(Art.Hex("2a1a0e")), eye = HiveKit.Eye(),
                     wing = HiveKit.WingMat(), stem = HiveKit.Chitin(Art.Hex("24160c")), orange = Art.Mat("leather", Art.Hex("a83a2a"));
            Material goldm = Art.Metal("gold", plate, null), capeM = Art.Mat("cloth", Art.Hex("a83a2a"), null, .05f),
                     steelm = Art.Metal("steel", Art.Hex("e0e4ea"));
            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            // The mount and the rider are both children of root rather than of each other, so the
            // bee can fall, roll and shrink away without carrying the rider with it.
            r.mount = CreatureRig.Pivot(r.root, Vector3.up * 1.4f * sc, "mount");
            r.mBody = CreatureRig.Pivot(r.mount, Vector3.zero, "mBody");
            var m = new MeshBuilder().Tex(32); m.Blob(Vector3.zero, new Vector3(.85f, .72f, .95f) * sc, 9801, .1f);
            Art.MeshObject("thorax", m.Build("bumbleThorax"), d, r.mBody, new Vector3(0f, 0f, .2f) * sc, true);
            var am = new MeshBuilder().Tex(32); am.Blob(Vector3.zero, new Vector3(.82f, .74f, .95f) * sc, 9802, .08f);
            Art.MeshObject("abdomen", am.Build("bumbleAbd"), black, r.mBody, new Vector3(0f, -.12f, -.85f) * sc, true);
            for (int i = 0; i < 2; i++)
                Box(r.mBody, new Vector3(0f, -.12f, -.62f - i * .42f) * sc, new Vector3(1.55f, 1.32f, .2f) * sc, d);
            Box(r.mBody, new Vector3(0f, -.2f, -1.72f) * sc, new Vector3(.08f, .08f, .3f) * sc, stem);
            r.mHead = CreatureRig.Pivot(r.mBody, new Vector3(0f, .05f, .95f) * sc, "mHead");
            Box(r.mHead, Vector3.zero, new Vector3(.62f, .55f, .42f) * sc, black, true);
            HiveKit.Eyes(r.mHead, new Vector3(.27f, .06f, .08f), .34f, sc, eye);
            for (int i = -1; i <= 1; i += 2)
                Box(r.mHead, new Vector3(i * .12f, .36f, .16f) * sc, new Vector3(.05f, .42f, .05f) * sc, stem).localRotation = Quaternion.Euler(-35f, 0f, i * -18f);
            Box(r.mHead, new Vector3(0f, -.12f, .25f) * sc, new Vector3(.5f, .06f, .06f) * sc, orange);
            for (int i = 0; i < 6; i++)
            {
                // Integer division pairs the legs: indices 0 and 1 at z .5, 2 and 3 at .15, 4 and
                // 5 at -.2, with side alternating left and right.
                int side = i % 2 == 0 ? -1 : 1; float zz = .5f - (i / 2) * .35f;
                r.mLegs[i] = HiveKit.Leg(r.mBody, new Vector3(side * .45f, -.5f, zz), .9f, side, sc, stem, black);
            }
            // Four large insect wings.
            for (int i = 0; i < 4; i++)
            {
                int side = i % 2 == 0 ? -1 : 1;
                // The first two wings sit further forward (z .2) and get the larger size values;
                // the rear pair sits at z -.15.
                r.wings[i] = HiveKit.Wing(r.mBody, new Vector3(side * .3f, .6f, i < 2 ? .2f : -.15f), i < 2 ? 1.5f : 1.1f, i < 2 ? .6f : .45f, side, sc, wing);
            }
            Box(r.mBody, new Vector3(0f, .62f, .15f) * sc, new Vector3(.7f, .12f, .72f) * sc, orange, true);
            Box(r.mBody, new Vector3(0f, .74f, -.16f) * sc, new Vector3(.62f, .2f, .1f) * sc, orange);
            for (int i = -1; i <= 1; i += 2)
                Box(r.mBody, new Vector3(i * .72f, .1f, .15f) * sc, new Vector3(.06f, 1f, .12f) * sc, orange);
            // The Lancer rider.
            r.rider = CreatureRig.Pivot(r.root, new Vector3(0f, 2.15f, .15f) * sc, "rider");
            r.rTorso = CreatureRig.Pivot(r.rider, Vector3.zero, "torso");
            Box(r.rTorso, new Vector3(0f, .25f, 0f) * sc, new Vector3(.42f, .5f, .3f) * sc, goldm, true);
            Box(r.rTorso, new Vector3(0f, .02f, 0f) * sc, new Vector3(.46f, .1f, .34f) * sc, orange);
            Box(r.rTorso, new Vector3(0f, .25f, -.17f) * sc, new Vector3(.4f, .55f, .04f) * sc, capeM);
            r.rHead = CreatureRig.Pivot(r.rTorso, new Vector3(0f, .62f, 0f) * sc, "rHead");
            Box(r.rHead, Vector3.zero, new Vector3(.3f, .32f, .3f) * sc, goldm, true);
            Box(r.rHead, new Vector3(0f, 0f, .16f) * sc, new Vector3(.22f, .04f, .02f) * sc, Art.Mat("white", Art.Hex("1a1208")));
            r.plume = Chain.Build(r.rHead, new Vector3(0f, .18f, -.02f) * sc, 4, .13f * sc, new Vector3(.08f, 0f, .06f) * sc, new[] { capeM, HiveKit.Fur(Art.Hex("f6c453")) }, false, 1.4f);
            r.armR = CreatureRig.Pivot(r.rTorso, new Vector3(.28f, .42f, 0f) * sc, "armR");
            r.armL = CreatureRig.Pivot(r.rTorso, new Vector3(-.28f, .42f, 0f) * sc, "armL");
            foreach (var a in new[] { r.armL, r.armR }) Box(a, new Vector3(0f, -.2f, 0f) * sc, new Vector3(.12f, .42f, .12f) * sc, goldm, true);
            r.lance = CreatureRig.Pivot(r.armR, new Vector3(0f, -.38f, .05f) * sc, "lance");
            Box(r.lance, new Vector3(0f, 0f, .6f) * sc, new Vector3(.06f, .06f, 2.4f) * sc, Art.Mat("wood", Art.Hex("e8d0a0")), true);
            FluidRig.Prism(r.lance, new Vector3(0f, 0f, -.1f) * sc, .14f * sc, .05f * sc, .4f * sc, 6, goldm, 0f, true, true).localRotation = Quaternion.Euler(90f, 0f, 0f);
            FluidRig.Prism(r.lance, new Vector3(0f, 0f, 1.8f) * sc, .07f * sc, 0f, .36f * sc, 4, steelm, .785f, true, true).localRotation = Quaternion.Euler(90f, 0f, 0f);
            r.pennant = Chain.Build(r.lance, new Vector3(0f, .06f, 1.65f) * sc, 3, .18f * sc, new Vector3(.02f, 0f, .22f) * sc, new[] { capeM, HiveKit.Fur(Art.Hex("f6c453")) }, false, 1.4f);
            // Blades on both arms, shown once the rider is unmounted.
            r.bladeL = CreatureRig.Pivot(r.armL, new Vector3(0f, -.42f, .04f) * sc, "bladeL");
            r.bladeR = CreatureRig.Pivot(r.armR, new Vector3(0f, -.42f, .04f) * sc, "bladeR");
            // Both blades are built but hidden; Animate only shows them once the rig is no longer
            // loaded.
            foreach (var b in new[] { r.bladeL, r.bladeR }) { Box(b, new Vector3(0f, 0f, .32f) * sc, new Vector3(.04f, .1f, .6f) * sc, steelm, true); Box(b, new Vector3(0f, 0f, .02f) * sc, new Vector3(.2f, .06f, .04f) * sc, goldm); b.gameObject.SetActive(false); }
            r.legL = CreatureRig.Pivot(r.rTorso, new Vector3(-.14f, -.02f, 0f) * sc, "legL");
            r.legR = CreatureRig.Pivot(r.rTorso, new Vector3(.14f, -.02f, 0f) * sc, "legR");
            foreach (var l in new[] { r.legL, r.legR })
            { Box(l, new Vector3(0f, -.3f, 0f) * sc, new Vector3(.14f, .6f, .14f) * sc, goldm, true); Box(l, new Vector3(0f, -.62f, .05f) * sc, new Vector3(.16f, .1f, .24f) * sc, orange); }
            return r;
        }

        Transform mount, mBody, mHead, rider, rTorso, rHead, lance, bladeL, bladeR, armL, armR, legL, legR;
        Transform[] wings = new Transform[4];
        Transform[] mLegs = new Transform[6];
        Chain pennant, plume;
        Spring hover, tilt, roll, lanceS, recoil, run;
        /// <summary>
        /// phase drives the on-foot gait; fall counts seconds since the dismount.
        /// </summary>
        float phase, fall;
        /// <summary>
        /// Starts true so the dismount branch runs exactly once, on the first frame loaded is
        /// false.
        /// </summary>
        bool wasMounted = true;

        protected override void Animate(float dt)
        {
            if (dt <= 0f) { Prewarm(); return; }
            Track(dt);
            bool m = loaded;
            if (wasMounted && !m)
            {
                wasMounted = false; fall = 0f;
                // Swaps weapons in one step: the lance, with its pennant as a child, is hidden and
                // both arm blades are shown.
                lance.gameObject.SetActive(false);
                bladeL.gameObject.SetActive(true); bladeR.gameObject.SetActive(true);
            }
            // w maps current speed to 0..1, saturating at speed 6.
            float ch = Preparation, strike = StrikeWeight, w = Mathf.Clamp01(speedNow / 6f);
            if (flinch > .95f) recoil.Kick(-40f);
            float recv = recoil.Step(0f, 3f, .4f, dt);
            if (!m)
            {
                fall += dt;
                float f = Mathf.Clamp01(fall / .7f);
                // Over the first .7 seconds the mount drops from 1.4 to .55 on a squared curve,
                // slides back 1.2 and rolls to 160 degrees.
                mount.localPosition = new Vector3(0f, Mathf.Lerp(1.4f, .55f, f * f), -f * 1.2f) * s;
                mount.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(0f, 160f, f));
                // Shrinking starts at 2.5 seconds at 1.5 per second with a floor of .01; at 3.2
                // seconds the raw value would be -.05, so it holds .01 until the object is
                // deactivated.
                if (fall > 2.5f) mount.localScale = Vector3.one * Mathf.Max(.01f, 1f - (fall - 2.5f) * 1.5f);
                if (fall > 3.2f && mount.gameObject.activeSelf) mount.gameObject.SetActive(false);
                // Dismounted wings are held at a fixed 70 degree roll instead of beating.
                foreach (var wg in wings) if (wg) wg.localRotation = Quaternion.Euler(0f, 0f, 70f);
                if (deadPose)
                {
                    // Smoothstep over .6 seconds of deathT lowers the rider to .2 and pitches it
                    // back to -85 degrees.
                    float q = Mathf.SmoothStep(0f, 1f, deathT / .6f);
                    rider.localPosition = new Vector3(0f, Mathf.Lerp(.72f, .2f, q), 0f) * s;
                    rider.localRotation = Quaternion.Euler(Mathf.Lerp(0f, -85f, q), 0f, 0f);
                }
                else
                {
                    // Gait frequency rises with speed: 3 radians per second at rest plus 1.8 per
                    // unit of speed.
                    phase += dt * (3f + speedNow * 1.8f);
                    float jump = Mathf.Abs(Mathf.Sin(phase)) * .08f * w;
                    float sit = Mathf.Clamp01(fall / .45f);
                    // Over .45 seconds the rider moves from the seat to standing height .72 plus a
                    // bounce, while the sine term adds an arc peaking .6 higher at the halfway
                    // point.
                    rider.localPosition = Vector3.Lerp(new Vector3(0f, 2.15f, .15f), new Vector3(0f, .72f + jump, 0f), sit) * s + Vector3.up * Mathf.Sin(sit * Mathf.PI) * .6f * s;
                    rider.localRotation = Quaternion.Euler(tilt.Step(Mathf.Clamp(lvel.z * 2.6f, -6f, 22f) + recv + ch * 14f - strike * 10f, 2.2f, .5f, dt), 0f, 0f);
                    // Leg swing is up to ±45 degrees scaled by w and smoothed; the two legs use
                    // opposite signs.
                    float gs = run.Step(Mathf.Sin(phase) * 45f * w, 5f, .5f, dt);
                    legL.localRotation = Quaternion.Euler(gs, 0f, 0f); legR.localRotation = Quaternion.Euler(-gs, 0f, 0f);
                    float swing = Mathf.Sin(t * 14f) * strike;
                    // Preparation raises the right arm toward -120 degrees and the left toward
                    // -60; strike then adds 110 and 80, while swing rocks both around Z in
                    // opposite directions.
                    armR.localRotation = Quaternion.Euler(Mathf.Lerp(-30f - gs * .5f, -120f, ch) + strike * 110f, 0f, 20f + swing * 30f);
                    armL.localRotation = Quaternion.Euler(Mathf.Lerp(-30f + gs * .5f, -60f, ch) + strike * 80f, 0f, -20f - swing * 30f);
                    rHead.localRotation = Quaternion.Euler(-10f, 0f, 0f);
                    plume.Drive(Mathf.Clamp(lvel.z * 6f, -10f, 60f) + 15f, 0f, 7f, 3f, t, dt, .32f);
                }
                return;
            }
            if (deadPose)
            {
                float p = Mathf.SmoothStep(0f, 1f, deathT / .8f);
                // The mounted death drops and rolls the mount while the rider slides 1.2 to the
                // side and rolls 90 degrees, all over .8 seconds of smoothstep.
                mount.localPosition = new Vector3(0f, Mathf.Lerp(1.4f, .5f, p), 0f) * s;
                mount.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(0f, 160f, p));
                rider.localPosition = new Vector3(Mathf.Lerp(0f, -1.2f, p), Mathf.Lerp(2.15f, .25f, p), .15f) * s;
                rider.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(0f, 90f, p));
                return;
            }
            // Hover target is 1.4 with a ±.14 sway, rising .3 with preparation and dipping .2 on
            // strike.
            float hv = hover.Step(1.4f + Mathf.Sin(t * 2.2f) * .14f + ch * .3f - strike * .2f, 2.2f, .5f, dt);
            mount.localPosition = new Vector3(0f, hv, 0f) * s;
            float tl = tilt.Step(Mathf.Clamp(lvel.z * 1.6f, -10f, 20f) + recv + ch * -8f + strike * 18f, 1.8f, .45f, dt);
            // Roll banks into sideways motion and turning, clamped to ±30 degrees.
            float rl = roll.Step(Mathf.Clamp(-lvel.x * 2.5f - turn * .04f, -30f, 30f), 1.8f, .45f, dt);
            mount.localRotation = Quaternion.Euler(tl, 0f, rl);
            mBody.localRotation = Quaternion.Euler(Mathf.Sin(t * 2.2f) * 3f, 0f, 0f);
            mHead.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.1f) * 6f, Mathf.Sin(t * .7f) * 12f, 0f);
            for (int i = 0; i < 6; i++)
                mLegs[i].localRotation = Quaternion.Euler(30f + Mathf.Sin(t * 3f + i) * 8f + Mathf.Clamp(lvel.z * 3f, -10f, 30f), 0f, 0f);
            // Beat of ±38 degrees at 50 radians per second is shared by all wings; side mirrors
            // the sign and the rear pair uses .85 of the amplitude.
            float beat = Mathf.Sin(t * 50f) * 38f;
            for (int i = 0; i < 4; i++)
            {
                int side = i % 2 == 0 ? -1 : 1;
                wings[i].localRotation = Quaternion.Euler(0f, side * (i < 2 ? 4f : 18f), side * -(beat + 14f) * (i < 2 ? 1f : .85f));
            }
            // The rider follows the hover offset: height is the seat's 2.15 plus the difference
            // between the spring value and the 1.4 rest, so at hv 1.5 the rider sits at 2.25.
            rider.localPosition = new Vector3(0f, hv - 1.4f + 2.15f, .15f) * s;
            rider.localRotation = Quaternion.Euler(tl * .7f + ch * 12f + strike * 10f, 0f, rl * .8f);
            legL.localRotation = Quaternion.Euler(-70f, 0f, -25f); legR.localRotation = Quaternion.Euler(-70f, 0f, 25f);
            // Lance pitch lerps from -55 raised to 0 level as ch*1.5+strike approaches 1; at ch .4
            // with no strike that is .6, giving -22 degrees before spring smoothing.
            float lower = lanceS.Step(Mathf.Lerp(-55f, 0f, Mathf.Clamp01(ch * 1.5f + strike)), 3f, .5f, dt);
            armR.localRotation = Quaternion.Euler(-20f, 0f, 8f);
            lance.localRotation = Quaternion.Euler(lower, 0f, 0f);
            armL.localRotation = Quaternion.Euler(-50f, 0f, -10f);
            rHead.localRotation = Quaternion.Euler(Mathf.Sin(t * .8f) * 4f, Mathf.Sin(t * .5f) * 10f, 0f);
            // The plume leans against the roll and the pennant streams at a base of 80 plus
            // clamped forward speed.
            plume.Drive(Mathf.Clamp(lvel.z * 6f, -10f, 60f) + 20f, -rl * .5f, 7f, 3f, t, dt, .32f);
            pennant.Drive(80f + Mathf.Clamp(lvel.z * 2f, -5f, 10f), 0f, 12f, 4f, t, dt, .5f);
        }
    }
}
