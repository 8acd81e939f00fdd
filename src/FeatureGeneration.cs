/*
 * Runs the game's native segment and hazard setup for layout slots, one feature occurrence at a
 * time, and remembers which feature roots have already been published. GenerateFeatures walks a
 * range of slots. While one occurrence generates, it disables the colliders of every other slot's
 * roots and of unowned water, then restores them. RunFeatureRoot wraps each occurrence coroutine
 * so that any exception or early stop ends up in the shared Operation.Failure. GenerateOccurrence
 * checks readiness, activates roots, builds and steps a native generation operation, validates its
 * output, then either publishes the result or rolls back. Writer.RequireCurrent is called between
 * steps so that work stops once the writer is no longer current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library {
/// <summary>Generate the precommit layouts exclusively through PEAK's own segment setup.</summary>
internal sealed class FeatureGeneration {
    internal bool Aborted { get; set; }
    internal Operation BeginOperation() => new Operation();
    /// <summary>
    /// Holds the result shared by every step of one generation pass. Generated adds up the
    /// published root count. Failure keeps the recorded error, and GenerateFeatures stops at the
    /// next occurrence once it is set.
    /// </summary>
    internal sealed class Operation {
        internal int Generated { get; set; }
        internal Exception Failure { get; set; }
    }
    /// <summary>
    /// Roots are keyed by Unity instance ID, so a match means this exact object, not one with the
    /// same name.
    /// </summary>
    internal bool ContainsRoot(Transform Root) => GeneratedRootIds.Contains(Root.GetInstanceID());
    /// <summary>
    /// Repeated roots are harmless because the set ignores IDs it already holds.
    /// </summary>
    internal void TrackRoots(IReadOnlyList<Transform> Roots) {
        for (int Index = 0; Index < Roots.Count; Index++)
            GeneratedRootIds.Add(Roots[Index].GetInstanceID());
    }
    /// <summary>
    /// Returns a copy, so later TrackRoots or ClearRootIds calls do not change the snapshot.
    /// </summary>
    internal HashSet<int> SnapshotRootIds() => new HashSet<int>(GeneratedRootIds);
    /// <summary>
    /// Clears and refills the existing set rather than replacing it, because the field is readonly
    /// and is the only set ContainsRoot reads.
    /// </summary>
    internal void RestoreRootIds(HashSet<int> RootIds) {
        GeneratedRootIds.Clear();
        GeneratedRootIds.UnionWith(RootIds);
    }
    internal void ClearRootIds() => GeneratedRootIds.Clear();
    /// <summary>
    /// Instance IDs of feature roots whose generation completed. GenerateOccurrence consults this
    /// through Map.CurrentRun.Features to skip roots it has already built.
    /// </summary>
    private readonly HashSet<int> GeneratedRootIds = new HashSet<int>();
    /// <summary>
    /// Records the terrain root of each handler segment. A campfire prefab is recorded only if it
    /// has a Campfire component somewhere below it, including inactive children. Null or destroyed
    /// objects are skipped by Unity's bool check.
    /// </summary>
    internal static void CaptureAuthoredFeatures(MapHandler Handler, HashSet<int> Terrain, HashSet<int> Campfires) {
        foreach (var segment in Handler.segments) {
            GameObject terrainRoot = segment.segmentParent;
            if (terrainRoot) Terrain.Add(terrainRoot.GetInstanceID());
            GameObject prefab = segment.segmentCampfire;
            if (prefab && prefab.GetComponentInChildren<global::Campfire>(true)) Campfires.Add(prefab.GetInstanceID());
        }
    }
    /// <summary>Run PEAK's segment and hazard setup for each not-yet-ready landworld layout.</summary>
    internal static IEnumerator GenerateFeatures(
        int Index,
        List<PropGrouper> GeneratedGroupers,
        List<PropGrouper> AddedGroupers,
        Operation Generation,
        MapRun.FeatureWriter Writer)
        => GenerateFeatures(Index, 1, GeneratedGroupers, AddedGroupers,
            Generation, Writer, null);
    // Writer ownership is checked between all asynchronous setup steps.
    internal static IEnumerator GenerateFeatures(
        int Start, int Count,
        List<PropGrouper> GeneratedGroupers, List<PropGrouper> AddedGroupers,
        Operation Generation, MapRun.FeatureWriter Writer, MapLoadingProgress LoadingProgress) {
        // Checked once before any slot is touched, so a stale writer fails before the range is
        // computed.
        Writer.RequireCurrent();
        // Clamps the range to the slot array. For example, with 5 slots, Start 3 and Count 4 give
        // End 5, so only slots 3 and 4 run.
        int End = Math.Min(Start + Count, Map.Slots.Length);
        var Started = new HashSet<FeatureOccurrence>();
        for (int Current = Math.Max(0, Start); Current < End; Current++) {
            Writer.RequireCurrent();
            MapSlot Slot = Map.Slots[Current];
            FeatureOccurrence Occurrence = Slot.Occurrence;
            // Several slots can share one occurrence. Only the first slot in the range that
            // belongs to it runs generation; later slots of the same occurrence are skipped.
            if (!Started.Add(Occurrence)) continue;
            LoadingProgress?.BeginUnit("Generating " + Slot.Source.Id);
            // Each collider this pass touches, with the enabled state it had, so the finally block
            // can put back exactly what was changed.
            var Future = new List<(Collider Collider, bool Enabled)>();
            var Seen = new HashSet<int>();
            var SeenColliders = new HashSet<int>();
            // Skips null or destroyed roots, roots inactive in the hierarchy, and roots already
            // visited. For each collider below the root, inactive ones included, it leaves alone
            // any collider under one of the occurrence's own roots and disables the rest.
            // Colliders that were already off are still recorded so restoration stays uniform.
            void Hide(Transform Root) {
                Writer.RequireCurrent();
                if (!Root || !Root.gameObject.activeInHierarchy || !Seen.Add(Root.GetInstanceID()))
                    return;
                foreach (Collider Collider in Root.GetComponentsInChildren<Collider>(true)) {
                    if (!Collider || !SeenColliders.Add(Collider.GetInstanceID())) continue;
                    Transform Owner = Collider.transform;
                    bool Generating = false;
                    foreach (Transform OccurrenceRoot in Occurrence.Roots)
                        if (TransformOwnership.Contains(OccurrenceRoot, Owner)) { Generating = true; break; }
                    if (Generating) continue;
                    Future.Add((Collider, Collider.enabled));
                    if (Collider.enabled) Collider.enabled = false;
                }
            }
            try {
                int GenerationCenter;
                // While the network generation barrier is running, no slot is exempt. Otherwise
                // the current map index and the slot before it keep their colliders. For example,
                // Map.Index 4 leaves slots 3 and 4 untouched.
                if (Map.CurrentRun.Network.GenerationBarrier.GenerationRunning)
                    GenerationCenter = -1;
                else
                    GenerationCenter = Map.Index;
                // Every other slot's geometry is hidden, so native placement queries only hit the
                // occurrence being generated.
                for (int Other = 0; Other < Map.Slots.Length; Other++) {
                    if (Map.Slots[Other].Occurrence == Occurrence ||
                        GenerationCenter >= 0 && (Other == GenerationCenter || Other == GenerationCenter - 1)) continue;
                    Transform Root = Map.Slots[Other].Container;
                    if (!Root) continue;
                    // A container that does not overlap the current slot's container is hidden
                    // whole. An overlapping one would also disable the current slot, so only that
                    // slot's own terrain, campfire, supplemental and peak roots are hidden.
                    if (!TransformOwnership.Overlaps(Slot.Container, Root)) { Hide(Root); continue; }
                    MapSlot OtherSlot = Map.Slots[Other];
                    Hide(OtherSlot.Segment.segmentParent ? OtherSlot.Segment.segmentParent.transform : null);
                    Hide(OtherSlot.Segment.segmentCampfire ? OtherSlot.Segment.segmentCampfire.transform : null);
                    foreach (Transform Support in OtherSlot.Occurrence.SupplementalRoots) Hide(Support);
                    Hide(OtherSlot.PeakAttachment);
                }
                // Native-map water can be a scene-level instance rooted inside a
                // segment prefab, so prefab-root filtering alone misses it.
                foreach (GameObject Water in Map.CurrentRun.Environment.WaterObjects)
                    if (Water && !TransformOwnership.Overlaps(Slot.Container, Water.transform))
                        Hide(Water.transform);
                // Pushes the collider changes into the physics scene before native generation
                // starts querying it.
                Physics.SyncTransforms();
                // RunFeatureRoot never throws to this point. Any failure, or the caller stopping
                // early, is recorded in Generation.Failure, which is why the next line checks it.
                yield return RunFeatureRoot(GenerateOccurrence(
                    Occurrence, GeneratedGroupers, AddedGroupers, Generation, Writer),
                    Generation, Writer);
                // Leaving here still runs the finally block, so hidden colliders are restored even
                // when generation failed.
                if (Generation.Failure != null) yield break;
                Writer.RequireCurrent();
            } finally {
                // Restores colliders in reverse order of recording, skipping destroyed ones and
                // ones already in their original state.
                for (int Index = Future.Count - 1; Index >= 0; Index--) {
                    (Collider Collider, bool Enabled) Entry = Future[Index];
                    if (Entry.Collider && Entry.Collider.enabled != Entry.Enabled)
                        Entry.Collider.enabled = Entry.Enabled;
                }
                // Syncs again so the restored colliders are visible to physics before the next
                // occurrence.
                Physics.SyncTransforms();
            }
            // Reached only when the occurrence completed; a failure leaves the iterator earlier
            // without completing the unit.
            LoadingProgress?.CompleteUnit();
        }
    }
    // Suspend an occurrence generator. Failures are recorded, also when the caller
    // stops enumerating instead.
    internal static IEnumerator RunFeatureRoot(IEnumerator Routine, Operation Generation, MapRun.FeatureWriter Writer) {
        // C# does not allow yield return inside a try that has a catch. So only MoveNext and
        // Current sit in the inner try, and the yield happens outside it.
        Exception Failure = null;
        bool Completed = false;
        try {
            while (Failure == null) {
                object Current = null;
                bool Advanced;
                try {
                    Writer.RequireCurrent();
                    Advanced = Routine.MoveNext();
                    if (Advanced) Current = Routine.Current;
                } catch (Exception Error) { Advanced = false; Failure = Error; }
                // Completed is set only when the inner routine ended on its own without an
                // exception.
                if (!Advanced) { Completed = Failure == null; break; }
                yield return Current;
            }
        } finally {
            // Disposing the inner iterator runs its pending finally blocks. An error raised there
            // is combined with any earlier failure instead of replacing it.
            try { (Routine as IDisposable)?.Dispose(); }
            catch (Exception CleanupError) {
                Failure = Failure == null ? CleanupError : new AggregateException(
                    "Map feature generation and iterator cleanup both failed.", Failure, CleanupError);
            }
            // If the caller disposes this iterator before the inner routine finishes, the finally
            // block runs with no failure and Completed false, so a cancellation is recorded.
            if (!Completed && Failure == null) Failure = MapRun.FeatureWriter.Cancelled();
            // Writes only a real failure, so an earlier failure on the Operation is never cleared
            // here.
            if (Failure != null) Generation.Failure = Failure;
        }
    }
    internal static IEnumerator GenerateOccurrence(
        FeatureOccurrence Occurrence,
        List<PropGrouper> GeneratedGroupers,
        List<PropGrouper> AddedGroupers,
        Operation Generation,
        MapRun.FeatureWriter Writer) {
        // The writer is checked before any readiness state is read.
        Writer.RequireCurrent();
        // Ready is true when work remains: supplemental roots are not ready, or some slot's
        // features are not ready. Otherwise the occurrence is left untouched.
        bool Ready = !Occurrence.SupplementalReady;
        foreach (MapSlot Current in Occurrence.Slots) if (!Current.FeaturesReady) { Ready = true; break; }
        if (!Ready) yield break;
        var FeatureRoots = new List<Transform>(Occurrence.Roots.Count);
        var SeenRoots = new HashSet<int>();
        // Adds each root object once, by instance ID, so a root shared between slots is generated
        // a single time.
        void AddRoot(GameObject Value) {
            if (!Value || !SeenRoots.Add(Value.GetInstanceID())) return;
            FeatureRoots.Add(Value.transform);
        }
        foreach (MapSlot Current in Occurrence.Slots) {
            if (!Current.TerrainReady) AddRoot(Current.Segment.segmentParent);
            if (!Current.CampfireReady) {
                // A slot with no campfire root fails only if it requires a campfire. Slots where a
                // campfire is optional simply add nothing.
                if (!Current.Segment.segmentCampfire && RequiresCampfire(Current))
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "The {0} segment at layout position {1} lost its campfire feature root.",
                        Current.Source.Id, Current.Index + 1));
                AddRoot(Current.Segment.segmentCampfire);
            }
        }
        if (!Occurrence.SupplementalReady) {
            for (int Index = 0; Index < Occurrence.SupplementalRoots.Count; Index++) {
                Transform Root = Occurrence.SupplementalRoots[Index];
                // Each supplemental root's binding is validated against the occurrence container
                // before it joins the feature set.
                Occurrence.SupplementalContracts[Index].ValidateBinding(
                    Root, Occurrence.Container, false);
                AddRoot(Root.gameObject);
            }
        }
        // With no unready roots left, the occurrence is just marked ready without running native
        // setup.
        if (FeatureRoots.Count == 0) {
            SetOccurrenceReady(Occurrence); yield break;
        }
        var FeatureRootSet = new NativeFeatureGeneration.FeatureRoots(FeatureRoots);
        int AlreadyGenerated = 0;
        // Counts roots that an earlier pass already published.
        foreach (Transform Root in FeatureRootSet)
            if (Map.CurrentRun.Features.ContainsRoot(Root)) AlreadyGenerated++;
        // If every root is already published, the occurrence is treated as generated. A mix of
        // published and unpublished roots is rejected rather than partly regenerated.
        if (AlreadyGenerated != 0) {
            if (AlreadyGenerated != FeatureRootSet.Count)
                throw new InvalidOperationException("A map occurrence has a partially published feature-root set.");
            SetOccurrenceReady(Occurrence); yield break;
        }
        ResolvedRunConfiguration ResolvedConfiguration = Map.CurrentRun?.Configuration
            ?? throw new InvalidOperationException("Feature generation has no resolved run configuration.");
        // Each root's own activeSelf flag, recorded so cleanup can return roots to it.
        var WasActive = new bool[FeatureRootSet.Count];
        for (int Index = 0; Index < WasActive.Length; Index++)
            WasActive[Index] = FeatureRootSet[Index].gameObject.activeSelf;
        PropGrouper grouper = null;
        IEnumerator routine = null;
        Exception failure = null;
        bool addedGrouper = false;
        BiomeAuthoringContract authoring = null;
        ResolvedSegment customSegment = null;
        NativeFlowRuntime[] fixedFlows = Array.Empty<NativeFlowRuntime>();
        NativeFeatureGeneration.FeatureOwnership preparedOwnership = null;
        // Slots may share one custom resolved segment instance, but two different instances in one
        // occurrence are an error.
        foreach (MapSlot Current in Occurrence.Slots) {
            if (Current.CustomResolved == null) continue;
            if (customSegment != null && customSegment != Current.CustomResolved)
                throw new InvalidOperationException(
                    "A map occurrence contains multiple registered segment instances.");
            customSegment = Current.CustomResolved;
        }
        // The authoring contract is looked up by the first slot's source ID and is required only
        // when a custom segment exists.
        if (customSegment != null && !BiomeAuthoringCatalog.TryGet(
            Occurrence.Slots[0].Source.Id, out authoring))
            throw new InvalidOperationException(
                "Registered segment '" + Occurrence.Slots[0].Source.Id + "' lost its sealed authoring contract.");
        UnityEngine.Random.State FeatureRandomState = UnityEngine.Random.state;
        // Setup errors are stored in failure instead of thrown, so random-state restoration and
        // the cleanup in the later finally block still run.
        try {
            Writer.RequireCurrent();
            // Freeze every subsequently authored native output from the same PEAK frame.
            preparedOwnership = new NativeFeatureGeneration.FeatureOwnership(
                FeatureRootSet, Occurrence.ExcludedHookedSubtrees,
                customSegment == null ? null : Occurrence.GeometryBudget);
            preparedOwnership.Outputs.PrepareSplines();
            foreach (MapSlot Current in Occurrence.Slots) {
                if (!Current.TerrainReady) {
                    // A terrain root that has been destroyed throws here with the segment ID and
                    // its 1-based layout position.
                    PlacementExecution.ActivateAndValidate(Current,
                        Current.Segment.segmentParent ?? throw new InvalidOperationException(string.Format(
                            CultureInfo.InvariantCulture,
                            "The {0} segment at layout position {1} lost its terrain feature root.",
                            Current.Source.Id, Current.Index + 1)));
                }
                if (!Current.CampfireReady && Current.Segment.segmentCampfire) {
                    PlacementExecution.ActivateAndValidate(Current,
                        Current.Segment.segmentCampfire);
                } else if (!Current.CampfireReady && RequiresCampfire(Current)) {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "The {0} segment at layout position {1} lost its campfire feature root.",
                        Current.Source.Id, Current.Index + 1));
                }
                NativeFixtures.ValidateActivatedCustomClone(Current);
            }
            preparedOwnership.Outputs.RequirePrepared();
            // Reuses the container's single PropGrouper or adds one. An added grouper goes into
            // AddedGroupers so ResetGeneratedFeatures can destroy it, while every grouper goes
            // into GeneratedGroupers for clearing.
            var ExistingGroupers = Occurrence.Container.GetComponents<PropGrouper>();
            if (ExistingGroupers.Length > 1)
                throw new InvalidOperationException("A map occurrence container contains multiple direct PropGroupers.");
            grouper = ExistingGroupers.Length == 1
                ? ExistingGroupers[0] : Occurrence.Container.gameObject.AddComponent<PropGrouper>();
            addedGrouper = ExistingGroupers.Length == 0;
            GeneratedGroupers.Add(grouper);
            if (addedGrouper) AddedGroupers.Add(grouper);
            // Factory for a terrain proxy, built for at most one slot: a non-variant native
            // Caldera whose campfire is not ready. It needs both an authored support root and an
            // external surface.
            Func<IDisposable> nativeCampfireTerrain = null;
            foreach (MapSlot Current in Occurrence.Slots) {
                if (!Current.CampfireReady && NativeCaldera(Current.Source)) {
                    if (nativeCampfireTerrain != null)
                        throw new InvalidOperationException(
                            "A map occurrence contains multiple native Caldera campfire roots.");
                    if (!Current.NativeCampfireSupport)
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                            "The native Caldera at layout position {0} lost its authored TheKiln support root.", Current.Index + 1));
                    NativeTerrainMapProxy.ExternalSupport? NativeCampfireSurface =
                        Current.NativeCampfireSurface;
                    if (!NativeCampfireSurface.HasValue)
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                            "The native Caldera at layout position {0} lost its authored external campfire support.",
                            Current.Index + 1));
                    // The values are copied into locals so the factory does not read the slot
                    // again when it runs later.
                    Transform NativeCampfireSupport = Current.NativeCampfireSupport;
                    Transform SpawnerRoot = Current.Segment.segmentCampfire.transform;
                    NativeTerrainMapProxy.ExternalSupport NativeSurface = NativeCampfireSurface.Value;
                    nativeCampfireTerrain = () => new NativeTerrainMapProxy(
                        NativeCampfireSupport, Occurrence.Container, SpawnerRoot, NativeSurface);
                }
            }
            Writer.RequireCurrent();
            NativeFeatureGeneration.GenerationOperation.Configuration resumedConfiguration = null;
            if (!Occurrence.ConfigurationReady) {
                // Custom biomes index variations by how many earlier occurrences of the biome
                // precede this slot. Native ones use 0.
                int VariationIndex = authoring == null ? 0 : Occurrence.Slots[0].CountPreviousBiomeOccurrences();
                // Custom biomes resolve variations through the authoring contract, weighted by the
                // run's biome configuration. Native segments use ApplyNativeVariations instead.
                NativeFeatureGeneration.GenerationOperation.VariationResolution ResolveVariations = authoring == null ? null:
                    new NativeFeatureGeneration.GenerationOperation.VariationResolution((RequiredRoot) => authoring.PrepareVariations(RequiredRoot,
                        (Group, Entry) => ResolvedConfiguration.Biomes[authoring.Id].EffectiveVariationWeight(
                            Group, Entry, VariationIndex)));
                resumedConfiguration = new NativeFeatureGeneration.GenerationOperation.Configuration(
                    Occurrence.RequiresNativeVariantSelection, Occurrence.ConfigurationSeed,
                    Occurrence.RecordVariations, ResolveVariations,
                    authoring == null ? () => ApplyNativeVariations(
                        Occurrence, ResolvedConfiguration.Biomes) : null);
            }
            // Map variations are seeded only for native segments in an online Photon room.
            bool SeedMapVariations = customSegment == null && !PhotonNetwork.OfflineMode
                && PhotonNetwork.CurrentRoom != null;
            var Operation = new NativeFeatureGeneration.GenerationOperation(
                grouper, FeatureRootSet, Occurrence.CollisionRoots,
                Occurrence.Slots[0].Frame, Occurrence.GenerationSeed,
                ResolvedConfiguration.Environment.NoSkyProps, SeedMapVariations,
                Writer, resumedConfiguration, nativeCampfireTerrain,
                customSegment?.FinalForce,
                authoring?.ResolveCriticalGeneration(Occurrence.Container),
                Occurrence.ExcludedHookedSubtrees, false, null,
                authoring != null && authoring.HasGeneratedFlows
                    ? (Prefab, Instance) => authoring.BindGeneratedFlows(Prefab, Instance,
                        Occurrence.GeometryBudget, Occurrence.RequireCustomFrame(authoring.Id))
                    : null,
                authoring != null && authoring.HasFixedFlows
                    ? surfaces => authoring.InitializeFixedFlows(fixedFlows, surfaces)
                    : null,
                authoring != null && authoring.HasFixedFlows
                    ? () => fixedFlows = authoring.PrepareFixedFlows(
                        customSegment.Root.Value, Occurrence.GeometryBudget, customSegment.FinalForce)
                    : null,
                null, preparedOwnership, authoring != null && (authoring.Hazards.Count != 0
                    || authoring.Entities.Count != 0) ? Occurrence.Slots[0].Source.StableId : null,
                authoring != null ? () => {
                    MapRun Run = Map.CurrentRun;
                    bool HasVineOperation = false;
                    // Owned tree platforms are captured only if some contract connects a vine to a
                    // native platform.
                    foreach (PropInteractionContract Contract in authoring.PropInteractionContracts)
                        if (Contract.Endpoints == JalletixVineEndpoints.NativePlatformConnection
                            && Contract.Vine.HasValue) { HasVineOperation = true; break; }
                    var Platforms = HasVineOperation
                        ? NativeFeatureGeneration.CaptureOwnedTreePlatforms() : null;
                    Run.PropInteractions.Enroll(
                        Occurrence, Platforms, Occurrence.Container);
                    Run.SurfaceTextures.Enroll(Occurrence);
                    Run.NativeMaterials.Enroll(Occurrence);
                } : null);
            // Only creates the routine. Its steps run in the loop below, after the random state
            // has been restored.
            routine = NativeFeatureGeneration.Run(Operation);
        } catch (Exception Error) { failure = Error; }
        try { UnityEngine.Random.state = FeatureRandomState; }
        catch (Exception Error)
        { failure = failure == null ? Error : new AggregateException(
            "Map feature setup and random-state cleanup both failed.", failure, Error); }
        bool generated = false;
        // Runs one cleanup step and folds any error it throws into failure, so one failing step
        // does not stop the rest.
        void RunCleanup(Action Cleanup) {
            try { Cleanup(); }
            catch (Exception CleanupError) {
                failure = failure == null ? CleanupError : new AggregateException(
                    "Map feature generation and support cleanup both failed.", failure, CleanupError);
            }
        }
        try {
            // Same step-then-yield pattern as RunFeatureRoot, because yield cannot sit inside the
            // try that catches MoveNext errors.
            while (failure == null && routine != null) {
                object current = null;
                bool advanced;
                try {
                    Writer.RequireCurrent();
                    advanced = routine.MoveNext();
                    if (advanced) current = routine.Current;
                } catch (Exception error) { advanced = false; failure = error; }
                if (!advanced) break;
                yield return current;
            }
            // After the native routine ends, generated output is enrolled and validated. generated
            // becomes true only if all of this succeeds.
            if (failure == null) {
                try {
                    Writer.RequireCurrent();
                    Physics.SyncTransforms();
                    Map.CurrentRun.ClimbingFixtures.Enroll(Occurrence);
                    if (authoring != null)
                        Occurrence.EnrollActors(authoring, Occurrence.Container, null);
                    HashSet<int> ValidatedRoots = new HashSet<int>();
                    foreach (MapSlot Current in Occurrence.Slots) {
                        // Each terrain root is validated once, even when several slots share it.
                        if (!Current.TerrainReady && ValidatedRoots.Add(
                            Current.Segment.segmentParent.GetInstanceID()))
                            authoring?.ValidateGeneratedPlacement(
                                Current.Segment.segmentParent.transform);
                        if (!Current.CampfireReady && Current.Segment.segmentCampfire) {
                            Transform Campfire = Current.Segment.segmentCampfire.transform;
                            // A required campfire must actually exist in the generated hierarchy;
                            // the root object alone does not count.
                            if (RequiresCampfire(Current) && !Campfire.GetComponentInChildren<global::Campfire>(true))
                                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                    "PEAK did not generate a campfire for layout position {0}.", Current.Index + 1));
                            if (ValidatedRoots.Add(Campfire.GetInstanceID()))
                                authoring?.ValidateGeneratedPlacement(Campfire);
                        }
                        NativeFixtures.ValidateActivatedCustomClone(Current);
                    }
                    generated = true;
                }
                catch (Exception Error) { failure = Error; }
            }
        } finally {
            // Reaching here with no failure and generated false means the caller stopped
            // enumerating early, so this is recorded as a cancellation.
            if (!generated && failure == null) failure = MapRun.FeatureWriter.Cancelled();
            RunCleanup(() => (routine as IDisposable)?.Dispose());
            // Rollback runs only when no native operation remains live, so state an active
            // operation still uses is left alone.
            if (!NativeFeatureGeneration.HasLiveOperation)
                RunCleanup(() => {
                    // Root activation is kept on success when the occurrence's batch is at or
                    // before Map.Index. Otherwise each root returns to its recorded state. For
                    // example, BatchIndex 6 with Map.Index 4 resets activation even on success.
                    if (failure == null && Occurrence.BatchIndex <= Map.Index) return;
                    for (int Index = 0; Index < FeatureRootSet.Count; Index++) {
                        Transform Root = FeatureRootSet[Index];
                        if (Root) Root.gameObject.SetActive(WasActive[Index]);
                    }
                });
            // On failure, a custom segment also releases its geometry budget and rolls back its
            // final force.
            if (!NativeFeatureGeneration.HasLiveOperation && failure != null && customSegment != null) {
                RunCleanup(Occurrence.GeometryBudget.ReleaseAll);
                RunCleanup(customSegment.FinalForce.Rollback);
            }
            if (!NativeFeatureGeneration.HasLiveOperation && failure != null)
                RunCleanup(() => preparedOwnership?.Outputs.Dispose());
            // Forcing generated to false keeps the publish steps below from running after any
            // cleanup failure.
            if (failure != null) {
                generated = false;
                Generation.Failure = failure;
            }
        }
        if (!generated) yield break;
        Writer.RequireCurrent();
        // Publishing follows a fixed order: fixed flows, then readiness flags, then configuration,
        // then root tracking. Future passes see the roots as published and skip them.
        Occurrence.PublishFixedFlows(fixedFlows);
        SetOccurrenceReady(Occurrence);
        Occurrence.ConfigurationReady = true;
        Map.CurrentRun.Features.TrackRoots(FeatureRootSet);
        // Adds the number of roots in the set, not the number of slots.
        Generation.Generated += FeatureRootSet.Count;
    }
    /// <summary>
    /// Nadir sources and native TheKiln sources may lack a campfire root.
    /// </summary>
    internal static bool NativeCampfireOptional(LayoutSegmentSource Source) {
        if (Source is NadirLayoutSegmentSource) return true;
        return Source is NativeOrdinarySegmentSource Native
            && Native.NativeRole == Segment.TheKiln;
    }
    /// <summary>
    /// Only the non-variant native Caldera gets the external campfire terrain proxy.
    /// </summary>
    internal static bool NativeCaldera(LayoutSegmentSource Source) {
        return Source is NativeOrdinarySegmentSource Native
            && Native.NativeRole == Segment.Caldera
            && !Native.IsNativeVariant;
    }
    /// <summary>
    /// A campfire is required unless the source makes it optional or the slot sits on a progression
    /// boundary.
    /// </summary>
    internal static bool RequiresCampfire(MapSlot Slot) =>
        !NativeCampfireOptional(Slot.Source)
        && Slot.ProgressionBoundary == NativeProgressionBoundaryKind.None;
    /// <summary>
    /// Marks each slot's terrain ready, and its campfire ready when the root exists or is not
    /// required. It throws if a terrain or supplemental root has been destroyed.
    /// </summary>
    internal static void SetOccurrenceReady(FeatureOccurrence Occurrence) {
        foreach (MapSlot Current in Occurrence.Slots) {
            if (!Current.Segment.segmentParent)
                throw new InvalidOperationException("A missing or destroyed terrain root cannot be marked ready.");
            Current.MarkTerrainReady();
            if (Current.Segment.segmentCampfire || !RequiresCampfire(Current)) Current.MarkCampfireReady();
        }
        foreach (Transform Support in Occurrence.SupplementalRoots)
            if (!Support)
                throw new InvalidOperationException(
                    "A missing or destroyed supplemental native feature root cannot be marked ready.");
        Occurrence.SupplementalReady = true;
    }
    /// <summary>
    /// Clears the generated features of every live grouper, collecting errors instead of stopping.
    /// It then destroys each grouper this code added, unless clearing that grouper failed.
    /// </summary>
    internal static void ResetGeneratedFeatures(IEnumerable<PropGrouper> GeneratedGroupers, IEnumerable<PropGrouper> AddedGroupers) {
        var Rollback = new List<Exception>();
        var FailedGrouperIds = new HashSet<int>();
        foreach (PropGrouper Grouper in GeneratedGroupers) {
            if (!Grouper) continue;
            try {
                NativeFeatureGeneration.Clear(Grouper);
                ResetSupplementalReadiness(Grouper);
            } catch (Exception Error) { Rollback.Add(Error); FailedGrouperIds.Add(Grouper.GetInstanceID()); }
        }
        // A missing native object cannot be cleared, but the exact grouper JALLETIX inserted must
        // not outlive the generated objects it owned.
        foreach (PropGrouper Grouper in AddedGroupers)
            if (Grouper && !FailedGrouperIds.Contains(Grouper.GetInstanceID()))
                try { UnityEngine.Object.DestroyImmediate(Grouper); }
                catch (Exception Error) { Rollback.Add(Error); }
        // A single error is rethrown on its own; two or more are wrapped in one
        // AggregateException.
        if (Rollback.Count == 1) ExceptionPropagation.Throw(Rollback[0]);
        if (Rollback.Count != 0) throw new AggregateException(
            "Generated map feature rollback failed.", Rollback);
    }
    /// <summary>
    /// Uses the pending layout when there is one. It resets only the first occurrence that has
    /// supplemental roots and whose container is this grouper's transform, then stops.
    /// </summary>
    private static void ResetSupplementalReadiness(PropGrouper Grouper) {
        foreach (MapSlot Slot in (Map.Pending?.Slots ?? Map.Slots))
        {
            FeatureOccurrence Occurrence = Slot.Occurrence;
            if (Occurrence.SupplementalRoots.Count == 0
                || Occurrence.Container != Grouper.transform) continue;
            Occurrence.SupplementalReady = false;
            return;
        }
    }

    /// <summary>
    /// Mixes Seed and Index, then each character of Name, by xor followed by a wrapping multiply.
    /// Seed and Index are xored together before the first multiply, so Seed 3 with Index 5 gives
    /// the same result as Seed 5 with Index 3.
    /// </summary>
    internal static int FeatureSeed(int Seed, int Index, string Name) {
        unchecked {
            uint Value = 2166136261;
            Value = (Value ^ (uint)Seed ^ (uint)Index) * 16777619;
            foreach (char Current in Name) Value = (Value ^ Current) * 16777619;
            // A zero hash is replaced by a fixed nonzero constant, so the result is never 0.
            return Value == 0 ? unchecked((int)0x9e3779b9) : (int)Value;
        }
    }
    internal static int MapSeed() =>
        (Map.CurrentRun ?? throw new InvalidOperationException(
            "The current map run has no resolved configuration.")).Configuration.Layout.Seed;
    /// <summary>
    /// For each non-custom slot whose variation sequence is not random, picks the selection by
    /// counting earlier occurrences of the biome. Returns whether any VariantObject was forced,
    /// together with the VariationSwappers whose parents were switched.
    /// </summary>
    private static (bool Selected, VariationSwapper[] Variations) ApplyNativeVariations(
        FeatureOccurrence Occurrence, BiomeLayoutConfigSnapshot Configuration) {
        bool Selected = false;
        var Terrain = new List<VariationSwapper>();
        foreach (MapSlot Slot in Occurrence.Slots) {
            if (Slot.Source is CustomLayoutSegmentSource) continue;
            VariationSequence Sequence = Configuration.NativeVariations[Slot.Source.Id];
            if (Sequence.IsRandom) continue;
            string Selection = Sequence.At(Slot.CountPreviousBiomeOccurrences());
            Transform Root = Slot.Segment.segmentParent.transform;
            // Selections starting with "Terrain: " name a VariationSwapper parent. The matching
            // parent is activated, its siblings are deactivated, and the swapper is recorded.
            if (Selection.StartsWith("Terrain: ", StringComparison.Ordinal)) {
                int Previous = Terrain.Count;
                foreach (VariationSwapper Swapper in Root.GetComponentsInChildren<VariationSwapper>(true)) {
                    GameObject SelectedParent = null;
                    foreach (VariationSwapper.Variation Entry in Swapper.Variations)
                        if (NativeSegmentCatalog.VariationToken(Entry.parent.transform) == Selection)
                        { SelectedParent = Entry.parent; break; }
                    if (!SelectedParent) continue;
                    foreach (VariationSwapper.Variation Entry in Swapper.Variations)
                        Entry.parent.SetActive((Entry.parent) == SelectedParent);
                    Terrain.Add(Swapper);
                }
                // Throws when no swapper under the root had a parent matching the selection.
                if (Terrain.Count == Previous) throw new InvalidOperationException(
                    "Native biome '" + Slot.Source.Id + "' lost selected variation '" + Selection + "'.");
                continue;
            }
            VariantObject[] Variants = Slot.Segment.segmentParent.GetComponentsInChildren<VariantObject>(true);
            VariantObject SelectedVariant = null;
            foreach (VariantObject Variant in Variants)
                if (NativeSegmentCatalog.VariationToken(Variant) == Selection) { SelectedVariant = Variant; break; }
            if (!SelectedVariant) throw new InvalidOperationException(
                "Native biome '" + Slot.Source.Id + "' lost selected variation '" + Selection + "'.");
            // Within the selected variant's group, the selected variant gets spawn chance 1 and
            // every other variant gets 0. Variants in other groups are left unchanged.
            foreach (VariantObject Variant in Variants)
                if (Variant.group == SelectedVariant.group)
                    Variant.spawnChance = (Variant) == (SelectedVariant) ? 1f : 0f;
            Selected = true;
        }
        return (Selected, Terrain.ToArray());
    }
    /// <summary>Return the pose of the passive peak attached to a native kiln when no placement selects it.</summary>
    internal static Pose? PassivePeakPose(
        IReadOnlyList<LayoutSegmentSource> PlacementSources,
        LayoutSegmentSource Owner) {
        // Returns a pose only for a native TheKiln owner whose contextual peak is not selected by
        // any placement. The position is the hash pose shifted by Translation, and the rotation is
        // kept as is.
        if (Owner is NativeOrdinarySegmentSource
            { NativeRole: Segment.TheKiln } Native
            && Native.ContextualPeak is PeakAttachmentSource Peak
            && !PlacementPlan.Selected(PlacementSources, Peak))
            return new Pose(Peak.HashPose.position + Peak.Translation, Peak.HashPose.rotation);
        return null;
    }
}
}
