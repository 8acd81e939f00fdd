/*
 * Holds back PhotonView RPCs sent from generated objects until their object batch is synchronized,
 * then either replays them, turns them into a fingerprinted catalog for peers, or drops them.
 * Harmony prefixes on both PhotonView.RPC overloads call Defer, which records calls from pending
 * views into a bounded static list and skips the real send. SealBatch, CompleteBatch,
 * SnapshotBatch and DiscardBatch take or copy the entries under a batch's roots. Peers check
 * received catalogs with TryParsePropertyCalls and replay them per actor. Per-component replay
 * records and further prefixes on Beehive, TrackableNetworkObject and FakeItemSticky keep one-shot
 * initialization from running while roots are pending. All of this state is static, and Reset
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace JALLETIX.Library
{
    // The game has a global Player too; here Player is always Photon's.
    using Player = Photon.Realtime.Player;

    /// <summary>Owns generated PhotonView RPCs until their synchronized object-batch initialization.</summary>
    internal static class GeneratedRpcDeferral
    {
        /// <summary>
        /// Enum values in declared order. MaximumBatchCatalog walks them so each view gets its
        /// worst-case facts in a fixed order.
        /// </summary>
        private static readonly ReplayKind[] ReplayKinds = (ReplayKind[])Enum.GetValues(typeof(ReplayKind));
        /// <summary>
        /// Both protocol instances are kept. SerializePhotonValue and DeserializePhotonValue pick
        /// one per call from the client's configured serialization protocol.
        /// </summary>
        private static readonly IProtocol Photon16 = new Protocol16();
        private static readonly IProtocol Photon18 = new Protocol18();
        /// <summary>
        /// Union of transforms whose descendants' RPCs are captured. ReserveRoots adds to it, and
        /// ReleaseBatch removes the roots a batch covers.
        /// </summary>
        private static NativeFeatureGeneration.FeatureRoots PendingRoots = NativeFeatureGeneration.FeatureRoots.Empty;
        /// <summary>
        /// Ceiling of 32767 serialized bytes. It applies to a whole catalog in the BatchCatalog
        /// constructor and to each parsed payload.
        /// </summary>
        internal const int MaximumPropertyBytes = 32768 - 1;
        internal const int MaximumRetainedCatalogBytes = 256 * 1024;
        internal const int MaximumReplayActors = 255;
        /// <summary>
        /// Caps the captured list, a parsed catalog and a grown catalog at 256 calls.
        /// MaximumBatchCatalog also uses it to place its probe view IDs in the top 256 slots of the
        /// view-ID range.
        /// </summary>
        private const int MaximumDeferredRpcs = 256;
        /// <summary>
        /// Room kept free for the outer catalog array and header fields. Defer limits the running
        /// total of per-call sizes to 32767 - 1024 = 31743 bytes.
        /// </summary>
        private const int CatalogEnvelopeReserveBytes = 1024;
        private const string InstanceIdMethod = "SetInstanceIDRPC";
        private const string BridgeCapacityMethod = "SyncHoldsPeopleRPC";
        private const string MobStateMethod = "RPC_SyncMobState";

        /// <summary>
        /// These byte values are written into each catalog entry and fingerprinted. Renumbering
        /// them changes hashes and how remote catalogs parse.
        /// </summary>
        internal enum RecipientKind : byte { All = 0, Others = 1, MasterClient = 2, AllViaServer = 3, Player = 4 }
        /// <summary>
        /// Order matters: IncludesLocalFacts treats values up to BreakableBridge as the
        /// initialization facts. MobState is the only kind left out of ImmutableFingerprint.
        /// </summary>
        internal enum ReplayKind : byte { Beehive = 0, Trackable = 1, BreakableBridge = 2, MobState = 3 }
        /// <summary>
        /// Catalog keeps the captured call for replay. Suppress swallows the send without recording
        /// it.
        /// </summary>
        private enum ReplayDisposition : byte { Catalog = 0, Suppress = 1 }

        /// <summary>
        /// Compares by reference and hashes with the runtime identity hash, so lookups never go
        /// through an Equals or GetHashCode override on the key type.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            internal static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();
            public bool Equals(T Left, T Right) { return ReferenceEquals(Left, Right); }
            public int GetHashCode(T Value) { return RuntimeHelpers.GetHashCode(Value); }
        }

        /// <summary>
        /// Handle returned by ReserveRoots. Defer drops calls while it reports cancellation, either
        /// because Reset forced it or because the supplied callback returns true.
        /// </summary>
        private sealed class RootReservation : IDisposable
        {
            private readonly Func<bool> CancellationRequested;
            private bool CancellationForced;
            internal RootReservation(NativeFeatureGeneration.FeatureRoots ReservedRoots, Func<bool> IsCancellationRequested)
            { Roots = ReservedRoots; CancellationRequested = IsCancellationRequested; }
            internal NativeFeatureGeneration.FeatureRoots Roots { get; }
            internal bool Cancelled { get { return CancellationForced || CancellationRequested(); } }
            internal void Cancel() { CancellationForced = true; }
            /// <summary>
            /// Clears ActiveRoots only if it still points here, so disposing an old reservation
            /// cannot clear a newer one. The reserved roots stay in PendingRoots until ReleaseBatch
            /// or Reset removes them.
            /// </summary>
            public void Dispose() { if (ReferenceEquals(ActiveRoots, this)) ActiveRoots = null; }
        }

        /// <summary>
        /// One captured call with its parameters already serialized. Run identity, generation epoch
        /// and layout revision are copied at capture, so RequireReplayable can later check the same
        /// run still owns the callback.
        /// </summary>
        private sealed class DeferredRpc
        {
            internal DeferredRpc(PhotonView View, Transform Root, string Method, RecipientKind Recipient,
                int SenderActor, int TargetActor, ReplayKind Kind, byte[] ParameterPayload, int CatalogBytes,
                Room Room, MapRun Run)
            {
                this.View = View; this.Root = Root; this.Method = Method; this.Recipient = Recipient;
                this.SenderActor = SenderActor; this.TargetActor = TargetActor; this.Kind = Kind;
                this.ParameterPayload = ParameterPayload; this.CatalogBytes = CatalogBytes;
                this.Room = Room; this.Run = Run; RunIdentity = Run.Identity;
                GenerationEpoch = Run.GenerationEpoch; LayoutRevision = Run.LayoutRevision;
            }
            internal PhotonView View { get; }
            internal Transform Root { get; }
            internal string Method { get; }
            internal RecipientKind Recipient { get; }
            internal int SenderActor { get; }
            internal int TargetActor { get; }
            internal ReplayKind Kind { get; }
            internal byte[] ParameterPayload { get; }
            internal int CatalogBytes { get; }
            internal Room Room { get; }
            internal MapRun Run { get; }
            internal long RunIdentity { get; }
            internal string GenerationEpoch { get; }
            internal int LayoutRevision { get; }
            /// <summary>
            /// Reads View.ViewID when sealing rather than at capture. A batch-origin clone can be
            /// captured while its ID is still 0.
            /// </summary>
            internal CatalogCall ToCatalogCall()
            { return new CatalogCall(View.ViewID, Method, Recipient, SenderActor, TargetActor, Kind, ParameterPayload); }
            /// <summary>
            /// Deserializes a fresh parameter array and sends the original RPC. CompleteBatch calls
            /// this with Replaying set, so the RPC prefixes let the send through instead of
            /// capturing it again.
            /// </summary>
            internal void ReplayOriginal()
            {
                object[] Parameters = DeserializeParameters(ParameterPayload);
                switch (Recipient)
                {
                    case RecipientKind.All: View.RPC(Method, RpcTarget.All, Parameters); break;
                    case RecipientKind.Others: View.RPC(Method, RpcTarget.Others, Parameters); break;
                    case RecipientKind.MasterClient: View.RPC(Method, RpcTarget.MasterClient, Parameters); break;
                    case RecipientKind.AllViaServer: View.RPC(Method, RpcTarget.AllViaServer, Parameters); break;
                    // The target is looked up again by actor number in the current room. If that
                    // player has left, the call is silently skipped.
                    case RecipientKind.Player:
                        Room CurrentRoom = PhotonNetwork.CurrentRoom;
                        Player CurrentTarget;
                        if (CurrentRoom != null && CurrentRoom.Players.TryGetValue(TargetActor, out CurrentTarget))
                            View.RPC(Method, CurrentTarget, Parameters);
                        break;
                    default: throw new InvalidOperationException("A generated RPC has an unsupported recipient kind.");
                }
            }
        }

        /// <summary>
        /// Per-component record, keyed by a Beehive or TrackableNetworkObject, of the first
        /// SetInstanceIDRPC values applied to it, plus one-shot flags that let completion callbacks
        /// fire once per registration.
        /// </summary>
        private sealed class GeneratedReplayApplication
        {
            private int InstanceId;
            private int MaximumInstanceId;
            private bool SpawnTracker;
            private bool Applied;
            private bool BeehiveCompleted;
            private bool BeehiveProjected;
            private bool TrackableCreated;
            internal GeneratedReplayApplication(GeneratedBatchKey BatchIndex, PhotonView View)
            { this.BatchIndex = BatchIndex; this.View = View; }
            internal GeneratedBatchKey BatchIndex { get; }
            internal PhotonView View { get; }
            internal bool ReplayApplied { get { return Applied; } }
            /// <summary>
            /// Returns true only on the first call. Later calls return false, so the guarded
            /// OnInstanceDataSet runs once per record.
            /// </summary>
            internal bool TryTakeBeehiveProjected()
            {
                if (BeehiveProjected) return false;
                BeehiveProjected = true;
                return true;
            }
            internal bool TryTakeBeehiveCompleted()
            {
                if (BeehiveCompleted) return false;
                BeehiveCompleted = true;
                return true;
            }
            internal bool TryTakeTrackableCreated()
            {
                if (TrackableCreated) return false;
                TrackableCreated = true;
                return true;
            }
            /// <summary>
            /// The first call stores the values and returns false. Later calls return true only for
            /// identical values. Example: (5, 9, true) is stored; a second (5, 9, true) returns
            /// true; (5, 10, true) returns false and the stored values stay (5, 9, true).
            /// </summary>
            internal bool IsRepeated(int InstanceId, int MaximumInstanceId, bool SpawnTracker)
            {
                if (!Applied)
                {
                    this.InstanceId = InstanceId;
                    this.MaximumInstanceId = MaximumInstanceId;
                    this.SpawnTracker = SpawnTracker;
                    Applied = true;
                    return false;
                }
                return this.InstanceId == InstanceId &&
                    this.MaximumInstanceId == MaximumInstanceId && this.SpawnTracker == SpawnTracker;
            }
        }

        /// <summary>
        /// One replayable fact. PropertyValue is the six-element array [ViewId, Method, recipient
        /// byte, sender, target, payload] that catalogs hash. Kind is not in it and is derived
        /// again from Method and parameters when parsing.
        /// </summary>
        internal sealed class CatalogCall
        {
            internal CatalogCall(int ViewId, string Method, RecipientKind Recipient, int SenderActor,
                int TargetActor, ReplayKind Kind, byte[] ParameterPayload)
            {
                this.ViewId = ViewId; this.Method = Method; this.Recipient = Recipient;
                this.SenderActor = SenderActor; this.TargetActor = TargetActor; this.Kind = Kind;
                this.ParameterPayload = ParameterPayload;
                PropertyValue = new object[] { ViewId, Method, (byte)Recipient, SenderActor, TargetActor, ParameterPayload };
            }
            internal int ViewId { get; }
            internal string Method { get; }
            internal RecipientKind Recipient { get; }
            internal int SenderActor { get; }
            internal int TargetActor { get; }
            internal ReplayKind Kind { get; }
            internal byte[] ParameterPayload { get; }
            internal object[] PropertyValue { get; }
            /// <summary>
            /// Reports whether an actor would have received the original call. MasterClient uses
            /// the master recorded at capture, not the current master.
            /// </summary>
            internal bool IncludesActor(int Actor)
            {
                switch (Recipient)
                {
                    case RecipientKind.All:
                    case RecipientKind.AllViaServer: return true;
                    case RecipientKind.Others: return Actor != SenderActor;
                    case RecipientKind.MasterClient:
                    case RecipientKind.Player: return Actor == TargetActor;
                    default: throw new InvalidOperationException("A generated RPC has an unsupported recipient kind.");
                }
            }
            /// <summary>
            /// Sends the call only to Target. A missing view is skipped when its ID is in
            /// RetiredViewIds and throws otherwise. A view whose components no longer match the
            /// kind throws before anything is sent.
            /// </summary>
            internal void Replay(Player Target, ISet<int> RetiredViewIds)
            {
                PhotonView Bound = PhotonNetwork.GetPhotonView(ViewId);
                if (!Bound)
                {
                    if (RetiredViewIds.Contains(ViewId)) return;
                    throw new InvalidOperationException("Generated PhotonView " + ViewId + " was unavailable for RPC '" + Method + "'.");
                }
                object[] Parameters = DeserializeParameters(ParameterPayload);
                if (!GeneratedRpcDeferral.MatchesReplayComponent(Bound, Kind))
                    throw new InvalidOperationException("Generated PhotonView " + ViewId + " no longer matches RPC '" + Method + "'.");
                Bound.RPC(Method, Target, Parameters);
            }
        }

        /// <summary>
        /// Immutable. WithMobState and WithBeehiveEffectOwner return new instances with recomputed
        /// fingerprints.
        /// </summary>
        internal sealed class BatchCatalog
        {
            private readonly CatalogCall[] Calls;
            private readonly object[] PropertyCalls;
            private BatchCatalog(CatalogCall[] Calls, int InitializationActor = 0, bool HasBeehiveInitialization = false,
                int BeehiveEffectOwnerActor = 0)
            {
                this.Calls = Calls;
                this.InitializationActor = InitializationActor;
                // Any Beehive call forces the Beehive flag on, whatever the caller passed. A
                // nonzero effect owner then requires that flag.
                this.HasBeehiveInitialization = HasBeehiveInitialization || HasKind(ReplayKind.Beehive);
                if (!this.HasBeehiveInitialization && BeehiveEffectOwnerActor != 0)
                    throw new InvalidOperationException("A catalog without Beehive initialization has a Beehive effect owner.");
                this.BeehiveEffectOwnerActor = BeehiveEffectOwnerActor;
                PropertyCalls = new object[Calls.Length];
                for (int Index = 0; Index < Calls.Length; Index++) PropertyCalls[Index] = Calls[Index].PropertyValue;
                // The four-element array [initialization actor, Beehive flag, effect owner, calls]
                // is size-checked and hashed into Fingerprint. TryParsePropertyCalls rebuilds it
                // from received fields and compares the hashes.
                byte[] Value = SerializePhotonValue(new object[] { InitializationActor, this.HasBeehiveInitialization, BeehiveEffectOwnerActor, PropertyCalls });
                int Length = Value.Length;
                if (Length > MaximumPropertyBytes)
                    throw new InvalidOperationException("Generated RPC catalog contains " + Length + " bytes; the maximum is " + MaximumPropertyBytes + ".");
                using (var Hash = System.Security.Cryptography.SHA256.Create())
                {
                    Fingerprint = Hash.ComputeHash(Value);
                    // The immutable hash leaves out MobState calls and the effect owner. Catalogs
                    // that differ only in mob state or effect owner therefore share
                    // ImmutableFingerprint.
                    var ImmutableCalls = new List<object>(Calls.Length);
                    foreach (CatalogCall Call in Calls)
                        if (Call.Kind != ReplayKind.MobState) ImmutableCalls.Add(Call.PropertyValue);
                    ImmutableFingerprint = Hash.ComputeHash(SerializePhotonValue(new object[] { InitializationActor,
                        this.HasBeehiveInitialization, ImmutableCalls.ToArray() }));
                }
            }
            /// <summary>
            /// Rejects more than one call per (view, kind) pair. WithMobState and
            /// WithBeehiveEffectOwner skip this check because they either replace an entry or add a
            /// MobState entry only when that view has none.
            /// </summary>
            internal static BatchCatalog Create(CatalogCall[] Calls, int InitializationActor = 0,
                bool HasBeehiveInitialization = false, int BeehiveEffectOwnerActor = 0)
            {
                if (!HasUniqueReplayFacts(Calls))
                    throw new InvalidOperationException("A generated RPC catalog contains multiple values for one replay fact.");
                return new BatchCatalog(Calls, InitializationActor, HasBeehiveInitialization, BeehiveEffectOwnerActor);
            }
            internal bool HasCalls { get { return Calls.Length != 0; } }
            internal object[] PropertyValue { get { return PropertyCalls; } }
            internal int InitializationActor { get; }
            internal bool HasBeehiveInitialization { get; }
            internal int BeehiveEffectOwnerActor { get; }
            /// <summary>
            /// Changes Fingerprint but not ImmutableFingerprint. It throws for a nonzero actor when
            /// the catalog has no Beehive initialization.
            /// </summary>
            internal BatchCatalog WithBeehiveEffectOwner(int Actor)
            {
                return new BatchCatalog(Calls, InitializationActor, HasBeehiveInitialization, Actor);
            }
            internal bool HasKind(ReplayKind Kind)
            {
                foreach (CatalogCall Call in Calls) if (Call.Kind == Kind) return true;
                return false;
            }
            internal bool HasFact(int ViewId, ReplayKind Kind)
            {
                foreach (CatalogCall Call in Calls) if (Call.ViewId == ViewId && Call.Kind == Kind) return true;
                return false;
            }
            internal byte[] Fingerprint { get; }
            internal byte[] ImmutableFingerprint { get; }
            /// <summary>
            /// Every candidate fact's view must be in RegisteredViewIds. MobState facts are never
            /// matched, and the other kinds are matched only when master initialization facts are
            /// required. Each matched fact needs an equal local fact in this catalog. An empty
            /// candidate returns true.
            /// </summary>
            internal bool IncludesLocalFacts(BatchCatalog Candidate, bool RequireMasterInitializationFacts,
                int[] RegisteredViewIds)
            {
                foreach (CatalogCall Fact in Candidate.Calls)
                {
                    if (Array.IndexOf(RegisteredViewIds, Fact.ViewId) < 0) return false;
                    if (Fact.Kind == ReplayKind.MobState ||
                        (!RequireMasterInitializationFacts && Fact.Kind <= ReplayKind.BreakableBridge))
                        continue;
                    bool Found = false;
                    foreach (CatalogCall Call in Calls)
                    {
                        if (!SameLocalFact(Call, Fact)) continue;
                        Found = true;
                        break;
                    }
                    if (!Found) return false;
                }
                return true;
            }
            /// <summary>
            /// Both catalogs must reference only registered views. Then only their immutable hashes
            /// are compared, so mob state and effect owner may differ.
            /// </summary>
            internal bool PreservesImmutableFacts(BatchCatalog Seed, int[] RegisteredViewIds)
            {
                foreach (CatalogCall Fact in Calls)
                    if (Array.IndexOf(RegisteredViewIds, Fact.ViewId) < 0) return false;
                foreach (CatalogCall Fact in Seed.Calls)
                    if (Array.IndexOf(RegisteredViewIds, Fact.ViewId) < 0) return false;
                return DeterministicObjectIdentity.SameHash(ImmutableFingerprint, Seed.ImmutableFingerprint);
            }
            /// <summary>
            /// Overlays each local MobState fact onto this catalog through WithMobState, replacing
            /// or appending by view. A fact whose payload is not exactly one int throws.
            /// </summary>
            internal BatchCatalog WithLocalMobFacts(BatchCatalog Local)
            {
                BatchCatalog Merged = this;
                foreach (CatalogCall Fact in Local.Calls)
                {
                    if (Fact.Kind != ReplayKind.MobState) continue;
                    object[] Parameters = DeserializeParameters(Fact.ParameterPayload);
                    int State;
                    if (Parameters == null || Parameters.Length != 1 || !(Parameters[0] is int))
                        throw new InvalidOperationException("A local generated Mob replay fact is malformed.");
                    State = (int)Parameters[0];
                    Merged = Merged.WithMobState(Fact.ViewId, Fact.SenderActor, State);
                }
                return Merged;
            }
            /// <summary>
            /// For broadcast recipients the sender does not change who receives the call, so sender
            /// is compared only for Others, MasterClient and Player. Payloads must match byte for
            /// byte.
            /// </summary>
            private static bool SameLocalFact(CatalogCall Left, CatalogCall Right)
            {
                return Left.ViewId == Right.ViewId && Left.Kind == Right.Kind &&
                    string.Equals(Left.Method, Right.Method, StringComparison.Ordinal) &&
                    Left.Recipient == Right.Recipient &&
                    (Left.Recipient == RecipientKind.All || Left.Recipient == RecipientKind.AllViaServer ||
                        Left.SenderActor == Right.SenderActor) && Left.TargetActor == Right.TargetActor &&
                    Left.ParameterPayload.AsSpan().SequenceEqual(Right.ParameterPayload);
            }
            /// <summary>
            /// Returns this unchanged when the view already has this sender and state. Otherwise it
            /// replaces that view's MobState entry in place, or appends one if none exists.
            /// Appending past 256 calls throws.
            /// </summary>
            internal BatchCatalog WithMobState(int ViewId, int SenderActor, int State)
            {
                byte[] StatePayload = SerializePhotonValue(new object[] { State });
                for (int Index = 0; Index < Calls.Length; Index++)
                {
                    CatalogCall Fact = Calls[Index];
                    if (Fact.ViewId != ViewId || Fact.Kind != ReplayKind.MobState) continue;
                    if (Fact.SenderActor == SenderActor && Fact.ParameterPayload.AsSpan().SequenceEqual(StatePayload)) return this;
                    CatalogCall[] Updated = (CatalogCall[])Calls.Clone();
                    Updated[Index] = new CatalogCall(ViewId, MobStateMethod, RecipientKind.Others,
                        SenderActor, 0, ReplayKind.MobState, StatePayload);
                    return new BatchCatalog(Updated, InitializationActor, HasBeehiveInitialization, BeehiveEffectOwnerActor);
                }
                if (Calls.Length >= MaximumDeferredRpcs)
                    throw new InvalidOperationException("Generated PhotonView RPC count exceeds " + MaximumDeferredRpcs + ".");
                CatalogCall[] Extended = new CatalogCall[Calls.Length + 1];
                Array.Copy(Calls, Extended, Calls.Length);
                Extended[Calls.Length] = new CatalogCall(ViewId, MobStateMethod, RecipientKind.Others,
                    SenderActor, 0, ReplayKind.MobState, StatePayload);
                return new BatchCatalog(Extended, InitializationActor, HasBeehiveInitialization, BeehiveEffectOwnerActor);
            }
            /// <summary>
            /// Replays only the calls the actor would have received, and only to that actor. An
            /// actor no longer in the room gets nothing. Replaying is set so the RPC prefixes send
            /// these calls instead of capturing them.
            /// </summary>
            internal void ReplayActor(MapRun Run, Room Room, int Actor, ISet<int> RetiredViewIds)
            {
                Player Target;
                if (!Room.Players.TryGetValue(Actor, out Target))
                    return;
                bool LocalClient = Actor == PhotonNetwork.LocalPlayer.ActorNumber;
                Replaying = true;
                try
                {
                    foreach (CatalogCall Call in Calls)
                    {
                        if (!Call.IncludesActor(Actor)) continue;
                        Call.Replay(Target, RetiredViewIds);
                        // Photon can run an RPC aimed at the local player immediately, so the run
                        // is checked again after each call. A replaced run stops the loop through
                        // the thrown exception.
                        if (LocalClient) RequireCurrentRun(Run);
                    }
                }
                finally { Replaying = false; }
            }
            /// <summary>
            /// Validates a received catalog before trusting any of it. The fingerprint must be 32
            /// bytes (SHA-256) and there can be at most 256 items. Each item must be six elements
            /// with a view ID in (0, MAX_VIEW_IDS), a positive sender and a zero target.
            /// </summary>
            internal static bool TryParsePropertyCalls(object Value, byte[] Fingerprint,
                int InitializationActor, bool HasBeehiveInitialization, int BeehiveEffectOwnerActor,
                out BatchCatalog Catalog)
            {
                Catalog = null;
                object[] Items = Value as object[];
                if (Fingerprint == null || Fingerprint.Length != 32 || Items == null || Items.Length > MaximumDeferredRpcs)
                    return false;
                CatalogCall[] Parsed = new CatalogCall[Items.Length];
                for (int Index = 0; Index < Items.Length; Index++)
                {
                    object[] Item = Items[Index] as object[];
                    if (Item == null || Item.Length != 6 || !(Item[0] is int) ||
                        (int)Item[0] <= 0 || (int)Item[0] >= PhotonNetwork.MAX_VIEW_IDS)
                        return false;
                    int ViewId = (int)Item[0];
                    string Method = Item[1] as string;
                    // A zero target means only the All and Others recipients can come from a peer.
                    // Player and MasterClient calls always carry a target.
                    if (Method == null || !(Item[2] is byte) || !(Item[3] is int) || (int)Item[3] <= 0 ||
                        !(Item[4] is int) || (int)Item[4] != 0)
                        return false;
                    byte[] Payload = Item[5] as byte[];
                    if (Payload == null || Payload.Length > MaximumPropertyBytes)
                        return false;
                    ReplayKind Kind;
                    // Deserialization of untrusted bytes is wrapped in try/catch, so a malformed
                    // payload makes parsing return false instead of throwing.
                    try
                    {
                        if (!TryParseReplay(Method, DeserializeParameters(Payload), out Kind))
                            return false;
                    }
                    catch { return false; }
                    RecipientKind Recipient = (RecipientKind)(byte)Item[2];
                    // Matches what RequireReplayPolicy catalogs: MobState is recorded only as
                    // Others, and every other kind only as All.
                    RecipientKind AllowedRecipient = Kind == ReplayKind.MobState
                        ? RecipientKind.Others : RecipientKind.All;
                    if (Recipient != AllowedRecipient) return false;
                    // The payload is cloned so the catalog does not share the received array.
                    Parsed[Index] = new CatalogCall(ViewId, Method, Recipient, (int)Item[3], (int)Item[4], Kind, (byte[])Payload.Clone());
                }
                if (!HasUniqueReplayFacts(Parsed)) return false;
                // The catalog is rebuilt from the parsed fields. It is accepted only if its
                // recomputed hash equals the fingerprint sent alongside it.
                BatchCatalog Candidate = new BatchCatalog(Parsed, InitializationActor, HasBeehiveInitialization, BeehiveEffectOwnerActor);
                if (!DeterministicObjectIdentity.SameHash(Candidate.Fingerprint, Fingerprint))
                    return false;
                Catalog = Candidate;
                return true;
            }
            /// <summary>
            /// True when no (view, kind) pair repeats. It returns true for an empty array.
            /// </summary>
            private static bool HasUniqueReplayFacts(CatalogCall[] Calls)
            {
                var Facts = new HashSet<(int ViewId, ReplayKind Kind)>();
                foreach (CatalogCall Call in Calls)
                    if (!Facts.Add((Call.ViewId, Call.Kind))) return false;
                return true;
            }
        }

        /// <summary>
        /// At most one reservation at a time. ReserveRoots throws while this is set.
        /// </summary>
        private static RootReservation ActiveRoots;
        /// <summary>
        /// Kept in capture order. ReleaseBatch restores this order after removing entries, so
        /// replay and catalogs follow it.
        /// </summary>
        private static readonly List<DeferredRpc> DeferredRpcs = new List<DeferredRpc>();
        private static readonly Dictionary<MonoBehaviour, GeneratedReplayApplication> ReplayApplications = new Dictionary<MonoBehaviour, GeneratedReplayApplication>(ReferenceComparer<MonoBehaviour>.Instance);
        /// <summary>
        /// Views held by HoldRegisteredBatch and not yet released. Defer captures RPCs from these
        /// views.
        /// </summary>
        private static readonly HashSet<PhotonView> RegisteredPendingViews = new HashSet<PhotonView>(ReferenceComparer<PhotonView>.Instance);
        /// <summary>
        /// Running sum of CatalogBytes over DeferredRpcs. Defer and ReleaseBatch keep it in step.
        /// </summary>
        private static int DeferredCatalogBytes;
        /// <summary>
        /// Set while captured calls are being replayed, so Defer lets them through.
        /// </summary>
        private static bool Replaying;
        /// <summary>
        /// Set during master initialization, so the Init prefixes allow Beehive.Init and
        /// TryInitIfMaster.
        /// </summary>
        private static bool RunningMasterInitialization;

        /// <summary>
        /// Installs the single active reservation and adds its roots to PendingRoots. The caller
        /// must dispose it before reserving again. Reset only cancels it.
        /// </summary>
        internal static IDisposable ReserveRoots(NativeFeatureGeneration.FeatureRoots Roots,
            Func<bool> IsCancellationRequested)
        {
            if (ActiveRoots != null)
                throw new InvalidOperationException("Generated RPC roots were reserved more than once.");
            var Reservation = new RootReservation(Roots, IsCancellationRequested);
            ActiveRoots = Reservation;
            AddPendingRoots(Roots);
            return Reservation;
        }

        /// <summary>
        /// Adds more roots for a run that must be the current published run. Null or destroyed
        /// GameObjects are skipped.
        /// </summary>
        internal static void ReserveRoots(MapRun Run, IReadOnlyList<GameObject> Roots)
        {
            RequireCurrentRun(Run);
            var Transforms = new List<Transform>(Roots.Count);
            foreach (GameObject Root in Roots)
                if (Root) Transforms.Add(Root.transform);
            AddPendingRoots(Transforms);
        }

        /// <summary>
        /// Holds a registered batch's PhotonViews before any callback can use a batch-scoped PhotonView ID.
        /// </summary>
        internal static void HoldRegisteredBatch(MapRun Run, int BatchIndex, PhotonView[] Views)
        { HoldRegisteredBatch(Run, GeneratedBatchKey.Slot(BatchIndex), Views); }

        /// <summary>
        /// Each view must be alive, have a positive ID and be the object Photon has registered
        /// under that ID. A throw partway through leaves the views checked so far held.
        /// </summary>
        internal static void HoldRegisteredBatch(MapRun Run, GeneratedBatchKey BatchIndex, PhotonView[] Views)
        {
            RequireCurrentRun(Run);
            foreach (PhotonView View in Views)
            {
                if (!View || View.ViewID <= 0 ||
                    !ReferenceEquals(PhotonNetwork.GetPhotonView(View.ViewID), View))
                    throw new InvalidOperationException("A registered generated PhotonView was unavailable before RPC readiness.");
                RegisteredPendingViews.Add(View);
                Beehive HoldBeehive;
                // Beehive and TrackableNetworkObject components get replay records tied to this
                // batch key.
                if (View.TryGetComponent(out HoldBeehive))
                    RegisterReplayApplication(BatchIndex, View, HoldBeehive);
                TrackableNetworkObject HoldTrackable;
                if (View.TryGetComponent(out HoldTrackable))
                    RegisterReplayApplication(BatchIndex, View, HoldTrackable);
            }
        }

        /// <summary>
        /// Null entries are skipped by reference, so destroyed views still leave the pending set.
        /// Replay records whose view is among the released ones are then dropped.
        /// </summary>
        internal static void ReleaseRegisteredBatch(PhotonView[] Views)
        {
            var Releasing = new HashSet<PhotonView>(ReferenceComparer<PhotonView>.Instance);
            foreach (PhotonView View in Views)
                if (!ReferenceEquals(View, null))
                {
                    RegisteredPendingViews.Remove(View);
                    Releasing.Add(View);
                }
            if (Releasing.Count == 0) return;
            List<MonoBehaviour> Completed = null;
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            foreach (var Application in ReplayApplications)
                if (Releasing.Contains(Application.Value.View))
                    (Completed ?? (Completed = new List<MonoBehaviour>())).Add(Application.Key);
            if (Completed == null) return;
            foreach (MonoBehaviour Target in Completed) ReplayApplications.Remove(Target);
        }

        /// <summary>
        /// Publishes the owner's Beehive initialization before Photon observes the public views.
        /// </summary>
        internal static void RunMasterInitialization(MapRun Run, PhotonView[] Views)
        {
            RequireCurrentRun(Run);
            RequireMasterAuthority();
            RunningMasterInitialization = true;
            try
            {
                foreach (PhotonView View in Views)
                {
                    if (!View) continue;
                    Beehive MasterBeehive;
                    TrackableNetworkObject MasterTrackable;
                    if (View.TryGetComponent(out MasterBeehive) &&
                        !HasDeferredFact(Run, View, ReplayKind.Beehive))
                    {
                        // Beehive.Init runs with spawnBees forced off, and the flag is restored
                        // even if Init throws.
                        bool SpawnBees = MasterBeehive.spawnBees;
                        MasterBeehive.spawnBees = false;
                        try { MasterBeehive.Init(); }
                        finally { MasterBeehive.spawnBees = SpawnBees; }
                        // If Init produced no captured SetInstanceIDRPC for this view, the
                        // instance data is applied locally and the RPC is sent explicitly. That
                        // send goes through Defer as well.
                        if (!HasDeferredFact(Run, View, ReplayKind.Beehive))
                        {
                            MasterBeehive.OnInstanceDataSet();
                            View.RPC(InstanceIdMethod, RpcTarget.All, MasterBeehive.instanceID, Beehive.currentMaxInstanceID);
                        }
                    }
                    if (View.TryGetComponent(out MasterTrackable) &&
                        !HasDeferredFact(Run, View, ReplayKind.Trackable))
                        MasterTrackable.Init();
                }
            }
            finally { RunningMasterInitialization = false; }
        }

        /// <summary>
        /// Linear scan of the captured list, matching run, view and kind by reference and value.
        /// </summary>
        private static bool HasDeferredFact(MapRun Run, PhotonView View, ReplayKind Kind)
        {
            foreach (DeferredRpc Call in DeferredRpcs)
                if (ReferenceEquals(Call.Run, Run) && ReferenceEquals(Call.View, View) && Call.Kind == Kind)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns false while a catalog fact for a Beehive or Trackable has not been applied yet,
        /// so the caller can retry later. One-shot flags taken before that return stay taken, which
        /// keeps a retry from repeating them. Views that no longer exist are skipped.
        /// </summary>
        internal static bool CompletePeerInitialization(MapRun Run, int[] ViewIds, BatchCatalog Catalog)
        {
            RequireCurrentRun(Run);
            foreach (int ViewId in ViewIds)
            {
                PhotonView View = PhotonNetwork.GetPhotonView(ViewId);
                if (!View) continue;
                Beehive PeerBeehive;
                if (View.TryGetComponent(out PeerBeehive))
                {
                    if (Catalog.HasFact(ViewId, ReplayKind.Beehive) && !HasAppliedReplay(PeerBeehive))
                        return false;
                    if (TryTakeBeehiveProjected(PeerBeehive)) PeerBeehive.OnInstanceDataSet();
                }
                TrackableNetworkObject PeerTrackable;
                if (View.TryGetComponent(out PeerTrackable))
                {
                    bool CatalogHasTrackable = Catalog.HasFact(ViewId, ReplayKind.Trackable);
                    if (CatalogHasTrackable)
                    {
                        if (!HasAppliedReplay(PeerTrackable))
                            return false;
                    }
                    else PeerTrackable.OnInstanceDataSet();
                    if (TryTakeTrackableCreated(PeerTrackable))
                    {
                        TrackableNetworkObject.OnTrackableObjectCreated?.Invoke(PeerTrackable.instanceID);
                        // OnTrackableObjectCreated subscribers can change the published run, so
                        // the run is checked again.
                        RequireCurrentRun(Run);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The first pass only checks that every cataloged Beehive has applied its replay. A
        /// missing component counts as not applied. The second pass runs Init again, once per
        /// registered Beehive, with initialized cleared.
        /// </summary>
        internal static bool CompleteMasterInitialization(MapRun Run, int[] ViewIds, BatchCatalog Catalog)
        {
            RequireCurrentRun(Run);
            RequireMasterAuthority();
            foreach (int ViewId in ViewIds)
            {
                PhotonView View = PhotonNetwork.GetPhotonView(ViewId);
                if (View && Catalog.HasFact(ViewId, ReplayKind.Beehive) &&
                    !HasAppliedReplay(View.GetComponent<Beehive>())) return false;
            }
            RunningMasterInitialization = true;
            try
            {
                foreach (int ViewId in ViewIds)
                {
                    PhotonView View = PhotonNetwork.GetPhotonView(ViewId);
                    Beehive MasterBeehive;
                    if (!View || !View.TryGetComponent(out MasterBeehive) ||
                        !TryTakeBeehiveCompleted(MasterBeehive)) continue;
                    MasterBeehive.initialized = false;
                    MasterBeehive.Init();
                }
            }
            finally { RunningMasterInitialization = false; }
            return true;
        }

        /// <summary>
        /// Requires both Photon's master flag and a local actor equal to the room's master ID.
        /// </summary>
        private static void RequireMasterAuthority()
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null ||
                PhotonNetwork.LocalPlayer.ActorNumber != PhotonNetwork.CurrentRoom.MasterClientId)
                throw new InvalidOperationException("Generated master initialization requires current Photon authority.");
        }

        /// <summary>
        /// Copies the run's captured calls under the batch roots without removing them. A call
        /// whose root was destroyed is not skipped here; RequireReplayable throws on it.
        /// </summary>
        internal static BatchCatalog SnapshotBatch(MapRun Run, IReadOnlyList<GameObject> Roots, PhotonView[] Views, int InitializationActor, bool HasBeehiveInitialization, int BeehiveEffectOwnerActor = 0)
        {
            RequireCurrentRun(Run);
            NativeFeatureGeneration.FeatureRoots BatchRoots = BatchRootsList(Roots);
            HashSet<PhotonView> Registered = BatchViews(Views);
            var Calls = new List<CatalogCall>();
            foreach (DeferredRpc Call in DeferredRpcs)
            {
                if (!ReferenceEquals(Call.Run, Run)) continue;
                int Depth;
                if (Call.Root && BatchRoots.DeepestRoot(Call.Root, out Depth) == null) continue;
                RequireReplayable(Call, Registered);
                Calls.Add(Call.ToCatalogCall());
            }
            return BatchCatalog.Create(Calls.ToArray(), InitializationActor, HasBeehiveInitialization, BeehiveEffectOwnerActor);
        }

        /// <summary>
        /// Builds the largest catalog these views could produce: every kind each view supports,
        /// with int.MaxValue arguments. The constructor's size check then shows whether the worst
        /// case fits.
        /// </summary>
        internal static BatchCatalog MaximumBatchCatalog(PhotonView[] Views)
        {
            var Calls = new List<CatalogCall>();
            bool HasBeehive = false;
            int PendingCalls = 0;
            for (int Index = 0; Index < Views.Length; Index++)
            {
                int ViewId = 0;
                foreach (ReplayKind Kind in ReplayKinds)
                {
                    if (!GeneratedRpcDeferral.MatchesReplayComponent(Views[Index], Kind)) continue;
                    // Each view with at least one kind gets one probe ID, counting up from
                    // MAX_VIEW_IDS - 256. The first such view gets MAX_VIEW_IDS - 256 and the next
                    // gets MAX_VIEW_IDS - 255. All of a view's kinds share its ID.
                    if (ViewId == 0) ViewId = PhotonNetwork.MAX_VIEW_IDS - MaximumDeferredRpcs + PendingCalls++;
                    HasBeehive |= Kind == ReplayKind.Beehive;
                    string Method = Kind == ReplayKind.Beehive || Kind == ReplayKind.Trackable
                        ? InstanceIdMethod : Kind == ReplayKind.BreakableBridge ? BridgeCapacityMethod : MobStateMethod;
                    object[] Parameters = Kind == ReplayKind.Trackable
                        ? new object[] { int.MaxValue, int.MaxValue, true }
                        : Kind == ReplayKind.Beehive
                            ? new object[] { int.MaxValue, int.MaxValue }
                            : new object[] { int.MaxValue };
                    Calls.Add(new CatalogCall(ViewId, Method, Kind == ReplayKind.MobState
                        ? RecipientKind.Others : RecipientKind.All, int.MaxValue, 0, Kind,
                        SerializePhotonValue(Parameters)));
                }
            }
            if (Calls.Count > MaximumDeferredRpcs)
                throw new InvalidOperationException("Generated output exceeds the supported replay fact capacity.");
            return BatchCatalog.Create(Calls.ToArray(), int.MaxValue, HasBeehive, HasBeehive ? int.MaxValue : 0);
        }

        /// <summary>
        /// Removes the batch's captured calls and converts them to a catalog with no initialization
        /// actor. Validation runs after removal, so a throw here has already taken the calls out of
        /// the list.
        /// </summary>
        internal static BatchCatalog SealBatch(MapRun Run, IReadOnlyList<GameObject> Roots, PhotonView[] Views)
        {
            RequireCurrentRun(Run);
            (HashSet<PhotonView> Registered, List<DeferredRpc> Sealed) = ReleaseBatch(Run, Roots, Views);
            var Calls = new CatalogCall[Sealed.Count];
            for (int Index = 0; Index < Sealed.Count; Index++)
            {
                DeferredRpc Call = Sealed[Index];
                RequireReplayable(Call, Registered);
                Calls[Index] = Call.ToCatalogCall();
            }
            return BatchCatalog.Create(Calls, 0, false, 0);
        }

        /// <summary>
        /// Removes the batch's calls and sends each original RPC in capture order.
        /// </summary>
        internal static void CompleteBatch(MapRun Run, IReadOnlyList<GameObject> Roots, PhotonView[] Views)
        {
            RequireCurrentRun(Run);
            (HashSet<PhotonView> Registered, List<DeferredRpc> Sealed) = ReleaseBatch(Run, Roots, Views);
            Replaying = true;
            try
            {
                foreach (DeferredRpc Call in Sealed)
                {
                    RequireReplayable(Call, Registered);
                    Call.ReplayOriginal();
                }
            }
            finally { Replaying = false; }
        }

        /// <summary>
        /// The order is required. Master initialization captures SetInstanceIDRPC calls, the
        /// snapshot catalogs them, and CompleteBatch replays them so the replay records count as
        /// applied. Both completion steps must then succeed at once, or this throws.
        /// </summary>
        internal static BatchCatalog InitializeLocalBatch(MapRun Run, IReadOnlyList<GameObject> Roots, PhotonView[] Views)
        {
            RunMasterInitialization(Run, Views);
            bool HasBeehive = false;
            int[] ViewIds = new int[Views.Length];
            for (int Index = 0; Index < Views.Length; Index++)
            {
                HasBeehive |= Views[Index].GetComponent<Beehive>() != null;
                ViewIds[Index] = Views[Index].ViewID;
            }
            BatchCatalog Catalog = GeneratedRpcDeferral.SnapshotBatch(Run, Roots, Views,
                PhotonNetwork.LocalPlayer.ActorNumber, HasBeehive, 0);
            CompleteBatch(Run, Roots, Views);
            if (!CompletePeerInitialization(Run, ViewIds, Catalog) ||
                !CompleteMasterInitialization(Run, ViewIds, Catalog))
                throw new InvalidOperationException("Local generated replay initialization did not complete synchronously.");
            return Catalog;
        }

        /// <summary>
        /// Releases the batch's views and roots and drops its captured calls without sending them.
        /// </summary>
        internal static void DiscardBatch(MapRun Run, IReadOnlyList<GameObject> Roots, PhotonView[] Views)
        { ReleaseBatch(Run, Roots, Views); }

        /// <summary>
        /// Cancels the active reservation but leaves ActiveRoots set, so ReserveRoots keeps
        /// throwing until that reservation is disposed. Any later capture under its roots is
        /// dropped.
        /// </summary>
        internal static void Reset()
        {
            ActiveRoots?.Cancel();
            Replaying = false;
            RunningMasterInitialization = false;
            PendingRoots = NativeFeatureGeneration.FeatureRoots.Empty;
            DeferredRpcs.Clear();
            ReplayApplications.Clear();
            RegisteredPendingViews.Clear();
            DeferredCatalogBytes = 0;
        }

        /// <summary>
        /// Checks that the component sits on the view's GameObject, has an Item and is not already
        /// bound elsewhere. It then binds item and photonView. Registering again with the same
        /// batch and view keeps the existing record and its flags.
        /// </summary>
        private static void RegisterReplayApplication(GeneratedBatchKey BatchIndex, PhotonView View,
            ItemComponent Target)
        {
            TrackableNetworkObject TrackableTarget = Target as TrackableNetworkObject;
            string Role = ReferenceEquals(TrackableTarget, null) ? "Beehive" : "TrackableNetworkObject";
            GeneratedReplayApplication Existing;
            bool HasExisting = ReplayApplications.TryGetValue(Target, out Existing);
            if (HasExisting &&
                (Existing.BatchIndex != BatchIndex || !ReferenceEquals(Existing.View, View)))
                throw new InvalidOperationException("Generated " + Role +
                    " on PhotonView " + View.ViewID + " belongs to object batch " +
                    Existing.BatchIndex + ", not batch " + BatchIndex + ".");
            if (!ReferenceEquals(Target.gameObject, View.gameObject))
                throw new InvalidOperationException("Generated " + Role + " on PhotonView " +
                    View.ViewID + " in object batch " + BatchIndex + " belongs to a different PhotonView object.");
            Item BoundItem = Target.GetComponent<Item>();
            if (!BoundItem)
                throw new InvalidOperationException("Generated " + Role + " on PhotonView " +
                    View.ViewID + " in object batch " + BatchIndex + " has no Item component.");
            if (Target.item && !ReferenceEquals(Target.item, BoundItem))
                throw new InvalidOperationException("Generated " + Role + " on PhotonView " +
                    View.ViewID + " in object batch " + BatchIndex + " belongs to a different Item component.");
            if (TrackableTarget && TrackableTarget.photonView &&
                !ReferenceEquals(TrackableTarget.photonView, View))
                throw new InvalidOperationException("Generated TrackableNetworkObject on PhotonView " +
                    View.ViewID + " in object batch " + BatchIndex + " belongs to a different PhotonView.");
            Target.item = BoundItem;
            if (TrackableTarget) TrackableTarget.photonView = View;
            if (!HasExisting)
                ReplayApplications.Add(Target,
                    new GeneratedReplayApplication(BatchIndex, View));
        }

        /// <summary>
        /// Converts a slot number into a batch key.
        /// </summary>
        internal static void ReleaseReplayBatch(int BatchIndex)
        { ReleaseReplayBatch(GeneratedBatchKey.Slot(BatchIndex)); }

        /// <summary>
        /// Drops every replay record belonging to the batch, collecting keys before removal.
        /// </summary>
        internal static void ReleaseReplayBatch(GeneratedBatchKey BatchIndex)
        {
            List<MonoBehaviour> Completed = null;
            foreach (var Application in ReplayApplications)
            {
                if (Application.Value.BatchIndex != BatchIndex)
                    continue;
                (Completed ?? (Completed = new List<MonoBehaviour>())).Add(Application.Key);
            }
            if (Completed == null)
                return;
            foreach (MonoBehaviour Target in Completed)
                ReplayApplications.Remove(Target);
        }

        /// <summary>
        /// Returns false, and records nothing, for components without a replay record.
        /// </summary>
        private static bool IsRepeatedReplay(MonoBehaviour Target, int InstanceId, int MaximumInstanceId,
            bool SpawnTracker)
        {
            GeneratedReplayApplication Application;
            return ReplayApplications.TryGetValue(Target, out Application) &&
                Application.IsRepeated(InstanceId, MaximumInstanceId, SpawnTracker);
        }

        /// <summary>
        /// A null or destroyed target, or one without a record, counts as not applied.
        /// </summary>
        private static bool HasAppliedReplay(MonoBehaviour Target)
        {
            GeneratedReplayApplication Application;
            return Target && ReplayApplications.TryGetValue(Target, out Application) &&
                Application.ReplayApplied;
        }

        private static bool TryTakeBeehiveProjected(Beehive Target)
        {
            GeneratedReplayApplication Application;
            return ReplayApplications.TryGetValue(Target, out Application) &&
                Application.TryTakeBeehiveProjected();
        }

        private static bool TryTakeBeehiveCompleted(Beehive Target)
        {
            GeneratedReplayApplication Application;
            return ReplayApplications.TryGetValue(Target, out Application) &&
                Application.TryTakeBeehiveCompleted();
        }

        private static bool TryTakeTrackableCreated(TrackableNetworkObject Target)
        {
            GeneratedReplayApplication Application;
            return ReplayApplications.TryGetValue(Target, out Application) &&
                Application.TryTakeTrackableCreated();
        }

        /// <summary>
        /// Existing roots that were destroyed are dropped, and new roots are appended only once. An
        /// empty result becomes FeatureRoots.Empty.
        /// </summary>
        private static void AddPendingRoots(IReadOnlyList<Transform> Roots)
        {
            var Merged = new List<Transform>(PendingRoots.Count + Roots.Count);
            foreach (Transform Existing in PendingRoots)
                if (Existing) Merged.Add(Existing);
            foreach (Transform Root in Roots)
                if (Root && !Merged.Contains(Root)) Merged.Add(Root);
            PendingRoots = Merged.Count == 0
                ? NativeFeatureGeneration.FeatureRoots.Empty
                : new NativeFeatureGeneration.FeatureRoots(Merged);
        }

        /// <summary>
        /// Transforms of live roots, deduplicated by Transform.
        /// </summary>
        private static NativeFeatureGeneration.FeatureRoots BatchRootsList(IReadOnlyList<GameObject> Roots)
        {
            var IdentityRoots = new List<Transform>(Roots.Count);
            foreach (GameObject Candidate in Roots)
            {
                if (!Candidate) continue;
                Transform Root = Candidate.transform;
                if (!IdentityRoots.Contains(Root)) IdentityRoots.Add(Root);
            }
            return IdentityRoots.Count == 0
                ? NativeFeatureGeneration.FeatureRoots.Empty
                : new NativeFeatureGeneration.FeatureRoots(IdentityRoots);
        }

        private static HashSet<PhotonView> BatchViews(PhotonView[] Views)
        {
            var IdentityViews = new HashSet<PhotonView>(ReferenceComparer<PhotonView>.Instance);
            foreach (PhotonView View in Views) if (View) IdentityViews.Add(View);
            return IdentityViews;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited, then reverses to
        /// restore capture order. Calls whose root was destroyed are taken by any batch of this
        /// run. Pending roots that the batch roots contain are removed.
        /// </summary>
        private static (HashSet<PhotonView> Views, List<DeferredRpc> Calls) ReleaseBatch(MapRun Run,
            IReadOnlyList<GameObject> Roots, PhotonView[] Views)
        {
            NativeFeatureGeneration.FeatureRoots BatchRoots = BatchRootsList(Roots);
            HashSet<PhotonView> Registered = BatchViews(Views);
            foreach (PhotonView View in Registered) RegisteredPendingViews.Remove(View);
            var Sealed = new List<DeferredRpc>();
            for (int Index = DeferredRpcs.Count - 1; Index >= 0; Index--)
            {
                DeferredRpc Call = DeferredRpcs[Index];
                if (!ReferenceEquals(Call.Run, Run)) continue;
                int Depth;
                if (Call.Root && BatchRoots.DeepestRoot(Call.Root, out Depth) == null) continue;
                DeferredRpcs.RemoveAt(Index);
                // A negative total means byte accounting lost track, so it throws instead of
                // continuing.
                DeferredCatalogBytes -= Call.CatalogBytes;
                if (DeferredCatalogBytes < 0)
                    throw new InvalidOperationException("Generated RPC catalog byte ownership became negative.");
                Sealed.Add(Call);
            }
            Sealed.Reverse();
            var RemainingRoots = new List<Transform>(PendingRoots.Count);
            foreach (Transform Root in PendingRoots)
            {
                int Depth;
                if (Root && BatchRoots.DeepestRoot(Root, out Depth) == null) RemainingRoots.Add(Root);
            }
            PendingRoots = RemainingRoots.Count == 0 ? NativeFeatureGeneration.FeatureRoots.Empty
                : new NativeFeatureGeneration.FeatureRoots(RemainingRoots);
            return (Registered, Sealed);
        }

        /// <summary>
        /// The call's view and root must be alive, the room must be the same object, and the run
        /// must still own the callback identity captured earlier. The view must also belong to this
        /// batch and be Photon's registered object for its positive ID.
        /// </summary>
        private static void RequireReplayable(DeferredRpc Call, HashSet<PhotonView> Registered)
        {
            if (!Call.View || !Call.Root || !ReferenceEquals(Call.Room, PhotonNetwork.CurrentRoom) ||
                !Call.Run.Network.OwnsCallback(Call.RunIdentity, Call.GenerationEpoch, Call.LayoutRevision))
                throw new InvalidOperationException("Generated PhotonView RPC '" + Call.Method + "' lost its owning map run.");
            if (!Registered.Contains(Call.View) || Call.View.ViewID <= 0 ||
                !ReferenceEquals(PhotonNetwork.GetPhotonView(Call.View.ViewID), Call.View))
                throw new InvalidOperationException("Generated PhotonView RPC '" + Call.Method + "' was not registered by its synchronized batch.");
        }

        /// <summary>
        /// Searches PendingRoots first, then the active reservation's roots. Null means the
        /// transform is under neither.
        /// </summary>
        private static Transform PendingRoot(Transform Target)
        {
            int Depth;
            Transform Root = PendingRoots.DeepestRoot(Target, out Depth);
            if (Root) return Root;
            return ActiveRoots == null ? null : ActiveRoots.Roots.DeepestRoot(Target, out Depth);
        }

        internal static bool HasPendingRoot(Transform Target)
        { return !ReferenceEquals(PendingRoot(Target), null); }

        /// <summary>
        /// Returning true swallows the send, because the prefix then skips PhotonView.RPC. Only
        /// held views, or batch-origin clones still at ViewID 0, are considered. A cancelled
        /// reservation or a missing published run swallows without recording.
        /// </summary>
        private static bool Defer(PhotonView View, string Method, RpcTarget Target, Player Player, object[] Parameters)
        {
            if (Replaying)
                return false;
            bool Registered = RegisteredPendingViews.Contains(View);
            Transform Root = Registered || (View.ViewID == 0 && PhotonCloneIdentity.IsBatchOrigin(View))
                ? PendingRoot(View.transform) : null;
            // Not under a pending root, so the only possible special case is the master's targeted
            // mob-state refresh.
            if (ReferenceEquals(Root, null))
                return TryRefreshRetainedMobState(View, Method, Player, Parameters);
            if (ActiveRoots != null && ActiveRoots.Cancelled)
                return true;
            MapRun Run;
            if (!Map.TryGetPublishedRun(out Run))
                return true;
            try
            {
                Room Room = PhotonNetwork.CurrentRoom;
                int SenderActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
                int TargetActor;
                RecipientKind Recipient = ResolveRecipient(Target, Player, Room, SenderActor, out TargetActor);
                (ReplayKind Kind, ReplayDisposition Disposition) = RequireReplayPolicy(View, Method, Recipient, SenderActor, TargetActor, Parameters, Room);
                if (Disposition == ReplayDisposition.Suppress)
                    return true;
                int ReplacingIndex = -1;
                // MobState keeps one entry per view. A newer call removes the older entry and goes
                // to the end of the list.
                if (Kind == ReplayKind.MobState)
                    for (int Index = DeferredRpcs.Count - 1; Index >= 0; Index--)
                        if (ReferenceEquals(DeferredRpcs[Index].View, View) &&
                            DeferredRpcs[Index].Kind == ReplayKind.MobState)
                        { ReplacingIndex = Index; break; }
                if (ReplacingIndex < 0 && DeferredRpcs.Count >= MaximumDeferredRpcs)
                    throw new InvalidOperationException("Generated PhotonView RPC count exceeds " + MaximumDeferredRpcs + ".");
                byte[] Payload = SerializePhotonValue(Parameters);
                // Measures the catalog entry with 0 in place of the view ID, because the ID can
                // still be 0 at capture.
                int CatalogBytes = SerializePhotonValue(new object[] { 0, Method,
                    (byte)Recipient, SenderActor, TargetActor, Payload }).Length;
                int ReplacedBytes = ReplacingIndex < 0 ? 0 : DeferredRpcs[ReplacingIndex].CatalogBytes;
                int RetainedBeforePending = DeferredCatalogBytes - ReplacedBytes;
                int CatalogLimit = MaximumPropertyBytes - CatalogEnvelopeReserveBytes;
                // Written as a subtraction to avoid overflow. Example: with 31000 bytes retained
                // and an 800-byte call, 31000 > 31743 - 800 = 30943, so it throws.
                if (CatalogBytes > CatalogLimit ||
                    RetainedBeforePending > CatalogLimit - CatalogBytes)
                    throw new InvalidOperationException("Generated PhotonView RPC catalog exceeds " + MaximumPropertyBytes + " bytes.");
                var Call = new DeferredRpc(View, Root, Method, Recipient, SenderActor, TargetActor,
                    Kind, Payload, CatalogBytes, Room, Run);
                if (ReplacingIndex >= 0)
                {
                    DeferredRpcs.RemoveAt(ReplacingIndex);
                    DeferredCatalogBytes = RetainedBeforePending;
                }
                DeferredRpcs.Add(Call);
                DeferredCatalogBytes += CatalogBytes;
            }
            catch (Exception Error)
            { LazySlotGenerator.AbortLazyGeneration(Map.Index, "Generated PhotonView RPC capture failed", Error); }
            return true;
        }

        /// <summary>
        /// Applies only when the master sends RPC_SyncMobState with one int to another known
        /// player, while joined to an online room, for a registered Mob view and with a published
        /// run. Otherwise it returns false and the RPC is sent normally.
        /// </summary>
        private static bool TryRefreshRetainedMobState(PhotonView View, string Method,
            Player Target, object[] Parameters)
        {
            int State;
            Room Room;
            Player LocalPlayer, KnownTarget;
            MapRun Run;
            if (Target == null || Method != MobStateMethod ||
                Parameters == null || Parameters.Length != 1 || !(Parameters[0] is int) ||
                View.ViewID <= 0 || View.ViewID >= PhotonNetwork.MAX_VIEW_IDS ||
                (Room = PhotonNetwork.CurrentRoom) == null || Room.IsOffline ||
                PhotonNetwork.NetworkClientState != ClientState.Joined ||
                (LocalPlayer = PhotonNetwork.LocalPlayer) == null || LocalPlayer.ActorNumber <= 0 ||
                LocalPlayer.ActorNumber != Room.MasterClientId || Target.ActorNumber <= 0 ||
                Target.ActorNumber == LocalPlayer.ActorNumber ||
                !Room.Players.TryGetValue(Target.ActorNumber, out KnownTarget) ||
                !ReferenceEquals(KnownTarget, Target) ||
                !ReferenceEquals(PhotonNetwork.GetPhotonView(View.ViewID), View) || !View.TryGetComponent<Mob>(out _) ||
                !Map.TryGetPublishedRun(out Run))
                return false;
            State = (int)Parameters[0];
            // The retained batch state decides whether the direct send is swallowed. An exception
            // aborts generation and swallows it.
            try { return Run.Network.ViewBatches.TryRefreshRetainedMobState(View, LocalPlayer.ActorNumber, Target.ActorNumber, State); }
            catch (Exception Error)
            { LazySlotGenerator.AbortLazyGeneration(Map.Index, "Generated Mob state replay refresh failed", Error); return true; }
        }

        /// <summary>
        /// An explicit player overrides the group target. Others requires a known sender, and
        /// MasterClient records the master at capture time. Buffered and other targets throw.
        /// </summary>
        private static RecipientKind ResolveRecipient(RpcTarget Target, Player Player, Room Room, int SenderActor, out int TargetActor)
        {
            if (Player != null)
            {
                TargetActor = Player.ActorNumber;
                if (TargetActor <= 0)
                    throw new InvalidOperationException("Generated PhotonView RPC targets an invalid player actor.");
                return RecipientKind.Player;
            }
            TargetActor = 0;
            switch (Target)
            {
                case RpcTarget.All: return RecipientKind.All;
                case RpcTarget.Others:
                    if (SenderActor <= 0)
                        throw new InvalidOperationException("Generated PhotonView Others RPC has no sender actor.");
                    return RecipientKind.Others;
                case RpcTarget.MasterClient:
                    TargetActor = Room == null ? 0 : Room.MasterClientId;
                    if (TargetActor <= 0)
                        throw new InvalidOperationException("Generated PhotonView master RPC has no master actor.");
                    return RecipientKind.MasterClient;
                case RpcTarget.AllViaServer: return RecipientKind.AllViaServer;
                default: throw new InvalidOperationException("Generated PhotonView RPC target " + Target + " is buffered or unsupported.");
            }
        }

        /// <summary>
        /// Mob state from the master is cataloged as Others and suppressed when sent to one other
        /// player. A bridge capacity sent to All is cataloged, and one sent by a non-master to
        /// another player is suppressed. Beehive and Trackable calls are cataloged only when the
        /// master sends them to All. Everything else throws.
        /// </summary>
        private static (ReplayKind Kind, ReplayDisposition Disposition) RequireReplayPolicy(PhotonView View, string Method, RecipientKind Recipient,
            int SenderActor, int TargetActor, object[] Parameters, Room Room)
        {
            ReplayKind Kind;
            if (Room != null && SenderActor > 0 &&
                TryParseReplay(Method, Parameters, out Kind) &&
                MatchesReplayComponent(View, Kind))
            {
                if (Kind == ReplayKind.MobState && SenderActor == Room.MasterClientId)
                {
                    if (Recipient == RecipientKind.Others && TargetActor == 0)
                        return (Kind, ReplayDisposition.Catalog);
                    if (Recipient == RecipientKind.Player && TargetActor > 0 && TargetActor != SenderActor)
                        return (Kind, ReplayDisposition.Suppress);
                }
                else if (Kind == ReplayKind.BreakableBridge)
                {
                    if (Recipient == RecipientKind.All && TargetActor == 0)
                        return (Kind, ReplayDisposition.Catalog);
                    if (Recipient == RecipientKind.Player && TargetActor > 0 &&
                        SenderActor != Room.MasterClientId && TargetActor != SenderActor)
                        return (Kind, ReplayDisposition.Suppress);
                }
                else if (Recipient == RecipientKind.All && SenderActor == Room.MasterClientId && TargetActor == 0)
                    return (Kind, ReplayDisposition.Catalog);
            }
            throw new InvalidOperationException("Generated PhotonView RPC '" + Method + "' is not a supported replay call.");
        }

        /// <summary>
        /// Beehive and Trackable share a method name and differ by parameter count, two ints
        /// against two ints and a bool. Kind is meaningful only when this returns true.
        /// </summary>
        private static bool TryParseReplay(string Method, object[] Parameters, out ReplayKind Kind)
        {
            if (Method == InstanceIdMethod && Parameters != null && Parameters.Length == 2 &&
                Parameters[0] is int && Parameters[1] is int)
            { Kind = ReplayKind.Beehive; return true; }
            if (Method == InstanceIdMethod && Parameters != null && Parameters.Length == 3 &&
                Parameters[0] is int && Parameters[1] is int && Parameters[2] is bool)
            { Kind = ReplayKind.Trackable; return true; }
            if (Method == BridgeCapacityMethod && Parameters != null && Parameters.Length == 1 &&
                Parameters[0] is int)
            { Kind = ReplayKind.BreakableBridge; return true; }
            if (Method == MobStateMethod && Parameters != null && Parameters.Length == 1 && Parameters[0] is int)
            { Kind = ReplayKind.MobState; return true; }
            Kind = ReplayKind.Beehive;
            return false;
        }

        /// <summary>
        /// True when the view's GameObject has the component that the kind's RPC acts on.
        /// </summary>
        private static bool MatchesReplayComponent(PhotonView View, ReplayKind Kind)
        {
            switch (Kind)
            {
                case ReplayKind.Beehive: return View.TryGetComponent<Beehive>(out _);
                case ReplayKind.Trackable: return View.TryGetComponent<TrackableNetworkObject>(out _);
                case ReplayKind.BreakableBridge: return View.TryGetComponent<BreakableBridge>(out _);
                case ReplayKind.MobState: return View.TryGetComponent<Mob>(out _);
                default: throw new InvalidOperationException("A generated replay kind is unsupported.");
            }
        }

        /// <summary>
        /// Fingerprints and size checks are computed over these bytes, so they depend on the
        /// protocol selected here.
        /// </summary>
        internal static byte[] SerializePhotonValue(object Value)
        {
            return PhotonNetwork.NetworkingClient.SerializationProtocol == SerializationProtocol.GpBinaryV16
                ? Photon16.Serialize(Value) : Photon18.Serialize(Value);
        }

        internal static object DeserializePhotonValue(byte[] Value)
        {
            return PhotonNetwork.NetworkingClient.SerializationProtocol == SerializationProtocol.GpBinaryV16
                ? Photon16.Deserialize(Value) : Photon18.Deserialize(Value);
        }

        /// <summary>
        /// A payload that does not decode to an object array throws.
        /// </summary>
        private static object[] DeserializeParameters(byte[] Payload)
        {
            return DeserializePhotonValue(Payload) as object[] ??
                throw new InvalidOperationException("Generated PhotonView RPC parameters are malformed.");
        }

        /// <summary>
        /// Throws the feature writer's cancellation when the run is not published or is no longer
        /// the published run.
        /// </summary>
        private static void RequireCurrentRun(MapRun Run)
        {
            Run.RequirePublished();
            MapRun Current;
            if (!Map.TryGetPublishedRun(out Current) || !ReferenceEquals(Current, Run))
                throw MapRun.FeatureWriter.Cancelled();
        }

        /// <summary>
        /// Always allowed during master initialization. Otherwise the view must not be under a
        /// pending root, and online its batch origin must report ready.
        /// </summary>
        private static bool InitializationAllowed(PhotonView View)
        { return RunningMasterInitialization || (!HasPendingRoot(View.transform) &&
            (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode ||
                ViewBatchSynchronization.GeneratedBatchOriginReady(View, false))); }

        /// <summary>
        /// Online, a trackable with a replay record waits for its replayed SetInstanceIDRPC instead
        /// of initializing itself.
        /// </summary>
        private static bool TrackableInitializationAllowed(TrackableNetworkObject Target)
        {
            return RunningMasterInitialization || (!HasPendingRoot(Target.transform) &&
                (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode ||
                    (!ReplayApplications.ContainsKey(Target) &&
                        ViewBatchSynchronization.GeneratedBatchOriginReady(Target.photonView, false))));
        }

        /// <summary>
        /// Skips sticky collision handling for objects still under a pending root.
        /// </summary>
        [HarmonyPatch(typeof(FakeItemSticky), "OnCollide")]
        private static class FakeItemStickyCollisionPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(FakeItemSticky __instance) { return !HasPendingRoot(__instance.transform); }
        }

        [HarmonyPatch(typeof(Beehive), "Init")]
        private static class BeehiveInitializationPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Beehive __instance) { return InitializationAllowed(__instance.photonView); }
        }

        [HarmonyPatch(typeof(TrackableNetworkObject), "TryInitIfMaster")]
        private static class TrackableInitializationPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(TrackableNetworkObject __instance) { return TrackableInitializationAllowed(__instance); }
        }

        /// <summary>
        /// The first application is recorded. After that, maxInstanceID is raised to at least the
        /// current global maximum, so a replay cannot lower it. Example: replayed 7 with current 12
        /// passes 12.
        /// </summary>
        [HarmonyPatch(typeof(Beehive), "SetInstanceIDRPC")]
        private static class BeehiveInstanceIdPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Beehive __instance, int instanceID, ref int maxInstanceID)
            {
                IsRepeatedReplay(__instance, instanceID, maxInstanceID, false);
                if (HasAppliedReplay(__instance))
                    maxInstanceID = Math.Max(maxInstanceID, Beehive.currentMaxInstanceID);
            }
        }

        /// <summary>
        /// As with Beehive, the global maximum is never lowered. An exact repeat also turns off
        /// autoSpawnTracker so a second tracker is not spawned.
        /// </summary>
        [HarmonyPatch(typeof(TrackableNetworkObject), "SetInstanceIDRPC")]
        private static class TrackableInstanceIdPatch
        {
            [HarmonyPrefix]
            private static void Prefix(TrackableNetworkObject __instance, int instanceID,
                ref int maxInstanceID, ref bool autoSpawnTracker)
            {
                bool Repeat = IsRepeatedReplay(__instance, instanceID, maxInstanceID, autoSpawnTracker);
                if (HasAppliedReplay(__instance))
                    maxInstanceID = Math.Max(maxInstanceID, TrackableNetworkObject.currentMaxInstanceID);
                if (Repeat) autoSpawnTracker = false;
            }

            /// <summary>
            /// Runs after the RPC body and fires OnTrackableObjectCreated once per replay record.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(TrackableNetworkObject __instance)
            {
                if (TryTakeTrackableCreated(__instance))
                    TrackableNetworkObject.OnTrackableObjectCreated?.Invoke(__instance.instanceID);
            }
        }

        /// <summary>
        /// __0, __1 and __2 bind the original arguments by position. Returning false skips the
        /// original method.
        /// </summary>
        [HarmonyPatch(typeof(PhotonView), "RPC", typeof(string), typeof(RpcTarget), typeof(object[]))]
        private static class GroupRpcPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(PhotonView __instance, string __0, RpcTarget __1, object[] __2)
            { return !Defer(__instance, __0, __1, null, __2); }
        }

        /// <summary>
        /// The group target passed here has no effect, because ResolveRecipient uses the player
        /// whenever one is given.
        /// </summary>
        [HarmonyPatch(typeof(PhotonView), "RPC", typeof(string), typeof(Player), typeof(object[]))]
        private static class PlayerRpcPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(PhotonView __instance, string __0, Player __1, object[] __2)
            { return !Defer(__instance, __0, RpcTarget.All, __1, __2); }
        }
    }
}
