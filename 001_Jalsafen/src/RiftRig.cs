using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Rift combat bodies: pivot rigs assembled from the rift part specs, posed per
    // enemy kind from the fighter's preparation / strike / open / stun channels.
    public class RiftRig : FluidRig
    {
        public EnemyKind kind;
        // Rift tier from the level; tier-specific parts are attached only for this tier.
        public int tier;
        // Fighter choreography channels (owner assigns after Build).
        public int act;
        public float open;
        public float stun;

        // Pivot joints with their rest transforms and names.
        Transform[] piv;
        Vector3[] restP;
        Quaternion[] restR;
        string[] names;

        // Core renderers with their material arrays and the slot holding the core material.
        Renderer[] coreR;
        Material[][] coreMats;
        int[] coreSlot;
        int coreN;

        // Joint indices, -1 where the rig carries no such part.
        int iBody = -1, iCore = -1, iHead = -1, iLegR = -1, iLegL = -1, iArmR = -1, iArmL = -1;
        int iShield = -1, iAxe = -1, iSkull = -1, iJaw = -1, iLegFR = -1, iLegFL = -1;
        int iLegHR = -1, iLegHL = -1, iHalo = -1, iPendR = -1, iPendC = -1, iPendL = -1;
        int iGripR = -1, iGripL = -1, iSatR = -1, iSatL = -1, iSatB = -1, iCrown = -1, iBlade = -1;
        int iKneeR = -1, iKneeL = -1, iElbowR = -1, iElbowL = -1;

        // Current glow step of the core material; -1 until the first update.
        int coreStep = -1;

        Spring leanS, recoilS, openS, guardS, prepS, strikeS, swayS;
        Spring haloSpin, pendS0, pendS1, pendS2;

        float sampleAcc;
        float phase;
        float spinAngle, lastFlinch, seed;
        // Sample beat for the animation clock.
        long sampleBeat;

        // Death: pieces that break off, with their velocities and spins.
        int[] breakIdx;
        Vector3[] breakVel;
        Vector3[] breakSpin;
        bool deathInit, shattered;

        public static RiftRig Build(Transform parent, EnemyKind kind, float scale, int level)
        {
            var go = new GameObject("RiftRig_" + kind.ToString());
            go.transform.SetParent(parent, false);
            RiftRig r = go.AddComponent<RiftRig>();
            r.kind = kind;       // dispatch reads kind, so it must precede root/Shell
            r.s = scale;
            r.tier = RiftArt.TierOf(level);
            r.seed = UnityEngine.Random.value * 6.2832f;
            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            r.Dress();
            return r;
        }

        // Pivot rig from the part spec: parents come before children, tier-0 parts become
        // pivots (rest transforms recorded), parts of the rig's tier attach to their parent
        // pivot, and core slots are collected for the glow ramp.
        void Dress()
        {
            RiftPart[] sp = RiftArt.Spec(kind);
            string key = RiftArt.ModelKey(kind);
            // A kind with no spec leaves piv null, which makes Animate return immediately.
            if (sp == null) return;
            int nP = 0;
            for (int i = 0; i < sp.Length; i++) if (sp[i].tier == 0) nP++;
            piv = new Transform[nP]; restP = new Vector3[nP]; restR = new Quaternion[nP]; names = new string[nP];
            // Rest positions are parent-relative, so the model-space joint of each pivot is kept
            // separately to offset its children.
            Vector3[] worldLocal = new Vector3[nP];   // joint position per pivot in model space
            var cores = new List<Renderer>(); var coreArr = new List<Material[]>(); var coreIdx = new List<int>();
            int q = 0;
            for (int i = 0; i < sp.Length; i++)
            {
                RiftPart p = sp[i];
                // Spec order guarantees a parent precedes its children, so the parent lookup only
                // searches the q pivots created so far; a parent not yet created or not a pivot
                // yields -1 and the part hangs from root.
                int pi = IndexOf(p.parent, q);
                Transform parent; Vector3 pw;
                if (pi >= 0) { parent = piv[pi]; pw = worldLocal[pi]; }
                else { parent = root; pw = Vector3.zero; }
                if (p.tier == 0)
                {
                    // The spec gives joints in model space, so the local offset is the joint minus
                    // the parent's model-space joint, scaled by s. Example: joint (0, 1.2, 0)
                    // under a parent at (0, 1, 0) with s = 2 sits at (0, 0.4, 0).
                    Transform t = CreatureRig.Pivot(parent, (p.joint - pw) * s, p.name);
                    piv[q] = t; restP[q] = t.localPosition; restR[q] = t.localRotation; names[q] = p.name;
                    worldLocal[q] = p.joint; q++;
                    Attach(key, p, t, cores, coreArr, coreIdx);
                }
                else if (p.tier == tier && pi >= 0)
                {
                    Attach(key, p, parent, cores, coreArr, coreIdx);
                }
            }
            coreR = cores.ToArray(); coreMats = coreArr.ToArray(); coreSlot = coreIdx.ToArray(); coreN = coreR.Length;
            iBody = Idx("body"); iCore = Idx("core"); iHead = Idx("head");
            iLegR = Idx("legR"); iLegL = Idx("legL"); iArmR = Idx("armR"); iArmL = Idx("armL");
            iShield = Idx("shield"); iAxe = Idx("axe");
            iSkull = Idx("skull"); iJaw = Idx("jaw"); iLegFR = Idx("legFR"); iLegFL = Idx("legFL");
            iLegHR = Idx("legHR"); iLegHL = Idx("legHL");
            iHalo = Idx("halo"); iPendR = Idx("pendR"); iPendC = Idx("pendC"); iPendL = Idx("pendL");
            iGripR = Idx("gripR"); iGripL = Idx("gripL"); iSatR = Idx("satR"); iSatL = Idx("satL"); iSatB = Idx("satB");
            iCrown = Idx("crown"); iBlade = Idx("blade"); iKneeR = Idx("kneeR"); iKneeL = Idx("kneeL");
            iElbowR = Idx("elbowR"); iElbowL = Idx("elbowL");
            switch (kind)
            {
                // Break lists may hold -1 for parts this rig lacks; Death and DeathInit skip those
                // entries.
                case EnemyKind.RiftBastion: breakIdx = new[] { iShield, iAxe, iHead }; break;
                case EnemyKind.RiftMaw: breakIdx = new[] { iSkull, iJaw }; break;
                case EnemyKind.RiftHerald: breakIdx = new[] { iHalo, iPendR, iPendC, iPendL, iGripR, iGripL, iSatR, iSatL, iSatB }; break;
                default: breakIdx = new[] { iBlade, iCrown, iHead }; break;
            }
            breakVel = new Vector3[breakIdx.Length];
            breakSpin = new Vector3[breakIdx.Length];
        }

        /// <summary>
        /// Only the first count names are searched, so a duplicate name resolves to its earliest
        /// pivot.
        /// </summary>
        int IndexOf(string name, int count)
        {
            for (int i = 0; i < count; i++) if (names[i] == name) return i;
            return -1;
        }

        int Idx(string name)
        {
            return names != null ? IndexOf(name, names.Length) : -1;
        }

        void Attach(string key, RiftPart p, Transform pivot, List<Renderer> cores,
            List<Material[]> coreArr, List<int> coreIdx)
        {
            if (p.slots == null || p.slots.Length == 0) return;   // structural frame only
            Material[] mats = new Material[p.slots.Length];
            bool hasMetal = false;
            for (int i = 0; i < mats.Length; i++)
            {
                mats[i] = RiftArt.Surface(p.slots[i]);
                if (!RiftArt.Lit(p.slots[i])) hasMetal = true;
            }
            Mesh m = RiftArt.PartMesh(key, p.name);
            // The baked mesh is used only when its submesh count matches the slot count; otherwise
            // the box fallback is built.
            if (m != null && m.subMeshCount == mats.Length)
            {
                // Baked mesh with one submesh per slot; parts with an unlit slot get an
                // outline hull. Core slots join the glow ramp.
                GameObject piece = Art.MeshObject(p.name, m, mats, pivot, Vector3.zero, hasMetal);
                piece.transform.localScale = Vector3.one * s;
                MeshRenderer mr = piece.GetComponent<MeshRenderer>();
                if (hasMetal)
                {
                    // The 0.03 value is passed to Hull along with a key unique to this model and
                    // part.
                    Mesh hull = RiftArt.Hull(key + "/" + p.name, m, p.slots, 0.03f);
                    if (hull != null)
                    {
                        MeshRenderer or = Art.MeshObject("outline", hull, Art.Outline, piece.transform, Vector3.zero, false).GetComponent<MeshRenderer>();
                        or.receiveShadows = false;
                        or.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                        or.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    }
                }
                for (int i = 0; i < mats.Length; i++) if (p.slots[i] == "core")
                {
                    // The shared mats array is stored so Core can swap one slot and reassign the
                    // whole array.
                    cores.Add(mr); coreArr.Add(mats); coreIdx.Add(i);
                }
                return;
            }
            // Procedural fallback: one box from the spec bound, in the first unlit slot's
            // material (else the first slot's). Unlit parts use a plain box part; the others
            // get an owned box mesh that joins the glow ramp.
            Material plain = mats[0];
            for (int i = 0; i < mats.Length; i++) if (!RiftArt.Lit(p.slots[i])) { plain = mats[i]; break; }
            // Each box extent is floored at 0.04 before scaling, so a zero-size bound still shows
            // a visible box.
            Vector3 ext = new Vector3(Mathf.Max(0.04f, p.boxS.x), Mathf.Max(0.04f, p.boxS.y), Mathf.Max(0.04f, p.boxS.z)) * s;
            if (hasMetal)
            {
                CreatureRig.P(pivot, p.boxC * s, ext, plain, true);
                return;
            }
            var mb = new MeshBuilder();
            mb.Box(Vector3.zero, ext);
            Mesh mesh = mb.Build("riftCoreBox");
            GameObject g = Art.MeshObject(p.name, mesh, plain, pivot, p.boxC * s, false);
            // The procedurally built mesh belongs to this object and is attached to OwnedMesh
            // alongside it.
            g.AddComponent<OwnedMesh>().mesh = mesh;
            MeshRenderer r = g.GetComponent<MeshRenderer>();
            cores.Add(r); coreArr.Add(new[] { plain }); coreIdx.Add(0);
        }

        // Pose writers relative to the rest transform.
        void Rot(int i, float x, float y, float z)
        {
            if (i >= 0) piv[i].localRotation = restR[i] * Quaternion.Euler(x, y, z);
        }

        void Off(int i, float x, float y, float z)
        {
            if (i >= 0) piv[i].localPosition = restP[i] + new Vector3(x, y, z) * s;
        }

        void Home(int i)
        {
            if (i >= 0)
            {
                piv[i].localPosition = restP[i];
                piv[i].localRotation = restR[i];
            }
        }

        // Core material follows the glow step; nothing changes once shattered.
        void Core(float glow)
        {
            // After Shatter the dead material must stay, so glow requests are ignored from then
            // on.
            if (coreN == 0 || shattered) return;
            int step = RiftArt.CoreStepOf(glow);
            // Materials are reassigned only when the quantised step changes, not every pose.
            if (step == coreStep) return;
            coreStep = step;
            Material m = RiftArt.CoreMat(step);
            // Destroyed renderers are skipped rather than treated as errors.
            for (int i = 0; i < coreN; i++) if (coreR[i])
            {
                coreMats[i][coreSlot[i]] = m;
                coreR[i].sharedMaterials = coreMats[i];
            }
        }

        // --- Animation ---
        protected override void Animate(float dt)
        {
            if (piv == null) return;
            // A zero or negative dt still poses once with a fixed 1/30 s step, keeping the rig
            // posed while time is paused.
            if (dt <= 0f) { Pose(1f / 30f); return; }
            sampleAcc += dt;
            // Posing runs at a reduced rate from AnimClock; time builds up between samples and is
            // used as one step.
            if (!AnimClock.Due(sampleAcc, AnimClock.MobRate(transform.position, 15f), ref sampleBeat, 0.099f)) return;
            // The step is capped at 0.1 s so a long gap cannot throw the springs out of range.
            float d = Mathf.Min(sampleAcc, 0.1f);
            sampleAcc = 0f;
            Pose(d);
        }

        // One posing pass: dead rigs run the death sequence, living rigs the per-kind pose.
        void Pose(float dt)
        {
            Track(dt);
            // Once dead, only the death sequence runs; the living channels and springs stop
            // updating.
            if (deadPose) { Death(dt); return; }
            float prep = prepS.Step(Preparation, 3.2f, 0.7f, dt);
            float strike = strikeS.Step(StrikeWeight, 6.5f, 0.45f, dt);
            float o = openS.Step(Mathf.Clamp01(open), 3f, 0.8f, dt);
            float st = Mathf.Clamp01(stun);
            // A fresh flinch kicks the recoil spring.
            if (flinch > lastFlinch + 0.2f) recoilS.Kick(-55f);
            lastFlinch = flinch;
            float rec = recoilS.Step(0f, 3.2f, 0.38f, dt);
            // Stun sway scales with stun, reaching ±9 degrees at full stun.
            float sway = st > 0f ? Mathf.Sin(t * 7f + seed) * 9f * st : 0f;
            switch (kind)
            {
                case EnemyKind.RiftBastion: Bastion(dt, prep, strike, o, st, rec, sway); break;
                case EnemyKind.RiftMaw: Maw(dt, prep, strike, o, st, rec, sway); break;
                case EnemyKind.RiftHerald: Herald(dt, prep, strike, o, st, rec, sway); break;
                case EnemyKind.RiftExecutioner: Executioner(dt, prep, strike, o, st, rec, sway); break;
            }
        }

        void Bastion(float dt, float prep, float strike, float o, float st, float rec, float sway)
        {
            float m = Mathf.Clamp01(speedNow / 3f);
            phase += dt * (1.7f + speedNow * 1.3f);
            float w = Mathf.Sin(phase);
            // In act 1 the body lean and hammer arm ignore the charge and strike.
            bool e = act == 1;
            float prepB = e ? 0f : prep;
            // Exposure counts as a hit pose, so the open state reuses the slammed-down axe pose.
            float hit = e ? 0f : Mathf.Max(strike, o);
            float lean = leanS.Step(m * 5f - prepB * 6f + hit * 20f + rec * 0.4f + o * 4f, 2.2f, 0.55f, dt);
            float bob = Mathf.Abs(w) * 0.05f * m - prepB * 0.05f - hit * 0.18f - st * 0.08f;
            Off(iBody, 0f, bob, 0f);
            Rot(iBody, lean + st * 6f, (e ? prep * 18f - strike * 22f : 0f) - turn * 0.01f, sway + w * 2f * m);
            float stride = w * 26f * m;
            Rot(iLegR, stride - hit * 22f, 0f, 0f);
            Rot(iLegL, -stride + hit * 16f, 0f, 0f);
            // Legs counter the body bob and lift on alternate half-steps.
            Off(iLegR, 0f, -bob + Mathf.Max(0f, -w) * 0.05f * m, 0f);
            Off(iLegL, 0f, -bob + Mathf.Max(0f, w) * 0.05f * m, 0f);
            float guard = guardS.Step(1f - o - st * 0.6f, 3f, 0.7f, dt);
            // Shield arm: drops its guard when open; in act 1 it winds up and punches.
            float eL = e ? prep : 0f, eS = e ? strike : 0f;
            Rot(iArmR, -18f * guard - eL * 10f - eS * 34f + Mathf.Sin(t * 1.3f + seed) * 2f + o * 22f,
                eL * 28f - eS * 30f, -guard * 6f + o * 14f);
            Off(iArmR, 0f, 0f, eS * 0.28f);         // shield punches forward on the strike
            Rot(iShield, o * 25f, -guard * 12f, 0f);
            // Axe arm rises on the charge and swings through on the hit.
            float swing = Mathf.Lerp(Mathf.Lerp(-8f - stride * 0.4f, -105f, prepB), -30f, hit);
            float raise = Mathf.Lerp(Mathf.Lerp(0f, 62f, prepB), 150f, hit);
            Rot(iArmL, swing + sway, 0f, -6f - prepB * 8f);
            Rot(iAxe, raise, 0f, 0f);
            Rot(iHead, Mathf.Sin(t * 0.7f + seed) * 3f + prepB * 8f - hit * 6f + st * 18f,
                Mathf.Sin(t * 0.45f + seed) * 10f * (1f - prep), sway * 0.6f);
            float glow = 0.42f + Mathf.Sin(t * 2.3f + seed) * 0.1f + prep * 0.5f + strike * 0.25f - o * 0.2f;
            Core(glow);
            if (iCore >= 0) piv[iCore].localScale = Vector3.one * (1f + Mathf.Sin(t * 2.3f + seed) * 0.04f + prep * 0.12f);
        }

        void Maw(float dt, float prep, float strike, float o, float st, float rec, float sway)
        {
            float m = Mathf.Clamp01(speedNow / 6f);
            phase += dt * (3f + speedNow * 1.5f);
            float w = Mathf.Sin(phase);
            float w2 = Mathf.Sin(phase + Mathf.PI);   // other diagonal pair out of phase
            // Act 1 damps the charge crouch of body and legs.
            float prepB = act != 1 ? prep : prep * 0.4f;
            float lean = leanS.Step(m * 6f + prepB * -6f + strike * 14f + rec * 0.4f + o * 8f, 2.6f, 0.5f, dt);
            float bob = Mathf.Abs(w) * 0.06f * m - prepB * 0.18f - o * 0.12f - st * 0.1f;
            Off(iBody, 0f, bob, -prepB * 0.12f + strike * 0.18f);
            Off(iLegFR, 0f, -bob, 0f); Off(iLegFL, 0f, -bob, 0f);
            Off(iLegHR, 0f, -bob, 0f); Off(iLegHL, 0f, -bob, 0f);
            Rot(iBody, lean, -turn * 0.012f, sway + w * 3f * m);
            float stride = 30f * m;
            // Front-right pairs with hind-left, and front-left with hind-right, for a diagonal
            // trot.
            Rot(iLegFR, w * stride - prepB * 18f, 0f, prepB * 8f + o * 10f);
            Rot(iLegHL, w * stride + prepB * 22f, 0f, -prepB * 6f - o * 8f);
            Rot(iLegFL, w2 * stride - prepB * 18f, 0f, -prepB * 8f - o * 10f);
            Rot(iLegHR, w2 * stride + prepB * 22f, 0f, prepB * 6f + o * 8f);
            // Jaw opens on the charge or when exposed and snaps shut on the strike;
            // the skull tilts back as it opens.
            float d = Mathf.Max(0f, Mathf.Sin(t * 5.2f + seed)) * 6f * (1f - prep);
            // strk falls to zero when fully open, so an exposed maw keeps its jaw open through a
            // strike.
            float occ = Mathf.Max(prep * 34f, o * 26f), strk = strike * (1f - o);
            Rot(iJaw, 7f + d + occ * (1f - strk) - strk * 7f + st * 12f, 0f, 0f);
            Rot(iSkull, -occ * 0.55f * (1f - strk) + strk * 6f - d * 0.3f, Mathf.Sin(t * 0.8f + seed) * 6f * (1f - prep), sway * 0.4f);
            Core(0.35f + Mathf.Sin(t * 3.1f + seed) * 0.1f + prep * 0.6f + strike * 0.2f);
            if (iCore >= 0) piv[iCore].localScale = Vector3.one * (1f + prep * 0.25f + Mathf.Sin(t * 3.1f + seed) * 0.05f);
        }

        // Floating body with halo, pendants, grips and orbiting satellites.
        void Herald(float dt, float prep, float strike, float o, float st, float rec, float sway)
        {
            // Here e means any act but 1; act 1 drops the spin, rise and full grip reach.
            bool e = act != 1;
            // Hover height; sinks when open or stunned.
            float bob = Mathf.Lerp(0.42f + Mathf.Sin(t * 1.3f + seed) * 0.06f, 0.04f, Mathf.Max(o, st * 0.6f));
            // Outside act 1 the body rises with the charge and drops on the strike.
            if (e) bob += prep * 0.22f - strike * 0.3f;   // rises on the charge, drops on the strike
            Off(iBody, 0f, bob - rec * 0.002f, 0f);
            float lean = leanS.Step(Mathf.Clamp(lvel.z * 2f, -4f, 8f) + (e ? -prep * 6f + strike * 10f : prep * 4f)
                + o * 12f, 1.6f, 0.6f, dt);
            Rot(iBody, lean, 0f, sway + Mathf.Sin(t * 0.9f + seed) * 2f);

            // At full charge the halo target spins at 545 deg/s. The wrapped angle times prep
            // feeds a spring, so a drop in prep eases it back instead of snapping.
            float baseSpin = 25f + (e ? prep * 520f : 0f) - o * 25f;
            spinAngle += baseSpin * dt;
            float spin = haloSpin.Step(
                Mathf.Sin(t * 0.6f + seed) * 6f + (e ? Mathf.Repeat(spinAngle, 360f) * prep : 0f),
                2f, 0.7f, dt);
            Rot(iHalo, o * -18f, 0f, spin);
            Rot(iCore, 0f, t * 40f + seed * 30f, 0f);
            Off(iCore, 0f, Mathf.Sin(t * 2f + seed) * 0.03f, 0f);

            // Pendants swing with motion and fold when open or stunned.
            float push = turn * 0.02f + lvel.x * 2f;
            float occ = Mathf.Max(o, st * 0.5f);
            Rot(iPendR, Mathf.Lerp(0f, -30f, occ), 0f, pendS0.Step(Mathf.Sin(t * 1.4f + seed) * 8f + push, 1.4f, 0.4f, dt));
            Rot(iPendC, Mathf.Lerp(act == 1 ? -prep * 24f + strike * 30f : 0f, 35f, occ), 0f,
                pendS1.Step(-Mathf.Sin(t * 1.4f + seed) * 5f + push, 1.2f, 0.4f, dt));
            Rot(iPendL, Mathf.Lerp(0f, -25f, occ), 0f, pendS2.Step(Mathf.Sin(t * 1.6f + seed + 1f) * 10f + push, 1.5f, 0.4f, dt));

            // Grips move with the charge and strike.
            float ge = e ? prep : prep * 0.4f, gef = e ? strike : 0f;
            Off(iGripR, ge * 0.45f - gef * 0.55f, Mathf.Sin(t * 1.7f + seed) * 0.05f + ge * 0.25f, -gef * 0.2f);
            Rot(iGripR, 0f, 0f, -ge * 25f + gef * 30f);
            Off(iGripL, -ge * 0.45f + gef * 0.55f, Mathf.Sin(t * 1.7f + seed + 2f) * 0.05f + ge * 0.25f, -gef * 0.2f);
            Rot(iGripL, 0f, 0f, ge * 25f - gef * 30f);

            // Satellites orbit faster while charging.
            float sw = t * (0.5f + (e ? prep * 3f : 0f)) + seed;
            Orbit(iSatR, sw);
            Orbit(iSatL, sw + 2.1f);
            Orbit(iSatB, sw + 4.2f);

            Core(0.45f + Mathf.Sin(t * 2.6f + seed) * 0.1f + (e ? prep * 0.55f : prep * 0.2f) + strike * 0.2f - o * 0.3f);
            if (iCore >= 0) piv[iCore].localScale = Vector3.one * (1f + prep * 0.15f + Mathf.Sin(t * 2.6f + seed) * 0.04f);
        }

        // Satellite orbit around the parent's y axis at the rest radius, with a small bob
        // and tumble on top of the rest rotation.
        void Orbit(int i, float a)
        {
            if (i < 0) return;
            Vector3 r = restP[i];
            // Radius and start angle come from the rest position in the xz plane, so a satellite
            // resting on the axis has radius 0 and only bobs.
            float radius = new Vector2(r.x, r.z).magnitude;
            float ang = Mathf.Atan2(r.z, r.x);
            piv[i].localPosition = new Vector3(Mathf.Cos(ang + a * 0.6f) * radius, r.y + Mathf.Sin(a * 1.3f) * 0.06f * s,
                Mathf.Sin(ang + a * 0.6f) * radius);
            piv[i].localRotation = restR[i] * Quaternion.Euler(a * 40f, a * 25f, 0f);
        }

        void Executioner(float dt, float prep, float strike, float o, float st, float rec, float sway)
        {
            float m = Mathf.Clamp01(speedNow / 3.2f);
            phase += dt * (1.5f + speedNow * 1.2f);
            float w = Mathf.Sin(phase);
            // In act 2 the arms carry the charge and strike, the body and blade only a little.
            bool e = act == 2;
            float prepB = e ? prep * 0.3f : prep;
            float hit = e ? 0f : Mathf.Max(strike, o);
            float cl = e ? prep : prep * 0.35f;
            float cs = e ? strike : 0f;
            float lean = leanS.Step(m * 3f + hit * 9f + cs * 6f - prepB * 4f + rec * 0.3f, 1.8f, 0.6f, dt);
            float bob = -hit * 0.14f - st * 0.12f - Mathf.Abs(w) * 0.04f * m + Mathf.Sin(t * 1.1f + seed) * 0.02f;
            Off(iBody, 0f, bob, 0f);
            Off(iLegR, 0f, -bob * 0.6f, 0f); Off(iLegL, 0f, -bob * 0.6f, 0f);
            Rot(iBody, lean, -turn * 0.008f + (cs - cl) * 14f, sway + w * 2f * m);
            float stride = w * 18f * m;
            Rot(iLegR, stride - hit * 8f, 0f, 0f);
            Rot(iLegL, -stride - hit * 8f, 0f, 0f);
            Rot(iKneeR, Mathf.Max(0f, -w) * 22f * m + hit * 14f + st * 10f, 0f, 0f);
            Rot(iKneeL, Mathf.Max(0f, w) * 22f * m + hit * 14f + st * 10f, 0f, 0f);
            // Blade rises with the charge and drops on the hit.
            float brace = Mathf.Sin(t * 1.6f + seed) * 0.035f + prepB * 0.55f - hit * 1.75f;
            Off(iBlade, 0f, brace, hit * 0.1f);
            Rot(iBlade, -prepB * 6f + hit * 4f, 0f, 0f);
            float armK = w * 10f * m;
            Rot(iArmR, armK - 4f + cl * 30f - cs * 70f, cl * 25f - cs * 45f, -cl * 10f);
            Rot(iArmL, -armK - 4f + cl * 30f - cs * 70f, -cl * 25f + cs * 45f, cl * 10f);
            Rot(iElbowR, -cl * 30f + cs * 10f + Mathf.Sin(t * 1.2f + seed) * 3f, 0f, 0f);
            Rot(iElbowL, -cl * 30f + cs * 10f + Mathf.Sin(t * 1.2f + seed + 1f) * 3f, 0f, 0f);
            Rot(iHead, Mathf.Sin(t * 0.8f + seed) * 4f + prepB * 6f + st * 15f, Mathf.Sin(t * 0.5f + seed) * 14f * (1f - prep), sway);
            Off(iCrown, 0f, prepB * 0.06f, 0f);       // crown lifts with the charge
            Rot(iCrown, 0f, 0f, Mathf.Sin(t * 0.7f + seed) * 2f);
            Core(0.4f + Mathf.Sin(t * 2.2f + seed) * 0.1f + prepB * 0.6f + strike * 0.2f - o * 0.15f);
            if (iCore >= 0) piv[iCore].localScale = Vector3.one * (1f + prepB * 0.18f + Mathf.Sin(t * 2.2f + seed) * 0.04f);
        }

        // --- Death: pieces break off, the core shatters, the body collapses ---
        void Death(float dt)
        {
            if (!deathInit) DeathInit();
            // The collapse eases in over 0.9 s of deathT.
            float ease = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(deathT / 0.9f));
            // The core holds full glow for the first 0.12 s, then shatters once; shattered blocks
            // any repeat.
            if (!shattered && deathT >= 0.12f) Shatter();
            if (shattered) Core(0f);
            else Core(1f);   // full glow until the core shatters
            // Broken pieces fly, fall and bounce on a floor just above the root.
            for (int i = 0; i < breakIdx.Length; i++)
            {
                int pi = breakIdx[i];
                // The `!piv[pi]` check skips pieces whose objects were destroyed.
                if (pi < 0 || !piv[pi]) continue;
                Transform tr = piv[pi];
                Vector3 lp = tr.localPosition + breakVel[i] * dt;
                // Gravity is 15 units/s² in root-local space and is applied after the position
                // step.
                breakVel[i].y -= 15f * dt;
                // On reaching the floor a piece keeps 45% of its horizontal speed, bounces with
                // 20% of its fall speed, and its spin is halved.
                if (lp.y < 0.06f * s)
                {
                    lp.y = 0.06f * s;
                    breakVel[i] = new Vector3(breakVel[i].x * 0.45f, Mathf.Abs(breakVel[i].y) * 0.2f, breakVel[i].z * 0.45f);
                    breakSpin[i] *= 0.5f;
                }
                tr.localPosition = lp;
                tr.localRotation = Quaternion.Euler(breakSpin[i] * dt) * tr.localRotation;
            }
            switch (kind)
            {
                case EnemyKind.RiftBastion:
                    Off(iBody, 0f, -0.55f * ease, 0f); Rot(iBody, 28f * ease, 0f, 10f * ease);
                    Rot(iLegR, -40f * ease, 0f, 18f * ease); Rot(iLegL, -35f * ease, 0f, -16f * ease);
                    Rot(iArmR, 20f * ease, 0f, 40f * ease); Rot(iArmL, 15f * ease, 0f, -45f * ease);
                    break;
                case EnemyKind.RiftMaw:
                    Off(iBody, 0f, -0.42f * ease, 0f); Rot(iBody, 8f * ease, 0f, 6f * ease);
                    Rot(iLegFR, 0f, 0f, 55f * ease); Rot(iLegHR, 0f, 0f, 50f * ease);
                    Rot(iLegFL, 0f, 0f, -55f * ease); Rot(iLegHL, 0f, 0f, -50f * ease);
                    break;
                case EnemyKind.RiftHerald:
                    // The Herald resets body and core rotation to rest while its body sinks 0.2.
                    Off(iBody, 0f, -0.2f * ease, 0f); Rot(iBody, 0f, 0f, 0f); Rot(iCore, 0f, 0f, 0f);
                    break;
                default:
                    Off(iBody, 0f, -1.1f * ease, 0f); Rot(iBody, 22f * ease, 0f, -8f * ease);
                    Rot(iLegR, -30f * ease, 0f, 10f * ease); Rot(iLegL, -26f * ease, 0f, -10f * ease);
                    Rot(iKneeR, 75f * ease, 0f, 0f); Rot(iKneeL, 70f * ease, 0f, 0f);
                    Rot(iArmR, 30f * ease, 0f, 25f * ease); Rot(iArmL, 30f * ease, 0f, -25f * ease);
                    break;
            }
        }

        // Detaches the breaking pieces to the root (world pose kept) and launches them
        // away from the body, scaled by the square root of the rig scale.
        void DeathInit()
        {
            deathInit = true;
            // Launch direction is measured from the body pivot in root space; with no body pivot
            // it is measured from a point s above the root.
            Vector3 bodyF = iBody >= 0 ? root.InverseTransformPoint(piv[iBody].position) : Vector3.up * s;
            for (int i = 0; i < breakIdx.Length; i++)
            {
                int pi = breakIdx[i];
                if (pi < 0 || !piv[pi]) continue;
                Transform tr = piv[pi];
                // Reparenting with world pose kept makes the piece's localPosition root-relative,
                // which the floor test in Death relies on.
                tr.SetParent(root, true);
                Vector3 dir = tr.localPosition - bodyF;
                dir.y = 0f;
                // Pieces almost directly above the body get a seed-based direction so normalising
                // does not produce a zero vector.
                if (dir.sqrMagnitude < 0.01f) dir = new Vector3(Mathf.Sin(seed + i * 2.1f), 0f, Mathf.Cos(seed + i * 2.1f));
                dir.Normalize();
                // The Herald's pieces get a lower upward launch.
                float gravity = kind == EnemyKind.RiftHerald ? 1.2f : 3.2f;
                // Speed scales with √s, with s floored at 0.5. Example: at s = 4, i = 1 gives
                // horizontal 2.2 × 2 = 4.4 and upward (3.2 + 1.1) × 2 = 8.6 for non-Herald kinds.
                breakVel[i] = (dir * (1.6f + (i % 3) * 0.6f) + Vector3.up * (gravity + (i % 2) * 1.1f)) * Mathf.Sqrt(Mathf.Max(0.5f, s));
                breakSpin[i] = new Vector3(Mathf.Sin(seed * 3f + i) * 260f, Mathf.Cos(seed * 2f + i) * 180f, Mathf.Sin(seed + i * 1.7f) * 220f);
            }
        }

        // Core turns to the dead material and hides, with a flash, a burst and shard debris.
        void Shatter()
        {
            shattered = true;
            for (int i = 0; i < coreN; i++) if (coreR[i])
            {
                coreMats[i][coreSlot[i]] = RiftArt.CoreDead;
                coreR[i].sharedMaterials = coreMats[i];
            }
            // The core pivot is hidden, but its position is still read on the next line for the
            // effects.
            if (iCore >= 0 && piv[iCore]) piv[iCore].gameObject.SetActive(false);
            Vector3 at = iCore >= 0 && piv[iCore] ? piv[iCore].position : transform.position + Vector3.up * s;
            // Shards use the rig's ground height as their floor.
            float bottom = transform.position.y;
            ImpactFlash.Spawn(at, RiftArt.Violet, 1.3f * Mathf.Max(1f, s), 0.14f, false);
            Fx.Burst(at, RiftArt.Violet, 14, 6f, 0.12f, 0.5f, 0.6f);
            Material shardMat = RiftArt.CoreMat(5);
            // Fewer shards are spawned when touch controls are active.
            int n = TouchControls.Active ? 5 : 8;
            for (int i = 0; i < n; i++)
            {
                // Shards are spread evenly around the circle starting at the seed angle: 8 shards
                // are spaced about 0.785 radians apart.
                float ang = seed + i * 6.2832f / n;
                float sz = (0.10f + (i % 3) * 0.04f) * Mathf.Max(1f, s);
                Debris.Spawn(at, new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (2.5f + (i % 2) * 1.5f) + Vector3.up * (3.5f + (i % 3)), new Vector3(sz, sz * 1.8f, sz),
                    Debris.Shape.Shard, shardMat, Color.white, 1.3f, bottom, false);
            }
        }
    }
}
