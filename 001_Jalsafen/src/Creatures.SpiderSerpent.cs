/*
 * Builds a spider rig and a serpent rig from generated meshes and primitive parts under a given
 * parent, then poses them in LateUpdate. Each static Build creates the GameObject, adds the
 * component and keeps the transforms it will drive later: body and legs, or segments and head.
 * Other code writes the public fields (move, cast, flinch, hitFreeze, deadPose, emerge), and both
 * animators read them each frame. A pending hitFreeze pauses all motion, deadPose plays a one-way
 * death pose, and otherwise posing happens only on beats that AnimClock.Due approves at a rate
 * from AnimClock.MobRate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Breed-specific creature rigs: spider and serpent.
    /// Each builds its hierarchy at a scale proportional to the mob radius.
    /// </summary>
    public class SpiderRig : MonoBehaviour
    {
        public Transform body;
        public float move, cast;
        public float flinch, hitFreeze;
        public bool deadPose;
        /// <summary>
        /// phase runs the gait cycle every frame, acc collects time since the last posed beat, and
        /// deathT counts time since deadPose was set.
        /// </summary>
        float phase, acc, deathT;
        long beat;
        readonly List<Transform> legs = new List<Transform>();

        /// <summary>
        /// scale multiplies the part offsets and sizes, but the leg yaw angles are fixed, so
        /// proportions hold at any size.
        /// </summary>
        public static SpiderRig Build(Transform parent, Color shell, Color glow, float scale)
        {
            var go = new GameObject("SpiderRig"); go.transform.SetParent(parent, false);
            var r = go.AddComponent<SpiderRig>();
            float s = scale;
            var mShell = Art.Mat("fur", shell, null, 0.05f);
            var mPurple = Art.Mat("cloth", Color.Lerp(shell, Color.black, 0.45f), null, 0.05f);
            var mGlow = Art.Mat("white", glow, new Color(glow.r*2.5f, glow.g*2.5f, glow.b*2.5f), 0.05f);

            // abdomen + thorax are textured mesh objects with an outline
            r.body = HumanoidRig.Pivot("body", go.transform, new Vector3(0f, 0.55f, 0f) * s);
            var abdMb = new MeshBuilder();
            abdMb.Blob(new Vector3(0f, 0.1f, -0.45f) * s, new Vector3(0.45f, 0.38f, 0.55f) * s, 801, 0.1f, true);
            var abd = Art.MeshObject("abdomen", abdMb.Build("abdomen"), mShell, r.body, Vector3.zero, true);
            Art.AddOutline(abd, 0.05f);
            var thMb = new MeshBuilder();
            thMb.Blob(new Vector3(0f, 0f, 0.2f) * s, new Vector3(0.3f, 0.24f, 0.32f) * s, 802, 0.1f, false);
            var th = Art.MeshObject("thorax", thMb.Build("thorax"), mPurple, r.body, Vector3.zero, true);
            Art.AddOutline(th, 0.05f);
            HumanoidRig.Part(r.body, new Vector3(0f, 0.3f, -0.45f) * s, new Vector3(0.22f, 0.04f, 0.3f) * s, mGlow);   // hourglass
            for (int i = 0; i < 4; i++) HumanoidRig.Part(r.body, new Vector3((i-1.5f)*0.07f, 0.08f, 0.5f) * s, new Vector3(0.05f, 0.05f, 0.02f) * s, mGlow); // eyes forward (+z) over the thorax
            // Eight legs are made, four per side. Their z runs from 0.35 to -0.19 times s and
            // their yaw is side*(60 - i*35), so on the +x side the front leg turns 60 degrees and
            // the rear leg -45, fanning them out.
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < 4; i++)
                {
                    var leg = HumanoidRig.Pivot("leg", r.body, new Vector3(side * 0.22f, 0f, 0.35f - i * 0.18f) * s);
                    leg.localRotation = Quaternion.Euler(0f, side * (60 - i * 35), 0f);
                    HumanoidRig.Part(leg, new Vector3(side * 0.28f, 0.1f, 0f) * s, new Vector3(0.5f, 0.07f, 0.07f) * s, mPurple);
                    var tip = HumanoidRig.Part(leg, new Vector3(side * 0.6f, -0.2f, 0f) * s, new Vector3(0.08f, 0.55f, 0.08f) * s, mPurple);
                    tip.transform.localRotation = Quaternion.Euler(0, 0, side * 20);
                    // Order in legs is all -x legs front to back, then all +x legs, and LateUpdate
                    // relies on this order to pick legs by index.
                    r.legs.Add(leg);
                }
            return r;
        }

        void LateUpdate()
        {
            if (hitFreeze > 0f && !deadPose) { hitFreeze -= Time.deltaTime; return; }
            if (deadPose)
            {
                deathT += Time.deltaTime;
                // Floor quantises progress into fifths. At deathT 0.15 progress is 0.5, 2.5 floors
                // to 2, giving 0.4: a 72 degree roll and a lift of 0.16.
                float methodical = Mathf.Floor(Mathf.Clamp01(deathT / 0.3f) * 5f) / 5f;   // flips over in 5 steps over ~0.3s
                transform.localRotation = Quaternion.Euler(0f, 0f, 180f * methodical);
                transform.localPosition = new Vector3(0f, 0.4f * methodical, 0f);
                return;
            }
            // phase advances on skipped frames too, so the gait stays continuous however often the
            // legs are posed.
            acc += Time.deltaTime; phase += Time.deltaTime * 16f * Mathf.Max(0.1f, move);
            float rate = AnimClock.MobRate(transform.position, 15f);
            // Returning before acc is reset lets elapsed time pile up until the next beat is due.
            if (!AnimClock.Due(acc, rate, ref beat, 0.099f)) return;
            acc = 0f;
            // rs grows as fewer beats run: at a rate of 7.5 it is 2, so each beat doubles the
            // shuffle chance and the flinch decay to make up for the missing beats.
            float rs = 15f / rate;
            for (int i = 0; i < legs.Count; i++)
            {
                // Adding PI for odd indices puts neighbouring legs on each side in opposite phase,
                // giving an alternating gait.
                float ph = phase + (i % 2) * Mathf.PI;
                float lift = Mathf.Sin(ph) * 22f * move;
                // Cos is clamped at zero, so the brace only acts during half of each leg's cycle.
                float brace = Mathf.Max(0, Mathf.Cos(ph)) * 16f * move;   // extra upward brace during the stance phase
                // rare random foot shuffle while nearly idle
                float shuffle = (move < 0.05f && Random.value < 0.04f * rs) ? Random.Range(-12f, 12f) : 0f;
                var e = legs[i].localEulerAngles;
                // i % 4 == 0 picks indices 0 and 4, the front leg on each side, which rise while
                // casting. The yaw is read back from the current angles so the fan-out set in
                // Build is kept.
                legs[i].localRotation = Quaternion.Euler(lift * 0.5f - cast * 25f * (i % 4 == 0 ? 1 : 0) - brace + shuffle, e.y, lift);
            }
            // body bobs while walking; flinch tilts it back
            body.localPosition = new Vector3(0f, 0.55f + Mathf.Abs(Mathf.Sin(phase)) * 0.05f * move, 0f);
            body.localRotation = Quaternion.Euler(-cast * 20f - flinch * 10f, Mathf.Sin(phase * 0.5f) * 6f * move, Mathf.Sin(phase) * 3f * move);
            // With rs 1 a flinch of 1 fades in three beats (0.35 per beat).
            flinch = Mathf.MoveTowards(flinch, 0f, 0.35f * rs);
        }
    }

    public class SerpentRig : MonoBehaviour
    {
        public Transform head;
        public float cast, flinch, hitFreeze;
        public bool deadPose;
        readonly List<Transform> segs = new List<Transform>();
        public float emerge = 1f;
        float t, acc, deathT;
        long beat;

        /// <summary>
        /// Passing override materials replaces the default skin and belly materials; null keeps the
        /// defaults.
        /// </summary>
        public static SerpentRig Build(Transform parent, float scale, Material skinOverride = null, Material bellyOverride = null)
        {
            var go = new GameObject("SerpentRig"); go.transform.SetParent(parent, false);
            var r = go.AddComponent<SerpentRig>();
            float s = scale;
            var mSkin = skinOverride ?? Art.Mat("obsidian", Color.white, new Color(0.7f, 0.18f, 0.03f), 0.05f);
            var mLava = bellyOverride ?? Art.Mat("lava", Color.white, new Color(1.6f, 0.6f, 0.15f), 0.05f);
            Transform cur = go.transform;
            // 6 segments, radius shrinking toward the tail. Each is a textured tapered-prism mesh
            // with an emissive spine slit primitive riding along it.
            for (int i = 0; i < 6; i++)
            {
                // Each segment is parented to the previous one 0.42*s above it, so segment
                // rotations add up along the chain and bend the whole body.
                var seg = HumanoidRig.Pivot("seg" + i.ToString(), cur, new Vector3(0f, i == 0 ? 0f : 0.42f * s, 0f));
                // Radius tapers by 0.04*s per segment: 0.42*s at the base down to 0.22*s at the
                // sixth.
                float R = (0.42f - i * 0.04f) * s;
                var segMb = new MeshBuilder().Tex(32);
                segMb.Prism(new Vector3(0f, -0.02f, 0f), R, R * 0.92f, 0.46f * s, 7, i, true);
                var segObj = Art.MeshObject("segMesh", segMb.Build("seg"), mSkin, seg, Vector3.zero, true);
                Art.AddOutline(segObj, 0.05f);
                HumanoidRig.Part(seg, new Vector3(0f, 0.22f, R * 0.9f) * 1f, new Vector3(R * 1.1f, 0.3f * s, 0.06f), mLava);   // lava spine slit
                r.segs.Add(seg);
                cur = seg;
            }
            // The head hangs off the last segment, so it inherits every segment's sway.
            r.head = HumanoidRig.Pivot("head", cur, new Vector3(0f, 0.46f * s, 0f));
            var headMb = new MeshBuilder().Tex(32);
            headMb.Blob(new Vector3(0f, 0.1f, 0.15f) * s, new Vector3(0.38f, 0.28f, 0.5f) * s, 811, 0.12f, false); // snout extends forward (+z)
            var headObj = Art.MeshObject("headMesh", headMb.Build("serpentHead"), mSkin, r.head, Vector3.zero, true);
            Art.AddOutline(headObj, 0.05f);
            var mEye = Art.Mat("white", Art.Hex("ffd04a"), new Color(3f, 1.8f, 0.3f), 0.05f);
            HumanoidRig.Part(r.head, new Vector3(-0.17f, 0.22f, 0.4f) * s, new Vector3(0.08f, 0.06f, 0.06f) * s, mEye);   // two forward-facing gold eye slits (+z)
            HumanoidRig.Part(r.head, new Vector3(0.17f, 0.22f, 0.4f) * s, new Vector3(0.08f, 0.06f, 0.06f) * s, mEye);
            HumanoidRig.Part(r.head, new Vector3(0f, -0.02f, 0.55f) * s, new Vector3(0.3f, 0.06f, 0.2f) * s, mLava);
            for (int side = -1; side <= 1; side += 2)
                HumanoidRig.Part(r.head, new Vector3(side * 0.2f, 0.3f, -0.15f) * s, new Vector3(0.06f, 0.25f, 0.06f) * s, mSkin);   // back spines (-z)
            return r;
        }

        void LateUpdate()
        {
            if (hitFreeze > 0f && !deadPose) { hitFreeze -= Time.deltaTime; return; }
            if (deadPose)
            {
                deathT += Time.deltaTime;
                // At deathT 0.25 melt is 0.5 and vertical scale is halved; the 0.02 floor keeps
                // the scale from reaching zero.
                float melt = Mathf.Clamp01(deathT / 0.5f);   // slump flat ~0.5s
                transform.localScale = new Vector3(1f, Mathf.Max(0.02f, 1f - melt), 1f);
                return;
            }
            t += Time.deltaTime;
            float rate = AnimClock.MobRate(transform.position, 12f);
            acc += Time.deltaTime;
            if (!AnimClock.Due(acc, rate, ref beat, 0.099f)) return;
            acc = 0f;
            float rs = 12f / rate;
            // emerge sets the vertical scale, clamped at 0.02, and is applied only on posed beats,
            // so changes show up at the beat rate.
            transform.localScale = new Vector3(1f, Mathf.Max(0.02f, emerge), 1f);
            // sine-weaving segments + head dip toward the foe when casting
            for (int i = 0; i < segs.Count; i++)
                segs[i].localRotation = Quaternion.Euler(
                    Mathf.Sin(t * 2.4f + i * 0.7f) * 7f - cast * 9f,
                    0f,
                    Mathf.Sin(t * 1.8f + i) * 6f + flinch * 6f);       // hit flinch sways the segments
            // The head pitches 30 degrees at rest and -20 at full cast, dipping forward by 50
            // degrees.
            head.localRotation = Quaternion.Euler(30f - cast * 50f, 0f, 0f);
            // flinch fades by 0.3*rs per beat, so the sideways sway it adds dies out after a few
            // beats.
            flinch = Mathf.MoveTowards(flinch, 0f, 0.3f * rs);
        }
    }
}
