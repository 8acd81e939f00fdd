/*
 * Advances and persists the per-occurrence zone ledger of hooked prop generation. PublishEdge
 * takes the edge at the head of the Edges queue and copies the affected record with updated
 * occupancy, consumed bits, desired revisions and fog, native-source and prop-interaction
 * commands. It then publishes a new ledger one revision later. The readiness checks compare
 * Desired against Committed revisions for active targets to decide whether local generation or
 * checkpoint restoration has caught up. EncodeLedger flattens a ledger into nested object arrays
 * in Declarations order, and ParseLedger reverses that, rejecting any value whose shape, ordering,
 * revision or clock bounds break the rules the Validate methods enforce.
 */
using System;
using System.Collections.Generic;

namespace JALLETIX.Library
{
    internal sealed partial class HookedPropGeneration
    {
        // A zone edge publishes every domain it owns only after the stage is resident and generator-bound.
        // Claiming occupancy or local authority is preparation, never a clock/checkpoint authority change.
        private void PublishEdge()
        {
            // The edge is only peeked; this method dequeues it solely in the retired case below,
            // so an edge whose record still exists stays at the head of Edges.
            var Edge = Edges.Peek();
            var Action = Declarations[Edge.Occurrence];
            var Record = Current.Records[Edge.Occurrence];
            // A null record marks a retired occurrence (EncodeLedger writes such slots to the
            // retired list), so the edge is discarded without publishing anything.
            if (Record == null)
            {
                Edges.Dequeue();
                return;
            }
            // The slot array is cloned so the new ledger gets its own list, and the changed record
            // is written as a fresh copy (Base) into that clone rather than into Current.Records.
            var Records = (Record[])Current.Records.Clone();
            var Generation = (Edge.Actions & ZoneActions.Generation) != 0;
            var Fog = (Edge.Actions & ZoneActions.Fog) != 0;
            var Native = (Edge.Actions & ZoneActions.NativeSource) != 0;
            var Interaction = (Edge.Actions & ZoneActions.Interaction) != 0;
            // Each Initialized flag stays set once true and becomes set when this edge carries the
            // matching domain, so a domain counts as initialized from its first edge onward.
            var Base = Record.Copy(Record.Initialized || Generation, Record.FogInitialized || Fog, Record.NativeSourceInitialized || Native, Record.InteractionInitialized || Interaction);
            Records[Edge.Occurrence] = Base;
            // The zone's occupancy bit is set on Enter and cleared on any other transition,
            // separately for each domain the edge carries.
            if (Generation) Set(Base.Occupied, Edge.Zone, Edge.Transition == JalletixEffectZoneTransition.Enter);
            if (Fog) Set(Base.FogOccupied, Edge.Zone, Edge.Transition == JalletixEffectZoneTransition.Enter);
            if (Native) Set(Base.NativeSourceOccupied, Edge.Zone, Edge.Transition == JalletixEffectZoneTransition.Enter);
            if (Interaction) Set(Base.InteractionOccupied, Edge.Zone, Edge.Transition == JalletixEffectZoneTransition.Enter);
            var PropBase = 0;
            var FogBase = 0;
            var NativeBase = 0;
            var InteractionBase = 0;
            // Consumed bits are flattened across zones: a zone's triggers start after the trigger
            // counts of all earlier zones. Example: zones with 2 and 3 prop triggers put trigger 1
            // of zone 1 at bit 2 + 1 = 3. ValidateRecord walks the same layout.
            for (var I = 0; I < Edge.Zone; I++)
            {
                PropBase += Action.Zones[I].PropTriggers.Count;
                FogBase += Action.Zones[I].FogTriggers.Count;
                NativeBase += Action.Zones[I].NativeSourceTriggers.Count;
                InteractionBase += Action.Zones[I].InteractionTriggers.Count;
            }
            var Contract = Action.Zones[Edge.Zone];
            // A trigger fires only when its transition matches the edge and, in a non-looped zone,
            // it has not fired before; looped zones never set consumed bits.
            for (var I = 0; Generation && I < Contract.PropTriggers.Count; I++)
            {
                var Trigger = Contract.PropTriggers[I];
                if (Trigger.Transition != Edge.Transition || !Contract.Looped && Get(Base.Consumed, PropBase + I)) continue;
                // Prop generation is requested only while the ready current slot belongs to this
                // occurrence; otherwise the trigger is skipped and stays unconsumed, so a later
                // edge can still fire it.
                if (Run.ReadyCurrentSlot?.Occurrence != Action.Occurrence) continue;
                // Desired may lead Committed by at most 256: with a gap of 255 the increment still
                // succeeds and reaches 256, the limit ValidateRecord accepts, while a gap of 256
                // throws here before anything is published.
                if (Base.Desired[Trigger.TargetIndex] == int.MaxValue || Base.Desired[Trigger.TargetIndex] - Base.Committed[Trigger.TargetIndex] >= 256)
                    throw new InvalidOperationException("Effect zone generation exceeds the target revision backlog.");
                // Raising Desired only requests a new generation; the readiness checks below wait
                // for Committed to catch up to it.
                Base.Desired[Trigger.TargetIndex]++;
                if (!Contract.Looped) Set(Base.Consumed, PropBase + I, true);
            }
            // Every command written in this pass is stamped with the revision about to be
            // published; checked throws instead of wrapping at long.MaxValue.
            var Revision = checked(Current.Revision + 1L);
            // Fog, native-source and interaction triggers act only once the occurrence is ready;
            // while it is not, their triggers stay unconsumed.
            if (Fog && Run.IsOccurrenceReady(Action.Occurrence))
            {
                var Clock = Run.PresentationClock;
                for (var I = 0; I < Contract.FogTriggers.Count; I++)
                {
                    var Trigger = Contract.FogTriggers[I];
                    if (Trigger.Transition != Edge.Transition || !Contract.Looped && Get(Base.FogConsumed, FogBase + I)) continue;
                    var Command = Base.FogCommands[Trigger.TargetIndex];
                    // Revision 0 is the unpublished default command (ValidateFogRecord ties it to
                    // the declared initial state), so such targets are skipped without consuming
                    // the trigger.
                    if (Command.Revision == 0) continue;
                    var Target = Trigger.Operation == JalletixFogZoneOperation.Activate;
                    // A new command is built only when the target state flips. Adopt receives the
                    // old command's target, start coverage, start clock and delay plus the current
                    // clock, and its resulting Coverage becomes the new start coverage. A trigger
                    // whose target already matches is still consumed.
                    if (Command.Target != Target)
                    {
                        var Handoff = default(JalletixPresentationCoverage);
                        Handoff.Adopt(Command.Target, Command.StartCoverage, Command.StartClock, Command.CoverDelaySeconds, Clock);
                        Base.FogCommands[Trigger.TargetIndex] = new FogCommand(Target, Handoff.Coverage, Clock, Command.CoverDelaySeconds, Revision);
                    }
                    if (!Contract.Looped) Set(Base.FogConsumed, FogBase + I, true);
                }
            }
            // Native sources additionally wait for FlowLightingReady on this occurrence.
            if (Native && Run.IsOccurrenceReady(Action.Occurrence) && FlowLightingReady(Action.Occurrence))
            {
                var Clock = Run.PresentationClock;
                for (var I = 0; I < Contract.NativeSourceTriggers.Count; I++)
                {
                    var Trigger = Contract.NativeSourceTriggers[I];
                    if (Trigger.Transition != Edge.Transition || !Contract.Looped && Get(Base.NativeSourceConsumed, NativeBase + I)) continue;
                    // Trigger targets are declaration-local and are mapped through
                    // NativeSourceIndices to the command slot.
                    var Index = Action.NativeSourceIndices[Trigger.TargetIndex];
                    var Command = Base.NativeSourceCommands[Index];
                    var Target = Trigger.Operation == JalletixNativeSourceOperation.Activate;
                    // With no command yet, the current state is the source's InitiallyEnabled
                    // value; a command is built only when the trigger changes the state.
                    if ((Command?.Target ?? Action.SourceTargets[Index].InitiallyEnabled) != Target)
                    {
                        var Generations = new int[Base.FlowStarts.Length];
                        var Coverages = new float[Generations.Length];
                        var Delay = Action.SourceTargets[Index].CoverDelaySeconds;
                        // One generation and coverage entry is captured per flow publication
                        // group. Groups whose start has revision 0 record their generation but
                        // keep coverage 0.
                        for (var Group = 0; Group < Generations.Length; Group++)
                        {
                            var Start = Base.FlowStarts[Group];
                            Generations[Group] = Start.GenerationRevision;
                            if (Start.Revision == 0) continue;
                            var Coverage = default(JalletixPresentationCoverage);
                            // Without a prior command, coverage is adopted as a transition to
                            // enabled that starts from 1 or 0 depending on whether the group
                            // restores its endpoint; otherwise the existing command adopts per
                            // group.
                            if (Command == null) Coverage.Adopt(true, Start.RestoreEndpoint ? 1f : 0f, Start.StartClock, Delay, Clock);
                            else Command.Adopt(ref Coverage, Start, Group, Delay, Clock);
                            Coverages[Group] = Coverage.Coverage;
                        }
                        Base.NativeSourceCommands[Index] = new NativeSourceCommand(Target, Clock, Revision, Generations, Coverages);
                    }
                    if (!Contract.Looped) Set(Base.NativeSourceConsumed, NativeBase + I, true);
                }
            }
            if (Interaction && Run.IsOccurrenceReady(Action.Occurrence))
            {
                // Interaction intents are timed by the edge's own clock, not by the presentation
                // clock used for fog and native sources.
                var EdgeClock = Edge.Clock;
                for (var I = 0; I < Contract.InteractionTriggers.Count; I++)
                {
                    var Trigger = Contract.InteractionTriggers[I];
                    if (Trigger.Transition != Edge.Transition || !Contract.Looped && Get(Base.InteractionConsumed, InteractionBase + I)) continue;
                    // The trigger target indexes the authoring contracts, and the contract object
                    // itself keys PropIndices to find the intent slot.
                    var Contract2 = Action.Authoring.PropInteractionContracts[Trigger.TargetIndex];
                    var Index = Action.PropIndices[Contract2];
                    var Intent = PropInteractionIntent.Apply(Base.PropIntents[Index], Trigger.Operation, Trigger.Enabled, Contract2.InitiallyEnabled, EdgeClock, Revision);
                    // A null result from Apply leaves both the intent and the consumed bit
                    // unchanged, so the trigger can act on a later edge.
                    if (Intent == null) continue;
                    Base.PropIntents[Index] = Intent;
                    if (!Contract.Looped) Set(Base.InteractionConsumed, InteractionBase + I, true);
                }
            }
            // The new ledger keeps the current clock epoch, anchor and checkpoint restore clock;
            // only the revision and records change. A rejected publication throws instead of
            // retrying.
            if (!Publish(new Ledger(Revision, Records, Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock), null, true)) throw new InvalidOperationException("Effect zone generation admission was rejected.");
        }
        private bool OrdinaryReady(FeatureOccurrence Occurrence)
        {
            // An occurrence with no slots counts as ready.
            foreach (var Slot in Occurrence.Slots) if (Slot.Released || !Slot.FeaturesReady || !Slot.ViewBatchReady) return false;
            return true;
        }
        private bool EffectivelySelected(FeatureOccurrence Occurrence)
        {
            // While publishing, the first slot counts as selected instead of SelectedActiveSlot; a
            // null selection matches no occurrence.
            var Selected = Run.Publishing ? Run.Slots[0] : Run.SelectedActiveSlot;
            return Selected?.Occurrence == Occurrence;
        }
        private bool AllCommittedLocallyReady()
        {
            // True only when every selected, ordinarily ready occurrence with a live record has
            // committed outputs ready and no active target has Desired ahead of Committed.
            // Unselected or unready occurrences, retired records and inactive targets don't block.
            // If Current is null every record reads as null and the result is true.
            foreach (var Action in Declarations)
            {
                if (!EffectivelySelected(Action.Occurrence) || !OrdinaryReady(Action.Occurrence)) continue;
                var Record = Current?.Records[RecordIndex(Action.Occurrence.RequestIndex)];
                if (Record != null)
                {
                    if (!CommittedOutputsReady(Action.Occurrence)) return false;
                    for (var I = 0; I < Record.Desired.Length; I++)
                        if (Action.Occurrence.HookedTargets[I].Grouper.gameObject.activeInHierarchy && Record.Desired[I] != Record.Committed[I]) return false;
                }
            }
            return true;
        }
        private static bool OccurrenceReleased(FeatureOccurrence Occurrence)
        {
            // Every slot must be released; an occurrence with no slots counts as released.
            foreach (var Slot in Occurrence.Slots) if (!Slot.Released) return false;
            return true;
        }
        private bool RestorationComplete()
        {
            // Restoration can't be complete while no ledger is current, a ledger is pending, a
            // generation is being prepared, or a routine is running.
            if (Current == null || Pending != null || Current.Preparing != null || Routine != null) return false;
            foreach (var Action in Declarations)
            {
                if (!OrdinaryReady(Action.Occurrence)) continue;
                var Record = Current.Records[RecordIndex(Action.Occurrence.RequestIndex)];
                if (Record == null) continue;
                for (var Target = 0; Target < Record.Desired.Length; Target++)
                {
                    var View = Action.Occurrence.HookedTargets[Target];
                    if (!View.Grouper.gameObject.activeInHierarchy) continue;
                    // A generate-on-load target that has never committed is excused only while its
                    // occurrence isn't selected; once selected it must catch up like any other
                    // target.
                    if (View.Contract.GenerateOnLoad && Record.Committed[Target] == 0 && !EffectivelySelected(Action.Occurrence)) continue;
                    // Otherwise the target must have caught up, and any target with a committed
                    // generation also needs an initialized output under its batch key.
                    if (Record.Desired[Target] != Record.Committed[Target] ||
                        Record.Committed[Target] > 0 && (!Outputs.TryGetValue(View.BatchKey, out var Output) || !Output.Initialized))
                        return false;
                }
            }
            return true;
        }
        private int RecordIndex(int RequestIndex)
        {
            // Maps a stable request index to its position in Declarations and ledger records; an
            // unknown index is rejected.
            if (RecordIndices.TryGetValue(RequestIndex, out var Index)) return Index;
            throw new InvalidOperationException("Hooked generation references a foreign occurrence.");
        }


