// Stand-in for the Unity engine: Transform hierarchy (local/world position, rotation, scale) and RectTransform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentTf;
        internal List<Transform> children = new List<Transform>();
        private Vector3 localPos, localScl = Vector3.one;
        private Quaternion localRot = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.Normalized(); }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parentTf == null ? localPos : parentTf.TransformPoint(localPos);
            set => localPos = parentTf == null ? value : parentTf.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTf == null ? localRot : Quaternion.Multiply(parentTf.rotation, localRot).Normalized();
            set => localRot = (parentTf == null ? value : Quaternion.Multiply(Quaternion.Inverse(parentTf.rotation), value)).Normalized();
        }

        /// <summary>
        /// Multiplies scales axis by axis and ignores the parents' rotations, whereas Unity's
        /// lossyScale takes rotation into account and is only approximate under skew.
        /// </summary>
        internal Vector3 lossyScale => parentTf == null ? localScl : Vector3.Scale(parentTf.lossyScale, localScl);
        internal Vector3 forward => rotation.forward;

        internal Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPos + localRot * Vector3.Scale(localScl, p);
            return parentTf == null ? local : parentTf.TransformPoint(local);
        }

        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = (parentTf == null ? p : parentTf.InverseTransformPoint(p)) - localPos;
            return Divide(Quaternion.Inverse(localRot) * local, localScl);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        /// <summary>
        /// Read-only in this stub; Unity's Transform.parent can also be assigned.
        /// </summary>
        public Transform parent => parentTf;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTf != null)
                {
                    t = t.parentTf;
                }
                return t;
            }
        }

        public int childCount => children.Count;
        /// <summary>
        /// An out-of-range index throws the List's ArgumentOutOfRangeException here; Unity throws
        /// its own exception for a child index out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (IsNull(p))
            {
                p = null;
            }
            for (Transform t = p; t != null; t = t.parentTf)
            {
                if (t == this)
                {
                    return;
                }
            }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            parentTf?.children.Remove(this);
            parentTf = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                localScl = Divide(ws, p == null ? Vector3.one : p.lossyScale);
            }
            EngineDriver.SyncTree(gameObject);
        }

        internal Transform ReplaceWith(Transform t)
        {
            t.localPos = localPos;
            t.localRot = localRot;
            t.localScl = localScl;
            t.parentTf = parentTf;
            t.children = children;
            children.ForEach(c => c.parentTf = t);
            if (parentTf != null)
            {
                parentTf.children[parentTf.children.IndexOf(this)] = t;
            }
            t.gameObject = gameObject;
            gameObject.components[gameObject.components.IndexOf(this)] = t;
            children = new List<Transform>();
            parentTf = null;
            destroyed = true;
            return t;
        }
    }

    public class RectTransform : Transform
    {
        internal RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get; set; }
    }
}
