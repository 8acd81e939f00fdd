/*
 * Drives hooked-target generation for a run, keeping every actor in step through one encoded
 * ledger stored under ControlKey in the Photon room's custom properties. Tick is called repeatedly
 * and runs its steps in a fixed order: BindRoom, then ObserveControl, then authority publications,
 * stepping the generation routine, MaintainOutputs, and finally committing, repairing or saving.
 * The authority publishes through Publish as a compare-and-swap, and the result is parked in
 * Pending until ObserveControl sees it echoed back, at which point ApplyLedger installs it as
 * Current. Peers accept a ledger only if every revision, clock, flag and consumption mask moves
 * forward. Generation itself is an enumerator that Start creates and Tick advances one step per
 * call.
 */
namespace JALLETIX.Library;

using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SpireGeneration;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

internal sealed partial class HookedPropGeneration
{
    /// <summary>
    /// Performs at most one unit of progress per call: most branches return right after publishing
    /// or starting work, so the remaining checks run on a later call. Any exception marks the
    /// instance Failed, and the guard below then disables it for good.
    /// </summary>
    internal void Tick()
    {
        // Runs only while the run's layout is published and the local network owns the run;
        // Released and Failed are permanent stops.
        if (Released || Failed || !Run.HasPublishedLayout || !Run.Network.OwnsCurrentRun) return;
        try
        {
            // BindRoom must come before ObserveControl because a change of master clears Pending
            // and per-output state that ObserveControl and later steps would otherwise act on.
            BindRoom();
            ObserveControl();
            // Offline with nothing applied yet: with no Room, Publish installs Current at once
            // through ApplyLedger, so this seeds the local ledger.
            if (Room == null && CurrentValue == null)
            {
                Publish(Current, null, false, null, null);
                return;
            }
            // Publish throws while a publication is pending, so the authority's publishing steps
            // are gated on Pending being null and each one returns once it has published.
            if (Authoritative && Pending == null && PublishClockAnchor()) return;
            if (Authoritative && RetireCompletedOccurrences()) return;
            // When restoration completes, the instance leaves Restoring and continues in
            // Migrating.
            if (Restoring && RestorationComplete()) { Restoring = false; Migrating = true; }
            if (Authoritative && Pending == null && PublishReadyFlows()) return;
            if (Authoritative && Pending == null && PublishInitialFog()) return;
            if (Authoritative && !Restoring) ObserveZones();
            // While a publication awaits its echo nothing else moves, not even the generation
            // routine.
            if (Pending != null) return;

            // The routine advances one step per tick. When it finishes, the enumerator and the
            // writer acquired in Start are disposed, and any recorded cancellation failure is
            // handed to ExceptionPropagation.Throw.
            if (Routine != null)
            {
                if (Routine.MoveNext()) return;
                (Routine as IDisposable)?.Dispose();
                Routine = null;
                Writer?.Dispose();
                Writer = null;
                var failure = CancellationFailure;
                if (failure != null) ExceptionPropagation.Throw(failure);
            }

            // Outputs are reconciled before any generation decision, because the checks below read
            // Initialized and Revision from them.
            MaintainOutputs();
            if (Current == null) return;
            // No further generation starts while the batch being replaced already has an output
            // that has not finished initializing.
            if (Replacing is GeneratedBatchKey anchoredKey
                && Outputs.TryGetValue(anchoredKey, out var anchored)
                && !anchored.Initialized)
                return;
            // A ledger-level Preparation names one record, target and revision that every actor
            // must generate before the authority commits it.
            if (Current.Preparing is Preparation preparation)
            {
                // The output key is built from the occurrence's RequestIndex and the target index,
                // the same key the scan further down uses.
                var declaration = Declarations[preparation.RecordIndex];
                var outputKey = GeneratedBatchKey.Hooked(
                    declaration.Occurrence.RequestIndex,
                    preparation.TargetIndex);
                // An output that is missing or built for another revision means this actor still
                // has to generate the prepared revision.
                if (!Outputs.TryGetValue(outputKey, out var output)
                    || output.Revision != preparation.Revision)
                {
                    // Non-authoritative actors generate only once the authority's published target
                    // for exactly this revision lists them in its sorted waitingViews array.
                    if (Room != null && !Authoritative)
                    {
                        /*
                         * A snapshot transport may drain the opposite connection
                         * one event at a time. Holding the exact revision prevents
                         * the master's following one-target revision from clobbering
                         * its reusable response while this actor still needs bytes.
                         */
                        if (ReadTarget(outputKey, preparation.Revision, out _, out var waitingViews,
                                out _, out _) == null
                            || Array.BinarySearch(waitingViews, PhotonNetwork.LocalPlayer.ActorNumber) < 0)
                            return;
                    }
                    // Generation starts only when no feature mutation is active, the occurrence is
                    // ordinarily ready, and the target's grouper is active in the hierarchy;
                    // otherwise it is retried on a later tick.
                    if (!Run.FeatureMutationActive && OrdinaryReady(declaration.Occurrence)
                        && declaration.Occurrence.HookedTargets[preparation.TargetIndex]
                            .Grouper.gameObject.activeInHierarchy)
                        Start(preparation);
                    return;
                }
                // Commit step: the records array is cloned and only the prepared record is copied,
                // so Current stays untouched until the new ledger is echoed. The new Ledger gets
                // no Preparing argument, which clears the preparation. checked() turns revision
                // overflow into an exception that marks the instance Failed.
                if (Authoritative && output.Initialized && RequiredReady(output))
                {
                    var committed = (Record[])Current.Records.Clone();
                    var updated = committed[preparation.RecordIndex]
                        = Current.ActiveRecord(preparation.RecordIndex).Copy();
                    // Stores the committed revision together with the tracker ids the output
                    // produced; ObserveControl later rejects any tracker change at an unchanged
                    // committed revision.
                    updated.Committed[preparation.TargetIndex] = preparation.Revision;
                    updated.TrackerIds[preparation.TargetIndex] = output.TrackerIds;
                    // Target starts sit at index target + 1 of FlowStarts. The start records the
                    // generation revision, the current presentation clock, and Current.Revision +
                    // 1, which is the revision of the ledger published just below.
                    if (updated.FlowStarts.Length > 1
                        && Run.Active
                        && Run.OriginalMapSourcesRetired
                        && FlowLightingReady(declaration.Occurrence))
                        updated.FlowStarts[preparation.TargetIndex + 1] =
                            new FlowPresentationStart(
                                preparation.Revision,
                                Run.PresentationClock,
                                checked(Current.Revision + 1));
                    // Clock epoch, anchor and checkpoint clock are carried over unchanged. Publish
                    // may still move the anchor forward to the room timestamp.
                    Publish(new Ledger(
                        checked(Current.Revision + 1),
                        committed,
                        Current.ClockEpoch,
                        Current.ClockAnchor,
                        Current.CheckpointRestoreClock));
                }
                return;
            }

            // With no preparation active, committed targets are scanned in record order. The first
            // target whose local output does not match its committed revision is regenerated, and
            // the scan then stops for this tick.
            for (var recordIndex = 0; recordIndex < Declarations.Length; recordIndex++)
            {
                var declaration = Declarations[recordIndex];
                var record = Current.Records[recordIndex];
                // Retired records are null and are skipped, as are occurrences that are not
                // ordinarily ready.
                if (record == null || !OrdinaryReady(declaration.Occurrence)) continue;
                for (var target = 0; target < record.Committed.Length; target++)
                {
                    var revision = record.Committed[target];
                    var key = GeneratedBatchKey.Hooked(
                        declaration.Occurrence.RequestIndex,
                        target);
                    // Revision 0 means the target was never committed. While publishing, targets
                    // of occurrences that are not effectively selected are also skipped.
                    if (!declaration.Occurrence.HookedTargets[target].Grouper.gameObject.activeInHierarchy
                        || (Run.Publishing && !EffectivelySelected(declaration.Occurrence))
                        || revision <= 0)
                        continue;
                    // The method returns here even when a feature mutation blocks Start, so later
                    // targets wait until this one is rebuilt.
                    if (!Outputs.TryGetValue(key, out var output) || output.Revision != revision)
                    {
                        if (!Run.FeatureMutationActive)
                            Start(new Preparation(recordIndex, target, revision));
                        return;
                    }
                }
            }

            // Queued edges take priority over initialization and repair. PublishEdge's publication
            // is the journal head that is dequeued once it is accepted.
            if (Authoritative && Edges.Count > 0)
            {
                PublishEdge();
                return;
            }
            // Copies locally observed initialization flags into the ledger, one record per
            // publication. Flags can only turn from false to true, because ObserveControl rejects
            // a ledger that clears one.
            if (Authoritative)
                for (var recordIndex = 0; recordIndex < Declarations.Length; recordIndex++)
                {
                    var record = Current.Records[recordIndex];
                    if (record == null || OccurrenceReleased(Declarations[recordIndex].Occurrence))
                        continue;
                    if ((Declarations[recordIndex].ObservedInitialized && !record.Initialized)
                        || (Declarations[recordIndex].FogObservedInitialized && !record.FogInitialized)
                        || (Declarations[recordIndex].NativeSourceObservedInitialized
                            && !record.NativeSourceInitialized)
                        || (Declarations[recordIndex].InteractionObservedInitialized
                            && !record.InteractionInitialized))
                    {
                        // Each new flag is the OR of the ledger flag and the observed flag; for
                        // example, a ledger false with observed true publishes true.
                        var initialized = (Record[])Current.Records.Clone();
                        initialized[recordIndex] = record.Copy(
                            record.Initialized || Declarations[recordIndex].ObservedInitialized,
                            record.FogInitialized
                            || Declarations[recordIndex].FogObservedInitialized,
                            record.NativeSourceInitialized
                            || Declarations[recordIndex].NativeSourceObservedInitialized,
                            record.InteractionInitialized
                            || Declarations[recordIndex].InteractionObservedInitialized);
                        Publish(new Ledger(
                            checked(Current.Revision + 1),
                            initialized,
                            Current.ClockEpoch,
                            Current.ClockAnchor,
                            Current.CheckpointRestoreClock));
                        return;
                    }
                }
            /*
             * Force-sync may discard the locally buffered hierarchy writes while
             * its public rect/state correction remains buffered. Re-admitting the
             * already committed revision repairs every actor without publishing a
             * new desired revision.
             */
            if (Authoritative && !Run.FeatureMutationActive)
                for (var recordIndex = 0; recordIndex < Declarations.Length; recordIndex++)
                {
                    // Retired or not ordinarily ready records are skipped, as in the commit scan.
                    var record = Current.Records[recordIndex];
                    if (record == null || !OrdinaryReady(Declarations[recordIndex].Occurrence)) continue;
                    for (var target = 0; target < record.Desired.Length; target++)
                    {
                        // A target whose Desired revision exceeds Committed gets a Preparation for
                        // Committed + 1, so targets advance one revision at a time: Committed 2
                        // with Desired 5 prepares 3, and after that commit the next pass prepares
                        // 4.
                        if (record.Desired[target] <= record.Committed[target]) continue;
                        var definition = Declarations[recordIndex].Occurrence.HookedTargets[target];
                        // Inactive targets are left alone, and so is the first generation
                        // (Committed 0) of a GenerateOnLoad target whose occurrence is not
                        // effectively selected.
                        if (!definition.Grouper.gameObject.activeInHierarchy
                            || (record.Committed[target] == 0
                                && definition.Contract.GenerateOnLoad
                                && !EffectivelySelected(definition.Occurrence)))
                            continue;
                        // The records array is reused without change; only Preparing differs, and
                        // the commit branch above acts on it.
                        Publish(new Ledger(
                            checked(Current.Revision + 1),
                            Current.Records,
                            Current.ClockEpoch,
                            Current.ClockAnchor,
                            Current.CheckpointRestoreClock,
                            new Preparation(recordIndex, target, record.Committed[target] + 1)));
                        return;
                    }
                }
            // Reached only when nothing remains to publish, generate or repair on this tick.
            CompleteSave();
        }
        catch (Exception exception)
        {
            // Failed stops every later Tick. Lazy generation is aborted only while this side still
            // owns the run, keyed by the batch being replaced or else by the map index.
            Failed = true;
            if (Run.Network.OwnsCurrentRun)
                LazySlotGenerator.AbortLazyGeneration(Run, Replacing?.RequestIndex ?? Map.Index,
                    "Hooked generation failed", exception);
        }
    }

