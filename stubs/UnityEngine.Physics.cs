// Stand-in for the Unity engine's physics: colliders as (rotated) boxes, rigidbodies as plain
// state, ray casts and box overlaps against them by layer mask, and the layer names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public abstract class Collider : Component
    {
        internal static readonly HashSet<Collider> All = new HashSet<Collider>();

        public bool enabled { get; set; } = true;

        public Bounds bounds
        {
            get
            {
                Box(out Vector3 center, out Quaternion rotation, out Vector3 half);
                Vector3 extents = Vector3.zero;
                foreach (Vector3 axis in Axes(rotation, half))
                    extents += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
                return new Bounds(center, extents * 2f);
            }
        }

        /// <summary>The collider's volume in the world: a centre, a rotation and half its size.</summary>
        internal abstract void Box(out Vector3 center, out Quaternion rotation, out Vector3 half);

        internal bool Queryable(int layerMask) =>
            enabled && !destroyed && (layerMask & (1 << gameObject.layer)) != 0 && !gameObject.IsAsset
            && gameObject.activeInHierarchy;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Box(out Vector3 center, out Quaternion rotation, out Vector3 half);
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 origin = inverse * (ray.origin - center), direction = inverse * ray.direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int entry = 0;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(direction[axis]) < 1e-8f)
                {
                    if (Mathf.Abs(origin[axis]) > half[axis])
                        return false;
                    continue;
                }

                float a = (-half[axis] - origin[axis]) / direction[axis], b = (half[axis] - origin[axis]) / direction[axis];
                if (Math.Min(a, b) > near)
                {
                    near = Math.Min(a, b);
                    entry = axis;
                }
                far = Math.Min(far, Math.Max(a, b));
            }

            // A ray starting inside the box does not hit it.
            if (near > far || near < 0f || near > maxDistance)
                return false;
            var localNormal = new Vector3(entry == 0 ? 1f : 0f, entry == 1 ? 1f : 0f, entry == 2 ? 1f : 0f)
                              * (direction[entry] > 0f ? -1f : 1f);
            hitInfo = new RaycastHit
            {
                point = ray.origin + ray.direction * near, normal = rotation * localNormal, distance = near, collider = this
            };
            return true;
        }

        internal static Vector3[] Axes(Quaternion rotation, Vector3 half) => new[]
        {
            rotation * new Vector3(half.x, 0f, 0f), rotation * new Vector3(0f, half.y, 0f), rotation * new Vector3(0f, 0f, half.z)
        };

        internal override void OnAdded() => All.Add(this);
        internal override void AwakeOnce() => All.Add(this);

        internal override void DestroyComponent()
        {
            base.DestroyComponent();
            All.Remove(this);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Added beside a mesh, the box takes the mesh's bounds.
        internal override void OnAdded()
        {
            base.OnAdded();
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null)
                return;
            center = mesh.bounds.center;
            size = mesh.bounds.size;
        }

        internal override void Box(out Vector3 center, out Quaternion rotation, out Vector3 half)
        {
            center = transform.TransformPoint(this.center);
            rotation = transform.rotation;
            Vector3 scale = transform.lossyScale;
            half = new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), Mathf.Abs(size.z * scale.z)) * 0.5f;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Velocity and angularVelocity are only stored in this stub and nothing integrates them,
        /// so they never move the body. In Unity the physics steps move a non-kinematic body by its
        /// velocity.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Colliders(layerMask))
                if (collider.Raycast(ray, out RaycastHit hit, maxDistance))
                    hits.Add(hit);
            return hits.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3[] query = Collider.Axes(orientation, halfExtents);
            return Colliders(layerMask).Where(collider =>
            {
                collider.Box(out Vector3 otherCenter, out Quaternion rotation, out Vector3 half);
                return Overlap(center, query, otherCenter, Collider.Axes(rotation, half));
            }).ToArray();
        }

        // Collider poses are read live from the transforms, so there is nothing to push.
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Colliders(int layerMask) => Collider.All.Where(collider => collider.Queryable(layerMask)).ToList();

        /// <summary>Separating-axis test of two boxes, each given by its centre and half-size axes.</summary>
        static bool Overlap(Vector3 centerA, Vector3[] a, Vector3 centerB, Vector3[] b)
        {
            var candidates = new List<Vector3>(a.Concat(b));
            foreach (Vector3 u in a)
                foreach (Vector3 v in b)
                    candidates.Add(Vector3.Cross(u, v));
            Vector3 between = centerB - centerA;
            foreach (Vector3 candidate in candidates)
            {
                if (candidate.sqrMagnitude < 1e-10f)
                    continue;
                Vector3 axis = candidate.normalized;
                float reach = a.Concat(b).Sum(half => Mathf.Abs(Vector3.Dot(half, axis)));
                if (Mathf.Abs(Vector3.Dot(between, axis)) >= reach - 1e-4f)
                    return false;
            }
            return true;
        }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only Unity's built-in layer names are known in this stub. A layer named in a project's
        /// settings therefore adds no bit in GetMask, and LayerToName gives an empty string for it.
        /// Unity returns the configured names.
        /// </summary>
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(name => Array.IndexOf(Names, name)).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }
}
