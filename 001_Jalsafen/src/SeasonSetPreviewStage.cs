/*
 * Renders the selected player class's seasonal set model into an off-screen RenderTexture, inside
 * a studio placed far from the scene on its own layer. Callers poll Request each frame with the
 * size they want. Each call keeps the stage awake for 0.35 seconds and returns the texture only
 * after LateUpdate has rendered that class at that size. LateUpdate limits how often it renders,
 * builds the studio, model and target lazily, and switches the studio on only for one render.
 * Render swaps global lighting settings and masks other directional lights, then restores them
 * all.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen {
/// <summary>Private full-body reference render for seasonal sets.</summary>
[DisallowMultipleComponent, DefaultExecutionOrder(210)]
public sealed class SeasonSetPreviewStage : MonoBehaviour {
    /// <summary>
    /// The camera's and the studio lights' culling masks use only this layer, so the studio sees
    /// nothing else and nothing else is lit by them.
    /// </summary>
    const int Layer = 31;
    /// <summary>
    /// This offset is added to the user's yaw, so at yaw 0 the hero is turned 200 degrees.
    /// </summary>
    const float RestYaw = 200f;
    GameObject studio;
    internal Camera Camera { get; private set; }
    Light key, rim, fill; Light[] sceneLights;
    readonly List<Light> excludedLights = new List<Light>();
    readonly List<int> excludedMasks = new List<int>();
    internal RenderTexture Target { get; private set; }
    SavedHeroPreviewModel model; HeroPreviewFraming framing;
    PlayerClass selected; int width, height;
    /// <summary>
    /// visibleUntil starts at -1, so Visible stays false until the first Request.
    /// </summary>
    bool hasSelection, ready; float nextRender, nextLightScan, visibleUntil = -1f;
    /// <summary>
    /// Starting at negative infinity means renders use the slower rate until the first Rotate.
    /// </summary>
    float yaw, lastTurn = float.NegativeInfinity;
    internal SavedHeroPreviewModel CurrentModel => model;
    internal int RenderCount { get; private set; }
    internal bool Visible => isActiveAndEnabled && Time.unscaledTime <= visibleUntil;

    internal Texture Request(PlayerClass cls, Vector2 pixels){
        int id = (int)cls;
        if (!isActiveAndEnabled || id < 0 || id > 5 || cls == PlayerClass.Warrior || !ValidSize(pixels.x) || !ValidSize(pixels.y)) return null;
        float now = Time.unscaledTime;
        // After a lapse in polling, both timers are reset so LateUpdate renders and rescans lights
        // on the next frame instead of waiting on an old schedule.
        if (now > visibleUntil) { nextRender = 0f; nextLightScan = 0f; }
        visibleUntil = now + 0.35f;
        // A class change clears ready so the previous class's image is never returned, and it
        // resets the rotation.
        if (!hasSelection || selected != cls){ selected = cls; hasSelection = true; ready = false; yaw = 0f; nextRender = 0f; }
        // Scale never exceeds 1, so the image is never upscaled. For 1280x768 it is min(0.5, 1) =
        // 0.5, which gives 640x384 below.
        float scale = Mathf.Min(1f, Mathf.Min(640f / pixels.x, 768f / pixels.y));
        // Each side is rounded to a multiple of 8 and clamped to 32–640 wide and 32–768 high. A
        // size change forces a new target.
        int nextWidth = Mathf.Clamp(Mathf.RoundToInt(pixels.x * scale / 8f) * 8, 32, 640);
        int nextHeight = Mathf.Clamp(Mathf.RoundToInt(pixels.y * scale / 8f) * 8, 32, 768);
        if (nextWidth != width || nextHeight != height){ width = nextWidth; height = nextHeight; ready = false; nextRender = 0f; }
        // Returns null until the current class has been rendered at the current size, so callers
        // must keep polling.
        return ready && model?.Class == cls && Target && Target.IsCreated() ? Target : null;
    }
    static bool ValidSize(float value) => value > 0f && !float.IsInfinity(value);
    /// <summary>
    /// Wraps yaw into [-180, 180). For example, 170 + 30 gives Repeat(380, 360) = 20, and 20 - 180
    /// = -160.
    /// </summary>
    internal void Rotate(float degrees){ if (!Visible || float.IsNaN(degrees) || float.IsInfinity(degrees)) return;
        yaw = Mathf.Repeat(yaw + degrees + 180f, 360f) - 180f; lastTurn = Time.unscaledTime; }
    internal void Sleep(){ visibleUntil = -1f; if (Camera) Camera.targetTexture = null; if (studio && studio.activeSelf) studio.SetActive(false); }
    void EnsureStudio(){
        if (studio) return;
        studio = new GameObject("Eclipse seasonal set studio"){ hideFlags=HideFlags.DontSave, layer=Layer };
        // The studio stays inactive and hidden except during a render in LateUpdate.
        studio.transform.position = new Vector3(10500f,-5000f,0f); studio.SetActive(false);
        var cameraObject = new GameObject("Eclipse preview camera"){ layer=Layer }; cameraObject.transform.SetParent(studio.transform,false);
        // The camera is disabled and is drawn only through the explicit Camera.Render call.
        Camera = cameraObject.AddComponent<Camera>(); Camera.enabled=false; Camera.orthographic=true;
        Camera.nearClipPlane=0.05f; Camera.farClipPlane=30f; Camera.cullingMask=1<<Layer; Camera.clearFlags=CameraClearFlags.SolidColor; Camera.backgroundColor=Color.clear;
        Camera.allowMSAA=Camera.useOcclusionCulling=Camera.allowHDR=false;
        UniversalAdditionalCameraData data = Camera.GetUniversalAdditionalCameraData();
        data.renderShadows=data.requiresColorTexture=data.requiresDepthTexture=data.renderPostProcessing=false;
        data.antialiasing=AntialiasingMode.None;
        key=AddLight("Ivory key",LightType.Directional,Vector3.zero,new Color(1f,0.9f,0.77f),1.45f); key.transform.localRotation=Quaternion.LookRotation(new Vector3(0.45f,-0.65f,1f));
        rim=AddLight("Forge rim",LightType.Point,new Vector3(-1.7f,2.7f,1.7f),new Color(1f,0.49f,0.24f),3.6f);
        fill=AddLight("Violet fill",LightType.Point,new Vector3(2.2f,2.2f,-2.5f),new Color(0.69f,0.57f,1f),2.6f);
    }
    Light AddLight(string name,LightType type,Vector3 position,Color color,float intensity){ var go=new GameObject(name){ layer=Layer };
        go.transform.SetParent(studio.transform,false); go.transform.localPosition=position; var l=go.AddComponent<Light>(); l.type=type; l.color=color; l.intensity=intensity; l.range=9f; l.cullingMask=1<<Layer; l.shadows=LightShadows.None; return l; }
    void LateUpdate(){
        float now = Time.unscaledTime;
        if (!Visible || !hasSelection || now < nextRender) return;
        // Renders run every 1/24 s within 0.35 s of a turn, and every 1/20 s otherwise.
        nextRender = now + (now - lastTurn < 0.35f ? 1/24f : 1/20f);
        EnsureStudio();
        // The model is rebuilt when the class changed or its hero was destroyed. Framing is
        // captured again from the new hero.
        if (model?.Class != selected || !model.Hero) { ready = false;
            model?.Dispose(); model = SavedHeroPreviewModel.BuildSeasonSet(selected, studio.transform, Layer);
            framing = HeroPreviewFraming.Capture(model.Hero, null); }
        if (!Target || !Target.IsCreated() || Target.width != width || Target.height != height) {
            ready = false; ReleaseTarget();
            Target = new RenderTexture(width,height,24,RenderTextureFormat.ARGB32){ name="Eclipse seasonal set", filterMode=FilterMode.Bilinear,
                wrapMode=TextureWrapMode.Clamp, useMipMap=false, autoGenerateMips=false, antiAliasing=1, hideFlags=HideFlags.DontSave };
            // If creation fails, the target is released and the next attempt waits one second.
            if (!Target.Create()) { ReleaseTarget(); nextRender = now + 1f; return; } }
        // The finally block deactivates the studio and detaches the target even if rendering
        // throws.
        studio.SetActive(true);
        try {
            model.Tick(now); model.Hero.localRotation = Quaternion.Euler(0f, RestYaw + yaw, 0f);
            framing.Apply(Camera,Target,studio.transform.position,model.Hero.localRotation,6f,0f,1/25f,1/25f,1/25f);
            Render(now); ready = true; RenderCount++;
        } finally { Camera.targetTexture = null; studio.SetActive(false); }
    }
    void Render(float now){
        // The scene light list is refreshed at most once per second.
        if (sceneLights == null || now >= nextLightScan) { sceneLights = FindObjectsByType<Light>(FindObjectsSortMode.None); nextLightScan = now + 1f; }
        var savedAmbient=RenderSettings.ambientMode; var savedColor=RenderSettings.ambientLight; var savedProbe=RenderSettings.ambientProbe;
        var savedSun=RenderSettings.sun; bool savedFog=RenderSettings.fog; var previous=RenderTexture.active;
        excludedLights.Clear(); excludedMasks.Clear();
        try {
            // Scene directional lights that reach the studio layer have that bit removed. Their
            // original masks are saved in a parallel list at the same index.
            foreach (Light light in sceneLights) if (light && light != key && light != rim && light != fill && light.type == LightType.Directional && (light.cullingMask & (1 << Layer)) != 0) {
                excludedLights.Add(light); excludedMasks.Add(light.cullingMask); light.cullingMask &= ~(1 << Layer);
            }
            // Key becomes the sun and ambient lighting becomes flat. The probe is built from the
            // same color so probe-based shading matches.
            RenderSettings.sun=key; RenderSettings.fog=false; RenderSettings.ambientMode=AmbientMode.Flat;
            RenderSettings.ambientLight=new Color(0.35f,0.37f,0.46f); SphericalHarmonicsL2 probe=new SphericalHarmonicsL2(); probe.AddAmbientLight(RenderSettings.ambientLight);
            RenderSettings.ambientProbe=probe; Camera.Render();
        } finally {
            // Restores every saved global setting and the previously active RenderTexture, even on
            // failure. Lights destroyed meanwhile are skipped.
            RenderSettings.ambientMode=savedAmbient; RenderSettings.ambientLight=savedColor; RenderSettings.ambientProbe=savedProbe;
            RenderSettings.sun=savedSun; RenderSettings.fog=savedFog; RenderTexture.active=previous;
            for (int i=0;i<excludedLights.Count;i++) if (excludedLights[i]) excludedLights[i].cullingMask=excludedMasks[i];
        }
    }
    /// <summary>
    /// Releases the GPU memory first, then destroys the texture object.
    /// </summary>
    void ReleaseTarget(){ if (!Target) return; Target.Release(); DestroyOwned(Target); Target=null; }
    void OnDisable()=>Sleep();
    /// <summary>
    /// Sleep runs first so the camera no longer points at the target before it is released.
    /// </summary>
    void OnDestroy(){ Sleep(); model?.Dispose(); ReleaseTarget(); if (studio) DestroyOwned(studio); }
    /// <summary>
    /// Destroy is used in play mode and DestroyImmediate in edit mode.
    /// </summary>
    static void DestroyOwned(Object resource){ if (Application.isPlaying) Destroy(resource); else DestroyImmediate(resource); }
}
}
