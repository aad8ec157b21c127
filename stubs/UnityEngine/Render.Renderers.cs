// Stand-in for the Unity engine: Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer, MeshFilter. They keep what the game sets and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        // Which slots already hold this renderer's own copy (Unity's rule for .material/.materials).
        bool[] owned = new bool[0];
        PropertyStore block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public int sortingOrder { get; set; }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0) { mats = new Material[1]; owned = new bool[1]; }
                mats[0] = value; owned[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); owned = new bool[mats.Length]; }
        }

        /// <summary>The first material as this renderer's own copy: made from the shared one on first use (name + " (Instance)").</summary>
        public Material material
        {
            get => Own(0);
            set { sharedMaterial = value; if (owned.Length > 0) owned[0] = true; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++) Own(i);
                return (Material[])mats.Clone();
            }
            set { sharedMaterials = value; for (int i = 0; i < owned.Length; i++) owned[i] = true; }
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }

        Material Own(int i)
        {
            if (i >= mats.Length) return null;
            if (!owned[i] && mats[i] != null)
            {
                var copy = new Material(mats[i]);
                copy.name = mats[i].name + " (Instance)";
                mats[i] = copy;
            }
            owned[i] = true;
            return mats[i];
        }

        public bool HasPropertyBlock() => block != null && !block.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new PropertyStore();
            block.CopyFrom(properties.props);
        }
        /// <summary>
        /// The material index is ignored, so one block covers the whole renderer. Unity keeps a
        /// separate block for each material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.props.Clear();
            if (block != null) dest.props.CopyFrom(block);
        }
        /// <summary>
        /// Returns the whole-renderer block for any index, unlike Unity, which reads the block set
        /// for that material index.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        /// <summary>Bounds in local space (world space where LocalIsWorld); the world bounds follow through the transform.</summary>
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual bool LocalIsWorld => false;

        /// <summary>World axis-aligned box around the local bounds through the transform (the game's meshes and lines).</summary>
        public Bounds bounds
        {
            get
            {
                var b = LocalBounds();
                if (LocalIsWorld || transform == null) return b;
                return TransformBounds(transform.localToWorldMatrix, b);
            }
        }

        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        /// <summary>True while enabled, active and inside the view of an enabled camera whose culling mask holds this layer.</summary>
        public bool isVisible
        {
            get
            {
                if (!enabled || forceRenderingOff || gameObject == null || !gameObject.activeInHierarchy) return false;
                var b = bounds;
                // Only the camera frustum is tested against the bounds, for each camera in
                // Camera.allCameras. Unity also counts a renderer as visible when it has to be
                // rendered for shadows.
                foreach (var cam in Camera.allCameras)
                    if ((cam.cullingMask & (1 << gameObject.layer)) != 0 && GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(cam), b)) return true;
                return false;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            var f = GetComponent<MeshFilter>();
            var m = f != null ? f.sharedMesh : null;
            return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class MeshFilter : Component
    {
        Mesh shared;
        bool ownsMesh;

        public Mesh sharedMesh { get => shared; set { shared = value; ownsMesh = false; } }

        /// <summary>This filter's own copy of the shared mesh, made on first use (Unity's rule); a new mesh if there is none.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared == null) { shared = new Mesh(); ownsMesh = true; }
                else if (!ownsMesh)
                {
                    var copy = Instantiate(shared);
                    copy.name = shared.name + " Instance";
                    shared = copy; ownsMesh = true;
                }
                return shared;
            }
            set { shared = value; ownsMesh = true; }
        }
    }

    /// <summary>Width over the line, kept as a curve of the given widths.</summary>
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2] { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public int positionCount
        {
            get => points.Length;
            set { if (value < 0) value = 0; Array.Resize(ref points, value); }
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => widthCurve.Evaluate(0f); set => widthCurve = AnimationCurve.Linear(0f, value, 1f, endWidth); }
        public float endWidth { get => widthCurve.Evaluate(1f); set => widthCurve = AnimationCurve.Linear(0f, startWidth, 1f, value); }
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get => colorGradient.Evaluate(0f); set => SetEnds(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => SetEnds(startColor, value); }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        void SetEnds(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            colorGradient = g;
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition: index out of bounds");
            points[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= points.Length) throw new IndexOutOfRangeException("LineRenderer.GetPosition: index out of bounds");
            return points[index];
        }

        /// <summary>Sets the first positionCount positions (positionCount itself is not changed, as in Unity).</summary>
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        }

        internal override bool LocalIsWorld => useWorldSpace;

        internal override Bounds LocalBounds()
        {
            if (points.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var b = Mesh.BoundsOf(points, 0, points.Length);
            float w = Math.Max(startWidth, endWidth) * widthMultiplier;
            b.Expand(w);
            return b;
        }
    }

    /// <summary>The trail's settings, kept; no trail points are made since nothing draws them.</summary>
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        internal override bool LocalIsWorld => true;
        /// <summary>
        /// The bounds are a single point at the transform, because no trail points are kept.
        /// Unity's trail bounds enclose the points of the trail.
        /// </summary>
        internal override Bounds LocalBounds() => new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
    }
}
