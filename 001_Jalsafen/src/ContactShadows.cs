/*
 * Draws a soft ground blob under each actor near the player, all packed into one dynamic mesh of
 * up to 96 quads that LateUpdate rebuilds every frame. Awake builds the material, the fixed UVs
 * and the triangle indices once. LateUpdate then fills slots in order from units, remote players
 * and the companion, stopping when the slots run out. Blob writes each quad into the shared vertex
 * and colour arrays. The renderer stays on only while a player exists and EnvLook.On("blobs") is
 * true.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// One ground pool for every actor. This layer is a compact, grounded blob under
    /// player bodies, units, remote players and the companion.
    /// </summary>
    public class ContactShadows : MonoBehaviour
    {
        static ContactShadows I;
        /// <summary>
        /// Every buffer is sized from this cap: 4 vertices and 6 indices per quad. Actors past the
        /// 96th filled slot in a frame get no blob.
        /// </summary>
        const int Max = 96;
        /// <summary>
        /// This is the horizontal distance from the player beyond which an actor gets no blob. The
        /// hand-set mesh bounds are also derived from it.
        /// </summary>
        const float Reach = 26f;
        static readonly Color Ink = new Color(0.080f, 0.090f, 0.150f, 1f);

        public static void Ensure()
        {
            if (I) return;
            I = new GameObject("ContactShadows").AddComponent<ContactShadows>();
        }

        Mesh mesh;
        MeshRenderer mr;
        Material mat;
        readonly Vector3[] verts = new Vector3[Max * 4];
        readonly Color32[] cols = new Color32[Max * 4];
        int shown; // entries drawn last frame; the tail past these are parked
        /// <summary>
        /// This is the player position cached each frame. Blob measures range from it, and parked
        /// slots collapse onto it.
        /// </summary>
        Vector3 hero;

        void Awake()
        {
            mat = new Material(Art.ParticleUnlit) { name = "actorContactShadow" };
            Texture2D soft = Foliage.ShadowTex(false, true);
            mat.SetTexture("_BaseMap", soft); mat.mainTexture = soft;
            mat.SetColor("_BaseColor", Ink);
            Art.MakeTransparent(mat); mat.renderQueue = 2461;

            mesh = new Mesh { name = "actorContactShadows" };
            mesh.MarkDynamic();
            Vector2[] uv = new Vector2[Max * 4]; int[] tris = new int[Max * 6];
            // Quad i owns vertices 4i to 4i+3, with corners in the same order Blob writes them,
            // drawn as triangles 0-1-2 and 0-2-3. For example, quad 2 uses vertices 8 to 11 and
            // indices 12 to 17.
            for (int i = 0; i < Max; i++)
            {
                uv[i * 4] = new Vector2(0, 0); uv[i * 4 + 1] = new Vector2(0, 1);
                uv[i * 4 + 2] = new Vector2(1, 1); uv[i * 4 + 3] = new Vector2(1, 0);
                tris[i * 6] = i * 4; tris[i * 6 + 1] = i * 4 + 1; tris[i * 6 + 2] = i * 4 + 2;
                tris[i * 6 + 3] = i * 4; tris[i * 6 + 4] = i * 4 + 2; tris[i * 6 + 5] = i * 4 + 3;
            }
            mesh.vertices = verts; mesh.uv = uv; mesh.colors32 = cols; mesh.triangles = tris;

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.enabled = false;
        }

        void LateUpdate()
        {
            Player player = Player.I;
            bool on = player && EnvLook.On("blobs");
            if (mr.enabled != on) mr.enabled = on;
            if (!on) return;
            hero = player.Pos;

            // Touch devices without real shadows get a firmer blob.
            float strength = TouchControls.Active && !MobilePerf.Shadows ? 0.30f : 0.24f;
            // n is both the count of filled slots and the next free index. Blob advances it only
            // on success, so actors out of range take no slot.
            int n = 0;

            List<Unit> units = Unit.All;
            for (int i = 0; i < units.Count && n < Max; i++)
            {
                Unit u = units[i];
                if (!u || u.dead || u.isProp || !u.isActiveAndEnabled) continue;
                Vector3 at = u.Pos;
                float lift = Mathf.Max(0f, at.y);
                // Actor bodies hover off the ground; the blob keeps them glued there.
                if (u is Player bodyPlayer)
                {
                    if (bodyPlayer.ghost) continue;
                    if (bodyPlayer.rig) lift += Mathf.Max(0f, bodyPlayer.rig.hover);
                }
                if (Blob(n, at, u.radius, lift, strength)) n++;
            }
            foreach (KeyValuePair<string, RemotePlayer> rp in Net.Remotes)
            {
                if (n >= Max) break;
                RemotePlayer r = rp.Value;
                if (!r || r.dead || !r.isActiveAndEnabled) continue;
                if (Blob(n, r.Pos, 0.5f, r.Rig ? Mathf.Max(0f, r.Rig.hover) : 0f, strength)) n++;
            }
            Companion c = Companion.I;
            if (c && c.isActiveAndEnabled && n < Max && Blob(n, c.transform.position, 0.32f, 0f, strength)) n++;

            // Collapse the unused tail onto the hero with zero alpha rather than re-pushing the whole buffer.
            for (int i = n; i < shown; i++)
            {
                // If last frame drew 10 quads and this frame draws 7, slots 7 to 9 shrink to a
                // transparent point on the player. Slots past 10 were already parked on an earlier
                // frame.
                verts[i * 4] = verts[i * 4 + 1] = verts[i * 4 + 2] = verts[i * 4 + 3] = hero;
                cols[i * 4] = cols[i * 4 + 1] = cols[i * 4 + 2] = cols[i * 4 + 3] = new Color32(255, 255, 255, 0);
            }
            shown = n;
            mesh.SetVertices(verts); mesh.SetColors(cols);
            // The bounds are centred on the player and are 62.4 units across. That covers every
            // quad within Reach, whose centres span 52 units, so culling cannot drop a blob.
            mesh.bounds = new Bounds(hero, new Vector3(Reach * 2.4f, 8f, Reach * 2.4f));
        }

        /// <summary>Writes one quad; false when the actor is out of range and the slot stays free.</summary>
        bool Blob(int q, Vector3 at, float radius, float lift, float strength)
        {
            float ox = at.x - hero.x, oz = at.z - hero.z;
            if (ox * ox + oz * oz > Reach * Reach) return false;
            // Size tracks the body, squashed and faded while it is off the ground.
            float half = Mathf.Clamp(radius * 1.30f, 0.30f, 3.5f) / (1f + lift * 0.5f);
            // With strength 0.24, alpha is 61 on the ground and 34 at lift 1.
            byte a = (byte)(Mathf.Clamp01(strength / (1f + lift * 0.8f)) * 255f);
            int v = q * 4;
            Vector3 c = new Vector3(at.x, 0.03f, at.z);
            verts[v]     = c + new Vector3(-half, 0f, -half);
            verts[v + 1] = c + new Vector3(-half, 0f,  half);
            verts[v + 2] = c + new Vector3( half, 0f,  half);
            verts[v + 3] = c + new Vector3( half, 0f, -half);
            Color32 col = new Color32(255, 255, 255, a);
            cols[v] = cols[v + 1] = cols[v + 2] = cols[v + 3] = col;
            return true;
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            if (mat) Destroy(mat);
            if (mesh) Destroy(mesh);
        }
    }
}
