// Stand-in for the Unity engine: Transform, the position/rotation/scale hierarchy (local values stored, world values
// derived through the parents), parenting, sibling order and the space conversions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        Transform parentT;
        readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public bool hasChanged { get; set; } = true;

        void Changed() => hasChanged = true;

        // ---- local ---------------------------------------------------------------------------------------

        public Vector3 localPosition { get => localPos; set { localPos = value; Changed(); } }
        public Quaternion localRotation { get => localRot; set { localRot = value; Changed(); } }
        public Vector3 localScale { get => localScl; set { localScl = value; Changed(); } }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            localPos = localPosition; localRot = localRotation; Changed();
        }

        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation)
        {
            localPosition = localPos; localRotation = localRot;
        }

        internal void CopyLocal(Transform src)
        {
            localPos = src.localPos; localRot = src.localRot; localScl = src.localScl;
        }

        // ---- world ---------------------------------------------------------------------------------------

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.localToWorldMatrix.MultiplyPoint3x4(localPos);
            set { localPos = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value); Changed(); }
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set { localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; Changed(); }
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        /// <summary>The world scale, as the product of the scales along the chain (exact without skewed parents).</summary>
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = this.position; rotation = this.rotation;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentT == null ? m : parentT.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(float x, float y, float z) => InverseTransformVector(new Vector3(x, y, z));

        // ---- motion ----------------------------------------------------------------------------------------

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo)
        {
            position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation;
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        // ---- hierarchy -------------------------------------------------------------------------------------

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException in this stub, where
        /// Unity throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];
        internal Transform[] ChildrenSnapshot() => children.ToArray();

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("SetParent: " + name + " can't become a child of its own descendant."); return; }
            Vector3 wp = default, ws = default; Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            bool was = gameObject.activeInHierarchy;
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            GameObject.RootsChanged(gameObject, p == null);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScl = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            Changed();
            gameObject.HierarchyActiveChanged(was);
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        /// <summary>Links a freshly cloned child under <paramref name="p"/> keeping its local values, with no lifecycle calls.</summary>
        internal void AttachTo(Transform p)
        {
            parentT = p;
            p.children.Add(this);
            GameObject.RootsChanged(gameObject, false);
        }

        internal void RemoveChild(Transform child)
        {
            children.Remove(child);
            child.parentT = null;
        }

        public void DetachChildren()
        {
            foreach (var c in children.ToArray()) c.SetParent(null, true);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentT)
                if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            // A null name gives null in this stub, unlike Unity, which throws an
            // ArgumentNullException.
            if (n == null) return null;
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public int GetSiblingIndex()
        {
            if (parentT != null) return parentT.children.IndexOf(this);
            return GameObject.Roots.IndexOf(gameObject);
        }

        public void SetSiblingIndex(int index)
        {
            if (parentT != null) Move(parentT.children, this, index);
            else Move(GameObject.Roots, gameObject, index);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        static void Move<T>(List<T> list, T item, int index)
        {
            if (!list.Remove(item)) return;
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
        }

        /// <summary>
        /// The loop runs over a copy of the child list, so adding or removing children during it
        /// changes nothing in the loop, unlike Unity, whose enumerator reads the live children by
        /// index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
