/*
 * Attach gives a holder one ring of three gem shards, unless it already has one, and builds the
 * shared gem mesh on first use. Weapon kind and bounds b set the ring's centre, plane and radius.
 * The shards are parented to a new child object, use the given material, and are placed at once.
 * LateUpdate then advances time and repositions them 15 times per second.
 */
using UnityEngine;

namespace Jalsafen
{
    // a few small gem fragments circling a weapon. Driven by its own
    // LateUpdate with local transforms only - no animator.
    public sealed class WeaponShards : MonoBehaviour
    {
        // gem mesh shared by every shard on every weapon
        private static Mesh shard;
        /// <summary>
        /// Place assumes there are exactly three entries.
        /// </summary>
        private readonly Transform[] parts = new Transform[3];
        private const float EvalHz = 15f;
        private Vector3 center, axisA, axisB;
        private float radius, t, step;

        public static void Attach(Transform holder, Bounds b, WeaponKind kind, Material mat)
        {
            // A WeaponShards component anywhere under the holder stops a second ring from being
            // added.
            if (holder == null || holder.GetComponentInChildren<WeaponShards>()) return;
            // The shared mesh is also rebuilt if it has been destroyed.
            if (!shard)
            {
                // double pyramid gem
                MeshBuilder mb = new MeshBuilder();
                mb.Prism(new Vector3(0, -0.05f, 0), 0f, 0.032f, 0.05f, 6, Mathf.Deg2Rad * 30f, true);
                mb.Prism(Vector3.zero, 0.032f, 0f, 0.085f, 6, Mathf.Deg2Rad * 30f, true);
                shard = mb.Build("weaponShard");
            }
            GameObject go = new GameObject("WeaponShards");
            go.transform.SetParent(holder, false);
            WeaponShards ws = go.AddComponent<WeaponShards>();
            if (kind == WeaponKind.Staff)
            {
                // level ring just below the top of the staff
                ws.center = new Vector3(0, b.max.y - 0.15f, 0);
                ws.axisA = Vector3.right;
                ws.axisB = Vector3.forward;
                ws.radius = 0.2f;
            }
            else if (kind == WeaponKind.Bow)
            {
                // level ring around the bow's grip
                ws.center = new Vector3(0, 0, 0.02f);
                ws.axisA = Vector3.right;
                ws.axisB = Vector3.forward;
                ws.radius = 0.22f;
            }
            else
            {
                // Other weapons orbit in the right/up plane around the forward axis, at 55% of the
                // bounds' forward extent. The radius is the half-width plus 0.1, with a minimum of
                // 0.14. Example: a half-width of 0.03 gives 0.14, and 0.1 gives 0.2.
                ws.center = new Vector3(0, 0, b.max.z * 0.55f);
                ws.axisA = Vector3.right;
                ws.axisB = Vector3.up;
                ws.radius = Mathf.Max(0.14f, b.extents.x + 0.1f);
            }
            for (int i = 0; i < 3; i++)
                ws.parts[i] = Art.MeshObject("shard", shard, mat, go.transform, Vector3.zero).transform;
            ws.Place();
        }

        private void Place()
        {
            for (int i = 0; i < 3; i++)
            {
                if (!parts[i]) continue;
                // The shards sit 120 degrees apart and turn at 1.7 radians per second.
                float a = t * 1.7f + i * Mathf.PI * 2f / 3f;
                parts[i].localPosition = center
                    + (axisA * Mathf.Cos(a) + axisB * Mathf.Sin(a)) * radius
                    + Vector3.Cross(axisA, axisB) * (Mathf.Sin(t * 2.3f + i) * 0.03f);
                parts[i].localRotation = Quaternion.Euler(0, t * 120f + i * 40f, 0);
            }
        }

        // 15 Hz update
        private void LateUpdate()
        {
            t += Time.deltaTime;
            step += Time.deltaTime;
            if (step < 1f / EvalHz) return;
            // Setting step to zero drops the overshoot, so updates can fall slightly below 15 per
            // second.
            step = 0f;
            Place();
        }
    }
}
