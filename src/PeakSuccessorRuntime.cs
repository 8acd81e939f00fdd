/*
 * Coordinates four per-map fixture runtimes (checkpoints, bestow, campfire, reward) around one
 * completion projection that is replicated through a single Photon room property. Configure builds
 * slot-aligned fixture and honor masks and an initial projection, which is seeded from a quicksave
 * only on the authority. Publish brings the fixtures up and then adopts the room's projection or
 * publishes the initial one. Each mutation derives a DesiredProjection from DesiredProjection ??
 * Projection and hands it to PublishPendingCompletion. That method applies it directly offline, or
 * writes the room property online and waits for it to come back. AcceptCompletion then checks
 * ordering, and ApplyCompletion pushes the accepted state into the fixtures.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class PeakSuccessorRuntime
{
    /// <summary>
    /// The room value under this key is a run-scoped triple of generation epoch, layout revision
    /// and serialized projection, as OwnsCompletionProperty checks.
    /// </summary>
    private const string PeakCompletionKey = PhotonPropertyProtocol.StatePrefix + "peak/completion/v3";

    private readonly MapRun Owner;
    /// <summary>
    /// Both masks are sized to the prepared slots in Configure and are empty before Configure and
    /// after ReleaseState; FixtureSlots marks slots with a bridge target, and HonorSlots marks
    /// checkpoints needing honor, which Configure only allows on fixture slots.
    /// </summary>
    private bool[] FixtureSlots = Array.Empty<bool>();
    private bool[] HonorSlots = Array.Empty<bool>();
    /// <summary>
    /// InitialProjection is built once in Configure; Projection is the last accepted state;
    /// DesiredProjection is a local change not yet confirmed, and it is cleared once an accepted
    /// projection is Same as it.
    /// </summary>
    private PeakCompletionProjection InitialProjection;
    private PeakCompletionProjection Projection;
    private PeakCompletionProjection DesiredProjection;
    /// <summary>
    /// Set only after ApplyCompletion finishes for the current Projection, reset whenever a
    /// different projection is accepted; with no fixtures BeginAuthorityRecovery sets it directly.
    /// </summary>
    private bool ProjectionApplied;
    private bool FixturesPublished;
    /// <summary>
    /// True only inside ApplyCompletion's fixture pass; PublishCampfireCompletion refuses to
    /// publish while it is set.
    /// </summary>
    private bool ApplyingProjection;
    private bool AuthorityRecoveryRequested;
    /// <summary>
    /// Re-entrancy guard for PublishPendingCompletion; a nested call returns at once and the outer
    /// loop picks up the newer DesiredProjection.
    /// </summary>
    private bool PublishingDesired;

    internal PeakSuccessorRuntime(MapRun Owner)
    {
        this.Owner = Owner ?? throw new ArgumentNullException(nameof(Owner));
        Checkpoints = new PeakCheckpointRuntime(Owner);
        Bestow = new PeakBestowRuntime(Owner, Checkpoints);
        Campfire = new PeakCampfireRuntime(Owner, Checkpoints);
        Reward = new PeakStatueRewardRuntime(Owner);
    }

    internal PeakCheckpointRuntime Checkpoints { get; }
    internal PeakBestowRuntime Bestow { get; }
    internal PeakCampfireRuntime Campfire { get; }
    internal PeakStatueRewardRuntime Reward { get; }
    internal bool HasFixtures { get; private set; }
    internal bool ApplyingCompletion => ApplyingProjection;
    internal bool CampfireOutputsReady => FixturesPublished && ProjectionApplied && !ApplyingProjection;
    internal bool RewardOpening => ProjectionApplied && (Projection?.RewardOpening ?? false);
    internal bool HasPendingCompletion => DesiredProjection != null;

    /// <summary>
    /// Only the master reports pending; the current slot must be a stable campfire. With a
    /// successor it stays pending until a direct advance for that slot is requested. Without one it
    /// is pending only if the terminal is winnable and the run finish is neither requested nor
    /// done.
    /// </summary>
    internal bool StableCampfireCompletionPending
    {
        get
        {
            if (!PhotonNetwork.IsMasterClient) return false;
            int Slot = Map.Index;
            return TryGetStableCampfire(Slot, out PeakCheckpointRuntime.PeakCheckpoint Current) &&
                   (Current.HasSuccessor
                    ? Owner.Transitions.RequestedDirectAdvance != Slot
                    : Owner.Configuration.Terminal.Winnable &&
                      !Owner.Transitions.RunFinishRequested && !Owner.Transitions.RunFinished);
        }
    }

    internal bool CanApplyDirectAdvance(int Index)
    {
        return TryGetStableCampfire(Index, out PeakCheckpointRuntime.PeakCheckpoint Current) &&
               Current.HasSuccessor;
    }

    internal bool CheckpointMutationOpen(int Index)
    {
        return Owner.Active && AllowsCheckpointMutation(
            Index,
            Map.Index,
            Owner.Transitions.RequestedDirectAdvance,
            Owner.Transitions.Lease.Current == MapTransitionCoordinator.TransitionLease.State.Idle);
    }

    /// <summary>
    /// Example: Index 3, CurrentIndex 3, RequestedDirectAdvance 3 gives false because an advance
    /// from that slot is already requested; RequestedDirectAdvance 4 gives true when the transition
    /// lease is idle.
    /// </summary>
    internal static bool AllowsCheckpointMutation(
        int Index,
        int CurrentIndex,
        int RequestedDirectAdvance,
        bool TransitionIdle)
    {
        return TransitionIdle && Index == CurrentIndex && Index != RequestedDirectAdvance;
    }

    /// <summary>
    /// Non-fixture slots, and play with no room or an offline room, are ready at once; online
    /// fixture slots wait until the projection has been applied.
    /// </summary>
    internal bool CompletionReady(int Index)
    {
        return !IsFixture(Index) || PhotonNetwork.CurrentRoom == null ||
               PhotonNetwork.CurrentRoom.IsOffline || ProjectionApplied;
    }

    internal bool CampfireLit(int Index)
    {
        return IsFixture(Index) && ProjectionApplied && Projection.CampfireLit(Index);
    }

    internal bool HonorRequired(int Index)
    {
        return Index >= 0 && Index < HonorSlots.Length && HonorSlots[Index];
    }

    internal bool HonorComplete(int Index)
    {
        return IsFixture(Index) && ProjectionApplied && Projection.HonorComplete(Index);
    }

    internal byte CampfireOutputs(int Index)
    {
        // Reads the pending projection first, so a caller sees outputs it queued before the room
        // confirms them; 0 for non-fixtures or before application.
        return !IsFixture(Index) || !ProjectionApplied ? (byte)0 : (DesiredProjection ?? Projection).OutputState(Index);
    }

    internal bool RewardAvailable(int Index)
    {
        return IsFixture(Index) && ProjectionApplied &&
               (DesiredProjection ?? Projection).RewardState(Index) == PeakRewardState.Available;
    }

    internal bool RewardSpent(int Index)
    {
        // Unlike RewardAvailable, this reads only the confirmed Projection, so a spend is reported
        // only after the room has confirmed it.
        return IsFixture(Index) && ProjectionApplied && Projection.RewardState(Index) == PeakRewardState.Spent;
    }

    internal void Configure(
        PreparedMap Prepared,
        NativeCampfireCheckpoint CampfireCheckpoint,
        NativePeakCampfireSource CampfireSource)
    {
        // Any configured sub-runtime, mask or initial projection means a second Configure call,
        // which is rejected before anything is overwritten.
        if (!Checkpoints.Unconfigured || !Bestow.Unconfigured || !Campfire.Unconfigured ||
            !Reward.Unconfigured || FixtureSlots.Length != 0 || HonorSlots.Length != 0 ||
            InitialProjection != null)
            throw new InvalidOperationException("A map run configured its Peak successor more than once.");

        Checkpoints.Configure(Prepared, CampfireCheckpoint);
        Bestow.Configure(Prepared);
        Campfire.Configure(Prepared, CampfireSource);
        Reward.Configure(Prepared, CampfireSource);

        FixtureSlots = new bool[Prepared.Slots.Length];
        HonorSlots = new bool[Prepared.Slots.Length];
        // Each slot must line up exactly: campfire, reward and checkpoint fixtures exist precisely
        // where a bridge target does, and honor only on fixture slots; any mismatch throws.
        // HasFixtures becomes true if any slot is a fixture.
        for (int I = 0; I < FixtureSlots.Length; I++)
        {
            FixtureSlots[I] = Prepared.Slots[I].BridgeTarget != null;
            HonorSlots[I] = Checkpoints.HonorRequired(I);
            if (HonorSlots[I] && !FixtureSlots[I] ||
                Campfire.HasFixture(I) != FixtureSlots[I] ||
                Reward.HasFixture(I) != FixtureSlots[I] ||
                Checkpoints.HasCheckpoint(I) != FixtureSlots[I])
                throw new InvalidOperationException("A Peak bridge fixture set is not slot-aligned.");

            HasFixtures |= FixtureSlots[I];
        }

        // Quicksave state seeds the initial projection only on the authority (no room, offline, or
        // master); every other client starts from an unseeded projection and waits for the room
        // value.
        bool LoadedQuicksaveAuthority = MapQuicksave.RestoringActiveJalletixQuicksave() &&
            (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.IsOffline ||
                PhotonNetwork.IsMasterClient);
        PeakQuicksaveState? InitialState = null;
        if (LoadedQuicksaveAuthority)
        {
            MapQuicksave.QuicksaveLayout Layout = Map.Ingress.LoadedQuicksaveLayout;
            if (Layout != null)
                InitialState = new PeakQuicksaveState(
                    Layout.peakCheckpointStates,
                    Layout.peakCheckpointOutputs);
        }

        InitialProjection = PeakCompletionProjection.Initial(FixtureSlots, HonorSlots, InitialState);
    }

    /// <summary>
    /// FixturesPublished is set before any projection is adopted, so AcceptCompletion applies it at
    /// once. Offline, the initial projection is accepted directly. Online, a room value for this
    /// epoch and revision is adopted and throws if malformed. If nothing was applied, the master
    /// publishes the initial projection; other clients wait for the property.
    /// </summary>
    internal void Publish()
    {
        Campfire.Publish();
        Reward.Publish();
        Checkpoints.EnableBridgeStatues();
        FixturesPublished = true;
        if (!HasFixtures) return;
        PeakCompletionProjection Initial = InitialProjection
            ?? throw new InvalidOperationException("Peak completion state was not configured.");
        if (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.IsOffline)
        {
            AcceptCompletion(Initial);
            return;
        }

        if (OwnsCompletionProperty(PhotonNetwork.CurrentRoom.CustomProperties[PeakCompletionKey])
            && !HandleCompletionProperty(
                PhotonNetwork.CurrentRoom.CustomProperties[PeakCompletionKey]))
            throw new InvalidOperationException("The room contains malformed Peak completion state.");

        if (!ProjectionApplied && PhotonNetwork.IsMasterClient)
        {
            DesiredProjection = Initial;
            if (!PublishPendingCompletion())
                throw new InvalidOperationException("The initial Peak completion state could not be published.");
        }
    }

    /// <summary>
    /// Checks only the epoch and revision, not the payload, so a value from this run that fails to
    /// parse can be told apart from an absent or stale one.
    /// </summary>
    internal bool OwnsCompletionProperty(object Value)
    {
        return Value is object[] Values && Values.Length == 3 &&
               Values[0] is string Generation && Generation == Owner.GenerationEpoch &&
               Values[1] is int Revision && Revision == Owner.LayoutRevision;
    }

    internal bool HandleCompletionProperty(object Value)
    {
        // With no fixtures, the only acceptable room value is none at all.
        if (!HasFixtures) return Value == null;
        if (!PhotonPropertyProtocol.TryReadRunValue(
                Value,
                Owner.GenerationEpoch,
                Owner.LayoutRevision,
                out object[] Values) ||
            !PeakCompletionProjection.TryRead(Values, FixtureSlots, HonorSlots, out PeakCompletionProjection Received))
            return false;
        // Online projections must name a positive actor for every opening or spent reward; offline
        // ones are not checked.
        if (PhotonNetwork.CurrentRoom != null && !PhotonNetwork.CurrentRoom.IsOffline &&
            !ValidOnlineActors(Received))
            return false;
        return AcceptCompletion(Received);
    }

    /// <summary>
    /// Only the authority can mark an unlit fixture campfire as lit, and never while a projection
    /// is being applied; if it is already lit in the pending or confirmed base, the call returns
    /// false.
    /// </summary>
    internal bool PublishCampfireCompletion(int Index, byte OutputState)
    {
        if (!IsFixture(Index) || ApplyingProjection || !ProjectionApplied ||
            PhotonNetwork.CurrentRoom != null && !PhotonNetwork.CurrentRoom.IsOffline &&
            !PhotonNetwork.IsMasterClient)
            return false;
        PeakCompletionProjection Base = DesiredProjection ?? Projection;
        if (Base.CampfireLit(Index)) return false;
        DesiredProjection = Base.WithCampfireLit(FixtureSlots, HonorSlots, Index, OutputState);
        return PublishPendingCompletion();
    }

    internal bool PublishHonorCompletion(int Index)
    {
        if (!HonorRequired(Index) || !ProjectionApplied ||
            PhotonNetwork.CurrentRoom != null && !PhotonNetwork.CurrentRoom.IsOffline &&
            !PhotonNetwork.IsMasterClient)
            return false;
        PeakCompletionProjection Base = DesiredProjection ?? Projection;
        // Unlike the campfire case, an honor that is already complete counts as success.
        if (Base.HonorComplete(Index))
            return true;
        DesiredProjection = Base.WithHonorComplete(FixtureSlots, HonorSlots, Index);
        return PublishPendingCompletion();
    }

    internal bool PublishCampfireOutputs(int Index, byte OutputState)
    {
        if (!IsFixture(Index) || !ProjectionApplied ||
            PhotonNetwork.CurrentRoom != null && !PhotonNetwork.CurrentRoom.IsOffline &&
            !PhotonNetwork.IsMasterClient)
            return false;
        PeakCompletionProjection Base = DesiredProjection ?? Projection;
        // The output state is replaced unconditionally, so calling with an unchanged value still
        // republishes.
        DesiredProjection = Base.WithOutputs(FixtureSlots, HonorSlots, Index, OutputState);
        return PublishPendingCompletion();
    }

    /// <summary>
    /// The slot must also be open to checkpoint mutation. Online, only the master may open a reward
    /// and it must name a positive actor; offline, non-positive actors are clamped to 0.
    /// </summary>
    internal bool PublishRewardOpening(int Index, int RewardActor)
    {
        if (!IsFixture(Index) || !ProjectionApplied || !CheckpointMutationOpen(Index) ||
            PhotonNetwork.CurrentRoom != null && !PhotonNetwork.CurrentRoom.IsOffline &&
            (!PhotonNetwork.IsMasterClient || RewardActor <= 0))
            return false;
        PeakCompletionProjection Base = DesiredProjection ?? Projection;
        // Only one reward may be opening at a time, across all slots, and the target slot must
        // still be Available.
        if (Base.RewardOpening || Base.RewardState(Index) != PeakRewardState.Available)
            return false;
        DesiredProjection = Base.WithRewardOpening(
            FixtureSlots,
            HonorSlots,
            Index,
            Math.Max(0, RewardActor));
        return PublishPendingCompletion();
    }

    /// <summary>
    /// The reward opens in two stages, keyed on the slot the confirmed Projection marks as opening.
    /// If that slot is still Opening, a resolution is chosen and published, unless the pending
    /// state has already moved on, in which case only the publish is retried. Otherwise the
    /// resolved opening is finished by Reward and marked Spent, unless Spent is already pending.
    /// </summary>
    internal bool TryCompleteRewardOpening()
    {
        if (!PhotonNetwork.IsMasterClient || !ProjectionApplied || Projection == null) return false;
        int Index = Projection.RewardOpeningIndex;
        if (Index < 0) return false;
        PeakRewardState Source = Projection.RewardState(Index);
        PeakCompletionProjection Base = DesiredProjection ?? Projection;
        PeakRewardState Mutable = Base.RewardState(Index);
        if (Source == PeakRewardState.Opening)
        {
            if (Mutable != PeakRewardState.Opening) return PublishPendingCompletion();
            DesiredProjection = Base.WithRewardResolution(
                FixtureSlots,
                HonorSlots,
                Index,
                Reward.SelectResolution());
            return PublishPendingCompletion();
        }

        if (Mutable == PeakRewardState.Spent) return PublishPendingCompletion();
        if (!Reward.TryCompleteOpening(Index, Source)) return false;
        DesiredProjection = Base.WithRewardSpent(FixtureSlots, HonorSlots, Index);
        return PublishPendingCompletion();
    }

    /// <summary>
    /// Returns true once recovery is finished. With no fixtures it just marks the projection
    /// applied; offline it accepts the initial state if nothing was accepted yet. Online it adopts
    /// a room value from this run, or else republishes the current or initial projection and
    /// returns false while that write is still unconfirmed.
    /// </summary>
    internal bool BeginAuthorityRecovery()
    {
        if (!AuthorityRecoveryRequested || !PhotonNetwork.IsMasterClient) return false;
        if (!HasFixtures)
        {
            ProjectionApplied = true;
            AuthorityRecoveryRequested = false;
            return true;
        }

        if (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.IsOffline)
        {
            if (Projection == null)
                AcceptCompletion(InitialProjection
                    ?? throw new InvalidOperationException("Peak completion state was not configured."));
            AuthorityRecoveryRequested = false;
            return true;
        }

        object Value = PhotonNetwork.CurrentRoom.CustomProperties[PeakCompletionKey];
        if (OwnsCompletionProperty(Value))
        {
            if (!HandleCompletionProperty(Value))
                throw new InvalidOperationException("The room contains malformed Peak completion state.");
            AuthorityRecoveryRequested = false;
            return true;
        }

        DesiredProjection = CurrentCompletion();
        if (!PublishPendingCompletion())
            throw new InvalidOperationException("Peak completion authority could not publish its recovered state.");
        if (DesiredProjection != null) return false;
        AuthorityRecoveryRequested = false;
        return true;
    }

    /// <summary>
    /// Pending desire and any in-flight property write are dropped; recovery is flagged only if
    /// this client is the master at the time of the call.
    /// </summary>
    internal void PrepareAuthoritySwitch()
    {
        AuthorityRecoveryRequested = PhotonNetwork.IsMasterClient;
        DesiredProjection = null;
        PublishingDesired = false;
        Owner.Network.RunProperties.Cancel(PeakCompletionKey);
    }

    /// <summary>
    /// Consumes the recovery flag without publishing, and only once there are no fixtures or the
    /// projection is already applied.
    /// </summary>
    internal bool TakeAuthorityRecovery()
    {
        if (!AuthorityRecoveryRequested || !PhotonNetwork.IsMasterClient ||
            HasFixtures && !ProjectionApplied) return false;
        AuthorityRecoveryRequested = false;
        return true;
    }

    internal PeakQuicksaveState CaptureQuicksaveState()
    {
        // Capture is refused while any change is pending, so the saved state always matches what
        // the room has confirmed; before any acceptance the initial projection is saved.
        if (DesiredProjection != null || Owner.Network.RunProperties.IsPending(PeakCompletionKey))
            throw new InvalidOperationException("A quicksave cannot capture pending Peak completion state.");
        if (FixtureSlots.Length == 0) return PeakQuicksaveState.Empty(0);
        PeakCompletionProjection Current = Projection ?? InitialProjection
            ?? throw new InvalidOperationException("Peak completion state was not configured.");
        return Current.CapturePersistent(FixtureSlots, HonorSlots);
    }

    internal static bool ValidQuicksaveState(byte State) => PeakCompletionProjection.ValidPersistentState(State);
    internal static bool ValidQuicksaveOutputs(byte Outputs) => PeakCompletionProjection.ValidPersistentOutputs(Outputs);
    internal static bool QuicksaveCampfireLit(byte State) => PeakCompletionProjection.PersistentCampfireLit(State);

    internal void RetireSlot(int Index)
    {
        Checkpoints.RetireSlot(Index);
        Campfire.RetireSlot(Index);
        Reward.RetireSlot(Index);
        Bestow.RetireSlot(Index);
    }

    /// <summary>
    /// Releases in the reverse of Configure's order, each in its own try so one failure does not
    /// skip the rest. Fields are reset regardless; a single failure is rethrown as itself, while
    /// several are thrown together as an AggregateException.
    /// </summary>
    internal void ReleaseState()
    {
        List<Exception> Failures = new List<Exception>();
        try { Reward.ReleaseState(); }
        catch (Exception Error) { Failures.Add(Error); }
        try { Campfire.ReleaseState(); }
        catch (Exception Error) { Failures.Add(Error); }
        try { Bestow.ReleaseState(); }
        catch (Exception Error) { Failures.Add(Error); }
        try { Checkpoints.ReleaseState(); }
        catch (Exception Error) { Failures.Add(Error); }
        FixtureSlots = Array.Empty<bool>();
        HonorSlots = Array.Empty<bool>();
        InitialProjection = null;
        Projection = null;
        DesiredProjection = null;
        ProjectionApplied = false;
        FixturesPublished = false;
        ApplyingProjection = false;
        AuthorityRecoveryRequested = false;
        PublishingDesired = false;
        HasFixtures = false;
        if (Failures.Count == 1) ExceptionPropagation.Throw(Failures[0]);
        if (Failures.Count != 0)
            throw new AggregateException("Peak successor release failed.", Failures.ToArray());
    }

    internal static void RequirePublishedViews(Transform Root, string Fixture)
    {
        // Includes inactive children; every view found must have a positive ViewID that resolves
        // back to this same PhotonView instance.
        PhotonView[] Views = Root.GetComponentsInChildren<PhotonView>(true);
        if (Views.Length == 0)
            throw new InvalidOperationException("A " + Fixture + " fixture has no PhotonViews.");
        foreach (PhotonView View in Views)
            if (View == null || View.ViewID <= 0 || PhotonNetwork.GetPhotonView(View.ViewID) != View)
                throw new InvalidOperationException("A " + Fixture + " fixture has an unpublished PhotonView.");
    }

    internal bool PublishPendingCompletion()
    {
        if (DesiredProjection == null) return true;
        // An online non-master cannot publish, so its desire is discarded rather than kept
        // pending.
        if (PhotonNetwork.CurrentRoom != null && !PhotonNetwork.CurrentRoom.IsOffline &&
            !PhotonNetwork.IsMasterClient)
        {
            DesiredProjection = null;
            return true;
        }
        if (PublishingDesired) return true; // A nested request updates the same desired authority.
        PublishingDesired = true;
        try
        {
            PeakCompletionProjection Desired;
            // Offline, each desired projection is accepted directly. If accepting it queues a
            // newer one, for example through CompleteStableCampfire, the loop applies that too and
            // stops once nothing remains pending.
            while (true)
            {
                Desired = DesiredProjection;
                if (Desired == null) return true;
                if (PhotonNetwork.CurrentRoom != null && !PhotonNetwork.CurrentRoom.IsOffline) break;
                if (!AcceptCompletion(Desired)) return false;
                if (ReferenceEquals(DesiredProjection, Desired) &&
                    Projection?.Same(Desired) == true)
                    DesiredProjection = null;
            }
            // Only one online write is in flight at a time; the current desire is kept and
            // republished later.
            if (Owner.Network.RunProperties.IsPending(PeakCompletionKey)) return true;
            object[] Serialized = Desired.Serialize();
            // If the room already holds this value, it is handled as received; if a publish is
            // reflected immediately, it is handled the same way. Desire is cleared only when the
            // accepted Projection matches it.
            if (Owner.Network.RunProperties.MatchesRoomValue(PeakCompletionKey, Serialized))
            {
                if (!HandleCompletionProperty(
                        PhotonNetwork.CurrentRoom.CustomProperties[PeakCompletionKey]))
                    return false;
            }
            else if (!Owner.Network.RunProperties.Publish(PeakCompletionKey, Serialized) ||
                     Owner.Network.RunProperties.MatchesRoomValue(PeakCompletionKey, Serialized) &&
                     !HandleCompletionProperty(
                         PhotonNetwork.CurrentRoom.CustomProperties[PeakCompletionKey]))
            {
                return false;
            }
            if (ReferenceEquals(DesiredProjection, Desired) &&
                Projection?.Same(Desired) == true)
                DesiredProjection = null;
            return true;
        }
        finally
        {
            PublishingDesired = false;
        }
    }

    /// <summary>
    /// Rejects projections that CanFollow says cannot succeed the previous one. An identical
    /// projection is not replaced, but it is still applied if fixtures are published and it has not
    /// been applied yet. A new projection is stored as unapplied and applied at once only when
    /// fixtures are published.
    /// </summary>
    private bool AcceptCompletion(PeakCompletionProjection Received)
    {
        PeakCompletionProjection Previous = Projection;
        if (Previous != null)
        {
            if (!Received.CanFollow(Previous)) return false;
            if (Received.Same(Previous))
            {
                if (DesiredProjection?.Same(Received) == true) DesiredProjection = null;
                if (FixturesPublished && !ProjectionApplied) ApplyCompletion(Received, Previous);
                return true;
            }
        }
        Projection = Received;
        if (DesiredProjection?.Same(Received) == true) DesiredProjection = null;
        ProjectionApplied = false;
        if (FixturesPublished) ApplyCompletion(Received, Previous);
        return true;
    }

    /// <summary>
    /// The first pass runs on every client and pushes completion state into each unreleased fixture
    /// slot. The second pass runs only on the master and reconciles campfire outputs and newly
    /// spent rewards where they changed.
    /// </summary>
    private void ApplyCompletion(PeakCompletionProjection Received, PeakCompletionProjection Previous)
    {
        ApplyingProjection = true;
        try
        {
            for (int I = 0; I < FixtureSlots.Length; I++)
                if (FixtureSlots[I] && !Owner.Slots[I].Released)
                {
                    if (Received.HonorComplete(I)) Checkpoints.ApplyHonorCompletion(I);
                    if (Received.CampfireLit(I)) Campfire.HydrateLit(I);
                    Reward.ApplyCompletion(I, Received.RewardState(I), Received.RewardActor(I));
                    if (Received.HonorComplete(I)) Reward.ApplyHonorCompletion(I);
                }
            ProjectionApplied = true;
        }
        finally
        {
            ApplyingProjection = false;
        }

        if (!PhotonNetwork.IsMasterClient) return;
        IReadOnlyDictionary<PeakRoomItemOperation, PhotonView> Inventory = null;
        for (int I = 0; I < FixtureSlots.Length; I++)
        {
            if (!FixtureSlots[I] || Owner.Slots[I].Released) continue;
            bool Outputs = Previous == null || Previous.OutputState(I) != Received.OutputState(I);
            bool Spent = Received.RewardState(I) == PeakRewardState.Spent &&
                         (Previous == null || Previous.RewardState(I) != PeakRewardState.Spent);
            if (!Outputs && !Spent) continue;
            // The inventory is captured lazily, at most once, and only on a first application
            // (Previous null) whose slot has non-zero outputs or a spent reward; for example,
            // outputs 0 and not spent still reconcile, but with a null inventory.
            if (Previous == null && (Received.OutputState(I) != 0 || Spent) && Inventory == null)
                Inventory = PeakRoomItemOperations.CaptureInventory(Owner);
            if (Outputs) Campfire.ReconcileOutputs(I, Previous == null, Inventory);
            if (Spent) Reward.ReconcileSpent(I, Inventory);
        }
        // After reconciliation the master may queue completion of the current campfire.
        CompleteStableCampfire();
    }

    internal void CompleteStableCampfire()
    {
        if (!StableCampfireCompletionPending) return;
        int Index = Map.Index;
        if (!Checkpoints.TryGet(Index, out PeakCheckpointRuntime.PeakCheckpoint Checkpoint))
            throw new InvalidOperationException("A stable Peak campfire has no checkpoint authority.");
        Owner.Network.DeferredOperations.CompletePeakCampfire(Index, Checkpoint.HasSuccessor);
    }

    /// <summary>
    /// The slot is stable only when this run is current and active, it is the current fixture slot,
    /// unreleased and applied, and nothing is pending: no recovery, no desire, no publishing and no
    /// in-flight property. The projection must also report the campfire ready for the eligible
    /// output mask.
    /// </summary>
    private bool TryGetStableCampfire(int Index, out PeakCheckpointRuntime.PeakCheckpoint Checkpoint)
    {
        Checkpoint = null;
        if (!ReferenceEquals(Map.CurrentRun, Owner) || !Owner.Active || Index != Map.Index ||
            !ProjectionApplied || !IsFixture(Index) || Owner.Slots[Index].Released ||
            AuthorityRecoveryRequested || DesiredProjection != null || PublishingDesired ||
            Owner.Network.RunProperties.IsPending(PeakCompletionKey) ||
            !Projection.CampfireCompletionReady(Index, Campfire.EligibleOutputMask(Index)))
            return false;
        if (!Checkpoints.TryGet(Index, out Checkpoint))
            throw new InvalidOperationException("A stable Peak campfire has no checkpoint authority.");
        return true;
    }

    private PeakCompletionProjection CurrentCompletion()
    {
        return Projection ?? InitialProjection
            ?? throw new InvalidOperationException("Peak completion state was not configured.");
    }

    private bool IsFixture(int Index) => Index >= 0 && Index < FixtureSlots.Length && FixtureSlots[Index];

    /// <summary>
    /// Any slot whose reward is opening, in a resolved opening state or spent must name a positive
    /// actor number.
    /// </summary>
    private bool ValidOnlineActors(PeakCompletionProjection ProjectionValue)
    {
        for (int Index = 0; Index < ProjectionValue.Length; Index++)
        {
            PeakRewardState State = ProjectionValue.RewardState(Index);
            if ((State == PeakRewardState.Opening || State == PeakRewardState.Spent ||
                 State is PeakRewardState.OpeningReward or PeakRewardState.OpeningRevive) &&
                ProjectionValue.RewardActor(Index) <= 0)
                return false;
        }
        return true;
    }
}
