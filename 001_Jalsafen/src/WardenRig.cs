/*
 * Builds and animates an armoured biped with a halberd and seven translucent plates whose size
 * follows the inherited shell value. Build sets shell to 1, assembles the body, head, arm, leg and
 * halberd pivots, and records each plate with its starting local position. Animate first runs
 * Track. It then shrinks and lowers the plates and tints the chest and eye materials from the
 * smoothed shell, which happens before the death check, so this continues after death. Finally it
 * writes either the death pose or a walking pose, driven by phase, speed and the attack weights
 * through the Spring fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Toughest — bronze-armoured warden with a halberd and a translucent
    /// shell of sealing plates that shrink away as the shell weakens.</summary>
    public class WardenRig : FluidRig
    {
        Transform body, head, shL, shR, halberd, legL, legR;
        Spring leanP, twist, armS,
               recoil, shellS, legS;
        /// <summary>
        /// plates and plateHome are index-aligned: mkPlate adds to both together, and Animate
        /// offsets plate i from plateHome[i].
        /// </summary>
        readonly List<Transform> plates = new List<Transform>();
        readonly List<Vector3> plateHome = new List<Vector3>();
        /// <summary>
        /// Per-rig copies, so the emission colour Animate sets changes only this warden, not the
        /// materials they were copied from.
        /// </summary>
        Material eyes, hot;
        /// <summary>
        /// Walk-cycle angle in radians. It is advanced every live frame and never wrapped.
        /// </summary>
        float phase;

        public static WardenRig Build(Transform parent, float scale)
        {
            GameObject go = new GameObject("WardenRig"); go.transform.SetParent(parent, false);
            WardenRig r = go.AddComponent<WardenRig>();
            // shell starts at 1, the full plate size in Animate's clamp.
            r.s = scale; float s = scale; r.shell = 1f;
            var bronze = Art.Metal("bronze", Art.Hex("6a4a2a"));
            var dark = Art.Mat("white", Art.Hex("2a1a10"), smooth: 0.05f);
            var gold = Art.Metal("gold", Art.Hex("e8c070"));
            r.eyes = new Material(HiveKit.GlowM(Art.Hex("ffb040"), 3f));
            r.hot = new Material(Art.Mat("white", Art.Hex("5a2a10"), Color.black, 0.05f));
            var shell = new[] {
                Art.UnlitMat("white", new Color(0.86f, 0.44f, 0.06f, 0.55f), transparent: true, cullFront: false),
                Art.UnlitMat("white", new Color(1f, 0.66f, 0.16f, 0.5f), transparent: true, cullFront: false),
                Art.UnlitMat("white", new Color(1f, 0.86f, 0.5f, 0.45f), transparent: true, cullFront: false) };
            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            r.body = CreatureRig.Pivot(r.root, new Vector3(0, 1.75f, 0) * s, "body");
            Box(r.body, new Vector3(0f, 0.15f, 0f) * s, new Vector3(0.74f, 0.9f, 0.5f) * s, bronze, true);
            // Chest panel using the hot copy; its emission rises as the shell weakens.
            Box(r.body, new Vector3(0f, 0.1f, 0.26f) * s, new Vector3(0.5f, 0.6f, 0.06f) * s, r.hot, false);
            Box(r.body, new Vector3(0f, -0.42f, 0f) * s, new Vector3(0.66f, 0.3f, 0.46f) * s, dark, true);
            for (int i = 0; i < 4; i++)
                Box(r.body, new Vector3(0, -0.62f - i * 0.1f, 0.05f) * s, new Vector3(0.62f - i * 0.04f, 0.1f, 0.5f) * s,
                    i % 2 == 0 ? bronze : dark, false);
            r.head = CreatureRig.Pivot(r.body, new Vector3(0, 0.82f, 0.02f) * s, "head");
            Box(r.head, Vector3.zero, new Vector3(0.4f, 0.46f, 0.42f) * s, bronze, true);
            // e takes only −1 and 1, placing the eye and horn on each side. Each horn leans
            // outward by e×−25 degrees.
            for (int e = -1; e <= 1; e += 2)
            {
                Box(r.head, new Vector3(e * 0.1f, 0.03f, 0.21f) * s, new Vector3(0.1f, 0.05f, 0.03f) * s, r.eyes, false);
                var horn = Box(r.head, new Vector3(e * 0.22f, 0.3f, -0.05f) * s, new Vector3(0.06f, 0.4f, 0.06f) * s, gold, false);
                horn.localRotation = Quaternion.Euler(-20, 0, e * -25);
            }
            r.shL = CreatureRig.Pivot(r.body, new Vector3(-0.5f, 0.45f, 0) * s, "shL");
            r.shR = CreatureRig.Pivot(r.body, new Vector3(0.5f, 0.45f, 0) * s, "shR");
            foreach (var sh in new[] { r.shL, r.shR })
            {
                Box(sh, new Vector3(0, -0.3f, 0f) * s, new Vector3(0.2f, 0.62f, 0.2f) * s, bronze, true);
                Box(sh, new Vector3(0, -0.72f, 0f) * s, new Vector3(0.18f, 0.3f, 0.18f) * s, dark, true);
            }
            // The halberd is parented to the right arm, so it follows shR's swing; Animate only
            // adds its own pitch.
            r.halberd = CreatureRig.Pivot(r.shR, new Vector3(0, -0.84f, 0.08f) * s, "halberd");
            Box(r.halberd, new Vector3(0, 0.4f, 0) * s, new Vector3(0.07f, 2.6f, 0.07f) * s, dark, true);
            Box(r.halberd, new Vector3(0, 1.55f, 0.24f) * s, new Vector3(0.05f, 0.55f, 0.42f) * s, gold, true);
            Prism(r.halberd, new Vector3(0, 1.7f, 0) * s, 0.07f * s, 0f, 0.45f * s, 4, gold, 0.785f);
            r.legL = CreatureRig.Pivot(r.body, new Vector3(-0.2f, -0.7f, 0) * s, "legL");
            r.legR = CreatureRig.Pivot(r.body, new Vector3(0.2f, -0.7f, 0) * s, "legR");
            foreach (var l in new[] { r.legL, r.legR })
            {
                Box(l, new Vector3(0, -0.45f, 0f) * s, new Vector3(0.24f, 0.9f, 0.24f) * s, bronze, true);
                Box(l, new Vector3(0, -0.98f, 0.06f) * s, new Vector3(0.28f, 0.16f, 0.36f) * s, dark, true);
            }
            // Shell sealing plates — translucent sub-cubes around the defense zones
            // that grow and shrink as the shell hardens and loosens.
            System.Action<Transform, Vector3, Vector3, float> mkPlate = (p, pos, size, rot) =>
            {
                var plate = new MeshBuilder();
                Vector3 half = size * 0.5f * s;
                // Eight box corners pulled in or out by 0.6–1.1 per axis, giving an irregular,
                // lumpy block instead of a cube.
                Vector3[] c = {
                    new Vector3(-half.x,-half.y,-half.z), new Vector3(half.x,-half.y,-half.z),
                    new Vector3(half.x*0.8f,half.y,-half.z*0.7f), new Vector3(-half.x*0.9f,half.y*1.1f,-half.z*0.6f),
                    new Vector3(-half.x*0.8f,-half.y*0.9f,half.z), new Vector3(half.x*0.9f,-half.y,half.z),
                    new Vector3(half.x*0.6f,half.y*0.8f,half.z*1.1f), new Vector3(-half.x*0.7f,half.y,half.z) };
                // Six quads over those corners, one per box face, each listed as four corner
                // indices.
                int[][] f2 = {
                    new[]{0,3,2,1},new[]{4,5,6,7},new[]{0,4,7,3},new[]{1,2,6,5},new[]{3,7,6,2},new[]{0,1,5,4} };
                for (int i = 0; i < f2.Length; i++)
                {
                    // Each quad is split into two triangles along its 0–2 diagonal. The submesh
                    // index cycles through the three shell materials: face 0 uses 0,1, face 1 uses
                    // 1,2, and face 2 uses 2,0.
                    plate.Sub(i % 3); plate.Tri(c[f2[i][0]], c[f2[i][1]], c[f2[i][2]]);
                    plate.Sub((i + 1) % 3); plate.Tri(c[f2[i][0]], c[f2[i][2]], c[f2[i][3]]);
                }
                // pos is scaled here, but size was already scaled through half.
                var go2 = Art.MeshObject("sealPlate", plate.Build("sealPlate"), shell, p, pos * s);
                go2.transform.localRotation = Quaternion.Euler(rot * 0.5f, rot, rot * 0.3f);
                // The home position is recorded after placement so Animate can sink the plate
                // relative to it.
                r.plates.Add(go2.transform); r.plateHome.Add(go2.transform.localPosition);
            };
            mkPlate(r.body, new Vector3(0f, 0.2f, 0.12f), new Vector3(0.95f, 1.1f, 0.62f), 6f);
            mkPlate(r.body, new Vector3(0f, -0.5f, 0.05f), new Vector3(0.85f, 0.5f, 0.6f), -8f);
            mkPlate(r.head, new Vector3(0f, 0.06f, 0f), new Vector3(0.58f, 0.62f, 0.58f), 12f);
            mkPlate(r.shL, new Vector3(0f, -0.15f, 0f), new Vector3(0.42f, 0.52f, 0.42f), 20f);
            mkPlate(r.shR, new Vector3(0f, -0.15f, 0f), new Vector3(0.42f, 0.52f, 0.42f), -15f);
            mkPlate(r.legL, new Vector3(0f, -0.4f, 0f), new Vector3(0.36f, 0.75f, 0.36f), 10f);
            mkPlate(r.legR, new Vector3(0f, -0.4f, 0f), new Vector3(0.36f, 0.75f, 0.36f), -10f);
            return r;
        }

        protected override void Animate(float dt)
        {
            if (dt <= 0f)
            { Prewarm(); return; }
            Track(dt);
            // shell is clamped to 0..1 before smoothing, so out-of-range values cannot overgrow
            // the plates.
            float shl = shellS.Step(Mathf.Clamp01(shell), 1.6f, 0.8f, dt); // weakened shell = plates shrink and sink
            for (int i = 0; i < plates.Count; i++)
            {
                // Scale is kept at least 0.01 so a broken shell never yields a zero scale.
                plates[i].localScale = Vector3.one * Mathf.Max(0.01f, shl);
                // Example: with shl 0.5, plates are half size and sit 0.2×s below home.
                plates[i].localPosition = plateHome[i] + Vector3.down * (1f - shl) * 0.4f * s;
            }
            float vuln = 1f - shl;
            // At full shell vuln is 0, so the chest emits nothing. As the shell weakens it glows
            // and pulses between 0.6 and 1.0 of the base colour.
            if (hot) hot.SetColor("_EmissionColor", new Color(2.4f, 0.9f, 0.15f) * vuln * (0.8f + Mathf.Sin(t * 8f) * 0.2f));
            // Eye emission scales from 1× at full shell to 2.5× with no shell.
            if (eyes) eyes.SetColor("_EmissionColor", new Color(3f, 1.6f, 0.4f) * (1f + vuln * 1.5f));
            if (deadPose)
            {
                // SmoothStep clamps its input, so the collapse eases over 0.9 s and then holds.
                // The body drops from 1.75 to 0.6 and pitches 60 degrees, and both legs fold to
                // −80.
                float k = Mathf.SmoothStep(0, 1, deathT / 0.9f);
                body.localPosition = new Vector3(0, Mathf.Lerp(1.75f, 0.6f, k), 0) * s;
                body.localRotation = Quaternion.Euler(Mathf.Lerp(0, 60, k), 0, 0);
                legL.localRotation = legR.localRotation = Quaternion.Euler(Mathf.Lerp(0, -80, k), 0, 0);
                return;
            }
            // spd maps speed 0–3.5 onto 0–1. For example, speed 1.75 gives 0.5 and halves the bob,
            // roll and leg swing.
            float prep = Preparation, strike = StrikeWeight, spd = Mathf.Clamp01(speedNow / 3.5f);
            // phase advances at 1.6 rad/s even when standing, plus 1.3 per unit of speed.
            phase += dt * (1.6f + speedNow * 1.3f);
            if (flinch > 0.95f) recoil.Kick(-30f);
            float recoilP = recoil.Step(0, 2.6f, 0.4f, dt);
            // defL runs from 1.6 with no shell down to 0.7 at full shell. The lean Spring receives
            // defL+0.6, which is 2.2 or 1.3.
            float defL = Mathf.Lerp(1.6f, 0.7f, shl);
            // Abs of sin gives two bobs per phase cycle, one for each leg swing. Preparation
            // crouches the body by up to 0.1.
            body.localPosition = new Vector3(0, 1.75f + (Mathf.Abs(Mathf.Sin(phase)) * 0.06f * spd) - prep * 0.1f, 0) * s;
            // The pitch target adds vuln×10 so a weakened warden slumps forward. The twist winds
            // to +40 while preparing and reverses by 55 on the strike.
            body.localRotation = Quaternion.Euler(
                leanP.Step(Mathf.Clamp(lvel.z * 2f, -6f, 10f) + recoilP + prep * -6f + strike * 14f + vuln * 10f, defL + 0.6f, 0.5f, dt),
                twist.Step(prep * 40f - strike * 55f, 2f, 0.5f, dt),
                Mathf.Sin(phase) * 3f * spd + vuln * Mathf.Sin(t * 3f) * 4f);
            // One smoothed angle drives both legs with opposite signs, up to 26 degrees at full
            // speed.
            float kL = legS.Step(Mathf.Sin(phase) * 26f * spd, 3.5f, 0.5f, dt);
            legL.localRotation = Quaternion.Euler(kL, 0, 0); legR.localRotation = Quaternion.Euler(-kL, 0, 0);
            // Arm pitch example: at rest about −25, raised to −160 at full Preparation, and a full
            // strike adds 150, bringing it down to −10.
            float armR = armS.Step(Mathf.Lerp(-25f + Mathf.Sin(phase) * 12f * spd, -160f, prep) + strike * 150f, 2.2f, 0.5f, dt);
            shR.localRotation = Quaternion.Euler(armR, 0, Mathf.Lerp(10, 25, prep));
            shL.localRotation = Quaternion.Euler(Mathf.Lerp(-35, -120, prep) + strike * 120f, 0, -20);
            // The halberd hangs tilted 70 degrees and straightens to 0 as Preparation plus
            // StrikeWeight reaches 1.
            halberd.localRotation = Quaternion.Euler(Mathf.Lerp(70, 0, Mathf.Clamp01(prep + strike)), 0, 0);
            // Vulnerability adds up to 10 degrees of downward nod on top of a slow idle
            // look-around.
            head.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.6f) * 4 + vuln * 10f, Mathf.Sin(t * 0.35f) * 12f, 0);
        }
    }
}
