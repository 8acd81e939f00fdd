/*
 * Validates, encodes and sizes the room-property state of hooked prop generation. Native source
 * and prop interaction records are checked against their declaration shape. Target and RPC entries
 * are packed as fixed-position object arrays and parsed back with strict field checks.
 * RequireBudget is the shared gate: it sizes each hooked target or RPC property, parses and
 * compares RPC snapshots, reserves the total with Run.ReplayBudget, and only then updates
 * RetainedPropertyBytes. ReserveDeclarationShape precomputes a worst-case fixed cost from maximal
 * ledger and acknowledgement payloads. Quicksave capture and the SavePending/Saving/Stable flags
 * share this state.
 */
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace JALLETIX.Library {
    internal sealed partial class HookedPropGeneration {
        /// <summary>
        /// Throws when a native source record does not match its declaration. Consumed needs one
        /// bit per native source action, Occupied needs one bit per zone (none when the declaration
        /// has no native source actions), and Commands needs one slot per source target.
        /// </summary>
        private static void ValidateNativeSourceRecord(Declaration Declaration, byte[] Consumed,
            NativeSourceCommand[] Commands, byte[] Occupied, bool Initialized) {
            if (!ValidBits(Consumed, Declaration.NativeSourceActionCount) ||
                !ValidBits(Occupied, Declaration.NativeSourceActionCount == 0 ? 0 : Declaration.Zones.Length) ||
                Commands.Length != Declaration.SourceTargets.Length) {
                throw new InvalidOperationException("Native source state has a different declaration shape.");
            }
            // A declaration with zero native source actions can only ever hold a dormant record.
            if (Initialized && Declaration.NativeSourceActionCount == 0) {
                throw new InvalidOperationException("A record without native source actions cannot be initialized.");
            }
            // A dormant record must be entirely empty: every occupied and consumed byte zero and
            // every command null.
            if (!Initialized) {
                foreach (byte Value in Occupied) {
                    if (Value != 0) {
                        throw new InvalidOperationException("Dormant world zones have occupied native source bits.");
                    }
                }
                foreach (byte Value in Consumed) {
                    if (Value != 0) {
                        throw new InvalidOperationException("Dormant world zones have consumed native source actions.");
                    }
                }
                foreach (NativeSourceCommand? Command in Commands) {
                    if (Command != null) {
                        throw new InvalidOperationException("Dormant world zones have native source commands.");
                    }
                }
            }
            // Global is the flat bit index of the current zone's first action. With zones of 2 and
            // 3 triggers, the second zone's Local 1 maps to bit 2 + 1 = 3.
            int Global = 0;
            foreach (EffectZoneAuthoringContract Zone in Declaration.Zones) {
                for (int Local = 0; Local < Zone.NativeSourceTriggers.Count; Local++) {
                    if (!Get(Consumed, Global + Local)) {
                        continue;
                    }
                    // Looped zones re-fire, so a consumed bit on one means the state is
                    // inconsistent.
                    if (Zone.Looped) {
                        throw new InvalidOperationException("A looped native source action cannot be consumed.");
                    }
                    EffectZoneAuthoringContract.NativeSourceAction Action = Zone.NativeSourceTriggers[Local];
                    // A consumed deactivation must have left a command, but only for a source that
                    // starts enabled. Deactivating an initially disabled source may leave the slot
                    // null. The slot is found through NativeSourceIndices from the action's
                    // TargetIndex.
                    if (Action.Operation == JalletixNativeSourceOperation.Deactivate &&
                        Commands[Declaration.NativeSourceIndices[Action.TargetIndex]] == null &&
                        Declaration.SourceTargets[Declaration.NativeSourceIndices[Action.TargetIndex]].InitiallyEnabled) {
                        throw new InvalidOperationException("A consumed native source deactivation has no command.");
                    }
                }
                Global += Zone.NativeSourceTriggers.Count;
            }
        }
        /// <summary>
        /// Null commands become empty object arrays, so the encoded array stays positional and has
        /// the same length as Commands.
        /// </summary>
        private static object[] EncodeNativeSourceCommands(NativeSourceCommand?[] Commands) {
            object[] Encoded = new object[Commands.Length];
            for (int Index = 0; Index < Encoded.Length; Index++) {
                Encoded[Index] = Commands[Index]?.Encode() ?? Array.Empty<object>();
            }
            return Encoded;
        }
        /// <summary>
        /// Same positional encoding as the command encoder, with null intents written as empty byte
        /// arrays.
        /// </summary>
        private static object[] EncodePropIntents(PropInteractionIntent?[] Intents) {
            object[] Encoded = new object[Intents.Length];
            for (int Index = 0; Index < Encoded.Length; Index++) {
                Encoded[Index] = Intents[Index]?.Encode() ?? Array.Empty<byte>();
            }
            return Encoded;
        }
        /// <summary>
        /// Folds every interaction action of every zone into its target's intent with fixed
        /// arguments. ReserveDeclarationShape uses the result to size a worst-case ledger.
        /// </summary>
        private static PropInteractionIntent?[] MaximumPropIntents(Declaration Declaration) {
            PropInteractionIntent?[] Maximum = new PropInteractionIntent?[Declaration.PropTargets.Length];
            foreach (EffectZoneAuthoringContract Zone in Declaration.Zones) {
                foreach (EffectZoneAuthoringContract.InteractionAction Action in Zone.InteractionTriggers) {
                    // The action's TargetIndex goes through Authoring.PropInteractionContracts and
                    // then PropIndices to reach a slot in PropTargets.
                    int Target = Declaration.PropIndices[Declaration.Authoring.PropInteractionContracts[Action.TargetIndex]];
                    Maximum[Target] = PropInteractionIntent.Apply(Maximum[Target], Action.Operation, true, true, 0d, 1L);
                }
            }
            return Maximum;
        }
        /// <summary>
        /// Interaction counterpart of the native source check. It also requires every retained
        /// intent to be no newer than Revision and to fit its target's capabilities.
        /// </summary>
        private static void ValidateInteractionRecord(Declaration Declaration, byte[] Consumed, PropInteractionIntent?[] Intents,
            byte[] Occupied, bool Initialized, long Revision) {
            if (!ValidBits(Consumed, Declaration.InteractionActionCount) ||
                !ValidBits(Occupied, Declaration.InteractionActionCount == 0 ? 0 : Declaration.Zones.Length) ||
                Intents.Length != Declaration.PropTargets.Length || (Initialized && Declaration.InteractionActionCount == 0)) {
                throw new InvalidOperationException("Prop interaction state has a different declaration shape.");
            }
            if (!Initialized) {
                foreach (byte Bit in Occupied) {
                    if (Bit != 0) throw new InvalidOperationException("Dormant prop interaction zones are occupied.");
                }
                foreach (byte Bit in Consumed) {
                    if (Bit != 0) throw new InvalidOperationException("Dormant prop interaction zones have consumed actions.");
                }
                foreach (PropInteractionIntent? Intent in Intents) {
                    if (Intent != null) throw new InvalidOperationException("Dormant prop interaction zones have retained intent.");
                }
            }
            // Per intent: break fields are allowed only on a HasBreak target. Motion is allowed
            // only on a HasMotion target whose motion is not NativeBridgeResponse. A revision
            // above the record's Revision is rejected.
            for (int Index = 0; Index < Intents.Length; Index++) {
                PropInteractionIntent Intent = Intents[Index];
                if (Intent == null) continue;
                if (Intent.Revision > Revision || !((!Intent.BreakRequested && !Intent.BreakEnabled.HasValue) ||
                    Declaration.PropTargets[Index].HasBreak) || !(!Intent.Motion.HasValue ||
                    (Declaration.PropTargets[Index].HasMotion &&
                    Declaration.PropTargets[Index].Motion != JalletixPropMotion.NativeBridgeResponse))) {
                    throw new InvalidOperationException("Prop intent violates its revision or target capability.");
                }
            }
            // Walks the flat consumed bits with the same running offset as the native source
            // check. A consumed action must come from a non-looped zone and must have left an
            // intent in its target slot.
            int Global = 0;
            foreach (EffectZoneAuthoringContract Zone in Declaration.Zones) {
                for (int Local = 0; Local < Zone.InteractionTriggers.Count; Local++) {
                    if (!Get(Consumed, Global + Local)) continue;
                    int Slot = Declaration.PropIndices[Declaration.Authoring.PropInteractionContracts[Zone.InteractionTriggers[Local].TargetIndex]];
                    if (Zone.Looped || Intents[Slot] == null) {
                        throw new InvalidOperationException("Consumed prop action is looped or has no confirmed retained intent.");
                    }
                }
                Global += Zone.InteractionTriggers.Count;
            }
        }
        /// <summary>
        /// Packs the 11 positional fields that ReadTarget checks by index. The field order must
        /// stay in step with that reader.
        /// </summary>
        private object[] EncodeTarget(GeneratedBatchKey Key, int Revision, int[] Actors, byte[] Raw, byte[] Trackers, object[] Envelope) =>
            new object[]{TargetProtocol, Run.GenerationEpoch, Run.LayoutRevision, Key.RequestIndex, Key.TargetIndex,
                Revision, Actors, Raw, Trackers, Envelope,
                Declarations[RecordIndex(Key.RequestIndex)].Occurrence.HookedTargets[Key.TargetIndex].Contract.TargetKeyHash.ToArray()};
        /// <summary>
        /// Returns null when there is no room, the property is absent, or the stored revision
        /// differs from RequiredRevision. It throws when the property is present but malformed. The
        /// out values are reset first, so a null return still leaves empty arrays.
        /// </summary>
        private object[] ReadTarget(GeneratedBatchKey Key, int RequiredRevision, out ViewBatchEnvelope Envelope,
            out int[] Actors, out byte[] Raw, out byte[] Trackers) {
            Envelope = default;
            Actors = Array.Empty<int>();
            Raw = Trackers = Array.Empty<byte>();
            if (Room == null || Room.CustomProperties[TargetKey(Key)] == null) return null;
            Declaration Declaration = Declarations[RecordIndex(Key.RequestIndex)];
            HookedPropTarget Target = Declaration.Occurrence.HookedTargets[Key.TargetIndex];
            object[] Fields = Room.CustomProperties[TargetKey(Key)] as object[];
            // Checks the header and that request and target match the key. Revision must be
            // positive, and actors must be strictly ascending. Raw, trackers and hash must each be
            // 32 bytes, and the hash must equal the contract's TargetKeyHash. The envelope must
            // parse against a seed derived from the stored revision and must not request
            // ReplaceFakeItems.
            if (Fields == null || Fields.Length != 11 || !Header(Fields, TargetProtocol) || !(Fields[3] is int) ||
                (int)Fields[3] != Key.RequestIndex || !(Fields[4] is int) || (int)Fields[4] != Key.TargetIndex ||
                !(Fields[5] is int) || (int)Fields[5] <= 0 || !(Fields[6] is int[] ReadActors) || !ValidActors(ReadActors) ||
                !(Fields[7] is byte[] ReadRaw) || ReadRaw.Length != 32 || !(Fields[8] is byte[] ReadTrackers) ||
                ReadTrackers.Length != 32 || !(Fields[9] is object[] ReadEnvelope) || !(Fields[10] is byte[] Hash) ||
                Hash.Length != 32 || !MemoryExtensions.SequenceEqual<byte>(Hash.AsSpan(), Target.Contract.TargetKeyHash) ||
                !ViewBatchEnvelope.TryParse(ReadEnvelope, Run.GenerationEpoch, Run.LayoutRevision,
                SeedFor(Target, Declaration.Occurrence, (int)Fields[5]), out Envelope, out _) || Envelope.ReplaceFakeItems) {
                throw new InvalidOperationException("Hooked generation target state is malformed or divergent.");
            }
            int Revision = (int)Fields[5];
            // The revision is compared only after full validation, so a well-formed entry at
            // another revision yields null instead of an exception.
            if (Revision != RequiredRevision) return null;
            (Actors, Raw, Trackers) = (ReadActors, ReadRaw, ReadTrackers);
            return Fields;
        }
        /// <summary>
        /// Packs the 15 positional RPC fields. Index 12 holds PublicationRevision, which
        /// RequireBudget compares across one revision, and index 14 holds the reserved byte
        /// capacity.
        /// </summary>
        private object[] EncodeRpc(GeneratedBatchKey Key, int Revision, byte[] Hash, GeneratedRpcDeferral.BatchCatalog Catalog,
            int[] Delivered, int PublicationRevision, int MaximumCatalogBytes) =>
            new object[]{RpcProtocol, Run.GenerationEpoch, Run.LayoutRevision, Key.RequestIndex, Key.TargetIndex,
                Revision, Hash, Catalog.InitializationActor, Catalog.HasBeehiveInitialization,
                Catalog.BeehiveEffectOwnerActor, Catalog.Fingerprint, Catalog.PropertyValue, PublicationRevision,
                Delivered, MaximumCatalogBytes};
        /// <summary>
        /// Sends the current room value through a confirmed RequireBudget, which parses it and
        /// caches the snapshot in RetainedPropertyBytes. It then returns the cached catalog only if
        /// key, revision and hash all match. Any other outcome throws.
        /// </summary>
        private GeneratedRpcDeferral.BatchCatalog ReadRpc(GeneratedBatchKey Key, int RequiredRevision, byte[] RequiredHash,
            out int[] Delivered, out object[] Source) {
            string Name = RpcKey(Key);
            RequireBudget(new Hashtable { [Name] = Room.CustomProperties[Name] }, null, true);
            if (RetainedPropertyBytes.TryGetValue(Name, out PropertyReservation Reservation) && Reservation.Rpc is { } Snapshot &&
                Snapshot.Key == Key && Snapshot.Revision == RequiredRevision && MemoryExtensions.SequenceEqual<byte>(Snapshot.Hash.AsSpan(), RequiredHash)) {
                Delivered = Snapshot.Delivered;
                Source = Snapshot.Source;
                return Snapshot.Catalog;
            }
            throw new InvalidOperationException("Hooked generation RPC state is malformed or divergent.");
        }
        /// <summary>
        /// Bytes is the serialized size of Value. It must not exceed the payload's own maximum, and
        /// that maximum must lie in 1..32767. The catalog must parse from its property calls, and
        /// its Beehive kind must agree with the stored flag.
        /// </summary>
        private RpcSnapshot ParseRpc(object Value, string Name, int Bytes) {
            object[] Fields = Value as object[];
            if (Fields == null || Fields.Length != 15 || !Header(Fields, RpcProtocol) || !(Fields[3] is int Request) ||
                !(Fields[4] is int Target) || !(Fields[5] is int Revision) || Revision <= 0 ||
                !(Fields[6] is byte[] Hash) || Hash.Length != 32 || !(Fields[14] is int Maximum) ||
                Maximum <= 0 || Maximum > 32767 || Bytes > Maximum ||
                !(Fields[7] is int PropertyVersion) || PropertyVersion <= 0 || !(Fields[8] is bool Beehive) ||
                !(Fields[9] is int Owner) || Owner < 0 || !(Fields[10] is byte[] Digest) ||
                !GeneratedRpcDeferral.BatchCatalog.TryParsePropertyCalls(Fields[11], Digest, PropertyVersion, Beehive, Owner, out GeneratedRpcDeferral.BatchCatalog Catalog) ||
                Catalog.HasKind(GeneratedRpcDeferral.ReplayKind.Beehive) != Beehive || !(Fields[12] is int InitializationActor) ||
                InitializationActor < 0 || !(Fields[13] is int[] Actors) || !ValidActors(Actors))
                throw new InvalidOperationException("Hooked generation RPC state is malformed or divergent.");
            // The property name must be the key derived from the payload's own request and target,
            // so an entry cannot sit under another target's name.
            GeneratedBatchKey RequestedKey = GeneratedBatchKey.Hooked(Request, Target);
            if (Name != RpcKey(RequestedKey)) throw new InvalidOperationException("Hooked generation RPC key differs from its payload.");
            // The stored source is a PhotonPropertyProtocol snapshot of the fields. Later
            // comparisons work against that snapshot, not against the live room object.
            return new((object[])PhotonPropertyProtocol.Snapshot(Fields), RequestedKey, Revision, Hash, Catalog, Actors, Maximum);
        }
        /// <summary>
        /// Reuses the catalog cached on Output while the room value is the same object as the
        /// reservation's SourceVersion and Output still holds the reservation's snapshot source.
        /// Otherwise it re-reads, and the new catalog must keep the output's seed and view ids.
        /// </summary>
        private GeneratedRpcDeferral.BatchCatalog ObserveRpc(LocalOutput Output, out int[] Delivered, out object[] Source) {
            object Value = Room.CustomProperties[RpcKey(Output.Key)];
            // These are reference comparisons on object, so an equal but newly received value
            // still forces a re-read.
            if (!RetainedPropertyBytes.TryGetValue(RpcKey(Output.Key), out PropertyReservation Reservation) || Value != Reservation.SourceVersion ||
                Output.RpcSource != Reservation.Rpc?.Source) {
                GeneratedRpcDeferral.BatchCatalog Observed = ReadRpc(Output.Key, Output.Revision, Output.Hash, out int[] Actors, out object[] Fields);
                if (!Observed.PreservesImmutableFacts(Output.Seed, Output.ViewIds))
                    throw new InvalidOperationException("Hooked generation changed its immutable replay facts.");
                Output.RpcSource = Fields;
                Output.RpcCatalog = Observed;
                Output.Delivered = Actors;
            }
            Delivered = Output.Delivered;
            Source = Output.RpcSource;
            return Output.RpcCatalog;
        }
        /// <summary>
        /// A payload from another generation epoch or layout revision fails here even if its other
        /// fields are valid.
        /// </summary>
        private bool Header(object[] Fields, string Protocol) =>
            Fields[0] is string Value && Value == Protocol && Fields[1] is string Epoch && Epoch == Run.GenerationEpoch &&
            Fields[2] is int Layout && Layout == Run.LayoutRevision;
        /// <summary>
        /// While publishing with an initial cohort, only cohort members still in the room count;
        /// otherwise every player in the room counts. For example, cohort {7, 3, 9} with actor 9
        /// gone yields [3, 7]. The result is sorted to match ValidActors.
        /// </summary>
        private int[] RequiredActors() {
            if (Room == null) return Array.Empty<int>();
            List<int> Actors = new();
            if (Run.Publishing && Run.InitialGenerationCohort is { } Cohort) {
                for (int I = 0; I < Cohort.Count; I++) if (Room.Players.ContainsKey(Cohort.ActorAt(I))) Actors.Add(Cohort.ActorAt(I));
            } else foreach (int Actor in Room.Players.Keys) Actors.Add(Actor);
            Actors.Sort();
            // The 255 limit matches ValidActors and the 255 acknowledgements assumed by
            // ReserveDeclarationShape.
            if (Actors.Count > 255) throw new InvalidOperationException("Hooked generation exceeds its supported Photon actor count.");
            return Actors.ToArray();
        }
        /// <summary>
        /// Accepts at most 255 positive actor numbers in strictly ascending order. [2, 2] and [0]
        /// both fail.
        /// </summary>
        private static bool ValidActors(int[] Actors) {
            if (Actors.Length > 255) return false;
            for (int Index = 0; Index < Actors.Length; Index++)
                if (Actors[Index] <= 0 || (Index > 0 && Actors[Index - 1] >= Actors[Index])) return false;
            return true;
        }
        /// <summary>
        /// Builds a worst-case ledger from the current records: revisions at int.MaxValue,
        /// full-size bit arrays, deactivate commands filled in, and maximal prop intents. Alongside
        /// it goes an acknowledgement with one entry per hooked target. Their serialized sizes set
        /// FixedNetworkBytes.
        /// </summary>
        private void ReserveDeclarationShape(Room Room, Preparation? Candidate = null, string[] CandidateTrackers = null) {
            Record[] Shape = new Record[Declarations.Length];
            List<object> Delivery = new();
            Preparation? Initial = null;
            for (int R = 0; R < Shape.Length; R++) {
                Declaration Declaration = Declarations[R];
                Record Records = Current.Records[R];
                // Records that are not present yet add nothing to the shape or the
                // acknowledgement.
                if (Records == null) continue;
                int[] Revisions = new int[Declaration.Occurrence.HookedTargets.Length];
                Array.Fill(Revisions, int.MaxValue);
                string[][] Trackers = Records.TrackerIds;
                // The candidate's trackers replace one target's list in a clone, so Current stays
                // unchanged while a preparation is being sized.
                if (Candidate is { } Prepared && Prepared.RecordIndex == R) {
                    Trackers = (string[][])Trackers.Clone();
                    Trackers[Prepared.TargetIndex] = CandidateTrackers;
                }
                // The command array is cloned before placeholders are added, so Current's commands
                // are not altered.
                NativeSourceCommand[] SourceCommands = (NativeSourceCommand[])Records.NativeSourceCommands.Clone();
                foreach (EffectZoneAuthoringContract Zone in Declaration.Zones) foreach (EffectZoneAuthoringContract.NativeSourceAction Action in Zone.NativeSourceTriggers)
                    if (Action.Operation == JalletixNativeSourceOperation.Deactivate) {
                        int Slot = Declaration.NativeSourceIndices[Action.TargetIndex];
                        // Existing commands are kept. Empty slots for a deactivation target get a
                        // placeholder whose arrays are sized by FlowPublicationCount.
                        SourceCommands[Slot] ??= new(false, 0d, 1L,
                            new int[Declaration.FlowPublicationCount], new float[Declaration.FlowPublicationCount]);
                    }
                Shape[R] = new(Revisions, Revisions, Bits(Declaration.Zones.Length), Bits(Declaration.ActionCount), Trackers,
                    Bits(Declaration.FogActionCount), Records.FogCommands, Bits(Declaration.Zones.Length),
                    Records.FlowStarts,
                    Bits(Declaration.NativeSourceActionCount), SourceCommands,
                    Declaration.NativeSourceActionCount == 0 ? Array.Empty<byte>() : Bits(Declaration.Zones.Length),
                    Declaration.NativeSourceActionCount != 0,
                    Bits(Declaration.InteractionActionCount), MaximumPropIntents(Declaration),
                    Declaration.InteractionActionCount == 0 ? Array.Empty<byte>() : Bits(Declaration.Zones.Length),
                    Declaration.InteractionActionCount != 0,
                    Declaration.ActionCount != 0, Declaration.FogActionCount != 0);
                // A Preparation for the first record with hooked targets, at int.MaxValue, so the
                // preparing field is included in the worst-case size.
                if (Revisions.Length != 0) Initial ??= new Preparation(R, 0, int.MaxValue);
                // Each acknowledgement entry holds request index, target index, maximum revision,
                // a 32-byte hash placeholder and a byte flag.
                for (int I = 0; I < Revisions.Length; I++) Delivery.Add(new object[] { Declaration.Occurrence.RequestIndex, I, int.MaxValue, new byte[32], (byte)1 });
            }
            int PropertyBytes = GeneratedRpcDeferral.SerializePhotonValue(EncodeLedger(new Ledger(long.MaxValue, Shape, long.MaxValue, uint.MaxValue, 0d, Initial))).Length;
            int AckBytes = GeneratedRpcDeferral.SerializePhotonValue(new object[] { AckProtocol, Run.GenerationEpoch, Run.LayoutRevision, Delivery.ToArray() }).Length;
            if (PropertyBytes > 32767 || AckBytes > 32767) throw new InvalidOperationException("Hooked declarations exceed the Photon control or acknowledgement budget.");
            // Online rooms with any delivery entry reserve one acknowledgement per possible actor.
            // An ack of 200 bytes adds 51,000 bytes. checked turns an int overflow into an
            // OverflowException instead of a wrapped total.
            FixedNetworkBytes = checked(PropertyBytes + AckBytes * (Room == null || Room.IsOffline || Delivery.Count == 0 ? 0 : 255));
            int Held = FixedNetworkBytes;
            // The total reserved is the fixed cost plus every property reservation already held.
            foreach (PropertyReservation Value in RetainedPropertyBytes.Values) Held = checked(Held + Value.HeldBytes);
            Run.ReplayBudget.Reserve(this, Held, null);
        }
        /// <summary>
        /// Sizes each hooked target and RPC property in Candidate and validates RPC snapshots. It
        /// reserves fixed bytes plus all holds and commits the new holds only after the reservation
        /// call returns. Confirmed marks values already accepted by the room. Transfer is passed
        /// straight through to Run.ReplayBudget.
        /// </summary>
        private void RequireBudget(Hashtable Candidate, object Transfer = null, bool Confirmed = false, RpcSnapshot CandidateRpc = null) {
            Dictionary<string, PropertyReservation> Reservations = new(StringComparer.Ordinal);
            foreach (DictionaryEntry Pair in Candidate) {
                // Non-string keys are skipped. String keys outside the two hooked prefixes are
                // still size-checked against 32767 but get no reservation.
                if (!(Pair.Key is string Name)) continue;
                bool Rpc = Name.StartsWith("af.jalletix.library/state/hooked-prop-generation-rpc/", StringComparison.Ordinal);
                bool Target = Name.StartsWith("af.jalletix.library/state/hooked-prop-generation-target/", StringComparison.Ordinal);
                RetainedPropertyBytes.TryGetValue(Name, out PropertyReservation Retained);
                // A value that is the same object as the retained SourceVersion reuses its cached
                // size instead of being serialized again. A null value counts as 0 bytes.
                int ActualBytes = Pair.Value == null ? 0 : Retained.SourceVersion == Pair.Value
                    ? Retained.ActualBytes : GeneratedRpcDeferral.SerializePhotonValue(Pair.Value).Length;
                if (ActualBytes > 32767) throw new InvalidOperationException("Hooked generation property exceeds the Photon payload budget.");
                if (Rpc || Target) {
                    bool Candidated = CandidateRpc != null && Name == RpcKey(CandidateRpc.Key) && ReferenceEquals(CandidateRpc.Source, Pair.Value);
                    // Only RPC keys with a value get a snapshot. The snapshot comes from the
                    // candidate when its source is this exact object, then from the retained
                    // snapshot when the value is unchanged, and otherwise from a fresh ParseRpc.
                    RpcSnapshot Snapshot = Rpc && Pair.Value != null ? Candidated ? CandidateRpc :
                        ReferenceEquals(Retained.SourceVersion, Pair.Value) ? Retained.Rpc : ParseRpc(Pair.Value, Name, ActualBytes) : null;
                    // A new publication must fit inside the capacity reserved for it.
                    if (Candidated && ActualBytes > Snapshot.MaximumCatalogBytes) throw new InvalidOperationException("Hooked RPC publication exceeds its reserved mutation capacity.");
                    // Within one revision, measured against the last confirmed snapshot, the
                    // reserved capacity cannot change and field 12 cannot decrease. At an equal
                    // field 12 the whole payload must be identical.
                    if (Snapshot != null && Retained.ConfirmedRpc is { } Previous &&
                        Snapshot.Revision == Previous.Revision && (Snapshot.MaximumCatalogBytes != Previous.MaximumCatalogBytes ||
                        (int)Snapshot.Source[12] < (int)Previous.Source[12] ||
                        ((int)Snapshot.Source[12] == (int)Previous.Source[12] && !PhotonPropertyProtocol.SameValue(Snapshot.Source, Previous.Source))))
                        throw new InvalidOperationException("Hooked RPC state changed or moved backwards during one source lifetime.");
                    // When the same write also carries the sibling target entry, that entry's
                    // revision (field 5) and hash must match the RPC snapshot.
                    if (Snapshot != null && Candidate.TryGetValue(TargetKey(Snapshot.Key), out object RelatedValue)) {
                        object[] Related = RelatedValue as object[];
                        if (Related == null || (int)Related[5] != Snapshot.Revision || !MemoryExtensions.SequenceEqual<byte>(Snapshot.Hash.AsSpan(), Hash(Related)))
                            throw new InvalidOperationException("Hooked generation RPC has divergent target siblings.");
                    }
                    // The hold is the larger of the actual size and the snapshot's reserved
                    // maximum. An unconfirmed write in a room also keeps the previous hold, so a
                    // pending change never shrinks a reservation before the room confirms it.
                    int Maximum = Math.Max(ActualBytes, Snapshot?.MaximumCatalogBytes ?? 0);
                    if (!Confirmed && Room != null) Maximum = Math.Max(Maximum, Retained.HeldBytes);
                    // An unconfirmed deletion keeps the old snapshot until the room confirms the
                    // removal.
                    if (!Confirmed && Pair.Value == null) Snapshot = Retained.Rpc;
                    // ConfirmedRpc advances only on confirmed input, so the monotonic check above
                    // always compares against room-accepted state.
                    Reservations[Name] = new(Maximum, ActualBytes, Pair.Value, Snapshot, Confirmed ? Snapshot : Retained.ConfirmedRpc);
                }
            }
            // Replaced keys count with their new hold and all other retained keys with their old
            // one. The reservation happens before RetainedPropertyBytes changes.
            int Held = FixedNetworkBytes;
            foreach (KeyValuePair<string, PropertyReservation> Value in RetainedPropertyBytes)
                if (!Reservations.ContainsKey(Value.Key)) Held = checked(Held + Value.Value.HeldBytes);
            foreach (PropertyReservation Value in Reservations.Values) Held = checked(Held + Value.HeldBytes);
            Run.ReplayBudget.Reserve(this, Held, Transfer);
            // Entries whose hold drops to zero leave the retained map.
            foreach (KeyValuePair<string, PropertyReservation> Pair in Reservations) if (Pair.Value.HeldBytes == 0) RetainedPropertyBytes.Remove(Pair.Key); else RetainedPropertyBytes[Pair.Key] = Pair.Value;
        }
        /// <summary>
        /// Serializes an RPC entry with every variable field at its largest: 255 actors online, a
        /// 32-byte hash, the maximal catalog for Views, int.MaxValue publication revision and 32767
        /// capacity. The result is the byte capacity reserved for that publication.
        /// </summary>
        private int MaximumRpcBytes(GeneratedBatchKey Key, int Revision, PhotonView[] Views, bool Online) {
            int[] Actors = new int[Online ? 255 : 0];
            // The actor ids are distinct and large, running from int.MaxValue - 254 up to
            // int.MaxValue when online. This keeps them ascending and gives each its widest
            // encoding.
            for (int I = 0; I < Actors.Length; I++) Actors[I] = int.MaxValue - Actors.Length + I + 1;
            int Bytes = GeneratedRpcDeferral.SerializePhotonValue(EncodeRpc(Key, Revision, new byte[32],
                GeneratedRpcDeferral.MaximumBatchCatalog(Views), Actors, int.MaxValue, 32767)).Length;
            if (Bytes > 32767) throw new InvalidOperationException("Hooked replay capacity exceeds its Photon property budget.");
            return Bytes;
        }
        /// <summary>
        /// Checks every hooked target's pair of room properties against the ledger. It then hands
        /// all of them, nulls included, to one confirmed RequireBudget so the retained holds mirror
        /// the room.
        /// </summary>
        private void ObserveRetainedTargets(Ledger Ledger) {
            Hashtable Targets = new();
            for (int R = 0; R < Declarations.Length; R++) for (int T = 0; T < Declarations[R].Occurrence.HookedTargets.Length; T++) {
                GeneratedBatchKey Key = GeneratedBatchKey.Hooked(Declarations[R].Occurrence.RequestIndex, T);
                object Value = Room.CustomProperties[TargetKey(Key)], Rpc = Room.CustomProperties[RpcKey(Key)];
                Record Record = Ledger.Records[R];
                if (Value == null && Rpc == null) {
                    // Both properties may be absent for a committed target only when
                    // MissingSavedTransport holds for that revision.
                    if (Record is { Committed: var Committed } && Committed[T] > 0 && !MissingSavedTransport(Key, Committed[T]))
                        throw new InvalidOperationException("Committed Hooked generation transport is missing.");
                } else {
                    // If either property exists, both must, and the target must be a valid
                    // 11-field array. Its revision must equal the committed one or the in-progress
                    // preparation of exactly this record and target.
                    if (Record == null || !(Value is object[] Fields) || Fields.Length != 11 || Rpc == null ||
                        !(Fields[5] is int Revision) || Revision <= 0 || Revision != Record.Committed[T] &&
                        (Ledger.Preparing is not { RecordIndex: int Index, TargetIndex: int Target, Revision: int PreparedRevision } ||
                        (Index != R || Target != T || PreparedRevision != Revision))) throw new InvalidOperationException("Hooked generation transport has incomplete or foreign siblings.");
                    // The full read throws on any malformed target field. Its result is not needed
                    // here.
                    ReadTarget(Key, Revision, out _, out _, out _, out _);
                }
                Targets[TargetKey(Key)] = Value;
                Targets[RpcKey(Key)] = Rpc;
            }
            RequireBudget(Targets, null, true);
        }
        /// <summary>
        /// Returns true only when no RPC reservation is held for the key and the loaded quicksave's
        /// first entry for this request index committed the same revision for this target.
        /// </summary>
        private bool MissingSavedTransport(GeneratedBatchKey Key, int Revision) {
            if (RetainedPropertyBytes.ContainsKey(RpcKey(Key))) return false;
            MapQuicksave.HookedGenerationSave[] Saved = Run.Ingress.LoadedQuicksaveLayout?.hookedGeneration;
            if (Saved == null) return false;
            foreach (MapQuicksave.HookedGenerationSave Entry in Saved)
                if (Entry.requestIndex == Key.RequestIndex) return Entry.committed[Key.TargetIndex] == Revision;
            return false;
        }
        /// <summary>
        /// Requires Stable. Declarations with no hooked targets, fog zones, source targets or prop
        /// targets are skipped. A declaration that needs a record but has none is reported by
        /// request index in Retired. Arrays are cloned so the save does not alias live state.
        /// </summary>
        internal MapQuicksave.HookedGenerationSave[] CaptureQuicksave(double Clock, out int[] Retired) {
            if (!Stable) throw new InvalidOperationException("Hooked generation has no stable logical save snapshot.");
            List<MapQuicksave.HookedGenerationSave> Records = new();
            List<int> Missing = new();
            for (int D = 0; D < Declarations.Length; D++) {
                if (Declarations[D].Occurrence.HookedTargets.Length == 0 &&
                    Declarations[D].FogZones.Count == 0 && Declarations[D].SourceTargets.Length == 0 &&
                    Declarations[D].PropTargets.Length == 0) continue;
                if (Current.Records[D] is not { } Record) { Missing.Add(Declarations[D].Occurrence.RequestIndex); continue; }
                MapQuicksave.HookedTrackerIdsSave[] Trackers = new MapQuicksave.HookedTrackerIdsSave[Record.TrackerIds.Length];
                for (int I = 0; I < Trackers.Length; I++)
                    Trackers[I] = new MapQuicksave.HookedTrackerIdsSave { ids = (string[])Record.TrackerIds[I].Clone() };
                byte[] FogCommands = new byte[Record.FogCommands.Length];
                // Each fog command is stored as one byte: 0 for a zero revision, 2 when Target is
                // true, otherwise 1.
                for (int Index = 0; Index < FogCommands.Length; Index++) FogCommands[Index] =
                    Record.FogCommands[Index].Revision == 0 ? (byte)0 :
                    Record.FogCommands[Index].Target ? (byte)2 : (byte)1;
                byte[] SourceCommands = new byte[Record.NativeSourceCommands.Length];
                // Native source commands use the same byte code, with a null command stored as 0.
                for (int Index = 0; Index < SourceCommands.Length; Index++) SourceCommands[Index] =
                    Record.NativeSourceCommands[Index] == null ? (byte)0 :
                    Record.NativeSourceCommands[Index].Target ? (byte)2 : (byte)1;
                MapQuicksave.PropIntentSave[] Intents = new MapQuicksave.PropIntentSave[Record.PropIntents.Length];
                // Each intent is shifted by -Clock before encoding, and a null intent is saved as
                // an empty payload.
                for (int Index = 0; Index < Intents.Length; Index++) Intents[Index] = new()
                {
                    payload = Record.PropIntents[Index]?.Rebase(-Clock).Encode()
                    ?? Array.Empty<byte>()
                };
                Records.Add(new() {
                    requestIndex = Declarations[D].Occurrence.RequestIndex,
                    desired = (int[])Record.Desired.Clone(),
                    committed = (int[])Record.Committed.Clone(),
                    consumed = (byte[])Record.Consumed.Clone(),
                    initialized = Record.Initialized,
                    trackerIds = Trackers,
                    fogConsumed = (byte[])Record.FogConsumed.Clone(),
                    fogTargets = FogCommands,
                    fogInitialized = Record.FogInitialized,
                    sourceConsumed = (byte[])Record.NativeSourceConsumed.Clone(),
                    sourceTargets = SourceCommands,
                    sourceInitialized = Record.NativeSourceInitialized,
                    interactionConsumed = (byte[])Record.InteractionConsumed.Clone(),
                    propIntents = Intents,
                    interactionInitialized = Record.InteractionInitialized
                });
            }
            Retired = Missing.ToArray();
            return Records.ToArray();
        }
        /// <summary>
        /// Returns true while a save is running or once the state is stable. Otherwise it marks a
        /// pending save and returns false, so the caller has to retry. Failure, release or loss of
        /// run ownership throw a cancellation, except while a save is already running.
        /// </summary>
        internal bool SaveNow() {
            if (Saving) return true;
            if (Failed || Released || !Run.Network.OwnsCurrentRun) throw MapRun.FeatureWriter.Cancelled();
            if (SavePending) return false;
            if (Stable) return true;
            SavePending = true;
            return false;
        }
        /// <summary>
        /// Only one campfire can own a pending save; another campfire throws while the first is
        /// pending. The save completes at once if the state is already stable and otherwise stays
        /// pending.
        /// </summary>
        internal void SaveOrDefer(Campfire Campfire) {
            if (SaveCampfire && SaveCampfire != Campfire) throw new InvalidOperationException("A pending quicksave belongs to another campfire transition.");
            SaveCampfire = Campfire;
            SavePending = true;
            CompleteSave();
        }
        /// <summary>
        /// Saving stays set during Peak.Quicksave.SaveNow, so a re-entrant SaveNow returns true.
        /// Ownership is checked again after the save. The finally block clears the pending flag and
        /// campfire even if the save throws.
        /// </summary>
        private void CompleteSave() {
            if (!SavePending || !Stable) return;
            Saving = true;
            try { Peak.Quicksave.SaveNow(); if (!Run.Network.OwnsCurrentRun) throw MapRun.FeatureWriter.Cancelled(); if (SaveCampfire) GUIManager.instance.Quicksave(); }
            finally { Saving = false; SavePending = false; SaveCampfire = null; }
        }
        /// <summary>
        /// Clears AckValue and maps each view of the output's batch to that output.
        /// </summary>
        private void AddViews(LocalOutput Output) { AckValue = null; foreach (PhotonView View in Output.Batch.Batch.Views) Views.Add(View, Output); }
    }
}
