/*
 * Attach clears any mark already on the enemy, builds the shared diamond mesh on first use, then
 * adds a child holding one pip per tier step, tinted with the thrall green for that tier. Each
 * LateUpdate advances the timer and calls Place to bob and turn the mark above the body. The mark
 * destroys itself once the body is gone, dead, leaving or no longer a thrall.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The bind mark over a thrall's head: one glowing diamond per tier step, turning and bobbing,
    /// gone with the body or when the soul is dismissed.
    /// </summary>
    public class ThrallMark : MonoBehaviour
    {
        /// <summary>
        /// Built once and shared by every mark, so it outlives any single body.
        /// </summary>
        static Mesh diamond;
        Enemy e;
        Material mat;
        float t;

        public static ThrallMark Attach(Enemy e, int tier)
        {
            if (!e) return null;
            var old = e.GetComponentInChildren<ThrallMark>();
            if (old) Destroy(old.gameObject);
            if (!diamond)
            {
                var mb = new MeshBuilder();
                Vector3 top = Vector3.up * 0.16f, bot = Vector3.down * 0.16f;
                for (int i = 0; i < 4; i++)
                {
                    float a0 = i * Mathf.PI * 0.5f, a1 = (i + 1) * Mathf.PI * 0.5f;
                    Vector3 p0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * 0.09f;
                    Vector3 p1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * 0.09f;
                    mb.Tri(top, p1, p0);
                    mb.Tri(bot, p0, p1);
                }
                diamond = mb.Build("thrallMark");
            }
            var go = new GameObject("ThrallMark");
            go.transform.SetParent(e.transform, false);
            var m = go.AddComponent<ThrallMark>();
            m.e = e;
            m.mat = Art.GlowMat("white", Enemy.ThrallGreen(tier));
            // Tier 0 gives one pip and tier 2 or higher gives three; with three the x offsets are
            // -0.26, 0 and 0.26, centred on the mark.
            int n = Mathf.Clamp(tier + 1, 1, 3);
            for (int i = 0; i < n; i++)
                Art.MeshObject("pip", diamond, m.mat, go.transform, new Vector3((i - (n - 1) * 0.5f) * 0.26f, 0f, 0f), false);
            m.Place();
            return m;
        }

        void Place()
        {
            // Height in world units over the body's scaled height, independent of its scale.
            float s = Mathf.Max(0.01f, e.transform.lossyScale.y);
            // With a y scale of 2 and height 1.5, the local offset is about 1.95 / 2 = 0.975,
            // which the parent scales back to 1.95 world units.
            transform.localPosition = Vector3.up * ((e.height + 0.45f + Mathf.Sin(t * 2.2f) * 0.06f) / s);
            transform.localRotation = Quaternion.Euler(0f, t * 90f, 0f);
            transform.localScale = Vector3.one / s;
        }

        void LateUpdate()
        {
            if (!e || e.dead || e.SoulLeaving || e.soulMode != SoulMode.Thrall) { Destroy(gameObject); return; }
            t += Time.deltaTime;
            Place();
        }
    }
}
