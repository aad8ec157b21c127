/*
 * Builds and animates four creature rigs: a treant, a floating eye, a four-legged crystal
 * construct and a moth. Each one is a component on a new GameObject whose child pivots carry
 * primitive or generated meshes. Each static Build creates materials and a pivot hierarchy under
 * root, stores the transforms its class later drives, and returns the component. Each Animate
 * override first checks deadPose and poses a collapse from deathT, then returns early. Otherwise
 * it layers idle oscillation, move, flinch and attack weights onto the stored pivots on every
 * call, so a rig must come from Build before Animate runs.
 */
using UnityEngine;

namespace Jalsafen
{
    /// Ancient treant. Hammer arms smash; root legs stamp.
    /// Dies by collapsing forward.
    public class TreantRig : CreatureRig
    {
        /// <summary>
        /// Pivots that Build assigns and Animate rotates or moves every frame; they stay null until
        /// Build runs.
        /// </summary>
        Transform trunk, canopy, armL, armR;
        /// <summary>
        /// Fixed at three entries; Build fills each one and Animate loops over roots.Length, so the
        /// two must agree.
        /// </summary>
        Transform[] roots = new Transform[3];
        /// <summary>
        /// Every offset and size is multiplied by scale, so the whole rig scales uniformly around
        /// the parent.
        /// </summary>
        public static TreantRig Build(Transform parent, Color bark, Color leaf, Color glow, float scale)
        {
            var go = new GameObject("TreantRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<TreantRig>();
            r.s = scale;
            var wood = Art.Mat("wood", bark);
            var leaves = Art.Mat("leaves", leaf);
            var goldM = Art.Mat("white", glow, glow * 2.2f, 0.05f);
            r.root = Pivot(go.transform, Vector3.zero, "root");
            // The trunk pivot sits 0.55 scale above root, so the trunk pitch and sway in Animate
            // turn about that height, and canopy and arms follow as its children.
            r.trunk = Pivot(r.root, new Vector3(0, 0.55f, 0) * scale, "trunk");
            {
                var m = new MeshBuilder().Tex(32);
                m.Prism(Vector3.zero, 0.55f * scale, 0.38f * scale, 2.0f * scale, 7, 0, true);
                Art.MeshObject("trunkMesh", m.Build("treantTrunk"), wood, r.trunk);
            }
            // Gold knots and a gold band.
            for (int i = -1; i <= 1; i += 2)
                P(r.trunk, new Vector3(i * 0.17f, 1.45f, 0.42f) * scale,
                    new Vector3(0.12f, 0.09f, 0.05f) * scale, goldM);
            P(r.trunk, new Vector3(0, 1.15f, 0.44f) * scale, new Vector3(0.24f, 0.05f, 0.05f) * scale, goldM);
            // Canopy.
            r.canopy = Pivot(r.trunk, new Vector3(0, 2.2f, 0) * scale, "canopy");
            {
                var m = new MeshBuilder();
                m.Blob(Vector3.zero, new Vector3(1.3f, 0.9f, 1.2f) * scale, 4401);
                m.Blob(new Vector3(0.6f, -0.2f, 0.2f) * scale, new Vector3(0.7f, 0.55f, 0.7f) * scale, 4402);
                Art.MeshObject("canopyMesh", m.Build("treantCanopy"), leaves, r.canopy);
            }
            // Uses Unity's global Random, so the five canopy knots land in different places on
            // each build unless that random state is seeded beforehand.
            for (int i = 0; i < 5; i++)
                P(r.canopy, new Vector3(Random.Range(-0.9f, 0.9f), Random.Range(-0.5f, 0.5f), Random.Range(-0.8f, 0.8f)) * scale,
                  Vector3.one * 0.16f * scale, goldM);
            // Arms = hammers.
            r.armL = Pivot(r.trunk, new Vector3(-0.5f, 1.55f, 0) * scale, "armL");
            r.armR = Pivot(r.trunk, new Vector3(0.5f, 1.55f, 0) * scale, "armR");
            foreach (var arm in new[] { r.armL, r.armR })
            {
                // This local s is a side sign, -1 for the left arm and +1 for the right, and it
                // hides the inherited field inside the loop. It mirrors the x offsets and z tilts;
                // sizes use scale directly.
                float s = arm == r.armL ? -1 : 1;
                P(arm, new Vector3(s * 0.45f, -0.25f, 0) * scale, new Vector3(0.95f, 0.18f, 0.18f) * scale, wood, true)
                    .transform.localRotation = Quaternion.Euler(0, 0, s * -30);
                // k - 1 gives -1, 0 and 1, so the three prongs spread to z offsets -0.12, 0 and
                // 0.12 and yaws of -25, 0 and 25 degrees, fanning out at the hammer end.
                for (int k = 0; k < 3; k++)
                    P(arm, new Vector3(s * 0.9f, -0.55f + k * 0.08f, (k - 1) * 0.12f) * scale,
                        new Vector3(0.36f, 0.06f, 0.06f) * scale, wood)
                        .transform.localRotation = Quaternion.Euler(0, (k - 1) * 25, s * -60);
            }
            // Root legs.
            for (int i = 0; i < 3; i++)
            {
                // Legs sit at 0, 120 and 240 degrees. The offset is rotated about y, and the pivot
                // gets the same yaw so each leg mesh's local forward points away from the trunk.
                float a = i * 120f;
                r.roots[i] = Pivot(r.root, Quaternion.Euler(0, a, 0) * new Vector3(0, 0.6f, 0.35f) * scale, "rootLeg");
                r.roots[i].localRotation = Quaternion.Euler(0, a, 0);
                P(r.roots[i], new Vector3(0, -0.3f, 0.3f) * scale, new Vector3(0.22f, 0.22f, 0.75f) * scale, wood, true)
                    .transform.localRotation = Quaternion.Euler(40, 0, 0);
            }
            return r;
        }

        protected override void Animate(float dt)
        {
            if (deadPose)
            {
                // Timber falls: the whole body tips forward.
                float f = Mathf.Clamp01(deathT / 0.7f);
                // f squared eases the fall in, so the body tips slowly, then faster. At deathT
                // 0.35, f is 0.5 and pitch is 21.25 degrees; from deathT 0.7 on, it holds at 85.
                // The return keeps the live pose code from overwriting this.
                root.localRotation = Quaternion.Euler(85f * f * f, 0, 10f * f);
                return;
            }
            // flinch adds a fast shake of up to 6 degrees, driven by a 30-rate sine, on top of the
            // slow 3-degree idle sway.
            float sway = Mathf.Sin(t * 1.4f) * 3f + flinch * Mathf.Sin(t * 30) * 6f;
            float step = t * 5f;
            // Pitch mixes three terms: move leans the trunk forward up to 8 degrees, Preparation
            // pulls it back 12, and StrikeWeight throws it forward 12. Full Preparation with no
            // move gives -12.
            trunk.localRotation = Quaternion.Euler(move * 8f - Preparation * 12f + StrikeWeight * 12f, 0, sway);
            canopy.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(t * 1.1f) * 4f);
            for (int i = 0; i < roots.Length; i++)
            {
                // Legs lift only above a move of 0.05. Offsetting each leg by 2.1 radians staggers
                // them. Max clips the negative half, so each leg rests at 0.6 for half the cycle
                // and reaches 0.85 times s at full lift; x and z keep their Build values.
                float lift = move > 0.05f ? Mathf.Max(0, Mathf.Sin(step + i * 2.1f)) : 0;
                roots[i].localPosition = new Vector3(roots[i].localPosition.x, (0.6f + lift * 0.25f) * s, roots[i].localPosition.z);
            }
            // The bob uses the absolute sine, so it never dips below ground. Its height scales
            // with move and is zero when standing still.
            root.localPosition = new Vector3(0, Mathf.Abs(Mathf.Sin(step)) * 0.06f * move * s, 0);

            // Hammer animation linked to actual swing phase.
            float baseArm = -20f + Mathf.Sin(t * 1.6f) * 8f;
            // During windup the hammers rise toward -110 degrees by Preparation; otherwise they
            // swing toward 25 by StrikeWeight. For example, with baseArm at -20 and Preparation at
            // 0.5 the pitch is -65. Both arms get the same angle and move together.
            float attackPitch = AttackPhase == CreatureAttackPhase.Windup
                ? Mathf.Lerp(baseArm, -110f, Preparation)
                : Mathf.Lerp(baseArm, 25f, StrikeWeight);
            armL.localRotation = Quaternion.Euler(attackPitch, 0, 0);
            armR.localRotation = Quaternion.Euler(attackPitch, 0, 0);
        }
    }

