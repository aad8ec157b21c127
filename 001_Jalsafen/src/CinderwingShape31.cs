using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The Cinderwing Mantle's wing: a fan of five tapering feathers swept back and out from the
    /// shoulder pivot, mirrored by side (-1 left, +1 right). Built once per side.
    /// </summary>
    public static class CinderwingShape31
    {
        static readonly Dictionary<int, Mesh> cache = new Dictionary<int, Mesh>();

        public static Mesh Wing(int side)
        {
            int s = side < 0 ? -1 : 1;
            if (cache.TryGetValue(s, out Mesh m) && m) return m;
            var mb = new MeshBuilder();
            for (int i = 0; i < 5; i++)
            {
                // Feathers fan from 20 to 80 degrees off the back; outer ones are longer.
                float a = (20f + i * 15f) * Mathf.Deg2Rad;
                float len = 0.32f + i * 0.06f;
                Vector3 dir = new Vector3(s * Mathf.Sin(a), 0.35f - i * 0.08f, -Mathf.Cos(a)).normalized;
                Vector3 side90 = Vector3.Cross(dir, Vector3.forward).normalized * 0.045f;
                Vector3 root = new Vector3(s * 0.02f * i, -0.02f * i, 0f);
                Vector3 mid = root + dir * len * 0.55f;
                Vector3 tip = root + dir * len + Vector3.down * 0.04f;
                mb.color = Color.Lerp(Color.white, new Color(1f, 0.6f, 0.3f), i / 4f);
                mb.Leaf(root, mid - side90, tip, mid + side90, Vector3.up, true);
            }
            m = mb.Build("cinderwing" + (s < 0 ? "L" : "R"));
            cache[s] = m;
            return m;
        }
    }
}
