/*
 * Draws a soft additive pool on the ground under each torch near the player, plus a camera-facing
 * glow at each flame on higher render tiers, all as quads in one preallocated dynamic mesh. Each
 * LateUpdate first fades the shared lamp glass emission with darkness. Then, at most 15 times a
 * second, it gathers torches within Reach, sorts them nearest first and rewrites quad corners and
 * colours up to a per-device cap. Quads left over from the previous refresh are collapsed and made
 * transparent, so the index buffer built once in Awake never changes.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Warm ground pools and flame glows under nearby torches at night, batched into one additive mesh.</summary>
    public class TorchGlow : MonoBehaviour
    {
        static TorchGlow I;
        /// <summary>
        /// Creates the single instance on first call; OnDestroy clears the reference so a later
        /// call rebuilds it.
        /// </summary>
        public static void Ensure()
        {
            if (I) return;
            var go = new GameObject("TorchGlow");
            I = go.AddComponent<TorchGlow>();
        }

        const int Max = 40;
        const float Reach = 30f;
        readonly Vector3[] verts = new Vector3[Max * 4];
        readonly Color32[] cols = new Color32[Max * 4];
        Mesh mesh;
        MeshRenderer mr;
        Material mat;
        Material lampGlass;
        float glassAt = -1f;
        int shown;
        float acc;

        void Awake()
        {
            mat = new Material(Art.ParticleUnlit) { name = "torchGlow" };
            var tex = Art.Tex("softdisc");
            mat.SetTexture("_BaseMap", tex);
            mat.mainTexture = tex;
            mat.SetColor("_BaseColor", Color.white);
            Art.MakeTransparent(mat, true);
            mat.SetFloat("_SrcBlend", 5); // additive on black reads as warmth without washing the world grey
            mat.SetFloat("_DstBlend", 1);
            mesh = new Mesh { name = "torchGlow" };
            mesh.MarkDynamic();
            var uv = new Vector2[Max * 4];
            var idx16 = new int[Max * 6];
            // Each quad's corners follow the order Quad writes them (-x-y, -x+y, +x+y, +x-y),
            // split into two triangles sharing the first and third corner.
            for (int q = 0; q < Max; q++)
            {
                uv[q * 4] = new Vector2(0, 0); uv[q * 4 + 1] = new Vector2(0, 1); uv[q * 4 + 2] = new Vector2(1, 1); uv[q * 4 + 3] = new Vector2(1, 0);
                idx16[q * 6] = q * 4; idx16[q * 6 + 1] = q * 4 + 1; idx16[q * 6 + 2] = q * 4 + 2;
                idx16[q * 6 + 3] = q * 4; idx16[q * 6 + 4] = q * 4 + 2; idx16[q * 6 + 5] = q * 4 + 3;
            }
            mesh.vertices = verts; mesh.uv = uv; mesh.colors32 = cols; mesh.triangles = idx16;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false; mr.enabled = false;
        }

        // HDR emission on the shared flame glass
        static readonly Color GlassDay = new Color(0.16f, 0.1f, 0.04f);
        static readonly Color GlassNight = new Color(2.2f, 1.3f, 0.5f);
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Parallel scratch buffers holding list index and squared distance of torches in reach;
        /// past 256 the rest are dropped.
        /// </summary>
        readonly int[] candIdx = new int[256];
        readonly float[] candD = new float[256];

        void LateUpdate()
        {
            var dn = DayNight.I; var p = Player.I;
            float
            torch = dn ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.15f, .7f, dn.Darkness)) : 0f;
            Glass(torch);
            bool show = torch > .02f && p && EnvLook.On("pools") && MobilePerf.RenderTier < 4;
            if (mr.enabled != show) mr.enabled = show;
            if (!show) return;
            // Rebuilds run about 15 times a second; the leftover of each interval is discarded,
            // not carried.
            acc += Time.deltaTime; if (acc < 1f / 15f) return; acc = 0;
            var pos = p.Pos;
            var cam = PixelCamera.I ? PixelCamera.I.cam : null;
            var ax = cam ? cam.transform.right : Vector3.right;
            var ay = cam ? cam.transform.up : Vector3.up;
            bool bigGlow = MobilePerf.RenderTier < 3;
            // The cap counts quads, not torches, since one torch can use two: 16 on touch devices,
            // 8 once PhoneHeat reaches 2.
            int cap = TouchControls.Active ? (PhoneHeat.Level >= 2 ? 8 : 16) : Max;
            float now = Time.time;
            var lights = DayNight.Torches; int n = 0; int qn;
            for (int i = 0; i < lights.Count; i++)
            {
                var L = lights[i];
                if (!L) continue;
                var t = L.transform.position; float dx = t.x - pos.x, dz = t.z - pos.z, d2 = dx * dx + dz * dz;
                if (d2 > Reach * Reach) continue;
                if (n == candIdx.Length) break;
                candIdx[n] = i;
                candD[n++] = d2;
            }
            // Sorting both arrays by squared distance lets the nearest torches win when the cap
            // cuts the list.
            System.Array.Sort(candD, candIdx, 0, n);
            qn = 0;
            for (int i = 0; i < n && qn < cap; i++)
            {
                var L = lights[candIdx[i]];
                var t = L.transform.position;
                // Fades a torch over the last 4 m of Reach: at 28 m, (30 - 28) / 4 gives .5;
                // nearer than 26 m gives 1.
                float close = Mathf.Clamp01((Reach - Mathf.Sqrt(candD[i])) / 4f);
                // Flicker stays between .85 and 1, keyed by time and list index so neighbouring
                // torches don't pulse together.
                float flick = .85f + .15f * Mathf.PerlinNoise(now * 6f, candIdx[i] * 1.7f);
                float a = torch * flick * close;
                var col = L.color;
                // Pool half-size follows light range, clamped: range 6 gives 2.52 m, range 3 gives
                // 1.8.
                float rad = Mathf.Clamp(L.range * .42f, 1.8f, 4.2f);
                Quad(qn++, new Vector3(t.x, .04f, t.z), new Vector3(rad, 0, 0), new Vector3(0, 0, rad), col, a * .18f);
                if (!bigGlow || qn >= cap) continue;
                if (!WorldGen.HasFlame(L)) continue;
                float pr = .42f;
                // The flame billboard's alpha snaps to quarter steps before halving, so small
                // flicker changes don't show on it.
                Quad(qn++, t, ax * pr, ay * pr, col, Mathf.Round(a * 4f) / 4f * .5f);
            }
            for (int i = qn; i < shown; i++)
            {
                verts[i * 4] = verts[i * 4 + 1] = verts[i * 4 + 2] = verts[i * 4 + 3] = pos;
                cols[i * 4] = cols[i * 4 + 1] = cols[i * 4 + 2] = cols[i * 4 + 3] = new Color32(0, 0, 0, 0);
            }
            shown = qn;
            mesh.SetVertices(verts); mesh.SetColors(cols);
            // 72 m covers twice Reach plus the widest 4.2 m pool, 68.4 m, around the player.
            mesh.bounds = new Bounds(pos, new Vector3(72, Reach, 72));
        }
        void Quad(int q, Vector3 c, Vector3 ax, Vector3 ay, Color tint, float alpha)
        {
            int v = q * 4;
            verts[v] = c - ax - ay; verts[v + 1] = c - ax + ay; verts[v + 2] = c + ax + ay; verts[v + 3] = c + ax - ay;
            // Tint channels above 1 clamp to 255, so overbright light colours lose their excess
            // here.
            var col32 = new Color32((byte)(Mathf.Clamp01(tint.r) * 255f), (byte)(Mathf.Clamp01(tint.g) * 255f), (byte)(Mathf.Clamp01(tint.b) * 255f), (byte)(Mathf.Clamp01(alpha) * 255f));
            cols[v] = col32; cols[v + 1] = col32; cols[v + 2] = col32; cols[v + 3] = col32;
        }

        void Glass(float torch)
        {
            if (!lampGlass) lampGlass = Art.Mat("white", Art.Hex("ffcf7a"), GlassNight, 0.05f);
            // With "lamps" off the glass stays at full night emission.
            float mix = EnvLook.On("lamps") ? torch : 1f;
            // glassAt starts at -1, so the first call always writes; later changes under .01 are
            // skipped.
            if (Mathf.Abs(mix - glassAt) < 0.01f) return;
            glassAt = mix;
            lampGlass.SetColor(EmissionId, Color.Lerp(GlassDay, GlassNight, mix));
        }

        void OnDestroy() { if (I == this) I = null; if (mat) Destroy(mat); if (mesh) Destroy(mesh); }
    }
}