    /// Eye Tyrant. One eye tracking the player, tentacles, drifting.
    public class EyeRig : CreatureRig
    {
        Transform eye, iris, pupil;
        Transform[][] tentacles;
        Light glowL;
        Color irisCol;
        public static EyeRig Build(Transform parent, Color sclera, Color iris, Color flesh, float scale)
        {
            var go = new GameObject("EyeRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<EyeRig>();
            r.s = scale; r.irisCol = iris;
            // The root is lifted 1.9 scale; Animate drifts it around the same 1.9 and drops it
            // from there on death, so these numbers must stay in step.
            r.root = Pivot(go.transform, Vector3.up * 1.9f * scale, "root");
            r.eye = Pivot(r.root, Vector3.zero, "eye");
            {
                var m = new MeshBuilder();
                m.Blob(Vector3.zero, Vector3.one * 0.62f * scale, 5501, 0.04f);
                Art.MeshObject("ball", m.Build("eyeBall"), Art.Mat("plaster", sclera), r.eye);
            }
            // The iris and pupil are flat pieces in front of the ball, at z 0.56 and 0.6, so the
            // pupil sits just ahead of the iris. Animate scales the pupil in x and y.
            r.iris = P(r.eye, new Vector3(0, 0, 0.56f) * scale, new Vector3(0.42f, 0.42f, 0.08f) * scale, Art.Mat("white", iris, iris * 2f, 0.05f)).transform;
            r.pupil = P(r.eye, new Vector3(0, 0, 0.6f) * scale, new Vector3(0.18f, 0.24f, 0.06f) * scale, Art.Mat("white", Art.Hex("0a0410"))).transform;
            P(r.eye, new Vector3(0, 0.46f, 0.18f) * scale, new Vector3(0.7f, 0.14f, 0.5f) * scale, Art.Mat("fur", flesh), true);
            // Lashes.
            var lashM = Art.Mat("white", Color.Lerp(flesh, Color.red, 0.4f));
            // Four lashes at yaws of -60, -20, 20 and 60. The same angle both places and turns
            // each lash so it stands along the eye's curve.
            for (int i = 0; i < 4; i++)
                P(r.eye, Quaternion.Euler(0, -60 + i * 40, 0) * new Vector3(0, -0.1f, 0.6f) * scale,
                    new Vector3(0.03f, 0.2f, 0.02f) * scale, lashM).transform.localRotation =
                    Quaternion.Euler(0, -60 + i * 40, 20);
            // Tentacles.
            int n = 6, seg = 5;
            // Six tentacles of five segments each; Animate walks this jagged array by its own
            // lengths.
            r.tentacles = new Transform[n][];
            var tM = Art.Mat("fur", flesh, new Color(flesh.r * 0.15f, flesh.g * 0.05f, flesh.b * 0.2f));
            for (int i = 0; i < n; i++)
            {
                r.tentacles[i] = new Transform[seg];
                // Anchors are spaced 60 degrees apart around the root, 0.4 below it and 0.3 out.
                var anchor = Pivot(r.root, Quaternion.Euler(0, i * 360f / n, 0) * new Vector3(0, -0.4f, 0.3f) * scale, "tentacle");
                for (int k = 0; k < seg; k++)
                {
                    // Each segment is parented to the one before it, and all but the first sit
                    // 0.28 lower. Rotations therefore add up down the chain, while widths shrink
                    // from 0.14 to 0.06.
                    var segT = Pivot(anchor, k == 0 ? Vector3.zero : new Vector3(0, -0.28f, 0) * scale, "seg");
                    P(segT, new Vector3(0, -0.14f, 0) * scale, new Vector3(0.14f - k * 0.02f, 0.3f, 0.14f - k * 0.02f) * scale, tM, k == 0);
                    r.tentacles[i][k] = segT;
                    anchor = segT;
                }
            }
            // Iris light.
            var lgo = new GameObject("irisLight");
            lgo.transform.SetParent(r.eye, false);
            // The light is a child of the eye, 0.9 scale in front of its centre, so it turns with
            // the eye as it tracks.
            lgo.transform.localPosition = new Vector3(0, 0, 0.9f) * scale;
            r.glowL = lgo.AddComponent<Light>();
            r.glowL.type = LightType.Point;
            r.glowL.color = iris; r.glowL.range = 6f; r.glowL.intensity = 1.4f;
            r.glowL.shadows = LightShadows.None;
            return r;
        }

        protected override void Animate(float dt)
        {
            if (deadPose)
            {
                // Over 0.5 of deathT the root sinks from 1.9 to 0.4 with an eased start, the eye
                // pitches 70 degrees down, the light fades to zero and every segment bends 80
                // degrees.
                float f = Mathf.Clamp01(deathT / 0.5f);
                root.localPosition = new Vector3(0, Mathf.Lerp(1.9f, 0.4f, f * f) * s, 0);
                eye.localRotation = Quaternion.Euler(70f * f, 0, 0);
                if (glowL) glowL.intensity = 1.4f * (1f - f);
                foreach (var arm in tentacles) foreach (var seg in arm) seg.localRotation = Quaternion.Euler(80f * f, 0, 0);
                return;
            }
            // The whole creature drifts; the eye tracks the player.
            root.localPosition = new Vector3(0, (1.9f + Mathf.Sin(t * 1.7f) * 0.15f) * s, 0);
            // Tracking is skipped when no player instance is present, and the eye keeps its last
            // rotation.
            var target = Player.I;
            if (target)
            {
                // Aims one unit above the player's position. The 0.01 squared-length guard keeps a
                // near-zero vector out of LookRotation.
                var d = target.Pos + Vector3.up - eye.position;
                // The blend 1 - 0.65^(dt*15) depends only on elapsed time, not frame count. At dt
                // = 1/60 it is about 0.10 of the remaining angle per frame.
                if (d.sqrMagnitude > 0.01f)
                    eye.rotation = Quaternion.Slerp(eye.rotation, Quaternion.LookRotation(d), 1 - Mathf.Pow(0.65f, dt * 15));
            }
            // Attack: pupil widens, light flares bright, tentacles flail.
            float open = Mathf.Lerp(1f + 0.15f * Mathf.Sin(t * 2f), 1.8f, AttackWeight);
            // At rest the pupil pulses between 0.85 and 1.15; at full AttackWeight it widens to
            // 1.8. Depth stays 1.
            pupil.localScale = new Vector3(open, open, 1f);
            if (glowL) glowL.intensity = Mathf.Lerp(1.4f + 0.3f * Mathf.Sin(t * 3f), 4f, AttackWeight);
            // Pitch for each tentacle's first segment: 12 degrees at rest, plus 25 times move, and
            // 45 when fully attacking.
            float flail = Mathf.Lerp(12 + move * 25f, 45f, AttackWeight);
            for (int i = 0; i < tentacles.Length; i++)
                for (int k = 0; k < tentacles[i].Length; k++)
                {
                    // The k * 0.7 phase lag sends a wave down each chain, and i offsets the
                    // tentacles from each other. Amplitude grows from 10 degrees at the first
                    // segment to 34 at the last.
                    float w = Mathf.Sin(t * 3f - k * 0.7f + i) * (10f + k * 6f);
                    // The first segment takes the flail pitch; later ones take the wave plus a
                    // move lean. All of them share the wave's roll.
                    tentacles[i][k].localRotation = Quaternion.Euler(k == 0 ? flail : w * 0.6f + move * 8f, 0, w * 0.4f);
                }
        }
    }

