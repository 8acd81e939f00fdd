/*
 * Scopes PropSpawner placement to one active generation lease and patches PropSpawner with Harmony
 * so that, while the lease is held, its work is measured against the generation's own geometry and
 * frame. EnterGeneration stores the lease in ActiveGeneration, and disposing it clears that slot.
 * Each entry point reads the slot, so calls made without a lease either fall through to the
 * unpatched behaviour or throw. Point line checks in GetRandomPoint are rerouted through a filter
 * that keeps only colliders the lease's collision roots and registered supports accept, and a
 * fixed tie-break order picks among hits at equal distance. The SpawnNew iterator is rewritten to
 * yield after a failed attempt once a time slice has run out, and the height, Perlin and light
 * constraints are evaluated in the placement frame's coordinates.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class NativePropSpawnerGeneration
    {
        /// <summary>
        /// The one lease in force: set by EnterGeneration and cleared by Generation.Dispose. It is
        /// null whenever no generation is running, and the patches take that as the signal to leave
        /// PropSpawner unchanged.
        /// </summary>
        private static Generation ActiveGeneration;
        /// <summary>
        /// Validates a placement hit and returns nothing. It throws unless the lease is current,
        /// the spawner lies under a feature root, and the hit has a live, non-trigger collider that
        /// TryOwnOccurrenceSupport accepts. AllowFixtures is left at false here, unlike
        /// TraceFlowSurface, so fixture colliders are refused.
        /// </summary>
        internal static void RequireMountedToolHit(Transform Spawner, RaycastHit Hit)
        {
            // Each of these entry points needs the lease; without one they throw instead of
            // falling back.
            var generation = ActiveGeneration
                ?? throw new System.InvalidOperationException("Mounted tool placement requires the current generation lease.");
            // RequireCurrent runs before any ownership test, so a stale or replaced lease fails
            // with the cancellation error rather than a placement error.
            generation.RequireCurrent();
            if (!generation.Owns(Spawner)
                || !Hit.collider
                || Hit.collider.isTrigger)
            {
                throw new System.InvalidOperationException("Mounted tool placement requires an owned terrain hit.");
            }
            // The collision root and external-support flag come from the spawner.
            // TryOwnOccurrenceSupport compares the collider against the root it lies under itself
            // and falls back to this root only when it lies under none.
            var collisionRoot = generation.ResolveCollisionRoot(Spawner, out var externalSupport);
            if (!generation.TryOwnOccurrenceSupport(
                    collisionRoot,
                    externalSupport,
                    Hit.collider,
                    out _,
                    out _))
            {
                throw new System.InvalidOperationException("Mounted tool placement cannot attach to foreign or dynamic support.");
            }
        }
        /// <summary>
        /// Casts a zero-radius ray from From to To and returns the preferred accepted hit. It
        /// returns a default hit with a null collider when the segment has no length or nothing
        /// qualifies. When two hits tie fully under CompareOwnedHits, the one seen first is kept.
        /// </summary>
        internal static RaycastHit TraceFlowSurface(
            Transform Source,
            Vector3 From,
            Vector3 To,
            HelperFunctions.LayerType LayerType,
            float Radius,
            QueryTriggerInteraction TriggerInteraction)
        {
            var generation = ActiveGeneration
                ?? throw new System.InvalidOperationException("Native flow tracing has no generation lease.");
            generation.RequireCurrent();
            // Only point rays are supported: any nonzero radius, however small, throws rather than
            // falling back.
            if (!generation.Owns(Source) || Radius != 0.0f)
                throw new System.InvalidOperationException("Native flow tracing requires an owned point-ray source.");
            var delta = To - From;
            var distance = delta.magnitude;
            // A zero-length segment has no direction to cast along, so it reports a miss. The
            // default RaycastHit has a null collider, which callers read as no hit.
            if (distance <= 0.0f) return default;
            var collisionRoot = generation.ResolveCollisionRoot(Source, out var externalSupport);
            int count;
            RaycastHit[] buffer;
            // RaycastNonAlloc reports at most as many hits as the buffer holds, so a full buffer
            // may mean hits were dropped. The buffer then doubles and the ray is cast again, until
            // the count comes back below the length. For example, a 64-slot buffer that returns 64
            // grows to 128 and the cast repeats. A buffer already at the maximum that still fills
            // throws.
            while (true)
            {
                // Read inside the loop because GrowLineCheckHits replaces the array on each pass.
                buffer = generation.LineCheckHits;
                count = Physics.RaycastNonAlloc(
                    new Ray(From, delta),
                    buffer,
                    distance,
                    HelperFunctions.GetMask(LayerType).value,
                    TriggerInteraction);
                if (count < buffer.Length) break;
                if (!generation.GrowLineCheckHits())
                    throw new System.InvalidOperationException("A native flow ray reached its 65536-hit limit.");
            }
            // choiceRank and choiceOwner keep the rank and owner of the hit held in nearest, so
            // later comparisons need not classify it again.
            var nearest = default(RaycastHit);
            var choiceRank = -1;
            Transform choiceOwner = null;
            for (var index = 0; index < count; index++)
            {
                var hit = buffer[index];
                var collider = hit.collider;
                // && binds tighter than ||, so a hit is skipped for any one of these: no collider;
                // a collider owned by a flow producer of this same Source; a collider
                // TryOwnOccurrenceSupport rejects, with fixtures allowed; or, once a pick exists,
                // a hit that CompareOwnedHits does not rank strictly ahead of it.
                if (!collider || NativeFlowRuntime.TryGetOwner(
                        collider.transform,
                        out var producer)
                    && producer.SourceTransform == Source
                    || !generation.TryOwnOccurrenceSupport(
                        collisionRoot,
                        externalSupport,
                        collider,
                        out var rank,
                        out var owner,
                        true)
                    || nearest.collider
                    && CompareOwnedHits(
                        generation,
                        hit,
                        rank,
                        owner,
                        nearest,
                        choiceRank,
                        choiceOwner) >= 0)
                    continue;
                nearest = hit;
                choiceRank = rank;
                choiceOwner = owner;
            }
            return nearest;
        }
        /// <summary>
        /// Opens the lease. Only one generation may be active, so a second call before the first is
        /// disposed throws. The returned object is the Generation itself; disposing it clears
        /// ActiveGeneration and the collider cache, and the patches then fall back to the unpatched
        /// behaviour.
        /// </summary>
        internal static System.IDisposable EnterGeneration(
            NativeFeatureGeneration.FeatureRoots FeatureRoots,
            NativeFeatureGeneration.FeatureRoots CollisionRoots,
            PlacementFrame PlacementFrame,
            bool NoSkyProps,
            System.Func<bool> IsCancellationRequested,
            System.Action RequireCurrentGeneration)
        {
            if (ActiveGeneration != null)
                throw new System.InvalidOperationException("Native PropSpawner generation was entered more than once.");
            var generation = new Generation(
                FeatureRoots,
                CollisionRoots,
                PlacementFrame,
                NoSkyProps,
                IsCancellationRequested,
                RequireCurrentGeneration);
            // The patches see the lease as soon as this assignment runs. A constructor that throws
            // on a null argument leaves the slot empty.
            ActiveGeneration = generation;
            return generation;
        }
        /// <summary>
        /// Checks that the lease is still current, then forwards the registration. The Generation
        /// enforces the once-per-lease rule and the validity of each collider.
        /// </summary>
        internal static void RegisterExternalSupports(
            Transform SpawnerRoot,
            Transform ProxyRoot,
            Collider OccurrenceSupport,
            IReadOnlyList<Collider> SpawnerSupports)
        {
            var generation = ActiveGeneration
                ?? throw new System.InvalidOperationException("Native external collision has no generation lease.");
            generation.RequireCurrent();
            generation.RegisterExternalSupports(SpawnerRoot, ProxyRoot, OccurrenceSupport, SpawnerSupports);
        }
        /// <summary>
        /// Stands in for HelperFunctions.LineCheck inside GetRandomPoint, taking the spawner as a
        /// sixth argument that the transpiler pushes. Non-point rays, and spawners that are neither
        /// owned by the lease nor given an excluded support, go to the unpatched LineCheck. Every
        /// other case is decided by FilterLineCheck.
        /// </summary>
        private static RaycastHit LineCheckForNativePropSpawner(
            Vector3 From,
            Vector3 To,
            HelperFunctions.LayerType LayerType,
            float Radius,
            QueryTriggerInteraction TriggerInteraction,
            PropSpawner Spawner)
        {
            if (Radius != 0.0f) return HelperFunctions.LineCheck(From, To, LayerType, Radius, TriggerInteraction);
            var generation = ActiveGeneration;
            // The parent search for JalletixEntityZoneAuthoring runs only when a lease exists,
            // because && stops at the null check.
            var entityZone = generation != null && Spawner.GetComponentInParent<JalletixEntityZoneAuthoring>();
            // A spawner counts as owned only while the lease is not cancelled and the spawner lies
            // under a feature root. In addition, either NoSkyProps must be set or the spawner must
            // sit inside an entity zone. A cancelled lease therefore sends owned spawners back to
            // unfiltered checks unless they have an excluded support.
            var owned = generation != null
                && !generation.Cancelled
                && (generation.NoSkyProps || entityZone)
                && generation.Owns(Spawner.transform);
            var excluded = NativeTerrainMapProxy.ExcludedSupport(Spawner);
            if (!owned && !excluded) return HelperFunctions.LineCheck(From, To, LayerType, Radius, TriggerInteraction);
            // An excluded support with no lease reaches this point and throws, because
            // FilterLineCheck needs the generation's hit buffer.
            if (generation == null)
                throw new System.InvalidOperationException("Native line-check filtering lost its generation lease.");
            return FilterLineCheck(generation, Spawner, owned, From, To, LayerType, TriggerInteraction, excluded, entityZone);
        }
        /// <summary>
        /// Casts the whole segment into the generation's growable buffer and drops null and
        /// excluded colliders. With OwnedOnly false, which happens when only an excluded support
        /// applies, it keeps the plain nearest hit. Otherwise it keeps the hit CompareOwnedHits
        /// ranks first among colliders the lease accepts. Entity-zone spawners use
        /// TryOwnOccurrenceSupport, which accepts colliders under any collision root. Other
        /// spawners use TryOwn, which accepts only their own root's colliders and registered
        /// supports. Neither path allows fixtures.
        /// </summary>
        private static RaycastHit FilterLineCheck(
            Generation Generation,
            PropSpawner Spawner,
            bool OwnedOnly,
            Vector3 From,
            Vector3 To,
            HelperFunctions.LayerType LayerType,
            QueryTriggerInteraction TriggerInteraction,
            Collider Excluded,
            bool EntityZone)
        {
            var filtered = default(RaycastHit);
            var distance = (To - From).magnitude;
            // A zero-length segment returns the default hit, with a null collider, before any cast
            // is made.
            if (distance <= 0.0f) return filtered;
            int count;
            while (true)
            {
                var buffer = Generation.LineCheckHits;
                count = Physics.RaycastNonAlloc(
                    new Ray(From, To - From),
                    buffer,
                    distance,
                    HelperFunctions.GetMask(LayerType).value,
                    TriggerInteraction);
                if (count < buffer.Length) break;
                if (!Generation.GrowLineCheckHits())
                    throw new System.InvalidOperationException("A native prop ray reached its 65536-hit limit.");
            }
            // Read after the loop so that it is the array the final cast filled, even if the loop
            // grew it.
            var hits = Generation.LineCheckHits;
            var externalSupport = false;
            // The collision root is needed only for ownership checks. In the excluded-only path it
            // stays null and is never read.
            var collisionRoot = OwnedOnly
                ? Generation.ResolveCollisionRoot(Spawner.transform, out externalSupport)
                : null;
            var choiceRank = -1;
            Transform choiceOwner = null;
            // Kept as a nullable id, so when there is no excluded collider the comparison is false
            // for every real instance id.
            int? excludedId = Excluded ? Excluded.GetInstanceID() : null;
            for (var index = 0; index < count; index++)
            {
                var hit = hits[index];
                var collider = hit.collider;
                if (!collider || collider.GetInstanceID() == excludedId) continue;
                // Spawners that are not owned lose only the excluded collider. The rest are picked
                // by raw distance, and with a strict < the earlier buffer entry wins a distance
                // tie.
                if (!OwnedOnly)
                {
                    if (!filtered.collider || hit.distance < filtered.distance) filtered = hit;
                    continue;
                }
                if (!(EntityZone
                        ? Generation.TryOwnOccurrenceSupport(
                            collisionRoot,
                            externalSupport,
                            collider,
                            out var rank,
                            out var owner)
                        : Generation.TryOwn(
                            collisionRoot,
                            externalSupport,
                            collider,
                            out rank,
                            out owner)))
                    continue;
                // A hit replaces the current pick only when it compares strictly smaller, so among
                // hits with identical keys the earliest buffer entry stays.
                if (!filtered.collider
                    || CompareOwnedHits(
                        Generation,
                        hit,
                        rank,
                        owner,
                        filtered,
                        choiceRank,
                        choiceOwner) < 0)
                {
                    filtered = hit;
                    choiceRank = rank;
                    choiceOwner = owner;
                }
            }
            return filtered;
        }
        /// <summary>
        /// Total order for choosing among accepted hits; a negative result means Left is preferred.
        /// The keys, in turn: distance; classification rank, lower first, so the occurrence support
        /// (rank equal to the root count) beats any spawner support (ranked above it); hierarchy
        /// position under Left's owner; component order on one GameObject; triangle index; then hit
        /// point and normal, compared by x, y, z. RaycastNonAlloc returns hits in no set order, so
        /// this makes the choice independent of that order.
        /// </summary>
        private static int CompareOwnedHits(
            Generation Generation,
            RaycastHit Left,
            int LeftRank,
            Transform LeftOwner,
            RaycastHit Right,
            int RightRank,
            Transform RightOwner)
        {
            int comparison = Left.distance.CompareTo(Right.distance);
            if (comparison != 0) return comparison;
            comparison = LeftRank.CompareTo(RightRank);
            if (comparison != 0) return comparison;
            // Reached only when distance and rank are equal. Left's owner serves as the shared
            // root, and Depth throws if either collider transform does not lie under it.
            comparison = CompareTransformPaths(LeftOwner, Left.collider.transform, Right.collider.transform);
            if (comparison != 0) return comparison;
            // CompareTransformPaths returns 0 only for the same transform, so this step separates
            // two colliders on one GameObject.
            comparison = Generation.CompareComponents(Left.collider, Right.collider);
            if (comparison != 0) return comparison;
            comparison = Left.triangleIndex.CompareTo(Right.triangleIndex);
            if (comparison != 0) return comparison;
            comparison = Compare(Left.point, Right.point);
            return comparison != 0
                ? comparison
                : Compare(Left.normal, Right.normal);
        }
        /// <summary>
        /// Orders two transforms under Root by hierarchy: an ancestor comes before its descendant.
        /// Otherwise their branches just below the closest shared ancestor decide, by sibling
        /// index. For example, with Left at Root/A/B and Right at Root/C, Left is lifted to A at
        /// depth 1; both then have parent Root, and the result compares A's sibling index with C's.
        /// </summary>
        private static int CompareTransformPaths(Transform Root, Transform Left, Transform Right)
        {
            if (Left.GetInstanceID() == Right.GetInstanceID()) return 0;
            var leftDepth = Depth(Root, Left);
            var rightDepth = Depth(Root, Right);
            var leftAncestor = Left;
            var rightAncestor = Right;
            // Lifts the deeper side until the depths match. If Left's ancestor meets Right on the
            // way, Right is Left's ancestor, so Left sorts after it and 1 is returned.
            while (leftDepth > rightDepth)
            {
                leftAncestor = leftAncestor.parent;
                leftDepth--;
                if (leftAncestor.GetInstanceID() == rightAncestor.GetInstanceID())
                    return 1;
            }
            // Mirror case: meeting Left means Left is Right's ancestor, so Left sorts first and -1
            // is returned.
            while (rightDepth > leftDepth)
            {
                rightAncestor = rightAncestor.parent;
                rightDepth--;
                if (leftAncestor.GetInstanceID() == rightAncestor.GetInstanceID())
                    return -1;
            }
            // The two transforms are now at equal depth and distinct, so both climb in step until
            // they are siblings. The loop ends at the latest when both parents are Root.
            while (leftAncestor.parent.GetInstanceID()
                   != rightAncestor.parent.GetInstanceID())
            {
                leftAncestor = leftAncestor.parent;
                rightAncestor = rightAncestor.parent;
            }
            return leftAncestor.GetSiblingIndex()
                .CompareTo(rightAncestor.GetSiblingIndex());
        }
        /// <summary>
        /// Counts parent steps from Value up to Root, giving 0 when Value is Root. Running past the
        /// top of the hierarchy without meeting Root throws.
        /// </summary>
        private static int Depth(Transform Root, Transform Value)
        {
            var result = 0;
            var rootId = Root.GetInstanceID();
            while (Value.GetInstanceID() != rootId)
            {
                Value = Value.parent
                    ?? throw new System.InvalidOperationException("A native line-check collider left its generation root.");
                result++;
            }
            return result;
        }
        /// <summary>
        /// Lexicographic order on x, then y, then z; used only for the final tie-breaks between
        /// hits.
        /// </summary>
        private static int Compare(Vector3 Left, Vector3 Right)
        {
            var comparison = Left.x.CompareTo(Right.x);
            if (comparison != 0) return comparison;
            comparison = Left.y.CompareTo(Right.y);
            return comparison != 0
                ? comparison
                : Left.z.CompareTo(Right.z);
        }
        /// <summary>
        /// Called from the patched SpawnNew with the flag RefreshNativeSpawnerSlice returned on
        /// entry to MoveNext. It reports expiry only for spawners the lease owns, and returns false
        /// whenever there is no lease.
        /// </summary>
        private static bool NativeSpawnerSliceExpired(bool SlicesNativeSpawner)
            => SlicesNativeSpawner && ActiveGeneration?.SliceExpired() == true;
        /// <summary>
        /// Injected at the start of every MoveNext. For a spawner under a feature root, it restarts
        /// the slice clock and returns true, and the iterator keeps that value in a local for later
        /// expiry checks. Unowned spawners, and runs without a lease, get false and leave the clock
        /// alone.
        /// </summary>
        private static bool RefreshNativeSpawnerSlice(PropSpawner Spawner)
        {
            var generation = ActiveGeneration;
            if (generation == null || !generation.Owns(Spawner.transform)) return false;
            generation.RefreshSlice();
            return true;
        }
        /// <summary>
        /// Resolved while the class initialises. A missing TryToSpawn(int) throws at that point, so
        /// the first use of any member of this class fails with a TypeInitializationException.
        /// </summary>
        private static readonly System.Reflection.MethodInfo TryToSpawnMethod
            = AccessTools.DeclaredMethod(typeof(PropSpawner), "TryToSpawn", new[] { typeof(int) })
                ?? throw new System.MissingMethodException(typeof(PropSpawner).FullName, "TryToSpawn");
        /// <summary>
        /// The delegate's parameter list selects the five-argument LineCheck overload, whose call
        /// sites the GetRandomPoint transpiler looks for.
        /// </summary>
        private static readonly System.Reflection.MethodInfo NativeLineCheckMethod
            = new System.Func<Vector3, Vector3, HelperFunctions.LayerType, float, QueryTriggerInteraction, RaycastHit>(HelperFunctions.LineCheck).Method;
        /// <summary>
        /// Keys the classification cache by object identity: lookups use reference equality and the
        /// runtime hash, not UnityEngine.Object's overridden equality.
        /// </summary>
        private sealed class ColliderReferenceComparer : IEqualityComparer<Collider>
        {
            internal static ColliderReferenceComparer Instance { get; }
                = new();
            public bool Equals(Collider Left, Collider Right) => ReferenceEquals(Left, Right);
            public int GetHashCode(Collider Value)
                => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Value);
        }
        /// <summary>
        /// Cached verdict for one collider. Owner is null and Rank is -1 exactly when Scope is
        /// Rejected. Otherwise Owner is the collision root, or the collider's own transform for the
        /// two support scopes.
        /// </summary>
        private readonly struct ColliderClassification
        {
            internal ColliderClassification(Transform Owner, int Rank, ColliderScope Scope)
            {
                this.Owner = Owner;
                this.Rank = Rank;
                this.Scope = Scope;
            }
            internal Transform Owner { get; }
            internal int Rank { get; }
            internal ColliderScope Scope { get; }
        }
        /// <summary>
        /// Records why a collider was accepted. TryOwn maps each scope to its own authorization
        /// rule at lookup time.
        /// </summary>
        private enum ColliderScope : byte
        {
            Rejected,
            CollisionRoot,
            CollisionFixture,
            OccurrenceSupport,
            SpawnerSupport
        }
        /// <summary>
        /// Holds the state of one lease: the feature and collision roots, the placement frame, the
        /// cancellation and currency callbacks, the optional external supports, a per-collider
        /// classification cache, the reusable hit and component buffers, and the start time of the
        /// current work slice. EnterGeneration returns it as the IDisposable, and RequireCurrent
        /// compares it against ActiveGeneration.
        /// </summary>
        private sealed class Generation : System.IDisposable
        {
            private readonly NativeFeatureGeneration.FeatureRoots Roots;
            private readonly NativeFeatureGeneration.FeatureRoots CollisionRoots;
            private readonly System.Func<bool> CancellationRequestedCapability;
            private readonly System.Action RequireCurrentGeneration;
            /// <summary>
            /// The four support fields are set together by RegisterExternalSupports and stay unset
            /// until then. Any one of them being set marks the registration as done.
            /// </summary>
            private Transform SpawnerSupportRoot;
            private Transform ProxyRoot;
            private int? OccurrenceSupportId;
            /// <summary>
            /// Instance ids of the spawner supports in registration order. A support's index here
            /// becomes its rank offset above the occurrence support.
            /// </summary>
            private int[] SpawnerSupportIds;
            /// <summary>
            /// Classification per collider, computed once per lease. It is cleared when supports
            /// are registered, because those ids change which scope a collider falls into.
            /// Authorization against a particular spawner root is rechecked on each lookup, so one
            /// entry serves every spawner.
            /// </summary>
            private readonly Dictionary<Collider, ColliderClassification> ColliderClassifications
                = new(ColliderReferenceComparer.Instance);
            /// <summary>
            /// Shared by every ray query under this lease. Each query reads its hits before another
            /// query can refill the array.
            /// </summary>
            private RaycastHit[] LineCheckBuffer;
            private List<Collider> ComponentColliders;
            /// <summary>
            /// Holds realtimeSinceStartup from construction or from the last RefreshSlice;
            /// SliceExpired measures from this value.
            /// </summary>
            private float GenerationSliceStarted;
            /// <summary>
            /// Throws ArgumentNullException for null roots or callbacks. The slice clock starts at
            /// construction.
            /// </summary>
            internal Generation(
                NativeFeatureGeneration.FeatureRoots FeatureRoots,
                NativeFeatureGeneration.FeatureRoots CollisionRoots,
                PlacementFrame PlacementFrame,
                bool NoSkyProps,
                System.Func<bool> IsCancellationRequested,
                System.Action RequireCurrent)
            {
                Roots = FeatureRoots
                    ?? throw new System.ArgumentNullException(nameof(FeatureRoots));
                this.CollisionRoots = CollisionRoots
                    ?? throw new System.ArgumentNullException(nameof(CollisionRoots));
                CancellationRequestedCapability = IsCancellationRequested
                    ?? throw new System.ArgumentNullException(nameof(IsCancellationRequested));
                RequireCurrentGeneration = RequireCurrent
                    ?? throw new System.ArgumentNullException(nameof(RequireCurrent));
                Placement = PlacementFrame;
                this.NoSkyProps = NoSkyProps;
                GenerationSliceStarted = Time.realtimeSinceStartup;
            }
            internal PlacementFrame Placement { get; }
            internal bool NoSkyProps { get; }
            /// <summary>
            /// Calls the cancellation callback on every read, so the answer can change during the
            /// lease.
            /// </summary>
            internal bool Cancelled => CancellationRequestedCapability();
            /// <summary>
            /// Ownership means lying under some feature root in Roots, which are separate from the
            /// collision roots used to authorize hits.
            /// </summary>
            internal bool Owns(Transform Candidate) => Roots.DeepestRoot(Candidate, out _) != null;
            /// <summary>
            /// Allocated on first use with NativeCollision.InitialQueryHits slots.
            /// </summary>
            internal RaycastHit[] LineCheckHits
                => LineCheckBuffer ??= new RaycastHit[NativeCollision.InitialQueryHits];
            /// <summary>
            /// Doubles the buffer, capped at MaximumQueryHits, and returns false once the buffer is
            /// already at that size. The old hits are not copied, so callers cast again after a
            /// true result.
            /// </summary>
            internal bool GrowLineCheckHits()
            {
                var current = LineCheckHits;
                if (current.Length >= NativeCollision.MaximumQueryHits) return false;
                LineCheckBuffer = new RaycastHit[System.Math.Min(
                    current.Length * 2,
                    NativeCollision.MaximumQueryHits)];
                return true;
            }
            /// <summary>
            /// Allows one registration per lease. It throws when any support field is already set,
            /// when SpawnerRoot lies under no collision root, or when ProxyRoot or
            /// OccurrenceSupport is missing or destroyed. It also throws when a spawner support is
            /// missing, equals the occurrence support, or appears twice. Fields change only after
            /// every check passes, so a rejected call leaves the lease as it was.
            /// </summary>
            internal void RegisterExternalSupports(
                Transform SpawnerRoot,
                Transform ProxyRoot,
                Collider OccurrenceSupport,
                IReadOnlyList<Collider> SpawnerSupports)
            {
                if (SpawnerSupportRoot || this.ProxyRoot
                    || OccurrenceSupportId.HasValue || SpawnerSupportIds != null)
                {
                    throw new System.InvalidOperationException("Native external collision was registered more than once.");
                }
                if (CollisionRoots.DeepestRoot(SpawnerRoot, out _) == null)
                {
                    throw new System.InvalidOperationException("Native external collision belongs to a foreign collision root.");
                }
                if (!ProxyRoot || !OccurrenceSupport)
                {
                    throw new System.InvalidOperationException("Native external collision registration is invalid.");
                }
                var occurrenceId = OccurrenceSupport.GetInstanceID();
                // Duplicates are found by a linear scan of the ids accepted so far, so the cost
                // grows with the square of the list length. An empty list is allowed and registers
                // no spawner supports.
                var supportIds = new int[SpawnerSupports.Count];
                var supportCount = 0;
                foreach (var support in SpawnerSupports)
                {
                    if (!support)
                    {
                        throw new System.InvalidOperationException("Native external collision registration is invalid.");
                    }
                    var supportId = support.GetInstanceID();
                    if (supportId == occurrenceId)
                    {
                        throw new System.InvalidOperationException("Native external collision registration is invalid.");
                    }
                    for (var index = 0; index < supportCount; index++)
                    {
                        if (supportIds[index] != supportId)
                            continue;
                        throw new System.InvalidOperationException("Native external collision registration is invalid.");
                    }
                    supportIds[supportCount++] = supportId;
                }
                // Cached verdicts were made without these ids, so they are dropped before the new
                // supports take effect.
                ColliderClassifications.Clear();
                SpawnerSupportRoot = SpawnerRoot;
                this.ProxyRoot = ProxyRoot;
                OccurrenceSupportId = occurrenceId;
                SpawnerSupportIds = supportIds;
            }
            /// <summary>
            /// Returns the deepest collision root containing the spawner and throws if there is
            /// none. UsesExternalSupport is true only when a support root is registered and
            /// contains the spawner.
            /// </summary>
            internal Transform ResolveCollisionRoot(Transform Spawner, out bool UsesExternalSupport)
            {
                var root = CollisionRoots.DeepestRoot(Spawner, out _)
                    ?? throw new System.InvalidOperationException("A native PropSpawner has no declared collision root.");
                var supportRoot = SpawnerSupportRoot;
                UsesExternalSupport = supportRoot && TransformOwnership.Contains(supportRoot, Spawner);
                return root;
            }
            /// <summary>
            /// Decides whether a hit collider counts for a spawner with the given collision root.
            /// The collider is classified once and cached, and the verdict then depends on scope. A
            /// collision-root collider must belong to the spawner's root. A fixture must too, and
            /// also needs AllowFixtures. The occurrence support is always accepted, and spawner
            /// supports only when the spawner uses external support. Rank and Owner are set even
            /// when the answer is false.
            /// </summary>
            internal bool TryOwn(
                Transform SpawnerCollisionRoot,
                bool SpawnerUsesExternalSupport,
                Collider Collider,
                out int Rank,
                out Transform Owner,
                bool AllowFixtures = false)
            {
                // A missing or destroyed collider is rejected without touching the cache.
                if (!Collider)
                {
                    Rank = -1;
                    Owner = null;
                    return false;
                }
                if (!ColliderClassifications.TryGetValue(Collider, out var classification))
                {
                    var owner = Collider.transform;
                    // Anything with a rigidbody, or under one of these authoring components
                    // whether active or not, is rejected outright. This test runs before the
                    // support checks, so even a registered support with such a component does not
                    // count.
                    if (Collider.attachedRigidbody
                        || owner.GetComponentInParent<JalletixBreakablePropAuthoring>(true)
                        || owner.GetComponentInParent<JalletixSwingingPropAuthoring>(true)
                        || owner.GetComponentInParent<JalletixVineAuthoring>(true)
                        || owner.GetComponentInParent<JalletixRestPointAuthoring>(true)
                        || owner.GetComponentInParent<JalletixHangingRopeAuthoring>(true))
                    {
                        classification = new ColliderClassification(
                            null,
                            -1,
                            ColliderScope.Rejected);
                    }
                    else
                    {
                        var colliderId = Collider.GetInstanceID();
                        // Support ids are checked before the proxy root, so registered supports
                        // are accepted even when they sit under ProxyRoot. Before registration
                        // OccurrenceSupportId is null and this test is false. Support ranks start
                        // after the collision roots: with 3 roots, the occurrence support gets
                        // rank 3 and the first spawner support rank 4.
                        if (OccurrenceSupportId == colliderId)
                        {
                            classification = new ColliderClassification(
                                owner,
                                CollisionRoots.Count,
                                ColliderScope.OccurrenceSupport);
                        }
                        else if (TryGetSupportRank(colliderId, out var supportRank))
                        {
                            classification = new ColliderClassification(
                                owner,
                                CollisionRoots.Count + 1 + supportRank,
                                ColliderScope.SpawnerSupport);
                        }
                        else if (ProxyRoot && TransformOwnership.Contains(ProxyRoot, owner))
                        {
                            classification = new ColliderClassification(
                                null,
                                -1,
                                ColliderScope.Rejected);
                        }
                        else
                        {
                            // A collider under a collision root is a fixture when one of the
                            // listed components sits on its transform or on any ancestor up to
                            // that root. A collider outside every root is rejected.
                            var root = CollisionRoots.DeepestRoot(owner, out var rank);
                            if (root && IsFixture(owner, root))
                            {
                                classification = new ColliderClassification(
                                    root,
                                    rank,
                                    ColliderScope.CollisionFixture);
                            }
                            else
                            {
                                classification = root
                                    ? new ColliderClassification(root, rank, ColliderScope.CollisionRoot)
                                    : new ColliderClassification(
                                        null,
                                        -1,
                                        ColliderScope.Rejected);
                            }
                        }
                    }
                    ColliderClassifications.Add(Collider, classification);
                }
                Rank = classification.Rank;
                Owner = classification.Owner;
                // Rejected entries have a null owner and stop here, so the switch sees only
                // accepted scopes.
                if (!Owner) return false;
                return classification.Scope switch
                {
                    ColliderScope.CollisionRoot => Owner.GetInstanceID()
                        == SpawnerCollisionRoot.GetInstanceID(),
                    ColliderScope.CollisionFixture => AllowFixtures
                        && Owner.GetInstanceID()
                            == SpawnerCollisionRoot.GetInstanceID(),
                    ColliderScope.OccurrenceSupport => true,
                    ColliderScope.SpawnerSupport => SpawnerUsesExternalSupport,
                    _ => throw new System.InvalidOperationException(
                        "An accepted native collider has no authorization scope.")
                };
            }
            /// <summary>
            /// Works like TryOwn, except the root compared against is the collision root the
            /// collider itself lies under. A collider under any declared collision root therefore
            /// passes the root check, not only one under SpawnerRoot. SpawnerRoot is used only for
            /// colliders outside every collision root, and those can pass only as supports.
            /// </summary>
            internal bool TryOwnOccurrenceSupport(
                Transform SpawnerRoot,
                bool External,
                Collider Collider,
                out int Rank,
                out Transform Owner,
                bool AllowFixtures = false)
            {
                var root = CollisionRoots.DeepestRoot(
                    Collider.transform,
                    out _) ?? SpawnerRoot;
                return TryOwn(root, External, Collider, out Rank, out Owner, AllowFixtures);
            }
            /// <summary>
            /// Walks from Value up through its parents to Root inclusive, and returns true at the
            /// first transform that carries a Luggage, ScoutStatue or PropSpawner_AmuletStatues
            /// component. Value must lie under Root; TryOwn ensures this by passing the root found
            /// for it.
            /// </summary>
            private static bool IsFixture(Transform Value, Transform Root)
            {
                var rootId = Root.GetInstanceID();
                var candidate = Value;
                while (true)
                {
                    if (candidate.GetComponent<Luggage>()
                        || candidate.GetComponent<Peak.ScoutStatue>()
                        || candidate.GetComponent<Peak.PropSpawner_AmuletStatues>())
                    {
                        return true;
                    }
                    if (candidate.GetInstanceID() == rootId) return false;
                    candidate = candidate.parent;
                }
            }
            /// <summary>
            /// Orders two colliders by their position in the component list of Left's GameObject,
            /// and returns 0 for equal ids. Both must be on that GameObject, or it throws. The list
            /// is reused across calls and emptied after each.
            /// </summary>
            internal int CompareComponents(Collider Left, Collider Right)
            {
                var leftId = Left.GetInstanceID();
                var rightId = Right.GetInstanceID();
                if (leftId == rightId) return 0;
                var colliders = ComponentColliders
                    ??= new List<Collider>();
                Left.transform.GetComponents(colliders);
                var leftIndex = -1;
                var rightIndex = -1;
                for (var index = 0; index < colliders.Count; index++)
                {
                    var id = colliders[index].GetInstanceID();
                    if (id == leftId) leftIndex = index;
                    if (id == rightId) rightIndex = index;
                }
                colliders.Clear();
                if (leftIndex < 0 || rightIndex < 0)
                    throw new System.InvalidOperationException("A native line-check collider left its component owner.");
                return leftIndex.CompareTo(rightIndex);
            }
            /// <summary>
            /// Never expires in batch mode. Otherwise it is true once 0.033333335 seconds of real
            /// time have passed since the slice clock was last set.
            /// </summary>
            internal bool SliceExpired()
                => !Application.isBatchMode
                    && Time.realtimeSinceStartup - GenerationSliceStarted
                        >= 0.033333335f;
            internal void RefreshSlice() => GenerationSliceStarted = Time.realtimeSinceStartup;
            /// <summary>
            /// Throws the feature writer's cancellation exception when no lease is active or
            /// another lease has replaced this one. It then lets the supplied callback run its own
            /// check.
            /// </summary>
            internal void RequireCurrent()
            {
                if (!ReferenceEquals(ActiveGeneration, this))
                    throw MapRun.FeatureWriter.Cancelled();
                RequireCurrentGeneration();
            }
            /// <summary>
            /// Clears the caches, and releases the slot only if this lease still holds it, so
            /// disposing a stale lease leaves a newer one in place. Calling it more than once has
            /// no further effect on the slot.
            /// </summary>
            public void Dispose()
            {
                ColliderClassifications.Clear();
                ComponentColliders?.Clear();
                if (ReferenceEquals(ActiveGeneration, this)) ActiveGeneration = null;
            }
            /// <summary>
            /// Linear search of the registered ids; the index found is the rank offset. It returns
            /// false with -1 when nothing is registered or no id matches.
            /// </summary>
            private bool TryGetSupportRank(int ColliderId, out int SupportRank)
            {
                var supports = SpawnerSupportIds;
                if (supports != null)
                {
                    for (var index = 0; index < supports.Length; index++)
                    {
                        if (supports[index] != ColliderId) continue;
                        SupportRank = index;
                        return true;
                    }
                }
                SupportRank = -1;
                return false;
            }
        }
        /// <summary>
        /// Rewrites GetRandomPoint on PropSpawner and on its line and sphere variants, so that the
        /// single point line check in each passes the spawner to LineCheckForNativePropSpawner.
        /// </summary>
        [HarmonyPatch]
        private static class PropSpawnerPointLineCheckPatch
        {
            /// <summary>
            /// Each of the three methods must be declared on its own type; a missing one throws
            /// during patching.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(PropSpawner), nameof(PropSpawner.GetRandomPoint), System.Type.EmptyTypes)
                    ?? throw new System.MissingMethodException(typeof(PropSpawner).FullName, "GetRandomPoint");
                yield return AccessTools.DeclaredMethod(typeof(PropSpawner_Line), nameof(PropSpawner.GetRandomPoint), System.Type.EmptyTypes)
                    ?? throw new System.MissingMethodException(typeof(PropSpawner_Line).FullName, "GetRandomPoint");
                yield return AccessTools.DeclaredMethod(typeof(PropSpawner_Sphere), nameof(PropSpawner.GetRandomPoint), System.Type.EmptyTypes)
                    ?? throw new System.MissingMethodException(typeof(PropSpawner_Sphere).FullName, "GetRandomPoint");
            }
            /// <summary>
            /// Requires exactly one call to the five-argument LineCheck, directly preceded by the
            /// float 0 radius and the integer 1 trigger argument, with no labels or exception
            /// blocks on the call. It inserts ldarg.0 before the call, so the instance becomes a
            /// sixth argument, and retargets the call.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
            {
                var codes = new List<CodeInstruction>(Instructions);
                var callIndex = -1;
                for (var index = 0; index < codes.Count; index++)
                {
                    if (!codes[index].Calls(NativeLineCheckMethod)) continue;
                    if (callIndex >= 0)
                        throw new System.Reflection.AmbiguousMatchException("PropSpawner.GetRandomPoint line-check call is ambiguous.");
                    callIndex = index;
                }
                // A callIndex below 2 covers both no match (-1) and a call too early to have the
                // two argument loads before it.
                if (callIndex < 2)
                    throw new System.MissingMethodException("PropSpawner.GetRandomPoint line-check call was not found.");
                var call = codes[callIndex];
                // A label on the call would let a branch jump past the inserted ldarg.0 and leave
                // the stack one argument short, so a labelled call is refused.
                if (call.opcode != System.Reflection.Emit.OpCodes.Call
                    || codes[callIndex - 2].opcode != System.Reflection.Emit.OpCodes.Ldc_R4
                    || !object.Equals(codes[callIndex - 2].operand, 0.0f)
                    || codes[callIndex - 1].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_1
                    || call.labels.Count != 0
                    || call.blocks.Count != 0)
                    throw new System.MissingMethodException("PropSpawner.GetRandomPoint line-check shape was not found.");
                codes.Insert(callIndex, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
                // The replacement is static and takes the spawner last, matching the value pushed
                // just before the call.
                call.opcode = System.Reflection.Emit.OpCodes.Call;
                call.operand = new System.Func<Vector3, Vector3, HelperFunctions.LayerType, float, QueryTriggerInteraction, PropSpawner, RaycastHit>(
                    LineCheckForNativePropSpawner).Method;
                return codes;
            }
        }
        /// <summary>
        /// Patches MoveNext of the SpawnNew(bool) iterator so that an owned spawner yields null
        /// after a failed spawn attempt once its time slice has run out. At the next MoveNext it
        /// resumes on the failure path. The patch also turns the iterator's fault handler into a
        /// catch that disposes and rethrows.
        /// </summary>
        [HarmonyPatch]
        private static class PropSpawnerSlicePatch
        {
            private static System.Reflection.MethodBase TargetMethod()
            {
                var spawnNew = AccessTools.DeclaredMethod(typeof(PropSpawner), nameof(PropSpawner.SpawnNew), new[] { typeof(bool) })
                    ?? throw new System.MissingMethodException(typeof(PropSpawner).FullName, "SpawnNew");
                return AccessTools.EnumeratorMoveNext(spawnNew)
                    ?? throw new System.MissingMethodException("PropSpawner.SpawnNew iterator was not found.");
            }
            /// <summary>
            /// Finds the state switch and the single TryToSpawn call and checks the exact
            /// instruction shapes around them before rewriting anything. Any mismatch throws
            /// MissingMethodException or AmbiguousMatchException, so patching stops without
            /// emitting changed code.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions,
                System.Reflection.Emit.ILGenerator generator,
                System.Reflection.MethodBase __originalMethod)
            {
                var codes = new List<CodeInstruction>(instructions);
                var iteratorType = __originalMethod.DeclaringType
                    ?? throw new System.MissingMethodException("PropSpawner.SpawnNew iterator type was not found.");
                // These fields are the iterator's state, current value, owning spawner and
                // successful-spawn counter, looked up by name.
                var state = AccessTools.DeclaredField(iteratorType, "<>1__state")
                    ?? throw new System.MissingFieldException(iteratorType.FullName, "<>1__state");
                var current = AccessTools.DeclaredField(iteratorType, "<>2__current")
                    ?? throw new System.MissingFieldException(iteratorType.FullName, "<>2__current");
                var owner = AccessTools.DeclaredField(iteratorType, "<>4__this")
                    ?? throw new System.MissingFieldException(iteratorType.FullName, "<>4__this");
                var success = AccessTools.DeclaredField(iteratorType, "<successfulSpawns>5__4")
                    ?? throw new System.MissingFieldException(iteratorType.FullName, "<successfulSpawns>5__4");
                var tryToSpawn = TryToSpawnMethod;
                var native = new System.Func<bool, bool>(NativeSpawnerSliceExpired).Method;
                var refresh = new System.Func<PropSpawner, bool>(RefreshNativeSpawnerSlice).Method;
                var stateSwitchIndex = -1;
                var attemptCallIndex = -1;
                for (var index = 0; index < codes.Count; index++)
                {
                    if (codes[index].opcode == System.Reflection.Emit.OpCodes.Switch)
                    {
                        if (stateSwitchIndex >= 0)
                            throw new System.Reflection.AmbiguousMatchException("PropSpawner.SpawnNew state switch is ambiguous.");
                        stateSwitchIndex = index;
                    }
                    if (!codes[index].Calls(tryToSpawn)) continue;
                    if (attemptCallIndex >= 0)
                        throw new System.Reflection.AmbiguousMatchException("PropSpawner.SpawnNew attempt call is ambiguous.");
                    attemptCallIndex = index;
                }
                // Before the switch, the code must load the state into local 1 and the spawner
                // into local 2, then switch on local 1 across four states. The code inserted later
                // passes local 2 to RefreshNativeSpawnerSlice.
                if (stateSwitchIndex < 7 || attemptCallIndex < 0
                    || codes[stateSwitchIndex - 7].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
                    || codes[stateSwitchIndex - 6].opcode != System.Reflection.Emit.OpCodes.Ldfld
                    || !object.Equals(codes[stateSwitchIndex - 6].operand, state)
                    || codes[stateSwitchIndex - 5].opcode != System.Reflection.Emit.OpCodes.Stloc_1
                    || codes[stateSwitchIndex - 4].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
                    || codes[stateSwitchIndex - 3].opcode != System.Reflection.Emit.OpCodes.Ldfld
                    || !object.Equals(codes[stateSwitchIndex - 3].operand, owner)
                    || codes[stateSwitchIndex - 2].opcode != System.Reflection.Emit.OpCodes.Stloc_2
                    || codes[stateSwitchIndex - 1].opcode != System.Reflection.Emit.OpCodes.Ldloc_1
                    || !(codes[stateSwitchIndex].operand is System.Reflection.Emit.Label[] cases)
                    || cases.Length != 4)
                    throw new System.MissingMethodException("PropSpawner.SpawnNew state switch shape was not found.");
                // The attempt must call TryToSpawn with the spawner and successfulSpawns and
                // branch to the failure path when it returns false. Otherwise it must yield null
                // with state 1 and leave returning true. Both branch targets are captured for
                // reuse.
                if (attemptCallIndex < 3
                    || codes[attemptCallIndex - 3].opcode != System.Reflection.Emit.OpCodes.Ldloc_2
                    || codes[attemptCallIndex - 2].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
                    || codes[attemptCallIndex - 1].opcode != System.Reflection.Emit.OpCodes.Ldfld
                    || !object.Equals(codes[attemptCallIndex - 1].operand, success)
                    || codes[attemptCallIndex].opcode != System.Reflection.Emit.OpCodes.Call
                    || attemptCallIndex + 13 >= codes.Count
                    || codes[attemptCallIndex + 1].opcode != System.Reflection.Emit.OpCodes.Brfalse
                    || codes[attemptCallIndex + 1].operand is not System.Reflection.Emit.Label failureTarget
                    || codes[attemptCallIndex + 2].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
                    || codes[attemptCallIndex + 3].opcode != System.Reflection.Emit.OpCodes.Ldnull
                    || codes[attemptCallIndex + 4].opcode != System.Reflection.Emit.OpCodes.Stfld
                    || !object.Equals(codes[attemptCallIndex + 4].operand, current)
                    || codes[attemptCallIndex + 5].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
                    || codes[attemptCallIndex + 6].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_1
                    || codes[attemptCallIndex + 7].opcode != System.Reflection.Emit.OpCodes.Stfld
                    || !object.Equals(codes[attemptCallIndex + 7].operand, state)
                    || codes[attemptCallIndex + 8].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_1
                    || codes[attemptCallIndex + 9].opcode != System.Reflection.Emit.OpCodes.Stloc_0
                    || codes[attemptCallIndex + 10].opcode != System.Reflection.Emit.OpCodes.Leave
                    || codes[attemptCallIndex + 10].operand is not System.Reflection.Emit.Label exitTarget)
                    throw new System.MissingMethodException("PropSpawner.SpawnNew attempt yield shape was not found.");
                // Resolving the three labels to indexes also proves that each label has exactly
                // one holder.
                var backEdgeTarget = LabeledInstruction(cases[1], "state-one", ref codes);
                var failureTargetIndex = LabeledInstruction(failureTarget, "failed-attempt", ref codes);
                var exitTargetIndex = LabeledInstruction(exitTarget, "return", ref codes);
                // State 1 must resume right after the yield by resetting the state to -1. The
                // failure path must compare a field with 1500 and branch back to a point before
                // the attempt, and the exit must return local 0.
                if (backEdgeTarget != attemptCallIndex + 11
                    || codes[backEdgeTarget].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
                    || codes[backEdgeTarget + 1].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_M1
                    || codes[backEdgeTarget + 2].opcode != System.Reflection.Emit.OpCodes.Stfld
                    || !object.Equals(codes[backEdgeTarget + 2].operand, state)
                    || failureTargetIndex + 3 >= codes.Count
                    || codes[failureTargetIndex].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
                    || codes[failureTargetIndex + 1].opcode != System.Reflection.Emit.OpCodes.Ldfld
                    || codes[failureTargetIndex + 2].opcode != System.Reflection.Emit.OpCodes.Ldc_I4
                    || !object.Equals(codes[failureTargetIndex + 2].operand, 1500)
                    || codes[failureTargetIndex + 3].opcode != System.Reflection.Emit.OpCodes.Blt
                    || codes[failureTargetIndex + 3].operand is not System.Reflection.Emit.Label retryTarget
                    || LabeledInstruction(retryTarget, "attempt-loop", ref codes) >= attemptCallIndex
                    || exitTargetIndex + 1 >= codes.Count
                    || codes[exitTargetIndex].opcode != System.Reflection.Emit.OpCodes.Ldloc_0
                    || codes[exitTargetIndex + 1].opcode != System.Reflection.Emit.OpCodes.Ret)
                    throw new System.MissingMethodException("PropSpawner.SpawnNew attempt loop or return shape was not found.");
                // yieldTarget becomes the destination of a failed attempt, and yieldExpired is the
                // resume point for the new state 4. The local expired holds the ownership flag
                // captured on entry, not an expiry result.
                var yieldTarget = generator.DefineLabel();
                var yieldExpired = generator.DefineLabel();
                var expired = generator.DeclareLocal(typeof(bool));
                // Appending a fifth entry makes switch value 4 jump to yieldExpired, while states
                // 0 to 3 keep their targets.
                var switchTargets = new System.Reflection.Emit.Label[cases.Length + 1];
                System.Array.Copy(cases, switchTargets, cases.Length);
                switchTargets[cases.Length] = yieldExpired;
                codes[stateSwitchIndex].operand = switchTargets;
                // A failed attempt now goes to the expiry check instead of straight to the failure
                // path.
                codes[attemptCallIndex + 1].operand = yieldTarget;
                var expirationCheck = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, expired);
                expirationCheck.labels.Add(yieldTarget);
                var restoreYield = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                restoreYield.labels.Add(yieldExpired);
                // Inserted at the position of the state-one label, after the existing leave, so
                // control reaches it only through yieldTarget and yieldExpired, and its final br
                // keeps it from falling into the state-one code. On expiry it mirrors the success
                // yield, storing null and state 4 and leaving with true; Leave is required because
                // this code is inside the protected region. On resume the state is set to -1 and
                // control joins the failure path.
                codes.InsertRange(
                    attemptCallIndex + 11,
                    new[]
                    {
                        expirationCheck,
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Call, native),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Brfalse, failureTarget),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldnull),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Stfld, current),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4_4),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Stfld, state),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4_1),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc_0),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Leave, exitTarget),
                        restoreYield,
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4_M1),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Stfld, state),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Br, failureTarget)
                    });
                // Placed after the spawner is stored in local 2 and before the switch operand is
                // loaded, so every MoveNext restarts the slice clock for owned spawners. This
                // insertion follows the one at the attempt site, which keeps stateSwitchIndex
                // valid as long as the switch comes before the attempt call.
                codes.InsertRange(
                    stateSwitchIndex - 1,
                    new[]
                    {
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_2),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Call, refresh),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc, expired)
                    });
                // Exactly one fault handler must exist, made of ldarg.0, a call to
                // IDisposable.Dispose, and endfinally.
                var faultHandlerIndex = -1;
                for (var index = 0; index < codes.Count; index++)
                {
                    foreach (var block in codes[index].blocks)
                    {
                        if (block.blockType != ExceptionBlockType.BeginFaultBlock)
                            continue;
                        if (faultHandlerIndex >= 0)
                            throw new System.Reflection.AmbiguousMatchException("PropSpawner.SpawnNew fault handler is ambiguous.");
                        faultHandlerIndex = index;
                    }
                }
                if (faultHandlerIndex < 0
                    || faultHandlerIndex + 2 >= codes.Count
                    || codes[faultHandlerIndex].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
                    || codes[faultHandlerIndex + 1].opcode != System.Reflection.Emit.OpCodes.Call
                    || codes[faultHandlerIndex + 1].operand is not System.Reflection.MethodInfo disposeMethod
                    || disposeMethod.Name != "System.IDisposable.Dispose"
                    || codes[faultHandlerIndex + 2].opcode != System.Reflection.Emit.OpCodes.Endfinally)
                    throw new System.MissingMethodException("PropSpawner.SpawnNew exception cleanup was not found.");
                // A catch handler starts with the exception on the stack, while a fault handler
                // starts with an empty stack, so a pop goes first and the handler's block markers
                // move onto it. With endfinally changed to rethrow, any exception still runs
                // Dispose and then propagates unchanged.
                var cancellation = new CodeInstruction(System.Reflection.Emit.OpCodes.Pop);
                cancellation.blocks.AddRange(codes[faultHandlerIndex].blocks);
                codes[faultHandlerIndex].blocks.Clear();
                foreach (var block in cancellation.blocks)
                {
                    if (block.blockType != ExceptionBlockType.BeginFaultBlock)
                        continue;
                    block.blockType = ExceptionBlockType.BeginCatchBlock;
                    block.catchType = typeof(System.Exception);
                }
                codes[faultHandlerIndex + 2].opcode = System.Reflection.Emit.OpCodes.Rethrow;
                codes.Insert(faultHandlerIndex, cancellation);
                return codes;
            }
            /// <summary>
            /// Returns the index of the only instruction that carries Label, and throws when none
            /// or several do. Site only names the target in the error message.
            /// </summary>
            internal static int LabeledInstruction(
                System.Reflection.Emit.Label Label,
                string Site,
                ref List<CodeInstruction> Codes)
            {
                var result = -1;
                for (var index = 0; index < Codes.Count; index++)
                {
                    if (!Codes[index].labels.Contains(Label)) continue;
                    if (result >= 0)
                        throw new System.Reflection.AmbiguousMatchException($"PropSpawner.SpawnNew {Site} target is ambiguous.");
                    result = index;
                }
                if (result < 0)
                    throw new System.MissingMethodException($"PropSpawner.SpawnNew {Site} target was not found.");
                return result;
            }
        }
        /// <summary>
        /// Prefix on PSC_Height.CheckConstraint; returning false skips the patched method,
        /// returning true lets it run.
        /// </summary>
        [HarmonyPatch(typeof(PSC_Height), nameof(PSC_Height.CheckConstraint), new[] { typeof(PropSpawner.SpawnData) })]
        private static class HeightConstraintPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                PSC_Height __instance,
                PropSpawner.SpawnData spawnData,
                ref bool __result)
            {
                // Spawners outside the lease, and all spawners when there is no lease, are left to
                // the patched method.
                var generation = ActiveGeneration;
                if (generation == null
                    || !generation.Owns(spawnData.spawnerTransform))
                    return true;
                // Height is y in the placement frame, taken through InversePoint rather than from
                // world y, and both bounds are exclusive. For example, with minHeight 10 and
                // maxHeight 20, a frame-local y of 10 fails and 15 passes.
                var height = generation.Placement.InversePoint(spawnData.pos).y;
                __result = height > __instance.minHeight
                    && height < __instance.maxHeight;
                return false;
            }
        }
        [HarmonyPatch(typeof(PSC_Perlin), nameof(PSC_Perlin.CheckConstraint), new[] { typeof(PropSpawner.SpawnData) })]
        private static class PerlinConstraintPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                PSC_Perlin __instance,
                PropSpawner.SpawnData spawnData,
                ref bool __result)
            {
                var generation = ActiveGeneration;
                if (generation == null
                    || !generation.Owns(spawnData.spawnerTransform))
                    return true;
                // The noise sample uses frame-local x and z, so the pattern follows the placement
                // frame. With perlinSize 1, perlinOffset 0 and a local x of 0, the first
                // coordinate is (0 + 500) * 1 * 0.1 + 0 = 50. The noise must lie strictly inside
                // minMax.
                var canonical = generation.Placement.InversePoint(spawnData.pos);
                var noise = Mathf.PerlinNoise(
                    (canonical.x + 500.0f) * __instance.perlinSize * 0.1f
                        + __instance.perlinOffset,
                    (canonical.z + 500.0f) * __instance.perlinSize * 0.1f
                        + __instance.perlinOffset);
                __result = noise > __instance.minMax.x
                    && noise < __instance.minMax.y;
                return false;
            }
        }
        [HarmonyPatch(typeof(PSC_VolumeLight), nameof(PSC_VolumeLight.CheckConstraint), new[] { typeof(PropSpawner.SpawnData) })]
        private static class LightConstraintPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(
                PSC_VolumeLight __instance,
                PropSpawner.SpawnData spawnData,
                ref bool __result)
            {
                // Needs both a lease and Map.CurrentRun; without either, or for an unowned
                // spawner, the patched method runs.
                var generation = ActiveGeneration;
                var activeRun = Map.CurrentRun;
                if (generation == null
                    || activeRun == null
                    || !generation.Owns(spawnData.spawnerTransform))
                    return true;
                var canonical = generation.Placement.InversePoint(spawnData.pos);
                // The light value is the alpha channel of the run's light volumes, sampled at the
                // frame-local point, and it must lie strictly between minMax.x and minMax.y.
                var volume = activeRun.LightVolumes.SampleCanonical(canonical).a;
                __result = volume > __instance.minMax.x
                    && volume < __instance.minMax.y;
                return false;
            }
        }
    }
}
