/*
 * Generates deferred map slots on demand and gates zone transitions around that generation for the
 * active map run. Campfire and direct-advance transitions are admitted, reserved or queued against
 * a per-run lease. WaitForTransitionGeneration turns a Reserved lease into Active, waits until the
 * destination occurrence is generated and lit, and CompleteTransitionLease then sets the lease to
 * Idle or schedules a coroutine that replays the lowest queued transition a frame later.
 * Generation requests go through GenerateLazySlot to a feature writer coroutine, which runs
 * GenerateLazySlotRoutine per request, snapshots readiness and root ids for rollback, and undoes
 * temporary object activation afterwards. Unrecoverable failures end in AbortLazyGeneration, which
 * marks the run aborted, releases it and leaves the current game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;
/// <summary>
/// This class builds deferred map slots on demand and coordinates zone transitions through one
/// lease per run. The lease moves from Idle to Reserved, then to Active, then back to Idle, or to
/// ReplayScheduled when transitions were queued meanwhile. A transition queued while hooked
/// generation blocks transitions moves an Idle lease to ReplayScheduled directly.
/// </summary>
internal sealed class LazySlotGenerator
{
    /// <summary>
    /// Outcomes of AdmitCampfireTransition: Native lets the native transition run now, Deferred
    /// means it must wait, and Stale means its slot has already been passed or cannot be queued.
    /// </summary>
    internal enum CampfireTransitionAdmission { Native, Deferred, Stale }

    /// <summary>
    /// The method queues nothing itself. Example with Map.Index 3: completed index 2 is Stale; 4 is
    /// Deferred only when CanQueueTransition accepts it (a Reserved or Active lease for destination
    /// 4), otherwise Stale; 3 with an Idle lease and no blocking reserves destination 4 and returns
    /// Native.
    /// </summary>
    internal static CampfireTransitionAdmission AdmitCampfireTransition(int CompletedIndex)
    {
        MapRun? Run = Map.CurrentRun;
        // Without an active run the native behavior applies unchanged.
        if (Run is not { Active: true }) return CampfireTransitionAdmission.Native;
        if (CompletedIndex < Map.Index) return CampfireTransitionAdmission.Stale;
        if (CompletedIndex > Map.Index)
        {
            if (!CanQueueTransition(Run, CompletedIndex)) return CampfireTransitionAdmission.Stale;
            return CampfireTransitionAdmission.Deferred;
        }

        // While hooked generation blocks transitions even an Idle lease defers, and
        // CanQueueTransition accepts the current slot in that case.
        if (Run.HookedGeneration.TransitionBlocked) return CampfireTransitionAdmission.Deferred;
        switch (Run.Transitions.Lease.Current)
        {
            case MapTransitionCoordinator.TransitionLease.State.Reserved:
            case MapTransitionCoordinator.TransitionLease.State.Active:
            case MapTransitionCoordinator.TransitionLease.State.ReplayScheduled:
                return CampfireTransitionAdmission.Deferred;
            case MapTransitionCoordinator.TransitionLease.State.Idle:
                // A terminal slot or a slot with a PeakAttachment has no next zone to reserve, so
                // it passes to the native code without a reservation.
                if (ReleasedSlotRetirement.IsRunTerminal(CompletedIndex)
                    || Map.Slots[CompletedIndex].PeakAttachment)
                    return CampfireTransitionAdmission.Native;
                // Reserve only the current zone's destination, and keep that reservation until
                // the native transition has taken it over.
                if (!TryReserveCampfireProgression(Run, CompletedIndex))
                    throw new InvalidOperationException("A campfire transition could not reserve its destination.");
                // The lease is now Reserved for CompletedIndex + 1 and the campfire quicksave is
                // prepared; WaitForTransitionGeneration takes that reservation over.
                return CampfireTransitionAdmission.Native;
            default:
                throw new InvalidOperationException("A map run has an unknown transition lease state.");
        }
    }

    /// <summary>
    /// Dropped silently without an active run; QueueTransition applies further filters.
    /// </summary>
    internal static void QueueCampfireTransition(int CompletedIndex)
    {
        MapRun? Run = Map.CurrentRun;
        if (Run is not { Active: true }) return;
        QueueTransition(Run, new MapTransitionCoordinator.QueuedTransition(
            MapTransitionCoordinator.QueuedTransitionKind.Campfire, CompletedIndex));
    }

    /// <summary>
    /// The destination is the slot after the completed one, and only a Reserved lease for exactly
    /// that destination is cleared. Unlike the other entry points this does not require the run to
    /// be active.
    /// </summary>
    internal static void CancelCampfireTransition(int CompletedIndex)
    {
        MapRun? Run = Map.CurrentRun;
        if (Run is not null) CancelReservedTransition(Run, CompletedIndex + 1);
    }

    /// <summary>
    /// Returns true only when it moved an Idle lease to Reserved(CompletedIndex + 1) for the
    /// current slot. Every other false result, except a stale index or a run that is no longer
    /// current, first queues a DirectAdvance. The blocking check comes before the index checks, so
    /// a stale index while blocked reaches QueueTransition, which drops it.
    /// </summary>
    internal static bool TryReserveDirectTransition(MapRun Run, int CompletedIndex)
    {
        if (!ReferenceEquals(Map.CurrentRun, Run) || !Run.Active) return false;
        if (Run.HookedGeneration.TransitionBlocked)
        {
            QueueTransition(Run, new MapTransitionCoordinator.QueuedTransition(
                MapTransitionCoordinator.QueuedTransitionKind.DirectAdvance, CompletedIndex));
            return false;
        }
        if (CompletedIndex < Map.Index) return false;
        if (CompletedIndex > Map.Index)
        {
            QueueTransition(Run, new MapTransitionCoordinator.QueuedTransition(
                MapTransitionCoordinator.QueuedTransitionKind.DirectAdvance, CompletedIndex));
            return false;
        }

        switch (Run.Transitions.Lease.Current)
        {
            case MapTransitionCoordinator.TransitionLease.State.Idle:
                // Example: Map.Index 5 and CompletedIndex 5 reserve destination 6.
                Run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.Reserved(CompletedIndex + 1);
                return true;
            case MapTransitionCoordinator.TransitionLease.State.Reserved:
            case MapTransitionCoordinator.TransitionLease.State.Active:
            case MapTransitionCoordinator.TransitionLease.State.ReplayScheduled:
                QueueTransition(Run, new MapTransitionCoordinator.QueuedTransition(
                    MapTransitionCoordinator.QueuedTransitionKind.DirectAdvance, CompletedIndex));
                return false;
            default:
                throw new InvalidOperationException("A map run has an unknown transition lease state.");
        }
    }

    /// <summary>
    /// Other states and other destinations are left alone, so a reservation can be cleared only by
    /// the caller that names its destination.
    /// </summary>
    internal static void CancelReservedTransition(MapRun Run, int DestinationIndex)
    {
        switch (Run.Transitions.Lease.Current)
        {
            case MapTransitionCoordinator.TransitionLease.State.Reserved:
                if (Run.Transitions.Lease.DestinationIndex != DestinationIndex) break;
                // Queued entries go along with the reservation they were waiting behind, so no
                // entry is left under the Idle lease that follows.
                Run.Transitions.QueuedTransitions.Clear();
                Run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.Idle;
                break;
            case MapTransitionCoordinator.TransitionLease.State.Idle:
            case MapTransitionCoordinator.TransitionLease.State.Active:
            case MapTransitionCoordinator.TransitionLease.State.ReplayScheduled:
                break;
            default:
                throw new InvalidOperationException("A map run has an unknown transition lease state.");
        }
    }

    /// <summary>
    /// Entries below Map.Index, past the slot array or refused by CanQueueTransition are dropped
    /// without error. The queue holds at most one operation per completed index. Re-queuing the
    /// same kind is ignored, and a different kind for the same index throws.
    /// </summary>
    private static void QueueTransition(MapRun Run, MapTransitionCoordinator.QueuedTransition Operation)
    {
        if (Operation.CompletedIndex < Map.Index
            || Operation.CompletedIndex >= Run.Slots.Length
            || !CanQueueTransition(Run, Operation.CompletedIndex)) return;
        var Queued = Run.Transitions.QueuedTransitions;
        if (!Queued.TryGetValue(Operation.CompletedIndex, out MapTransitionCoordinator.QueuedTransition Current))
        {
            // No transition holds an Idle lease whose end could replay the operation, so the
            // replay is scheduled here, to wait until hooked generation no longer blocks it.
            if (Run.Transitions.Lease.Current == MapTransitionCoordinator.TransitionLease.State.Idle)
            {
                // The routine is started before the lease changes, so a failure to start leaves
                // the lease Idle and the entry unqueued. Its first step is a yield, so the lease
                // change below is in place before the routine reads it.
                Plugin.StartRoutine(ReplayTransitionNextFrame(Run));
                Run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.ReplayScheduled;
            }
            Queued.Add(Operation.CompletedIndex, Operation);
            return;
        }

        // Example: a campfire queued twice for slot 3 keeps one entry, while a campfire and a
        // DirectAdvance for slot 3 throw.
        if (Current.Kind == Operation.Kind) return;
        throw new InvalidOperationException("A map slot received conflicting delivered transition operations.");
    }

    /// <summary>
    /// Idle accepts only the current slot while hooked generation blocks transitions, because no
    /// pending transition could otherwise be followed by a replay. ReplayScheduled accepts only the
    /// current slot, since no destination is held.
    /// </summary>
    private static bool CanQueueTransition(MapRun Run, int CompletedIndex)
    {
        // Example: with Reserved(6) and Map.Index 5, indices 5 and 6 are accepted and 7 is
        // refused; with ReplayScheduled only 5 is accepted.
        MapTransitionCoordinator.TransitionLease Lease = Run.Transitions.Lease;
        switch (Lease.Current)
        {
            case MapTransitionCoordinator.TransitionLease.State.Reserved:
            case MapTransitionCoordinator.TransitionLease.State.Active:
                return CompletedIndex == Map.Index || CompletedIndex == Lease.DestinationIndex;
            case MapTransitionCoordinator.TransitionLease.State.ReplayScheduled:
                return CompletedIndex == Map.Index;
            case MapTransitionCoordinator.TransitionLease.State.Idle:
                return CompletedIndex == Map.Index && Run.HookedGeneration.TransitionBlocked;
            default:
                throw new InvalidOperationException("A map run has an unknown transition lease state.");
        }
    }

    /// <summary>
    /// Runs from the finally block of WaitForTransitionGeneration. An Active lease must name the
    /// same destination. A transition that did not complete aborts generation while the run is
    /// active. A completed one returns the lease to Idle, or to ReplayScheduled with a replay
    /// coroutine when operations were queued meanwhile. A non-Active lease is tolerated only while
    /// the run is releasing or released.
    /// </summary>
    private static void CompleteTransitionLease(MapRun run, int destinationIndex, bool completed)
    {
        switch (run.Transitions.Lease.Current)
        {
            case MapTransitionCoordinator.TransitionLease.State.Active:
                if (run.Transitions.Lease.DestinationIndex != destinationIndex)
                    throw new InvalidOperationException("A native map transition released another destination's lease.");
                if (!completed)
                {
                    if (run.Active)
                        AbortLazyGeneration(destinationIndex, "Native map transition did not complete");
                    // The lease stays Active here; the abort marks the run aborted and, unless it
                    // is already releasing, releases it.
                    break;
                }
                // A completed transition on a run that is no longer active leaves the lease
                // untouched.
                if (!run.Active) break;
                if (run.Transitions.QueuedTransitions.Count == 0)
                {
                    run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.Idle;
                    break;
                }
                // The lease is set before the routine starts, for the same ordering reason as in
                // QueueTransition.
                run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.ReplayScheduled;
                try { Plugin.StartRoutine(ReplayTransitionNextFrame(run)); }
                catch (Exception Exception)
                {
                    // If scheduling fails the lease returns to Idle, the run is aborted and the
                    // exception propagates to the caller's finally block.
                    run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.Idle;
                    AbortLazyGeneration(destinationIndex, "Queued map transition replay could not be scheduled",
                        Exception);
                    throw;
                }
                break;
            case MapTransitionCoordinator.TransitionLease.State.Idle:
            case MapTransitionCoordinator.TransitionLease.State.Reserved:
            case MapTransitionCoordinator.TransitionLease.State.ReplayScheduled:
                if (!run.Releasing && !run.Released)
                    throw new InvalidOperationException("A native map transition lost its active lease.");
                break;
            default:
                throw new InvalidOperationException("A map run has an unknown transition lease state.");
        }
    }

    /// <summary>
    /// Replays the lowest queued transition one frame after the previous transition ended, and not
    /// before hooked generation stops blocking transitions.
    /// </summary>
    private static IEnumerator ReplayTransitionNextFrame(MapRun run)
    {
        // At least one frame is always yielded, and waiting goes on while the same run stays
        // active and hooked generation still blocks transitions.
        do yield return null;
        while (ReferenceEquals(Map.CurrentRun, run) && run.Active && run.HookedGeneration.TransitionBlocked);
        // If the run was replaced or deactivated while waiting, the queue is discarded and a
        // scheduled lease is reset. A Reserved or Active lease at this point breaks the lease
        // rules and throws.
        if (!ReferenceEquals(Map.CurrentRun, run) || !run.Active)
        {
            run.Transitions.QueuedTransitions.Clear();
            switch (run.Transitions.Lease.Current)
            {
                case MapTransitionCoordinator.TransitionLease.State.ReplayScheduled:
                    run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.Idle;
                    yield break;
                case MapTransitionCoordinator.TransitionLease.State.Idle:
                    yield break;
                case MapTransitionCoordinator.TransitionLease.State.Reserved:
                case MapTransitionCoordinator.TransitionLease.State.Active:
                    throw new InvalidOperationException("A released map run retained an active transition lease.");
                default:
                    throw new InvalidOperationException("A map run has an unknown transition lease state.");
            }
        }

        // The lease must still be ReplayScheduled. It returns to Idle before the operation runs,
        // because TryReserveCampfireProgression reserves only from Idle.
        switch (run.Transitions.Lease.Current)
        {
            case MapTransitionCoordinator.TransitionLease.State.ReplayScheduled:
                run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.Idle;
                break;
            case MapTransitionCoordinator.TransitionLease.State.Reserved:
            case MapTransitionCoordinator.TransitionLease.State.Active:
            case MapTransitionCoordinator.TransitionLease.State.Idle:
                throw new InvalidOperationException("A map transition replay lost its scheduled state.");
            default:
                throw new InvalidOperationException("A map run has an unknown transition lease state.");
        }

        // SortedDictionary enumerates in ascending key order, so this is the lowest queued
        // completed index.
        KeyValuePair<int, MapTransitionCoordinator.QueuedTransition>? Entry =
            FirstQueuedTransition(run.Transitions.QueuedTransitions);
        // Entries for slots already passed are discarded. Example: queue {3, 4} with Map.Index 4
        // removes 3 and replays 4.
        while (Entry is { Key: var QueuedIndex } && QueuedIndex < Map.Index)
        {
            run.Transitions.QueuedTransitions.Remove(QueuedIndex);
            Entry = FirstQueuedTransition(run.Transitions.QueuedTransitions);
        }
        // When the lowest remaining entry lies ahead of the current slot, nothing is replayed and
        // the remaining entries stay queued under the Idle lease.
        if (Entry is null || Entry.Value.Key != Map.Index) yield break;

        MapTransitionCoordinator.QueuedTransition Operation = Entry.Value.Value;
        // The entry is removed before it is applied, so an operation that throws is not replayed
        // again.
        run.Transitions.QueuedTransitions.Remove(Entry.Value.Key);
        try
        {
            switch (Operation.Kind)
            {
                case MapTransitionCoordinator.QueuedTransitionKind.Campfire:
                    ApplyCampfireTransition(Operation.CompletedIndex);
                    break;
                case MapTransitionCoordinator.QueuedTransitionKind.DirectAdvance:
                    // Map.Index equals the entry's key here, because of the check above.
                    run.Network.DeferredOperations.ApplyDirectAdvance(Map.Index);
                    break;
                default:
                    throw new InvalidOperationException("A queued map transition has an unknown operation kind.");
            }
        }
        catch (Exception Exception)
        {
            // Any reservation the failed operation made for CompletedIndex + 1 is cleared before
            // the run is aborted at the current slot.
            CancelReservedTransition(run, Operation.CompletedIndex + 1);
            AbortLazyGeneration(Map.Index, "Queued map transition replay failed", Exception);
        }
    }

    /// <summary>
    /// Replays a campfire on the current slot. A terminal slot only checks whether the run can
    /// finish. Any other slot reserves its successor, asks the handler to go to that segment's
    /// NavigationRole, and requires the call to have moved Map.Index there. Every failure cancels
    /// both the reservation and the prepared campfire quicksave before it propagates.
    /// </summary>
    private static void ApplyCampfireTransition(int CompletedIndex)
    {
        MapRun? Run = Map.CurrentRun;
        MapHandler? Handler = Map.Owner;
        // The Unity null check on Handler also treats a destroyed handler as missing.
        if (Run is not { Active: true } || !Handler || CompletedIndex != Map.Index)
            throw new InvalidOperationException("A queued campfire transition lost its source map slot.");
        if (ReleasedSlotRetirement.IsRunTerminal(CompletedIndex))
        {
            OnFinalCampfireLit(CompletedIndex);
            return;
        }
        if (Run.Slots[CompletedIndex].PeakAttachment)
            throw new InvalidOperationException("A Peak attachment queued an invalid campfire progression.");
        int DestinationIndex = CompletedIndex + 1;
        if (!TryReserveCampfireProgression(Run, CompletedIndex))
            throw new InvalidOperationException("A queued campfire transition could not reserve its destination.");
        try { Handler.GoToSegment(Run.Slots[DestinationIndex].NavigationRole); }
        catch
        {
            CancelReservedTransition(Run, DestinationIndex);
            MapQuicksave.CancelCampfireQuicksave(CompletedIndex);
            throw;
        }
        // The check requires GoToSegment itself to leave Map.Index at the destination by the time
        // it returns.
        if (Map.Index != DestinationIndex)
        {
            CancelReservedTransition(Run, DestinationIndex);
            MapQuicksave.CancelCampfireQuicksave(CompletedIndex);
            throw new InvalidOperationException("A queued campfire transition did not enter its destination map slot.");
        }
        // Retirement bookkeeping runs only once arrival is confirmed.
        ReleasedSlotRetirement.OnCampfireTransition(CompletedIndex);
    }

    /// <summary>
    /// Reserves only from an Idle lease on the current slot of the current active run. The lease is
    /// set before the quicksave is prepared, so a failing preparation can be undone through
    /// CancelReservedTransition, which also clears the queue.
    /// </summary>
    private static bool TryReserveCampfireProgression(MapRun Run, int CompletedIndex)
    {
        if (!ReferenceEquals(Map.CurrentRun, Run) || !Run.Active || CompletedIndex != Map.Index) return false;
        if (Run.Transitions.Lease.Current != MapTransitionCoordinator.TransitionLease.State.Idle) return false;

        int DestinationIndex = CompletedIndex + 1;
        Run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.Reserved(DestinationIndex);
        try { MapQuicksave.PrepareCampfireQuicksave(CompletedIndex); }
        catch
        {
            CancelReservedTransition(Run, DestinationIndex);
            throw;
        }
        return true;
    }

    /// <summary>
    /// Returns null for an empty queue, otherwise the entry with the smallest key.
    /// </summary>
    private static KeyValuePair<int, MapTransitionCoordinator.QueuedTransition>? FirstQueuedTransition(
        SortedDictionary<int, MapTransitionCoordinator.QueuedTransition> Queued)
    {
        foreach (var Entry in Queued) return Entry;
        return null;
    }

    /// <summary>
    /// Finishing is requested only for a winnable configuration on the terminal slot and only when
    /// that slot has no PeakAttachment. Peak terminals go through CanFinishRun's progress check
    /// instead.
    /// </summary>
    internal static void OnFinalCampfireLit(int index)
    {
        if (Map.Active
            && Map.CurrentRun.Configuration.Terminal.Winnable
            && ReleasedSlotRetirement.IsRunTerminal(index)
            && !Map.Slots[index].PeakAttachment)
            RequestFinishRun();
    }

    /// <summary>
    /// Scheduling failures only log a warning, since the slot is still generated when it is needed.
    /// </summary>
    internal static void PrefetchNext(MapRun Run)
    {
        try { Plugin.StartRoutine(PrefetchAfterArrival(Run)); }
        catch (Exception Exception) { Plugin.JALLETIXLog.LogWarning("Background preparation of the next zone could not be scheduled. " + Exception.Message); }
    }

    // Allow the arrival to settle before the prefetch burst.
    private static IEnumerator PrefetchAfterArrival(MapRun Run)
    {
        // Two seconds of unscaled real time, polled once per frame, so pausing or a changed time
        // scale does not stretch the delay.
        float Until = Time.realtimeSinceStartup + 2f;
        while (Time.realtimeSinceStartup < Until) yield return null;
        PrefetchNextNow(Run);
    }

    // Generate the deferred next slot ahead of the players' arrival there.
    private static void PrefetchNextNow(MapRun Run)
    {
        try
        {
			// The run may have been replaced, deactivated or busy applying a released prefix
			// during the delay; each case cancels the prefetch.
			if (!ReferenceEquals(Map.CurrentRun, Run) || Run == null || !Run.Active || Run.Retirement.ApplyingReleasedPrefix) return;
			// A transition under way has not settled its arrival; its completion prefetches anew.
			if (Run.Transitions.Lease.Current != MapTransitionCoordinator.TransitionLease.State.Idle) return;
			// Example: Map.Index 2 prefetches slot 3; Map.Index -1 or a last slot leaves nothing
			// to prefetch.
			int Next = Map.Index + 1;
			if (Map.Index < 0 || Next >= Map.Slots.Length) return;
			// Only an unreleased deferred slot whose features are not yet ready is worth
			// generating.
			if (Map.Slots[Next].Released || !Run.IsDeferredSlot(Next) || Map.Slots[Next].FeaturesReady) return;
			Plugin.JALLETIXLog.LogInfo($"Preparing layout position {Next + 1} in the background.");
			GenerateLazySlot(Next);
        }
        catch (Exception Exception) { Plugin.JALLETIXLog.LogWarning("Background preparation of the next zone failed; it will be generated at the campfire instead. " + Exception.Message); }
    }

    /// <summary>
    /// Any slot index is normalized to its occurrence's RequestIndex, so every slot of a multi-slot
    /// occurrence requests the same generation. Out-of-range, released and inactive cases return
    /// quietly. When the initial view batch is not ready, slot 0 is generated in place of the
    /// requested slot. A ready occurrence goes on only for a pending light rebake. The request is
    /// recorded, and a writer coroutine starts only when TryAcquireWriter yields a writer.
    /// </summary>
    internal static void GenerateLazySlot(int Index)
    {
        MapRun? Run = Map.CurrentRun;
        if (Run is not { Active: true } || Run.Retirement.ApplyingReleasedPrefix) return;
        if (Index < 0 || Index >= Map.Slots.Length) return;
        Index = Map.Slots[Index].Occurrence.RequestIndex;
        if (Map.Slots[Index].Released) return;
        if (Index != 0 && !Run.Network.ViewBatches.InitialBatchReady)
        {
            // Example: GenerateLazySlot(5) before the initial batch is ready generates from slot 0
            // and does not record slot 5, so slot 5 must be requested again later.
            GenerateLazySlot(0);
            return;
        }
        // A ready occurrence is not generated again; only a pending light rebake is scheduled.
        bool AllReady = true;
        foreach (var Slot in Map.Slots[Index].Occurrence.Slots)
        {
            if (!Slot.FeaturesReady) { AllReady = false; break; }
        }
        if (AllReady)
        {
            MapSlot ReadySlot = Map.Slots[Index];
            // A pending view batch for a ready occurrence is applied here rather than through a
            // full generation.
            if (!ReadySlot.ViewBatchReady && Run.Network.ViewBatches.HasPendingBatch(Index))
                Run.Network.ViewBatches.TryApplyViewBatch(Index, true);
            int CurrentIndex = Map.Index;
            // The comparison is by occurrence, so any slot sharing the current slot's occurrence
            // counts as current.
            bool IsCurrentSlot = CurrentIndex >= 0 && CurrentIndex < Run.Slots.Length
                && ReferenceEquals(ReadySlot.Occurrence, Run.Slots[CurrentIndex].Occurrence);
            if (!Run.LightVolumes.RebakePending(Run, ReadySlot, IsCurrentSlot)) return;
        }

        Run.RequestFeature(Index);
        MapRun.FeatureWriter? Writer = Run.TryAcquireWriter();
        if (Writer is null) return;
        // If the routine cannot start, the writer is disposed so it is not left held, and the
        // exception propagates.
        try { Plugin.StartRoutine(RunLazyFeatureWriter(Run, Writer)); }
        catch
        {
            Writer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only a slot whose features are ready and whose rebake is pending as the current slot is sent
    /// on. GenerateLazySlot's ready path then lets the request through to the writer.
    /// </summary>
    internal static void RequestCurrentLightRebake(MapRun Run, int Index)
    {
        if (Index < 0 || Index >= Run.Slots.Length) return;
        MapSlot Slot = Run.Slots[Index];
        if (!Slot.FeaturesReady || !Run.LightVolumes.RebakePending(Run, Slot, true)) return;
        GenerateLazySlot(Index);
    }

    /// <summary>
    /// Takes requests one at a time and steps each GenerateLazySlotRoutine by hand. C# forbids
    /// yield return inside a try block that has a catch clause, so MoveNext is wrapped in try/catch
    /// and the yield sits outside it. An exception is recorded as failure rather than escaping
    /// mid-iteration. The first failure stops further requests, and it is rethrown only after the
    /// writer has been disposed.
    /// </summary>
    private static IEnumerator RunLazyFeatureWriter(MapRun run, MapRun.FeatureWriter writer)
    {
        Exception? failure = null;
        try
        {
            while (failure is null && writer.TryTakeRequest(out int index))
            {
                IEnumerator routine = GenerateLazySlotRoutine(run, writer, index);
                try
                {
                    while (failure is null)
                    {
                        object? current = null;
                        bool moved;
                        try
                        {
                            // RequireCurrent is checked before every step; if it throws, the loop
                            // ends with that exception as the failure.
                            writer.RequireCurrent();
                            moved = routine.MoveNext();
                            if (moved) current = routine.Current;
                        }
                        catch (Exception Exception) { moved = false; failure = Exception; }
                        if (!moved) break;
                        yield return current;
                    }
                }
                finally
                {
                    // Disposing the iterator runs its pending finally blocks, such as undoing
                    // activation, even when it stopped partway. A cleanup error is combined with
                    // an earlier failure.
                    try { (routine as IDisposable)?.Dispose(); }
                    catch (Exception Exception) { failure = failure is null ? Exception :
                        new AggregateException("Lazy feature generation and iterator cleanup both failed.", failure, Exception); }
                    // Release the request independently of iterator cleanup.
                    writer.CompleteRequest(index);
                }

                // Before taking the next request, frames are yielded while any view batch is still
                // pending.
                while (failure is null && run.Network.ViewBatches.HasPendingBatches)
                {
                    try { writer.RequireCurrent(); }
                    catch (Exception Exception) { failure = Exception; break; }
                    yield return null;
                }
            }
        }
        finally { writer.Dispose(); }
        // Rethrown through ExceptionPropagation.Throw only after the writer's finally has released
        // it.
        if (failure is not null) ExceptionPropagation.Throw(failure);
    }

    /// <summary>
    /// A ready occurrence only reruns its light-volume rebake. Otherwise it is fully generated:
    /// view-batch baseline, activation, feature generation, tracker and campfire binding,
    /// environment projections, authoring validation, a frozen view batch, a light rebake,
    /// synchronization, and finally clone commits and activation marks. A failure before completion
    /// rolls back generated groupers, root ids and readiness, then aborts the run and rethrows.
    /// </summary>
    private static IEnumerator GenerateLazySlotRoutine(MapRun run, MapRun.FeatureWriter writer, int index)
    {
        writer.RequireCurrent();
        // Reject impossible state rather than treating it as a successful already-retired request.
        if (!ReferenceEquals(Map.CurrentRun, run) || index < 0 || index >= Map.Slots.Length)
            throw MapRun.FeatureWriter.Cancelled();
        index = Map.Slots[index].Occurrence.RequestIndex;
        // A released occurrence finishes with no work and no error.
        if (Map.Slots[index].Released) yield break;

        var Occurrence = Map.Slots[index].Occurrence;
        bool AllReady = true;
        foreach (var Slot in Occurrence.Slots) { if (!Slot.FeaturesReady) { AllReady = false; break; } }
        if (AllReady)
        {
            int CurrentIndex = Map.Index;
            if (CurrentIndex < 0 || CurrentIndex >= run.Slots.Length) throw MapRun.FeatureWriter.Cancelled();
            MapSlot ReadySlot = run.Slots[index];
            bool IsCurrentSlot = ReferenceEquals(ReadySlot.Occurrence, run.Slots[CurrentIndex].Occurrence);
            // No new light fence means the existing lighting is still valid.
            bool NewLightFence = run.LightVolumes.ScheduleRebake(run, ReadySlot, IsCurrentSlot, false);
            if (!NewLightFence) yield break;

            FeatureGeneration.Operation LightGeneration = run.Features.BeginOperation();
            // The rebake runs as a feature root under this writer, and its failure is read from
            // the operation afterwards rather than caught here.
            yield return FeatureGeneration.RunFeatureRoot(
                new LightVolumeRebake(run.LightVolumes, run, ReadySlot, NewLightFence, writer).Execute(),
                LightGeneration, writer);
            if (LightGeneration.Failure is null) yield break;
            AbortLazyGeneration(index, "Lazy visual light-volume rebake failed",
                LightGeneration.Failure);
            ExceptionPropagation.Throw(LightGeneration.Failure);
        }

        // Snapshots used to roll back a failed generation.
        var ReadinessBefore = new (bool Terrain, bool Campfire)[Map.Slots.Length];
        // The readiness of every slot, not just this occurrence, is captured and restored on
        // failure.
        for (int Position = 0; Position < Map.Slots.Length; Position++)
            ReadinessBefore[Position] = (Map.Slots[Position].TerrainReady, Map.Slots[Position].CampfireReady);

        // Root ids are restored on rollback so the failed generation leaves no new roots
        // registered.
        var RootsBefore = run.Features.SnapshotRootIds(); 
        var generatedGroupers = new List<PropGrouper>();
        var addedGroupers = new List<PropGrouper>();
        ViewBatchSynchronization.ViewBatchBaseline Baseline = default;
        ViewBatchSynchronization.ViewBatch? FrozenBatch = null;
        Action? restoreActivation = null;
        bool generationComplete = false;
        bool lightingGeometryDirty = false;
        Exception? failure = null;
        string failureMessage = "Lazy feature generation failed";
        try
        {
            // The global random state is saved before setup and restored in the finally block, so
            // random calls made during setup do not shift the sequence seen by other code.
            var PreviousState = UnityEngine.Random.state;
            try
            {
                writer.RequireCurrent();
                Baseline = run.Network.ViewBatches.BeginLazyViewBatch(index, false);
                writer.RequireCurrent();
                foreach (var Slot in Occurrence.Slots) Slot.MarkViewBatchPending();
                writer.RequireCurrent();
                restoreActivation = ActivateLazyGeneration(index);
                // A non-null restore action means objects were switched on, which counts as
                // changed lighting geometry.
                lightingGeometryDirty |= restoreActivation is not null;
                writer.RequireCurrent();
            }
            catch (Exception Exception) { failure = Exception; }
            finally
            {
                // Restore the random state even after an exception.
                try { UnityEngine.Random.state = PreviousState; }
                catch (Exception Exception) { failure = failure is null ? Exception :
                    new AggregateException("Lazy feature setup and random-state cleanup both failed.", failure, Exception); }
            }

            // The routine is created even after a setup failure; the loop below then never steps
            // it, and it is only disposed.
            FeatureGeneration.Operation LightGeneration = run.Features.BeginOperation();
            IEnumerator Routine = FeatureGeneration.GenerateFeatures(index, generatedGroupers,
                addedGroupers, LightGeneration, writer);
            try
            {
                // Same manual stepping as the writer loop, so generation errors are recorded
                // rather than thrown across a yield.
                while (failure is null)
                {
                    object? current = null;
                    bool moved;
                    try
                    {
                        writer.RequireCurrent();
                        moved = Routine.MoveNext();
                        if (moved) current = Routine.Current;
                    }
                    catch (Exception Exception) { moved = false; failure = Exception; }
                    if (!moved) break;
                    yield return current;
                }
            }
            finally
            {
                try { (Routine as IDisposable)?.Dispose(); }
                catch (Exception Exception) { failure ??= Exception; }
            }

            // Generation may report failure through the operation without throwing, so that
            // failure is taken if none was caught.
            failure ??= LightGeneration.Failure;
            // Any generated feature also marks lighting geometry dirty for the rebake decision
            // below.
            lightingGeometryDirty |= LightGeneration.Generated != 0;
            if (failure is null)
            {
            try
            {
                // failureMessage is set before each phase so the abort log names the phase that
                // failed.
                failureMessage = "Lazy feature synchronization failed";
                writer.RequireCurrent();
                foreach (var Slot in Occurrence.Slots)
                {
                    // Spawn trackers and campfires are wired for each slot of the occurrence, with
                    // the writer checked between calls.
                    SpawnTrackerTransaction.AttachLazySpawnTrackers(Slot.Index);
                    writer.RequireCurrent();
                    Campfire.Bind(Slot.Index);
                    writer.RequireCurrent();
                }

                WeatherProjection.BindEnvironment();
                writer.RequireCurrent();
                SpecialDayProjection.Refresh();
                writer.RequireCurrent();
                TerrainSplatProjection.Refresh();
                writer.RequireCurrent();
                failureMessage = "Lazy generated-authoring validation failed";
                foreach (var Slot in Occurrence.Slots) AuthoringRuntime.RefreshSlot(Slot.Index);
                writer.RequireCurrent();
                // The frozen batch captures the view changes against the baseline taken before
                // generation.
                FrozenBatch = run.Network.ViewBatches.FreezeLazyViews(
                    index, Baseline, false);
            }
            catch (Exception Exception)
            {
                failure = Exception;
            }
            }

            if (failure is null)
            {
                // The rebake is scheduled inside try/catch, but its yield stays outside, for the
                // same language reason as above.
                bool NewLightFence = false;
                MapSlot? LightSlot = null;
                failureMessage = "Lazy visual light-volume rebake failed";
                try
                {
                    writer.RequireCurrent();
                    int LightCurrentIndex = Map.Index;
                    if (LightCurrentIndex < 0 || LightCurrentIndex >= run.Slots.Length)
                        throw MapRun.FeatureWriter.Cancelled();
                    LightSlot = run.Slots[index];
                    bool IsCurrentSlot = ReferenceEquals(LightSlot.Occurrence, run.Slots[LightCurrentIndex].Occurrence);
                    NewLightFence = run.LightVolumes.ScheduleRebake(run, LightSlot, IsCurrentSlot,
                        lightingGeometryDirty);
                }
                catch (Exception Exception) { failure = Exception; }
                // If scheduling threw, NewLightFence stays false and no rebake runs.
                if (NewLightFence && LightSlot is not null)
                {
                    yield return FeatureGeneration.RunFeatureRoot(
                        new LightVolumeRebake(run.LightVolumes, run, LightSlot, NewLightFence, writer).Execute(),
                        LightGeneration, writer);
                    failure ??= LightGeneration.Failure;
                }
            }

            if (failure is null)
            {
                try
                {
                    failureMessage = "Lazy feature synchronization failed";
                    writer.RequireCurrent();
                    // generationComplete is set only after synchronization and every slot's clone
                    // commit and activation mark have succeeded.
                    run.Network.ViewBatches.SynchronizeViewBatch(index, FrozenBatch);
                    writer.RequireCurrent();
                    foreach (var Slot in Occurrence.Slots)
                    {
                        GloomVoiceRuntime.CommitGloomVoiceClone(Slot.Index);
                        writer.RequireCurrent();
                        Slot.MarkFeaturesActivated();
                    }
                    generationComplete = true;
                }
                catch (Exception Exception) { failure = Exception; }
            }

            // Rollback resets generated groupers, then root ids, then readiness. A grouper reset
            // failure is combined into the failure, and the later steps still run.
            if (failure is not null && !generationComplete)
            {
                try { FeatureGeneration.ResetGeneratedFeatures(generatedGroupers, addedGroupers); }
                catch (Exception Exception) { failure = new AggregateException(
                    "Lazy feature generation and its rollback both failed.", failure, Exception); }
                run.Features.RestoreRootIds(RootsBefore);

                for (int Position = 0; Position < Map.Slots.Length; Position++)
                    Map.Slots[Position].RestoreReadiness(ReadinessBefore[Position].Terrain, ReadinessBefore[Position].Campfire);
            }

            if (failure is not null)
            {
                // The occurrence's slots are marked view-batch pending again, so a failed
                // generation does not leave them counted as synchronized.
                foreach (var Slot in Occurrence.Slots) Slot.MarkViewBatchPending();
            }
        }
        finally
        {
            try
            {
                // The activation is undone on failure, and also on success when the occurrence lies
                // ahead of the current slot. For example, generating slot 4 while Map.Index is 3
                // leaves its objects inactive, but generating the occurrence of slots 3 and 4
                // (request index 4) while Map.Index is 3 keeps them active.
                if (restoreActivation is not null && (!generationComplete || Occurrence.Slots[0].Index > Map.Index)) restoreActivation();
            }
            catch (Exception Exception) { failure = failure is null ? Exception : new AggregateException(
                    "Lazy feature generation and activation rollback both failed.", failure, Exception); }
        }
        // The abort runs before the exception leaves the routine, so the run is already marked
        // aborted and released when the writer sees the failure.
        if (failure is null) yield break;
        AbortLazyGeneration(index, failureMessage, failure);
        ExceptionPropagation.Throw(failure);
    }

    // Enable an occurrence's objects for generation. The returned action restores their
    // previous active state.
    internal static Action? ActivateLazyGeneration(int Index, bool ActivateGenerated = false)
    {
        var Occurrence = Map.Slots[Index].Occurrence;
        if (!ActivateGenerated && (!Map.Slots[Index].IsClone || Map.Slots[Index].FeaturesActivated)) return null;

        var Objects = new List<GameObject>(4);
        void Add(GameObject? Value)
        {
            if (Value == null) return;
            // Unity equality is used, and duplicates are skipped because slots of one occurrence
            // can share objects.
            foreach (var Existing in Objects) if (Existing == Value) return;
            Objects.Add(Value);
        }
        foreach (var Slot in Occurrence.Slots)
        {
            Add(Slot.Segment.segmentParent);
            Add(Slot.Segment.segmentCampfire);
            Add(Slot.PeakAttachment ? Slot.PeakAttachment.gameObject : null);
        }
        Add(Occurrence.Container.gameObject);

        var States = new bool[Objects.Count];
        // activeSelf records each object's own flag, not its state in the hierarchy.
        for (int Position = 0; Position < Objects.Count; Position++) States[Position] = Objects[Position].activeSelf;
        bool MessageQueueRunning = Photon.Pun.PhotonNetwork.IsMessageQueueRunning;
        var RandomState = UnityEngine.Random.state;
        try
        {
            Photon.Pun.PhotonNetwork.IsMessageQueueRunning = false;
            UnityEngine.Random.InitState(Occurrence.ActivationSeed);
            foreach (var Object in Objects) Object.SetActive(true);
            foreach (var Slot in Occurrence.Slots) NativeFixtures.ValidateActivatedCustomClone(Slot);
            // Transform changes are pushed to the physics scene at once rather than at the next
            // simulation step.
            Physics.SyncTransforms();
        }
        catch
        {
            // Never leave activation as a side effect of a failed activation.
            for (int Position = Objects.Count - 1; Position >= 0; Position--)
                RestoreLazyFeatureState(Objects[Position], States[Position]);
            throw;
        }
        finally
        {
            UnityEngine.Random.state = RandomState;
            Photon.Pun.PhotonNetwork.IsMessageQueueRunning = MessageQueueRunning;
        }

        // The closure keeps the object list and the recorded flags, so the routine's finally block
        // can call it later. It restores in reverse order with messages paused and syncs physics
        // again.
        return () =>
        {
            bool RestoreMessageQueueRunning = Photon.Pun.PhotonNetwork.IsMessageQueueRunning;
            try
            {
                Photon.Pun.PhotonNetwork.IsMessageQueueRunning = false;
                for (int Position = Objects.Count - 1; Position >= 0; Position--)
                    RestoreLazyFeatureState(Objects[Position], States[Position]);
                Physics.SyncTransforms();
            }
            finally
            {
                Photon.Pun.PhotonNetwork.IsMessageQueueRunning = RestoreMessageQueueRunning;
            }
        };
    }

    private static void RestoreLazyFeatureState(GameObject? Value, bool WasActive)
    {
        // A destroyed or missing object is skipped through Unity's null check.
        if (!Value) return;
        if (!WasActive)
        {
            // Objects that were inactive are switched off through SpecialDayProjection rather than
            // SetActive(false).
            SpecialDayProjection.DeactivatePreservingGlobals(Value);
            return;
        }
        Value.SetActive(true);
    }

    // Whether the slot at Index is ready to be entered.
    internal static bool SlotReady(int Index)
    {
        // Off the island, or with the map feature inactive, every slot counts as ready; a missing
        // or uninitialized map handler does not.
        if (!GameHandler.IsOnIsland) return true;
        if (!MapHandler.ExistsAndInitialized) return false;

        if (!Map.Active) return true;
        if (Map.CurrentRun?.Retirement.ApplyingReleasedPrefix == true) return false;

        // Apply the room's released-slot properties before evaluating the slot.
        Photon.Realtime.Room? Room = Photon.Pun.PhotonNetwork.CurrentRoom;
        if (Room != null) ReleasedSlotRetirement.HandleReleasedProperties(Room.CustomProperties);
        // Released-slot properties from the room are handled first, and a released prefix that
        // cannot be applied yet means not ready.
        if (!ReleasedSlotRetirement.TryApplyReleasedPrefix()) return false;
        if (Map.CurrentRun.Features.Aborted || Index < 0 || Index >= Map.Slots.Length || Map.Slots[Index].Released) return false;
        // Only runs with a deferred suffix generate here; other runs go straight to the readiness
        // checks.
        if (Map.CurrentRun.HasDeferredSuffix)
        {
            if (Room != null)
            {
                // Generate every other slot whose view batch was published for this epoch first.
                for (int OtherIndex = 0; OtherIndex < Map.Slots.Length; OtherIndex++)
                {
                    if (OtherIndex == Index || Map.Slots[OtherIndex].Released) continue;
                    // A receipt counts only when its first element is a string equal to the
                    // current GenerationEpoch; other slots are skipped.
                    var Receipt = Room.CustomProperties[Map.CurrentRun.Network.ViewBatches.PropertyKey(OtherIndex)] as object[];
                    if (Receipt is not { Length: > 0 } ||
                        Receipt[0] is not string Epoch || Epoch != Map.GenerationEpoch) continue;
                    // Slots are checked in ascending order, and the first one that is not yet
                    // generated and synchronized makes the target not ready.
                    GenerateLazySlot(OtherIndex);
                    if (!Map.Slots[OtherIndex].FeaturesReady || !Map.Slots[OtherIndex].ViewBatchReady)
                        return false;
                }
            }
            // The target itself is requested after the others.
            GenerateLazySlot(Index);
        }
        if (Map.CurrentRun.Features.Aborted || !Map.CurrentRun.Network.ViewBatches.InitialBatchReady) return false;
        if (!Map.CurrentRun.IsOccurrenceReady(Map.Slots[Index].Occurrence)) return false;
        int CurrentIndex = Map.Index;
        // Example: with Map.Index 3 and Index 4 in another occurrence, a ready occurrence is
        // enough; if Index 4 shares the current occurrence, ReadyCurrentSlot must also be set.
        return CurrentIndex < 0 || CurrentIndex >= Map.Slots.Length
            || !ReferenceEquals(Map.Slots[Index].Occurrence, Map.Slots[CurrentIndex].Occurrence)
            || Map.CurrentRun.ReadyCurrentSlot is not null;
    }

    internal static int HostSpawnIndex()
    {
        // Without save data, a Map.Index one past the last slot of a published layout is clamped
        // to the last slot; example: 6 slots and Map.Index 6 give 5.
        if (!Peak.Quicksave.ShouldUseSaveData) return Map.HasPublishedLayout && Map.Index == Map.Slots.Length && Map.Slots.Length > 0
            ? Map.Slots.Length - 1 : Map.Index;
        // With save data, the spawn index comes from the saved biomeReached.
        return SpawnTrackerTransaction.SpawnReadinessIndex(Peak.Quicksave.SavedRun.biomeReached);
    }


    // One occurrence's generation threw. The run can no longer cross that slot, so release it and
    // return the local player to the title with an explanation rather than leaving a half-wired
    // island.
    internal static void AbortLazyGeneration(int index, string message, Exception? exception = null)
    {
        MapRun? Run = Map.CurrentRun;
        // Without a current run the abort is skipped entirely, including the log and leaving the
        // game.
        if (Run is not null) AbortLazyGeneration(Run, index, message, exception);
    }

    internal static void AbortLazyGeneration(MapRun? Run, int Index, string Message, Exception? Failure = null)
    {
        // The aborted flag is set first, so nested calls made while cleanup runs return at once.
        if (Run?.Features.Aborted == true) return;
        if (Run is not null) Run.Features.Aborted = true;

        // Cleanup errors are folded into Failure so the final log reports them together. Request
        // markers are reset to -1 or false before the run is released.
        if (Run is not null && !Run.Releasing && !Run.Released)
        {
            try { Run.Network.ViewBatches.CancelPendingBatches(); }
            catch (Exception Exception) { Failure = Failure is null ? Exception :
                new AggregateException("Lazy-generation abort cleanup also failed.", Failure, Exception); }
            Run.Network.RunProperties.CancelAll();
            Run.Retirement.RequestedReleasedThrough = -1;
            Run.Transitions.RequestedDirectAdvance = -1;
            Run.Quicksave.PendingCampfireSaveTarget = -1;
            Run.Transitions.RunFinishRequested = false;
            try { Map.ReleaseRun(Run); }
            catch (Exception Exception)
            {
                Failure = Failure is null ? Exception : new AggregateException(
                    "Lazy-generation abort release also failed.", Failure, Exception);
            }
        }
        // The load is cancelled even when the run was already releasing or released.
        try { IslandLoadPublication.CancelCurrentLoad(); }
        catch (Exception Exception)
        {
            Failure = Failure is null ? Exception : new AggregateException(
                "Lazy-generation abort load cleanup also failed.", Failure, Exception);
        }

        Plugin.JALLETIXLog.LogError($"{Message} for layout position {Index + 1}; the run was aborted."
            + (Failure is null ? string.Empty : $" {Failure}"));
        // The room is checked before leaving, and the Title scene is loaded directly only when no
        // room was joined.
        bool PublishedRoom = !(Photon.Pun.PhotonNetwork.CurrentRoom is null);
        Player.LeaveCurrentGame();
        if (!PublishedRoom) SceneManager.LoadScene("Title");
    }

    internal static void FinishRun()
    {
        // Only the master client with a local character ends the game, and only once per run.
        if (Map.CurrentRun.Transitions.RunFinished || !Photon.Pun.PhotonNetwork.IsMasterClient || !Character.localCharacter) return;
        Map.CurrentRun.Transitions.RunFinished = true;
        Character.localCharacter.EndGame();
    }

    internal static void RequestFinishRun()
    {
        if (Map.CurrentRun.Transitions.RunFinished || Map.CurrentRun.Transitions.RunFinishRequested
            || !CanFinishRun(true)) return;
        Photon.Realtime.Room? Room = Photon.Pun.PhotonNetwork.CurrentRoom;
        // Offline or as master the run finishes at once; other clients publish a request property
        // instead.
        if (Room == null || Photon.Pun.PhotonNetwork.IsMasterClient) { FinishRun(); return; }
        if (!Map.CurrentRun.Network.RunProperties.Publish("af.jalletix.library/state/win/request", true))
        {
            Plugin.JALLETIXLog.LogError("The synchronized run-finish request could not be published.");
            return;
        }
        // The request flag is set only after a successful publish, so a failed publish can be
        // retried.
        Map.CurrentRun.Transitions.RunFinishRequested = true;
    }

    internal static bool CanFinishRun(bool VerifyPeakProgress)
    {
        int Terminal = MapTransitionCoordinator.RunTerminalIndex();
        // The current slot must be the in-range terminal index, and a Peak terminal is refused
        // while a flare is still due to spawn.
        if (!Map.Active || !Map.CurrentRun.Configuration.Terminal.Winnable || Terminal < 0 || Terminal >= Map.Slots.Length || Map.Index != Terminal
            || (Map.Slots[Terminal].PeakAttachment && Ascents.shouldSpawnFlare)) return false;
        if (!VerifyPeakProgress || !Map.Slots[Terminal].PeakAttachment) return true;
        // Only Peak terminals need verified progress; other terminals pass once the checks above
        // hold.
        return ProgressProjection.PeakProgressReached(Terminal);
    }

    // Wraps a native map transition: takes over its reserved lease, generates the destination
    // slot, waits until that slot is ready and releases the lease when the transition ends.
    internal static IEnumerator WaitForTransitionGeneration(IEnumerator Original)
    {
        MapRun? Run = Map.CurrentRun;
        // Without an active run the native routine is disposed unrun and the transition is
        // cancelled.
        if (Run is not { Active: true })
        {
            (Original as IDisposable)?.Dispose();
            throw MapRun.FeatureWriter.Cancelled();
        }

        int Index;
        switch (Run.Transitions.Lease.Current)
        {
            case MapTransitionCoordinator.TransitionLease.State.Reserved:
                Index = Run.Transitions.Lease.DestinationIndex;
                // Only a Reserved lease may be taken over; any other state means the transition
                // started without a reservation and throws.
                Run.Transitions.Lease = MapTransitionCoordinator.TransitionLease.Active(Index);
                break;
            case MapTransitionCoordinator.TransitionLease.State.Idle:
            case MapTransitionCoordinator.TransitionLease.State.Active:
            case MapTransitionCoordinator.TransitionLease.State.ReplayScheduled:
                (Original as IDisposable)?.Dispose();
                throw new InvalidOperationException("A native map transition started without its reserved lease.");
            default:
                (Original as IDisposable)?.Dispose();
                throw new InvalidOperationException("A map run has an unknown transition lease state.");
        }

        // Whether the destination is deferred is decided once, before the native routine runs.
        bool Deferred = Run.IsDeferredSlot(Index);
        bool DisposeAttempted = false;
        bool AuthoringTransition = false;
        bool Completed = false;
        bool MessageQueueRunning = Photon.Pun.PhotonNetwork.IsMessageQueueRunning;

        void DisposeOriginal()
        {
            // The guard keeps the native routine from being disposed twice across the success path
            // and the finally block.
            if (DisposeAttempted) return;
            DisposeAttempted = true;
            (Original as IDisposable)?.Dispose();
        }

        void CommitAuthoringTransition()
        {
            AuthoringRuntime.CommitTransition();
            // Clearing the flag keeps the finally block from aborting a committed authoring
            // transition.
            AuthoringTransition = false;
        }

        void RequireTarget()
        {
            // Throws when the run is aborted, the target is released, or Map.Index no longer
            // equals the destination. It therefore also confirms that the native routine's first
            // step entered the target slot.
            Run.RequirePublished();
            MapSlot[] Slots = Run.Slots;
            if (Run.Features.Aborted)
                throw new InvalidOperationException("Lazy feature generation was aborted during a map transition.");
            if (Index < 0 || Index >= Slots.Length || Slots[Index].Released)
                throw new InvalidOperationException("The target map slot was released during its transition.");
            if (!ReferenceEquals(Map.CurrentRun, Run) || Map.Index != Index)
                throw new InvalidOperationException("The target map slot changed during its transition.");
        }

        bool CanContinue()
        {
            // A releasing or released run ends the wrapper quietly; otherwise RequirePublished may
            // throw.
            if (Run.Releasing || Run.Released) return false;
            Run.RequirePublished();
            return true;
        }

        bool TargetReady() => Run.IsOccurrenceReady(Run.Slots[Index].Occurrence)
            && Run.LightVolumes.ProjectionPrepared(Run.Slots[Index]);

        try
        {
            AuthoringRuntime.BeginTransition();
            AuthoringTransition = true;
            Run.RequirePublished();
            // A pending quicksave must finish before the native routine takes its first step.
            while (Run.PendingQuicksave)
            {
                yield return null;
                Run.RequirePublished();
            }

            // The native routine's first step runs before generation, and RequireTarget then
            // confirms it moved into the destination.
            bool Moved = Original.MoveNext();
            RequireTarget();
            if (Deferred) GenerateLazySlot(Index);
            RequestCurrentLightRebake(Run, Index);
            if (Moved)
            {
                yield return Original.Current;
                if (!CanContinue()) yield break;
            }

            // Frames are yielded until the occurrence and its light projection are ready. An abort
            // or release ends the loop, and RequireTarget below then throws.
            while (!Run.Features.Aborted && Index >= 0 && Index < Run.Slots.Length
                && !Run.Slots[Index].Released && !TargetReady())
            {
                yield return null;
                if (!CanContinue()) yield break;
            }

            RequireTarget();
            // The fallback page receives RequireTarget so it can check the target between its own
            // steps.
            IEnumerator FallbackPage = Run.LightVolumes.PrepareFallbackPage(Run, Run.Slots[Index], RequireTarget);
            try
            {
                while (FallbackPage.MoveNext())
                {
                    yield return FallbackPage.Current;
                    if (!CanContinue()) yield break;
                }
            }
            finally { (FallbackPage as IDisposable)?.Dispose(); }

            RequireTarget();
            if (MapTransitionCoordinator.SelectCurrentLightProjection(Run.Handler))
                MapTransitionCoordinator.CommitCurrentOccurrence(Run.Handler);
            MapEnvironmentProjection.SyncVoidWater();
            // If the native routine ended after its first step, the transition finishes here
            // without saving, syncing water or releasing old zones.
            if (!Moved)
            {
                DisposeOriginal();
                CommitAuthoringTransition();
                Completed = true;
                yield break;
            }

            // Example: a pending target 4 with Index 4 saves and clears the target; pending 4 with
            // Index 5 throws; none pending still saves when the previous slot has a non-default
            // ProgressionBoundary.
            int PendingSaveTarget = Run.Quicksave.PendingCampfireSaveTarget;
            if (PendingSaveTarget >= 0 && PendingSaveTarget != Index)
                throw new InvalidOperationException("The pending campfire quicksave targets another map transition.");
            MapSlot? Previous = Index > 0 ? Run.Slots[Index - 1] : null;
            bool SaveNow = PendingSaveTarget == Index || (Previous != null && Previous.ProgressionBoundary != default);
            if (PendingSaveTarget == Index) Run.Quicksave.PendingCampfireSaveTarget = -1;
            MapEnvironmentProjection.SyncWater();
            if (SaveNow)
            {
                Peak.Quicksave.SaveNow();
                GUIManager.instance.Quicksave();
            }
            // Old zones are released only after the save decision.
            ReleasedSlotRetirement.ReleaseOldZones();

            // The remaining native steps run while the target stays valid.
            while (!Run.Features.Aborted && Index >= 0 && Index < Run.Slots.Length && !Run.Slots[Index].Released)
            {
                if (!Original.MoveNext()) break;
                yield return Original.Current;
                if (!CanContinue()) yield break;
            }

            RequireTarget();
            DisposeOriginal();
            CommitAuthoringTransition();
            Completed = true;
        }
        finally
        {
            // The nested finally blocks make each cleanup step run even if an earlier one throws,
            // with the lease completion always last.
            if (Run.Quicksave.PendingCampfireSaveTarget == Index) Run.Quicksave.PendingCampfireSaveTarget = -1;
            try { DisposeOriginal(); }
            finally
            {
                try
                {
                    if (AuthoringTransition && ReferenceEquals(Map.CurrentRun, Run) && Run.Active)
                        AuthoringRuntime.AbortTransition();
                }
                finally
                {
                    try
                    {
                        // The message-queue setting is restored only for an incomplete transition
                        // on the still-current run.
                        if (!Completed && ReferenceEquals(Map.CurrentRun, Run))
                            Photon.Pun.PhotonNetwork.IsMessageQueueRunning = MessageQueueRunning;
                    }
                    finally
                    {
                        CompleteTransitionLease(Run, Index, Completed);
                        // Only a completed transition observes the ready slot and prefetches the
                        // one after it.
                        if (Completed)
                        {
                            NativeContentTools.ObserveReadyCurrent(Run);
                            PrefetchNext(Run);
                        }
                    }
                }
            }
        }
    }
}