    /// <summary>
    /// Checks that the Photon room matches the run's mode and rebinds authority when the master
    /// changes. An offline run has no InitialGenerationCohort; an online run must stay joined to
    /// the same room object for its whole life.
    /// </summary>
    private void BindRoom()
    {
        var room = PhotonNetwork.CurrentRoom;
        if (Run.InitialGenerationCohort == null)
        {
            if (room != null && !room.IsOffline)
                throw new InvalidOperationException(
                    "An offline Hooked generation run entered an online Photon room.");
            return;
        }
        if (room == null || room.IsOffline
            || PhotonNetwork.NetworkClientState != ClientState.Joined
            || (Room != null && Room != room))
            throw new InvalidOperationException("Hooked generation lost its Photon room.");
        // Rooms with more than 255 players are rejected.
        if (room.Players.Count > 255)
            throw new InvalidOperationException(
                "Hooked generation exceeds its supported Photon actor count.");
        // Rebinding is skipped while the master client id still equals the stored Authority.
        Room = room;
        if (Authority == room.MasterClientId) return;
        /*
         * A master publication may be racing the same callback that reports
         * losing or regaining master status. Rebinding must therefore cancel
         * every speculative output before either authority can commit it; a
         * previous authority's stored payload remains only a baseline for
         * comparing or diagnosing its own latest publication attempt.
         */
        Migrating = Authority != 0
            || room.CustomProperties[ControlKey] != null;
        Authority = room.MasterClientId;
        // The new authority starts clean: the routine is cancelled, the pending publication, edge
        // queue, acknowledgements and observed flags are dropped, and each output's replay, mob
        // and master-initialization state is cleared so it can be rebuilt against the new master.
        CancelRoutine();
        Pending = null;
        Edges.Clear();
        AckPublication.Reset();
        ActorAcknowledgements.Clear();
        AckValue = null;
        foreach (var declaration in Declarations)
        {
            declaration.ObservedInitialized = false;
            declaration.FogObservedInitialized = false;
            declaration.NativeSourceObservedInitialized = false;
            declaration.InteractionObservedInitialized = false;
        }
        foreach (var output in Outputs.Values)
        {
            output.RpcMutation = null;
            output.MobStates.Clear();
            output.MobActors.Clear();
            output.MasterInitialized = false;
            output.LocalReplaySent = false;
            output.ReplayedRegistrations.Clear();
        }
    }

