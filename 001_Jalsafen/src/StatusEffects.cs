using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Arc lightning around a unit with an active storm effect: jagged arcs
    /// drawn by pairs of LineRenderers (halo and core) on a holder child,
    /// refreshed at ~15 fps and thinned out as the effect expires.
    /// Limited to a few live instances and skipped when the player is more than 32u away.
    /// </summary>
    public class Electrified : MonoBehaviour
    {
        static int live;
        Unit u;
        float until, stepT;
        LineRenderer[][] arcs;
        Transform holder;

        public static void Apply(Unit u, float duration)
        {
            if (!u || !FxArt.Ready || duration <= 0f) return;
            var e = u.GetComponent<Electrified>();
            // A repeat hit only extends the expiry and never shortens it. It also skips the
            // instance cap and distance check below.
            if (e) { e.until = Mathf.Max(e.until, Time.time + duration); return; }
            // The cap counts instances that are currently alive. It is lower on touch devices.
            if (live >= (TouchControls.Active ? 4 : 10)) return;
            // With no player instance, the distance check is skipped.
            if (Player.I && (Player.I.Pos - u.Pos).sqrMagnitude > 32f * 32f) return;
            e = u.gameObject.AddComponent<Electrified>();
            e.u = u;
            e.until = Time.time + duration;
            live++;
            e.holder = new GameObject("electrified").transform;
            e.holder.SetParent(u.transform, false);
            int pairs = TouchControls.Active ? 2 : 3;
            e.arcs = new LineRenderer[pairs][];
            for (int q = 0; q < pairs; q++) e.arcs[q] = Bolt.ArcPair(e.holder, 6);
        }

        void OnDestroy()
        {
            // Balances the live++ in Apply. Update reaches this through Destroy(this) when the
            // unit is gone or time is up.
            live--;
            // The holder is a separate child of the unit. Without this, its arcs would stay behind
            // after the component is removed.
            if (holder) Destroy(holder.gameObject);
        }

        void Update()
        {
            // Only the component is removed, never the unit.
            if (!u || Time.time > until) { Destroy(this); return; }
            stepT -= Time.deltaTime;
            if (stepT > 0f) return;
            // Redraws at 15 per second. stepT starts at 0, so the first Update draws at once.
            stepT = 1f / 15f;
            float h = Mathf.Max(0.6f, u.height);
            float rad = Mathf.Max(0.3f, u.radius) * 1.1f;
            // The unit's local direction toward the camera (0 if there is no camera).
            float camAng = 0f;
            var cam = PixelCamera.I ? PixelCamera.I.cam : null;
            if (cam)
            {
                // The camera-facing direction in the unit's local space. Atan2(z, x) matches the
                // cos/sin placement on x and z below.
                Vector3 d = transform.InverseTransformDirection(-cam.transform.forward);
                camAng = Mathf.Atan2(d.z, d.x);
            }
            float left = until - Time.time;
            // Width goes from 0.06 for small units to 0.1 at radius 1.2 and above. In the last
            // 0.3s it shrinks linearly: 0.15s left gives half width.
            float w = Mathf.Lerp(0.06f, 0.1f, Mathf.Clamp01(rad / 1.2f))
                      * (left < 0.3f ? left / 0.3f : 1f);
            for (int pr = 0; pr < arcs.Length; pr++)
            {
            var pair = arcs[pr];
            // Each tick there is a 20% chance per pair to hide it, which makes the arcs flicker.
            if (Random.value < 0.2f)
            {
                pair[0].enabled = pair[1].enabled = false;
                continue;
            }
            // Start near the camera-facing side and sweep 0.6-1.8 rad back across it.
            float a0 = camAng + Random.Range(-1.3f, 1.3f);
            // The sweep always turns back toward camAng, so the arc crosses the visible side.
            float a1 = a0 + Random.Range(0.6f, 1.8f) * (a0 > camAng ? -1f : 1f);
            Vector3 from = new Vector3(Mathf.Cos(a0) * rad, Random.Range(0.1f, 0.95f) * h, Mathf.Sin(a0) * rad);
            Vector3 to = new Vector3(Mathf.Cos(a1) * rad,
                Mathf.Clamp(from.y + Random.Range(-0.5f, 0.5f) * h, 0.05f * h, h), Mathf.Sin(a1) * rad);
            Vector3 along = (to - from).normalized;
            float jag = (to - from).magnitude * 0.2f;
            for (int i = 0; i < 6; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / 5f);
                // Endpoints stay fixed. The offset is perpendicular to the chord and up to 20% of
                // its length.
                if (i > 0 && i < 5) p += Vector3.Cross(along, Random.onUnitSphere) * jag; // jagged inner points
                Vector3 outward = new Vector3(p.x, 0f, p.z);
                // The bow is horizontal only. Sin is 0 at both ends, so the endpoints are not
                // pushed.
                p += outward.normalized * rad * 0.25f * Mathf.Sin(i / 5f * Mathf.PI);     // bows outward mid-arc
                pts[i] = p;
            }
            for (int k = 0; k < 2; k++)
            {
                LineRenderer r = pair[k];
                r.enabled = true;
                r.SetPositions(pts);
                // Index 0 is the halo at 2.6x the core width. Both pairs taper to 55% at the end.
                r.startWidth = k == 0 ? w * 2.6f : w;                                     // back-halo, then core
                r.endWidth = r.startWidth * 0.55f;
            }
            }
            if (Random.value < 0.22f && CosmeticFxBudget.TrySpend(u.Pos, 1))
                Fx.Glow(u.Pos + new Vector3(Random.Range(-rad, rad), Random.Range(0.2f, 0.95f) * h, Random.Range(-rad, rad)),
                    Color.Lerp(ElementalWeapons.Storm, Color.white, 0.5f), 1, 0.04f, 0.15f, 0.05f, 0.18f);
        }

        /// <summary>
        /// One buffer reused on every tick. Its length must match the 6 points per arc.
        /// </summary>
        readonly Vector3[] pts = new Vector3[6];
    }

    /// <summary>
    /// A ring of ice spikes bursting out of the ground around a frozen kill:
    /// each rises with a delay growing with its distance, tilted 12-28 deg
    /// off-vertical, holds, then shrinks away with a puff of frost.
    /// The whole effect lives for 1s.
    /// </summary>
    public class FrostSpikes : MonoBehaviour
    {
        /// <summary>
        /// The mesh and material are built once and shared by every FrostSpikes instance.
        /// </summary>
        static Mesh spike;
        static Material ice;
        Transform[] spikes;
        float[] delay;
        float t;
        Color col;

        public static void Spawn(Vector3 at, Color c)
        {
            if (!FxArt.Ready) return;
            if (!spike)
            {
                var b = new MeshBuilder();
                b.Prism(Vector3.zero, 0.22f, 0f, 1.15f, 5, 0f, true);
                spike = b.Build("frostSpike");
            }
            if (!ice) ice = FxArt.Shell(new Color(0.72f, 0.92f, 1f), 0.55f, 1.3f, 1.8f, 0.8f);
            var go = new GameObject("FrostSpikes");
            go.transform.position = at;
            var f = go.AddComponent<FrostSpikes>();
            f.col = c;
            int n = TouchControls.Active ? 6 : 9;
            f.spikes = new Transform[n];
            f.delay = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Spikes are evenly spaced around the circle, each jittered by up to 0.3 of a
                // slot.
                float ang = (i + Random.Range(-0.3f, 0.3f)) / n * Mathf.PI * 2f;
                float rad = Random.Range(1f, 3f);
                Vector3 outV = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var sp = Art.MeshObject("spike", spike, ice, go.transform, outV * rad, false).transform;
                // Tilted outward 12-28 deg off-vertical, random spin.
                sp.localRotation = Quaternion.AngleAxis(Random.Range(12f, 28f), Vector3.Cross(Vector3.up, outV))
                                 * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                sp.localScale = Vector3.zero;
                f.spikes[i] = sp;
                // The delay is 0.025s per unit of distance, so a spike at radius 3 starts 0.075s
                // late.
                f.delay[i] = rad * 0.025f;
            }
            // The latest spike ends at 0.075 + 0.55 + 0.15 = 0.775s, well before the 1s destroy.
            Destroy(go, 1f);
        }

        void Update()
        {
            t += Time.deltaTime;
            for (int i = 0; i < spikes.Length; i++)
            {
                float e = t - delay[i];
                // Rise over 0.08s, hold until 0.55s, then shrink away over 0.15s.
                float h = e < 0f ? 0f : e < 0.08f ? e / 0.08f : e < 0.55f ? 1f : Mathf.Max(0f, 1f - (e - 0.55f) / 0.15f);
                // Zero scale before its delay. x and z go from 0.75 to 1 as height grows.
                spikes[i].localScale = new Vector3(1f, h, 1f) * (0.75f + 0.25f * h); // stout: never a needle
                // True only on the frame that crosses 0.55s, so the frost puff fires once per
                // spike.
                if (e >= 0.55f && e - Time.deltaTime < 0.55f && CosmeticFxBudget.TrySpend(spikes[i].position, 1))
                    Fx.Frost(spikes[i].position + Vector3.up * 0.4f, 4, 0.5f);
            }
        }
    }

    /// <summary>
    /// A curved sheet of water (110-deg arc, 1u tall) pushed 3.8u ahead of the
    /// player over 0.42s with an ease-out, rising then flattening as it goes,
    /// throwing water spray every third frame.
    /// </summary>
    public class TideCrest : MonoBehaviour
    {
        static Mesh band;
        Material mat;
        Vector3 from, dir;
        float t;
        Color col;

        const float Life = 0.42f;

        public static void Spawn(Player p, Vector3 dir, Color c)
        {
            if (!FxArt.Ready || !p) return;
            if (!band)
            {
                // Double-sided arc of radius 2 spanning -55..55 deg, 1u tall.
                var b = new MeshBuilder();
                const int seg = 14;
                for (int i = 0; i < seg; i++)
                {
                    float a0 = Mathf.Lerp(-55f, 55f, i / (float)seg) * Mathf.Deg2Rad;
                    float a1 = Mathf.Lerp(-55f, 55f, (i + 1) / (float)seg) * Mathf.Deg2Rad;
                    // Subtracting 1 from cos puts the arc's middle at the origin with the ends
                    // curving back. Scaling by 2 gives radius 2.
                    Vector3 in0 = new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0) - 1f) * 2f;
                    Vector3 in1 = new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1) - 1f) * 2f;
                    float v0 = i / (float)seg, v1 = (i + 1) / (float)seg;
                    b.QuadUV(in0, in0 + Vector3.up, in1 + Vector3.up, in1,
                        new Vector2(v0, 0), new Vector2(v0, 1), new Vector2(v1, 1), new Vector2(v1, 0));
                    // The same quad with reversed winding, so the sheet shows from behind too.
                    b.QuadUV(in1, in1 + Vector3.up, in0 + Vector3.up, in0,
                        new Vector2(v1, 0), new Vector2(v1, 1), new Vector2(v0, 1), new Vector2(v0, 0));
                }
                band = b.Build("tideCrest");
            }
            var go = new GameObject("TideCrest");
            var tc = go.AddComponent<TideCrest>();
            tc.dir = dir;
            // Starts 0.8u ahead of the player.
            tc.from = p.Pos + dir * 0.8f;
            tc.col = c;
            // Wave material tinted toward the attack color.
            tc.mat = FxArt.Mat(FxArt.Wave, true, 4f, 0.6f, 1.5f, 1.1f, 0f, 0.9f, false);
            tc.mat.SetColor("_BaseColor", new Color(c.r * 0.9f, c.g, c.b, 1f));
            Art.MeshObject("crest", band, tc.mat, go.transform, Vector3.zero, false);
            go.transform.rotation = Quaternion.LookRotation(dir);
            // Placed at k = 0 before the first frame renders.
            tc.Place(0f);
            // The 0.05s margin lets the last Update run with k clamped at 1.
            Destroy(go, Life + 0.05f);
        }

        void Place(float k)
        {
            // Ease-out: k = 0.5 gives 0.75, which is 2.85u travelled.
            float ease = 1f - (1f - k) * (1f - k);
            transform.position = from + dir * (3.8f * ease);
            // Rises to 1.35x height by 35% of its life, then flattens to 0.25x.
            float yScale = k < 0.35f ? Mathf.Lerp(0.5f, 1.35f, k / 0.35f) : Mathf.Lerp(1.35f, 0.25f, (k - 0.35f) / 0.65f);
            // Widens to 1.35x by the end.
            transform.localScale = new Vector3(1f + k * 0.35f, yScale, 1f);
        }

        void OnDestroy()
        {
            // Releases this crest's material along with the effect.
            if (mat) Destroy(mat);
        }

        void Update()
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / Life);
            Place(k);
            // _Age ends at 0.85, not 1.
            mat.SetFloat("_Age", k * 0.85f);
            // Spray is spread ±1.6u across the crest and sits just behind it.
            if (Time.frameCount % 3 == 0 && CosmeticFxBudget.TrySpend(transform.position, 1))
                Fx.Element(Element.Water, transform.position
                    + Quaternion.LookRotation(dir) * new Vector3(Random.Range(-1.6f, 1.6f), 0.15f, -0.4f), 3, 0.3f);
        }
    }
}
