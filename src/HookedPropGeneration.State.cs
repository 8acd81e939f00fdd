/*
 * Keeps the replicated ledger for hooked prop generation. Each declared map occurrence has a
 * record that holds desired and committed target revisions, fog, native source and prop intent
 * commands, consumed-action bitmaps and flow presentation starts. Bind builds the declarations
 * from map slots and may seed the records from a quicksave layout. The TryGet accessors and
 * readiness checks read the current ledger, gated on release, failure, run ownership and the
 * shared presentation clock. Request builds a copy of the ledger with raised desired revisions and
 * hands it to Publish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace JALLETIX.Library {
internal sealed partial class HookedPropGeneration {
    private const string ControlKey =
        "af.jalletix.library/state/hooked-prop-generation-control";
    private const string ControlProtocol =
        "af.jalletix.library/hooked-prop-generation-control/v5";
    private const string TargetProtocol =
        "af.jalletix.library/hooked-prop-generation-target/v1";
    private const string RpcProtocol =
        "af.jalletix.library/hooked-prop-generation-rpc/v2";
    private const string AckProtocol =
        "af.jalletix.library/hooked-prop-generation-target-ack/v1";
    /// <summary>
    /// The room timestamp is a 32-bit count of milliseconds, so one full wrap is 2^32 ms =
    /// 4,294,967.296 s. An epoch counter times this constant extends the clock past each wrap.
    /// </summary>
    private const double ClockCycleSeconds = 4_294_967.296d;
    private const uint ClockPhaseMilliseconds = 1431655766u;

    private readonly MapRun Run;
    /// <summary>
    /// Maps an occurrence's RequestIndex to its position in Declarations, which is also its
    /// position in Current.Records. It is filled once in Bind after the declarations are sorted.
    /// </summary>
    private readonly Dictionary<int, int> RecordIndices =
        new Dictionary<int, int>();
    /// <summary>
    /// Maps each hooked target's root transform to its target, for OwnedByOuter. Bind uses Add, so
    /// two targets with the same root throw.
    /// </summary>
    private readonly Dictionary<Transform, HookedPropTarget> TargetRoots =
        new Dictionary<Transform, HookedPropTarget>();
    /// <summary>
    /// Local generated outputs per batch key. Their Revision and Initialized are compared against
    /// the ledger's committed revisions before an output counts as ready.
    /// </summary>
    private readonly Dictionary<GeneratedBatchKey, LocalOutput> Outputs =
        new Dictionary<GeneratedBatchKey, LocalOutput>();
    private readonly Dictionary<PhotonView, LocalOutput> Views =
        new Dictionary<PhotonView, LocalOutput>();
    /// <summary>
    /// Queued zone transitions. While any are queued, Stable, PropIntentBirthReady and Request all
    /// hold back.
    /// </summary>
    private readonly Queue<(
        int OccurrenceIndex, int TriggerIndex,
        JalletixEffectZoneTransition Transition, ZoneActions Mask, double Time)> Edges =
        new Queue<(int, int, JalletixEffectZoneTransition, ZoneActions, double)>();
    private readonly RoomPropertyPublication AckPublication =
        new RoomPropertyPublication();
    private readonly Dictionary<int, (
        object Key,
        Dictionary<GeneratedBatchKey, Acknowledgement> Values)>
        ActorAcknowledgements =
        new Dictionary<int, (object, Dictionary<GeneratedBatchKey, Acknowledgement>)>();
    /// <summary>
    /// Uses ordinal comparison so that property keys match byte for byte, regardless of culture.
    /// </summary>
    private readonly Dictionary<string, PropertyReservation>
        RetainedPropertyBytes = new Dictionary<string, PropertyReservation>(
            StringComparer.Ordinal);
    private int FixedNetworkBytes;
    private object[] AckValue;
    private Declaration[] Declarations = Array.Empty<Declaration>();
    private Ledger Current;
    private object[] CurrentValue;
    private Publication Pending;
    private Room Room;
    private IEnumerator Routine;
    private MapRun.FeatureWriter Writer;
    private bool Failed;
    private bool Migrating;
    private bool Restoring;
    private bool SavePending;
    private bool Saving;
    private global::Campfire SaveCampfire;
    private bool Released;
    private Exception CancellationFailure;
    private int Authority;
    /// <summary>
    /// The highest presentation clock value handed out so far. ReadPresentationClock never returns
    /// less than this, so the clock cannot step backwards.
    /// </summary>
    private double ClockNow;
    private bool RestoreCheckpointClocks;
    private GeneratedBatchKey? Replacing;

    internal HookedPropGeneration(MapRun Run) {
        this.Run = Run;
    }

    internal GeneratedPropOutputCapture ActiveCapture { get; private set; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a pending quicksave reports work even after release.
    /// Without one, work exists while unreleased if any declaration exists or an initial generation
    /// cohort is set.
    /// </summary>
    internal bool HasWork =>
        !Released && (Declarations.Length != 0 ||
            Run.InitialGenerationCohort != null) || SavePending;
    /// <summary>
    /// The clock counts as anchored only once a ledger value has been confirmed and the remembered
    /// room is still the same object as Photon's current room.
    /// </summary>
    internal bool PresentationClockReady {
        get {
            return !Released && !Failed && CurrentValue != null &&
                Room != null && ReferenceEquals(Room, PhotonNetwork.CurrentRoom);
        }
    }
    /// <summary>
    /// Throwing form of ReadPresentationClock, for callers that must not run before the clock is
    /// anchored.
    /// </summary>
    internal double PresentationClock {
        get {
            double? Value = ReadPresentationClock();
            if (!Value.HasValue)
                throw new InvalidOperationException(
                    "The shared presentation clock has no confirmed room anchor.");
            return Value.Value;
        }
    }
    /// <summary>
    /// Returns null until PresentationClockReady. After that the result is epoch * cycle + (anchor
    /// + elapsed) / 1000 seconds, where elapsed is the room timestamp minus the anchor.
    /// </summary>
    internal double? ReadPresentationClock() {
        if (!PresentationClockReady)
            return null;
        Ledger Clock = Current;
        // The subtraction is done in uint and then reinterpreted as int, so a wrap is handled.
        // With anchor 4,294,967,000 and a timestamp that has wrapped to 200, Delta is 496 ms. A
        // timestamp slightly before the anchor gives a negative Delta, which the next line clamps
        // to 0.
        int Delta = unchecked((int)(RoomTimestamp - Clock.ClockAnchor));
        // The sum is taken in long, so anchor + Delta may pass 2^32 without wrapping. Math.Max
        // against ClockNow keeps the result monotonic across calls.
        return ClockNow = Math.Max(ClockNow,
            Clock.ClockEpoch * ClockCycleSeconds +
            ((long)Clock.ClockAnchor + Math.Max(0L, Delta)) * 0.001d);
    }
    /// <summary>
    /// Photon's room time in seconds, rounded to milliseconds and kept to its low 32 bits.
    /// </summary>
    private static uint RoomTimestamp =>
        unchecked((uint)Math.Round(PhotonNetwork.Time * 1000d));
    /// <summary>
    /// True only when nothing is in flight: no routine, no pending publication, no queued edges, no
    /// ledger preparation, no pending world or prop interaction, every committed output ready
    /// locally, and no pending peak completion.
    /// </summary>
    internal bool Stable => !Failed && Routine == null &&
        Pending == null && Edges.Count == 0 && Current != null &&
        Current.Preparing == null &&
        !Run.WorldInteractions.HasPending &&
        !Run.PropInteractions.HasPendingIntent && AllCommittedLocallyReady() &&
        !Run.Peak.HasPendingCompletion && !Run.Network.RunProperties.IsPending(Map.PeakCompletionKey);
    internal bool PendingQuicksave => SavePending;
    /// <summary>
    /// Null until a ledger value has been confirmed. After that it is whatever the current ledger
    /// carries, which may itself be null.
    /// </summary>
    internal double? CheckpointRestoreClock => CurrentValue == null
        ? default(double?) : Current.CheckpointRestoreClock;
    internal bool PropIntentBirthReady => !Released && !Failed &&
        Pending == null && Edges.Count == 0;
    /// <summary>
    /// Any in-flight generation, save or restore blocks a transition. After that check, a record
    /// blocks while some target's desired revision is ahead of its committed one.
    /// </summary>
    internal bool TransitionBlocked {
        get {
            if (Routine != null || Pending != null ||
                    Current?.Preparing != null || SavePending || Restoring ||
                    Run.WorldInteractions.HasPending ||
                    Run.PropInteractions.HasPendingIntent)
                return true;
            if (Current == null)
                return false;
            for (int I = 0; I < Declarations.Length; I++) {
                Record Record = Current.Records[I];
                if (Record == null)
                    continue;
                // There is one exemption: a target that has never committed and whose contract
                // generates on load. That first generation is left to the load path and does not
                // block.
                for (int J = 0; J < Record.Desired.Length; J++)
                    if (Record.Desired[J] > Record.Committed[J] &&
                            (Record.Committed[J] != 0 ||
                            !Declarations[I].Occurrence.HookedTargets[J]
                                .Contract.GenerateOnLoad))
                        return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Without an initial generation cohort, every client acts as authority. With one, only the
    /// master client does.
    /// </summary>
    private bool Authoritative => Run.InitialGenerationCohort == null ||
        PhotonNetwork.IsMasterClient;

    /// <summary>
    /// Builds one Declaration for each distinct occurrence that has something to drive: hooked
    /// targets, fog zones, fixed or generated flows, or prop interactions. It then builds the
    /// matching Record for each, either fresh or from the quicksave. A retired occurrence's record
    /// stays null, and every accessor below treats null as "no record".
    /// </summary>
    internal void Bind(MapSlot[] Slots, bool RestoreFlowEndpoint) {
        List<Declaration> List = new List<Declaration>();
        HashSet<FeatureOccurrence> Seen =
            new HashSet<FeatureOccurrence>();
        int Targets = 0, Triggers = 0, Actions = 0;
        foreach (MapSlot Slot in Slots) {
            FeatureOccurrence Occurrence = Slot.Occurrence;
            // A slot whose occurrence was already seen, whose source has no authoring contract, or
            // which declares nothing drivable gets no declaration.
            if (!Seen.Add(Occurrence) ||
                    !BiomeAuthoringCatalog.TryGet(Slot.Source.Id, out BiomeAuthoringContract Authoring) ||
                    Occurrence.HookedTargets.Length == 0 &&
                    Authoring.FogZoneContracts.Count == 0 &&
                    !Authoring.HasFixedFlows && !Authoring.HasGeneratedFlows &&
                    Authoring.PropInteractionContracts.Count == 0)
                continue;
            if (Occurrence.HookedTargets.Length != 0 &&
                    Authoring.GeneratedPropCatalog == null)
                throw new InvalidOperationException(
                    "Hooked generation lost its sealed asset catalog.");
            List<EffectZoneAuthoringContract> StableTriggers =
                new List<EffectZoneAuthoringContract>();
            List<ResolvedEffectZone[]> Resolved =
                new List<ResolvedEffectZone[]>();
            // Only zones that carry at least one prop, fog, native source or interaction trigger
            // are tracked. Stable zones are resolved once against the slot root here. Generated
            // zones start empty and are filled later by ReplaceGeneratedZones.
            foreach (EffectZoneAuthoringContract Zone in Authoring.EffectZoneContracts)
                if (Zone.PropTriggers.Count != 0 ||
                        Zone.FogTriggers.Count != 0 ||
                        Zone.NativeSourceTriggers.Count != 0 ||
                        Zone.InteractionTriggers.Count != 0) {
                    StableTriggers.Add(Zone);
                    Resolved.Add(Zone.Generated
                        ? Array.Empty<ResolvedEffectZone>()
                        : new[] {
                            Zone.ResolveStable(
                                Slot.CustomResolved.Root.Value,
                                Authoring.Id)
                        });
                    Actions += Zone.PropTriggers.Count +
                        Zone.FogTriggers.Count +
                        Zone.NativeSourceTriggers.Count +
                        Zone.InteractionTriggers.Count;
                }
            Declaration Declaration = new Declaration(
                Occurrence, Authoring, Authoring.GeneratedPropCatalog,
                StableTriggers.ToArray(), Resolved.ToArray(),
                Authoring.FogZoneContracts);
            Targets += Occurrence.HookedTargets.Length +
                Authoring.FogZoneContracts.Count +
                Declaration.SourceTargets.Length +
                Declaration.PropTargets.Length;
            Triggers += StableTriggers.Count;
            // The three totals add up across every declaration bound so far, not per occurrence.
            // Two occurrences with 130 targets each make 260 and throw on the second.
            if (Targets > 256 || Triggers > 256 || Actions > 256)
                throw new InvalidOperationException(
                    "The map exceeds its Hooked generation declaration capacity.");
            foreach (HookedPropTarget Target in Occurrence.HookedTargets)
                TargetRoots.Add(Target.Root, Target);
            List.Add(Declaration);
        }
        // The restore below walks the saved and retired arrays with forward-only cursors. The save
        // must therefore list occurrences in this same ascending RequestIndex order.
        List.Sort((Left, Right) => Left.Occurrence.RequestIndex
            .CompareTo(Right.Occurrence.RequestIndex));
        Declarations = List.ToArray();
        for (int I = 0; I < Declarations.Length; I++)
            RecordIndices.Add(Declarations[I].Occurrence.RequestIndex, I);
        Record[] Accepted = new Record[Declarations.Length];
        // The save read at the title counts only when this run restores it.
        MapQuicksave.QuicksaveLayout Layout = global::Peak.Quicksave.ShouldUseSaveData ?
            Run.Ingress.LoadedQuicksaveLayout : null;
        MapQuicksave.HookedGenerationSave[] Saved =
            Layout?.hookedGeneration;
        int[] Retired = Layout?.retiredHookedGeneration;
        int ReadIndex = 0, RetiredIndex = 0;
        HashSet<string> SavedIds = new HashSet<string>(StringComparer.Ordinal);
        // The restoring state is entered only when the save actually holds hooked records.
        Restoring = Saved != null && Saved.Length > 0;
        for (int I = 0; I < Accepted.Length; I++) {
            Declaration Declaration = Declarations[I];
            // A fresh record asks for revision 1 of every generate-on-load target and revision 0
            // of every other target.
            int[] Desired = new int[Declaration.Occurrence.HookedTargets.Length];
            for (int J = 0; J < Desired.Length; J++)
                Desired[J] = Declaration.Occurrence.HookedTargets[J].Contract
                    .GenerateOnLoad ? 1 : 0;
            FogCommand[] Commands = new FogCommand[Declaration.FogZones.Count];
            NativeSourceCommand[] SourceCommands =
                new NativeSourceCommand[Declaration.SourceTargets.Length];
            byte[] SourceConsumed = Bits(Declaration.NativeSourceActionCount);
            byte[] PublishedSourceConsumed =
                Declaration.NativeSourceActionCount == 0
                    ? Array.Empty<byte>()
                    : Bits(Declaration.Zones.Length);
            bool SourceInitialized = false;
            PropInteractionIntent[] Intents =
                new PropInteractionIntent[Declaration.PropTargets.Length];
            byte[] InteractionConsumed = Bits(
                Declaration.InteractionActionCount);
            byte[] PublishedInteractionConsumed =
                Declaration.InteractionActionCount == 0
                    ? Array.Empty<byte>()
                    : Bits(Declaration.Zones.Length);
            bool InteractionInitialized = false;
            for (int Target = 0; Target < Commands.Length; Target++)
                Commands[Target] = new FogCommand(Declaration.FogZones[Target]
                    .Settings.InitiallyEnabled, 0f, 0d,
                    Declaration.FogZones[Target].Settings.Transition
                        .CoverDelaySeconds, 0);
            // Which occurrences take part in the save depends on the layout version. Version 25
            // and later covers occurrences with hooked targets, 26 and later adds fog or native
            // source targets, and 28 and later adds prop targets. Other occurrences, or a missing
            // layout, get a fresh record in the else branch.
            if (Layout?.version >= 25 &&
                    (Desired.Length != 0 || Layout.version >= 26 &&
                        (Declaration.FogZones.Count != 0 ||
                            Declaration.SourceTargets.Length != 0) ||
                            Layout.version >= 28 &&
                            Declaration.PropTargets.Length != 0)) {
                // A retired occurrence uses up its retired entry and is skipped entirely, so its
                // Accepted slot and flow starts stay unset.
                if (RetiredIndex < Retired.Length &&
                        Retired[RetiredIndex] ==
                        Declaration.Occurrence.RequestIndex) {
                    ++RetiredIndex;
                    continue;
                }
                if (ReadIndex >= Saved.Length ||
                        Saved[ReadIndex].requestIndex !=
                        Declaration.Occurrence.RequestIndex)
                    throw new InvalidOperationException(
                        "The save does not partition the declared Hooked occurrences.");
                MapQuicksave.HookedGenerationSave Record =
                    Saved[ReadIndex++];
                byte[] Published = Bits(Declaration.Zones.Length);
                string[][] Ids =
                    new string[Record.trackerIds.Length][];
                for (int J = 0; J < Ids.Length; J++)
                    Ids[J] = Record.trackerIds[J].ids;
                // The saved arrays are validated first. The tracker id arrays are cloned
                // afterwards so that the ledger does not share arrays with the loaded layout.
                ValidateRecord(Declaration, Record.desired, Record.committed,
                    Published, Record.consumed, Ids, Record.initialized,
                    SavedIds);
                for (int J = 0; J < Ids.Length; J++)
                    Ids[J] = (string[])Ids[J].Clone();
                byte[] FogConsumed = Bits(Declaration.FogActionCount);
                if (Layout.version >= 26) {
                    if (Record.fogTargets.Length !=
                            Commands.Length)
                        throw new InvalidOperationException(
                            "The saved fog state has a different declaration shape.");
                    for (int Target = 0;
                            Target < Commands.Length; Target++)
                        if (Record.fogTargets[Target] != 0) {
                            Commands[Target] = new FogCommand(
                                Record.fogTargets[Target] == 2, Record
                                    .fogTargets[Target] == 2 ? 1f : 0f, 0d,
                                Declaration.FogZones[Target].Settings
                                    .Transition.CoverDelaySeconds, 1);
                        }
                    ValidateFogRecord(Declaration, Record.fogConsumed,
                        Commands, Bits(Declaration.Zones.Length),
                        Record.fogInitialized.Value, 1L);
                    FogConsumed = (byte[])Record.fogConsumed.Clone();
                    if (Record.sourceTargets.Length !=
                            SourceCommands.Length)
                        throw new InvalidOperationException(
                            "The saved native source state has a different declaration shape.");
                    SourceConsumed = (byte[])Record.sourceConsumed.Clone();
                    SourceInitialized = Record.sourceInitialized.Value;
                    for (int Target = 0; Target < SourceCommands.Length;
                            Target++)
                        if (Record.sourceTargets[Target] != 0) {
                            // Slot 0 of the publication revisions stays 0. The committed target
                            // revisions fill slots 1 onward. With FlowPublicationCount 3 and
                            // committed [2, 5], the result is [0, 2, 5].
                            int[] PublicationRevision =
                                new int[Declaration
                                    .FlowPublicationCount];
                            if (PublicationRevision.Length > 1)
                                Record.committed.CopyTo(
                                    PublicationRevision, 1);
                            float[] Progress = new float[
                                PublicationRevision.Length];
                            // Progress is complete everywhere for code 2 (enabled) and zero
                            // otherwise.
                            if (Record.sourceTargets[Target] == 2)
                                Array.Fill(Progress, 1f);
                            SourceCommands[Target] = new NativeSourceCommand(
                                Record.sourceTargets[Target] == 2, 0d,
                                1L, PublicationRevision, Progress);
                        }
                    ValidateNativeSourceRecord(Declaration, SourceConsumed,
                        SourceCommands, PublishedSourceConsumed,
                        SourceInitialized);
                }
                if (Layout.version >= 28) {
                    if (Record.propIntents.Length != Intents.Length)
                        throw new InvalidOperationException(
                            "Saved prop intent has a different declaration shape.");
                    // An empty payload means the target had no intent, so its slot stays null.
                    for (int Target = 0; Target < Intents.Length;
                            Target++)
                        if (Record.propIntents[Target].payload.Length !=
                                0)
                            Intents[Target] = PropInteractionIntent.Decode(
                                Record.propIntents[Target].payload);
                    InteractionConsumed = (byte[])Record
                        .interactionConsumed.Clone();
                    InteractionInitialized = Record.interactionInitialized
                        .Value;
                    ValidateInteractionRecord(Declaration,
                        InteractionConsumed, Intents,
                        PublishedInteractionConsumed,
                        InteractionInitialized, long.MaxValue);
                    // Any restored intent, like any saved world interaction further down, asks for
                    // checkpoint clocks to be restored.
                    RestoreCheckpointClocks |= Array.Exists(Intents,
                        (PropInteractionIntent Intent) => Intent != null);
                }
                Accepted[I] = new Record(
                    (int[])Record.desired.Clone(),
                    (int[])Record.committed.Clone(), Published,
                    (byte[])Record.consumed.Clone(), Ids,
                    FogConsumed, Commands, Bits(Declaration.Zones.Length),
                    new FlowPresentationStart[
                        Declaration.FlowPublicationCount],
                    SourceConsumed, SourceCommands,
                    PublishedSourceConsumed, SourceInitialized,
                    InteractionConsumed, Intents,
                    PublishedInteractionConsumed,
                    InteractionInitialized, Record.initialized,
                    Layout.version >= 26 && Record.fogInitialized.Value);
            } else
                Accepted[I] = new Record(Desired,
                    new int[Desired.Length], Bits(Declaration.Zones.Length),
                    Bits(Declaration.ActionCount),
                    EmptyTrackerIds(Desired.Length),
                    Bits(Declaration.FogActionCount), Commands,
                    Bits(Declaration.Zones.Length),
                    new FlowPresentationStart[
                        Declaration.FlowPublicationCount],
                    SourceConsumed, SourceCommands,
                    PublishedSourceConsumed, false,
                    InteractionConsumed, Intents,
                    PublishedInteractionConsumed, false,
                    false, false);
            Record Local = Accepted[I];
            // Endpoint 0 is the occurrence itself, and endpoint k + 1 belongs to hooked target k,
            // carrying that target's committed revision. An endpoint is marked for restoration
            // only if it exists: the base endpoint, or a target that has committed.
            for (int Target = 0; Target < Local.FlowStarts.Length; Target++)
                Local.FlowStarts[Target] = new FlowPresentationStart(
                    Target == 0 ? 0 : Local.Committed[Target - 1], 0d,
                    0L, RestoreFlowEndpoint &&
                        (Target == 0 || Local.Committed[Target - 1] != 0));
        }
        // Every saved and retired entry must have been matched in order. Leftovers mean the save
        // names occurrences this map does not declare, or names one twice.
        if (Layout?.version >= 25 &&
                (ReadIndex != Saved.Length || RetiredIndex != Retired.Length))
            throw new InvalidOperationException(
                "The save references a foreign or duplicate Hooked occurrence.");
        // The starting ledger revision is 1 for saves of version 26 or later and 0 otherwise. It
        // is raised to the highest restored intent revision so that new publications never fall
        // behind an intent.
        long Revision = Layout?.version >= 26 ? 1L : 0L;
        foreach (Record Record in Accepted)
            if (Record != null)
                foreach (PropInteractionIntent Intent in Record.PropIntents)
                    if (Intent != null)
                        Revision = Math.Max(Revision, Intent.Revision);
        // Starts at clock epoch 0. The anchor is the current room timestamp when there is a
        // generation cohort, and 0 otherwise.
        Current = new Ledger(Revision, Accepted, 0, unchecked(Run.InitialGenerationCohort == null ?
            0u : RoomTimestamp), null);
        RestoreCheckpointClocks |= Layout?.worldInteractions is {
            Length: > 0 };
        ReserveDeclarationShape(PhotonNetwork.CurrentRoom);
    }

    /// <summary>
    /// Succeeds only after a ledger value is confirmed, while this client owns the run, for a
    /// declared and non-retired occurrence whose declaration indexes the given definition and holds
    /// a non-null intent.
    /// </summary>
    internal bool TryGetPropIntent(
        FeatureOccurrence Occurrence, PropInteractionContract Definition,
        out PropInteractionIntent Intent) {
        Intent = null;
        int Index;
        if (Released || Failed || CurrentValue == null ||
                !Run.Network.OwnsCurrentRun ||
                !RecordIndices.TryGetValue(Occurrence.RequestIndex, out Index))
            return false;
        Record Record = Current.Records[Index];
        if (Record == null || !Declarations[Index].PropIndices.TryGetValue(
                Definition, out int Target))
            return false;
        Intent = Record.PropIntents[Target];
        return Intent != null;
    }

    /// <summary>
    /// The out value is filled even when the method returns false. A command whose revision is 0
    /// has never been published or restored and is reported as absent.
    /// </summary>
    internal bool TryGetFogCommand(
        FeatureOccurrence Occurrence, int TargetIndex,
        out FogCommand Command) {
        Command = default(FogCommand);
        if (Released || Failed || Current == null || !Run.Network.OwnsCurrentRun)
            return false;
        // With a generation cohort, commands are held back until the shared clock is anchored, so
        // that every client times them from the same origin.
        if (Run.InitialGenerationCohort != null && !PresentationClockReady)
            return false;
        Record Record = Current.Records[RecordIndex(Occurrence.RequestIndex)];
        if (Record == null)
            return false;
        Command = Record.FogCommands[TargetIndex];
        return Command.Revision != 0;
    }
    internal bool TryGetNativeSourceCommand(
        FeatureOccurrence Occurrence, int TargetIndex,
        out NativeSourceCommand Command) {
        Command = null;
        if (Released || Failed || Current == null || !Run.Network.OwnsCurrentRun)
            return false;
        if (Run.InitialGenerationCohort != null && !PresentationClockReady)
            return false;
        int RecordIndex = this.RecordIndex(Occurrence.RequestIndex);
        Record Record = Current.Records[RecordIndex];
        // The target index is translated into the declaration's local native source slot. Indices
        // without a slot report false.
        if (Record == null || !Declarations[RecordIndex]
                .NativeSourceIndices.TryGetValue(TargetIndex, out int Local))
            return false;
        Command = Record.NativeSourceCommands[Local];
        return true;
    }
    internal bool TryGetActorSourceCommand(
        FeatureOccurrence Occurrence, Component Source, out bool Target) {
        Target = false;
        if (Released || Failed || Current == null ||
                !Run.Network.OwnsCurrentRun ||
                !RecordIndices.TryGetValue(Occurrence.RequestIndex, out int RecordIndex))
            return false;
        Declaration Declaration = Declarations[RecordIndex];
        Record Record = Current.Records[RecordIndex];
        // The component is mapped to a target index through the authoring contract. Only the
        // command's Target flag is returned, and an empty slot reports false.
        if (Record == null || !Declaration.NativeSourceIndices.TryGetValue(
                Declaration.Authoring.ActorSourceTargetIndex(Source),
                out int Local) ||
                Record.NativeSourceCommands[Local] == null)
            return false;
        Target = Record.NativeSourceCommands[Local].Target;
        return true;
    }
        /// <summary>
        /// A TargetIndex of -1 asks for the occurrence's own endpoint. A non-negative index asks
        /// for hooked target TargetIndex, which is stored at endpoint TargetIndex + 1. For example,
        /// target 2 reads FlowStarts[3].
        /// </summary>
        internal bool TryGetFlowPresentationStart(
            FeatureOccurrence Occurrence, int TargetIndex, int GenerationRevision,
            out FlowPresentationStart Start) {
            Start = default(FlowPresentationStart);
            if (Released || Failed || CurrentValue == null ||
                    !Run.Network.OwnsCurrentRun ||
                    !Run.Active || !Run.OriginalMapSourcesRetired ||
                    !Run.IsOccurrenceReady(Occurrence) ||
                    !FlowLightingReady(Occurrence))
                return false;
            if (Run.InitialGenerationCohort != null && !PresentationClockReady)
                return false;
            if (!RecordIndices.TryGetValue(Occurrence.RequestIndex, out int GeneralIndex))
                return false;
            Record Record = Current.Records[GeneralIndex];
            if (Record == null || Record.FlowStarts.Length == 0)
                return false;
            if (TargetIndex >= 0) {
                GeneratedBatchKey Key = GeneratedBatchKey.Hooked(
                    Occurrence.RequestIndex, TargetIndex);
                // A target endpoint is served only while its committed revision equals the
                // requested one, it is not being replaced, and a local output at that revision has
                // finished initializing.
                if (TargetIndex >= Record.Committed.Length ||
                        Record.Committed[TargetIndex] != GenerationRevision ||
                        Replacing == Key ||
                        !Outputs.TryGetValue(Key, out LocalOutput Local) ||
                        Local.Revision != GenerationRevision ||
                        !Local.Initialized)
                    return false;
            }
            int EndpointIndex = TargetIndex + 1;
            if (EndpointIndex >= Record.FlowStarts.Length)
                return false;
            Start = Record.FlowStarts[EndpointIndex];
            // The start must have been published (nonzero revision) and must belong to the same
            // generation revision as the caller.
            return Start.Revision != 0 &&
                Start.GenerationRevision == GenerationRevision;
        }
    internal void ReplaceGeneratedZones(FeatureOccurrence Occurrence,
            IReadOnlyList<(EffectZoneAuthoringContract Zone,
                ResolvedEffectZone Resolved)> Zones) {
        if (Released || Current == null)
            return;
        Declaration Declaration = Declarations[RecordIndex(
            Occurrence.RequestIndex)];
        // Resolved zones are grouped by their index in the declaration. Zones that the declaration
        // does not track are ignored.
        List<ResolvedEffectZone>[] Replacement =
            new List<ResolvedEffectZone>[Declaration.Zones.Length];
        foreach ((EffectZoneAuthoringContract Zone,
                ResolvedEffectZone Resolved) in Zones)
            if (Declaration.ZoneIndices.TryGetValue(Zone, out int Index)) {
                if (!Zone.Generated)
                    throw new InvalidOperationException(
                        "Generated world-zone publication contains a stable declaration.");
                (Replacement[Index] ??= new List<ResolvedEffectZone>())
                    .Add(Resolved);
            }
        // A generated owner's restore replaces, rather than overlaps, the
        // owner's current room declarations.
        for (int I = 0; I < Replacement.Length; I++)
            if (Declaration.Zones[I].Generated)
                Declaration.ResolvedZones[I] = Replacement[I]?.ToArray() ??
                    Array.Empty<ResolvedEffectZone>();
    }
    /// <summary>
    /// Walks up from Candidate to the nearest ancestor registered as a hooked target root.
    /// Candidate is owned by Root when that target's root lies inside Root. If no registered
    /// ancestor exists, Candidate counts as owned. Unity's Transform bool check ends the walk at
    /// the scene root.
    /// </summary>
    internal bool OwnedByOuter(Transform Root, Transform Candidate) {
        for (Transform Current = Candidate; Current; Current = Current.parent)
            if (TargetRoots.TryGetValue(Current, out HookedPropTarget Target))
                return TransformOwnership.Contains(Target.Root, Root);
        return true;
    }
        /// <summary>
        /// Occurrences without hooked targets, and retired ones (null record), are always ready.
        /// </summary>
        internal bool CommittedOutputsReady(FeatureOccurrence Occurrence) {
            if (Occurrence.HookedTargets.Length == 0)
                return true;
            if (Failed || Current == null)
                return false;
            int RecordIndex = this.RecordIndex(Occurrence.RequestIndex);
            Record Record = Current.Records[RecordIndex];
            if (Record == null)
                return true;
            for (int Target = 0; Target < Occurrence.HookedTargets.Length; Target++) {
                // An inactive target is exempt: it is generated only once its occurrence is
                // entered, and a jump enters only a ready occurrence.
                if (!Occurrence.HookedTargets[Target].Grouper.gameObject.activeInHierarchy)
                    continue;
                GeneratedBatchKey Key = GeneratedBatchKey.Hooked(
                    Occurrence.RequestIndex, Target);
                // A target is not ready if it is being replaced, if it generates on load but has
                // not committed yet, or if it has committed but no initialized local output
                // matches the committed revision.
                if (Replacing == Key ||
                    (Occurrence.HookedTargets[Target].Contract.GenerateOnLoad &&
                    Record.Committed[Target] == 0) ||
                    (Record.Committed[Target] > 0 && (!Outputs.TryGetValue(
                        Key, out LocalOutput Local) ||
                        Local.Revision != Record.Committed[Target] ||
                        !Local.Initialized)))
                    return false;
            }
            return true;
        }
    /// <summary>
    /// Returns the number of targets whose desired revision was raised, or 0 whenever the request
    /// is refused. Refusals include the wrong thread, a failed or released state, no ownership, no
    /// authority, busy publication or edge queue, ledger preparation, a non-idle transition lease,
    /// or no ready slot with hooked targets.
    /// </summary>
    internal int Request(string Hook) {
        HookedPropRuntime.RequireMainThread("Request");
        HookedPropRuntime.ValidateHook(Hook, "Hook");
        if (Failed || Released ||
                !Run.Network.OwnsCurrentRun ||
                !Run.OriginalMapSourcesRetired || !Authoritative)
            return 0;
        Room Room = PhotonNetwork.CurrentRoom;
        // In an online room only the master client proposes, even when every client counts as
        // authoritative.
        if (Room != null && !Room.IsOffline &&
                !PhotonNetwork.IsMasterClient)
            return 0;
        if (Pending != null || Edges.Count != 0 ||
                Current == null || Current.Preparing != null ||
                Run.Transitions.Lease.Current != MapTransitionCoordinator.TransitionLease.State.Idle)
            return 0;
        MapSlot Slot = Run.ReadyCurrentSlot;
        if (Slot == null || Slot.Occurrence.HookedTargets.Length == 0)
            return 0;
        int RecordIndex = this.RecordIndex(Slot.Occurrence.RequestIndex);
        // This proposes only the next sealed target revision.
        List<int> Targets = new List<int>();
        Record CurrentRecord = Current.Records[RecordIndex];
        if (CurrentRecord == null)
            return 0;
        // Every target whose emit hook equals Hook is raised together. If any one of them is at
        // int.MaxValue, or is already 256 revisions ahead of its committed revision, the whole
        // request is refused. With desired 300 and committed 45 the gap is 255, so the request
        // passes and desired becomes 301. The next request, with a gap of 256, is refused.
        for (int I = 0; I < Slot.Occurrence.HookedTargets.Length; I++)
            if (Slot.Occurrence.HookedTargets[I].Contract.EmitHook == Hook) {
                if (CurrentRecord.Desired[I] == int.MaxValue ||
                        CurrentRecord.Desired[I] -
                        CurrentRecord.Committed[I] >= 256)
                    return 0;
                Targets.Add(I);
            }
        if (Targets.Count == 0)
            return 0;
        // Copy-on-write: the records array is cloned and only the changed record is copied, so
        // Current stays untouched if Publish refuses.
        Record[] Next = (Record[])Current.Records.Clone();
        Record RecordAfter = Next[RecordIndex] =
            CurrentRecord.Copy();
        foreach (int Target in Targets)
            RecordAfter.Desired[Target]++;
        // The new ledger takes the next revision, which throws on overflow through checked. Clock
        // epoch, anchor and checkpoint restore clock are carried over unchanged.
        if (!Publish(new Ledger(
                checked(Current.Revision + 1), Next,
                Current.ClockEpoch, Current.ClockAnchor,
                Current.CheckpointRestoreClock)))
            return 0;
        return Targets.Count;
    }
}
}
