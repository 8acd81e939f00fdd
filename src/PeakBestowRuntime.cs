/*
 * Runs the Scout's Honor amulet offering at a Peak checkpoint: a local player's held amulet is
 * locked, a request goes to the master client, the master validates it and publishes a ledger
 * snapshot, and each client applies that snapshot and consumes its locked amulet. A
 * `PendingPeakBestow` records the one in-flight offering and is shared with the static Harmony
 * prefixes, which block stashing and hold back forced equips and drops of the locked item until it
 * is released. `Configure` must run before any ledger lookup, and `ReleaseState` clears everything
 * at the end of a run.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

#nullable enable

namespace JALLETIX.Library;

/// <summary>
/// Per-run owner of the bestow ledgers and the single pending local offering; the static members
/// reach the active instance through `Current`.
/// </summary>
internal sealed class PeakBestowRuntime
{
    /// <summary>
    /// Room custom property key whose value is the full snapshot produced by `Snapshot`; both
    /// publishing and the rejection fallback read or write it.
    /// </summary>
    private const string BestowStateKey = "af.jalletix.library/state/peak/bestow";

    private readonly MapRun Owner;
    private readonly PeakCheckpointRuntime Checkpoints;
    /// <summary>
    /// One ledger per prepared slot, indexed by checkpoint index. It is only ever replaced as a
    /// whole, by `Configure`, `ApplyPeakBestowCommit` and `ReleaseState`, never edited in place.
    /// </summary>
    private PeakBestowLedger[] Ledgers = Array.Empty<PeakBestowLedger>();

    internal PeakBestowRuntime(MapRun Owner, PeakCheckpointRuntime Checkpoints)
    {
        this.Owner = Owner ?? throw new ArgumentNullException(nameof(Owner));
        this.Checkpoints = Checkpoints ?? throw new ArgumentNullException(nameof(Checkpoints));
    }

    /// <summary>
    /// True before `Configure` and again after `ReleaseState`, as long as no offering is still
    /// pending.
    /// </summary>
    internal bool Unconfigured => Pending == null && Ledgers.Length == 0;
    internal PendingPeakBestow? Pending { get; private set; }

    /// <summary>
    /// Resolves the bestow runtime of the active map run for the static Harmony prefixes, or null
    /// when no run exists.
    /// </summary>
    private static PeakBestowRuntime? Current => Map.CurrentRun?.Peak.Bestow;

    /// <summary>
    /// Allocates one empty ledger per prepared slot. A second call is detected only by a non-empty
    /// ledger array.
    /// </summary>
    internal void Configure(PreparedMap Prepared)
    {
        if (Ledgers.Length != 0)
            throw new InvalidOperationException("A map run configured Peak bestow state more than once.");
        Ledgers = new PeakBestowLedger[Prepared.Slots.Length];
        for (int i = 0; i < Ledgers.Length; i++)
            Ledgers[i] = PeakBestowLedger.Empty;
    }

    /// <summary>
    /// Cheap pre-check for the interaction: the checkpoint must be current, in Scout's Honor mode
    /// and not yet ready, nothing may be pending, and the interactor must hold an amulet whose view
    /// can still be appended to this checkpoint's ledger.
    /// </summary>
    internal bool CanBestowPeakAmulet(PeakCheckpointRuntime.PeakCheckpoint Checkpoint, Character? Interactor)
    {
        if (!Checkpoints.IsCurrent(Checkpoint) || Checkpoint.Mode != PeakCheckpointRuntime.PeakCheckpointMode.ScoutsHonor
            || Checkpoint.Ready || Pending != null || !Interactor) return false;
        Item? Item = Interactor!.data.currentItem;
        // Only amulet indices 0 through 3 are accepted. The private publish overload enforces the
        // same range on the master.
        if (!Item || !Item!.TryGetComponent(out Peak.AmuletBase Amulet)
            || Amulet.amuletIndex < 0 || Amulet.amuletIndex > 3)
            return false;
        Photon.Pun.PhotonView? View = Item.photonView;
        return View && LedgerAt(Checkpoint.Index).CanAppend(Checkpoint.Index, View.ViewID, Amulet.amuletIndex);
    }

    /// <summary>
    /// Local entry point. It re-runs the pre-check, locks the held amulet, then either sends a
    /// request to the master (online) or authorizes and commits directly (offline or no room).
    /// </summary>
    internal void RequestPeakBestow(PeakCheckpointRuntime.PeakCheckpoint Checkpoint, Character? Interactor)
    {
        if (!CanBestowPeakAmulet(Checkpoint, Interactor)) return;
        Item Item = Interactor!.data.currentItem!;
        Peak.AmuletBase Amulet = Item.GetComponent<Peak.AmuletBase>();
        Photon.Pun.PhotonView View = Item.photonView!;
        if (!View || View.ViewID <= 0
            || !ReferenceEquals(Photon.Pun.PhotonNetwork.GetPhotonView(View.ViewID), View))
            throw new InvalidOperationException("A submitted Peak amulet has no published PhotonView.");
        // The lock is taken before publishing so the item cannot be stashed, swapped or dropped
        // while the answer is outstanding.
        PendingPeakBestow Pending = BeginPendingPeakBestow(Checkpoint, Item, Amulet.amuletIndex, Interactor);
        try
        {
            Photon.Realtime.Room? Room = Photon.Pun.PhotonNetwork.CurrentRoom;
            // Online, success only means the request was queued. The lock stays until a commit
            // resolves it or a rejection releases it.
            if (Room != null && !Room.IsOffline)
            {
                if (!Owner.Network.DeferredOperations.PublishPeakBestowRequest(Checkpoint.Index,
                        View.ViewID, Amulet.amuletIndex))
                {
                    ReleasePendingPeakBestow(Pending, true, true);
                    Plugin.JALLETIXLog.LogError("The Peak bestow request could not be published.");
                }
                return;
            }
            // Offline there is no master round trip, so authorization runs locally with a null
            // actor, which skips the owner-actor checks.
            if (!TryPublishAuthorizedPeakBestow(Checkpoint, Item, Amulet.amuletIndex, Interactor, null))
                ReleasePendingPeakBestow(Pending, true, true);
        }
        catch
        {
            // If the pending entry was already replaced or released inside the try block,
            // releasing again would hit another offering, so the exception is only rethrown.
            if (!ReferenceEquals(this.Pending, Pending)) throw;
            ReleasePendingPeakBestow(Pending, true, false);
            throw;
        }
    }

    /// <summary>
    /// Ends the lock on `PendingBestow` if it is still current. `Strict` turns a mismatch or a
    /// broken lock into an exception, and `ReplayDeferred` re-applies the drop and equip that the
    /// patches held back.
    /// </summary>
    internal void ReleasePendingPeakBestow(PendingPeakBestow PendingBestow, bool ReplayDeferred, bool Strict)
    {
        if (!ReferenceEquals(Pending, PendingBestow))
        {
            if (Strict) throw new InvalidOperationException("A Peak bestow released another pending item.");
            return;
        }
        Item? Item = PendingBestow.Item;
        Photon.Pun.PhotonView? View = Item ? Item!.photonView : null;
        // Strict mode checks that the lock still held: same view ID, the view still registered,
        // progress still raised above zero, and, unless consumption has started, the holder still
        // holding the item.
        if (Strict && (!Item || !PendingBestow.Holder || !View || View!.ViewID != PendingBestow.ViewId
            || !ReferenceEquals(Photon.Pun.PhotonNetwork.GetPhotonView(View.ViewID), View)
            || Item!.overrideProgress <= 0f || (!PendingBestow.Resolving && !ReferenceEquals(
                PendingBestow.Holder!.data.currentItem, Item))))
            throw new InvalidOperationException("The pending Peak bestow item escaped its interaction lock.");
        // Pending is cleared before the replay so the `EquipSlot` and `DropAllItems` prefixes no
        // longer intercept the replayed calls.
        Pending = null;
        // Restores the progress value saved by `BeginPendingPeakBestow`, undoing the raise to at
        // least 1.
        if (Item) Item!.overrideProgress = PendingBestow.OriginalProgress;
        if (!ReplayDeferred || !PendingBestow.Items)
            return;
        Exception? ReplayFailure = null;
        bool EquipAllowed = true;
        // A captured drop is replayed only when the item was not consumed. A consumed amulet is
        // not dropped afterwards.
        if (!PendingBestow.Resolving && PendingBestow.Drop is { } DeferredDrop)
        {
            try
            {
                // Replays the drop through the same RPC name with the parameters captured in the
                // `DropAllItems` prefix.
                PendingBestow.Items!.photonView.RPC("DropItemRpc", Photon.Pun.RpcTarget.All,
                    DeferredDrop.Charge, DeferredDrop.Slot, DeferredDrop.Position, DeferredDrop.Velocity,
                    DeferredDrop.Rotation, DeferredDrop.Data, true);
            }
            catch (Exception Error)
            {
                EquipAllowed = false;
                ReplayFailure = Error;
            }
        }
        // The deferred equip is skipped when the drop replay failed, so the inventory is not
        // re-equipped over a drop that never happened.
        if (PendingBestow.HasDeferredEquip && EquipAllowed)
        {
            try
            {
                PendingBestow.Items!.EquipSlot(PendingBestow.DeferredEquip);
            }
            catch (Exception Error)
            {
                ReplayFailure = Error;
            }
        }
        // Both replays are attempted first. The last recorded failure is then raised.
        if (ReplayFailure != null) ExceptionPropagation.Throw(ReplayFailure);
    }

    /// <summary>
    /// Called when the master declines a request. The fingerprint must match the pending offering,
    /// and a commit may have arrived first, so the current room snapshot is applied before the lock
    /// is dropped.
    /// </summary>
    internal void RejectPendingPeakBestow(int Index, int ViewId, int RawType)
    {
        PendingPeakBestow? Pending = this.Pending;
        if (Pending == null) return;
        if (Pending.Index != Index || Pending.ViewId != ViewId || Pending.RawType != RawType)
            throw new InvalidOperationException("A Peak bestow rejection changed the pending item fingerprint.");
        // Consumption already started from a commit, so the rejection is ignored.
        if (Pending.Resolving) return;
        Photon.Realtime.Room? Room = Photon.Pun.PhotonNetwork.CurrentRoom;
        // Applies the stored commit only if it belongs to this run's generation epoch and layout
        // revision.
        if (Room != null
            && PhotonPropertyProtocol.TryReadRunValue<object[]>(Room.CustomProperties[
                    BestowStateKey], Owner.GenerationEpoch,
                    Owner.LayoutRevision, out object[] Current))
        {
            ApplyPeakBestowCommit(Current);
            // The applied snapshot contained this item, so it is now being consumed rather than
            // rejected.
            if (Pending.Resolving) return;
        }
        ReleasePendingPeakBestow(Pending, true, true);
    }

    /// <summary>
    /// Sends the request again after authority changes. It first verifies that the lock was never
    /// bypassed, throwing if the held item, view or progress marker drifted.
    /// </summary>
    internal void RepublishPendingPeakBestow()
    {
        PendingPeakBestow? Pending = this.Pending;
        if (!Owner.Active || Pending == null || Pending.Resolving) return;
        Item? Item = Pending.Item;
        Photon.Pun.PhotonView? View = Item ? Item!.photonView : null;
        if (!Item || !Pending.Holder || !ReferenceEquals(Pending.Holder!.data.currentItem, Item)
            || !View || View!.ViewID != Pending.ViewId
            || !ReferenceEquals(Photon.Pun.PhotonNetwork.GetPhotonView(View.ViewID), View)
            || !Item!.TryGetComponent(out Peak.AmuletBase Amulet) || Amulet.amuletIndex != Pending.RawType
            || Item.overrideProgress <= 0f)
            throw new InvalidOperationException("The pending Peak bestow lock was bypassed before authority recovery.");
        if (Owner.Network.DeferredOperations.PublishPeakBestowRequest(
                Pending.Index, Pending.ViewId, Pending.RawType)) return;
        ReleasePendingPeakBestow(Pending, true, true);
        Plugin.JALLETIXLog.LogError("The pending Peak bestow request could not be republished.");
    }

    /// <summary>
    /// Master-side handler for a remote request. It resolves the view and item and finds the one
    /// live character owned by the requesting actor before running the full authorization.
    /// </summary>
    internal bool TryPublishAuthorizedPeakBestow(int Index, int ViewId, int RawType, int Actor)
    {
        if (!Photon.Pun.PhotonNetwork.IsMasterClient
            || !Checkpoints.TryGet(Index, out var Checkpoint)) return false;
        Photon.Pun.PhotonView? View = Photon.Pun.PhotonNetwork.GetPhotonView(ViewId);
        Item? Item = View ? View!.GetComponent<Item>() : null;
        if (!View || !Item || View.ViewID != ViewId
            || !ReferenceEquals(Item!.photonView, View)
            || !ReferenceEquals(Photon.Pun.PhotonNetwork.GetPhotonView(ViewId), View))
            return false;
        Character? Holder = null;
        // Two live characters owned by the same actor make the holder ambiguous, so that case
        // throws instead of picking one.
        foreach (Character Player in PlayerHandler.GetAllPlayerCharacters())
        {
            if (!Player || !Player!.photonView || Player.photonView!.OwnerActorNr != Actor) continue;
            if (Holder) throw new InvalidOperationException("A Photon actor owns multiple live Peak bestow characters.");
            Holder = Player;
        }
        return Holder && TryPublishAuthorizedPeakBestow(Checkpoint, Item, RawType, Holder!, Actor);
    }

    /// <summary>
    /// Applies a commit delivered by synchronization. A failure aborts lazy slot generation for the
    /// current map and reports false instead of throwing.
    /// </summary>
    internal bool HandlePeakBestowCommit(object[] Data)
    {
        try
        {
            ApplyPeakBestowCommit(Data);
            return true;
        }
        catch (Exception Error)
        {
            LazySlotGenerator.AbortLazyGeneration(Map.Index, "Synchronized Peak bestow commit failed", Error);
            return false;
        }
    }

    /// <summary>
    /// Drops the lock, without strict checks, when its checkpoint slot is retired.
    /// </summary>
    internal void RetireSlot(int Index)
    {
        PendingPeakBestow? Pending = this.Pending;
        if (Pending != null && Pending.Index == Index) ReleasePendingPeakBestow(Pending, true, false);
    }

    /// <summary>
    /// End-of-run cleanup. It releases any lock with a replay and leaves the runtime unconfigured.
    /// </summary>
    internal void ReleaseState()
    {
        PendingPeakBestow? Pending = this.Pending;
        if (Pending != null) ReleasePendingPeakBestow(Pending, true, false);
        Ledgers = Array.Empty<PeakBestowLedger>();
    }

    /// <summary>
    /// Returning false makes the stash prefixes skip the original method. That happens only when
    /// the character is the pending holder and still holds the pending item.
    /// </summary>
    private static bool AllowPendingPeakBestowStash(Character Character)
    {
        PendingPeakBestow? Pending = Current?.Pending;
        return Pending == null || !ReferenceEquals(Pending.Holder, Character)
            || !ReferenceEquals(Character.data.currentItem, Pending.Item);
    }

    /// <summary>
    /// Creates the lock and makes it current. The holder must be the local character holding
    /// `Item`, and the item needs a registered view.
    /// </summary>
    private PendingPeakBestow BeginPendingPeakBestow(PeakCheckpointRuntime.PeakCheckpoint Checkpoint,
        Item Item, int RawType, Character Holder)
    {
        if (!Owner.Active || Pending != null || !ReferenceEquals(Holder, Character.localCharacter)
            || !ReferenceEquals(Holder.data.currentItem, Item))
            throw new InvalidOperationException("A Peak bestow lock was requested outside its local item owner.");
        Photon.Pun.PhotonView View = Item.photonView!;
        if (!View || View.ViewID <= 0 || !ReferenceEquals(
                Photon.Pun.PhotonNetwork.GetPhotonView(View.ViewID), View))
            throw new InvalidOperationException("A pending Peak bestow item has no published PhotonView.");
        float OriginalProgress = Item.overrideProgress;
        PendingPeakBestow Result = new(Checkpoint.Index, View.ViewID, RawType, Item, Holder,
            Holder.refs.items, OriginalProgress);
        Pending = Result;
        // Raises progress to at least 1 (0 becomes 1, 0.4 becomes 1, 1.5 stays 1.5). The strict
        // checks elsewhere treat a value of 0 or below as a broken lock.
        Item.overrideProgress = Math.Max(OriginalProgress, 1f);
        return Result;
    }

    /// <summary>
    /// Authorizes and commits one offering. A non-null `Actor` means a remote request, and both the
    /// item view and the holder must belong to that actor.
    /// </summary>
    private bool TryPublishAuthorizedPeakBestow(PeakCheckpointRuntime.PeakCheckpoint Checkpoint,
        Item Item, int RawType, Character Holder, int? Actor)
    {
        // Re-validates everything on the authorizing side, including that the holder is alive,
        // still holds the item, and stands within interaction distance of the statue.
        if (!ReferenceEquals(Map.CurrentRun, Owner) || !Owner.Active || !Checkpoints.IsCurrent(Checkpoint)
            || Checkpoint.Mode != PeakCheckpointRuntime.PeakCheckpointMode.ScoutsHonor
            || Checkpoint.Ready || RawType < 0
            || RawType > 3 || !Holder || Holder.data.dead
            || !ReferenceEquals(Holder.data.currentItem, Item)
            || Vector3.Distance(Holder.Center, Checkpoint.Statue.transform.position)
                > Interaction.instance.distance) return false;
        Photon.Pun.PhotonView? View = Item.photonView;
        if (!View || View.ViewID <= 0 || !ReferenceEquals(Photon.Pun.PhotonNetwork.GetPhotonView(
                View.ViewID), View) || (Actor != null && (View.OwnerActorNr != Actor.Value
                || !Holder.photonView || Holder.photonView!.OwnerActorNr != Actor.Value))
            || !Item.TryGetComponent(out Peak.AmuletBase Amulet)
            || Amulet.amuletIndex != RawType) return false;
        PeakBestowLedger CurrentLedger = LedgerAt(Checkpoint.Index);
        // While an earlier write to the bestow key is still unconfirmed online, a new commit is
        // refused so two snapshots cannot be built from the same base.
        if (!CurrentLedger.CanAppend(Checkpoint.Index, View.ViewID, RawType)
            || (Photon.Pun.PhotonNetwork.CurrentRoom is { IsOffline: false }
                && Owner.Network.RunProperties.IsPending(BestowStateKey)))
            return false;
        // The append goes into a clone, so the current ledgers stay unchanged until
        // `ApplyPeakBestowCommit` replaces the array.
        PeakBestowLedger[] Next = (PeakBestowLedger[])Ledgers.Clone();
        Next[Checkpoint.Index] = CurrentLedger.Append(Checkpoint.Index, View.ViewID, RawType);
        object[] Payload = Snapshot(Next);
        Photon.Realtime.Room? Room = Photon.Pun.PhotonNetwork.CurrentRoom;
        // Offline, the snapshot is applied directly. Online, only the room property is published
        // here.
        if (Room == null || Room.IsOffline)
        {
            ApplyPeakBestowCommit(Payload);
            return true;
        }
        if (Owner.Network.RunProperties.Publish(BestowStateKey, Payload)) return true;
        Plugin.JALLETIXLog.LogError("The Peak bestow commit could not be published.");
        return false;
    }

    /// <summary>
    /// Validates a full snapshot and adopts it. It then updates the statue projections, may start
    /// consuming the local pending item, and lets the master recover authority.
    /// </summary>
    private void ApplyPeakBestowCommit(object[] Data)
    {
        if (!ReferenceEquals(Map.CurrentRun, Owner))
            throw new InvalidOperationException("Peak bestow commit has no owning map run.");
        PeakBestowLedger[] Next = (PeakBestowLedger[])Ledgers.Clone();
        bool[] Observed = new bool[Ledgers.Length];
        int PreviousIndex = -1;
        foreach (object Item in Data)
        {
            // Each entry must be `{int index, int[] viewIds, int[] rawTypes}`, with in-range,
            // honor-required indices in strictly ascending order. For example, indices 1 then 3
            // pass, while 3 then 1 or 1 then 1 throw.
            if (Item is not object[] Fields || Fields.Length != 3 || Fields[0] is not int Index
                || Fields[1] is not int[] ViewIds || Fields[2] is not int[] RawTypes
                || Index < 0 || Index >= Ledgers.Length || !Checkpoints.HonorRequired(Index)
                || Index <= PreviousIndex)
                throw new InvalidOperationException("The synchronized Peak bestow commit payload is invalid.");
            PreviousIndex = Index;
            Observed[Index] = true;
            // `Extend` builds from the existing ledger, so the snapshot is applied against the
            // locally held entries.
            Next[Index] = Ledgers[Index].Extend(Index, ViewIds, RawTypes);
        }
        // Every checkpoint that already has entries must appear in the snapshot. An omitted one
        // would silently erase accepted offerings.
        for (int Index = 0; Index < Ledgers.Length; Index++)
        {
            if (Ledgers[Index].Count != 0 && !Observed[Index])
                throw new InvalidOperationException("The synchronized Peak bestow commit regressed a checkpoint ledger.");
        }

        // The array is swapped only after the whole payload and the regression check pass, so a
        // bad payload leaves the old ledgers in place.
        Ledgers = Next;
        for (int Index = 0; Index < Next.Length; Index++)
        {
            if (Observed[Index] && Checkpoints.TryGet(Index, out var Checkpoint))
                Checkpoint.ApplyBestowProjection(Next[Index]);
        }
        PendingPeakBestow? Pending = this.Pending;
        // Only a checkpoint present in this snapshot can resolve the lock.
        if (Pending != null && Pending.Index >= 0 && Pending.Index < Next.Length && Observed[Pending.Index])
            ResolveCommittedPendingPeakBestow(Next[Pending.Index]);
        if (Photon.Pun.PhotonNetwork.IsMasterClient && Owner.Active) Checkpoints.RecoverAuthority();
    }

    private PeakBestowLedger LedgerAt(int Index)
    {
        if (Index < 0 || Index >= Ledgers.Length) throw new ArgumentOutOfRangeException(nameof(Index));
        return Ledgers[Index];
    }

    /// <summary>
    /// Packs the non-empty ledgers in index order. For ledgers with counts [0, 2, 0, 1], the result
    /// holds the payloads of indices 1 and 3, which is the ascending order `ApplyPeakBestowCommit`
    /// requires.
    /// </summary>
    private static object[] Snapshot(PeakBestowLedger[] Values)
    {
        int Count = 0;
        foreach (PeakBestowLedger Value in Values) { if (Value.Count != 0) Count++; }
        object[] Result = new object[Count];
        int Next = 0;
        foreach (PeakBestowLedger Value in Values)
        {
            if (Value.Count != 0) Result[Next++] = Value.ToPayload();
        }
        return Result;
    }

    /// <summary>
    /// Starts consuming the local item once an accepted ledger lists its view ID. It returns
    /// quietly when the item is not in that ledger.
    /// </summary>
    private void ResolveCommittedPendingPeakBestow(PeakBestowLedger Accepted)
    {
        PendingPeakBestow? Pending = this.Pending;
        if (Pending == null || !Accepted.TryGetRawType(Pending.ViewId, out int RawType)) return;
        // A listed view with a different checkpoint or amulet type means the commit disagrees with
        // the request, which throws.
        if (Pending.Index != Accepted.CheckpointIndex || RawType != Pending.RawType)
            throw new InvalidOperationException("A Peak bestow commit changed the pending item fingerprint.");
        if (Pending.Resolving) return;
        Item? CurrentItem = Pending.Item;
        Photon.Pun.PhotonView? View = CurrentItem ? CurrentItem!.photonView : null;
        // Online, the local player must also still own the item's view before it is consumed.
        if (!CurrentItem || !Pending.Holder || !ReferenceEquals(Pending.Holder!.data.currentItem, CurrentItem)
            || !View || View!.ViewID != Pending.ViewId
            || !ReferenceEquals(Photon.Pun.PhotonNetwork.GetPhotonView(View.ViewID), View)
            || !ReferenceEquals(View.GetComponent<Item>(), CurrentItem)
            || CurrentItem.overrideProgress <= 0f
            || (Photon.Pun.PhotonNetwork.CurrentRoom is { IsOffline: false }
                && (Photon.Pun.PhotonNetwork.LocalPlayer is not { } LocalPlayer
                    || View.OwnerActorNr != LocalPlayer.ActorNumber)))
            throw new InvalidOperationException("The pending Peak bestow item escaped its interaction lock.");

        Pending.BeginResolving();
        // If the coroutine cannot be started, the lock is released and the exception rethrown.
        try { Plugin.StartRoutine(ConsumePendingPeakBestow(Pending)); }
        catch { ReleasePendingPeakBestow(Pending, true, false); throw; }
    }

    /// <summary>
    /// Drives the item's delayed consume routine step by step and releases the lock at the end. A
    /// step failure stops the loop, and the failure aborts lazy generation for this slot.
    /// </summary>
    private IEnumerator ConsumePendingPeakBestow(PendingPeakBestow PendingBestow)
    {
        IEnumerator? Routine = null;
        Exception? Failure = null;
        try
        {
            Routine = PendingBestow.Item!.ConsumeDelayed(false);
            // Stops early when the run changes or the lock is released or replaced elsewhere.
            while (ReferenceEquals(Map.CurrentRun, Owner) && ReferenceEquals(Pending, PendingBestow))
            {
                object? Yielded = null;
                bool HasValue;
                try
                {
                    // Marks the step so the `EquipSlot` prefix lets equips made by the consume
                    // routine through instead of deferring them.
                    PendingBestow.BeginConsumeMoveNext();
                    try
                    {
                        HasValue = Routine.MoveNext();
                        if (HasValue) Yielded = Routine.Current;
                    }
                    finally { PendingBestow.EndConsumeMoveNext(); }
                }
                catch (Exception Error)
                {
                    Failure = Error;
                    break;
                }
                if (!HasValue) break;
                // Each yielded value is passed outward, so waits inside the inner routine keep
                // their timing.
                yield return Yielded;
            }
        }
        finally
        {
            // Disposal and release run on every exit path. A failure in either is combined with an
            // earlier one instead of replacing it.
            try { if (Routine is IDisposable Disposable) Disposable.Dispose(); }
            catch (Exception Error) { Failure = Failure == null ? Error : new AggregateException(Failure, Error); }
            try { ReleasePendingPeakBestow(PendingBestow, true, false); }
            catch (Exception Error) { Failure = Failure == null ? Error : new AggregateException(Failure, Error); }
        }
        // The abort only happens while this run still owns the map and its layout was published.
        if (Failure != null && ReferenceEquals(Map.CurrentRun, Owner) && Owner.HasPublishedLayout)
            LazySlotGenerator.AbortLazyGeneration(PendingBestow.Index, "Committed Peak bestow consumption failed", Failure);
    }

    /// <summary>
    /// The arguments of a drop that `DropAllItems` attempted during the lock, kept for replay on
    /// release.
    /// </summary>
    internal sealed class PendingPeakBestowDrop
    {
        internal PendingPeakBestowDrop(float Charge, byte Slot, Vector3 Position, Vector3 Velocity,
            Quaternion Rotation, ItemInstanceData Data)
        {
            this.Charge = Charge;
            this.Slot = Slot;
            this.Position = Position;
            this.Velocity = Velocity;
            this.Rotation = Rotation;
            this.Data = Data;
        }

        internal float Charge { get; }
        internal byte Slot { get; }
        internal Vector3 Position { get; }
        internal Vector3 Velocity { get; }
        internal Quaternion Rotation { get; }
        internal ItemInstanceData Data { get; }
    }

    /// <summary>
    /// The one in-flight offering. It holds the fingerprint (index, view ID, type), the locked item
    /// and holder, the progress to restore, and what the patches deferred.
    /// </summary>
    internal sealed class PendingPeakBestow
    {
        internal PendingPeakBestow(int Index, int ViewId, int RawType, Item Item, Character Holder,
            CharacterItems Items, float OriginalProgress)
        {
            this.Index = Index;
            this.ViewId = ViewId;
            this.RawType = RawType;
            this.Item = Item;
            this.Holder = Holder;
            this.Items = Items;
            this.OriginalProgress = OriginalProgress;
        }

        internal int Index { get; }
        internal int ViewId { get; }
        internal int RawType { get; }
        internal Item Item { get; }
        internal Character Holder { get; }
        internal CharacterItems Items { get; }
        internal float OriginalProgress { get; }
        /// <summary>
        /// Only the first captured drop is kept, because `CaptureDrop` ignores later ones.
        /// </summary>
        internal PendingPeakBestowDrop? Drop { get; private set; }
        internal bool HasDeferredEquip { get; private set; }
        internal Optionable<byte> DeferredEquip { get; private set; }
        /// <summary>
        /// Once set, the item is being consumed. Rejections are then ignored and no drop is
        /// replayed.
        /// </summary>
        internal bool Resolving { get; private set; }
        internal bool ApplyingConsumeMoveNext { get; private set; }

        internal void CaptureDrop(PendingPeakBestowDrop Drop)
        {
            this.Drop ??= Drop;
        }

        /// <summary>
        /// Repeated equip requests must agree. Some(2) followed by Some(2) is accepted, while None
        /// followed by Some(2), or Some(2) followed by Some(3), throws.
        /// </summary>
        internal void DeferEquip(Optionable<byte> Slot)
        {
            if (HasDeferredEquip && (DeferredEquip.IsSome != Slot.IsSome
                || Slot.IsSome && DeferredEquip.Value != Slot.Value))
                throw new InvalidOperationException("A pending Peak bestow received overlapping forced equip requests.");
            DeferredEquip = Slot;
            HasDeferredEquip = true;
        }

        /// <summary>
        /// Consumption may start only once per offering.
        /// </summary>
        internal void BeginResolving()
        {
            if (Resolving)
                throw new InvalidOperationException("A pending Peak bestow began consumption more than once.");
            Resolving = true;
        }

        /// <summary>
        /// Begin and end must pair around each `MoveNext`. Nesting or an unmatched end throws.
        /// </summary>
        internal void BeginConsumeMoveNext()
        {
            if (!Resolving || ApplyingConsumeMoveNext)
                throw new InvalidOperationException("A pending Peak bestow entered an invalid consume step.");
            ApplyingConsumeMoveNext = true;
        }

        internal void EndConsumeMoveNext()
        {
            if (!ApplyingConsumeMoveNext)
                throw new InvalidOperationException("A pending Peak bestow exited an unowned consume step.");
            ApplyingConsumeMoveNext = false;
        }
    }

    /// <summary>
    /// Blocks stashing the locked amulet into a backpack.
    /// </summary>
    [HarmonyPatch(typeof(Backpack), nameof(Backpack.Stash), typeof(Character), typeof(byte))]
    private static class PendingPeakBestowBackpackStashPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Character __0) => AllowPendingPeakBestowStash(__0);
    }

    /// <summary>
    /// Blocks the same stash through the character backpack handler.
    /// </summary>
    [HarmonyPatch(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.StashInBackpack),
        typeof(Character), typeof(byte))]
    private static class PendingPeakBestowCharacterStashPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Character __0) => AllowPendingPeakBestowStash(__0);
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.EquipSlot), typeof(Optionable<byte>))]
    private static class PendingPeakBestowEquipSlotPatch
    {
        /// <summary>
        /// Defers equips on the holder's inventory while the lock is held, except during a consume
        /// step. Returning false skips the original call.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(CharacterItems __instance, Optionable<byte> __0)
        {
            PendingPeakBestow? Pending = Current?.Pending;
            if (Pending == null || Pending.ApplyingConsumeMoveNext || !ReferenceEquals(Pending.Items, __instance))
                return true;
            Pending.DeferEquip(__0);
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropAllItems), typeof(bool))]
    private static class PendingPeakBestowDropAllPatch
    {
        /// <summary>
        /// When the holder's inventory drops everything, the locked item's drop is recorded and its
        /// slot masked. `__state` carries the mask to the postfix and finalizer.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(CharacterItems __instance, out DropMask? __state)
        {
            __state = null;
            PendingPeakBestow? Pending = Current?.Pending;
            if (Pending == null || !ReferenceEquals(Pending.Items, __instance)) return;
            Item? Item = Pending.Item;
            if (!Item || !Pending.Holder || !ReferenceEquals(Pending.Holder!.data.currentItem, Item))
                throw new InvalidOperationException("The pending Peak bestow item escaped before DropAllItems.");
            Optionable<byte> Selected = __instance.currentSelectedSlot;
            if (!Selected.IsSome) throw new InvalidOperationException("The pending Peak bestow has no selected inventory slot.");
            ItemSlot Slot = Pending.Holder!.player.GetItemSlot(Selected.Value)
                ?? throw new InvalidOperationException("The pending Peak bestow inventory slot is unavailable.");
            Item Prefab = Slot.prefab ?? throw new InvalidOperationException("The pending Peak bestow inventory prefab is unavailable.");
            // A slot whose prefab cannot be dropped needs no capture or mask.
            if (!Prefab.UIData.canDrop) { __state = null; return; }
            Vector3 Position = Item!.transform.position;
            Vector3 Velocity = Item.rig.linearVelocity;
            // Backpacks are replayed with zero velocity and lifted by 0.25 units.
            if (Item is Backpack)
            {
                Velocity = Vector3.zero;
                Position += 0.25f * Vector3.up;
            }
            Pending.CaptureDrop(new PendingPeakBestowDrop(__instance.throwChargeLevel, Selected.Value,
                Position, Velocity, Item.transform.rotation, Slot.data));
            __state = new DropMask(Slot, Item!);
        }

        /// <summary>
        /// The postfix and finalizer both restore. `Restored` makes the second call a no-op, and
        /// the finalizer also covers the case where the original throws.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(DropMask? __state) => __state?.Restore();

        [HarmonyFinalizer]
        private static Exception? Finalizer(Exception? __exception, DropMask? __state)
        {
            __state?.Restore();
            return __exception;
        }

        /// <summary>
        /// Temporarily points the slot's prefab at the held item and clears its droppable flag, so
        /// the locked item stays put during `DropAllItems`.
        /// </summary>
        private sealed class DropMask
        {
            private readonly ItemSlot Slot;
            private readonly Item? Prefab;
            private readonly Item.ItemUIData Ui;
            private readonly bool CanDrop;
            private bool Restored;

            internal DropMask(ItemSlot Slot, Item Item)
            {
                this.Slot = Slot;
                Prefab = Slot.prefab;
                Ui = Item.UIData;
                CanDrop = Ui.canDrop;
                Slot.prefab = Item;
                Ui.canDrop = false;
            }

            /// <summary>
            /// Puts back the saved flag and prefab exactly once.
            /// </summary>
            internal void Restore()
            {
                if (Restored) return;
                Restored = true;
                Ui.canDrop = CanDrop;
                Slot.prefab = Prefab;
            }
        }
    }
}