        /// <summary>
        /// Produces the positional layout ParseLedger reads: a 10-element envelope whose sixth
        /// element holds one 20-element entry per live record and whose seventh lists retired
        /// request indices. Records are walked in Declarations order, and ParseLedger requires
        /// request indices in both lists to strictly increase.
        /// </summary>
        private object[] EncodeLedger(Ledger Ledger)
        {
            var Occurrences = new System.Collections.Generic.List<object>();
            var Retired = new System.Collections.Generic.List<int>();
            var OccurrenceIndex = 0;
            foreach (var Record in Ledger.Records)
            {
                if (Record == null)
                {
                    // A retired occurrence is written only as its request index and carries no
                    // state.
                    Retired.Add(Declarations[OccurrenceIndex].Occurrence.RequestIndex);
                    OccurrenceIndex++;
                    continue;
                }
                Occurrences.Add(new object[] { Declarations[OccurrenceIndex].Occurrence.RequestIndex, Record.Desired, Record.Committed, Record.Occupied, Record.Consumed, Record.Initialized, EncodeTrackerIds(Record.TrackerIds), Record.FogConsumed, EncodeFogCommands(Record.FogCommands), Record.FogOccupied, Record.FogInitialized, EncodeFlowStarts(Record.FlowStarts), Record.NativeSourceConsumed, EncodeNativeSourceCommands(Record.NativeSourceCommands), Record.NativeSourceOccupied, Record.NativeSourceInitialized, Record.InteractionConsumed, EncodePropIntents(Record.PropIntents), Record.InteractionOccupied, Record.InteractionInitialized });
                OccurrenceIndex++;
            }
            // Optional parts are arrays that are empty when absent: the preparation as request
            // index, target and revision, and the checkpoint restore clock as a single value.
            // ClockAnchor is cast to int here and back to uint in ParseLedger.
            return new object[] { ControlProtocol, Run.GenerationEpoch, Run.LayoutRevision, Ledger.Revision, Ledger.Preparing is { } Prepaid ? new object[] { Declarations[Prepaid.RecordIndex].Occurrence.RequestIndex, Prepaid.TargetIndex, Prepaid.Revision } : Array.Empty<object>(), Occurrences.ToArray(), Retired.ToArray(), Ledger.ClockEpoch, (int)Ledger.ClockAnchor, Ledger.CheckpointRestoreClock is { } ClockValue ? new object[] { ClockValue } : Array.Empty<object>() };
        }

