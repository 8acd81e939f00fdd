/*
 * Validates, encodes and decodes the hooked prop generation state kept in Photon room custom
 * properties, and reserves replay memory for it. The static Validate*Record methods check a
 * decoded record against its Declaration: bit arrays must be sized to the zone and action counts,
 * a dormant record holds no bits or commands, and consumed actions never sit in looped zones.
 * Target and RPC properties are object arrays that start with the same header of protocol,
 * generation epoch and layout revision, so each Encode method and its Read or Parse method must
 * agree on field order. RequireBudget sizes each candidate property write and caches parsed RPC
 * snapshots in RetainedPropertyBytes, which ReadRpc and ObserveRpc then read from.
 * ReserveDeclarationShape measures a worst-case ledger and acknowledgement set to fix the constant
 * part of the reserved total.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using JALLETIX.Library;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace JALLETIX.Library
{
    internal sealed partial class HookedPropGeneration {
        /// <summary>
        /// Throws on the first violation and returns nothing on success. Desired, Committed and
        /// TrackerIds need one entry per hooked target. Initialized is only allowed when the
        /// declaration has generation actions. A dormant record must have every Occupied and
        /// Consumed byte zero.
        /// </summary>
        private static void ValidateRecord(Declaration Declaration, int[] Desired, int[] Committed, byte[] Occupied, byte[] Consumed, string[][] TrackerIds, bool Initialized, HashSet<string> TrackerOwners) {
            if (Desired.Length != Declaration.Occurrence.HookedTargets.Length || Committed.Length != Desired.Length || TrackerIds.Length != Desired.Length || !ValidBits(Occupied, Declaration.Zones.Length) || !ValidBits(Consumed, Declaration.ActionCount)) throw new InvalidOperationException("Hooked generation record has a different declaration shape.");
            if (Initialized && Declaration.ActionCount == 0) throw new InvalidOperationException("A record without generation actions cannot be initialized.");
            if (!Initialized) { foreach (byte B in Occupied) if (B != 0) throw new InvalidOperationException("Dormant generation zones have occupied bits."); foreach (byte B in Consumed) if (B != 0) throw new InvalidOperationException("Dormant generation zones have consumed actions."); }
            for (int Index = 0; Index < Desired.Length; Index++) {
                // Committed must be non-negative and may trail Desired by at most 256 revisions.
                // For example, Committed 10 allows Desired from 10 to 266, and Desired 267 throws.
                if (Committed[Index] < 0 || Desired[Index] < Committed[Index] || Desired[Index] - (long)Committed[Index] > 256L) throw new InvalidOperationException("Hooked generation record has invalid revisions.");
                string Failure = TrackerIdentityFailure(TrackerIds[Index], Committed[Index], TrackerOwners);
                if (Failure != null) throw new InvalidOperationException(Failure);
            }
            // Action bits are numbered across zones in declaration order. If zone A has 2 prop
            // triggers and zone B has 3, B's actions use bits 2 to 4. A looped zone's actions can
            // repeat, so none of their bits may be set.
            int ActionIndex = 0;
            foreach (EffectZoneAuthoringContract Contract in Declaration.Zones) {
                for (int ActionNumber = 0; ActionNumber < Contract.PropTriggers.Count; ActionNumber++) if (Contract.Looped && Get(Consumed, ActionIndex + ActionNumber)) throw new InvalidOperationException("Looped generation action has a consumed bit.");
                ActionIndex += Contract.PropTriggers.Count;
            }
        }
        /// <summary>
        /// Fog commands are indexed in parallel with Declaration.FogZones. Revision is the ledger
        /// revision, and no command may claim a later one.
        /// </summary>
        private static void ValidateFogRecord(Declaration Declaration, byte[] Consumed, FogCommand[] Commands, byte[] Occupied, bool Initialized, long Revision) {
            if (!ValidBits(Consumed, Declaration.FogActionCount) || !ValidBits(Occupied, Declaration.Zones.Length)) throw new InvalidOperationException("Fog state has a different declaration shape.");
            if (Initialized && Declaration.FogActionCount == 0) throw new InvalidOperationException("A record without fog actions cannot be initialized.");
            if (!Initialized) { foreach (byte B in Occupied) if (B != 0) throw new InvalidOperationException("Dormant world zones have occupied fog bits."); foreach (byte B in Consumed) if (B != 0) throw new InvalidOperationException("Dormant world zones have consumed fog actions."); }
            for (int Index = 0; Index < Commands.Length; Index++) {
                FogCommand Command = Commands[Index]; FogZoneSettings Settings = Declaration.FogZones[Index].Settings;
                // Coverage must lie in [0,1], the clock must be finite and non-negative, and the
                // delay must equal the zone's configured transition delay. A command at revision 0
                // counts as unpublished, so it must still show the declared initial state: Target
                // equal to InitiallyEnabled, with zero coverage and zero clock.
                if (!float.IsFinite(Command.StartCoverage) || Command.StartCoverage < 0f || Command.StartCoverage > 1f || !double.IsFinite(Command.StartClock) || Command.StartClock < 0d || Command.CoverDelaySeconds != Settings.Transition.CoverDelaySeconds || Command.Revision < 0L || Command.Revision > Revision || Command.Revision == 0L && (Command.Target != Settings.InitiallyEnabled || Command.StartCoverage != 0f || Command.StartClock != 0d)) throw new InvalidOperationException("Fog command violates its coverage, clock, duration, or revision contract.");
            }
            int ActionIndex = 0;
            foreach (EffectZoneAuthoringContract Contract in Declaration.Zones) {
                // A consumed fog action must belong to a non-looped zone, and the command it
                // targets must have been published with a revision above 0.
                for (int ActionNumber = 0; ActionNumber < Contract.FogTriggers.Count; ActionNumber++) if (Get(Consumed, ActionIndex + ActionNumber) && (Contract.Looped || Commands[Contract.FogTriggers[ActionNumber].TargetIndex].Revision == 0L)) throw new InvalidOperationException("Consumed fog action is looped or targets an unpublished declaration.");
                ActionIndex += Contract.FogTriggers.Count;
            }
        }

        /// <summary>
        /// Flattens each command into a five-element object array (target, start coverage, start
        /// clock, cover delay, revision). This keeps the ledger payload made of Photon-serializable
        /// arrays.
        /// </summary>
        private static object[] EncodeFogCommands(FogCommand[] Commands) {
            object[] Encoded = new object[Commands.Length];
            for (int Index = 0; Index < Encoded.Length; Index++) { FogCommand Command = Commands[Index]; Encoded[Index] = new object[] { Command.Target, Command.StartCoverage, Command.StartClock, Command.CoverDelaySeconds, Command.Revision }; }
            return Encoded;
        }

        /// <summary>
        /// Each start becomes a four-element array in the order generation revision, start clock,
        /// revision, restore endpoint.
        /// </summary>
        private static object[] EncodeFlowStarts(FlowPresentationStart[] Starts) {
            object[] Encoded = new object[Starts.Length];
            for (int Index = 0; Index < Encoded.Length; Index++) { FlowPresentationStart Start = Starts[Index]; Encoded[Index] = new object[] { Start.GenerationRevision, Start.StartClock, Start.Revision, Start.RestoreEndpoint }; }
            return Encoded;
        }

        /// <summary>
        /// Revision must lie in (0, LedgerRevision]. There must be one generation and one coverage
        /// per flow group. Group 0 must report generation 0, and group i may report at most the
        /// committed revision of target i-1. With Committed {3,5} and three groups, the accepted
        /// generations are {0, ≤3, ≤5}.
        /// </summary>
        private static void ValidateNativeSourceFields(double StartClock, long Revision, int[] Generations, float[] Coverages, int GroupCount, int[] Committed, long LedgerRevision) {
            if (!double.IsFinite(StartClock) || StartClock < 0d || Revision <= 0L || Revision > LedgerRevision || Generations.Length != GroupCount || Coverages.Length != GroupCount) throw new InvalidOperationException("Native source command violates its clock, revision, or publication shape.");
            for (int Index = 0; Index < Generations.Length; Index++) if (Generations[Index] < 0 || Generations[Index] > (Index == 0 ? 0 : Committed[Index - 1]) || !float.IsFinite(Coverages[Index]) || Coverages[Index] < 0f || Coverages[Index] > 1f) throw new InvalidOperationException("Native source command violates its generation or coverage contract.");
        }

        /// <summary>
        /// Occupied bits exist only when the declaration has native source actions; otherwise the
        /// array must be empty. There is one command slot per source target, and a dormant record
        /// must leave every slot null.
        /// </summary>
        private static void ValidateNativeSourceRecord(Declaration Declaration, byte[] Consumed, NativeSourceCommand[] Commands, byte[] Occupied, bool Initialized) {
            if (!ValidBits(Consumed, Declaration.NativeSourceActionCount) || !ValidBits(Occupied, Declaration.NativeSourceActionCount == 0 ? 0 : Declaration.Zones.Length) || Commands.Length != Declaration.SourceTargets.Length) throw new InvalidOperationException("Native source state has a different declaration shape.");
            if (Initialized && Declaration.NativeSourceActionCount == 0) throw new InvalidOperationException("A record without native source actions cannot be initialized.");
            if (!Initialized) { foreach (byte B in Occupied) if (B != 0) throw new InvalidOperationException("Dormant world zones have occupied native source bits."); foreach (byte B in Consumed) if (B != 0) throw new InvalidOperationException("Dormant world zones have consumed native source actions."); foreach (NativeSourceCommand Command in Commands) if (Command != null) throw new InvalidOperationException("Dormant world zones have native source commands."); }
            int ActionIndex = 0;
            foreach (EffectZoneAuthoringContract Contract in Declaration.Zones) {
                // A consumed Deactivate action maps its TargetIndex through NativeSourceIndices to
                // a source slot. If that source starts enabled, the slot must hold a command. A
                // source that starts disabled may keep a null slot.
                for (int ActionNumber = 0; ActionNumber < Contract.NativeSourceTriggers.Count; ActionNumber++) if (Get(Consumed, ActionIndex + ActionNumber)) { if (Contract.Looped) throw new InvalidOperationException("A looped native source action cannot be consumed."); EffectZoneAuthoringContract.NativeSourceAction Action = Contract.NativeSourceTriggers[ActionNumber]; if (Action.Operation == JalletixNativeSourceOperation.Deactivate && Commands[Declaration.NativeSourceIndices[Action.TargetIndex]] == null && Declaration.SourceTargets[Declaration.NativeSourceIndices[Action.TargetIndex]].InitiallyEnabled) throw new InvalidOperationException("A consumed native source deactivation has no command."); }
                ActionIndex += Contract.NativeSourceTriggers.Count;
            }
        }

        /// <summary>
        /// A null command becomes an empty object array, so each slot keeps its position in the
        /// encoded list.
        /// </summary>
        private static object[] EncodeNativeSourceCommands(NativeSourceCommand[] Commands) { object[] Encoded = new object[Commands.Length]; for (int Index = 0; Index < Encoded.Length; Index++) Encoded[Index] = Commands[Index]?.Encode() ?? Array.Empty<object>(); return Encoded; }

        private static object[] EncodePropIntents(PropInteractionIntent[] Intents) {
            object[] Encoded = new object[Intents.Length];
            // A null intent is encoded as an empty byte array, which keeps the array aligned with
            // PropTargets.
            for (int Index = 0; Index < Encoded.Length; Index++) Encoded[Index] = Intents[Index]?.Encode() ?? Array.Empty<byte>();
            return Encoded;
        }

        /// <summary>
        /// Builds a worst-case intent array for sizing. Starting from null, it folds every
        /// interaction action of every zone into its prop's intent through
        /// PropInteractionIntent.Apply. An action's TargetIndex selects an interaction contract,
        /// and PropIndices maps that contract to a PropTargets slot. Props that no action touches
        /// stay null. ReserveDeclarationShape uses this result.
        /// </summary>
        private static PropInteractionIntent[] MaximumPropIntents(Declaration Declaration) {
            PropInteractionIntent[] Intents = new PropInteractionIntent[Declaration.PropTargets.Length];
            foreach (EffectZoneAuthoringContract Contract in Declaration.Zones) foreach (EffectZoneAuthoringContract.InteractionAction Action in Contract.InteractionTriggers) {
                int PropIndex = Declaration.PropIndices[Declaration.Authoring.PropInteractionContracts[Action.TargetIndex]];
                Intents[PropIndex] = PropInteractionIntent.Apply(Intents[PropIndex], Action.Operation, true, true, 0d, 1L);
            }
            return Intents;
        }

        private static void ValidateInteractionRecord(Declaration Declaration, byte[] Consumed, PropInteractionIntent[] Intents, byte[] Occupied, bool Initialized, long Revision) {
            // Occupied bits exist only when interaction actions exist. Intents need one slot per
            // prop target, and a record without interaction actions cannot be initialized.
            if (!ValidBits(Consumed, Declaration.InteractionActionCount) || !ValidBits(Occupied, Declaration.InteractionActionCount == 0 ? 0 : Declaration.Zones.Length) || Intents.Length != Declaration.PropTargets.Length || Initialized && Declaration.InteractionActionCount == 0) throw new InvalidOperationException("Prop interaction state has a different declaration shape.");
            if (!Initialized) { foreach (byte B in Occupied) if (B != 0) throw new InvalidOperationException("Dormant prop interaction zones are occupied."); foreach (byte B in Consumed) if (B != 0) throw new InvalidOperationException("Dormant prop interaction zones have consumed actions."); foreach (PropInteractionIntent Intent in Intents) if (Intent != null) throw new InvalidOperationException("Dormant prop interaction zones have retained intent."); }
            // A retained intent may not be newer than the ledger revision. It may request or
            // toggle breaking only on a prop that has a break. It may set motion only on a prop
            // that has motion whose kind is not NativeBridgeResponse.
            for (int Index = 0; Index < Intents.Length; Index++) { PropInteractionIntent Intent = Intents[Index]; if (Intent != null && (Intent.Revision > Revision || (Intent.BreakRequested || Intent.BreakEnabled.HasValue) && !Declaration.PropTargets[Index].HasBreak || Intent.Motion.HasValue && (!Declaration.PropTargets[Index].HasMotion || Declaration.PropTargets[Index].Motion == JalletixPropMotion.NativeBridgeResponse))) throw new InvalidOperationException("Prop intent violates its revision or target capability."); }
            int ActionIndex = 0;
            foreach (EffectZoneAuthoringContract Contract in Declaration.Zones) {
                // A consumed interaction action must come from a non-looped zone, and its prop
                // must still hold a non-null intent.
                for (int ActionNumber = 0; ActionNumber < Contract.InteractionTriggers.Count; ActionNumber++) if (Get(Consumed, ActionIndex + ActionNumber) && (Contract.Looped || Intents[Declaration.PropIndices[Declaration.Authoring.PropInteractionContracts[Contract.InteractionTriggers[ActionNumber].TargetIndex]]] == null)) throw new InvalidOperationException("Consumed prop action is looped or has no confirmed retained intent.");
                ActionIndex += Contract.InteractionTriggers.Count;
            }
        }

        /// <summary>
        /// The eleven fields are, in order: protocol, epoch, layout revision, request index, target
        /// index, revision, actors, raw bytes, tracker bytes, envelope, and the target's key hash.
        /// ReadTarget reads them back by these exact indices.
        /// </summary>
        private object[] EncodeTarget(GeneratedBatchKey Key, int Revision, int[] Actors, byte[] Raw, byte[] Trackers, object[] Envelope) {
            return new object[] { TargetProtocol, Run.GenerationEpoch, Run.LayoutRevision, Key.RequestIndex, Key.TargetIndex, Revision, Actors, Raw, Trackers, Envelope, Declarations[RecordIndex(Key.RequestIndex)].Occurrence.HookedTargets[Key.TargetIndex].Contract.TargetKeyHash.ToArray() };
        }

        /// <summary>
        /// Returns null when there is no room or the property is absent, after defaulting every out
        /// value so callers receive empty arrays. A malformed or foreign payload throws instead.
        /// </summary>
        private object[] ReadTarget(GeneratedBatchKey Key, int RequiredRevision, out ViewBatchEnvelope Envelope, out int[] Actors, out byte[] Raw, out byte[] Trackers) {
            Envelope = default; Actors = Array.Empty<int>(); Raw = Trackers = Array.Empty<byte>();
            if (Room == null || Room.CustomProperties[TargetKey(Key)] == null) return null;
            Declaration Declaration = Declarations[RecordIndex(Key.RequestIndex)]; HookedPropTarget Target = Declaration.Occurrence.HookedTargets[Key.TargetIndex];
            object[] Fields = Room.CustomProperties[TargetKey(Key)] as object[];
            // Any of these checks throws: a header for a different epoch or layout, indices that
            // do not match Key, unsorted actors, raw or tracker data that is not 32 bytes, a hash
            // different from the contract's TargetKeyHash, or an envelope that fails to parse with
            // the seed derived for this revision or that asks to replace fake items.
            if (Fields == null || Fields.Length != 11 || !Header(Fields, TargetProtocol) || Fields[3] is not int Request || Request != Key.RequestIndex || Fields[4] is not int TargetIndex || TargetIndex != Key.TargetIndex || Fields[5] is not int Revision || Revision <= 0 || Fields[6] is not int[] Proposed || !ValidActors(Proposed) || Fields[7] is not byte[] ProposedRaw || ProposedRaw.Length != 32 || Fields[8] is not byte[] ProposedTrackers || ProposedTrackers.Length != 32 || Fields[9] is not object[] EnvelopeFields || Fields[10] is not byte[] Hash || Hash.Length != 32 || !Hash.AsSpan().SequenceEqual(Target.Contract.TargetKeyHash) || !ViewBatchEnvelope.TryParse(EnvelopeFields, Run.GenerationEpoch, Run.LayoutRevision, SeedFor(Target, Declaration.Occurrence, Revision), out Envelope, out _) || Envelope.ReplaceFakeItems) throw new InvalidOperationException("Hooked generation target state is malformed or divergent.");
            // A well-formed payload at a different revision is not an error; it is reported as
            // absent.
            if (Revision != RequiredRevision) return null;
            Actors = Proposed; Raw = ProposedRaw; Trackers = ProposedTrackers; return Fields;
        }

        /// <summary>
        /// Uses fifteen fields matching ParseRpc's indices. Field 12 is the publication revision,
        /// 13 the delivered actors, and 14 the maximum catalog byte count reserved for this source.
        /// </summary>
        private object[] EncodeRpc(GeneratedBatchKey Key, int Revision, byte[] Hash, GeneratedRpcDeferral.BatchCatalog Catalog, int[] Delivered, int PublicationRevision, int MaximumCatalogBytes) {
            return new object[] { RpcProtocol, Run.GenerationEpoch, Run.LayoutRevision, Key.RequestIndex, Key.TargetIndex, Revision, Hash, Catalog.InitializationActor, Catalog.HasBeehiveInitialization, Catalog.BeehiveEffectOwnerActor, Catalog.Fingerprint, Catalog.PropertyValue, PublicationRevision, Delivered, MaximumCatalogBytes };
        }

        /// <summary>
        /// Runs the current room value through RequireBudget as confirmed, which parses it and
        /// refreshes its reservation. The cached snapshot is accepted only if its key, revision and
        /// hash all match what the caller requires. An absent property gets zero held bytes, so its
        /// reservation is dropped and the lookup fails, which throws.
        /// </summary>
        private GeneratedRpcDeferral.BatchCatalog ReadRpc(GeneratedBatchKey Key, int RequiredRevision, byte[] RequiredHash, out int[] Delivered, out object[] Source) {
            string Name = RpcKey(Key);
            RequireBudget(new Hashtable { [Name] = Room.CustomProperties[Name] }, Confirmed: true);
            if (RetainedPropertyBytes.TryGetValue(Name, out PropertyReservation Reservation) && Reservation.Rpc is RpcSnapshot Parsed && Parsed.Key == Key && Parsed.Revision == RequiredRevision && Parsed.Hash.AsSpan().SequenceEqual(RequiredHash)) {
                Delivered = Parsed.Delivered;
                Source = Parsed.Source;
                return Parsed.Catalog;
            }
            throw new InvalidOperationException("Hooked generation RPC state is malformed or divergent.");
        }

        private RpcSnapshot ParseRpc(object Value, string Name, int Bytes) {
            // The declared maximum must lie in (0, 32767], and the measured encoded size Bytes may
            // not exceed it. The catalog must parse against its fingerprint, initialization actor
            // and beehive owner, and it must contain a beehive replay exactly when field 8 says
            // so.
            if (Value is not object[] Fields || Fields.Length != 15 || !Header(Fields, RpcProtocol) || Fields[3] is not int RequestIndex || Fields[4] is not int TargetIndex || Fields[5] is not int Revision || Revision <= 0 || Fields[6] is not byte[] Hash || Hash.Length != 32 || Fields[14] is not int MaximumBytes || MaximumBytes <= 0 || MaximumBytes > 32767 || Bytes > MaximumBytes || Fields[7] is not int InitializationActor || InitializationActor <= 0 || Fields[8] is not bool HasBeehive || Fields[9] is not int BeehiveEffectOwnerActor || BeehiveEffectOwnerActor < 0 || Fields[10] is not byte[] PropertyFingerprint || !GeneratedRpcDeferral.BatchCatalog.TryParsePropertyCalls(Fields[11], PropertyFingerprint, InitializationActor, HasBeehive, BeehiveEffectOwnerActor, out GeneratedRpcDeferral.BatchCatalog Catalog) || Catalog.HasKind(GeneratedRpcDeferral.ReplayKind.Beehive) != HasBeehive || Fields[12] is not int PublicationRevision || PublicationRevision < 0 || Fields[13] is not int[] Delivered || !ValidActors(Delivered)) throw new InvalidOperationException("Hooked generation RPC state is malformed or divergent.");
            GeneratedBatchKey Key = GeneratedBatchKey.Hooked(RequestIndex, TargetIndex);
            // The indices inside the payload must rebuild the same property name, which rejects a
            // payload stored under another key.
            return Name == RpcKey(Key) ? new RpcSnapshot((object[])PhotonPropertyProtocol.Snapshot(Fields), Key, Revision, Hash, Catalog, Delivered, MaximumBytes) : throw new InvalidOperationException("Hooked generation RPC key differs from its payload.");
        }

        /// <summary>
        /// Reuses the catalog cached on Output only while two things hold: the room value is the
        /// same object reference the reservation recorded, and Output's source is that
        /// reservation's snapshot source.
        /// </summary>
        private GeneratedRpcDeferral.BatchCatalog ObserveRpc(LocalOutput Output, out int[] Delivered, out object[] Source) {
            object Current = Room.CustomProperties[RpcKey(Output.Key)];
            if (!RetainedPropertyBytes.TryGetValue(RpcKey(Output.Key), out PropertyReservation Reservation) || Current != Reservation.SourceVersion || Output.RpcSource != Reservation.Rpc?.Source) {
                GeneratedRpcDeferral.BatchCatalog Observed = ReadRpc(Output.Key, Output.Revision, Output.Hash, out Delivered, out Source);
                // A re-read may advance mutable fields such as delivery. The seed and view ids
                // must stay as they were when Output was created.
                if (!Observed.PreservesImmutableFacts(Output.Seed, Output.ViewIds)) throw new InvalidOperationException("Hooked generation changed its immutable replay facts.");
                Output.RpcSource = Source; Output.RpcCatalog = Observed; Output.Delivered = Delivered;
            }
            Delivered = Output.Delivered; Source = Output.RpcSource; return Output.RpcCatalog;
        }

        /// <summary>
        /// Callers check the array length first. A payload from an older generation epoch or layout
        /// revision fails here.
        /// </summary>
        private bool Header(object[] Fields, string Protocol) => Fields[0] is string Found && Found == Protocol && Fields[1] is string Epoch && Epoch == Run.GenerationEpoch && Fields[2] is int Layout && Layout == Run.LayoutRevision;

        private int[] RequiredActors() {
            if (Room == null) return Array.Empty<int>();
            List<int> Actors = new();
            // While the initial generation is publishing, only cohort members still in the room
            // are required. Otherwise every current room player is.
            if (Run.Publishing && Run.InitialGenerationCohort is MapRun.GenerationCohort Cohort) { for (int Index = 0; Index < Cohort.Count; Index++) if (Room.Players.ContainsKey(Cohort.ActorAt(Index))) Actors.Add(Cohort.ActorAt(Index)); }
            else foreach (int Actor in Room.Players.Keys) Actors.Add(Actor);
            // Sorting makes the list strictly increasing, as ValidActors requires. The 255 cap
            // matches that check and the acknowledgement scaling in ReserveDeclarationShape.
            Actors.Sort(); if (Actors.Count > 255) throw new InvalidOperationException("Hooked generation exceeds its supported Photon actor count."); return Actors.ToArray();
        }

        /// <summary>
        /// Accepts at most 255 positive actor numbers in strictly increasing order, which also
        /// rules out duplicates. For example, {1,4,9} passes, while {1,4,4} and {0,2} fail.
        /// </summary>
        private static bool ValidActors(int[] Actors) { if (Actors.Length > 255) return false; for (int Index = 0; Index < Actors.Length; Index++) if (Actors[Index] <= 0 || Index > 0 && Actors[Index - 1] >= Actors[Index]) return false; return true; }

        /// <summary>
        /// Measures the largest ledger the current records could grow into. Revisions are set to
        /// int.MaxValue or long.MaxValue, and bit arrays are sized to their full counts. Candidate
        /// and CandidateTrackers let a pending tracker change be counted before it is stored.
        /// </summary>
        private void ReserveDeclarationShape(Room Room, Preparation? Candidate = null, string[] CandidateTrackers = null) {
            Record[] Reserved = new Record[Declarations.Length]; List<object> Acknowledgements = new(); Preparation? Table = null;
            for (int RecordIndex = 0; RecordIndex < Reserved.Length; RecordIndex++) {
                Declaration Declaration = Declarations[RecordIndex]; Record Current = this.Current.Records[RecordIndex];
                // Null records add nothing and leave their reserved slot null.
                if (Current == null) continue;
                int[] Desired = new int[Declaration.Occurrence.HookedTargets.Length]; Array.Fill(Desired, int.MaxValue); string[][] Trackers = Current.TrackerIds;
                if (Candidate is Preparation Live && Live.RecordIndex == RecordIndex) {
                    // The tracker arrays are cloned, so substituting the candidate's trackers
                    // leaves the live record unchanged.
                    Trackers = (string[][])Trackers.Clone();
                    Trackers[Live.TargetIndex] = CandidateTrackers;
                }
                NativeSourceCommand[] ReservedSources = (NativeSourceCommand[])Current.NativeSourceCommands.Clone();
                // Each Deactivate target without a command gets a placeholder command with arrays
                // sized to the flow publication count. This way every slot that a deactivation
                // could fill is measured.
                foreach (EffectZoneAuthoringContract Zone in Declaration.Zones) foreach (EffectZoneAuthoringContract.NativeSourceAction Action in Zone.NativeSourceTriggers) if (Action.Operation == JalletixNativeSourceOperation.Deactivate && ReservedSources[Declaration.NativeSourceIndices[Action.TargetIndex]] == null) ReservedSources[Declaration.NativeSourceIndices[Action.TargetIndex]] = new NativeSourceCommand(false, 0d, 1L, new int[Declaration.FlowPublicationCount], new float[Declaration.FlowPublicationCount]);
                Reserved[RecordIndex] = new Record(Desired, Desired, Bits(Declaration.Zones.Length), Bits(Declaration.ActionCount), Trackers, Bits(Declaration.FogActionCount), Current.FogCommands, Bits(Declaration.Zones.Length), Current.FlowStarts, Bits(Declaration.NativeSourceActionCount), ReservedSources, Declaration.NativeSourceActionCount == 0 ? Array.Empty<byte>() : Bits(Declaration.Zones.Length), Declaration.NativeSourceActionCount != 0, Bits(Declaration.InteractionActionCount), MaximumPropIntents(Declaration), Declaration.InteractionActionCount == 0 ? Array.Empty<byte>() : Bits(Declaration.Zones.Length), Declaration.InteractionActionCount != 0, Declaration.ActionCount != 0, Declaration.FogActionCount != 0);
                // The first record with targets supplies a Table preparation, so the measured
                // ledger also includes that optional field.
                if (Desired.Length != 0) Table ??= new Preparation(RecordIndex, 0, int.MaxValue);
                // Each target adds a maximal acknowledgement entry with int.MaxValue revision, a
                // 32-byte hash and a flag byte.
                for (int Target = 0; Target < Desired.Length; Target++) Acknowledgements.Add(new object[] { Declaration.Occurrence.RequestIndex, Target, int.MaxValue, new byte[32], (byte)1 });
            }
            int DeclarationBytes = GeneratedRpcDeferral.SerializePhotonValue(EncodeLedger(new Ledger(long.MaxValue, Reserved, long.MaxValue, uint.MaxValue, 0d, Table))).Length;
            int AcknowledgementBytes = GeneratedRpcDeferral.SerializePhotonValue(new object[] { AckProtocol, Run.GenerationEpoch, Run.LayoutRevision, Acknowledgements.ToArray() }).Length;
            if (DeclarationBytes > 32767 || AcknowledgementBytes > 32767) throw new InvalidOperationException("Hooked declarations exceed the Photon control or acknowledgement budget.");
            // Acknowledgement bytes are counted once per possible actor, up to 255, and count
            // nothing offline, without a room, or with no targets. For example, 2000 declaration
            // bytes and 300 acknowledgement bytes online give 2000 + 300 × 255 = 78500. The
            // checked arithmetic throws OverflowException instead of wrapping.
            FixedNetworkBytes = checked(DeclarationBytes + AcknowledgementBytes * (Room == null || Room.IsOffline || Acknowledgements.Count == 0 ? 0 : 255));
            int Fixed = FixedNetworkBytes;
            foreach (PropertyReservation Reservation in RetainedPropertyBytes.Values) Fixed = checked(Fixed + Reservation.HeldBytes);
            Run.ReplayBudget.Reserve(this, Fixed);
        }

        /// <summary>
        /// Works in two phases. It first builds new reservations for the candidate keys, then
        /// reserves the full total, and only after Reserve returns does it update
        /// RetainedPropertyBytes. Confirmed marks values read from the room, which become the
        /// confirmed snapshot.
        /// </summary>
        private void RequireBudget(Hashtable Candidate, object Transfer = null, bool Confirmed = false, RpcSnapshot CandidateRpc = null) {
            Dictionary<string, PropertyReservation> Reservations = new(StringComparer.Ordinal);
            foreach (DictionaryEntry Entry in Candidate) {
                if (Entry.Key is not string Name) continue;
                bool Relevant = Name.StartsWith("af.jalletix.library/state/hooked-prop-generation-rpc/", StringComparison.Ordinal), Target = Name.StartsWith("af.jalletix.library/state/hooked-prop-generation-target/", StringComparison.Ordinal);
                RetainedPropertyBytes.TryGetValue(Name, out PropertyReservation Existing);
                // Reuses the cached size when the value is the same object reference already
                // measured, and re-serializes otherwise. A null value counts as zero bytes.
                int EncodedBytes = Entry.Value == null ? 0 : Existing.SourceVersion == Entry.Value ? Existing.ActualBytes : GeneratedRpcDeferral.SerializePhotonValue(Entry.Value).Length;
                // Every string key is limited to 32767 bytes, but only hooked RPC and target keys
                // are reserved after this check.
                if (EncodedBytes > 32767) throw new InvalidOperationException("Hooked generation property exceeds the Photon payload budget.");
                if (!Relevant && !Target) continue;
                bool Current = CandidateRpc != null && Name == RpcKey(CandidateRpc.Key) && CandidateRpc.Source == Entry.Value;
                // The snapshot comes from one of three places, tried in order: the candidate RPC
                // if this entry holds its source, the cached snapshot if the reference is
                // unchanged, or a fresh parse.
                RpcSnapshot Parsed = Relevant && Entry.Value != null ? Current ? CandidateRpc : Existing.SourceVersion == Entry.Value ? Existing.Rpc : ParseRpc(Entry.Value, Name, EncodedBytes) : null;
                if (Current && EncodedBytes > Parsed.MaximumCatalogBytes) throw new InvalidOperationException("Hooked RPC publication exceeds its reserved mutation capacity.");
                // Within one confirmed source revision, the reserved capacity must stay fixed and
                // the publication revision in field 12 must not decrease. At an equal publication
                // revision, the contents must be identical.
                if (Parsed != null && Existing.ConfirmedRpc is RpcSnapshot ConfirmedRpc && Parsed.Revision == ConfirmedRpc.Revision && (Parsed.MaximumCatalogBytes != ConfirmedRpc.MaximumCatalogBytes || (int)Parsed.Source[12] < (int)ConfirmedRpc.Source[12] || (int)Parsed.Source[12] == (int)ConfirmedRpc.Source[12] && !PhotonPropertyProtocol.SameValue(Parsed.Source, ConfirmedRpc.Source))) throw new InvalidOperationException("Hooked RPC state changed or moved backwards during one source lifetime.");
                // When the same write also carries the sibling target property, that property's
                // revision (field 5) and hash must agree with the RPC.
                if (Parsed != null && Candidate.TryGetValue(TargetKey(Parsed.Key), out object TargetValue) && (TargetValue is not object[] TargetFields || (int)TargetFields[5] != Parsed.Revision || !Parsed.Hash.AsSpan().SequenceEqual(Hash(TargetFields)))) throw new InvalidOperationException("Hooked generation RPC has divergent target siblings.");
                // A cached source value is not enough to prove the authoritative
                // room reference. Never replace the capacity established for
                // that value by a sibling's replay bound: this is held memory.
                int Held = Math.Max(EncodedBytes, Parsed?.MaximumCatalogBytes ?? 0);
                // Unconfirmed local writes never shrink below the bytes already held, because the
                // room may still hold the larger value.
                if (!Confirmed && Room != null) Held = Math.Max(Held, Existing.HeldBytes);
                // An unconfirmed deletion keeps the previous snapshot, since the room has not yet
                // confirmed the removal.
                if (!Confirmed && Entry.Value == null) Parsed = Existing.Rpc;
                Reservations[Name] = new PropertyReservation(Held, EncodedBytes, Entry.Value, Parsed, Confirmed ? Parsed : Existing.ConfirmedRpc);
            }
            int Bytes = FixedNetworkBytes;
            // Retained entries not named in the candidate keep their held bytes in the total.
            foreach (KeyValuePair<string, PropertyReservation> Existing in RetainedPropertyBytes) if (!Reservations.ContainsKey(Existing.Key)) Bytes = checked(Bytes + Existing.Value.HeldBytes);
            foreach (PropertyReservation Reservation in Reservations.Values) Bytes = checked(Bytes + Reservation.HeldBytes);
            Run.ReplayBudget.Reserve(this, Bytes, Transfer);
            // Reservations holding zero bytes are dropped, which frees cache entries for deleted
            // properties.
            foreach (KeyValuePair<string, PropertyReservation> Entry in Reservations) if (Entry.Value.HeldBytes == 0) RetainedPropertyBytes.Remove(Entry.Key); else RetainedPropertyBytes[Entry.Key] = Entry.Value;
        }
        /// <summary>
        /// Sizes the largest RPC payload for these views. Online it uses 255 distinct actors with
        /// the largest valid ids, from int.MaxValue-254 up to int.MaxValue, which stay strictly
        /// increasing. It also uses a 32-byte hash, the maximum catalog, publication revision
        /// int.MaxValue and the 32767 cap itself.
        /// </summary>
        private int MaximumRpcBytes(GeneratedBatchKey Key, int Revision, PhotonView[] Views, bool Online) {
            int[] Actors = new int[Online ? 255 : 0]; for (int Index = 0; Index < Actors.Length; Index++) Actors[Index] = int.MaxValue - Actors.Length + Index + 1;
            int Bytes = GeneratedRpcDeferral.SerializePhotonValue(EncodeRpc(Key, Revision, new byte[32], GeneratedRpcDeferral.MaximumBatchCatalog(Views), Actors, int.MaxValue, 32767)).Length;
            if (Bytes > 32767) throw new InvalidOperationException("Hooked replay capacity exceeds its Photon property budget.");
            return Bytes;
        }
    }
}
