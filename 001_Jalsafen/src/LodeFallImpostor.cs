/*
 * Places painted waterfall fragments as flat textured quads. Read loads a JSON manifest from
 * Resources once and keeps it only if its version and view settings match fixed values. TryCreate
 * finds the manifest entry for an index, builds and caches that index's material and quad mesh on
 * first use, then spawns a card object under the given parent.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // Painted waterfall fragments drawn as textured cards, described by a resource manifest.
    public static class LodeFallImpostor
    {
        /// <summary>
        /// Set before loading, so a missing or rejected manifest is not reloaded on every call.
        /// </summary>
        static bool read;
        static Manifest manifest;
        /// <summary>
        /// Per-index caches filled lazily; TryCreate accepts only indices 0 to 11, their length.
        /// </summary>
        static readonly Material[] materials = new Material[12];
        static readonly Mesh[] meshes = new Mesh[12];
        public static int AvailableCount
        {
            get { Read(); return manifest == null || manifest.cards == null ? 0 : manifest.cards.Length; }
        }

        static void Read()
        {
            if (read) return;
            read = true;
            var text = Resources.Load<TextAsset>("JalsafenArt/LodestarFall/manifest");
            if (text) manifest = JsonUtility.FromJson<Manifest>(text.text);
            // Rejected unless it holds version 1, pitch 38, yaw 45 and 26 pixels per metre; 38 and
            // 45 are the angles TryCreate orients each quad by.
            if (manifest != null &&
                (manifest.version != 1 || manifest.pitch != 38f || manifest.yaw != 45f ||
                 manifest.pixelsPerMetre != 26f)) manifest = null;
        }

        public static bool TryCreate(int index, Transform parent, Vector3 at)
        {
            Read();
            if (manifest == null || manifest.cards == null || index < 0 ||
                index >= materials.Length) return false;
            Entry entry = null;
            for (int i = 0; i < manifest.cards.Length; i++)
                if (manifest.cards[i].index == index) { entry = manifest.cards[i]; break; }
            if (entry == null) return false;
            if (!materials[index])
            {
                var texture = Resources.Load<Texture2D>("JalsafenArt/LodestarFall/fragment" + index);
                // A missing texture returns without caching, so a later call retries the load.
                if (!texture) return false;
                var material = new Material(Art.Unlit) { name = "LodeFallCard" + index };
                material.SetTexture("_BaseMap", texture);
                material.mainTexture = texture;
                material.SetColor("_BaseColor", Color.white);
                Art.MakeTransparent(material, false);
                materials[index] = material;
            }
            if (!meshes[index])
            {
                var rotation = Quaternion.Euler(38f, 45f, 0f);
                // Half the extent along the rotated axes: extent 2 puts the corners 1 unit
                // left/right and up/down of center.
                var right = rotation * Vector3.right * (entry.extent * 0.5f);
                var up = rotation * Vector3.up * (entry.extent * 0.5f);
                var mesh = new MeshBuilder();
                var p = entry.center;
                // Map the texture's UVs unchanged and keep the source winding,
                // or the rotated quads twist and mirror the painted fragments.
                mesh.QuadUV(p - right - up, p - right + up, p + right + up, p + right - up,
                            Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
                meshes[index] = mesh.Build("LodeFallCard" + index);
            }
            // Every card for an index shares that index's cached mesh and material.
            var go = Art.MeshObject("lodeFallCard" + index, meshes[index], materials[index], parent, at, false);
            go.isStatic = false;
            go.GetComponent<Renderer>().receiveShadows = false;
            return true;
        }

        [Serializable]
        public sealed class Entry { public int index; public int pixels; public Vector3 center; public float extent; }

        [Serializable]
        public sealed class Manifest
        {
            public int version;
            public float pitch;
            public float yaw;
            public float pixelsPerMetre;
            public Entry[] cards;
        }
    }
}
