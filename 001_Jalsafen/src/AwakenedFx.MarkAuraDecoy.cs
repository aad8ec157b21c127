/*
 * Three short-lived Unity effects, each driven by a time counter advanced in Update. VitalMark
 * attaches to a Unit and gathers glowing nodes on it while shaking its visual. Once its timer
 * passes the delay, it restores the pose, removes itself and invokes the burst callback.
 * AwakenAura builds flame quads and a point light under a body, turns them toward the camera every
 * frame and resizes them at a fixed 12 Hz. LogDecoy assembles a dummy from pieces, wobbles it,
 * then destroys its whole GameObject with a smoke puff once its lifetime ends.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    // 觉醒相关的特效组件：追魂徽记、火舌护罩、替身稻草人。

    // -------- 追魂徽记：在目标身上聚起劲意光点，延时结束后触发回调 --------
    public class VitalMark : MonoBehaviour
    {
        public Unit u;
        public float delay = 1.5f;
        public Color ki = AwakenedFx.Ki;
        /// <summary>
        /// Seconds elapsed since the mark was put; Put reads it when the unit is marked again.
        /// </summary>
        public float t;
        public System.Action<Unit> onBurst;
        /// <summary>
        /// Nodes are parented to the unit's visual rather than to this component, so Clear and
        /// OnDestroy must destroy them explicitly.
        /// </summary>
        readonly List<Transform> nodes = new List<Transform>();
        /// <summary>
        /// Target node count, set in Put to 4, 5 or 6, because the integer Random.Range excludes
        /// its upper bound.
        /// </summary>
        int wanted;
        float nextNode;
        Vector3 visualRest;
        /// <summary>
        /// restSet guards visualRest so Clear never writes back a pose that was never captured.
        /// </summary>
        bool restSet, said;

        /// <summary>
        /// If a mark already exists, the passed delay, colour and callback are ignored, and only
        /// the burst time is pushed later. Example: a mark at t 1.3 with delay 1.5 gets delay
        /// max(1.5, 1.7) = 1.7.
        /// </summary>
        public static VitalMark Put(Unit u, float delay, Color ki, System.Action<Unit> onBurst)
        {
            if (!u) return null;
            var old = u.GetComponent<VitalMark>();
            if (old)
            {
                // 再次标记：爆发不提前，至少再留 0.4 秒
                old.delay = Mathf.Max(old.delay, old.t + 0.4f);
                return old;
            }
            var m = u.gameObject.AddComponent<VitalMark>();
            m.u = u; m.delay = delay; m.ki = ki; m.onBurst = onBurst;
            m.wanted = Random.Range(4, 7);
            return m;
        }

        void Update()
        {
            // Clear runs first so the visual snaps back to rest; on this path the callback is
            // never invoked.
            if (!u || u.dead) { Clear(); Destroy(this); return; }   // 目标已死，徽记随之消散
            t += Time.deltaTime;

            // 1) 劲意光点逐个聚到目标身上
            if (nodes.Count < wanted && t >= nextNode)
            {
                // Nodes arrive 0.08 s apart, the first on the first frame, so six nodes are all
                // present after about 0.4 s.
                nextNode = t + 0.08f;
                var node = AwakenedFx.Piece("vitalNode", AwakenedFx.CoreUnit,
                    AwakenedFx.Shell(Color.Lerp(Color.white, ki, 0.4f), 0.8f),
                    u.visual ? u.visual : transform, Vector3.zero).transform;
                // Each node is placed between 25% and 90% of the unit's height, jittered within
                // 0.6 of its radius.
                node.position = u.Pos + Vector3.up * u.height * Random.Range(0.25f, 0.9f)
                              + Random.insideUnitSphere * u.radius * 0.6f;
                node.localScale = Vector3.one * 0.14f;
                nodes.Add(node);
                Sfx.PlayAt("seal", u.Pos, 0.25f, 0.08f);
            }
            // 2) 被定住的身体会发抖，临近爆发时短暂静止
            if (u.visual)
            {
                if (!restSet) { restSet = true; visualRest = u.visual.localPosition; }
                // Shake amplitude grows from 0.02 to 0.07 as the timer advances. With delay 1.5,
                // the still window where f lies between 0.72 and 0.86 runs from about 1.08 s to
                // 1.29 s.
                float f = Mathf.Clamp01(t / delay);
                float amp = Mathf.Lerp(0.02f, 0.07f, f);
                bool flinch = f > 0.72f && f < 0.86f;
                u.visual.localPosition = visualRest +
                    (flinch ? Vector3.zero : new Vector3(Random.Range(-amp, amp), 0, Random.Range(-amp, amp)));
            }
            // The said flag shows the "..." text once, at 45% of the delay, which is 0.675 s for a
            // 1.5 s mark.
            if (!said && t > delay * 0.45f)
            {
                said = true;
                Hud.Float(u.Pos + Vector3.up * (u.height + 0.7f), "...", Color.white);
            }
            if (t >= delay)
            {
                // The callback and unit are copied to locals, and Clear restores the pose before
                // the callback runs. The callback is skipped if the unit is gone or has died.
                var cb = onBurst; var who = u;
                Clear();
                Destroy(this);
                if (cb != null && who && !who.dead) cb(who);
            }
        }

        void Clear()
        {
            foreach (var n in nodes) if (n) Destroy(n.gameObject);
            nodes.Clear();
            if (u && u.visual && restSet) u.visual.localPosition = visualRest;
        }
        /// <summary>
        /// Repeats the node cleanup so the nodes also disappear when the component is removed
        /// without going through Clear.
        /// </summary>
        void OnDestroy() { foreach (var n in nodes) if (n) Destroy(n.gameObject); }
    }

    // -------- 火舌：绕身飘动的几道火焰带 --------
    public class AwakenAura : MonoBehaviour
    {
        public Color inner = AwakenedFx.KiPale, outer = AwakenedFx.Ki, edge = AwakenedFx.Amber;
        public float size = 1f;
        readonly List<Transform> tongues = new List<Transform>();
        readonly List<float> phases = new List<float>();
        Material innerM, outerM;
        Light l;
        float step, t;

        /// <summary>
        /// Parenting with worldPositionStays false puts the aura at the body's origin, and it
        /// follows the body from then on. The edge colour is not set here, so it keeps its field
        /// default.
        /// </summary>
        public static AwakenAura Attach(Transform body, Color inner, Color outer, float size)
        {
            var go = new GameObject("AwakenAura");
            go.transform.SetParent(body, false);
            var a = go.AddComponent<AwakenAura>();
            a.inner = inner; a.outer = outer; a.size = size;
            a.Build();
            return a;
        }

        // 内外两层火焰材质，加一盏跟随的点光源
        void Build()
        {
            // Both materials are kept in fields so OnDestroy can release them; the flame texture
            // is passed only when FxArt.Ready, otherwise null.
            outerM = AwakenedFx.Add(FxArt.Ready ? FxArt.Flame : null, outer * 0.9f, 5f, 0.12f, 1.05f, 0.9f, 0.75f);
            innerM = AwakenedFx.Add(FxArt.Ready ? FxArt.Flame : null, Color.Lerp(inner, outer, 0.35f), 4f, 0.45f, 1.35f, 1f, 0.6f);
            // 11 道火舌，内外层交替
            for (int i = 0; i < 11; i++)
            {
                // Odd indices are inner, so of the 11 tongues 5 are inner and 6 are outer,
                // including both ends.
                bool isInner = i % 2 == 1;
                var t = AwakenedFx.Piece("tongue", AwakenedFx.FlameUnit, isInner ? innerM : outerM, transform, Vector3.zero).transform;
                tongues.Add(t);
                phases.Add(Random.value * 10f);
                var r = t.GetComponent<Renderer>();
                if (r) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            l = new GameObject("auraLight").AddComponent<Light>();
            l.transform.SetParent(transform, false);
            l.transform.localPosition = Vector3.up * 1.2f;
            l.type = LightType.Point;
            l.shadows = LightShadows.None;
            l.color = outer;
            l.range = 6; l.intensity = 2.2f;
        }

        void Update()
        {
            t += Time.deltaTime;
            step -= Time.deltaTime;

            // 火舌在水平方向上始终朝向镜头
            var pc = PixelCamera.I;
            // The camera is PixelCamera's cam if present, else Camera.main; with neither, world
            // forward is used.
            var camT = (pc && pc.cam) ? pc.cam.transform : (Camera.main ? Camera.main.transform : null);
            Vector3 fwd = camT ? camT.forward : Vector3.forward;
            fwd.y = 0;
            // The forward is flattened to the horizontal plane. A camera looking almost straight
            // down leaves a near-zero vector, so Vector3.forward replaces it instead of
            // normalizing zero.
            fwd = fwd.sqrMagnitude > 1e-3f ? fwd.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, fwd);
            var faceCam = Quaternion.LookRotation(fwd);

            for (int i = 0; i < tongues.Count; i++)
            {
                bool isInner = i % 2 == 1;
                // Tongues fan from -118° to 118° around the body; dividing by Count−1 relies on
                // there being more than one tongue, and Build makes 11. The middle tongue (i 5,
                // inner, r 0.26) sits 0.12+0.182 = 0.302 along the camera's forward. The end
                // tongues (outer, r 0.4) sit ±0.353 to the side, at about −0.01 forward.
                float ang = Mathf.Lerp(-118f, 118f, (float)i / (tongues.Count - 1)) * Mathf.Deg2Rad;
                float r = (isInner ? 0.26f : 0.4f) * size;
                tongues[i].position = transform.position
                                     + right * (Mathf.Sin(ang) * r)
                                     + fwd * (0.12f + Mathf.Cos(ang) * r * 0.7f)
                                     + Vector3.up * (isInner ? 0.15f : 0.02f) * size;
                tongues[i].rotation = faceCam;
            }

            // 每秒 12 次刷新火舌长短与灯光闪烁
            if (step <= 0f)
            {
                // The reset to 1/12 makes the shape and light refresh 12 times a second regardless
                // of frame rate.
                step = 1f / 12f;
                for (int i = 0; i < tongues.Count; i++)
                {
                    bool isInner = i % 2 == 1;
                    float posT = Mathf.Abs(Mathf.Lerp(-1f, 1f, (float)i / (tongues.Count - 1)));
                    // End tongues have posT 1 and half 0.6, and the middle tongue has posT 0 and
                    // half 1. Example: for the middle inner tongue with noise 0.5, length is
                    // (1.35+0.45)×1×0.8 = 1.44 times size.
                    float half = Mathf.Lerp(1f, 0.6f, posT * posT);        // 越靠两侧越短
                    float len = (1.35f + Mathf.PerlinNoise(phases[i], t * 2.3f) * 0.9f) * size * half * (isInner ? 0.8f : 1f);
                    float wid = (0.32f + Mathf.PerlinNoise(t * 1.7f, phases[i]) * 0.22f) * size;
                    tongues[i].localScale = new Vector3(wid, len, 1f);
                }
                // Light intensity flickers within 1.7 to 2.4.
                if (l) l.intensity = 2f + Random.Range(-0.3f, 0.4f);
            }

            // 随机飘起的光点
            if (Random.value < 0.5f)
                Fx.Glow(transform.position + Vector3.up * Random.Range(0.1f, 1.8f) * size + Random.insideUnitSphere * 0.45f * size,
                    Random.value < 0.25f ? edge : Color.Lerp(inner, outer, Random.value), 1, 0.05f, 2.6f, 0.08f, 0.45f);
        }

        void OnDestroy()
        {
            // Releases the two materials held in fields.
            if (innerM) Destroy(innerM);
            if (outerM) Destroy(outerM);
        }
    }

    // -------- 替身稻草人：出现时冒烟，摇晃片刻后化烟消失 --------
    public class LogDecoy : MonoBehaviour
    {
        public float life = 1.4f;
        public float t;

        /// <summary>
        /// The y coordinate is forced to 0, so the dummy stands on the ground plane whatever at.y
        /// is. All three pieces get outlines, and smoke and a thud mark its appearance.
        /// </summary>
        public static LogDecoy Spawn(Vector3 at, Quaternion facing, float life)
        {
            var go = new GameObject("SubstitutionDummy");
            go.transform.position = new Vector3(at.x, 0, at.z);
            go.transform.rotation = facing;
            var d = go.AddComponent<LogDecoy>();
            d.life = life;
            var wood = Art.Mat("wood", Art.Hex("8a6a48"));
            var cloth = Art.Mat("cloth", Art.Hex("d8c8a0"));
            Art.AddOutline(AwakenedFx.Piece("post", AwakenedFx.DummyPost, wood, go.transform, Vector3.zero), 0.05f);
            Art.AddOutline(AwakenedFx.Piece("arms", AwakenedFx.DummyArms, wood, go.transform, Vector3.zero), 0.05f);
            Art.AddOutline(AwakenedFx.Piece("head", AwakenedFx.DummyHead, cloth, go.transform, Vector3.zero), 0.05f);
            Fx.Smoke(go.transform.position + Vector3.up * 0.8f, 18, 0.7f, new Color(0.92f, 0.9f, 0.86f, 0.9f));
            Sfx.PlayAt("thud", go.transform.position, 0.5f);
            return d;
        }

        void Update()
        {
            t += Time.deltaTime;
            // 刚出现时左右摇晃，逐渐停下
            transform.rotation = transform.rotation * Quaternion.Euler(0, 0,
                Mathf.Sin(t * 26f) * Mathf.Max(0f, 0.6f - t) * 6f * Time.deltaTime * 10f);
            // Destroying the GameObject removes the pieces with it; the default life is 1.4 s.
            if (t >= life)
            {
                Fx.Smoke(transform.position + Vector3.up * 0.8f, 16, 0.6f, new Color(0.92f, 0.9f, 0.86f, 0.9f));
                Destroy(gameObject);
            }
        }
    }
}
