/*
 * Samples living player positions against each declaration's effect-zone volumes and tracks
 * occupancy separately for four channels: props, fog, native sources and interactions. Changes in
 * occupancy are queued as enter/exit edges in Edges. PublishEdge turns the edge at the head of
 * that queue into a new ledger: it copies the current records, applies the zone's matching
 * triggers, and publishes the result at revision + 1. Replacement records are built on a cloned
 * array rather than written into Current. The readiness helpers decide when committed outputs and
 * restoration have caught up. EncodeLedger and ParseLedger convert a ledger to and from nested
 * object arrays, and ParseLedger validates every field and throws on any mismatch.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed partial class HookedPropGeneration
{
    /// <summary>
    /// Runs one observation pass per call. It edits the per-declaration Observed arrays in place,
    /// while ledger changes only ever go through Publish.
    /// </summary>
    private void ObserveZones()
    {
        // Nothing is observed until a ledger exists, the run is active and the original map
        // sources are retired. During a migration it also waits until a local character exists.
        if (Current == null || !Run.Active || !Run.OriginalMapSourcesRetired ||
            (Migrating && !Character.localCharacter))
            return;
        // Prop occupancy can be observed before its record is initialized only for the declaration
        // whose occurrence is in the currently ready slot.
        FeatureOccurrence currentOccurrence = Run.ReadyCurrentSlot?.Occurrence;
        // The candidate list is built lazily, the first time any declaration needs observing. If
        // it stays null, no declaration was observed this pass, and the code after the loop relies
        // on that.
        List<Vector3> candidates = null;
        for (int declarationIndex = 0; declarationIndex < Declarations.Length; declarationIndex++)
        {
            Declaration declaration = Declarations[declarationIndex];
            Record record = Current.Records[declarationIndex];
            // Skips a retired (null) record, and skips an occurrence once every one of its slots
            // is released.
            if (record == null || OccurrenceReleased(declaration.Occurrence)) continue;
            bool observeProps = declaration.ActionCount != 0
                && (record.Initialized || ReferenceEquals(currentOccurrence, declaration.Occurrence));
            bool observeFog = declaration.FogActionCount != 0
                && Run.IsOccurrenceReady(declaration.Occurrence);
            bool observeNativeSources = declaration.NativeSourceActionCount != 0
                && Run.IsOccurrenceReady(declaration.Occurrence) && FlowLightingReady(declaration.Occurrence);
            bool observeInteractions = declaration.InteractionActionCount != 0
                && Run.IsOccurrenceReady(declaration.Occurrence);
            // Nothing to observe on any channel for this declaration, so its zones are not tested
            // at all.
            if (!observeProps && !observeFog && !observeNativeSources && !observeInteractions) continue;
            if (candidates == null)
            {
                candidates = new List<Vector3>();
                foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
                {
                    // Dead or destroyed characters never occupy zones. When there is no Room,
                    // every living character counts; otherwise the owning actor must still be in
                    // the room.
                    if (!character || character.data.dead) continue;
                    if ((Room == null || Room.Players.ContainsKey(character.photonView.OwnerActorNr)))
                        candidates.Add(character.Center);
                }
            }
            // A channel is "ready" when the record already carries initialized occupancy and
            // either this client has not observed that channel yet or a migration is in progress.
            // While ready, edges are suppressed, so the first local pass adopts the shared
            // occupancy instead of firing triggers for it.
            bool committedOutputReady = record.Initialized
                && (!declaration.ObservedInitialized || Migrating);
            bool fogReady = record.FogInitialized
                && (!declaration.FogObservedInitialized || Migrating);
            bool nativeSourceReady = record.NativeSourceInitialized
                && (!declaration.NativeSourceObservedInitialized || Migrating);
            bool interactionReady = record.InteractionInitialized
                && (!declaration.InteractionObservedInitialized || Migrating);
            // A zone is occupied if any candidate lies inside any active resolved root's volume.
            // Each candidate is tested in that root's local space.
            for (int zoneIndex = 0; zoneIndex < declaration.Zones.Length; zoneIndex++)
            {
                bool occupied = false;
                foreach (ResolvedEffectZone candidateZone in declaration.ResolvedZones[zoneIndex])
                {
                    // With no candidates every zone reads as unoccupied, so players leaving the
                    // room or dying produce Exit edges.
                    if (candidates.Count == 0 || !candidateZone.Root || !candidateZone.Root.activeInHierarchy)
                        continue;
                    // Converts world positions into the root's local frame, so the volume test
                    // follows the root's current transform.
                    Matrix4x4 worldToRoot = candidateZone.Root.transform.worldToLocalMatrix;
                    foreach (Vector3 candidate in candidates)
                        if (JalletixZoneMath.Contains(candidateZone.Volume, worldToRoot.MultiplyPoint3x4(candidate)))
                        {
                            occupied = true;
                            break;
                        }
                    if (occupied) break;
                }
                // An edge needs four things: the channel is observed, the zone has triggers for
                // it, the channel is not ready, and occupancy differs from the last observation.
                // For example, if Observed was false and a player steps inside, occupied becomes
                // true and an Enter edge with the Generation bit is queued.
                bool enter = observeProps && declaration.Zones[zoneIndex].PropTriggers.Count != 0
                    && !committedOutputReady && occupied != declaration.Observed[zoneIndex];
                bool fogEnter = observeFog && declaration.Zones[zoneIndex].FogTriggers.Count != 0
                    && !fogReady && occupied != declaration.FogObserved[zoneIndex];
                bool nativeSourceEnter = observeNativeSources
                    && declaration.Zones[zoneIndex].NativeSourceTriggers.Count != 0
                    && !nativeSourceReady && occupied != declaration.NativeSourceObserved[zoneIndex];
                bool interactionEnter = observeInteractions
                    && declaration.Zones[zoneIndex].InteractionTriggers.Count != 0
                    && !interactionReady && occupied != declaration.InteractionObserved[zoneIndex];
                // The last observation is stored even when no edge fires, so suppressed first
                // passes still set the baseline for later comparisons.
                if (observeProps) declaration.Observed[zoneIndex] = occupied;
                if (observeFog) declaration.FogObserved[zoneIndex] = occupied;
                if (observeNativeSources) declaration.NativeSourceObserved[zoneIndex] = occupied;
                if (observeInteractions) declaration.InteractionObserved[zoneIndex] = occupied;
                if (enter || fogEnter || nativeSourceEnter || interactionEnter)
                {
                    // The journal holds at most 256 pending edges. A 257th throws instead of
                    // silently dropping a transition.
                    if (Edges.Count == 256)
                        throw new InvalidOperationException("Effect zone action journal is full.");
                    // A single edge can act on several channels through its action flags. The
                    // interaction clock is captured now so intents are stamped with observation
                    // time, not publish time.
                    Edges.Enqueue((declarationIndex, zoneIndex,
                        occupied ? JalletixEffectZoneTransition.Enter : JalletixEffectZoneTransition.Exit,
                        (enter ? ZoneActions.Generation : 0)
                        | (fogEnter ? ZoneActions.Fog : 0)
                        | (nativeSourceEnter ? ZoneActions.NativeSource : 0)
                        | (interactionEnter ? ZoneActions.Interaction : 0),
                        interactionEnter ? Run.PresentationClock : 0.0));
                }
            }
            // These latch true after the first pass that observed each channel. From then on the
            // readiness test only suppresses edges while Migrating.
            declaration.ObservedInitialized |= observeProps;
            declaration.FogObservedInitialized |= observeFog;
            declaration.NativeSourceObservedInitialized |= observeNativeSources;
            declaration.InteractionObservedInitialized |= observeInteractions;
        }
        // Nothing needed observation this pass, so migration simply ends without republishing.
        if (candidates == null)
        {
            Migrating = false;
            return;
        }
        // Republishing migrated occupancy waits until no other publication is pending.
        if (!Migrating || Pending != null) return;
        // Records are cloned, and only declarations with a locally observed, initialized channel
        // get a replacement. That replacement's occupancy is overwritten with what this client
        // measured.
        Record[] replacements = (Record[])Current.Records.Clone();
        for (int declarationIndex = 0; declarationIndex < replacements.Length; declarationIndex++)
        {
            Declaration declaration = Declarations[declarationIndex];
            Record record = replacements[declarationIndex];
            if (record == null || OccurrenceReleased(declaration.Occurrence)) continue;
            if (record.Initialized && declaration.ObservedInitialized
                || record.FogInitialized && declaration.FogObservedInitialized
                || record.NativeSourceInitialized && declaration.NativeSourceObservedInitialized
                || record.InteractionInitialized && declaration.InteractionObservedInitialized)
            {
                Record replacement = replacements[declarationIndex] = record.Copy(default, default, default, default);
                for (int zoneIndex = 0; zoneIndex < declaration.Zones.Length; zoneIndex++)
                {
                    if (record.Initialized && declaration.ObservedInitialized)
                        Set(replacement.Occupied, zoneIndex, declaration.Observed[zoneIndex]);
                    if (record.FogInitialized && declaration.FogObservedInitialized)
                        Set(replacement.FogOccupied, zoneIndex, declaration.FogObserved[zoneIndex]);
                    if (record.NativeSourceInitialized && declaration.NativeSourceObservedInitialized)
                        Set(replacement.NativeSourceOccupied, zoneIndex, declaration.NativeSourceObserved[zoneIndex]);
                    if (record.InteractionInitialized && declaration.InteractionObservedInitialized)
                        Set(replacement.InteractionOccupied, zoneIndex, declaration.InteractionObserved[zoneIndex]);
                }
            }
        }
        // Publishes at revision + 1, with an overflow check, keeping the clocks and any
        // preparation. Migrating is cleared only when Publish accepts, otherwise the next pass
        // tries again.
        if (Publish(new Ledger(checked(Current.Revision + 1), replacements,
            Current.ClockEpoch, Current.ClockAnchor,
            Current.CheckpointRestoreClock, Current.Preparing), null, false)) Migrating = false;
    }

    /// <summary>
    /// Applies the oldest queued edge. The edge is read with Peek, and this method dequeues only
    /// when the record has been retired.
    /// </summary>
    private void PublishEdge()
    {
        (int declarationIndex, int zoneIndex, JalletixEffectZoneTransition transition, ZoneActions actions, double interactionClock) = Edges.Peek();
        Declaration declaration = Declarations[declarationIndex];
        Record record = Current.Records[declarationIndex];
        // The declaration's record was retired after the edge was queued, so the edge is
        // discarded.
        if (record == null)
        {
            Edges.Dequeue();
            return;
        }
        Record[] replacements = (Record[])Current.Records.Clone();
        bool actsOnProps = (actions & ZoneActions.Generation) != 0;
        bool actsOnFog = (actions & ZoneActions.Fog) != 0;
        bool actsOnNativeSources = (actions & ZoneActions.NativeSource) != 0;
        bool actsOnInteractions = (actions & ZoneActions.Interaction) != 0;
        // Each channel this edge acts on becomes initialized in the copy, and that zone's
        // occupancy flag is set to true on Enter and false on Exit.
        Record replacement = replacements[declarationIndex] = record.Copy(
            record.Initialized | actsOnProps, record.FogInitialized | actsOnFog,
            record.NativeSourceInitialized | actsOnNativeSources, record.InteractionInitialized | actsOnInteractions);
        if (actsOnProps) Set(replacement.Occupied, zoneIndex,
            transition == JalletixEffectZoneTransition.Enter);
        if (actsOnFog) Set(replacement.FogOccupied, zoneIndex,
            transition == JalletixEffectZoneTransition.Enter);
        if (actsOnNativeSources) Set(replacement.NativeSourceOccupied, zoneIndex,
            transition == JalletixEffectZoneTransition.Enter);
        if (actsOnInteractions) Set(replacement.InteractionOccupied, zoneIndex,
            transition == JalletixEffectZoneTransition.Enter);
        // Consumed flags are flat per declaration, with every zone's triggers laid end to end. A
        // trigger's slot is the sum of trigger counts in earlier zones plus its own index. For
        // example, with zones holding 2 and 3 prop triggers, zone 1's trigger 0 uses slot 2.
        int propOffset = 0;
        int fogOffset = 0;
        int nativeSourceOffset = 0;
        int interactionOffset = 0;
        for (int earlierZone = 0; earlierZone < zoneIndex; earlierZone++)
        {
            propOffset += declaration.Zones[earlierZone].PropTriggers.Count;
            fogOffset += declaration.Zones[earlierZone].FogTriggers.Count;
            nativeSourceOffset += declaration.Zones[earlierZone].NativeSourceTriggers.Count;
            interactionOffset += declaration.Zones[earlierZone].InteractionTriggers.Count;
        }
        EffectZoneAuthoringContract zone = declaration.Zones[zoneIndex];
        for (int triggerIndex = 0; actsOnProps && triggerIndex < zone.PropTriggers.Count; triggerIndex++)
        {
            JalletixHookedPropGenerationSourceContract.Action trigger = zone.PropTriggers[triggerIndex];
            // A trigger fires only for its own transition. In a non-looped zone each trigger fires
            // once and is then marked consumed.
            if (trigger.Transition != transition || !zone.Looped
                && Get(replacement.Consumed, propOffset + triggerIndex)) continue;
            FeatureOccurrence currentOccurrence = Run.ReadyCurrentSlot?.Occurrence;
            // Generation is requested only while the declaration's occurrence is the current ready
            // slot. Otherwise the trigger is skipped and stays unconsumed.
            if (!ReferenceEquals(currentOccurrence, declaration.Occurrence)) continue;
            // Desired may run at most 255 revisions ahead of Committed. For example, Desired 300
            // with Committed 44 is a backlog of 256, so the method throws instead of incrementing.
            if (replacement.Desired[trigger.TargetIndex] == int.MaxValue
                || replacement.Desired[trigger.TargetIndex] - replacement.Committed[trigger.TargetIndex] >= 256)
                throw new InvalidOperationException("Effect zone generation exceeds the target revision backlog.");
            replacement.Desired[trigger.TargetIndex]++;
            if (!zone.Looped) Set(replacement.Consumed, propOffset + triggerIndex, true);
        }
        // Every command built from this edge carries the revision of the ledger being published.
        long revision = checked(Current.Revision + 1);
        if (actsOnFog && Run.IsOccurrenceReady(declaration.Occurrence))
        {
            double clock = Run.PresentationClock;
            for (int triggerIndex = 0; triggerIndex < zone.FogTriggers.Count; triggerIndex++)
            {
                EffectZoneAuthoringContract.FogAction trigger = zone.FogTriggers[triggerIndex];
                if (trigger.Transition != transition || !zone.Looped
                    && Get(replacement.FogConsumed, fogOffset + triggerIndex)) continue;
                FogCommand command = replacement.FogCommands[trigger.TargetIndex];
                // A fog target whose command revision is 0 is left alone, and the trigger is not
                // consumed.
                if (command.Revision == 0) continue;
                bool target = trigger.Operation == JalletixFogZoneOperation.Activate;
                // Only a real change of target starts a new fade. Adopt derives the starting
                // coverage from the old command's start state at the current clock, and the delay
                // is carried over.
                if (command.Target != target)
                {
                    JalletixPresentationCoverage presentation = default;
                    presentation.Adopt(command.Target, command.StartCoverage, command.StartClock,
                        command.CoverDelaySeconds, clock);
                    replacement.FogCommands[trigger.TargetIndex] = new FogCommand(
                        target, presentation.Coverage, clock, command.CoverDelaySeconds, revision);
                }
                // A trigger whose target already matched is still consumed.
                if (!zone.Looped) Set(replacement.FogConsumed, fogOffset + triggerIndex, true);
            }
        }
        if (actsOnNativeSources && Run.IsOccurrenceReady(declaration.Occurrence) && FlowLightingReady(declaration.Occurrence))
        {
            double clock = Run.PresentationClock;
            for (int triggerIndex = 0; triggerIndex < zone.NativeSourceTriggers.Count; triggerIndex++)
            {
                EffectZoneAuthoringContract.NativeSourceAction trigger = zone.NativeSourceTriggers[triggerIndex];
                if (trigger.Transition != transition || !zone.Looped
                    && Get(replacement.NativeSourceConsumed, nativeSourceOffset + triggerIndex)) continue;
                // The trigger's target index is mapped through NativeSourceIndices to the source
                // slot used by the command arrays.
                int sourceTarget = declaration.NativeSourceIndices[trigger.TargetIndex];
                NativeSourceCommand sourceCommand = replacement.NativeSourceCommands[sourceTarget];
                bool target = trigger.Operation == JalletixNativeSourceOperation.Activate;
                // With no command yet, the source's InitiallyEnabled value stands in as its
                // current target.
                if ((sourceCommand?.Target ?? declaration.SourceTargets[sourceTarget].InitiallyEnabled) != target)
                {
                    // The new command snapshots each flow publication's generation revision and
                    // coverage. A publication whose start revision is 0 keeps coverage 0.
                    int[] starts = new int[replacement.FlowStarts.Length];
                    float[] coverages = new float[starts.Length];
                    float delay = declaration.SourceTargets[sourceTarget].CoverDelaySeconds;
                    for (int publication = 0; publication < starts.Length; publication++)
                    {
                        FlowPresentationStart start = replacement.FlowStarts[publication];
                        starts[publication] = start.GenerationRevision;
                        if (start.Revision != 0)
                        {
                            JalletixPresentationCoverage presentation = default;
                            // Without a prior command, coverage is adopted as if the source were
                            // already on. It starts from 1 when the flow start is a restore
                            // endpoint, and from 0 otherwise.
                            if (sourceCommand == null)
                                presentation.Adopt(true, start.RestoreEndpoint ? 1f : 0f,
                                    start.StartClock, delay, clock);
                            else sourceCommand.Adopt(ref presentation, start, publication, delay, clock);
                            coverages[publication] = presentation.Coverage;
                        }
                    }
                    replacement.NativeSourceCommands[sourceTarget] = new NativeSourceCommand(
                        target, clock, revision, starts, coverages);
                }
                if (!zone.Looped) Set(replacement.NativeSourceConsumed, nativeSourceOffset + triggerIndex, true);
            }
        }
        if (actsOnInteractions && Run.IsOccurrenceReady(declaration.Occurrence))
        {
            // Uses the clock captured when the edge was observed.
            double clock = interactionClock;
            for (int triggerIndex = 0; triggerIndex < zone.InteractionTriggers.Count; triggerIndex++)
            {
                EffectZoneAuthoringContract.InteractionAction trigger = zone.InteractionTriggers[triggerIndex];
                if (trigger.Transition != transition || !zone.Looped
                    && Get(replacement.InteractionConsumed, interactionOffset + triggerIndex)) continue;
                // The trigger's target resolves to a contract, and PropIndices maps that contract
                // to the record's intent slot.
                PropInteractionContract contract = declaration.Authoring.PropInteractionContracts[trigger.TargetIndex];
                int targetIndex = declaration.PropIndices[contract];
                PropInteractionIntent intent = PropInteractionIntent.Apply(
                    replacement.PropIntents[targetIndex], trigger.Operation, trigger.Enabled,
                    contract.InitiallyEnabled, clock, revision);
                // A null result from Apply means no change: the intent stays as it was and the
                // trigger is not consumed.
                if (intent == null) continue;
                replacement.PropIntents[targetIndex] = intent;
                if (!zone.Looped) Set(replacement.InteractionConsumed, interactionOffset + triggerIndex, true);
            }
        }
        // The edge ledger always clears Preparing. If Publish refuses it, the method throws, and
        // the edge stays at the head of the queue.
        if (!Publish(new Ledger(revision, replacements,
            Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock, null),
            null, true)) throw new InvalidOperationException("Effect zone generation admission was rejected.");
    }
    /// <summary>
    /// True only if every slot is unreleased with features and view batch ready. An occurrence with
    /// no slots counts as ready.
    /// </summary>
    private bool OrdinaryReady(FeatureOccurrence Occurrence)
    {
        foreach (MapSlot slot in Occurrence.Slots)
            if (slot.Released || !slot.FeaturesReady || !slot.ViewBatchReady) return false;
        return true;
    }

    /// <summary>
    /// While publishing, slot 0 counts as the selected one; otherwise the selected active slot
    /// does. A null slot matches no occurrence.
    /// </summary>
    private bool EffectivelySelected(FeatureOccurrence Occurrence)
    {
        MapSlot selected = Run.Publishing ? Run.Slots[0] : Run.SelectedActiveSlot;
        return ReferenceEquals(selected?.Occurrence, Occurrence);
    }

    /// <summary>
    /// Only selected, ordinarily ready occurrences with a live record are checked. The others, and
    /// every occurrence while Current is null, count as ready.
    /// </summary>
    private bool AllCommittedLocallyReady()
    {
        foreach (Declaration declaration in Declarations)
        {
            if (!EffectivelySelected(declaration.Occurrence)
                || !OrdinaryReady(declaration.Occurrence)) continue;
            Record record = Current?.Records[RecordIndex(declaration.Occurrence.RequestIndex)];
            if (record == null) continue;
            // Active targets must have Committed caught up with Desired. A target whose grouper is
            // inactive in the hierarchy is ignored.
            if (!CommittedOutputsReady(declaration.Occurrence)) return false;
            for (int targetIndex = 0; targetIndex < record.Desired.Length; targetIndex++)
                if (declaration.Occurrence.HookedTargets[targetIndex].Grouper.gameObject.activeInHierarchy
                    && record.Desired[targetIndex] != record.Committed[targetIndex])
                    return false;
        }
        return true;
    }

    /// <summary>
    /// Released only when every slot is released. With no slots at all this returns true.
    /// </summary>
    private static bool OccurrenceReleased(FeatureOccurrence Occurrence)
    {
        foreach (MapSlot slot in Occurrence.Slots)
            if (!slot.Released) return false;
        return true;
    }

    /// <summary>
    /// Restoration is incomplete while there is no ledger or while a publication, preparation or
    /// routine is outstanding.
    /// </summary>
    private bool RestorationComplete()
    {
        if (Current == null || Pending != null || Current.Preparing != null || Routine != null)
            return false;
        foreach (Declaration declaration in Declarations)
        {
            if (!OrdinaryReady(declaration.Occurrence)) continue;
            Record record = Current.Records[RecordIndex(declaration.Occurrence.RequestIndex)];
            if (record == null) continue;
            for (int targetIndex = 0; targetIndex < record.Desired.Length; targetIndex++)
            {
                HookedPropTarget target = declaration.Occurrence.HookedTargets[targetIndex];
                // Skips inactive targets. It also skips load-generated targets that have never
                // committed on an unselected occurrence, since those are not expected to be
                // generated yet.
                if (!target.Grouper.gameObject.activeInHierarchy
                    || (target.Contract.GenerateOnLoad && record.Committed[targetIndex] == 0
                        && !EffectivelySelected(declaration.Occurrence))) continue;
                // Each remaining target needs Desired equal to Committed. Once it has committed
                // anything, it also needs an initialized local output under its batch key.
                if (record.Desired[targetIndex] != record.Committed[targetIndex]
                    || (record.Committed[targetIndex] > 0
                        && (!Outputs.TryGetValue(target.BatchKey, out LocalOutput output) || !output.Initialized)))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Maps a request index to its record slot. An unknown request index throws.
    /// </summary>
    private int RecordIndex(int RequestIndex)
    {
        return RecordIndices.TryGetValue(RequestIndex, out int result)
            ? result : throw new InvalidOperationException("Hooked generation references a foreign occurrence.");
    }

    /// <summary>
    /// Produces the layout ParseLedger reads back. Each non-null record becomes a 20-field array
    /// led by its request index, and each null record contributes only its request index to the
    /// retired list.
    /// </summary>
    private object[] EncodeLedger(Ledger Ledger)
    {
        List<object> records = new();
        List<int> retired = new();
        for (int index = 0; index < Ledger.Records.Length; index++)
        {
            Record record = Ledger.Records[index];
            if (record == null)
            {
                retired.Add(Declarations[index].Occurrence.RequestIndex);
                continue;
            }
            records.Add(new object[]
            {
                Declarations[index].Occurrence.RequestIndex, record.Desired,
                record.Committed, record.Occupied, record.Consumed, record.Initialized, EncodeTrackerIds(record.TrackerIds),
                record.FogConsumed, EncodeFogCommands(record.FogCommands),
                record.FogOccupied, record.FogInitialized,
                EncodeFlowStarts(record.FlowStarts),
                record.NativeSourceConsumed,
                EncodeNativeSourceCommands(record.NativeSourceCommands),
                record.NativeSourceOccupied, record.NativeSourceInitialized,
                record.InteractionConsumed, EncodePropIntents(record.PropIntents), record.InteractionOccupied,
                record.InteractionInitialized
            });
        }
        // The top level has 10 entries: three header values, revision, a preparation triple or
        // empty array, records, retired ids, clock epoch, the anchor as an int, and a restore
        // clock in a 0- or 1-element array.
        return new object[]
        {
            ControlProtocol, Run.GenerationEpoch, Run.LayoutRevision, Ledger.Revision,
            Ledger.Preparing == null ? Array.Empty<object>()
                : new object[] { Declarations[Ledger.Preparing.Value.RecordIndex].Occurrence.RequestIndex,
                    Ledger.Preparing.Value.TargetIndex, Ledger.Preparing.Value.Revision },
            records.ToArray(), retired.ToArray(), Ledger.ClockEpoch, (int)Ledger.ClockAnchor,
            Ledger.CheckpointRestoreClock is { } restoreClock
                ? new object[] { restoreClock } : Array.Empty<object>()
        };
    }

    /// <summary>
    /// Rebuilds a ledger from a payload and throws on any type, length or range mismatch. Records
    /// and retired ids together must account for exactly Declarations.Length entries.
    /// </summary>
    private Ledger ParseLedger(object Value)
    {
        if (Value is not object[] top || top.Length != 10 || !Header(top, ControlProtocol)
            || top[3] is not long revision || revision < 0
            || top[4] is not object[] generationArray
            || top[5] is not object[] recordArray
            || top[6] is not int[] retiredArray || recordArray.Length + retiredArray.Length != Declarations.Length
            || top[7] is not long epoch || epoch < 0 || top[8] is not int anchorValue
            || top[9] is not object[] restoreArray || restoreArray.Length > 1)
            throw new InvalidOperationException("Hooked generation control is malformed.");
        double? restoreClock = null;
        if (restoreArray.Length != 0)
        {
            // The restore clock must be finite, non-negative and no later than epoch cycles plus
            // the anchor read as milliseconds. For example, epoch 2 with anchor 1500 allows up to
            // 2 * ClockCycleSeconds + 1.5.
            if (restoreArray[0] is not double restoreValue || !double.IsFinite(restoreValue)
                || restoreValue < 0
                || restoreValue > epoch * ClockCycleSeconds + (uint)anchorValue * 0.001)
                throw new InvalidOperationException("The checkpoint restoration clock is invalid.");
            restoreClock = restoreValue;
        }
        Record[] records = new Record[Declarations.Length];
        bool[] represented = new bool[Declarations.Length];
        // This one set is shared by ValidateRecord across every record of this payload.
        HashSet<string> encoded = new(StringComparer.Ordinal);
        int previousRequest = -1;
        foreach (object element in recordArray)
        {
            // Request indices must strictly increase across records, which rejects duplicates.
            if (element is not object[] container || container.Length != 20 || container[0] is not int requestIndex
                || requestIndex <= previousRequest || container[1] is not int[] desired
                || container[2] is not int[] committed || container[3] is not byte[] occupied
                || container[4] is not byte[] consumed
                || container[5] is not bool initialized || container[6] is not object[] encodedTrackerIds
                || encodedTrackerIds.Length != desired.Length
                || container[7] is not byte[] fogConsumed || container[8] is not object[] fogArray
                || container[9] is not byte[] fogOccupied || container[10] is not bool fogInitialized
                || container[11] is not object[] flowStarts
                || container[12] is not byte[] nativeSourceConsumed || container[13] is not object[] nativeSources
                || container[14] is not byte[] nativeSourceOccupied || container[15] is not bool nativeSourceInitialized
                || container[16] is not byte[] interactionConsumed || container[17] is not object[] intentArray
                || container[18] is not byte[] interactionOccupied || container[19] is not bool interactionInitialized)
                throw new InvalidOperationException("Hooked generation occurrence state is malformed.");
            int recordIndex = RecordIndex(requestIndex);
            previousRequest = requestIndex;
            represented[recordIndex] = true;
            // Per-declaration array lengths must match this client's declarations for fog zones,
            // flow publications, source targets and prop targets.
            if (fogArray.Length != Declarations[recordIndex].FogZones.Count
                || flowStarts.Length != Declarations[recordIndex].FlowPublicationCount
                || nativeSources.Length != Declarations[recordIndex].SourceTargets.Length
                || intentArray.Length != Declarations[recordIndex].PropTargets.Length)
                throw new InvalidOperationException("World presentation has a different declaration shape.");
            string[][] trackerIds = new string[encodedTrackerIds.Length][];
            for (int targetIndex = 0; targetIndex < trackerIds.Length; targetIndex++)
                if (encodedTrackerIds[targetIndex] is not string[] targetTrackerIds) throw new InvalidOperationException("Hooked tracker identity inventory is malformed.");
                else trackerIds[targetIndex] = targetTrackerIds;
            ValidateRecord(Declarations[recordIndex], desired, committed, occupied, consumed,
                trackerIds, initialized, encoded);
            FogCommand[] fogCommands = new FogCommand[fogArray.Length];
            for (int zoneIndex = 0; zoneIndex < fogCommands.Length; zoneIndex++)
            {
                if (fogArray[zoneIndex] is not object[] fields || fields.Length != 5
                    || fields[0] is not bool target || fields[1] is not float startCoverage
                    || fields[2] is not double startClock || fields[3] is not float delay
                    || fields[4] is not long payloadRevision) throw new InvalidOperationException("Fog command is malformed.");
                fogCommands[zoneIndex] = new FogCommand(target, startCoverage, startClock, delay, payloadRevision);
            }
            ValidateFogRecord(Declarations[recordIndex], fogConsumed, fogCommands, fogOccupied, fogInitialized, revision);
            FlowPresentationStart[] starts = new FlowPresentationStart[flowStarts.Length];
            for (int publication = 0; publication < starts.Length; publication++)
            {
                // Publication 0 must have generation 0. Publication n may not exceed
                // Committed[n-1]; for example, Committed[1] = 3 allows generations 0 to 3 for
                // publication 2. The payload revision may not exceed the ledger revision, and
                // revision 0 requires clock 0. A later publication at generation 0 must carry
                // revision 0 and no restore endpoint.
                if (flowStarts[publication] is not object[] fields || fields.Length != 4
                    || fields[0] is not int generation || generation < 0
                    || generation > (publication == 0 ? 0 : committed[publication - 1])
                    || fields[1] is not double startClock || !double.IsFinite(startClock)
                    || startClock < 0 || fields[2] is not long payloadRevision || payloadRevision < 0
                    || payloadRevision > revision || fields[3] is not bool restoreEndpoint
                    || payloadRevision == 0 && startClock != 0
                    || publication != 0 && generation == 0 && (payloadRevision != 0 || restoreEndpoint))
                    throw new InvalidOperationException("Flow publication violates its generation or clock contract.");
                starts[publication] = new FlowPresentationStart(generation, startClock, payloadRevision, restoreEndpoint);
            }
            // Tracker id arrays are cloned so the record keeps no arrays from the decoded payload.
            for (int targetIndex = 0; targetIndex < trackerIds.Length; targetIndex++)
                trackerIds[targetIndex] = (string[])trackerIds[targetIndex].Clone();
            NativeSourceCommand[] sourceCommands = new NativeSourceCommand[nativeSources.Length];
            for (int targetIndex = 0; targetIndex < sourceCommands.Length; targetIndex++)
            {
                if (nativeSources[targetIndex] is not object[] fields)
                    throw new InvalidOperationException("Native source command is malformed.");
                // An empty field array decodes to a null command, meaning no command for that
                // source.
                if (fields.Length == 0) continue;
                if (fields.Length != 5 || fields[0] is not bool target || fields[1] is not double startClock
                    || fields[2] is not long payloadRevision || fields[3] is not int[] startGenerations
                    || fields[4] is not float[] startCoverages)
                    throw new InvalidOperationException("Native source command is malformed.");
                ValidateNativeSourceFields(startClock, payloadRevision, startGenerations, startCoverages,
                    Declarations[recordIndex].FlowPublicationCount, committed, revision);
                sourceCommands[targetIndex] = new NativeSourceCommand(target, startClock, payloadRevision,
                    (int[])startGenerations.Clone(), (float[])startCoverages.Clone());
            }
            ValidateNativeSourceRecord(Declarations[recordIndex], nativeSourceConsumed, sourceCommands,
                nativeSourceOccupied, nativeSourceInitialized);
            PropInteractionIntent[] intents = new PropInteractionIntent[intentArray.Length];
            for (int targetIndex = 0; targetIndex < intents.Length; targetIndex++)
            {
                if (intentArray[targetIndex] is not byte[] fields) throw new InvalidOperationException("Prop intent is malformed.");
                // An empty byte array decodes to a null intent.
                if (fields.Length != 0) intents[targetIndex] = PropInteractionIntent.Decode(fields);
            }
            ValidateInteractionRecord(Declarations[recordIndex], interactionConsumed, intents,
                interactionOccupied, interactionInitialized, revision);
            // All arrays taken from the payload are cloned into the new record.
            records[recordIndex] = new Record((int[])desired.Clone(), (int[])committed.Clone(),
                (byte[])occupied.Clone(), (byte[])consumed.Clone(), trackerIds,
                (byte[])fogConsumed.Clone(), fogCommands,
                (byte[])fogOccupied.Clone(), starts, (byte[])nativeSourceConsumed.Clone(), sourceCommands,
                (byte[])nativeSourceOccupied.Clone(), nativeSourceInitialized,
                (byte[])interactionConsumed.Clone(), intents, (byte[])interactionOccupied.Clone(),
                interactionInitialized, initialized, fogInitialized);
        }
        previousRequest = -1;
        // Retired ids must also strictly increase, and none may name a declaration that already
        // has a record.
        foreach (int requestIndex in retiredArray)
        {
            int recordIndex = RecordIndex(requestIndex);
            if (requestIndex <= previousRequest || represented[recordIndex])
                throw new InvalidOperationException("Hooked retirement identities are duplicate or overlapping.");
            previousRequest = requestIndex;
            represented[recordIndex] = true;
        }
        Preparation? preparation = null;
        if (generationArray.Length != 0)
        {
            // A preparation must be exactly three ints and must name a live record and an in-range
            // target. Its revision must be Committed + 1 and no more than Desired. For example,
            // Committed 4 with Desired 6 allows only 5.
            if (generationArray is not [int prepared, int target, int revisionValue])
                throw new InvalidOperationException("Hooked generation preparation is malformed.");
            int recordIndex = RecordIndex(prepared);
            Record record = records[recordIndex];
            if (record == null || target < 0 || target >= record.Desired.Length || revisionValue <= 0
                || revisionValue != record.Committed[target] + 1L
                || revisionValue > record.Desired[target])
                throw new InvalidOperationException("Hooked generation preparation violates its revision order.");
            preparation = new Preparation(recordIndex, target, revisionValue);
        }
        // The anchor int is cast back to uint, the reverse of the cast in EncodeLedger.
        return new Ledger(revision, records, epoch, (uint)anchorValue, restoreClock, preparation);
    }
}
