// Stand-in for the Unity engine's physics (UnityEngine.Collider, Rigidbody, Physics, ...). Queries run
// over the colliders of the live objects: box colliders, and mesh colliders as the box of their mesh's
// bounds, each an oriented box. There is no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point, normal;
    }

    /// <summary>
    /// Carries nothing in this stub, unlike Unity's Collision, which holds the contacts, the other
    /// collider and the relative velocity.
    /// </summary>
    public class Collision { }

    /// <summary>An oriented box: its centre, its three unit axes and its half size along each.</summary>
    internal sealed class Box
    {
        internal Vector3 Centre; internal Vector3[] Axes; internal float[] Half;
        internal Box(Vector3 centre, Quaternion rotation, Vector3 half)
        {
            Centre = centre;
            Axes = new[] { rotation * new Vector3(1, 0, 0), rotation * Vector3.up, rotation * Vector3.forward };
            Half = new[] { Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z) };
        }
        internal float Radius(Vector3 axis) => Enumerable.Range(0, 3).Sum(i => Half[i] * Mathf.Abs(Vector3.Dot(Axes[i], axis)));
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>The collider's box when its transform stands at the given pose, or null for a shape without one.</summary>
        internal virtual Box Shape(Vector3 position, Quaternion rotation) => null;
        internal Box Shape() => Shape(transform.position, transform.rotation);
        internal Box Shape(Bounds local, Vector3 position, Quaternion rotation)
        {
            Vector3 scale = transform.lossyScale;
            return new Box(position + rotation * Vector3.Scale(scale, local.center), rotation, Vector3.Scale(scale, local.extents));
        }

        public virtual Bounds bounds
        {
            get
            {
                Box b = Shape();
                if (b == null) return new Bounds(transform.position, Vector3.zero);
                return new Bounds(b.Centre, 2 * new Vector3(b.Radius(new Vector3(1, 0, 0)), b.Radius(Vector3.up), b.Radius(Vector3.forward)));
            }
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            Box b = Shape();
            if (b == null) { Bounds a = bounds; return Vector3.Max(a.min, Vector3.Min(a.max, point)); }
            Vector3 result = b.Centre;
            for (int i = 0; i < 3; i++) result += b.Axes[i] * Math.Clamp(Vector3.Dot(point - b.Centre, b.Axes[i]), -b.Half[i], b.Half[i]);
            return result;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Box Shape(Vector3 position, Quaternion rotation) => Shape(new Bounds(center, size), position, rotation);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Box Shape(Vector3 position, Quaternion rotation) => sharedMesh ? Shape(sharedMesh.bounds, position, rotation) : null;
    }

    /// <summary>
    /// Has no Shape override in this stub. Raycasts, OverlapBox and ComputePenetration pass over
    /// it, and its bounds is a zero-size box at its transform. In Unity a sphere collider is hit by
    /// queries and its bounds covers its radius.
    /// </summary>
    public class SphereCollider : Collider { }

    public class WheelCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, suspensionDistance = .1f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), 2 * radius * Vector3.one);
    }

    public class Mesh : Object { public Bounds bounds; }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool isKinematic, useGravity = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();
        static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();

        public static void IgnoreLayerCollision(int a, int b, bool ignore = true)
        {
            if (ignore) ignoredLayers.Add((Math.Min(a, b), Math.Max(a, b))); else ignoredLayers.Remove((Math.Min(a, b), Math.Max(a, b)));
        }
        public static bool GetIgnoreLayerCollision(int a, int b) => ignoredLayers.Contains((Math.Min(a, b), Math.Max(a, b)));
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { ignoredPairs.Add((a, b)); ignoredPairs.Add((b, a)); } else { ignoredPairs.Remove((a, b)); ignoredPairs.Remove((b, a)); }
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => ignoredPairs.Contains((a, b));

        /// <summary>Queries read the transforms as they are, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        static IEnumerable<(Collider collider, Box box)> World(int layerMask, QueryTriggerInteraction triggers)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).Select(c => (c, c.Shape())).Where(p => p.Item2 != null);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var (collider, box) in World(layerMask, triggers))
            {
                float near = 0, far = maxDistance; int face = -1; Vector3 normal = default;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float e = Vector3.Dot(box.Axes[i], origin - box.Centre), f = Vector3.Dot(box.Axes[i], d);
                    if (Mathf.Abs(f) < 1e-7f) { if (Mathf.Abs(e) > box.Half[i]) near = float.PositiveInfinity; continue; }
                    float t1 = (-e - box.Half[i]) / f, t2 = (box.Half[i] - e) / f;
                    if (Mathf.Min(t1, t2) > near) { near = Mathf.Min(t1, t2); face = i; normal = box.Axes[i] * (f > 0 ? -1 : 1); }
                    far = Mathf.Min(far, Mathf.Max(t1, t2));
                }
                // A ray that starts inside a collider does not hit it, as in the engine.
                if (face >= 0 && near <= far) hits.Add(new RaycastHit { collider = collider, distance = near, point = origin + d * near, normal = normal });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers)
        {
            var query = new Box(center, orientation, halfExtents);
            return World(layerMask, triggers).Where(p => Separation(query, p.box, out _) >= 0).Select(p => p.collider).ToArray();
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Box a = colliderA.Shape(positionA, rotationA), b = colliderB.Shape(positionB, rotationB);
            direction = default; distance = 0;
            // Returns false whenever either collider has no box, such as a sphere collider, where
            // Unity computes the penetration of the real shapes.
            if (a == null || b == null) return false;
            float depth = Separation(a, b, out Vector3 axis);
            if (depth <= 0) return false;
            direction = axis; distance = depth;
            return true;
        }

        /// <summary>
        /// Separating axis test over the fifteen axes of two boxes. Gives the smallest overlap (negative when
        /// apart) and the axis, pointing from b to a, along which a moves out by that much.
        /// </summary>
        static float Separation(Box a, Box b, out Vector3 direction)
        {
            var axes = a.Axes.Concat(b.Axes).Concat(a.Axes.SelectMany(x => b.Axes.Select(y => Vector3.Cross(x, y))));
            float best = float.PositiveInfinity; direction = Vector3.up;
            Vector3 between = a.Centre - b.Centre;
            foreach (Vector3 raw in axes)
            {
                if (raw.sqrMagnitude < 1e-8f) continue;
                Vector3 axis = raw.normalized;
                float along = Vector3.Dot(between, axis), overlap = a.Radius(axis) + b.Radius(axis) - Mathf.Abs(along);
                if (overlap < best) { best = overlap; direction = along < 0 ? -axis : axis; }
            }
            return best;
        }
    }
}
