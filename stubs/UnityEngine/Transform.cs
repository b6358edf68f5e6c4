// Stand-in for the Unity engine (UnityEngine): Transform, a parent chain with local and world
// position, rotation and scale. Not Unity's code.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformPoint(Vector3 p) => Vector3.Scale(Inverse(lossyScale), Quaternion.Inverse(rotation) * (p - position));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static Vector3 Inverse(Vector3 s) => new Vector3(1f / s.x, 1f / s.y, 1f / s.z);

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up);
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);

        public bool IsChildOf(Transform t)
        {
            for (Transform c = this; c != null; c = c._parent) if (c == t) return true;
            return false;
        }

        // The object itself first, then its children depth first.
        internal IEnumerable<Transform> Tree(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in children.ToList())
                foreach (var t in c.Tree(includeInactive)) yield return t;
        }
        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(t => t.gameObject.components).OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                // Inactive objects in the parent chain are searched too, unlike Unity's
                // GetComponentInParent, which by default skips inactive GameObjects.
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        internal override Component CloneTo(GameObject owner) => owner.transform;
    }
}
