/*
 * For Legendary and better items, Attach merges all of the holder's child meshes into one slightly
 * inflated hull. It draws the hull with front faces culled, which forms a halo, and puts a
 * WeaponAura on it holding the material, colour and sampled vertices. LateUpdate steps the hull
 * colour through four brightness levels at 15 Hz. When the weapon is near the viewer, it also
 * sheds sparks from the sampled vertices. Inflated copies are cached per source mesh in a static
 * dictionary. OnDestroy frees the material and the combined mesh that Attach created for this
 * instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Glowing shell around Epic and better weapons; Mythic weapons pulse
    // brighter and shed sparks faster.
    public sealed class WeaponAura : MonoBehaviour
    {
        private Material mat;
        private Color color;
        private bool mythic;
        /// <summary>
        /// Chooses the pulse style: banded materials vary alpha, and the others vary colour
        /// brightness.
        /// </summary>
        private bool banded;
        /// <summary>
        /// t is elapsed time, step is the time since the last colour update, and motes holds
        /// fractional sparks.
        /// </summary>
        private float t, step, motes;
        private MeshFilter hull;
        /// <summary>
        /// Up to 48 vertices of the combined mesh, in the hull's local space, used as spark
        /// origins.
        /// </summary>
        private Vector3[] spots;

        public static void Attach(Transform holder, Item item)
        {
            if (holder == null || item == null || item.rarity < Rarity.Legendary) return;
            // a humanoid with a live rig carries its own aura; this version
            // stays the fallback for plain meshes.
            if (holder.gameObject.activeInHierarchy && holder.GetComponentInParent<HumanoidRig>() && ItemLook16.On && !LiveConfig.Off("ascendant") && ItemAuraWorld17.Available) return;
            // The colour comes from the item's power when it has one, otherwise from its glow. If
            // that is nearly black, the item colour is used.
            Color c = item.power != Power.None ? Loot.Def(item.power).color : item.Glow;
            if (c.maxColorComponent < 0.01f) c = item.Color;
            MeshFilter[] filters = holder.GetComponentsInChildren<MeshFilter>(true);
            List<CombineInstance> ci = new List<CombineInstance>();
            Matrix4x4 toLocal = holder.worldToLocalMatrix;
            foreach (MeshFilter f in filters)
            {
                // Meshless filters, outlines and anything named "aura…" are skipped, so an
                // existing hull is never wrapped again. Inactive children are included.
                if (f.sharedMesh == null || f.name == "outline" || f.name.StartsWith("aura")) continue;
                // Each child mesh is mapped into the holder's local space, so the merged mesh
                // lines up when placed at the holder's origin.
                ci.Add(new CombineInstance { mesh = Hull(f.sharedMesh), transform = toLocal * f.transform.localToWorldMatrix });
            }
            if (ci.Count == 0) return;
            Mesh m = new Mesh { name = "weaponAura" };
            // Merging submeshes gives one submesh, so the single aura material covers everything.
            m.CombineMeshes(ci.ToArray(), true, true);
            bool band = LootDrop.BandedLight;
            Material am = band ? FxArt.Shell(c, 0.5f, 0.5f, 1.45f, 0.35f)
                               : Art.NewFadeMat("white", c * 0.3f, true);
            // Culling front faces leaves only the far side of the inflated shell visible, so the
            // halo does not hide the weapon.
            am.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Front);
            GameObject ao = Art.MeshObject("auraHull", m, am, holder, Vector3.zero);
            WeaponAura wa = ao.AddComponent<WeaponAura>();
            wa.mat = am;
            wa.color = c;
            wa.mythic = item.rarity >= Rarity.Mythic;
            wa.hull = ao.GetComponent<MeshFilter>();
            wa.banded = band;
            Vector3[] mv = m.vertices;
            wa.spots = new Vector3[Mathf.Min(48, mv.Length)];
            // Stepping by 7919 modulo the vertex count spreads the picks. Example with 1000
            // vertices: indices 0, 919, 838 and so on.
            for (int i = 0; i < wa.spots.Length; i++) wa.spots[i] = mv[i * 7919 % mv.Length];
        }

        // hull cache keyed by base mesh
        private static readonly Dictionary<Mesh, Mesh> hulls = new Dictionary<Mesh, Mesh>();

        // copy of the mesh pushed outward along normals averaged over
        // co-located vertices, so split edges stay closed
        private static Mesh Hull(Mesh source)
        {
            // A cached hull is reused only while it still exists as a Unity object. Otherwise it
            // is rebuilt and stored again.
            if (hulls.TryGetValue(source, out Mesh cached) && cached) return cached;
            Vector3[] verts = source.vertices;
            Vector3[] normals = source.normals;
            Dictionary<Vector3Int, Vector3> sums = new Dictionary<Vector3Int, Vector3>();
            // Positions are snapped to a 1/500 grid, so vertices that share a position but were
            // split for seams share one key.
            System.Func<Vector3, Vector3Int> key = p => new Vector3Int(Mathf.RoundToInt(p.x * 500f), Mathf.RoundToInt(p.y * 500f), Mathf.RoundToInt(p.z * 500f));
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3Int k = key(verts[i]);
                sums.TryGetValue(k, out Vector3 sum);
                // When the mesh lacks normals for every vertex, up is summed instead.
                sums[k] = sum + (normals.Length == verts.Length ? normals[i] : Vector3.up);
            }
            Vector3[] moved = new Vector3[verts.Length];
            Vector3[] smooth = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                smooth[i] = sums[key(verts[i])].normalized;
                // Every vertex moves 0.045 units along its averaged normal, so split copies move
                // together and the shell has no gaps.
                moved[i] = verts[i] + smooth[i] * 0.045f;
            }
            // The copy keeps the source's triangles and other data, and only its vertices and
            // normals are replaced. Bounds are then recalculated because the vertices moved.
            Mesh h = Instantiate(source);
            h.name = source.name + "_auraHull";
            h.vertices = moved;
            h.normals = smooth;
            h.RecalculateBounds();
            hulls[source] = h;
            return h;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            step += dt;
            // 15 Hz is enough for a soft halo
            if (step >= 1f / 15f)
            {
                // Setting step to zero instead of subtracting the interval drops any leftover
                // time.
                step = 0f;
                // The sine is mapped to 0–1 and floored to quarters, giving 0, 0.25, 0.5 or 0.75,
                // and 1 only at the exact peak. Example: a sine of 0.3 gives 0.65 × 4 = 2.6, which
                // floors to 2, so p is 0.5.
                float p = Mathf.Floor((0.5f + Mathf.Sin(t * 2.6f) * 0.5f) * 4f) / 4f;
                // For banded materials, alpha runs from 0.72 to 0.92, or from 0.9 up to a cap of 1
                // when mythic. Otherwise the colour is scaled from 0.55 to 0.8, or from 0.85 to
                // 1.2 when mythic.
                if (mat && banded) mat.SetColor("_BaseColor", new Color(color.r, color.g, color.b, Mathf.Min(1f, (mythic ? 0.9f : 0.72f) + p * 0.2f)));
                else if (mat) mat.SetColor("_BaseColor", color * ((mythic ? 0.85f : 0.55f) + p * (mythic ? 0.35f : 0.25f)));
            }
            if (spots == null || spots.Length == 0) return;
            Vector3 p2 = transform.position;
            // When far from the viewer the accumulator is cleared, so no burst of sparks appears
            // on return.
            if (!ReferenceEquipmentFx.NearViewer(p2)) { motes = 0f; return; }
            // Sparks arrive at 9 per second when mythic and 5 otherwise. The cap of 1.5 means the
            // loop below runs at most once per frame.
            motes = Mathf.Min(1.5f, motes + dt * (mythic ? 9f : 5f));
            while (motes >= 1f)
            {
                // The spark is used up even when the budget check refuses, so it is not retried.
                motes -= 1f;
                // a spark at a random point of the hull
                if (ReferenceEquipmentFx.TryBudget(p2))
                    Fx.Glow(transform.TransformPoint(spots[Random.Range(0, spots.Length)]),
                        Random.value < 0.25f ? Color.white : color, 1, 0.01f,
                        mythic ? 0.6f : 0.4f, 0.045f, mythic ? 0.8f : 0.6f);
            }
        }

        private void OnDestroy()
        {
            // Only this instance's material and combined mesh are destroyed, and the cached hulls
            // stay in the static dictionary.
            if (mat) Destroy(mat);
            if (hull && hull.sharedMesh) Destroy(hull.sharedMesh);
        }
    }
}
