// Stand-in for the game engine's physics and camera (the engine cannot be had here): every enabled
// collider is an axis-aligned world box; queries, sweeps and the character controller work on those.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { ContinuousSpeculative = 3 }
    [System.Flags] public enum CollisionFlags { None = 0, Below = 4 }

    public class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set { if (on != value) { on = value; EnabledChanged(); } } }
        public bool isTrigger { get; set; }
        internal virtual void EnabledChanged() { }
        // The collider's box in its own transform's space; false when it has no shape.
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size) { center = size = Vector3.zero; return false; }
        internal virtual bool WorldBox(out Vector3 min, out Vector3 max)
        {
            min = max = Vector3.zero;
            if (!LocalBox(out Vector3 c, out Vector3 size)) return false;
            Vector3 e = size * 0.5f, wc = transform.TransformPoint(c);
            Vector3 ax = transform.TransformVector(new Vector3(e.x, 0f, 0f)), ay = transform.TransformVector(new Vector3(0f, e.y, 0f)),
                az = transform.TransformVector(new Vector3(0f, 0f, e.z));
            Vector3 we = Physics.Abs(ax) + Physics.Abs(ay) + Physics.Abs(az);
            min = wc - we; max = wc + we;
            return true;
        }
        public Vector3 ClosestPoint(Vector3 position)
            => WorldBox(out Vector3 min, out Vector3 max) ? Vector3.Min(Vector3.Max(position, min), max) : position;
    }

    public class BoxCollider : Collider
    {
        Vector3 boxCenter, boxSize = Vector3.one;
        bool fitted;
        // Like the engine, a box added beside a MeshFilter takes the mesh's bounds unless set first.
        void Fit()
        {
            if (fitted) return;
            fitted = true;
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) { boxCenter = filter.sharedMesh.bounds.center; boxSize = filter.sharedMesh.bounds.size; }
        }
        public Vector3 center { get { Fit(); return boxCenter; } set { fitted = true; boxCenter = value; } }
        public Vector3 size { get { Fit(); return boxSize; } set { fitted = true; boxSize = value; } }
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; return true; }
    }

    public class SphereCollider : Collider
    {
        /// <summary>
        /// Center and radius are fixed here at the zero vector and 0.5 with no setter, unlike the
        /// engine, where both can be set; the box built from them is a cube whose side is twice the
        /// radius.
        /// </summary>
        public Vector3 center { get; }
        public float radius { get; } = 0.5f;
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = Vector3.one * (radius * 2f); return true; }
    }

    public class CapsuleCollider : Collider
    {
        /// <summary>
        /// All four shape values are read-only here, fixed at a zero center, radius 0.5, height 2
        /// and the y axis, unlike the engine, where each can be set.
        /// </summary>
        public Vector3 center { get; }
        public float radius { get; } = 0.5f;
        public float height { get; } = 2f;
        public int direction { get; } = 1;
        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center; s = Vector3.one * (radius * 2f);
            if (direction >= 0 && direction <= 2) s[direction] = System.Math.Max(s[direction], height);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// convex is only stored: the collider is the mesh's bounds box either way, unlike the
        /// engine, which collides with the mesh itself when it is not convex.
        /// </summary>
        public bool convex { get; set; }
        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = s = Vector3.zero;
            if (sharedMesh == null) return false;
            c = sharedMesh.bounds.center; s = sharedMesh.bounds.size;
            return true;
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// These three have no setter here and keep fixed values, unlike the engine, where they can
        /// be set; slopeLimit is never read by Move.
        /// </summary>
        public float skinWidth { get; } = 0.08f;
        public float slopeLimit { get; } = 45f;
        public float stepOffset { get; } = 0.3f;
        [System.NonSerialized] bool grounded;
        public bool isGrounded => enabled && grounded;
        internal override void EnabledChanged() => grounded = false;

        // An upright capsule: radius scaled by the larger horizontal scale, never shorter than its width.
        internal override bool WorldBox(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.TransformPoint(center), s = transform.lossyScale;
            float r = radius * System.Math.Max(System.Math.Abs(s.x), System.Math.Abs(s.z));
            float h = System.Math.Max(height * System.Math.Abs(s.y) * 0.5f, r);
            Vector3 e = new Vector3(r, h, r);
            min = c - e; max = c + e;
            return true;
        }

        // Moves by motion: first up or down, then along x and along z, each horizontal part stopping
        // at the side of another solid box that the body would enter, whose top is above the foot
        // plus stepOffset and that it does not pass under, so the other part still slides along it.
        // Then it stands the foot on the highest other solid box top it fell to or stepped onto
        // (between the foot after the move and the foot before it plus stepOffset).
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled) { grounded = false; return CollisionFlags.None; }
            // Other solid boxes: every layer, triggers left out, the body's own colliders too.
            List<Physics.Box> solids = Physics.Boxes(Physics.AllLayers, QueryTriggerInteraction.Ignore);
            solids.RemoveAll(b => b.collider.transform.IsChildOf(transform));
            WorldBox(out Vector3 min, out _);
            float footBefore = min.y;
            transform.position += Vector3.up * motion.y;
            WorldBox(out min, out Vector3 max);
            float stepTop = System.Math.Max(footBefore, min.y) + stepOffset;
            foreach (int axis in new[] { 0, 2 })
            {
                int across = 2 - axis;
                float move = motion[axis];
                foreach (Physics.Box box in solids)
                {
                    if (box.max.y <= stepTop || box.min.y >= max.y - Physics.Eps ||
                        box.min[across] >= max[across] - Physics.Eps || box.max[across] <= min[across] + Physics.Eps) continue;
                    if (move > 0f && max[axis] <= box.min[axis] + Physics.Eps) move = System.Math.Min(move, System.Math.Max(0f, box.min[axis] - max[axis]));
                    else if (move < 0f && min[axis] >= box.max[axis] - Physics.Eps) move = System.Math.Max(move, System.Math.Min(0f, box.max[axis] - min[axis]));
                }
                Vector3 shift = Vector3.zero;
                shift[axis] = move;
                transform.position += shift;
                min += shift; max += shift;
            }
            float footAfter = min.y, best = float.NegativeInfinity;
            foreach (Physics.Box box in solids)
            {
                if (box.min.x >= max.x - Physics.Eps || box.max.x <= min.x + Physics.Eps ||
                    box.min.z >= max.z - Physics.Eps || box.max.z <= min.z + Physics.Eps) continue;
                if (box.max.y >= footAfter - Physics.Eps && box.max.y <= footBefore + stepOffset && box.max.y > best) best = box.max.y;
            }
            grounded = best > float.NegativeInfinity;
            if (grounded) transform.position += Vector3.up * (best - footAfter);
            // Only Below or None comes back here; the engine can also report Sides and Above,
            // which this stub never sets.
            return grounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    /// <summary>
    /// Settings are only stored: nothing here moves the body or applies gravity, unlike the
    /// engine's simulation.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        /// <summary>
        /// This is always the collider's own transform here; the engine gives the transform of the
        /// attached Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = -1;
        // Boxes count as overlapping only when they overlap by more than this.
        internal const float Eps = 1e-4f;

        internal static Vector3 Abs(Vector3 v) => new Vector3(System.Math.Abs(v.x), System.Math.Abs(v.y), System.Math.Abs(v.z));

        internal struct Box { public Collider collider; public Vector3 min, max; }

        // Enabled colliders on active objects that pass the layer mask and trigger rule
        // (UseGlobal acts as Collide: the engine's default hits triggers).
        internal static List<Box> Boxes(int layerMask, QueryTriggerInteraction triggers)
        {
            List<Box> list = new List<Box>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 ||
                    (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) || !c.WorldBox(out Vector3 min, out Vector3 max)) continue;
                list.Add(new Box { collider = c, min = min, max = max });
            }
            return list;
        }

        // Slab method: the entry and exit distances of the line origin + dir * t through [min, max].
        static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tIn, out float tOut, out int axis)
        {
            tIn = float.NegativeInfinity; tOut = float.PositiveInfinity; axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > tIn) { tIn = a; axis = i; }
                if (b < tOut) tOut = b;
            }
            return tIn <= tOut;
        }

        static Vector3 FaceNormal(int axis, Vector3 dir)
        {
            Vector3 n = Vector3.zero;
            if (axis >= 0) n[axis] = dir[axis] > 0f ? -1f : 1f;
            return n;
        }

        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Box b in Boxes(layerMask, triggers))
                // tIn < 0 means the ray starts inside the box (or it lies behind): no hit.
                if (Slab(origin, dir, b.min, b.max, out float tIn, out _, out int axis) && tIn >= 0f && tIn <= maxDistance)
                    hits.Add(new RaycastHit { collider = b.collider, point = origin + dir * tIn, normal = FaceNormal(axis, dir), distance = tIn });
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        // Sweeps a box (world center, half extents) along direction: boxes first touched during the
        // sweep are reported; boxes already overlapping at the start are not.
        static List<RaycastHit> SweepHits(Vector3 center, Vector3 half, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            if (dir == Vector3.zero || !(maxDistance > 0f)) return hits;
            Vector3 grow = half - Vector3.one * Eps;
            foreach (Box b in Boxes(layerMask, triggers))
            {
                // The engine's box and capsule casts report colliders that already overlap at the
                // start, with distance zero; here the tIn < 0 check drops them.
                if (!Slab(center, dir, b.min - grow, b.max + grow, out float tIn, out float tOut, out int axis) ||
                    tIn < 0f || tIn >= tOut || tIn > maxDistance) continue;
                Vector3 at = center + dir * tIn;
                hits.Add(new RaycastHit { collider = b.collider, point = Vector3.Min(Vector3.Max(at, b.min), b.max), normal = FaceNormal(axis, dir), distance = tIn });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static List<Collider> Overlaps(Vector3 center, Vector3 half, int layerMask, QueryTriggerInteraction triggers)
        {
            List<Collider> found = new List<Collider>();
            Vector3 min = center - half, max = center + half;
            foreach (Box b in Boxes(layerMask, triggers))
                if (b.min.x < max.x - Eps && b.max.x > min.x + Eps && b.min.y < max.y - Eps && b.max.y > min.y + Eps &&
                    b.min.z < max.z - Eps && b.max.z > min.z + Eps) found.Add(b.collider);
            return found;
        }

        // The world box around an oriented box: its rotated half extents summed per axis.
        static Vector3 RotatedHalf(Vector3 half, Quaternion rotation)
            => Abs(rotation * new Vector3(half.x, 0f, 0f)) + Abs(rotation * new Vector3(0f, half.y, 0f)) + Abs(rotation * new Vector3(0f, 0f, half.z));

        static void CapsuleBox(Vector3 p1, Vector3 p2, float radius, out Vector3 center, out Vector3 half)
        {
            Vector3 min = Vector3.Min(p1, p2) - Vector3.one * radius, max = Vector3.Max(p1, p2) + Vector3.one * radius;
            center = (min + max) * 0.5f; half = (max - min) * 0.5f;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = System.Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            if (d == Vector3.zero) { hitInfo = default; return false; }
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CapsuleBox(point1, point2, radius, out Vector3 center, out Vector3 half);
            return SweepHits(center, half, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CapsuleBox(point0, point1, radius, out Vector3 center, out Vector3 half);
            return Overlaps(center, half, layerMask, queryTriggerInteraction).ToArray();
        }

        /// <summary>
        /// A rotated box is widened to the world box around it, so near its corners this can return
        /// colliders that the engine's oriented test would not.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlaps(center, RotatedHalf(halfExtents, orientation), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlaps(center, RotatedHalf(halfExtents, orientation), layerMask, queryTriggerInteraction), results);

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepHits(center, RotatedHalf(halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepHits(center, RotatedHalf(halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction), results);

        // Colliders are read from their transforms at every query, so there is nothing to push.
        public static void SyncTransforms() { }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Both are fixed with no setter here, unlike the engine, where the field of view can be
        /// set and the aspect follows the render target unless set.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public float aspect { get; } = 16f / 9f;

        // A ray from the camera's position through viewport point (x, y); (0.5, 0.5) is forward.
        public Ray ViewportPointToRay(Vector3 position)
        {
            float tan = (float)System.Math.Tan(fieldOfView * 0.5f * System.Math.PI / 180.0);
            Vector3 local = new Vector3((position.x * 2f - 1f) * tan * aspect, (position.y * 2f - 1f) * tan, 1f);
            // The engine starts this ray on the near clip plane; here it starts at the camera's
            // position.
            return new Ray(transform.position, transform.rotation * local);
        }
    }
}
