/*
 * Builds garment ornaments from boxes and tapered prisms: every primitive ends in Box or Column,
 * which add geometry to a per-channel builder and mark that channel used, and Build then merges
 * the used channels into one mesh with one submesh each. Ring, Band, Horn, Spike and VoxelColumn
 * are all expressed as calls back into Box or Column. The MonoBehaviours animate decorations at
 * runtime: AwArcs flashes short-lived spark meshes around a point at up to fifteen ticks a second,
 * AwSway and AwPulse wobble rotation and scale about values captured in Awake, and Spinner turns
 * continuously.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public static partial class ReferenceCharacterArt {
        // Merges a whole garment into one mesh with one submesh per used channel.
        private sealed partial class Orn {
            public void Box(int c, Vector3 center, Vector3 size, Vector3 euler = default) {
                center = Rim(center);
                // When TryGem takes the primitive it returns at once, so the channel is not marked
                // used by this call.
                if (TryGem(c, center, size, euler)) {
                    return;
                }
                // Tilts snap only when there is no yaw; for example, 30 degrees becomes 22.5 and
                // 34 becomes 45.
                if (Voxel && Mathf.Abs(euler.y) < 0.01f) {
                    euler.x = Snap(euler.x);
                    euler.z = Snap(euler.z);
                }
                used[c] = true;
                ch[c].Box(M(center), size * k, R(euler));
            }
            private static float Snap(float a) => Mathf.Round(a / 22.5f) * 22.5f;
            // A tapering four-sided prism along the local up axis. In voxel mode a long
            // column becomes a stack of cubes instead.
            public void Column(int c, Vector3 at, Vector3 euler, float length, float w0, float w1) {
                at = Rim(at);
                // A column counts as long past 2.6 times its wider end; for example, length 0.3
                // with widths 0.1 and 0.05 exceeds 0.26 and becomes cubes.
                if (Voxel && length > Mathf.Max(w0, w1) * 2.6f) {
                    VoxelColumn(c, at, euler, length, w0, w1);
                    return;
                }
                used[c] = true;
                MeshBuilder m = ch[c];
                // The prism is built in the column's frame through the builder's transform, which
                // is restored to identity afterwards so the shared builder is left as it was
                // found.
                m.xf = Matrix4x4.TRS(M(at), R(euler), Vector3.one);
                m.Prism(Vector3.zero, w0 * 0.7071f * k, w1 * 0.7071f * k, length * k, 4, Mathf.PI * 0.25f, true);
                m.xf = Matrix4x4.identity;
            }
            /// <summary>
            /// Stacks axis-aligned cubes along the column's rotated up direction, each sized from
            /// the width interpolated at its position (at least 0.045, times 1.05). Each step
            /// advances 62% of a cube, so neighbours overlap. With both widths 0.1 and length 0.4,
            /// cubes are 0.105 and the advance is 0.0651, so seven cubes are placed before covered
            /// passes 0.395; the loop also stops after Max cubes.
            /// </summary>
            private void VoxelColumn(int c, Vector3 at, Vector3 euler, float length, float w0, float w1) {
                Vector3 dir = Quaternion.Euler(euler) * Vector3.up;
                float covered = 0f;
                for (int i = 0; i < Max && covered < length - 0.005f; i++) {
                    float t = Mathf.Clamp01((covered + 0.0225f) / length);
                    float cube = Mathf.Max(0.045f, Mathf.Lerp(w0, w1, t) * 1.050f);
                    // Normally the centre sits half a cube past covered, but near the end it is
                    // pulled back so the last cube stops just past the length; in the example
                    // above the seventh centre sits 0.016 in rather than 0.0525.
                    float visible = Mathf.Min(cube * 0.5f, (length - covered) * 0.5f + 0.01125f);
                    Box(c, at + dir * (covered + visible), Vector3.one * cube);
                    covered += Mathf.Max(0.027f, cube * 0.62f);
                }
            }
            /// <summary>
            /// A column whose far end tapers to zero width.
            /// </summary>
            public void Spike(int c, Vector3 at, Vector3 euler, float length, float w) => Column(c, at, euler, length, w, 0f);
            // A ring of n boxes around the vertical axis.
            public void Ring(int c, Vector3 center, float r, float h, float t, int n) {
                // Each box is 12% longer than the arc between neighbours so the ring has no gaps;
                // with r 0.1 and n 14 the arc is 0.0449 and the box 0.0503. The yaw of 90 degrees
                // minus the angle lays each box's length along the tangent.
                float gap = 2f * Mathf.PI * r / n * 1.12f;
                for (int i = 0; i < n; i++) {
                    float a = i * Mathf.PI * 2f / n;
                    Box(c, center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r),
                        new Vector3(gap, h, t), new Vector3(0f, -a * Mathf.Rad2Deg + 90f, 0f));
                }
            }
            // Hats get a round ring, crowns an octagonal oval in the XZ plane, and
            // everything else a square band of four boxes.
            public void Band(int c, Vector3 center, float hx, float hz, float h, float t) {
                if (hat) {
                    // The radius is the larger half-extent, capped at 0.15.
                    Ring(c, center, Mathf.Min(Mathf.Max(hx, hz), 0.15f), h, t, 14);
                    return;
                }
                if (Crowns20) {
                    poly = false;
                    const int n = 8;
                    // 2·tan(π/8), about 0.828, is the side of a regular octagon with unit apothem.
                    float gap = Mathf.Tan(Mathf.PI / n) * 2f;
                    for (int i = 0; i < n; i++) {
                        float a = i * Mathf.PI * 2f / n, cx = Mathf.Cos(a), sz = Mathf.Sin(a);
                        // The square root is the ellipse's tangent length at this angle, so for hx
                        // equal to hz each side is 0.828 times the radius; the extra 0.45t closes
                        // the outer corners.
                        float l = gap * Mathf.Sqrt(hx * sz * hx * sz + hz * cx * hz * cx) + t * 0.45f;
                        Box(c, center + new Vector3(cx * hx, 0f, sz * hz),
                            new Vector3(l, h, t), new Vector3(0f, -a * Mathf.Rad2Deg + 90f, 0f));
                    }
                    // Whatever poly was before, it is true after an oval band.
                    poly = true;
                    bandC = center; bandX = hx; bandZ = hz;
                    return;
                }
                // Front and back bars span 2hx plus t to cover the corners, and the side bars span
                // 2hz minus t so their ends meet the inner faces of those bars.
                Box(c, center + new Vector3(0f, 0f, hz), new Vector3(hx * 2f + t, h, t));
                Box(c, center - new Vector3(0f, 0f, hz), new Vector3(hx * 2f + t, h, t));
                Box(c, center + new Vector3(hx, 0f, 0f), new Vector3(t, h, hz * 2f - t));
                Box(c, center - new Vector3(hx, 0f, 0f), new Vector3(t, h, hz * 2f - t));
            }
            /// <summary>
            /// Chains columns whose width falls linearly from w to zero, each 6% longer than the
            /// step so joints overlap; the next base moves segLen along the previous axis and the
            /// roll grows by bend. With segs 3 and w 0.06 the widths run 0.06 to 0.04, 0.04 to
            /// 0.02, 0.02 to 0.
            /// </summary>
            public void Horn(int c, Vector3 at, Vector3 euler, int segs, float segLen, float w, float bend) {
                Vector3 p = at; Vector3 e = euler;
                for (int i = 0; i < segs; i++) {
                    float w0 = w * (1f - (float)i / segs);
                    float w1 = w * (1f - (float)(i + 1) / segs);
                    Column(c, p, e, segLen * 1.06f, w0, i == segs - 1 ? 0f : w1);
                    Vector3 d = Quaternion.Euler(e) * Vector3.up;   // Column's axis
                    p += new Vector3(d.x, d.y, d.z) * segLen;
                    e.z += bend;
                }
            }
            /// <summary>
            /// Submeshes follow channel index order and channels lists the key for each in the same
            /// order; when no channel is used it returns null with an empty array.
            /// </summary>
            public Mesh Build(string name, out string[] channels) {
                List<CombineInstance> parts = new List<CombineInstance>();
                List<string> keys = new List<string>();
                List<Mesh> m = new List<Mesh>();
                for (int i = 0; i < this.keys.Count; i++) {
                    if (used[i]) {
                        Mesh mesh = ch[i].Build(name + "_" + i.ToString());
                        m.Add(mesh);
                        parts.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.identity });
                        keys.Add(this.keys[i]);
                    }
                }
                channels = keys.ToArray();
                if (parts.Count == 0) {
                    foreach (Mesh mesh in m) {
                        Object.Destroy(mesh);
                    }
                    return null;
                }
                Mesh o = new Mesh { name = name };
                // Not merging submeshes keeps one submesh per channel; matrices are ignored since
                // every part is identity.
                o.CombineMeshes(parts.ToArray(), false, false);
                o.RecalculateBounds();
                // The per-channel meshes are only intermediates and are destroyed once combined.
                foreach (Mesh mesh in m) {
                    Object.Destroy(mesh);
                }
                return o;
            }
        }
        private sealed class QualityGeometry {
            public Mesh mesh;
            public string[] textures;
        }
        public struct AwakenedSkinChoice {
            public AwakenedSkin skin;
            public int grade;
        }
        public enum OrnamentSocket { Head, Torso, Hips, Arm, ArmUpper, ArmLower, Leg }
    }
    // Spins about its local up axis.
    public class Spinner : MonoBehaviour {
        public float degPerSec = 360f;
        private void Update() => transform.Rotate(0f, degPerSec * Time.deltaTime, 0f, Space.Self);
    }
    /// <summary>
    /// Owns two pooled spark renderers under one root; off holds each spark's hide time, next the
    /// time of the next volley, and step the throttle accumulator.
    /// </summary>
    public sealed class AwArcs : MonoBehaviour {
        private HumanoidRig rig;
        private readonly Transform[] t = new Transform[2];
        private readonly Renderer[] rs = new Renderer[2];
        private readonly float[] off = new float[2];
        private Vector3 centre;
        private float radius, next, step, gapMin, gapMax, lifeMin, lifeMax;
        private int shape;
        // Shared spark meshes: a zig-zag bolt, a plus with a diamond core, and a
        // downward double spike.
        private static readonly Mesh[] shapes = new Mesh[3];
        public static void Attach(HumanoidRig rig, Transform pivot, float s, Material m, Vector3 centre,
            float radius, List<GameObject> made, int shape = 0, float gapMin = 1f, float gapMax = 2.2f,
            float lifeMin = 0.09f, float lifeMax = 0.17f) {
            // Without a pivot or material nothing is created or added to made.
            if (!pivot || !m) {
                return;
            }
            // Each shape's mesh is built once and shared by all instances through the static
            // array, so shape must be 0, 1 or 2.
            if (!shapes[shape]) {
                MeshBuilder b = new MeshBuilder();
                if (shape == 0) {
                    Vector3 p = Vector3.zero;
                    // Four segments alternate tilts of 34 and -30 degrees; each box is centred
                    // halfway along its segment and 12% long so corners overlap, and the last is
                    // shorter.
                    for (int i = 0; i < 4; i++) {
                        Quaternion q = Quaternion.Euler(0f, 0f, i % 2 == 0 ? 34f : -30f);
                        Vector3 d = q * Vector3.up;
                        float l = i == 3 ? 0.10f : 0.16f;
                        b.Box(p + d * (l * .5f), new Vector3(.035f, l * 1.12f, .03f), q);
                        p += d * l;
                    }
                } else if (shape == 1) {
                    b.Box(Vector3.zero, new Vector3(.20f, .035f, .03f));
                    b.Box(Vector3.zero, new Vector3(.035f, .20f, .03f));
                    b.Box(Vector3.zero, new Vector3(.07f, .07f, .035f), Quaternion.Euler(0f, 0f, 45f));
                } else {
                    // The longer spike uses the builder's default direction and the shorter one is
                    // built under a 180-degree x rotation, pointing the opposite way.
                    b.Prism(Vector3.zero, .04f, 0f, .10f, 4, Mathf.PI * .25f, true);
                    b.xf = Matrix4x4.Rotate(Quaternion.Euler(180f, 0f, 0f));
                    b.Prism(Vector3.zero, .04f, 0f, .05f, 4, Mathf.PI * .25f, true);
                    b.xf = Matrix4x4.identity;
                }
                shapes[shape] = b.Build("AwSpark" + shape);
            }
            Mesh a = shapes[shape];
            GameObject root = new GameObject("AwakenedGarb");
            root.transform.SetParent(pivot, false);
            root.transform.localScale = Vector3.one * s;
            AwArcs r = root.AddComponent<AwArcs>();
            r.rig = rig;
            r.centre = centre;
            r.radius = radius;
            r.shape = shape;
            r.gapMin = gapMin;
            r.gapMax = gapMax;
            r.lifeMin = lifeMin;
            r.lifeMax = lifeMax;
            for (int i = 0; i < 2; i++) {
                GameObject go = Art.MeshObject("arc", a, m, root.transform, Vector3.zero, false);
                r.t[i] = go.transform;
                r.rs[i] = go.GetComponent<Renderer>();
                r.rs[i].enabled = false;
            }
            // A random first delay keeps instances attached together from firing in step.
            r.next = Time.time + Random.Range(0.4f, 1.6f);
            made.Add(root);
        }
        private void Update() {
            // Logic runs at most about fifteen times a second; resetting step drops the remainder.
            step += Time.deltaTime;
            if (step < 1f / 15f) {
                return;
            }
            step = 0f;
            float now = Time.time;
            for (int i = 0; i < 2; i++) {
                if (rs[i] && rs[i].enabled) {
                    if (now > off[i]) {
                        rs[i].enabled = false;
                    } else if (shape == 2) {
                        // At fifteen ticks a second this drifts shape 2 sparks about 0.75 local
                        // units per second, in the root's scaled space.
                        t[i].localPosition += Vector3.up * 0.05f;
                    }
                }
            }
            if (now < next) {
                return;
            }
            float scale = MobilePerf.FxScale;
            // The gap is set before the skip checks, so a skipped volley still waits a full gap. A
            // low FxScale stretches gaps at most 2.5 times: a gap of 2 with scale 0.2 becomes 5
            // seconds.
            next = now + Random.Range(gapMin, gapMax) / Mathf.Max(0.4f, scale);
            if (rig && !rig.localHero && Ghosts.OthersFx != 0) {
                return;
            }
            // Skip the volley while the body is off-screen.
            Transform body = rig ? rig.torso : null;
            if (body && Camera.main) {
                Vector3 v = Camera.main.WorldToViewportPoint(body.position);
                // Viewport bounds allow a 10% margin, and negative z means the body is behind the
                // camera.
                if (v.z < 0f || v.x < -0.1f || v.x > 1.1f || v.y < -0.1f || v.y > 1.1f) {
                    return;
                }
            }
            // Touch controls always get one spark; otherwise one is chosen 60% of the time and two
            // 40%, and only hidden sparks relaunch.
            int k = TouchControls.Active || Random.value < 0.6f ? 1 : 2;
            for (int i = 0; i < k; i++) {
                if (rs[i] && !rs[i].enabled) {
                    // Positions fall in a shell between 0.6 and 1 radius around centre.
                    t[i].localPosition = centre + Random.onUnitSphere * radius * Random.Range(0.6f, 1f);
                    t[i].localRotation = shape == 0 ? Quaternion.Euler(Random.Range(-30f, 30f), Random.Range(0f, 360f),
                        Random.Range(-70f, 70f)) :
                        shape == 1 ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : Quaternion.identity;
                    t[i].localScale = Vector3.one * Random.Range(0.7f, 1.15f);
                    rs[i].enabled = true;
                    off[i] = now + Random.Range(lifeMin, lifeMax);
                }
            }
        }
    }
    // Swings the object it is attached to about its rest rotation. `amp` is in degrees.
    public sealed class AwSway : MonoBehaviour {
        private Quaternion rest;
        private float phase;
        private static int seq;
        public float amp = 10f;
        public float speed = 1.9f;
        /// <summary>
        /// Captures the rest pose once, so later Update calls overwrite any other change to the
        /// local rotation.
        /// </summary>
        private void Awake() {
            rest = transform.localRotation;
            phase = (seq++ & 255) * .77f;                      // offset the decorations
        }
        private void Update() {
            // With amp 10 the pitch reaches 7 degrees and the summed roll at most 12.5.
            float t = Time.time * speed + phase;
            // A pitch wobble plus a roll made of two rates.
            transform.localRotation = rest * Quaternion.Euler(
                Mathf.Sin(t * .8f + 1.1f) * amp * .7f, 0f, Mathf.Sin(t) * amp + Mathf.Sin(t * 2.3f) * amp * .25f);
        }
    }
    // Squashes and stretches the object about its rest scale. `amp` is a fraction.
    public sealed class AwPulse : MonoBehaviour {
        private Vector3 rest;
        private float phase;
        private static int seq;
        public float amp = 0.08f;
        public float speed = 5.5f;
        /// <summary>
        /// The static counter is shared across instances and wraps at 256 phase slots, 0.13 radians
        /// apart.
        /// </summary>
        private void Awake() {
            rest = transform.localScale;
            phase = (seq++ & 255) * .13f;
        }
        private void Update() {
            // With amp 0.08 the height swings between 0.92 and 1.08 of rest while width and depth
            // swing only 0.98 to 1.02 at 1.7 times the rate.
            float g = Mathf.Sin(Time.time * speed + phase);
            float h = Mathf.Sin(Time.time * speed * 1.7f + phase);
            transform.localScale = new Vector3(rest.x * (1f + amp * .25f * h), rest.y * (1f + amp * g),
                rest.z * (1f + amp * .25f * h));
        }
    }
}
