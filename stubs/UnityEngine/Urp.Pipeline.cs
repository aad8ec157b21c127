// Stand-in for the Unity engine: the Universal Render Pipeline (asset, per-camera and per-light data, renderer, passes, frame data, pipeline events). Settings are kept; nothing renders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    // Handed to pipeline callbacks; it submits nothing here.
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Nothing in this stub ever raises the event, so its handlers never run here; Unity raises
        /// it before each camera renders.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum ColorGradingMode
    {
        LowDynamicRange,
        HighDynamicRange,
    }

    public enum AntialiasingMode
    {
        None,
        FastApproximateAntialiasing,
        SubpixelMorphologicalAntiAliasing,
        TemporalAntiAliasing,
    }

    public enum CameraOverrideOption
    {
        Off,
        On,
        UsePipelineSettings,
    }

    public enum RenderPassEvent
    {
        BeforeRendering = 0,
        BeforeRenderingShadows = 50,
        AfterRenderingShadows = 100,
        BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200,
        BeforeRenderingGbuffer = 210,
        AfterRenderingGbuffer = 220,
        BeforeRenderingDeferredLights = 230,
        AfterRenderingDeferredLights = 240,
        BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300,
        BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450,
        AfterRenderingTransparents = 500,
        BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600,
        AfterRendering = 1000,
    }

    [Flags]
    public enum ScriptableRenderPassInput
    {
        None = 0,
        Depth = 1 << 0,
        Normal = 1 << 1,
        Color = 1 << 2,
        Motion = 1 << 3,
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float m_ShadowDistance = 50f;
        float m_RenderScale = 1f;
        int m_ShadowCascadeCount = 1;
        int m_MaxAdditionalLights = 4;
        int m_MsaaSampleCount = 1;
        float m_CascadeBorder = 0.2f;

        public float shadowDistance { get => m_ShadowDistance; set => m_ShadowDistance = Mathf.Max(0f, value); }
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public float renderScale { get => m_RenderScale; set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
        public int shadowCascadeCount { get => m_ShadowCascadeCount; set => m_ShadowCascadeCount = Mathf.Clamp(value, 1, 4); }
        public float cascadeBorder { get => m_CascadeBorder; set => m_CascadeBorder = value; }
        public int maxAdditionalLightsCount { get => m_MaxAdditionalLights; set => m_MaxAdditionalLights = Mathf.Max(0, value); }

        // Only 1, 2, 4 or 8 samples; other counts fall to the next lower one.
        public int msaaSampleCount
        {
            get => m_MsaaSampleCount;
            set => m_MsaaSampleCount = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1;
        }

        public ColorGradingMode colorGradingMode { get; set; } = ColorGradingMode.LowDynamicRange;

        // The renderer every camera of this pipeline records into.
        internal ScriptableRenderer scriptableRenderer { get; } = new UniversalRenderer();
    }

    // Collects the passes enqueued for the camera being recorded.
    public abstract class ScriptableRenderer
    {
        readonly List<ScriptableRenderPass> activeRenderPassQueue = new List<ScriptableRenderPass>();

        internal IReadOnlyList<ScriptableRenderPass> activePasses => activeRenderPassQueue;

        public void EnqueuePass(ScriptableRenderPass pass)
        {
            // Passes stay queued in insertion order, since nothing here ever empties or sorts the
            // list; URP empties the queue every frame and sorts it by renderPassEvent.
            if (pass != null && !activeRenderPassQueue.Contains(pass)) activeRenderPassQueue.Add(pass);
        }
    }

    public sealed class UniversalRenderer : ScriptableRenderer
    {
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        internal ScriptableRenderPassInput input { get; private set; }

        // The camera textures this pass needs the renderer to produce.
        public void ConfigureInput(ScriptableRenderPassInput passInput) { input = passInput; }

        public virtual void RecordRenderGraph(RenderGraphModule.RenderGraph renderGraph, ContextContainer frameData)
        {
            Debug.LogWarning("The render pass " + ToString() + " does not have an implementation of the RecordRenderGraph method.");
        }
    }

    public class UniversalCameraData : ContextItem
    {
        public Camera camera;
    }

    // The camera's textures for the frame being recorded.
    public class UniversalResourceData : ContextItem
    {
        public RenderGraphModule.TextureHandle cameraColor { get; set; }
        public RenderGraphModule.TextureHandle cameraDepth { get; set; }
        public RenderGraphModule.TextureHandle cameraDepthTexture { get; set; }
        public RenderGraphModule.TextureHandle backBufferColor { get; set; }
        public RenderGraphModule.TextureHandle backBufferDepth { get; set; }
        public bool isActiveTargetBackBuffer { get; set; }

        public RenderGraphModule.TextureHandle activeColorTexture => isActiveTargetBackBuffer ? backBufferColor : cameraColor;
        public RenderGraphModule.TextureHandle activeDepthTexture => isActiveTargetBackBuffer ? backBufferDepth : cameraDepth;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        static UniversalRenderer fallbackRenderer;

        public bool renderShadows { get; set; } = true;
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public int volumeLayerMask { get; set; } = 1;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;

        // Setting either one overrides the pipeline's choice for this camera (the pipeline's own choice is off here).
        public bool requiresDepthTexture
        {
            get => requiresDepthOption == CameraOverrideOption.On;
            set => requiresDepthOption = value ? CameraOverrideOption.On : CameraOverrideOption.Off;
        }

        public bool requiresColorTexture
        {
            get => requiresColorOption == CameraOverrideOption.On;
            set => requiresColorOption = value ? CameraOverrideOption.On : CameraOverrideOption.Off;
        }

        public ScriptableRenderer scriptableRenderer
        {
            get
            {
                // With no URP asset set as current, this hands out one shared renderer that is
                // made on first use; Unity's property returns null in that case.
                var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                if (asset != null) return asset.scriptableRenderer;
                return fallbackRenderer ??= new UniversalRenderer();
            }
        }
    }

    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public const int AdditionalLightsShadowResolutionTierCustom = -1;
        public const int AdditionalLightsShadowResolutionTierLow = 0;
        public const int AdditionalLightsShadowResolutionTierMedium = 1;
        public const int AdditionalLightsShadowResolutionTierHigh = 2;

        public int additionalLightsShadowResolutionTier { get; set; } = AdditionalLightsShadowResolutionTierHigh;
    }

    public static class CameraExtensions
    {
        // The camera's URP data, added on first use.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            GameObject go = camera.gameObject;
            if (!go.TryGetComponent(out UniversalAdditionalCameraData data)) data = go.AddComponent<UniversalAdditionalCameraData>();
            return data;
        }
    }

    public static class LightExtensions
    {
        // The light's URP data, added on first use.
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
        {
            GameObject go = light.gameObject;
            if (!go.TryGetComponent(out UniversalAdditionalLightData data)) data = go.AddComponent<UniversalAdditionalLightData>();
            return data;
        }
    }
}
