/*
 * Tracks when generated hooked prop outputs are ready across a Photon room, and publishes the
 * shared state that decides it. Readiness checks combine room custom properties (per-actor
 * acknowledgements, RPC delivery catalogs, target envelopes) with the local ledger held in
 * Current. Each client builds its acknowledgement once into AckValue, and other peers parse it
 * through a per-actor cache keyed by the property's reference. The Publish* methods build a new
 * Ledger at Current.Revision + 1 from copied record arrays and return whether Publish accepted it.
 * ObserveZones checks living characters against effect zone volumes, queues enter/exit edges in
 * Edges, and after a migration writes the observed occupancy back into the ledger.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace JALLETIX.Library
{
    internal sealed partial class HookedPropGeneration
    {
        /// <summary>
        /// With no Room, this counts as ready. Otherwise the master must have finished its own
        /// initialization. Each required actor still in the room must then appear in the delivered
        /// list when the RPC catalog holds calls, and each remote one must have acknowledged this
        /// output's revision as initialized. Actors who left are skipped, so a departure cannot
        /// block readiness, and the local actor is exempt from the acknowledgement check.
        /// </summary>
        private bool RequiredReady(LocalOutput Output)
        {
            if (Room == null) return true;
            if (PhotonNetwork.IsMasterClient && !Output.MasterInitialized) return false;
            GeneratedRpcDeferral.BatchCatalog Catalog = ObserveRpc(Output, out int[] Delivered, out _);
            foreach (int Actor in Output.RequiredActors)
            {
                if (!Room.Players.ContainsKey(Actor)) continue;
                // Array.BinarySearch assumes Delivered is sorted ascending; a negative result
                // means the actor is absent.
                if (Catalog.HasCalls && Array.BinarySearch(Delivered, Actor) < 0) return false;
                if (Actor != PhotonNetwork.LocalPlayer.ActorNumber && !AckMatches(Actor, Output, true)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the pending preparation's actor list while that preparation targets this exact
        /// output (same request, target and revision). Otherwise it takes the room's current player
        /// numbers, sorted ascending, which needs a non-null Room.
        /// </summary>
        private int[] RequiredOrCurrentActors(LocalOutput Output)
        {
            if (Current?.Preparing is Preparation Pending &&
                Declarations[Pending.RecordIndex].Occurrence.RequestIndex == Output.Key.RequestIndex &&
                Pending.TargetIndex == Output.Key.TargetIndex &&
                Pending.Revision == Output.Revision)
                return Output.RequiredActors;
            int[] Actors = new int[Room.Players.Count];
            int Count = 0;
            foreach (int Actor in Room.Players.Keys) Actors[Count++] = Actor;
            Array.Sort(Actors);
            return Actors;
        }

        /// <summary>
        /// Builds this client's acknowledgement once and then, on every call, waits for the room to
        /// echo it back. Because the value is cached in AckValue, later calls only recheck the
        /// echo. A false from AwaitEcho with a recorded Failure becomes an exception; a false with
        /// no failure leaves the call returning normally.
        /// </summary>
        private void PublishAck()
        {
            int Actor = PhotonNetwork.LocalPlayer.ActorNumber;
            if (AckValue == null)
            {
                List<LocalOutput> Outputs = new(this.Outputs.Values);
                // Entries are sent in ascending key order because AckMatches rejects any
                // acknowledgement whose keys do not strictly increase.
                Outputs.Sort((Left, Right) => Left.Key.CompareTo(Right.Key));
                object[] Entries = new object[Outputs.Count];
                for (int Index = 0; Index < Entries.Length; Index++)
                {
                    LocalOutput Output = Outputs[Index];
                    // Each entry is [request index, target index, revision, hash, initialized byte
                    // 0 or 1], the exact shape AckMatches validates.
                    Entries[Index] = new object[]
                    {
                        Output.Key.RequestIndex, Output.Key.TargetIndex, Output.Revision, Output.Hash,
                        (byte)(Output.Initialized ? 1 : 0)
                    };
                }
                // Header layout is protocol, generation epoch, layout revision, entries;
                // AckMatches reads element 1 as the epoch and element 3 as the entry list.
                AckValue = new object[] { AckProtocol, Run.GenerationEpoch, Run.LayoutRevision, Entries };
                RequireBudget(
                    new Hashtable { [AckKey(Actor)] = AckValue }, null, false);
            }
            if (!AckPublication.AwaitEcho(Room, AckKey(Actor), AckValue,
                "Hooked generation acknowledgement was rejected.") && AckPublication.Failure is { } Failure)
                throw new InvalidOperationException(Failure);
        }

        /// <summary>
        /// Checks whether the actor's published acknowledgement covers this output's current
        /// revision and, when Initialized is true, also reports the output as initialized. A
        /// missing property, an acknowledgement from another generation epoch, a missing entry or
        /// another revision all return false. A matching revision with a different hash throws,
        /// because the two peers produced different outputs for the same revision.
        /// </summary>
        private bool AckMatches(int Actor, LocalOutput Output, bool Initialized = false)
        {
            object Value = Room.CustomProperties[AckKey(Actor)];
            if (Value == null) return false;
            // The epoch is checked before full validation, so a leftover acknowledgement from
            // another generation reads as not yet acknowledged instead of throwing as malformed.
            if (Value is object[] { Length: > 1 } AckForEpoch &&
                AckForEpoch[1] is string Epoch && Epoch != Run.GenerationEpoch) return false;
            // Parsed results are cached per actor and reused while the room still holds the same
            // object reference; a new property value triggers a full reparse.
            if (!ActorAcknowledgements.TryGetValue(Actor, out var Cached) || Cached.Value != Value)
            {
                if (Value is not object[] { Length: 4 } Ack || !Header(Ack, AckProtocol) ||
                    Ack[3] is not object[] Entries || Entries.Length > GeneratedBatchKey.MaximumCount)
                    throw new InvalidOperationException("Hooked generation acknowledgement is malformed.");
                Dictionary<GeneratedBatchKey, Acknowledgement> Acknowledgements =
                    new Dictionary<GeneratedBatchKey, Acknowledgement>(Entries.Length);
                GeneratedBatchKey? Previous = null;
                foreach (object RawEntry in Entries)
                {
                    // Each entry needs five fields: a record index within Run.Slots, a target
                    // below the key's maximum count, a positive revision, a 32-byte hash and an
                    // initialized flag of 0 or 1. Anything else throws.
                    if (RawEntry is not object[] { Length: 5 } Entry ||
                        Entry[0] is not int Record || Record < 0 || Record >= Run.Slots.Length ||
                        Entry[1] is not int Target || Target is < 0 or >= GeneratedBatchKey.MaximumCount ||
                        Entry[2] is not int EntryRevision || EntryRevision <= 0 ||
                        Entry[3] is not byte[] EntryHash || EntryHash.Length != 32 ||
                        Entry[4] is not byte EntryInitialized || EntryInitialized > 1)
                        throw new InvalidOperationException("Hooked acknowledgement entries are malformed.");
                    GeneratedBatchKey EntryKey = GeneratedBatchKey.Hooked(Record, Target);
                    // The target must also exist on that record's declaration, not just fall below
                    // the global limit.
                    if (Target >= Declarations[RecordIndex(Record)].Occurrence.HookedTargets.Length)
                        throw new InvalidOperationException("Hooked acknowledgement references a foreign target.");
                    // Keys must strictly increase. For example, entries (0,0),(0,1),(0,1) fail on
                    // the third because its key compares equal to the previous one, and a
                    // descending pair fails the same way.
                    if (Previous is { } Earlier && EntryKey.CompareTo(Earlier) <= 0)
                        throw new InvalidOperationException("Hooked acknowledgement entries are unordered or duplicate.");
                    Acknowledgements.Add(
                        EntryKey, new Acknowledgement(EntryRevision, (byte[])EntryHash.Clone(), EntryInitialized == 1));
                    Previous = EntryKey;
                }
                Cached = (Value, Acknowledgements);
                ActorAcknowledgements[Actor] = Cached;
            }
            if (!Cached.Entries.TryGetValue(Output.Key, out Acknowledgement Acknowledged) ||
                Acknowledged.Revision != Output.Revision) return false;
            if (!Acknowledged.Hash.AsSpan().SequenceEqual(Output.Hash))
                throw new InvalidOperationException("Hooked generation acknowledgement output hash diverged.");
            // When Initialized is false, any matching revision and hash is enough.
            return !Initialized || Acknowledged.Initialized;
        }

        /// <summary>
        /// Republishes this output's RPC property with the sequence number from Source advanced by
        /// one. It uses Photon's expected-properties form, so the room applies the change only
        /// while the stored property still equals Source. The checked increment throws when element
        /// 12 is int.MaxValue.
        /// </summary>
        private void MutateRpc(LocalOutput Output, GeneratedRpcDeferral.BatchCatalog Catalog, int[] Delivered, object[] Source)
        {
            int NextSequence = checked((int)Source[12] + 1);
            object[] Value = EncodeRpc(
                Output.Key, Output.Revision, Output.Hash, Catalog, Delivered, NextSequence, Output.MaximumCatalogBytes);
            // The budget is checked with an RpcSnapshot of the new value before the write is
            // attempted.
            RequireBudget(
                new Hashtable { [RpcKey(Output.Key)] = Value },
                null, false, new RpcSnapshot(
                Value, Output.Key, Output.Revision, Output.Hash, Catalog, Delivered, Output.MaximumCatalogBytes));
            if (!Room.SetCustomProperties(
                new Hashtable { [RpcKey(Output.Key)] = Value },
                new Hashtable { [RpcKey(Output.Key)] = Source }))
                throw new InvalidOperationException("Hooked RPC publication was rejected.");
            // RpcMutation holds the value that was sent; whether the room kept it depends on the
            // server's comparison against Source.
            Output.RpcMutation = Value;
        }

        /// <summary>
        /// Only views registered to a generated output can be ready; unknown views report false.
        /// </summary>
        internal bool OriginReady(PhotonView View) => Views.TryGetValue(View, out LocalOutput Output) && Output.Initialized;

        /// <summary>
        /// True while a replacement is under way for a key whose output is no longer in Outputs.
        /// </summary>
        internal bool FakeRegistryUnstable => Replacing is { } Key && !Outputs.ContainsKey(Key);

        /// <summary>
        /// Walks from Value up through its parents, and the nearest registered target root decides.
        /// That root is ready only when its batch is not being replaced and has an initialized
        /// output. Transforms with no target ancestor are ready, and Unity's bool conversion ends
        /// the walk at the top or at a destroyed transform.
        /// </summary>
        internal bool InteractionReady(Transform Value)
        {
            for (Transform Current = Value; Current; Current = Current.parent)
                if (TargetRoots.TryGetValue(Current, out HookedPropTarget Target))
                    return Replacing != Target.BatchKey && Outputs.TryGetValue(
                        Target.BatchKey, out LocalOutput Output) && Output.Initialized;
            return true;
        }

        internal bool TryGetGeneratedRoot(Transform Value, GameObject Source, out Transform Root)
        {
            // The in-progress capture is searched before committed outputs, so a match there wins.
            if (ActiveCapture?.TryGetGeneratedRoot(Value, Source, out Root) == true) return true;
            foreach (LocalOutput Output in Outputs.Values)
                if (Output.Origins?.TryGetGeneratedRoot(Value, Source, out Root) == true) return true;
            Root = null;
            return false;
        }

        /// <summary>
        /// Finds the nearest target root above Source and reports the revision of the generation
        /// that owns it. That is the active capture's revision when the capture belongs to the same
        /// target, otherwise the committed output's revision. A target root with neither throws,
        /// and with no target ancestor the method returns false with Target null and Revision 0.
        /// </summary>
        internal bool TryGetSourceLifetime(Transform Source, out HookedPropTarget Target, out int Revision)
        {
            for (Transform Current = Source; Current; Current = Current.parent)
                if (TargetRoots.TryGetValue(Current, out Target))
                {
                    // ReferenceEquals matches only the very same target instance.
                    if (ActiveCapture is { Owner: var Owner } &&
                        ReferenceEquals(Owner, Target))
                    {
                        Revision = ActiveCapture.Revision;
                        return true;
                    }
                    if (Outputs.TryGetValue(Target.BatchKey, out LocalOutput Output))
                    {
                        Revision = Output.Revision;
                        return true;
                    }
                    throw new InvalidOperationException("Hooked native source has no actual generation lifetime.");
                }
            Target = null;
            Revision = 0;
            return false;
        }

        /// <summary>
        /// Reports the revision the target's source should follow. A pending preparation for the
        /// same record and target comes first; otherwise it is the installed record's committed
        /// revision for that target, or null when the record is not installed.
        /// </summary>
        internal int? SourceLifetimeRevision(HookedPropTarget Target)
        {
            int Index = RecordIndex(Target.Occurrence.RequestIndex);
            if (Current?.Preparing is Preparation Pending &&
                Pending.RecordIndex == Index &&
                Pending.TargetIndex == Target.TargetIndex)
                return Pending.Revision;
            Record Installed = Current.Records[Index];
            return Installed == null ? null : Installed.Committed[Target.TargetIndex];
        }

        /// <summary>
        /// Returns false only for views that are not generated outputs. Offline or non-master
        /// clients accept the view without storing anything. The master keeps the latest sender and
        /// state per view id, overwriting earlier ones, and adds the target actor to MobActors.
        /// </summary>
        internal bool TryRefreshMobState(PhotonView View, int SenderActor, int TargetActor, int State)
        {
            if (!Views.TryGetValue(View, out LocalOutput Output)) return false;
            if (Room == null || !PhotonNetwork.IsMasterClient) return true;
            Output.MobStates[View.ViewID] = (SenderActor, State);
            Output.MobActors.Add(TargetActor);
            return true;
        }

        /// <summary>
        /// Raises Next to the largest NextFakeId in any published hooked target envelope across all
        /// declarations and targets. For example, Next 10 with envelopes reporting 7 and 15 returns
        /// 15. With no Room, or with no target properties, Next comes back unchanged.
        /// </summary>
        internal int IncludeFakeItemHighWater(int Next)
        {
            foreach (Declaration Declaration in Declarations)
                for (int TargetIndex = 0; TargetIndex < Declaration.Occurrence.HookedTargets.Length; TargetIndex++)
                {
                    var Key = GeneratedBatchKey.Hooked(
                        Declaration.Occurrence.RequestIndex, TargetIndex);
                    if (Room == null
                        || Room.CustomProperties[TargetKey(Key)] is not object[] Raw) continue;
                    // Element 5 of the raw target property carries the catalog byte limit; a
                    // shorter array or a non-int value passes 0.
                    int MaximumCatalogBytes = Raw.Length > 5 && Raw[5] is int Value
                        ? Value : 0;
                    ReadTarget(Key, MaximumCatalogBytes, out ViewBatchEnvelope Envelope,
                        out _, out _, out _);
                    Next = Math.Max(Next, Envelope.NextFakeId);
                }
            return Next;
        }

        /// <summary>
        /// Scans the same published target envelopes in declaration and target order and returns
        /// the first key whose envelope lists ViewId. If none does, Key is reset to default.
        /// </summary>
        internal bool TryFindPendingView(int ViewId, out GeneratedBatchKey Key)
        {
            foreach (Declaration Declaration in Declarations)
                for (int TargetIndex = 0; TargetIndex < Declaration.Occurrence.HookedTargets.Length; TargetIndex++)
                {
                    Key = GeneratedBatchKey.Hooked(Declaration.Occurrence.RequestIndex, TargetIndex);
                    if (Room == null
                        || Room.CustomProperties[TargetKey(Key)] is not object[] Raw) continue;
                    int MaximumCatalogBytes = Raw.Length > 5 && Raw[5] is int Value
                        ? Value : 0;
                    ReadTarget(Key, MaximumCatalogBytes, out ViewBatchEnvelope Envelope,
                        out _, out _, out _);
                    foreach (int Pending in Envelope.ViewIds)
                        if (Pending == ViewId) return true;
                }
            Key = default;
            return false;
        }

        /// <summary>
        /// Republishes the ledger unchanged except for the next revision once the room clock has
        /// moved into a later ClockPhaseMilliseconds bucket than the stored anchor. With 1000 ms
        /// phases, anchor 4500 and now 5200 fall in buckets 4 and 5 with a difference of 700, so it
        /// publishes. Now 4900 stays in bucket 4 and does nothing.
        /// </summary>
        private bool PublishClockAnchor()
        {
            if (Room == null || Current == null) return false;
            uint Now = RoomTimestamp;
            // The unchecked subtraction cast to int keeps the ordering across uint wraparound, so
            // a timestamp behind the anchor gives a negative difference and blocks publication.
            return unchecked(Now / ClockPhaseMilliseconds) != unchecked(Current.ClockAnchor / ClockPhaseMilliseconds) &&
                unchecked((int)(Now - Current.ClockAnchor)) >= 0 &&
                Publish(new Ledger(checked(Current.Revision + 1), Current.Records, Current.ClockEpoch,
                    Current.ClockAnchor, Current.CheckpointRestoreClock, Current.Preparing), null, false);
        }

        /// <summary>
        /// Gives every fog zone that has never received a command (revision 0) its initial command
        /// from the zone's settings. This applies only to installed records whose ordinary and
        /// committed outputs are ready, and is skipped during feature mutation. Returns false when
        /// nothing needed seeding or Publish declined.
        /// </summary>
        private bool PublishInitialFog()
        {
            if (Current == null || Run.FeatureMutationActive) return false;
            Record[] Updated = null;
            long Revision = checked(Current.Revision + 1);
            double? Clock = null;
            for (int Index = 0; Index < Declarations.Length; Index++)
            {
                Declaration Declaration = Declarations[Index];
                Record Existing = Current.Records[Index];
                if (Existing == null || !OrdinaryReady(Declaration.Occurrence)
                    || !CommittedOutputsReady(Declaration.Occurrence)) continue;
                Record Replacement = null;
                for (int ZoneIndex = 0; ZoneIndex < Existing.FogCommands.Length; ZoneIndex++)
                {
                    if (Existing.FogCommands[ZoneIndex].Revision != 0) continue;
                    // The record array is cloned at most once per call and each changed record
                    // copied once, so Current's arrays are not modified in place.
                    Updated ??= (Record[])Current.Records.Clone();
                    Replacement ??= Updated[Index] = Existing.Copy(null, null, null, null);
                    FogZoneSettings Settings = Declaration.FogZones[ZoneIndex].Settings;
                    // The presentation clock is read once so every command seeded in this ledger
                    // shares one timestamp, and each is stamped with the ledger's new revision.
                    Clock ??= Run.PresentationClock;
                    Replacement.FogCommands[ZoneIndex] = new FogCommand(
                        Settings.InitiallyEnabled, 0, Clock.Value,
                        Settings.Transition.CoverDelaySeconds, Revision);
                }
            }
            return Updated != null && Publish(new Ledger(
                Revision, Updated, Current.ClockEpoch, Current.ClockAnchor,
                Current.CheckpointRestoreClock, Current.Preparing), null, false);
        }

        /// <summary>
        /// Publishes flow start entries for targets whose preceding generation is ready. It
        /// requires an active run with original map sources retired, no feature mutation or
        /// preparation under way, and a ready presentation clock.
        /// </summary>
        private bool PublishReadyFlows()
        {
            if (Current == null || !Run.Active || !Run.OriginalMapSourcesRetired
                || Run.FeatureMutationActive || Current.Preparing is not null
                || !Run.PresentationClockReady) return false;
            Record[] Updated = null;
            long Revision = checked(Current.Revision + 1);
            double? OccurredAt = null;
            for (int RecordIndex = 0; RecordIndex < Declarations.Length; RecordIndex++)
            {
                FeatureOccurrence Occurrence = Declarations[RecordIndex].Occurrence;
                Record Installed = Current.Records[RecordIndex];
                if (Installed == null) continue;
                Record Replacement = null;
                for (int TargetIndex = 0; TargetIndex < Installed.FlowStarts.Length; TargetIndex++)
                {
                    FlowPresentationStart Start = Installed.FlowStarts[TargetIndex];
                    // Target 0 follows generation 0, and each later target follows the committed
                    // revision of the target before it. For example, Committed [3, 0, …] gives
                    // target 1 an expected revision of 3 and target 2 an expected 0, which skips
                    // target 2 until target 1 commits.
                    int Expected = TargetIndex == 0 ? 0 : Installed.Committed[TargetIndex - 1];
                    if ((Start.Revision != 0 && Start.GenerationRevision == Expected) || (TargetIndex != 0 && Expected == 0))
                        continue;
                    // The readiness gate runs only before a record's first change; if the
                    // occurrence or its lighting is not ready, the rest of that record's targets
                    // wait for a later call.
                    if (Replacement == null && (!Run.IsOccurrenceReady(Occurrence) || !FlowLightingReady(Occurrence)))
                        break;
                    Updated ??= (Record[])Current.Records.Clone();
                    Replacement ??= Updated[RecordIndex] = Installed.Copy(null, null, null, null);
                    OccurredAt ??= Run.PresentationClock;
                    // The restore endpoint carries over only when the old start already referred
                    // to the same generation.
                    Replacement.FlowStarts[TargetIndex] = new FlowPresentationStart(
                        Expected, OccurredAt.Value, Revision,
                        Start.GenerationRevision == Expected && Start.RestoreEndpoint);
                }
            }
            // Published with no preparation, matching the precondition that none was pending.
            return Updated != null && Publish(new Ledger(
                Revision, Updated, Current.ClockEpoch, Current.ClockAnchor,
                Current.CheckpointRestoreClock, null), null, false);
        }

        /// <summary>
        /// True when every slot's light volume projection is prepared; an occurrence without slots
        /// counts as ready.
        /// </summary>
        private bool FlowLightingReady(FeatureOccurrence Occurrence)
        {
            foreach (MapSlot Slot in Occurrence.Slots)
                if (!Run.LightVolumes.ProjectionPrepared(Slot)) return false;
            return true;
        }

        /// <summary>
        /// Checks which effect zones contain a living player and queues enter/exit edges for each
        /// action category (prop, fog, native source, interaction) active on a declaration. It is
        /// skipped while migrating without a local character.
        /// </summary>
        private void ObserveZones()
        {
            if (Current == null || !Run.Active || !Run.OriginalMapSourcesRetired || Migrating && !Character.localCharacter) return;
            FeatureOccurrence Ready = Run.ReadyCurrentSlot?.Occurrence;
            List<Vector3> Passengers = null;
            for (int RecordIndex = 0; RecordIndex < Declarations.Length; RecordIndex++)
            {
                Declaration Declaration = Declarations[RecordIndex];
                Record Installed = Current.Records[RecordIndex];
                if (Installed == null || OccurrenceReleased(Declaration.Occurrence)) continue;
                bool PropActions = Declaration.ActionCount > 0
                    && (Installed.Initialized || Ready == Declaration.Occurrence);
                bool FogActions = Declaration.FogActionCount > 0 && Run.IsOccurrenceReady(Declaration.Occurrence);
                bool NativeActions = Declaration.NativeSourceActionCount > 0
                    && Run.IsOccurrenceReady(Declaration.Occurrence)
                    && FlowLightingReady(Declaration.Occurrence);
                bool InteractionActions = Declaration.InteractionActionCount > 0
                    && Run.IsOccurrenceReady(Declaration.Occurrence);
                if (!PropActions && !FogActions && !NativeActions && !InteractionActions) continue;
                // Passenger positions are gathered only once some declaration has an active
                // category. With no Room every living character counts; online, only those whose
                // owner is still in the room.
                if (Passengers == null)
                {
                    Passengers = new List<Vector3>();
                    foreach (Character Candidate in PlayerHandler.GetAllPlayerCharacters())
                        if (Candidate && !Candidate.data.dead
                            && (Room == null || Room.Players.ContainsKey(Candidate.photonView.OwnerActorNr)))
                            Passengers.Add(Candidate.Center);
                }
                // When the record is already initialized, the first local observation only sets
                // the Observed flags without raising edges, and during migration it raises none at
                // all. The same rule applies to the other three categories.
                bool TargetSideInitialized = Installed.Initialized && (!Declaration.ObservedInitialized || Migrating);
                bool FogTargetSideInitialized = Installed.FogInitialized
                    && (!Declaration.FogObservedInitialized || Migrating);
                bool NativeTargetSideInitialized = Installed.NativeSourceInitialized
                    && (!Declaration.NativeSourceObservedInitialized || Migrating);
                bool InteractionTargetSideInitialized = Installed.InteractionInitialized
                    && (!Declaration.InteractionObservedInitialized || Migrating);
                for (int ZoneIndex = 0; ZoneIndex < Declaration.Zones.Length; ZoneIndex++)
                {
                    // A zone is occupied when any passenger, moved into the local space of any
                    // active resolved root, lies inside that root's volume.
                    bool Current = false;
                    foreach (ResolvedEffectZone Resolved in Declaration.ResolvedZones[ZoneIndex])
                    {
                        if (Passengers.Count == 0 || !Resolved.Root || !Resolved.Root.activeInHierarchy) continue;
                        Matrix4x4 Local = Resolved.Root.transform.worldToLocalMatrix;
                        foreach (Vector3 Passenger in Passengers)
                            if (JalletixZoneMath.Contains(Resolved.Volume, Local.MultiplyPoint3x4(Passenger)))
                            { Current = true; break; }
                        if (Current) break;
                    }
                    bool PropEdge = PropActions && Declaration.Zones[ZoneIndex].PropTriggers.Count != 0
                        && !TargetSideInitialized
                        && Current != Declaration.Observed[ZoneIndex];
                    bool FogEdge = FogActions && Declaration.Zones[ZoneIndex].FogTriggers.Count != 0
                        && !FogTargetSideInitialized
                        && Current != Declaration.FogObserved[ZoneIndex];
                    bool NativeEdge = NativeActions && Declaration.Zones[ZoneIndex].NativeSourceTriggers.Count != 0
                        && !NativeTargetSideInitialized
                        && Current != Declaration.NativeSourceObserved[ZoneIndex];
                    bool InteractionEdge = InteractionActions
                        && Declaration.Zones[ZoneIndex].InteractionTriggers.Count != 0
                        && !InteractionTargetSideInitialized
                        && Current != Declaration.InteractionObserved[ZoneIndex];
                    // Observed flags update for every active category even when no edge is raised,
                    // so the next call compares against this result.
                    if (PropActions) Declaration.Observed[ZoneIndex] = Current;
                    if (FogActions) Declaration.FogObserved[ZoneIndex] = Current;
                    if (NativeActions) Declaration.NativeSourceObserved[ZoneIndex] = Current;
                    if (InteractionActions) Declaration.InteractionObserved[ZoneIndex] = Current;
                    if (PropEdge || FogEdge || NativeEdge || InteractionEdge)
                    {
                        // The journal holds at most 256 pending edges; overflowing it throws
                        // rather than dropping a transition.
                        if (Edges.Count == 256) throw new InvalidOperationException("Effect zone action journal is full.");
                        // One queued edge combines every category that changed for this zone. Only
                        // interaction edges carry a presentation-clock timestamp; the others carry
                        // 0.
                        Edges.Enqueue((RecordIndex, ZoneIndex, Current
                            ? JalletixEffectZoneTransition.Enter : JalletixEffectZoneTransition.Exit,
                            (PropEdge ? ZoneActions.PropTrigger : ZoneActions.None)
                            | (FogEdge ? ZoneActions.FogTrigger : ZoneActions.None)
                            | (NativeEdge ? ZoneActions.NativeSourceTrigger : ZoneActions.None)
                            | (InteractionEdge ? ZoneActions.InteractionTrigger : ZoneActions.None),
                            InteractionEdge ? Run.PresentationClock : 0));
                    }
                }
                Declaration.ObservedInitialized |= PropActions;
                Declaration.FogObservedInitialized |= FogActions;
                Declaration.NativeSourceObservedInitialized |= NativeActions;
                Declaration.InteractionObservedInitialized |= InteractionActions;
            }
            // No declaration had any active category, so there is no occupancy to migrate and the
            // flag is cleared.
            if (Passengers == null)
            {
                Migrating = false;
                return;
            }
            // After a migration, and only with nothing Pending, the locally observed occupancy is
            // written into copies of the records for each category that is initialized both in the
            // ledger and locally.
            if (!Migrating || Pending != null) return;
            Record[] Updated = (Record[])Current.Records.Clone();
            for (int RecordIndex = 0; RecordIndex < Updated.Length; RecordIndex++)
            {
                Declaration Declaration = Declarations[RecordIndex];
                Record Installed = Updated[RecordIndex];
                if (Installed == null || OccurrenceReleased(Declaration.Occurrence)
                    || !((Installed.Initialized && Declaration.ObservedInitialized)
                        || (Installed.FogInitialized && Declaration.FogObservedInitialized)
                        || (Installed.NativeSourceInitialized
                            && Declaration.NativeSourceObservedInitialized)
                        || (Installed.InteractionInitialized
                            && Declaration.InteractionObservedInitialized))) continue;
                Record Replacement = Updated[RecordIndex] = Installed.Copy(null, null, null, null);
                for (int ZoneIndex = 0; ZoneIndex < Declaration.Zones.Length; ZoneIndex++)
                {
                    if (Installed.Initialized && Declaration.ObservedInitialized)
                        Set(Replacement.Occupied, ZoneIndex, Declaration.Observed[ZoneIndex]);
                    if (Installed.FogInitialized && Declaration.FogObservedInitialized)
                        Set(Replacement.FogOccupied, ZoneIndex, Declaration.FogObserved[ZoneIndex]);
                    if (Installed.NativeSourceInitialized && Declaration.NativeSourceObservedInitialized)
                        Set(Replacement.NativeSourceOccupied, ZoneIndex,
                            Declaration.NativeSourceObserved[ZoneIndex]);
                    if (Installed.InteractionInitialized && Declaration.InteractionObservedInitialized)
                        Set(Replacement.InteractionOccupied, ZoneIndex,
                            Declaration.InteractionObserved[ZoneIndex]);
                }
            }
            // Migrating clears only when Publish succeeds, so a declined publication is retried on
            // the next call.
            if (Publish(new Ledger(checked(Current.Revision + 1), Updated, Current.ClockEpoch,
                Current.ClockAnchor, Current.CheckpointRestoreClock, Current.Preparing), null, false)) Migrating = false;
        }
    }
}