    /// <summary>
    /// Reads the room's control value. It resolves the pending publication when present, or else
    /// validates and applies a newer ledger written by another actor.
    /// </summary>
    private void ObserveControl()
    {
        if (Room == null) return;
        var value = Room.CustomProperties[ControlKey];
        // The pending publication is confirmed once the room holds its exact control value. Every
        // sibling property must also have landed, after which the ledger is applied and a
        // journal-head edge is dequeued.
        if (Pending != null)
        {
            if (PhotonPropertyProtocol.SameValue(value, Pending.Value))
            {
                foreach (DictionaryEntry sibling in Pending.Properties)
                    if (!PhotonPropertyProtocol.SameValue(
                            Room.CustomProperties[sibling.Key], sibling.Value))
                        throw new InvalidOperationException(
                            "Hooked generation publication has incomplete siblings.");
                RequireBudget(Pending.Properties, null, true);
                ObserveRetainedTargets(Pending.Ledger);
                ApplyLedger(Pending.Ledger, Pending.Value);
                var journalHead = Pending.JournalHead;
                Pending = null;
                if (journalHead) Edges.Dequeue();
                return;
            }
            // Until the echo arrives, every expected value must still be in the room. A change
            // means another writer won the compare-and-swap, and that is treated as fatal.
            foreach (DictionaryEntry sibling in Pending.Expected)
                if (!PhotonPropertyProtocol.SameValue(
                        Room.CustomProperties[sibling.Key], sibling.Value))
                    throw new InvalidOperationException(
                        "Hooked generation publication lost its compare-and-swap ownership.");
            return;
        }
        // An empty control property is seeded from Current, but only by the master client.
        if (value == null)
        {
            if (PhotonNetwork.IsMasterClient) Publish(Current, null, false, null, null);
            return;
        }
        // If the stored object array is the very same reference, nothing has changed.
        if (value == CurrentValue) return;
        var ledger = ParseLedger(value);
        // Forward-only checks apply only once a ledger has been applied. Revisions never decrease,
        // equal revisions must carry equal values, the clock epoch and anchor never go back, and
        // the checkpoint clock is fixed.
        if (CurrentValue != null)
        {
            if (ledger.Revision < Current.Revision
                || (ledger.Revision == Current.Revision
                    && !PhotonPropertyProtocol.SameValue(value, CurrentValue)))
                throw new InvalidOperationException(
                    "Hooked generation control changed or moved backwards at one revision.");
            if (ledger.ClockEpoch < Current.ClockEpoch
                || (ledger.ClockEpoch == Current.ClockEpoch
                    && ledger.ClockAnchor < Current.ClockAnchor))
                throw new InvalidOperationException("The shared room clock moved backwards.");
            if (ledger.CheckpointRestoreClock != Current.CheckpointRestoreClock)
                throw new InvalidOperationException(
                    "The checkpoint restoration clock changed.");
            for (var recordIndex = 0; recordIndex < ledger.Records.Length; recordIndex++)
            {
                var oldRecord = Current.Records[recordIndex];
                var record = ledger.Records[recordIndex];
                // A null record means a retired occurrence, and retirement cannot be undone.
                if (oldRecord == null && record != null)
                    throw new InvalidOperationException(
                        "A retired Hooked occurrence became active.");
                if (oldRecord == null || record == null) continue;
                if (oldRecord.Initialized && !record.Initialized)
                    throw new InvalidOperationException(
                        "Hooked action initialization moved backwards.");
                if (oldRecord.FogInitialized && !record.FogInitialized)
                    throw new InvalidOperationException(
                        "Fog action initialization moved backwards.");
                if (oldRecord.NativeSourceInitialized && !record.NativeSourceInitialized)
                    throw new InvalidOperationException(
                        "Native source action initialization moved backwards.");
                if (oldRecord.InteractionInitialized && !record.InteractionInitialized)
                    throw new InvalidOperationException(
                        "Prop interaction action initialization moved backwards.");
                // Prop intents: at an equal revision the intent must be equal, a break clock
                // cannot change once set, and a motion timeline keeps its FirstClock while its
                // Origin and ActiveSeconds never decrease.
                for (var action = 0; action < oldRecord.PropIntents.Length; action++)
                {
                    var oldIntent = oldRecord.PropIntents[action];
                    if (oldIntent == null) continue;
                    var intent = record.PropIntents[action];
                    if (intent == null || intent.Revision < oldIntent.Revision
                        || (intent.Revision == oldIntent.Revision
                            && !intent.Equals(oldIntent))
                        || (oldIntent.BreakClock != null
                            && intent.BreakClock != oldIntent.BreakClock)
                        || (oldIntent.Motion is PropMotionTimeline oldMotion
                            && (!(intent.Motion is PropMotionTimeline motion)
                                || motion.FirstClock != oldMotion.FirstClock
                                || motion.Origin < oldMotion.Origin
                                || motion.ActiveSeconds < oldMotion.ActiveSeconds)))
                        throw new InvalidOperationException(
                            "Prop intent changed or moved backwards at one revision.");
                }
                // Consumption masks only gain bits. The old mask ANDed with the new one must equal
                // the old mask: old 0b0101 with new 0b0111 passes, while new 0b0110 yields 0b0100
                // and throws.
                for (var action = 0; action < oldRecord.InteractionConsumed.Length; action++)
                    if ((record.InteractionConsumed[action]
                            & oldRecord.InteractionConsumed[action])
                        != oldRecord.InteractionConsumed[action])
                        throw new InvalidOperationException(
                            "Prop interaction action consumption moved backwards.");
                // Desired and Committed per target never decrease, and tracker ids are fixed for
                // as long as the committed revision is unchanged.
                for (var target = 0; target < oldRecord.Desired.Length; target++)
                {
                    if (record.Desired[target] < oldRecord.Desired[target]
                        || record.Committed[target] < oldRecord.Committed[target])
                        throw new InvalidOperationException(
                            "Hooked target revision history moved backwards.");
                    if (record.Committed[target] == oldRecord.Committed[target]
                        && !SameTrackerIds(oldRecord.TrackerIds[target],
                            record.TrackerIds[target]))
                        throw new InvalidOperationException(
                            "Hooked tracker inventory changed at one committed revision.");
                }
                for (var action = 0; action < oldRecord.FogCommands.Length; action++)
                    if (record.FogCommands[action].Revision < oldRecord.FogCommands[action].Revision
                        || (record.FogCommands[action].Revision == oldRecord.FogCommands[action].Revision
                            && !record.FogCommands[action].Equals(oldRecord.FogCommands[action])))
                        throw new InvalidOperationException(
                            "Fog command changed or moved backwards at one revision.");
                // Flow starts: neither revision may fall. A recorded start at the same generation
                // may not change, and a later generation must carry a new start revision unless
                // the old start revision was 0.
                for (var target = 0; target < oldRecord.FlowStarts.Length; target++)
                {
                    var oldStart = oldRecord.FlowStarts[target];
                    var start = record.FlowStarts[target];
                    if (start.GenerationRevision < oldStart.GenerationRevision
                        || start.Revision < oldStart.Revision
                        || (start.GenerationRevision == oldStart.GenerationRevision
                            && oldStart.Revision != 0
                            && !start.Equals(oldStart))
                        || (start.GenerationRevision > oldStart.GenerationRevision
                            && oldStart.Revision != 0
                            && start.Revision == oldStart.Revision))
                        throw new InvalidOperationException(
                            "Flow publication changed or moved backwards at one generation.");
                }
                for (var action = 0; action < oldRecord.FogConsumed.Length; action++)
                    if ((record.FogConsumed[action] & oldRecord.FogConsumed[action])
                        != oldRecord.FogConsumed[action])
                        throw new InvalidOperationException(
                            "Fog action consumption moved backwards.");
                for (var action = 0; action < oldRecord.NativeSourceCommands.Length; action++)
                {
                    var oldCommand = oldRecord.NativeSourceCommands[action];
                    if (oldCommand == null) continue;
                    var command = record.NativeSourceCommands[action];
                    if (command == null || command.Revision < oldCommand.Revision
                        || (command.Revision == oldCommand.Revision
                            && !command.Equals(oldCommand)))
                        throw new InvalidOperationException(
                            "Native source command changed or moved backwards at one revision.");
                }
                for (var action = 0; action < oldRecord.NativeSourceConsumed.Length; action++)
                    if ((record.NativeSourceConsumed[action]
                            & oldRecord.NativeSourceConsumed[action])
                        != oldRecord.NativeSourceConsumed[action])
                        throw new InvalidOperationException(
                            "Native source action consumption moved backwards.");
                for (var action = 0; action < oldRecord.Consumed.Length; action++)
                    if ((record.Consumed[action] & oldRecord.Consumed[action])
                        != oldRecord.Consumed[action])
                        throw new InvalidOperationException(
                            "Hooked action consumption moved backwards.");
            }
        }
        // On the first observation, CurrentValue is null and the ledger is applied without
        // comparison.
        ObserveRetainedTargets(ledger);
        ApplyLedger(ledger, (object[])value);
    }

