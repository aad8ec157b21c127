// Stand-in for the Unity engine: post-processing volumes, profiles, their parameters and the URP overrides. Values are kept (and clamped as the parameter types define); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }

        // Turns the override on and sets the value.
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override string ToString() => value + " (" + overrideState + ")";
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ClampedIntParameter : VolumeParameter<int>
    {
        public int min;
        public int max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        List<VolumeParameter> m_Parameters;

        public bool active { get; set; } = true;

        // Every VolumeParameter field of the override, in declaration order.
        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                if (m_Parameters == null)
                {
                    m_Parameters = new List<VolumeParameter>();
                    foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p)
                            m_Parameters.Add(p);
                }
                return m_Parameters;
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter p in parameters) p.overrideState = state;
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        VolumeComponent Add(Type type, bool overrides)
        {
            if (components.Exists(c => c.GetType() == type)) throw new InvalidOperationException("Component already exists in the volume");
            var component = (VolumeComponent)CreateInstance(type);
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }
    }

    /// <summary>
    /// Unlike Unity, where an enabled Volume registers itself with the VolumeManager so that its
    /// profile is blended into the camera's volume stack by priority, this stub only stores the
    /// three values and never registers, blends or reads them.
    /// </summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum BloomDownscaleMode
    {
        Half,
        Quarter,
    }

    public enum BloomFilterMode
    {
        Gaussian,
        Dual,
        Kawase,
    }

    public enum TonemappingMode
    {
        None,
        Neutral,
        ACES,
    }

    public sealed class DownscaleParameter : VolumeParameter<BloomDownscaleMode>
    {
        public DownscaleParameter(BloomDownscaleMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class BloomFilterModeParameter : VolumeParameter<BloomFilterMode>
    {
        public BloomFilterModeParameter(BloomFilterMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public MinFloatParameter clamp = new MinFloatParameter(65472f, 0f);
        public BloomFilterModeParameter filter = new BloomFilterModeParameter(BloomFilterMode.Gaussian);
        public DownscaleParameter downscale = new DownscaleParameter(BloomDownscaleMode.Half);
        public ClampedIntParameter maxIterations = new ClampedIntParameter(6, 2, 8);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(Color.grey);
        public ColorParameter highlights = new ColorParameter(Color.grey);
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class ShadowsMidtonesHighlights : VolumeComponent
    {
        public Vector4Parameter shadows = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter highlights = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }
}
