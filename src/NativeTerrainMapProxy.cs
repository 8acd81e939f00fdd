/*
 * Builds a hidden, collider-only copy of static Terrain/Map collision under a placed segment so
 * native campfire spawners have ground to land on. ResolveExternalSupport first picks the single
 * collider outside all authored segments that the segment's campfire spawner ray would hit, and
 * records its transform path relative to the segment frame in an ExternalSupport. The constructor
 * copies that collider along the recorded path when it no longer sits where it was recorded. It
 * then mirrors each qualifying collider under the source root into the proxy, checks that every
 * copy has real bounds once active, and hands the set to NativePropSpawnerGeneration. While a
 * copied external collider exists, a static exclusion names the original for spawners under the
 * spawner root until Dispose or a failed build releases it.
 */
namespace JALLETIX.Library
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    // Mirrors only PEAK's authored static Terrain/Map collision into a
    // collider-only proxy. Native generators must never own these scene-local
    // references, and renderers or ordinary props are deliberately absent.
    internal sealed class NativeTerrainMapProxy : IDisposable
    {
        /// <summary>
        /// HideAndDontSave keeps proxy nodes out of the hierarchy view and out of saved scenes.
        /// </summary>
        private const HideFlags DefaultHideFlags = HideFlags.HideAndDontSave;

        /// <summary>
        /// Process-wide exclusion state: only one proxy may hold it at a time, and ownsExclusion
        /// marks the instance allowed to clear it.
        /// </summary>
        private static Collider activeExclusion;
        private static Transform activeSpawnerRoot;
        private GameObject root;
        private bool ownsExclusion;

        /// <summary>
        /// The source root and the spawner root must each be the container or lie under it, or
        /// construction throws before anything is created. Every object built here lives under one
        /// hidden root. Any exception destroys that root, releases the exclusion and resyncs
        /// physics before rethrowing.
        /// </summary>
        internal NativeTerrainMapProxy(
            Transform sourceRoot,
            Transform container,
            Transform spawnerRoot,
            ExternalSupport externalSupport)
        {
            if (!sourceRoot
                || !container
                || (sourceRoot != container
                    && !sourceRoot.IsChildOf(container)))
            {
                throw new InvalidOperationException(
                    "Native Terrain/Map collision cannot be mirrored outside its placed container.");
            }

            if (!spawnerRoot
                || (spawnerRoot != container
                    && !spawnerRoot.IsChildOf(container)))
            {
                throw new InvalidOperationException(
                    "Native campfire generation left its placed container.");
            }

            root = new GameObject("JALLETIX Native Terrain Map Proxy");

            try
            {
                root.hideFlags = DefaultHideFlags;
                // Kept inactive while colliders are added, so none of them joins physics until the
                // whole set is built.
                root.SetActive(false);

                Transform proxyRoot = root.transform;
                proxyRoot.SetParent(container, false);

                // Seeding the container with the proxy root ends Mirror's upward recursion there.
                Dictionary<Transform, Transform> mirrors =
                    new Dictionary<Transform, Transform>
                    {
                        [container] = proxyRoot
                    };

                List<Collider> nativeColliders = new List<Collider>();
                int terrainMapMask =
                    HelperFunctions.terrainMapMask.value;

                // Null when the original external collider can be used where it is.
                Collider externalCollider =
                    CopyExternal(externalSupport, proxyRoot);

                foreach (Collider candidate
                         in sourceRoot.GetComponentsInChildren<Collider>(true))
                {
                    // GetComponentsInChildren(true) also returns inactive colliders. Only enabled,
                    // non-trigger colliders without a rigidbody that are active within the source
                    // root and are not generated output go on.
                    if (!candidate
                        || !candidate.enabled
                        || candidate.isTrigger
                        || candidate.attachedRigidbody
                        || !NativePlacement.ActiveWithin(
                            candidate.transform, sourceRoot)
                        || NativeCollision.IsGeneratedOutput(
                            sourceRoot, candidate.transform))
                    {
                        continue;
                    }

                    // Example: a collider on layer 6 tests bit 1 << 6 = 64 of the Terrain/Map
                    // mask.
                    bool state =
                        (terrainMapMask
                         & (1 << candidate.gameObject.layer))
                        != 0;

                    if (!state
                        || !NativePlacement.CanCopyCollider(candidate)
                        || !NativePlacement.TryWorldBounds(
                            candidate, out Bounds bounds)
                        || !Nonempty(bounds))
                    {
                        continue;
                    }

                    // Mirror recreates the collider's ancestor chain under the proxy root, so each
                    // copy keeps its layout relative to the container.
                    Transform mirrored =
                        Mirror(candidate.transform, container, mirrors);

                    Collider copy =
                        NativePlacement.CopyCollider(
                            candidate, mirrored.gameObject);

                    // Enabled explicitly so every copy counts once the root activates.
                    copy.enabled = true;
                    nativeColliders.Add(copy);
                }

                // A proxy with neither an external copy nor any native collider would give
                // spawners nothing to stand on, so it is refused.
                if (!externalCollider && nativeColliders.Count == 0)
                {
                    throw new InvalidOperationException(
                        "The native support root has no usable static Terrain/Map collision.");
                }

                // Activation and SyncTransforms push the new colliders and their transforms into
                // the physics scene before they are checked and handed on.
                root.SetActive(true);
                Physics.SyncTransforms();

                // These checks run after activation because activeInHierarchy is only true once
                // the root is active.
                if (externalCollider
                    && (!externalCollider.enabled
                        || !externalCollider.gameObject.activeInHierarchy
                        || !NativePlacement.TryWorldBounds(
                            externalCollider, out Bounds externalBounds)
                        || !Nonempty(externalBounds)))
                {
                    throw new InvalidOperationException(
                        "A native Terrain/Map collider proxy produced invalid collision bounds.");
                }

                foreach (Collider copy in nativeColliders)
                {
                    if (!copy
                        || !copy.enabled
                        || !copy.gameObject.activeInHierarchy
                        || !NativePlacement.TryWorldBounds(
                            copy, out Bounds bounds)
                        || !Nonempty(bounds))
                    {
                        throw new InvalidOperationException(
                            "A native Terrain/Map collider proxy produced invalid collision bounds.");
                    }
                }

                // Only the selected external support collider is borrowed; rolling
                // campfires still check and land on native Terrain/Map collision.
                NativePropSpawnerGeneration.RegisterExternalSupports(
                    spawnerRoot,
                    proxyRoot,
                    externalCollider ? externalCollider : externalSupport.Source,
                    nativeColliders);

                // The exclusion is set only when a copy stands in for the original. If another
                // scope already holds it, the throw lands in the catch with ownsExclusion still
                // false, so the other scope's state is left intact.
                if (externalCollider)
                {
                    if (activeExclusion || activeSpawnerRoot)
                    {
                        throw new InvalidOperationException(
                            "Native external support filtering overlapped another generation scope.");
                    }

                    activeExclusion = externalSupport.Source;
                    activeSpawnerRoot = spawnerRoot;
                    ownsExclusion = true;
                }
            }
            catch
            {
                // Clears the shared exclusion only if this instance took it, then removes
                // everything built and resyncs physics.
                ReleaseExclusion();

                if (root)
                    UnityEngine.Object.DestroyImmediate(root);

                root = null;
                Physics.SyncTransforms();

                throw;
            }
        }

        /// <summary>
        /// Finds the one collider outside every authored container that the segment's single
        /// Campfire spawner ray lands on, and records it with the segment frame. It throws on zero
        /// or several Campfire spawners, a non-zero area, a non-finite or empty ray, two supports
        /// at about the same distance, several inactive candidates, or no usable collider.
        /// </summary>
        internal static ExternalSupport ResolveExternalSupport(
            LayoutSegmentSource Source,
            IReadOnlyCollection<Transform> authoredContainers)
        {
            Transform Frame = Source.Container;

            // Filter for live hits: enabled, solid, no rigidbody, active, in the frame's scene,
            // outside all authored containers and not generated output of its own root.
            bool IsActiveSupport(Collider Candidate)
            {
                return Candidate
                    && Candidate.enabled
                    && !Candidate.isTrigger
                    && !Candidate.attachedRigidbody
                    && Candidate.gameObject.activeInHierarchy
                    && Candidate.gameObject.scene == Frame.gameObject.scene
                    && !InsideAny(Candidate.transform, authoredContainers)
                    && !NativeCollision.IsGeneratedOutput(
                        Candidate.transform.root, Candidate.transform);
            }

            GameObject campfireRoot = Source.SegmentCampfire;

            if (!Frame
                || !campfireRoot
                || (campfireRoot.transform != Frame
                    && !campfireRoot.transform.IsChildOf(Frame)))
            {
                throw new InvalidOperationException(
                    "PEAK's native " + Source.Id +
                    " campfire root is outside its authored segment container.");
            }

            PropSpawner campfire = null;

            // The exact type match excludes PropSpawner subclasses. Only spawners active within
            // the campfire root whose props contain a Campfire count.
            foreach (PropSpawner candidateSpawner
                     in campfireRoot.GetComponentsInChildren<PropSpawner>(true))
            {
                if (!candidateSpawner
                    || candidateSpawner.GetType() != typeof(PropSpawner)
                    || !NativePlacement.ActiveWithin(
                        candidateSpawner.transform, campfireRoot.transform)
                    || !SpawnsCampfire(candidateSpawner))
                {
                    continue;
                }

                if (campfire)
                {
                    throw new InvalidOperationException(
                        "PEAK's native " + Source.Id +
                        " campfire root has multiple deterministic Campfire spawners.");
                }

                campfire = candidateSpawner;
            }

            // A zero area is required so the spawn point comes only from the ray this method
            // replays.
            if (!campfire
                || !campfire.raycastPosition
                || campfire.area.x != 0.0f
                || campfire.area.y != 0.0f)
            {
                throw new InvalidOperationException(
                    "PEAK's native " + Source.Id +
                    " Campfire spawner has no deterministic position ray.");
            }

            Vector3 origin = campfire.transform.position;
            Vector3 forward = campfire.transform.forward;
            // Example: forward (0,0,1), rayNearCutoff 2 and rayDirectionOffset (0,-5,0) give
            // (0,0,1)+(0,0,2)+(0,-5,0) = (0,-5,3), normalized to about (0,-0.857,0.514). With
            // rayLength 50 the cast length is 48.
            Vector3 rayDirection =
                (forward
                 + forward * campfire.rayNearCutoff
                 + campfire.rayDirectionOffset).normalized;
            float rayLength = campfire.rayLength - campfire.rayNearCutoff;

            if (!UnityValueContract.Finite(origin)
                || !UnityValueContract.Finite(rayDirection)
                || rayDirection.sqrMagnitude <= 0.0f
                || !float.IsFinite(rayLength)
                || rayLength <= 0.0f)
            {
                throw new InvalidOperationException(
                    "PEAK's native " + Source.Id +
                    " Campfire spawner has an invalid position ray.");
            }

            // Reference Spawn may edit transforms/components in this same
            // frame; do not reuse last frame's physics query state.
            Physics.SyncTransforms();

            Ray ray = new Ray(origin, rayDirection);
            int terrainMapMask =
                HelperFunctions.GetMask(campfire.layerType).value;
            // RaycastAll returns hits in no guaranteed order, so the loop below tracks the nearest
            // support itself.
            RaycastHit[] activeHits = Physics.RaycastAll(
                ray,
                rayLength,
                terrainMapMask,
                QueryTriggerInteraction.UseGlobal);

            // siblingDistance holds the nearest distance at which a collider other than the
            // current choice was hit, and is used to detect ties.
            Collider externalCollider = null;
            float externalDistance = float.PositiveInfinity;
            float siblingDistance = float.PositiveInfinity;

            foreach (RaycastHit hit in activeHits)
            {
                // Example: hits A at 5, B at 3 and A at 7, in that order. A sets external to 5; B
                // beats it and moves 5 into siblingDistance; A at 7 is skipped as no nearer than
                // 5. B wins at 3 with sibling 5, so there is no tie. Hits at or beyond
                // siblingDistance cannot change the outcome, so they are skipped before filtering.
                if (hit.distance >= siblingDistance)
                    continue;

                Collider candidate = hit.collider;

                if (!IsActiveSupport(candidate))
                    continue;

                if (hit.distance < externalDistance)
                {
                    if (candidate != externalCollider)
                        siblingDistance = externalDistance;

                    externalCollider = candidate;
                    externalDistance = hit.distance;
                }
                else if (candidate != externalCollider)
                {
                    siblingDistance = hit.distance;
                }
            }

            // Two different colliders at nearly the same distance make the landing point
            // ambiguous.
            if (externalCollider
                && Mathf.Approximately(siblingDistance, externalDistance))
            {
                throw new InvalidOperationException(
                    "PEAK's native " + Source.Id +
                    " Campfire ray has ambiguous external support collision.");
            }

            // With no live hit, the search falls back to inactive colliders under the frame's
            // parent; the activeInHierarchy test skips active ones, which are left to the cast
            // above. The ray is tested against each candidate's world bounds box rather than its
            // exact shape, and a second match throws.
            if (!externalCollider
                && Frame.parent != null)
            {
                foreach (Collider candidate
                         in Frame.parent.GetComponentsInChildren<Collider>(true))
                {
                    if (!candidate
                        || !candidate.enabled
                        || candidate.isTrigger
                        || candidate.attachedRigidbody
                        || candidate.gameObject.activeInHierarchy
                        || !NativePlacement.ActiveWithin(
                            candidate.transform, Frame.parent)
                        || candidate.gameObject.scene != Frame.gameObject.scene
                        || InsideAny(candidate.transform, authoredContainers)
                        || NativeCollision.IsGeneratedOutput(
                            Frame.parent, candidate.transform)
                        || (terrainMapMask
                            & (1 << candidate.gameObject.layer)) == 0
                        || !NativePlacement.CanCopyCollider(candidate)
                        || !NativePlacement.TryWorldBounds(
                            candidate, out Bounds candidateBounds)
                        || !Nonempty(candidateBounds)
                        || !candidateBounds.IntersectRay(
                            ray, out float distance)
                        || distance > rayLength)
                    {
                        continue;
                    }

                    if (externalCollider)
                    {
                        throw new InvalidOperationException(
                            "PEAK's native " + Source.Id +
                            " Campfire ray has ambiguous inactive external support collision.");
                    }

                    externalCollider = candidate;
                }
            }

            // The chosen collider must still be copyable with non-empty bounds before its
            // frame-relative path is recorded.
            if (!externalCollider
                || !NativePlacement.CanCopyCollider(externalCollider)
                || !NativePlacement.TryWorldBounds(
                    externalCollider, out Bounds bounds)
                || !Nonempty(bounds))
            {
                throw new InvalidOperationException(
                    "PEAK's native " + Source.Id +
                    " Campfire ray has no usable external static support collider.");
            }

            return new ExternalSupport(externalCollider, Frame);
        }

        // Returns null while the source collider is still active and unmoved
        // relative to its frame; otherwise builds a collider-only bridge along
        // its recorded transform path.
        private static Collider CopyExternal(
            ExternalSupport support,
            Transform parent)
        {
            // A source that has become a trigger, gained a rigidbody or can no longer be copied
            // throws.
            Collider source = support.Source;

            if (!source
                || source.isTrigger
                || source.attachedRigidbody
                || !NativePlacement.CanCopyCollider(source))
            {
                throw new InvalidOperationException(
                    "The native external campfire support collider is no longer usable.");
            }

            // The proxy root sits at identity under the container, so its matrix is the
            // container's. When it and the source's world matrix both match the recorded ones and
            // the source is active, the original is already in place.
            bool sameTransform =
                source.gameObject.activeInHierarchy
                && Same(parent.localToWorldMatrix, support.FrameMatrix)
                && Same(
                    source.transform.localToWorldMatrix,
                    support.SourceMatrix);

            if (sameTransform)
                return null;

            GameObject bridge = null;

            // Each step adds one hidden node under the previous one: first the head relative to
            // the proxy root, then the recorded local transforms down to the source. The last node
            // thus reproduces the source's placement relative to the frame, and only that node
            // gets the collider, layer and tag.
            foreach (LocalTransform transformStep in support.Transforms)
            {
                bridge = new GameObject(source.name)
                {
                    hideFlags = DefaultHideFlags
                };

                Transform node = bridge.transform;
                node.SetParent(parent, false);
                node.localPosition = transformStep.Position;
                node.localRotation = transformStep.Rotation;
                node.localScale = transformStep.Scale;
                parent = node;
            }

            if (!bridge)
            {
                throw new InvalidOperationException(
                    "The native external campfire support collider has no transform path.");
            }

            bridge.layer = source.gameObject.layer;
            bridge.tag = source.tag;

            Collider copy =
                NativePlacement.CopyCollider(source, bridge);

            copy.enabled = true;

            return copy;
        }

        /// <summary>
        /// Releases the exclusion if owned, destroys the whole proxy tree and resyncs physics so
        /// removed colliders stop answering queries; a second call only resyncs.
        /// </summary>
        public void Dispose()
        {
            ReleaseExclusion();

            if (root)
                UnityEngine.Object.DestroyImmediate(root);

            root = null;

            Physics.SyncTransforms();
        }

        /// <summary>
        /// Only the instance that set the static exclusion clears it, so a failed or disposed proxy
        /// never wipes another scope's state.
        /// </summary>
        private void ReleaseExclusion()
        {
            if (!ownsExclusion)
                return;

            activeExclusion = null;
            activeSpawnerRoot = null;
            ownsExclusion = false;
        }

        /// <summary>
        /// While a copy stands in for the external support, returns the original collider to
        /// spawners under the active spawner root; otherwise, or once released, returns null.
        /// </summary>
        internal static Collider ExcludedSupport(PropSpawner Spawner)
        {
            Transform root = activeSpawnerRoot;

            if (!activeExclusion
                || !root
                || !TransformOwnership.Contains(root, Spawner.transform))
            {
                return null;
            }

            return activeExclusion;
        }

        /// <summary>
        /// Recursively mirrors a transform and its ancestors up to the seeded container, reusing
        /// nodes already made so siblings share parents. Example: container/A/B first builds A'
        /// under the proxy root, then B' under A', and a later container/A/C reuses A'. A chain
        /// that reaches a parentless transform or leaves the container throws.
        /// </summary>
        private static Transform Mirror(
            Transform source,
            Transform container,
            IDictionary<Transform, Transform> mirrors)
        {
            if (mirrors.TryGetValue(source, out Transform existing))
                return existing;

            Transform sourceParent = source.parent;

            if (!sourceParent
                || (source != container && !source.IsChildOf(container)))
            {
                throw new InvalidOperationException(
                    "Native Terrain/Map collision left its placed container.");
            }

            Transform parent =
                Mirror(sourceParent, container, mirrors);

            GameObject node = new GameObject(source.name)
            {
                hideFlags = DefaultHideFlags
            };

            node.layer = source.gameObject.layer;
            node.tag = source.tag;

            Transform result = node.transform;
            result.SetParent(parent, false);
            result.localPosition = source.localPosition;
            result.localRotation = source.localRotation;
            result.localScale = source.localScale;
            mirrors.Add(source, result);

            return result;
        }

        /// <summary>
        /// True when the spawner's effective props include at least one prop with a Campfire
        /// component anywhere in it, inactive children included; null or empty props give false.
        /// </summary>
        private static bool SpawnsCampfire(PropSpawner spawner)
        {
            GameObject[] props =
                NativePrefabContracts.EffectiveProps(spawner);

            if (props == null || props.Length <= 0)
                return false;

            foreach (GameObject prop in props)
            {
                if (prop
                    && prop.GetComponentInChildren<global::Campfire>(true))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when TransformOwnership.Contains places the value under any of the roots; an empty
        /// collection gives false.
        /// </summary>
        private static bool InsideAny(
            Transform value,
            IReadOnlyCollection<Transform> roots)
        {
            foreach (Transform item in roots)
            {
                if (TransformOwnership.Contains(item, value))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A box counts if any axis has positive extent, so a flat plane collider with zero height
        /// still passes and only a point-sized box fails.
        /// </summary>
        private static bool Nonempty(Bounds value)
        {
            Vector3 extents = value.extents;

            return extents.x > 0.0f
                || extents.y > 0.0f
                || extents.z > 0.0f;
        }

        /// <summary>
        /// Requires finite position, rotation and scale with no zero scale axis, because a zero
        /// axis would collapse the node.
        /// </summary>
        private static bool Usable(
            Vector3 position,
            Quaternion rotation,
            Vector3 scale)
        {
            return UnityValueContract.Finite(position)
                && UnityValueContract.Finite(rotation)
                && UnityValueContract.Finite(scale)
                && scale.x != 0.0f
                && scale.y != 0.0f
                && scale.z != 0.0f;
        }

        /// <summary>
        /// Compares all 16 entries with Mathf.Approximately after adding twice their column's
        /// magnitude, which keeps every sum away from zero, so small float drift between
        /// recomputed matrices does not count as a difference.
        /// </summary>
        private static bool Same(Matrix4x4 left, Matrix4x4 right)
        {
            for (int index = 0; index < 16; index++)
            {
                // Unity's single-index accessor is column-major, so index / 4 is the entry's
                // column. Example: entries 0 and 0.000001 in a column of magnitude 1 become 2 and
                // 2.000001, which Approximately treats as equal, while 0 and 0.000001 compared
                // directly would differ.
                float offset = 2f * Mathf.Max(
                    left.GetColumn(index / 4).magnitude,
                    right.GetColumn(index / 4).magnitude);

                if (!Mathf.Approximately(
                        left[index] + offset,
                        right[index] + offset))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// One step of the recorded path: the position, rotation and scale given to a new node
        /// under the previous one.
        /// </summary>
        internal readonly struct LocalTransform
        {
            internal LocalTransform(
                Vector3 position,
                Quaternion rotation,
                Vector3 scale)
            {
                Position = position;
                Rotation = rotation;
                Scale = scale;
            }

            internal Vector3 Position { get; }
            internal Quaternion Rotation { get; }
            internal Vector3 Scale { get; }
        }

        /// <summary>
        /// Snapshot of the chosen support: the collider, the frame's and the collider's world
        /// matrices for CopyExternal's unmoved test, and a path that rebuilds the collider's
        /// placement in frame space.
        /// </summary>
        internal readonly struct ExternalSupport
        {
            /// <summary>
            /// Walks up from the collider and tests whether each node's matrix in frame space
            /// splits cleanly into position, rotation and scale. Nodes with shear, a zero axis or
            /// non-finite parts are skipped, and the walk climbs. The first clean node becomes the
            /// path's head, followed by the local transforms of the nodes below it down to the
            /// collider; if no node up to the scene root is clean, construction throws.
            /// </summary>
            internal ExternalSupport(
                Collider source,
                Transform frame)
            {
                Source = source;
                FrameMatrix = frame.localToWorldMatrix;
                SourceMatrix = source.transform.localToWorldMatrix;

                List<Transform> path = new List<Transform>();

                for (Transform node = source.transform;
                     node;
                     node = node.parent)
                {
                    path.Add(node);

                    Matrix4x4 relative =
                        frame.worldToLocalMatrix * node.localToWorldMatrix;
                    Vector3 position = relative.GetColumn(3);
                    Quaternion rotation = relative.rotation;
                    Vector3 scale = relative.lossyScale;

                    if (!Usable(position, rotation, scale)
                        || !Same(
                            relative,
                            Matrix4x4.TRS(
                                position, rotation, scale)))
                    {
                        continue;
                    }

                    // Example: for path [S, P, G] with G clean, the array holds G in frame space,
                    // then P's local transform, then S's; if S itself is clean, it holds only S in
                    // frame space.
                    LocalTransform[] transforms =
                        new LocalTransform[path.Count];

                    transforms[0] = new LocalTransform(
                        position, rotation, scale);

                    for (int index = path.Count - 2;
                         index >= 0;
                         index--)
                    {
                        Transform item = path[index];

                        // Nodes below the head are replayed with their own local transforms, so
                        // one unusable node throws rather than moving to a higher head.
                        if (!Usable(
                                item.localPosition,
                                item.localRotation,
                                item.localScale))
                        {
                            throw new InvalidOperationException(
                                "The native external campfire support collider has an invalid transform.");
                        }

                        transforms[
                            path.Count - index - 1] =
                            new LocalTransform(
                                item.localPosition,
                                item.localRotation,
                                item.localScale);
                    }

                    Transforms = transforms;
                    return;
                }

                throw new InvalidOperationException(
                    "The native external campfire support collider cannot be represented in its segment frame.");
            }

            internal Collider Source { get; }
            internal Matrix4x4 FrameMatrix { get; }
            internal Matrix4x4 SourceMatrix { get; }
            internal LocalTransform[] Transforms { get; }
        }
    }
}
