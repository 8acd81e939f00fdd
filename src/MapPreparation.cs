/*
 * Prepares a map layout for one run and hands the result to that run. StartCore resolves a segment
 * sequence from the run configuration and turns it into placements. It then clones each
 * placement's container, or reuses the authored container in place, and positions the start kit,
 * the plane and the water. Finally it stages a PreparedMap on the owner. Start drives StartCore so
 * that a failure, an early stop or a completed run that was never transferred all reach cleanup
 * while the phase is still Preparing. Every object, slot, saved position and water state it
 * creates or changes is recorded in fields, so Release can undo it until TransferTo hands
 * ownership to the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace JALLETIX.Library
{
    /// <summary>
    /// Holds the state of one preparation attempt. The fields fill in as StartCore advances, and
    /// Release reads them to undo partial work.
    /// </summary>
    internal sealed class MapPreparation
    {
        /// <summary>
        /// Moves one way only: from Preparing to Transferred through TransferTo, or from Preparing
        /// to Released through Release. Start's cleanup and Release both act only while the phase
        /// is Preparing.
        /// </summary>
        private enum PreparationPhase
        {
            Preparing,
            Transferred,
            Released
        }

        internal MapRun Owner { get; }
        internal MapHandler Handler { get; }
        internal LevelGeneration Level { get; }
        internal NativeSegmentCatalog NativeCatalog { get; }
        internal OriginalMapSources Originals { get; }

        /// <summary>
        /// When true, an empty plan is rejected as an incompatible quicksave instead of quietly
        /// releasing the run.
        /// </summary>
        private readonly bool RestoringQuicksave;
        /// <summary>
        /// May be null. After the clone sources are held inactive, it is passed on to Originals for
        /// those same sources.
        /// </summary>
        private readonly OriginalMapSources.StartupSuppression InitialSuppression;
        private readonly List<MapSlot> CreatedSlots = new List<MapSlot>();
        /// <summary>
        /// Filled by PlacementExecution.Place and handed to Originals.Restore on release, so moved
        /// authored transforms can be put back.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> Positions = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Authored containers used in place instead of cloned. Entries never overlap by
        /// TransformOwnership.Overlaps, because the reuse pass rejects any candidate that overlaps
        /// one already claimed.
        /// </summary>
        private readonly HashSet<Transform> Reused = new HashSet<Transform>();
        private readonly MapEnvironmentProjection.EnvironmentState Environment = new MapEnvironmentProjection.EnvironmentState();
        /// <summary>
        /// Destroyed immediately on release. StartCore also uses it to bind incoming anchors.
        /// </summary>
        private readonly List<GameObject> CreatedObjects = new List<GameObject>();
        private readonly List<GloomVoiceRuntime.GloomProfileClone> CreatedGloomProfiles = new List<GloomVoiceRuntime.GloomProfileClone>();
        private NativeFixtures.StartKit StartKit;
        /// <summary>
        /// Set from when an async clone is requested until Place has consumed the clone. It stays
        /// set if Place throws, so Release can destroy the finished clone or cancel one still in
        /// flight.
        /// </summary>
        private AsyncInstantiateOperation<GameObject> PendingNativeClone;
        /// <summary>
        /// WaterObjects, WaterStates and WaterPositions are parallel arrays with the same index.
        /// They start empty, so the water restore steps do nothing if preparation fails before the
        /// water is captured.
        /// </summary>
        private GameObject[] WaterObjects = Array.Empty<GameObject>();
        private bool[] WaterStates = Array.Empty<bool>();
        private Vector3[] WaterPositions = Array.Empty<Vector3>();
        private PreparationPhase Lifecycle = PreparationPhase.Preparing;

        internal MapPreparation(MapRun Owner, MapHandler Handler, LevelGeneration Level, NativeSegmentCatalog NativeCatalog, OriginalMapSources Originals, bool RestoringQuicksave, OriginalMapSources.StartupSuppression InitialSuppression)
        {
            this.Owner = Owner;
            this.Handler = Handler;
            this.Level = Level;
            this.NativeCatalog = NativeCatalog;
            this.Originals = Originals;
            this.RestoringQuicksave = RestoringQuicksave;
            this.InitialSuppression = InitialSuppression;
        }

        /// <summary>
        /// Steps StartCore by hand instead of nesting it. MoveNext sits in its own try/catch,
        /// because C# does not allow yield return inside a try that has a catch clause. A failure
        /// is therefore caught, cleanup runs, and the failure is rethrown after cleanup.
        /// </summary>
        internal IEnumerator Start(MapLoadingProgress LoadingProgress)
        {
            IEnumerator Process = StartCore(LoadingProgress);
            Exception Failure = null;
            bool Completed = false;
            try
            {
                while (true)
                {
                    object Yielded;
                    bool Moved;
                    try
                    {
                        Moved = Process.MoveNext();
                        if (!Moved)
                        {
                            Completed = true;
                            break;
                        }
                        Yielded = Process.Current;
                    }
                    catch (Exception MoveFailure)
                    {
                        Failure = MoveFailure;
                        break;
                    }

                    yield return Yielded;
                }
            }
            finally
            {
                // Abandoned means the caller stopped iterating, and disposed this enumerator,
                // before StartCore either finished or threw. In that case only this finally block
                // runs.
                bool Abandoned = Failure == null && !Completed;
                // Disposing the inner iterator stops StartCore at its current yield. A failure
                // during disposal is kept alone, or combined with the earlier failure in an
                // AggregateException.
                try
                {
                    (Process as IDisposable)?.Dispose();
                }
                catch (Exception DisposeFailure)
                {
                    Failure = Failure == null
                        ? DisposeFailure
                        : new AggregateException("Map preparation and iterator cleanup both failed.",
                            new Exception[] { Failure, DisposeFailure });
                }

                // Skipped once the phase is Transferred or Released. After a successful hand-off,
                // the created state belongs to the run and must not be torn down here.
                if (Lifecycle == PreparationPhase.Preparing)
                {
                    try
                    {
                        // A genuine failure aborts lazy generation at slot 0 with the exception
                        // attached. Cancellation, abandonment, or a normal finish that never
                        // transferred just releases the run.
                        if (Failure != null && !(Failure is OperationCanceledException))
                            LazySlotGenerator.AbortLazyGeneration(Owner, 0,
                                "Map layout preparation failed", Failure);
                        else
                            Map.ReleaseRun(Owner);
                    }
                    catch (Exception CleanupFailure)
                    {
                        Failure = Failure == null
                            ? CleanupFailure
                            : new AggregateException("Map preparation and owned-state cleanup both failed.",
                                new Exception[] { Failure, CleanupFailure });
                    }
                }

                // An abandoned iterator never reaches the code after this block, so a cleanup
                // failure has to be thrown from inside the finally block or it would be lost.
                if (Abandoned && Failure != null)
                    ExceptionPropagation.Throw(Failure);
            }

            // Reached after StartCore completes or after a MoveNext failure breaks the loop, once
            // cleanup has already run.
            if (Failure != null)
                ExceptionPropagation.Throw(Failure);
        }

        /// <summary>
        /// Does the actual preparation work. It yields one frame before placement, one frame per
        /// cloned placement, and every frame while an async clone is unfinished. Between those
        /// yields, work runs synchronously.
        /// </summary>
        private IEnumerator StartCore(MapLoadingProgress LoadingProgress)
        {
            // The same check is repeated after every yield, so the run's state is checked again
            // before work resumes.
            Owner.RequirePreparation(this);
            FogRuntime.Capture(Handler);
            // Authored terrain and campfire ids are captured before any segment is cloned or
            // moved. They later decide whether a container can be reused, and they are passed to
            // every Place call.
            HashSet<int> AuthoredTerrain = new HashSet<int>(),
                AuthoredCampfires = new HashSet<int>();
            FeatureGeneration.CaptureAuthoredFeatures(Handler, AuthoredTerrain, AuthoredCampfires);
            ResolvedRunConfiguration Configuration = Owner.Configuration;
            LayoutSegmentCatalog Catalog = NativeCatalog.IncludeRegisteredSegments();
            BiomeMetadataLayoutSolver.ValidateGroupConfiguration(Catalog,
                Configuration.Biomes);
            List<LayoutSegmentSource> Sources = PlacementPlan.CatalogSources(Catalog);
            // Collects the authored segments of native ordinary sources in the catalog. These go
            // into the PreparedMap.
            HashSet<MapHandler.MapSegment> NativeCatalogSegments =
                new HashSet<MapHandler.MapSegment>();
            foreach (LayoutSegmentSource Source in Sources)
                if (Source is NativeOrdinarySegmentSource Ordinary)
                    NativeCatalogSegments.Add(Ordinary.AuthoredSegment);
            // The Volcano source must exist, and its segment parent is passed to every Place call.
            NativeOrdinarySegmentSource VolcanoSource = NativeCatalog.RequireOrdinary("Volcano");
            Transform NativeVolcanoParent = VolcanoSource.SegmentParent.transform;
            MapLayoutMode RunMode = Configuration.Mode;
            // Generative mode builds a seeded sequence. The other modes go through LayoutRegistry.
            // Ordered mode passes Layout.Order when SelectedLayoutId is default, otherwise the
            // selected id. Other modes pass null. The fallback factory builds either the
            // configured order or a sequence locked to the layout currently in the handler.
            BiomeMetadataLayoutSolver.Sequence Sequence = RunMode == MapLayoutMode.Generative
                ? GenerativeMap.CreateSequence(Catalog, Configuration.Biomes,
                    Configuration.Layout.Seed)
                : LayoutRegistry.ResolveEffectiveOrder(Catalog,
                    RunMode == MapLayoutMode.Ordered
                        ? (Configuration.Layout.SelectedLayoutId.IsDefault
                            ? Configuration.Layout.Order
                            : Configuration.Layout.SelectedLayoutId.Value) : null,
                    () => RunMode == MapLayoutMode.Ordered
                        ? BiomeMetadataLayoutSolver.CreateConfiguredSequence(Catalog,
                            Configuration.Layout.Order, "Configured map layout")
                        : BiomeMetadataLayoutSolver.CreateLockedSequence(Catalog,
                            PlacementPlan.CurrentLayout(Catalog, Handler), "PEAK's current map layout"),
                    !Configuration.Layout.IsLibraryBase);
            Sequence = InfiniteMap.Apply(Catalog, Sequence, Configuration);
            List<LayoutSegmentSource> Plan = BiomeMetadataLayoutSolver.Resolve(Sequence);
            // An empty plan is an error when restoring a quicksave. Otherwise the run is released
            // and the coroutine ends without yielding, so Start sees a normal completion.
            if (Plan.Count == 0)
            {
                if (RestoringQuicksave)
                    throw MapQuicksave.RejectQuicksave("the restored JALLETIX layout plan is empty.",
                        true, MapQuicksave.QuicksaveRejection.IncompatibleConfiguration);
                Map.ReleaseRun(Owner);
                yield break;
            }
            // The terminal steps run in this order: mini-run terminal, then the Peak attachment,
            // then the Nadir scout flags. Each later step sees the plan as the earlier one left
            // it.
            PlacementPlan.ApplyMiniRunTerminal(Plan);
            LayoutPlan.AttachTerminalPeak(Plan, NativeCatalog.PeakPrototype,
                Configuration.Terminal.PeakAtEnd, Configuration.Terminal.GemlessNadir,
                Configuration.Terminal.ValidNadir, Sequence.Description);
            bool[] NadirScoutsHonor = LayoutPlan.ResolveNadirScoutsHonor(Plan,
                Configuration.Terminal.GemlessNadir, Configuration.Terminal.ValidNadir,
                Sequence.Description);
            HashSet<Transform> SourceContainers = new HashSet<Transform>();
            foreach (LayoutSegmentSource Source in Sources)
                SourceContainers.Add(Source.Container);
            Dictionary<LayoutSegmentSource, NativeTerrainMapProxy.ExternalSupport> NativeCampfireSurfaces =
                new Dictionary<LayoutSegmentSource, NativeTerrainMapProxy.ExternalSupport>();
            // Support is resolved only for a native caldera that forms a native mountain pair at
            // its plan position. A source appearing several times keeps the support found at its
            // first qualifying position.
            for (int I = 0; I < Plan.Count; I++)
            {
                LayoutSegmentSource Source = Plan[I];
                if (FeatureGeneration.NativeCaldera(Source)
                    && PlacementPlan.IsNativeMountainPair(Plan, I)
                    && !NativeCampfireSurfaces.ContainsKey(Source))
                    NativeCampfireSurfaces.Add(Source,
                        NativeTerrainMapProxy.ResolveExternalSupport(Source, SourceContainers));
            }
            // The Beach source must exist, because the start plane, spawn root and anchor are
            // found under it.
            NativeOrdinarySegmentSource BeachSource = NativeCatalog.RequireOrdinary("Beach");
            NativeFixtures.FindStartKitRoots(BeachSource, out Transform StartPlane,
                out Transform StartSpawnRoot, out Transform StartAnchor);
            // Records the original active flag of each non-custom, non-Nadir container the first
            // time it is seen. For Nadir sources, the void water visual and zone are remembered
            // instead. Restore can then revert later deactivation.
            foreach (LayoutSegmentSource Source in Sources)
            {
                if (!(Source is CustomLayoutSegmentSource) && !(Source is NadirLayoutSegmentSource)
                    && !Originals.Active.ContainsKey(Source.Container.gameObject))
                    Originals.Active.Add(Source.Container.gameObject,
                        Source.Container.gameObject.activeSelf);
                if (Source is NadirLayoutSegmentSource NadirSource)
                {
                    PlacementExecution.RememberActive(Originals.Active,
                        NadirSource.VoidWaterVisual.gameObject);
                    PlacementExecution.RememberActive(Originals.Active,
                        NadirSource.VoidWaterZone.gameObject);
                }
            }

            List<PlacementPlan.LayoutLink> Links;
            int SegmentCount;
            // Groups the plan into placements. It also returns the links between them and the
            // total slot count across all placements.
            List<PlacementPlan.Placement> Placements = PlacementPlan.CreatePlacements(Plan,
                Sources, Originals, StartPlane, StartSpawnRoot, out Links,
                out SegmentCount);
            int InitialGenerationSlotCount = SegmentCount;
            // Lazy generation shows only the first placement's slots: for example, placements
            // starting at 0, 2 and 5 give 2. Otherwise the limit is the index of the first
            // placement whose first source has a group owner, and it is at least 1. The limit
            // stays SegmentCount when no placement qualifies.
            if (Configuration.LazyGeneration)
            {
                InitialGenerationSlotCount = Placements.Count == 1
                    ? SegmentCount : Placements[1].Index;
            }
            else
            {
                foreach (PlacementPlan.Placement Placement in Placements)
                {
                    if (Catalog.TryGetGroupOwner(Placement.Sources[0], out LayoutSegmentSource _))
                    {
                        InitialGenerationSlotCount = Math.Max(1, Placement.Index);
                        break;
                    }
                }
            }
            // Counts placements that start below the initial limit. The loading progress uses this
            // to separate visible work from total work.
            int VisiblePlacementCount = 0;
            foreach (PlacementPlan.Placement Placement in Placements)
                if (Placement.Index < InitialGenerationSlotCount)
                    VisiblePlacementCount++;
            LoadingProgress?.SetPlan(Placements.Count, VisiblePlacementCount);
            // The slot count and the revision derived from plan, placements and links are both
            // checked against quicksave expectations before anything is cloned.
            MapQuicksave.ValidateQuicksaveSlotCount(SegmentCount);
            int Revision = MapPublication.LayoutRevision(Plan, Placements, Links);
            MapQuicksave.ValidateQuicksaveLayoutRevision(Revision);
            // Uses the Unity object truth test, so a missing or destroyed global parent falls back
            // to the handler's own transform.
            Transform CloneParent = Handler.globalParent ? Handler.globalParent : Handler.transform;
            List<int> ReuseOrder = new List<int>(Placements.Count);
            for (int I = 0; I < Placements.Count; I++)
                ReuseOrder.Add(I);
            // Orders reuse candidates by ascending container Depth, with ties broken by placement
            // index. For example, a depth-1 container at index 4 is considered before a depth-2
            // container at index 0.
            ReuseOrder.Sort((int Left, int Right) =>
            {
                int Comparison = PlacementExecution.Depth(Placements[Left].Container)
                    .CompareTo(PlacementExecution.Depth(Placements[Right].Container));
                return Comparison == 0
                    ? Placements[Left].Index.CompareTo(Placements[Right].Index)
                    : Comparison;
            });
            foreach (int Index in ReuseOrder)
            {
                PlacementPlan.Placement Placement = Placements[Index];
                // Placements that must always clone, or whose authored features cannot be reused
                // under the current replace and biome settings, never claim their container.
                if (PlacementPlan.AlwaysClone(Placement)
                    || !PlacementPlan.CanReuseAuthoredFeatures(Placement, AuthoredTerrain,
                        AuthoredCampfires, Configuration.Layout.ReplaceGenerated,
                        Configuration.Biomes))
                    continue;
                // The first candidate in sort order claims a container. Any later placement whose
                // container overlaps a claimed one is cloned instead.
                bool Overlaps = false;
                foreach (Transform UsedContainer in Reused)
                {
                    if (TransformOwnership.Overlaps(Placement.Container, UsedContainer))
                    {
                        Overlaps = true;
                        break;
                    }
                }
                if (!Overlaps)
                {
                    Placement.Reuse = true;
                    Reused.Add(Placement.Container);
                }
            }
            // The start kit is captured while still under the Beach source, before any clone
            // exists.
            StartKit = NativeFixtures.CaptureStartKit(CloneParent, StartPlane,
                StartSpawnRoot, StartAnchor, Configuration.Environment);
            // Collects distinct non-custom containers by instance id and holds them inactive. A
            // Unity object instantiated from an inactive prototype is itself inactive.
            List<Transform> CloneSources = new List<Transform>();
            HashSet<int> SeenCloneSources = new HashSet<int>();
            foreach (PlacementPlan.Placement Placement in Placements)
                if (!(Placement.Sources[0] is CustomLayoutSegmentSource)
                    && SeenCloneSources.Add(Placement.Container.GetInstanceID()))
                    CloneSources.Add(Placement.Container);
            Originals.HoldCloneSourcesInactive(CloneSources);
            InitialSuppression?.TransferTo(Originals, CloneSources);

            // Yields one frame, then checks again, before the cloning pass begins.
            yield return null;
            Owner.RequirePreparation(this);
            // First pass: only placements that are not reused. Reused containers are placed after
            // the water has been captured.
            foreach (PlacementPlan.Placement Placement in Placements)
            {
                Owner.RequirePreparation(this);
                if (Placement.Reuse)
                    continue;
                LoadingProgress?.BeginUnit("Placing " + Placement.Sources[0].Id);
                // For a container that owns the start kit, Detach and Restore bracket the clone
                // request for native sources, and bracket Place for custom sources.
                bool RestoreStartKit = StartKit.OwnedBy(Placement.Container),
                     Custom = Placement.Sources[0] is CustomLayoutSegmentSource;
                GameObject Clone = null;
                Exception PlacementFailure = null;
                if (RestoreStartKit)
                    StartKit.Detach();
                if (!Custom)
                {
                    GameObject Prototype = Placement.Container.gameObject;
                    // A failure to start the clone and a failure to restore the start kit are
                    // combined, so the restore is still attempted when creation throws.
                    try
                    {
                        PendingNativeClone = Object.InstantiateAsync(Prototype, CloneParent);
                    }
                    catch (Exception CreateFailure)
                    {
                        PlacementFailure = CreateFailure;
                    }
                    if (RestoreStartKit)
                    {
                        try
                        {
                            StartKit.Restore();
                        }
                        catch (Exception RestoreFailure)
                        {
                            PlacementFailure = PlacementFailure == null
                                ? RestoreFailure
                                : new AggregateException("Native map clone creation and start-kit restoration both failed.",
                                    new Exception[] { PlacementFailure, RestoreFailure });
                        }
                    }
                    if (PlacementFailure != null)
                        ExceptionPropagation.Throw(PlacementFailure);
                    // The operation lives in a field while it runs, so Release can cancel it if
                    // the run stops during the wait.
                    AsyncInstantiateOperation<GameObject> CloneOperation =
                        PendingNativeClone
                        ?? throw new InvalidOperationException("Native map clone operation was not created.");
                    while (!CloneOperation.isDone)
                    {
                        yield return null;
                        Owner.RequirePreparation(this);
                    }
                    // Only one instance was requested, so the single result is the clone.
                    Clone = CloneOperation.Result[0];
                }
                try
                {
                    // Custom sources get a null clone. Place adds what it creates, moves or
                    // captures to the shared collections that Release undoes.
                    Placement.Slots = PlacementExecution.Place(Placement.Sources,
                        Sources, Placement.Index, SegmentCount, InitialGenerationSlotCount,
                        NadirScoutsHonor, Placement.Frame, Placement.Container, Placement.SupplementalRoots,
                        NativeVolcanoParent, NativeCampfireSurfaces, CloneParent, Clone,
                        AuthoredTerrain, AuthoredCampfires, Originals, Positions, Environment,
                        CreatedObjects, CreatedGloomProfiles, out Transform AttachmentRespawn);
                    Placement.AttachmentRespawn = AttachmentRespawn;
                    CreatedSlots.AddRange(Placement.Slots);
                }
                catch (Exception PlaceFailure)
                {
                    PlacementFailure = PlaceFailure;
                }
                if (Custom && RestoreStartKit)
                {
                    try
                    {
                        StartKit.Restore();
                    }
                    catch (Exception RestoreFailure)
                    {
                        PlacementFailure = PlacementFailure == null
                            ? RestoreFailure
                            : new AggregateException("Map placement and start-kit restoration both failed.",
                                new Exception[] { PlacementFailure, RestoreFailure });
                    }
                }
                if (PlacementFailure != null)
                    ExceptionPropagation.Throw(PlacementFailure);
                // Cleared only after Place succeeds. On failure the throw above leaves it set for
                // Release.
                if (!Custom)
                    PendingNativeClone = null;
                // One frame is yielded per cloned placement before its progress unit completes.
                yield return null;
                LoadingProgress?.CompleteUnit();
            }

            Owner.RequirePreparation(this);
            // Water is found and its active flags and positions saved after cloned placements
            // exist and before reused containers are moved. These saved values drive both
            // MoveWater and release.
            WaterObjects = MapEnvironmentProjection.FindWaterObjects(Handler);
            WaterStates = new bool[WaterObjects.Length];
            WaterPositions = new Vector3[WaterObjects.Length];
            for (int I = 0; I < WaterObjects.Length; I++)
            {
                WaterStates[I] = WaterObjects[I].activeSelf;
                WaterPositions[I] = WaterObjects[I].transform.position;
            }
            Environment.CaptureWater(WaterObjects);
            // Kept detached through the reuse pass. It is placed again below only when the first
            // plan entry has a start.
            StartKit.Detach();
            // Second pass: reused authored containers are placed in place with no clone and no
            // yields between them.
            foreach (PlacementPlan.Placement Placement in Placements)
            {
                if (!Placement.Reuse)
                    continue;
                LoadingProgress?.BeginUnit("Placing " + Placement.Sources[0].Id);
                Placement.Slots = PlacementExecution.Place(Placement.Sources,
                    Sources, Placement.Index, SegmentCount, InitialGenerationSlotCount,
                    NadirScoutsHonor, Placement.Frame, Placement.Container, Placement.SupplementalRoots,
                    NativeVolcanoParent, NativeCampfireSurfaces, CloneParent, null,
                    AuthoredTerrain, AuthoredCampfires, Originals, Positions, Environment,
                    CreatedObjects, CreatedGloomProfiles, out Transform AttachmentRespawn);
                Placement.AttachmentRespawn = AttachmentRespawn;
                CreatedSlots.AddRange(Placement.Slots);
                LoadingProgress?.CompleteUnit();
            }
            // Slots are concatenated in placement order and must total SegmentCount. For example,
            // placements holding 1, 2 and 1 slots must match a count of 4.
            List<MapSlot> Slots = new List<MapSlot>(SegmentCount);
            foreach (PlacementPlan.Placement Placement in Placements)
                Slots.AddRange(Placement.Slots);
            if (Slots.Count != SegmentCount)
                throw new InvalidOperationException("The placed segment count did not match the explicit layout plan.");
            // At most one slot may carry the Peak attachment. PeakRespawn stays null when none
            // does.
            Transform PeakRespawn = null;
            foreach (MapSlot Slot in Slots)
            {
                if (Slot.PeakAttachment)
                {
                    if (PeakRespawn)
                        throw new InvalidOperationException("The placed layout contains multiple Peak respawn anchors.");
                    PeakRespawn = Slot.PeakRespawn;
                }
            }
            if (Plan[0].Start.HasValue)
                StartKit.Place(Slots[0]);
            // Unless the plane is relocated or removed, it is bound to the first Beach slot at
            // that slot's offset. It is hidden when the layout has no Beach.
            if (!Configuration.Environment.RelocatePlane && !Configuration.Environment.NoPlane)
            {
                MapSlot Beach = null;
                foreach (MapSlot Slot in Slots)
                    if (Slot.Source.Id == "Beach")
                    {
                        Beach = Slot;
                        break;
                    }
                if (Beach == null)
                    StartKit.Plane.Value.gameObject.SetActive(false);
                else
                    StartKit.Plane.Bind(Beach.Segment.segmentParent.transform, Beach.Offset);
            }
            // Anchor binding and transition checks run on the final slot list. The water check
            // runs only when water exists and follows the beach.
            PlacementPlan.BindIncomingAnchors(Links, CreatedObjects);
            PlacementExecution.ValidateTransitions(Slots);
            if (!Configuration.Environment.NoWater && Configuration.Environment.WaterFollowsBeach)
                MapEnvironmentProjection.ValidateWater(Slots);
            // Originals not claimed for reuse are deactivated.
            Originals.DeactivateUnused(Reused);
            if (Configuration.Environment.NoWater)
            {
                foreach (GameObject Water in WaterObjects)
                    Water.SetActive(false);
            }
            else
            {
                // When water follows the beach, it moves to the first slot's offset if the plan
                // starts with Beach, otherwise to zero. Otherwise it follows the start kit offset.
                // For example, following the beach with a plan starting at Volcano moves the water
                // to zero and hides it.
                Vector3 WaterTarget = Configuration.Environment.WaterFollowsBeach
                    ? (Plan[0].Id == "Beach" ? Slots[0].Offset : Vector3.zero)
                    : StartKit.StartOffset;
                MapEnvironmentProjection.MoveWater(WaterObjects, WaterPositions, WaterTarget);
                MapEnvironmentProjection.SetActive(WaterObjects,
                    !Configuration.Environment.WaterFollowsBeach || Plan[0].Id == "Beach");
            }
            PreparedMap PreparedMap = new PreparedMap(Handler, Level, Slots.ToArray(),
                InitialGenerationSlotCount, Originals, Positions, Reused, WaterObjects,
                WaterStates, WaterPositions, Environment, PeakRespawn, NativeCatalogSegments,
                StartKit, CreatedObjects, CreatedGloomProfiles);
            // The native Peak campfire source is captured only if some slot has a bridge target.
            // Otherwise null is passed on.
            NativePeakCampfireSource PeakCampfireState = null;
            foreach (MapSlot Slot in PreparedMap.Slots)
            {
                if (Slot.BridgeTarget != null)
                {
                    PeakCampfireState = NativeCatalog.CapturePeakCampfireSource();
                    break;
                }
            }
            // The Peak is configured before staging, so the staged map arrives with its Peak state
            // set.
            Owner.Peak.Configure(PreparedMap, NativeCatalog.CampfireCheckpoint,
                PeakCampfireState);
            Owner.Stage(this, PreparedMap, Configuration.Protocol.GenerationEpoch, Revision);
        }

        /// <summary>
        /// Allowed once, only from Preparing, only for the owning run, and only when no native
        /// clone is pending. Afterwards Start skips cleanup and Release throws.
        /// </summary>
        internal void TransferTo(MapRun Run)
        {
            if (Lifecycle != PreparationPhase.Preparing || Owner != Run
                || PendingNativeClone != null)
                throw new InvalidOperationException(
                    "Map preparation can only transfer once to its owning map run.");
            Run.RequirePreparation(this);
            Lifecycle = PreparationPhase.Transferred;
        }

        /// <summary>
        /// Repeated calls after release return immediately. The phase is set before the cleanup
        /// steps run, so a reentrant call also returns early. Each undo step is handed to
        /// ApplyCleanup in turn, starting with the pending clone and created objects and ending
        /// with slots and gloom profiles.
        /// </summary>
        internal void Release(Action<Action> ApplyCleanup)
        {
            if (Lifecycle == PreparationPhase.Released)
                return;
            if (Lifecycle != PreparationPhase.Preparing)
                throw new InvalidOperationException(
                    "Transferred map preparation state cannot be released as unpublished work.");
            Lifecycle = PreparationPhase.Released;
            ApplyCleanup(ReleasePendingNativeClone);
            ApplyCleanup(() => MapPublication.DestroyImmediate(CreatedObjects));
            ApplyCleanup(() => Originals.Restore(Positions, !Owner.Features.Aborted));
            // StartKit stays null when preparation fails before it is captured.
            if (StartKit != null)
                ApplyCleanup(StartKit.Restore);
            ApplyCleanup(RestoreWaterPositions);
            ApplyCleanup(RestoreWaterStates);
            ApplyCleanup(Environment.Restore);
            ApplyCleanup(() => MapPublication.Destroy(CreatedSlots));
            ApplyCleanup(() => GloomVoiceRuntime.DestroyGloomProfiles(CreatedGloomProfiles));
        }

        /// <summary>
        /// Clears the field first so it is handled at most once. An unfinished operation is
        /// cancelled. A finished one has its result instances destroyed immediately.
        /// </summary>
        private void ReleasePendingNativeClone()
        {
            AsyncInstantiateOperation<GameObject> Operation = PendingNativeClone;
            PendingNativeClone = null;
            if (Operation == null)
                return;
            if (!Operation.isDone)
            {
                Operation.Cancel();
                return;
            }
            MapPublication.DestroyImmediate(Operation.Result);
        }

        /// <summary>
        /// Skips entries already destroyed, by the Unity object truth test. Does nothing when the
        /// water was never captured.
        /// </summary>
        private void RestoreWaterPositions()
        {
            for (int I = 0; I < WaterObjects.Length; I++)
                if (WaterObjects[I])
                    WaterObjects[I].transform.position = WaterPositions[I];
        }

        /// <summary>
        /// Puts back each surviving water object's active flag as recorded before the water was
        /// moved or hidden.
        /// </summary>
        private void RestoreWaterStates()
        {
            for (int I = 0; I < WaterObjects.Length; I++)
                if (WaterObjects[I])
                    WaterObjects[I].SetActive(WaterStates[I]);
        }
    }
}
