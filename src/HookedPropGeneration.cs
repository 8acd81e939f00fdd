/*
 * Keeps a shared ledger of per-occurrence records for hooked prop generation: how many generations
 * each hooked target wants versus has committed, plus fog, native-source, prop-intent and
 * flow-presentation state. Bind builds the declarations from map slots, optionally restores
 * records from a quicksave layout, and installs the first ledger in Current. Read methods then
 * answer presentation queries from Current. Request raises desired counts and hands a copied
 * ledger to Publish. Declarations, RecordIndices and every ledger's Records array share one order,
 * sorted by RequestIndex. The presentation clock extends Photon's wrapping room time with the
 * ledger's epoch and anchor.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

internal sealed partial class HookedPropGeneration
{
    private const string ControlKey = "af.jalletix.library/state/hooked-prop-generation-control";
    private const string ControlProtocol = "af.jalletix.library/hooked-prop-generation-control/v5";
    private const string TargetProtocol = "af.jalletix.library/hooked-prop-generation-target/v1";
    private const string RpcProtocol = "af.jalletix.library/hooked-prop-generation-rpc/v2";
    private const string AckProtocol = "af.jalletix.library/hooked-prop-generation-target-ack/v1";
    /// <summary>
    /// 2^32 milliseconds in seconds (4294967.296 s), the span after which the uint millisecond
    /// RoomTimestamp wraps; ReadPresentationClock multiplies it by the ledger's ClockEpoch.
    /// </summary>
    private const double ClockCycleSeconds = 4294967296.0 / 1000.0;
    private const uint ClockPhaseMilliseconds = 0x5555_5556u;

    private readonly MapRun Run;
    /// <summary>
    /// Maps an occurrence's RequestIndex to its position in Declarations and in every ledger's
    /// Records array; filled by Bind after sorting.
    /// </summary>
    private readonly Dictionary<int, int> RecordIndices = [];
    /// <summary>
    /// Maps each hooked target's root transform to that target. Bind uses Add, so two targets
    /// sharing a root throw.
    /// </summary>
    private readonly Dictionary<Transform, HookedPropTarget> TargetRoots = [];
    /// <summary>
    /// Local generated output per batch key; readiness checks compare its Revision and Initialized
    /// flag with the committed count.
    /// </summary>
    private readonly Dictionary<GeneratedBatchKey, LocalOutput> Outputs = [];
    private readonly Dictionary<PhotonView, LocalOutput> Views = [];
    /// <summary>
    /// Queued zone transitions; any entry makes Request refuse and makes Stable and
    /// PropIntentBirthReady false.
    /// </summary>
    private readonly Queue<(int Actor, int Position, JalletixEffectZoneTransition Edge, ZoneActions Act, double Clock)> Edges = [];
    private readonly RoomPropertyPublication AckPublication = new();
    private readonly Dictionary<int, (object Value, Dictionary<GeneratedBatchKey, Acknowledgement> Ready)> ActorAcknowledgements = [];
    private readonly Dictionary<string, PropertyReservation> RetainedPropertyBytes = new(StringComparer.Ordinal);
    private Declaration[] Declarations = [];
    private object[] AckValue;
    /// <summary>
    /// Set by Bind even while CurrentValue is still null, so the fog and native-source getters,
    /// which check only Current, can answer before the intent and flow getters do.
    /// </summary>
    private Ledger Current;
    private object[] CurrentValue;
    private Publication Pending;
    private Room Room;
    private System.Collections.IEnumerator Routine;
    private MapRun.FeatureWriter Writer;
    private bool Failed;
    private bool Migrating;
    private bool Restoring;
    private bool SavePending;
    private bool Saving;
    private Campfire SaveCampfire;
    private bool Released;
    private Exception CancellationFailure;
    private int Authority;
    /// <summary>
    /// Highest presentation clock handed out so far, kept so the clock never moves backward.
    /// </summary>
    private double ClockNow;
    private bool RestoreCheckpointClocks;
    /// <summary>
    /// Batch key of an output being replaced; while it matches, that target reports not ready.
    /// </summary>
    private GeneratedBatchKey? Replacing;
    private int FixedNetworkBytes;

    internal HookedPropGeneration(MapRun Run)
    {
        this.Run = Run;
    }

    internal GeneratedPropOutputCapture ActiveCapture { get; private set; }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a pending quicksave counts as work even after release.
    /// </summary>
    internal bool HasWork => !Released && (Declarations.Length > 0 || Run.InitialGenerationCohort != null) || SavePending;

    /// <summary>
    /// The room is compared by reference, so a different Room object, even for the same room, makes
    /// the clock not ready.
    /// </summary>
    internal bool PresentationClockReady => !Released && !Failed && CurrentValue != null && Room != null && ReferenceEquals(Room, PhotonNetwork.CurrentRoom);
    internal double PresentationClock
    {
        get
        {
            // Throws instead of returning a guess; callers that can wait should use
            // ReadPresentationClock.
            double? Clock = ReadPresentationClock();
            if (!Clock.HasValue) throw new InvalidOperationException("The shared presentation clock has no confirmed room anchor.");
            return Clock.GetValueOrDefault();
        }
    }

    internal double? ReadPresentationClock()
    {
        if (!PresentationClockReady) return null;
        Ledger State = Current;
        // The unchecked uint difference cast to int gives the signed gap across a wrap: anchor
        // 4294967000 and now 200 give 496 ms. A timestamp behind the anchor is clamped to 0 on the
        // next line.
        int Elapsed = unchecked((int)(RoomTimestamp - State.ClockAnchor));
        // The sum is computed as long, so anchor plus elapsed may pass 2^32 without wrapping;
        // epoch 1, anchor 1000 and elapsed 500 give 4294967.296 + 1.5 = 4294968.796 s, then the
        // value is raised to ClockNow and stored.
        return ClockNow = Math.Max(ClockNow, State.ClockEpoch * ClockCycleSeconds + (State.ClockAnchor + Math.Max(0L, Elapsed)) * 0.001);
    }

    /// <summary>
    /// PhotonNetwork.Time is in seconds; rounding to milliseconds and truncating to uint makes this
    /// wrap every ClockCycleSeconds.
    /// </summary>
    private static uint RoomTimestamp => unchecked((uint)Math.Round(PhotonNetwork.Time * 1000d));
    /// <summary>
    /// Stable needs no routine, publication, queued edge, preparing ledger or pending interaction,
    /// and every committed output built locally.
    /// </summary>
    internal bool Stable => !Failed && Routine == null && Pending == null && Edges.Count == 0 && Current is { Preparing: null } && !Run.WorldInteractions.HasPending && !Run.PropInteractions.HasPendingIntent && AllCommittedLocallyReady();
    internal bool PendingQuicksave => SavePending;
    internal double? CheckpointRestoreClock => CurrentValue != null ? Current.CheckpointRestoreClock : null;
    internal bool PropIntentBirthReady => !Released && !Failed && Pending == null && Edges.Count == 0;
    internal bool TransitionBlocked
    {
        get
        {
            // Any in-flight work, pending save or restore blocks a transition before the
            // per-target scan.
            if (Routine != null || Pending != null || Current?.Preparing != null || SavePending || Restoring || Run.WorldInteractions.HasPending || Run.PropInteractions.HasPendingIntent) return true;
            if (Current == null) return false;
            // A target blocks when it wants more than it has, except its first on-load generation:
            // GenerateOnLoad with desired 1 and committed 0 does not block, but desired 2 and
            // committed 1 does, as does any non-GenerateOnLoad target with desired above
            // committed.
            for (int I = 0; I < Declarations.Length; I++)
            {
                Record State = Current.Records[I];
                if (State == null) continue;
                for (int Target = 0; Target < State.Desired.Length; Target++)
                    if (State.Desired[Target] > State.Committed[Target]
                        && (State.Committed[Target] != 0 || !Declarations[I].Occurrence.HookedTargets[Target].Contract.GenerateOnLoad))
                        return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Without an initial generation cohort any client counts as authoritative; with one only the
    /// master client does.
    /// </summary>
    private bool Authoritative => Run.InitialGenerationCohort == null || PhotonNetwork.IsMasterClient;

    internal void Bind(MapSlot[] Slots, bool RestoreFlowEndpoint)
    {
        // Seen drops repeated occurrences, so each occurrence yields at most one declaration.
        List<Declaration> Values = [];
        HashSet<FeatureOccurrence> Seen = [];
        int TargetCount = 0;
        int ZoneCount = 0;
        int TriggerCount = 0;
        foreach (MapSlot Slot in Slots)
        {
            FeatureOccurrence Occurrence = Slot.Occurrence;
            if (!Seen.Add(Occurrence) || !BiomeAuthoringCatalog.TryGet(Slot.Source.Id, out BiomeAuthoringContract Authoring)) continue;
            // Occurrences with nothing to drive (no hooked targets, fog zones, flows or prop
            // interactions) get no declaration.
            if (Occurrence.HookedTargets.Length == 0 && Authoring.FogZoneContracts.Count == 0 && !Authoring.HasFixedFlows && !Authoring.HasGeneratedFlows && Authoring.PropInteractionContracts.Count == 0) continue;
            if (Occurrence.HookedTargets.Length > 0 && Authoring.GeneratedPropCatalog == null)
                throw new InvalidOperationException("Hooked generation lost its sealed asset catalog.");
            List<EffectZoneAuthoringContract> Zones = [];
            List<ResolvedEffectZone[]> Resolved = [];
            foreach (EffectZoneAuthoringContract Zone in Authoring.EffectZoneContracts)
            {
                // Zones with no trigger of any kind are dropped; Zones and Resolved stay parallel,
                // one entry per kept zone.
                if (Zone.PropTriggers.Count == 0 && Zone.FogTriggers.Count == 0 && Zone.NativeSourceTriggers.Count == 0 && Zone.InteractionTriggers.Count == 0) continue;
                Zones.Add(Zone);
                // Stable zones are resolved once against the slot root here; generated zones start
                // empty until ReplaceGeneratedZones fills them.
                Resolved.Add(Zone.Generated ? Array.Empty<ResolvedEffectZone>() : new[] { Zone.ResolveStable(Slot.CustomResolved.Root.Value, Authoring.Id) });
                TriggerCount += Zone.PropTriggers.Count + Zone.FogTriggers.Count + Zone.NativeSourceTriggers.Count + Zone.InteractionTriggers.Count;
            }
            Declaration Value = new(Occurrence, Authoring, Authoring.GeneratedPropCatalog, Zones.ToArray(), Resolved.ToArray(), Authoring.FogZoneContracts);
            // Totals accumulate across all declarations and are checked after each one, so the
            // exception fires as soon as any running total passes 256.
            TargetCount += Occurrence.HookedTargets.Length + Authoring.FogZoneContracts.Count + Value.SourceTargets.Length + Value.PropTargets.Length;
            ZoneCount += Zones.Count;
            if (TargetCount > 256 || ZoneCount > 256 || TriggerCount > 256)
                throw new InvalidOperationException("The map exceeds its Hooked generation declaration capacity.");
            foreach (HookedPropTarget Target in Occurrence.HookedTargets) TargetRoots.Add(Target.Root, Target);
            Values.Add(Value);
        }
        // Saves and the retired list are walked in lock step with this order below, so they must
        // also be ascending by RequestIndex.
        Values.Sort((Left, Right) => Left.Occurrence.RequestIndex.CompareTo(Right.Occurrence.RequestIndex));
        Declarations = Values.ToArray();
        for (int I = 0; I < Declarations.Length; I++) RecordIndices.Add(Declarations[I].Occurrence.RequestIndex, I);

        Record[] Records = new Record[Declarations.Length];
        MapQuicksave.QuicksaveLayout Layout = Run.Ingress.LoadedQuicksaveLayout;
        MapQuicksave.HookedGenerationSave[] Saves = Layout?.hookedGeneration;
        int[] Retired = Layout?.retiredHookedGeneration;
        int SaveIndex = 0;
        int RetiredIndex = 0;
        HashSet<string> TrackerIds = new(StringComparer.Ordinal);
        Restoring = Saves != null && Saves.Length > 0;
        // Lifted comparison: a null layout yields false, not an exception.
        bool Versioned = Layout?.version >= 25;
        for (int Index = 0; Index < Records.Length; Index++)
        {
            Declaration Value = Declarations[Index];
            int[] Desired = new int[Value.Occurrence.HookedTargets.Length];
            for (int Target = 0; Target < Desired.Length; Target++)
                Desired[Target] = Value.Occurrence.HookedTargets[Target].Contract.GenerateOnLoad ? 1 : 0;
            FogCommand[] FogCommands = new FogCommand[Value.FogZones.Count];
            NativeSourceCommand[] SourceCommands = new NativeSourceCommand[Value.SourceTargets.Length];
            byte[] SourceConsumed = Bits(Value.NativeSourceActionCount);
            // Entry bitsets are allocated only when the declaration has actions of that kind.
            byte[] SourceInside = Value.NativeSourceActionCount == 0 ? Array.Empty<byte>() : Bits(Value.Zones.Length);
            bool SourceInitialized = false;
            PropInteractionIntent[] PropIntents = new PropInteractionIntent[Value.PropTargets.Length];
            byte[] InteractionConsumed = Bits(Value.InteractionActionCount);
            byte[] InteractionInside = Value.InteractionActionCount == 0 ? Array.Empty<byte>() : Bits(Value.Zones.Length);
            bool InteractionInitialized = false;
            for (int Fog = 0; Fog < FogCommands.Length; Fog++)
            {
                FogZoneSettings Settings = Value.FogZones[Fog].Settings;
                FogCommands[Fog] = new FogCommand(Settings.InitiallyEnabled, 0f, 0d, Settings.Transition.CoverDelaySeconds, 0L);
            }

            Record State;
            // Which declarations carry a save entry depends on the layout version: from 25 those
            // with hooked targets, from 26 also fog or native sources, from 28 also prop targets;
            // all others get a fresh record.
            if (Versioned
                && (Desired.Length > 0 || Layout.version >= 26 && (Value.FogZones.Count > 0 || Value.SourceTargets.Length > 0) || Layout.version >= 28 && Value.PropTargets.Length > 0))
            {
                // A retired occurrence keeps a null record; every reader below treats a null
                // record as absent.
                if (RetiredIndex < Retired.Length && Retired[RetiredIndex] == Value.Occurrence.RequestIndex)
                {
                    RetiredIndex++;
                    continue;
                }
                // Each saved entry must belong to the next declaration in order; a gap or swap
                // throws.
                if (SaveIndex >= Saves.Length || Saves[SaveIndex].requestIndex != Value.Occurrence.RequestIndex)
                    throw new InvalidOperationException("The save does not partition the declared Hooked occurrences.");
                MapQuicksave.HookedGenerationSave Save = Saves[SaveIndex++];
                // Zone occupancy is not taken from the save; it starts empty.
                byte[] Inside = Bits(Value.Zones.Length);
                string[][] Trackers = new string[Save.trackerIds.Length][];
                for (int Tracker = 0; Tracker < Trackers.Length; Tracker++) Trackers[Tracker] = Save.trackerIds[Tracker].ids;
                ValidateRecord(Value, Save.desired, Save.committed, Inside, Save.consumed, Trackers, Save.initialized, TrackerIds);
                // Tracker arrays are cloned after validation so the ledger does not share arrays
                // with the loaded save.
                for (int Tracker = 0; Tracker < Trackers.Length; Tracker++) Trackers[Tracker] = (string[])Trackers[Tracker].Clone();
                byte[] FogConsumed = Bits(Value.FogActionCount);
                if (Layout.version >= 26)
                {
                    if (Save.fogTargets.Length != FogCommands.Length)
                        throw new InvalidOperationException("The saved fog state has a different declaration shape.");
                    for (int Fog = 0; Fog < FogCommands.Length; Fog++)
                    {
                        // A saved 0 keeps the declared initial fog command; 2 restores it enabled
                        // at level 1, any other nonzero value disabled at level 0, both at
                        // revision 1.
                        if (Save.fogTargets[Fog] == 0) continue;
                        FogCommands[Fog] = new FogCommand(Save.fogTargets[Fog] == 2, Save.fogTargets[Fog] == 2 ? 1f : 0f, 0d, Value.FogZones[Fog].Settings.Transition.CoverDelaySeconds, 1L);
                    }
                    ValidateFogRecord(Value, Save.fogConsumed, FogCommands, Bits(Value.Zones.Length), Save.fogInitialized.Value, 1L);
                    FogConsumed = (byte[])Save.fogConsumed.Clone();
                    if (Save.sourceTargets.Length != SourceCommands.Length)
                        throw new InvalidOperationException("The saved native source state has a different declaration shape.");
                    SourceConsumed = (byte[])Save.sourceConsumed.Clone();
                    SourceInitialized = Save.sourceInitialized.Value;
                    for (int Source = 0; Source < SourceCommands.Length; Source++)
                    {
                        if (Save.sourceTargets[Source] == 0) continue;
                        // Revision slot 0 stays 0 and slots from 1 take the committed counts, so
                        // slot k+1 matches hooked target k, as FlowStarts does below.
                        int[] Revisions = new int[Value.FlowPublicationCount];
                        if (Revisions.Length > 1) Save.committed.CopyTo(Revisions, 1);
                        float[] Levels = new float[Revisions.Length];
                        // A saved 2 restores every level fully on; otherwise levels stay 0.
                        if (Save.sourceTargets[Source] == 2) Array.Fill(Levels, 1f);
                        SourceCommands[Source] = new NativeSourceCommand(Save.sourceTargets[Source] == 2, 0d, 1L, Revisions, Levels);
                    }
                    ValidateNativeSourceRecord(Value, SourceConsumed, SourceCommands, SourceInside, SourceInitialized);
                }
                if (Layout.version >= 28)
                {
                    if (Save.propIntents.Length != PropIntents.Length)
                        throw new InvalidOperationException("Saved prop intent has a different declaration shape.");
                    for (int Prop = 0; Prop < PropIntents.Length; Prop++)
                        if (Save.propIntents[Prop].payload.Length > 0) PropIntents[Prop] = PropInteractionIntent.Decode(Save.propIntents[Prop].payload);
                    InteractionConsumed = (byte[])Save.interactionConsumed.Clone();
                    InteractionInitialized = Save.interactionInitialized.Value;
                    ValidateInteractionRecord(Value, InteractionConsumed, PropIntents, InteractionInside, InteractionInitialized, long.MaxValue);
                    // Any restored prop intent asks for checkpoint clocks to be restored.
                    RestoreCheckpointClocks |= Array.Exists(PropIntents, Intent => Intent != null);
                }
                // The record gets clones of the saved arrays, not the save's own arrays.
                State = new Record((int[])Save.desired.Clone(), (int[])Save.committed.Clone(), Inside, (byte[])Save.consumed.Clone(), Trackers, FogConsumed, FogCommands, Bits(Value.Zones.Length),
                    new FlowPresentationStart[Value.FlowPublicationCount], SourceConsumed, SourceCommands, SourceInside, SourceInitialized, InteractionConsumed, PropIntents, InteractionInside, InteractionInitialized,
                    Save.initialized, Layout.version >= 26 && Save.fogInitialized.Value);
            }
            else
            {
                // A fresh record has nothing committed, no consumed actions and nothing
                // initialized.
                State = new Record(Desired, new int[Desired.Length], Bits(Value.Zones.Length), Bits(Value.ActionCount), EmptyTrackerIds(Desired.Length), Bits(Value.FogActionCount), FogCommands, Bits(Value.Zones.Length),
                    new FlowPresentationStart[Value.FlowPublicationCount], SourceConsumed, SourceCommands, SourceInside, false, InteractionConsumed, PropIntents, InteractionInside, false, false, false);
            }
            Records[Index] = State;
            // Flow 0 starts at generation 0; flow k starts at target k-1's committed count. The
            // endpoint flag is set only when RestoreFlowEndpoint is true and the flow is flow 0 or
            // its target has committed output.
            for (int Flow = 0; Flow < State.FlowStarts.Length; Flow++)
                State.FlowStarts[Flow] = new FlowPresentationStart(Flow == 0 ? 0 : State.Committed[Flow - 1], 0d, 0L, RestoreFlowEndpoint && (Flow == 0 || State.Committed[Flow - 1] != 0));
        }
        // Every saved entry and retired index must be used once; leftovers throw.
        if (Versioned && (SaveIndex != Saves.Length || RetiredIndex != Retired.Length))
            throw new InvalidOperationException("The save references a foreign or duplicate Hooked occurrence.");
        // Starts at 1 for version 26+ layouts and rises to the highest restored intent revision,
        // so the next revision Request publishes exceeds all of them.
        long Revision = Layout != null && Layout.version >= 26 ? 1 : 0;
        foreach (Record State in Records)
        {
            if (State == null) continue;
            foreach (PropInteractionIntent Intent in State.PropIntents)
                if (Intent != null) Revision = Math.Max(Revision, Intent.Revision);
        }
        // The clock anchor is the current room timestamp only when a cohort exists; the epoch
        // starts at 0.
        Current = new Ledger(Revision, Records, 0L, Run.InitialGenerationCohort != null ? RoomTimestamp : 0u, null, null);
        RestoreCheckpointClocks |= Layout?.worldInteractions is { Length: > 0 };
        ReserveDeclarationShape(PhotonNetwork.CurrentRoom, null, null);
    }

    /// <summary>
    /// True only when a non-null intent exists; an unknown definition or a retired record gives
    /// false.
    /// </summary>
    internal bool TryGetPropIntent(FeatureOccurrence Occurrence, PropInteractionContract Definition, out PropInteractionIntent Intent)
    {
        Intent = null;
        if (Released || Failed || CurrentValue == null || !Run.Network.OwnsCurrentRun || !RecordIndices.TryGetValue(Occurrence.RequestIndex, out int Declaration)) return false;
        Record State = Current.Records[Declaration];
        if (State == null || !Declarations[Declaration].PropIndices.TryGetValue(Definition, out int InteractionIndex)) return false;
        Intent = State.PropIntents[InteractionIndex];
        return Intent != null;
    }

    /// <summary>
    /// Command is filled even on a false return; revision 0 means the fog target still holds its
    /// declared default.
    /// </summary>
    internal bool TryGetFogCommand(FeatureOccurrence Occurrence, int TargetIndex, out FogCommand Command)
    {
        Command = default;
        if (Released || Failed || Current == null || !Run.Network.OwnsCurrentRun) return false;
        // With a cohort, commands wait until the shared clock is anchored.
        if (Run.InitialGenerationCohort != null && !PresentationClockReady) return false;
        Record State = Current.Records[RecordIndex(Occurrence.RequestIndex)];
        if (State == null) return false;
        Command = State.FogCommands[TargetIndex];
        return Command.Revision != 0;
    }

    /// <summary>
    /// Returns true even when the stored command is null, as long as the target index is a declared
    /// native source.
    /// </summary>
    internal bool TryGetNativeSourceCommand(FeatureOccurrence Occurrence, int TargetIndex, out NativeSourceCommand Command)
    {
        Command = null;
        if (Released || Failed || Current == null || !Run.Network.OwnsCurrentRun) return false;
        if (Run.InitialGenerationCohort != null && !PresentationClockReady) return false;
        int Declaration = RecordIndex(Occurrence.RequestIndex);
        Record State = Current.Records[Declaration];
        if (State == null || !Declarations[Declaration].NativeSourceIndices.TryGetValue(TargetIndex, out int Index)) return false;
        Command = State.NativeSourceCommands[Index];
        return true;
    }
    /// <summary>
    /// The component is mapped to a target index through the authoring contract; no stored command
    /// gives false.
    /// </summary>
    internal bool TryGetActorSourceCommand(FeatureOccurrence Occurrence, Component Source, out bool Target)
    {
        Target = false;
        if (Released || Failed || Current == null || !Run.Network.OwnsCurrentRun) return false;
        int Declaration = RecordIndex(Occurrence.RequestIndex);
        var Value = Declarations[Declaration];
        Record State = Current.Records[Declaration];
        if (State == null || !Value.NativeSourceIndices.TryGetValue(Value.Authoring.ActorSourceTargetIndex(Source), out int Index) || State.NativeSourceCommands[Index] is not { } Command) return false;
        Target = Command.Target;
        return true;
    }
    /// <summary>
    /// Flow starts need the run active, original sources retired, the occurrence and its flow
    /// lighting ready, and a confirmed ledger.
    /// </summary>
    internal bool TryGetFlowPresentationStart(FeatureOccurrence Occurrence, int TargetIndex, int GenerationRevision, out FlowPresentationStart Start)
    {
        Start = default;
        if (Released || Failed || CurrentValue == null || !Run.Network.OwnsCurrentRun || !Run.Active || !Run.OriginalMapSourcesRetired || !Run.IsOccurrenceReady(Occurrence) || !FlowLightingReady(Occurrence)) return false;
        if (Run.InitialGenerationCohort != null && !PresentationClockReady) return false;
        if (!RecordIndices.TryGetValue(Occurrence.RequestIndex, out int Declaration) || Current.Records[Declaration] is not { FlowStarts.Length: > 0 } State) return false;
        // A negative TargetIndex asks for flow 0 and skips the output check; otherwise the
        // committed count, the local output revision and Initialized must all match the requested
        // generation, with no replacement under way.
        if (TargetIndex >= 0)
        {
            GeneratedBatchKey Key = GeneratedBatchKey.Hooked(Occurrence.RequestIndex, TargetIndex);
            if (TargetIndex >= State.Committed.Length || State.Committed[TargetIndex] != GenerationRevision || Replacing == Key || !Outputs.TryGetValue(Key, out LocalOutput Output) || Output.Revision != GenerationRevision || !Output.Initialized) return false;
        }
        // FlowStarts is shifted by one, so target k reads slot k+1.
        if (TargetIndex + 1 >= State.FlowStarts.Length) return false;
        Start = State.FlowStarts[TargetIndex + 1];
        // A start with revision 0 or from another generation is rejected.
        return Start.Revision != 0 && Start.GenerationRevision == GenerationRevision;
    }

    /// <summary>
    /// Rewrites the declaration's resolved zones in place, so every ledger sees the change.
    /// Contracts this declaration does not know are skipped, a stable contract throws, generated
    /// zones missing from the list become empty, and stable zones keep their values.
    /// </summary>
    internal void ReplaceGeneratedZones(FeatureOccurrence Occurrence, IReadOnlyList<(EffectZoneAuthoringContract Contract, ResolvedEffectZone Zone)> Zones)
    {
        if (Released || Current == null) return;
        Declaration Declaration = Declarations[RecordIndex(Occurrence.RequestIndex)];
        List<ResolvedEffectZone>[] Values = new List<ResolvedEffectZone>[Declaration.Zones.Length];
        foreach ((EffectZoneAuthoringContract Contract, ResolvedEffectZone Zone) in Zones)
        {
            if (!Declaration.ZoneIndices.TryGetValue(Contract, out int Index)) continue;
            if (!Contract.Generated) throw new InvalidOperationException("Generated world-zone publication contains a stable declaration.");
            (Values[Index] ??= []).Add(Zone);
        }
        for (int Index = 0; Index < Values.Length; Index++)
            if (Declaration.Zones[Index].Generated) Declaration.ResolvedZones[Index] = Values[Index]?.ToArray() ?? [];
    }

    /// <summary>
    /// Walks from the candidate up its parents; the nearest registered hooked root decides. A chain
    /// with no hooked root counts as owned. Unity's bool conversion ends the walk at null or
    /// destroyed transforms.
    /// </summary>
    internal bool OwnedByOuter(Transform Root, Transform Candidate)
    {
        for (Transform Current = Candidate; Current; Current = Current.parent)
            if (TargetRoots.TryGetValue(Current, out HookedPropTarget Target)) return TransformOwnership.Contains(Target.Root, Root);
        return true;
    }

    /// <summary>
    /// Occurrences without hooked targets, and retired ones with a null record, count as ready.
    /// </summary>
    internal bool CommittedOutputsReady(FeatureOccurrence Occurrence)
    {
        if (Occurrence.HookedTargets.Length == 0) return true;
        if (Failed || Current == null) return false;
        int Declaration = RecordIndex(Occurrence.RequestIndex);
        Record State = Current.Records[Declaration];
        if (State == null) return true;
        for (int I = 0; I < Occurrence.HookedTargets.Length; I++)
        {
            GeneratedBatchKey Key = GeneratedBatchKey.Hooked(Occurrence.RequestIndex, I);
            // Not ready while a target is being replaced, while a GenerateOnLoad target has
            // nothing committed, or while a committed target lacks an initialized output of the
            // same revision.
            if (Replacing == Key
                || Occurrence.HookedTargets[I].Contract.GenerateOnLoad && State.Committed[I] == 0
                || State.Committed[I] > 0 && (!Outputs.TryGetValue(Key, out LocalOutput Output) || Output.Revision != State.Committed[I] || !Output.Initialized))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns how many targets of the current slot emit this hook and were raised; 0 means the
    /// request was refused.
    /// </summary>
    internal int Request(string Hook)
    {
        HookedPropRuntime.RequireMainThread(nameof(Request));
        HookedPropRuntime.ValidateHook(Hook, nameof(Hook));
        if (Failed || Released || !Run.Network.OwnsCurrentRun || !Run.OriginalMapSourcesRetired || !Authoritative) return 0;
        Room Room = PhotonNetwork.CurrentRoom;
        // An online non-master is refused even when Authoritative holds because no cohort exists.
        if (Room != null && !Room.IsOffline && !PhotonNetwork.IsMasterClient) return 0;
        if (Pending != null || Edges.Count > 0 || Current is not { Preparing: null } || Run.Transitions.Lease.Current != LeaseMode.Universal) return 0;
        MapSlot Slot = Run.ReadyCurrentSlot;
        if (Slot == null || Slot.Occurrence.HookedTargets.Length == 0) return 0;
        int Declaration = RecordIndex(Slot.Occurrence.RequestIndex);
        List<int> Indices = [];
        Record OldRecord = Current.Records[Declaration];
        if (OldRecord == null) return 0;
        for (int I = 0; I < Slot.Occurrence.HookedTargets.Length; I++)
        {
            if (Slot.Occurrence.HookedTargets[I].Contract.EmitHook != Hook) continue;
            // One matching target at int.MaxValue or with 256 outstanding refuses the whole
            // request: desired 300 with committed 44 is refused.
            if (OldRecord.Desired[I] == int.MaxValue || OldRecord.Desired[I] - OldRecord.Committed[I] >= 256) return 0;
            Indices.Add(I);
        }
        if (Indices.Count == 0) return 0;
        // Copy-on-write: only the array and the changed record are copied, so Current stays
        // untouched if Publish refuses.
        Record[] Records = (Record[])Current.Records.Clone();
        Record Next = Records[Declaration] = OldRecord.Copy();
        foreach (int Target in Indices) Next.Desired[Target]++;
        // The revision rises by one under checked arithmetic; clock epoch, anchor and checkpoint
        // clock carry over unchanged.
        if (!Publish(new(checked(Current.Revision + 1), Records, Current.ClockEpoch, Current.ClockAnchor, Current.CheckpointRestoreClock), null, false, null, null)) return 0;
        return Indices.Count;
    }
}
