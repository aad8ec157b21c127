// Stand-in for the Unity engine: Camera (settings kept, real projection math, Render draws nothing) and Light.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A camera here only stores settings and does the matrix math. No frame is drawn through it,
    /// unlike Unity, where each enabled camera renders to its target every frame.
    /// </summary>
    public class Camera : Behaviour
    {
        static readonly List<Camera> made = new List<Camera>();
        float? aspectSet;
        Matrix4x4? projectionSet;
        Matrix4x4? worldToCameraSet;

        public Camera() { lock (made) made.Add(this); }

        /// <summary>The first enabled, active camera tagged "MainCamera" (null when none is tagged).</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in Live()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>Enabled cameras on active objects, in creation order.</summary>
        public static Camera[] allCameras => Live().ToArray();

        static List<Camera> Live()
        {
            var list = new List<Camera>();
            lock (made)
            {
                made.RemoveAll(c => c.destroyed);
                foreach (var c in made) if (c.gameObject != null && c.isActiveAndEnabled) list.Add(c);
            }
            return list;
        }

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The viewport in pixels of the target (the target texture, else the screen).</summary>
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                var r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;

        /// <summary>Width over height of the pixel viewport, unless set.</summary>
        public float aspect
        {
            get
            {
                if (aspectSet.HasValue) return aspectSet.Value;
                var r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
            set => aspectSet = value;
        }

        public void ResetAspect() => aspectSet = null;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projectionSet.HasValue) return projectionSet.Value;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => projectionSet = value;
        }

        public void ResetProjectionMatrix() => projectionSet = null;

        /// <summary>World to view space: the inverse of the camera's position and rotation, with z flipped (the camera looks down -z).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (worldToCameraSet.HasValue) return worldToCameraSet.Value;
                var t = transform;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            }
            set => worldToCameraSet = value;
        }

        public void ResetWorldToCameraMatrix() => worldToCameraSet = null;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>x, y in 0..1 over the viewport; z the distance in front of the camera in world units.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w != 0f ? clip.w : 1e-6f;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Matrix4x4 p = projectionMatrix;
            float zv = -position.z;
            float cz = p.m22 * zv + p.m23, cw = p.m32 * zv + p.m33;
            var ndc = new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, cw != 0f ? cz / cw : 0f);
            return (p * worldToCameraMatrix).inverse.MultiplyPoint(ndc);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(position.x * r.width + r.x, position.y * r.height + r.y, position.z);
        }

        /// <summary>A ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 a = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 b = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(a, b - a);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));

        /// <summary>Draws nothing.</summary>
        public void Render() { }
    }

    /// <summary>
    /// The settings are only stored and nothing is lit or shadowed by them, unlike Unity, where a
    /// light's settings change what cameras render.
    /// </summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }
}
