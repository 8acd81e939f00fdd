/*
 * Holds one map run's claim on the live LightVolume: a canonical visual map captured once, plus
 * whichever baked map, staged bake result or fallback page is shown for the selected map slot.
 * Capture must come first, since every public operation except a few queries checks the run, the
 * captured leases and the slot. Bakes pass through BeginBake, PrepareVisual and CompleteBake, and
 * SelectProjection later publishes the staged result. Fallback pages come from
 * PrepareFallbackPage, which drives the RequestFallbackPage coroutine and then settles it.
 * DirtyOccurrences and RetainedVisualByteCount are shared state, re-measured after each lease
 * change, that gate readiness and memory planning until Release tears everything down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Unity.Mathematics;

namespace JALLETIX.Library
{
    /// <summary>
    /// Canonical stays fixed from Capture until Release. Current is either the same object as
    /// Canonical or a baked map distinct from it. While FallbackProjectionActive is set, lighting
    /// comes from the canonical map or a fallback page placed at ProjectionSlot's translation, not
    /// from Current.
    /// </summary>
    internal sealed class LightVolumeRun
    {
        /// <summary>
        /// Pairs a staged baked map with the occurrence it was baked for. It sits in PreparedVisual
        /// until SelectProjection publishes it or ReleasePreparedVisual destroys it.
        /// </summary>
        private sealed class PreparedVisualLease
        {
            internal PreparedVisualLease(LightVolumeVisualMap Visual,
                                         FeatureOccurrence Occurrence)
            {
                this.Visual = Visual;
                this.Occurrence = Occurrence;
            }

            internal LightVolumeVisualMap Visual { get; }
            internal FeatureOccurrence Occurrence { get; }
        }

        /// <summary>
        /// A fallback page cut from the canonical map, together with the occurrence translation in
        /// force when its bounds were taken (see TryOccurrenceBounds). Its bytes count toward
        /// RetainedVisualByteCount while it is held as FallbackPage or PreparedPage.
        /// </summary>
        private sealed class PageLease
        {
            internal PageLease(LightVolumeVisualMap.Page Visual,
                               FeatureOccurrence Occurrence,
                               Vector3 Translation)
            {
                this.Visual = Visual;
                this.Occurrence = Occurrence;
                this.Translation = Translation;
            }

            internal LightVolumeVisualMap.Page Visual { get; }
            internal FeatureOccurrence Occurrence { get; }
            internal Vector3 Translation { get; }

            internal void Publish(Vector3 CurrentTranslation)
            {
                // The page's data were cut from bounds shifted back by Translation, so publishing
                // at any other placement would misalign it. Vector3.Equals compares the components
                // exactly, so any difference is refused.
                if (!CurrentTranslation.Equals(Translation))
                    throw new InvalidOperationException(
                        "A light-volume page occurrence changed " +
                        "its placement translation.");
                Visual.Publish(Translation);
            }

            internal long OwnedBytes => Visual.OwnedBytes;
            internal void Release() => Visual.Release();
        }

        /// <summary>
        /// Result of sizing the bake grid at one spacing. Plan is non-null only when every limit
        /// fits. MinimumGrid marks a grid of at most 4 cells per axis, which a coarser spacing
        /// cannot shrink further. Unrepresentable marks a spacing that overflowed to infinity.
        /// </summary>
        private readonly struct BakeCandidate
        {
            internal BakeCandidate(float Spacing,
                                   uint3 Grid,
                                   long RequiredBytes,
                                   bool MinimumGrid,
                                   bool Unrepresentable,
                                   LightVolumeBakePlan Plan)
            {
                this.Spacing = Spacing;
                this.Grid = Grid;
                this.RequiredBytes = RequiredBytes;
                this.MinimumGrid = MinimumGrid;
                this.Unrepresentable = Unrepresentable;
                this.Plan = Plan;
            }

            internal float Spacing { get; }
            internal uint3 Grid { get; }
            internal long RequiredBytes { get; }
            internal bool MinimumGrid { get; }
            internal bool Unrepresentable { get; }
            internal LightVolumeBakePlan Plan { get; }
        }

        /// <summary>
        /// 1024 × 1024; turns MiB settings into byte counts.
        /// </summary>
        private const long BytesPerMiB = 1048576L;

        private readonly long RunIdentity;
        /// <summary>
        /// Occurrences whose shown lighting is stale or discarded. ProjectionPrepared is false for
        /// any member, so an entry blocks selection until a bake completes with a staged visual or
        /// a fallback settles.
        /// </summary>
        private readonly HashSet<FeatureOccurrence> DirtyOccurrences =
            new HashSet<FeatureOccurrence>();
        /// <summary>
        /// Uses ordinal comparison, so each distinct warning text is recorded, and logged by
        /// RecordPageRejection, at most once per run.
        /// </summary>
        private readonly HashSet<string> WarnedUnsupportedReasons =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Configured minimum converted to bytes. It caps the map and configuration sizes in bake
        /// planning and is handed to page builds as their byte limit.
        /// </summary>
        private readonly long PageByteLimit;
        /// <summary>
        /// Capacity assumed when no live video-memory snapshot can be queried;
        /// QueryAdditionalCapacity subtracts the retained bytes from it.
        /// </summary>
        private readonly ulong NoLiveCapacityBytes;
        private readonly DxgiVideoMemory.LocalBudget VideoMemory;
        /// <summary>
        /// Sum of bytes held by Canonical, a distinct Current, the staged visual and both pages.
        /// Capacity queries treat it as already used.
        /// </summary>
        private long RetainedVisualByteCount;
        private LightVolume Volume;
        private LightVolumeVisualMap Canonical;
        private LightVolumeVisualMap Current;
        private PreparedVisualLease PreparedVisual;
        private PageLease FallbackPage;
        private PageLease PreparedPage;
        /// <summary>
        /// Slot whose occurrence is currently shown. A slot is compared by reference, while
        /// occurrences can be shared by several slots.
        /// </summary>
        private MapSlot ProjectionSlot;
        /// <summary>
        /// Occurrence with a bake in flight between BeginBake and CompleteBake. It keeps that
        /// occurrence unprepared.
        /// </summary>
        private FeatureOccurrence BakingOccurrence;
        /// <summary>
        /// Slot that asked for a fallback page. Adoption, canonical activation, bake publication,
        /// hooked cancellation and Release each clear it.
        /// </summary>
        private MapSlot PreparedFallbackSlot;
        /// <summary>
        /// Set by SettleFallbackProjection once the fallback request has finished. Until then a
        /// pending request keeps its occurrence unprepared.
        /// </summary>
        private bool FallbackRequestSettled;
        private bool FallbackProjectionActive;
        private bool Released;
        /// <summary>
        /// Batch key and revision staged by BeginHookedPublication. While it is set,
        /// PublishCompletedCurrent does nothing, and only matching CommitHooked or CancelHooked
        /// calls clear it.
        /// </summary>
        private ValueTuple<GeneratedBatchKey, int>? PendingHookedPublication;

        internal LightVolumeRun(long RunIdentity)
        {
            this.RunIdentity = RunIdentity;
            // Checked, so an oversized setting throws OverflowException instead of wrapping; 512
            // MiB gives 536,870,912 bytes.
            long ConfiguredBytes = checked(FileManager.LightMapMinimum.Value *
                                           BytesPerMiB);
            // A negative reported memory size is clamped to 0 before the unsigned conversion. That
            // value is used only when no video-memory handle opens.
            ulong SystemNominalBytes =
                checked((ulong)Math.Max(SystemInfo.graphicsMemorySize, 0) *
                        BytesPerMiB);
            // Open can yield null, as the null-conditional uses show. In that case the nominal
            // size comes from SystemInfo, and later queries always take the no-live-capacity path.
            VideoMemory =
                DxgiVideoMemory.Open((uint)SystemInfo.graphicsDeviceVendorID,
                                     (uint)SystemInfo.graphicsDeviceID,
                                     SystemInfo.graphicsDeviceName);
            // Computed once here; see NoLiveCapacity for the Windows cap.
            NoLiveCapacityBytes =
                NoLiveCapacity(VideoMemory?.NominalBytes ?? SystemNominalBytes,
                               ConfiguredBytes,
                               RuntimeInformation.IsOSPlatform(OSPlatform.Windows));
            PageByteLimit = ConfiguredBytes;
        }

        /// <summary>
        /// Throws before Capture and after Release, since Release nulls Volume.
        /// </summary>
        internal LightVolume OwnedVolume =>
            Volume ??
            throw new InvalidOperationException(
                "The map run has no canonical light-volume lease.");

        internal LightVolumeVisualMap CanonicalMap =>
            Canonical ??
            throw new InvalidOperationException(
                "The map run has no canonical light-volume lease.");

        internal LightVolumeVisualMap CurrentMap =>
            Current ??
            throw new InvalidOperationException(
                "The map run has no canonical light-volume lease.");

        /// <summary>
        /// Captures the canonical map of the live volume exactly once per run. The fields are
        /// assigned only after the capture and the adapter binding both return, so a failure there
        /// leaves Canonical null and the once-only check does not block a retry.
        /// </summary>
        internal void Capture(MapRun Run)
        {
            Run.RequirePublished();
            RequireRun(Run);
            if (Canonical != null)
                throw new InvalidOperationException(
                    "The map run captured its canonical light volume more than once.");

            LightVolume Live = LightVolume.Instance();
            // Uses Unity's object truth test, which is false for null or destroyed objects.
            if (!Live)
                throw new InvalidOperationException(
                    "PEAK's light volume is unavailable.");

            var CanonicalVisual =
                LightVolumeVisualMap.Capture(Live, true);
            LightVolumeHarmonyAdapter.BindRun(this);
            Volume = Live;
            Canonical = CanonicalVisual;
            Current = CanonicalVisual;
            // From here on the canonical bytes count against every capacity query.
            RetainedVisualByteCount = MeasureRetainedVisualBytes();
        }

        /// <summary>
        /// Starts a bake of TargetSlot's occurrence into the owned volume. The live volume must be
        /// idle and must still show CurrentMap, since the bake starts from that state. After the
        /// operation is built, the occurrence is marked dirty and recorded as BakingOccurrence,
        /// which keeps it unprepared until CompleteBake sees a staged visual for it.
        /// </summary>
        internal LightVolumeBakeOperation BeginBake(MapRun Run,
                                                    MapSlot TargetSlot,
                                                    Action RequireCurrent)
        {
            RequireCapturedRun(Run);
            RequireSlot(Run, TargetSlot);
            LightVolume Live = OwnedVolume;
            if (!Live || Live.Running)
                throw new InvalidOperationException(
                    "PEAK's owned light volume is unavailable or " +
                    "already running another bake.");
            LightVolumeVisualMap ExpectedVisual = CurrentMap;
            if (!ExpectedVisual.MatchesLive(Live))
                throw new InvalidOperationException(
                    "The published visual light volume changed outside " +
                    "its map-run owner.");

            // Any staged but unpublished bake result is destroyed, and its occurrence is marked
            // dirty, before the new bake starts.
            ReleasePreparedVisual();
            var Operation = new LightVolumeBakeOperation(this,
                                                        Run,
                                                        Live,
                                                        ExpectedVisual,
                                                        TargetSlot,
                                                        RequireCurrent);
            DirtyOccurrences.Add(TargetSlot.Occurrence);
            LightVolumeHarmonyAdapter.BindBake(this, Operation);
            BakingOccurrence = TargetSlot.Occurrence;
            return Operation;
        }

        /// <summary>
        /// Geometry changes mark the occurrence stale even when the target is not current. The
        /// return value asks for an immediate rebake only when the target is current and its
        /// occurrence is dirty.
        /// </summary>
        internal bool ScheduleRebake(MapRun Run,
                                     MapSlot TargetSlot,
                                     bool TargetIsCurrent,
                                     bool GeometryDirty)
        {
            RequireCapturedRun(Run);
            RequireSlot(Run, TargetSlot);
            FeatureOccurrence Occurrence = TargetSlot.Occurrence;
            if (GeometryDirty)
                DirtyOccurrences.Add(Occurrence);
            return TargetIsCurrent && NeedsRebake(TargetSlot);
        }

        /// <summary>
        /// Same answer as ScheduleRebake, but it never marks anything dirty.
        /// </summary>
        internal bool RebakePending(MapRun Run,
                                    MapSlot TargetSlot,
                                    bool TargetIsCurrent)
        {
            RequireCapturedRun(Run);
            RequireSlot(Run, TargetSlot);
            return TargetIsCurrent && NeedsRebake(TargetSlot);
        }

        /// <summary>
        /// Performs no run or slot checks, unlike its callers.
        /// </summary>
        internal bool NeedsRebake(MapSlot TargetSlot)
        {
            return DirtyOccurrences.Contains(TargetSlot.Occurrence);
        }

        /// <summary>
        /// Marks every unreleased slot's occurrence dirty except the current one. Slots sharing the
        /// current occurrence are skipped because the comparison is by occurrence.
        /// </summary>
        internal void MarkOtherOccurrencesDirty(MapRun Run,
                                                MapSlot CurrentSlot)
        {
            RequireCapturedRun(Run);
            RequireSlot(Run, CurrentSlot);
            foreach (MapSlot Slot in Run.Slots)
            {
                if (!Slot.Released &&
                    !ReferenceEquals(Slot.Occurrence, CurrentSlot.Occurrence))
                    DirtyOccurrences.Add(Slot.Occurrence);
            }
        }

        /// <summary>
        /// True only when the run is live, the occurrence is not dirty, no bake of it is in flight,
        /// and any fallback request for it has settled. For example, right after
        /// RequestFallbackPage records a slot of this occurrence, the result is false until
        /// SettleFallbackProjection runs.
        /// </summary>
        internal bool ProjectionPrepared(MapSlot CurrentSlot)
        {
            FeatureOccurrence CurrentOccurrence = CurrentSlot.Occurrence;
            return !Released &&
                   !DirtyOccurrences.Contains(CurrentOccurrence) &&
                   !ReferenceEquals(BakingOccurrence, CurrentOccurrence) &&
                   (!ReferenceEquals(PreparedFallbackSlot?.Occurrence,
                                     CurrentOccurrence) ||
                    FallbackRequestSettled);
        }

        /// <summary>
        /// Stricter than ProjectionPrepared: this exact slot must already be shown, and no staged
        /// baked visual may be waiting for its occurrence. Otherwise SelectProjection would still
        /// have work to do.
        /// </summary>
        internal bool ProjectionReady(MapSlot CurrentSlot)
        {
            return ProjectionPrepared(CurrentSlot) &&
                   ReferenceEquals(ProjectionSlot, CurrentSlot) &&
                   !ReferenceEquals(PreparedVisual?.Occurrence,
                                    CurrentSlot.Occurrence);
        }

        /// <summary>
        /// Matches by occurrence, so a prepared or shown source for another slot of the same
        /// occurrence counts. It accepts a shown projection, a staged baked visual or a staged
        /// fallback.
        /// </summary>
        internal bool JumpProjectionPrepared(MapSlot TargetSlot)
        {
            return ProjectionPrepared(TargetSlot) &&
                   (ReferenceEquals(ProjectionSlot?.Occurrence,
                                    TargetSlot.Occurrence) ||
                    ReferenceEquals(PreparedVisual?.Occurrence,
                                    TargetSlot.Occurrence) ||
                    ReferenceEquals(PreparedFallbackSlot?.Occurrence,
                                    TargetSlot.Occurrence));
        }

        /// <summary>
        /// Deferred while a hooked publication is staged; CommitHooked calls it again after
        /// clearing the stage. It selects the run's active slot, not TargetSlot, and only when that
        /// slot shares the target's occurrence and the run reports the occurrence ready.
        /// </summary>
        internal void PublishCompletedCurrent(MapRun Run,
                                              MapSlot TargetSlot)
        {
            if (PendingHookedPublication.HasValue)
                return;
            MapSlot Selected = Run.SelectedActiveSlot;
            if (Selected != null &&
                ReferenceEquals(Selected.Occurrence, TargetSlot.Occurrence) &&
                Run.IsOccurrenceReady(TargetSlot.Occurrence))
                SelectProjection(Run, Selected.Index);
        }

        /// <summary>
        /// Only one hooked publication can be staged at a time.
        /// </summary>
        internal void BeginHookedPublication(GeneratedBatchKey Key,
                                             int Revision)
        {
            if (PendingHookedPublication.HasValue)
                throw new InvalidOperationException(
                    "A Hooked light publication is already staged.");
            PendingHookedPublication = ValueTuple.Create(Key, Revision);
        }

        /// <summary>
        /// The key and revision must match the staged pair exactly. The first slot of the target's
        /// occurrence stands for the whole occurrence when checking publication.
        /// </summary>
        internal void CommitHooked(MapRun Run,
                                   HookedPropTarget Target,
                                   int Revision)
        {
            if (!PendingHookedPublication.HasValue ||
                PendingHookedPublication.Value.Item1 != Target.BatchKey ||
                PendingHookedPublication.Value.Item2 != Revision)
                throw new InvalidOperationException(
                    "Hooked light registration does not own the staged publication.");
            PendingHookedPublication = null;
            PublishCompletedCurrent(Run, Target.Occurrence.Slots[0]);
        }

        /// <summary>
        /// Does nothing when nothing is staged, but a staged pair that does not match throws.
        /// Staged bake and fallback work is matched by request index, not occurrence identity, so
        /// every staged item from that request is discarded. Cleanup failures are collected and
        /// thrown together only after every step has run.
        /// </summary>
        internal void CancelHooked(GeneratedBatchKey Key, int Revision)
        {
            if (!PendingHookedPublication.HasValue)
                return;
            if (PendingHookedPublication.Value.Item1 != Key ||
                PendingHookedPublication.Value.Item2 != Revision)
                throw new InvalidOperationException(
                    "Hooked light cleanup does not own the staged publication.");
            PendingHookedPublication = null;
            List<Exception> Failures = null;
            if (PreparedVisual?.Occurrence.RequestIndex == Key.RequestIndex)
            {
                try { ReleasePreparedVisual(); }
                catch (Exception CleanupException)
                { (Failures ?? (Failures = new List<Exception>(2))).Add(CleanupException); }
            }
            if (PreparedFallbackSlot?.Occurrence.RequestIndex ==
                Key.RequestIndex)
            {
                // The occurrence becomes dirty again, so it needs a new bake or fallback before
                // ProjectionPrepared can be true.
                DirtyOccurrences.Add(PreparedFallbackSlot.Occurrence);
                PreparedFallbackSlot = null;
                FallbackRequestSettled = false;
                // The page is detached before Release, so a throwing Release cannot leave it
                // referenced, and the byte count is then re-measured without it.
                PageLease StagedPage = PreparedPage;
                PreparedPage = null;
                try { StagedPage?.Release(); }
                catch (Exception CleanupException)
                { (Failures ?? (Failures = new List<Exception>(2))).Add(CleanupException); }
                RetainedVisualByteCount = MeasureRetainedVisualBytes();
            }
            if (Failures != null)
                throw new AggregateException(
                    "Hooked staged light cleanup failed.",
                    Failures);
        }

        /// <summary>
        /// Only the occurrence recorded by BeginBake may finish. Its dirty mark is cleared only
        /// when PrepareVisual staged a result for it; a bake that ended without staging leaves it
        /// dirty.
        /// </summary>
        internal void CompleteBake(FeatureOccurrence Occurrence)
        {
            if (!ReferenceEquals(BakingOccurrence, Occurrence))
                throw new InvalidOperationException(
                    "A foreign occurrence completed the active " +
                    "light-volume bake.");
            BakingOccurrence = null;
            if (ReferenceEquals(PreparedVisual?.Occurrence, Occurrence))
                DirtyOccurrences.Remove(Occurrence);
        }

        /// <summary>
        /// Makes the handler's current segment the shown projection. Checks run in order of
        /// precedence: a staged baked visual, then a staged fallback, then no change when the exact
        /// slot is already shown, then a canonical restore when the occurrence changes, and
        /// otherwise a republish for another slot of the same occurrence.
        /// </summary>
        internal void SelectProjection(MapRun Run, int CurrentSlotIndex)
        {
            RequireCapturedRun(Run);
            if (CurrentSlotIndex < 0 || CurrentSlotIndex >= Run.Slots.Length)
                throw new ArgumentOutOfRangeException(nameof(CurrentSlotIndex));
            MapSlot CurrentSlot = Run.Slots[CurrentSlotIndex];
            RequireSlot(Run, CurrentSlot);
            // The slot must be the one the handler has actually selected, not just a valid slot.
            if (CurrentSlotIndex != Run.Handler.currentSegment)
                throw new InvalidOperationException(
                    "The light-volume projection slot is not selected.");
            if (!ProjectionPrepared(CurrentSlot))
                throw new InvalidOperationException(
                    "The selected light-volume projection is incomplete.");
            if (ReferenceEquals(PreparedVisual?.Occurrence,
                                CurrentSlot.Occurrence))
            {
                PublishPreparedVisual(CurrentSlot);
                return;
            }
            if (ReferenceEquals(PreparedFallbackSlot?.Occurrence,
                                CurrentSlot.Occurrence))
            {
                PublishProjection(CurrentSlot);
                return;
            }
            // Same slot already shown; nothing to republish.
            if (ReferenceEquals(ProjectionSlot, CurrentSlot))
                return;
            // No projection yet, or a different occurrence: the canonical map replaces any baked
            // map, whose lighting belongs to another occurrence.
            if (ProjectionSlot == null ||
                !ReferenceEquals(ProjectionSlot.Occurrence,
                                 CurrentSlot.Occurrence))
            {
                ActivateCanonicalProjection(CurrentSlot);
                return;
            }

            // Same occurrence, different slot: Current stays and only the globals or pages move to
            // the new slot.
            PublishProjection(CurrentSlot);
        }

        /// <summary>
        /// Coroutine that builds a fallback page for CurrentSlot's occurrence from the canonical
        /// map, one Advance per frame. It ends at once when the fallback is already shown or
        /// already requested for the occurrence. Otherwise it records the request first, so a
        /// missing translation, a rejected build or a rejected upload still leaves a request for
        /// settling, just without a page.
        /// </summary>
        internal IEnumerator RequestFallbackPage(MapRun Run,
                                                 MapSlot CurrentSlot,
                                                 Action RequireCurrent)
        {
            if (RequireCurrent == null)
                throw new ArgumentNullException(nameof(RequireCurrent));
            // RequireCurrent is called before any state changes and around every yield, so the
            // caller's check can abort between frames.
            RequireCurrent();
            RequireCapturedRun(Run);
            RequireSlot(Run, CurrentSlot);
            FeatureOccurrence Occurrence = CurrentSlot.Occurrence;
            if (FallbackProjectionActive &&
                ReferenceEquals(ProjectionSlot?.Occurrence, Occurrence))
                yield break;
            if (ReferenceEquals(PreparedFallbackSlot?.Occurrence, Occurrence))
                yield break;
            // A staged page for a previous request is dropped before the new request is recorded
            // and the count re-measured.
            PreparedPage?.Release();
            PreparedPage = null;
            PreparedFallbackSlot = CurrentSlot;
            FallbackRequestSettled = false;
            RetainedVisualByteCount = MeasureRetainedVisualBytes();
            if (!TryOccurrenceBounds(CurrentSlot,
                                     out Bounds SourceBounds,
                                     out Vector3 Translation))
                yield break;
            // The first slot's source id names the occurrence for the page build and for its
            // warnings.
            string OccurrenceId = Occurrence.Slots[0].Source.Id;
            // Only the byte figure is needed here; the snapshot is discarded.
            var Capacity = QueryAdditionalCapacity(out _);
            if (!CanonicalMap.TryBeginPageBuild(SourceBounds,
                                               OccurrenceId,
                                               PageByteLimit,
                                               Capacity,
                                               out LightVolumeVisualMap.PageBuild
                                                   PageBuild,
                                               out string Warning))
            {
                // Logged once per distinct text; the request stays recorded without a page.
                RecordPageRejection(Warning);
                yield break;
            }
            LightVolumeVisualMap.Page Visual = null;
            bool Transferred = false;
            bool UploadRejected = false;
            try
            {
                while (true)
                {
                    RequireCurrent();
                    LightVolumeVisualMap.PageAdvance Advance =
                        PageBuild.Advance();
                    if (Advance == LightVolumeVisualMap.PageAdvance.UploadRejected)
                    {
                        UploadRejected = true;
                        break;
                    }
                    if (Advance == LightVolumeVisualMap.PageAdvance.Complete)
                        break;
                    // Yields one frame between build steps, which ends only on Complete or
                    // UploadRejected.
                    yield return null;
                    RequireCurrent();
                }
                if (!UploadRejected)
                {
                    RequireCurrent();
                    // Transferred is set only after the page is stored in PreparedPage, so the
                    // finally block releases it if anything between TakePage and the assignment
                    // throws.
                    Visual = PageBuild.TakePage();
                    var Page =
                        new LightVolumeRun.PageLease(Visual, Occurrence, Translation);
                    PreparedPage = Page;
                    Transferred = true;
                    RetainedVisualByteCount = MeasureRetainedVisualBytes();
                }
            }
            finally
            {
                if (!Transferred)
                    Visual?.Release();
                // Runs on every exit, including when the enumerator is disposed before the build
                // finishes.
                PageBuild.Dispose();
            }
            if (UploadRejected)
                RecordPageRejection(
                    LightVolumeVisualMap.PageUploadRejection(OccurrenceId));
        }

        /// <summary>
        /// Requests a fallback page for the slot and then settles it. No request is made when a
        /// staged baked visual already covers the occurrence, or when a baked map (not canonical,
        /// not fallback) is already shown for it.
        /// </summary>
        internal IEnumerator PrepareFallbackPage(MapRun Run,
                                                 MapSlot CurrentSlot,
                                                 Action RequireCurrent)
        {
            if (RequireCurrent == null)
                throw new ArgumentNullException(nameof(RequireCurrent));
            RequireCurrent();
            RequireCapturedRun(Run);
            RequireSlot(Run, CurrentSlot);
            if (ReferenceEquals(PreparedVisual?.Occurrence,
                                CurrentSlot.Occurrence))
                yield break;
            if (!ReferenceEquals(Current, Canonical) &&
                !FallbackProjectionActive &&
                ReferenceEquals(ProjectionSlot?.Occurrence,
                                CurrentSlot.Occurrence))
                yield break;
            IEnumerator Request = RequestFallbackPage(Run,
                                                      CurrentSlot,
                                                      RequireCurrent);
            try
            {
                // The inner enumerator is forwarded by hand and disposed in finally, so its own
                // finally (releasing an untaken page and disposing the build) runs even when this
                // coroutine is abandoned.
                while (Request.MoveNext())
                    yield return Request.Current;
            }
            finally
            {
                (Request as IDisposable)?.Dispose();
            }
            RequireCurrent();
            // Settlement happens even when the request produced no page.
            SettleFallbackProjection(CurrentSlot);
        }

        /// <summary>
        /// Marks a finished fallback request as settled and clears its occurrence's dirty mark,
        /// which makes it prepared for SelectProjection.
        /// </summary>
        internal void SettleFallbackProjection(MapSlot CurrentSlot)
        {
            if (!ReferenceEquals(PreparedFallbackSlot?.Occurrence,
                                 CurrentSlot.Occurrence))
            {
                // A mismatch is tolerated only when the fallback was already adopted for this
                // occurrence. Adoption clears PreparedFallbackSlot. The adopted fallback satisfies
                // the pending rebake as well.
                if (PreparedFallbackSlot == null &&
                    FallbackProjectionActive &&
                    ReferenceEquals(ProjectionSlot?.Occurrence,
                                    CurrentSlot.Occurrence))
                {
                    DirtyOccurrences.Remove(CurrentSlot.Occurrence);
                    return;
                }
                throw new InvalidOperationException(
                    "The settled fallback does not match " +
                    "its requested map slot.");
            }
            FallbackRequestSettled = true;
            DirtyOccurrences.Remove(CurrentSlot.Occurrence);
        }

        /// <summary>
        /// Unity's object truth test makes a destroyed or null candidate false; after Release this
        /// always returns false.
        /// </summary>
        internal bool Owns(LightVolume Candidate)
        {
            return !Released && Candidate && ReferenceEquals(Candidate, Volume);
        }

        /// <summary>
        /// Samples the lighting currently shown at a world position. When the canonical map is
        /// shown for a native layout segment, the position is first mapped through the slot frame's
        /// inverse, because the canonical data are laid out in that frame's untransformed space.
        /// </summary>
        internal Color SampleCurrentProjection(Vector3 WorldPosition)
        {
            LightVolumeVisualMap Visual = FallbackProjectionActive
                ? CanonicalMap
                : CurrentMap;
            MapSlot CurrentSlot = ProjectionSlot;
            if ((FallbackProjectionActive ||
                 ReferenceEquals(Visual, Canonical)) &&
                CurrentSlot != null && !CurrentSlot.Released &&
                CurrentSlot.Source is INativeLayoutSegmentSource)
                WorldPosition = CurrentSlot.Frame.InversePoint(WorldPosition);
            return Visual.Sample(WorldPosition);
        }

        internal Color SampleCanonical(Vector3 WorldPosition)
        {
            return CanonicalMap.Sample(WorldPosition);
        }

        /// <summary>
        /// True only the first time a given reason text is seen in this run.
        /// </summary>
        internal bool RecordUnsupportedReason(string Reason)
        {
            return WarnedUnsupportedReasons.Add(Reason);
        }

        /// <summary>
        /// Publishes map globals for Visual. An active fallback takes precedence. A baked map, or a
        /// missing slot, is published with zero translation. The canonical map uses the translation
        /// of the shown slot, or else the given slot, with zero when no single translation exists.
        /// </summary>
        internal void PublishVisualGlobals(LightVolumeVisualMap Visual,
                                           MapSlot CurrentSlot)
        {
            if (FallbackProjectionActive && ProjectionSlot != null)
            {
                PublishFallbackGlobals(ProjectionSlot);
                return;
            }
            if (!ReferenceEquals(Visual, Canonical) || CurrentSlot == null)
            {
                Visual.PublishMapGlobals(default(Vector3));
                return;
            }
            MapSlot Occurrence = ProjectionSlot ?? CurrentSlot;
            CanonicalMap.PublishMapGlobals(
                TryProjectionTranslation(Occurrence, out Vector3 Translation)
                    ? Translation
                    : default(Vector3));
        }

        /// <summary>
        /// Shows the canonical map for CurrentSlot. If loading or publishing fails, the prior
        /// visual and its globals are restored and the original exception is rethrown; when the
        /// restore also fails, both errors are combined. On success, state switches before cleanup,
        /// so the canonical map stays shown even if later cleanup throws.
        /// </summary>
        private void ActivateCanonicalProjection(MapSlot CurrentSlot)
        {
            LightVolumeVisualMap PriorVisual = CurrentMap;
            MapSlot PriorSlot = ProjectionSlot;
            try
            {
                CanonicalMap.RestoreLive(OwnedVolume);
                CanonicalMap.PublishMapGlobals(
                    TryProjectionTranslation(CurrentSlot, out Vector3 Translation)
                        ? Translation
                        : default(Vector3));
            }
            catch (Exception FirstFailure)
            {
                try
                {
                    PriorVisual.RestoreLive(OwnedVolume);
                    PublishVisualGlobals(PriorVisual, PriorSlot);
                }
                catch (Exception SecondFailure)
                {
                    throw new AggregateException(
                        "Occurrence light projection and prior projection " +
                        "restoration both failed.",
                        FirstFailure,
                        SecondFailure);
                }
                // A bare throw keeps the first failure's stack trace.
                throw;
            }
            Current = Canonical;
            ProjectionSlot = CurrentSlot;
            PreparedFallbackSlot = null;
            FallbackRequestSettled = false;
            FallbackProjectionActive = false;
            List<Exception> CleanupFailures = null;
            // Pages belong to a fallback that is no longer shown.
            try { ReleaseFallbackPages(); }
            catch (Exception CleanupException)
            {
                (CleanupFailures ?? (CleanupFailures = new List<Exception>(2))).Add(
                    CleanupException);
            }
            // A baked prior map is destroyed, so its occurrence loses that lighting and is marked
            // dirty unless it is the occurrence now shown.
            if (!ReferenceEquals(PriorVisual, Canonical))
            {
                if (PriorSlot != null && !ReferenceEquals(PriorSlot.Occurrence,
                                                         CurrentSlot.Occurrence))
                    DirtyOccurrences.Add(PriorSlot.Occurrence);
                try
                {
                    LightVolumeVisualMap.Destroy(PriorVisual, CanonicalMap);
                }
                catch (Exception CleanupException)
                {
                    (CleanupFailures ??
                     (CleanupFailures = new List<Exception>(2)))
                        .Add(CleanupException);
                }
            }
            RetainedVisualByteCount = MeasureRetainedVisualBytes();
            // A single failure is rethrown as itself; several are wrapped together.
            if (CleanupFailures is { Count: 1 })
                ExceptionPropagation.Throw(CleanupFailures[0]);
            if (CleanupFailures != null)
                throw new AggregateException(
                    "Prior occurrence light projection cleanup failed.",
                    CleanupFailures);
        }

        /// <summary>
        /// Moves the shown projection to CurrentSlot without changing Current. When a staged
        /// fallback matches the occurrence, fallback mode switches on and a staged page for it
        /// replaces the live page. When no page exists for the occurrence, any pages are dropped
        /// and the canonical map is published at the slot's translation.
        /// </summary>
        private void PublishProjection(MapSlot CurrentSlot)
        {
            MapSlot PriorSlot = ProjectionSlot;
            if (ReferenceEquals(PreparedFallbackSlot?.Occurrence,
                                CurrentSlot.Occurrence))
                FallbackProjectionActive = true;
            if (FallbackProjectionActive)
            {
                FeatureOccurrence Occurrence = CurrentSlot.Occurrence;
                if (PreparedPage != null &&
                    ReferenceEquals(PreparedPage.Occurrence, Occurrence))
                {
                    PageLease PriorPage = FallbackPage;
                    FallbackPage = PreparedPage;
                    PreparedPage = null;
                    PriorPage?.Release();
                    RetainedVisualByteCount = MeasureRetainedVisualBytes();
                }
                else if (FallbackPage == null ||
                         !ReferenceEquals(FallbackPage.Occurrence, Occurrence))
                {
                    ReleaseFallbackPages();
                }
                ProjectionSlot = CurrentSlot;
                PublishFallbackGlobals(CurrentSlot);
                // While a baked map is still loaded and fallback now covers another occurrence,
                // the prior occurrence's baked lighting is no longer shown, so it is marked dirty.
                if (PriorSlot != null && !ReferenceEquals(Current, Canonical) &&
                    !ReferenceEquals(PriorSlot.Occurrence,
                                     CurrentSlot.Occurrence))
                    DirtyOccurrences.Add(PriorSlot.Occurrence);
                // Rebinding the settled request to this slot lets AdoptFallbackOwner's reference
                // check pass when a different slot of the same occurrence is selected.
                if (PreparedFallbackSlot != null &&
                    FallbackRequestSettled &&
                    ReferenceEquals(PreparedFallbackSlot.Occurrence,
                                    CurrentSlot.Occurrence))
                    PreparedFallbackSlot = CurrentSlot;
                AdoptFallbackOwner();
                return;
            }
            // Outside fallback mode, pages are dropped. Globals are republished only for the
            // canonical map, because a baked map keeps the zero-translation globals set when it
            // was published.
            ReleaseFallbackPages();
            ProjectionSlot = CurrentSlot;
            if (ReferenceEquals(Current, Canonical))
                PublishVisualGlobals(CurrentMap, CurrentSlot);
        }

        /// <summary>
        /// With no consistent translation, the canonical map is published untranslated. A page for
        /// this occurrence is published at the translation, and throws if the placement moved since
        /// the build. Otherwise the canonical map is published at the translation.
        /// </summary>
        private void PublishFallbackGlobals(MapSlot CurrentSlot)
        {
            if (!TryProjectionTranslation(CurrentSlot, out Vector3 Translation))
            {
                CanonicalMap.PublishMapGlobals(default(Vector3));
                return;
            }
            if (FallbackPage != null &&
                ReferenceEquals(CurrentSlot.Occurrence,
                                FallbackPage.Occurrence))
                FallbackPage.Publish(Translation);
            else
                CanonicalMap.PublishMapGlobals(Translation);
        }

        /// <summary>
        /// Completes a settled fallback once its requesting slot is the shown slot. The request
        /// fields are cleared first. If a baked map is still loaded, the canonical map is loaded
        /// and republished and the baked map is destroyed, with the same rollback-and-rethrow
        /// pattern as ActivateCanonicalProjection.
        /// </summary>
        private void AdoptFallbackOwner()
        {
            if (!FallbackProjectionActive || !FallbackRequestSettled ||
                PreparedFallbackSlot == null || ProjectionSlot == null ||
                !ReferenceEquals(PreparedFallbackSlot, ProjectionSlot))
                return;
            LightVolumeVisualMap PriorVisual = CurrentMap;
            PreparedFallbackSlot = null;
            FallbackRequestSettled = false;
            if (ReferenceEquals(PriorVisual, Canonical))
                return;
            try
            {
                CanonicalMap.RestoreLive(OwnedVolume);
                PublishFallbackGlobals(ProjectionSlot);
                LightVolumeVisualMap.Destroy(PriorVisual, CanonicalMap);
            }
            catch (Exception FirstFailure)
            {
                try
                {
                    PriorVisual.RestoreLive(OwnedVolume);
                    PublishFallbackGlobals(ProjectionSlot);
                }
                catch (Exception SecondFailure)
                {
                    throw new AggregateException(
                        "Fallback map adoption and prior-map " +
                        "restoration both failed.",
                        FirstFailure,
                        SecondFailure);
                }
                throw;
            }
            Current = Canonical;
            RetainedVisualByteCount = MeasureRetainedVisualBytes();
        }

        /// <summary>
        /// Finds where the occurrence's lighting lies in canonical space. This works only for
        /// ordinary native segments with a single translation and a live inventory capture. Bounds
        /// are moved back by the translation; a capture centred at (110, 0, 0) with translation
        /// (100, 0, 0) yields a centre of (10, 0, 0).
        /// </summary>
        private bool TryOccurrenceBounds(MapSlot CurrentSlot,
                                         out Bounds SourceBounds,
                                         out Vector3 Translation)
        {
            SourceBounds = default;
            Translation = default;
            FeatureOccurrence Occurrence = CurrentSlot.Occurrence;
            bool ValidOrdinarySegment =
                Occurrence.Slots.Count != 0 &&
                Occurrence.Slots[0].Source is NativeOrdinarySegmentSource
                && TryProjectionTranslation(CurrentSlot,
                                                   out Translation);
            if (!ValidOrdinarySegment ||
                !LightVolumeBakeInventory.TryCapture(OwnedVolume,
                                                    CurrentSlot,
                                                    false,
                                                    out LightVolumeBakeInventory
                                                        Capture,
                                                    out string LiveWarning))
                return false;
            SourceBounds = Capture.Bounds;
            SourceBounds.center -= Translation;
            return true;
        }

        /// <summary>
        /// Picks the smallest spacing not below the volume's current spacing whose grid fits the
        /// axis limit, the page byte limit and the available memory. Spacing is InitialSpacing ×
        /// step / 256, so step 256 keeps it and 512 doubles it. The step doubles until a plan fits,
        /// then a binary search narrows the range. The volume is changed only on success.
        /// </summary>
        internal bool TryPrepareBake(LightVolume Volume,
                                     bool Compute,
                                     LightVolumeBakeInventory Inventory,
                                     out LightVolumeBakePlan Plan,
                                     out string Rejection)
        {
            Plan = null;
            Rejection = null;
            Bounds TargetBounds = Inventory.Bounds;
            Vector3 Size = TargetBounds.size;
            float InitialSpacing = Volume.raySpacing;
            if (!UnityValueContract.Finite(TargetBounds.min) ||
                !UnityValueContract.Finite(TargetBounds.center) ||
                !UnityValueContract.Finite(Size) ||
                Size.x <= 0f || Size.y <= 0f || Size.z <= 0f ||
                InitialSpacing <= 0f || float.IsNaN(InitialSpacing) ||
                float.IsInfinity(InitialSpacing))
                throw new InvalidOperationException(
                    "PEAK calculated invalid light-volume render bounds.");
            // One capacity figure is used for every candidate, so the search compares sizes
            // against a fixed budget.
            var SnapshotResult = QueryAdditionalCapacity(out DxgiVideoMemory.Snapshot?
                                                                LiveSnapshot);
            long AvailableBytes = SnapshotResult;
            uint MaximumGridAxis = checked((uint)SystemInfo.maxTexture3DSize);
            int LowStep = 256;
            var Minimum = EvaluateBakeCandidate(Volume,
                                                Compute,
                                                Inventory,
                                                Size,
                                                InitialSpacing,
                                                256,
                                                MaximumGridAxis,
                                                AvailableBytes);
            // The baseline is evaluated first so that the rejection can quote its required bytes.
            if (AvailableBytes <= 0)
            {
                Rejection = CapacityRejection(
                    "the requested light-volume working set",
                    Minimum.RequiredBytes,
                    AvailableBytes,
                    LiveSnapshot);
                return false;
            }
            if (Minimum.Unrepresentable)
            {
                Rejection = "the light-volume grid cannot fit the " +
                            "available local memory";
                return false;
            }
            BakeCandidate Accepted = Minimum;
            if (Minimum.Plan == null)
            {
                // A grid of at most 4 cells per axis cannot shrink further with a coarser spacing.
                if (Minimum.MinimumGrid)
                {
                    Rejection = CapacityRejection(
                        "the minimum light-volume working set",
                        Minimum.RequiredBytes,
                        AvailableBytes,
                        LiveSnapshot);
                    return false;
                }
                // From here LowStep always fails and HighStep is the next probe, growing 512,
                // 1024, 2048 and so on.
                int HighStep = 512;
                while (true)
                {
                    Accepted = EvaluateBakeCandidate(Volume,
                                                     Compute,
                                                     Inventory,
                                                     Size,
                                                     InitialSpacing,
                                                     HighStep,
                                                     MaximumGridAxis,
                                                     AvailableBytes);
                    if (Accepted.Unrepresentable)
                    {
                        Rejection = "the light-volume grid cannot fit the " +
                                    "available local memory";
                        return false;
                    }
                    if (Accepted.Plan != null)
                        break;
                    if (Accepted.MinimumGrid)
                    {
                        Rejection = CapacityRejection(
                            "the minimum light-volume working set",
                            Accepted.RequiredBytes,
                            AvailableBytes,
                            LiveSnapshot);
                        return false;
                    }
                    LowStep = HighStep;
                    if (HighStep == int.MaxValue)
                    {
                        Rejection = "the light-volume grid cannot fit the " +
                                    "available local memory";
                        return false;
                    }
                    // Doubling saturates at int.MaxValue; a candidate that still fails there ends
                    // the search with a rejection.
                    HighStep = HighStep > int.MaxValue / 2
                        ? int.MaxValue
                        : HighStep * 2;
                }
                // Invariant: LowStep fails and HighStep fits, with Accepted holding HighStep's
                // candidate. If 256 fails and 512 fits, the probe is 384; a fit gives 256..384 and
                // the next probe 320, and so on until the steps are adjacent. The search assumes
                // that fitting never breaks as the step grows, and it throws if a midpoint
                // contradicts that.
                while (HighStep - LowStep > 1)
                {
                    int MidpointStep = LowStep + (HighStep - LowStep) / 2;
                    var Midpoint = EvaluateBakeCandidate(Volume,
                                                         Compute,
                                                         Inventory,
                                                         Size,
                                                         InitialSpacing,
                                                         MidpointStep,
                                                         MaximumGridAxis,
                                                         AvailableBytes);
                    if (Midpoint.Unrepresentable ||
                        (Midpoint.MinimumGrid && Midpoint.Plan == null))
                        throw new InvalidOperationException(
                            "The monotonic light-volume planner produced " +
                            "an invalid search interval.");
                    if (Midpoint.Plan == null)
                    {
                        LowStep = MidpointStep;
                        continue;
                    }
                    HighStep = MidpointStep;
                    Accepted = Midpoint;
                }
            }
            LightVolumeBakePlan AcceptedPlan = Accepted.Plan ??
                           throw new InvalidOperationException(
                               "The light-volume planner lost " +
                               "its accepted candidate.");
            // The accepted spacing and grid are written only now, with the grid anchored at the
            // target bounds' minimum and centre.
            Volume.raySpacing = Accepted.Spacing;
            Volume.gridRes = Accepted.Grid;
            Volume.gridOffset = TargetBounds.min;
            Volume.gridCenter = TargetBounds.center;
            Plan = AcceptedPlan;
            return true;
        }

	        /// <summary>
	        /// Sizes the grid at one spacing and works out its memory. For example, a 64 × 32 × 64
	        /// grid has 131,072 cells at 8 bytes each, giving 1,048,576 map bytes. With Compute,
	        /// each of the 2,048 x·y columns takes 256 bytes, giving 524,288 configuration bytes. A
	        /// plan is built only when every limit holds.
	        /// </summary>
	        private BakeCandidate EvaluateBakeCandidate(LightVolume Volume,
	                                                    bool Compute,
	                                                    LightVolumeBakeInventory Inventory,
	                                                    Vector3 Size,
	                                                    float InitialSpacing,
	                                                    int ScaleStep,
	                                                    uint MaximumGridAxis,
                                                    long AvailableBytes)
        {
            float Spacing = InitialSpacing * (ScaleStep / 256f);
            // A huge step times the spacing can overflow to infinity; that candidate is marked
            // unrepresentable instead of sized.
            if (float.IsInfinity(Spacing))
                return new BakeCandidate(Spacing,
                                         default,
                                         long.MaxValue,
                                         false,
                                         true,
                                         null);
            uint3 Grid = LightGrid(Size, Spacing);
            if (Grid.x == 0 || Grid.y == 0 || Grid.z == 0)
                throw new InvalidOperationException(
                    "PEAK calculated an empty light-volume grid.");
            // Checked arithmetic throws on overflow rather than wrapping into a small size.
            long CellCount = checked((long)Grid.x * Grid.y * Grid.z);
            long MapBytes = checked(CellCount * 8L);
            long ConfigurationLayers = checked((long)Grid.x * Grid.y);
            long ConfigurationBytes = Compute
                ? checked(ConfigurationLayers * 256L)
                : 0L;
            long BasePeakBytes = BakeBasePeakBytes(MapBytes,
                                                   Volume.blurRadius,
                                                   Compute,
                                                   Inventory);
            long RequiredBytes = checked(BasePeakBytes + ConfigurationBytes);
            // The base peak is compared against what remains after the configuration bytes, so the
            // sum is never formed against the budget.
            bool WithinLimits =
                Grid.x <= MaximumGridAxis && Grid.y <= MaximumGridAxis &&
                Grid.z <= MaximumGridAxis && MapBytes <= PageByteLimit &&
                ConfigurationBytes <= PageByteLimit &&
                ConfigurationBytes <= int.MaxValue &&
                ConfigurationBytes <= AvailableBytes &&
                BasePeakBytes <= AvailableBytes - ConfigurationBytes;
            LightVolumeBakePlan Plan = null;
            if (WithinLimits)
                Plan = new LightVolumeBakePlan(
                    Compute,
                    Inventory.BlasInitialBytes,
                    MapBytes,
                    RequiredBytes,
                    Inventory.AccelerationPeakBytes,
                    Inventory.BuildScratchBytes,
                    ConfigurationBytes,
                    Inventory.TopLevelBytes);
            return new BakeCandidate(
                Spacing,
                Grid,
                RequiredBytes,
                Grid.x <= 4u &&
                Grid.y <= 4u &&
                Grid.z <= 4u,
                false,
                Plan);
        }

        /// <summary>
        /// Off Windows the nominal size is used as it is. On Windows it is capped at eight times
        /// the configured bytes; 512 MiB configured against 8 GiB nominal gives 4 GiB.
        /// </summary>
        private static ulong NoLiveCapacity(ulong NominalBytes,
                                            long ConfiguredBytes,
                                            bool Windows)
        {
            if (!Windows)
                return NominalBytes;
            return Math.Min(NominalBytes,
                            checked((ulong)ConfiguredBytes * 8ul));
        }

        /// <summary>
        /// The larger of reported usage and this run's retained bytes counts as used. A budget of 6
        /// GiB with 4 GiB used and 1 GiB retained leaves 2 GiB; any usage at or above the budget
        /// leaves 0.
        /// </summary>
        private static ulong LiveAdditionalCapacity(
            DxgiVideoMemory.Snapshot Snapshot,
            ulong RetainedBytes)
        {
            ulong ExternalUsage = Math.Max(Snapshot.CurrentUsage,
                                           RetainedBytes);
            return ExternalUsage >= Snapshot.Budget
                ? 0
                : Snapshot.Budget - ExternalUsage;
        }

        /// <summary>
        /// Each axis is size over spacing, rounded through CeilToMultiple with 4.
        /// </summary>
        private static uint3 LightGrid(Vector3 Size, float Spacing)
        {
            return new uint3(
                LightVolume.CeilToMultiple(Size.x / Spacing, 4),
                LightVolume.CeilToMultiple(Size.y / Spacing, 4),
                LightVolume.CeilToMultiple(Size.z / Spacing, 4));
        }

        /// <summary>
        /// Estimates peak bake bytes. The blur phase holds map × components, one more map and a
        /// doubled executable map: 5 maps with blur, 4 without. Without Compute this adds the light
        /// buffer. With Compute, the result is the larger of the trace peak and the blur phase plus
        /// the resident trace data, each including a fixed 12 bytes.
        /// </summary>
        private static long BakeBasePeakBytes(long MapBytes,
                                              int BlurRadius,
                                              bool Compute,
                                              LightVolumeBakeInventory Inventory)
        {
            long ComponentCount = BlurRadius > 0 ? 2L : 1L;
            long ExecutableMapBytes = checked(MapBytes * 2L);
            long BlurPhaseBytes = checked(MapBytes * ComponentCount +
                                         MapBytes + ExecutableMapBytes);
            if (!Compute)
                return checked(BlurPhaseBytes +
                               Inventory.LightBufferBytes);

            LightVolumeBakeInventory Measured = Inventory;
            long TraceResidentBytes = checked(
                Measured.AccelerationResidentBytes +
                Measured.BuildScratchBytes +
                Measured.TopLevelBytes +
                Measured.LightBufferBytes + 12L);
            long TracePeakBytes = checked(
                MapBytes +
                Measured.AccelerationPeakBytes +
                Measured.LightBufferBytes + 12L);
            long BlurPeakBytes = checked(BlurPhaseBytes + TraceResidentBytes);
            return Math.Max(TracePeakBytes, BlurPeakBytes);
        }

        /// <summary>
        /// With a live snapshot, capacity is the budget minus the larger of usage and retained
        /// bytes. Otherwise it is the fixed no-live figure minus retained bytes, floored at 0. The
        /// unsigned result is clamped to long.MaxValue before the checked conversion.
        /// </summary>
        internal long QueryAdditionalCapacity(
            out DxgiVideoMemory.Snapshot? LiveSnapshot)
        {
            ulong RetainedBytes = (ulong)RetainedVisualByteCount;
            DxgiVideoMemory.Snapshot Snapshot = default;
            if (VideoMemory?.TryQuery(out Snapshot) == true)
            {
                LiveSnapshot = Snapshot;
                return checked((long)Math.Min(
                    LiveAdditionalCapacity(Snapshot, RetainedBytes),
                    long.MaxValue));
            }
            LiveSnapshot = null;
            return NoLiveCapacityBytes <= RetainedBytes
                ? 0
                : checked((long)Math.Min(NoLiveCapacityBytes - RetainedBytes,
                                          long.MaxValue));
        }

        /// <summary>
        /// Checks a single allocation step before it happens. With a live snapshot only the
        /// immediate bytes are compared with the measured room. Without one, the whole planned peak
        /// must fit the fixed limit. A negative step, or a peak below the step, is rejected as an
        /// invalid plan.
        /// </summary>
        internal void RequireAdditionalAllocation(long ImmediateBytes,
                                                  long PlannedPeakBytes,
                                                  string Phase)
        {
            if (ImmediateBytes < 0 || PlannedPeakBytes < ImmediateBytes)
                throw new InvalidOperationException(
                    "The light-volume allocation plan is invalid.");
            long AvailableBytes = QueryAdditionalCapacity(out var LiveSnapshot);
            long RequestedBytes = LiveSnapshot.HasValue
                ? ImmediateBytes
                : PlannedPeakBytes;
            if (RequestedBytes > AvailableBytes)
                throw new InvalidOperationException(
                    CapacityRejection("The light-volume " + Phase,
                                      RequestedBytes,
                                      AvailableBytes,
                                      LiveSnapshot) + ".");
        }

        /// <summary>
        /// Builds the rejection text. Without a snapshot it quotes only the available bytes; with
        /// one it also quotes the budget, the current usage and the bytes this run retains.
        /// </summary>
        private string CapacityRejection(string Work,
                                         long RequestedBytes,
                                         long AvailableBytes,
                                         DxgiVideoMemory.Snapshot? LiveSnapshot)
        {
            if (!LiveSnapshot.HasValue)
                return Work + " requires " + RequestedBytes +
                       " bytes, but only " + AvailableBytes +
                       " bytes are available under the conservative " +
                       "fallback limit";
            DxgiVideoMemory.Snapshot Snapshot = LiveSnapshot.Value;
            return Work + " requires " + RequestedBytes +
                   " bytes, but the live DXGI budget is " +
                   Snapshot.Budget + " bytes, current usage is " +
                   Snapshot.CurrentUsage +
                   " bytes, and JALLETIX retains " + RetainedVisualByteCount +
                   " bytes, leaving " + AvailableBytes + " bytes available";
        }

        /// <summary>
        /// Current is added only when it differs from Canonical, so the canonical bytes are never
        /// counted twice.
        /// </summary>
        private long MeasureRetainedVisualBytes()
        {
            long Bytes = Canonical?.OwnedBytes ?? 0;
            if (Current != null && !ReferenceEquals(Current, Canonical))
                Bytes = checked(Bytes + Current.OwnedBytes);
            if (PreparedVisual != null)
                Bytes = checked(Bytes + PreparedVisual.Visual.OwnedBytes);
            if (FallbackPage != null)
                Bytes = checked(Bytes + FallbackPage.OwnedBytes);
            if (PreparedPage != null)
                Bytes = checked(Bytes + PreparedPage.OwnedBytes);
            return Bytes;
        }

        private void RecordPageRejection(string Warning)
        {
            if (RecordUnsupportedReason(Warning))
                Plugin.JALLETIXLog.LogWarning(Warning);
        }

        /// <summary>
        /// Both fields are detached and the count is re-measured before either release, so the
        /// count excludes the pages even if a release throws. Each step runs regardless of earlier
        /// failures; one failure is rethrown as itself, several are aggregated.
        /// </summary>
        private void ReleaseFallbackPages()
        {
            PageLease Live = FallbackPage;
            PageLease Staged = PreparedPage;
            FallbackPage = null;
            PreparedPage = null;
            List<Exception> Failures = null;
            try { RetainedVisualByteCount = MeasureRetainedVisualBytes(); }
            catch (Exception Exception)
            { (Failures ?? (Failures = new List<Exception>(3))).Add(Exception); }
            try { Live?.Release(); }
            catch (Exception Exception)
            { (Failures ?? (Failures = new List<Exception>(3))).Add(Exception); }
            try { Staged?.Release(); }
            catch (Exception Exception)
            { (Failures ?? (Failures = new List<Exception>(3))).Add(Exception); }
            if (Failures is { Count: 1 })
                ExceptionPropagation.Throw(Failures[0]);
            if (Failures != null)
                throw new AggregateException(
                    "Fallback light-volume page cleanup failed.",
                    Failures);
        }

        /// <summary>
        /// Republishes the current globals. It returns false after Release, before Capture, and
        /// while a baked map is shown outside fallback mode, since that map's globals are not
        /// translation-based.
        /// </summary>
        internal bool RepublishProjectionGlobals()
        {
            LightVolumeVisualMap Visual = Current;
            if (Released || Visual == null)
                return false;
            if (FallbackProjectionActive && ProjectionSlot != null)
            {
                PublishFallbackGlobals(ProjectionSlot);
                return true;
            }
            if (!ReferenceEquals(Visual, Canonical))
                return false;
            PublishVisualGlobals(Visual, ProjectionSlot);
            return true;
        }

        /// <summary>
        /// Tears down the run once; Released is set first, so a repeat call or a throwing step
        /// cannot run the teardown twice. Every step runs even if earlier ones fail, with failures
        /// chained into one exception thrown after all state is cleared. The canonical visual is
        /// put back on the volume while both the volume and its texture are still alive.
        /// </summary>
        internal void Release()
        {
            if (Released)
                return;
            Released = true;
            PendingHookedPublication = null;
            LightVolumeVisualMap CanonicalVisual = Canonical;
            LightVolumeVisualMap CurrentVisual = Current;
            Exception Failure = null;
            try { ReleasePreparedVisual(); }
            catch (Exception Exception) { Failure = Exception; }
            try { ReleaseFallbackPages(); }
            catch (Exception Exception)
            {
                Failure = Failure == null
                    ? Exception
                    : new AggregateException(
                        "Prepared visual and fallback page release both failed.",
                        Failure,
                        Exception);
            }
            try
            {
                LightVolume OwnedVolume = Volume;
                // Unity's truth test skips a destroyed volume or texture.
                if (OwnedVolume && CanonicalVisual != null &&
                    CanonicalVisual.Texture)
                    CanonicalVisual.ApplyVisual(OwnedVolume);
            }
            catch (Exception Exception)
            {
                Failure = Failure == null
                    ? Exception
                    : new AggregateException(
                        "Canonical visual restoration also failed.",
                        Failure,
                        Exception);
            }
            try
            {
                if (CurrentVisual != null && CanonicalVisual != null &&
                    !ReferenceEquals(CurrentVisual, CanonicalVisual))
                    LightVolumeVisualMap.Destroy(CurrentVisual, CanonicalVisual);
            }
            catch (Exception Exception)
            {
                Failure = Failure == null
                    ? Exception
                    : new AggregateException(
                        "Visual light cleanup also failed.",
                        Failure,
                        Exception);
            }
            try { VideoMemory?.Dispose(); }
            catch (Exception Exception)
            {
                Failure = Failure == null
                    ? Exception
                    : new AggregateException(
                        "Video-memory budget release also failed.",
                        Failure,
                        Exception);
            }
            LightVolumeHarmonyAdapter.UnbindRun(this);
            Volume = null;
            Canonical = null;
            Current = null;
            ProjectionSlot = null;
            PreparedFallbackSlot = null;
            FallbackRequestSettled = false;
            FallbackProjectionActive = false;
            BakingOccurrence = null;
            // Cleared together with the leases, so no dirty mark outlives the run.
            DirtyOccurrences.Clear();
            RetainedVisualByteCount = 0L;
            if (Failure != null)
                ExceptionPropagation.Throw(Failure);
        }

        /// <summary>
        /// Stages a finished bake result for the baking occurrence. Current must still be the map
        /// the bake started from. The byte total is computed before the lease is stored, so a
        /// checked overflow leaves the state unchanged.
        /// </summary>
        internal void PrepareVisual(MapRun Run,
                                    LightVolumeVisualMap Previous,
                                    LightVolumeVisualMap Staged,
                                    MapSlot TargetSlot)
        {
            RequireCapturedRun(Run);
            RequireSlot(Run, TargetSlot);
            if (!ReferenceEquals(Current, Previous) ||
                !ReferenceEquals(BakingOccurrence, TargetSlot.Occurrence))
                throw new InvalidOperationException(
                    "The map run cannot prepare this occurrence " +
                    "light volume.");
            long Bytes = checked(MeasureRetainedVisualBytes() +
                                 Staged.OwnedBytes);
            PreparedVisual = new LightVolumeRun.PreparedVisualLease(
                Staged,
                TargetSlot.Occurrence);
            RetainedVisualByteCount = Bytes;
        }

        /// <summary>
        /// Loads the staged baked map into the live volume with zero-translation globals, with
        /// rollback to the prior visual on failure. On success it becomes Current, fallback state
        /// and pages are dropped, and any prior baked map is destroyed, marking its occurrence
        /// dirty unless it is the target's.
        /// </summary>
        private void PublishPreparedVisual(MapSlot TargetSlot)
        {
            LightVolumeVisualMap StagedVisual = PreparedVisual.Visual;
            LightVolumeVisualMap PriorVisual = CurrentMap;
            MapSlot PriorSlot = ProjectionSlot;
            try
            {
                StagedVisual.ApplyVisual(OwnedVolume);
                StagedVisual.PublishMapGlobals(default(Vector3));
            }
            catch (Exception FirstFailure)
            {
                try
                {
                    PriorVisual.RestoreLive(OwnedVolume);
                    // ProjectionSlot can be null before the first projection, in which case the
                    // target slot supplies the translation.
                    PublishVisualGlobals(PriorVisual,
                                        ProjectionSlot ?? TargetSlot);
                }
                catch (Exception SecondFailure)
                {
                    throw new AggregateException(
                        "Light-volume publication and prior-map restoration " +
                        "both failed.",
                        FirstFailure,
                        SecondFailure);
                }
                throw;
            }
            Current = StagedVisual;
            PreparedVisual = null;
            ProjectionSlot = TargetSlot;
            PreparedFallbackSlot = null;
            FallbackRequestSettled = false;
            FallbackProjectionActive = false;
            List<Exception> CleanupFailures = null;
            try { ReleaseFallbackPages(); }
            catch (Exception CleanupException)
            {
                (CleanupFailures ?? (CleanupFailures = new List<Exception>(2))).Add(
                    CleanupException);
            }
            if (!ReferenceEquals(PriorVisual, Canonical))
            {
                if (PriorSlot != null && !ReferenceEquals(PriorSlot.Occurrence,
                                                         TargetSlot.Occurrence))
                    DirtyOccurrences.Add(PriorSlot.Occurrence);
                try
                {
                    LightVolumeVisualMap.Destroy(PriorVisual,
                                                CanonicalMap,
                                                StagedVisual);
                }
                catch (Exception CleanupException)
                {
                    (CleanupFailures ??
                     (CleanupFailures = new List<Exception>(2)))
                        .Add(CleanupException);
                }
            }
            RetainedVisualByteCount = MeasureRetainedVisualBytes();
            if (CleanupFailures is { Count: 1 })
                ExceptionPropagation.Throw(CleanupFailures[0]);
            if (CleanupFailures != null)
                throw new AggregateException(
                    "Published light-volume cleanup failed.",
                    CleanupFailures);
        }

        /// <summary>
        /// Discarding a staged bake leaves its occurrence without valid lighting, so the occurrence
        /// is marked dirty.
        /// </summary>
        private void ReleasePreparedVisual()
        {
            PreparedVisualLease StagedVisual = PreparedVisual;
            if (StagedVisual == null)
                return;
            PreparedVisual = null;
            DirtyOccurrences.Add(StagedVisual.Occurrence);
            LightVolumeVisualMap.Destroy(StagedVisual.Visual,
                                        CanonicalMap,
                                        CurrentMap);
            RetainedVisualByteCount = MeasureRetainedVisualBytes();
        }

        /// <summary>
        /// Finds the single translation shared by the occurrence's native slots (counted only when
        /// a root is active) and by every active peak attachment. Any rotation, scale mismatch or
        /// differing offset gives false, and so does a case where nothing contributes. For example,
        /// native (100, 0, 0) with an attachment at (100, 0, 0) yields (100, 0, 0), while an
        /// attachment at (101, 0, 0) yields false.
        /// </summary>
        private bool TryProjectionTranslation(MapSlot CurrentSlot,
                                              out Vector3 Translation)
        {
            Translation = default(Vector3);
            if (CurrentSlot.Released)
                return false;
            FeatureOccurrence Occurrence = CurrentSlot.Occurrence;
            bool Found = false;
            bool ActiveOrdinaryRoot = false;
            foreach (Transform Root in Occurrence.Roots)
                if (Root && Root.gameObject.activeInHierarchy)
                {
                    ActiveOrdinaryRoot = true;
                    break;
                }
            // Checked even when no root is active, so inconsistent native slots reject the
            // occurrence either way.
            if (!TryNativeTranslation(Occurrence, out Vector3 NativeTranslation))
                return false;
            if (ActiveOrdinaryRoot &&
                !IncludeTranslation(ref Found,
                                    ref Translation,
                                    NativeTranslation))
                return false;
            foreach (MapSlot Slot in Occurrence.Slots) {
                Transform PeakAttachment = Slot.PeakAttachment;
                if (!PeakAttachment || !PeakAttachment.gameObject.activeInHierarchy)
                    continue;
                PeakAttachmentSource PeakSource = Slot.PeakSource;
                if (PeakSource is null ||
                    !PeakAttachment.lossyScale.Equals(PeakSource.RootScale))
                    return false;
                PlacementFrame PeakFrame =
                    PlacementPlan.PlacedPeakFrame(Slot);
                if (PeakFrame.Rotated ||
                    !IncludeTranslation(ref Found,
                                        ref Translation,
                                        PeakFrame.Offset))
                    return false;
            }
            return Found;
        }

        /// <summary>
        /// The first candidate sets the translation; every later one must equal it exactly.
        /// </summary>
        private static bool IncludeTranslation(ref bool Found,
                                               ref Vector3 Translation,
                                               Vector3 Candidate)
        {
            if (!Found) {
                Translation = Candidate;
                Found = true;
                return true;
            }
            return Translation.Equals(Candidate);
        }

        /// <summary>
        /// Takes the first slot's offset and requires each slot to be non-custom, unrotated, at
        /// that same offset, and with its container scale equal to its source's root scale.
        /// </summary>
        private static bool TryNativeTranslation(FeatureOccurrence Occurrence,
                                                 out Vector3 Translation)
        {
            PlacementFrame First = Occurrence.Slots[0].Frame;
            Translation = First.Offset;
            if (First.Rotated)
                return false;
            foreach (MapSlot Slot in Occurrence.Slots)
            {
                if (Slot.Source is CustomLayoutSegmentSource ||
                    Slot.Frame.Rotated ||
                    !Slot.Frame.Offset.Equals(Translation) ||
                    !Slot.Container.lossyScale.Equals(
                        Slot.Source.RootScale))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The run must match this object's identity and point back to it; after Release every
        /// check fails.
        /// </summary>
        private void RequireRun(MapRun Run)
        {
            if (Released || Run.Identity != RunIdentity ||
                !ReferenceEquals(Run.LightVolumes, this))
                throw new InvalidOperationException(
                    "The canonical light volume belongs to another map run.");
        }

        /// <summary>
        /// In addition to RequireRun, Capture must have filled every lease.
        /// </summary>
        private void RequireCapturedRun(MapRun Run)
        {
            RequireRun(Run);
            if (Volume == null || Canonical == null || Current == null)
                throw new InvalidOperationException(
                    "The map run has no canonical light-volume lease.");
        }

        /// <summary>
        /// The slot must be unreleased and sit at its own index in the run's slot array.
        /// </summary>
        private static void RequireSlot(MapRun Run, MapSlot CurrentSlot)
        {
            int Index = CurrentSlot.Index;
            if (CurrentSlot.Released ||
                Index < 0 || Index >= Run.Slots.Length ||
                !ReferenceEquals(Run.Slots[Index], CurrentSlot))
                throw new InvalidOperationException(
                    "The light-volume projection slot does not " +
                    "belong to the map run.");
        }
    }
}
