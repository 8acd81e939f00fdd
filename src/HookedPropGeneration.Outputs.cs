/*
 * Keeps each locally generated hooked prop output in step with the room. For each output it checks
 * the output still matches the ledger revision, reconciles the RPC catalog held in a room
 * property, replays catalogued calls to actors, and finishes initialization once delivery and
 * acknowledgements agree. The master client rewrites catalogs through compare-and-swap property
 * writes, and holds each output through its pending RpcMutation until the write echoes. Other
 * clients initialize from the delivered list and publish a sorted acknowledgement of their
 * outputs, which the master parses once per observed object and caches per actor. The remaining
 * members answer readiness and lifetime queries by walking transforms up to target roots, and
 * publish new ledger revisions for clock anchors, initial fog commands and flow starts using
 * copy-on-write records.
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
        /// Makes one reconciliation pass over every output; on the master each output takes at most
        /// one catalog write per pass, and the next write waits for the echo of the previous one.
        /// </summary>
        void MaintainOutputs()
        {
            // Without a room there is no shared state to reconcile, so outputs are left as they
            // are.
            if (Room == null)
                return;
            foreach (KeyValuePair<GeneratedBatchKey, LocalOutput> Entry in Outputs)
            {
                LocalOutput Output = Entry.Value;
                int Position = RecordIndex(Output.Key.RequestIndex);
                // The expected revision is the preparing revision when this exact record and
                // target are being prepared, otherwise the committed revision, or 0 when the
                // record is absent; an output built for any other revision is skipped.
                int Revision = Current?.Preparing is Preparation Prepared && Prepared.RecordIndex == Position && Prepared.TargetIndex == Output.Key.TargetIndex
                    ? Prepared.Revision : Current.Records[Position]?.Committed[Output.Key.TargetIndex] ?? 0;
                if (Revision != Output.Revision)
                    continue;
                // ObserveRpc yields the published catalog, the sorted array of actors it was
                // delivered to, and the raw envelope whose element 12 is the publication revision.
                GeneratedRpcDeferral.BatchCatalog Catalog = ObserveRpc(Output, out int[] Delivered, out object[] Observed);
                if (Output.RpcMutation is object[] Reserved) {
                    int ObservedRevision = (int)Observed[12], ReservedRevision = (int)Reserved[12];
                    // A pending write reserves observed revision plus one. Example: a write made
                    // from revision 4 reserves 5; observing 4 means the echo has not arrived yet,
                    // so the output waits; observing 3 or lower, or 5 with different contents,
                    // throws; observing 5 with equal contents, or anything above 5, clears the
                    // reservation.
                    if (ObservedRevision == ReservedRevision - 1)
                        continue;
                    if (ObservedRevision < ReservedRevision - 1 || ObservedRevision == ReservedRevision && !PhotonPropertyProtocol.SameValue(Observed, Reserved))
                        throw new InvalidOperationException("Hooked RPC publication changed or moved backwards at one revision.");
                    Output.RpcMutation = null;
                }
                int LocalActor = PhotonNetwork.LocalPlayer.ActorNumber;
                bool InitializedBefore = Output.Initialized;
                if (PhotonNetwork.IsMasterClient)
                {
                    // Mob state refreshes recorded by TryRefreshMobState are folded into the
                    // catalog, and the actors they targeted are dropped from the delivered list so
                    // the replay loop below reaches them again. Both pending sets are cleared even
                    // when nothing changed.
                    if (Output.MobStates.Count != 0) {
                        GeneratedRpcDeferral.BatchCatalog Refreshed = Catalog;
                        foreach (KeyValuePair<int, (int Sender, int State)> Mob in Output.MobStates)
                            Refreshed = Refreshed.WithMobState(Mob.Key, Mob.Value.Sender, Mob.Value.State);
                        var Retained = new List<int>(Delivered.Length);
                        foreach (int Actor in Delivered)
                            if (!Output.MobActors.Contains(Actor))
                                Retained.Add(Actor);
                        Output.MobStates.Clear();
                        Output.MobActors.Clear();
                        // When the catalog is still the same object and no actor was dropped, no
                        // write is made and processing continues with this output.
                        if (!ReferenceEquals(Refreshed, Catalog) || Retained.Count != Delivered.Length) {
                            MutateRpc(Output, Refreshed, Retained.ToArray(), Observed);
                            continue;
                        }
                    }
                    // Beehive effect ownership that is unset (0 or below) or held by an actor who
                    // has left is claimed by the master; an owner still in the room who is not
                    // this client is fatal.
                    if (Catalog.HasBeehiveInitialization && Catalog.BeehiveEffectOwnerActor != LocalActor) {
                        if (Catalog.BeehiveEffectOwnerActor > 0 && Room.Players.ContainsKey(Catalog.BeehiveEffectOwnerActor))
                            throw new InvalidOperationException("Hooked Beehive effect ownership cannot move from a living actor.");
                        MutateRpc(Output, Catalog.WithBeehiveEffectOwner(LocalActor), Delivered, Observed);
                        continue;
                    }
                    // Only actors still in the room are considered. The loop stops after the first
                    // actor it adds to the delivered list, because that write is now pending.
                    foreach (int Actor in RequiredOrCurrentActors(Output))
                    {
                        if (!Room.Players.ContainsKey(Actor))
                            continue;
                        // BinarySearch depends on Delivered staying sorted, which the Array.Sort
                        // below preserves for each new entry.
                        bool AlreadyDelivered = Array.BinarySearch(Delivered, Actor) >= 0;
                        // The local actor is skipped only when it is already delivered and either
                        // initialized or already sent its replay; otherwise it is replayed.
                        if (Actor == LocalActor) {
                            if (AlreadyDelivered) {
                                if (Output.Initialized || Output.LocalReplaySent)
                                    continue;
                            }
                        }
                        else if (!AckMatches(Actor, Output))
                            continue;
                        else if (AlreadyDelivered && (ActorAcknowledgements[Actor].Values[Output.Key].Initialized || Output.ReplayedRegistrations.TryGetValue(Actor, out object Sequence) && Sequence == ActorAcknowledgements[Actor].Key)) {
                            // A remote actor is replayed only once its acknowledgement matches
                            // this output's revision and hash. If it is already delivered, it is
                            // skipped when it reports initialization or when this same
                            // acknowledgement object already triggered a replay, so a newer
                            // acknowledgement from that actor can trigger another.
                            continue;
                        }
                        else
                            Output.ReplayedRegistrations[Actor] = ActorAcknowledgements[Actor].Key;
                        Catalog.ReplayActor(Run, Room, Actor, Run.Retirement.RetiredViewIds);
                        if (Actor == LocalActor)
                            Output.LocalReplaySent = true;
                        // A newly reached actor is appended and the array re-sorted, e.g.
                        // delivered {2, 7} plus actor 5 gives {2, 5, 7}; the write is published
                        // and the loop ends.
                        if (!AlreadyDelivered) {
                            var Catalogued = new int[Delivered.Length + 1];
                            Array.Copy(Delivered, Catalogued, Delivered.Length);
                            Catalogued[Delivered.Length] = Actor;
                            Array.Sort(Catalogued);
                            MutateRpc(Output, Catalog, Catalogued, Observed);
                            break;
                        }
                    }
                    // Initialization waits while any write is pending, including one started in
                    // this pass, so it always works from the echoed catalog.
                    if (Output.RpcMutation != null)
                        continue;
                    // Peer initialization comes first and master initialization only after it
                    // succeeds; either one is retried on later passes while it returns false.
                    if (!Output.Initialized)
                        Output.Initialized = GeneratedRpcDeferral.CompletePeerInitialization(Run, Output.ViewIds, Catalog);
                    if (Output.Initialized && !Output.MasterInitialized)
                        Output.MasterInitialized = GeneratedRpcDeferral.CompleteMasterInitialization(Run, Output.ViewIds, Catalog);
                }
                else if (!Output.Initialized && (!Catalog.HasCalls || Array.BinarySearch(Delivered, LocalActor) >= 0))
                    Output.Initialized = GeneratedRpcDeferral.CompletePeerInitialization(Run, Output.ViewIds, Catalog);
                // Any change in initialization drops the cached acknowledgement, so PublishAck
                // rebuilds it with the new init flag.
                if (Output.Initialized != InitializedBefore)
                    AckValue = null;
                if (Output.Initialized)
                {
                    if (Replacing is GeneratedBatchKey Active && Active == Output.Key)
                        Replacing = null;
                    var Occurrence = Declarations[RecordIndex(Output.Key.RequestIndex)].Occurrence;
                    // The admissions and publications below run only on the pass in which the
                    // output first becomes initialized, in this order.
                    if (!InitializedBefore)
                        Run.ClimbingFixtures.Admit(Occurrence, Occurrence.HookedTargets[Output.Key.TargetIndex].Root);
                    if (!InitializedBefore)
                        Run.PropInteractions.Admit(Occurrence, Occurrence.HookedTargets[Output.Key.TargetIndex].Root);
                    if (!InitializedBefore)
                        Occurrence.PublishActors(Occurrence.HookedTargets[Output.Key.TargetIndex].Root);
                    if (!InitializedBefore)
                        Run.LightVolumes.PublishCompletedCurrent(Run, Occurrence.Slots[0]);
                }
            }
            // Non-master clients with declarations publish or keep awaiting their acknowledgement
            // after every pass.
            if (!PhotonNetwork.IsMasterClient && Declarations.Length != 0)
                PublishAck();
        }

        bool RequiredReady(LocalOutput Output)
        {
            // With no room every requirement counts as met.
            if (Room == null)
                return true;
            // The master also needs its own master-side initialization.
            if (PhotonNetwork.IsMasterClient && !Output.MasterInitialized)
                return false;
            GeneratedRpcDeferral.BatchCatalog Catalog = ObserveRpc(Output, out int[] Delivered, out _);
            // An actor still in the room blocks readiness when the catalog has calls not yet
            // delivered to it, or when it is remote and has not acknowledged this revision and
            // hash as initialized; && binds tighter than ||, so these are two separate conditions.
            // Actors who have left never block.
            foreach (int Actor in Output.RequiredActors)
                if (Room.Players.ContainsKey(Actor) && (Catalog.HasCalls && Array.BinarySearch(Delivered, Actor) < 0 || Actor != PhotonNetwork.LocalPlayer.ActorNumber && !AckMatches(Actor, Output, true)))
                    return false;
            return true;
        }

        int[] RequiredOrCurrentActors(LocalOutput Output)
        {
            // While this output's own target is being prepared at the same revision, only the
            // required actors are returned; otherwise every player in the room is returned in
            // ascending actor number.
            if (Current?.Preparing is Preparation Prepared && Declarations[Prepared.RecordIndex].Occurrence.RequestIndex == Output.Key.RequestIndex && Prepared.TargetIndex == Output.Key.TargetIndex && Prepared.Revision == Output.Revision)
                return Output.RequiredActors;
            var Actors = new int[Room.Players.Count];
            int Count = 0;
            foreach (int Actor in Room.Players.Keys)
                Actors[Count++] = Actor;
            Array.Sort(Actors);
            return Actors;
        }

        void PublishAck()
        {
            int LocalActor = PhotonNetwork.LocalPlayer.ActorNumber;
            // The acknowledgement is rebuilt only when no cached value exists, and RequireBudget
            // sees it before it is published.
            if (AckValue == null)
            {
                var ReadyOutputs = new List<LocalOutput>(Outputs.Values);
                // Entries are sorted by key because AckMatches rejects acknowledgements whose keys
                // are not strictly ascending.
                ReadyOutputs.Sort((Left, Right) => Left.Key.CompareTo(Right.Key));
                var Generations = new object[ReadyOutputs.Count];
                for (int Index = 0; Index != Generations.Length; ++Index)
                {
                    var Output = ReadyOutputs[Index];
                    // Each entry is request, target, revision, hash and init byte, the
                    // five-element shape that AckMatches validates.
                    Generations[Index] = new object[] { Output.Key.RequestIndex, Output.Key.TargetIndex, Output.Revision, Output.Hash, (byte)(Output.Initialized ? 1 : 0) };
                }
                AckValue = new object[] { AckProtocol, Run.GenerationEpoch, Run.LayoutRevision, Generations };
                RequireBudget(new Hashtable { [AckKey(LocalActor)] = AckValue }, null, false);
            }
            // AwaitEcho is called on every pass; a false result is fatal only when it comes with a
            // failure message, otherwise the echo is still outstanding.
            if (!AckPublication.AwaitEcho(Room, AckKey(LocalActor), AckValue, "Hooked generation acknowledgement was rejected."))
                if (AckPublication.Failure is string Failure)
                    throw new InvalidOperationException(Failure);
        }

        bool AckMatches(int Actor, LocalOutput Output, bool Initialized = false)
        {
            var Observed = ((RoomInfo)Room).CustomProperties[AckKey(Actor)];
            // An actor with no acknowledgement property does not match.
            if (Observed == null)
                return false;
            // An acknowledgement tagged with a different generation epoch string belongs to
            // another run and does not match, instead of being rejected as malformed.
            if (Observed is object[] Envelope && Envelope.Length > 1 && Envelope[1] is string OtherEpoch && OtherEpoch != Run.GenerationEpoch)
                return false;
            // Parsing is cached per actor and repeated only when the room property holds a
            // different object, so repeated checks against the same acknowledgement reuse one
            // dictionary.
            if (!ActorAcknowledgements.TryGetValue(Actor, out var Cached) || Cached.Key != Observed) {
                if (!(Observed is object[] Values && Values.Length == 4 && Header(Values, AckProtocol) && Values[3] is object[] Generations && Generations.Length <= 256))
                    throw new InvalidOperationException("Hooked generation acknowledgement is malformed.");
                var Parsed = new Dictionary<GeneratedBatchKey, Acknowledgement>(Generations.Length);
                GeneratedBatchKey Previous = default;
                bool HasPrevious = false;
                foreach (var Value in Generations) {
                    // Each entry needs a request within the run's slots, a target below 256 and
                    // within the declaration's hooked targets, a positive revision, a 32-byte hash
                    // and an init flag of 0 or 1; any violation is fatal.
                    if (!(Value is object[] Generation && Generation.Length == 5 && Generation[0] is int Request && Request >= 0 && Request < Run.Slots.Length && Generation[1] is int Target && Target >= 0 && Target < 256 && Generation[2] is int Revision && Revision > 0 && Generation[3] is byte[] AckHash && AckHash.Length == 32 && Generation[4] is byte Init && Init <= 1))
                        throw new InvalidOperationException("Hooked acknowledgement entries are malformed.");
                    var Key = GeneratedBatchKey.Hooked(Request, Target);
                    if (Target >= Declarations[RecordIndex(Request)].Occurrence.HookedTargets.Length)
                        throw new InvalidOperationException("Hooked acknowledgement references a foreign target.");
                    // Requiring strictly ascending keys rejects both reordered and duplicate
                    // entries with one comparison.
                    if (HasPrevious && Key.CompareTo(Previous) <= 0)
                        throw new InvalidOperationException("Hooked acknowledgement entries are unordered or duplicate.");
                    // The hash is cloned so the cached entry does not share the array held in the
                    // room property.
                    Parsed.Add(Key, new Acknowledgement(Revision, (byte[])AckHash.Clone(), Init == 1));
                    Previous = Key;
                    HasPrevious = true;
                }
                Cached = (Observed, Parsed);
                ActorAcknowledgements[Actor] = Cached;
            }
            // A missing entry or a different revision means the actor has not caught up yet; the
            // same revision with a different hash means the outputs diverged, which is fatal.
            if (!Cached.Values.TryGetValue(Output.Key, out var Ack) || Ack.Revision != Output.Revision)
                return false;
            if (!Ack.Hash.AsSpan().SequenceEqual(Output.Hash))
                throw new InvalidOperationException("Hooked generation acknowledgement output hash diverged.");
            // When Initialized is requested, the actor must also report its output as initialized.
            return !Initialized || Ack.Initialized;
        }

        void MutateRpc(LocalOutput Output, GeneratedRpcDeferral.BatchCatalog Catalog, int[] Delivered, object[] Source)
        {
            // The new publication revision is one above the source's element 12, e.g. 4 becomes 5;
            // checked makes overflow throw instead of wrapping.
            int Revision = checked((int)Source[12] + 1);
            var Encoded = EncodeRpc(Output.Key, Output.Revision, Output.Hash, Catalog, Delivered, Revision, Output.MaximumCatalogBytes);
            RequireBudget(new Hashtable { [RpcKey(Output.Key)] = Encoded }, null, false, new RpcSnapshot(Encoded, Output.Key, Output.Revision, Output.Hash, Catalog, Delivered, Output.MaximumCatalogBytes));
            // Source is passed as the expected properties, so Photon applies the write only if the
            // room property still equals the observed envelope; a false return here is fatal.
            if (!Room.SetCustomProperties(new Hashtable { [RpcKey(Output.Key)] = Encoded }, new Hashtable { [RpcKey(Output.Key)] = Source })) throw new InvalidOperationException("Hooked RPC publication was rejected.");
            // Recording the encoded value makes MaintainOutputs hold this output until the echo
            // arrives.
            Output.RpcMutation = Encoded;
        }

        internal bool OriginReady(PhotonView View) => Views.TryGetValue(View, out LocalOutput Output) && Output.Initialized;

        /// <summary>
        /// True while a replacement key is set but no output exists for it yet.
        /// </summary>
        internal bool FakeRegistryUnstable => Replacing is GeneratedBatchKey Active && !Outputs.ContainsKey(Active);

        internal bool InteractionReady(Transform Value)
        {
            // Walks from the transform up through its ancestors; the nearest target root decides,
            // and a transform under no target root is always ready. Unity's implicit bool ends the
            // walk at a null or destroyed object.
            for (; Value; Value = Value.parent)
                if (TargetRoots.TryGetValue(Value, out HookedPropTarget Target))
                    return !(Replacing is GeneratedBatchKey Active && Active == Target.BatchKey) && Outputs.TryGetValue(Target.BatchKey, out LocalOutput Output) && Output.Initialized;
            return true;
        }

        internal bool TryGetGeneratedRoot(Transform Value, GameObject Source, out Transform Root)
        {
            // The capture in progress is asked first, then each output's recorded origins; the
            // first match wins.
            GeneratedPropOutputCapture Active = ActiveCapture;
            if (Active != null && Active.TryGetGeneratedRoot(Value, Source, out Root))
                return true;
            foreach (LocalOutput Output in Outputs.Values)
                if (Output.Origins != null && Output.Origins.TryGetGeneratedRoot(Value, Source, out Root))
                    return true;
            Root = null;
            return false;
        }

        internal bool TryGetSourceLifetime(Transform Source, out HookedPropTarget Target, out int Revision)
        {
            // The nearest target root's revision comes from the active capture when it owns that
            // target, otherwise from the target's output; a root with neither throws.
            for (Transform Value = Source; Value; Value = Value.parent)
                if (TargetRoots.TryGetValue(Value, out Target))
                {
                    GeneratedPropOutputCapture Active = ActiveCapture;
                    if (Active != null && ReferenceEquals(Active.Owner, Target))
                    {
                        Revision = Active.Revision;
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

        internal int? SourceLifetimeRevision(HookedPropTarget Target)
        {
            int Position = RecordIndex(Target.Occurrence.RequestIndex);
            // Makes the same revision choice as MaintainOutputs, except that an absent record
            // yields null instead of 0.
            return Current?.Preparing is Preparation Prepared && Prepared.RecordIndex == Position && Prepared.TargetIndex == Target.TargetIndex
                ? Prepared.Revision
                : Current.Records[Position]?.Committed[Target.TargetIndex];
        }

        internal bool TryRefreshMobState(PhotonView View, int SenderActor, int TargetActor, int State)
        {
            if (!Views.TryGetValue(View, out LocalOutput Output))
                return false;
            // Outside a room or on a non-master client the view is claimed but nothing is
            // recorded, since only the master rewrites catalogs.
            if (Room == null || !PhotonNetwork.IsMasterClient)
                return true;
            // A later refresh for the same view overwrites an earlier one that MaintainOutputs has
            // not yet consumed.
            Output.MobStates[View.ViewID] = (SenderActor, State);
            Output.MobActors.Add(TargetActor);
            return true;
        }

        internal int IncludeFakeItemHighWater(int Next)
        {
            // Example: Next 10 with published envelopes reporting 7 and 15 returns 15; targets
            // with no envelope in the room are skipped.
            foreach (var Entry in Declarations)
                for (int Index = 0; Index != Entry.Occurrence.HookedTargets.Length; ++Index) {
                    var Key = GeneratedBatchKey.Hooked(Entry.Occurrence.RequestIndex, Index);
                    if (Room != null && ((RoomInfo)Room).CustomProperties[TargetKey(Key)] is object[] Envelope)
                        {
                            // Element 5 of the envelope carries the retirement value, read as 0
                            // when it is absent or not an int.
                            int Retirement = Envelope.Length > 5 && Envelope[5] is int Value ? Value : 0;
                            ReadTarget(Key, Retirement, out ViewBatchEnvelope ReadEnvelope, out _, out _, out _);
                            Next = Math.Max(Next, ReadEnvelope.NextFakeId);
                        }
                    }
            return Next;
        }

        internal bool TryFindPendingView(int ViewId, out GeneratedBatchKey Key)
        {
            // Returns the first declared hooked target whose published envelope lists the view id;
            // Key is default when none does.
            foreach (var Entry in Declarations)
                for (int Index = 0; Index != Entry.Occurrence.HookedTargets.Length; ++Index) {
                    Key = GeneratedBatchKey.Hooked(Entry.Occurrence.RequestIndex, Index);
                    if (Room != null && ((RoomInfo)Room).CustomProperties[TargetKey(Key)] is object[] Envelope)
                        {
                            int Retirement = Envelope.Length > 5 && Envelope[5] is int Value ? Value : 0;
                            ReadTarget(Key, Retirement, out ViewBatchEnvelope ReadEnvelope, out _, out _, out _);
                            foreach (int View in ReadEnvelope.ViewIds)
                                if (View == ViewId)
                                    return true;
                        }
                    }
            Key = default;
            return false;
        }

        bool PublishClockAnchor()
        {
            uint Timestamp = RoomTimestamp;
            // Publishes only when the room timestamp is in a different ClockPhaseMilliseconds
            // bucket from the anchor and not behind it; casting the unsigned difference to int
            // makes a timestamp behind the anchor come out negative. Example with a phase of 1000:
            // anchor 4500 and timestamp 5200 fall in buckets 4 and 5 and differ by 700, so the
            // ledger is republished one revision higher.
            return Room != null && Current != null && Timestamp / ClockPhaseMilliseconds != Current.ClockAnchor / ClockPhaseMilliseconds && (int)(Timestamp - Current.ClockAnchor) >= 0
                && Publish(new Ledger(checked(Current.Revision + 1), Current.Records, Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock, Current.Preparing));
        }

        bool PublishInitialFog()
        {
            if (Current == null || Run.FeatureMutationActive)
                return false;
            Record[] Records = null;
            long Revision = checked(Current.Revision + 1);
            double? Clock = null;
            for (int RecordIndex = 0; RecordIndex != Declarations.Length; ++RecordIndex)
            {
                var Occurrence = Declarations[RecordIndex].Occurrence;
                Record Record = Current.Records[RecordIndex];
                // Only existing records whose ordinary and committed outputs are ready get fog
                // commands; each zone still at revision 0 receives its initially enabled setting.
                if (Record != null && OrdinaryReady(Occurrence) && CommittedOutputsReady(Occurrence))
                {
                    Record Rewrite = null;
                    for (int ZoneIndex = 0; ZoneIndex != Record.FogCommands.Length; ++ZoneIndex)
                        if (Record.FogCommands[ZoneIndex].Revision == 0)
                        {
                            // Copy-on-write: the record array is cloned once and each touched
                            // record copied once, so the current ledger's arrays are never changed
                            // in place.
                            if (Records == null)
                                Records = (Record[])Current.Records.Clone();
                            Rewrite ??= (Records[RecordIndex] = Record.Copy());
                            var Zone = Declarations[RecordIndex].FogZones[ZoneIndex].Settings;
                            // The presentation clock is read once per call, so every command
                            // written into one ledger shares the same boundary.
                            double Boundary = Clock ?? (Clock = Run.PresentationClock).Value;
                            Rewrite.FogCommands[ZoneIndex] = new FogCommand(Zone.InitiallyEnabled, 0, Boundary, Zone.Transition.CoverDelaySeconds, Revision);
                        }
                }
            }
            // Nothing is published when no zone needed a command.
            return Records != null && Publish(new Ledger(Revision, Records, Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock, Current.Preparing));
        }

        bool PublishReadyFlows()
        {
            // Flows start only in an active run with original map sources retired, no feature
            // mutation, no preparation in progress and a ready presentation clock.
            if (Current == null || !Run.Active || !Run.OriginalMapSourcesRetired || Run.FeatureMutationActive || (Current.Preparing != null || !Run.PresentationClockReady))
                return false;
            Record[] Records = null;
            long Revision = checked(Current.Revision + 1);
            double? Clock = null;
            for (int RecordIndex = 0; RecordIndex != Declarations.Length; ++RecordIndex)
            {
                var Occurrence = Declarations[RecordIndex].Occurrence;
                Record Record = Current.Records[RecordIndex];
                if (Record == null)
                    continue;
                Record Rewrite = null;
                for (int TargetIndex = 0; TargetIndex != Record.FlowStarts.Length; ++TargetIndex)
                {
                    var Start = Record.FlowStarts[TargetIndex];
                    // Flow start 0 uses generation 0, and start i follows the committed revision
                    // of target i-1. A start is skipped when it is already published for that
                    // generation, or when its target has no committed generation yet.
                    int Generation = TargetIndex == 0 ? 0 : Record.Committed[TargetIndex - 1];
                    if (Start.Revision != 0 && Start.GenerationRevision == Generation || TargetIndex != 0 && Generation == 0)
                        continue;
                    // Occurrence and lighting readiness is checked only before a record's first
                    // rewrite; if either is not ready, the rest of that record waits.
                    if (Rewrite == null && (!Run.IsOccurrenceReady(Occurrence) || !FlowLightingReady(Occurrence)))
                        break;
                    if (Records == null)
                        Records = (Record[])Current.Records.Clone();
                    Rewrite ??= (Records[RecordIndex] = Record.Copy());
                    double Boundary = Clock ?? (Clock = Run.PresentationClock).Value;
                    // RestoreEndpoint is kept only when the existing start already referred to
                    // this generation.
                    Rewrite.FlowStarts[TargetIndex] = new FlowPresentationStart(Generation, Boundary, Revision, Start.GenerationRevision == Generation && Start.RestoreEndpoint);
                }
            }
            // Preparing is written as null, as the guard above already required no preparation in
            // progress.
            return Records != null && Publish(new Ledger(Revision, Records, Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock, null));
        }

        bool FlowLightingReady(FeatureOccurrence Occurrence)
        {
            // Every slot's light projection must be prepared; an occurrence with no slots counts
            // as ready.
            foreach (MapSlot Live in Occurrence.Slots)
                if (!Run.LightVolumes.ProjectionPrepared(Live))
                    return false;
            return true;
        }

    }
}