    /// Crystal Construct. Four legs, a crystal body and a crown.
    public class CrystalRig : CreatureRig
    {
        Transform body, crown;
        /// <summary>
        /// legs and shins share indices: shin i is a child of leg i.
        /// </summary>
        Transform[] legs = new Transform[4];
        Transform[] shins = new Transform[4];
        Light coreL;
        public static CrystalRig Build(Transform parent, Color crystal, Color core, float scale)
        {
            var go = new GameObject("CrystalRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<CrystalRig>();
            r.s = scale;
            var ice = Art.Mat("ice", crystal, new Color(crystal.r * 0.35f, crystal.g * 0.35f, crystal.b * 0.45f), 0.8f);
            var coreM = Art.Mat("white", core, core * 2.4f, 0.05f);
            r.root = Pivot(go.transform, Vector3.zero, "root");
            r.body = Pivot(r.root, new Vector3(0, 1.5f, 0) * scale, "body");
            {
                var m = new MeshBuilder().Tex(32);
                // The central crystal is built here; six smaller shards are added around it at
                // 60-degree steps, 0.5 out, each tilted 35 degrees outward.
                m.Prism(new Vector3(0, -0.4f, 0) * scale, 0.55f * scale, 0.05f * scale, 1.5f * scale, 6, 0, true);
                for (int i = 0; i < 6; i++)
                {
                    float a = i * 60f * Mathf.Deg2Rad;
                    m.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(a) * 0.5f, -0.3f, Mathf.Sin(a) * 0.5f) * scale,
                        Quaternion.Euler(Mathf.Sin(a) * 35f, 0, -Mathf.Cos(a) * 35f), Vector3.one);
                    // i % 3 cycles shard heights through 0.7, 0.95 and 1.2 scale.
                    m.Prism(Vector3.zero, 0.22f * scale, 0.02f * scale, (0.7f + (i % 3) * 0.25f) * scale, 4, 0, true);
                }
                Art.MeshObject("crystals", m.Build("constructBody"), ice, r.body);
            }
            // Hot core inside the crystals.
            P(r.body, Vector3.zero, Vector3.one * 0.36f * scale, coreM);
            // The crown hangs off body, so it follows the body's pitch and drop, plus its own
            // stepped yaw.
            r.crown = Pivot(r.body, new Vector3(0, 1.1f, 0) * scale, "crown");
            for (int i = 0; i < 3; i++)
                P(r.crown, Quaternion.Euler(0, i * 120, 0) * new Vector3(0, 0, 0.25f) * scale,
                    new Vector3(0.1f, 0.45f, 0.1f) * scale, ice).transform.localRotation =
                    Quaternion.Euler(-20, i * 120, 0);
            for (int i = 0; i < 4; i++)
            {
                // Legs point diagonally at 45, 135, 225 and 315 degrees.
                float a = 45f + i * 90f;
                r.legs[i] = Pivot(r.body, Quaternion.Euler(0, a, 0) * new Vector3(0, -0.35f, 0.45f) * scale, "leg");
                r.legs[i].localRotation = Quaternion.Euler(0, a, 0);
                P(r.legs[i], new Vector3(0, 0.15f, 0.45f) * scale, new Vector3(0.16f, 0.16f, 0.9f) * scale, ice, true)
                    .transform.localRotation = Quaternion.Euler(-25, 0, 0);
                // The shin pivot sits at the outer end of the thigh piece, so Animate bends the
                // knee there.
                r.shins[i] = Pivot(r.legs[i], new Vector3(0, 0.35f, 0.88f) * scale, "shin");
                P(r.shins[i], new Vector3(0, -0.7f, 0) * scale, new Vector3(0.12f, 1.4f, 0.12f) * scale, ice, true);
            }
            // Core light.
            var lgo = new GameObject("coreLight");
            lgo.transform.SetParent(r.body, false);
            r.coreL = lgo.AddComponent<Light>();
            r.coreL.type = LightType.Point;
            r.coreL.color = core;
            r.coreL.range = 6f;
            r.coreL.intensity = 1.5f;
            r.coreL.shadows = LightShadows.None;
            return r;
        }

