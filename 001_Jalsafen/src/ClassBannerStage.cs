/*
 * Renders six class hero portraits into their own render textures from an offscreen studio that is
 * built lazily on first need. A UI calls Hero each frame, which keeps the studio active for 0.3
 * seconds; once that lapses, LateUpdate deactivates the studio and stops rendering. While visible,
 * LateUpdate runs at most 24 times a second: it animates every model, then renders each hero alone
 * into its texture by hiding the others, aiming the camera and swapping global ambient lighting.
 * Select stamps a time that drives a short spin and hop on the chosen hero.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    /// Offscreen display for the six class hero banners, rendered by a dedicated disabled
    /// studio camera that only sees its own layer, far away from the world.
    [DefaultExecutionOrder(211)]
    public sealed class ClassBannerStage : MonoBehaviour
    {
        const int Layer = 31;
        const int N = 6;
        readonly SavedHeroPreviewModel[] models = new SavedHeroPreviewModel[6];
        readonly RenderTexture[] targets = new RenderTexture[6];
        /// <summary>
        /// Last selection time per slot, starting at -99 so no spin animation plays at startup.
        /// </summary>
        readonly float[] pickedAt = { -99f, -99f, -99f, -99f, -99f, -99f };
        int selected = -1;
        float visibleUntil;
        float nextRender;
        GameObject studio;
        Camera cam;
        Light key;
        static readonly PlayerClass[] Classes = {
            PlayerClass.Ranger, PlayerClass.Warrior, PlayerClass.Duelist,
            PlayerClass.Taoist, PlayerClass.Soulreaper, PlayerClass.Awakened };
        /// <summary>
        /// Every call extends visibility, even one with an out-of-range index that returns null, so
        /// rendering continues only while something keeps calling this.
        /// </summary>
        public Texture Hero(int i) { visibleUntil = Time.unscaledTime + 0.3f; return i < 0 || i >= 6 ? null : targets[i]; }
        /// <summary>
        /// Reselecting the current index returns early so its spin does not restart; -1 or another
        /// out-of-range value clears the selection without stamping a time.
        /// </summary>
        public void Select(int i) { if (i == selected) return; if (i >= 0 && i < 6) pickedAt[i] = Time.unscaledTime; selected = i; }
        void Ensure()
        {
            if (studio) return;
            studio = new GameObject("Class banner studio") { hideFlags = HideFlags.DontSave, layer = Layer };
            studio.transform.position = new Vector3(-7000f, -5000f, 0f);
            var rig = new GameObject("Class banner camera") { layer = Layer };
            rig.transform.SetParent(studio.transform, false);
            cam = rig.AddComponent<Camera>();
            cam.enabled = false; cam.orthographic = true; cam.nearClipPlane = .1f; cam.farClipPlane = 20f;
            // int.MinValue has only bit 31 set, so this camera, like the key light and lamps,
            // affects only objects on Layer 31.
            cam.cullingMask = unchecked((int)int.MinValue); cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.clear; cam.allowHDR = cam.allowMSAA = cam.useOcclusionCulling = false;
            var data = cam.GetUniversalAdditionalCameraData();
            data.renderShadows = data.requiresDepthTexture = data.requiresColorTexture = data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;               // native banner pixels
            var keyRig = new GameObject("Key") { layer = Layer };
            keyRig.transform.SetParent(studio.transform, false);
            keyRig.transform.localRotation = Quaternion.LookRotation(new Vector3(.45f, -.6f, 1f));
            key = keyRig.AddComponent<Light>(); key.type = LightType.Directional; key.color = new Color(1f, .9f, .76f);
            key.intensity = 1.55f; key.cullingMask = unchecked((int)int.MinValue); key.shadows = LightShadows.None;
            for (int i = 0; i < 6; i++)
            {
                var root = new GameObject("Class hero " + Classes[i]) { layer = Layer };
                // Heroes sit 6 units apart along x, and Frame uses the same spacing to aim at slot
                // i.
                root.transform.SetParent(studio.transform, false); root.transform.localPosition = new Vector3(i * 6f, 0f, 0f);
                // If Build throws, a warning is logged and models[i] stays null, which later loops
                // skip, but the lamps and texture are still created.
                try { models[i] = SavedHeroPreviewModel.Build(Classes[i], null, 1, root.transform, Layer); models[i].Pet.gameObject.SetActive(false);
                    models[i].Hero.localRotation = Quaternion.Euler(0f, 200f, 0f);
                } catch (Exception e) { Debug.LogWarning("Class banner hero " + Classes[i] + ": " + e.Message); }
                Lamp(root.transform, new Vector3(-1.2f, 2.6f, 1.8f), new Color(1f, .7f, .35f), 4.5f);
                Lamp(root.transform, new Vector3(1.6f, 2.2f, -1.8f), new Color(.65f, .76f, 1f), 3f);
                targets[i] = new RenderTexture(260, 340, 24, RenderTextureFormat.ARGB32)
                { name = "Class banner " + Classes[i], filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                  useMipMap = false, autoGenerateMips = false, antiAliasing = 1, hideFlags = HideFlags.DontSave };
                targets[i].Create();
            }
        }
        void Lamp(Transform parent, Vector3 at, Color c, float intensity)
        {
            var go = new GameObject("Lamp") { layer = Layer }; go.transform.SetParent(parent, false); go.transform.localPosition = at;
            var lamp = go.AddComponent<Light>(); lamp.type = LightType.Point; lamp.color = c; lamp.intensity = intensity;
            lamp.range = 7f; lamp.cullingMask = unchecked((int)int.MinValue); lamp.shadows = LightShadows.None;
        }
        void LateUpdate()
        {
            if (Time.unscaledTime > visibleUntil) { if (studio) studio.SetActive(false); return; }
            Ensure(); studio.SetActive(true);
            // Throttles rendering to 24 updates a second, about every 0.042 seconds.
            if (Time.unscaledTime < nextRender) return; nextRender = Time.unscaledTime + 1f / 24f;
            float t = Time.unscaledTime;
            for (int i = 0; i < 6; i++)
            { var m = models[i]; if (m == null || !m.Root) continue; m.Tick(t + i * 1.7f);
                // Ramps from 0 to 1 over 0.55 seconds after selection; 0.275 seconds in gives 0.5.
                float pick = Mathf.Clamp01((t - pickedAt[i]) / .55f);
                // The ease-out spin is cut into 24 steps. With pick at 0.5, 1 minus 0.125 is
                // 0.875, times 24 is 21, which adds 315 degrees on top of the base yaw of 192 or
                // 205.
                float yaw = (i == selected ? 192 : 205) + (pick < 1 ? Mathf.Floor((1 - Mathf.Pow(1 - pick, 3)) * 24) / 24f * 360 : 0);
                // Yaw is snapped to 3-degree steps, so the sway moves in visible jumps.
                yaw += Mathf.Sin(t * .5f + i) * (i == selected ? 6f : 3f); m.Hero.localRotation = Quaternion.Euler(0, Mathf.Round(yaw / 3f) * 3f, 0);
                // The hop peaks at 0.12 units when pick is 0.5 and applies only to the selected
                // hero mid-spin.
                float hop = i == selected && pick < 1 ? Mathf.Sin(pick * Mathf.PI) * .12f : 0;
                m.Hero.localPosition = Vector3.up * hop; }
            for (int i = 0; i < 6; i++)
            { if (models[i] == null || !targets[i]) continue;
              // Only hero i is active during its render, so neighbours do not appear in its
              // texture.
              for (int j = 0; j < 6; j++) if (models[j] != null && models[j].Root) models[j].Root.gameObject.SetActive(j == i);
              Frame(i); Render(); }
            // All heroes are reactivated after the renders.
            for (int i = 0; i < 6; i++) if (models[i] != null && models[i].Root) models[i].Root.gameObject.SetActive(true);
        }
        void Frame(int i)
        {
            var at = studio.transform.position + new Vector3(i * 6f, 0, 0); var b = models[i].RestHeroBounds;
            // The frame is at least 1.9 units tall, otherwise the hero's top above the stage plus
            // 0.25; a top at 2.1 gives 2.35.
            float height = Mathf.Max(1.9f, b.max.y - at.y + .25f);
            // Half-height times 1.12 leaves a margin; 2.35 gives 1.316, and the aspect is 260/340,
            // about 0.765.
            cam.orthographicSize = height * .56f; cam.aspect = (float)targets[i].width / targets[i].height; cam.targetTexture = targets[i];
            var rot = Quaternion.Euler(8f, 0f, 0f); var focus = new Vector3(at.x, at.y + height * .5f - .06f, at.z);
            // The camera sits 8 units back along its 8-degree downward tilt, inside the 20-unit
            // far clip.
            cam.transform.rotation = rot; cam.transform.position = focus - rot * Vector3.forward * 8f;
        }
        void Render()                                                        // portrait lighting, ambient settings restored afterwards
        {
            // Global lighting is saved here and restored in finally, even if rendering throws, so
            // the world scene keeps its own ambient and sun.
            var amb = RenderSettings.ambientMode; var color = RenderSettings.ambientLight; var probe = RenderSettings.ambientProbe;
            var sun = RenderSettings.sun;
            try
            {
                RenderSettings.sun = key; RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(.4f, .42f, .5f); var h = new SphericalHarmonicsL2();
                // The flat colour is also written into the ambient probe as spherical harmonics.
                h.AddAmbientLight(RenderSettings.ambientLight); RenderSettings.ambientProbe = h;
                cam.Render();
            }
            finally { RenderSettings.ambientMode = amb; RenderSettings.ambientLight = color; RenderSettings.ambientProbe = probe; RenderSettings.sun = sun; }
        }
        void OnDestroy()
        {
            foreach (var m in models) m?.Dispose();
            // Textures are released before they are destroyed, and destroying the studio removes
            // its child objects.
            foreach (var t in targets) if (t) { t.Release(); Destroy(t); }
            if (studio) Destroy(studio);
        }
    }
}