    /// <summary>
    /// Installs a ledger as Current and pushes its changes into the scene. The change is structural
    /// when a record was retired or any committed revision differs from the previous ledger; in
    /// that case the declaration shape is reserved again at the end.
    /// </summary>
    private void ApplyLedger(Ledger ledger, object[] value)
    {
        var old = Current;
        Current = ledger;
        CurrentValue = value;
        /* Acceptance of the replayed anchor completes the one-shot opening. */
        RestoreCheckpointClocks = false;
        var structural = false;
        for (var recordIndex = 0; recordIndex < ledger.Records.Length; recordIndex++)
        {
            var record = ledger.Records[recordIndex];
            // Retired records clear every resolved effect zone of their declaration.
            if (record == null)
            {
                structural |= old?.Records[recordIndex] != null;
                for (var zone = 0; zone < Declarations[recordIndex].ResolvedZones.Length; zone++)
                    Declarations[recordIndex].ResolvedZones[zone] = Array.Empty<ResolvedEffectZone>();
                continue;
            }
            for (var target = 0; target < record.Committed.Length; target++)
            {
                var oldRecord = old?.Records[recordIndex];
                // Each changed target, or every target of a newly seen record, republishes the
                // light volume of the occurrence's first slot.
                if (oldRecord == null || record.Committed[target] != oldRecord.Committed[target])
                {
                    structural = true;
                    Run.LightVolumes.PublishCompletedCurrent(
                        Run, Declarations[recordIndex].Occurrence.Slots[0]);
                }
            }
            // Actor source commands are re-applied once per record when the record is new or any
            // native source command revision differs.
            if (Declarations[recordIndex].ActorSourceActionCount != 0)
            {
                var oldRecord = old?.Records[recordIndex];
                var changed = oldRecord == null;
                if (oldRecord != null)
                    for (var action = 0; action < record.NativeSourceCommands.Length; action++)
                        if (record.NativeSourceCommands[action]?.Revision
                            != oldRecord.NativeSourceCommands[action]?.Revision)
                        {
                            changed = true;
                            break;
                        }
                if (changed) Declarations[recordIndex].Occurrence.ApplyActorSourceCommands();
            }
        }
        // Prop interactions are reconciled at most once per record, as soon as any intent revision
        // differs from the previous ledger, with null treated as its own value.
        for (var recordIndex = 0; recordIndex < ledger.Records.Length; recordIndex++)
        {
            var record = ledger.Records[recordIndex];
            if (record == null) continue;
            for (var action = 0; action < record.PropIntents.Length; action++)
            {
                var oldRevision = old?.Records[recordIndex]?.PropIntents[action]?.Revision;
                var revision = record.PropIntents[action]?.Revision;
                if (revision != oldRevision)
                {
                    Run.PropInteractions.Reconcile(Declarations[recordIndex].Occurrence);
                    break;
                }
            }
        }
        if (structural)
            ReserveDeclarationShape(Room, null, null);
    }