        protected override void Animate(float dt)
        {
            if (deadPose)
            {
                // The body sinks from 1.5 to 0.45 with an eased start as the shins fold back 70
                // degrees, and the core light fades to zero over 0.5 of deathT.
                float f = Mathf.Clamp01(deathT / 0.5f);
                body.localPosition = new Vector3(0, Mathf.Lerp(1.5f, 0.45f, f * f), 0) * s;
                for (int i = 0; i < 4; i++)
                    shins[i].localRotation = Quaternion.Euler(-70f * f, 0, 0);
                if (coreL) coreL.intensity = 1.5f * (1f - f);
                return;
            }
            float phase = t * 7f;
            for (int i = 0; i < 4; i++)
            {
                // Even legs at 45 and 225, and odd ones, are half a cycle apart, so diagonal pairs
                // lift together in a trot.
                float p = phase + (i % 2 == 0 ? 0 : Mathf.PI);
                float lift = move > 0.05f ? Mathf.Max(0f, Mathf.Sin(p)) * move : 0f;
                // The yaw read back from localEulerAngles keeps the direction set in Build while
                // the pitch is overwritten.
                legs[i].localRotation = Quaternion.Euler(-lift * 25f, legs[i].localEulerAngles.y, 0);
                shins[i].localRotation = Quaternion.Euler(lift * 20f, 0, 0);
            }
            // Preparation pitches the body back up to 22 degrees and StrikeWeight forward up to
            // 12.
            float bodyPitch = -22f * Preparation + 12f * StrikeWeight;
            // Preparation also raises the body 0.25. While flinch is positive, a new random offset
            // of radius flinch times 0.08 times s is added each call, so the body jitters.
            body.localPosition = new Vector3(0, (1.5f + Mathf.Abs(Mathf.Sin(phase)) * 0.05f * move + Preparation * 0.25f) * s, 0)
                + (flinch > 0 ? Random.insideUnitSphere * flinch * 0.08f * s : Vector3.zero);
            body.localRotation = Quaternion.Euler(bodyPitch + move * 6, 0, Mathf.Sin(t * 1.3f) * 2f);
            // floor(t * 3) * 15 turns the crown in 15-degree steps, three per unit of t. At t =
            // 1.0 it is 45 degrees.
            crown.localRotation = Quaternion.Euler(0, Mathf.Floor(t * 45f / 15f) * 15f, 0);   // ticks in 15°
            // The core light brightens toward 3.6 as AttackWeight rises; at rest it pulses between
            // 1.1 and 1.7.
            if (coreL) coreL.intensity = Mathf.Lerp(1.4f + 0.3f * Mathf.Sin(t * 2.5f), 3.6f, AttackWeight);
        }
    }

