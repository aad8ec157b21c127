// Stand-in for the Unity engine: RenderSettings, GraphicsSettings, Graphics, GL, StaticBatchingUtility, SphericalHarmonicsL2, NativeArray. Settings are kept; drawing calls draw nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        /// <summary>The flat ambient colour; the same value as ambientSkyColor, as in Unity.</summary>
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static Texture customReflection { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static float reflectionIntensity { get; set; } = 1f;
    }

    /// <summary>Drawing calls: nothing is drawn and no target changes.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat = null, int pass = -1) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { }

        /// <summary>The stand-in has no graphics device; it keeps OpenGL's conventions (clip z in -1..1, no flip), where the GPU matrix is the projection itself.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    /// <summary>Static batching only merges draw calls in Unity; the game's objects stay as they are.</summary>
    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject staticBatchRoot) { }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Base of render pipeline assets (the URP asset derives from it).</summary>
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    /// <summary>Second-order spherical harmonics, 9 coefficients for each of r, g and b (a value type, as in Unity).</summary>
    public unsafe struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        fixed float c[27];

        public float this[int rgb, int coefficient]
        {
            get
            {
                if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("SphericalHarmonicsL2 index out of range");
                return c[rgb * 9 + coefficient];
            }
            set
            {
                if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("SphericalHarmonicsL2 index out of range");
                c[rgb * 9 + coefficient] = value;
            }
        }

        public void Clear() { for (int i = 0; i < 27; i++) c[i] = 0f; }

        /// <summary>Uniform light from every direction: only the constant (L0) term of each channel grows.</summary>
        public void AddAmbientLight(Color color)
        {
            c[0] += color.r; c[9] += color.g; c[18] += color.b;
        }

        public static SphericalHarmonicsL2 operator +(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b)
        {
            var r = new SphericalHarmonicsL2();
            for (int i = 0; i < 27; i++) r.c[i] = a.c[i] + b.c[i];
            return r;
        }

        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 a, float s)
        {
            var r = new SphericalHarmonicsL2();
            for (int i = 0; i < 27; i++) r.c[i] = a.c[i] * s;
            return r;
        }

        public static SphericalHarmonicsL2 operator *(float s, SphericalHarmonicsL2 a) => a * s;

        public bool Equals(SphericalHarmonicsL2 o)
        {
            for (int i = 0; i < 27; i++) if (c[i] != o.c[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is SphericalHarmonicsL2 o && Equals(o);

        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 27; i++) h = h * 31 + c[i].GetHashCode();
            return h;
        }

        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => a.Equals(b);
        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !a.Equals(b);
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    /// <summary>A managed array behind Unity's native container shape: Length, indexer, Dispose, IsCreated, ToArray.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;

        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }

        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public T[] ToArray() => items == null ? new T[0] : (T[])items.Clone();
        public void Dispose() { items = null; }
    }
}