        private Ledger ParseLedger(object Value)
        {
            // The envelope needs exactly 10 elements, a matching header, a non-negative revision
            // and clock epoch, and live plus retired entries totalling the declaration count. Any
            // mismatch throws rather than yielding a partial ledger.
            if (Value is not object[] Envelope || Envelope.Length != 10 || !Header(Envelope, ControlProtocol) || Envelope[3] is not long Revision || Revision < 0 ||
                Envelope[4] is not object[] PreparationValue || Envelope[5] is not object[] Encoded || Envelope[6] is not int[] Retired ||
                Encoded.Length + Retired.Length != Declarations.Length || Envelope[7] is not long ClockEpoch || ClockEpoch < 0 || Envelope[8] is not int ClockAnchor ||
                Envelope[9] is not object[] RestoredClock || RestoredClock.Length > 1
            ) throw new InvalidOperationException("Hooked generation control is malformed.");
            double? RestoredClockValue = null;
            if (RestoredClock.Length != 0)
            {
                // The restore clock must be finite, non-negative and no later than ClockEpoch
                // times ClockCycleSeconds plus the anchor scaled by 0.001. Example: epoch 2 and
                // anchor 1500 allow up to 2 × ClockCycleSeconds + 1.5.
                if (RestoredClock[0] is not double ClockValue || !double.IsFinite(ClockValue) || ClockValue < 0d || ClockValue > ClockEpoch * ClockCycleSeconds + (uint)ClockAnchor * 0.001)
                    throw new InvalidOperationException("The checkpoint restoration clock is invalid.");
                RestoredClockValue = ClockValue;
            }
            var Records = new Record[Declarations.Length];
            // Occupied marks record slots already claimed by a live or retired entry, so no
            // declaration can be described twice.
            var Occupied = new bool[Declarations.Length];
            // The same owner set is passed to ValidateRecord for every record, so tracker identity
            // checks see the whole ledger.
            var Owners = new HashSet<string>(StringComparer.Ordinal);
            var LastStableId = -1;
            for (var Index = 0; Index < Encoded.Length; Index++)
            {
                // Each live entry must have the 20 typed fields in EncodeLedger's order, request
                // indices that strictly increase, and one tracker list per desired revision.
                if (Encoded[Index] is not object[] V || V.Length != 20 || V[0] is not int StableId || StableId <= LastStableId || V[1] is not int[] Desired || V[2] is not int[] Committed || V[3] is not byte[] OccupiedBits || V[4] is not byte[] ConsumedBits || V[5] is not bool Initialized || V[6] is not object[] TrackerValues || TrackerValues.Length != Desired.Length || V[7] is not byte[] FogConsumed || V[8] is not object[] FogValues || V[9] is not byte[] FogOccupied || V[10] is not bool FogInitialized || V[11] is not object[] FlowValues || V[12] is not byte[] NativeSourceConsumed || V[13] is not object[] NativeSourceValues || V[14] is not byte[] NativeSourceOccupied || V[15] is not bool NativeSourceInitialized || V[16] is not byte[] InteractionConsumed || V[17] is not object[] InteractionValues || V[18] is not byte[] InteractionOccupied || V[19] is not bool InteractionInitialized)
                    throw new InvalidOperationException("Hooked generation occurrence state is malformed.");
                var Record = RecordIndex(StableId);
                LastStableId = StableId;
                Occupied[Record] = true;
                // Per-domain array lengths must match these declarations, so a value from a
                // differently shaped declaration is rejected.
                if (FogValues.Length != Declarations[Record].FogZones.Count || FlowValues.Length != Declarations[Record].FlowPublicationCount || NativeSourceValues.Length != Declarations[Record].SourceTargets.Length || InteractionValues.Length != Declarations[Record].PropTargets.Length) throw new InvalidOperationException("World presentation has a different declaration shape.");
                var Trackers = new string[TrackerValues.Length][];
                for (var Target = 0; Target < Trackers.Length; Target++) Trackers[Target] = TrackerValues[Target] as string[] ?? throw new InvalidOperationException("Hooked tracker identity inventory is malformed.");
                ValidateRecord(Declarations[Record], Desired, Committed, OccupiedBits, ConsumedBits, Trackers, Initialized, Owners);
                var Fog = new FogCommand[FogValues.Length];
                // Fog commands are decoded positionally as target, start coverage, start clock,
                // delay and revision, matching EncodeFogCommands.
                for (var Target = 0; Target < Fog.Length; Target++)
                    if (FogValues[Target] is not object[] F || F.Length != 5 || F[0] is not bool Desired2 || F[1] is not float Start || F[2] is not double StartClock || F[3] is not float Delay || F[4] is not long Revision2) throw new InvalidOperationException("Fog command is malformed.");
                    else Fog[Target] = new FogCommand(Desired2, Start, StartClock, Delay, Revision2);
                ValidateFogRecord(Declarations[Record], FogConsumed, Fog, FogOccupied, FogInitialized, Revision);
                var FlowStarts = new FlowPresentationStart[FlowValues.Length];
                for (var Group = 0; Group < FlowStarts.Length; Group++)
                {
                    // Flow group 0 must have generation 0, and a group g > 0 may not exceed
                    // Committed[g - 1]. A start revision of 0 needs clock 0, and a later group at
                    // generation 0 must be unstarted without a restore endpoint. Example:
                    // Committed = {3, 1} allows group 1 generations 0–3 and group 2 generations
                    // 0–1.
                    if (FlowValues[Group] is not object[] F || F.Length != 4 || F[0] is not int Generation || Generation < 0 || Generation > (Group == 0 ? 0 : Committed[Group - 1]) || F[1] is not double StartClock || !double.IsFinite(StartClock) || StartClock < 0d || F[2] is not long StartRevision || StartRevision < 0L || StartRevision > Revision || F[3] is not bool RestoreEndpoint || (StartRevision == 0L && StartClock != 0d) || (Group > 0 && Generation == 0 && (StartRevision != 0L || RestoreEndpoint))) throw new InvalidOperationException("Flow publication violates its generation or clock contract.");
                    FlowStarts[Group] = new FlowPresentationStart(Generation, StartClock, StartRevision, RestoreEndpoint);
                }
                // Tracker lists are cloned so the record shares no arrays with the parsed value;
                // the other arrays are cloned when the record is built below.
                for (var Group = 0; Group < Trackers.Length; Group++) Trackers[Group] = (string[])Trackers[Group].Clone();
                var NativeSources = new NativeSourceCommand[NativeSourceValues.Length];
                for (var Target = 0; Target < NativeSources.Length; Target++)
                {
                    if (NativeSourceValues[Target] is not object[] Object) throw new InvalidOperationException("Native source command is malformed.");
                    // An empty entry means the source has no command, and its slot stays null.
                    if (Object.Length == 0) continue;
                    if (Object is not { Length: 5 } || Object[0] is not bool Desired3 || Object[1] is not double StartClock || Object[2] is not long StartRevision || Object[3] is not int[] Generations || Object[4] is not float[] Coverages) throw new InvalidOperationException("Native source command is malformed.");
                    ValidateNativeSourceFields(StartClock, StartRevision, Generations, Coverages, Declarations[Record].FlowPublicationCount, Committed, Revision);
                    NativeSources[Target] = new NativeSourceCommand(Desired3, StartClock, StartRevision, (int[])Generations.Clone(), (float[])Coverages.Clone());
                }
                ValidateNativeSourceRecord(Declarations[Record], NativeSourceConsumed, NativeSources, NativeSourceOccupied, NativeSourceInitialized);
                var Intents = new PropInteractionIntent[InteractionValues.Length];
                for (var Target = 0; Target < Intents.Length; Target++)
                {
                    if (InteractionValues[Target] is not byte[] Bytes) throw new InvalidOperationException("Prop intent is malformed.");
                    // An empty byte array means no intent; any other value must decode.
                    if (Bytes.Length == 0) continue;
                    Intents[Target] = PropInteractionIntent.Decode(Bytes);
                }
                ValidateInteractionRecord(Declarations[Record], InteractionConsumed, Intents, InteractionOccupied, InteractionInitialized, Revision);
                Records[Record] = new Record((int[])Desired.Clone(), (int[])Committed.Clone(), (byte[])OccupiedBits.Clone(), (byte[])ConsumedBits.Clone(), Trackers, (byte[])FogConsumed.Clone(), Fog, (byte[])FogOccupied.Clone(), FlowStarts, (byte[])NativeSourceConsumed.Clone(), NativeSources, (byte[])NativeSourceOccupied.Clone(), NativeSourceInitialized, (byte[])InteractionConsumed.Clone(), Intents, (byte[])InteractionOccupied.Clone(), InteractionInitialized, Initialized, FogInitialized);
            }
            var PreviousRetired = -1;
            foreach (var StableId in Retired)
            {
                var Record = RecordIndex(StableId);
                // Retired request indices must also strictly increase and may not name a record
                // that already has a live entry.
                if (StableId <= PreviousRetired || Occupied[Record]) throw new InvalidOperationException("Hooked retirement identities are duplicate or overlapping.");
                PreviousRetired = StableId;
                Occupied[Record] = true;
            }
            Preparation? Prepaid = null;
            if (PreparationValue.Length != 0)
            {
                if (PreparationValue is not { Length: 3 } || PreparationValue[0] is not int RequestIndex || PreparationValue[1] is not int Target || PreparationValue[2] is not int Revision2)
                    throw new InvalidOperationException("Hooked generation preparation is malformed.");
                var RecordIndex = this.RecordIndex(RequestIndex);
                // A preparation must name a live record and a valid target, and its revision must
                // be exactly the one after Committed and not past Desired. Example: Committed 3
                // and Desired 5 accept only revision 4.
                if (Records[RecordIndex] is not { } Parent || Target < 0 || Target >= Parent.Desired.Length || Revision2 <= 0 || Revision2 != Parent.Committed[Target] + 1L || Revision2 > Parent.Desired[Target])
                    throw new InvalidOperationException("Hooked generation preparation violates its revision order.");
                Prepaid = new Preparation(RecordIndex, Target, Revision2);
            }
            return new Ledger(Revision, Records, ClockEpoch, (uint)ClockAnchor, RestoredClockValue, Prepaid);
        }
        private static void ValidateRecord(Declaration Declaration, int[] Desired, int[] Committed, byte[] Occupied, byte[] Consumed, string[][] TrackerIds, bool Initialized, HashSet<string> TrackerOwners)
        {
            // The record needs one desired, committed and tracker entry per hooked target, one
            // occupied bit per zone and one consumed bit per generation action.
            if (Desired.Length != Declaration.Occurrence.HookedTargets.Length || Committed.Length != Desired.Length || TrackerIds.Length != Desired.Length || !ValidBits(Occupied, Declaration.Zones.Length) || !ValidBits(Consumed, Declaration.ActionCount))
                throw new InvalidOperationException("Hooked generation record has a different declaration shape.");
            if (Initialized && Declaration.ActionCount == 0) throw new InvalidOperationException("A record without generation actions cannot be initialized.");
            // An uninitialized record is dormant and must carry no occupied or consumed bits;
            // Initialized is valid only when the declaration has generation actions.
            if (!Initialized)
            {
                foreach (var Bit in Occupied) if (Bit != 0) throw new InvalidOperationException("Dormant generation zones have occupied bits.");
                foreach (var Bit in Consumed) if (Bit != 0) throw new InvalidOperationException("Dormant generation zones have consumed actions.");
            }
            for (var Target = 0; Target < Desired.Length; Target++)
            {
                // Committed must be non-negative and Desired may lead it by at most 256, the same
                // bound PublishEdge enforces; the long cast keeps the subtraction from
                // overflowing.
                if (Committed[Target] < 0 || Desired[Target] < Committed[Target] || (long)Desired[Target] - Committed[Target] > 256L)
                    throw new InvalidOperationException("Hooked generation record has invalid revisions.");
                var Failure = TrackerIdentityFailure(TrackerIds[Target], Committed[Target], TrackerOwners);
                if (Failure != null) throw new InvalidOperationException(Failure);
            }
            var ActionIndex = 0;
            // This walks the same flattened consumed-bit layout as PublishEdge; looped zones never
            // consume, so any set bit inside one is rejected.
            foreach (var Zone in Declaration.Zones)
            {
                for (var I = 0; I < Zone.PropTriggers.Count; I++) if (Zone.Looped && Get(Consumed, ActionIndex + I)) throw new InvalidOperationException("Looped generation action has a consumed bit.");
                ActionIndex += Zone.PropTriggers.Count;
            }
        }
        private static void ValidateFogRecord(Declaration Declaration, byte[] Consumed, FogCommand[] Commands, byte[] Occupied, bool Initialized, long Revision)
        {
            if (!ValidBits(Consumed, Declaration.FogActionCount) || !ValidBits(Occupied, Declaration.Zones.Length)) throw new InvalidOperationException("Fog state has a different declaration shape.");
            if (Initialized && Declaration.FogActionCount == 0) throw new InvalidOperationException("A record without fog actions cannot be initialized.");
            if (!Initialized)
            {
                foreach (var Bit in Occupied) if (Bit != 0) throw new InvalidOperationException("Dormant world zones have occupied fog bits.");
                foreach (var Bit in Consumed) if (Bit != 0) throw new InvalidOperationException("Dormant world zones have consumed fog actions.");
            }
            for (var Index = 0; Index < Commands.Length; Index++)
            {
                var Command = Commands[Index];
                var Settings = Declaration.FogZones[Index].Settings;
                // Coverage must lie in [0, 1], the start clock must be finite and non-negative,
                // the delay must equal the declared transition delay, and the revision may not
                // exceed the ledger's. Revision 0 marks the unpublished default, which must match
                // the declared initial state with zero coverage and clock.
                if (!float.IsFinite(Command.StartCoverage) || Command.StartCoverage < 0f || Command.StartCoverage > 1f || !double.IsFinite(Command.StartClock) || Command.StartClock < 0d || Command.CoverDelaySeconds != Settings.Transition.CoverDelaySeconds || Command.Revision < 0 || Command.Revision > Revision || Command.Revision == 0 && (Command.Target != Settings.InitiallyEnabled || Command.StartCoverage != 0f || Command.StartClock != 0d))
                    throw new InvalidOperationException("Fog command violates its coverage, clock, duration, or revision contract.");
            }
            var ActionIndex = 0;
            foreach (var Zone in Declaration.Zones)
            {
                // A consumed fog trigger must belong to a non-looped zone and point at a published
                // command, which matches PublishEdge skipping unpublished commands without
                // consuming them.
                for (var I = 0; I < Zone.FogTriggers.Count; I++) if (Get(Consumed, ActionIndex + I) && (Zone.Looped || Commands[Zone.FogTriggers[I].TargetIndex].Revision == 0)) throw new InvalidOperationException("Consumed fog action is looped or targets an unpublished declaration.");
                ActionIndex += Zone.FogTriggers.Count;
            }
        }
        private static object[] EncodeFogCommands(FogCommand[] Commands)
        {
            var Result = new object[Commands.Length];
            for (var Index = 0; Index < Result.Length; Index++)
            {
                var Command = Commands[Index];
                // The field order here is the one ParseLedger decodes.
                Result[Index] = new object[] { Command.Target, Command.StartCoverage, Command.StartClock, Command.CoverDelaySeconds, Command.Revision };
            }
            return Result;
        }
        private static object[] EncodeFlowStarts(FlowPresentationStart[] Starts)
        {
            var Result = new object[Starts.Length];
            for (var Index = 0; Index < Result.Length; Index++)
            {
                var Value = Starts[Index];
                // Fields are written as generation revision, start clock, revision and restore
                // endpoint, the order ParseLedger checks.
                Result[Index] = new object[] { Value.GenerationRevision, Value.StartClock, Value.Revision, Value.RestoreEndpoint };
            }
            return Result;
        }
        private static void ValidateNativeSourceFields(double StartClock, long Revision, int[] Generations, float[] Coverages, int GroupCount, int[] Committed, long LedgerRevision)
        {
            // Unlike fog commands, a stored native-source command needs a revision above 0,
            // because absence is encoded as an empty entry. Its per-group arrays must each have
            // one entry per flow publication group.
            if (!double.IsFinite(StartClock) || StartClock < 0d || Revision <= 0L || Revision > LedgerRevision || Generations.Length != GroupCount || Coverages.Length != GroupCount) throw new InvalidOperationException("Native source command violates its clock, revision, or publication shape.");
            // Per-group generations follow the same bound as flow starts (0 for group 0, at most
            // Committed[g - 1] otherwise), and coverage must be finite within [0, 1].
            for (var Index = 0; Index < Generations.Length; Index++)
                if (Generations[Index] < 0 || Generations[Index] > (Index == 0 ? 0 : Committed[Index - 1]) || !float.IsFinite(Coverages[Index]) || Coverages[Index] < 0f || Coverages[Index] > 1f) throw new InvalidOperationException("Native source command violates its generation or coverage contract.");
        }
    }
}