    /// Gossamer Moth. Two flap frequencies: lazy idle, rapid when attacking.
    public class MothRig : CreatureRig
    {
        Transform body, wingL, wingR, wingL2, wingR2, antL, antR;
        public static MothRig Build(Transform parent, Color fur, Color wing, Color glow, float scale)
        {
            var go = new GameObject("MothRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<MothRig>();
            r.s = scale;
            var furM = Art.Mat("fur", fur);
            var wingM = Art.Mat("cloth", wing, new Color(wing.r * 0.25f, wing.g * 0.25f, wing.b * 0.25f));
            var goldM = Art.Mat("white", glow, glow * 2f, 0.05f);
            // The moth hovers at 1.6 scale; the death fall starts from this height.
            r.root = Pivot(go.transform, Vector3.up * 1.6f * scale, "root");
            r.body = Pivot(r.root, Vector3.zero, "body");
            P(r.body, new Vector3(0, 0, -0.1f) * scale, new Vector3(0.34f, 0.34f, 0.9f) * scale, furM, true);
            P(r.body, new Vector3(0, 0.04f, 0.34f) * scale, new Vector3(0.36f, 0.32f, 0.34f) * scale, furM, true);
            // Eyes.
            for (int i = -1; i <= 1; i += 2)
                P(r.body, new Vector3(i * 0.12f, 0.08f, 0.5f) * scale, Vector3.one * 0.13f * scale, goldM);
            r.antL = Pivot(r.body, new Vector3(-0.08f, 0.2f, 0.48f) * scale, "antL");
            r.antR = Pivot(r.body, new Vector3(0.08f, 0.2f, 0.48f) * scale, "antR");
            foreach (var a in new[] { r.antL, r.antR })
            {
                // The side sign mirrors the antenna stalk's x offset and tilt. Inside the loop it
                // hides the inherited field of the same name.
                float s = a == r.antL ? -1f : 1f;
                P(a, new Vector3(s * 0.1f, 0.22f, 0.12f) * scale, new Vector3(0.03f, 0.45f, 0.03f) * scale, furM)
                    .transform.localRotation = Quaternion.Euler(30, 0, s * -25);
                // Four side bristles step outward, upward and forward along each antenna.
                for (int k = 0; k < 4; k++)
                    P(a, new Vector3(s * (0.12f + k * 0.03f), 0.12f + k * 0.08f, 0.08f + k * 0.04f) * scale,
                        new Vector3(0.14f, 0.02f, 0.04f) * scale, furM);
            }
            // Fore and hind wings with gold spots.
            r.wingL = Pivot(r.body, new Vector3(-0.15f, 0.12f, 0.2f) * scale, "wingL");
            r.wingR = Pivot(r.body, new Vector3(0.15f, 0.12f, 0.2f) * scale, "wingR");
            r.wingL2 = Pivot(r.body, new Vector3(-0.15f, 0.08f, -0.15f) * scale, "wingL2");
            r.wingR2 = Pivot(r.body, new Vector3(0.15f, 0.08f, -0.15f) * scale, "wingR2");
            foreach (var w in new[] { r.wingL, r.wingR, r.wingL2, r.wingR2 })
            {
                // Left wings mirror through the sign; hind wings sit further back and are
                // narrower, 0.55 against 0.75.
                float s = w == r.wingL || w == r.wingL2 ? -1f : 1f;
                bool hind = w == r.wingL2 || w == r.wingR2;
                P(w, new Vector3(s * 0.55f, 0, hind ? -0.15f : 0.12f) * scale, new Vector3(1.1f, 0.03f, hind ? 0.55f : 0.75f) * scale, wingM, true);
                P(w, new Vector3(s * 0.62f, 0.02f, hind ? -0.15f : 0.15f) * scale, new Vector3(0.24f, 0.02f, 0.24f) * scale, goldM);
            }
            return r;
        }

        protected override void Animate(float dt)
        {
            if (deadPose)
            {
                // Over 0.8 of deathT the moth drops from 1.6 to 0.15. It flutters sideways less
                // and less as fall grows, and the wings fold to 80 degrees on each side.
                float fall = Mathf.Clamp01(deathT / 0.8f);
                root.localPosition = new Vector3(Mathf.Sin(deathT * 9f) * 0.2f * (1 - fall),
                    Mathf.Lerp(1.6f, 0.15f, fall), 0) * s;
                wingL.localRotation = wingL2.localRotation = Quaternion.Euler(0, 0, -80f * fall);
                wingR.localRotation = wingR2.localRotation = Quaternion.Euler(0, 0, 80f * fall);
                return;
            }
            // The flap rate runs from 7 at rest to 13 at full AttackWeight.
            float flap = Mathf.Sin(t * Mathf.Lerp(7f, 13f, AttackWeight));
            root.localPosition = new Vector3(Mathf.Sin(t * 1.1f) * 0.12f, 1.6f + Mathf.Sin(t * 2.3f) * 0.18f + flap * 0.05f, 0) * s;
            body.localRotation = Quaternion.Euler(-10 + move * 15f + flinch * Mathf.Sin(t * 35) * 10f, Mathf.Sin(t * 0.7f) * 10f, Mathf.Sin(t * 1.1f) * 6f);
            // Forewings swing from -40 to 60 degrees. The hind wings trail them by 0.6 radians
            // with a smaller swing of 40 degrees around 6.
            float w1 = flap * 50f + 10f, w2 = Mathf.Sin(t * Mathf.Lerp(7f, 13f, AttackWeight) - 0.6f) * 40f + 6f;
            // The right wings take negated angles, so both sides flap in mirror.
            wingL.localRotation = Quaternion.Euler(0, 0, w1);
            wingR.localRotation = Quaternion.Euler(0, 0, -w1);
            wingL2.localRotation = Quaternion.Euler(0, 0, w2);
            wingR2.localRotation = Quaternion.Euler(0, 0, -w2);
            // The right antenna leads the left by one radian, so the two never twitch in unison.
            antL.localRotation = Quaternion.Euler(Mathf.Sin(t * 3f) * 8, 0, 0);
            antR.localRotation = Quaternion.Euler(Mathf.Sin(t * 3f + 1) * 8, 0, 0);
        }
    }
}
