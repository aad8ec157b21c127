// Stand-in for the Unity engine: AnimationCurve, Keyframe and Gradient, real (Hermite curves, blended or fixed gradients), written from the game's callers and Unity's documented behaviour.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        // Keys are kept sorted by time; the getter hands out a copy as Unity does.
        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set
            {
                m_Keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        // Sets both tangents of key `index` from the slopes of its two segments; weight 0 takes their mean,
        // weight 1 (or -1) takes the slope of the incoming (or outgoing) segment alone.
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Length) return;
            Keyframe k = m_Keys[index];
            bool hasPrev = index > 0, hasNext = index < m_Keys.Length - 1;
            float slopeIn = 0f, slopeOut = 0f;
            if (hasPrev) { Keyframe p = m_Keys[index - 1]; float dt = k.time - p.time; slopeIn = dt != 0f ? (k.value - p.value) / dt : 0f; }
            if (hasNext) { Keyframe n = m_Keys[index + 1]; float dt = n.time - k.time; slopeOut = dt != 0f ? (n.value - k.value) / dt : 0f; }
            if (!hasPrev) slopeIn = slopeOut;
            if (!hasNext) slopeOut = slopeIn;
            float tangent = 0.5f * (1f + weight) * slopeIn + 0.5f * (1f - weight) * slopeOut;
            k.inTangent = tangent;
            k.outTangent = tangent;
            m_Keys[index] = k;
        }

        // Cubic Hermite between the two keys around `time`; before the first and after the last key the end values hold.
        public float Evaluate(float time)
        {
            int n = m_Keys.Length;
            if (n == 0) return 0f;
            if (n == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 0;
            while (i < n - 2 && time >= m_Keys[i + 1].time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        /// <summary>
        /// No limit on the number of keys here. A Unity gradient holds at most eight colour keys
        /// and eight alpha keys.
        /// </summary>
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set { m_ColorKeys = (GradientColorKey[])value.Clone(); Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time)); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set { m_AlphaKeys = (GradientAlphaKey[])value.Clone(); Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        // Blend mixes the two keys around `time`; Fixed gives the colour of the first key at or after `time`.
        public Color Evaluate(float time)
        {
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        Color EvaluateColor(float time)
        {
            var k = m_ColorKeys;
            if (k.Length == 0) return Color.white;
            if (time <= k[0].time) return k[0].color;
            for (int i = 1; i < k.Length; i++)
            {
                if (time > k[i].time) continue;
                if (mode == GradientMode.Fixed) return k[i].color;
                float span = k[i].time - k[i - 1].time;
                float t = span > 0f ? (time - k[i - 1].time) / span : 1f;
                return Color.LerpUnclamped(k[i - 1].color, k[i].color, t);
            }
            return k[k.Length - 1].color;
        }

        float EvaluateAlpha(float time)
        {
            var k = m_AlphaKeys;
            if (k.Length == 0) return 1f;
            if (time <= k[0].time) return k[0].alpha;
            for (int i = 1; i < k.Length; i++)
            {
                if (time > k[i].time) continue;
                if (mode == GradientMode.Fixed) return k[i].alpha;
                float span = k[i].time - k[i - 1].time;
                float t = span > 0f ? (time - k[i - 1].time) / span : 1f;
                return k[i - 1].alpha + (k[i].alpha - k[i - 1].alpha) * t;
            }
            return k[k.Length - 1].alpha;
        }
    }
}
