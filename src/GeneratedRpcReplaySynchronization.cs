/*
 * Coordinates the replay of generated RPC batches through Photon room custom properties, so every
 * client in a room initializes the same batch state. Each client publishes one readiness property
 * listing the batch indices and view-path hashes it has registered. The master publishes one
 * catalog property per batch index, guarded by a separate integer revision property used as a
 * compare-and-swap token, and records which actors it has replayed calls to.
 * ReserveInitialCatalogValue needs a prior ReserveMaximumCatalog for the same index. RegisterBatch
 * turns a published catalog into a batch that AdvanceBatch, Tick and the room callbacks drive
 * until initialization completes, while catalog sizes stay charged to Run.ReplayBudget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// One instance serves one map run and binds to at most one Photon room and local actor; Release
/// returns it to the unbound state so it can bind again.
/// </summary>
internal sealed class GeneratedRpcReplaySynchronization
{
    /// <summary>
    /// Written as the first element of every readiness value; ParseReadiness reports any other
    /// value as malformed rather than stale.
    /// </summary>
    private const string ReadinessProtocol = "2";
    /// <summary>
    /// First element of the twelve-element catalog envelope built by EncodeCatalog;
    /// ReadCatalogProperty treats a different protocol string as malformed.
    /// </summary>
    private const string CatalogProtocol = "6";
    /// <summary>
    /// Readiness keys append the decimal actor number, and RoomPropertiesUpdated parses that suffix
    /// back, accepting digits only.
    /// </summary>
    private const string ReadinessPrefix = "af.jalletix.library/state/view-ready/";
    /// <summary>
    /// Catalog and revision keys append the batch index padded by CatalogKey and
    /// CatalogRevisionKey, so batch 7 uses the suffix 007 under both prefixes.
    /// </summary>
    private const string CatalogPrefix = "af.jalletix.library/state/rpc/";
    private const string CatalogRevisionPrefix = "af.jalletix.library/state/rpc-revision/";

    /// <summary>
    /// Supplies the slots, generation epoch, layout revision, retirement state and the shared
    /// replay byte budget.
    /// </summary>
    private readonly MapRun Run;
    /// <summary>
    /// Per-index replay state: a WaitingReplayBatch after RegisterBatch, then a RemoteReplayBatch
    /// on non-master clients or a MasterReplayBatch on the master once AdvanceBatch promotes it.
    /// </summary>
    private readonly Dictionary<int, ReplayBatch> Batches = [];
    /// <summary>
    /// Parsed readiness per actor, reused while the room still holds the same property object;
    /// RoomPropertiesUpdated and PlayerLeft drop an entry to force a reparse.
    /// </summary>
    private readonly Dictionary<int, ReadinessSnapshot> ReadinessSnapshots = [];
    /// <summary>
    /// Indices whose catalog property must be emptied; each entry keeps the bytes that stay charged
    /// until the room shows the property empty or null.
    /// </summary>
    private readonly Dictionary<int, CatalogClear> CatalogClears = [];
    /// <summary>
    /// Catalogs the master has already published for batches this client has not registered yet;
    /// their size is already charged, and RegisterBatch moves them into
    /// PreparedCatalogReservations.
    /// </summary>
    private readonly Dictionary<int, FutureCatalog> FutureCatalogs = [];
    /// <summary>
    /// Byte reservations keyed by batch index, each able to cache its last parsed catalog;
    /// ReconcilePreparedCatalogReservation refuses an index owned here and in FutureCatalogs at
    /// once.
    /// </summary>
    private readonly Dictionary<int, CatalogReservation> PreparedCatalogReservations = [];
    /// <summary>
    /// Sorted so CreateReadinessValue emits indices in ascending order, which ParseReadiness
    /// demands and ActorReady's binary search depends on.
    /// </summary>
    private readonly SortedDictionary<int, byte[]> ReadyBatches = [];
    /// <summary>
    /// View-path hashes of retired batches, kept until their catalog is seen cleared so recovery
    /// can still match leftover catalog properties against them.
    /// </summary>
    private readonly Dictionary<int, byte[]> RetiredBatches = [];
    /// <summary>
    /// Tracks the local readiness property write; its byte cost is reserved in BindRoom and dropped
    /// in Release.
    /// </summary>
    private readonly RoomPropertyPublication ReadinessPublication = new();
    private Room? Room;
    /// <summary>
    /// Cached readiness envelope; null means MaintainReadiness must rebuild it from ReadyBatches.
    /// </summary>
    private object[]? ReadinessValue;
    /// <summary>
    /// Starts true because nothing needs publishing before the first batch is registered;
    /// InvalidateReadiness lowers it in online rooms.
    /// </summary>
    private bool ReadinessConfirmed = true;
    private int LocalActor;
    /// <summary>
    /// Master actor captured at bind or recovery; RequireRoom throws if the room's master differs
    /// without a RecoverAuthority in between.
    /// </summary>
    private int AuthorityActor;
    /// <summary>
    /// Total catalog bytes charged by this instance, stored in the run's shared budget under this
    /// object; every assignment passes the full new total to Reserve.
    /// </summary>
    private int RetainedCatalogBytes
    {
        get => Run.ReplayBudget.Bytes(this);
        set => Run.ReplayBudget.Reserve(this, value);
    }

    internal GeneratedRpcReplaySynchronization(MapRun Run) =>
        this.Run = Run ?? throw new ArgumentNullException(nameof(Run));

    /// <summary>
    /// True while readiness awaits confirmation, a catalog clear is outstanding, or any master
    /// catalog is not yet confirmed in the room.
    /// </summary>
    internal bool HasPendingPublication =>
        !ReadinessConfirmed || CatalogClears.Count != 0 || HasUnconfirmedCatalog();

    /// <summary>
    /// Builds the first catalog value for batch Index, with an empty delivery list and the prepared
    /// reservation stamped as its declared maximum, and checks that its serialized size fits that
    /// maximum. It throws unless ReserveMaximumCatalog already ran for the index, because the
    /// reservation is the capacity every later mutation of the catalog must fit.
    /// </summary>
    internal object[] ReserveInitialCatalogValue(
        int Index,
        byte[] ViewPathHash,
        GeneratedRpcDeferral.BatchCatalog Catalog)
    {
        var Photon = PhotonNetwork.CurrentRoom
            ?? throw new InvalidOperationException("Generated RPC replay requires a Photon room.");
        BindRoom(Photon);
        if (
            !PreparedCatalogReservations.TryGetValue(
                Index,
                out CatalogReservation? PreparedReservation))
            throw new InvalidOperationException(
                "Generated replay initialization has no frozen mutation capacity.");
        var Reservation = PreparedReservation.ReservedBytes;
        var Value = EncodeCatalog(Index, ViewPathHash, Catalog, [], Reservation);
        var Bytes = GeneratedRpcDeferral.SerializePhotonValue(Value);
        // Example: with 1,800 reserved bytes, a 1,900-byte encoding throws here;
        // ReadCatalogProperty would reject a catalog whose serialized length exceeds its own
        // declared maximum.
        if (Bytes.Length > Reservation)
            throw new InvalidOperationException(
                "Generated replay initialization exceeds its preallocated budget.");
        return Value;
    }

    /// <summary>
    /// Charges the worst-case catalog size, computed from every view the batch could hold, before
    /// any catalog is published. A second call for the same index throws; CancelPreparedCatalog or
    /// RetireBatch hands the reservation back.
    /// </summary>
    internal void ReserveMaximumCatalog(
        int Index,
        byte[] ViewPathHash,
        PhotonView?[] Views)
    {
        var Photon = PhotonNetwork.CurrentRoom
            ?? throw new InvalidOperationException("Generated RPC replay requires a Photon room.");
        BindRoom(Photon);
        if (PreparedCatalogReservations.ContainsKey(Index))
            throw new InvalidOperationException(
                "Generated replay initialization already owns its budget.");
        var Bytes = CatalogReservationBytes(
            Index,
            ViewPathHash,
            GeneratedRpcDeferral.MaximumBatchCatalog(Views));
        // checked turns an int overflow of the running total into an OverflowException instead of
        // a wrapped, negative budget.
        RetainedCatalogBytes = checked(RetainedCatalogBytes + Bytes);
        PreparedCatalogReservations.Add(Index, new CatalogReservation(Bytes));
    }

    /// <summary>
    /// Client-side check that the master's published catalog declares exactly the capacity this
    /// client computes from its own views; a mismatch means the two clients hold different view
    /// inventories. When the index has no reservation yet, the published size is charged as a
    /// FutureCatalog carrying the owner actors, for RegisterBatch to adopt later.
    /// </summary>
    internal void RequirePublishedCatalogCapacity(
        int Index,
        byte[] ViewPathHash,
        PhotonView?[] Views)
    {
        var Photon = PhotonNetwork.CurrentRoom
            ?? throw new InvalidOperationException("Generated RPC replay requires a Photon room.");
        BindRoom(Photon);
        var State = ReadCatalogProperty(
            Photon.CustomProperties[CatalogKey(Index)],
            Index,
            ViewPathHash,
            out PublishedCatalog? Published,
            out string? Failure);
        var Bytes = Published?.MaximumCatalogBytes ?? 0;
        var Catalog = Published?.Catalog;
        if (
            State != PropertyState.Valid
            || Catalog is null
            || Bytes != CatalogReservationBytes(
                Index,
                ViewPathHash,
                GeneratedRpcDeferral.MaximumBatchCatalog(Views))
        )
            throw new InvalidOperationException(
                Failure
                    ?? "Generated replay capacity differs from its frozen native inventory.");
        // An existing prepared or future reservation already carries these bytes, so charging
        // again would count the same catalog twice.
        if (!PreparedCatalogReservations.ContainsKey(Index)
            && !FutureCatalogs.ContainsKey(Index))
        {
            RetainedCatalogBytes = checked(RetainedCatalogBytes + Bytes);
            FutureCatalogs.Add(
                Index,
                new FutureCatalog(
                    Bytes,
                    Catalog.InitializationActor,
                    Catalog.BeehiveEffectOwnerActor,
                    Published));
        }
    }

    /// <summary>
    /// Drops a reservation that never became a batch. The master in its bound room keeps the bytes
    /// charged as a CatalogClear until MaintainCatalogClears sees the property emptied; any other
    /// client releases them at once because it never writes catalogs.
    /// </summary>
    internal void CancelPreparedCatalog(int Index)
    {
        if (
            !PreparedCatalogReservations.Remove(
                Index,
                out CatalogReservation? Reservation))
            return;
        if (
            PhotonNetwork.IsMasterClient
            && Room is not null
            && ReferenceEquals(Room, PhotonNetwork.CurrentRoom))
        {
            CatalogClears.Add(Index, new CatalogClear(Reservation.ReservedBytes));
            return;
        }
        RetainedCatalogBytes -= Reservation.ReservedBytes;
    }

    /// <summary>
    /// Registers a locally built batch against the catalog already published in the room, checking
    /// its hash, fingerprint, immutable facts, Beehive ownership and local facts. It settles the
    /// byte reservation, records which actors the master must serve, adds the index to the local
    /// readiness value and leaves the batch waiting for AdvanceBatch.
    /// </summary>
    internal void RegisterBatch(
        int Index,
        byte[] ViewPathHash,
        PhotonView?[] Views,
        byte[] ImmutableFingerprint,
        GeneratedRpcDeferral.BatchCatalog LocalCatalog)
    {
        Run.RequirePublished();
        var Photon = PhotonNetwork.CurrentRoom
            ?? throw new InvalidOperationException("Generated RPC replay requires a Photon room.");
        BindRoom(Photon);
        // An index may be registered only once per lifetime, even after retirement, because its
        // readiness entry and catalog keys are formed from the index alone.
        if (
            Batches.ContainsKey(Index)
            || ReadyBatches.ContainsKey(Index)
            || RetiredBatches.ContainsKey(Index)
        )
            throw new InvalidOperationException(
                $"Generated RPC batch {Index} was registered more than once.");
        // Cloned so later changes to the caller's array cannot alter the hash published in
        // readiness or compared against catalogs.
        var Hash = (byte[])ViewPathHash.Clone();
        var ViewIds = RegisteredViewIds(Views);
        var ReservedBytes = ValidatePublishedCatalog(
            Photon,
            Index,
            Hash,
            ImmutableFingerprint,
            ViewIds,
            out GeneratedRpcDeferral.BatchCatalog Catalog);
        RequireSafeBeehiveTransfer(Photon, Index, Catalog);
        // Passes whether the local actor is the catalog's initialization actor to
        // IncludesLocalFacts.
        var IsBeehiveEffectOwner = Catalog.InitializationActor == LocalActor;
        if (
            !Catalog.IncludesLocalFacts(
                LocalCatalog,
                IsBeehiveEffectOwner,
                ViewIds)
        )
            throw new InvalidOperationException(
                $"Generated RPC replay seed {Index} differs from the locally registered batch.");
        // Returns the published maximum size after matching it against any earlier reservation;
        // this call always leaves an entry in PreparedCatalogReservations, which the Published
        // lookup below reads.
        ReservedBytes = ReconcilePreparedCatalogReservation(
            Index,
            ReservedBytes,
            Catalog.InitializationActor,
            Catalog.BeehiveEffectOwnerActor);
        // Captured once here; actors joining later are not added to RequiredActors, though
        // AdvanceMasterCatalog still replays to any ready actor.
        var RequiredActors = CaptureRequiredActors(Photon, Index);
        ReadyBatches.Add(Index, Hash);
        // Clears the cached readiness and its confirmation so MaintainReadiness republishes a
        // value that includes this index.
        InvalidateReadiness();
        Batches.Add(
            Index,
            new WaitingReplayBatch(
                Index,
                Hash,
                RequiredActors,
                ViewIds,
                Catalog,
                LocalCatalog,
                ReservedBytes) {
                Published = PreparedCatalogReservations[Index].Published,
            });
    }

    /// <summary>
    /// Reads the catalog for Index, requires a valid revision property, and compares the published
    /// fingerprint with the locally computed one. Returns the catalog's declared maximum size,
    /// which becomes the batch's reserved bytes.
    /// </summary>
    private int ValidatePublishedCatalog(
        Room Photon,
        int Index,
        byte[] ViewPathHash,
        byte[] ImmutableFingerprint,
        int[] ViewIds,
        out GeneratedRpcDeferral.BatchCatalog Catalog)
    {
        var State = ReadCatalogProperty(
            Photon.CustomProperties[CatalogKey(Index)],
            Index,
            ViewPathHash,
            out PublishedCatalog? Published,
            out string? Failure);
        var CatalogValue = Published?.Catalog;
        // Called for its exception only: a catalog without a non-negative revision cannot take
        // part in the compare-and-swap writes.
        ReadCatalogRevision(Photon, Index);
        if (State != PropertyState.Valid || CatalogValue is null)
            throw new InvalidOperationException(
                Failure
                    ?? $"Generated RPC catalog {Index} is missing from its published object batch.");
        Catalog = CatalogValue;
        if (
            !DeterministicObjectIdentity.SameHash(
                Catalog.ImmutableFingerprint,
                ImmutableFingerprint)
            || !Catalog.PreservesImmutableFacts(Catalog, ViewIds)
        )
            throw new InvalidOperationException(
                $"Generated RPC catalog {Index} changed its authoritative replay seed.");
        return Published!.MaximumCatalogBytes;
    }

    /// <summary>
    /// Allows initialization when there is no Beehive initialization, no owner, the master already
    /// owns the effect, or the owner has left a room with AutoCleanUp on. Any other owner is a
    /// present non-master actor or a departed one without AutoCleanUp, and the method throws rather
    /// than let ClaimBeehiveEffectOwner take the effect from it.
    /// </summary>
    private static void RequireSafeBeehiveTransfer(
        Room Photon,
        int Index,
        GeneratedRpcDeferral.BatchCatalog Catalog)
    {
        var Owner = Catalog.BeehiveEffectOwnerActor;
        // && binds tighter than ||, so the last term reads as: owner not in the room and
        // AutoCleanUp enabled.
        if (
            !Catalog.HasBeehiveInitialization
            || Owner <= 0
            || Owner == Photon.MasterClientId
            || !Photon.Players.ContainsKey(Owner) && Photon.AutoCleanUp
        )
            return;
        throw new InvalidOperationException(
            $"Generated Beehive batch {Index} still belongs to Photon actor {Owner}.");
    }

    /// <summary>
    /// Moves the byte charge for Index into one PreparedCatalogReservations entry of the published
    /// size. Example: with 5,000 bytes retained, of which a future catalog owns 1,200,
    /// CurrentCatalogBytes is 3,800; a published size of 1,200 passes and the total is set back to
    /// 3,800 + 1,200 = 5,000. With no earlier owner the total grows by the published size.
    /// </summary>
    private int ReconcilePreparedCatalogReservation(
        int Index,
        int ReservedBytes,
        int InitializationActor,
        int BeehiveEffectOwnerActor)
    {
        PreparedCatalogReservations.TryGetValue(
            Index,
            out CatalogReservation? Prepared);
        FutureCatalogs.TryGetValue(Index, out FutureCatalog? Future);
        // Both maps owning an index would charge its bytes twice.
        if (Prepared is not null && Future is not null)
            throw new InvalidOperationException(
                $"Generated RPC catalog {Index} has multiple retained budget owners.");
        // The owner actors recorded when the future catalog was charged must still hold, or the
        // published catalog changed under this client.
        if (
            Future is not null
            && (Future.InitializationActor != InitializationActor
                || Future.BeehiveEffectOwnerActor != BeehiveEffectOwnerActor)
        )
            throw new InvalidOperationException(
                $"Generated RPC catalog {Index} changed its retained owner state.");
        var Owner = Prepared is null ? Future : Prepared;
        var PreviousBytes = Owner?.ReservedBytes ?? 0;
        var CurrentCatalogBytes = RetainedCatalogBytes - PreviousBytes;
        if (
            PreviousBytes != 0
            && ReservedBytes != PreviousBytes
        )
            throw new InvalidOperationException(
                "Generated replay capacity changed during one source lifetime.");
        // The limit is written as a subtraction so the comparison cannot overflow int; a negative
        // remainder means the budget total and the reservation maps disagree.
        if (
            CurrentCatalogBytes < 0
            || ReservedBytes > GeneratedRpcDeferral.MaximumPropertyBytes
            || CurrentCatalogBytes > GeneratedRpcDeferral.MaximumRetainedCatalogBytes - ReservedBytes
        )
            throw new InvalidOperationException(
                "Retained generated RPC catalogs exceed the Photon property budget.");
        RetainedCatalogBytes = CurrentCatalogBytes + ReservedBytes;
        FutureCatalogs.Remove(Index);
        PreparedCatalogReservations[Index] = new CatalogReservation(
            ReservedBytes,
            Owner?.Published);
        return ReservedBytes;
    }

    /// <summary>
    /// Drives one registered batch a step and returns true only once its initialization has
    /// completed. A waiting batch first needs confirmed local readiness or a one-player room; a
    /// non-master then becomes remote and waits for delivery, while the master waits until every
    /// required actor still present is ready, then publishes and replays its catalog.
    /// </summary>
    internal bool AdvanceBatch(int Index)
    {
        if (!Batches.TryGetValue(Index, out ReplayBatch? CurrentBatch))
            throw new InvalidOperationException(
                $"Generated RPC batch {Index} is unavailable.");
        var Photon = RequireRoom();
        if (Photon.IsOffline)
            throw new InvalidOperationException(
                "Offline generated RPC replay cannot own a synchronized batch.");
        if (!MaintainReadiness(Photon) && !TrueSingleActorRoom(Photon))
            return false;
        if (CurrentBatch is WaitingReplayBatch Waiting)
        {
            // Non-masters never write catalogs, so the prepared entry is dropped; its bytes stay
            // charged and are now held through the batch's ReservedBytes.
            if (!PhotonNetwork.IsMasterClient)
            {
                var RemoteBatch = new RemoteReplayBatch(Waiting);
                Batches[Index] = RemoteBatch;
                PreparedCatalogReservations.Remove(Index);
                CurrentBatch = RemoteBatch;
            }
            else
            {
                if (!AllRequiredActorsReady(Photon, Waiting))
                    return false;
                // Mutation revision 1 against a confirmed revision of 0 marks the catalog with
                // local mob facts as unpublished, so MaintainCatalog keeps it instead of adopting
                // the room's copy.
                var Promoted = new MasterReplayBatch(
                    Waiting,
                    Waiting.Seed.WithLocalMobFacts(Waiting.LocalCatalog)) {
                    CatalogMutationRevision = 1,
                };
                Batches[Index] = Promoted;
                // Swaps the prepared charge for the master's own publication charge and builds the
                // first property value.
                ReserveCatalogProperty(Promoted);
                CurrentBatch = Promoted;
            }
        }
        switch (CurrentBatch)
        {
            case RemoteReplayBatch Remote:
                if (!RemoteCatalogDelivered(Photon, Remote, LocalActor))
                    return false;
                return GeneratedRpcDeferral.CompletePeerInitialization(
                    Run,
                    Remote.ViewIds,
                    Remote.Seed);
            case MasterReplayBatch Master:
                return AdvanceMasterCatalog(Photon, Master);
            default:
                throw new InvalidOperationException(
                    "Generated RPC replay has an unsupported batch state.");
        }
    }

    /// <summary>
    /// Handles property changes for the bound room only. A readiness key of a present actor drops
    /// that actor's cached snapshot and, for each confirmed master batch with calls that has not
    /// reached the actor, replays the calls if the new readiness lists the batch with the right
    /// hash, then marks the catalog for republication.
    /// </summary>
    internal void RoomPropertiesUpdated(Hashtable Changed)
    {
        if (
            Room is null
            || !ReferenceEquals(Room, PhotonNetwork.CurrentRoom)
        )
            return;
        foreach (var Key in Changed.Keys)
        {
            // NumberStyles.None accepts digits only, so a key suffix with a sign, spaces or
            // separators is ignored.
            if (
                Key is string PropertyKey
                && PropertyKey.StartsWith(
                    ReadinessPrefix,
                    StringComparison.Ordinal)
                && int.TryParse(
                    PropertyKey.AsSpan(ReadinessPrefix.Length),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var Actor)
                && Actor > 0
                && Room.Players.ContainsKey(Actor)
            )
            {
                ReadinessSnapshots.Remove(Actor);
                foreach (var Batch in Batches.Values)
                {
                    if (
                        Batch is not MasterReplayBatch Master
                        || !Master.PropertyConfirmed
                        || !Master.Catalog.HasCalls
                        || Master.DeliveredActors.Contains(Actor)
                        || !ActorReady(
                            Room,
                            Actor,
                            Master.Index,
                            Master.ViewPathHash)
                    )
                        continue;
                    Master.Catalog.ReplayActor(
                        Run,
                        Room,
                        Actor,
                        Run.Retirement.RetiredViewIds);
                    _ = Master.DeliveredActors.Add(Actor);
                    InvalidateCatalogProperty(Master);
                }
            }
        }
        // Tick then republishes whatever these replays and readiness changes left unconfirmed.
        Tick();
    }

    /// <summary>
    /// Periodic pump for the bound room: republishes readiness if unconfirmed, advances each
    /// unconfirmed master catalog in ascending index order, then works through pending clears.
    /// </summary>
    internal void Tick()
    {
        if (
            Room is null
            || !ReferenceEquals(Room, PhotonNetwork.CurrentRoom)
        )
            return;
        if (!ReadinessConfirmed)
            _ = MaintainReadiness(Room);
        for (var Index = 0; Index < Run.Slots.Length; Index++)
        {
            if (
                Batches.TryGetValue(Index, out ReplayBatch? Batch)
                && Batch is MasterReplayBatch Master
                && !Master.PropertyConfirmed
            )
                _ = AdvanceMasterCatalog(Room, Master);
        }
        if (CatalogClears.Count is not 0)
            MaintainCatalogClears(Room);
    }

    /// <summary>
    /// Forgets a departed actor's readiness and removes it from every delivery set, marking each
    /// changed catalog for republication. The master also deletes the actor's readiness key on its
    /// behalf; a null value removes a Photon room property.
    /// </summary>
    internal void PlayerLeft(int Actor)
    {
        if (
            Room is null
            || !ReferenceEquals(Room, PhotonNetwork.CurrentRoom)
        )
            return;
        ReadinessSnapshots.Remove(Actor);
        foreach (var Batch in Batches.Values)
        {
            if (
                Batch is MasterReplayBatch Master
                && Master.DeliveredActors.Remove(Actor)
            )
                InvalidateCatalogProperty(Master);
        }
        if (
            PhotonNetwork.IsMasterClient
            && !Room.IsOffline
            && PhotonNetwork.NetworkClientState is ClientState.Joined
        )
            _ = Room.SetCustomProperties(
                new Hashtable { [ReadinessKey(Actor)] = null });
    }

    /// <summary>
    /// Applies a mob state change to a master catalog and marks TargetActor as needing the replay
    /// again. Returns false when this client holds no master batch for the index. When WithMobState
    /// returns the same catalog object and the target has not been served yet, nothing changes.
    /// Otherwise the new catalog, with the target removed from its delivered set, must fit the
    /// reserved bytes before it replaces the old one.
    /// </summary>
    internal bool TryRefreshMobState(
        int Index,
        int ViewId,
        int SenderActor,
        int TargetActor,
        int State)
    {
        if (
            !Batches.TryGetValue(Index, out ReplayBatch? CurrentBatch)
            || CurrentBatch is not MasterReplayBatch Master
        )
            return false;
        var Catalog = Master.Catalog;
        var Refreshed = Catalog.WithMobState(ViewId, SenderActor, State);
        var Photon = RequireRoom();
        if (
            ReferenceEquals(Refreshed, Catalog)
            && !Master.DeliveredActors.Contains(TargetActor)
        )
            return true;
        var Delivered = new HashSet<int>(Master.DeliveredActors);
        // For a catalog without calls, every other actor already ready for this batch, or the
        // local actor alone in the room, is written into the delivered set.
        if (
            !Catalog.HasCalls
        )
        {
            foreach (var ActorNumber in Photon.Players.Keys)
            {
                if (
                    ActorNumber != TargetActor
                    && ActorReadyOrLocalSingle(
                        Photon,
                        ActorNumber,
                        Master.Index,
                        Master.ViewPathHash)
                )
                    _ = Delivered.Add(ActorNumber);
            }
        }
        _ = Delivered.Remove(TargetActor);
        _ = CreateCatalogValue(
            Master,
            Refreshed,
            Delivered,
            out var Bytes);
        // Checked before any state changes, so a throw leaves the catalog, its revision and the
        // delivered set untouched.
        if (Bytes > Master.ReservedBytes)
            throw new InvalidOperationException(
                "Refreshed generated RPC catalog exceeds its reserved mutation capacity.");
        Master.Catalog = Refreshed;
        // Raising the mutation revision above the confirmed one stops MaintainCatalog from
        // overwriting this local change with the room's older copy.
        Master.CatalogMutationRevision = checked(Master.CatalogMutationRevision + 1);
        Master.DeliveredActors = Delivered;
        InvalidateCatalogProperty(Master);
        return true;
    }

    /// <summary>
    /// Rebuilds replay state after the master client may have changed, returning false with the
    /// exception instead of throwing. A non-master demotes its batches to remote. The master
    /// re-reads every slot's catalog and rebuilds master batches for ready indices, clears for
    /// retired or released ones and future reservations for the rest, replacing its batch, clear
    /// and reservation maps and budget total only after every index validates.
    /// </summary>
    internal bool RecoverAuthority(
        [NotNullWhen(false)] out Exception? Failure)
    {
        Failure = null;
        if (
            PhotonNetwork.CurrentRoom is not { } CurrentRoom
        )
            return true;
        // An unbound instance binds here, which also validates the local actor; a different room
        // is refused rather than rebound.
        if (Room is null)
            BindRoom(CurrentRoom);
        else if (!ReferenceEquals(Room, CurrentRoom))
        {
            Failure = new InvalidOperationException(
                "Generated RPC recovery belongs to a different Photon room.");
            return false;
        }
        try
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                DemoteReplayOwnership(CurrentRoom);
                return true;
            }
            var Recovered = new Dictionary<int, MasterReplayBatch>();
            var Restart = new Dictionary<int, CatalogClear>();
            var Future = new Dictionary<int, FutureCatalog>();
            List<int>? CancelledWithoutProperty = null;
            var RetainedBytes = 0;
            for (var Index = 0; Index < Run.Slots.Length; Index++)
            {
                var Ready = ReadyBatches.TryGetValue(
                    Index,
                    out var Hash);
                var Retired = RetiredBatches.TryGetValue(Index, out var Removed);
                // The hash the catalog must carry: the ready hash, else the retired one, else
                // null, which lets ReadCatalogProperty accept any hash.
                var PublishedHash = Ready
                    ? Hash
                    : Retired ? Removed : null;
                var Value = CurrentRoom.CustomProperties[CatalogKey(Index)];
                var State = ReadCatalogProperty(
                    Value,
                    Index,
                    PublishedHash,
                    out PublishedCatalog? Published,
                    out string? CatalogFailure);
                if (State == PropertyState.Invalid)
                    throw new InvalidOperationException(
                        CatalogFailure
                            ?? $"Generated RPC catalog {Index} is invalid after master migration.");
                ReplayBatch? LocalBatch = null;
                if (
                    Ready
                    && !Batches.TryGetValue(Index, out LocalBatch)
                )
                    throw new InvalidOperationException(
                        $"Generated RPC batch {Index} has no locally registered replay seed after master migration.");
                if (State == PropertyState.Absent)
                {
                    if (Ready)
                        throw new InvalidOperationException(
                            $"Generated RPC catalog {Index} is missing from its published object batch.");
                    // A retired index whose property is already gone needs no clear, so its
                    // retired hash is dropped after the loop.
                    if (Retired)
                        (CancelledWithoutProperty ??= []).Add(Index);
                    continue;
                }
                var Catalog = Published!.Catalog;
                var DeliveredActors = Published.Delivered;
                var MaximumCatalogBytes = Published.MaximumCatalogBytes;
                RequireSafeBeehiveTransfer(CurrentRoom, Index, Catalog);
                if (
                    LocalBatch is not null
                    && !Catalog.PreservesImmutableFacts(
                        LocalBatch.Seed,
                        LocalBatch.ViewIds)
                )
                    throw new InvalidOperationException(
                        $"Generated RPC catalog {Index} changed its authoritative replay seed.");
                _ = ReadCatalogRevision(CurrentRoom, Index);
                // Each catalog's declared maximum becomes its charge, summed under the same
                // overflow-safe limit as ReconcilePreparedCatalogReservation; for example,
                // catalogs declaring 900 and 1,100 bytes give a total of 2,000.
                var ReservedBytes = MaximumCatalogBytes;
                if (
                    ReservedBytes > GeneratedRpcDeferral.MaximumPropertyBytes
                    || RetainedBytes > GeneratedRpcDeferral.MaximumRetainedCatalogBytes - ReservedBytes
                )
                    throw new InvalidOperationException(
                        "Recovered generated RPC catalogs exceed the Photon property budget.");
                RetainedBytes += ReservedBytes;
                // A catalog for an index this client never registered: a released slot's catalog
                // is cleared, otherwise it is held as a future reservation for a later
                // RegisterBatch.
                if (!Ready && !Retired)
                {
                    if (Run.Slots[Index].Released)
                        Restart[Index] = new CatalogClear(ReservedBytes);
                    else
                        Future.Add(
                            Index,
                            new FutureCatalog(
                                ReservedBytes,
                                Catalog.InitializationActor,
                                Catalog.BeehiveEffectOwnerActor,
                                Published));
                    continue;
                }
                if (Retired)
                {
                    Restart[Index] = new CatalogClear(ReservedBytes);
                    continue;
                }
                // Actors the room lists as delivered who are still present. The recovered batch
                // starts confirmed with the room's value and equal mutation revisions, so the next
                // MaintainCatalog adopts the published catalog.
                var RequiredActors = CurrentActors(
                    CurrentRoom,
                    DeliveredActors);
                Recovered.Add(
                    Index,
                    new MasterReplayBatch(
                        Index,
                        Hash!,
                        LocalBatch!.ViewIds,
                        LocalBatch.Seed,
                        Catalog,
                        LocalBatch.RequiredActors,
                        RequiredActors,
                        (object[])Value,
                        ReservedBytes) {
                        Published = Published,
                    });
            }
            // Reached only after every index validated; these maps are replaced wholesale so no
            // batch, clear or reservation from before the migration survives.
            Batches.Clear();
            CatalogClears.Clear();
            FutureCatalogs.Clear();
            PreparedCatalogReservations.Clear();
            if (CancelledWithoutProperty is not null)
                foreach (var Index in CancelledWithoutProperty)
                    _ = RetiredBatches.Remove(Index);
            foreach (var Batch in Recovered)
                Batches.Add(Batch.Key, Batch.Value);
            foreach (var Clear in Restart)
                CatalogClears.Add(Clear.Key, Clear.Value);
            foreach (var Held in Future)
                FutureCatalogs.Add(Held.Key, Held.Value);
            RetainedCatalogBytes = RetainedBytes;
            // Adopting the new master here lets RequireRoom accept the changed MasterClientId.
            AuthorityActor = CurrentRoom.MasterClientId;
            // Each recovered batch is advanced at once, so republication and pending replays
            // resume without waiting for Tick.
            foreach (var Batch in Recovered.Values)
                _ = AdvanceMasterCatalog(CurrentRoom, Batch);
            if (CatalogClears.Count is not 0)
                MaintainCatalogClears(CurrentRoom);
            return true;
        }
        catch (Exception Thrown)
        {
            Failure = Thrown;
            return false;
        }
    }

    /// <summary>
    /// Stops a batch and schedules its catalog for clearing. For an index never registered, a
    /// future or prepared reservation is cleared instead. A registered index moves from
    /// ReadyBatches to RetiredBatches, so readiness republishes without it while its hash stays
    /// available until the clear completes.
    /// </summary>
    internal void RetireBatch(int Index)
    {
        if (
            !ReadyBatches.TryGetValue(Index, out byte[]? Hash)
        )
        {
            if (
                FutureCatalogs.Remove(
                    Index,
                    out FutureCatalog? Future)
            )
            {
                BeginCatalogClear(Index, Future.ReservedBytes);
                return;
            }
            if (
                PreparedCatalogReservations.Remove(
                    Index,
                    out CatalogReservation? Prepared)
            )
                BeginCatalogClear(Index, Prepared.ReservedBytes);
            return;
        }
        _ = ReadyBatches.Remove(Index);
        RetiredBatches.Add(Index, Hash);
        InvalidateReadiness();
        if (
            !Batches.Remove(Index, out ReplayBatch? Batch)
        )
            return;
        _ = PreparedCatalogReservations.Remove(Index);
        BeginCatalogClear(Index, Batch.ReservedBytes);
    }

    /// <summary>
    /// Drops a registered batch and schedules its catalog clear, leaving ReadyBatches and the
    /// readiness value unchanged.
    /// </summary>
    internal void CancelBatch(int Index)
    {
        if (
            !Batches.Remove(Index, out ReplayBatch? Batch)
        )
            return;
        _ = PreparedCatalogReservations.Remove(Index);
        BeginCatalogClear(Index, Batch.ReservedBytes);
    }

    /// <summary>
    /// Empties the room properties this client owns while the maps still hold their keys, then
    /// returns every field to the unbound state and gives back all budget reservations.
    /// </summary>
    internal void Release()
    {
        // Must run before the clears below, because it enumerates their keys to choose which
        // catalogs to empty.
        ClearRoomProperties();
        Batches.Clear();
        CatalogClears.Clear();
        FutureCatalogs.Clear();
        PreparedCatalogReservations.Clear();
        ReadyBatches.Clear();
        RetiredBatches.Clear();
        ReadinessSnapshots.Clear();
        ReadinessPublication.Reset();
        Run.ReplayBudget.Reserve(ReadinessPublication, 0);
        Room = null;
        ReadinessValue = null;
        LocalActor = 0;
        AuthorityActor = 0;
        RetainedCatalogBytes = 0;
        ReadinessConfirmed = true;
    }

    internal static string ReadinessKey(int Actor) =>
        ReadinessPrefix + Actor.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// D3 pads to at least three digits, so index 7 gives 007 while index 1234 keeps all four
    /// digits.
    /// </summary>
    internal static string CatalogKey(int Index) =>
        CatalogPrefix + Index.ToString("D3", CultureInfo.InvariantCulture);

    internal static string CatalogRevisionKey(int Index) =>
        CatalogRevisionPrefix + Index.ToString("D3", CultureInfo.InvariantCulture);

    /// <summary>
    /// Binds the instance to a room and local actor, refusing rooms with more than 255 players and
    /// any later bind to a different room or actor. The first bind reserves readiness capacity for
    /// the worst case: every slot's request index plus index 0, each with a 32-byte hash,
    /// multiplied by 255 so a readiness property from each possible actor fits.
    /// </summary>
    private void BindRoom(Room CurrentRoom)
    {
        if (CurrentRoom.Players.Count > byte.MaxValue)
            throw new InvalidOperationException(
                "Generated replay exceeds its supported Photon actor count.");
        var ActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
        if (
            ActorNumber <= 0
            || !CurrentRoom.Players.ContainsKey(ActorNumber)
        )
            throw new InvalidOperationException(
                "Generated RPC replay requires the local Photon actor.");
        if (Room is not null)
        {
            if (
                !ReferenceEquals(Room, CurrentRoom)
                || LocalActor != ActorNumber
            )
                throw new InvalidOperationException(
                    "Generated RPC replay changed Photon ownership during one map run.");
        }
        else
        {
            // Index 0 is always counted, and the set collapses duplicates, so three slots sharing
            // request index 2 add a single entry.
            var SlotIndices = new HashSet<int> { 0 };
            foreach (var Slot in Run.Slots)
                _ = SlotIndices.Add(Slot.Occurrence.RequestIndex);
            var Value = new object[SlotIndices.Count];
            var Position = 0;
            foreach (var Index in SlotIndices)
                Value[Position++] = new object[] { Index, new byte[32] };
            var Serialized = GeneratedRpcDeferral.SerializePhotonValue(new object[] {
                ReadinessProtocol,
                Run.GenerationEpoch,
                Run.LayoutRevision,
                Value,
            });
            // The same 32767-byte readiness limit is enforced again on each real value in
            // CreateReadinessValue.
            if (Serialized.Length > 32767)
                throw new InvalidOperationException(
                    "Generated readiness exceeds its Photon property budget.");
            Run.ReplayBudget.Reserve(
                ReadinessPublication,
                checked(Serialized.Length * byte.MaxValue));
        }
        Room = CurrentRoom;
        LocalActor = ActorNumber;
        AuthorityActor = CurrentRoom.MasterClientId;
        if (AuthorityActor <= 0)
            throw new InvalidOperationException(
                "Generated RPC replay requires a Photon master actor.");
    }

    /// <summary>
    /// Returns the bound room only while the run still owns the network session and the master has
    /// not changed since the last bind or recovery; every other case throws.
    /// </summary>
    private Room RequireRoom()
    {
        Run.RequirePublished();
        if (
            Run.Network.OwnsCurrentRun
            && Room is { } CurrentRoom
            && ReferenceEquals(CurrentRoom, PhotonNetwork.CurrentRoom)
        )
        {
            if (CurrentRoom.MasterClientId != AuthorityActor)
                throw new InvalidOperationException(
                    "Photon authority changed during generated RPC replay.");
            return CurrentRoom;
        }
        throw new InvalidOperationException(
            "Generated RPC replay lost its owning Photon room.");
    }

    /// <summary>
    /// Publishes the local readiness value and returns whether it is confirmed; offline rooms need
    /// no publication. A failure recorded by the publication aborts with its message.
    /// </summary>
    private bool MaintainReadiness(Room Photon)
    {
        if (Photon.IsOffline)
            return true;
        var Value = ReadinessValue ??= CreateReadinessValue();
        var Confirmed = ReadinessPublication.AwaitEcho(
            Photon,
            ReadinessKey(LocalActor),
            Value,
            "Generated RPC readiness could not be published.");
        if (
            ReadinessPublication.Failure is not null
        )
            throw new InvalidOperationException(
                ReadinessPublication.Failure);
        ReadinessConfirmed = Confirmed;
        return Confirmed;
    }

    /// <summary>
    /// Builds the readiness envelope of protocol, generation epoch, layout revision and an
    /// ascending list of index and hash pairs. With no ready batches it returns an empty array,
    /// which ParseReadiness treats as absent readiness.
    /// </summary>
    private object[] CreateReadinessValue()
    {
        if (ReadyBatches.Count is 0)
            return [];
        var Batches = new object[ReadyBatches.Count];
        var Position = 0;
        foreach (var Batch in ReadyBatches)
            Batches[Position++] = new object[] { Batch.Key, Batch.Value };
        var Value = new object[] {
            ReadinessProtocol,
            Run.GenerationEpoch,
            Run.LayoutRevision,
            Batches,
        };
        if (
            GeneratedRpcDeferral.SerializePhotonValue(Value).Length > 32767
        )
            throw new InvalidOperationException(
                "Generated RPC readiness exceeds the Photon property budget.");
        return Value;
    }

    /// <summary>
    /// Offline or unbound rooms count as confirmed at once, since there is no property to wait for.
    /// </summary>
    private void InvalidateReadiness()
    {
        ReadinessValue = null;
        ReadinessConfirmed = Room is null || Room.IsOffline;
        ReadinessPublication.Reset();
    }

    /// <summary>
    /// Actors who left the room are skipped, so a departure cannot stall promotion of the batch.
    /// </summary>
    private bool AllRequiredActorsReady(
        Room Photon,
        WaitingReplayBatch Batch)
    {
        foreach (var Actor in Batch.RequiredActors)
            if (
                Photon.Players.ContainsKey(Actor)
                && !ActorReadyOrLocalSingle(
                    Photon,
                    Actor,
                    Batch.Index,
                    Batch.ViewPathHash)
            )
                return false;
        return true;
    }

    /// <summary>
    /// The local actor alone in the room counts as ready without reading its own readiness
    /// property.
    /// </summary>
    private bool ActorReadyOrLocalSingle(
        Room Photon,
        int Actor,
        int Index,
        byte[] Hash) =>
        (Actor == LocalActor && TrueSingleActorRoom(Photon))
        || ActorReady(Photon, Actor, Index, Hash);

    /// <summary>
    /// Reports whether Actor's published readiness lists batch Index with the expected hash.
    /// Snapshots are reused while the property object is unchanged. Malformed readiness, or a
    /// listed index with another hash, throws; absent readiness, a different generation epoch or an
    /// unlisted index returns false.
    /// </summary>
    private bool ActorReady(
        Room Photon,
        int Actor,
        int Index,
        byte[] Hash)
    {
        var Source = Photon.CustomProperties[ReadinessKey(Actor)];
        // != between object values compares references, so any newly received property object
        // forces a reparse.
        if (
            !ReadinessSnapshots.TryGetValue(
                Actor,
                out ReadinessSnapshot? Snapshot)
            || Snapshot.Source != Source
        )
        {
            Snapshot = ParseReadiness(Source);
            ReadinessSnapshots[Actor] = Snapshot;
        }
        if (
            Snapshot.State == PropertyState.Invalid
        )
            throw new InvalidOperationException(
                Snapshot.Failure
                    ?? $"Client {Actor} published malformed generated RPC readiness.");
        if (Snapshot.State == PropertyState.Absent)
            return false;
        // ParseReadiness only accepts strictly ascending indices, which makes this binary search
        // valid.
        var Position = Array.BinarySearch(Snapshot.Indices, Index);
        if (Position < 0)
            return false;
        if (
            !DeterministicObjectIdentity.SameHash(
                Snapshot.Hashes[Position],
                Hash)
        )
            throw new InvalidOperationException(
                $"Client {Actor} published a different generated RPC batch {Index}.");
        return true;
    }

    /// <summary>
    /// Returns true when no Beehive ownership change is needed. Otherwise it checks the transfer is
    /// allowed, rewrites the owner to the local actor, bumps the mutation revision and returns
    /// false, so callers wait until MaintainCatalog confirms the new owner in the room.
    /// </summary>
    private bool ClaimBeehiveEffectOwner(
        Room Photon,
        MasterReplayBatch Master)
    {
        if (
            !Master.Catalog.HasBeehiveInitialization
            || Master.Catalog.BeehiveEffectOwnerActor == LocalActor
        )
            return true;
        RequireSafeBeehiveTransfer(Photon, Master.Index, Master.Catalog);
        Master.Catalog = Master.Catalog.WithBeehiveEffectOwner(LocalActor);
        Master.CatalogMutationRevision = checked(Master.CatalogMutationRevision + 1);
        InvalidateCatalogProperty(Master);
        return false;
    }

    /// <summary>
    /// Publishes and confirms the master catalog, replays calls to every ready actor not yet
    /// served, republishes the delivery list, and returns true only once required actors are
    /// served, Beehive ownership is settled and both peer and master initialization complete. A
    /// false result means a later Tick or call must try again.
    /// </summary>
    private bool AdvanceMasterCatalog(
        Room Photon,
        MasterReplayBatch Master)
    {
        if (!MaintainCatalog(Photon, Master))
            return false;
        if (!Master.Catalog.HasCalls)
        {
            if (!ClaimBeehiveEffectOwner(Photon, Master))
                return false;
            return GeneratedRpcDeferral.CompletePeerInitialization(
                    Run,
                    Master.ViewIds,
                    Master.Catalog)
                && GeneratedRpcDeferral.CompleteMasterInitialization(
                    Run,
                    Master.ViewIds,
                    Master.Catalog);
        }
        // Iterates a copied list of actor numbers rather than the live Players collection.
        foreach (var Actor in
            new List<int>(Photon.Players.Keys))
        {
            if (
                Master.DeliveredActors.Contains(Actor)
                || !ActorReadyOrLocalSingle(
                    Photon,
                    Actor,
                    Master.Index,
                    Master.ViewPathHash)
            )
                continue;
            Master.Catalog.ReplayActor(
                Run,
                Photon,
                Actor,
                Run.Retirement.RetiredViewIds);
            _ = Master.DeliveredActors.Add(Actor);
            InvalidateCatalogProperty(Master);
        }
        // Replays above invalidate the property, so the updated delivery list is written before
        // completion can be reported.
        if (
            !Master.PropertyConfirmed
            && !MaintainCatalog(Photon, Master)
        )
            return false;
        return RequiredActorsDelivered(Photon, Master)
            && ClaimBeehiveEffectOwner(Photon, Master)
            && GeneratedRpcDeferral.CompletePeerInitialization(
                    Run,
                    Master.ViewIds,
                    Master.Catalog)
                && GeneratedRpcDeferral.CompleteMasterInitialization(
                    Run,
                    Master.ViewIds,
                    Master.Catalog);
    }

    /// <summary>
    /// Reconciles one master catalog with the room and returns true only when the room holds
    /// exactly the value this client would publish. Each write is a compare-and-swap: the revision
    /// property must still hold the revision just read, and is set to one more. Example: reading
    /// revision 4 writes revision 5 with 4 expected, leaving ExpectedRevision 4 and PendingRevision
    /// 5.
    /// </summary>
    private bool MaintainCatalog(
        Room Photon,
        MasterReplayBatch Master)
    {
        var PublishedRevision = ReadCatalogRevision(Photon, Master.Index);
        var Value = Photon.CustomProperties[CatalogKey(Master.Index)];
        var State = ReadCatalogProperty(
            Value,
            Master.Index,
            Master.ViewPathHash,
            out PublishedCatalog? Published,
            out string? Failure);
        var Catalog = Published?.Catalog;
        if (
            State != PropertyState.Valid
            || Catalog is null
            || !Catalog.PreservesImmutableFacts(Master.Seed, Master.ViewIds)
        )
            throw new InvalidOperationException(
                Failure
                    ?? $"Generated RPC catalog {Master.Index} changed its authoritative replay seed.");
        // A write is in flight. Seeing revision 5 means it landed and must carry the same value;
        // seeing 4 means no echo yet, so wait; a higher revision means another write won, so the
        // pending one is forgotten and the value rebuilt; a lower one throws.
        if (Master.PendingRevision >= 0)
        {
            if (PublishedRevision == Master.PendingRevision)
            {
                if (
                    Master.PropertyValue is null
                    || !PhotonPropertyProtocol.SameValue(
                        Value,
                        Master.PropertyValue)
                )
                    throw new InvalidOperationException(
                        $"Generated RPC catalog {Master.Index} changed at one publication revision.");
                Master.ConfirmedCatalogMutationRevision = Math.Max(
                    Master.ConfirmedCatalogMutationRevision,
                    Master.PendingCatalogMutationRevision);
                Master.PendingRevision = -1;
                Master.ExpectedRevision = -1;
                Master.PropertyValue = null;
            }
            else if (PublishedRevision == Master.ExpectedRevision)
                return false;
            else
            {
                if (PublishedRevision < Master.ExpectedRevision)
                    throw new InvalidOperationException(
                        $"Generated RPC catalog {Master.Index} publication revision moved backwards.");
                Master.PendingRevision = -1;
                Master.ExpectedRevision = -1;
                Master.PropertyValue = null;
            }
        }
        // Delivery is merged, not replaced, so actors recorded by either the room or this client
        // stay served; actors who left are not added back.
        foreach (var Actor in Published!.Delivered)
            if (Photon.Players.ContainsKey(Actor))
                _ = Master.DeliveredActors.Add(Actor);
        // Only when no local mutation is unconfirmed does the room's catalog replace the local
        // one.
        if (
            Master.CatalogMutationRevision
            == Master.ConfirmedCatalogMutationRevision
        )
            Master.Catalog = Catalog;
        var PublishedValue = CreateCatalogValue(
            Master,
            Master.Catalog,
            Master.DeliveredActors,
            out var Bytes);
        // A zero reservation skips this per-batch check; CreateCatalogValue has already enforced
        // the absolute property limit.
        if (
            Master.ReservedBytes is not 0
            && Bytes > Master.ReservedBytes
        )
            throw new InvalidOperationException(
                "Generated RPC catalog exceeds its Photon property budget.");
        // Equal content confirms every mutation up to the current revision without another write.
        if (PhotonPropertyProtocol.SameValue(Value, PublishedValue))
        {
            Master.PropertyConfirmed = true;
            Master.ConfirmedCatalogMutationRevision
                = Master.CatalogMutationRevision;
            return true;
        }
        var Revision = checked(PublishedRevision + 1);
        // The second table is Photon's expected-properties check: the server applies the write
        // only if the revision still equals PublishedRevision, so two writers cannot both land the
        // same revision.
        if (!Photon.SetCustomProperties(
            new Hashtable {
                [CatalogKey(Master.Index)] = PublishedValue,
                [CatalogRevisionKey(Master.Index)] = Revision,
            },
            new Hashtable { [CatalogRevisionKey(Master.Index)] = PublishedRevision }))
            throw new InvalidOperationException(
                "Generated RPC catalog could not be published.");
        Master.PropertyValue = PublishedValue;
        Master.ExpectedRevision = PublishedRevision;
        Master.PendingRevision = Revision;
        Master.PendingCatalogMutationRevision = Master.CatalogMutationRevision;
        Master.PropertyConfirmed = false;
        return false;
    }

    /// <summary>
    /// Encodes a catalog with its delivered actors sorted ascending, the order ReadCatalogProperty
    /// requires, reports the serialized size and throws above the absolute property limit.
    /// </summary>
    private object[] CreateCatalogValue(
        MasterReplayBatch Master,
        GeneratedRpcDeferral.BatchCatalog Catalog,
        HashSet<int> DeliveredActors,
        out int Bytes)
    {
        var Delivered = new int[DeliveredActors.Count];
        DeliveredActors.CopyTo(Delivered);
        Array.Sort(Delivered);
        var Value = EncodeCatalog(
            Master.Index,
            Master.ViewPathHash,
            Catalog,
            Delivered,
            Master.ReservedBytes);
        Bytes = GeneratedRpcDeferral.SerializePhotonValue(Value).Length;
        if (Bytes > GeneratedRpcDeferral.MaximumPropertyBytes)
            throw new InvalidOperationException(
                "Generated RPC catalog exceeds its Photon property budget.");
        return Value;
    }

    /// <summary>
    /// Twelve-element envelope whose positions ReadCatalogProperty reads back: protocol, epoch,
    /// layout, index, hash, initialization actor, Beehive flag, Beehive owner, fingerprint, call
    /// payload, delivered actors and declared maximum size.
    /// </summary>
    private object[] EncodeCatalog(
        int Index,
        byte[] ViewPathHash,
        GeneratedRpcDeferral.BatchCatalog Catalog,
        int[] Delivered,
        int MaximumCatalogBytes) =>
        [
            CatalogProtocol,
            Run.GenerationEpoch,
            Run.LayoutRevision,
            Index,
            ViewPathHash,
            Catalog.InitializationActor,
            Catalog.HasBeehiveInitialization,
            Catalog.BeehiveEffectOwnerActor,
            Catalog.Fingerprint,
            Catalog.PropertyValue,
            Delivered,
            MaximumCatalogBytes,
        ];

    /// <summary>
    /// Computes the serialized size of the largest catalog a batch could publish: the maximum
    /// catalog, a full delivered list when it has calls (empty otherwise), and the property limit
    /// in the size slot. Example: with three replay actors the list is int.MaxValue - 2,
    /// int.MaxValue - 1, int.MaxValue, distinct and ascending like a real delivery list.
    /// </summary>
    private int CatalogReservationBytes(
        int Index,
        byte[] ViewPathHash,
        GeneratedRpcDeferral.BatchCatalog MaximumCatalog)
    {
        var MaximumActors = new int[MaximumCatalog.HasCalls ? GeneratedRpcDeferral.MaximumReplayActors : 0];
        for (var Position = 0; Position < MaximumActors.Length; Position++)
            MaximumActors[Position] = int.MaxValue - MaximumActors.Length + Position + 1;
        var Value = EncodeCatalog(
            Index,
            ViewPathHash,
            MaximumCatalog,
            MaximumActors,
            GeneratedRpcDeferral.MaximumPropertyBytes);
        var Bytes = GeneratedRpcDeferral.SerializePhotonValue(Value).Length;
        if (Bytes > GeneratedRpcDeferral.MaximumPropertyBytes)
            throw new InvalidOperationException(
                "Generated replay capacity exceeds its Photon property budget.");
        return Bytes;
    }

    /// <summary>
    /// Returns the catalog's revision and throws when it is missing, of another type or negative.
    /// </summary>
    private static int ReadCatalogRevision(Room Photon, int Index)
    {
        if (
            Photon.CustomProperties[
                CatalogRevisionKey(Index)
            ] is int Value
            && Value >= 0
        )
            return Value;
        throw new InvalidOperationException(
            $"Generated RPC catalog {Index} has no valid publication revision.");
    }

    /// <summary>
    /// Replaces the prepared charge for the index with the master's publication charge of the same
    /// reserved size, or adds a fresh charge when none was prepared.
    /// </summary>
    private void ReserveCatalogProperty(MasterReplayBatch Master)
    {
        if (
            !PreparedCatalogReservations.Remove(
                Master.Index,
                out CatalogReservation? Prepared)
        )
        {
            RetainedCatalogBytes = PrepareCatalogPublication(
                Master,
                RetainedCatalogBytes);
            return;
        }
        var CurrentCatalogBytes = RetainedCatalogBytes - Prepared.ReservedBytes;
        if (CurrentCatalogBytes < 0)
            throw new InvalidOperationException(
                $"Generated RPC catalog {Master.Index} lost its retained property reservation.");
        RetainedCatalogBytes = PrepareCatalogPublication(
            Master,
            CurrentCatalogBytes);
    }

    /// <summary>
    /// Builds the first publication value, checks it fits both the batch's reserved size and the
    /// total budget, marks it unconfirmed, and returns the new retained total for the caller to
    /// store.
    /// </summary>
    private int PrepareCatalogPublication(
        MasterReplayBatch Master,
        int CurrentCatalogBytes)
    {
        var Value = CreateCatalogValue(
            Master,
            Master.Catalog,
            Master.DeliveredActors,
            out var Bytes);
        var PublishedBytes = Master.ReservedBytes;
        if (Bytes > PublishedBytes)
            throw new InvalidOperationException(
                "Generated RPC publication exceeds its reserved mutation capacity.");
        if (
            PublishedBytes > GeneratedRpcDeferral.MaximumPropertyBytes
            || CurrentCatalogBytes > GeneratedRpcDeferral.MaximumRetainedCatalogBytes - PublishedBytes
        )
            throw new InvalidOperationException(
                "Retained generated RPC catalogs exceed the Photon property budget.");
        Master.PropertyValue = Value;
        Master.PropertyConfirmed = false;
        return CurrentCatalogBytes + PublishedBytes;
    }

    /// <summary>
    /// While a write is pending its value is kept, because MaintainCatalog compares the echoed
    /// property with it to confirm that write.
    /// </summary>
    private void InvalidateCatalogProperty(MasterReplayBatch Master)
    {
        if (Master.PendingRevision < 0)
            Master.PropertyValue = null;
        Master.PropertyConfirmed = false;
    }

    /// <summary>
    /// Checks on a non-master client whether the master's catalog is published, intact and lists
    /// Actor as delivered, or has no calls and needs no delivery. Parsing is repeated only when the
    /// property object or its revision changes. A revision moving backwards, or different content
    /// under an unchanged revision, throws.
    /// </summary>
    private bool RemoteCatalogDelivered(
        Room Photon,
        RemoteReplayBatch Remote,
        int Actor)
    {
        var Value = Photon.CustomProperties[CatalogKey(Remote.Index)];
        var Revision = ReadCatalogRevision(Photon, Remote.Index);
        if (
            !ReferenceEquals(Remote.CatalogSource, Value)
            || Remote.CatalogRevision != Revision
        )
        {
            if (Remote.CatalogRevision > Revision)
                throw new InvalidOperationException(
                    $"Generated RPC catalog {Remote.Index} publication revision moved backwards.");
            // A null CatalogSource marks the first read, when there is nothing to compare against.
            if (
                Remote.CatalogRevision == Revision
                && Remote.CatalogSource is not null
                && !PhotonPropertyProtocol.SameValue(Remote.CatalogSource, Value)
            )
                throw new InvalidOperationException(
                    $"Generated RPC catalog {Remote.Index} changed at one publication revision.");
            Remote.CatalogSource = Value;
            Remote.CatalogRevision = Revision;
            Remote.CatalogState = ReadCatalogProperty(
                Value,
                Remote.Index,
                Remote.ViewPathHash,
                out PublishedCatalog? CachedPublished,
                out var CachedFailure);
            var CachedCatalog = CachedPublished?.Catalog;
            if (
                Remote.CatalogState == PropertyState.Valid
                && CachedCatalog?.PreservesImmutableFacts(
                    Remote.Seed,
                    Remote.ViewIds) != true
            )
            {
                Remote.CatalogState = PropertyState.Invalid;
                CachedFailure = "Generated RPC catalog changed its authoritative replay seed.";
            }
            Remote.HasCalls = CachedCatalog?.HasCalls ?? false;
            Remote.DeliveredActors = CachedPublished?.Delivered ?? [];
            Remote.Failure = CachedFailure;
        }
        if (
            Remote.CatalogState == PropertyState.Invalid
        )
            throw new InvalidOperationException(
                Remote.Failure
                    ?? "Generated RPC catalog is malformed.");
        if (Remote.CatalogState == PropertyState.Absent)
            return false;
        // ReadCatalogProperty only accepts strictly ascending delivered actors, so binary search
        // applies.
        return !Remote.HasCalls
            || Array.BinarySearch(Remote.DeliveredActors, Actor) >= 0;
    }

    /// <summary>
    /// Actors who left are not waited on, and a catalog without calls needs no delivery at all.
    /// </summary>
    private bool RequiredActorsDelivered(
        Room Photon,
        MasterReplayBatch Master)
    {
        if (!Master.Catalog.HasCalls)
            return true;
        foreach (var Actor in Master.RequiredActors)
            if (
                Photon.Players.ContainsKey(Actor)
                && !Master.DeliveredActors.Contains(Actor)
            )
                return false;
        return true;
    }

    /// <summary>
    /// Drives every pending clear in index order. A catalog seen empty or null releases its
    /// retained bytes and its retired hash. Otherwise the master writes an empty array with a
    /// compare-and-swap on the revision, while a non-master only waits for the master's clear.
    /// </summary>
    private void MaintainCatalogClears(Room Photon)
    {
        for (var Index = 0; Index < Run.Slots.Length; Index++)
        {
            if (!CatalogClears.TryGetValue(
                Index,
                out CatalogClear? Clear))
                continue;
            var Value = Photon.CustomProperties[CatalogKey(Index)];
            // Without an integer revision there is nothing to swap against, so the index is
            // skipped for now.
            if (
                Photon.CustomProperties[
                    CatalogRevisionKey(Index)
                ] is not int PublishedRevision
            )
                continue;
            if (PublishedRevision < 0)
                throw new InvalidOperationException(
                    $"Generated RPC catalog {Index} has an invalid publication revision.");
            if (
                Value is null or object[] { Length: 0 }
            )
            {
                RetainedCatalogBytes -= Clear.RetainedBytes;
                _ = CatalogClears.Remove(Index);
                _ = RetiredBatches.Remove(Index);
                continue;
            }
            if (
                PhotonNetwork.IsMasterClient
            )
            {
                // Content at the revision this clear wrote can only be empty, so non-empty content
                // there throws. An unchanged revision means the write is still in flight, and the
                // method returns without handling later indices.
                if (Clear.PendingRevision >= 0)
                {
                    if (PublishedRevision == Clear.PendingRevision)
                        throw new InvalidOperationException(
                            $"Generated RPC catalog {Index} retained content after its clear revision.");
                    if (PublishedRevision == Clear.ExpectedRevision)
                        return;
                    if (PublishedRevision < Clear.ExpectedRevision)
                        throw new InvalidOperationException(
                            $"Generated RPC catalog {Index} publication revision moved backwards.");
                    Clear.PendingRevision = -1;
                    Clear.ExpectedRevision = -1;
                }
                var Revision = checked(PublishedRevision + 1);
                var PublishedMasterClient = Photon.SetCustomProperties(
                    new Hashtable {
                        [CatalogKey(Index)] = Array.Empty<object>(),
                        [CatalogRevisionKey(Index)] = Revision,
                    },
                    new Hashtable { [CatalogRevisionKey(Index)] = PublishedRevision });
                if (!PublishedMasterClient)
                    throw new InvalidOperationException(
                        "Generated RPC catalog could not be retired.");
                Clear.ExpectedRevision = PublishedRevision;
                Clear.PendingRevision = Revision;
            }
        }
    }

    /// <summary>
    /// Schedules a clear once per index; unbound or offline rooms have no catalog property, so
    /// nothing is scheduled.
    /// </summary>
    private void BeginCatalogClear(int Index, int RetainedBytes)
    {
        if (Room is null || Room.IsOffline)
            return;
        if (CatalogClears.ContainsKey(Index))
            return;
        CatalogClears.Add(Index, new CatalogClear(RetainedBytes));
    }

    /// <summary>
    /// For the joined, bound online room, writes an empty readiness value for the local actor and,
    /// on the master, an empty catalog for every index this instance knows, with its revision
    /// advanced by one. These writes carry no expected values, unlike MaintainCatalog and
    /// MaintainCatalogClears.
    /// </summary>
    private void ClearRoomProperties()
    {
        if (
            Room is not { IsOffline: false }
            || !ReferenceEquals(Room, PhotonNetwork.CurrentRoom)
            || PhotonNetwork.NetworkClientState is not ClientState.Joined
        )
            return;
        var Values = new Hashtable { [ReadinessKey(LocalActor)] = Array.Empty<object>() };
        if (PhotonNetwork.IsMasterClient)
        {
            // An index present in several maps just overwrites the same two keys.
            void Clear(int Index)
            {
                Values[CatalogKey(Index)] = Array.Empty<object>();
                if (Room.CustomProperties[
                        CatalogRevisionKey(Index)
                    ] is int Revision
                    && Revision >= 0)
                    Values[CatalogRevisionKey(Index)]
                        = checked(Revision + 1);
            }
            foreach (var Index in ReadyBatches.Keys)
                Clear(Index);
            foreach (var Index in RetiredBatches.Keys)
                Clear(Index);
            foreach (var Index in FutureCatalogs.Keys)
                Clear(Index);
            foreach (var Index in PreparedCatalogReservations.Keys)
                Clear(Index);
            foreach (var Index in CatalogClears.Keys)
                Clear(Index);
        }
        if (!Room.SetCustomProperties(Values))
            throw new InvalidOperationException(
                "Generated RPC room state could not be cleared.");
    }

    private bool HasUnconfirmedCatalog()
    {
        foreach (var Batch in Batches.Values)
            if (
                Batch is MasterReplayBatch Master
                && !Master.PropertyConfirmed
            )
                return true;
        return false;
    }

    /// <summary>
    /// Turns every ready batch into a remote batch that waits on the new master, and resets
    /// in-flight clear writes because only the master issues them; the clears stay listed so their
    /// bytes are released once the property is seen emptied.
    /// </summary>
    private void DemoteReplayOwnership(Room CurrentRoom)
    {
        foreach (var Batch in ReadyBatches)
        {
            if (
                !Batches.TryGetValue(
                    Batch.Key,
                    out ReplayBatch? Local)
            )
                throw new InvalidOperationException(
                    $"Generated RPC batch {Batch.Key} has no locally registered replay seed after master migration.");
            if (Local is not RemoteReplayBatch)
                Batches[Batch.Key] = new RemoteReplayBatch(Local);
            _ = PreparedCatalogReservations.Remove(Batch.Key);
        }
        foreach (var Clear in CatalogClears.Values)
        {
            Clear.ExpectedRevision = -1;
            Clear.PendingRevision = -1;
        }
        AuthorityActor = CurrentRoom.MasterClientId;
    }

    /// <summary>
    /// Maps views to their IDs in input order, requiring each view to exist, have a positive ID, be
    /// the very instance PhotonNetwork has registered under that ID, and appear only once.
    /// </summary>
    private static int[] RegisteredViewIds(PhotonView?[] Views)
    {
        var ViewIds = new int[Views.Length];
        var Seen = new HashSet<int>();
        for (var Index = 0; Index < Views.Length; Index++)
        {
            var Photon = Views[Index];
            // Unity's overloaded == also reports a destroyed PhotonView as null.
            if (
                Photon == null
                || Photon.ViewID <= 0
                || !ReferenceEquals(PhotonNetwork.GetPhotonView(Photon.ViewID), Photon)
            )
                throw new InvalidOperationException(
                    "Generated RPC replay requires every synchronized PhotonView registration.");
            if (!Seen.Add(Photon.ViewID))
                throw new InvalidOperationException(
                    $"Generated RPC replay contains duplicate PhotonView {Photon.ViewID}.");
            ViewIds[Index] = Photon.ViewID;
        }
        return ViewIds;
    }

    /// <summary>
    /// Keeps the input order and drops actors no longer in the room.
    /// </summary>
    private static int[] CurrentActors(Room CurrentRoom, int[] Actors)
    {
        var Current = new List<int>(Actors.Length);
        foreach (var Actor in Actors)
            if (CurrentRoom.Players.ContainsKey(Actor))
                Current.Add(Actor);
        return [.. Current];
    }

    /// <summary>
    /// Batch 0 waits on the members of the initial generation cohort still present, in cohort
    /// order; every other batch waits on all current positive actors, sorted ascending, and throws
    /// if there are none.
    /// </summary>
    private int[] CaptureRequiredActors(Room CurrentRoom, int Index)
    {
        if (
            Index == 0
            && Run.InitialGenerationCohort is { } Cohort
        )
        {
            var Actors = new List<int>(Cohort.Count);
            for (var Position = 0; Position < Cohort.Count; Position++)
            {
                var Actor = Cohort.ActorAt(Position);
                if (CurrentRoom.Players.ContainsKey(Actor))
                    Actors.Add(Actor);
            }
            return [.. Actors];
        }
        var Required = new List<int>(CurrentRoom.Players.Count);
        foreach (var ActorNumber in CurrentRoom.Players.Keys)
            if (ActorNumber > 0)
                Required.Add(ActorNumber);
        Required.Sort();
        if (Required.Count == 0)
            throw new InvalidOperationException(
                "Generated RPC replay requires at least one Photon actor.");
        return [.. Required];
    }

    private static bool TrueSingleActorRoom(Room CurrentRoom) =>
        CurrentRoom.Players.Count == 1;

    /// <summary>
    /// Turns an actor's readiness property into a snapshot. Null or an empty array is absent, and
    /// so is a different generation epoch, checked before the full shape so readiness left from
    /// another generation does not throw. Otherwise protocol, layout and entries must match, with
    /// indices strictly ascending inside the slot range and 32-byte hashes.
    /// </summary>
    private ReadinessSnapshot ParseReadiness(object? Value)
    {
        ReadinessSnapshot Invalid(string Failure)
        {
            return new ReadinessSnapshot(
                Value,
                PropertyState.Invalid,
                [],
                [],
                Failure);
        }

        if (Value is not null and not object[] { Length: 0 })
        {
            if (
                Value is object[] { Length: > 1 } Envelope
                && Envelope[1] is string Epoch
                && Epoch != Run.GenerationEpoch
            )
                return new ReadinessSnapshot(
                    Value,
                    PropertyState.Absent,
                    [],
                    [],
                    null);
            if (
                Value is not object[] { Length: 4 } Envelope4
                || Envelope4[0] is not string Protocol || Protocol != ReadinessProtocol
                || Envelope4[1] is not string EpochValue
                || Envelope4[2] is not int Layout
                || Envelope4[3] is not object[] Entries || Entries.Length > NavigationRoles.MaximumOrdinarySegments
            )
                return Invalid("Generated RPC readiness is malformed.");
            if (EpochValue != Run.GenerationEpoch)
                return new ReadinessSnapshot(
                    Value,
                    PropertyState.Absent,
                    [],
                    [],
                    null);
            if (Layout != Run.LayoutRevision)
                return Invalid("Generated RPC readiness has a different layout revision.");
            var Indices = new int[Entries.Length];
            var Hashes = new byte[Entries.Length][];
            var Previous = -1;
            for (var Position = 0; Position < Entries.Length; Position++)
            {
                if (
                    Entries[Position] is not object[] { Length: 2 } Entry
                    || Entry[0] is not int Index || Index <= Previous || Index < 0
                        || Index >= Run.Slots.Length
                    || Entry[1] is not byte[] Hash || Hash.Length != 32
                )
                    return Invalid("Generated RPC readiness entries are malformed.");
                Previous = Index;
                Indices[Position] = Index;
                // Hashes are copied so later changes to the received arrays cannot alter the
                // snapshot.
                Hashes[Position] = (byte[])Hash.Clone();
            }
            return new ReadinessSnapshot(
                Value,
                PropertyState.Valid,
                Indices,
                Hashes,
                null);
        }
        return new ReadinessSnapshot(
            Value,
            PropertyState.Absent,
            [],
            [],
            null);
    }

    /// <summary>
    /// Validates a catalog property for RequiredIndex and, when RequiredHash is not null, for that
    /// hash. Null or empty is absent, as is a different generation epoch. A value reference-equal
    /// to the one last parsed for the index reuses the cached result. Otherwise every field is
    /// type- and range-checked, the serialized size must not exceed the declared maximum, and that
    /// maximum must equal any byte charge already held.
    /// </summary>
    private PropertyState ReadCatalogProperty(
        object? Value,
        int RequiredIndex,
        byte[]? RequiredHash,
        out PublishedCatalog? Published,
        out string? Failure)
    {
        Published = null;
        Failure = null;

        if (Value is not null and not object[] { Length: 0 })
        {
            if (
                Value is object[] { Length: > 1 } Envelope
                && Envelope[1] is string Epoch
                && Epoch != Run.GenerationEpoch
            )
                return PropertyState.Absent;
            // The reservation that caches the parse is looked up in the batch, then future, then
            // prepared maps.
            CatalogReservation? Reservation;
            if (Batches.TryGetValue(RequiredIndex, out ReplayBatch? Batch))
                Reservation = Batch;
            else
                Reservation = FutureCatalogs.TryGetValue(RequiredIndex, out FutureCatalog? Future)
                    ? Future
                    : PreparedCatalogReservations.TryGetValue(
                        RequiredIndex,
                        out CatalogReservation? Prepared)
                        ? Prepared
                        : null;
            var Cached = Reservation?.Published;
            if (Cached is not null && ReferenceEquals(Value, Cached.SourceVersion))
            {
                if (RequiredHash is not null && !DeterministicObjectIdentity.SameHash(
                        Cached.Hash,
                        RequiredHash))
                {
                    Failure = "Generated RPC catalog belongs to a different map batch.";
                    return PropertyState.Invalid;
                }
                Published = Cached;
                return PropertyState.Valid;
            }
            // Beyond types and ranges, the Beehive owner must be zero when there is no Beehive
            // initialization, and the payload's Beehive replay kind must agree with the flag.
            if (
                Value is not object[] { Length: 12 } Editable
                || Editable[0] is not string Protocol || Protocol != CatalogProtocol
                || Editable[1] is not string PropertyEpoch
                || Editable[2] is not int Layout
                || Editable[3] is not int Index
                || Editable[4] is not byte[] Hash || Hash.Length != 32
                || Editable[5] is not int InitializationActor
                || InitializationActor <= 0
                || Editable[6] is not bool HasBeehiveInitialization
                || Editable[7] is not int BeehiveEffectOwnerActor
                || BeehiveEffectOwnerActor < 0
                || !HasBeehiveInitialization && BeehiveEffectOwnerActor != 0
                || Editable[11] is not int MaximumCatalogBytes
                || MaximumCatalogBytes <= 0
                || MaximumCatalogBytes > GeneratedRpcDeferral.MaximumPropertyBytes
                || GeneratedRpcDeferral.SerializePhotonValue(Editable).Length
                    > MaximumCatalogBytes
                || Editable[8] is not byte[] Fingerprint
                || !GeneratedRpcDeferral.BatchCatalog.TryParsePropertyCalls(
                    Editable[9],
                    Fingerprint,
                    InitializationActor,
                    HasBeehiveInitialization,
                    BeehiveEffectOwnerActor,
                    out var Catalog)
                || Catalog.HasKind(GeneratedRpcDeferral.ReplayKind.Beehive)
                    != HasBeehiveInitialization
                || Editable[10] is not int[] Delivered
                || Delivered.Length > GeneratedRpcDeferral.MaximumReplayActors
            )
            {
                Failure = "Generated RPC catalog is malformed.";
                return PropertyState.Invalid;
            }
            if (
                PropertyEpoch != Run.GenerationEpoch
                || Layout != Run.LayoutRevision
                || Index != RequiredIndex
                || RequiredHash is not null
                    && !DeterministicObjectIdentity.SameHash(Hash, RequiredHash)
            )
            {
                Failure = "Generated RPC catalog belongs to a different map batch.";
                return PropertyState.Invalid;
            }
            // Delivered actors must be positive and strictly ascending: [2, 5, 9] passes, while
            // [2, 2] or [0, 3] fails.
            for (var ActorIndex = 0;
                ActorIndex < Delivered.Length;
                ActorIndex++)
                if (
                    Delivered[ActorIndex] <= 0
                    || ActorIndex > 0
                        && Delivered[ActorIndex - 1] >= Delivered[ActorIndex]
                )
                {
                    Failure = "Generated RPC catalog delivery actors are malformed.";
                    return PropertyState.Invalid;
                }
            // A pending clear also fixes the size, so a catalog republished at the same index must
            // declare the same capacity.
            var ExistingBytes = Reservation?.ReservedBytes
                ?? (CatalogClears.TryGetValue(RequiredIndex, out CatalogClear? Clear)
                    ? Clear.RetainedBytes
                    : 0);
            if (
                ExistingBytes is not 0
                && MaximumCatalogBytes != ExistingBytes
            )
            {
                Failure = "Generated replay capacity changed during one source lifetime.";
                return PropertyState.Invalid;
            }
            Published = new PublishedCatalog(
                Value,
                Hash,
                Catalog,
                Delivered,
                MaximumCatalogBytes);
            // Storing the parse lets the next read of the same property object skip validation.
            if (Reservation is not null)
                Reservation.Published = Published;
            return PropertyState.Valid;
        }
        return PropertyState.Absent;
    }

    /// <summary>
    /// Absent covers missing, empty and other-generation values; callers treat Invalid as an error.
    /// </summary>
    internal enum PropertyState
    {
        Absent,
        Valid,
        Invalid,
    }

    /// <summary>
    /// Result of one catalog parse, tied to the exact property object it came from; the hash and
    /// delivered arrays are copied.
    /// </summary>
    private sealed class PublishedCatalog(
        object SourceVersion,
        byte[] Hash,
        GeneratedRpcDeferral.BatchCatalog Catalog,
        int[] Delivered,
        int MaximumCatalogBytes)
    {
        internal object SourceVersion { get; } = SourceVersion;
        internal byte[] Hash { get; } = (byte[])Hash.Clone();
        internal GeneratedRpcDeferral.BatchCatalog Catalog { get; } = Catalog;
        internal int[] Delivered { get; } = (int[])Delivered.Clone();
        internal int MaximumCatalogBytes { get; } = MaximumCatalogBytes;
    }

    /// <summary>
    /// Byte charge for one catalog index; Published caches the latest parse that matched it.
    /// </summary>
    private class CatalogReservation(
        int ReservedBytes,
        PublishedCatalog? Published = null)
    {
        internal int ReservedBytes { get; } = ReservedBytes;
        internal PublishedCatalog? Published { get; set; } = Published;
    }

    /// <summary>
    /// Facts fixed at registration that every later state of the batch keeps.
    /// </summary>
    private abstract class ReplayBatch(
        int Index,
        byte[] ViewPathHash,
        int[] RequiredActors,
        int[] ViewIds,
        GeneratedRpcDeferral.BatchCatalog Seed,
        int ReservedBytes) : CatalogReservation(ReservedBytes)
    {
        internal int Index { get; } = Index;
        internal byte[] ViewPathHash { get; } = ViewPathHash;
        internal int[] RequiredActors { get; } = RequiredActors;
        internal int[] ViewIds { get; } = ViewIds;
        internal GeneratedRpcDeferral.BatchCatalog Seed { get; } = Seed;
    }

    private sealed class WaitingReplayBatch(
        int Index,
        byte[] ViewPathHash,
        int[] RequiredActors,
        int[] ViewIds,
        GeneratedRpcDeferral.BatchCatalog Seed,
        GeneratedRpcDeferral.BatchCatalog LocalCatalog,
        int ReservedBytes) : ReplayBatch(
        Index,
        ViewPathHash,
        RequiredActors,
        ViewIds,
        Seed,
        ReservedBytes)
    {
        internal GeneratedRpcDeferral.BatchCatalog LocalCatalog { get; } = LocalCatalog;
    }

    /// <summary>
    /// Non-master state of a batch; the catalog fields cache the last parse of the master's
    /// property together with the object and revision it came from.
    /// </summary>
    private sealed class RemoteReplayBatch : ReplayBatch
    {
        internal RemoteReplayBatch(ReplayBatch Batch) : base(
            Batch.Index,
            Batch.ViewPathHash,
            Batch.RequiredActors,
            Batch.ViewIds,
            Batch.Seed,
            Batch.ReservedBytes) =>
            Published = Batch.Published;

        internal object? CatalogSource { get; set; }
        internal PropertyState CatalogState { get; set; }
        /// <summary>
        /// -1 differs from every valid revision, so the first check always parses the property.
        /// </summary>
        internal int CatalogRevision { get; set; } = -1;
        internal bool HasCalls { get; set; }
        internal int[] DeliveredActors { get; set; } = [];
        internal string? Failure { get; set; }
    }

    private sealed class MasterReplayBatch : ReplayBatch
    {
        /// <summary>
        /// Promotion from a waiting batch starts unconfirmed, with no property value and nothing
        /// delivered.
        /// </summary>
        internal MasterReplayBatch(WaitingReplayBatch Waiting, GeneratedRpcDeferral.BatchCatalog Catalog) : base(Waiting.Index, Waiting.ViewPathHash, Waiting.RequiredActors, Waiting.ViewIds, Waiting.Seed, Waiting.ReservedBytes)
        {
            this.Catalog = Catalog;
            Published = Waiting.Published;
        }

        /// <summary>
        /// Recovery constructor: starts confirmed with the room's current value and the delivered
        /// actors still present.
        /// </summary>
        internal MasterReplayBatch(
            int Index,
            byte[] ViewPathHash,
            int[] ViewIds,
            GeneratedRpcDeferral.BatchCatalog Seed,
            GeneratedRpcDeferral.BatchCatalog Catalog,
            int[] RequiredActors,
            int[] DeliveredActors,
            object[] PropertyValue,
            int ReservedBytes) : base(
            Index,
            ViewPathHash,
            RequiredActors,
            ViewIds,
            Seed,
            ReservedBytes)
        {
            this.Catalog = Catalog;
            this.PropertyValue = PropertyValue;
            PropertyConfirmed = true;
            foreach (var Actor in DeliveredActors)
                _ = this.DeliveredActors.Add(Actor);
        }

        internal GeneratedRpcDeferral.BatchCatalog Catalog { get; set; }
        internal HashSet<int> DeliveredActors { get; set; } = [];
        internal object[]? PropertyValue { get; set; }
        /// <summary>
        /// ExpectedRevision and PendingRevision are -1 whenever no catalog write is in flight.
        /// </summary>
        internal int ExpectedRevision { get; set; } = -1;
        internal int PendingRevision { get; set; } = -1;
        /// <summary>
        /// CatalogMutationRevision counts local catalog changes, ConfirmedCatalogMutationRevision
        /// is the highest one seen in the room, and PendingCatalogMutationRevision is the one
        /// carried by the write in flight.
        /// </summary>
        internal int CatalogMutationRevision { get; set; }
        internal int ConfirmedCatalogMutationRevision { get; set; }
        internal int PendingCatalogMutationRevision { get; set; }
        internal bool PropertyConfirmed { get; set; }
    }

    /// <summary>
    /// Pending removal of a catalog; RetainedBytes is released when the room shows the property
    /// empty, and the revisions track the master's in-flight clear write.
    /// </summary>
    private sealed class CatalogClear(int RetainedBytes)
    {
        internal int RetainedBytes { get; } = RetainedBytes;
        internal int ExpectedRevision { get; set; } = -1;
        internal int PendingRevision { get; set; } = -1;
    }

    /// <summary>
    /// Owner actors recorded when charged, checked again when RegisterBatch adopts the reservation.
    /// </summary>
    private sealed class FutureCatalog(
        int ReservedBytes,
        int InitializationActor,
        int BeehiveEffectOwnerActor,
        PublishedCatalog? Published = null) : CatalogReservation(ReservedBytes, Published)
    {
        internal int InitializationActor { get; } = InitializationActor;
        internal int BeehiveEffectOwnerActor { get; } = BeehiveEffectOwnerActor;
    }

    /// <summary>
    /// Parsed readiness for one property object; Indices ascend and Hashes align with them by
    /// position.
    /// </summary>
    private sealed class ReadinessSnapshot(
        object? Source,
        PropertyState State,
        int[] Indices,
        byte[][] Hashes,
        string? Failure)
    {
        internal object? Source { get; } = Source;
        internal PropertyState State { get; } = State;
        internal int[] Indices { get; } = Indices;
        internal byte[][] Hashes { get; } = Hashes;
        internal string? Failure { get; } = Failure;
    }
}
