// Stand-in for Unity's 3D physics: colliders, rigidbodies, joints and materials as data, and scene queries
// answered from the live colliders (rays against boxes, spheres and mesh triangles; capsules by their bounds;
// sphere casts and box overlaps against collider bounds; sphere overlaps against mesh triangles), and trigger and collision messages after each fixed step. Nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity's 3D physics without simulating anything: bodies never move from
    /// velocity or gravity, and queries and contact messages are answered straight from the current
    /// transforms and collider shapes, often by bounds where Unity uses the real shape.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }
    [Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
    public enum RotationDriveMode { XYAndZ = 0, Slerp = 1 }
    public enum JointProjectionMode { None = 0, PositionAndRotation = 1 }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; internal set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
        public float bounciness { get; set; }
        public float contactDistance { get; set; }
    }
    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }
    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
        public bool useAcceleration { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = Physics.defaultContactOffset;
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public int layerOverridePriority { get; set; }
        public bool providesContacts { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        // The shape's own box, in the collider's local space.
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        // World axis-aligned bounds of the shape.
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var matrix = transform.localToWorldMatrix;
                Vector3 min = local.min, max = local.max;
                var result = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                    result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(
                        (corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z)));
                return result;
            }
        }

        // Ray against the shape; by default its oriented local box.
        internal virtual bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            var local = LocalBounds;
            var toLocal = transform.worldToLocalMatrix;
            Vector3 origin = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 direction = toLocal.MultiplyVector(ray.direction);
            hit = default;
            // A ray whose origin is inside the box still hits here, at distance 0, because the
            // slab test enters at 0; Unity's raycasts do not report a collider whose inside the
            // ray starts from.
            if (!Physics.RayBox(origin, direction, local.min, local.max, out float t, out Vector3 localNormal)) return false;
            var toWorld = transform.localToWorldMatrix;
            Vector3 point = toWorld.MultiplyPoint3x4(origin + direction * t);
            float distance = (point - ray.origin).magnitude;
            if (distance > maxDistance) return false;
            hit = new RaycastHit { m_Collider = this, point = point, distance = distance, normal = transform.TransformDirection(localNormal).normalized, triangleIndex = -1 };
            return true;
        }

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        // Sphere against the shape; by default its bounds.
        internal virtual bool OverlapsSphere(Vector3 center, float radius) => (ClosestPointOnBounds(center) - center).sqrMagnitude <= radius * radius;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var scale = transform.lossyScale;
            float worldRadius = radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
            Vector3 worldCenter = transform.TransformPoint(center);
            Vector3 direction = ray.direction.normalized;
            Vector3 offset = ray.origin - worldCenter;
            float b = Vector3.Dot(offset, direction);
            float c = offset.sqrMagnitude - worldRadius * worldRadius;
            if (c > 0f && b > 0f) return false;
            float discriminant = b * b - c;
            if (discriminant < 0f) return false;
            // Clamping t to 0 makes a ray that starts inside the sphere hit at its own origin,
            // unlike Unity, where a raycast does not detect a collider that contains its origin.
            float t = Math.Max(0f, -b - (float)Math.Sqrt(discriminant));
            if (t > maxDistance) return false;
            Vector3 point = ray.origin + direction * t;
            hit = new RaycastHit { m_Collider = this, point = point, distance = t, normal = (point - worldCenter).normalized, triangleIndex = -1 };
            return true;
        }
    }

    /// <summary>
    /// No Cast override, so rays meet the capsule's oriented box and count its corners as hits,
    /// whereas Unity tests the rounded capsule.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                var size = Vector3.one * (radius * 2f);
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } =
            MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning |
            MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : base.LocalBounds;

        // Convex colliders answer from their box; others test each triangle.
        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!sharedMesh) return false;
            if (convex || !sharedMesh.isReadable) return base.Cast(ray, maxDistance, out hit);
            Vector3 direction = ray.direction.normalized;
            var box = bounds;
            if (!Physics.RayBox(ray.origin, direction, box.min, box.max, out float entry, out _) || entry > maxDistance) return false;
            var vertices = sharedMesh.RawVertices;
            var toWorld = transform.localToWorldMatrix;
            float best = maxDistance;
            bool found = false;
            int triangle = 0;
            foreach (var (indices, baseVertex) in sharedMesh.RawTriangleLists())
                for (int index = 0; index + 2 < indices.Length; index += 3, triangle++)
                {
                    Vector3 a = toWorld.MultiplyPoint3x4(vertices[indices[index] + baseVertex]);
                    Vector3 b = toWorld.MultiplyPoint3x4(vertices[indices[index + 1] + baseVertex]);
                    Vector3 c = toWorld.MultiplyPoint3x4(vertices[indices[index + 2] + baseVertex]);
                    // RayTriangle hits a triangle from either side, so back faces are reported;
                    // Unity skips back faces of mesh colliders unless Physics.queriesHitBackfaces
                    // is turned on, and it is off by default.
                    if (!Physics.RayTriangle(ray.origin, direction, a, b, c, out float t, out float u, out float v) || t > best) continue;
                    best = t;
                    found = true;
                    hit = new RaycastHit
                    {
                        m_Collider = this, distance = t, point = ray.origin + direction * t,
                        normal = Vector3.Cross(b - a, c - a).normalized, triangleIndex = triangle,
                        barycentricCoordinate = new Vector3(1f - u - v, u, v),
                    };
                }
            return found;
        }

        // Convex colliders answer from their bounds; others test each triangle's nearest point.
        internal override bool OverlapsSphere(Vector3 center, float radius)
        {
            if (!sharedMesh || !base.OverlapsSphere(center, radius)) return false;
            if (convex || !sharedMesh.isReadable) return true;
            var vertices = sharedMesh.RawVertices;
            var toWorld = transform.localToWorldMatrix;
            foreach (var (indices, baseVertex) in sharedMesh.RawTriangleLists())
                for (int index = 0; index + 2 < indices.Length; index += 3)
                    if ((Physics.ClosestOnTriangle(center, toWorld.MultiplyPoint3x4(vertices[indices[index] + baseVertex]),
                        toWorld.MultiplyPoint3x4(vertices[indices[index + 1] + baseVertex]), toWorld.MultiplyPoint3x4(vertices[indices[index + 2] + baseVertex])) - center).sqrMagnitude <= radius * radius)
                        return true;
            return false;
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public bool automaticCenterOfMass { get; set; } = true;
        public Vector3 centerOfMass { get; set; }
        public bool automaticInertiaTensor { get; set; } = true;
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 linearVelocity { get; set; }
        /// <summary>
        /// Writing position moves the transform at once; in Unity it sets the body's pose, and the
        /// transform follows only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Sets the transform immediately for any body; in Unity a kinematic body is moved smoothly
        /// over the next physics step, and the result shows after that step.
        /// </summary>
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        /// <summary>
        /// Changes angularVelocity at once and divides by mass, not by the inertia tensor; Unity
        /// uses the inertia tensor for this. Like AddForce below, it ignores constraints, and it is
        /// the only place angularVelocity changes apart from its setter.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: angularVelocity += torque * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: angularVelocity += torque * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: angularVelocity += torque / mass; break;
                case ForceMode.VelocityChange: angularVelocity += torque; break;
            }
        }
        /// <summary>
        /// The velocity changes at the moment of the call, and the frozen axes in constraints are
        /// not respected; Unity collects the force and applies it during the next simulation step
        /// with constraints in effect. Nothing here turns linearVelocity into movement.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }
    }

    public class Joint : Component
    {
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimitSpring angularXLimitSpring { get; set; }
        public SoftJointLimitSpring angularYZLimitSpring { get; set; }
        public Vector3 targetPosition { get; set; }
        public Vector3 targetVelocity { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetAngularVelocity { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static bool queriesHitTriggers { get; set; } = true;

        // Queries read the transforms as they are, so there is nothing to push.
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && !hitTriggers) continue;
                yield return collider;
            }
        }

        // Trigger messages, after each fixed step: a trigger and a collider whose bounds overlap, one of them on a rigidbody, get
        // OnTriggerEnter on the step they first touch, OnTriggerStay on each step after and OnTriggerExit once apart; every
        // behaviour on each object hears of the other, enabled or not.
        static HashSet<(Collider, Collider)> s_Touching = new HashSet<(Collider, Collider)>();
        internal static void SendTriggerMessages()
        {
            var colliders = new List<Collider>(Candidates(AllLayers, QueryTriggerInteraction.Collide));
            var touching = new HashSet<(Collider, Collider)>();
            foreach (var trigger in colliders)
                if (trigger.isTrigger)
                    foreach (var other in colliders)
                        if (other != trigger && (!other.isTrigger || trigger.GetInstanceID() < other.GetInstanceID())
                            && (trigger.attachedRigidbody || other.attachedRigidbody) && trigger.bounds.Intersects(other.bounds))
                            touching.Add((trigger, other));
            foreach (var pair in touching)
                SendTrigger(pair, s_Touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in s_Touching)
                if (!touching.Contains(pair) && pair.Item1 && pair.Item2)
                    SendTrigger(pair, "OnTriggerExit");
            s_Touching = touching;
        }

        static void SendTrigger((Collider, Collider) pair, string message)
        {
            foreach (var behaviour in pair.Item1.GetComponents<MonoBehaviour>())
                PlayerLoop.Send(behaviour, message, pair.Item2);
            foreach (var behaviour in pair.Item2.GetComponents<MonoBehaviour>())
                PlayerLoop.Send(behaviour, message, pair.Item1);
        }

        // Collision messages, after each fixed step: two colliders (no triggers) whose shapes touch, one of them on a body that is
        // not kinematic, get OnCollisionEnter, OnCollisionStay and OnCollisionExit as triggers do; every behaviour on each
        // collider's object and on its body's object hears of the other, enabled or not. A mesh that is not convex touches through its triangles.
        static HashSet<(Collider, Collider)> s_Colliding = new HashSet<(Collider, Collider)>();
        internal static void SendCollisionMessages()
        {
            var colliders = new List<Collider>(Candidates(AllLayers, QueryTriggerInteraction.Ignore));
            var colliding = new HashSet<(Collider, Collider)>();
            foreach (var moving in colliders)
                if (Moves(moving))
                    foreach (var other in colliders)
                        if (other.attachedRigidbody != moving.attachedRigidbody && (!Moves(other) || moving.GetInstanceID() < other.GetInstanceID()) && Touch(moving, other))
                            colliding.Add((moving, other));
            foreach (var pair in colliding)
                SendCollision(pair, s_Colliding.Contains(pair) ? "OnCollisionStay" : "OnCollisionEnter");
            foreach (var pair in s_Colliding)
                if (!colliding.Contains(pair) && pair.Item1 && pair.Item2)
                    SendCollision(pair, "OnCollisionExit");
            s_Colliding = colliding;
        }

        static bool Moves(Collider collider) => collider.attachedRigidbody is Rigidbody body && !body.isKinematic;

        // Each shape against the sphere around the other's bounds, once the bounds meet.
        static bool Touch(Collider a, Collider b)
        {
            Bounds first = a.bounds, second = b.bounds;
            return first.Intersects(second) && a.OverlapsSphere(second.center, second.extents.magnitude) && b.OverlapsSphere(first.center, first.extents.magnitude);
        }

        static void SendCollision((Collider, Collider) pair, string message)
        {
            Vector3 relative = Velocity(pair.Item2) - Velocity(pair.Item1);
            Hear(pair.Item1, message, new Collision { collider = pair.Item2, relativeVelocity = relative });
            Hear(pair.Item2, message, new Collision { collider = pair.Item1, relativeVelocity = -relative });
        }

        static Vector3 Velocity(Collider collider) => collider.attachedRigidbody ? collider.attachedRigidbody.linearVelocity : Vector3.zero;

        static void Hear(Collider collider, string message, Collision collision)
        {
            if (!collider) return;
            foreach (var behaviour in collider.GetComponents<MonoBehaviour>())
                PlayerLoop.Send(behaviour, message, collision);
            var body = collider.attachedRigidbody;
            if (body && body.gameObject != collider.gameObject)
                foreach (var behaviour in body.GetComponents<MonoBehaviour>())
                    PlayerLoop.Send(behaviour, message, collision);
        }

        static List<RaycastHit> CastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction == Vector3.zero) return hits;
            foreach (var collider in Candidates(layerMask, triggers))
                if (collider.Cast(ray, maxDistance, out var hit)) hits.Add(hit);
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (var hit in CastAll(ray, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
            return found;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(ray, maxDistance, layerMask, queryTriggerInteraction), results);

        // The sphere is swept as a ray against each collider's bounds grown by the radius.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero) return 0;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                var box = collider.bounds;
                box.Expand(radius * 2f);
                if (!RayBox(origin, dir, box.min, box.max, out float t, out Vector3 normal) || t > maxDistance) continue;
                Vector3 center = origin + dir * t;
                hits.Add(new RaycastHit { m_Collider = collider, distance = t, normal = normal, point = collider.ClosestPointOnBounds(center), triangleIndex = -1 });
            }
            return Fill(hits, results);
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var results = new RaycastHit[256];
            int count = SphereCastNonAlloc(origin, radius, direction, results, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default;
            for (int index = 0; index < count; index++)
                if (index == 0 || results[index].distance < hitInfo.distance) hitInfo = results[index];
            return count > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
                if (collider.OverlapsSphere(position, radius)) found.Add(collider);
            return found.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        // The box is taken by its world-aligned bounds around its rotated corners.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = new Bounds(center, Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                query.Encapsulate(center + orientation * new Vector3(
                    (corner & 1) != 0 ? halfExtents.x : -halfExtents.x, (corner & 2) != 0 ? halfExtents.y : -halfExtents.y, (corner & 4) != 0 ? halfExtents.z : -halfExtents.z));
            var found = new List<Collider>();
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
                if (collider.bounds.Intersects(query)) found.Add(collider);
            return found.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        static int Fill<T>(IList<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            for (int index = 0; index < count; index++) results[index] = found[index];
            return count;
        }

        // Slab test; t is the entry distance in units of direction (0 when the origin is inside).
        internal static bool RayBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float t, out Vector3 normal)
        {
            float near = 0f, far = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = direction[axis];
                if (Math.Abs(d) < 1e-12f)
                {
                    if (o < min[axis] || o > max[axis]) { t = 0f; return false; }
                    continue;
                }
                float t1 = (min[axis] - o) / d, t2 = (max[axis] - o) / d;
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > near)
                {
                    near = t1;
                    normal = Vector3.zero;
                    normal[axis] = sign;
                }
                far = Math.Min(far, t2);
                if (near > far) { t = 0f; return false; }
            }
            if (normal == Vector3.zero) normal = -direction.normalized;
            t = near;
            return true;
        }

        // The triangle's nearest point to p: its projection onto the plane where that lies inside, else the nearest edge point.
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude > 0f)
            {
                Vector3 q = p - n * (Vector3.Dot(p - a, n) / n.sqrMagnitude);
                if (Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= 0f && Vector3.Dot(Vector3.Cross(c - b, q - b), n) >= 0f
                    && Vector3.Dot(Vector3.Cross(a - c, q - c), n) >= 0f) return q;
            }
            Vector3 best = a;
            foreach (var (from, to) in new[] { (a, b), (b, c), (c, a) })
            {
                Vector3 edge = to - from;
                Vector3 point = from + edge * Mathf.Clamp01(edge.sqrMagnitude > 0f ? Vector3.Dot(p - from, edge) / edge.sqrMagnitude : 0f);
                if ((point - p).sqrMagnitude < (best - p).sqrMagnitude) best = point;
            }
            return best;
        }

        // Two-sided ray and triangle test (Moller-Trumbore).
        internal static bool RayTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float t, out float u, out float v)
        {
            t = u = v = 0f;
            Vector3 edge1 = b - a, edge2 = c - a;
            Vector3 p = Vector3.Cross(direction, edge2);
            float det = Vector3.Dot(edge1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inverse = 1f / det;
            Vector3 s = origin - a;
            u = Vector3.Dot(s, p) * inverse;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, edge1);
            v = Vector3.Dot(direction, q) * inverse;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(edge2, q) * inverse;
            return t >= 0f;
        }
    }
}
