/*
 * Builds and animates a large hovering bee with a crown, a sceptre and a court of drones. Build
 * assembles a tree of pivots under a root, hangs boxes, prisms, meshes and two cloth chains on
 * them, and keeps the pivots that Animate moves. Animate calls Prewarm when dt is not positive;
 * otherwise it calls Track, then turns the inherited charge, strike, flinch, cast and death values
 * into spring-smoothed poses. One runtime jewel material is shared by the crown and the sceptre,
 * so a single emission write lights both. Each drone has its own Spring3 slot, and the rounded
 * cast value picks its formation.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    /// <summary>
    /// The queen: a huge hovering bee in a crown, holding a sceptre, with a court of drones
    /// around her. When she casts, the drones leave their orbit and form up in front of her.
    /// </summary>
    public class QueenRig : FluidRig
    {
        private Transform body, abd, head, crown, armL, armR, sceptre;
        private readonly Transform[] wings = new Transform[4];
        private Spring hover, tilt, roll, recoil, curl;
        private readonly List<Transform> drones = new List<Transform>();
        private Spring3[] droneS;
        private Material jewel;
        private Chain trainL, trainR;
        public static QueenRig Build(Transform parent, float scale)
        {
            GameObject root = new GameObject("QueenRig"); root.transform.SetParent(parent, false);
            QueenRig rr = root.AddComponent<QueenRig>(); rr.s = scale;
            float m = scale;
            Material    fur = HiveKit.Fur(Art.Hex("f2bc3a")), shell = HiveKit.Chitin(Art.Hex("24160c")),
                        trim = Art.Metal("gold", Art.Hex("f6d070")),
                        wax = HiveKit.Wax(Art.Hex("fff4d8")), eye = HiveKit.Eye();
            Material    glass = Art.UnlitMat("white", new Color(1f, 0.95f, 0.85f, 0.4f), true, false, false), cloth = Art.Mat("cloth", Art.Hex("7a2a5a"));
            // A copy of the glow material, so changing its emission affects only this rig's jewels
            // and not other users of the source material.
            rr.jewel = new Material(HiveKit.GlowM(Art.Hex("fff6e0"), 2.2f));

            rr.root = CreatureRig.Pivot(root.transform, Vector3.zero, "root");
            rr.body = CreatureRig.Pivot(rr.root, new Vector3(0f, 2.2f, 0f) * m, "body");
            FluidRig.Box(rr.body, Vector3.zero, new Vector3(0.62f, 0.6f, 0.62f) * m, fur, true);
            // A ring of wax plates round the thorax.
            for (int i = 0; i < 12; i++)
            {
                // Twelve plates at 30 degree steps close the full circle. The x radius of 0.48 and
                // z radius of 0.42 make an ellipse, shifted 0.05 forward.
                float a = i * 30f * Mathf.Deg2Rad;
                FluidRig.Prism(rr.body, new Vector3(Mathf.Cos(a) * 0.48f, 0.26f, Mathf.Sin(a) * 0.42f + 0.05f) * m, 0.12f * m, 0.11f * m, 0.06f * m, 6, wax, 0f, false, true);
            }
            rr.abd = CreatureRig.Pivot(rr.body, new Vector3(0f, -0.12f, -0.36f) * m, "abd");
            for (int i = 0; i < 7; i++)
            {
                float t = i / 6f;
                // The sine of 0.7 to 2.7 swells, then tapers. For i=0, r≈0.37; at t=0.5, r≈0.54;
                // for i=6, r≈0.27. Each segment also sits 0.25 further back and lower.
                float r = Mathf.Sin(Mathf.Lerp(0.7f, 2.7f, t)) * 0.48f + 0.06f;
                FluidRig.Box(rr.abd, new Vector3(0f, -t * 0.5f, -0.12f - t * 1.5f) * m, new Vector3(r * 1.9f, r * 1.7f, 0.24f) * m, i % 2 == 0 ? fur : shell, true);
                // Odd segments are shell and get a gold band 1.95 wide instead of 1.9, so the band
                // stands just proud of the segment.
                if (i % 2 == 1) FluidRig.Box(rr.abd, new Vector3(0f, -t * 0.5f, -0.12f - t * 1.5f) * m, new Vector3(r * 1.95f, 0.05f, 0.26f) * m, trim, false);
            }
            // Cloth down both sides, swaying in belated counterpoint: the one soft thing on a queen.
            rr.trainL = Chain.Build(rr.body, new Vector3(-0.3f, 0.2f, -0.25f) * m, 4, 0.36f * m, new Vector3(0.3f, 0f, 0.03f) * m, new[] { cloth, wax }, false, 1.2f);
            rr.trainR = Chain.Build(rr.body, new Vector3(0.3f, 0.2f, -0.25f) * m, 4, 0.36f * m, new Vector3(0.3f, 0f, 0.03f) * m, new[] { cloth, wax }, false, 1.2f);

            rr.head = CreatureRig.Pivot(rr.body, new Vector3(0f, 0.38f, 0.38f) * m, "head");
            FluidRig.Box(rr.head, Vector3.zero, new Vector3(0.44f, 0.42f, 0.34f) * m, shell, true);
            HiveKit.Eyes(rr.head, new Vector3(0.2f, 0.04f, 0.05f), 0.26f, m, eye);
            rr.crown = CreatureRig.Pivot(rr.head, new Vector3(0f, 0.24f, -0.02f) * m, "crown");
            FluidRig.Prism(rr.crown, Vector3.zero, 0.27f * m, 0.29f * m, 0.1f * m, 8, trim, 0f, true, true);
            for (int i = 0; i < 8; i++)
            {
                float a = i * 45f * Mathf.Deg2Rad;
                // Points alternate between tall (0.36) and short (0.22). Only the four tall ones
                // carry a jewel.
                float p = i % 2 == 0 ? 0.36f : 0.22f;
                FluidRig.Prism(rr.crown, new Vector3(Mathf.Cos(a) * 0.24f, 0.1f, Mathf.Sin(a) * 0.24f) * m, 0.05f * m, 0f, p * m, 4, trim, 0f, true, true);
                if (i % 2 == 0) FluidRig.Box(rr.crown, new Vector3(Mathf.Cos(a) * 0.25f, 0.12f, Mathf.Sin(a) * 0.25f) * m, Vector3.one * 0.06f * m, rr.jewel, false);
            }

            rr.armL = CreatureRig.Pivot(rr.body, new Vector3(-0.3f, 0.05f, 0.25f) * m, "armL");
            rr.armR = CreatureRig.Pivot(rr.body, new Vector3(0.3f, 0.05f, 0.25f) * m, "armR");
            foreach (Transform arm in new[] { rr.armL, rr.armR })
            {
                FluidRig.Box(arm, new Vector3(0f, -0.25f, 0f) * m, new Vector3(0.07f, 0.5f, 0.07f) * m, shell, true);
                FluidRig.Box(arm, new Vector3(0f, -0.02f, 0f) * m, new Vector3(0.14f, 0.1f, 0.14f) * m, wax, false);
            }
            // The sceptre, in the right hand.
            rr.sceptre = CreatureRig.Pivot(rr.armR, new Vector3(0f, -0.5f, 0.04f) * m, "sceptre");
            FluidRig.Box(rr.sceptre, new Vector3(0f, 0.35f, 0f) * m, new Vector3(0.05f, 1.1f, 0.05f) * m, trim, true);
            FluidRig.Prism(rr.sceptre, new Vector3(0f, 0.9f, 0f) * m, 0.16f * m, 0.16f * m, 0.2f * m, 6, wax, 0f, true, true);
            FluidRig.Box(rr.sceptre, new Vector3(0f, 1.0f, 0f) * m, Vector3.one * 0.12f * m, rr.jewel, false);

            for (int i = 0; i < rr.wings.Length; i++)
            {
                // Fore pair first (i < 2), then the hind, tucked back along the abdomen.
                int side = i % 2 == 0 ? -1 : 1;
                // For i of 0 and 1 the wings are long and sit at the thorax. For i of 2 and 3 they
                // are shorter and sit 0.25 further back. Even indices go left.
                rr.wings[i] = HiveKit.Wing(rr.body, new Vector3(side * 0.24f, 0.4f, i < 2 ? 0f : -0.25f), i < 2 ? 1.7f : 1.25f, i < 2 ? 0.6f : 0.45f, side, m, glass);
            }

            // The drone court. Worker-sized, gold-furred, on their own springs.
            Mesh bee = SwarmColossusRig.BeeMesh();
            Material[] dm = { HiveKit.Fur(Art.Hex("f2bc3a")), Art.Mat("white", Art.Hex("24160c")) };
            for (int i = 0; i < 14; i++)
            {
                // Drones hang from root, not body, so the hover and tilt springs do not carry
                // them. They start 2 units up, scaled.
                Transform d = Art.MeshObject("royalDrone", bee, dm, rr.root, Vector3.up * 2f * m, false).transform;
                d.localScale = Vector3.one * m * 2.2f;
                rr.drones.Add(d);
            }
            // Sized only after every drone is added, so index i of droneS matches drones[i].
            rr.droneS = new Spring3[rr.drones.Count];
            return rr;
        }
        protected override void Animate(float dt)
        {
            if (dt <= 0) { Prewarm(); return; }
            Track(dt);
            if (deadPose)
            {
                float d = Mathf.Clamp01(deathT / 1.0f);
                // Squaring d makes the drop from 2.2 to 0.6 speed up over the one second set by
                // deathT.
                body.localPosition = new Vector3(0f, Mathf.Lerp(2.2f, 0.6f, d * d), 0f) * s;
                body.localRotation = Quaternion.Euler(Mathf.Lerp(0f, 30f, d), 0f, Mathf.Lerp(0f, 70f, d));
                // Offsets accumulate frame after frame, so the drones scatter and rise about 2
                // units per second once she dies.
                foreach (Transform dr in drones) dr.localPosition += Random.insideUnitSphere * dt * 4f + Vector3.up * dt * 2f;
                return;
            }
            float prep = Preparation, strike = StrikeWeight;
            // The recoil kick feeds the tilt below through rb.
            if (flinch > 0.95f) recoil.Kick(-30f);
            float rb = recoil.Step(0f, 2.4f, 0.4f, dt);
            // A slow hover that never stops, rising a touch while she is charged.
            float hov = hover.Step(2.2f + Mathf.Sin(t * 1.4f) * 0.18f + prep * 0.3f, 1.8f, 0.5f, dt);
            body.localPosition = new Vector3(0f, hov, 0f) * s;
            // Pitch comes from forward velocity, clamped from -8 to 14. Full charge leans back 6
            // degrees and a full strike pitches forward 8. Sideways velocity gives the roll.
            body.localRotation = Quaternion.Euler(
                tilt.Step(Mathf.Clamp(lvel.z * 1.8f, -8f, 14f) + rb - prep * 6f + strike * 8f, 1.5f, 0.5f, dt),
                0f,
                roll.Step(Mathf.Clamp(-lvel.x * 2f, -18f, 18f), 1.5f, 0.5f, dt));
            abd.localRotation = Quaternion.Euler(curl.Step(14f + Mathf.Sin(t * 1.4f) * 5f + prep * 10f, 2f, 0.5f, dt), Mathf.Sin(t * 0.9f) * 6f, 0f);
            head.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.7f) * 5f - prep * 8f, Mathf.Sin(t * 0.4f) * 14f, 0f);
            crown.localRotation = Quaternion.Euler(0f, Mathf.Sin(t * 0.3f) * 6f, 0f);
            // The sceptre arm: raised while charged, brought down to the slam.
            armR.localRotation = Quaternion.Euler(Mathf.Lerp(-40f, -150f, prep) + strike * 100f, 0f, 10f);
            // The left arm rises with charge, and fully whenever cast is above 0.5.
            armL.localRotation = Quaternion.Euler(Mathf.Lerp(-30f, -110f, Mathf.Max(prep, cast > 0.5f ? 1f : 0f)), 0f, -25f);
            trainL.Drive(70f + Mathf.Clamp(lvel.z * 3f, -6f, 15f), -6f, 6f, 2f, t, dt, 0.2f);
            // The right chain mirrors the left's side angle and lags it by 0.6 in time, so the two
            // sides never sway in step.
            trainR.Drive(70f + Mathf.Clamp(lvel.z * 3f, -6f, 15f), 6f, 6f, 2f, t + 0.6f, dt, 0.2f);
            // Fast but not a hum: she is the slowest mover on the field and the biggest thing on it.
            float wb = Mathf.Sin(t * 46f) * 34f;
            for (int i = 0; i < 4; i++)
            {
                int side = i % 2 == 0 ? -1 : 1;
                // The hind pair splays 22 degrees against the fore pair's 6.
                wings[i].localRotation = Quaternion.Euler(0f, side * (i < 2 ? 6f : 22f), side * -(wb + 14f));
            }
            // The jewel brightens while she is charged.
            if (jewel) jewel.SetColor("_EmissionColor", new Color(2.2f, 2.1f, 1.8f) * (1f + prep * 1.5f + Mathf.Sin(t * 2f) * 0.2f));
            // The court: a line in front of her, a staircase, or an orbit.
            int ch = Mathf.RoundToInt(cast);
            for (int i = 0; i < drones.Count; i++)
            {
                Vector3 tgt;
                // Line: x = (i - 7) * 0.7 for 14 drones, from -4.9 to 4.2, held 2.4 ahead.
                if (ch == 1)
                    tgt = new Vector3((i - drones.Count * 0.5f) * 0.7f, 2.2f + Mathf.Sin(t * 4f + i) * 0.15f, 2.4f);
                // The staircase: each pair of drones a step further back than the one before it.
                else if (ch == 2)
                {
                    int g = (i + 1) / 2;
                    int sgn = i == 0 ? 0 : i % 2 == 0 ? 1 : -1;
                    // i=0 goes to (0, 2, 3). Then i=1 and i=2 go to x of -0.7 and 0.7 at z 2.25,
                    // i=3 and i=4 to ±1.4 at z 1.5, and so on, down to z -2.25 for i=13.
                    tgt = new Vector3(sgn * g * 0.7f, 2f, 3f - g * 0.75f);
                }
                else
                {
                    // A crown while she is not casting: they orbit her, spread evenly round the circle.
                    float ang = t * 1.6f + i * Mathf.PI * 2f / drones.Count;
                    // Radius 2.6, with drones 2π/14 apart, all advancing 1.6 rad/s.
                    tgt = new Vector3(Mathf.Cos(ang) * 2.6f, 2.2f + Mathf.Sin(t * 2f + i) * 0.5f, Mathf.Sin(ang) * 2.6f);
                }
                // The second Step argument varies with i%3 (2.6, 2.9, 3.2), so neighbouring drones
                // settle at different paces. A small jitter keeps them buzzing.
                drones[i].localPosition = droneS[i].Step(tgt * s, 2.6f + (i % 3) * 0.3f, 0.5f, dt) + Random.insideUnitSphere * 0.03f * s;
                // Each drone spins 200 degrees per second, offset 30 degrees from the one before.
                drones[i].localRotation = Quaternion.Euler(0f, t * 200f + i * 30f, 0f);
            }
        }
    }
}
