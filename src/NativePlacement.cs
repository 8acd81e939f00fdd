/*
 * Finds where to put a group of spawn transforms, and optionally a plane, near the entry of the
 * first map segment. ResolveStart samples a grid of candidate centers around an anchor taken from
 * the entry and progression axis. For each center it casts rays down against the segment's
 * colliders, rejects uneven or blocked spots, and keeps the candidate closest to the anchor. Its
 * local functions share a per-collider lookup and growable hit buffers. The result is a
 * StartFormation, which Place applies to a target pose; the remaining members copy colliders,
 * compute world bounds even for inactive objects, and measure squared distances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

internal static class NativePlacement
{
    /// <summary>
    /// Used both as the radius of the player clearance sphere and as the grid spacing when sampling
    /// candidate centers.
    /// </summary>
    private const float PlayerClearanceRadius = 1f;
    /// <summary>
    /// Hit buffers start at 64 and double, so they reach this cap after ten doublings; a query that
    /// still fills the buffer at the cap throws.
    /// </summary>
    private const int RayHitLimit = 65536;

    /// <summary>
    /// Requires a non-empty Spawns array, with Spawns[0] as the primary spawn. Throws if the
    /// segment has no usable collision, if no candidate passes, or if two different candidates tie
    /// for closest.
    /// </summary>
    internal static StartFormation ResolveStart(MapSlot First, Transform[] Spawns, Transform Plane, bool PlacePlane)
    {
        if (First.Source is not NativeOrdinarySegmentSource) throw new InvalidOperationException($"Segment '{First.Source.Id}' has no explicit Start port.");
        // Pushes pending transform changes into the physics scene so the raycasts and overlaps
        // below see current positions.
        Physics.SyncTransforms();
        Transform primarySpawn = Spawns[0];
        // Offsets are relative to the primary spawn, and min and max start at zero so the primary
        // is included; spawns at x=0 and x=3 give a span of 0 to 3.
        Vector3[] offsets = new Vector3[Spawns.Length];
        Vector3 minimum = Vector3.zero, maximum = Vector3.zero;
        for (int index = 0; index < Spawns.Length; index++)
        {
            offsets[index] = Spawns[index].position - primarySpawn.position;
            minimum = Vector3.Min(minimum, offsets[index]);
            maximum = Vector3.Max(maximum, offsets[index]);
        }
        NativeMeshAssets meshAssets = new();
        // The plane's horizontal extent widens the search span even when PlacePlane is false; mesh
        // assets are passed only when the plane is placed, so otherwise its geometry list is
        // empty.
        PlaneFootprint planeShape = new(Plane, primarySpawn.position, PlacePlane ? meshAssets : null);
        minimum = Vector3.Min(minimum, planeShape.MinimumWorldOffset);
        maximum = Vector3.Max(maximum, planeShape.MaximumWorldOffset);
        Transform root = First.Segment.segmentParent.transform;
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap).value;
        // Keyed by collider instance ID; the flag is true for a non-convex MeshCollider without a
        // rigidbody. Colliders missing from this map are ignored by every query below.
        Dictionary<int, bool> groundByCollider = new();
        Bounds collisionBounds = default;
        Dictionary<int, NativeMeshGeometry> geometryByCollider = new();
        RaycastHit[] rayHits = new RaycastHit[64];
        Collider[] overlapHits = new Collider[64];
        foreach (Collider collider in root.GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled || collider.isTrigger || (mask & (1 << collider.gameObject.layer)) == 0 || !TryWorldBounds(collider, out Bounds colliderBounds) || colliderBounds.size.sqrMagnitude <= 0f) continue;
            bool terrainIndependent = collider is MeshCollider { convex: false } && collider.attachedRigidbody == null;
            // The first accepted collider seeds the bounds, so the default zero-size bounds at the
            // origin never get folded in.
            if (groundByCollider.Count == 0) collisionBounds = colliderBounds; else collisionBounds.Encapsulate(colliderBounds);
            groundByCollider.Add(collider.GetInstanceID(), terrainIndependent);
        }
        if (groundByCollider.Count == 0) throw new InvalidOperationException($"No solid collision was found in '{First.Source.Id}'.");
        // halfWidth and halfDepth hold the full x and z span, and the grid later runs from minus
        // to plus that span. Rays start just above the highest collider; with bounds from y=0 to
        // 10 and a contact offset of 0.01, top is 10.01 and distance 10.02.
        float halfWidth = maximum.x - minimum.x, halfDepth = maximum.z - minimum.z, distance = collisionBounds.size.y + Mathf.Max(Physics.defaultContactOffset, 0f) * 2f, top = collisionBounds.max.y + Mathf.Max(Physics.defaultContactOffset, 0f);
        Vector3 entry = First.PlacedEntry, forward = First.PlacedProgressionAxis;
        // rearOffset is the projection on the forward axis of the formation's rearmost corner; for
        // forward (1,0,0) and minimum.x -2 it is -2. Subtracting min(0, rearOffset) then moves the
        // anchor 2 units forward, so that corner lands on the entry.
        float rearOffset = forward.x * (forward.x < 0f ? maximum.x : minimum.x) + forward.z * (forward.z < 0f ? maximum.z : minimum.z), clearance = Mathf.Max(Physics.defaultContactOffset, 0f);
        Vector3 anchor = entry - forward * Math.Min(0f, rearOffset);
        RaycastHit[] hits = new RaycastHit[Spawns.Length], bestHits = new RaycastHit[Spawns.Length];
        double bestDistance = double.PositiveInfinity;
        Pose? bestPlane = null;
        bool ambiguous = false;
        void evaluate(Vector3 center)
        {
            // Rejects centers whose rearmost point would lie behind the entry; a center 1 unit
            // ahead of the entry with rearOffset -2 gives -1 and is skipped.
            if (Vector3.Dot(center - new Vector3(entry.x, top, entry.z), forward) + rearOffset < 0f) return;
            Vector3 delta = center - anchor;
            double planarDistance = (delta.x * (double)delta.x) + (delta.z * (double)delta.z);
            // Prunes candidates farther than the current best; equal distances continue so that
            // ties can be detected.
            if (planarDistance > bestDistance) return;
            for (int index = 0; index < offsets.Length; index++)
            {
                Vector3 origin = center + new Vector3(offsets[index].x, 0f, offsets[index].z);
                // Each spawn's offset is applied horizontally only, and one failed ground ray
                // rejects the whole candidate.
                if (!TryGround(new Ray(origin, Vector3.down), out hits[index])) return;
            }
            float minimumHitY = hits[0].point.y, maximumHitY = minimumHitY;
            foreach (RaycastHit hit in hits) { minimumHitY = Mathf.Min(minimumHitY, hit.point.y); maximumHitY = Mathf.Max(maximumHitY, hit.point.y); }
            // Rejects ground that is too uneven; hits at 1.0 and 3.5 differ by 2.5 and fail.
            if (maximumHitY - minimumHitY > 2f) return;
            foreach (RaycastHit hit in hits)
            {
                // On flat ground (normal.y 1) the sphere center sits 1 + clearance above the hit,
                // just clearing the surface; TryGround only accepts normal.y above 0.5, so the
                // lift stays below 2 + clearance.
                Bounds playerBounds = new(hit.point + Vector3.up * (1f / hit.normal.y + clearance), Vector3.one * (PlayerClearanceRadius * 2f));
                if (HasSolid(playerBounds, true)) return;
            }
            Pose? planePose = null;
            if (PlacePlane)
            {
                Vector3 pivot = center + planeShape.PivotWorldOffset;
                Vector3 translation = new(center.x - primarySpawn.position.x, 0f, center.z - primarySpawn.position.z);
                // The plane is moved horizontally by the same shift as the formation; its query
                // box spans the full collision height over the plane's footprint.
                if (!TryPlaneVerticalTranslation(translation, new Bounds(new Vector3(pivot.x + planeShape.CenterWorldOffset.x, collisionBounds.center.y, pivot.z + planeShape.CenterWorldOffset.z),
                    new Vector3(planeShape.Size.x, collisionBounds.size.y + clearance * 2f, planeShape.Size.z)), out float verticalSeparation)) return;
                // Raises the plane from its current height by the largest reported separation plus
                // the contact clearance.
                pivot.y = Plane.position.y + verticalSeparation + clearance;
                // Rejects a plane whose bottom would float more than its own height above the
                // lowest spawn hit; height 4, bottom at 9 and lowest hit 4 gives 5 and fails.
                if (pivot.y + planeShape.CenterWorldOffset.y - planeShape.Size.y * 0.5f - minimumHitY > planeShape.Size.y) return;
                // In box mode only colliders flagged false block, since flagged meshes were
                // already handled by the separation search.
                if (HasSolid(new Bounds(pivot + planeShape.CenterWorldOffset, planeShape.Size), false)) return;
                planePose = new Pose(pivot, planeShape.Rotation);
            }
            if (planarDistance == bestDistance)
            {
                // A repeated identical point is not a tie; the anchor is evaluated first and an
                // even grid samples it again at its middle cell.
                if (bestHits[0].point != hits[0].point) ambiguous = true;
                return;
            }
            bestDistance = planarDistance;
            bestPlane = planePose;
            ambiguous = false;
            // Copied because hits is reused by every later candidate.
            Array.Copy(hits, bestHits, hits.Length);
        }
        // Collects the plane's vertical separation from every flagged mesh collider in the box.
        // Each collider's geometry is resolved once and cached. Returns false when no geometry
        // pair reports a separation.
        bool TryPlaneVerticalTranslation(Vector3 Translation, Bounds Bounds, out float Separation)
        {
            Separation = float.NegativeInfinity;
            int count;
            while (true)
            {
                count = Physics.OverlapBoxNonAlloc(Bounds.center, Bounds.extents, overlapHits, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
                // A full buffer may have dropped hits, so the buffer grows and the query repeats
                // until the count fits.
                if (count != overlapHits.Length) break;
                if (overlapHits.Length == RayHitLimit) throw new InvalidOperationException($"A landing clearance query reached its {RayHitLimit}-hit limit.");
                Array.Resize(ref overlapHits, overlapHits.Length * 2);
            }
            for (int index = 0; index < count; index++)
            {
                Collider collider = overlapHits[index];
                int identifier = collider.GetInstanceID();
                if (!groundByCollider.TryGetValue(identifier, out bool terrainIndependent) || !terrainIndependent) continue;
                if (!geometryByCollider.TryGetValue(identifier, out NativeMeshGeometry ground))
                {
                    ground = meshAssets.Resolve((MeshCollider)collider);
                    geometryByCollider.Add(identifier, ground);
                }
                foreach (NativeMeshGeometry geometry in planeShape.Geometry)
                    if (geometry.TryVerticalSeparation(ground, Translation, out float geometrySeparation))
                        Separation = Mathf.Max(Separation, geometrySeparation);
            }
            return !float.IsNegativeInfinity(Separation);
        }
        // Takes the highest hit among known colliders along the ray. It succeeds only if every hit
        // at that height is on a flagged collider with normal.y above 0.5. Hits on unknown
        // colliders are skipped.
        bool TryGround(Ray Ray, out RaycastHit Result)
        {
            Result = default;
            while (true)
            {
                // Re-read on each pass so the loop uses the buffer grown by the resize below.
                RaycastHit[] buffer = rayHits;
                int count = Physics.RaycastNonAlloc(Ray, buffer, distance, mask, QueryTriggerInteraction.Ignore);
                // A count below capacity means every hit was captured and can be judged.
                if (count < buffer.Length)
                {
                    bool found = false, primary = false;
                    for (int index = 0; index < count; index++)
                    {
                        RaycastHit hit = buffer[index];
                        if (!groundByCollider.TryGetValue(hit.collider.GetInstanceID(), out bool terrainIndependent)) continue;
                        // Several hits at the same top height must all qualify; one unqualified
                        // hit there clears primary.
                        if (found && hit.point.y == Result.point.y) primary &= terrainIndependent && hit.normal.y > 0.5f;
                        else if (!found || !(hit.point.y < Result.point.y))
                        {
                            Result = hit;
                            found = true;
                            primary = terrainIndependent && hit.normal.y > 0.5f;
                        }
                    }
                    return found && primary;
                }
                if (buffer.Length == RayHitLimit) throw new InvalidOperationException($"A landing ray reached its {RayHitLimit}-hit limit.");
                Array.Resize(ref rayHits, rayHits.Length * 2);
            }
        }
        // In player mode any known collider inside the sphere blocks; in box mode only colliders
        // flagged false block. A blocking hit returns at once, but a clear result waits until the
        // buffer was not full.
        bool HasSolid(Bounds Bounds, bool Player)
        {
            while (true)
            {
                Collider[] overlaps = overlapHits;
                int count = Player
                    ? Physics.OverlapSphereNonAlloc(Bounds.center, PlayerClearanceRadius, overlaps, mask, QueryTriggerInteraction.Ignore)
                    : Physics.OverlapBoxNonAlloc(Bounds.center, Bounds.extents, overlaps, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
                for (int index = 0; index < count; index++)
                {
                    if (!groundByCollider.TryGetValue(overlaps[index].GetInstanceID(), out bool terrainIndependent)) continue;
                    if (Player || !terrainIndependent) return true;
                }
                if (count < overlaps.Length) return false;
                if (overlaps.Length == RayHitLimit) throw new InvalidOperationException($"A landing clearance query reached its {RayHitLimit}-hit limit.");
                Array.Resize(ref overlapHits, overlapHits.Length * 2);
            }
        }

        // A span of 3.5 gives 4 columns, so five samples at -3.5, -1.75, 0, 1.75 and 3.5 around
        // the anchor.
        int columns = Mathf.CeilToInt(halfWidth / PlayerClearanceRadius), rows = Mathf.CeilToInt(halfDepth / PlayerClearanceRadius);
        evaluate(new Vector3(anchor.x, top, anchor.z));
        for (int row = 0; row <= rows; row++)
            for (int column = 0; column <= columns; column++)
                evaluate(new Vector3(anchor.x + Mathf.Lerp(-halfWidth, halfWidth, column / (float)columns), top,
                    anchor.z + Mathf.Lerp(-halfDepth, halfDepth, row / (float)rows)));
        if (double.IsPositiveInfinity(bestDistance)) throw new InvalidOperationException($"No clear landing area was found near the entrance to '{First.Source.Id}'.");
        if (ambiguous) throw new InvalidOperationException($"More than one landing area in '{First.Source.Id}' is equally close to the entrance.");
        Vector3 primarySurface = bestHits[0].point;
        Quaternion primaryRotation = Quaternion.Inverse(primarySpawn.rotation);
        // Offsets are rebuilt from the actual ground hits and rotated into the primary spawn's
        // local frame, so Place can reapply them under any target rotation.
        for (int index = 0; index < offsets.Length; index++) offsets[index] = primaryRotation * (bestHits[index].point - primarySurface);
        return new StartFormation(new Pose(primarySurface, primarySpawn.rotation), offsets, bestPlane);
    }
    /// <summary>
    /// Holds the chosen start pose on the primary ground hit, the per-spawn offsets in the primary
    /// spawn's local frame, and the plane pose, which is null when the plane was not placed.
    /// </summary>
    internal sealed class StartFormation
    {
        private readonly Vector3[] Offsets;
        internal StartFormation(Pose Start, Vector3[] Offsets, Pose? PlanePose) { this.Start = Start; this.Offsets = Offsets; this.PlanePose = PlanePose; }
        internal Pose Start { get; }
        internal Pose? PlanePose { get; }
        /// <summary>
        /// Spawns must be in the same order as in ResolveStart and no longer than the stored
        /// offsets; each offset is rotated by the target rotation.
        /// </summary>
        internal void Place(Transform[] Spawns, Pose Target)
        {
            for (int index = 0; index < Spawns.Length; index++) Spawns[index].position = Target.position + Target.rotation * Offsets[index];
        }
    }
    /// <summary>
    /// Describes the plane from the combined bounds of all its mesh renderers, inactive ones
    /// included, relative to the primary spawn and to the plane's pivot.
    /// </summary>
    private readonly struct PlaneFootprint
    {
        internal readonly Vector3 MinimumWorldOffset, MaximumWorldOffset, PivotWorldOffset, CenterWorldOffset, Size;
        internal readonly Quaternion Rotation;
        internal readonly NativeMeshGeometry[] Geometry;
        internal PlaneFootprint(Transform Plane, Vector3 PlayerAnchor, NativeMeshAssets MeshAssets)
        {
            MeshRenderer[] renderers = Plane.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers.Length == 0) throw new InvalidOperationException("The crashed plane has no mesh renderers.");
            Bounds bounds = renderers[0].bounds;
            for (int index = 1; index < renderers.Length; index++) bounds.Encapsulate(renderers[index].bounds);
            MinimumWorldOffset = bounds.min - PlayerAnchor;
            MaximumWorldOffset = bounds.max - PlayerAnchor;
            // Only the horizontal extent matters for widening the search span, so the vertical
            // offsets are zeroed.
            MinimumWorldOffset.y = MaximumWorldOffset.y = 0f;
            PivotWorldOffset = Plane.position - PlayerAnchor;
            CenterWorldOffset = bounds.center - Plane.position;
            Size = bounds.size;
            Rotation = Plane.rotation;
            if (MeshAssets == null)
            {
                Geometry = Array.Empty<NativeMeshGeometry>();
                return;
            }
            // Counts first so the geometry array fits exactly; only enabled renderers on active
            // objects contribute geometry.
            int count = 0;
            foreach (MeshRenderer renderer in renderers)
                if (renderer.enabled && renderer.gameObject.activeInHierarchy) count++;
            Geometry = new NativeMeshGeometry[count];
            int cursor = 0;
            foreach (MeshRenderer renderer in renderers)
                if (renderer.enabled && renderer.gameObject.activeInHierarchy) Geometry[cursor++] = MeshAssets.Resolve(renderer.GetComponent<MeshFilter>());
        }
    }
    private enum ColliderCopyKind : byte { Unsupported, Mesh, Box, Sphere, Capsule, Terrain }
    internal static bool CanCopyCollider(Collider Value) => CopyKind(Value) != ColliderCopyKind.Unsupported;
    /// <summary>
    /// Adds a collider of the same kind to target and copies only the shape settings set below.
    /// Unsupported kinds throw, including a mesh collider without a mesh and a terrain collider
    /// without data.
    /// </summary>
    internal static Collider CopyCollider(Collider source, GameObject target)
    {
        switch (CopyKind(source))
        {
            case ColliderCopyKind.Mesh:
                MeshCollider sourceMesh = (MeshCollider)source;
                MeshCollider mesh = target.AddComponent<MeshCollider>();
                mesh.cookingOptions = sourceMesh.cookingOptions;
                mesh.convex = sourceMesh.convex;
                mesh.sharedMesh = sourceMesh.sharedMesh;
                return mesh;
            case ColliderCopyKind.Box:
                BoxCollider sourceBox = (BoxCollider)source;
                BoxCollider box = target.AddComponent<BoxCollider>();
                box.center = sourceBox.center;
                box.size = sourceBox.size;
                return box;
            case ColliderCopyKind.Sphere:
                SphereCollider sourceSphere = (SphereCollider)source;
                SphereCollider sphere = target.AddComponent<SphereCollider>();
                sphere.center = sourceSphere.center;
                sphere.radius = sourceSphere.radius;
                return sphere;
            case ColliderCopyKind.Capsule:
                CapsuleCollider sourceCapsule = (CapsuleCollider)source;
                CapsuleCollider capsule = target.AddComponent<CapsuleCollider>();
                capsule.center = sourceCapsule.center;
                capsule.radius = sourceCapsule.radius;
                capsule.height = sourceCapsule.height;
                capsule.direction = sourceCapsule.direction;
                return capsule;
            case ColliderCopyKind.Terrain:
                TerrainCollider sourceTerrain = (TerrainCollider)source;
                TerrainCollider terrain = target.AddComponent<TerrainCollider>();
                terrain.terrainData = sourceTerrain.terrainData;
                return terrain;
            default:
                throw new InvalidOperationException($"PEAK's native collider '{source.GetType().FullName}' on '{source.name}' cannot be mirrored for deterministic Start placement.");
        }
    }
    /// <summary>
    /// Active objects use Unity's bounds. Inactive spheres and capsules get dedicated formulas, and
    /// other kinds transform all eight corners of their local box and take the enclosing box.
    /// </summary>
    internal static bool TryWorldBounds(Collider collider, out Bounds bounds)
    {
        if (collider.gameObject.activeInHierarchy)
        {
            bounds = collider.bounds;
            return Valid(bounds);
        }

        if (collider is SphereCollider sphere) return TryWorldBounds(sphere, out bounds);
        if (collider is CapsuleCollider capsule) return TryWorldBounds(capsule, out bounds);

        if (!TryLocalBounds(collider, out Bounds local)) { bounds = default; return false; }

        Vector3 minimum = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
            maximum = new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        Vector3 center = local.center, extents = local.extents;
        for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                {
                    Vector3 point = collider.transform.TransformPoint(center + Vector3.Scale(extents, new Vector3(x, y, z)));
                    minimum = Vector3.Min(minimum, point);
                    maximum = Vector3.Max(maximum, point);
                }
        bounds = default;
        bounds.SetMinMax(minimum, maximum);
        return Valid(bounds);
    }
    /// <summary>
    /// The radius scales by the largest absolute axis scale, so non-uniform scale gives a sphere
    /// that encloses the shape.
    /// </summary>
    private static bool TryWorldBounds(SphereCollider collider, out Bounds bounds)
    {
        Vector3 scale = Abs(collider.transform.lossyScale);
        float radius = Math.Abs(collider.radius) * Math.Max(scale.x, Math.Max(scale.y, scale.z));
        bounds = new(collider.transform.TransformPoint(collider.center), Vector3.one * (radius * 2f));
        return Valid(bounds);
    }
    /// <summary>
    /// With height 4, radius 1, unit scale and a vertical axis, cylinderHalf is 1 and the extents
    /// are (1,2,1); the axis is rotated into world space so tilted capsules stretch across several
    /// axes.
    /// </summary>
    private static bool TryWorldBounds(CapsuleCollider collider, out Bounds bounds)
    {
        Vector3 scale = Abs(collider.transform.lossyScale);
        int axis = collider.direction;
        float radius = Math.Abs(collider.radius) * Math.Max(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
        Vector3 direction = Vector3.zero;
        direction[axis] = 1;
        direction = Abs(collider.transform.TransformDirection(direction).normalized);
        float cylinderHalf = Math.Max(Math.Abs(collider.height) * scale[axis] * 0.5f - radius, 0f);
        Vector3 extents = Vector3.one * radius + direction * cylinderHalf;
        bounds = new(collider.transform.TransformPoint(collider.center), extents * 2f);
        return Valid(bounds);
    }
    /// <summary>
    /// Gives each supported kind's bounds in the collider's own local space; a capsule is at least
    /// as long as its diameter along its axis.
    /// </summary>
    private static bool TryLocalBounds(Collider collider, out Bounds bounds)
    {
        switch (CopyKind(collider))
        {
            case ColliderCopyKind.Mesh:
                bounds = ((MeshCollider)collider).sharedMesh.bounds;
                return Valid(bounds);
            case ColliderCopyKind.Box:
                BoxCollider box = (BoxCollider)collider;
                bounds = new(box.center, box.size);
                return Valid(bounds);
            case ColliderCopyKind.Sphere:
                SphereCollider sphere = (SphereCollider)collider;
                bounds = new(sphere.center, Vector3.one * (sphere.radius * 2f));
                return Valid(bounds);
            case ColliderCopyKind.Capsule:
                CapsuleCollider capsule = (CapsuleCollider)collider;
                Vector3 size = Vector3.one * (capsule.radius * 2f);
                size[capsule.direction] = Math.Max(capsule.height, capsule.radius * 2f);
                bounds = new(capsule.center, size);
                return Valid(bounds);
            case ColliderCopyKind.Terrain:
                bounds = ((TerrainCollider)collider).terrainData.bounds;
                return Valid(bounds);
            default:
                bounds = default;
                return false;
        }
    }
    private static ColliderCopyKind CopyKind(Collider Value) => Value switch
    {
        MeshCollider mesh => mesh.sharedMesh != null ? ColliderCopyKind.Mesh : ColliderCopyKind.Unsupported,
        BoxCollider => ColliderCopyKind.Box,
        SphereCollider => ColliderCopyKind.Sphere,
        CapsuleCollider => ColliderCopyKind.Capsule,
        TerrainCollider terrain => terrain.terrainData != null ? ColliderCopyKind.Terrain : ColliderCopyKind.Unsupported,
        _ => ColliderCopyKind.Unsupported,
    };

    /// <summary>
    /// Zero-size bounds pass; callers that need volume check the size separately.
    /// </summary>
    private static bool Valid(Bounds Value) => UnityValueContract.Finite(Value.center) && UnityValueContract.Finite(Value.extents)
        && Value.extents.x >= 0f && Value.extents.y >= 0f && Value.extents.z >= 0f;
    internal static Vector3 Abs(Vector3 Value) => new(Math.Abs(Value.x), Math.Abs(Value.y), Math.Abs(Value.z));
    /// <summary>
    /// Walks up from value to root and returns false if any object before root is inactive or the
    /// chain ends before reaching root; root's own active state is not checked.
    /// </summary>
    internal static bool ActiveWithin(Transform value, Transform root) { while (value != root) { if (!value || !value.gameObject.activeSelf) return false; value = value.parent; } return true; }
    /// <summary>
    /// Measures the gap outside the box on each axis and is zero inside; point x=5 against x from 0
    /// to 2 gives a gap of 3 and adds 9.
    /// </summary>
    internal static double BoundsSquaredDistance(Vector3 Point, Bounds BoundsValue)
    {
        static double gap(float value, float minimum, float maximum) => value < minimum ? minimum - value : value > maximum ? value - maximum : 0d;
        double x = gap(Point.x, BoundsValue.min.x, BoundsValue.max.x), y = gap(Point.y, BoundsValue.min.y, BoundsValue.max.y), z = gap(Point.z, BoundsValue.min.z, BoundsValue.max.z);
        return x * x + y * y + z * z;
    }
    /// <summary>
    /// Subtracts in double precision so that distant points keep small differences.
    /// </summary>
    internal static double SquaredDistance(Vector3 Left, Vector3 Right) { double x = (double)Left.x - Right.x, y = (double)Left.y - Right.y, z = (double)Left.z - Right.z; return x * x + y * y + z * z; }
}
