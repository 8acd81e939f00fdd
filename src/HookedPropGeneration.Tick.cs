/*
 * Drives hooked prop generation one step per call by keeping a shared ledger of per-occurrence
 * records in a Photon room custom property under ControlKey, or applying it locally when offline.
 * Each Tick binds the room and its master, then reads the control value: it either confirms this
 * client's own pending compare-and-swap write or checks that a remote ledger only moved forward
 * before applying it. The authoritative client then publishes at most one ledger change per tick,
 * such as clock anchors, flows, fog, edges, initialization flags, commits, or the next
 * preparation. Every client steps a generation routine that Start creates to rebuild outputs whose
 * committed revision it lacks. Publish and ApplyLedger are the only places that replace Current
 * and CurrentValue, and any exception sets Failed so later ticks do nothing.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace JALLETIX.Library;

internal sealed partial class HookedPropGeneration
{
    internal void Tick()
    {
        // Failed is only set by the catch at the end of Tick, so a single exception stops all
        // later ticks of this generation.
        if (Released || Failed || !Run.HasPublishedLayout || !Run.Network.OwnsCurrentRun) return;
        try
        {
            // BindRoom runs before the control value is read so that Room and Authority reflect
            // the current master; a master change there drops pending publications and per-output
            // replication state first.
            BindRoom();
            ObserveControl();
            // Offline with nothing applied yet, the in-memory ledger is published; offline Publish
            // applies it at once, so CurrentValue is set from the next tick on.
            if (Room == null && CurrentValue == null)
            {
                Publish(Current);
                return;
            }
            // Publish throws while a publication is pending, so these authoritative steps are
            // gated on Pending being null, and a true result ends the tick so no later step runs
            // in the same tick.
            if (Authoritative && Pending == null && PublishClockAnchor()) return;
            if (Authoritative && RetireCompletedOccurrences()) return;
            // Restoration hands over to the migrating state once it reports complete; the flag
            // pair changes only here in Tick.
            if (Restoring && RestorationComplete())
            {
                Restoring = false;
                Migrating = true;
            }
            if (Authoritative && Pending == null && PublishReadyFlows()) return;
            if (Authoritative && Pending == null && PublishInitialFog()) return;
            if (Authoritative && !Restoring) ObserveZones();
            // While a write awaits its echo in the room, nothing below runs; ObserveControl clears
            // Pending once the value is seen.
            if (Pending != null) return;
            if (Routine != null)
            {
                // The routine is stepped once per tick, and true means it still has work.
                if (Routine.MoveNext()) return;
                (Routine as IDisposable)?.Dispose();
                Routine = null;
                Writer?.Dispose();
                Writer = null;
                // A failure recorded during cancellation is rethrown only after the routine and
                // writer are disposed, so the catch below marks the run failed without leaking the
                // writer.
                Exception cancellationFailure = CancellationFailure;
                if (cancellationFailure != null) ExceptionPropagation.Throw(cancellationFailure);
            }
            MaintainOutputs();
            if (Current == null) return;
            // While the output being replaced exists but is not yet initialized, no further
            // generation or publication starts.
            if (Replacing is GeneratedBatchKey replacement
                && Outputs.TryGetValue(replacement, out LocalOutput replacementOutput)
                && !replacementOutput.Initialized) return;
            // A ledger with a preparation names one record, target and revision that the authority
            // has reserved for generation.
            if (Current.Preparing is Preparation preparation)
            {
                Declaration declaration = Declarations[preparation.RecordIndex];
                GeneratedBatchKey key = GeneratedBatchKey.Hooked(
                    declaration.Occurrence.RequestIndex, preparation.TargetIndex);
                // A missing local output or one at another revision means the prepared revision
                // still has to be generated here.
                if (!Outputs.TryGetValue(key, out LocalOutput output) || output.Revision != preparation.Revision)
                {
                    // Non-authoritative clients generate only when ReadTarget finds data for this
                    // key and revision and the local actor is among the recipients;
                    // Array.BinarySearch assumes the recipient array is sorted ascending.
                    if (Room != null && !Authoritative)
                    {
                        int[] recipients;
                        ViewBatchEnvelope envelope;
                        byte[] frame;
                        byte[] payload;
                        if (ReadTarget(key, preparation.Revision, out envelope, out recipients, out frame, out payload) == null
                            || Array.BinarySearch(recipients, PhotonNetwork.LocalPlayer.ActorNumber) < 0) return;
                    }
                    // When these conditions fail, nothing starts and the check repeats on the next
                    // tick.
                    if (!Run.FeatureMutationActive && OrdinaryReady(declaration.Occurrence)
                        && declaration.Occurrence.HookedTargets[preparation.TargetIndex].Grouper.gameObject.activeInHierarchy)
                        Start(preparation);
                    return;
                }
                // The authority commits only after its own output is initialized and RequiredReady
                // holds; the records array is cloned and the active record copied so the published
                // ledger does not share arrays with Current.
                if (Authoritative && output.Initialized && RequiredReady(output))
                {
                    Record[] records = (Record[])Current.Records.Clone();
                    Record record = records[preparation.RecordIndex] = Current.ActiveRecord(preparation.RecordIndex)
                        .Copy(default, default, default, default);
                    record.Committed[preparation.TargetIndex] = preparation.Revision;
                    record.TrackerIds[preparation.TargetIndex] = output.TrackerIds;
                    // FlowStarts is offset by one from target indices, and the start is stamped
                    // with Current.Revision + 1, the revision of the ledger published just below.
                    if (record.FlowStarts.Length > 1
                        && Run.Active && Run.OriginalMapSourcesRetired
                        && FlowLightingReady(declaration.Occurrence))
                        record.FlowStarts[preparation.TargetIndex + 1] = new FlowPresentationStart(
                            preparation.Revision, Run.PresentationClock, checked(Current.Revision + 1L), false);
                    // The preparation argument is left out, so this commit also ends the
                    // preparation.
                    Publish(new Ledger(checked(Current.Revision + 1L), records, Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock));
                }
                return;
            }
            // Replays committed work: for each ready record, the first active target whose
            // committed revision is not built locally starts a rebuild, and the tick ends there.
            for (int i = 0; i < Declarations.Length; i++)
            {
                Declaration declaration = Declarations[i];
                Record record = Current.Records[i];
                if (record == null || !OrdinaryReady(declaration.Occurrence)) continue;
                for (int target = 0; target < record.Committed.Length; target++)
                {
                    int revision = record.Committed[target];
                    GeneratedBatchKey key = GeneratedBatchKey.Hooked(declaration.Occurrence.RequestIndex, target);
                    if (!declaration.Occurrence.HookedTargets[target].Grouper.gameObject.activeInHierarchy) continue;
                    // While publishing, occurrences that are not effectively selected are not
                    // rebuilt.
                    if (Run.Publishing && !EffectivelySelected(declaration.Occurrence)) continue;
                    // Revision 0 means the target was never committed, so there is nothing to
                    // rebuild.
                    if (revision > 0 && (!Outputs.TryGetValue(key, out LocalOutput output)
                        || output.Revision != revision))
                    {
                        // With a feature mutation active the whole tick returns instead of
                        // continuing, so no later authoritative publication overtakes the pending
                        // rebuild.
                        if (Run.FeatureMutationActive) return;
                        Start(new(i, target, revision));
                        return;
                    }
                }
            }
            // Queued edges take precedence over initialization flags and new preparations; the
            // head leaves the queue only when its publication is applied, in ObserveControl or in
            // offline Publish.
            if (Authoritative && Edges.Count > 0)
            {
                PublishEdge();
                return;
            }
            if (Authoritative)
            {
                for (int i = 0; i < Declarations.Length; i++)
                {
                    Record record = Current.Records[i];
                    if (record == null || OccurrenceReleased(Declarations[i].Occurrence)) continue;
                    // Locally observed initialization flags are folded into the record with OR, so
                    // they only ever become true, which matches the rule ObserveControl enforces
                    // on remote ledgers; one publication per tick carries them.
                    if (Declarations[i].ObservedInitialized && !record.Initialized
                        || Declarations[i].FogObservedInitialized && !record.FogInitialized
                        || Declarations[i].NativeSourceObservedInitialized && !record.NativeSourceInitialized
                        || Declarations[i].InteractionObservedInitialized && !record.InteractionInitialized)
                    {
                        Record[] records = (Record[])Current.Records.Clone();
                        records[i] = record.Copy(
                            record.Initialized || Declarations[i].ObservedInitialized,
                            record.FogInitialized || Declarations[i].FogObservedInitialized,
                            record.NativeSourceInitialized || Declarations[i].NativeSourceObservedInitialized,
                            record.InteractionInitialized || Declarations[i].InteractionObservedInitialized);
                        Publish(new Ledger(checked(Current.Revision + 1L), records, Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock));
                        return;
                    }
                }
            }
            // Preparations are never published while a feature mutation is active.
            if (Authoritative && !Run.FeatureMutationActive)
            {
                for (int i = 0; i < Declarations.Length; i++)
                {
                    Record record = Current.Records[i];
                    if (record == null || !OrdinaryReady(Declarations[i].Occurrence)) continue;
                    for (int target = 0; target < record.Desired.Length; target++)
                    {
                        // Picks the first target whose desired revision exceeds its committed one;
                        // for example committed 2 and desired 5 prepares revision 3, and revisions
                        // 4 and 5 follow on later ticks after each commit.
                        if (record.Desired[target] <= record.Committed[target]) continue;
                        HookedPropTarget hooked = Declarations[i].Occurrence.HookedTargets[target];
                        if (!hooked.Grouper.gameObject.activeInHierarchy) continue;
                        // A never-committed target that generates on load waits until its
                        // occurrence is effectively selected.
                        if (record.Committed[target] == 0 && hooked.Contract.GenerateOnLoad
                            && !EffectivelySelected(hooked.Occurrence)) continue;
                        // Only the preparation changes, so the records array of Current is reused
                        // without cloning.
                        Publish(new Ledger(checked(Current.Revision + 1L), Current.Records,
                            Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock, new Preparation(i, target,
                            record.Committed[target] + 1)));
                        return;
                    }
                }
            }
            // Reached only when no step above returned, that is, when nothing is pending,
            // generating or due for publication.
            CompleteSave();
        }
        catch (Exception exception)
        {
            // Lazy generation is aborted only while this instance still owns the run, using the
            // request index of the output being replaced when there is one and the map index
            // otherwise.
            Failed = true;
            if (Run.Network.OwnsCurrentRun)
                LazySlotGenerator.AbortLazyGeneration(Run, Replacing?.RequestIndex ?? Map.Index,
                    "Hooked generation failed", exception);
        }
    }

    private void BindRoom()
    {
        Room room = PhotonNetwork.CurrentRoom;
        // A run without an initial generation cohort is offline, and joining an online room is an
        // error.
        if (Run.InitialGenerationCohort == null)
        {
            if (room is { IsOffline: false })
                throw new InvalidOperationException("An offline Hooked generation run entered an online Photon room.");
            return;
        }
        // An online run needs a joined online room, and it must be the same room object bound on
        // earlier ticks.
        if (room is not { IsOffline: false }
            || PhotonNetwork.NetworkClientState != ClientState.Joined
            || Room != null && !ReferenceEquals(Room, room))
            throw new InvalidOperationException("Hooked generation lost its Photon room.");
        // More than 255 players in the room is rejected.
        if (room.Players.Count > 255)
            throw new InvalidOperationException("Hooked generation exceeds its supported Photon actor count.");
        Room = room;
        // With an unchanged master, the binding is complete.
        if (Authority == room.MasterClientId) return;
        // The authority is migrating when an earlier master was bound or the room already carries
        // a control value, that is, when this is not the room's first ledger.
        Migrating = Authority != 0 || room.CustomProperties[ControlKey] != null;
        Authority = room.MasterClientId;
        // Everything tied to the previous master's publications is dropped here: the routine, the
        // pending write, queued edges, acknowledgements, observed flags, and per-output
        // replication state, while the outputs themselves stay.
        CancelRoutine();
        Pending = null;
        Edges.Clear();
        AckPublication.Reset();
        ActorAcknowledgements.Clear();
        AckValue = null;
        foreach (Declaration declaration in Declarations)
        {
            declaration.ObservedInitialized = false;
            declaration.FogObservedInitialized = false;
            declaration.NativeSourceObservedInitialized = false;
            declaration.InteractionObservedInitialized = false;
        }
        foreach (LocalOutput output in Outputs.Values)
        {
            output.RpcMutation = null;
            output.MobStates.Clear();
            output.MobActors.Clear();
            output.MasterInitialized = false;
            output.LocalReplaySent = false;
            output.ReplayedRegistrations.Clear();
        }
    }

    private void ObserveControl()
    {
        if (Room == null) return;
        object value = Room.CustomProperties[ControlKey];
        Publication publication = Pending;
        // With a write pending, a room value equal to the written value means the compare-and-swap
        // succeeded.
        if (publication != null)
        {
            if (PhotonPropertyProtocol.SameValue(value, publication.Value))
            {
                // Every sibling property written alongside the control value must also be present
                // with its written value before the ledger is applied.
                foreach (DictionaryEntry sibling in publication.Properties)
                    if (!PhotonPropertyProtocol.SameValue(Room.CustomProperties[sibling.Key], sibling.Value))
                        throw new InvalidOperationException("Hooked generation publication has incomplete siblings.");
                RequireBudget(publication.Properties, null, true, null);
                ObserveRetainedTargets(publication.Ledger);
                ApplyLedger(publication.Ledger, publication.Value);
                Pending = null;
                // A journal head publication removes its edge from the queue only now, once the
                // room has confirmed it.
                if (publication.JournalHead) Edges.Dequeue();
            }
            else
            {
                // The write is still unconfirmed, and if any expected sibling has changed, another
                // writer has taken ownership.
                foreach (DictionaryEntry sibling in publication.Expected)
                {
                    if (!PhotonPropertyProtocol.SameValue(Room.CustomProperties[sibling.Key], sibling.Value))
                        throw new InvalidOperationException("Hooked generation publication lost its compare-and-swap ownership.");
                }
            }
            return;
        }
        if (value == null)
        {
            // Without a control value, only the master client seeds the room with its ledger.
            if (PhotonNetwork.IsMasterClient) Publish(Current);
            return;
        }
        // Reference equality skips re-parsing the same object that was applied last.
        if (value == CurrentValue) return;
        Ledger ledger = ParseLedger(value);
        if (CurrentValue != null)
        {
            // A remote ledger may not lower the revision, and at an equal revision its encoded
            // value must match the one applied.
            if (ledger.Revision < Current.Revision
                || ledger.Revision == Current.Revision
                && !PhotonPropertyProtocol.SameValue(value, CurrentValue))
                throw new InvalidOperationException("Hooked generation control changed or moved backwards at one revision.");
            // The clock is compared as (epoch, anchor) in order, so a higher epoch allows a
            // smaller anchor.
            if (ledger.ClockEpoch < Current.ClockEpoch
                || ledger.ClockEpoch == Current.ClockEpoch && ledger.ClockAnchor < Current.ClockAnchor)
                throw new InvalidOperationException("The shared room clock moved backwards.");
            if (ledger.CheckpointRestoreClock != Current.CheckpointRestoreClock)
                throw new InvalidOperationException("The checkpoint restoration clock changed.");
            // Each record is checked against the previous one so that every field only moves
            // forward; record and per-field lengths are taken from the previous ledger.
            for (int i = 0; i < ledger.Records.Length; i++)
            {
                Record previous = Current.Records[i];
                Record next = ledger.Records[i];
                // A null record is a retired occurrence, and retirement is permanent.
                if (previous == null && next != null)
                    throw new InvalidOperationException("A retired Hooked occurrence became active.");
                if (previous == null || next == null) continue;
                if (previous.Initialized && !next.Initialized)
                    throw new InvalidOperationException("Hooked action initialization moved backwards.");
                if (previous.FogInitialized && !next.FogInitialized)
                    throw new InvalidOperationException("Fog action initialization moved backwards.");
                if (previous.NativeSourceInitialized && !next.NativeSourceInitialized)
                    throw new InvalidOperationException("Native source action initialization moved backwards.");
                if (previous.InteractionInitialized && !next.InteractionInitialized)
                    throw new InvalidOperationException("Prop interaction action initialization moved backwards.");
                // A prop intent, once present, stays present with a non-decreasing revision and is
                // unchanged at one revision; a set break clock stays fixed, and a motion timeline
                // keeps its first clock while its origin and active seconds only grow.
                for (int propIndex = 0; propIndex < previous.PropIntents.Length; propIndex++)
                {
                    PropInteractionIntent before = previous.PropIntents[propIndex];
                    if (before == null) continue;
                    PropInteractionIntent after = next.PropIntents[propIndex];
                    if (after == null
                        || after.Revision < before.Revision
                        || after.Revision == before.Revision && !after.Equals(before)
                        || before.BreakClock != null && after.BreakClock != before.BreakClock
                        || before.Motion is PropMotionTimeline first
                        && (after.Motion is not PropMotionTimeline second
                            || second.FirstClock != first.FirstClock
                            || second.Origin < first.Origin
                            || second.ActiveSeconds < first.ActiveSeconds))
                        throw new InvalidOperationException("Prop intent changed or moved backwards at one revision.");
                }
                // Consumption masks may only gain bits: previous 0b0101 with next 0b0111 gives
                // 0b0101 and passes, while next 0b0011 gives 0b0001 and throws.
                for (int action = 0; action < previous.InteractionConsumed.Length; action++)
                    if ((next.InteractionConsumed[action] & previous.InteractionConsumed[action]) != previous.InteractionConsumed[action])
                        throw new InvalidOperationException("Prop interaction action consumption moved backwards.");
                // Desired and committed revisions never decrease, and tracker ids stay fixed while
                // the committed revision stays the same.
                for (int target = 0; target < previous.Desired.Length; target++)
                {
                    if (next.Desired[target] < previous.Desired[target]
                        || next.Committed[target] < previous.Committed[target])
                        throw new InvalidOperationException("Hooked target revision history moved backwards.");
                    if (next.Committed[target] == previous.Committed[target]
                        && !SameTrackerIds(previous.TrackerIds[target], next.TrackerIds[target]))
                        throw new InvalidOperationException("Hooked tracker inventory changed at one committed revision.");
                }
                for (int command = 0; command < previous.FogCommands.Length; command++)
                    if (next.FogCommands[command].Revision < previous.FogCommands[command].Revision
                        || next.FogCommands[command].Revision == previous.FogCommands[command].Revision
                        && !next.FogCommands[command].Equals(previous.FogCommands[command]))
                        throw new InvalidOperationException("Fog command changed or moved backwards at one revision.");
                // Flow starts never lower either revision; within one generation a started entry
                // (revision nonzero) must stay equal, and a newer generation after a started entry
                // needs a new revision.
                for (int flow = 0; flow < previous.FlowStarts.Length; flow++)
                {
                    FlowPresentationStart before = previous.FlowStarts[flow];
                    FlowPresentationStart after = next.FlowStarts[flow];
                    if (after.GenerationRevision < before.GenerationRevision
                        || after.Revision < before.Revision
                        || (after.GenerationRevision == before.GenerationRevision
                            && before.Revision != 0 && !after.Equals(before))
                        || after.GenerationRevision > before.GenerationRevision
                            && before.Revision != 0 && after.Revision == before.Revision)
                        throw new InvalidOperationException("Flow publication changed or moved backwards at one generation.");
                }
                for (int action = 0; action < previous.FogConsumed.Length; action++)
                    if ((next.FogConsumed[action] & previous.FogConsumed[action]) != previous.FogConsumed[action])
                        throw new InvalidOperationException("Fog action consumption moved backwards.");
                for (int command = 0; command < previous.NativeSourceCommands.Length; command++)
                {
                    // A native source command, once set, stays set and changes only with a higher
                    // revision.
                    if (previous.NativeSourceCommands[command] is not { } before) continue;
                    if (next.NativeSourceCommands[command] is not { } after
                        || after.Revision < before.Revision
                        || after.Revision == before.Revision && !after.Equals(before))
                        throw new InvalidOperationException("Native source command changed or moved backwards at one revision.");
                }
                for (int action = 0; action < previous.NativeSourceConsumed.Length; action++)
                    if ((next.NativeSourceConsumed[action] & previous.NativeSourceConsumed[action]) != previous.NativeSourceConsumed[action])
                        throw new InvalidOperationException("Native source action consumption moved backwards.");
                for (int action = 0; action < previous.Consumed.Length; action++)
                    if ((next.Consumed[action] & previous.Consumed[action]) != previous.Consumed[action])
                        throw new InvalidOperationException("Hooked action consumption moved backwards.");
            }
        }
        // Both here and on confirming its own write, ObserveRetainedTargets sees the incoming
        // ledger while Current still holds the previous one.
        ObserveRetainedTargets(ledger);
        ApplyLedger(ledger, (object[])value);
    }

    private void ApplyLedger(Ledger Ledger, object[] Value)
    {
        Ledger previous = Current;
        Current = Ledger;
        CurrentValue = Value;
        // Clearing this on every apply means Publish only rebases checkpoint clocks before the
        // first ledger is applied.
        RestoreCheckpointClocks = false;
        bool declarationChanged = false;
        for (int i = 0; i < Ledger.Records.Length; i++)
        {
            Record record = Ledger.Records[i];
            // A retired record has its resolved zones emptied, and it counts as a declaration
            // change only if it was active before.
            if (record == null)
            {
                declarationChanged |= previous?.Records[i] != null;
                for (int zone = 0; zone < Declarations[i].ResolvedZones.Length; zone++)
                    Declarations[i].ResolvedZones[zone] = Array.Empty<ResolvedEffectZone>();
                continue;
            }
            // A new record or any target whose committed revision changed marks the declaration
            // changed and publishes the completed light volume for the occurrence's first slot,
            // once per such target.
            for (int target = 0; target < record.Committed.Length; target++)
            {
                Record previousRecord = previous?.Records[i];
                if (previousRecord == null || record.Committed[target] != previousRecord.Committed[target])
                {
                    declarationChanged = true;
                    Run.LightVolumes.PublishCompletedCurrent(Run, Declarations[i].Occurrence.Slots[0]);
                }
            }
            // Occurrences with actor source actions reapply their commands when there is no
            // previous record or any native source command revision differs.
            if (Declarations[i].ActorSourceActionCount != 0)
            {
                bool changed = true;
                Record before = previous?.Records[i];
                if (before != null)
                {
                    changed = false;
                    for (int action = 0; action < record.NativeSourceCommands.Length; action++)
                    {
                        long? next = record.NativeSourceCommands[action]?.Revision;
                        long? previousRevision = before.NativeSourceCommands[action]?.Revision;
                        if (next != previousRevision)
                        {
                            changed = true;
                            break;
                        }
                    }
                }
                if (changed) Declarations[i].Occurrence.ApplyActorSourceCommands();
            }
        }
        // A second pass reconciles prop interactions, at most once per occurrence, when any prop
        // intent revision differs from the previous ledger.
        for (int i = 0; i < Ledger.Records.Length; i++)
        {
            Record record = Ledger.Records[i];
            if (record == null) continue;
            for (int propIndex = 0; propIndex < record.PropIntents.Length; propIndex++)
            {
                long? revision = record.PropIntents[propIndex]?.Revision;
                long? previousRevision = previous?.Records[i]?.PropIntents[propIndex]?.Revision;
                if (revision != previousRevision)
                {
                    Run.PropInteractions.Reconcile(Declarations[i].Occurrence);
                    break;
                }
            }
        }
        // Declaration shape is reserved again only after a commit or retirement change.
        if (declarationChanged) ReserveDeclarationShape(Room);
    }

    private bool Publish(Ledger Ledger, Hashtable Siblings = null, bool JournalHead = false,
        object BudgetTransfer = null, RpcSnapshot Rpc = null)
    {
        // At most one control write may be in flight at a time.
        if (Pending != null)
            throw new InvalidOperationException("Hooked generation has a concurrent control publisher.");
        if (Room != null)
        {
            // The anchor moves to the current room timestamp unless it lies ahead in wrapping
            // 32-bit time, and a raw wrap bumps the epoch; for example anchor 4294967000 and
            // timestamp 200 give a difference of 496, so the anchor becomes 200 and the epoch
            // increases by one.
            uint timestamp = RoomTimestamp;
            if (unchecked((int)(timestamp - Ledger.ClockAnchor)) >= 0)
                Ledger = new Ledger(Ledger.Revision, Ledger.Records,
                    checked(Ledger.ClockEpoch + (timestamp < Ledger.ClockAnchor ? 1 : 0)), timestamp,
                    Ledger.CheckpointRestoreClock, Ledger.Preparing);
        }
        // Before the first applied ledger, prop intents are rebased onto one clock origin: the
        // presentation clock offline, otherwise epoch times ClockCycleSeconds plus the anchor
        // scaled by 0.001. The origin becomes CheckpointRestoreClock, which ObserveControl
        // requires to stay fixed.
        if (RestoreCheckpointClocks && CurrentValue == null)
        {
            double clockOrigin = Room == null
                ? Run.PresentationClock
                : Ledger.ClockEpoch * ClockCycleSeconds + Ledger.ClockAnchor * 0.001;
            // Records are copied before rebasing so the caller's ledger arrays are not changed.
            Record[] records = (Record[])Ledger.Records.Clone();
            for (int i = 0; i < records.Length; i++)
            {
                Record record = records[i];
                if (record == null) continue;
                Record copy = records[i] = record.Copy(default, default, default, default);
                for (int intent = 0; intent < copy.PropIntents.Length; intent++)
                    copy.PropIntents[intent] = copy.PropIntents[intent]?.Rebase(clockOrigin);
            }
            Ledger = new Ledger(Ledger.Revision, records, Ledger.ClockEpoch, Ledger.ClockAnchor, clockOrigin,
                Ledger.Preparing);
        }
        object[] value = EncodeLedger(Ledger);
        // A caller-supplied sibling table is used as the write set itself and gains the control
        // entry.
        Hashtable properties = Siblings ?? new Hashtable();
        properties[ControlKey] = value;
        // The budget is checked before anything is written or applied.
        RequireBudget(properties, BudgetTransfer, false, Rpc);
        // Offline there is no echo to wait for, so the ledger is applied and the journal head
        // dequeued at once.
        if (Room == null)
        {
            ApplyLedger(Ledger, value);
            if (JournalHead) Edges.Dequeue();
            return true;
        }
        // The compare-and-swap expects the current control value and the current values of
        // siblings already in the room; siblings not yet present are not expected, and an empty
        // table is passed as null.
        Hashtable expected = new();
        if (CurrentValue != null) expected[ControlKey] = CurrentValue;
        foreach (DictionaryEntry sibling in properties)
        {
            if (Equals(sibling.Key, ControlKey)) continue;
            if (Room.CustomProperties.TryGetValue(sibling.Key, out object current)) expected[sibling.Key] = current;
        }
        // A refused write returns false with nothing pending, and the caller decides what follows.
        if (!Room.SetCustomProperties(properties, expected.Count == 0 ? null : expected))
            return false;
        // The pending publication keeps what ObserveControl needs to confirm the write or detect
        // lost ownership.
        Pending = new Publication(Ledger, value, expected, properties, JournalHead);
        return true;
    }

    private void Start(Preparation Preparation)
    {
        // Start only sets up state: the writer is acquired, Replacing names the key that makes
        // Tick wait for that output and gives the catch its request index, and the routine is
        // stepped later by Tick, which disposes both when it finishes.
        Writer = Run.AcquireWriter();
        Replacing = GeneratedBatchKey.Hooked(Declarations[Preparation.RecordIndex].Occurrence.RequestIndex,
            Preparation.TargetIndex);
        Routine = Generate(Preparation, Writer);
    }
}
