using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Ribbon-strip solver for Aurora bodies.
    ///
    /// Each strip is a chain of bead positions. STEP pins the root, pulls every bead toward the
    /// rest chain (rest direction plus a travelling wave) with damped velocity, then runs two
    /// passes of segment-length projection. UPLOAD expands each spine into a camera-facing ribbon
    /// of TWO vertices at every bead: no index data is rewritten per frame, only positions and colours.
    /// </summary>
    public sealed class AuroraStrips
    {
        public readonly int strips, pts;
        /// <summary>World bead positions, q = last step's positions.</summary>
        public readonly Vector3[] p, q;
        private readonly Vector3[] verts;
        private readonly Color[] cols;
        private readonly float[] w0, w1;
        private readonly Color[] tint;
        private readonly bool[] primed;

        /// <summary>Per-strip visibility — folds into the per-vertex alpha at upload.</summary>
        public readonly bool[] on;

        /// <summary>Master alpha applied to every strip at upload.</summary>
        public float alpha = 1f;

        private readonly Mesh mesh;
        private readonly Transform tf;

        public AuroraStrips(Transform parent, string name, int strips, int pts, Material mat)
        {
            this.strips = strips;
            this.pts = pts;
            int n = strips * pts;
            p = new Vector3[n];
            q = new Vector3[n];
            verts = new Vector3[n * 2];
            cols = new Color[n * 2];
            Vector2[] uv = new Vector2[n * 2];
            int[] tri = new int[strips * (pts - 1) * 6];

            int t = 0;
            for (int i = 0; i < strips; i++)
                for (int j = 0; j < pts; j++)
                {
                    int v = (i * pts + j) * 2;
                    float u = (float)j / (pts - 1);
                    uv[v] = new Vector2(u, 0);
                    uv[v + 1] = new Vector2(u, 1);
                    if (j < pts - 1)
                    {
                        // Two triangles per segment join this bead's vertex pair to the next
                        // bead's pair. The last bead of a strip starts no quad.
                        tri[t++] = v; tri[t++] = v + 2; tri[t++] = v + 1;
                        tri[t++] = v + 1; tri[t++] = v + 2; tri[t++] = v + 3;
                    }
                }
            w0 = new float[strips]; w1 = new float[strips];
            tint = new Color[strips]; primed = new bool[strips]; on = new bool[strips];
            for (int i = 0; i < strips; i++) { w0[i] = 0.1f; w1[i] = 0.03f; tint[i] = Color.white; on[i] = true; }

            mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            mesh.vertices = verts; mesh.uv = uv; mesh.colors = cols; mesh.triangles = tri;
            // These fixed 48-unit bounds stop the renderer culling ribbons whose vertices move
            // every frame without recomputed bounds. They are set again after each upload.
            mesh.bounds = Big;
            var go = Art.MeshObject(name, mesh, mat, parent, Vector3.zero, false);
            var mr = go.GetComponent<MeshRenderer>();
            mr.receiveShadows = false; mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            Art.Owns(go);
            tf = go.transform;
        }

        /// <summary>Per-strip styling — ROOT width at 0, TIP width at 1.</summary>
        public void Style(int s, Color c, float wRoot, float wTip)
        { tint[s] = c; w0[s] = wRoot; w1[s] = wTip; }

        /// <summary>Seed a bead where it rests, with no velocity, and mark the strip primed.</summary>
        public void Set(int s, int j, Vector3 w)
        {
            int i = s * pts + j;
            p[i] = w; q[i] = w;
            primed[s] = true;
        }

        /// <summary>One STEP of a strip. Damping is 0.88^(dt*60), so it is frame-rate independent.</summary>
        public void Step(int s, Vector3 root, Vector3 restDir, float seg, Vector3 waveAxis, float wave, float phase, float stiff, float dt)
        {
            int o = s * pts;
            // A root more than 5 units (squared distance 25) from the first bead counts as a
            // teleport, so the whole chain is rebuilt straight along restDir instead of springing
            // across the gap.
            if (!primed[s] || (p[o] - root).sqrMagnitude > 25f)      // first frame / teleport → snap to rest
            {
                primed[s] = true;
                for (int j = 0; j < pts; j++) { Vector3 x = root + restDir * (seg * j); p[o + j] = x; q[o + j] = x; }
                return;
            }
            p[o] = root; q[o] = root;
            // k is clamped to 1 so that a large stiffness or a long step can only reach the
            // target, never overshoot it. At 60 fps the damping factor is 0.88; at 30 fps it is
            // 0.88^2 ≈ 0.774.
            float pow = Mathf.Pow(0.88f, dt * 60f), k = Mathf.Min(1f, stiff * dt * dt);
            for (int j = 1; j < pts; j++)
            {
                int i = o + j;
                // The velocity is implicit (Verlet): the current position minus the last one,
                // scaled by the damping factor.
                Vector3 pi = p[i], v = (pi - q[i]) * pow;
                // Each bead aims one segment past its parent. Its wave phase lags 0.75 rad per
                // bead, so the ripple travels from the root toward the tip.
                Vector3 tgt = p[i - 1] + (restDir + waveAxis * (wave * Mathf.Sin(phase - j * 0.75f))) * seg;
                q[i] = pi; p[i] = pi + v + (tgt - pi) * k;
            }
            // Projection runs outward from the pinned root, so each bead ends exactly seg from its
            // parent. Two passes trade accuracy against cost.
            for (int it = 0; it < 2; it++)
                for (int j = 1; j < pts; j++)
                {
                    int i = o + j;
                    Vector3 d = p[i] - p[i - 1]; float m = d.magnitude;
                    // A near-zero segment has no direction, so the bead is left where it is rather
                    // than divided by zero.
                    if (m > 1e-5f) p[i] = p[i - 1] + d * (seg / m);
                }
        }

        /// <summary>Expand to the ribbon mesh. Positions are transformed by the ribbon object's
        /// worldToLocalMatrix directly. The widen axis is the spine tangent × view direction.</summary>
        public void Upload()
        {
            Vector3 view = AuroraKit.View;
            Matrix4x4 w2l = tf.worldToLocalMatrix;
            for (int s = 0; s < strips; s++)
            {
                int o = s * pts;
                // A hidden strip keeps its vertices but gets zero alpha, so the index buffer never
                // changes.
                Color base0 = tint[s]; base0.a *= on[s] ? alpha : 0f;
                for (int j = 0; j < pts; j++)
                {
                    int i = o + j;
                    // End beads use a one-sided difference; inner beads use a central difference
                    // across both neighbours.
                    Vector3 tang = p[j < pts - 1 ? i + 1 : i] - p[j > 0 ? i - 1 : i];
                    Vector3 g = Vector3.Cross(tang, view);
                    float lg = g.magnitude;
                    // When the tangent is parallel to the view direction the cross product
                    // vanishes. The code then tries world up, and finally world right, so the
                    // ribbon never collapses to zero width.
                    if (lg < 1e-5f) { g = Vector3.Cross(tang, Vector3.up); lg = g.magnitude; if (lg < 1e-5f) { g = Vector3.right; lg = 1f; } }
                    // Dividing by lg normalises g, so each side is offset by half the width. For
                    // example, wRoot 0.1 and wTip 0.03 give a half-width of 0.05 at the root and
                    // 0.015 at the tip.
                    float wdt = Mathf.Lerp(w0[s], w1[s], (float)j / (pts - 1)) * 0.5f / lg;
                    g *= wdt;
                    verts[i * 2] = w2l.MultiplyPoint3x4(p[i] - g);
                    verts[i * 2 + 1] = w2l.MultiplyPoint3x4(p[i] + g);
                    cols[i * 2] = base0; cols[i * 2 + 1] = base0;
                }
            }
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            // Setting the vertices recalculates the bounds, so the fixed bounds are restored here.
            mesh.bounds = Big;
        }

        private static readonly Bounds Big = new Bounds(Vector3.zero, new Vector3(48, 48, 48));
    }
}