    /// <summary>
    /// Encodes a ledger and writes it under ControlKey together with any sibling properties. Online
    /// it returns false when SetCustomProperties refuses the request, and otherwise parks the
    /// result in Pending; offline it applies the ledger immediately.
    /// </summary>
    private bool Publish(
        Ledger ledger,
        Hashtable siblings = null,
        bool journalHead = false,
        object budgetTransfer = null,
        RpcSnapshot rpc = null)
    {
        if (Pending != null)
            throw new InvalidOperationException(
                "Hooked generation has a concurrent control publisher.");
        if (Room != null)
        {
            // The anchor moves to the room timestamp when that timestamp is not behind it under
            // wraparound arithmetic, and the epoch rises by one when the raw value wrapped. For
            // example, anchor 2,147,483,000 and timestamp -2,147,483,000 differ by 1,296 after the
            // unchecked cast, so the new anchor is taken and the epoch increments.
            var timestamp = RoomTimestamp;
            if (unchecked((int)(timestamp - ledger.ClockAnchor)) >= 0)
                ledger = new Ledger(ledger.Revision, ledger.Records,
                    checked(ledger.ClockEpoch + (timestamp < ledger.ClockAnchor ? 1 : 0)),
                    timestamp, ledger.CheckpointRestoreClock, ledger.Preparing);
        }
        /*
         * The opening anchor was assigned from the reload process's arbitrary
         * monotonic clock. The first connected publication instead establishes
         * that same area's moment in synchronized wall time, preserving every
         * intent's age and finite motion state. Localized save relocation is
         * therefore ignored, while host migrations and later local reloads
         * rebase again from the modulo room clock.
         */
        if (RestoreCheckpointClocks && CurrentValue == null)
        {
            // Offline, the restore clock is the presentation clock. Online it is the epoch times
            // ClockCycleSeconds plus the anchor in milliseconds scaled by 0.001, and every prop
            // intent is rebased onto it and recorded as CheckpointRestoreClock.
            var clock = Room == null
                ? Run.PresentationClock
                : ledger.ClockEpoch * ClockCycleSeconds + ledger.ClockAnchor * 0.001;
            var records = (Record[])ledger.Records.Clone();
            for (var recordIndex = 0; recordIndex < records.Length; recordIndex++)
            {
                var record = records[recordIndex];
                if (record == null) continue;
                var updated = records[recordIndex] = record.Copy();
                for (var action = 0; action < updated.PropIntents.Length; action++)
                    updated.PropIntents[action] =
                        updated.PropIntents[action]?.Rebase(clock);
            }
            ledger = new Ledger(ledger.Revision, records, ledger.ClockEpoch,
                ledger.ClockAnchor, clock, ledger.Preparing);
        }
        var value = EncodeLedger(ledger);
        // A supplied sibling table is the set that is written, and the control value is added to
        // it.
        var properties = siblings ?? new Hashtable();
        properties[ControlKey] = value;
        RequireBudget(properties, budgetTransfer, false, rpc);
        if (Room == null)
        {
            ApplyLedger(ledger, value);
            if (journalHead) Edges.Dequeue();
            return true;
        }
        // The expected table holds the current control value plus the room's current value for
        // each sibling key that already exists. New keys are not constrained, and an empty table
        // becomes an unconditional write.
        var expected = new Hashtable();
        if (CurrentValue != null) expected[ControlKey] = CurrentValue;
        foreach (DictionaryEntry sibling in properties)
            if (!ControlKey.Equals(sibling.Key)
                && ((Dictionary<object, object>)Room.CustomProperties).TryGetValue(
                    sibling.Key, out var current))
                expected[sibling.Key] = current;
        if (!Room.SetCustomProperties(properties,
                ((Dictionary<object, object>)expected).Count == 0 ? null : expected))
            return false;
        // Pending keeps the expected values as well, so ObserveControl can tell a delayed echo
        // from a lost compare-and-swap.
        Pending = new Publication(ledger, value, expected, properties, journalHead);
        return true;
    }

