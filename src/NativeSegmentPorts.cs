/*
 * Derives connection ports for native map segments from objects already in the scene. Each port is
 * a pose in a given container's local space. The sources are reconnect anchors, fog origins on
 * boundary walls, the Caldera shoreline and lava tide, the Peak and Nadir bridge meshes, and the
 * Nadir lift and gate. Every method checks the expected hierarchy, components and values, and
 * throws InvalidOperationException when they do not match instead of guessing. Create serves the
 * five indexed segment roles, while the Caldera, Peak and Nadir builders handle special cases. All
 * ports share one connector id through Port, and positions pass through InverseTransformPoint
 * while orientations are premultiplied by the container's inverse rotation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Math = System.Math;

namespace JALLETIX.Library
{
    internal static class NativeSegmentPorts
    {
        /// <summary>
        /// Builds the entry and exit ports for role indices 0 to 4, preferring objects on source
        /// and falling back to the handler's segment at the same index. Example: role 2 with no
        /// reconnect anchor on source uses the anchor of handler.segments[2].
        /// </summary>
        internal static NativePortProfile Create(MapHandler handler, Segment role, MapHandler.MapSegment source, Transform container)
        {
            if (!handler)
                throw new ArgumentNullException(nameof(handler));
            if (source is null)
                throw new ArgumentNullException(nameof(source));
            if (!container)
                throw new ArgumentNullException(nameof(container));
            int segmentIndex = (int)role;
            int lastNativeSegmentIndex = 4;
            // The handler array must reach index 4 because role 4 is treated as the final segment,
            // which alone may lack an exit.
            if (segmentIndex < 0 || segmentIndex > lastNativeSegmentIndex ||
                handler.segments == null || handler.segments.Length <= lastNativeSegmentIndex)
                throw new InvalidOperationException(
                    $"PEAK's native {role} role boundaries are unavailable.");
            MapHandler.MapSegment observedSummit = handler.segments[segmentIndex] ??
                throw new InvalidOperationException(
                    $"PEAK's native segment role {segmentIndex} is unavailable.");
            Transform reconnect = source.reconnectSpawnPos
                ? source.reconnectSpawnPos
                : Reconnect(observedSummit, segmentIndex);
            // Only the first role carries a reconnect pose into the profile.
            UnityEngine.Pose? reconnectPose = segmentIndex == 0
                ? LocalPose(container, reconnect)
                : null;
            GameObject entryWall = source.wallPrevious ? source.wallPrevious
                : observedSummit.wallPrevious;
            GameObject exitWall = source.wallNext ? source.wallNext : observedSummit.wallNext;
            // Without an entry wall, role 0 uses its reconnect anchor as the entry point; any
            // other role throws.
            Transform entryFog = entryWall
                ? FogOrigin(entryWall, role, "entry")
                : segmentIndex == 0
                    ? reconnect
                    : throw new InvalidOperationException(
                        $"PEAK's native {role} entry boundary is unavailable.");
            LayoutPort[] entry = { Port(TranslationPose(container, entryFog)) };
            Transform exitFog = exitWall
                ? FogOrigin(exitWall, role, "exit")
                : null;
            // Role 4 without an exit wall gets the shared empty port array.
            LayoutPort[] exit = exitFog
                ? new[] { Port(TranslationPose(container, exitFog)) }
                : segmentIndex == lastNativeSegmentIndex
                    ? NoPorts
                    : throw new InvalidOperationException(
                        $"PEAK's native {role} exit boundary is unavailable.");
            // The entry drop is measured against the previous segment's campfire and the exit drop
            // against this segment's own campfire. Role 0 has no predecessor, so its referenced
            // campfire stays null and its entry drop is zero.
            GameObject referencedEntry = entryWall && segmentIndex > 0 ? handler.segments[segmentIndex - 1]?._segmentCampfire : null;
            GameObject ownedIngress = source._segmentCampfire
                ? source._segmentCampfire
                : observedSummit._segmentCampfire;
            return new NativePortProfile(
                reconnectPose,
                entry,
                exit,
                entryWall ? GroundDrop(entryFog, referencedEntry) : 0f,
                exitFog ? GroundDrop(exitFog, ownedIngress) : 0f);
        }

        /// <summary>
        /// Returns how far the port sits above the campfire, but only when it lies within 20 units
        /// horizontally and more than 0 but at most 40 units higher; otherwise 0. Example: an
        /// offset (3, 25, 4) from the campfire is 5 units away horizontally and returns 25, while
        /// an offset (15, 25, 20) is 25 away and returns 0.
        /// </summary>
        internal static float GroundDrop(Transform port, GameObject campfire)
        {
            if (!port || !campfire) return 0f;
            Vector3 delta = port.position - campfire.transform.position;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            return float.IsFinite(delta.y) && horizontal <= 20f &&
                   delta.y > 0f && delta.y <= 40f
                ? delta.y
                : 0f;
        }

        /// <summary>
        /// Shared so every portless result is the same zero-length array.
        /// </summary>
        private static readonly LayoutPort[] NoPorts = Array.Empty<LayoutPort>();
        internal static IReadOnlyList<LayoutPort> Empty => NoPorts;

        /// <summary>
        /// Places the Peak entry port on the Caldera beach, lifted to clear the highest point the
        /// lava tide reaches plus the lava's heat height.
        /// </summary>
        internal static LayoutPort CreateCalderaPeakEntry(Transform Container, Transform SegmentRoot)
        {
            Transform beachRoot = SegmentRoot.Find("Rocks/Beach");
            PropSpawner shoreline = beachRoot
                ? beachRoot.GetComponent<PropSpawner>()
                : null;
            // The spawner must be exactly PropSpawner, not a subclass, spawn onto the terrain-map
            // layer without raycast positioning and have at least one spawn.
            if (!shoreline || shoreline.GetType() != typeof(PropSpawner) ||
                shoreline.raycastPosition || shoreline.nrOfSpawns <= 0 ||
                shoreline.layerType != HelperFunctions.LayerType.TerrainMap)
                throw new InvalidOperationException(
                    "PEAK's Caldera shoreline terrain provider is unavailable.");

            Transform riverTransform = SegmentRoot.Find("River");
            Lava tide = riverTransform
                ? riverTransform.GetComponent<Lava>()
                : null;
            Animator river = riverTransform
                ? riverTransform.GetComponent<Animator>()
                : null;
            RuntimeAnimatorController authored = river
                ? river.runtimeAnimatorController
                : null;
            // The tide must be exactly a Lava component, and its Animator must run a plain
            // authored controller, not an AnimatorOverrideController.
            if (!tide || tide.GetType() != typeof(Lava) || !authored ||
                authored is AnimatorOverrideController)
                throw new InvalidOperationException(
                    "PEAK's Caldera tide is unsupported. Update PrireVel.");
            float heatHeight = tide.height;
            if (!float.IsFinite(heatHeight) || heatHeight <= 0f)
                throw new InvalidOperationException(
                    "PEAK's Caldera heat height must be positive and finite.");
            AnimationClip[] clips = authored.animationClips;
            if (clips.Length != 1 || !clips[0])
                throw new InvalidOperationException(
                    "PEAK's Caldera tide is unsupported. Update PrireVel.");
            AnimationClip clip = clips[0];
            float ceilingY;
            // A stored ceiling is used only for an exact match of build, assembly module,
            // controller, clip, length and frame rate; any mismatch throws and falls back to
            // sampling the clip.
            try
            {
                ceilingY = CalderaTideCeiling((
                    Application.buildGUID,
                    typeof(Lava).Assembly.ManifestModule.ModuleVersionId,
                    authored.name,
                    clip.name,
                    clip.length,
                    clip.frameRate));
            }
            catch (InvalidOperationException)
            {
                ceilingY = SampleTideCeiling(riverTransform, clip);
            }

            // River was found as a direct child of SegmentRoot, so its local position with y
            // replaced by the ceiling converts to world space through SegmentRoot.
            Vector3 tideLocal = riverTransform.localPosition;
            tideLocal.y = ceilingY;
            Vector3 contact = beachRoot.position;
            // The contact keeps the beach's own height unless the tide ceiling plus heat height is
            // higher. Example: beach at world y 780, ceiling at world y 785 and heat height 3
            // gives 788.
            contact.y = Math.Max(
                contact.y,
                SegmentRoot.TransformPoint(tideLocal).y + heatHeight);
            // Only the position is localized; the rotation is the container's inverse, which is
            // world-aligned orientation in container space.
            return Port(new UnityEngine.Pose(
                Container.InverseTransformPoint(contact),
                Quaternion.Inverse(Container.rotation)));
        }

        /// <summary>
        /// Compares all six tuple fields at once; only an exact match returns the stored ceiling.
        /// </summary>
        internal static float CalderaTideCeiling(
            (string BuildId, Guid ModuleVersion, string Tide, string Clip, float Length, float FrameRate) Target)
        {
            if (Target !=
                    ("8e03f211030843c599c5dacb8e0ac142",
                        new Guid("60e20675-8e5a-4ad9-9b5a-c31f273b85fc"),
                        "River",
                        "LavaRiseAndFall",
                        71.75f,
                        60f))
                throw new InvalidOperationException(
                    "PEAK's Caldera tide is unsupported. Update PrireVel.");
            return 785.2669f;
        }

        /// <summary>
        /// Finds the highest local y the river reaches by sampling the clip on the live object at
        /// evenly spaced times, then restores the transform.
        /// </summary>
        internal static float SampleTideCeiling(
            Transform River, AnimationClip Clip)
        {
            Vector3 position = River.localPosition;
            Quaternion rotation = River.localRotation;
            Vector3 scale = River.localScale;
            float ceiling = float.NegativeInfinity;
            try
            {
                // Uses one interval per frame, treats the rate as at least 1 frame per second and
                // uses at least 2 intervals; the samples include both ends. Example: a 0.5 s clip
                // at 60 fps gives 30 intervals and 31 samples, and a zero-length clip gives 2
                // intervals, all at time 0.
                int intervals = Math.Max(2, (int)Math.Ceiling(
                    Clip.length * Math.Max(1f, Clip.frameRate)));
                for (int i = 0; i <= intervals; i++)
                {
                    Clip.SampleAnimation(River.gameObject,
                        Clip.length * i / intervals);
                    ceiling = Math.Max(ceiling, River.localPosition.y);
                }
            }
            finally
            {
                // SampleAnimation moves the real river, so its pose is put back even when sampling
                // throws.
                River.localPosition = position;
                River.localRotation = rotation;
                River.localScale = scale;
            }
            // Covers a clip that never produced a finite height, such as NaN positions.
            if (!float.IsFinite(ceiling))
                throw new InvalidOperationException(
                    "PEAK's Caldera tide is unsupported. Update PrireVel.");
            return ceiling;
        }

        /// <summary>
        /// The single Peak exit port faces horizontally from the bridge contact, given in container
        /// space, toward the summit; that axis is also returned.
        /// </summary>
        internal static IReadOnlyList<LayoutPort> CreatePeakExit(
            Transform container, Transform summit, UnityEngine.Pose bridgeContact,
            out Vector3 progressionAxis)
        {
            if (!container) throw new ArgumentNullException(nameof(container));
            if (!summit) throw new ArgumentNullException(nameof(summit));
            Vector3 bridge = container.TransformPoint(bridgeContact.position);
            progressionAxis = HorizontalDirection(bridge, summit.position, "Peak");
            return new[] { Port(DirectionalPose(container, summit, progressionAxis)) };
        }

        /// <summary>
        /// Analyses the single Peak Bridge mesh. It places a connector at one end face, a successor
        /// entry across that face, and return and exit points on the bridge's surface. It also
        /// gives a campfire pose ahead of the scout statue and the successor's drop height.
        /// </summary>
        internal static PeakBridgeProfile CreatePeakBridge(
            Transform container, Transform peak, Peak.ScoutStatue Statue)
        {
            if (!container) throw new ArgumentNullException(nameof(container));
            if (!peak) throw new ArgumentNullException(nameof(peak));
            // The statue must sit directly under peak, and its gem spot must be within the
            // statue's own hierarchy.
            if (!Statue || Statue.transform.parent != peak || !Statue.gemSpot ||
                !TransformOwnership.Contains(Statue.transform, Statue.gemSpot))
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge statue has no owned gem anchor.");
            Transform bridge = null;
            for (int i = 0; i < peak.childCount; i++)
            {
                Transform child = peak.GetChild(i);
                if (!child.name.Equals("Peak Bridge", StringComparison.Ordinal)) continue;
                if (bridge)
                    throw new InvalidOperationException(
                        "PEAK's Peak attachment owns multiple Peak Bridge children.");
                bridge = child;
            }
            if (!bridge)
                throw new InvalidOperationException(
                    "PEAK's Peak attachment has no direct Peak Bridge child.");

            MeshFilter[] filters = bridge.GetComponents<MeshFilter>();
            MeshRenderer[] renderers = bridge.GetComponents<MeshRenderer>();
            MeshCollider[] colliders = bridge.GetComponents<MeshCollider>();
            // The bridge must be a bare leaf: no children, no scripts, and exactly one filter,
            // renderer and collider.
            if (bridge.childCount != 0 ||
                filters.Length != 1 || renderers.Length != 1 || colliders.Length != 1 ||
                bridge.GetComponents<MonoBehaviour>().Length != 0)
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge component contract is ambiguous.");
            Mesh mesh = filters[0].sharedMesh;
            // The collider must use the same mesh, and the mesh must be readable because its
            // vertices and triangles are read below.
            if (!mesh || colliders[0].sharedMesh != mesh ||
                !mesh.name.Equals("Peak Bridge", StringComparison.Ordinal) ||
                !mesh.isReadable)
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge mesh contract is invalid.");
            Vector3[] vertices = mesh.vertices;
            if (vertices.Length == 0)
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge mesh has no vertices.");
            // Local z spans the bridge's length; both end planes are located from the minimum and
            // maximum z.
            float minimumZ = float.PositiveInfinity, maximumZ = float.NegativeInfinity;
            foreach (Vector3 vertex in vertices)
            {
                if (!float.IsFinite(vertex.x) || !float.IsFinite(vertex.y) || !float.IsFinite(vertex.z))
                    throw new InvalidOperationException(
                        "PEAK's Peak Bridge mesh contains a non-finite vertex.");
                minimumZ = Math.Min(minimumZ, vertex.z);
                maximumZ = Math.Max(maximumZ, vertex.z);
            }
            if (minimumZ >= maximumZ)
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge longitudinal bounds are degenerate.");
            Vector2 minimumEnd = new Vector2(
                float.PositiveInfinity, float.PositiveInfinity);
            Vector2 maximumEnd = new Vector2(
                float.NegativeInfinity, float.NegativeInfinity);
            Vector2 minimumFarEnd = minimumEnd, maximumFarEnd = maximumEnd;
            int nearVertices = 0, farVertices = 0;
            foreach (Vector3 vertex in vertices)
            {
                if (vertex.z == minimumZ)
                {
                    minimumEnd = Vector2.Min(minimumEnd, vertex);
                    maximumEnd = Vector2.Max(maximumEnd, vertex);
                    nearVertices++;
                }
                else if (vertex.z == maximumZ)
                {
                    minimumFarEnd = Vector2.Min(minimumFarEnd, vertex);
                    maximumFarEnd = Vector2.Max(maximumFarEnd, vertex);
                    farVertices++;
                }
            }
            // An end counts as a face when at least two of its vertices span a positive width in
            // both x and y. Example: end vertices (0,0), (2,0), (0,1), (2,1) span 2 by 1 and
            // qualify, while (0,0), (2,0) lie on a line and do not.
            bool nearIsFar =
                nearVertices >= 2 && minimumEnd.x < maximumEnd.x &&
                minimumEnd.y < maximumEnd.y;
            bool farIsFar =
                farVertices >= 2 && minimumFarEnd.x < maximumFarEnd.x &&
                minimumFarEnd.y < maximumFarEnd.y;
            // Exactly one end may be a face; two or none leaves the mouth undetermined.
            if (nearIsFar == farIsFar)
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge far boundary is ambiguous.");
            Vector2 farMinimum = nearIsFar ? minimumEnd : minimumFarEnd;
            Vector2 farMaximum = nearIsFar ? maximumEnd : maximumFarEnd;
            float farZ = nearIsFar ? minimumZ : maximumZ;
            // The mouth is the centre of the face end's x-y bounding box, placed on that end's z
            // plane.
            Vector3 mouth = new Vector3(
                (farMinimum.x + farMaximum.x) * 0.5f,
                (farMinimum.y + farMaximum.y) * 0.5f,
                farZ);
            Quaternion containerRotation = Quaternion.Inverse(container.rotation);
            Vector3 contact = bridge.TransformPoint(mouth);
            Vector3 inward = (container.rotation * containerRotation * Vector3.forward).normalized;
            float inwardExtent = float.NegativeInfinity;
            // Measures how far the mouth face reaches along inward from its centre, using only
            // vertices on the mouth plane.
            foreach (Vector3 vertex in vertices)
            {
                if (vertex.z == mouth.z)
                    inwardExtent = Math.Max(
                        inwardExtent,
                        Vector3.Dot(bridge.TransformPoint(vertex) - contact, inward));
            }
            if (!float.IsFinite(inwardExtent) || inwardExtent <= 0f)
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge contact extent is invalid.");

            LayoutPort connector = Port(new UnityEngine.Pose(
                container.InverseTransformPoint(contact), containerRotation));
            // The successor entry sits at the mouth face's farthest reach along inward from the
            // connector.
            Vector3 grounding = contact + inward * inwardExtent;
            UnityEngine.Pose successorEntry = new UnityEngine.Pose(
                container.InverseTransformPoint(grounding), containerRotation);
            Vector3 transverse = (container.rotation * containerRotation * Vector3.right).normalized;
            Vector3 crossAxis = Vector3.Cross(inward, transverse).normalized;
            NativeMeshGeometry geometry = new NativeMeshGeometry(vertices, mesh.triangles, bridge.localToWorldMatrix);
            // The owner boundary is searched on the transverse plane through the grounding point,
            // heading against inward.
            float transversePlane = Vector3.Dot(transverse, grounding);
            if (!geometry.TryUniqueGroundableBoundaryPoint(transverse, transversePlane, -inward, crossAxis, out Vector3 exitCentre))
                throw new InvalidOperationException("PEAK's Peak Bridge has no unique groundable center-transverse owner boundary.");
            // The successor boundary is the nearest groundable hit on a vertical line through the
            // grounding point.
            if (!geometry.TryUniqueNearestGroundableIntersection(
                grounding, Vector3.up, Vector3.up, out Vector3 exitSuccessor)) 
                throw new InvalidOperationException("PEAK's Peak Bridge has no unique nearest groundable successor boundary through its contact.");
            // The successor must lie further along inward than the owner boundary, or the two
            // points would coincide or reverse.
            if (Vector3.Dot(exitSuccessor - exitCentre, inward) <= 0f)
                throw new InvalidOperationException("PEAK's Peak Bridge owner and successor boundaries are not distinct.");
            // Campfire placement works in the statue's frame: toStatue points horizontally from
            // the statue to its gem spot, and the search plane contains the statue and that
            // direction.
            Vector3 toStatue = HorizontalDirection(Statue.transform.position, Statue.gemSpot.position, "Peak statue");
            Vector3 campfireLateral = Vector3.Cross(Vector3.up, toStatue).normalized;
            float campfirePlane = Vector3.Dot(campfireLateral, Statue.transform.position);
            if (!geometry.TryUniqueGroundableBoundaryPoint(
                    campfireLateral, campfirePlane, toStatue, Vector3.up,
                    out Vector3 statueAdvance)
                || Vector3.Dot(statueAdvance - Statue.transform.position, toStatue) <= 0f)
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge has no unique groundable boundary ahead of its statue.");
            // The campfire is grounded on a vertical line through the midpoint between the statue
            // and the boundary point found ahead of it.
            Vector3 campfireOrigin = (Statue.transform.position + statueAdvance) * 0.5f;
            if (!geometry.TryUniqueNearestGroundableIntersection(
                    campfireOrigin, Vector3.up, Vector3.up, out Vector3 statueCampfire))
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge has no unique groundable campfire point ahead of its statue.");

            UnityEngine.Pose returnPose = new UnityEngine.Pose(
                container.InverseTransformPoint(exitCentre), containerRotation);
            // The exit entry keeps the connector's id but moves to the successor boundary point.
            LayoutPort exitEntry = new LayoutPort(
                connector.Connector, new UnityEngine.Pose(
                    container.InverseTransformPoint(exitSuccessor), containerRotation));
            // Unlike the other bridge poses, the campfire pose also faces toward the gem spot.
            UnityEngine.Pose campfire = new UnityEngine.Pose(
                container.InverseTransformPoint(statueCampfire),
                Quaternion.Inverse(container.rotation) *
                    Quaternion.LookRotation(toStatue, Vector3.up));
            float contactOffset = colliders[0].contactOffset;
            if (!float.IsFinite(contactOffset) || contactOffset < 0f)
                throw new InvalidOperationException(
                    "PEAK's Peak Bridge contact offset is invalid.");
            // Height of the successor point above the lowest groundable part of the mesh, padded
            // by the collider's contact offset and never negative. Example: successor y 12.0,
            // lowest groundable y 10.5 and offset 0.01 give 1.51.
            float successorDrop = Math.Max(
                0f,
                exitSuccessor.y - geometry.MinimumGroundableWorldY() + contactOffset);
            return new PeakBridgeProfile(
                bridge, connector, successorEntry, returnPose, exitEntry, campfire,
                successorDrop);
        }

        /// <summary>
        /// Builds the Nadir ports from its lift, which is the reconnect anchor, and its gate, both
        /// required inside the container. It also returns through peakSuccessorEntry a port at the
        /// lift facing horizontally toward the gate.
        /// </summary>
        internal static NativePortProfile CreateNadir(
            MapHandler.MapSegment source, Transform container, Transform gate,
            out LayoutPort peakSuccessorEntry)
        {
            if (source is null)
                throw new ArgumentNullException(nameof(source));
            if (!container)
                throw new ArgumentNullException(nameof(container));
            if (!gate)
                throw new ArgumentNullException(nameof(gate));
            if (!source.reconnectSpawnPos)
                throw new InvalidOperationException(
                    "PEAK's native Nadir reconnect anchor is unavailable.");
            Transform lift = source.reconnectSpawnPos;
            if (!TransformOwnership.Contains(container, lift) ||
                !TransformOwnership.Contains(container, gate))
                throw new InvalidOperationException(
                    "PEAK's native Nadir ports are outside its segment container.");
            Vector3 progression = HorizontalDirection(
                lift.position, gate.position, "Nadir");
            peakSuccessorEntry = Port(DirectionalPose(container, lift, progression));
            // Entry is at the lift and exit at the gate; both drops are zero.
            return new NativePortProfile(
                LocalPose(container, lift),
                new[] { Port(TranslationPose(container, lift)) },
                new[] { Port(TranslationPose(container, gate)) },
                0f, 0f);
        }

        /// <summary>
        /// Finds and validates the single Peak Bridge.001 child of the Nadir Peak fixture and
        /// returns it unchanged.
        /// </summary>
        internal static Transform CreateNadirBridge(Transform nadirPeak)
        {
            if (!nadirPeak)
                throw new ArgumentNullException(nameof(nadirPeak));
            Transform bridge = null;
            for (int i = 0; i < nadirPeak.childCount; i++)
            {
                Transform child = nadirPeak.GetChild(i);
                if (!child.name.Equals("Peak Bridge.001", StringComparison.Ordinal)) continue;
                if (bridge)
                    throw new InvalidOperationException(
                        "PEAK's Nadir Peak fixture owns multiple Peak Bridge.001 children.");
                bridge = child;
            }
            if (!bridge)
                throw new InvalidOperationException(
                    "PEAK's Nadir Peak fixture has no direct Peak Bridge.001 child.");
            MeshFilter[] filters = bridge.GetComponents<MeshFilter>();
            MeshRenderer[] renderers = bridge.GetComponents<MeshRenderer>();
            MeshCollider[] colliders = bridge.GetComponents<MeshCollider>();
            // Four components means the Transform plus exactly the filter, renderer and collider
            // counted here.
            if (bridge.childCount != 0 || bridge.GetComponents<Component>().Length != 4 ||
                filters.Length != 1 || renderers.Length != 1 || colliders.Length != 1)
                throw new InvalidOperationException(
                    "PEAK's Nadir Peak Bridge component contract is ambiguous.");
            MeshCollider collider = colliders[0];
            Mesh mesh = filters[0].sharedMesh;
            // The collider must be an enabled, solid, non-convex mesh collider with no rigidbody,
            // active up to nadirPeak, on a layer in the terrain map mask. Example: layer 9 passes
            // only if bit 512 is set in the mask.
            if (!mesh || collider.sharedMesh != mesh || !mesh.name.Equals(
                    "Peak Bridge.001", StringComparison.Ordinal) ||
                !mesh.isReadable || mesh.vertexCount == 0 || !collider.enabled ||
                collider.isTrigger || collider.convex ||
                collider.attachedRigidbody ||
                !NativePlacement.ActiveWithin(bridge, nadirPeak) ||
                (HelperFunctions.terrainMapMask.value &
                    (1 << bridge.gameObject.layer)) == 0)
                throw new InvalidOperationException(
                    "PEAK's Nadir Peak Bridge mesh contract is invalid.");
            return bridge;
        }

        /// <summary>
        /// Keeps the value's rotation, expressed relative to the container, unlike TranslationPose.
        /// </summary>
        internal static UnityEngine.Pose LocalPose(Transform container, Transform value)
        {
            if (!container)
                throw new ArgumentNullException(nameof(container));
            if (!value)
                throw new ArgumentNullException(nameof(value));
            return new UnityEngine.Pose(
                container.InverseTransformPoint(value.position),
                Quaternion.Inverse(container.rotation) * value.rotation);
        }

        /// <summary>
        /// Requires container under the handler, segmentRoot under container, and campfireRoot
        /// under container when one is given.
        /// </summary>
        internal static void ValidateSource(
            MapHandler handler, string name, Transform container,
            Transform segmentRoot, Transform campfireRoot)
        {
            if (!handler || !handler.transform || !container || !segmentRoot ||
                !TransformOwnership.Contains(container, segmentRoot) ||
                !TransformOwnership.Contains(handler.transform, container) ||
                (campfireRoot && !TransformOwnership.Contains(container, campfireRoot)))
                throw new InvalidOperationException(
                    "PEAK's native " + name + " container/root ownership is invalid.");
        }

        private static Transform Reconnect(MapHandler.MapSegment source, int role)
        {
            if (!source.reconnectSpawnPos)
                throw new InvalidOperationException(
                    $"PEAK's native segment role {role} has no reconnect anchor.");
            return source.reconnectSpawnPos;
        }

        /// <summary>
        /// Every port carries the same connector id.
        /// </summary>
        private static LayoutPort Port(UnityEngine.Pose pose) => new LayoutPort(
            "af.jalletix.library/connector/layout/v1",
            pose);

        /// <summary>
        /// Walks from the wall up through all its ancestors. Exactly one FogSphereOrigin must
        /// appear in the whole chain, so a second one on any level, or two on one transform,
        /// throws.
        /// </summary>
        private static Transform FogOrigin(
            GameObject wall, Segment role, string boundary)
        {
            FogSphereOrigin origin = null;
            for (Transform current = wall.transform; current; current = current.parent)
            {
                FogSphereOrigin[] found = current.GetComponents<FogSphereOrigin>();
                if (found.Length == 0) continue;
                if (found.Length != 1 || origin)
                    throw new InvalidOperationException(
                        $"PEAK's native {role} {boundary} fog origin is ambiguous.");
                origin = found[0];
            }
            if (!origin)
                throw new InvalidOperationException(
                    $"PEAK's native {role} {boundary} fog origin is unavailable.");
            return origin.transform;
        }

        /// <summary>
        /// Position only; the orientation is the container's inverse, so the port is world-aligned.
        /// </summary>
        private static UnityEngine.Pose TranslationPose(Transform container, Transform value) => new UnityEngine.Pose(
            container.InverseTransformPoint(value.position),
            Quaternion.Inverse(container.rotation));

        /// <summary>
        /// Faces worldAxis with world up, expressed in container space.
        /// </summary>
        private static UnityEngine.Pose DirectionalPose(
            Transform container, Transform value, Vector3 worldAxis) =>
            new UnityEngine.Pose(
                container.InverseTransformPoint(value.position),
                Quaternion.Inverse(container.rotation)
                * Quaternion.LookRotation(worldAxis, Vector3.up));

        /// <summary>
        /// Flattens the offset onto the horizontal plane and normalizes it. Example: from (0,5,0)
        /// to (3,9,4) gives (0.6, 0, 0.8); points with equal x and z throw.
        /// </summary>
        private static Vector3 HorizontalDirection(
            Vector3 from, Vector3 to, string name)
        {
            Vector3 direction = to - from;
            direction.y = 0f;
            if (!float.IsFinite(direction.x) || !float.IsFinite(direction.z) ||
                direction.sqrMagnitude <= 0f)
                throw new InvalidOperationException(
                    "PEAK's native " + name + " progression direction is invalid.");
            return direction.normalized;
        }
    }
}
