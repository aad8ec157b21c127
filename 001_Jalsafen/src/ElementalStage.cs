/*
 * Renders one pet model into a small offscreen texture for a UI panel, using a hidden studio on
 * layer 31 with its own orthographic camera and two directional lights. A panel calls Request each
 * frame it is open. That call builds the studio lazily, rebuilds the model only when the index or
 * the known and shiny flags change, and extends a short visibility window. While that window
 * lasts, LateUpdate turns the model every frame. At most about 30 times a second it also frames
 * the camera on the model's measured bounds and calls Render, which swaps in the stage's own
 * lighting around a manual camera render and then restores the scene's. Drag and Cheer feed the
 * panel's input into the shown pet's rotation and animation.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen {

    // A pet rendered into a texture, standing in a hidden studio of its own
    // with its own key and rim lights.
    [DefaultExecutionOrder(210)]
    public sealed class ElementalStage : MonoBehaviour
    {
        /// <summary>
        /// The one layer the stage camera and lights see: both cull masks are int.MinValue, which
        /// has only bit 31 set. The studio and every part of the model are moved onto it.
        /// </summary>
        const int Layer = 31;

        static ElementalStage inst;
        /// <summary>
        /// Created on first access as a DontSave object, so the stage exists only once something
        /// asks for it. A destroyed instance fails Unity's overloaded truth test and is replaced on
        /// the next access.
        /// </summary>
        public static ElementalStage I
        {
            get
            {
                if (!inst) { var g = new GameObject("Elemental stage"); g.hideFlags = HideFlags.DontSave; inst = g.AddComponent<ElementalStage>(); }
                return inst;
            }
        }

        Camera cam;
        RenderTexture rt;
        GameObject studio;
        Light key, rim;

        CubeeModel model;
        /// <summary>
        /// Stays -1 until the first Show, so the first Request with a valid index differs from it
        /// and builds the model.
        /// </summary>
        int shownIdx = -1;
        bool shownShiny, shownKnown;
        /// <summary>
        /// visibleUntil is the unscaled time after which LateUpdate stops working; nextRender
        /// throttles renders to about 30 a second.
        /// </summary>
        float visibleUntil, nextRender;
        /// <summary>
        /// yaw collects drag turns, spin is a slow sway added on top, and dragV is a decaying drag
        /// speed that keeps the model turning after a drag.
        /// </summary>
        float yaw, spin, dragV;

        // Framing, measured when a pet is shown.
        float minY, height;

        // Asks for the texture, keeping it rendered for a moment. The panel calls
        // this every frame it is open, so the render ends itself when it stops.
        public Texture Request(int idx, bool known, bool shiny)
        {
            Ensure();
            // Each call pushes the window 0.25 s ahead, so rendering stops within a quarter second
            // of the last call.
            visibleUntil = Time.unscaledTime + 0.25f;
            if (idx != shownIdx || shiny != shownShiny || known != shownKnown) Show(idx, known, shiny);
            return rt;
        }

        /// <summary>
        /// Turns the model 0.6 degrees per unit of dx at once and leaves the same amount in dragV
        /// to coast with; for dx = 5, yaw gains 3 now and dragV starts at 3.
        /// </summary>
        public void Drag(float dx) { dragV = dx * 0.6f; yaw += dx * 0.6f; }
        public void Cheer() { if (model && model.Has("pet")) model.PlayOnce("pet", "idle"); }

        /// <summary>
        /// Builds the studio once; every later call returns at the first check. The studio sits far
        /// from the origin, on the stage layer.
        /// </summary>
        void Ensure()
        {
            if (studio) return;

            studio = new GameObject("Elemental studio") { hideFlags = HideFlags.DontSave };
            studio.layer = Layer;
            studio.transform.position = new Vector3(-6000f, -5000f, 0f);

            var g = new GameObject("Elemental camera") { layer = Layer };
            g.transform.SetParent(studio.transform, false);
            cam = g.AddComponent<Camera>();
            // Disabled so Unity never draws it on its own; it renders only through the explicit
            // cam.Render() in Render.
            cam.enabled = false;
            cam.orthographic = true;
            cam.nearClipPlane = 0.1f; cam.farClipPlane = 20f;
            cam.cullingMask = int.MinValue;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Clears to transparent black, so the texture carries the pet over an alpha
            // background.
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.allowHDR = false; cam.allowMSAA = false; cam.useOcclusionCulling = false;
            var cd = cam.GetUniversalAdditionalCameraData();
            cd.renderPostProcessing = false; cd.renderShadows = false;
            cd.requiresDepthTexture = false; cd.requiresColorTexture = false;
            cd.antialiasing = AntialiasingMode.None;

            // 220 x 250 with a 16-bit depth buffer and point filtering; LateUpdate derives the
            // camera aspect of 0.88 from these sizes.
            rt = new RenderTexture(220, 250, 16, RenderTextureFormat.ARGB32) { name = "Elemental stage", filterMode = FilterMode.Point,
                                                   wrapMode = TextureWrapMode.Clamp, antiAliasing = 1, useMipMap = false };
            rt.hideFlags = HideFlags.DontSave;
            rt.Create();
            cam.targetTexture = rt;

            key = MakeLight("Key", LightType.Directional, new Color(1.0f, 0.95f, 0.86f), 1.25f);
            key.transform.rotation = Quaternion.Euler(38f, 155f, 0f);
            rim = MakeLight("Rim", LightType.Directional, new Color(0.60f, 0.70f, 1.0f), 0.7f);
            rim.transform.rotation = Quaternion.Euler(20f, -30f, 0f);
            key.enabled = rim.enabled = false; // drawn into the stage's own renders only
        }

        /// <summary>
        /// Creates a shadowless light under the studio that affects only layer 31.
        /// </summary>
        Light MakeLight(string name, LightType type, Color c, float intensity)
        {
            var go = new GameObject(name) { layer = Layer };
            go.transform.SetParent(studio.transform, false);
            var l = go.AddComponent<Light>();
            l.type = type; l.color = c; l.intensity = intensity;
            l.cullingMask = int.MinValue;
            l.shadows = LightShadows.None;
            return l;
        }

        void Show(int idx, bool known, bool shiny)
        {
            shownIdx = idx; shownShiny = shiny; shownKnown = known;
            // Deactivated first because Destroy takes effect only at the end of the frame; this
            // keeps the old model out of any render before then.
            if (model) { model.gameObject.SetActive(false); Destroy(model.gameObject); model = null; }

            // An out-of-range index leaves no model, and LateUpdate then does nothing until a
            // valid pet is requested.
            if (idx < 0 || idx >= Pets.Count) return;
            var p = Pets.All[idx];

            model = CubeeModel.Build(studio.transform, p.model, 2.2f,
                                     shiny ? 0.5f : 0f, known ? 0.22f : 0f);
            if (!model) return;

            // Attached before the layer pass below, so whatever it adds under the model also moves
            // to layer 31. The star count is floored at 1.
            if (known) ElementalAspect.Attach(model, p, Mathf.Max(1, Pets.Stars(Player.I, idx)), shiny,
                                              ElementalAspect.Mode.Stage);

            // Includes inactive children, so parts switched on later also stay on the stage layer.
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
            foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            }
            if (!known) model.Tint = new Color(0.16f, 0.15f, 0.22f, 1f); // the silhouette

            model.transform.localPosition = Vector3.zero;
            yaw = 0f; spin = 0f;

            // Union of the active mesh bounds. With no renderers, b stays a zero-size box at the
            // model's position, giving minY 0 and the floored height of 0.4.
            var b = new Bounds(model.transform.position, Vector3.zero);
            bool first = true;
            foreach (var r in model.GetComponentsInChildren<MeshRenderer>())
            { if (first) { b = r.bounds; first = false; } else b.Encapsulate(r.bounds); }
            // Kept relative to the studio, so the framing in LateUpdate holds wherever the studio
            // sits.
            minY = b.min.y - studio.transform.position.y;
            height = Mathf.Max(0.4f, b.size.y);
            // Forces a render on the next LateUpdate instead of waiting out the throttle.
            nextRender = 0f;
        }

        void LateUpdate()
        {
            // Does nothing before the studio exists, while no model is shown, or once Request
            // calls have stopped for 0.25 s.
            if (!studio || Time.unscaledTime > visibleUntil || !model) return;

            float dt = Time.unscaledDeltaTime, t = Time.unscaledTime;
            // Drag speed decays by about a factor of 1 - 3dt per frame. At 60 fps, dragV = 3
            // becomes 2.85 and adds 2.85 x 10 / 60 = 0.475 degrees of yaw.
            dragV = Mathf.Lerp(dragV, 0f, dt * 3f);
            yaw += dragV * dt * 10f;
            // Sways ±26 degrees around the dragged yaw, with a full cycle every 2π / 0.55 ≈ 11.4
            // s.
            spin = Mathf.Sin(t * 0.55f) * 26f;
            model.transform.localRotation = Quaternion.Euler(0f, yaw + spin, 0f);

            // Rotation updates every frame but renders are throttled, so the turned pose appears
            // at the next render.
            if (Time.unscaledTime < nextRender) return;
            nextRender = t + 1f / 30f;

            // half becomes the orthographic half-height, so the view shows 1.56 times the model
            // height. For height 1, half = 0.78 and the focus is minY + 0.515, so the view spans
            // minY - 0.265 to minY + 1.295, leaving slightly more room above the pet than below.
            float half = height * 0.78f;
            var focus = studio.transform.position + new Vector3(0f, minY + half - 2f * half * 0.17f, 0f);
            cam.orthographicSize = half;
            cam.aspect = (float)rt.width / rt.height;
            // Yaw 180 with a 10-degree downward pitch. The camera is backed 8 units from the focus
            // along its view direction, inside the 0.1 to 20 clip range.
            var tilt = Quaternion.Euler(10f, 180f, 0f);
            cam.transform.rotation = tilt;
            cam.transform.position = focus - tilt * Vector3.forward * 8f;
            Render();
        }

        // Live lights that reach the stage's layer, kept off it while the stage renders.
        readonly List<Light> fills = new List<Light>();

        /// <summary>
        /// Lighting settings are global, so they are swapped only for one manual render and
        /// restored in finally even if rendering throws.
        /// </summary>
        void Render()
        {
            var oldMode = RenderSettings.ambientMode;
            var oldLight = RenderSettings.ambientLight;
            var oldProbe = RenderSettings.ambientProbe;
            var oldSun = RenderSettings.sun;

            fills.Clear();
            // Parallel to fills: it holds each light's original mask at the same index for the
            // restore.
            var masks = new List<int>();
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l == key || l == rim) continue;
                // Only enabled lights that reach layer 31 are changed. Clearing their layer-31 bit
                // leaves the pet lit by the key and rim lights alone.
                if ((l.cullingMask & (1 << Layer)) != 0 && l.enabled) { fills.Add(l); masks.Add(l.cullingMask); l.cullingMask &= ~(1 << Layer); }
            }
            key.enabled = rim.enabled = true;
            try
            {
                RenderSettings.sun = key;
                // Flat ambient with a matching spherical-harmonics probe, so the same ambient
                // color reaches shading that reads the probe.
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.42f, 0.44f, 0.55f);
                var sh = new SphericalHarmonicsL2();
                sh.AddAmbientLight(RenderSettings.ambientLight);
                RenderSettings.ambientProbe = sh;

                cam.Render();
            }
            finally
            {
                key.enabled = rim.enabled = false;
                RenderSettings.ambientMode = oldMode;
                RenderSettings.ambientLight = oldLight;
                RenderSettings.ambientProbe = oldProbe;
                RenderSettings.sun = oldSun;
                // Skips lights destroyed during the render; masks are matched back by index.
                for (int i = 0; i < fills.Count; i++) if (fills[i]) fills[i].cullingMask = masks[i];
            }
        }

        /// <summary>
        /// Unbinds the texture from the camera before releasing it, then destroys the studio with
        /// its camera and lights.
        /// </summary>
        void OnDestroy()
        {
            if (cam) cam.targetTexture = null;
            if (rt) { rt.Release(); Destroy(rt); }
            if (studio) Destroy(studio);
        }
    }
}
