// Stand-in for the Unity engine: Bounds, Plane, Ray and GeometryUtility, real, written from the game's callers and Unity's documented behaviour.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds
    {
        Vector3 m_Center;
        Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        public void Expand(float amount) { amount *= 0.5f; extents += new Vector3(amount, amount, amount); }

        public override bool Equals(object other) => other is Bounds b && center.Equals(b.center) && extents.Equals(b.extents);
        public override int GetHashCode() => center.GetHashCode() ^ (extents.GetHashCode() << 2);
        public override string ToString() => "Center: " + m_Center + ", Extents: " + m_Extents;
    }

    public struct Ray
    {
        Vector3 m_Origin;
        Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }

        public Vector3 origin { get => m_Origin; set => m_Origin = value; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }

        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;

        public override string ToString() => "Origin: " + m_Origin + ", Dir: " + m_Direction;
    }

    // A plane n.p + distance = 0; the normal points to the positive side.
    public struct Plane
    {
        Vector3 m_Normal;
        float m_Distance;

        public Plane(Vector3 inNormal, Vector3 inPoint) { m_Normal = inNormal.normalized; m_Distance = -Vector3.Dot(m_Normal, inPoint); }

        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }

        // Unity's contract: false when the ray is parallel (enter 0) or points away (enter is the negative distance).
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, m_Normal);
            float ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Math.Abs(vdot) < Mathf.Epsilon) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }

        public override string ToString() => "(normal:" + m_Normal + ", distance:" + m_Distance.ToString("F2", CultureInfo.InvariantCulture) + ")";
    }

    public static class GeometryUtility
    {
        // Planes in Unity's order: left, right, bottom, top, near, far; normals point into the frustum.
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            Vector4 r0 = worldToProjectionMatrix.GetRow(0), r1 = worldToProjectionMatrix.GetRow(1);
            Vector4 r2 = worldToProjectionMatrix.GetRow(2), r3 = worldToProjectionMatrix.GetRow(3);
            planes[0] = FromRow(r3.x + r0.x, r3.y + r0.y, r3.z + r0.z, r3.w + r0.w);
            planes[1] = FromRow(r3.x - r0.x, r3.y - r0.y, r3.z - r0.z, r3.w - r0.w);
            planes[2] = FromRow(r3.x + r1.x, r3.y + r1.y, r3.z + r1.z, r3.w + r1.w);
            planes[3] = FromRow(r3.x - r1.x, r3.y - r1.y, r3.z - r1.z, r3.w - r1.w);
            planes[4] = FromRow(r3.x + r2.x, r3.y + r2.y, r3.z + r2.z, r3.w + r2.w);
            planes[5] = FromRow(r3.x - r2.x, r3.y - r2.y, r3.z - r2.z, r3.w - r2.w);
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);

        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(camera, planes);
            return planes;
        }

        static Plane FromRow(float a, float b, float c, float d)
        {
            var n = new Vector3(a, b, c);
            float len = n.magnitude;
            var p = new Plane();
            if (len < 1e-20f) return p;
            p.normal = n / len;
            p.distance = d / len;
            return p;
        }

        // False only when the box lies wholly on the negative side of some plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 n = planes[i].normal;
                float radius = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (Vector3.Dot(n, c) + planes[i].distance + radius < 0f) return false;
            }
            return true;
        }
    }
}
