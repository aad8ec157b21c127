/*
 * Builds two creature rigs out of boxes and meshes, then animates them each frame. Each static
 * Build makes a GameObject, adds the component, and hangs a tree of pivots under a root. It
 * attaches geometry to those pivots and keeps the pivots, springs and materials in fields for
 * Animate. Animate prewarms when dt is zero or negative and otherwise calls Track. It then either
 * plays the death pose and returns, or blends walking, preparation, strike, flinch recoil and
 * casting into rotations. The colossus hides its box core under scattered bee meshes, and the
 * assembler carries four arms, four legs, two antenna chains, wings and a glowing resin glob.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// 群れで形作られた巨像。
    /// 箱の芯に蜂を散らした本体・頭・人型の腕。準備で腕を上げ、打撃で振り切る。
    /// 倒れた姿では蜂が散って形が解ける。
    public class SwarmColossusRig : FluidRig
    {
        /// <summary>
        /// bees, slots and scatter are parallel lists: entry i of each belongs to the same bee.
        /// scatterTo adds to all three together, and Animate reads scatter by the bee index, so the
        /// lists must stay the same length.
        /// </summary>
        readonly List<Transform> bees = new List<Transform>();
        readonly List<Transform> slots = new List<Transform>();
        readonly List<Vector3> scatter = new List<Vector3>();
        Transform body, head, shL, shR, elL, elR;
        Spring leanP, twist, armR, armL, recoil;
        Material eyes;
        float phase;
        /// <summary>
        /// Static, so every colossus shares one mesh, built on first use.
        /// </summary>
        static Mesh beeMesh; // 蜂一匹ぶんの共有メッシュ

        public static SwarmColossusRig Build(Transform parent, Color fur, Color eye, float scale)
        {
            var go = new GameObject("SwarmColossusRig"); go.transform.SetParent(parent, false);
            var r = go.AddComponent<SwarmColossusRig>(); r.s = scale; float s = scale;
            Material mFur = HiveKit.Fur(fur);
            Material mDark = Art.Mat("white", Art.Hex("24160c"), null, 0.05f);
            Material mBeeD = Art.Mat("white", Art.Hex("3a2008"), new Color(0.12f,0.05f,0), 0.05f);
            // Copying the material gives each rig its own eye material, so the emission set in
            // Animate does not change other users of the glow material.
            r.eyes = new Material(HiveKit.GlowM(eye, 3f));
            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            r.body = CreatureRig.Pivot(r.root, new Vector3(0,2.2f,0)*s, "body");
            // 蜂の下にある本体の芯
            FluidRig.Box(r.body, new Vector3(0,0.1f,0)*s, new Vector3(0.9f,1.1f,0.6f)*s, mBeeD);
            FluidRig.Box(r.body, new Vector3(0,-1.0f,0)*s, new Vector3(0.6f,0.6f,0.5f)*s, mBeeD);
            r.head = CreatureRig.Pivot(r.body, new Vector3(0,0.95f,0.25f)*s, "head");
            FluidRig.Box(r.head, Vector3.zero, new Vector3(0.6f,0.5f,0.55f)*s, mBeeD); // 頭の芯
            for (int q=-1;q<=1;q+=2) FluidRig.Box(r.head, new Vector3(q*0.17f,0.02f,0.36f)*s, new Vector3(0.2f,0.1f,0.06f)*s, r.eyes); // 目の帯
            r.shL = CreatureRig.Pivot(r.body, new Vector3(-0.85f,0.55f,0)*s, "shL");
            r.shR = CreatureRig.Pivot(r.body, new Vector3(0.85f,0.55f,0)*s, "shR");
            r.elL = CreatureRig.Pivot(r.shL, new Vector3(0,-0.9f,0)*s, "elL");
            r.elR = CreatureRig.Pivot(r.shR, new Vector3(0,-0.9f,0)*s, "elR");
            foreach (var t in new[]{r.shL,r.shR}) FluidRig.Box(t, new Vector3(0,-0.45f,0)*s, new Vector3(0.45f,0.85f,0.45f)*s, mBeeD);
            foreach (var t in new[]{r.elL,r.elR}) { FluidRig.Box(t, new Vector3(0,-0.45f,0)*s, new Vector3(0.4f,0.8f,0.4f)*s, mBeeD); FluidRig.Box(t, new Vector3(0,-0.95f,0.05f)*s, new Vector3(0.62f,0.55f,0.6f)*s, mBeeD); }
            // 蜂：各部位の範囲に散らして置く
            Mesh mesh = BeeMesh();
            // For each of n bees it makes a slot under the part at c plus a random offset within
            // ±half on each axis, both scaled by s. The bee sits at the slot's origin, so Animate
            // can move it locally around the slot. Example: the first body call with s=1 gives x
            // in [-0.75,0.75] and y in [-0.65,0.85].
            System.Action<Transform,Vector3,Vector3,int> scatterTo = (part, c, half, n) => {
                for (int i=0;i<n;i++) {
                    var slot = new GameObject("slot").transform; slot.SetParent(part,false);
                    slot.localPosition = c*s + new Vector3(Random.Range(-half.x,half.x),Random.Range(-half.y,half.y),Random.Range(-half.z,half.z))*s;
                    var b = Art.MeshObject("swarmBee", mesh, new[]{mFur,mDark}, slot, Vector3.zero, false).transform;
                    b.localScale = Vector3.one*s*Random.Range(1.5f,2.1f); b.localRotation=Quaternion.Euler(0,Random.value*360,0);
                    // A random unit direction per bee, used only by the death pose as the
                    // direction it flies off.
                    r.slots.Add(slot); r.bees.Add(b); r.scatter.Add(Random.onUnitSphere);
                }
            };
            scatterTo(r.body, new Vector3(0,0.1f,0), new Vector3(0.75f,0.75f,0.5f), 46);
            scatterTo(r.body, new Vector3(0,-1.0f,0), new Vector3(0.5f,0.45f,0.4f), 18);
            scatterTo(r.head, Vector3.zero, new Vector3(0.34f,0.3f,0.3f), 14);
            scatterTo(r.shL, new Vector3(0,-0.45f,0), new Vector3(0.25f,0.45f,0.25f), 8);
            scatterTo(r.shR, new Vector3(0,-0.45f,0), new Vector3(0.25f,0.45f,0.25f), 8);
            scatterTo(r.elL, new Vector3(0,-0.7f,0), new Vector3(0.3f,0.55f,0.3f), 12);
            scatterTo(r.elR, new Vector3(0,-0.7f,0), new Vector3(0.3f,0.55f,0.3f), 12);
            // Two 9-bee leg clusters at x=±0.32; with the calls above this makes 136 bees in all.
            for (int q=-1;q<=1;q+=2) scatterTo(r.body, new Vector3(q*0.32f,-1.6f,0), new Vector3(0.22f,0.5f,0.22f), 9);
            return r;
        }

        public static Mesh BeeMesh()
        {
            // Unity's bool check on the cached mesh: once built, later calls return it.
            if (beeMesh) return beeMesh;
            var mb = new MeshBuilder().Tex(16);
            // Submesh 0 holds the main body box and submesh 1 holds the two extra boxes; Build
            // passes the materials in the same order, fur then dark.
            mb.Sub(0); mb.Box(new Vector3(0,0,-0.03f), new Vector3(0.14f,0.12f,0.2f));
            mb.Sub(1); mb.Box(new Vector3(0,0,-0.04f), new Vector3(0.15f,0.13f,0.04f)); mb.Box(new Vector3(0,0,0.1f), new Vector3(0.1f,0.1f,0.08f));
            return beeMesh = mb.Build("swarmBee");
        }

        protected override void Animate(float dt)
        {
            if (dt <= 0) { Prewarm(); return; }
            Track(dt);

            if (deadPose) {
                // 倒れた姿：蜂が剝がれて舞い上がり、形が溶ける
                float u = Mathf.Clamp01(deathT/1.2f);
                for (int i=0;i<bees.Count;i++) {
                    bees[i].localPosition = scatter[i]*u*4f + Vector3.up*Mathf.Sin(u*Mathf.PI)*1.5f;
                    // The u² curve makes the shrink slow at first: at u=0.5 the factor is 0.7525.
                    bees[i].localScale = Vector3.one*s*Mathf.Lerp(1, 0.01f, u*u);
                }
                // The eye glow is switched off once dead.
                if (eyes) eyes.SetColor("_EmissionColor", Color.black);
                return;
            }

            // moving reaches 1 at a speed of 4 or more and scales every walking motion below.
            float prep = Preparation, strike = StrikeWeight, moving = Mathf.Clamp01(speedNow/4);
            // phase runs faster with speed and drives the stride bob, the sway and the arm swing.
            phase += dt*(1.6f + speedNow);
            // A flinch above 0.95 kicks the recoil spring; its output rc is added to the lean
            // target.
            if (flinch > 0.95f) recoil.Kick(-40f);
            float rc = recoil.Step(0f, 2.6f, 0.4f, dt);

            // Idle breathing plus a stride bounce; |sin| gives two bumps per phase cycle, and only
            // while moving.
            body.localPosition = new Vector3(0, 2.2f + Mathf.Sin(t*1.2f)*0.1f + Mathf.Abs(Mathf.Sin(phase))*0.12f*moving, 0)*s;
            // The velocity part is clamped to [-6,14]; preparation adds up to 8° and the strike
            // takes away up to 14°.
            float lean = leanP.Step(Mathf.Clamp(lvel.z*2f, -6, 14) + rc + prep*8 - strike*14, 1.4f, 0.5f, dt);
            // Preparation winds the torso to 35° and the strike swings it 40° the other way.
            float tw = twist.Step(prep*35f - strike*40, 2f, 0.5f, dt);
            body.localRotation = Quaternion.Euler(lean, tw, Mathf.Sin(phase)*4f*moving);
            // The head turns back by half the twist, so it follows the torso less.
            head.localRotation = Quaternion.Euler(10 + Mathf.Sin(t*0.7f)*6f, -tw*0.5f, 0);
            // 大振りの腕：準備で腕を上げ、打撃で振り切る
            shR.localRotation = Quaternion.Euler(armR.Step(Mathf.Lerp(-10 + Mathf.Sin(phase)*25*moving, -110, prep) + strike*40 - strike*0, 2.2f, 0.45f, dt), 0, Mathf.Lerp(10, 40, prep) - strike*30);
            // The elbow is set directly with no spring, so it snaps with prep and strike.
            elR.localRotation = Quaternion.Euler(Mathf.Lerp(-20, -90, prep) + strike*85, 0, 0);
            // The left arm uses the opposite sign of the sine, so it swings against the right.
            shL.localRotation = Quaternion.Euler(armL.Step(-10 - Mathf.Sin(phase)*25*moving - strike*20, 2f, 0.5f, dt), 0, -10);
            elL.localRotation = Quaternion.Euler(-25, 0, 0);

            // 蜂：各自の位置のまわりで揺れ、準備と打撃で揺れ幅が広がる
            float frillR = 0.12f + prep*0.1f + strike*0.2f;
            for (int i = 0; i < bees.Count; i++) {
                // i%5 gives each bee one of five speeds (7–11) and i*1.7 shifts its start, so
                // neighbours do not move together.
                float k = t*(7 + i%5) + i*1.7f;
                bees[i].localPosition = new Vector3(Mathf.Sin(k), Mathf.Sin(k*1.3f+i), Mathf.Cos(k*0.9f))*frillR;
                // Only every third bee spins; the others keep the yaw they were given in Build.
                if (i%3==0) bees[i].localRotation = Quaternion.Euler(0, k*40, 0);
            }
            if (eyes) eyes.SetColor("_EmissionColor", new Color(3,1.6f,0.3f)*(1 + prep*1.5f + Mathf.Sin(t*4)*0.15f));
        }
    }

    /// 細工役の蜂。背中の台に樹脂の玉を載せ、四本の腕で作業する。
    public class AssemblerRig : FluidRig
    {
        Transform body, head, pack, wingL, wingR;
        /// <summary>
        /// Arm index: even is left and odd is right; 0 and 1 sit higher, 2 and 3 lower.
        /// </summary>
        Transform[] arms = new Transform[4];
        Transform[] legs = new Transform[4];
        FluidRig.Chain antL, antR;
        Spring leanP, recoil;
        Material glob;
        float phase;

        public static AssemblerRig Build(Transform parent, Color fur, float scale)
        {
            var go = new GameObject("AssemblerRig"); go.transform.SetParent(parent, false);
            var r = go.AddComponent<AssemblerRig>(); r.s = scale; float s = scale;
            Material mFur = HiveKit.Fur(fur), mChitin = HiveKit.Chitin(Art.Hex("1e1a2a"));
            Material mLeather = Art.Mat("leather", Art.Hex("7a4a24"));
            Material eyeM = HiveKit.Eye(), wingM = HiveKit.WingMat();
            Material metal = Art.Metal("bronze", Art.Hex("c89a5a"));
            r.glob = HiveKit.Resin();
            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            r.body = CreatureRig.Pivot(r.root, new Vector3(0,0.95f,0)*s, "body");
            FluidRig.Box(r.body, Vector3.zero, new Vector3(0.6f,0.55f,0.55f)*s, mChitin, true);
            FluidRig.Box(r.body, new Vector3(0,-0.12f,0.22f)*s, new Vector3(0.5f,0.6f,0.14f)*s, mLeather, true);
            // 胸前の金属の留め具
            for (int i=0;i<3;i++) FluidRig.Box(r.body, new Vector3(-0.15f+i*0.15f,-0.05f,0.3f)*s, new Vector3(0.06f,0.18f,0.04f)*s, metal, false);

            HiveKit.Abdomen(r.body, new Vector3(0,-0.08f,-0.22f), 0.62f, 0.26f, 4, s, mFur, mChitin, mChitin);
            // 背中の細工台と樹脂の玉
            r.pack = CreatureRig.Pivot(r.body, new Vector3(0,0.34f,-0.18f)*s, "pack");
            MeshBuilder mb = new MeshBuilder().Tex(32);
            mb.Blob(Vector3.zero, new Vector3(0.36f,0.34f,0.32f)*s, 9501, 0.2f, true);
            Art.MeshObject("glob", mb.Build("resinGlob"), r.glob, r.pack, new Vector3(0,0.2f,0)*s);
            FluidRig.Box(r.pack, new Vector3(0,-0.02f,0)*s, new Vector3(0.5f,0.08f,0.42f)*s, mLeather);

            r.head = CreatureRig.Pivot(r.body, new Vector3(0,0.22f,0.36f)*s, "head");
            FluidRig.Box(r.head, Vector3.zero, new Vector3(0.38f,0.34f,0.32f)*s, mChitin, true);
            HiveKit.Eyes(r.head, new Vector3(0.17f,0.04f,0.06f), 0.22f, s, eyeM);
            FluidRig.Box(r.head, new Vector3(0,0.12f,0.12f)*s, new Vector3(0.3f,0.06f,0.1f)*s, Art.Mat("ice", Art.Hex("c8e0f0"), new Color(0.2f,0.25f,0.3f), 0.9f)); // 氷色の帯
            r.antL = FluidRig.Chain.Build(r.head, new Vector3(-0.08f,0.17f,0.1f)*s, 2, 0.14f*s, new Vector3(0.03f,0,0.03f)*s, new[]{mChitin}, false, 2.4f);
            r.antR = FluidRig.Chain.Build(r.head, new Vector3(0.08f,0.17f,0.1f)*s, 2, 0.14f*s, new Vector3(0.03f,0,0.03f)*s, new[]{mChitin}, false, 2.4f);
            // 四本の作業腕
            for (int i=0;i<4;i++) {
                int side = i%2==0?-1:1;
                float y = i<2?0.1f:-0.1f;
                var arm = CreatureRig.Pivot(r.body, new Vector3(side*0.3f, y, 0.16f)*s, "arm"+i);
                FluidRig.Box(arm, new Vector3(0,-0.2f,0.06f)*s, new Vector3(0.07f,0.4f,0.07f)*s, mChitin, true);
                FluidRig.Box(arm, new Vector3(0,-0.42f,0.16f)*s, new Vector3(0.16f,0.025f,0.22f)*s, metal); // 手先の金属板
                r.arms[i] = arm;
            }
            // Leg order is front-left, front-right, back-left, back-right; the side passed on
            // comes from the sign of x.
            Vector3[] legB = {new Vector3(-0.24f,-0.24f,0.12f), new Vector3(0.24f,-0.24f,0.12f), new Vector3(-0.26f,-0.26f,-0.12f), new Vector3(0.26f,-0.26f,-0.12f)};
            for (int i=0;i<4;i++) r.legs[i] = HiveKit.Leg(r.body, legB[i], 0.9f, legB[i].x<0?-1:1, s, mChitin, mFur);
            r.wingL = HiveKit.Wing(r.body, new Vector3(-0.14f,0.3f,-0.1f), 0.5f, 0.24f, -1, s, wingM);
            r.wingR = HiveKit.Wing(r.body, new Vector3(0.14f,0.3f,-0.1f), 0.5f, 0.24f, 1, s, wingM);
            return r;
        }

        protected override void Animate(float dt)
        {
            if (dt <= 0) { Prewarm(); return; }
            Track(dt);

            if (deadPose) {
                // SmoothStep over 0.6 s of deathT lowers the body from 0.95 to 0.35 while it rolls
                // to -95°.
                float k = Mathf.SmoothStep(0f, 1f, deathT/0.6f);
                body.localPosition = new Vector3(0, Mathf.Lerp(0.95f,0.35f,k), 0)*s;
                body.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(0, -95f, k));
                return;
            }

            // cast is clamped to 0..1 and blends the walking pose into the working pose
            // throughout.
            float cast = Mathf.Clamp01(this.cast), prep = Preparation, strike = StrikeWeight;
            float moving = Mathf.Clamp01(speedNow/4);
            phase += dt*(2.4f + speedNow*1.8f);
            if (flinch > 0.95f) recoil.Kick(-60f);
            float rc = recoil.Step(0f, 3.4f, 0.4f, dt);

            // Casting lowers the body by up to 0.18.
            body.localPosition = new Vector3(0, 0.95f + Mathf.Abs(Mathf.Sin(phase))*0.06f*moving - cast*0.18f, 0)*s;
            body.localRotation = Quaternion.Euler(leanP.Step(Mathf.Clamp(lvel.z*3, -8, 16) + rc + cast*28 + prep*8, 1.8f, 0.5f, dt), 0, Mathf.Sin(phase)*4f*moving);
            for (int i = 0; i < 4; i++) {
                // Legs 0 and 3 (front-left and back-right) share a phase and legs 1 and 2 are half
                // a cycle off, which gives a diagonal gait.
                float a = phase + (i==0 || i==3 ? 0 : Mathf.PI);
                legs[i].localRotation = Quaternion.Euler(Mathf.Sin(a)*30f*moving, 0, 0);
                // 作業中は腕を小刻みに動かす
                float fish = Mathf.Sin(t*7 + i*1.6f);
                // Each arm blends its walking swing (-35 ±20) into a working jitter (-70 ±30) by
                // cast; only the upper pair also takes prep and strike. Example: cast=1, fish=0
                // and no attack gives -70.
                float a2 = Mathf.Lerp(-35 + Mathf.Sin(a)*20*moving, -70 + fish*30, cast) + (i<2 ? prep*-50 + strike*60 : 0);
                // Even arms roll positive and odd arms negative, widening from 10° to 25° as cast
                // rises.
                arms[i].localRotation = Quaternion.Euler(a2, 0, (i%2==0?1:-1)*Mathf.Lerp(10,25,cast));
            }
            // As cast goes to 1, the head tips down to 25° and stops turning side to side.
            head.localRotation = Quaternion.Euler(Mathf.Lerp(Mathf.Sin(t*0.9f)*6, 25, cast), Mathf.Sin(t*0.5f)*20*(1-cast), 0);
            antL.Drive(-25f + cast*30f, -15, 6, 3, t, dt, 0.32f);
            // The right antenna runs half a second behind the left, so the pair does not move in
            // step.
            antR.Drive(-25f + cast*30f, 15, 6, 3, t+0.5f, dt, 0.32f);
            pack.localRotation = Quaternion.Euler(Mathf.Sin(phase)*5f*moving, 0, 0);
            // Wing buzz grows with cast and with the attack weight.
            HiveKit.Buzz(wingL, wingR, t, cast*0.5f + AttackWeight*0.3f, 25);
            // The resin glow brightens up to 3.2 times while casting, with a slow pulse of ±15%.
            if (glob) glob.SetColor("_EmissionColor", new Color(0.32f,0.12f,0.01f)*(1 + cast*2.2f + Mathf.Sin(t*2.6f)*0.15f));
        }
    }
}
