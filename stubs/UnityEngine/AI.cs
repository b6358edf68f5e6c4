// Stand-in for the Unity engine (UnityEngine.AI): the NavMesh as the flat walkable rectangles that
// the host's level registers in place of a baked mesh, and a NavMeshAgent that moves in a straight
// line to its destination (no path-finding around walls). Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly List<(Vector3 min, Vector3 max)> Rects = new List<(Vector3, Vector3)>();

        /// <summary>Host call: registers a walkable floor rectangle at height min.y from min to max (x and z).</summary>
        public static void AddRect(Vector3 min, Vector3 max) => Rects.Add((min, max));
        internal static void Clear() => Rects.Clear();

        /// <summary>
        /// The areaMask is ignored, and the nearest point is found by clamping to each registered
        /// rectangle; Unity's sampling honours the area mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var (min, max) in Rects)
            {
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, min.x, max.x), min.y, Mathf.Clamp(sourcePosition.z, min.z, max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = p, hit = true }; }
            }
            return hit.hit;
        }

        public static NavMeshTriangulation CalculateTriangulation()
        {
            var v = new List<Vector3>();
            foreach (var (min, max) in Rects)
            {
                v.Add(min); v.Add(new Vector3(max.x, min.y, min.z)); v.Add(new Vector3(max.x, min.y, max.z)); v.Add(new Vector3(min.x, min.y, max.z));
            }
            return new NavMeshTriangulation { vertices = v.ToArray() };
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 _nav, _dest;
        bool _onMesh;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public Vector3 velocity { get; set; }
        float _baseOffset;
        public float baseOffset { get => _baseOffset; set { _baseOffset = value; if (isOnNavMesh) Place(); } }
        public bool isOnNavMesh => enabled && _onMesh && gameObject.activeInHierarchy;

        void OnEnable() => _onMesh = Snap(transform.position - Vector3.up * _baseOffset, 1f);
        void OnDisable() { _onMesh = false; hasPath = false; velocity = Vector3.zero; }

        bool Snap(Vector3 p, float within)
        {
            if (!NavMesh.SamplePosition(p, out var hit, within, NavMesh.AllAreas)) return false;
            _nav = hit.position;
            return true;
        }
        void Place() => transform.position = _nav + Vector3.up * _baseOffset;

        public bool Warp(Vector3 newPosition)
        {
            if (!enabled || !Snap(newPosition, 1f)) return false;
            _onMesh = true; hasPath = false; velocity = Vector3.zero;
            Place();
            return true;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out var hit, 5f, NavMesh.AllAreas)) return false;
            _dest = hit.position; hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }

        void Update()
        {
            if (!isOnNavMesh) return;
            if (hasPath && !isStopped)
            {
                Vector3 to = _dest - _nav; to.y = 0f;
                float dist = to.magnitude;
                if (dist > stoppingDistance + 1e-3f)
                {
                    // The agent moves at full speed at once and turns instantly. Acceleration,
                    // angularSpeed, autoBraking and radius play no part, whereas Unity's agent
                    // speeds up, turns at angularSpeed and slows near the goal.
                    float step = Math.Min(speed * Time.deltaTime, dist - stoppingDistance);
                    velocity = to / dist * speed;
                    Snap(_nav + to / dist * step, 2f);
                }
                else velocity = Vector3.zero;
            }
            else if (isStopped) velocity = Vector3.zero;
            Place();
            if (updateRotation && velocity.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(velocity);
        }
    }
}
