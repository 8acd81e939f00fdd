/*
 * Queues synchronized Photon work that cannot run yet and replays it in order once the map state
 * it needs exists. The work is campfire RPCs, direct map advances and run-finish requests. A
 * Harmony prefix on PhotonNetwork.ExecuteRpc routes each incoming RPC through DeferIncomingRpc,
 * which either lets Photon run it now or stores a snapshot in one FIFO queue. Tick, room-property
 * updates and master switches drive the run's subsystems and call Replay, which applies queue
 * heads until one is not ready. Custom events share one event code and are told apart by a
 * protocol string plus the run's epoch and layout revision. Many failures end in
 * LazySlotGenerator.AbortLazyGeneration instead of dropping work silently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace JALLETIX.Library
{
    /// <summary>
    /// Owns synchronized operations that reference objects which may not have been generated yet.
    /// </summary>
    internal sealed class DeferredMapNetworkOperations
    {
        /// <summary>
        /// The run this queue serves. Each queued operation also copies this run's identity, epoch
        /// and revision, so Replay can refuse work left over from a changed run.
        /// </summary>
        private readonly MapRun Run;
        /// <summary>
        /// FIFO of pending operations. Replay only ever examines the head, so a head that is not
        /// ready holds back everything behind it. The count is capped at
        /// MaximumDeferredNetworkOperations.
        /// </summary>
        private readonly Queue<DeferredNetworkOperation> DeferredOperations = new Queue<DeferredNetworkOperation>();
        /// <summary>
        /// Set while Replay drains the queue. DeferIncomingRpc returns false when it is set, so an
        /// RPC that Replay re-executes through PhotonNetwork.ExecuteRpc passes through the prefix
        /// instead of being queued again. Replay also returns at once when it finds the flag set.
        /// </summary>
        private bool ReplayingDeferredOperation;

        /// <summary>
        /// Reaching this count aborts lazy generation instead of growing the queue.
        /// </summary>
        private const int MaximumDeferredNetworkOperations = 256;
        /// <summary>
        /// Published as the advance-request value to withdraw or refuse a request. It is also
        /// stored in RequestedDirectAdvance so that a later request for a real index no longer
        /// matches and is not ignored as a repeat.
        /// </summary>
        private const int RejectedDirectAdvanceRequest = -1;

        /// <summary>
        /// Keys into the RPC hashtable as read by RpcMethod and DeferIncomingRpc: the view id, the
        /// method name, the parameter array and the method index.
        /// </summary>
        private static readonly object RpcViewIdKey = (byte)0;
        private static readonly object RpcMethodNameKey = (byte)3;
        private static readonly object RpcParametersKey = (byte)4;
        private static readonly object RpcMethodIndexKey = (byte)5;
        /// <summary>
        /// Every custom event here is raised with this code. NetworkEvent separates them by the
        /// protocol string in the first payload element.
        /// </summary>
        private const byte DirectAdvanceEventCode = 199;
        /// <summary>
        /// Protocol for master-issued direct advances, sent to all clients. The light, statue and
        /// bestow protocols are client requests sent only to the master. The rejected protocol goes
        /// back to a single actor.
        /// </summary>
        private const string DirectAdvanceEventProtocol = "af.jalletix.library/direct-advance/v1";
        private const string PeakCampfireLightEventProtocol = "af.jalletix.library/peak-campfire-light/v1";
        private const string PeakStatueRewardEventProtocol = "af.jalletix.library/peak-statue-reward/v1";
        private const string PeakBestowEventProtocol = "af.jalletix.library/peak-bestow/v2";
        private const string PeakBestowRejectedProtocol = "af.jalletix.library/peak-bestow/v2/rejected";

        internal DeferredMapNetworkOperations(MapRun Run)
        {
            // Throws on null, so the readonly Run field is always set for the later methods.
            this.Run = Run ?? throw new ArgumentNullException(nameof(Run));
        }

        internal bool HasPending
        {
            // Tick and HandleRunProperties read this to keep new work behind work that is already
            // queued.
            get { return DeferredOperations.Count != 0; }
        }

        /// <summary>
        /// Drops every queued operation without replaying it. It also resets the replay flag so a
        /// later Replay is not blocked by a flag left set.
        /// </summary>
        internal void Clear()
        {
            this.DeferredOperations.Clear();
            this.ReplayingDeferredOperation = false;
        }

        /// <summary>
        /// Resolves the RPC name. The explicit name string wins; otherwise the byte index is looked
        /// up in the server settings' RPC list. For example, index 2 with a five-name list returns
        /// the third name, and index 7 returns null. A null result makes IsCampfireRpc false, so
        /// the RPC is never deferred.
        /// </summary>
        internal static string RpcMethod(Hashtable Data)
        {
            string method = Data[RpcMethodNameKey] as string;
            if (method != null)
                return method;

            object index = Data[RpcMethodIndexKey];
            // The index must be a boxed byte. An int, or an index past the end of the list, falls
            // through to null.
            if (index is byte && (byte)index < PhotonNetwork.PhotonServerSettings.RpcList.Count)
                return PhotonNetwork.PhotonServerSettings.RpcList[(byte)index];

            return null;
        }

        private bool IsCampfireRpc(Hashtable Data)
        {
            // Only these two method names are campfire RPCs that can be deferred. Every other RPC
            // runs immediately through Photon.
            string method = RpcMethod(Data);
            return string.Equals(method, "Extinguish_Rpc", StringComparison.Ordinal)
                || string.Equals(method, "Light_Rpc", StringComparison.Ordinal);
        }

        private bool IsProgressionLightRpc(Hashtable Data)
        {
            // A progression light is Light_Rpc whose first parameter is true. Light_Rpc with
            // false, or with no parameters, is handled as an ordinary campfire RPC.
            if (!string.Equals(RpcMethod(Data), "Light_Rpc", StringComparison.Ordinal))
                return false;

            return Data[RpcParametersKey] is object[] parameters
                && parameters.Length > 0
                && parameters[0] is bool && (bool)parameters[0];
        }

        /// <summary>
        /// Copies arrays so the queued RPC keeps its own values. An object[] is copied element by
        /// element through recursion. Typed arrays are cloned shallowly, so nested objects inside
        /// them are still shared.
        /// </summary>
        private object SnapshotRpcValue(object Value)
        {
            if (Value is object[] array)
            {
                object[] snapshot = new object[array.Length];
                for (int index = 0; index < snapshot.Length; ++index)
                    snapshot[index] = SnapshotRpcValue(array[index]);

                return snapshot;
            }

            if (Value is byte[] bytes)
                return (byte[])bytes.Clone();

            if (Value is int[] ints)
                return (int[])ints.Clone();

            // Any other array type is cloned shallowly as well.
            if (Value is Array generic)
                return generic.Clone();

            // StringArray and ordinary immutable Photon values do not require a copy.
            return Value;
        }

        private Hashtable SnapshotRpc(Hashtable Data)
        {
            // Builds a new hashtable with the same keys and snapshot values, pre-sized to the
            // source count.
            Hashtable snapshot = new Hashtable(Data.Count);
            foreach (DictionaryEntry entry in Data)
                snapshot.Add(entry.Key, SnapshotRpcValue(entry.Value));

            return snapshot;
        }

        /// <summary>
        /// Returns true while the queue has room. At the cap it aborts lazy generation for the
        /// current map index and returns false, and callers then skip the enqueue.
        /// </summary>
        private bool ReserveDeferredNetworkOperation()
        {
            if (DeferredOperations.Count < MaximumDeferredNetworkOperations)
                return true;

            LazySlotGenerator.AbortLazyGeneration(
                Map.Index,
                "Deferred synchronized network operation queue overflowed");
            return false;
        }

        /// <summary>
        /// Enqueues a direct advance unless one for the same index is already queued. A duplicate
        /// still returns true, so the caller records the index as requested. Returns false only
        /// when the queue is full.
        /// </summary>
        private bool QueueDeferredDirectAdvance(
            MapRun Run,
            Room Room,
            int Index)
        {
            foreach (DeferredNetworkOperation operation in DeferredOperations)
            {
                if (operation is DeferredNetworkOperation.DirectAdvance deferred
                    && deferred.Index == Index)
                {
                    return true;
                }
            }

            if (!ReserveDeferredNetworkOperation())
                return false;

            DeferredOperations.Enqueue(
                new DeferredNetworkOperation.DirectAdvance(
                    Index,
                    Room,
                    Run));
            return true;
        }

        /// <summary>
        /// At most one RunFinish is ever queued. A second request returns true without adding
        /// another.
        /// </summary>
        private bool QueueDeferredRunFinish(MapRun Run, Room Room)
        {
            foreach (DeferredNetworkOperation operation in DeferredOperations)
            {
                if (operation is DeferredNetworkOperation.RunFinish)
                    return true;
            }

            if (!ReserveDeferredNetworkOperation())
                return false;

            DeferredOperations.Enqueue(
                new DeferredNetworkOperation.RunFinish(Room, Run));
            return true;
        }

        /// <summary>
        /// Walks the whole queue to reach its tail, because Queue&lt;T&gt; has no accessor for the
        /// last element. Reports whether the newest entry is a progression light for the same view,
        /// so back-to-back repeats collapse into one queued RPC.
        /// </summary>
        private bool IsLastDeferredProgressionLight(int ViewId)
        {
            DeferredNetworkOperation last = null;
            foreach (DeferredNetworkOperation operation in DeferredOperations)
                last = operation;

            return last is DeferredNetworkOperation.IncomingRpc pending
                && pending.ViewId == ViewId
                && IsProgressionLightRpc(pending.Data);
        }

        /// <summary>
        /// The `or` pattern binds before `&amp;&amp;`, so this reads as (Reserved or Active)
        /// and the destination equals Index. A slot owns progression if it is the current map index
        /// or the destination of a reserved or active transition.
        /// </summary>
        private bool OwnsCampfireProgression(MapRun Run, int Index)
        {
            // The current slot owns progression whatever the lease state is.
            if (Index == Map.Index)
                return true;

            MapTransitionCoordinator.TransitionLease.State state = Run.Transitions.Lease.Current;
            return state is MapTransitionCoordinator.TransitionLease.State.Reserved
                or MapTransitionCoordinator.TransitionLease.State.Active
                && Run.Transitions.Lease.DestinationIndex == Index;
        }

        /// <summary>
        /// Called from the ExecuteRpc prefix. Returning true suppresses Photon's execution; that
        /// happens when the RPC was queued, duplicated the tail, hit the queue cap, or failed
        /// validation and aborted generation. Returning false lets Photon run the RPC now.
        /// </summary>
        private bool DeferIncomingRpc(Hashtable Data, Photon.Realtime.Player Sender)
        {
            MapRun Run = this.Run;
            // Nothing is deferred before the layout is published. Nothing is deferred while Replay
            // is re-executing queued RPCs either.
            if (Run is not { HasPublishedLayout: true } || ReplayingDeferredOperation)
                return false;

            Room CurrentRoom = PhotonNetwork.CurrentRoom;
            object viewIdValue = Data[RpcViewIdKey];
            // Only campfire RPCs carrying an int view id strictly between zero and
            // PhotonNetwork.MAX_VIEW_IDS are candidates. Anything else runs normally.
            if (CurrentRoom is null
                || viewIdValue is not int observedViewId
                || observedViewId <= 0
                || observedViewId >= PhotonNetwork.MAX_VIEW_IDS
                || !IsCampfireRpc(Data))
            {
                return false;
            }

            Queue<DeferredNetworkOperation> queue = this.DeferredOperations;
            PhotonView CurrentView = PhotonNetwork.GetPhotonView(observedViewId);
            bool progressionLight = this.IsProgressionLightRpc(Data);
            GeneratedBatchKey key = default;
            try
            {
                // Uses Unity object truthiness, so a missing or destroyed view counts as absent.
                if (CurrentView)
                {
                    // When the view exists, an ordinary campfire RPC runs now unless something is
                    // already queued. In that case it is queued as well, so it cannot overtake
                    // earlier work.
                    if (!progressionLight && queue.Count == 0)
                        return false;

                    if (progressionLight)
                    {
                        if (!this.TryGetCampfireSlot(CurrentView, out int progressionIndex))
                            throw new InvalidOperationException(
                                "Synchronized campfire progression lost its owning map slot.");

                        // Progression from a slot behind the current index is let through to run
                        // immediately instead of being deferred.
                        if (progressionIndex < Map.Index)
                            return false;

                        // Both throws in this branch are caught below and become an abort.
                        if (!this.OwnsCampfireProgression(Run, progressionIndex))
                            throw new InvalidOperationException(
                                "Synchronized campfire progression came from a map slot that does not own the active transition.");

                        // Fast path: the light runs immediately only when the current slot is
                        // fully ready, nothing is queued, no transition is reserved or active, and
                        // no transition is waiting. For example, a light for slot 4 while
                        // Map.Index is 3 and a transition to 4 is reserved is queued until slot 4
                        // becomes current and ready.
                        if (Run.Active
                            && progressionIndex == Map.Index
                            && Run.Slots[progressionIndex].FeaturesReady
                            && Run.Slots[progressionIndex].ViewBatchReady
                            && queue.Count == 0
                            && Run.Transitions.Lease.Current
                                == MapTransitionCoordinator.TransitionLease.State.Idle
                            && Run.Transitions.QueuedTransitions.Count == 0)
                        {
                            return false;
                        }
                    }
                }
                else if (!Run.Network.ViewBatches.TryFindPendingBatch(
                    observedViewId,
                    out key))
                {
                    return false;
                }
            }
            catch (InvalidOperationException error)
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Synchronized Campfire RPC validation failed",
                    error);
                return true;
            }

            // A progression light that repeats the one already at the tail for the same view is
            // swallowed.
            if (progressionLight && this.IsLastDeferredProgressionLight(observedViewId))
                return true;

            // Preserve the RPC and retry it once its owning slot is ready.
            if (!this.ReserveDeferredNetworkOperation())
                return true;

            // A snapshot is stored so that later changes to arrays inside Data cannot alter the
            // queued RPC.
            queue.Enqueue(new DeferredNetworkOperation.IncomingRpc(
                this.SnapshotRpc(Data),
                Sender,
                CurrentRoom,
                observedViewId,
                Run));

            // For a missing view whose batch belongs to a slot, generation of that slot starts
            // now, so the view can appear and Replay can later run the RPC. When the view existed,
            // key stayed default, but the branch is already skipped by the view test.
            if (!CurrentView
                && Run.Active
                && key.Kind == GeneratedBatchKey.Owner.Slot)
            {
                LazySlotGenerator.GenerateLazySlot(key.RequestIndex);
            }
            return true;
        }

        private bool TryGetCampfireSlot(PhotonView View, out int Index)
        {
            // Index stays -1 unless the view carries a Campfire component that maps to a slot.
            Index = -1;
            return View
                && View.TryGetComponent(out global::Campfire Behavior)
                && Campfire.TryGetSlot(Behavior, out Index);
        }

        /// <summary>
        /// Applies queue heads one at a time while each is ready. The first head that must wait
        /// ends the pass and stays queued for the next call. Any exception is captured, the replay
        /// flag is cleared, and generation is aborted. After a complete drain it reprocesses room
        /// properties and pending jumps that may have been held back.
        /// </summary>
        internal void Replay()
        {
            MapRun Run = this.Run;
            if (Run is not { HasPublishedLayout: true } || ReplayingDeferredOperation)
                return;

            Queue<DeferredNetworkOperation> queue = this.DeferredOperations;
            if (queue.Count == 0)
                return;

            Exception failure = null;
            ReplayingDeferredOperation = true;
            try
            {
                while (queue.Count != 0)
                {
                    DeferredNetworkOperation peeked = queue.Peek();
                    // Each head must still belong to the same Room object and match the run's
                    // identity, epoch and revision. Otherwise the whole replay fails instead of
                    // applying stale work.
                    if (!ReferenceEquals(peeked.Room, PhotonNetwork.CurrentRoom)
                        || !Run.Matches(
                            peeked.RunIdentity,
                            peeked.GenerationEpoch,
                            peeked.LayoutRevision))
                    {
                        throw new InvalidOperationException(
                            "A deferred synchronized network operation lost its owning map run.");
                    }

                    DeferredNetworkOperation.IncomingRpc replayedRpc = peeked as DeferredNetworkOperation.IncomingRpc;
                    // A view is looked up only for RPC heads. Advances and run finishes leave it
                    // null.
                    PhotonView currentView = replayedRpc is null
                        ? null
                        : PhotonNetwork.GetPhotonView(replayedRpc.ViewId);

                    // An inactive run keeps its queue untouched.
                    if (!Run.Active)
                        return;

                    MapTransitionCoordinator.TransitionLease navigationLease = Run.Transitions.Lease;
                    if (navigationLease.Current
                            != MapTransitionCoordinator.TransitionLease.State.Idle
                        || Run.Transitions.QueuedTransitions.Count != 0)
                    {
                        // Navigation and synchronized-network replay are mutually exclusive.
                        return;
                    }

                    if (peeked is DeferredNetworkOperation.IncomingRpc incomingRpc)
                    {
                        if (!currentView)
                        {
                            // Resolve the missing view by its pending batch and retry
                            // once that slot has been generated.
                            if (!Run.Network.ViewBatches.TryFindPendingBatch(
                                incomingRpc.ViewId,
                                out GeneratedBatchKey missingKey))
                            {
                                throw new InvalidOperationException(
                                    "A deferred synchronized RPC lost its published object batch.");
                            }

                            // Only slot-owned batches can be generated from here. Other batches
                            // are simply waited for.
                            if (missingKey.Kind == GeneratedBatchKey.Owner.Slot)
                                LazySlotGenerator.GenerateLazySlot(missingKey.RequestIndex);

                            // The RPC stays at the head either way and is retried on a later pass.
                            return;
                        }

                        // Progression lights also wait until their slot is current and ready,
                        // matching the fast path in DeferIncomingRpc.
                        if (this.IsProgressionLightRpc(incomingRpc.Data))
                        {
                            if (!this.TryGetCampfireSlot(currentView, out int campfireIndex))
                                throw new InvalidOperationException(
                                    "A deferred progression Campfire RPC lost its owning map slot.");

                            // A campfire behind the current map index is stale; retire its replay.
                            if (campfireIndex < Map.Index)
                            {
                                queue.Dequeue();
                                continue;
                            }

                            if (!this.OwnsCampfireProgression(Run, campfireIndex))
                                throw new InvalidOperationException(
                                    "A deferred progression Campfire RPC came from a map slot that does not own the active transition.");

                            // A later slot that owns the transition waits until navigation has
                            // actually reached it.
                            if (campfireIndex != Map.Index)
                                return;

                            MapSlot activeSlot = Run.Slots[campfireIndex];
                            // The slot's features and its view batch must both be ready before the
                            // light is executed.
                            if (!activeSlot.FeaturesReady || !activeSlot.ViewBatchReady)
                                return;
                        }
                    }

                    switch (peeked)
                    {
                        case DeferredNetworkOperation.DirectAdvance directAdvance:
                            // An advance from a slot already behind the current index is
                            // discarded. If it was the recorded request, the record is reset to
                            // the rejected value.
                            if (directAdvance.Index < Map.Index)
                            {
                                queue.Dequeue();
                                if (Run.Transitions.RequestedDirectAdvance == directAdvance.Index)
                                    Run.Transitions.RequestedDirectAdvance = RejectedDirectAdvanceRequest;
                                break;
                            }

                            // Keep the advance queued until the Peak campfire allows it.
                            if (Run.Peak.Campfire.Owns(directAdvance.Index)
                                && !Run.Peak.CanApplyDirectAdvance(directAdvance.Index))
                                return;

                            queue.Dequeue();
                            // Recorded before applying, so RequestDirectAdvance ignores a repeat
                            // for this index.
                            Run.Transitions.RequestedDirectAdvance = directAdvance.Index;
                            ApplyDirectAdvance(directAdvance.Index);
                            break;

                        case DeferredNetworkOperation.RunFinish:
                            // Only the retained master may replay victory.
                            if (!PhotonNetwork.IsMasterClient)
                            {
                                // A client that is not master discards the queued finish.
                                queue.Dequeue();
                                break;
                            }

                            // The master keeps the finish queued until the run can finish and a
                            // local character exists.
                            if (!LazySlotGenerator.CanFinishRun(false)
                                || !Character.localCharacter)
                            {
                                return;
                            }

                            queue.Dequeue();
                            LazySlotGenerator.FinishRun();
                            break;

                        case DeferredNetworkOperation.IncomingRpc rpc:
                            // Dequeued before execution. Because ReplayingDeferredOperation is
                            // set, the prefix lets this call through instead of queuing it again.
                            queue.Dequeue();
                            PhotonNetwork.ExecuteRpc(rpc.Data, rpc.Sender);
                            break;

                        default:
                            throw new InvalidOperationException(
                                "A deferred synchronized network operation has an unknown kind.");
                    }
                }
            }
            catch (Exception error)
            {
                // The exception is held until after the finally block, so the flag is already
                // cleared when AbortLazyGeneration runs.
                failure = error;
            }
            finally
            {
                ReplayingDeferredOperation = false;
            }

            if (failure != null)
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Deferred synchronized network operation replay failed",
                    failure);
                return;
            }
            // Property handling resumes only after a complete drain, and only while the run is
            // still owned and active.
            if (!Run.Network.OwnsCurrentRun || !Run.Active || queue.Count != 0)
                return;

            // Replay enters normal Photon execution; re-read the current room.
            Room CurrentRoom = PhotonNetwork.CurrentRoom;
            if (CurrentRoom != null)
            {
                // Released-slot properties are handled before run properties. Ownership and
                // activity are checked after each, because either step can end or abort the run.
                ReleasedSlotRetirement.HandleReleasedProperties(CurrentRoom.CustomProperties);
                if (!Run.Network.OwnsCurrentRun || !Run.Active)
                    return;

                HandleRunProperties(CurrentRoom.CustomProperties);
                if (!Run.Network.OwnsCurrentRun || !Run.Active)
                    return;
            }

            // Pending jumps run last, after all queued network work.
            ReplayPendingJumps();
        }

        internal void ReplayJump(int Index)
        {
            // Out-of-range indices, or a closed jump-mutation window, do nothing.
            if (Index < 0 || Index >= Run.Slots.Length || !MapTransitionCoordinator.JumpMutationOpen(Run))
                return;

            // Jumps are keyed by the slot's navigation role, not by its index.
            ReplayQueuedJump(Run.Slots[Index].NavigationRole);
        }

        /// <summary>
        /// Replays every queued jump in the SortedDictionary's key order and stops as soon as the
        /// mutation window closes.
        /// </summary>
        internal void ReplayPendingJumps()
        {
            SortedDictionary<Segment, MapTransitionCoordinator.QueuedJump> pending = Run.Transitions.PendingJumps;
            if (pending.Count == 0 || !MapTransitionCoordinator.JumpMutationOpen(Run))
                return;

            Segment[] roles = new Segment[pending.Count];
            // The keys are copied first because ReplayQueuedJump removes entries from the
            // dictionary during the loop.
            pending.Keys.CopyTo(roles, 0);
            foreach (Segment role in roles)
            {
                ReplayQueuedJump(role);
                if (!MapTransitionCoordinator.JumpMutationOpen(Run))
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the jump actually ran. A jump whose target is not ready stays
        /// queued and returns false.
        /// </summary>
        private bool ReplayQueuedJump(Segment Role)
        {
            // Jump replay can enter Photon ownership and character callbacks. Once the
            // run is shutting down or any other lease has become current, retain the
            // remaining queue so the retired timeline cannot consume it.
            if (!MapTransitionCoordinator.JumpMutationOpen(Run))
                return false;

            if (!Run.Transitions.PendingJumps.TryGetValue(Role, out MapTransitionCoordinator.QueuedJump Jump))
                return false;

            // A target index at or past the slot count skips these checks, and the jump runs
            // directly.
            int targetIndex = MapJumpTransaction.JumpTargetIndex(Role);
            if (targetIndex < Run.Slots.Length)
            {
                // Never recreate a released successor; drop its stale jump.
                if (Run.Slots[targetIndex].Released)
                {
                    Run.Transitions.PendingJumps.Remove(Role);
                    return false;
                }

                // The target's occurrence must be ready and its jump projection prepared.
                // Otherwise the jump is kept for a later pass.
                if (!Run.IsOccurrenceReady(Run.Slots[targetIndex].Occurrence)
                    || !MapJumpTransaction.PrepareJumpProjection(Run, targetIndex))
                {
                    return false;
                }
            }

            // Remove the jump before execution so reentrant replay cannot run it again.
            Run.Transitions.PendingJumps.Remove(Role);
            // Marks the nested jump logic as a replay. The finally block clears it even when the
            // jump throws.
            Run.Transitions.ReplayingJump = true;
            try
            {
                MapHandler.JumpToSegmentLogic(Jump.Segment, Jump.Players, Jump.SendToEveryone, Jump.UpdateFog);
            }
            catch (Exception error)
            {
                // Aborts only if this run is still the current, active run, then rethrows to the
                // replay caller.
                if (ReferenceEquals(Map.CurrentRun, Run) && Run.Active)
                    LazySlotGenerator.AbortLazyGeneration(
                        Run,
                        targetIndex,
                        "Deferred synchronized map jump failed",
                        error);

                throw;
            }
            finally
            {
                Run.Transitions.ReplayingJump = false;
            }

            return true;
        }

        /// <summary>
        /// Returns at once when the run is not owned or already aborted. It also returns when no
        /// subsystem reports pending work and the released-through cut has been reached. Otherwise
        /// it runs in this order: hooked generation, world, prop and climbing ticks, deferred
        /// replay, campfire reconciliation, released prefix and jumps when idle, property
        /// confirmation, Peak publication, view batches, and property maintenance.
        /// </summary>
        internal void Tick()
        {
            if (!Run.Network.OwnsCurrentRun
                || Run.Features.Aborted
                || (!Run.Network.ViewBatches.HasPendingBatches
                    && !Run.Network.RunProperties.HasPending
                    && !HasPending
                    && !Run.Peak.RewardOpening
                    && !Run.Peak.HasPendingCompletion
                    && !Run.Peak.Campfire.HasPendingPlayerOutputReconciliation
                    && !Run.Peak.StableCampfireCompletionPending
                    && Run.Transitions.PendingJumps.Count == 0
                    && !Run.HookedGeneration.HasWork
                    && !Run.WorldInteractions.HasPending
                    && !Run.ClimbingFixtures.HasWork
                    && !Run.PropInteractions.HasWork
                    && Run.Retirement.PendingReleasedThrough <= Run.Retirement.ReleasedThrough))
            {
                return;
            }

            Room PhotonRoom = PhotonNetwork.CurrentRoom;
            if (PhotonRoom is null)
            {
                // Pending work without a Photon room cannot be published, so generation is
                // aborted.
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "The synchronized map publication lost its Photon room");
                return;
            }

            try
            {
                Run.HookedGeneration.Tick();
                if (!Run.Network.OwnsCurrentRun)
                    return;

                Run.WorldInteractions.Tick();
                // Prop and climbing ticks are skipped if an earlier step deactivated the run.
                if (Run.Active)
                    Run.PropInteractions.Tick();
                if (Run.Active)
                    Run.ClimbingFixtures.Tick(Time.deltaTime);
                if (!Run.Network.OwnsCurrentRun)
                    return;

                Replay();
                if (!Run.Network.OwnsCurrentRun)
                    return;

                Run.Peak.Campfire.ReconcilePendingPlayerOutputs();

                // Released-slot retirement and queued jumps run only when nothing is deferred and
                // no transition is in flight, so they cannot overtake queued network work.
                if (Run.Active && !HasPending && Run.Transitions.Lease.Current
                        == MapTransitionCoordinator.TransitionLease.State.Idle)
                {
                    ReleasedSlotRetirement.TryApplyReleasedPrefix();
                    ReplayPendingJumps();
                    if (!Run.Network.OwnsCurrentRun || !Run.Active)
                        return;
                }

                Run.Network.RunProperties.Confirm(PhotonRoom.CustomProperties);
                // A false result from publishing Peak completion aborts and ends this tick.
                if (!Run.Peak.PublishPendingCompletion())
                {
                    LazySlotGenerator.AbortLazyGeneration(
                        Map.Index,
                        "Peak completion state could not be published");
                    return;
                }

                // Reward completion is only attempted while an opening is in progress.
                if (Run.Peak.RewardOpening)
                    this.TryCompletePeakReward();

                Run.Peak.CompleteStableCampfire();

                // A false result from ViewBatches.Tick stops the tick before run properties are
                // maintained.
                if (!Run.Network.OwnsCurrentRun || !Run.Network.ViewBatches.Tick())
                    return;

                // Maintain reports its own failure text. A null text falls back to a generic
                // message.
                if (!Run.Network.RunProperties.Maintain(PhotonRoom, out string failure))
                {
                    LazySlotGenerator.AbortLazyGeneration(
                        Map.Index,
                        failure ?? "Synchronized map state could not be published");
                }
            }
            catch (Exception error)
            {
                // An exception that arrives after ownership was lost is swallowed without
                // aborting.
                if (!Run.Network.OwnsCurrentRun)
                    return;

                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Synchronized map publication validation failed",
                    error);
            }
        }

        /// <summary>
        /// Handles a room property change in stages: pending run properties are confirmed, then
        /// world interactions and released slots, then view batches, then the advance, win and Peak
        /// keys, then any Peak authority recovery. Ownership is rechecked between stages because
        /// each stage can end the run.
        /// </summary>
        internal void RoomPropertiesUpdated(Hashtable Changed)
        {
            if (!Run.Network.OwnsCurrentRun)
                return;

            Run.Network.RunProperties.Confirm(Changed);
            Run.WorldInteractions.PropertiesChanged(Changed);
            ReleasedSlotRetirement.HandleReleasedProperties(Changed);
            // An aborted run skips the remaining stages.
            if (!Run.Network.OwnsCurrentRun || Run.Features.Aborted)
                return;

            try
            {
                Run.Network.ViewBatches.RoomPropertiesUpdated(Changed);
            }
            catch (Exception error)
            {
                if (!Run.Network.OwnsCurrentRun)
                    return;

                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Synchronized object batch update failed",
                    error);
                return;
            }

            if (!Run.Network.OwnsCurrentRun)
                return;

            HandleRunProperties(Changed);
            // Reward completion is attempted on every change. Its own failures abort without
            // stopping the steps below.
            this.TryCompletePeakReward();
            if (!Run.Peak.PublishPendingCompletion())
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Peak completion state could not be published");
                return;
            }

            Run.Peak.CompleteStableCampfire();
            // Recovery runs only when Peak flagged one. Old zones are released only if recovery
            // did not abort.
            if (Run.Peak.TakeAuthorityRecovery() && this.RecoverPeakAuthority())
                ReleasedSlotRetirement.ReleaseOldZones();
        }

        internal void PlayerEnteredRoom()
        {
            // Only the master reconciles Peak campfire outputs when a player joins.
            if (!Run.Network.OwnsCurrentRun || !PhotonNetwork.IsMasterClient)
                return;

            try
            {
                Run.Peak.Campfire.RequestPlayerOutputReconciliation();
            }
            catch (Exception error)
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Peak campfire player-count output reconciliation failed",
                    error);
            }
        }

        /// <summary>
        /// Rebuilds state after the master changes. It confirms properties and released slots from
        /// the room and recovers view batch authority, stopping if that fails. It then prepares and
        /// re-handles Peak run properties, clears the released-through request, and republishes
        /// pending bestows. Only on the new master does it go on to recover Peak authority.
        /// </summary>
        internal void MasterClientSwitched()
        {
            if (!Run.Network.OwnsCurrentRun || PhotonNetwork.CurrentRoom is not Room Room)
                return;

            Run.Network.RunProperties.Confirm(Room.CustomProperties);
            Run.WorldInteractions.MasterChanged();
            ReleasedSlotRetirement.HandleReleasedProperties(Room.CustomProperties);
            if (!Run.Network.OwnsCurrentRun
                || Run.Features.Aborted
                || !Run.Network.ViewBatches.RecoverAuthority())
            {
                return;
            }
            // Called before run properties are handled again from the full room state.
            Run.Peak.PrepareAuthoritySwitch();
            HandleRunProperties(Room.CustomProperties);
            if (!Run.Network.OwnsCurrentRun)
                return;

            // A request owned by the former master may never have been committed.
            // Make the new master able to republish that cut exactly once.
            Run.Retirement.RequestedReleasedThrough = -1;

            try
            {
                Run.Peak.Bestow.RepublishPendingPeakBestow();
            }
            catch (Exception error)
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Pending Peak bestow authority recovery failed",
                    error);
                return;
            }

            // Each client that gets here republishes its own pending bestow. Only the new master
            // continues into Peak recovery.
            if (!PhotonNetwork.IsMasterClient)
                return;

            try
            {
                // False means no recovery is to be done, so reward completion and zone release are
                // skipped.
                if (!Run.Peak.BeginAuthorityRecovery())
                    return;
            }
            catch (Exception error)
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Peak completion authority recovery failed",
                    error);
                return;
            }

            this.TryCompletePeakReward();
            if (this.RecoverPeakAuthority())
                ReleasedSlotRetirement.ReleaseOldZones();
        }

        /// <summary>
        /// Turns exceptions into an abort, so callers carry on with their remaining steps.
        /// </summary>
        private void TryCompletePeakReward()
        {
            try
            {
                Run.Peak.TryCompleteRewardOpening();
            }
            catch (Exception error)
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Peak statue reward completion failed",
                    error);
            }
        }

        /// <summary>
        /// Works only when Peak fixtures exist. The room inventory is captured once and shared by
        /// campfire and reward recovery. Returns false only after an abort.
        /// </summary>
        private bool RecoverPeakAuthority()
        {
            try
            {
                if (Run.Peak.HasFixtures)
                {
                    Dictionary<PeakRoomItemOperation, PhotonView> inventory = PeakRoomItemOperations.CaptureInventory(Run);
                    Run.Peak.Checkpoints.RecoverAuthority();
                    Run.Peak.Campfire.RecoverAuthority(inventory);
                    Run.Peak.Reward.RecoverAuthority(inventory);
                    Run.Peak.CompleteStableCampfire();
                }

                return true;
            }
            catch (Exception error)
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Map.Index,
                    "Peak authority recovery failed",
                    error);
                return false;
            }
        }

        /// <summary>
        /// Ignores indices that retirement will not allow, and repeats of the recorded request.
        /// Otherwise it records the index, then applies it at once with no room or offline. Online
        /// it publishes a request property that the master answers in HandleRunProperties.
        /// </summary>
        internal void RequestDirectAdvance(int Index)
        {
            if (!ReleasedSlotRetirement.CanDirectAdvance(Index)
                || Run.Transitions.RequestedDirectAdvance == Index)
            {
                return;
            }

            Run.Transitions.RequestedDirectAdvance = Index;
            Room CurrentRoom = PhotonNetwork.CurrentRoom;
            if (CurrentRoom is null || CurrentRoom.IsOffline)
            {
                ApplyDirectAdvance(Index);
                return;
            }

            if (!Run.Network.RunProperties.Publish(
                "af.jalletix.library/state/advance/request",
                Index))
            {
                // A failed publish resets the record, so the same index can be requested again.
                Run.Transitions.RequestedDirectAdvance = RejectedDirectAdvanceRequest;
                Plugin.JALLETIXLog.LogError("The direct map-advance request could not be published.");
            }
        }

        // Only the master mutates global Peak campfire ownership.
        internal void RequestPeakCampfireLight(int Index)
        {
            if (!Run.Peak.Campfire.Owns(Index))
                return;

            Room CurrentRoom = PhotonNetwork.CurrentRoom;
            // The master, or a client with no room or offline, authorizes directly. Other clients
            // send a request event to the master only.
            if (CurrentRoom is null || CurrentRoom.IsOffline || PhotonNetwork.IsMasterClient)
            {
                Run.Peak.Campfire.TryAuthorizeLight(Index);
                return;
            }

            if (!this.PublishPeakCampfireLightRequest(Index))
                Plugin.JALLETIXLog.LogError("The Peak campfire light request could not be sent.");
        }

        internal void RequestPeakStatueReward(int Index, Character Interactor)
        {
            if (!Interactor || !Run.Peak.Reward.CanUse(Index))
                return;

            Room CurrentRoom = PhotonNetwork.CurrentRoom;
            if (CurrentRoom is null || CurrentRoom.IsOffline || PhotonNetwork.IsMasterClient)
            {
                // Actor 0 is passed when the interactor has no Photon view.
                int actor = Interactor.photonView ? Interactor.photonView.OwnerActorNr : 0;
                Run.Peak.Reward.TryAuthorizeOpening(Index, actor);
                return;
            }

            if (!this.PublishPeakStatueRewardRequest(Index))
                Plugin.JALLETIXLog.LogError("The Peak statue reward request could not be sent.");
        }

        /// <summary>
        /// Acts only on the master, for its current active run, when Index is the current slot
        /// owned by the Peak campfire. With a successor, it applies the advance offline, or online
        /// raises a direct-advance event to all receivers; the master then applies it through
        /// NetworkEvent like everyone else. Without a successor, it publishes the rejected value to
        /// clear any pending request, then requests a finish if the terminal is winnable.
        /// </summary>
        internal void CompletePeakCampfire(int Index, bool HasSuccessor)
        {
            if (!PhotonNetwork.IsMasterClient
                || !Run.Peak.Campfire.Owns(Index)
                || !ReferenceEquals(Map.CurrentRun, Run)
                || !Run.Active
                || Map.Index != Index)
            {
                return;
            }

            Room CurrentRoom = PhotonNetwork.CurrentRoom;
            if (CurrentRoom is null || CurrentRoom.IsOffline)
            {
                Run.Transitions.RequestedDirectAdvance = HasSuccessor ? Index : -1;
                if (HasSuccessor)
                    ApplyDirectAdvance(Index);
                else if (Run.Configuration.Terminal.Winnable)
                    LazySlotGenerator.RequestFinishRun();
                return;
            }

            if (HasSuccessor)
            {
                // An advance for this index was already raised, so a second event is not sent.
                if (Run.Transitions.RequestedDirectAdvance == Index)
                    return;

                Run.Transitions.RequestedDirectAdvance = Index;
                if (this.PublishDirectAdvance(Index))
                    return;

                // The record is cleared before aborting when the event could not be raised.
                Run.Transitions.RequestedDirectAdvance = -1;
                LazySlotGenerator.AbortLazyGeneration(
                    Index,
                    "The synchronized Peak campfire advance could not be published");
                return;
            }

            if (!Run.Network.RunProperties.Publish(
                "af.jalletix.library/state/advance/request",
                RejectedDirectAdvanceRequest))
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Index,
                    "The completed Peak campfire request could not be acknowledged");
                return;
            }

            if (Run.Configuration.Terminal.Winnable)
                LazySlotGenerator.RequestFinishRun();
        }

        /// <summary>
        /// Payload order is protocol, epoch, revision, index. Receivers check all four in
        /// TryReadIndexEvent.
        /// </summary>
        private bool PublishDirectAdvance(int Index)
        {
            return PhotonNetwork.RaiseEvent(
                DirectAdvanceEventCode,
                new object[] { DirectAdvanceEventProtocol, Run.GenerationEpoch, Run.LayoutRevision, Index },
                new RaiseEventOptions { Receivers = ReceiverGroup.All },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Accepts only a four-element array whose protocol, epoch and revision match exactly and
        /// whose last element is an int. For example, the advance protocol with the current epoch,
        /// revision 3 and 5 yields Index 5 when the run's revision is 3. The same payload with
        /// revision 2 returns false and leaves Index at -1. The final assignment-comparison is
        /// always true; it only copies the index out after every other check passes.
        /// </summary>
        private bool TryReadIndexEvent(
            object Value,
            string ExpectedProtocol,
            string Epoch,
            int Revision,
            out int Index)
        {
            Index = -1;
            return Value is object[] values
                && values.Length == 4
                && values[0] is string protocol && protocol == ExpectedProtocol
                && values[1] is string epoch && epoch == Epoch
                && values[2] is int revision && revision == Revision
                && values[3] is int index
                && (Index = index) == index;
        }

        /// <summary>
        /// Sent to the master only. The master checks the sender is in the room before authorizing.
        /// </summary>
        private bool PublishPeakCampfireLightRequest(int Index)
        {
            return PhotonNetwork.RaiseEvent(
                DirectAdvanceEventCode,
                new object[]
                {
                    PeakCampfireLightEventProtocol,
                    Run.GenerationEpoch,
                    Run.LayoutRevision,
                    Index
                },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        private bool PublishPeakStatueRewardRequest(int Index)
        {
            return PhotonNetwork.RaiseEvent(
                DirectAdvanceEventCode,
                new object[]
                {
                    PeakStatueRewardEventProtocol,
                    Run.GenerationEpoch,
                    Run.LayoutRevision,
                    Index
                },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Same header as the index events, followed by the slot index, view id and type.
        /// </summary>
        internal bool PublishPeakBestowRequest(int Index, int ViewId, int Type)
        {
            return PhotonNetwork.RaiseEvent(
                DirectAdvanceEventCode,
                new object[]
                {
                    PeakBestowEventProtocol,
                    Run.GenerationEpoch,
                    Run.LayoutRevision,
                    Index,
                    ViewId,
                    Type
                },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Sent only to the requesting actor. It echoes the same three fields so that actor can
        /// match and drop its pending bestow.
        /// </summary>
        private bool PublishPeakBestowRejection(
            int Actor,
            int Index,
            int ViewId,
            int Type)
        {
            return PhotonNetwork.RaiseEvent(
                DirectAdvanceEventCode,
                new object[]
                {
                    PeakBestowRejectedProtocol,
                    Run.GenerationEpoch,
                    Run.LayoutRevision,
                    Index,
                    ViewId,
                    Type
                },
                new RaiseEventOptions { TargetActors = new[] { Actor } },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Six-element counterpart of TryReadIndexEvent. On any mismatch the outputs stay -1, 0 and
        /// -1.
        /// </summary>
        private bool TryReadPeakBestowEvent(
            object Value,
            string Protocol,
            string Epoch,
            int Revision,
            out int Index,
            out int ViewId,
            out int Type)
        {
            Index = -1;
            ViewId = 0;
            Type = -1;
            return Value is object[] values
                && values.Length == 6
                && values[0] is string protocol && protocol == Protocol
                && values[1] is string epoch && epoch == Epoch
                && values[2] is int revision && revision == Revision
                && values[3] is int index
                && values[4] is int view
                && values[5] is int type
                && (Index = index) == index
                && (ViewId = view) == view
                && (Type = type) == type;
        }

        /// <summary>
        /// Reads four keys from the changed properties in order: Peak completion, committed bestow,
        /// advance request and win request. Each run-scoped value is read against the current epoch
        /// and revision. A bestow commit that Peak refuses stops processing of the later keys.
        /// </summary>
        internal void HandleRunProperties(Hashtable Changed)
        {
            // Completion is handled only when Peak fixtures exist and Peak claims the value as its
            // own.
            if (Run.Peak.HasFixtures
                && Run.Peak.OwnsCompletionProperty(
                    Changed["af.jalletix.library/state/peak/completion/v3"])
                && !Run.Peak.HandleCompletionProperty(
                    Changed["af.jalletix.library/state/peak/completion/v3"]))
            {
                // Never decay a malformed authority token into "not present".
                throw new InvalidOperationException(
                    "The room published malformed Peak completion state.");
            }

            if (PhotonPropertyProtocol.TryReadRunValue(
                    Changed["af.jalletix.library/state/peak/bestow"],
                    Run.GenerationEpoch,
                    Run.LayoutRevision,
                    out object[] committedBestow)
                && !Run.Peak.Bestow.HandlePeakBestowCommit(committedBestow))
            {
                // The remaining keys are left unprocessed.
                return;
            }

            if (PhotonPropertyProtocol.TryReadRunValue(
                Changed["af.jalletix.library/state/advance/request"],
                Run.GenerationEpoch,
                Run.LayoutRevision,
                out int Index))
            {
                // The rejected value clears the pending request and the recorded index on every
                // client that sees it.
                if (Index == RejectedDirectAdvanceRequest)
                {
                    Run.Network.RunProperties.Cancel(
                        "af.jalletix.library/state/advance/request");
                    Run.Transitions.RequestedDirectAdvance = -1;
                }
                else if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
                {
                    // The master does not authorize while deferred work is queued. The request
                    // stays in the room, and Replay reads it again from the full room properties
                    // once the queue drains.
                    if (this.HasPending)
                        return;

                    bool accepted = false;
                    try
                    {
                        accepted = ProgressProjection.CanAuthorizeDirectAdvance(Index);
                    }
                    catch (Exception error)
                    {
                        LazySlotGenerator.AbortLazyGeneration(
                            Map.Index,
                            "Peak campfire authorization failed",
                            error);
                        return;
                    }

                    // An accepted request becomes a direct-advance event to all clients. A refused
                    // one is answered by publishing the rejected value, so the requester clears
                    // its record.
                    if (accepted)
                    {
                        if (!PublishDirectAdvance(Index))
                        {
                            LazySlotGenerator.AbortLazyGeneration(
                                Map.Index,
                                "The synchronized direct map advance could not be published");
                        }
                    }
                    else if (!Run.Network.RunProperties.Publish(
                        "af.jalletix.library/state/advance/request",
                        RejectedDirectAdvanceRequest))
                    {
                        LazySlotGenerator.AbortLazyGeneration(
                            Map.Index,
                            "The rejected direct map-advance request could not be acknowledged");
                    }
                }
            }

            if (PhotonPropertyProtocol.TryReadRunValue(
                Changed["af.jalletix.library/state/win/request"],
                Run.GenerationEpoch,
                Run.LayoutRevision,
                out bool winRequested)
                && winRequested
                && PhotonNetwork.IsMasterClient
                && PhotonNetwork.CurrentRoom is Room CurrentRoom)
            {
                MapRun currentRun = Run;
                // Finishes now only when nothing is queued and no transition is in flight or
                // waiting. Otherwise one RunFinish is queued for Replay. If the run cannot finish
                // yet, nothing happens here.
                if (this.DeferredOperations.Count == 0
                    && currentRun.Transitions.Lease.Current == MapTransitionCoordinator.TransitionLease.State.Idle
                    && currentRun.Transitions.QueuedTransitions.Count == 0)
                {
                    if (LazySlotGenerator.CanFinishRun(false))
                        LazySlotGenerator.FinishRun();
                }
                else
                {
                    this.QueueDeferredRunFinish(
                        currentRun,
                        CurrentRoom);
                }
            }
        }

        /// <summary>
        /// Tries each protocol in turn on events with the shared code. Every reader demands the
        /// current epoch and revision, so events from another run or layout are ignored. Advances
        /// and bestow rejections are honored only from the master. Requests are handled only on the
        /// master, and only from actors present in the room.
        /// </summary>
        internal void NetworkEvent(EventData PhotonEvent)
        {
            if (PhotonEvent.Code != DirectAdvanceEventCode
                || !Run.Network.OwnsCurrentRun
                || PhotonNetwork.CurrentRoom is not Room Room)
            {
                return;
            }

            string Epoch = Run.GenerationEpoch;
            int Revision = Run.LayoutRevision;
            if (this.TryReadIndexEvent(
                    PhotonEvent.CustomData,
                    DirectAdvanceEventProtocol,
                    Epoch,
                    Revision,
                    out int Index))
            {
                // Advances are honored only when sent by the current master.
                if (PhotonEvent.Sender != Room.MasterClientId)
                    return;

                // The master has answered, so this client's pending request property is withdrawn.
                Run.Network.RunProperties.Cancel(
                    "af.jalletix.library/state/advance/request");

                // Keep the advance behind already queued operations, or until the
                // Peak campfire allows it.
                if (this.DeferredOperations.Count != 0
                    || Run.Peak.Campfire.Owns(Index) && !Run.Peak.CanApplyDirectAdvance(Index))
                {
                    // The index is recorded only when it was queued or was already in the queue.
                    if (this.QueueDeferredDirectAdvance(Run, Room, Index))
                        Run.Transitions.RequestedDirectAdvance = Index;
                    return;
                }

                // The applied advance stays requested, as offline, so a lit Peak slot that the run
                // comes back to (from a terminal Nadir's gate) is not advanced from again.
                Run.Transitions.RequestedDirectAdvance = Index;
                ApplyDirectAdvance(Index);
                return;
            }

            if (this.TryReadIndexEvent(
                    PhotonEvent.CustomData,
                    PeakCampfireLightEventProtocol,
                    Epoch,
                    Revision,
                    out Index))
            {
                // Requests are ignored on clients that are not master, and from actors not in the
                // room.
                if (!PhotonNetwork.IsMasterClient
                    || !Room.Players.ContainsKey(PhotonEvent.Sender))
                {
                    return;
                }

                try
                {
                    Run.Peak.Campfire.TryAuthorizeLight(Index);
                }
                catch (Exception error)
                {
                    LazySlotGenerator.AbortLazyGeneration(
                        Index,
                        "Peak campfire light authorization failed",
                        error);
                }
                return;
            }

            if (this.TryReadIndexEvent(
                    PhotonEvent.CustomData,
                    PeakStatueRewardEventProtocol,
                    Epoch,
                    Revision,
                    out Index))
            {
                if (!PhotonNetwork.IsMasterClient
                    || !Room.Players.ContainsKey(PhotonEvent.Sender))
                {
                    return;
                }

                try
                {
                    // The sending actor is passed as the opener.
                    Run.Peak.Reward.TryAuthorizeOpening(Index, PhotonEvent.Sender);
                }
                catch (Exception error)
                {
                    LazySlotGenerator.AbortLazyGeneration(
                        Index,
                        "Peak statue reward authorization failed",
                        error);
                }
                return;
            }

            if (this.TryReadPeakBestowEvent(
                PhotonEvent.CustomData,
                PeakBestowEventProtocol,
                Epoch,
                Revision,
                out Index,
                out int ViewId,
                out int Type))
            {
                if (!PhotonNetwork.IsMasterClient
                    || !Room.Players.ContainsKey(PhotonEvent.Sender))
                {
                    return;
                }

                bool accepted;
                try
                {
                    accepted = Run.Peak.Bestow.TryPublishAuthorizedPeakBestow(
                        Index,
                        ViewId,
                        Type,
                        PhotonEvent.Sender);
                }
                catch (Exception error)
                {
                    // On an exception the requester is sent a rejection before the abort, so its
                    // pending bestow is not left waiting.
                    this.PublishPeakBestowRejection(
                        PhotonEvent.Sender,
                        Index,
                        ViewId,
                        Type);
                    LazySlotGenerator.AbortLazyGeneration(
                        Index,
                        "Peak bestow authorization failed",
                        error);
                    return;
                }

                // A refused bestow is answered with a rejection. Failing to send that rejection
                // aborts.
                if (!accepted
                    && !this.PublishPeakBestowRejection(
                        PhotonEvent.Sender,
                        Index,
                        ViewId,
                        Type))
                {
                    LazySlotGenerator.AbortLazyGeneration(
                        Index,
                        "The rejected Peak bestow could not be acknowledged");
                }
                return;
            }

            // Rejections are honored only when sent by the current master.
            if (!this.TryReadPeakBestowEvent(
                    PhotonEvent.CustomData,
                    PeakBestowRejectedProtocol,
                    Epoch,
                    Revision,
                    out Index,
                    out ViewId,
                    out Type)
                || PhotonEvent.Sender != Room.MasterClientId)
            {
                return;
            }

            try
            {
                Run.Peak.Bestow.RejectPendingPeakBestow(Index, ViewId, Type);
            }
            catch (Exception error)
            {
                LazySlotGenerator.AbortLazyGeneration(
                    Index,
                    "Peak bestow rejection failed",
                    error);
            }
        }

        /// <summary>
        /// Moves from slot Index to Index + 1. It reserves the transition, prepares a quicksave
        /// when Index has a checkpoint, generates the destination, navigates there and checks that
        /// Map.Index now equals the destination. For example, Index 3 with Map.Index 3 goes to 4,
        /// while Index 2 with Map.Index 3 returns with no effect. On failure it cancels the
        /// reservation and quicksave, aborts and rethrows.
        /// </summary>
        internal void ApplyDirectAdvance(int Index)
        {
            MapRun currentRun = Run;
            MapHandler handler = Map.Owner;
            if (!Run.Network.OwnsCurrentRun || !currentRun.Active || !handler || Index < Map.Index)
                return;

            int destinationIndex = Index + 1;
            bool quicksavePrepared = false;
            try
            {
                // Advancing from the current slot also requires retirement to permit it.
                if (Index == Map.Index && !ReleasedSlotRetirement.CanDirectAdvance(Index))
                    return;

                // A failed reservation returns quietly with nothing changed.
                if (!LazySlotGenerator.TryReserveDirectTransition(currentRun, Index))
                    return;

                quicksavePrepared = currentRun.Peak.Checkpoints.HasCheckpoint(Index);
                if (quicksavePrepared)
                    MapQuicksave.PrepareCampfireQuicksave(Index);

                LazySlotGenerator.GenerateLazySlot(destinationIndex);
                int sourceIndex = Map.Index;
                // Decided before navigation, because Map.Index moves to the destination afterward.
                // Soul roots are removed only when leaving a Nadir slot that is not the run's
                // terminal.
                bool destroySoulRoots = Run.Slots[sourceIndex].Source is NadirLayoutSegmentSource
                    && !ReleasedSlotRetirement.IsRunTerminal(sourceIndex);
                handler.GoToSegment(Run.Slots[destinationIndex].NavigationRole);
                // A navigation that lands anywhere else is treated as failure and handled by the
                // catch.
                if (Map.Index != destinationIndex)
                    throw new InvalidOperationException(
                        "The authenticated direct map advance did not enter its destination slot.");

                if (destroySoulRoots)
                    DestroyOwnedScoutmasterSoulRoots();
            }
            catch (Exception error)
            {
                LazySlotGenerator.CancelReservedTransition(currentRun, destinationIndex);
                if (quicksavePrepared)
                    MapQuicksave.CancelCampfireQuicksave(Index);

                LazySlotGenerator.AbortLazyGeneration(
                    Index,
                    "Direct map advance failed",
                    error);
                throw;
            }
        }

        /// <summary>
        /// Searches inactive objects too, and destroys through Photon only the orbiters whose view
        /// this client owns.
        /// </summary>
        private void DestroyOwnedScoutmasterSoulRoots()
        {
            foreach (Peak.ScoutmasterGhostOrbiter orbiter in UnityEngine.Object.FindObjectsByType<Peak.ScoutmasterGhostOrbiter>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None))
            {
                if (!orbiter)
                    continue;

                PhotonView view = orbiter.view;
                if (view && view.IsMine)
                    PhotonNetwork.Destroy(orbiter.gameObject);
            }
        }

        /// <summary>
        /// The prefix returns false to skip Photon's ExecuteRpc when the current run deferred or
        /// consumed the RPC. With no current run, every RPC runs normally.
        /// </summary>
        [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.ExecuteRpc),
            new Type[] { typeof(Hashtable), typeof(Photon.Realtime.Player) })]
        private static class ExecuteRpcPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Hashtable rpcData, Photon.Realtime.Player sender)
            {
                MapRun Run = Map.CurrentRun;
                return Run is null || !Run.Network.DeferredOperations.DeferIncomingRpc(rpcData, sender);
            }
        }

        /// <summary>
        /// Captures the room and the run's identity, epoch and revision at enqueue time, so Replay
        /// can detect a changed run. The private constructor keeps the nested types as the only
        /// subclasses.
        /// </summary>
        internal abstract class DeferredNetworkOperation
        {
            private DeferredNetworkOperation(Room Room, MapRun Run)
            {
                this.Room = Room;
                this.RunIdentity = Run.Identity;
                this.GenerationEpoch = Run.GenerationEpoch;
                this.LayoutRevision = Run.LayoutRevision;
            }

            internal Room Room { get; }
            internal long RunIdentity { get; }
            internal string GenerationEpoch { get; }
            internal int LayoutRevision { get; }

            internal sealed class IncomingRpc : DeferredNetworkOperation
            {
                /// <summary>
                /// Holds the snapshot data, the original sender for re-execution, and the view id
                /// used to find the target view or its pending batch.
                /// </summary>
                internal IncomingRpc(Hashtable Data, Photon.Realtime.Player Sender, Room Room, int ViewId, MapRun Run)
                    : base(Room, Run)
                {
                    this.Data = Data;
                    this.Sender = Sender;
                    this.ViewId = ViewId;
                }

                internal Hashtable Data { get; }
                internal Photon.Realtime.Player Sender { get; }
                internal int ViewId { get; }
            }

            internal sealed class DirectAdvance : DeferredNetworkOperation
            {
                /// <summary>
                /// Index is the source slot. ApplyDirectAdvance moves to Index + 1.
                /// </summary>
                internal DirectAdvance(int Index, Room Room, MapRun Run)
                    : base(Room, Run)
                {
                    this.Index = Index;
                }

                internal int Index { get; }
            }

            internal sealed class RunFinish : DeferredNetworkOperation
            {
                /// <summary>
                /// Carries no data of its own. The master decides at replay time whether the run
                /// can finish.
                /// </summary>
                internal RunFinish(Room Room, MapRun Run)
                    : base(Room, Run)
                {
                }
            }
        }
    }
}
