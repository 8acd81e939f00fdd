/*
 * Builds connection ports for native map segments by expressing scene anchors as poses relative to
 * a segment container. Before using any scene object, it checks that the hierarchy, components,
 * mesh or animation match the exact shapes the code expects. Most methods throw
 * InvalidOperationException on a mismatch instead of guessing, so layout stops early. Ports come
 * from three pose helpers: a full local pose, a position with world-aligned rotation, or a
 * position facing a horizontal direction. The Peak bridge path derives owner, successor and
 * campfire points from the bridge mesh through NativeMeshGeometry queries.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library;

internal static class NativeSegmentPorts
{
    /// <summary>
    /// Shared empty array returned for the last role's missing exit and exposed through Empty, so
    /// no new empty arrays are allocated.
    /// </summary>
    private static readonly LayoutPort[] NoPorts = System.Array.Empty<LayoutPort>();

    /// <summary>
    /// Produces entry and exit ports for one native role, preferring anchors and walls on source
    /// and falling back to the handler's native segment at the same role index.
    /// </summary>
    internal static NativePortProfile Create(
        MapHandler handler,
        Segment role,
        MapHandler.MapSegment source,
        Transform container)
    {
        if (!handler)
            throw new System.ArgumentNullException(nameof(handler));
        if (source == null)
            throw new System.ArgumentNullException(nameof(source));
        if (!container)
            throw new System.ArgumentNullException(nameof(container));
        // Roles map to indices 0 through 4, so handler.segments needs at least five entries; for
        // example role 5 or a four-entry array throws.
        int index = (int)role;
        int lastIndex = 4;
        if (index < 0 || index > lastIndex || handler.segments == null || handler.segments.Length <= lastIndex)
            throw new System.InvalidOperationException($"PEAK's native {role} role boundaries are unavailable.");
        MapHandler.MapSegment nativeRole = handler.segments[index]
            ?? throw new System.InvalidOperationException($"PEAK's native segment role {index} is unavailable.");
        // Prefers the source's own reconnect anchor; otherwise the native role's anchor is
        // required and Reconnect throws when it is missing.
        Transform reconnect = source.reconnectSpawnPos
            ? source.reconnectSpawnPos
            : Reconnect(nativeRole, index);
        // Only the first role, index 0, carries an outcome pose, taken in full from the reconnect
        // anchor.
        Pose? outcome = index == 0
            ? LocalPose(container, reconnect)
            : null;
        // Walls follow the same preference: source first, then the native role.
        GameObject? entryWall = source.wallPrevious ? source.wallPrevious : nativeRole.wallPrevious;
        GameObject? exitWall = source.wallNext ? source.wallNext : nativeRole.wallNext;
        Transform entryOrigin;
        // Only index 0 may lack an entry wall, and the reconnect anchor then stands in as entry
        // origin; every other role throws.
        if (!entryWall)
        {
            if (index != 0)
                throw new System.InvalidOperationException($"PEAK's native {role} entry boundary is unavailable.");
            entryOrigin = reconnect;
        }
        else
        {
            entryOrigin = FogOrigin(entryWall, role, "entry");
        }
        Transform fogEntry = entryOrigin;
        LayoutPort[] entries = new[] { Port(TranslationPose(container, fogEntry)) };
        LayoutPort[] exits;
        // Likewise only the last index may lack an exit wall, and it then has no exit ports.
        if (!exitWall)
        {
            if (index != lastIndex)
                throw new System.InvalidOperationException($"PEAK's native {role} exit boundary is unavailable.");
            exits = NoPorts;
        }
        else
        {
            exits = new[] { Port(TranslationPose(container, FogOrigin(exitWall, role, "exit"))) };
        }
        return new NativePortProfile(outcome, entries, exits);
    }

    internal static IReadOnlyList<LayoutPort> Empty => NoPorts;

    /// <summary>
    /// Builds the Caldera peak entry port at the shoreline, raised so it sits at least a lava
    /// height above the tide at its ceiling level.
    /// </summary>
    internal static LayoutPort CreateCalderaPeakEntry(Transform Container, Transform SegmentRoot)
    {
        var shoreline = SegmentRoot.Find("Rocks/Beach");
        var spawner = shoreline ? shoreline.GetComponent<PropSpawner>() : null;
        // The shoreline spawner must be exactly PropSpawner, not a subclass, not
        // raycast-positioned, with at least one spawn and on the terrain layer.
        if (!spawner || spawner.GetType() != typeof(PropSpawner) ||
            spawner.raycastPosition || spawner.nrOfSpawns <= 0 ||
            spawner.layerType != HelperFunctions.LayerType.Terrain)
            throw new System.InvalidOperationException("PEAK's Caldera shoreline terrain provider is unavailable.");
        // Transform.Find without a slash matches only a direct child, so the tide's localPosition
        // is in SegmentRoot space as used below.
        var tide = SegmentRoot.Find("River");
        var lava = tide ? tide.GetComponent<Lava>() : null;
        var rootAnimator = tide
            ? tide.GetComponent<Animator>()
            : null;
        var controller = rootAnimator
            ? rootAnimator.runtimeAnimatorController
            : null;
        if (!lava || lava.GetType() != typeof(Lava) || !controller || controller is AnimatorOverrideController)
            throw new System.InvalidOperationException(
                "PEAK's Caldera tide is unsupported. Update PrireVel.");
        var height = lava.height;
        if (!float.IsFinite(height) || height <= 0f)
            throw new System.InvalidOperationException(
                "PEAK's Caldera heat height must be positive and finite.");
        // Exactly one clip is accepted; its identity, together with the build and Lava assembly
        // module ids, forms the key CalderaTideCeiling checks.
        var clips = controller.animationClips;
        if (clips.Length != 1 || !clips[0])
            throw new System.InvalidOperationException(
                "PEAK's Caldera tide is unsupported. Update PrireVel.");
        var clip = clips[0];
        var evidence = (
            UnityEngine.Application.buildGUID,
            typeof(Lava).Assembly.ManifestModule.ModuleVersionId,
            controller.name,
            clip.name,
            clip.length,
            clip.frameRate);
        var level = CalderaTideCeiling(evidence);
        var peakPosition = shoreline.position;
        var tidePosition = tide.localPosition;
        // The tide's local height is replaced by the ceiling level before converting through
        // SegmentRoot into world space.
        tidePosition.y = level;
        // Keeps the shoreline y only when it already clears the tide by the lava height; for
        // example tide world y 10 and height 2 lift a shoreline at 8 to 12, while one at 15 stays.
        peakPosition.y = System.Math.Max(
            peakPosition.y,
            SegmentRoot.TransformPoint(tidePosition).y + height);
        // The rotation cancels the container's, so the port is axis-aligned in world space.
        return Port(new Pose(
            Container.InverseTransformPoint(peakPosition),
            Quaternion.Inverse(Container.rotation)));
    }

    /// <summary>
    /// Returns a fixed tide level only when every field of Target equals the single supported
    /// combination; any other build, module, controller, clip, length or frame rate throws.
    /// </summary>
    internal static float CalderaTideCeiling(
        (string build, System.Guid module, string controller, string clip, float length, float frameRate) Target)
    {
        if (Target.build != "8e03f211030843c599c5dacb8e0ac142" ||
            Target.module != new System.Guid("60e20675-8e5a-4ad9-9b5a-c31f273b85fc") ||
            Target.controller != "River" ||
            Target.clip != "LavaRiseAndFall" ||
            Target.length != 71.75f ||
            Target.frameRate != 60f)
            throw new System.InvalidOperationException(
                "PEAK's Caldera tide is unsupported. Update PrireVel.");
        return 785.2669f;
    }

    /// <summary>
    /// Places one exit at the summit facing horizontally away from the bridge contact, which is
    /// converted from container to world space first, and hands that direction back through
    /// progressionAxis.
    /// </summary>
    internal static IReadOnlyList<LayoutPort> CreatePeakExit(
        Transform container,
        Transform summit,
        Pose bridgeContact,
        out Vector3 progressionAxis)
    {
        if (!container)
            throw new System.ArgumentNullException(nameof(container));
        if (!summit)
            throw new System.ArgumentNullException(nameof(summit));
        progressionAxis = HorizontalDirection(
            container.TransformPoint(bridgeContact.position), summit.position, "Peak");
        return new[] { Port(DirectionalPose(container, summit, progressionAxis)) };
    }

    internal static PeakBridgeProfile CreatePeakBridge(
        Transform container,
        Transform peak,
        Peak.ScoutStatue Statue)
    {
        if (!container)
            throw new System.ArgumentNullException(nameof(container));
        if (!peak)
            throw new System.ArgumentNullException(nameof(peak));
        // The statue must be a direct child of peak and own its gem spot, because the
        // statue-to-gem direction later sets the progression axis.
        if (!Statue || Statue.transform.parent != peak ||
            !Statue.gemSpot || !TransformOwnership.Contains(Statue.transform, Statue.gemSpot))
            throw new System.InvalidOperationException("PEAK's Peak Bridge statue has no owned gem anchor.");
        Transform? bridge = null;
        // Scans only direct children and throws on a second Peak Bridge, so the choice never
        // depends on child order.
        for (int i = 0; i < peak.childCount; i++)
        {
            var child = peak.GetChild(i);
            if (!child.name.Equals("Peak Bridge", System.StringComparison.Ordinal))
                continue;
            if (bridge)
                throw new System.InvalidOperationException(
                    "PEAK's Peak attachment owns multiple Peak Bridge children.");
            bridge = child;
        }
        if (!bridge)
            throw new System.InvalidOperationException("PEAK's Peak attachment has no direct Peak Bridge child.");
        var filters = bridge.GetComponents<MeshFilter>();
        var renderers = bridge.GetComponents<MeshRenderer>();
        var colliders = bridge.GetComponents<MeshCollider>();
        // The bridge must be a leaf with exactly one filter, renderer and collider and no scripts.
        if (bridge.childCount != 0 || filters.Length != 1 ||
            renderers.Length != 1 || colliders.Length != 1 ||
            bridge.GetComponents<MonoBehaviour>().Length != 0)
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge component contract is ambiguous.");
        var mesh = filters[0].sharedMesh;
        // The collider must share the rendered mesh, which must be named Peak Bridge and readable,
        // since its vertices and triangles are read here.
        if (!mesh || colliders[0].sharedMesh != mesh ||
            !mesh.name.Equals("Peak Bridge", System.StringComparison.Ordinal) || !mesh.isReadable)
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge mesh contract is invalid.");
        var vertices = mesh.vertices;
        if (vertices.Length == 0)
            throw new System.InvalidOperationException("PEAK's Peak Bridge mesh has no vertices.");
        // First pass finds the smallest and largest local z, the bridge's two longitudinal ends;
        // equal values mean a flat bridge and throw.
        float follow = float.PositiveInfinity;
        float far = float.NegativeInfinity;
        foreach (var vertex in vertices)
        {
            if (!float.IsFinite(vertex.x) || !float.IsFinite(vertex.y) || !float.IsFinite(vertex.z))
                throw new System.InvalidOperationException(
                    "PEAK's Peak Bridge mesh contains a non-finite vertex.");
            follow = System.Math.Min(follow, vertex.z);
            far = System.Math.Max(far, vertex.z);
        }
        if (follow >= far)
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge longitudinal bounds are degenerate.");
        // Second pass collects the x/y box of the vertices lying exactly on each end; exact float
        // equality holds because follow and far came from these same vertices.
        var followMin = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        var followMax = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        var farMin = followMin;
        var farMax = followMax;
        int followCount = 0, farCount = 0;
        foreach (var vertex in vertices)
        {
            if (vertex.z == follow)
            {
                followMin = Vector2.Min(followMin, vertex);
                followMax = Vector2.Max(followMax, vertex);
                followCount++;
            }
            else if (vertex.z == far)
            {
                farMin = Vector2.Min(farMin, vertex);
                farMax = Vector2.Max(farMax, vertex);
                farCount++;
            }
        }
        // An end counts only if its vertices spread in both x and y, and exactly one end may
        // qualify. For example a min-z face spanning x -2 to 2 and y 0 to 1, against a max-z end
        // collapsed to one edge, selects the min-z end.
        bool useFollow = followCount >= 2 &&
            followMin.x < followMax.x && followMin.y < followMax.y;
        bool useFar = farCount >= 2 &&
            farMin.x < farMax.x && farMin.y < farMax.y;
        if (useFollow == useFar)
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge far boundary is ambiguous.");
        var selectedMin = useFollow ? followMin : farMin;
        var selectedMax = useFollow ? followMax : farMax;
        // The anchor is the centre of the selected end's x/y box at that end's z, averaged in
        // double before narrowing back to float.
        var outwardLocal = new Vector3(
            (float)(((double)selectedMin.x + selectedMax.x) * 0.5),
            (float)(((double)selectedMin.y + selectedMax.y) * 0.5),
            useFollow ? follow : far);
        // All contact poses share this rotation, which cancels the container rotation and so is
        // world-aligned.
        var contactRotation = Quaternion.Inverse(container.rotation);
        var outwardWorld = bridge.TransformPoint(outwardLocal);
        // The container rotation and its inverse cancel, so outwardAxis is world +Z; ownerAxis
        // below is likewise world +X, and transverse works out to world up.
        var outwardAxis = (container.rotation * contactRotation * Vector3.forward).normalized;
        // aheadReach is the farthest any vertex on the selected end reaches along outwardAxis past
        // the anchor; zero or less leaves no room ahead and throws.
        float aheadReach = float.NegativeInfinity;
        foreach (var vertex in vertices)
        {
            if (vertex.z == outwardLocal.z)
                aheadReach = System.Math.Max(
                    aheadReach,
                    Vector3.Dot(bridge.TransformPoint(vertex) - outwardWorld, outwardAxis));
        }
        if (!float.IsFinite(aheadReach) || aheadReach <= 0f)
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge contact extent is invalid.");
        var follower = Port(new Pose(
            container.InverseTransformPoint(outwardWorld), contactRotation));
        // The contact target lies that far ahead of the anchor along the outward axis.
        var outwardTarget = outwardWorld + outwardAxis * aheadReach;
        var contact = new Pose(container.InverseTransformPoint(outwardTarget), contactRotation);
        var ownerAxis = (container.rotation * contactRotation * Vector3.right).normalized;
        var transverse = Vector3.Cross(outwardAxis, ownerAxis).normalized;
        var geometry = new NativeMeshGeometry(
            vertices, mesh.triangles, bridge.localToWorldMatrix);
        // ownerAxis with this offset describes the plane through outwardTarget whose normal is
        // ownerAxis.
        var ownerOffset = Vector3.Dot(ownerAxis, outwardTarget);
        if (!geometry.TryUniqueGroundableBoundaryPoint(
                ownerAxis, ownerOffset, -outwardAxis, transverse, out var ownerWorldBoundary))
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge has no unique groundable center-transverse owner boundary.");
        // The successor boundary is queried along a vertical line through the contact target.
        if (!geometry.TryUniqueNearestGroundableIntersection(
                outwardTarget, Vector3.up, Vector3.up, out var successorWorldBoundary))
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge has no unique nearest groundable successor boundary through its contact.");
        // The successor must lie strictly further out along outwardAxis than the owner boundary,
        // otherwise the two are not distinct.
        if (Vector3.Dot(successorWorldBoundary - ownerWorldBoundary, outwardAxis) <= 0f)
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge owner and successor boundaries are not distinct.");
        // Progression follows the statue-to-gem direction flattened to horizontal; the boundary
        // ahead is searched in the vertical plane through the statue perpendicular to it, and must
        // lie in front of the statue.
        var progressionAxis = HorizontalDirection(
            Statue.transform.position, Statue.gemSpot.position, "Peak statue");
        var statueTransverse = Vector3.Cross(Vector3.up, progressionAxis).normalized;
        if (!geometry.TryUniqueGroundableBoundaryPoint(
                statueTransverse, Vector3.Dot(statueTransverse, Statue.transform.position),
                progressionAxis, Vector3.up, out var statueAheadBoundary) ||
            Vector3.Dot(statueAheadBoundary - Statue.transform.position, progressionAxis) <= 0f)
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge has no unique groundable boundary ahead of its statue.");
        // The campfire target is the midpoint between statue and that boundary, then projected
        // onto the mesh by a vertical query; for example statue z 0 and boundary z 8 give a target
        // at z 4.
        var campfireTarget = (Statue.transform.position + statueAheadBoundary) * 0.5f;
        if (!geometry.TryUniqueNearestGroundableIntersection(
                campfireTarget, Vector3.up, Vector3.up, out var campfireWorldBoundary))
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge has no unique groundable campfire point ahead of its statue.");
        var ownerSource = new Pose(
            container.InverseTransformPoint(ownerWorldBoundary), contactRotation);
        // The adjacency port keeps the follower's connector but moves its pose to the successor
        // boundary.
        var adjacency = new LayoutPort(
            follower.Connector,
            new Pose(container.InverseTransformPoint(successorWorldBoundary), contactRotation));
        // Unlike the other contact poses, the solver pose faces along the progression axis.
        var solverPose = new Pose(container.InverseTransformPoint(campfireWorldBoundary),
            Quaternion.Inverse(container.rotation) * Quaternion.LookRotation(progressionAxis, Vector3.up));
        // The collider's contactOffset serves as skin and must be finite and non-negative.
        var skin = colliders[0].contactOffset;
        if (!float.IsFinite(skin) || skin < 0f)
            throw new System.InvalidOperationException(
                "PEAK's Peak Bridge contact offset is invalid.");
        // Height of the successor boundary above the lowest groundable mesh point plus the skin,
        // floored at 0; for example y 12, lowest 10 and skin 0.01 give 2.01.
        var sourceOffset = System.Math.Max(
            0f, successorWorldBoundary.y - geometry.MinimumGroundableWorldY() + skin);
        return new PeakBridgeProfile(
            bridge, follower, contact, ownerSource, adjacency, solverPose, sourceOffset);
    }

    /// <summary>
    /// Builds Nadir's ports: entry at the reconnect anchor, exit at the gate, and through the out
    /// parameter a successor entry at the anchor facing horizontally toward the gate.
    /// </summary>
    internal static NativePortProfile CreateNadir(
        MapHandler.MapSegment source,
        Transform container,
        Transform gate,
        out LayoutPort peakSuccessorEntry)
    {
        if (source == null)
            throw new System.ArgumentNullException(nameof(source));
        if (!container)
            throw new System.ArgumentNullException(nameof(container));
        if (!gate)
            throw new System.ArgumentNullException(nameof(gate));
        if (!source.reconnectSpawnPos)
            throw new System.InvalidOperationException("PEAK's native Nadir reconnect anchor is unavailable.");

        var outcome = source.reconnectSpawnPos;
        // Both anchors must be owned by the container according to TransformOwnership before their
        // container-local poses are taken.
        if (!TransformOwnership.Contains(container, outcome) || !TransformOwnership.Contains(container, gate))
            throw new System.InvalidOperationException("PEAK's native Nadir ports are outside its segment container.");

        var successorAxis = HorizontalDirection(outcome.position, gate.position, "Nadir");
        peakSuccessorEntry = Port(DirectionalPose(container, outcome, successorAxis));
        return new NativePortProfile(
            LocalPose(container, outcome),
            new[] { Port(TranslationPose(container, outcome)) },
            new[] { Port(TranslationPose(container, gate)) });
    }

    /// <summary>
    /// Finds the single direct Peak Bridge.001 child of the Nadir peak fixture and returns it only
    /// after its components, collider settings, ActiveWithin check and layer all pass.
    /// </summary>
    internal static Transform CreateNadirBridge(Transform nadirPeak)
    {
        if (!nadirPeak)
            throw new System.ArgumentNullException(nameof(nadirPeak));
        Transform? bridge = null;
        for (int i = 0; i < nadirPeak.childCount; i++)
        {
            var child = nadirPeak.GetChild(i);
            if (!child.name.Equals("Peak Bridge.001", System.StringComparison.Ordinal))
                continue;
            if (bridge)
                throw new System.InvalidOperationException(
                    "PEAK's Nadir Peak fixture owns multiple Peak Bridge.001 children.");
            bridge = child;
        }
        if (!bridge)
            throw new System.InvalidOperationException(
                "PEAK's Nadir Peak fixture has no direct Peak Bridge.001 child.");
        var filters = bridge.GetComponents<MeshFilter>();
        var renderers = bridge.GetComponents<MeshRenderer>();
        var colliders = bridge.GetComponents<MeshCollider>();
        var components = bridge.GetComponents<Component>();
        // Every GameObject has a Transform, so four components with one filter, renderer and
        // collider leaves room for nothing else.
        if (bridge.childCount != 0 || components.Length != 4 ||
            filters.Length != 1 || renderers.Length != 1 || colliders.Length != 1)
            throw new System.InvalidOperationException(
                "PEAK's Nadir Peak Bridge component contract is ambiguous.");
        var collider = colliders[0];
        var mesh = filters[0].sharedMesh;
        // The collider must be enabled, non-trigger, non-convex and without a rigidbody, and the
        // layer bit must be set in the terrain mask; for example layer 8 tests bit 1 << 8 = 256.
        if (!mesh || collider.sharedMesh != mesh ||
            !mesh.name.Equals("Peak Bridge.001", System.StringComparison.Ordinal) ||
            !mesh.isReadable || mesh.vertexCount == 0 || !collider.enabled ||
            collider.isTrigger || collider.convex || collider.attachedRigidbody ||
            !NativePlacement.ActiveWithin(bridge, nadirPeak) ||
            (HelperFunctions.terrainMapMask.value & (1 << bridge.gameObject.layer)) == 0)
            throw new System.InvalidOperationException(
                "PEAK's Nadir Peak Bridge mesh contract is invalid.");
        return bridge;
    }

    /// <summary>
    /// Full pose relative to the container: both position and rotation are expressed in its space.
    /// </summary>
    internal static Pose LocalPose(Transform container, Transform value)
    {
        if (!container)
            throw new System.ArgumentNullException(nameof(container));
        if (!value)
            throw new System.ArgumentNullException(nameof(value));
        return new Pose(
            container.InverseTransformPoint(value.position),
            Quaternion.Inverse(container.rotation) * value.rotation);
    }

    /// <summary>
    /// Checks the ownership chain handler, container, segment root, plus the campfire root under
    /// the container when one is given, and throws naming the segment on any break.
    /// </summary>
    internal static void ValidateSource(
        MapHandler handler, string name, Transform container,
        Transform segmentRoot, Transform? campfireRoot)
    {
        if (!handler || !handler.transform || !container || !segmentRoot ||
            !TransformOwnership.Contains(container, segmentRoot) ||
            !TransformOwnership.Contains(handler.transform, container) ||
            (campfireRoot &&
             !TransformOwnership.Contains(container, campfireRoot)))
            throw new System.InvalidOperationException(
                $"PEAK's native {name} container/root ownership is invalid.");
    }

    private static Transform Reconnect(MapHandler.MapSegment source, int role)
    {
        if (!source.reconnectSpawnPos)
            throw new System.InvalidOperationException(
                $"PEAK's native segment role {role} has no reconnect anchor.");
        return source.reconnectSpawnPos;
    }

    /// <summary>
    /// Every port produced here uses the same fixed connector identifier, so ports differ only by
    /// pose.
    /// </summary>
    private static LayoutPort Port(Pose pose) =>
        new LayoutPort("af.jalletix.library/connector/layout/v1", pose);

    /// <summary>
    /// Walks from the wall up through every ancestor to the root; exactly one FogSphereOrigin may
    /// appear in the whole chain, and two on one transform or a second on any ancestor throws.
    /// </summary>
    private static Transform FogOrigin(
        GameObject wall, Segment role, string boundary)
    {
        FogSphereOrigin? origin = null;
        for (Transform? current = wall.transform; current; current = current.parent)
        {
            var origins = current.GetComponents<FogSphereOrigin>();
            if (origins.Length == 0) continue;
            if (origins.Length != 1 || origin)
                throw new System.InvalidOperationException(
                    $"PEAK's native {role} {boundary} fog origin is ambiguous.");
            origin = origins[0];
        }
        if (!origin)
            throw new System.InvalidOperationException(
                $"PEAK's native {role} {boundary} fog origin is unavailable.");
        return origin.transform;
    }

    /// <summary>
    /// Keeps only the position; the rotation cancels the container's, so the port faces world axes
    /// regardless of the anchor's own rotation.
    /// </summary>
    private static Pose TranslationPose(Transform container, Transform value) =>
        new Pose(container.InverseTransformPoint(value.position),
            Quaternion.Inverse(container.rotation));

    /// <summary>
    /// Position from value, rotation facing worldAxis with world up, both converted into container
    /// space.
    /// </summary>
    private static Pose DirectionalPose(
        Transform container, Transform value, Vector3 worldAxis) =>
        new Pose(container.InverseTransformPoint(value.position),
            Quaternion.Inverse(container.rotation) * Quaternion.LookRotation(worldAxis, Vector3.up));

    /// <summary>
    /// Drops the vertical part and normalizes; for example (0,5,0) to (3,9,4) gives (3,0,4), then
    /// (0.6,0,0.8). A zero or non-finite horizontal offset throws.
    /// </summary>
    private static Vector3 HorizontalDirection(Vector3 from, Vector3 to, string name)
    {
        var direction = to - from;
        direction.y = 0f;
        if (!float.IsFinite(direction.x) || !float.IsFinite(direction.z) || direction.sqrMagnitude <= 0f)
            throw new System.InvalidOperationException(
                $"PEAK's native {name} progression direction is invalid.");
        return direction.normalized;
    }
}
