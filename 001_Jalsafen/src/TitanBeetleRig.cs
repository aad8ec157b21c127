using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// A giant horned beetle whose horn, claws and wing cases can be broken off one by one.
    /// Each break happens once and stays, and the stumps glow once anything is broken.
    /// </summary>
    public class TitanBeetleRig : FluidRig
    {
        private Transform body, head, horn, clawL, clawR, elyL, elyR;
        private readonly Transform[] legs = new Transform[6];
        private Spring leanP, twist, recoil, lift, stomp;
        private Material stump;
        private float phase;
        /// <summary>Bit0 horn, bit1 left claw, bit2 right claw, bit3 wings. Set by the fight; Animate applies each break once.</summary>
        public int broken;
        /// <summary>
        /// The bits already applied, so each break runs once even though Animate runs every frame.
        /// </summary>
        private int shownBroken;
        public static TitanBeetleRig Build(Transform parent, float scale)
        {
            GameObject root = new GameObject("TitanBeetleRig"); root.transform.SetParent(parent, false);
            TitanBeetleRig rr = root.AddComponent<TitanBeetleRig>(); rr.s = scale;
            float m = scale;
            Material    husk = Art.Mat("rock", Art.Hex("e8dcc0")), wing = HiveKit.Resin();
            Material    shell = HiveKit.Chitin(Art.Hex("3a2412")), eye = HiveKit.GlowM(Art.Hex("ffb040"), 2.6f);
            // A runtime material of its own, so `broken` has something to make glow.
            rr.stump = new Material(HiveKit.GlowM(Art.Hex("ff9a30"), 0f));

            rr.root = CreatureRig.Pivot(root.transform, Vector3.zero, "root");
            rr.body = CreatureRig.Pivot(rr.root, new Vector3(0f, 1.5f, 0f) * m, "body");
            // A real domed beetle back (MeshBuilder, 32 sides), not boxes.
            MeshBuilder cb = new MeshBuilder().Tex(32);
            // The fixed seed gives the same carapace shape every time the rig is built.
            cb.Blob(Vector3.zero, new Vector3(1.4f, 0.9f, 1.8f) * m, 9901, 0.08f, true);
            Mesh body = cb.Build("titanBody");
            Art.MeshObject("carapace", body, shell, rr.body, Vector3.zero, true);
            // Plate stripes down the back, alternating sides.
            for (int i = 0; i < 7; i++)
                    FluidRig.Box(rr.body, new Vector3((i % 2 == 0 ? -1f : 1f) * 0.4f, 0.75f, 1.2f - i * 0.4f) * m, new Vector3(0.3f, 0.2f, 0.28f) * m, husk, false);
            // The elytra: a domed case each, hinged above the back, with a ridge along the top.
            rr.elyL = CreatureRig.Pivot(rr.body, new Vector3(-0.05f, 0.7f, 0.6f) * m, "elyL");
            rr.elyR = CreatureRig.Pivot(rr.body, new Vector3(0.05f, 0.7f, 0.6f) * m, "elyR");
            foreach (Transform ely in new[] { rr.elyL, rr.elyR })
            {
                int side = ely == rr.elyL ? -1 : 1;
                MeshBuilder eb = new MeshBuilder().Tex(32);
                // Each side has its own seed (9909, 9911), so the two cases are not mirror copies.
                eb.Blob(Vector3.zero, new Vector3(0.75f, 0.4f, 1.6f) * m, 9910 + side, 0.06f, true);
                Art.MeshObject("elytron", eb.Build("elytron" + side), wing, ely, new Vector3(side * 0.7f, 0.05f, -1.1f) * m, true);
                FluidRig.Box(ely, new Vector3(side * 0.7f, 0.35f, -1.1f) * m, new Vector3(0.12f, 0.08f, 2.2f) * m, husk, false);
            }
            // The weak point: an unarmoured stripe, which glows once the beetle is broken.
            FluidRig.Box(rr.body, new Vector3(0f, 0.5f, -0.8f) * m, new Vector3(0.7f, 0.12f, 1.3f) * m, rr.stump, false);

            rr.head = CreatureRig.Pivot(rr.body, new Vector3(0f, 0.15f, 1.75f) * m, "head");
            FluidRig.Box(rr.head, Vector3.zero, new Vector3(1f, 0.75f, 0.8f) * m, husk, true);
            // A pair of glowing eyes either side of the face.
            foreach (int side in new[] { -1, 1 })
                FluidRig.Box(rr.head, new Vector3(side * 0.42f, 0.1f, 0.35f) * m, new Vector3(0.14f, 0.12f, 0.08f) * m, eye, false);
            // The horn: six stacked, narrowing boxes, each at its own tilt.
            rr.horn = CreatureRig.Pivot(rr.head, new Vector3(0f, 0.3f, 0.35f) * m, "horn");
            for (int i = 0; i < 6; i++)
                FluidRig.Box(rr.horn, new Vector3(0f, i * 0.28f, 0.2f + i * 0.12f) * m, new Vector3(0.36f - i * 0.04f, 0.32f, 0.36f - i * 0.04f) * m, i % 2 == 0 ? husk : wing, true).localRotation = Quaternion.Euler(-30f + i * 6f, 0f, 0f);
            // The horn stump sits on the head at the horn pivot, outside the horn, so it stays
            // when the horn is hidden.
            FluidRig.Box(rr.head, new Vector3(0f, 0.3f, 0.35f) * m, new Vector3(0.3f, 0.3f, 0.3f) * m, rr.stump, false);

            // The claws. Each gets its own stump so the hole reads as a wound rather than just
            // a missing part.
            rr.clawL = CreatureRig.Pivot(rr.head, new Vector3(-0.55f, -0.2f, 0.3f) * m, "clawL");
            rr.clawR = CreatureRig.Pivot(rr.head, new Vector3(0.55f, -0.2f, 0.3f) * m, "clawR");
            foreach (Transform cl in new[] { rr.clawL, rr.clawR })
            {
                int s = cl == rr.clawL ? -1 : 1;
                FluidRig.Box(cl, new Vector3(s * 0.1f, 0f, 0.45f) * m, new Vector3(0.32f, 0.3f, 0.9f) * m, shell, true);
                FluidRig.Box(cl, new Vector3(s * 0.05f, 0f, 1f) * m, new Vector3(0.28f, 0.2f, 0.6f) * m, husk, true).localRotation = Quaternion.Euler(0f, s * -30f, 0f);
                // The stump is a child of the claw pivot and shares its material with no other
                // claw part, which is how the break below tells it apart.
                FluidRig.Box(cl, new Vector3(0f, 0f, 0.1f) * m, new Vector3(0.3f, 0.3f, 0.3f) * m, rr.stump, false);
            }
            // Six legs, three a side.
            for (int i = 0; i < 6; i++)
            {
                int side = i % 2 == 0 ? -1 : 1;
                // i / 2 is integer division, so legs pair up by row: 0 and 1 at z 0.9, 2 and 3 at
                // 0, 4 and 5 at -0.9.
                rr.legs[i] = HiveKit.Leg(rr.body, new Vector3(side * 1f, -0.4f, 0.9f - i / 2 * 0.9f), 2.2f, side, m, shell, husk);
            }
            return rr;
        }
        protected override void Animate(float dt)
        {
            if (dt <= 0) { Prewarm(); return; }
            Track(dt);

            // Broken parts stay broken, applied once.
            if (broken != shownBroken)
            {
                // Only bits newly set since the last applied state; a bit already applied, or
                // cleared, does nothing here.
                int now = broken & ~shownBroken; shownBroken = broken;
                if ((now & 1) != 0) horn.gameObject.SetActive(false);
                // The claw goes but its stump stays.
                if ((now & 2) != 0) foreach (Transform k in clawL) if (k.GetComponent<Renderer>() && k.GetComponent<Renderer>().sharedMaterial != stump) k.gameObject.SetActive(false);
                if ((now & 4) != 0) foreach (Transform k in clawR) if (k.GetComponent<Renderer>() && k.GetComponent<Renderer>().sharedMaterial != stump) k.gameObject.SetActive(false);
                // The wing cases go, revealing the weak point beneath them.
                if ((now & 8) != 0) { elyL.gameObject.SetActive(false); elyR.gameObject.SetActive(false); }
                }
            // All stumps share one material, so any single break lights every stump and the weak
            // point together.
            if (stump) stump.SetColor("_EmissionColor", new Color(2.6f, 1.1f, 0.2f) * (broken != 0 ? 0.8f + Mathf.Sin(t * 5f) * 0.3f : 0f));

            // Tipping over on its back is the unambiguous read for a kill.
            if (deadPose)
            {
                // The fall takes 1.2 seconds and eases in and out; legs keep kicking but fade to
                // still as d reaches 1.
                float d = Mathf.SmoothStep(0f, 1f, deathT / 1.2f);
                body.localPosition = new Vector3(0f, Mathf.Lerp(1.5f, 0.6f, d), 0f) * s;
                body.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(0f, 175f, d));
                for (int i = 0; i < 6; i++) legs[i].localRotation = Quaternion.Euler(Mathf.Sin(deathT * 10f + i) * 25f * (1f - d), 0f, 0f);
                return;
            }
            // Speed 3.5 and above counts as full stride; flight is clamped so values past 1 add no
            // more lift.
            float prep = Preparation, strike = StrikeWeight, z = UnityEngine.Mathf.Clamp01(speedNow / 3.5f), flying = UnityEngine.Mathf.Clamp01(flight);
            // The stride quickens with speed: 1.6 radians a second when still, 6.15 at 3.5.
            phase += dt * (1.6f + speedNow * 1.3f);
            if (flinch > 0.95f) recoil.Kick(-25f);
            float rb = recoil.Step(0f, 2.4f, 0.4f, dt);

            // The gait: the two sides alternate, each pair of legs a little behind the one in
            // front. The body bobs once per half stride and rises when it flies.
            float stp = stomp.Step(Mathf.Abs(Mathf.Sin(phase)) * 0.08f * z + flying * 1.6f, 3f, 0.5f, dt);
            body.localPosition = new Vector3(0f, 1.5f + stp, 0f) * s;
            body.localRotation = Quaternion.Euler(
                leanP.Step(Mathf.Clamp(lvel.z, -4f, 8f) + rb - prep * 10f + strike * 14f, 1.2f, 0.55f, dt),
                twist.Step(Mathf.Sin(phase) * 4f * z, 1.4f, 0.6f, dt),
                Mathf.Sin(phase) * 2f * z);
            for (int i = 0; i < 6; i++)
            {
                // Odd legs run half a cycle behind even ones, and each row back adds 0.6 radians
                // of lag.
                float p = phase + (i % 2 == 0 ? 0f : Mathf.PI) + i / 2 * 0.6f;
                // The outward lift uses only the positive half of the cosine, so legs rise on the
                // swing and stay flat on the stance.
                legs[i].localRotation = Quaternion.Euler(Mathf.Sin(p) * 22f * z + flying * 30f, 0f, Mathf.Max(0f, Mathf.Cos(p)) * 10f * z * (i % 2 == 0 ? -1 : 1));
            }
            head.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.5f) * 4f - prep * 20f + strike * 25f, Mathf.Sin(t * 0.3f) * 10f, 0f);
            float brace = Mathf.Max(prep, strike);
            clawL.localRotation = Quaternion.Euler(0f, Mathf.Lerp(10f, -40f, prep) + strike * 70f, 0f);
            clawR.localRotation = Quaternion.Euler(0f, Mathf.Lerp(-10f, 40f, prep) - strike * 70f, 0f);
            // The wing cases lift out when it flies, and a little while it braces.
            float fly = lift.Step(Mathf.Max(flying, brace * 0.3f), 3f, 0.5f, dt);
            elyL.localRotation = Quaternion.Euler(-fly * 35f, 0f, -fly * 50f);
            elyR.localRotation = Quaternion.Euler(-fly * 35f, 0f, fly * 50f);
        }
    }
}
