/*
 * Builds a floating mask creature from primitive parts and a point light, then poses it every
 * frame. Build creates a root pivot, a mask under it, a jaw under the mask, five ribbon chains of
 * six segments behind the mask, and an eye light. Animate reads the inherited timers and weights
 * to bob the root, tilt the mask, open the jaw, ripple the ribbons and pulse the light. Once the
 * dead pose is set, it only sinks and tips the mask and fades the light.
 */
using UnityEngine;

namespace Jalsafen
{
    public class MaskRig : CreatureRig
    {
        Transform mask, jaw;
        /// <summary>
        /// Indexed [ribbon][segment]; each segment is parented to the one before it, so one
        /// segment's rotation also carries every segment after it.
        /// </summary>
        Transform[][] ribbons;
        Light eyeL;

        public static MaskRig Build(Transform parent, Color face, Color cloth, Color glow, float scale)
        {
            var go = new GameObject("MaskRig");
            go.transform.SetParent(parent, false);
            // The scale is stored so Animate can place the root in the same units as Build.
            var c = go.AddComponent<MaskRig>(); c.s = scale;
            var mFace = Art.Mat("plaster", face);
            var mCloth = Art.Mat("cloth", cloth, new Color(cloth.r * 0.2f, cloth.g * 0.1f, cloth.b * 0.3f));
            var mGlow = Art.Mat("white", glow, glow * 2.4f);
            // 1.8 * scale is the height that Animate bobs around and that the death pose sinks
            // from.
            c.root = Pivot(go.transform, Vector3.up * 1.8f * scale, "root");
            c.mask = Pivot(c.root, Vector3.zero, "mask");
            // futurystyczna maska twarzy - wypukly owal
            var b = new MeshBuilder();
            b.Blob(Vector3.zero, new Vector3(0.55f, 0.7f, 0.22f) * scale, 6601, 0.03f, false);
            Art.MeshObject("face", b.Build("phantomFace"), mFace, c.mask, Vector3.zero, true);
            // oczy glowacze
            for (int side = -1; side <= 1; side += 2)
            {
                P(c.mask, new Vector3(side * 0.18f, 0.12f, 0.2f) * scale, new Vector3(0.16f, 0.08f, 0.04f) * scale, Art.Mat("white", Art.Hex("0a0612")), false);
                P(c.mask, new Vector3(side * 0.18f, 0.12f, 0.23f) * scale, Vector3.one * 0.05f * scale, mGlow, false);
                P(c.mask, new Vector3(side * 0.2f, -0.05f, 0.21f) * scale, new Vector3(0.03f, 0.22f, 0.02f) * scale, mGlow, false);
            }
            // szczeka
            c.jaw = Pivot(c.mask, new Vector3(0, -0.32f, 0.05f) * scale, "jaw");
            P(c.jaw, new Vector3(0, -0.08f, 0.08f) * scale, new Vector3(0.36f, 0.16f, 0.16f) * scale, mFace, true);
            P(c.jaw, new Vector3(0, -0.02f, 0.17f) * scale, new Vector3(0.24f, 0.04f, 0.03f) * scale, Art.Mat("white", Art.Hex("0a0612")), false);
            // ribbony - z tylu
            int nR = 5, nS = 6;
            c.ribbons = new Transform[nR][];
            for (int r = 0; r < nR; r++)
            {
                c.ribbons[r] = new Transform[nS];
                // For r = 0..4, x runs from -0.24 to 0.24 and y falls 0.08 per step from the
                // centre (-0.06, 0.02, 0.1, 0.02, -0.06), so the middle ribbon sits highest.
                var anchor = Pivot(c.mask, new Vector3((r - 2) * 0.12f, 0.1f - Mathf.Abs(r - 2) * 0.08f, -0.14f) * scale, "ribbon");
                Transform parentT = anchor;
                for (int i = 0; i < nS; i++)
                {
                    // Later segments sit 0.24 back, and each cloth piece is 0.26 deep, so
                    // neighbours overlap slightly; width narrows from 0.16 to 0.085 at i = 5.
                    var seg = Pivot(parentT, i == 0 ? Vector3.zero : new Vector3(0, 0, -0.24f) * scale, "seg");
                    P(seg, new Vector3(0, 0, -0.12f) * scale, new Vector3(0.16f - i * 0.015f, 0.02f, 0.26f) * scale, mCloth, false);
                    c.ribbons[r][i] = seg;
                    parentT = seg;
                }
            }
            // swiatlo z oczu
            var el = new GameObject("eyeLight");
            el.transform.SetParent(c.mask, false);
            el.transform.localPosition = new Vector3(0, 0.1f, 0.5f) * scale;
            c.eyeL = el.AddComponent<Light>();
            c.eyeL.type = LightType.Point;
            c.eyeL.color = glow;
            c.eyeL.range = 5f;
            c.eyeL.intensity = 1f;
            c.eyeL.shadows = LightShadows.None;
            return c;
        }

        protected override void Animate(float dt)
        {
            if (deadPose)
            {
                // a rises from 0 to 1 over 0.6 s and then holds; a * a makes the drop start
                // slowly.
                float a = Mathf.Clamp01(deathT / 0.6f);
                root.localPosition = new Vector3(0, Mathf.Lerp(1.8f, 0.2f, a * a), 0f) * s;
                mask.localRotation = Quaternion.Euler(-80f * a, 0, 15f * a);
                if (eyeL) eyeL.intensity = 1f - a;
                return;
            }
            root.localPosition = new Vector3(0f, 1.8f + Mathf.Sin(t * 1.5f) * 0.14f, 0f) * s;
            mask.localRotation = Quaternion.Euler(move * 12f + flinch * Mathf.Sin(t * 30f) * 12f, 0, Mathf.Sin(t * 0.9f) * 8f);
            // The resting angle stays between 4 and 10 degrees because the negative half of the
            // sine is clamped; an AttackWeight of 1 opens it to 28.
            jaw.localRotation = Quaternion.Euler(Mathf.Lerp(4f + Mathf.Max(0f, Mathf.Sin(t * 0.8f)) * 6f, 28f, AttackWeight), 0, 0); // otwiera sie krzycza
            if (eyeL) eyeL.intensity = Mathf.Lerp(1f + 0.3f * Mathf.Sin(t * 2f), 3f, AttackWeight);
            for (int r = 0; r < ribbons.Length; r++)
                for (int i = 0; i < ribbons[r].Length; i++)
                {
                    // The phase falls 0.8 per segment, so the wave runs toward the tips, and r *
                    // 1.3 puts the ribbons out of step; the swing grows from 6 degrees at the base
                    // to 21 at i = 5.
                    float w = Mathf.Sin(t * 4f - i * 0.8f + r * 1.3f);
                    ribbons[r][i].localRotation = Quaternion.Euler(w * (6f + i * 3f) - move * 6f, w * 8f, 0f);
                }
        }
    }
}
