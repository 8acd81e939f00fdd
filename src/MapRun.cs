/*
 * MapRun tracks one loaded map through a fixed lifecycle: Preparing, Publishing, Active,
 * Releasing, Released. The constructor gives the run a process-wide increasing identity and builds
 * its per-run helpers. A MapPreparation is attached, Stage takes over its PreparedMap and layout
 * identity, BeginPublishing exposes the staged slots, and Activate commits them. Slot content
 * changes only through a single FeatureWriter lease, which drains indices queued by
 * RequestFeature. Release runs BeginRelease, may hold a release action until the writer is
 * returned, and then CompleteRelease tears down every helper while collecting their failures;
 * MapRunIngress carries transient load data beside the run.
 */
using Peak;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace JALLETIX.Library
{
    /// <summary>
    /// Owns the staged slots, the feature writer, and the per-run state for one loaded map, from preparation through release.
    /// </summary>
    internal sealed class MapRun
    {
        /// <summary>
        /// Shared by every run. It is pre-incremented, so the first identity is 1, and the
        /// constructor refuses to go past long.MaxValue rather than wrap.
        /// </summary>
        private static long nextIdentity;

        /// <summary>
        /// Nulled by CompleteRelease. Unity's boolean test on it is also false once the handler
        /// object is destroyed, which turns Active, Publishing and HasPublishedLayout false.
        /// </summary>
        private MapHandler handler;
        /// <summary>
        /// Created lazily by AmuletRecipe and disposed in CompleteRelease.
        /// </summary>
        private NativeAmuletRecipe NativeAmulets;
        /// <summary>
        /// The one outstanding FeatureWriter. While set, it blocks RequireActivation,
        /// CompleteRelease and any further acquire.
        /// </summary>
        private FeatureWriter writer;
        /// <summary>
        /// Holds the first action given to DeferRelease; ReleaseWriter clears it and runs it.
        /// </summary>
        private Action deferredRelease;
        /// <summary>
        /// Set once by TryBeginReleaseCleanup so that the releasing cleanup can begin only once.
        /// </summary>
        private bool releaseCleanupStarted;
        /// <summary>
        /// Feature indices in arrival order, drained by the writer through TryTakeRequest.
        /// </summary>
        private readonly Queue<int> featureRequests = new Queue<int>();
        /// <summary>
        /// Dedupes requests. An index stays here from RequestFeature until CompleteRequest, even
        /// after it leaves the queue. For example, RequestFeature(3) returns true, and a second
        /// RequestFeature(3) returns false until the writer completes 3.
        /// </summary>
        private readonly HashSet<int> requestedFeatures = new HashSet<int>();
        /// <summary>
        /// Filled by Stage, copied into Slots by BeginPublishing, and emptied again by Activate.
        /// </summary>
        private MapSlot[] StagedSlots = Array.Empty<MapSlot>();

        internal GeneratedReplayBudget ReplayBudget { get; } = new GeneratedReplayBudget();

        /// <summary>
        /// Empty until BeginPublishing. Active, Publishing and HasPublishedLayout all require it to
        /// be non-empty.
        /// </summary>
        internal MapSlot[] Slots { get; private set; } = Array.Empty<MapSlot>();

        internal MapRun(MapHandler Handler, ResolvedRunConfiguration Configuration, MapRunIngress Ingress, GenerationCohort InitialGenerationCohort = null)
        {
            if (!Handler) throw new ArgumentNullException(nameof(Handler));
            RunManager Run = RunManager.Instance;
            if (!Run) throw new InvalidOperationException("A map run requires PEAK's native RunManager.");
            if (nextIdentity == long.MaxValue) throw new InvalidOperationException("Map run identity space is exhausted.");
            // The identity is consumed here, so a later null Configuration or Ingress still
            // advances the counter.
            Identity = ++nextIdentity;
            handler = Handler;
            this.Configuration = Configuration ?? throw new ArgumentNullException(nameof(Configuration));
            this.Ingress = Ingress ?? throw new ArgumentNullException(nameof(Ingress));
            Environment = new MapEnvironmentProjection();
            Weather = new WeatherProjection();
            Progress = new ProgressProjection();
            Retirement = new ReleasedSlotRetirement();
            Transitions = new MapTransitionCoordinator();
            // Helpers that take this receive the run before SceneHandle, InitialGenerationCohort
            // and Lifecycle are assigned below.
            Peak = new PeakSuccessorRuntime(this);
            // The global:: prefix is needed because this class's Peak property hides the Peak
            // namespace. The loaded layout is passed on only when save data is in use.
            Quicksave = new MapQuicksave(global::Peak.Quicksave.ShouldUseSaveData ? Ingress.LoadedQuicksaveLayout : null);
            Features = new FeatureGeneration();
            NativeSpawns = new NativeSpawnAdmission(this, Run);
            ClimbingFixtures = new NativeClimbingFixtureRuntime(this);
            Network = new MapNetworkSession(this);
            WorldInteractions = new WorldInteractionLedger(this);
            PropInteractions = new PropInteractionInstances(this, GamefeelHandler.instance);
            SurfaceTextures = new SurfaceTextureInstances(this);
            NativeMaterials = new NativeMaterialInstances(this);
            NativeSpawners = new NativeSpawnerInstances(this);
            HookedGeneration = new HookedPropGeneration(this);
            LightVolumes = new LightVolumeRun(Identity);
            // Kept as an int. MapRunIngress.ClearScene compares it back against scene handles.
            SceneHandle = (int)Handler.gameObject.scene.handle;
            this.InitialGenerationCohort = InitialGenerationCohort;
            Lifecycle = Phase.Preparing;
        }

        internal long Identity { get; }
        internal int SceneHandle { get; }
        internal MapHandler Handler => handler;
        internal ResolvedRunConfiguration Configuration { get; }
        internal MapRunIngress Ingress { get; }
        internal MapEnvironmentProjection Environment { get; }
        internal WeatherProjection Weather { get; }
        internal ProgressProjection Progress { get; }
        internal ReleasedSlotRetirement Retirement { get; }
        internal MapTransitionCoordinator Transitions { get; }
        internal PeakSuccessorRuntime Peak { get; }
        internal MapQuicksave Quicksave { get; }

        internal NativeAmuletRecipe AmuletRecipe(NativeAmuletSourceContract Provider)
        {
            // The first call fixes the recipe. Provider arguments in later calls are ignored until
            // CompleteRelease clears the field.
            return NativeAmulets ?? (NativeAmulets = new NativeAmuletRecipe(Provider, Handler.transform));
        }

        internal FeatureGeneration Features { get; }
        internal NativeSpawnAdmission NativeSpawns { get; }
        internal NativeClimbingFixtureRuntime ClimbingFixtures { get; }
        internal MapNetworkSession Network { get; }
        internal WorldInteractionLedger WorldInteractions { get; }
        internal PropInteractionInstances PropInteractions { get; }
        internal SurfaceTextureInstances SurfaceTextures { get; }
        internal NativeMaterialInstances NativeMaterials { get; }
        internal NativeSpawnerInstances NativeSpawners { get; }
        internal HookedPropGeneration HookedGeneration { get; }
        /// <summary>
        /// Without an initial cohort the clock is always ready and reads Unity's real time since
        /// startup. With a cohort, both readiness and value come from hooked generation.
        /// </summary>
        internal bool PresentationClockReady => InitialGenerationCohort == null || HookedGeneration.PresentationClockReady;
        internal double PresentationClock => InitialGenerationCohort == null
            ? Time.realtimeSinceStartupAsDouble
            : HookedGeneration.PresentationClock;
        internal double? ReadPresentationClock()
        {
            // Yields null until a layout is published, and also after feature generation aborts.
            if (!HasPublishedLayout || Features.Aborted) return null;
            if (InitialGenerationCohort == null) return Time.realtimeSinceStartupAsDouble;
            return HookedGeneration.ReadPresentationClock();
        }
        /// <summary>
        /// True while any of hooked generation, world interactions or prop intents still has
        /// pending quicksave work.
        /// </summary>
        internal bool PendingQuicksave =>
            HookedGeneration.PendingQuicksave ||
            WorldInteractions.HasPending ||
            PropInteractions.HasPendingIntent;
        internal LightVolumeRun LightVolumes { get; }
        internal GenerationCohort InitialGenerationCohort { get; }
        internal LayoutIdentity Layout { get; private set; }
        internal MapPreparation PreparationOwner { get; private set; }
        internal PreparedMap RollbackOwner { get; private set; }
        internal PreparedMap PublicationOwner { get; private set; }
        /// <summary>
        /// Slots at or beyond this count are deferred. For example, with 5 slots and a count of 3,
        /// slots 3 and 4 are deferred and HasDeferredSuffix is true.
        /// </summary>
        internal int InitialGenerationSlotCount { get; private set; }
        internal bool HasDeferredSuffix => InitialGenerationSlotCount < Slots.Length;
        internal bool IsDeferredSlot(int Index) => Index >= InitialGenerationSlotCount;

        /// <summary>
        /// The persistent prepare-publish-release lifecycle.
        /// </summary>
        internal Phase Lifecycle { get; private set; }

        /// <summary>
        /// The releasing states below check only the phase, so they stay observable after the
        /// handler is gone.
        /// </summary>
        internal bool Active => Lifecycle == Phase.Active && handler && Slots.Length != 0;
        internal bool Publishing => Lifecycle == Phase.Publishing && handler && Slots.Length != 0;
        internal bool HasPublishedLayout => (Lifecycle == Phase.Publishing || Lifecycle == Phase.Active) && handler && Slots.Length != 0;
        internal bool Releasing => Lifecycle == Phase.Releasing;
        internal bool Released => Lifecycle == Phase.Released;
        internal bool OriginalMapSourcesRetired { get; private set; }
        internal bool SceneGone { get; private set; }
        internal bool FeatureMutationActive => writer != null;

        /// <summary>
        /// Both accessors throw until Stage has set Layout.
        /// </summary>
        internal string GenerationEpoch => Layout?.GenerationEpoch ?? throw new InvalidOperationException("The map run has no staged layout identity.");

        internal int LayoutRevision => (Layout ?? throw new InvalidOperationException("The map run has no staged layout revision.")).Revision;

        internal bool Owns(MapHandler handler) =>
            !Released && this.handler && handler && this.handler.GetInstanceID() == handler.GetInstanceID();

        /// <summary>
        /// When Layout is null, the nullable revision comparison is false, so the short-circuit
        /// never reaches Layout.GenerationEpoch. The epoch check is ordinal.
        /// </summary>
        internal bool Matches(long identity, string generationEpoch, int revision) =>
            !Released &&
            Identity == identity &&
            Layout?.Revision == revision &&
            string.Equals(Layout.GenerationEpoch, generationEpoch, StringComparison.Ordinal);

        /// <summary>
        /// A feature is ready only after every represented slot committed its ordered placements and
        /// its view-root batch survived the handler's cumulative view-dirty processing.
        /// </summary>
        internal bool IsOccurrenceReady(FeatureOccurrence Occurrence)
        {
            // The slot at RequestIndex must hold this exact occurrence object, so an older
            // occurrence for the same index reads as not ready.
            int Index = Occurrence.RequestIndex;
            if (!HasPublishedLayout || Features.Aborted || Index >= Slots.Length ||
                !ReferenceEquals(Slots[Index].Occurrence, Occurrence)) return false;
            // Every slot the occurrence spans must be unreleased with features and view batch
            // ready before the committed outputs are checked.
            foreach (MapSlot Slot in Occurrence.Slots)
            {
                if (Slot.Released || !Slot.FeaturesReady || !Slot.ViewBatchReady)
                    return false;
            }
            return HookedGeneration.CommittedOutputsReady(Occurrence);
        }

        internal MapSlot SelectedActiveSlot
        {
            get
            {
                if (!Active) return null;
                // The handler's current segment is used directly as the slot index. Out-of-range
                // values give null.
                int Index = Handler.currentSegment;
                if (Index < 0 || Index >= Slots.Length) return null;
                MapSlot Slot = Slots[Index];
                // Unity null checks reject a destroyed container. A hidden container or segment
                // parent also yields no selected slot.
                if (Slot.Released || !Slot.Container || !Slot.Container.gameObject.activeInHierarchy ||
                    !Slot.Segment.segmentParent.activeInHierarchy) return null;
                return Slot;
            }
        }

        internal MapSlot ReadyCurrentSlot
        {
            get
            {
                MapSlot Slot = SelectedActiveSlot;
                // Adds occurrence readiness and the light-volume projection on top of
                // SelectedActiveSlot.
                if (Slot == null || !IsOccurrenceReady(Slot.Occurrence) || !LightVolumes.ProjectionReady(Slot)) return null;
                return Slot;
            }
        }

        internal void AttachPreparation(MapPreparation Preparation)
        {
            // Allowed only once, before staging, and only for a preparation whose Owner is this
            // run.
            if (Lifecycle != Phase.Preparing || PreparationOwner != null ||
                RollbackOwner != null || Layout != null || !ReferenceEquals(Preparation.Owner, this))
                throw new InvalidOperationException("A map run can only attach its preparation owner once while preparing.");
            PreparationOwner = Preparation;
        }

        internal void RequirePreparation(MapPreparation Preparation)
        {
            // A released, releasing or handler-less run reports cancellation, which is kept apart
            // from the ownership error below.
            if (Lifecycle == Phase.Releasing || Lifecycle == Phase.Released || !handler)
                throw new OperationCanceledException("Map preparation was cancelled by its owning map run.");
            if (Lifecycle != Phase.Preparing || !ReferenceEquals(PreparationOwner, Preparation))
                throw new InvalidOperationException("The map preparation transaction is not owned by this preparing map run.");
        }

        internal void ReleasePreparation(Action<Action> ApplyCleanup)
        {
            MapPreparation Preparation = PreparationOwner;
            if (Preparation == null)
                return;
            // The owner is cleared before Release runs, so a repeated or re-entrant call finds
            // null and returns.
            PreparationOwner = null;
            Preparation.Release(ApplyCleanup);
        }

        internal void Stage(MapPreparation Preparation, PreparedMap Prepared, string GenerationEpoch, int Revision)
        {
            // Staging needs the attached preparation, no earlier layout, at least one slot, and a
            // prepared handler that this run owns.
            if (Lifecycle != Phase.Preparing || !ReferenceEquals(PreparationOwner, Preparation) ||
                RollbackOwner != null || Layout != null || Prepared.Slots.Length == 0 || !Owns(Prepared.Handler))
                throw new InvalidOperationException("A prepared map can only be staged once by its preparing map run.");
            if (InitialGenerationCohort != null && !string.Equals(InitialGenerationCohort.GenerationEpoch, GenerationEpoch, StringComparison.Ordinal))
                throw new InvalidOperationException("The initial generation cohort belongs to a different generation epoch.");
            // Built before TransferTo, so an empty epoch or a zero revision throws while the
            // preparation still owns its content.
            LayoutIdentity CandidateLayout = new LayoutIdentity(GenerationEpoch, Revision);
            Preparation.TransferTo(this);
            RollbackOwner = Prepared;
            Layout = CandidateLayout;
            StagedSlots = Prepared.Slots;
            // Hooked generation binds to the staged slots, together with whether a quicksave is
            // being restored.
            HookedGeneration.Bind(StagedSlots, MapQuicksave.RestoringActiveJalletixQuicksave());
            InitialGenerationSlotCount = Prepared.InitialGenerationSlotCount;
            PreparationOwner = null;
        }

        internal void BeginPublishing()
        {
            if (Lifecycle != Phase.Preparing || RollbackOwner == null || Layout == null || StagedSlots.Length == 0)
                throw new InvalidOperationException("A map run cannot publish without a prepared map layout.");
            // From here Slots is visible. The phase is set before NativeContentTools binds the
            // run, so the binder sees Publishing.
            Slots = StagedSlots;
            Lifecycle = Phase.Publishing;
            NativeContentTools.BindRun(this);
        }

        /// <summary>
        /// Commits the completed publication. Every represented slot shares the feature occurrence,
        /// but only its opening slot publishes the occurrence's actors.
        /// </summary>
        internal void Activate()
        {
            // Throws with the rollback owner untouched. Past this point, ownership moves to
            // PublicationOwner.
            RequireActivation();
            PublicationOwner = RollbackOwner;
            RollbackOwner = null;
            StagedSlots = Array.Empty<MapSlot>();
            Lifecycle = Phase.Active;
            foreach (MapSlot Slot in Slots)
            {
                // Only the occurrence's first slot publishes. For example, an occurrence spanning
                // slots 2 and 3 calls PublishActors once, from slot 2.
                if (ReferenceEquals(Slot, Slot.Occurrence.Slots[0]))
                    Slot.Occurrence.PublishActors();
            }
        }

        /// <summary>
        /// Validates that publication has completed before activation. A failure leaves the rollback
        /// owner intact.
        /// </summary>
        internal void RequireActivation()
        {
            // A writer still held also blocks activation, so no feature write can straddle the
            // commit.
            if (Lifecycle != Phase.Publishing || writer != null || RollbackOwner == null)
                throw new InvalidOperationException("A map run cannot become active before publication completes.");
        }

        /// <summary>
        /// Keeps invalidated startup maintenance on its ordinary stopping path rather than treating a
        /// valid cancellation as a terminal fault.
        /// </summary>
        internal void RequirePublished()
        {
            if (!HasPublishedLayout)
                throw FeatureWriter.Cancelled();
        }

        internal void MarkOriginalMapSourcesRetired()
        {
            // Allowed at most once, and only while Active.
            if (!Active || OriginalMapSourcesRetired)
                throw new InvalidOperationException("Original map source retirement requires one active map publication.");
            OriginalMapSourcesRetired = true;
        }

        /// <summary>
        /// One-way flag; nothing shown resets it.
        /// </summary>
        internal void MarkSceneGone() => SceneGone = true;

        /// <summary>
        /// Requires a published layout and grants the one writer that may change slot content.
        /// </summary>
        internal FeatureWriter AcquireWriter()
        {
            // Allowed while publishing or active, with one writer at a time. Outside those phases
            // this reports cancellation rather than an error.
            if (Lifecycle != Phase.Publishing && Lifecycle != Phase.Active) throw FeatureWriter.Cancelled();
            if (writer != null) throw new InvalidOperationException("A map run already owns a feature writer.");
            writer = new FeatureWriter(this);
            return writer;
        }

        internal FeatureWriter TryAcquireWriter()
        {
            // A non-throwing variant: only in Active, only when no writer is held, and only when
            // requests are queued.
            if (Lifecycle != Phase.Active || writer != null || featureRequests.Count == 0) return null;
            writer = new FeatureWriter(this);
            return writer;
        }

        internal bool RequestFeature(int index)
        {
            // Returns false outside Active, for an out-of-range index, and for an index already
            // requested and not yet completed.
            if (Lifecycle != Phase.Active || index < 0 || index >= Slots.Length) return false;
            if (!requestedFeatures.Add(index)) return false;
            featureRequests.Enqueue(index);
            return true;
        }

        internal void BeginRelease()
        {
            // Idempotent. A held writer is not revoked here; the phase change makes its next
            // RequireWriter call throw a cancellation.
            if (Lifecycle == Phase.Released || Lifecycle == Phase.Releasing) return;
            Lifecycle = Phase.Releasing;
            NativeContentTools.RunReleased(this);
            HookedGeneration.Cancel();
            featureRequests.Clear();
            requestedFeatures.Clear();
        }

        internal void CompleteRelease()
        {
            if (Lifecycle == Phase.Released) return;
            if (Lifecycle != Phase.Releasing || writer != null)
                throw new InvalidOperationException("Map run final release requires completed releasing cleanup.");
            // Attempt records each exception and carries on, so every teardown step runs even when
            // earlier ones fail.
            List<Exception> Failures = new List<Exception>();
            void Attempt(Action Operation)
            {
                try
                {
                    Operation();
                }
                catch (Exception Error)
                {
                    Failures.Add(Error);
                }
            }
            Attempt(() => OccurrenceHeightmapMeshes.ReleaseRun(this));
            Attempt(Progress.Release);
            Attempt(Weather.Release);
            Attempt(Environment.Release);
            Attempt(Retirement.ReleaseState);
            Attempt(Transitions.ResetState);
            Attempt(Peak.ReleaseState);
            Attempt(Quicksave.ReleaseState);
            Attempt(Features.ClearRootIds);
            Attempt(WorldInteractions.Clear);
            Attempt(PropInteractions.Clear);
            Attempt(SurfaceTextures.Clear);
            Attempt(NativeMaterials.Clear);
            Attempt(NativeSpawners.Clear);
            Attempt(ClimbingFixtures.Clear);
            Attempt(NativeSpawns.Clear);
            // The field is nulled even if Dispose throws.
            if (NativeAmulets != null)
                Attempt(NativeAmulets.Dispose);
            NativeAmulets = null;
            Attempt(Network.ReleaseState);
            Attempt(LightVolumes.Release);
            Attempt(Ingress.ClearTransient);
            // These plain resets are not wrapped and run after all helper teardown.
            deferredRelease = null;
            handler = null;
            PreparationOwner = null;
            RollbackOwner = null;
            PublicationOwner = null;
            StagedSlots = Array.Empty<MapSlot>();
            Slots = Array.Empty<MapSlot>();
            // Set before Map.OnRunReleased, so that callback sees Released and Owns or Matches
            // return false.
            Lifecycle = Phase.Released;
            Attempt(() => Map.OnRunReleased(this));
            // A single failure is rethrown through ExceptionPropagation; two or more are wrapped
            // in one AggregateException.
            if (Failures.Count == 1)
                ExceptionPropagation.Throw(Failures[0]);
            if (Failures.Count != 0)
                throw new AggregateException("Map run final release failed.", Failures);
        }

        /// <summary>
        /// While releasing with a writer still held, keeps the first release action and runs it once
        /// that writer is released.
        /// </summary>
        internal bool DeferRelease(Action release)
        {
            // False means there is no writer to wait for, so the caller should release now. While
            // a writer is held, later actions return true but are dropped in favour of the first.
            if (Lifecycle != Phase.Releasing || writer == null) return false;
            if (deferredRelease == null) deferredRelease = release;
            return true;
        }

        internal bool TryBeginReleaseCleanup()
        {
            // Throws outside Releasing; afterwards, only the first call returns true.
            if (Lifecycle != Phase.Releasing)
                throw new InvalidOperationException("Map run cleanup requires the releasing phase.");
            if (releaseCleanupStarted)
                return false;
            releaseCleanupStarted = true;
            return true;
        }

        /// <summary>
        /// The lease counts as cancelled when it is no longer the current writer, the run is
        /// releasing or released, or the handler is gone.
        /// </summary>
        private bool WriterCancellationRequested(FeatureWriter Lease) =>
            writer != Lease || Lifecycle == Phase.Releasing || Lifecycle == Phase.Released || !handler;

        private void RequireWriter(FeatureWriter Lease)
        {
            if (WriterCancellationRequested(Lease))
                throw FeatureWriter.Cancelled();
        }

        /// <summary>
        /// Checks the lease first, then dequeues. Index is -1 when the queue is empty, and a
        /// dequeued index stays in requestedFeatures until CompleteRequest.
        /// </summary>
        private bool TryTakeRequest(FeatureWriter Lease, out int Index)
        {
            RequireWriter(Lease);
            if (featureRequests.Count == 0)
            {
                Index = -1;
                return false;
            }
            Index = featureRequests.Dequeue();
            return true;
        }

        private void CompleteRequest(FeatureWriter Lease, int Index)
        {
            // A stale lease cannot clear the current writer's bookkeeping.
            if (!ReferenceEquals(writer, Lease))
                return;
            requestedFeatures.Remove(Index);
        }

        private void ReleaseWriter(FeatureWriter Lease)
        {
            if (!ReferenceEquals(writer, Lease))
                return;
            // The writer is cleared before the deferred action runs, so an action that calls
            // CompleteRelease passes its writer check. The action is also taken out first, so it
            // runs once.
            writer = null;
            Action Deferred = deferredRelease;
            deferredRelease = null;
            Deferred?.Invoke();
        }

        internal enum Phase
        {
            Preparing,
            Publishing,
            Active,
            Releasing,
            Released
        }

        /// <summary>
        /// An immutable, strictly increasing set of positive actor numbers tied to one generation
        /// epoch and manifest revision.
        /// </summary>
        internal sealed class GenerationCohort
        {
            private readonly int[] actors;

            internal GenerationCohort(string generationEpoch, string finalManifestRevision, int[] actors)
            {
                if (string.IsNullOrEmpty(generationEpoch))
                    throw new ArgumentException("An initial generation cohort requires a generation epoch.", nameof(generationEpoch));
                if (string.IsNullOrEmpty(finalManifestRevision))
                    throw new ArgumentException("An initial generation cohort requires a final manifest revision.", nameof(finalManifestRevision));
                if (actors == null)
                    throw new ArgumentNullException(nameof(actors));
                if (actors.Length == 0)
                    throw new ArgumentException("An initial generation cohort requires at least one actor.", nameof(actors));
                // The input is copied before validation, so later changes by the caller cannot
                // break the invariant. For example, [3,7,9] is accepted, while [3,3] and [0,5] are
                // rejected.
                this.actors = (int[])actors.Clone();
                for (int I = 0; I < this.actors.Length; I++)
                {
                    if (this.actors[I] <= 0 || (I > 0 && this.actors[I - 1] >= this.actors[I]))
                        throw new ArgumentException("Initial generation cohort actors must be positive, unique, and sorted.", nameof(actors));
                }
                GenerationEpoch = generationEpoch;
                FinalManifestRevision = finalManifestRevision;
            }

            internal string GenerationEpoch { get; }
            internal string FinalManifestRevision { get; }
            internal int Count => actors.Length;

            internal int ActorAt(int index) => actors[index];

            internal bool Matches(int[] candidate)
            {
                // Element-wise and order-sensitive. Since both sides are sorted and unique, equal
                // content means equal sets.
                if (candidate.Length != actors.Length) return false;
                for (int I = 0; I < actors.Length; I++)
                    if (candidate[I] != actors[I]) return false;
                return true;
            }

            internal bool Matches(GenerationCohort Candidate) => ReferenceEquals(this, Candidate) || Matches(Candidate.actors);

            /// <summary>
            /// Returns a copy so callers cannot alter the cohort.
            /// </summary>
            internal int[] SnapshotActors()
            {
                return (int[])actors.Clone();
            }
        }

        internal sealed class LayoutIdentity
        {
            internal LayoutIdentity(string generationEpoch, int revision)
            {
                if (string.IsNullOrEmpty(generationEpoch))
                    throw new ArgumentException("A map layout requires a generation epoch.", nameof(generationEpoch));
                // Only zero is rejected; any other revision, negative included, is accepted.
                if (revision == 0)
                    throw new ArgumentOutOfRangeException(nameof(revision));
                GenerationEpoch = generationEpoch;
                Revision = revision;
            }

            internal string GenerationEpoch { get; }
            internal int Revision { get; }
        }

        /// <summary>
        /// The single lease for slot mutation. It returns to the run only after Dispose has been
        /// called and every retained operation has ended. For example, two RetainOperation calls
        /// followed by Dispose keep the writer held until both OperationLeases are disposed.
        /// </summary>
        internal sealed class FeatureWriter : IDisposable
        {
            private MapRun run;
            private int operations;
            private bool disposeRequested;

            internal FeatureWriter(MapRun run)
            {
                this.run = run;
            }

            /// <summary>
            /// Non-throwing form of RequireCurrent; also true once this writer has detached from
            /// its run.
            /// </summary>
            internal bool CancellationRequested => disposeRequested || run == null || run.WriterCancellationRequested(this);

            internal void RequireCurrent()
            {
                if (disposeRequested || run == null)
                    throw Cancelled();
                run.RequireWriter(this);
            }

            internal OperationLease RetainOperation()
            {
                RequireCurrent();
                OperationLease Result = new OperationLease(this);
                // The checked increment throws on overflow. The lease is created first, but it is
                // only counted after the increment succeeds.
                operations = checked(operations + 1);
                return Result;
            }

            internal bool TryTakeRequest(out int index)
            {
                // Disposal is checked here first; the run then checks lease currency and phase.
                if (disposeRequested || run == null)
                    throw Cancelled();
                return run.TryTakeRequest(this, out index);
            }

            internal void CompleteRequest(int index)
            {
                // Does nothing once the writer has detached from its run.
                if (run == null)
                    return;
                run.CompleteRequest(this, index);
            }

            public void Dispose()
            {
                // Idempotent. Release happens at once only if no operations are outstanding.
                if (disposeRequested)
                    return;
                disposeRequested = true;
                TryRelease();
            }

            internal static OperationCanceledException Cancelled() =>
                new OperationCanceledException("Map feature generation was cancelled by its owning map run.");

            private void ReleaseOperation()
            {
                // Guards the count against going below zero.
                if (operations <= 0)
                    throw new InvalidOperationException("A map feature operation released an unowned writer lease.");
                operations--;
                TryRelease();
            }

            private void TryRelease()
            {
                if (!disposeRequested || operations != 0 || run is not MapRun Owner)
                    return;
                // The run is cleared before ReleaseWriter, so a re-entrant TryRelease or Dispose
                // finds no owner and stops.
                run = null;
                Owner.ReleaseWriter(this);
            }

            internal sealed class OperationLease : IDisposable
            {
                private FeatureWriter writer;

                /// <summary>
                /// Ends one retained operation. Dispose clears its reference first, so a second
                /// Dispose does not decrement the count again.
                /// </summary>
                internal OperationLease(FeatureWriter writer)
                {
                    this.writer = writer;
                }

                public void Dispose()
                {
                    FeatureWriter Owner = writer;
                    if (Owner == null)
                        return;
                    writer = null;
                    Owner.ReleaseOperation();
                }
            }
        }
    }

    internal sealed class MapRunIngress
    {
        /// <summary>
        /// Transient data gathered while loading and handed to the run. ClearTransient wipes it
        /// during final release.
        /// </summary>
        internal MapQuicksave.QuicksaveLayout LoadedQuicksaveLayout { get; set; }
        internal string LoadedQuicksaveSceneName { get; set; }
        internal MapHandler SpawnHistoryOwner { get; set; }
        internal Dictionary<Hash128, List<Peak.SpawnedItemTracker.SpawnRecord>> SavedSpawnHistories { get; set; }
        internal FakeItemManager DeferredFakeItemOwner { get; set; }
        internal byte[] DeferredFakeItemSync { get; set; }
        internal Photon.Realtime.Room DeferredFakeItemRoom { get; set; }
        internal bool ReplayingFakeItemSync { get; set; }

        internal void ClearScene(int SceneHandle)
        {
            // Each group is cleared when its owner is missing or destroyed, or when that owner
            // sits in the given scene.
            if (!SpawnHistoryOwner || SpawnHistoryOwner.gameObject.scene.handle == (SceneHandle)SceneHandle)
                ClearSpawnHistory();
            if (!DeferredFakeItemOwner || DeferredFakeItemOwner.gameObject.scene.handle == (SceneHandle)SceneHandle)
                ClearFakeItemSync();
        }

        internal void ClearTransient()
        {
            LoadedQuicksaveLayout = null;
            LoadedQuicksaveSceneName = null;
            ClearSpawnHistory();
            ClearFakeItemSync();
        }

        internal void ClearSpawnHistory()
        {
            SpawnHistoryOwner = null;
            SavedSpawnHistories = null;
        }

        internal void ClearFakeItemSync()
        {
            DeferredFakeItemOwner = null;
            DeferredFakeItemSync = null;
            DeferredFakeItemRoom = null;
            ReplayingFakeItemSync = false;
        }
    }

    /// <summary>
    /// An immutable pair of a variation id and its root path.
    /// </summary>
    internal readonly struct VariationSelection
    {
        internal VariationSelection(string Id, string RootPath)
        {
            this.Id = Id;
            this.RootPath = RootPath;
        }

        internal string Id { get; }
        internal string RootPath { get; }
    }
}
