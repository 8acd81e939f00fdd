/*
 * Retires map slots that players have left behind. It frees the slots' PhotonView IDs, destroys
 * their objects and swaps each segment for an inactive marker. ReleaseOldZones picks a target
 * prefix two slots behind the current index. Online, the master publishes it as a room property;
 * HandleReleasedProperties checks each incoming value and stores it as pending.
 * TryApplyReleasedPrefix applies the pending prefix only when no quicksave, transition, deferred
 * network work or feature mutation is active. Each slot's retirement reserves and zeroes view IDs
 * first, captures prior segment state and, if any step throws, restores that state before
 * rethrowing. Per-run counters live on the instance reached through Current.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

namespace JALLETIX.Library;

/// <summary>
/// Per-run retirement state. The static methods reach it through Current, so they need a live map
/// run.
/// </summary>
internal sealed class ReleasedSlotRetirement
{
    /// <summary>
    /// Resolves the state owned by the active run. It throws InvalidOperationException when no run
    /// exists, so every static method that touches Current fails outright outside a run.
    /// </summary>
    private static ReleasedSlotRetirement Current =>
        Map.CurrentRun?.Retirement ?? throw new InvalidOperationException("No map run owns released-slot retirement.");

    /// <summary>
    /// Inactive parent for release markers. ReleasedZones creates it on first use and
    /// ClearReleasedZones destroys it.
    /// </summary>
    internal GameObject ReleasedRoot { get; set; }
    /// <summary>
    /// View IDs that CommitViewRetirement has reserved. PrepareViewRetirement refuses to plan an ID
    /// already here, and rollback removes entries it undoes.
    /// </summary>
    internal HashSet<int> RetiredViewIds { get; } = new();
    /// <summary>
    /// Highest slot index actually retired. Slots 0 through this value are released, and -1 means
    /// none are.
    /// </summary>
    internal int ReleasedThrough { get; set; } = -1;
    /// <summary>
    /// Highest prefix accepted from the room property or an offline request but not yet applied. It
    /// only moves forward.
    /// </summary>
    internal int PendingReleasedThrough { get; set; } = -1;
    /// <summary>
    /// Prefix the master has published but not yet seen come back. HandleReleasedProperties resets
    /// it to -1 once an equal or higher value arrives, and offline requests keep it at -1.
    /// </summary>
    internal int RequestedReleasedThrough { get; set; } = -1;
    /// <summary>
    /// Re-entrancy guard. While it is set, TryApplyReleasedPrefix returns false at once instead of
    /// starting a nested retirement pass.
    /// </summary>
    internal bool ApplyingReleasedPrefix { get; set; }

    /// <summary>
    /// Resets every counter to its empty value. It only drops the ReleasedRoot reference;
    /// destroying the object is ClearReleasedZones' job.
    /// </summary>
    internal void ReleaseState()
    {
        ReleasedRoot = null;
        RetiredViewIds.Clear();
        ReleasedThrough = -1;
        PendingReleasedThrough = -1;
        RequestedReleasedThrough = -1;
        ApplyingReleasedPrefix = false;
    }

    /// <summary>
    /// Scans slots in order and returns the first unreleased, non-Nadir slot whose segment campfire
    /// or segment parent contains the given campfire's transform. It reports -1 and false when no
    /// slot matches.
    /// </summary>
    internal static bool TryGetSlot(global::Campfire campfire, out int index)
    {
        // The first match wins, so when several slots' hierarchies contain the campfire, the
        // lowest index is reported.
        for (int candidate = 0; candidate < Map.Slots.Length; candidate++)
        {
            MapSlot slot = Map.Slots[candidate];
            if (!slot.Released &&
                !(slot.Source is NadirLayoutSegmentSource) &&
                ((slot.Segment.segmentCampfire &&
                  TransformOwnership.Contains(
                      slot.Segment.segmentCampfire.transform,
                      campfire.transform)) ||
                 (slot.Segment.segmentParent &&
                  TransformOwnership.Contains(
                      slot.Segment.segmentParent.transform,
                      campfire.transform))))
            {
                index = candidate;
                return true;
            }
        }

        index = -1;
        return false;
    }

    /// <summary>
    /// True only while a map is active and the index equals the run's terminal index.
    /// </summary>
    internal static bool IsRunTerminal(int Index) =>
        Map.Active &&
        Index == MapTransitionCoordinator.RunTerminalIndex();

    /// <summary>
    /// The last slot is excluded because a direct advance needs a following slot to move to.
    /// </summary>
    internal static bool IsNadirAdvance(int Index) =>
        Map.Active &&
        Index >= 0 &&
        Index < Map.Slots.Length - 1 &&
        Map.Slots[Index].Source is NadirLayoutSegmentSource;

    /// <summary>
    /// A peak advance needs a peak attachment and a next slot, and it must not be the terminal
    /// index. Terminal handling takes precedence over the peak.
    /// </summary>
    private static bool IsPeakAdvance(int index) =>
        Map.Active && index >= 0 && index < Map.Slots.Length - 1 &&
        Map.Slots[index].PeakAttachment &&
        !IsRunTerminal(index);

    /// <summary>
    /// Only the current map index can be an active native boundary. It must also be unreleased and
    /// carry a boundary kind other than None.
    /// </summary>
    private static bool IsActiveNativeProgressionBoundary(int index) =>
        Map.Active && index == Map.Index && index >= 0 &&
        index < Map.Slots.Length && !Map.Slots[index].Released &&
        Map.Slots[index].ProgressionBoundary !=
            NativeProgressionBoundaryKind.None;

    private static bool IsNativeProgressionAdvance(int index) =>
        IsActiveNativeProgressionBoundary(index) &&
        index < Map.Slots.Length - 1;

    /// <summary>
    /// A slot may advance directly if any one of the three rules holds.
    /// </summary>
    internal static bool CanDirectAdvance(int Index) =>
        IsPeakAdvance(Index) ||
        IsNadirAdvance(Index) ||
        IsNativeProgressionAdvance(Index);

    /// <summary>
    /// Acts only once the map has already moved to the slot after the completed one. For example,
    /// completing 3 while Map.Index is 4 generates slot 4 if it was deferred; if Map.Index is still
    /// 3, nothing happens.
    /// </summary>
    internal static void OnCampfireTransition(int completedIndex)
    {
        int destinationIndex = completedIndex + 1;
        if (!Map.Active || destinationIndex != Map.Index ||
            destinationIndex >= Map.Slots.Length)
            return;
        if (Map.CurrentRun.IsDeferredSlot(destinationIndex))
            LazySlotGenerator.GenerateLazySlot(destinationIndex);
    }

    /// <summary>
    /// Does nothing unless the run's environment enables RemoveOldZones.
    /// </summary>
    internal static void ReleaseOldZones()
    {
        if (!Map.Active ||
            !Map.CurrentRun.Configuration.Environment.RemoveOldZones)
            return;

        try
        {
            // Retention is advanced first so that RetirementTarget, called below, clamps against
            // the updated retained campfire slot.
            Map.CurrentRun.Quicksave
                .AdvanceRestoredHostCampfireRetention(Map.Index);
            Room room = PhotonNetwork.CurrentRoom;
            // Absorbs any prefix already published in the room before deciding whether to request
            // a new one.
            if (room != null)
                HandleReleasedProperties(room.CustomProperties);
            // Keeps the current slot and the one before it. With Map.Index 5 this requests slots 0
            // through 3, leaving 4 and 5 loaded; a negative result (Map.Index below 2) is rejected
            // by the range check.
            RequestReleasedThrough(Math.Min(Map.Index - 2,
                Map.Slots.Length - 1));
        }
        catch (Exception failure)
        {
            // The run's lazy generation is aborted before the original exception is rethrown, so
            // the failure never leaves a half-retired run continuing.
            AbortReleasedZoneFailure(
                "Released-zone cleanup failed",
                failure);
            throw;
        }
    }

    /// <summary>
    /// Aborts lazy generation for the current index. If the abort itself throws, both exceptions
    /// are wrapped together; otherwise it returns and the caller rethrows the original.
    /// </summary>
    private static void AbortReleasedZoneFailure(
        string message,
        Exception failure)
    {
        try
        {
            LazySlotGenerator.AbortLazyGeneration(
                Map.Index,
                message,
                failure);
        }
        catch (Exception abortFailure)
        {
            throw new AggregateException(
                "Released-zone cleanup and run abort both failed.",
                failure,
                abortFailure);
        }
    }

    private static void RequestReleasedThrough(int target)
    {
        // Out-of-range targets are ignored. RetirementTarget may lower the value further, down to
        // -1, when a retained slot or a spanning occurrence blocks the prefix.
        if (target < 0 || target >= Map.Slots.Length)
            return;
        target = RetirementTarget(target);
        if (target < 0)
            return;
        Room room = PhotonNetwork.CurrentRoom;
        // Offline there is no round trip, so the target goes straight into the pending value. It
        // never lowers a larger pending value, and it is applied at once.
        if (PhotonNetwork.OfflineMode)
        {
            Current.RequestedReleasedThrough = -1;
            Current.PendingReleasedThrough = Math.Max(
                Current.PendingReleasedThrough,
                target);
            TryApplyReleasedPrefix();
            return;
        }
        if (room == null)
            return;
        // Refreshes local counters from the room first so the comparison below sees the latest
        // published prefix.
        HandleReleasedProperties(room.CustomProperties);
        int observedRequest = Math.Max(
            Math.Max(
                Current.ReleasedThrough,
                Current.PendingReleasedThrough),
            Current.RequestedReleasedThrough);
        // Only the master publishes, and only a strictly larger prefix than anything already
        // released, pending or requested. For example, with released 2, pending 3 and requested
        // -1, a target of 3 is dropped and 4 is published.
        if (target <= observedRequest || !PhotonNetwork.IsMasterClient)
            return;

        int previousRequest = Current.RequestedReleasedThrough;
        // The request is recorded before publishing and put back to its previous value if Publish
        // reports failure, so a failed publish does not block a later retry.
        Current.RequestedReleasedThrough = target;
        if (!Map.CurrentRun.Network.RunProperties.Publish(
                "af.jalletix.library/state/released",
                target))
        {
            Current.RequestedReleasedThrough = previousRequest;
            Plugin.JALLETIXLog.LogError("The released-zone prefix could not be published.");
        }
    }

    /// <summary>
    /// Reads the released-prefix property, expected as an object array of generation ID (string),
    /// layout revision (int) and target slot (int). It accepts only a forward-moving target and
    /// then tries to apply it.
    /// </summary>
    internal static void HandleReleasedProperties(Hashtable Properties)
    {
        // The null-conditional check also returns when no run exists, so properties that arrive
        // outside a run are ignored.
        if (Map.CurrentRun?.Configuration.Environment.RemoveOldZones != true ||
            !Properties.ContainsKey("af.jalletix.library/state/released"))
            return;
        // An empty array means no prefix is set and is not treated as an error.
        if (Properties["af.jalletix.library/state/released"] is object[] empty &&
            empty.Length == 0)
            return;

        if (Properties["af.jalletix.library/state/released"] is not object[] details ||
            details.Length != 3 || details[0] is not string generationId)
        {
            LazySlotGenerator.AbortLazyGeneration(
                Map.Index,
                "Released-zone state validation failed");
            return;
        }

        // A value from another generation epoch is ignored silently rather than aborting, since it
        // belongs to a different layout generation.
        if (generationId != Map.GenerationEpoch)
            return;
        if (details[1] is not int revision || revision != Map.LayoutRevision ||
            details[2] is not int target ||
            target < 0 || target >= Map.Slots.Length)
        {
            LazySlotGenerator.AbortLazyGeneration(
                Map.Index,
                "Released-zone state validation failed");
            return;
        }

        // The published target is clamped again with local data, so a client holding a retained
        // campfire never releases past it.
        target = RetirementTarget(target);
        // Prefixes only grow. A value below what is already released or pending is logged and
        // dropped, while an equal value is accepted again.
        if (target < Current.ReleasedThrough ||
            target < Current.PendingReleasedThrough)
        {
            Plugin.JALLETIXLog.LogWarning(
                "Ignored a regressive released-zone prefix.");
            return;
        }

        Current.PendingReleasedThrough = target;
        // The master's outstanding request is satisfied once the room reports a target at least as
        // large.
        if (target >= Current.RequestedReleasedThrough)
            Current.RequestedReleasedThrough = -1;
        TryApplyReleasedPrefix();
    }

    /// <summary>
    /// Returns false when blocked, when re-entered or after aborting on a bad batch, and the
    /// pending prefix stays pending. It returns true when nothing is left to do or the prefix was
    /// applied.
    /// </summary>
    internal static bool TryApplyReleasedPrefix()
    {
        MapRun run = Map.CurrentRun;
        if (run?.Retirement.ApplyingReleasedPrefix == true)
            return false;
        if (Current.PendingReleasedThrough <= Current.ReleasedThrough)
            return true;
        // Retirement waits until the run is idle: no quicksave, no blocked generation, no deferred
        // network work, an idle transition lease with no queued transitions, no pending map and no
        // feature mutation. The initial view batch must also be ready.
        if (run == null || run.PendingQuicksave ||
            run.HookedGeneration.TransitionBlocked ||
            run.Network.DeferredOperations.HasPending ||
            run.Transitions.Lease.Current !=
            MapTransitionCoordinator.TransitionLease.State.Idle ||
            run.Transitions.QueuedTransitions.Count != 0 ||
            Map.Pending != null || run.FeatureMutationActive ||
            !Map.CurrentRun.Network.ViewBatches.InitialBatchReady)
            return false;

        // The pending value is clamped again to two slots behind the current index. For example,
        // pending 7 with Map.Index 6 applies only through slot 4.
        int target = RetirementTarget(Math.Min(
            Current.PendingReleasedThrough,
            Math.Min(Map.Index - 2, Map.Slots.Length - 1)));
        if (target <= Current.ReleasedThrough)
            return true;

        // Every batch in the range is checked before any slot is touched, so a malformed batch
        // aborts the run without releasing part of the range.
        for (int index = Current.ReleasedThrough + 1;
             index <= target; index++)
        {
            if (!ValidateReleasedViewBatch(index))
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Released-zone object batch validation failed");
                return false;
            }
            GloomVoiceRuntime.GloomVoiceClone clone =
                Map.Slots[index].GloomVoice;
            // A gloom voice clone is checked once, at its first slot, for ownership of the slots
            // it spans before those slots are retired.
            if (clone != null && index == clone.FirstSlot)
                clone.RequireSlotOwnership(Map.Slots);
        }

        bool released = false;
        run.Retirement.ApplyingReleasedPrefix = true;
        try
        {
            for (int index = Current.ReleasedThrough + 1;
                 index <= target; index++)
            {
                // Already-released slots are skipped but still advance ReleasedThrough.
                // ReleasedThrough moves one slot at a time, so slots retired before a failure stay
                // recorded as released.
                if (!Map.Slots[index].Released && !ReleaseSlot(index, null))
                    return false;
                Current.ReleasedThrough = index;
                released = true;
            }
        }
        catch (Exception failure)
        {
            AbortReleasedZoneFailure("Released-zone retirement failed", failure);
            throw;
        }
        finally
        {
            // The guard is cleared on every exit path, including the early return and the rethrow,
            // so later calls are not locked out.
            run.Retirement.ApplyingReleasedPrefix = false;
        }

        // The environment refresh runs only when this call actually released at least one slot.
        if (!released)
            return true;
        try
        {
            RefreshReleasedZones();
        }
        catch (Exception failure)
        {
            AbortReleasedZoneFailure(
                "Released-zone refresh failed",
                failure);
            throw;
        }
        return true;
    }

    /// <summary>
    /// If the slot at the target belongs to an occurrence whose batch slot lies beyond the target,
    /// the target moves to just before that occurrence's first slot, and the check repeats. For
    /// example, an occurrence covering slots 3 to 5 with batch index 5 turns target 4 into 2. The
    /// loop can end at -1.
    /// </summary>
    private static int ReleasedOccurrenceBoundary(int target)
    {
        while (target >= 0 && Map.Slots[target].Occurrence.BatchIndex > target)
            target = Map.Slots[target].Occurrence.Slots[0].Index - 1;
        return target;
    }

    /// <summary>
    /// Never releases the base-camp slot, the retained restored host campfire slot or anything
    /// after them. For example, a base camp at slot 3 caps the target at 2 before occurrence
    /// boundaries are applied.
    /// </summary>
    private static int RetirementTarget(int Target)
    {
        int baseCampIndex = SpawnTrackerTransaction.BaseCampSlotIndex();
        if (baseCampIndex >= 0)
            Target = Math.Min(Target, baseCampIndex - 1);
        int? retainedCampfire =
            Map.CurrentRun?.Quicksave.RetainedRestoredHostCampfireSlot;
        if (retainedCampfire != null)
            Target = Math.Min(
                Target,
                retainedCampfire.GetValueOrDefault() - 1);
        return ReleasedOccurrenceBoundary(Target);
    }

    /// <summary>
    /// Reads the slot's recorded view batch and raises the fake-item high-water mark to its next
    /// fake ID, so later fake IDs do not collide with released ones.
    /// </summary>
    private static bool ValidateReleasedViewBatch(int index)
    {
        if (!TryReadReleasedViewBatch(index, out _, out int nextFakeId))
            return false;
        Map.CurrentRun.Network.ViewBatches.IncludeFakeItemHighWater(
            nextFakeId);
        return true;
    }

    /// <summary>
    /// Returns true with empty results when there is nothing to check: index 0 or below, no room,
    /// no property, an empty record or a record from another generation epoch. It returns false for
    /// malformed records.
    /// </summary>
    private static bool TryReadReleasedViewBatch(
        int index,
        out int[] ids,
        out int NextFakeId)
    {
        ids = Array.Empty<int>();
        NextFakeId = 0;
        if (index <= 0 ||
            PhotonNetwork.CurrentRoom is not
                Room room ||
            room.CustomProperties[
                Map.CurrentRun.Network.ViewBatches.PropertyKey(index)] is
                    not object raw)
            return true;
        if (raw is not object[] record)
            return false;
        if (record.Length == 0)
            return true;
        if (record[0] is not string generationId)
            return false;
        if (generationId != Map.GenerationEpoch)
            return true;
        // The envelope must parse against the current epoch, layout revision and map seed, and
        // must not ask to replace fake items.
        if (!ViewBatchEnvelope.TryParse(
                raw,
                Map.GenerationEpoch,
                Map.LayoutRevision,
                FeatureGeneration.MapSeed(),
                out ViewBatchEnvelope envelope,
                out _) ||
            envelope.ReplaceFakeItems)
            return false;

        HashSet<int> seen = [];
        foreach (int viewId in envelope.ViewIds)
        {
            // View IDs must be positive, below Photon's view-ID limit and unique within the batch.
            if (viewId <= 0 || viewId >= PhotonNetwork.MAX_VIEW_IDS ||
                !seen.Add(viewId))
                return false;
        }
        seen.Clear();
        foreach (int fakeId in envelope.FakeIds)
        {
            // Fake IDs must be unique and lie in the range 0 to NextFakeId minus 1; NextFakeId 4
            // accepts 0 to 3.
            if (fakeId < 0 || fakeId >= envelope.NextFakeId ||
                !seen.Add(fakeId))
                return false;
        }
        ids = envelope.ViewIds;
        NextFakeId = envelope.NextFakeId;
        return true;
    }

    /// <summary>
    /// Retires one slot. It chooses which roots to destroy, retires their view IDs and swaps the
    /// segment for an inactive marker; on failure it restores everything captured. A non-null
    /// retainedSpawn keeps the slot's campfire and moves it onto that spawn. Every call in this
    /// class passes null.
    /// </summary>
    private static bool ReleaseSlot(int index, Transform retainedSpawn)
    {
        if (index < 0 || index >= Map.Slots.Length ||
            Map.Slots[index].Released)
            return false;
        MapSlot Slot = Map.Slots[index];
        GameObject retainedCampfireObject = Slot.Segment.segmentCampfire;
        global::Campfire retainedCampfire = retainedSpawn && retainedCampfireObject
            ? retainedCampfireObject.GetComponentInChildren<global::Campfire>(true) : null;
        // Keeping the campfire needs the campfire object, a Campfire component and a RespawnChest
        // beneath it. The message reports the slot as a one-based position.
        if (retainedSpawn && (!retainedCampfireObject || !retainedCampfire ||
            !retainedCampfireObject.GetComponentInChildren<RespawnChest>(true)))
            throw new InvalidOperationException(
                $"Caldera base-camp retention failed for layout position {index + 1}.");
        GameObject segmentParent = Slot.Segment.segmentParent;
        bool sharedContainer = false;
        // If another live slot's container overlaps this one, the whole container cannot be
        // destroyed and only this slot's own parts are taken.
        for (int other = 0; other < Map.Slots.Length; other++)
        {
            if (other != index && !Map.Slots[other].Released &&
                Map.Slots[other].Container && Slot.Container &&
                TransformOwnership.Overlaps(
                    Slot.Container,
                    Map.Slots[other].Container))
            {
                sharedContainer = true;
                break;
            }
        }

        List<GameObject> roots = new(2);
        if (Slot.Container)
        {
            if (!sharedContainer)
                roots.Add(Slot.Container.gameObject);
            else
            {
                if (segmentParent &&
                    !RequiredByLiveSlot(segmentParent.transform, index))
                    roots.Add(segmentParent);
                // The campfire is added as a separate root only when it is not retained, not
                // already under the segment parent and not needed by a live slot.
                if (!retainedSpawn && retainedCampfireObject &&
                    (!segmentParent ||
                     !retainedCampfireObject.transform.IsChildOf(
                         segmentParent.transform)) &&
                    !RequiredByLiveSlot(retainedCampfireObject.transform,
                    index))
                    roots.Add(retainedCampfireObject);
            }
        }
        // A peak attachment outside the container is destroyed separately unless a live slot still
        // references it.
        if (Slot.PeakAttachment && (!Slot.Container ||
            !TransformOwnership.Contains(Slot.Container, Slot.PeakAttachment)) &&
            !RequiredByLiveSlot(Slot.PeakAttachment, index))
            roots.Add(Slot.PeakAttachment.gameObject);
        // Captures every field the release overwrites so the catch block can put the slot back
        // exactly.
        GameObject OriginalParent = Slot.Segment.segmentParent;
        GameObject OriginalCampfire = Slot.Segment.segmentCampfire;
        Transform OriginalReconnect = Slot.Segment.reconnectSpawnPos;
        GameObject OriginalWallNext = Slot.Segment.wallNext;
        GameObject OriginalWallPrevious = Slot.Segment.wallPrevious;
        MapSlot.PeakAttachmentFacet OriginalPeak = Slot.PeakAttachmentState;
        Transform OriginalPeakAttachment = Slot.PeakAttachment;
        PeakHandler OriginalPeakHandler = Singleton<PeakHandler>._instance;
        PeakHandler EndCutscenePeakHandler =
            Map.CurrentRun?.PublicationOwner?.EndCutscenePeakHandler;
        // When the slot's peak attachment is the active PeakHandler, the singleton is switched to
        // the run's end-cutscene handler after release, and switched back on rollback.
        bool RestoreEndCutscenePeak =
            EndCutscenePeakHandler && OriginalPeakHandler &&
            OriginalPeakAttachment &&
            OriginalPeakAttachment == OriginalPeakHandler.transform;
        bool OriginalTerrainReady = Slot.TerrainReady;
        bool OriginalCampfireReady = Slot.CampfireReady;
        bool OriginalSupplementalReady = Slot.Occurrence.SupplementalReady;
        bool OriginalViewBatchReady = Slot.ViewBatchReady;
        ViewBatchSynchronization.PendingBatchRetirement
            ViewBatchRetirement = Map.CurrentRun.Network.ViewBatches
                .CapturePendingBatchRetirement(index);
        SortedDictionary<Segment, MapTransitionCoordinator.QueuedJump>
            PendingJumps = Map.CurrentRun.Transitions.PendingJumps;
        // Queued jumps for the slot's navigation role, for the peak and for the void controller
        // are removed on success and re-queued on failure.
        List<MapTransitionCoordinator.QueuedJump> RetiredJumps = new(3);
        if (PendingJumps.TryGetValue(Slot.NavigationRole,
                out MapTransitionCoordinator.QueuedJump primaryJump))
            RetiredJumps.Add(primaryJump);
        if (OriginalPeakAttachment && PendingJumps.TryGetValue(
                Segment.Peak,
                out MapTransitionCoordinator.QueuedJump peakJump))
            RetiredJumps.Add(peakJump);
        if (NadirRuntime.IsVoidControllerIndex(Map.Owner, index) &&
            PendingJumps.TryGetValue(Segment.VoidSwim,
                out MapTransitionCoordinator.QueuedJump voidJump))
            RetiredJumps.Add(voidJump);
        NativeFixtures.DetachedFixture detachedFixture =
            retainedSpawn && retainedCampfireObject
                ? new NativeFixtures.DetachedFixture(
                    retainedCampfireObject.transform) : null;
        FakeItemTransaction fakeItemTransaction =
            retainedSpawn && Map.Owner
                ? new FakeItemTransaction(Map.Owner) : null;
        // Views under a retained campfire are excluded so the kept campfire's network objects stay
        // registered.
        ViewRetirement retirement = PrepareViewRetirement(roots,
            retainedSpawn && retainedCampfireObject
                ? retainedCampfireObject.transform : null, index);
        GameObject marker = null;
        bool restoredPeakHandler = false;
        try
        {
            // View IDs are retired first. Any later throw in this block rolls them back with all
            // other state.
            CommitViewRetirement(retirement);
            // The marker name carries the index padded to three digits, for example
            // JALLETIX_Released_007.
            marker = new GameObject($"JALLETIX_Released_{index:D3}");
            ReplaceReleasedSegment(Slot, retainedSpawn, retainedCampfire, marker);
            Slot.ClearReadiness();
            Slot.Occurrence.SupplementalReady = false;
            Slot.MarkViewBatchPending();
            Map.CurrentRun.Network.ViewBatches.CommitPendingBatchRetirement(
                ViewBatchRetirement);
            foreach (MapTransitionCoordinator.QueuedJump jump in RetiredJumps)
                PendingJumps.Remove(jump.Segment);
            Slot.MarkReleased();
            FogCutoutProjection.Refresh();
            SpecialDayProjection.Refresh();
            AuthoringRuntime.RefreshSlot(index);
            if (RestoreEndCutscenePeak)
            {
                Singleton<PeakHandler>._instance = EndCutscenePeakHandler;
                restoredPeakHandler = true;
            }
        }
        catch (Exception primary)
        {
            // Each rollback step is guarded so one failing step does not skip the rest. If only
            // the original exception occurred, it is rethrown unchanged; otherwise all failures
            // are aggregated.
            List<Exception> failures = new() { primary };
            void Guard(Action action)
            {
                try
                {
                    action();
                }
                catch (Exception failure)
                {
                    failures.Add(failure);
                }
            }
            Guard(() => Slot.Segment._segmentParent = OriginalParent);
            Guard(() => Slot.Segment._segmentCampfire = OriginalCampfire);
            Guard(() =>
            {
                Slot.Segment.reconnectSpawnPos = OriginalReconnect;
                Slot.Segment.wallNext = OriginalWallNext;
                Slot.Segment.wallPrevious = OriginalWallPrevious;
            });
            Guard(() => Slot.RestorePeak(OriginalPeak));
            if (detachedFixture != null)
                Guard(detachedFixture.Restore);
            if (marker is not null)
                Guard(() =>
                {
                    // The marker is destroyed immediately so the restored segment never sees it in
                    // the hierarchy.
                    if (marker)
                        UnityEngine.Object.DestroyImmediate(marker);
                });
            Guard(() =>
            {
                Slot.RestoreReadiness(OriginalTerrainReady, OriginalCampfireReady);
                Slot.Occurrence.SupplementalReady = OriginalSupplementalReady;
                Slot.RestoreViewBatchReadiness(OriginalViewBatchReady);
                Slot.RestoreReleased();
            });
            Guard(() =>
                Map.CurrentRun.Network.ViewBatches
                    .RestorePendingBatchRetirement(ViewBatchRetirement));
            Guard(() =>
            {
                foreach (MapTransitionCoordinator.QueuedJump jump in RetiredJumps)
                    PendingJumps[jump.Segment] = jump;
            });
            if (fakeItemTransaction != null)
                Guard(fakeItemTransaction.Restore);
            Guard(() => RollbackViewRetirement(retirement));
            if (restoredPeakHandler)
                Guard(() => Singleton<PeakHandler>._instance =
                    OriginalPeakHandler);
            Guard(() => AuthoringRuntime.RefreshSlot(index));
            Guard(SpecialDayProjection.Refresh);
            Guard(FogCutoutProjection.Refresh);
            if (failures.Count != 1)
                throw new AggregateException(
                    "Released-zone retirement and its rollback both failed.",
                    failures);
            throw;
        }

        // The steps below run only after a committed release and are not rolled back if they
        // throw.
        Map.CurrentRun.Peak.RetireSlot(index);
        // The replay batch is retired once, by the occurrence's batch slot, and only when a
        // request index exists.
        if (index == Slot.Occurrence.BatchIndex &&
                Slot.Occurrence.RequestIndex != 0)
            Map.CurrentRun.Network.ViewBatches.RetireReplayBatch(
                Slot.Occurrence.RequestIndex);
        GloomVoiceRuntime.DismissReleasedGloomVoiceClone(Slot.GloomVoice);
        Slot.Occurrence.RetirePluginEntityPopulation();
        // Actors under each root are retired before ReleaseObjectsAfterRetirement destroys the
        // roots.
        foreach (GameObject root in roots)
            if (root)
                Slot.Occurrence.RetireActors(root);
        ReleaseObjectsAfterRetirement(roots);
        Map.CurrentRun.WorldInteractions.PruneReleased();
        return true;
    }

    /// <summary>
    /// Parents the marker under the inactive released root at the reconnect pose, so reconnect
    /// lookups still land where the slot was. It then points the segment's parent and reconnect
    /// fields at the marker or the kept campfire and clears the walls and the peak.
    /// </summary>
    private static void ReplaceReleasedSegment(
        MapSlot Slot,
        Transform retainedSpawn,
        global::Campfire retainedCampfire,
        GameObject marker)
    {
        GameObject zones = ReleasedZones();
        Transform reconnect = Slot.Segment.reconnectSpawnPos;
        marker.transform.SetParent(zones.transform, false);
        if (reconnect)
        {
            marker.transform.SetPositionAndRotation(
                reconnect.position,
                reconnect.rotation);
        }
        GameObject retainedFire = Slot.Segment.segmentCampfire;
        if (retainedSpawn && retainedCampfire && retainedFire)
        {
            // The campfire's fake items are dropped from the manager first, then the campfire
            // moves under the marker, keeping its world pose.
            RetireFakeItems(retainedFire);
            retainedFire.transform.SetParent(marker.transform, true);
            // Applies the rotation that carries the Campfire component onto the spawn: spawn
            // rotation times the inverse of the component's rotation, applied to the root. The
            // position shift then uses the component's post-rotation position, so the component
            // ends exactly at the spawn.
            retainedFire.transform.rotation =
                retainedSpawn.rotation *
                Quaternion.Inverse(retainedCampfire.transform.rotation) *
                retainedFire.transform.rotation;
            retainedFire.transform.position +=
                retainedSpawn.position -
                retainedCampfire.transform.position;
        }
        marker.SetActive(false);
        Slot.Segment._segmentParent = marker;
        // Without a kept campfire the slot has no campfire and reconnects at the marker.
        Slot.Segment._segmentCampfire = retainedSpawn ? retainedFire : null;
        Slot.Segment.reconnectSpawnPos =
            retainedSpawn ? retainedCampfire.transform : marker.transform;
        Slot.Segment.wallNext = null;
        Slot.Segment.wallPrevious = null;
        Slot.DetachPeak();
    }

    /// <summary>
    /// Creates the released root on first use under Map.Owner, or at scene root without an owner.
    /// It starts inactive, so every marker and kept campfire beneath it is inactive in the
    /// hierarchy.
    /// </summary>
    private static GameObject ReleasedZones()
    {
        if (Current.ReleasedRoot)
            return Current.ReleasedRoot;
        Current.ReleasedRoot = new GameObject("JALLETIX_ReleasedZones");
        Current.ReleasedRoot.transform.SetParent(
            Map.Owner ? Map.Owner.transform : null,
            false);
        Current.ReleasedRoot.SetActive(false);
        return Current.ReleasedRoot;
    }

    /// <summary>
    /// True when the root contains anything another unreleased slot still uses: its parent,
    /// campfire, reconnect point, either wall, peak attachment or peak respawn. Such roots must not
    /// be destroyed.
    /// </summary>
    private static bool RequiredByLiveSlot(
        Transform root,
        int released)
    {
        for (int index = 0; index < Map.Slots.Length; index++)
        {
            if (index == released || Map.Slots[index].Released)
                continue;
            MapSlot slot = Map.Slots[index];
            if ((slot.Segment.segmentParent &&
                    TransformOwnership.Contains(
                        root,
                        slot.Segment.segmentParent.transform)) ||
                (slot.Segment.segmentCampfire &&
                    TransformOwnership.Contains(
                        root,
                        slot.Segment.segmentCampfire.transform)) ||
                TransformOwnership.Contains(
                    root,
                    slot.Segment.reconnectSpawnPos) ||
                (slot.Segment.wallNext &&
                    TransformOwnership.Contains(
                        root,
                        slot.Segment.wallNext.transform)) ||
                (slot.Segment.wallPrevious &&
                    TransformOwnership.Contains(
                        root,
                        slot.Segment.wallPrevious.transform)) ||
                TransformOwnership.Contains(
                    root,
                    slot.PeakAttachment) ||
                TransformOwnership.Contains(root, slot.PeakRespawn))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Retires views, then records the original map sources as retired. If recording fails, the
    /// view IDs are restored and the objects are kept. Objects are destroyed only after both steps
    /// succeed.
    /// </summary>
    internal static void ReleaseRetirementBatch(
        MapRun Run,
        IReadOnlyList<GameObject> Values)
    {
        if (Run == null)
            throw new ArgumentNullException(nameof(Run));
        if (Values == null)
            throw new ArgumentNullException(nameof(Values));
        ViewRetirement retirement =
            PrepareViewRetirement(Values, null, -1);
        CommitViewRetirement(retirement);
        try
        {
            Run.MarkOriginalMapSourcesRetired();
        }
        catch (Exception failure)
        {
            try
            {
                RollbackViewRetirement(retirement);
            }
            catch (Exception rollback)
            {
                throw new AggregateException(
                    "Original map source retirement publication and its rollback both failed.",
                    failure,
                    rollback);
            }
            throw;
        }
        ReleaseObjectsAfterRetirement(Values);
    }

    /// <summary>
    /// A destroyed or null object is ignored. Unlike the batch path, there is no step after the
    /// commit that needs rollback.
    /// </summary>
    internal static void ReleaseObject(GameObject Value)
    {
        if (!Value)
            return;
        GameObject[] Values = { Value };
        CommitViewRetirement(PrepareViewRetirement(
            Values,
            null,
            -1));
        ReleaseObjectsAfterRetirement(Values);
    }

    /// <summary>
    /// For each object, every subsystem drops its references, then the object is queued for
    /// Destroy. Every step is guarded so one failure does not stop the rest, and all failures are
    /// thrown together after every object is processed.
    /// </summary>
    private static void ReleaseObjectsAfterRetirement(
        IReadOnlyList<GameObject> Values)
    {
        List<Exception> Failures = new();
        void Guard(Action cleanup)
        {
            try
            {
                cleanup();
            }
            catch (Exception failure)
            {
                Failures.Add(failure);
            }
        }

        foreach (GameObject Value in Values)
        {
            if (!Value)
                continue;
            Guard(() =>
                Map.CurrentRun?.HookedGeneration.RetireRoot(Value));
            Guard(() =>
                Map.CurrentRun?.PropInteractions.Retire(Value));
            Guard(() =>
                Map.CurrentRun?.SurfaceTextures.Retire(Value));
            Guard(() =>
                Map.CurrentRun?.NativeMaterials.Retire(Value));
            Guard(() =>
                Map.CurrentRun?.NativeSpawners.Retire(Value, false));
            Guard(() =>
                Map.CurrentRun?.ClimbingFixtures.Retire(Value));
            Guard(() =>
            {
                MapRun run = Map.CurrentRun;
                if (run == null)
                    return;
                // Actors are retired through each occurrence's first slot, so each occurrence is
                // visited once.
                foreach (MapSlot slot in run.Slots)
                {
                    if (ReferenceEquals(
                            slot,
                            slot.Occurrence.Slots[0]))
                        slot.Occurrence.RetireActors(Value);
                }
            });
            Guard(() =>
                Map.CurrentRun?.NativeSpawns
                   .RetireOutputs(Value));
            Guard(() =>
                SpecialDayProjection.DeactivatePreservingGlobals(Value));
            Guard(() => RetireFakeItems(Value));
            Guard(() =>
            {
                if (!Map.Owner)
                    return;
                Transform Root = Value.transform;
                // Drops spawn trackers that are destroyed or sit inside the object being released.
                Map.Owner._spawnTrackers?.RemoveAll(Tracker =>
                    !Tracker ||
                    TransformOwnership.Contains(Root, Tracker.transform));
            });
            try
            {
                // Only outermost groupers are cleared, so nested groupers are not cleared a second
                // time; the surrounding catch also records failures from collecting them.
                PropGrouper[] Groupers = OutermostGroupers(Value);
                for (int groupIndex = 0;
                     groupIndex < Groupers.Length;
                     groupIndex++)
                {
                    PropGrouper Grouper = Groupers[groupIndex];
                    if (Grouper)
                        Guard(() =>
                            NativeFeatureGeneration.Clear(Grouper));
                }
            }
            catch (Exception Fail)
            {
                Failures.Add(Fail);
            }
            Guard(() =>
                OccurrenceHeightmapMeshes.ReleaseDeferred(Value.transform));
            Guard(() =>
            {
                if (Value)
                    UnityEngine.Object.Destroy(Value);
            });
        }
        if (Failures.Count != 0)
            throw new AggregateException(
                "Released map object cleanup failed.",
                Failures);
    }

    /// <summary>
    /// Keeps groupers not nested under another grouper. Transform.IsChildOf is true for a transform
    /// itself, so groupers sharing a transform are settled by index, keeping the lowest. For
    /// groupers on A, A/B and C, A and C are kept.
    /// </summary>
    private static PropGrouper[] OutermostGroupers(GameObject value)
    {
        PropGrouper[] groupers = value.GetComponentsInChildren<PropGrouper>(true);
        List<PropGrouper> outermost = new(groupers.Length);
        for (int index = 0; index < groupers.Length; index++)
        {
            PropGrouper grouper = groupers[index];
            if (!grouper)
                continue;
            Transform transform = grouper.transform;
            bool nested = false;
            for (int otherIndex = 0; otherIndex < groupers.Length; otherIndex++)
            {
                if (otherIndex == index)
                    continue;
                PropGrouper other = groupers[otherIndex];
                if (!other)
                    continue;
                Transform otherTransform = other.transform;
                if (transform == otherTransform
                        ? otherIndex < index
                        : transform.IsChildOf(otherTransform))
                {
                    nested = true;
                    break;
                }
            }
            if (!nested)
                outermost.Add(grouper);
        }
        return outermost.ToArray();
    }

    /// <summary>
    /// Plans view retirement without changing the view registry. It collects positive-ID views
    /// under the roots, skipping duplicate components and anything under excluded, then adds the
    /// slot's recorded batch IDs that are not in the hierarchy as entries without a component. An
    /// index of -1 reads no batch.
    /// </summary>
    private static ViewRetirement PrepareViewRetirement(
        IEnumerable<GameObject> roots,
        Transform excluded,
        int index)
    {
        ViewRetirement Plan = new();
        HashSet<int> SeenViews = new();
        HashSet<int> SeenComponents = new HashSet<int>();
        foreach (GameObject root in roots)
        {
            if (!root)
                continue;
            foreach (PhotonView component in
                root.GetComponentsInChildren<PhotonView>(true))
            {
                if (!component || component.ViewID <= 0 ||
                    !SeenComponents.Add(component.GetInstanceID()) ||
                    excluded && TransformOwnership.Contains(
                        excluded,
                        component.transform))
                    continue;
                int ViewId = component.ViewID;
                PhotonView Owner = PhotonNetwork.GetPhotonView(ViewId);
                // Throws if two components share an ID, the ID is already reserved, or the
                // registry holds a different view for it.
                if (!SeenViews.Add(ViewId) ||
                    Current.RetiredViewIds.Contains(ViewId) ||
                    Owner is not null && !ReferenceEquals(Owner, component))
                    throw new InvalidOperationException(
                        $"PhotonView {ViewId} cannot be retired safely.");
                Plan.Entries.Add((component, ViewId));
            }
        }
        if (!TryReadReleasedViewBatch(
                index,
                out int[] recorded,
                out int nextFakeId))
            throw new InvalidOperationException(
                "The released-zone object batch is invalid.");
        Map.CurrentRun.Network.ViewBatches.IncludeFakeItemHighWater(
            nextFakeId);
        foreach (int viewId in recorded)
        {
            if (SeenViews.Contains(viewId))
                continue;
            PhotonView owner = PhotonNetwork.GetPhotonView(viewId);
            // A recorded ID that is already retired is skipped while the registry stays empty for
            // it; a registry owner for it means it was reused.
            if (Current.RetiredViewIds.Contains(viewId))
            {
                if (owner is not null)
                    throw new InvalidOperationException(

                        $"Retired PhotonView {viewId} regained a live registry owner.");
            }
            else if (owner is not null)
                throw new InvalidOperationException(
                    $"PhotonView {viewId} is already owned outside its released batch.");
            else
                Plan.Entries.Add((null, viewId));
        }
        return Plan;
    }

    /// <summary>
    /// Reserves each ID and records it as committed before zeroing the component's ID, so rollback
    /// covers partial progress. Zeroing must remove the ID from the registry. Any failure rolls
    /// back and rethrows.
    /// </summary>
    private static void CommitViewRetirement(ViewRetirement Plan)
    {
        try
        {
            foreach ((PhotonView component, int viewId) in Plan.Entries)
            {
                if (!Current.RetiredViewIds.Add(viewId))
                    throw new InvalidOperationException(
                        $"PhotonView {viewId} is already retired.");
                Plan.Committed.Add((component, viewId));
                if (component is not null)
                    component.ViewID = 0;
                if (PhotonNetwork.GetPhotonView(viewId) is not null)
                    throw new InvalidOperationException(
                        $"PhotonView {viewId} did not unregister during retirement.");
            }
        }
        catch (Exception primary)
        {
            try { RollbackViewRetirement(Plan); }
            catch (Exception rollback)
            {
                throw new AggregateException(
                    "PhotonView retirement and its rollback both failed.",
                    primary,
                    rollback);
            }
            throw;
        }
    }

    /// <summary>
    /// Undoes committed entries in reverse. Each reservation is dropped; a zeroed component gets
    /// its ID back only while the registry is empty, and the re-registration is checked. Every
    /// entry is processed, the list is cleared, and then the first failure is thrown.
    /// </summary>
    private static void RollbackViewRetirement(ViewRetirement Plan)
    {
        Exception Failure = null;
        for (int index = Plan.Committed.Count - 1; index >= 0; index--)
        {
            (PhotonView component, int viewId) = Plan.Committed[index];
            if (!Current.RetiredViewIds.Remove(viewId) && Failure == null)
                Failure = new InvalidOperationException(
                    $"PhotonView {viewId} lost its retirement reservation.");
            try
            {
                if (component is null)
                    continue;
                PhotonView Owner = PhotonNetwork.GetPhotonView(viewId);
                if (component.ViewID == 0)
                {
                    if (Owner is not null)
                        throw new InvalidOperationException(

                            $"PhotonView {viewId} changed ownership during retirement rollback.");
                    component.ViewID = viewId;
                    if (!ReferenceEquals(PhotonNetwork.GetPhotonView(viewId), component))
                        throw new InvalidOperationException(

                            $"PhotonView {viewId} did not register during retirement rollback.");
                }
                else if (component.ViewID != viewId || !ReferenceEquals(Owner, component))
                    throw new InvalidOperationException(

                        $"PhotonView {viewId} changed ownership during retirement rollback.");
            }
            catch (Exception rollbackFailure)
            {
                if (Failure == null)
                    Failure = rollbackFailure;
            }
        }
        Plan.Committed.Clear();
        if (Failure != null)
            ExceptionPropagation.Throw(Failure);
    }

    /// <summary>
    /// Clones are dismissed only while the scene still exists. The root and every marker under it
    /// are destroyed immediately.
    /// </summary>
    internal static void ClearReleasedZones(bool SceneGone)
    {
        if (!SceneGone)
            GloomVoiceRuntime.DismissAllGloomVoiceClones();
        if (Current.ReleasedRoot)
            UnityEngine.Object.DestroyImmediate(Current.ReleasedRoot);
        Current.ReleasedRoot = null;
    }

    /// <summary>
    /// Removes the manager's entries for fake items under the object, plus any destroyed entries.
    /// The removed items' non-negative indices are then taken out of the hidden list, so released
    /// items stop counting as hidden.
    /// </summary>
    private static void RetireFakeItems(GameObject value)
    {
        FakeItemManager manager = FakeItemManager.Instance;
        if (!manager || !value)
            return;
        FakeItem[] items = value.GetComponentsInChildren<FakeItem>(true);
        if (items.Length == 0)
            return;
        HashSet<int> targets = new();
        foreach (FakeItem item in items)
            if (item)
                targets.Add(item.GetInstanceID());
        if (targets.Count == 0)
            return;
        List<FakeItem> allItems = manager.allFakeItems;
        if (allItems == null)
            return;
        HashSet<int> retired = new();
        allItems.RemoveAll(item =>
        {
            if (!item)
                return true;
            if (!targets.Contains(item.GetInstanceID()))
                return false;
            if (item.index >= 0)
                retired.Add(item.index);
            return true;
        });
        if (retired.Count == 0)
            return;
        List<int> hidden =
            manager.fakeItemData.hiddenItems;
        hidden?.RemoveAll(retired.Contains);
    }

    /// <summary>
    /// With water tied to the beach, once no unreleased slot comes from the Beach source, the
    /// water's views are retired and its objects released. Bindings and projections are then
    /// rebuilt for the remaining slots.
    /// </summary>
    private static void RefreshReleasedZones()
    {
        RunEnvironmentConfiguration environment =
            Map.CurrentRun.Configuration.Environment;
        if (!environment.NoWater && environment.WaterFollowsBeach)
        {
            bool BeachVisible = false;
            for (int index = 0; index < Map.Slots.Length; index++)
                if (!Map.Slots[index].Released &&
                    Map.Slots[index].Source.Id == "Beach")
                {
                    BeachVisible = true;
                    break;
                }
            if (!BeachVisible)
            {
                GameObject[] Retired =
                    Map.CurrentRun.Environment.WaterObjects;
                ViewRetirement Plan =
                    PrepareViewRetirement(Retired, null, -1);
                CommitViewRetirement(Plan);
                Map.CurrentRun.Environment.Release();
                ReleaseObjectsAfterRetirement(Retired);
            }
        }
        Campfire.Bind();
        AuthoringRuntime.Tick();
        WeatherProjection.BindEnvironment();
        TerrainSplatProjection.Refresh();
        MapEnvironmentProjection.SyncWater();
        WeatherProjection.PublishStorm();
    }

    /// <summary>
    /// Entries holds the planned IDs, with a null component for registry-only IDs. Committed holds
    /// the IDs reserved so far and drives rollback.
    /// </summary>
    internal sealed class ViewRetirement
    {
        internal List<(PhotonView Component, int ViewId)> Entries { get; } = new();
        internal List<(PhotonView Component, int ViewId)> Committed { get; } = new();
    }
}
