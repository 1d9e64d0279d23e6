// Stand-in for Unity's physics queries (UnityEngine.Physics and friends) as the Camerium mod calls
// them. Not Unity's code: ray and sphere casts test the BoxColliders that exist as oriented
// boxes; rigidbodies keep pose and velocity, with no simulation.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal override void Awake() => All.Add(this);

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; !(t is null); t = t.parent)
                {
                    var rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>
        /// Only BoxCollider overrides this, so in this stub other colliders never report a hit;
        /// Unity tests their real shapes.
        /// </summary>
        internal virtual float Cast(Vector3 origin, Vector3 dir, float radius) => float.PositiveInfinity;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// Distance along dir at which a sphere of the radius first touches the box, or infinity.
        /// The ray goes into the box's local space, where the box grown by the radius is a slab
        /// test; inside at the start gives 0.
        /// </summary>
        internal override float Cast(Vector3 origin, Vector3 dir, float radius)
        {
            var t = transform;
            var scale = t.lossyScale;
            var o = t.InverseTransformPoint(origin) - center;
            var d = t.InverseTransformPoint(origin + dir) - center - o;   // local step for one world unit
            float[] lo = new float[3], hi = new float[3];
            for (int i = 0; i < 3; i++)
            {
                float s = Math.Abs(scale[i]) > 1e-6f ? Math.Abs(scale[i]) : 1e-6f;
                // Growing the box by the radius on each axis gives square edges and corners, so
                // near them a sphere hits sooner than against Unity's rounded sweep shape.
                hi[i] = size[i] * 0.5f + radius / s;
                lo[i] = -hi[i];
            }
            float tMin = 0f, tMax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return float.PositiveInfinity;
                    continue;
                }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                tMin = Math.Max(tMin, a);
                tMax = Math.Min(tMax, b);
                if (tMin > tMax) return float.PositiveInfinity;
            }
            // In this stub, Raycast and RaycastAll report a box that holds the origin at distance
            // 0; Unity's raycasts skip such colliders.
            return tMin;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Velocity and the other settings are only stored: nothing moves the body, unlike Unity's
        /// physics step.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>
        /// Sweeps the body's box colliders along direction: each as the sphere its smallest half
        /// side fits, from its centre. Colliders of the body itself and ignored pairs don't count.
        /// </summary>
        public Il2CppStructArray<RaycastHit> SweepTestAll(Vector3 direction, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (var own in GetComponentsInChildren<BoxCollider>())
            {
                var s = own.transform.lossyScale;
                float r = Math.Min(Math.Abs(own.size.x * s.x), Math.Min(Math.Abs(own.size.y * s.y), Math.Abs(own.size.z * s.z))) * 0.5f;
                var from = own.transform.TransformPoint(own.center);
                foreach (var h in Physics.Cast(from, r, direction, maxDistance, queryTriggerInteraction))
                    if (h.collider.attachedRigidbody != this && !Physics.Ignored(own, h.collider)) hits.Add(h);
            }
            return hits.ToArray();
        }
    }

    public static class Physics
    {
        static readonly HashSet<(Collider, Collider)> IgnoredPairs = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { IgnoredPairs.Add((collider1, collider2)); IgnoredPairs.Add((collider2, collider1)); }
            else { IgnoredPairs.Remove((collider1, collider2)); IgnoredPairs.Remove((collider2, collider1)); }
        }

        internal static bool Ignored(Collider a, Collider b) => IgnoredPairs.Contains((a, b));

        internal static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, QueryTriggerInteraction qti, int layerMask = ~0)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            Collider.All.RemoveAll(c => c == null);
            foreach (var c in Collider.All)
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && qti == QueryTriggerInteraction.Ignore) continue;
                float d = c.Cast(origin, dir, radius);
                if (d <= maxDistance) hits.Add(new RaycastHit { collider = c, distance = d });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, 0f, direction, maxDistance, queryTriggerInteraction, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, 0f, direction, maxDistance, queryTriggerInteraction, layerMask).ToArray();

        public static Il2CppStructArray<RaycastHit> SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, maxDistance, queryTriggerInteraction, layerMask).ToArray();
    }
}
