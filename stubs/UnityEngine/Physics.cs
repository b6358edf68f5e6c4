// Stand-in for the Unity engine (UnityEngine): box and sphere colliders with world bounds, Linecast,
// and the contact messages (OnTriggerEnter, OnCollisionEnter) when two colliders start to overlap.
// Plain geometry, not Unity's physics.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public abstract class Collider : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public abstract Bounds bounds { get; }
        internal virtual bool Ray(Vector3 o, Vector3 d, float len, out float t)
        {
            Bounds b = bounds; float tmin = 0f, tmax = len; t = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float mn = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z, mx = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                if (Math.Abs(di) < 1e-8f) { if (oi < mn || oi > mx) return false; continue; }
                float t1 = (mn - oi) / di, t2 = (mx - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            t = tmin; return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Vector3 e = Vector3.Scale(size, transform.lossyScale) * 0.5f, r = transform.right, u = transform.up, f = transform.forward;
                var ext = new Vector3(Math.Abs(r.x * e.x) + Math.Abs(u.x * e.y) + Math.Abs(f.x * e.z),
                                      Math.Abs(r.y * e.x) + Math.Abs(u.y * e.y) + Math.Abs(f.y * e.z),
                                      Math.Abs(r.z * e.x) + Math.Abs(u.z * e.y) + Math.Abs(f.z * e.z));
                return new Bounds(transform.TransformPoint(center), ext * 2f);
            }
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        internal override bool Ray(Vector3 o, Vector3 d, float len, out float t)
        {
            Vector3 c = transform.TransformPoint(center), m = o - c;
            float r = WorldRadius, b = Vector3.Dot(m, d), q = m.sqrMagnitude - r * r;
            t = 0f;
            if (q <= 0f) return true;
            float disc = b * b - q;
            if (b > 0f || disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t <= len;
        }
    }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider.gameObject;
    }

    public static class Physics
    {
        public const int AllLayers = ~0;
        static HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// The layerMask argument is ignored here, so every enabled collider is tested whatever its
        /// layer, unlike Unity's Linecast, which only tests colliders whose layer is in the mask.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            Vector3 d = end - start; float len = d.magnitude;
            if (len < 1e-6f) return false;
            d /= len;
            float best = float.MaxValue;
            foreach (var c in Engine.Live<Collider>())
            {
                if (!c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                // A start point inside a box or sphere counts here as a hit at distance 0, unlike
                // Unity's Linecast, which does not report colliders that contain the start point.
                if (c.Ray(start, d, len, out float t) && t < best) { best = t; hit = new RaycastHit { distance = t, collider = c }; }
            }
            return best < float.MaxValue;
        }

        // Called by the engine once a frame: new overlaps send their message to each collider's own GameObject.
        internal static void Contacts()
        {
            var all = Engine.Live<Collider>().Where(c => c.enabled).ToList();
            var listeners = all.Where(Listens).ToList();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var a in listeners)
            {
                Bounds ab = a.bounds;
                foreach (var b in all)
                {
                    if (a == b || a.gameObject == b.gameObject) continue;
                    var key = a.GetHashCode() < b.GetHashCode() ? (a, b) : (b, a);
                    // Contact is decided by whether the two world axis-aligned bounding boxes
                    // overlap, not by the true collider shapes, so a rotated box or a sphere can
                    // report touching before Unity's physics would.
                    if (now.Contains(key) || !ab.Intersects(b.bounds)) continue;
                    now.Add(key);
                    if (_touching.Contains(key)) continue;
                    // The messages are sent here without any Rigidbody on either object, unlike
                    // Unity, which only sends OnTriggerEnter and OnCollisionEnter when at least
                    // one of the two objects has a Rigidbody.
                    Touch(a, b); Touch(b, a);
                }
            }
            _touching = now;
        }

        static bool Listens(Collider c) => c.GetComponents<MonoBehaviour>().Any(m =>
            Engine.Message(m.GetType(), "OnTriggerEnter") != null || Engine.Message(m.GetType(), "OnCollisionEnter") != null);

        static void Touch(Collider self, Collider other)
        {
            if (self.destroyed || other.destroyed) return;
            bool trigger = self.isTrigger || other.isTrigger;
            foreach (var m in self.GetComponents<MonoBehaviour>())
                if (m.isActiveAndEnabled)
                {
                    if (trigger) Engine.Send(m, "OnTriggerEnter", other);
                    else Engine.Send(m, "OnCollisionEnter", new Collision { collider = other });
                }
        }

        internal static void Clear() => _touching.Clear();
    }
}
