// Stand-in for Unity's physics queries (UnityEngine): box, sphere and capsule colliders, and the
// ray, line and sphere queries against the enabled colliders of the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled { get; set; } = true;
        public bool isTrigger;
        public Vector3 center;
        protected Collider() { all.Add(this); }
        internal override void Dispose() { all.Remove(this); base.Dispose(); }
        internal abstract bool Raycast(Ray ray, float maxDistance, out RaycastHit hit);
        internal abstract float Distance(Vector3 point);
        internal float Scale { get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var origin = transform.InverseTransformPoint(ray.origin) - center;
            var end = transform.InverseTransformPoint(ray.origin + ray.direction * maxDistance) - center;
            var direction = end - origin;
            float enter = 0f, exit = 1f;
            var normal = Vector3.zero;
            var half = size * .5f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
                float h = axis == 0 ? half.x : axis == 1 ? half.y : half.z;
                if (Math.Abs(d) < 1e-8f) { if (o < -h || o > h) return false; continue; }
                float t1 = (-h - o) / d, t2 = (h - o) / d;
                var face = new Vector3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0) * (d > 0 ? -1f : 1f);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; normal = face; }
                exit = Math.Min(exit, t2);
                if (enter > exit) return false;
            }
            if (normal == Vector3.zero) return false;
            hit.distance = enter * maxDistance;
            hit.point = ray.origin + ray.direction * hit.distance;
            hit.normal = (transform.rotation * normal).normalized;
            return true;
        }
        internal override float Distance(Vector3 point)
        {
            var local = transform.InverseTransformPoint(point) - center;
            var half = size * .5f;
            var outside = new Vector3(Math.Max(0, Math.Abs(local.x) - half.x), Math.Max(0, Math.Abs(local.y) - half.y), Math.Max(0, Math.Abs(local.z) - half.z));
            return Vector3.Scale(outside, transform.lossyScale).magnitude;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = .5f;
        internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var c = transform.TransformPoint(center);
            var r = radius * Scale;
            var m = ray.origin - c;
            float b = Vector3.Dot(m, ray.direction), q = m.sqrMagnitude - r * r;
            if (q > 0 && b > 0) return false;
            float disc = b * b - q;
            if (disc < 0) return false;
            // A ray that starts inside the sphere has t clamped to 0 and reports a hit at its
            // origin in this stub, unlike Unity, where a raycast does not detect a collider its
            // origin is inside.
            float t = Math.Max(0, -b - Mathf.Sqrt(disc));
            if (t > maxDistance) return false;
            hit.distance = t;
            hit.point = ray.origin + ray.direction * t;
            hit.normal = (hit.point - c).normalized;
            return true;
        }
        internal override float Distance(Vector3 point) => Math.Max(0, Vector3.Distance(point, transform.TransformPoint(center)) - radius * Scale);
    }

    /// <summary>Upright capsules only; rays pass through them (no query here casts rays at bodies).</summary>
    public sealed class CapsuleCollider : Collider
    {
        public float radius = .5f, height = 2f;
        /// <summary>
        /// Rays never hit a capsule in this stub, unlike Unity, where raycasts do hit capsule
        /// colliders.
        /// </summary>
        internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }
        internal override float Distance(Vector3 point)
        {
            var c = transform.TransformPoint(center);
            var reach = Math.Max(0, height * .5f - radius) * Scale;
            var axis = new Vector3(c.x, Mathf.Clamp(point.y, c.y - reach, c.y + reach), c.z);
            return Math.Max(0, Vector3.Distance(point, axis) - radius * Scale);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        /// <summary>
        /// Triggers are hit only with QueryTriggerInteraction.Collide in this stub; in Unity,
        /// UseGlobal follows Physics.queriesHitTriggers, which is true by default, so UseGlobal
        /// hits triggers there too.
        /// </summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query) =>
            Collider.all.Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                (!c.isTrigger || query == QueryTriggerInteraction.Collide)).ToList();
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var ray = new Ray(origin, direction);
            var found = false;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
                if (collider.Raycast(ray, maxDistance, out var hit) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            return found;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Any(c => c.Distance(position) < radius);
    }
}