    /// <summary>
    /// Acquires the run's writer, marks the target's batch as the one being replaced, and creates
    /// the generation enumerator. No work runs until Tick calls MoveNext.
    /// </summary>
    private void Start(Preparation preparation)
    {
        Writer = Run.AcquireWriter();
        Replacing = GeneratedBatchKey.Hooked(
            Declarations[preparation.RecordIndex].Occurrence.RequestIndex,
            preparation.TargetIndex);
        Routine = Generate(preparation, Writer);
    }

    /// <summary>
    /// Online only: for each output built at the revision the ledger currently wants, confirms the
    /// RPC snapshot mutation in flight. The master then replays or extends views for participants
    /// and completes initialization; other actors complete initialization and acknowledge.
    /// </summary>
    private void MaintainOutputs()
    {
        if (Room == null) return;
        foreach (var pair in Outputs)
        {
            var output = pair.Value;
            var recordIndex = RecordIndex(output.Key.RequestIndex);
            // The wanted revision is the preparation's revision when the preparation targets this
            // output, otherwise the committed revision, and 0 for a retired record.
            var committed = Current?.Preparing is Preparation p
                && p.RecordIndex == recordIndex && p.TargetIndex == output.Key.TargetIndex
                ? p.Revision
                : Current.Records[recordIndex]?.Committed[output.Key.TargetIndex] ?? 0;
            if (committed != output.Revision) continue;
            var views = ObserveRpc(output, out var viewActors, out var current);
            // Element 12 of the snapshot is compared as a revision. One behind the mutation means
            // the mutation is still in flight, so the output is skipped. Equal and identical
            // confirms it, and anything older or different is fatal.
            if (output.RpcMutation is object[] mutation)
            {
                var revision = (int)current[12];
                var expectedRevision = (int)mutation[12];
                if (revision == expectedRevision - 1) continue;
                if (revision < expectedRevision - 1
                    || (revision == expectedRevision
                        && !PhotonPropertyProtocol.SameValue(current, mutation)))
                    throw new InvalidOperationException(
                        "Hooked RPC publication changed or moved backwards at one revision.");
                output.RpcMutation = null;
            }
            var local = PhotonNetwork.LocalPlayer.ActorNumber;
            var wasInitialized = output.Initialized;
            if (PhotonNetwork.IsMasterClient)
            {
                // Buffered mob states are folded into the views and their actors are removed from
                // the view list. A changed snapshot is published, and the output waits for
                // confirmation before doing anything else.
                if (output.MobStates.Count > 0)
                {
                    var refreshed = views;
                    foreach (var pending in output.MobStates)
                        refreshed = refreshed.WithMobState(
                            pending.Key, pending.Value.Group, pending.Value.State);
                    var refreshedViewActors = new List<int>(viewActors.Length);
                    foreach (var actor in viewActors)
                        if (!output.MobActors.Contains(actor))
                            refreshedViewActors.Add(actor);
                    output.MobStates.Clear();
                    output.MobActors.Clear();
                    if (!ReferenceEquals(refreshed, views)
                        || refreshedViewActors.Count != viewActors.Length)
                    {
                        MutateRpc(output, refreshed, refreshedViewActors.ToArray(), current);
                        continue;
                    }
                }
                // The master takes over Beehive effect ownership unless the current owner is still
                // a player in the room.
                if (views.HasBeehiveInitialization && views.BeehiveEffectOwnerActor != local)
                {
                    if (views.BeehiveEffectOwnerActor > 0
                        && Room.Players.ContainsKey(views.BeehiveEffectOwnerActor))
                        throw new InvalidOperationException(
                            "Hooked Beehive effect ownership cannot move from a living actor.");
                    MutateRpc(output, views.WithBeehiveEffectOwner(local),
                        viewActors, current);
                    continue;
                }
                // Each participant gets at most one replay. The local actor is skipped once it is
                // a view that is already initialized or replayed. A remote actor needs a matching
                // acknowledgement and, as a view, is skipped when its acknowledged batch is
                // initialized or it was already replayed at that acknowledgement value.
                foreach (var participant in RequiredOrCurrentActors(output))
                {
                    if (!Room.Players.ContainsKey(participant)) continue;
                    var isView = Array.BinarySearch(viewActors, participant) >= 0;
                    if (participant == local)
                    {
                        /* Initial load can finish before the truthful view snapshot. */
                        if (isView && (output.Initialized || output.LocalReplaySent)) continue;
                    }
                    else if (!AckMatches(participant, output))
                        continue;
                    else
                    {
                        /*
                         * The generic hook retires and retains the complete old
                         * view on master. A peer that needs this materialized
                         * response is therefore a later initialization. Replaying
                         * it only into the set result would omit the authority's
                         * ordinary reusable view, so repair the cache first. A
                         * pre-spawn master instead reuses its own complete
                         * preparation after eligibility, avoiding a replay
                         * deferral cycle for associations that still do not exist.
                         */
                        var actorState = ActorAcknowledgements[participant];
                        if (isView)
                        {
                            if (actorState.Batches[output.Key].Initialized) continue;
                            if (output.ReplayedRegistrations.TryGetValue(
                                    participant, out var replayed) && replayed == actorState.Value)
                                continue;
                        }
                        output.ReplayedRegistrations[participant] = actorState.Value;
                    }
                    views.ReplayActor(Run, Room, participant,
                        Run.Retirement.RetiredViewIds);
                    if (participant == local) output.LocalReplaySent = true;
                    // A participant not yet among the views is inserted into a sorted copy, which
                    // keeps BinarySearch valid, and published. The loop stops after one such
                    // addition per output per tick.
                    if (!isView)
                    {
                        var participants = new int[viewActors.Length + 1];
                        Array.Copy(viewActors, participants, viewActors.Length);
                        participants[viewActors.Length] = participant;
                        Array.Sort(participants);
                        MutateRpc(output, views, participants, current);
                        break;
                    }
                }
                // Initialization is not attempted while a snapshot mutation awaits confirmation,
                // and master initialization follows only after peer initialization has succeeded.
                if (output.RpcMutation != null) continue;
                if (!output.Initialized)
                    output.Initialized = GeneratedRpcDeferral.CompletePeerInitialization(
                        Run, output.ViewIds, views);
                if (output.Initialized && !output.MasterInitialized)
                    output.MasterInitialized =
                        GeneratedRpcDeferral.CompleteMasterInitialization(
                            Run, output.ViewIds, views);
            }
            else if (!output.Initialized && (!views.HasCalls
                || Array.BinarySearch(viewActors, local) >= 0))
                /*
                 * A client with no post-fence RPC has no authority message to
                 * wait for. One that is a materialized view must not complete
                 * non-view initialization before discovering that the authority
                 * added it to its truthful snapshot.
                 */
                output.Initialized = GeneratedRpcDeferral.CompletePeerInitialization(
                    Run, output.ViewIds, views);
            // Any change in this output's initialized state invalidates AckValue.
            if (output.Initialized != wasInitialized) AckValue = null;
            if (output.Initialized)
            {
                // On first initialization, the replaced batch is released and the target root is
                // admitted to climbing fixtures, prop interactions, actor publication and light
                // volumes. The wasInitialized guards keep each of these to exactly once.
                if (Replacing == output.Key) Replacing = null;
                var occurrence = Declarations[RecordIndex(output.Key.RequestIndex)].Occurrence;
                if (!wasInitialized)
                    Run.ClimbingFixtures.Admit(occurrence,
                        occurrence.HookedTargets[output.Key.TargetIndex].Root);
                if (!wasInitialized)
                    Run.PropInteractions.Admit(occurrence,
                        occurrence.HookedTargets[output.Key.TargetIndex].Root);
                if (!wasInitialized)
                    occurrence.PublishActors(occurrence.HookedTargets[output.Key.TargetIndex].Root);
                if (!wasInitialized)
                    Run.LightVolumes.PublishCompletedCurrent(Run, occurrence.Slots[0]);
            }
        }
        // After the loop, non-master actors with declarations publish their acknowledgement of
        // output state.
        if (!PhotonNetwork.IsMasterClient && Declarations.Length > 0) PublishAck();
    }
}
